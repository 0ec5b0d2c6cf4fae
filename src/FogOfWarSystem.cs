/*
 * Keeps a fog state (Unseen, Explored or Visible) and a last-seen time for every tile of a grid of
 * 16-unit tiles. UpdateVisibility runs at most once per sixtieth of a second of game time. Each
 * run demotes tiles the player has left, ages Explored tiles back to Unseen through a bounded
 * circular queue in self-healing mode, and then layers building, friendly-unit and player vision
 * on top. Each changed tile is recorded once per run and flagged dirty on the minimap.
 * RecomputeWorldFogField blurs the states into an alpha grid that UploadFogMask copies to a
 * texture, so RecomputeWorldFogField must run before an upload.
 */
using System;
using System.Diagnostics;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.SaveSystem;

/// <summary>
/// Tiles are stored row-major with index y * width + x, and every world-to-tile conversion divides
/// by a fixed 16 world units per tile. Every array is sized once from the constructor's dimensions,
/// so a map of another size needs a new instance.
/// </summary>
public class FogOfWarSystem
{
    long _tempDebugFogBaseTicks;
    long _tempDebugFogBlurHTicks;
    long _tempDebugFogBlurVTicks;
    long _tempDebugFogNoiseTicks;
    long _tempDebugFogFlattenTicks;
    long _tempDebugFogUploadTicks;
    int _tempDebugFogRebuilds;

    /// <summary>
    /// Labels the reason a tile changed; every MarkFogTileChanged call passes one of these.
    /// </summary>
    enum TempDebugFogChangeSource : byte
    {
        PlayerDemotion,
        PlayerReveal,
        FriendlyDemotion,
        FriendlyReveal,
        BuildingDemotion,
        BuildingReveal,
        Healing,
        ShroudCleanup
    }

    /// <summary>
    /// UpdateVisibility returns at once when less than this much game time has passed since its
    /// last processed run. Calls in between change nothing, not even the changed-tile list.
    /// </summary>
    static readonly TimeSpan FowUpdateInterval = TimeSpan.FromSeconds(1.0 / 60.0);
    readonly Stopwatch _tempDebugFogReportStopwatch = Stopwatch.StartNew();
    readonly long[] _tempDebugFogChangesBySource = new long[8];
    long _tempDebugFogMaximumRebuildTicks;
    long _tempDebugFogCurrentRebuildStart;
    /// <summary>
    /// Holds, per tile, the generation in which that tile was last recorded as changed. Bumping
    /// _tempDebugFogCurrentChangedGeneration un-marks every tile at once without clearing the
    /// array.
    /// </summary>
    readonly int[] _tempDebugFogChangedGeneration;
    int _tempDebugFogCurrentChangedGeneration;
    long _tempDebugFogUniqueChanges;
    long _tempDebugFogDuplicateChanges;
    long _tempDebugApplyLosCalls;
    long _tempDebugFriendlyRebuildCalls;
    long _tempDebugBuildingRebuildCalls;

    /// <summary>
    /// Only kept here and round-tripped through saves; restore rejects Disabled for this property.
    /// </summary>
    public FogOfWarMode LastEnabledFogMode { get; set; } = FogOfWarMode.Shroud;

    TimeSpan _lastFowUpdate = TimeSpan.Zero;
    /// <summary>
    /// Filled by MarkFogTileChanged and emptied at the start of each processed update and by
    /// ClearChangedTiles.
    /// </summary>
    readonly System.Collections.Generic.List<(int X, int Y)> _changedTiles = new System.Collections.Generic.List<(int, int)>();

    TimeSpan _nextVisionDebugTime = TimeSpan.Zero;
    TimeSpan _selfHealAccumulatedTime = TimeSpan.Zero;
    /// <summary>
    /// FullResetAfterFogReenabled stamps every tile's last-seen time with this value.
    /// </summary>
    TimeSpan _lastSeenGlobal = TimeSpan.Zero;

    /// <summary>
    /// Parallel arrays indexed by Index(x, y). _lastSeen holds the game time a tile was last made
    /// or kept Visible, or was demoted, and the healing pass compares it against the self-heal
    /// threshold.
    /// </summary>
    readonly FogTileState[] _state;
    readonly TimeSpan[] _lastSeen;

    readonly int _width;
    readonly int _height;

    public int Width
    {
        get { return _width; }
    }

    public int Height
    {
        get { return _height; }
    }

    public System.Collections.Generic.IReadOnlyList<(int X, int Y)> ChangedTilesThisFrame
    {
        get { return _changedTiles; }
    }

    /// <summary>
    /// Chunk counts round up. A 100-tile-wide map gets (100 + 31) / 32 = 4 chunk columns, and the
    /// last column covers only tiles 96 to 99.
    /// </summary>
    public const int ChunkSize = 32;
    public readonly int _chunksX;
    public readonly int _chunksY;
    /// <summary>
    /// Reused by ApplyLOS on every call. They record which chunks the vision circle touches and
    /// whether each chunk lies wholly Inside, Partially inside or Outside the circle.
    /// </summary>
    bool[,] _losReachableChunks;
    int _losReachableChunksX;
    int _losReachableChunksY;
    enum LosChunkClass : byte { Outside, Partial, Inside }
    LosChunkClass[,] _losChunkClasses;

    // Per-tile penetration tracking for buildings: which tiles are currently visible *because* a building sees them
    readonly System.Collections.Generic.HashSet<int> _buildingVisibleTiles = new System.Collections.Generic.HashSet<int>();
    /// <summary>
    /// Scratch set rebuilt from nothing whenever the building signature changes. After the rebuild
    /// its contents are copied into _buildingVisibleTiles, which then names the tiles that
    /// buildings own.
    /// </summary>
    readonly System.Collections.Generic.HashSet<int> _buildingVisibleTilesCurrent = new System.Collections.Generic.HashSet<int>();
    /// <summary>
    /// long.MinValue acts as "no signature yet", so after a reset to it the next UpdateVisibility
    /// always rebuilds building vision.
    /// </summary>
    long _buildingVisibilitySignature = long.MinValue;
    /// <summary>
    /// -1 matches no real radius, which forces GenerateMask to rebuild the mask.
    /// </summary>
    int _lastMaskRadiusTiles = -1;

    // Per-tile penetration tracking for mobile friendly-unit watchtowers.
    System.Collections.Generic.List<int> _friendlyUnitVisibleTiles = new System.Collections.Generic.List<int>();
    /// <summary>
    /// This list pairs with _friendlyUnitVisibleFlagsCurrent, and _friendlyUnitVisibleTiles pairs
    /// with _friendlyUnitVisibleFlags. RebuildFriendlyUnitVisibility swaps both pairs each run, so
    /// the non-current list and flags always describe the same tiles.
    /// </summary>
    System.Collections.Generic.List<int> _friendlyUnitVisibleTilesCurrent = new System.Collections.Generic.List<int>();

    /// <summary>
    /// Every tile starts Unseen with a zero last-seen time. GenerateMask reads Core.Player1 or the
    /// player settings, so settings must be loaded before construction.
    /// </summary>
    public FogOfWarSystem(int widthInTiles, int heightInTiles)
    {
        _width = widthInTiles;
        _height = heightInTiles;

        _state = new FogTileState[_width * _height];
        _lastSeen = new TimeSpan[_width * _height];
        _friendlyUnitVisibleFlags = new bool[_state.Length];
        _friendlyUnitVisibleFlagsCurrent = new bool[_state.Length];
        _tempDebugFogChangedGeneration = new int[_state.Length];

        _chunksX = (_width + ChunkSize - 1) / ChunkSize;
        _chunksY = (_height + ChunkSize - 1) / ChunkSize;

        for (int i = 0; i < _state.Length; ++i)
        {
            _state[i] = FogTileState.Unseen;
            _lastSeen[i] = TimeSpan.Zero;
        }

        _lastPlayerPos = MyFourthGame.Engine.Math.Vector3.Zero;

        // The queue has one slot more than the tile count because the ring leaves one slot empty
        // to tell full from empty. A 10 by 10 map gets 101 slots and holds at most 100 queued
        // tiles.
        _healQueue = new int[_state.Length + 1];
        _inHealQueue = new bool[_state.Length];
        _healHead = 0;
        _healTail = 0;

        _alphaBaseWorld = new byte[_height, _width];
        _alphaTempWorld = new byte[_height, _width];
        _alphaBlurWorld = new byte[_height, _width];
        GenerateMask();
    }

    /// <summary>
    /// Does no bounds check; callers clamp coordinates first or get a wrong index or an exception.
    /// </summary>
    int Index(int x, int y)
    {
        return y * _width + x;
    }

    /// <summary>
    /// Rebuilds _losMask and its radius fields only when the vision radius in whole tiles changes.
    /// Example: vision 100 gives ceil(100 / 16) = 7, so the mask is 15 by 15 with its centre at 7,
    /// and cell (ox, oy) is true when (ox * 16)² + (oy * 16)² ≤ 100². A radius change that keeps
    /// the same tile count, such as 100 to 110, leaves the old mask in place.
    /// </summary>
    void GenerateMask()
    {
        // Prefers the live player's radius and falls back to the configured radius when there is
        // no player.
        float visionWorld = Core.Player1 != null ? Core.Player1.VisionRadius : Settings.Current.Player.PlayerVisionRadius;
        float tileSize = 16.0f;
        int newRadius = (int)System.Math.Ceiling(visionWorld / tileSize);
        if (_losMask != null && newRadius == _lastMaskRadiusTiles)
            return;

        _maskRadiusTiles = newRadius;
        _maskSize = _maskRadiusTiles * 2 + 1;
        _maskCenter = _maskRadiusTiles;
        _lastMaskRadiusTiles = _maskRadiusTiles;

        _losMask = new bool[_maskSize, _maskSize];

        float r2 = visionWorld * visionWorld;
        for (var oy = -_maskRadiusTiles; oy <= _maskRadiusTiles; ++oy)
        {
            float dy2 = oy * tileSize * (oy * tileSize);
            for (var ox = -_maskRadiusTiles; ox <= _maskRadiusTiles; ++ox)
            {
                bool isInVisionRadius = ox * tileSize * (ox * tileSize) + dy2 <= r2;
                _losMask[oy + _maskCenter, ox + _maskCenter] = isInVisionRadius;
            }
        }
    }

    void EnqueueForHealing(int idx)
    {
        // A tile is queued at most once. _inHealQueue is the membership flag and must be cleared
        // whenever an entry leaves the ring.
        if (_inHealQueue[idx])
            return;

        // Keep the newest explored memory if the bounded circular queue is full.
        // The cleanup path independently re-enqueues the complete explored set.
        int nextTail = _healTail + 1;
        if (nextTail >= _healQueue.Length)
            nextTail = 0;

        // When the ring is full, the oldest entry at head is dropped to make room. Example with 5
        // slots, head 0 and tail 4: nextTail wraps to 0, which equals head, so slot 0's entry is
        // dropped and head moves to 1. Then idx goes into slot 4 and tail becomes 0. A dropped
        // tile is found again later by RepairStrandedHealingTiles.
        if (nextTail == _healHead)
        {
            int recycledIndex = _healQueue[_healHead];
            _inHealQueue[recycledIndex] = false;
            _healHead++;
            if (_healHead >= _healQueue.Length)
                _healHead = 0;
        }

        _healQueue[_healTail] = idx;
        _healTail = nextTail;
        _inHealQueue[idx] = true;
    }

    // Coordinate-based access
    public FogTileState GetState(int x, int y)
    {
        // Out-of-range coordinates read as Unseen rather than throwing.
        if (x < 0 || y < 0 || x >= _width || y >= _height)
            return FogTileState.Unseen;
        return _state[Index(x, y)];
    }

    /// <summary>
    /// The int cast truncates toward zero, so world coordinates from -15.9 to 15.9 all land on tile
    /// 0. Only values of -16 or less give a negative tile, and those fall back to Unseen.
    /// </summary>
    public FogTileState GetStateAtWorld(float worldX, float worldY)
    {
        int tileX = (int)(worldX / 16.0f);
        int tileY = (int)(worldY / 16.0f);
        return GetState(tileX, tileY);
    }

    /// <summary>
    /// Records a tile at most once per update generation, then recovers the tile's coordinates from
    /// the flat index. With width 100, index 205 gives y = 2 and x = 5. The tile is added both to
    /// the minimap's dirty set and to ChangedTilesThisFrame.
    /// </summary>
    void MarkFogTileChanged(int idx, TempDebugFogChangeSource source)
    {
        if (_tempDebugFogChangedGeneration[idx] == _tempDebugFogCurrentChangedGeneration)
            return;
        _tempDebugFogChangedGeneration[idx] = _tempDebugFogCurrentChangedGeneration;
        int y = idx / _width;
        int x = idx - y * _width;
        MyFourthGame.Engine.Rendering.MiniMapRenderer.MarkFogTileDirty(x, y);
        _changedTiles.Add((x, y));
    }

    /// <summary>
    /// Tile states are left as they are. With the previous set empty, the next building rebuild has
    /// nothing to demote and only reveals and refreshes its new circles.
    /// </summary>
    public void ClearBuildingVisibilityTracking()
    {
        _buildingVisibleTiles.Clear();
        _buildingVisibleTilesCurrent.Clear();
        _buildingVisibilitySignature = long.MinValue;
        _buildingVisibilitySignature = long.MinValue;
    }

    /// <summary>
    /// Turns every Visible tile into Explored with a zero last-seen time and forgets friendly-unit
    /// ownership. The zero player position then makes the next UpdateVisibility apply the player's
    /// vision afresh. Building tiles are demoted too, but their set is kept, so the forced rebuild
    /// re-reveals them. None of these demotions is queued for healing or reported as a changed
    /// tile.
    /// </summary>
    public void ResetPlayerVisionTracking()
    {
        _lastPlayerPos = MyFourthGame.Engine.Math.Vector3.Zero;
        for (int i = 0; i < _state.Length; ++i)
        {
            if (_state[i] == FogTileState.Visible)
            {
                _state[i] = FogTileState.Explored;
                _lastSeen[i] = TimeSpan.Zero;
            }
        }
        _buildingVisibilitySignature = long.MinValue;
        System.Array.Clear(_friendlyUnitVisibleFlags, 0, _friendlyUnitVisibleFlags.Length);
        System.Array.Clear(_friendlyUnitVisibleFlagsCurrent, 0, _friendlyUnitVisibleFlagsCurrent.Length);
        _friendlyUnitVisibleTiles.Clear();
        _friendlyUnitVisibleTilesCurrent.Clear();
    }

    /// <summary>
    /// For each building that contributes vision, folds its list index, position bits, vision
    /// radius bits, width and height into one 64-bit value by XOR then multiply, with wrap-around
    /// arithmetic. A move, resize, radius change, destruction or reordering of contributing
    /// buildings changes these inputs, and RebuildBuildingVisibilityIfChanged skips all work when
    /// the value repeats.
    /// </summary>
    long CalculateBuildingVisibilitySignature()
    {
        long signature = unchecked((long)1469598103934665603L);
        var buildings = Core.BuildingsList;
        for (int i = 0; i < buildings.Count; i++)
        {
            var building = buildings[i];
            // This filter must stay identical to the one in RebuildBuildingVisibilityIfChanged;
            // otherwise a building could affect vision without affecting the signature.
            if (building == null || building.IsDestroyed || building.VisionRadius <= 0.0f)
                continue;

            signature ^= i;
            signature *= 1099511628211L;
            signature ^= BitConverter.SingleToInt32Bits(building.WorldPosition.X);
            signature *= 1099511628211L;
            signature ^= BitConverter.SingleToInt32Bits(building.WorldPosition.Y);
            signature *= 1099511628211L;
            signature ^= BitConverter.SingleToInt32Bits(building.VisionRadius);
            signature *= 1099511628211L;
            signature ^= building.Width;
            signature *= 1099511628211L;
            signature ^= building.Height;
            signature *= 1099511628211L;
        }
        return signature;
    }

    /// <summary>
    /// Adds every tile whose centre lies within radiusWorld of (worldX, worldY), testing only tiles
    /// in the clamped bounding box. Example: centre (40, 40) with radius 20 scans tiles 1 to 3 on
    /// each axis. Row 2 keeps tiles 1, 2 and 3 (dx² = 256 ≤ 400), while rows 1 and 3 keep only tile
    /// 2 (256 + 0), which gives a five-tile plus shape.
    /// </summary>
    void MarkBuildingVisionCircle(float worldX, float worldY, float radiusWorld)
    {
        float tileSize = 16.0f;
        float r2 = radiusWorld * radiusWorld;
        int minTileX = System.Math.Max(0, (int)System.MathF.Floor((worldX - radiusWorld) / tileSize));
        int maxTileX = System.Math.Min(_width - 1, (int)System.MathF.Floor((worldX + radiusWorld) / tileSize));
        int minTileY = System.Math.Max(0, (int)System.MathF.Floor((worldY - radiusWorld) / tileSize));
        int maxTileY = System.Math.Min(_height - 1, (int)System.MathF.Floor((worldY + radiusWorld) / tileSize));
        for (int tileY = minTileY; tileY <= maxTileY; ++tileY)
        {
            float dy = tileY * tileSize + tileSize * 0.5f - worldY;
            float dy2 = dy * dy;
            int rowBase = tileY * _width;
            for (int tileX = minTileX; tileX <= maxTileX; ++tileX)
            {
                float dx = tileX * tileSize + tileSize * 0.5f - worldX;
                if (dx * dx + dy2 <= r2)
                    _buildingVisibleTilesCurrent.Add(rowBase + tileX);
            }
        }
    }

    /// <summary>
    /// Uses the same centre-in-circle test as the building version. The per-tile flag keeps
    /// _friendlyUnitVisibleTilesCurrent free of duplicates where several units' circles overlap.
    /// </summary>
    void MarkFriendlyUnitVisionCircle(float worldX, float worldY, float radiusWorld)
    {
        if (radiusWorld <= 0.0f)
            return;
        float tileSize = 16.0f;
        float r2 = radiusWorld * radiusWorld;
        int minTileX = System.Math.Max(0, (int)System.MathF.Floor((worldX - radiusWorld) / tileSize));
        int maxTileX = System.Math.Min(_width - 1, (int)System.MathF.Floor((worldX + radiusWorld) / tileSize));
        int minTileY = System.Math.Max(0, (int)System.MathF.Floor((worldY - radiusWorld) / tileSize));
        int maxTileY = System.Math.Min(_height - 1, (int)System.MathF.Floor((worldY + radiusWorld) / tileSize));
        for (int tileY = minTileY; tileY <= maxTileY; ++tileY)
        {
            float dy = tileY * tileSize + tileSize * 0.5f - worldY;
            float dy2 = dy * dy;
            int rowBase = tileY * _width;
            for (int tileX = minTileX; tileX <= maxTileX; ++tileX)
            {
                float dx = tileX * tileSize + tileSize * 0.5f - worldX;
                if (dx * dx + dy2 > r2)
                    continue;

                int idx = rowBase + tileX;
                if (!_friendlyUnitVisibleFlagsCurrent[idx])
                {
                    _friendlyUnitVisibleFlagsCurrent[idx] = true;
                    _friendlyUnitVisibleTilesCurrent.Add(idx);
                }
            }
        }
    }

    /// <summary>
    /// Returns false without touching any tile when the signature matches, so building-owned tiles
    /// get fresh last-seen times only when a building input changes. Otherwise each circle is
    /// centred on the building's footprint (position plus half its size). Tiles that left the set
    /// are demoted, tiles in the set are made Visible, and the set is stored as the new owner list.
    /// Returning true makes UpdateVisibility re-apply the player's vision, which restores any
    /// demoted tile the player still sees.
    /// </summary>
    bool RebuildBuildingVisibilityIfChanged(FogOfWarMode mode, MyFourthGame.Engine.Math.Vector3 playerPos, TimeSpan gameTime)
    {
        long signature = CalculateBuildingVisibilitySignature();
        if (signature == _buildingVisibilitySignature)
            return false;

        _buildingVisibilitySignature = signature;
        _buildingVisibleTilesCurrent.Clear();
        var buildings = Core.BuildingsList;
        for (int i = 0; i < buildings.Count; i++)
        {
            var building = buildings[i];
            if (building == null || building.IsDestroyed || building.VisionRadius <= 0.0f)
                continue;
            float centerX = building.WorldPosition.X + building.Width * 0.5f;
            float centerY = building.WorldPosition.Y + building.Height * 0.5f;
            MarkBuildingVisionCircle(centerX, centerY, building.VisionRadius);
        }

        // Demote or refresh only changed buildings-vision tiles.
        foreach (var idx in _buildingVisibleTiles)
        {
            if (!_buildingVisibleTilesCurrent.Contains(idx))
            {
                if (_state[idx] == FogTileState.Visible)
                {
                    _state[idx] = FogTileState.Explored;
                    _lastSeen[idx] = gameTime;
                    if (mode == FogOfWarMode.EnabledSelfHealing)
                        EnqueueForHealing(idx);
                    MarkFogTileChanged(idx, TempDebugFogChangeSource.BuildingDemotion);
                }
            }
        }
        // A tile counts as a reveal only when it was not already Visible, so tiles that are merely
        // refreshed stay out of the changed list.
        foreach (var idx in _buildingVisibleTilesCurrent)
        {
            if (_state[idx] == FogTileState.Visible)
            {
                _lastSeen[idx] = gameTime;
            }
            else
            {
                _state[idx] = FogTileState.Visible;
                _lastSeen[idx] = gameTime;
                MarkFogTileChanged(idx, TempDebugFogChangeSource.BuildingReveal);
            }
        }

        _buildingVisibleTiles.Clear();
        foreach (var idx in _buildingVisibleTilesCurrent)
            _buildingVisibleTiles.Add(idx);

        return true;
    }

    /// <summary>
    /// Skips all work when there are no pooled units and no tiles were owned on the last run.
    /// Otherwise it builds the current set from each live pool entry with a positive radius,
    /// centred at position plus half size. It then demotes last run's tiles that no unit, building
    /// or player circle covers now. Finally it reveals and timestamps every current tile on every
    /// call and swaps the buffers.
    /// </summary>
    void RebuildFriendlyUnitVisibility(FogOfWarMode mode, MyFourthGame.Engine.Math.Vector3 playerPos, TimeSpan gameTime)
    {
        if (FriendlyBotCollectorPool.Count <= 0 && _friendlyUnitVisibleTiles.Count == 0)
            return;

        _friendlyUnitVisibleTilesCurrent.Clear();
        for (int i = 0; i < FriendlyBotCollectorPool.Count; ++i)
        {
            if (FriendlyBotCollectorPool.Instances[i] == null)
                continue;
            float radius = FriendlyBotCollectorPool.VisionRadius[i];
            if (radius <= 0.0f)
                continue;
            float cx = FriendlyBotCollectorPool.X[i] + FriendlyBotCollectorPool.Width[i] * 0.5f;
            float cy = FriendlyBotCollectorPool.Y[i] + FriendlyBotCollectorPool.Height[i] * 0.5f;
            MarkFriendlyUnitVisionCircle(cx, cy, radius);
        }

        // A missing player gives radius 0, so only a tile centre exactly on playerPos would be
        // spared from demotion.
        float playerRadius = Core.Player1?.VisionRadius ?? 0.0f;
        float playerRadiusSq = playerRadius * playerRadius;
        float tileSize = 16.0f;

        for (int i = 0; i < _friendlyUnitVisibleTiles.Count; ++i)
        {
            int idx = _friendlyUnitVisibleTiles[i];
            if (_friendlyUnitVisibleFlagsCurrent[idx] || _buildingVisibleTiles.Contains(idx))
                continue;

            int tileY = idx / _width;
            float tileCenterX = (idx - tileY * _width) * tileSize + tileSize * 0.5f;
            float tileCenterY = tileY * tileSize + tileSize * 0.5f;
            float dx = tileCenterX - playerPos.X;
            float dy = tileCenterY - playerPos.Y;
            // Tiles inside the player's circle stay Visible, because the player's vision is
            // re-applied only when the player changes tile and would not restore them otherwise.
            if (dx * dx + dy * dy <= playerRadiusSq)
                continue;

            if (_state[idx] == FogTileState.Visible)
            {
                _state[idx] = FogTileState.Explored;
                _lastSeen[idx] = gameTime;
                if (mode == FogOfWarMode.EnabledSelfHealing)
                    EnqueueForHealing(idx);
                MarkFogTileChanged(idx, TempDebugFogChangeSource.FriendlyDemotion);
            }
        }

        for (int i = 0; i < _friendlyUnitVisibleTilesCurrent.Count; ++i)
        {
            int idx = _friendlyUnitVisibleTilesCurrent[i];
            if (_state[idx] != FogTileState.Visible)
            {
                _state[idx] = FogTileState.Visible;
                MarkFogTileChanged(idx, TempDebugFogChangeSource.FriendlyReveal);
            }
            _lastSeen[idx] = gameTime;
        }

        // Clears the old flags through the old list rather than the whole array, so the cost
        // follows the number of owned tiles, not the map size. After the swaps, the non-current
        // flags and list hold this run's tiles, and the current flags and list are all false and
        // empty for the next run.
        for (int i = 0; i < _friendlyUnitVisibleTiles.Count; ++i)
        {
            _friendlyUnitVisibleFlags[_friendlyUnitVisibleTiles[i]] = false;
        }

        var oldFlags = _friendlyUnitVisibleFlagsCurrent;
        _friendlyUnitVisibleFlagsCurrent = _friendlyUnitVisibleFlags;
        _friendlyUnitVisibleFlags = oldFlags;

        var oldTiles = _friendlyUnitVisibleTilesCurrent;
        _friendlyUnitVisibleTilesCurrent = _friendlyUnitVisibleTiles;
        _friendlyUnitVisibleTiles = oldTiles;
        _friendlyUnitVisibleTilesCurrent.Clear();
    }

/// <summary>
/// The order of steps matters: the player's old area is demoted, then healing runs, then buildings
/// and friendly units are rebuilt, and the player's circle is applied last. As a result, any tile
/// the player still sees ends the update Visible even if an earlier step demoted it. Tiles are
/// marked once per generation, so such a demote-then-reveal appears once in the changed list even
/// though the tile's final state is unchanged.
/// </summary>
public void UpdateVisibility(FogOfWarMode mode, MyFourthGame.Engine.Math.Vector3 playerPos, TimeSpan gameTime)
    {
        if (gameTime - _lastFowUpdate < FowUpdateInterval)
            return;
        
        _changedTiles.Clear(); // Clear before all work so every ChangedTile write path feeds minimap invalidation.
        // The generation wraps before it can overflow: stamps are reset to 0 and counting restarts
        // at 1, so no stale stamp can match the current generation.
        if (_tempDebugFogCurrentChangedGeneration >= int.MaxValue - 1)
        {
            System.Array.Clear(_tempDebugFogChangedGeneration, 0, _tempDebugFogChangedGeneration.Length);
            _tempDebugFogCurrentChangedGeneration = 1;
        }
        else
        {
            _tempDebugFogCurrentChangedGeneration++;
        }
        _lastFowUpdate = gameTime;
        // Disabled mode records the mode and stops before touching any tile, leaving the changed
        // list empty.
        if (mode == FogOfWarMode.Disabled)
        {
            _lastMode = mode;
            return;
        }
        GenerateMask();
        // A zero _lastPlayerPos marks "no position yet" after construction, a reset or
        // ResetPlayerVisionTracking, so vision is applied right away at the current position.
        // Core.Player1 must be non-null here.
        if (_lastPlayerPos == MyFourthGame.Engine.Math.Vector3.Zero)
        {
            ApplyLOS(playerPos.X, playerPos.Y, Core.Player1.VisionRadius, gameTime);
        }

        // Regeneration limited to when mode switches between Shroud and Enabled mode [to avoid always revealing radius]
        if (_lastMode == FogOfWarMode.Shroud)
        {
            // Leaving Shroud for either enabled mode demotes everything outside the player's
            // radius. It also resets building tracking so buildings reveal their tiles again in
            // this update's rebuild.
            if (mode == FogOfWarMode.Enabled || mode == FogOfWarMode.EnabledSelfHealing)
            {
                CleanupAfterShroud(playerPos, gameTime);
                // Reinitialize building visibility tracking so they contribute again in Enabled modes
                _buildingVisibleTiles.Clear();
                _buildingVisibleTilesCurrent.Clear();
                _buildingVisibilitySignature = long.MinValue;
            }
        }
        _lastMode = mode;

        if (mode == FogOfWarMode.Shroud)
        {
            // One initial refresh if we just entered Shroud mode or haven't been updated in a while
            // Use 0 as a marker for "not yet initialized for this position"
            if (_lastPlayerPos == MyFourthGame.Engine.Math.Vector3.Zero)
            {
                ApplyLOS(playerPos.X, playerPos.Y, Core.Player1.VisionRadius, gameTime);
            }
        }

        bool playerMoved = false;

        // 1. Player depth: detect a change of the player's tile
        int playerTileX = (int)(playerPos.X / 16.0f);
        // The player counts as moved only when the tile changes, not on motion within a tile.
        // Example: after a reset the old position is zero, which is tile (0, 0), so a player at
        // (200, 100), tile (12, 6), counts as moved.
        int playerTileY = (int)(playerPos.Y / 16.0f);
        int oldPlayerTileX = (int)(_lastPlayerPos.X / 16.0f); // The previous player tile position bounds the demotion scan.
        int oldPlayerTileY = (int)(_lastPlayerPos.Y / 16.0f); // The previous player tile position bounds the demotion scan.
        if (playerTileX != oldPlayerTileX || playerTileY != oldPlayerTileY)
        {
            playerMoved = true;
        }

        // Demote when the Explorer leaves a tile outside building and friendly-unit protection;
        // Shroud keeps what the player has seen visible.
        if (playerMoved && mode != FogOfWarMode.Shroud)
        {
            // Scans the square around the old tile out to the mask radius plus two tiles. Every
            // Visible tile there that no building or friendly unit owns is demoted, including
            // tiles still inside the new circle; the ApplyLOS call at the end of the update turns
            // those back to Visible. The friendly ownership checked here is from the last update,
            // since the friendly rebuild runs later.
            int scanRadius = _maskRadiusTiles + 2;
            int minScanX = System.Math.Max(0, oldPlayerTileX - scanRadius);
            int maxScanX = System.Math.Min(_width - 1, oldPlayerTileX + scanRadius);
            int minScanY = System.Math.Max(0, oldPlayerTileY - scanRadius);
            int maxScanY = System.Math.Min(_height - 1, oldPlayerTileY + scanRadius);
            for (int y = minScanY; y <= maxScanY; ++y)
            {
                int rowBase = y * _width;
                for (int x = minScanX; x <= maxScanX; ++x)
                {
                    int idx = rowBase + x;
                    if (_state[idx] != FogTileState.Visible) continue;
                    if (_buildingVisibleTiles.Contains(idx)) continue;
                    if (_friendlyUnitVisibleFlags[idx]) continue;
                    _state[idx] = FogTileState.Explored;
                    _lastSeen[idx] = gameTime;
                    // Tiles are queued in every mode, but the queue is only drained in
                    // self-healing mode.
                    EnqueueForHealing(idx);
                    MarkFogTileChanged(idx, TempDebugFogChangeSource.PlayerDemotion);
                }
            }
        }

        // Self-healing queue: only process tiles that were explored (enqueued), not the entire map
        if (mode == FogOfWarMode.EnabledSelfHealing)
        {
            // Runs before the drain, so tiles that fell out of the ring are back in it before any
            // entries are popped.
            RepairStrandedHealingTiles();
        }

        if (mode == FogOfWarMode.EnabledSelfHealing)
        {
            TimeSpan idleThreshold = TimeSpan.FromSeconds(Settings.Current.FogOfWar.FogSelfHealSeconds);
            int processed = 0;

            // Pops at most HealTilesPerFrame entries, and skipped entries count toward that limit.
            // A tile that is no longer Explored leaves the queue for good, and an expired one
            // turns Unseen. One not yet expired goes back to the tail, so with n queued tiles each
            // is rechecked about every n / 512 updates.
            while (processed < HealTilesPerFrame && _healHead != _healTail)
            {
                int idx = _healQueue[_healHead];
                _healHead = _healHead + 1;
                if (_healHead >= _healQueue.Length)
                    _healHead = 0;
                _inHealQueue[idx] = false;
                processed++;

                // Re-check if the tile is still eligible (not visible now) and long since seen
                if (_state[idx] != FogTileState.Explored)
                    continue;

                // Example with a 30-second threshold: a tile last seen at 10 s is re-queued at 35
                // s, after 25 s idle. It turns Unseen on its first check at or after 40 s.
                if (gameTime - _lastSeen[idx] >= idleThreshold)
                {
                    _state[idx] = FogTileState.Unseen;
                    MarkFogTileChanged(idx, TempDebugFogChangeSource.Healing);
                }
                else
                {
                    // Not yet expired; re-enqueue for later check
                    EnqueueForHealing(idx);
                }
            }
        }

        // 2. Buildings depth: rebuild penetration contribution only when vision inputs changed.
        bool buildingsChanged = RebuildBuildingVisibilityIfChanged(mode, playerPos, gameTime);
        // Runs after the building rebuild because its demotion skips tiles in
        // _buildingVisibleTiles, and that set must already reflect this update.
        RebuildFriendlyUnitVisibility(mode, playerPos, gameTime);

        // 3. Refresh radius once if movement or building contribution changed.
        if ((playerMoved || buildingsChanged) && Core.Player1 != null)
        {
            // The circle is re-applied only on a tile change or a building change. A stationary
            // player's tiles keep the last-seen time from the last time the circle was applied.
            ApplyLOS(playerPos.X, playerPos.Y, Core.Player1.VisionRadius, gameTime);
        }

        // Stored on every processed update, so the next update compares tiles against this
        // position.
        _lastPlayerPos = playerPos;
    }

    /// <summary>
    /// Reveals tiles around the point, visiting only chunks the circle reaches. Inside chunks are
    /// revealed whole without a distance test, and in Partial chunks each tile centre is tested
    /// against radiusWorld. Tiles already Visible only get a fresh last-seen time. Newly revealed
    /// tiles are queued for healing only when _lastMode is self-healing; during UpdateVisibility's
    /// first-position call, _lastMode still holds the previous update's mode.
    /// </summary>
    public void ApplyLOS(float worldX, float worldY, float radiusWorld, TimeSpan gameTime)
    {
        int tileX = (int)(worldX / 16.0f);
        int tileY = (int)(worldY / 16.0f);

        int radiusTiles = (int)System.Math.Ceiling(radiusWorld / 16.0f);

        int minX = System.Math.Max(0, tileX - radiusTiles);
        int maxX = System.Math.Min(_width - 1, tileX + radiusTiles);
        int minY = System.Math.Max(0, tileY - radiusTiles);
        int maxY = System.Math.Min(_height - 1, tileY + radiusTiles);

        BuildLosReachableChunks(tileX, tileY, radiusTiles);

        for (int cy = 0; cy < _chunksY; ++cy)
        {
            for (int cx = 0; cx < _chunksX; ++cx)
            {
                if (!_losReachableChunks[cx, cy])
                    continue;

                var cls = _losChunkClasses[cx, cy];
                if (cls == LosChunkClass.Outside)
                    continue;

                int chunkLeft = cx * ChunkSize;
                int chunkTop = cy * ChunkSize;
                int chunkRight = System.Math.Min(chunkLeft + ChunkSize, _width);
                int chunkBottom = System.Math.Min(chunkTop + ChunkSize, _height);

                if (cls == LosChunkClass.Inside)
                {
                    for (int y = chunkTop; y < chunkBottom; ++y)
                    {
                        int rowBase = y * _width;
                        for (int x = chunkLeft; x < chunkRight; ++x)
                        {
                            int idx = rowBase + x;
                            if (_state[idx] != FogTileState.Visible)
                            {
                                var prevTileState = _state[idx];
                                _state[idx] = FogTileState.Visible;
                                _lastSeen[idx] = gameTime;
                                if (_lastMode == FogOfWarMode.EnabledSelfHealing)
                                    EnqueueForHealing(idx);
                                MarkFogTileChanged(idx, TempDebugFogChangeSource.PlayerReveal);
                            }
                            else
                            {
                                _lastSeen[idx] = gameTime;
                            }
                        }
                    }
                    continue;
                }

                float tileSize = 16.0f;
                float r2 = radiusWorld * radiusWorld;
                for (int y = chunkTop; y < chunkBottom; ++y)
                {
                    float dy = y * tileSize + tileSize * 0.5f - worldY;
                    float dy2 = dy * dy;
                    int rowBase = y * _width;
                    for (int x = chunkLeft; x < chunkRight; ++x)
                    {
                        float dx = x * tileSize + tileSize * 0.5f - worldX;
                        if (dx * dx + dy2 > r2)
                            continue;

                        int idx = rowBase + x;
                        if (_state[idx] != FogTileState.Visible)
                        {
                            _state[idx] = FogTileState.Visible;
                            _lastSeen[idx] = gameTime;
                            if (_lastMode == FogOfWarMode.EnabledSelfHealing)
                                EnqueueForHealing(idx);
                            MarkFogTileChanged(idx, TempDebugFogChangeSource.PlayerReveal);
                        }
                        else
                        {
                            _lastSeen[idx] = gameTime;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Scans the whole map once and demotes every Visible tile whose centre lies outside the
    /// configured player vision radius around playerPos, queuing each one for healing. This radius
    /// comes from settings, not from Core.Player1. Tiles inside the radius stay Visible.
    /// </summary>
    void CleanupAfterShroud(MyFourthGame.Engine.Math.Vector3 playerPos, TimeSpan gameTime)
    {
        float tileSize = 16.0f;
        float playerVisionRadius = Settings.Current.Player.PlayerVisionRadius;
        float playerRadSq = playerVisionRadius * playerVisionRadius;
        
        for (int j = 0; j < _height; ++j)
        {
            int rowBase = j * _width;
            float worldPosYOfTile = j * tileSize + tileSize * 0.5f;
            float dy = worldPosYOfTile - playerPos.Y;
            float dy2 = dy * dy;
            for (int i = 0; i < _width; ++i)
            {
                int idx = rowBase + i;
                if (_state[idx] != FogTileState.Visible)
                    continue;

                float worldPosXOfTile = i * tileSize + tileSize * 0.5f;
                float dx = worldPosXOfTile - playerPos.X;
                if (dx * dx + dy2 > playerRadSq)
                {
                    _state[idx] = FogTileState.Explored; // Keep explored memory after Shroud toggle.
                    _lastSeen[idx] = gameTime;
                    MarkFogTileChanged(idx, TempDebugFogChangeSource.ShroudCleanup);
                    EnqueueForHealing(idx);
                }
            }
        }
    }

    /// <summary>
    /// Clamps the centre tile into the chunk's tile rectangle to find the chunk's nearest tile,
    /// then compares the squared tile distance with the radius. Example: centre (40, 10) with
    /// radius 7: chunk column 1 (tiles 32 to 63) contains x = 40, distance 0, so it is reached.
    /// Column 2 starts at 64, 24 tiles away, so it is not.
    /// </summary>
    bool DoesLOSReachChunk(int cx, int cy, int centerTileX, int centerTileY, int radiusTiles)
    {
        int chunkLeft = cx * ChunkSize;
        int chunkTop = cy * ChunkSize;
        int chunkRight = System.Math.Min(chunkLeft + ChunkSize - 1, _width - 1);
        int chunkBottom = System.Math.Min(chunkTop + ChunkSize - 1, _height - 1);

        int closestX = System.Math.Max(chunkLeft, System.Math.Min(centerTileX, chunkRight));
        int closestY = System.Math.Max(chunkTop, System.Math.Min(centerTileY, chunkBottom));

        int dx = closestX - centerTileX;
        int dy = closestY - centerTileY;
        return dx * dx + dy * dy <= radiusTiles * radiusTiles;
    }

    /// <summary>
    /// Allocates the grids on first use and resets every chunk to Outside on every call, then
    /// classifies only the chunks in the circle's bounding box. A reached chunk is Inside when all
    /// four corner tiles are within radiusTiles, which places the whole rectangle inside the disc;
    /// otherwise it is Partial. Example: centre (48, 48) with radius 40: chunk (1, 1) spans tiles
    /// 32 to 63, and its farthest corner is 16 tiles away on each axis. Since 512 ≤ 1600, the chunk
    /// is Inside.
    /// </summary>
    void BuildLosReachableChunks(int centerTileX, int centerTileY, int radiusTiles)
    {
        if (_losReachableChunks == null || _losReachableChunksX != _chunksX || _losReachableChunksY != _chunksY)
        {
            _losReachableChunksX = _chunksX;
            _losReachableChunksY = _chunksY;
            _losReachableChunks = new bool[_chunksX, _chunksY];
            _losChunkClasses = new LosChunkClass[_chunksX, _chunksY];
        }

        for (int cy = 0; cy < _chunksY; ++cy)
        {
            for (int cx = 0; cx < _chunksX; ++cx)
            {
                _losReachableChunks[cx, cy] = false;
                _losChunkClasses[cx, cy] = LosChunkClass.Outside;
            }
        }

        // C# integer division truncates toward zero, so a negative left edge such as -5 / 32
        // already gives 0; the clamps below handle the remaining cases.
        int minCx = (centerTileX - radiusTiles) / ChunkSize;
        int maxCx = (centerTileX + radiusTiles) / ChunkSize;
        int minCy = (centerTileY - radiusTiles) / ChunkSize;
        int maxCy = (centerTileY + radiusTiles) / ChunkSize;

        if (minCx < 0) minCx = 0;
        if (minCy < 0) minCy = 0;
        if (maxCx >= _chunksX) maxCx = _chunksX - 1;
        if (maxCy >= _chunksY) maxCy = _chunksY - 1;

        for (int cy = minCy; cy <= maxCy; ++cy)
        {
            for (int cx = minCx; cx <= maxCx; ++cx)
            {
                bool reaches = DoesLOSReachChunk(cx, cy, centerTileX, centerTileY, radiusTiles);
                _losReachableChunks[cx, cy] = reaches;
                if (!reaches)
                {
                    _losChunkClasses[cx, cy] = LosChunkClass.Outside;
                    continue;
                }

                int chunkLeft = cx * ChunkSize;
                int chunkTop = cy * ChunkSize;
                int chunkRight = System.Math.Min(chunkLeft + ChunkSize - 1, _width - 1);
                int chunkBottom = System.Math.Min(chunkTop + ChunkSize - 1, _height - 1);

                int dLeft = chunkLeft - centerTileX;
                int dTop = chunkTop - centerTileY;
                int dRight = chunkRight - centerTileX;
                int dBottom = chunkBottom - centerTileY;

                int radiusSq = radiusTiles * radiusTiles;

                bool c1 = dLeft * dLeft + dTop * dTop <= radiusSq;
                bool c2 = dRight * dRight + dTop * dTop <= radiusSq;
                bool c3 = dLeft * dLeft + dBottom * dBottom <= radiusSq;
                bool c4 = dRight * dRight + dBottom * dBottom <= radiusSq;

                if (c1 && c2 && c3 && c4)
                {
                    _losChunkClasses[cx, cy] = LosChunkClass.Inside;
                }
                else
                {
                    _losChunkClasses[cx, cy] = LosChunkClass.Partial;
                }
            }
        }
    }


    // ===== State Save / Restore =====

    public FogSaveData CaptureSaveState()
    {
        // Copies tile states as bytes and last-seen times as ticks. The healing ring is walked
        // from head to tail, so the saved array keeps queue order. The scratch sets are not saved,
        // and the active fog mode is read from the global settings.
        byte[] tileStates = new byte[_state.Length];
        long[] lastSeenTicks = new long[_lastSeen.Length];
        for (int i = 0; i < _state.Length; ++i)
        {
            tileStates[i] = (byte)_state[i];
            lastSeenTicks[i] = _lastSeen[i].Ticks;
        }

        // Copy healing queue content from head to tail
        var healList = new System.Collections.Generic.List<int>();
        int h = _healHead;
        while (h != _healTail)
        {
            healList.Add(_healQueue[h]);
            h = h + 1;
            if (h >= _healQueue.Length)
                h = 0;
        }

        return new FogSaveData
        {
            TileStates = tileStates,
            LastSeenTicks = lastSeenTicks,
            HealingQueue = healList.ToArray(),
            BuildingVisibleTiles = new System.Collections.Generic.List<int>(_buildingVisibleTiles).ToArray(),
            FriendlyUnitVisibleTiles = new System.Collections.Generic.List<int>(_friendlyUnitVisibleTiles).ToArray(),
            LastFowUpdateTicks = _lastFowUpdate.Ticks,
            NextVisionDebugTimeTicks = _nextVisionDebugTime.Ticks,
            LastMode = (int)_lastMode,
            FogMode = (int)MyFourthGame.Engine.Configuration.Settings.Current.FogOfWar.FogMode,
            LastEnabledFogMode = (int)LastEnabledFogMode,
            SelfHealAccumulatedTimeTicks = _selfHealAccumulatedTime.Ticks,
            LastSeenGlobalTicks = _lastSeenGlobal.Ticks,
            LastPlayerPosition = _lastPlayerPos,
            HealAuditCursor = _healAuditCursor
        };
    }

    /// <summary>
    /// Checks a save against explicit world dimensions and needs no FogOfWarSystem instance; the
    /// rules mirror ValidateRestoreData. The checked multiply throws OverflowException when width
    /// times height exceeds the int range. Only bytes 0 to 2 pass as tile states. The healing queue
    /// may hold at most tileCount entries, the ring's capacity, and may contain duplicates. The
    /// heal-audit cursor may equal tileCount because the audit wraps it to 0.
    /// </summary>
    public static void ValidateDetachedRestoreData(FogSaveData saveData, int worldWidthInTiles, int worldHeightInTiles)
    {
        if (saveData == null)
            throw new ArgumentNullException("saveData");

        int tileCount = checked(worldWidthInTiles * worldHeightInTiles);
        if (saveData.TileStates == null || saveData.TileStates.Length != tileCount ||
            saveData.LastSeenTicks == null || saveData.LastSeenTicks.Length != tileCount)
        {
            throw new InvalidOperationException(
                "Saved fog dimensions do not match the saved Ai Command world. " +
                "World=" + worldWidthInTiles + "x" + worldHeightInTiles +
                "; Expected=" + tileCount +
                "; TileStates=" + ((saveData.TileStates ==
                null) ? -1 : saveData.TileStates.Length) + "; LastSeenTicks=" + ((saveData.LastSeenTicks == null) ? -1 : saveData.LastSeenTicks.Length) + "; BuildingVisibleTiles=" + ((saveData.BuildingVisibleTiles == null) ? -1 : saveData.BuildingVisibleTiles.Length) + "; FriendlyUnitVisibleTiles=" + ((saveData.FriendlyUnitVisibleTiles == null) ? -1 : saveData.FriendlyUnitVisibleTiles.Length) + ".");
        }

        if (saveData.HealingQueue == null)
            throw new InvalidOperationException("Saved fog healing queue is missing.");

        // The live circular queue is allocated with one unused slot so full and
        // empty are distinguishable without changing queue behavior.
        if (saveData.HealingQueue.Length >= tileCount + 1)
            throw new InvalidOperationException("Saved fog healing queue exceeds the saved world capacity.");

        if (saveData.BuildingVisibleTiles == null)
            throw new InvalidOperationException("Saved fog building visibility ownership is missing.");

        if (saveData.FriendlyUnitVisibleTiles == null)
            throw new InvalidOperationException("Saved fog friendly-unit visibility ownership is missing.");

        for (int i = 0; i < saveData.TileStates.Length; ++i)
        {
            if (saveData.TileStates[i] > 2)
                throw new InvalidOperationException("Saved fog contains invalid tile state " + saveData.TileStates[i] + ".");
        }

        for (int i = 0; i < saveData.HealingQueue.Length; ++i)
        {
            int tileIndex = saveData.HealingQueue[i];
            if (tileIndex < 0 || tileIndex >= tileCount)
                throw new InvalidOperationException("Saved fog healing queue contains an invalid tile index.");
        }

        ValidateDetachedVisibleTileSet(saveData.BuildingVisibleTiles, tileCount);
        ValidateDetachedVisibleTileSet(saveData.FriendlyUnitVisibleTiles, tileCount);

        if (!Enum.IsDefined(typeof(FogOfWarMode), saveData.LastMode))
            throw new InvalidOperationException("Saved fog contains invalid mode " + saveData.LastMode + ".");
        if (!Enum.IsDefined(typeof(FogOfWarMode), saveData.FogMode))
            throw new InvalidOperationException("Saved fog contains invalid active mode " + saveData.FogMode + ".");
        if (!Enum.IsDefined(typeof(FogOfWarMode), saveData.LastEnabledFogMode) || saveData.LastEnabledFogMode == (int)FogOfWarMode.Disabled)
            throw new InvalidOperationException("Saved fog contains invalid last-enabled mode " + saveData.LastEnabledFogMode + ".");
        if (saveData.HealAuditCursor < 0 || saveData.HealAuditCursor > tileCount)
            throw new InvalidOperationException("Saved fog contains invalid heal-audit cursor " + saveData.HealAuditCursor + ".");
    }

    /// <summary>
    /// Rejects any index outside 0 to tileCount - 1; duplicate indices pass.
    /// </summary>
    static void ValidateDetachedVisibleTileSet(int[] savedTiles, int tileCount)
    {
        for (int i = 0; i < savedTiles.Length; ++i)
        {
            int tileIndex = savedTiles[i];
            if (tileIndex < 0 || tileIndex >= tileCount)
                throw new InvalidOperationException("Saved fog visibility ownership contains an invalid tile index.");
        }
    }

    /// <summary>
    /// Applies the same rules as ValidateDetachedRestoreData, but against this instance's arrays.
    /// _healQueue.Length is tileCount + 1, so the queue limit is the same. Nothing is changed here,
    /// which lets RestoreSaveState throw before it alters any field.
    /// </summary>
    public void ValidateRestoreData(FogSaveData saveData)
    {
        if (saveData == null)
            throw new ArgumentNullException("saveData");

        if (saveData.TileStates == null || saveData.TileStates.Length != _state.Length ||
            saveData.LastSeenTicks == null || saveData.LastSeenTicks.Length != _lastSeen.Length)
        {
            throw new InvalidOperationException("Saved fog dimensions do not match the current Ai Command world.");
        }

        if (saveData.HealingQueue == null)
            throw new InvalidOperationException("Saved fog healing queue is missing.");

        // The live circular queue is allocated with one unused slot so full and
        // empty are distinguishable without changing queue behavior.
        if (saveData.HealingQueue.Length >= _healQueue.Length)
            throw new InvalidOperationException("Saved fog healing queue exceeds the current world capacity.");

        if (saveData.BuildingVisibleTiles == null)
            throw new InvalidOperationException("Saved fog building visibility ownership is missing.");

        if (saveData.FriendlyUnitVisibleTiles == null)
            throw new InvalidOperationException("Saved fog friendly-unit visibility ownership is missing.");

        for (int i = 0; i < saveData.TileStates.Length; ++i)
        {
            if (saveData.TileStates[i] > 2)
                throw new InvalidOperationException("Saved fog contains invalid tile state " + saveData.TileStates[i] + ".");
        }

        for (int i = 0; i < saveData.HealingQueue.Length; ++i)
        {
            int tileIndex = saveData.HealingQueue[i];
            if (tileIndex < 0 || tileIndex >= _state.Length)
                throw new InvalidOperationException("Saved fog healing queue contains an invalid tile index.");
        }

        ValidateVisibleTileSet(saveData.BuildingVisibleTiles);
        ValidateVisibleTileSet(saveData.FriendlyUnitVisibleTiles);

        if (!Enum.IsDefined(typeof(FogOfWarMode), saveData.LastMode))
            throw new InvalidOperationException("Saved fog contains invalid mode " + saveData.LastMode + ".");
        if (!Enum.IsDefined(typeof(FogOfWarMode), saveData.FogMode))
            throw new InvalidOperationException("Saved fog contains invalid active mode " + saveData.FogMode + ".");
        if (!Enum.IsDefined(typeof(FogOfWarMode), saveData.LastEnabledFogMode) || saveData.LastEnabledFogMode == (int)FogOfWarMode.Disabled)
            throw new InvalidOperationException("Saved fog contains invalid last-enabled mode " + saveData.LastEnabledFogMode + ".");
        if (saveData.HealAuditCursor < 0 || saveData.HealAuditCursor > _state.Length)
            throw new InvalidOperationException("Saved fog contains invalid heal-audit cursor " + saveData.HealAuditCursor + ".");
    }

    void ValidateVisibleTileSet(int[] savedTiles)
    {
        for (int i = 0; i < savedTiles.Length; ++i)
        {
            int tileIndex = savedTiles[i];
            if (tileIndex < 0 || tileIndex >= _state.Length)
                throw new InvalidOperationException("Saved fog visibility ownership contains an invalid tile index.");
        }
    }

    /// <summary>
    /// Validates first, so an invalid save throws with the live state untouched. It then clears all
    /// tracking, copies states and times, and rebuilds the ring from slot 0 in saved order while
    /// dropping duplicate entries. Next it restores the ownership sets, writes the saved fog mode
    /// into the global settings, and forces building and mask rebuilds. Finally it recomputes the
    /// blurred field and marks the whole minimap dirty; the texture is not re-uploaded.
    /// </summary>
    public void RestoreSaveState(FogSaveData saveData)
    {
        ValidateRestoreData(saveData);

        // Clear healing queue
        System.Array.Clear(_inHealQueue, 0, _inHealQueue.Length);
        System.Array.Clear(_healQueue, 0, _healQueue.Length);
        System.Array.Clear(_tempDebugFogChangedGeneration, 0, _tempDebugFogChangedGeneration.Length);

        // Clear visibility tracking sets
        _changedTiles.Clear();
        _buildingVisibleTiles.Clear();
        _buildingVisibleTilesCurrent.Clear();
        System.Array.Clear(_friendlyUnitVisibleFlags, 0, _friendlyUnitVisibleFlags.Length);
        System.Array.Clear(_friendlyUnitVisibleFlagsCurrent, 0, _friendlyUnitVisibleFlagsCurrent.Length);
        _friendlyUnitVisibleTiles.Clear();
        _friendlyUnitVisibleTilesCurrent.Clear();

        for (int i = 0; i < _state.Length; ++i)
        {
            byte stateByte = saveData.TileStates[i];
            _state[i] = (FogTileState)stateByte;
            _lastSeen[i] = System.TimeSpan.FromTicks(saveData.LastSeenTicks[i]);
        }

        // Restore healing queue
        _healHead = 0;
        _healTail = 0;
        if (saveData.HealingQueue != null)
        {
            for (int i = 0; i < saveData.HealingQueue.Length; ++i)
            {
                int idx = saveData.HealingQueue[i];
                // The saved queue holds at most tileCount entries, so the tail ends at most at
                // tileCount. That is still inside the tileCount + 1 slots, so no wrap is needed.
                if (!_inHealQueue[idx])
                {
                    _healQueue[_healTail] = idx;
                    _inHealQueue[idx] = true;
                    _healTail = _healTail + 1;
                }
            }
        }

        RestoreVisibleTileSet(saveData.BuildingVisibleTiles, _buildingVisibleTiles);
        RestoreFriendlyVisibleTiles(saveData.FriendlyUnitVisibleTiles);

        _lastFowUpdate = System.TimeSpan.FromTicks(saveData.LastFowUpdateTicks);
        _nextVisionDebugTime = System.TimeSpan.FromTicks(saveData.NextVisionDebugTimeTicks);
        _selfHealAccumulatedTime = System.TimeSpan.FromTicks(saveData.SelfHealAccumulatedTimeTicks);
        _lastSeenGlobal = System.TimeSpan.FromTicks(saveData.LastSeenGlobalTicks);
        _lastPlayerPos = saveData.LastPlayerPosition;
        _healAuditCursor = System.Math.Clamp(saveData.HealAuditCursor, 0, _state.Length);
        _lastMode = (FogOfWarMode)saveData.LastMode;
        MyFourthGame.Engine.Configuration.Settings.Current.FogOfWar.FogMode = (FogOfWarMode)saveData.FogMode;
        LastEnabledFogMode = (FogOfWarMode)saveData.LastEnabledFogMode;
        _buildingVisibilitySignature = long.MinValue;
        _buildingVisibleTilesCurrent.Clear();
        _friendlyUnitVisibleTilesCurrent.Clear();

        if (_losReachableChunks != null)
            System.Array.Clear(_losReachableChunks, 0, _losReachableChunks.Length);
        if (_losChunkClasses != null)
            System.Array.Clear(_losChunkClasses, 0, _losChunkClasses.Length);

        // Every stamp is cleared to 0 and the generation is also 0, so each tile reads as already
        // marked until the next processed UpdateVisibility bumps the generation. Changes made
        // before then are not reported.
        _tempDebugFogCurrentChangedGeneration = 0;
        _lastMaskRadiusTiles = -1;
        GenerateMask();
        RecomputeWorldFogField();
        MyFourthGame.Engine.Rendering.MiniMapRenderer.MarkAllFogDirty();
    }

    /// <summary>
    /// HashSet.Add ignores repeats, so duplicate saved indices collapse into one owner entry.
    /// </summary>
    void RestoreVisibleTileSet(int[] savedTiles, System.Collections.Generic.HashSet<int> destination)
    {
        destination.Clear();

        for (int i = 0; i < savedTiles.Length; ++i)
        {
            destination.Add(savedTiles[i]);
        }
    }

    /// <summary>
    /// Re-establishes the rule that _friendlyUnitVisibleFlags is true exactly for the tiles in
    /// _friendlyUnitVisibleTiles, skipping duplicate saved indices.
    /// </summary>
    void RestoreFriendlyVisibleTiles(int[] savedTiles)
    {
        System.Array.Clear(_friendlyUnitVisibleFlags, 0, _friendlyUnitVisibleFlags.Length);
        System.Array.Clear(_friendlyUnitVisibleFlagsCurrent, 0, _friendlyUnitVisibleFlagsCurrent.Length);
        _friendlyUnitVisibleTiles.Clear();
        _friendlyUnitVisibleTilesCurrent.Clear();

        for (int i = 0; i < savedTiles.Length; ++i)
        {
            int idx = savedTiles[i];
            if (_friendlyUnitVisibleFlags[idx])
                continue;
            _friendlyUnitVisibleFlags[idx] = true;
            _friendlyUnitVisibleTiles.Add(idx);
        }
    }

    /// <summary>
    /// Array.Clear sets every tile state to the enum's zero value and every last-seen time to zero.
    /// Setting head equal to tail empties the ring without clearing its slots. _lastMode becomes
    /// Disabled, so the first update after the reset never runs the Shroud cleanup.
    /// LastEnabledFogMode and the texture are left as they are.
    /// </summary>
    public void ResetForNewGame()
    {
        System.Array.Clear(_state, 0, _state.Length);
        System.Array.Clear(_lastSeen, 0, _lastSeen.Length);
        System.Array.Clear(_inHealQueue, 0, _inHealQueue.Length);
        System.Array.Clear(_tempDebugFogChangedGeneration, 0, _tempDebugFogChangedGeneration.Length);
        _changedTiles.Clear();
        _buildingVisibleTiles.Clear();
        _buildingVisibleTilesCurrent.Clear();
        _buildingVisibilitySignature = long.MinValue;
        System.Array.Clear(_friendlyUnitVisibleFlags, 0, _friendlyUnitVisibleFlags.Length);
        System.Array.Clear(_friendlyUnitVisibleFlagsCurrent, 0, _friendlyUnitVisibleFlagsCurrent.Length);
        _friendlyUnitVisibleTiles.Clear();
        _friendlyUnitVisibleTilesCurrent.Clear();
        _healHead = 0;
        _healTail = 0;
        _healAuditCursor = 0;
        _lastFowUpdate = TimeSpan.Zero;
        _nextVisionDebugTime = TimeSpan.Zero;
        _lastMode = FogOfWarMode.Disabled;
        _selfHealAccumulatedTime = TimeSpan.Zero;
        _lastSeenGlobal = TimeSpan.Zero;
        _lastPlayerPos = MyFourthGame.Engine.Math.Vector3.Zero;
        _tempDebugFogCurrentChangedGeneration = 0;
        if (_losReachableChunks != null)
            System.Array.Clear(_losReachableChunks, 0, _losReachableChunks.Length);
        if (_losChunkClasses != null)
            System.Array.Clear(_losChunkClasses, 0, _losChunkClasses.Length);
        _lastMaskRadiusTiles = -1;
        GenerateMask();
    }

    /// <summary>
    /// Demotes every Visible tile to Explored and stamps every tile's last-seen time with
    /// _lastSeenGlobal. It then drops building and friendly ownership so both rebuild from scratch.
    /// No tile is queued or reported; in self-healing mode, RepairStrandedHealingTiles finds the
    /// Explored tiles over later updates.
    /// </summary>
    public void FullResetAfterFogReenabled()
    {
        for (int i = 0; i < _state.Length; ++i)
        {
            if (_state[i] == FogTileState.Visible)
                _state[i] = FogTileState.Explored;
            _lastSeen[i] = _lastSeenGlobal;
        }
        _buildingVisibleTiles.Clear();
        _buildingVisibleTilesCurrent.Clear();
        _buildingVisibilitySignature = long.MinValue;
        System.Array.Clear(_friendlyUnitVisibleFlags, 0, _friendlyUnitVisibleFlags.Length);
        System.Array.Clear(_friendlyUnitVisibleFlagsCurrent, 0, _friendlyUnitVisibleFlagsCurrent.Length);
        _friendlyUnitVisibleTiles.Clear();
        _friendlyUnitVisibleTilesCurrent.Clear();
    }

    /// <summary>
    /// Three [height, width] grids: the base alpha per tile, the result of the horizontal pass, and
    /// the final blur that UploadFogMask sends.
    /// </summary>
    readonly byte[,] _alphaBaseWorld;
    readonly byte[,] _alphaTempWorld;
    readonly byte[,] _alphaBlurWorld;

    FogOfWarMode _lastMode;

    MyFourthGame.Engine.Math.Vector3 _lastPlayerPos;

    readonly int[] _healQueue;
    readonly bool[] _inHealQueue;
    int _healHead;
    int _healTail;
    /// <summary>
    /// Healing checks at most 512 queued tiles per processed update.
    /// </summary>
    const int HealTilesPerFrame = 512;
    bool[,] _losMask;
    int _maskSize;
    int _maskRadiusTiles;
    int _maskCenter;
    bool[] _friendlyUnitVisibleFlags;
    bool[] _friendlyUnitVisibleFlagsCurrent;

    ITexture _fogMaskTexture;
    bool _fogMaskTextureInitialized;
    byte[] _fogUploadBuffer;
    int _healAuditCursor;
    /// <summary>
    /// The audit covers 2048 tiles per self-healing update, so a 256 by 256 map of 65536 tiles is
    /// swept every 32 updates.
    /// </summary>
    const int HealAuditTilesPerUpdate = 2048;

    /// <summary>
    /// Reallocates only when the buffer is missing or the wrong size.
    /// </summary>
    void EnsureFogUploadBuffer()
    {
        int tileCount = _width * _height;
        if (_fogUploadBuffer == null || _fogUploadBuffer.Length != tileCount)
            _fogUploadBuffer = new byte[tileCount];
    }

    /// <summary>
    /// Maps each state to an alpha byte, then applies two separable box blurs of radius 6:
    /// horizontal into _alphaTempWorld, then vertical into _alphaBlurWorld. Both passes run over
    /// the whole map on every call.
    /// </summary>
    public void RecomputeWorldFogField()
    {
        EnsureFogUploadBuffer();

        // Build base alpha per tile: Visible=0, Explored=200, Unseen=255
        for (int y = 0; y < _height; ++y)
        {
            int rowBase = y * _width;
            for (int x = 0; x < _width; ++x)
            {
                FogTileState state = _state[rowBase + x];
                _alphaBaseWorld[y, x] = state == FogTileState.Visible ? (byte)0 : (state == FogTileState.Explored ? (byte)200 : (byte)255);
            }
        }

        // Horizontal blur: sliding window average, radius = 6
        for (int y = 0; y < _height; ++y)
        {
            // sum and count hold the window x - 6 to x + 6, clipped to the row. Clipping shrinks
            // count instead of padding, so tiles near an edge average fewer samples. The window
            // starts as tiles 0 to 6, which is the clipped window for x = 0.
            int sum = 0;
            int count = 0;
            for (int x = 0; x <= 6 && x < _width; ++x)
            {
                sum += _alphaBaseWorld[y, x];
                count++;
            }
            for (int x = 0; x < _width; ++x)
            {
                // Integer division truncates. Example: with Unseen tiles 0 to 6 and Visible tiles
                // after them, x = 6 has the window 0 to 12 and gets alpha 7 * 255 / 13 = 137.
                _alphaTempWorld[y, x] = (byte)(sum / count);

                // After x is written, the window slides to x + 1 by dropping tile x - 6 and adding
                // tile x + 7.
                int lx = x - 6;
                if (lx >= 0)
                {
                    sum -= _alphaBaseWorld[y, lx];
                    count--;
                }
                int rx = x + 6 + 1;
                if (rx < _width)
                {
                    sum += _alphaBaseWorld[y, rx];
                    count++;
                }
            }
        }

        // Vertical blur: sliding window average, radius = 6
        for (int x = 0; x < _width; ++x)
        {
            // Runs the same sliding window along each column, reading the horizontal result. The
            // final value is therefore a 13 by 13 box average, clipped at the map edges.
            int sum = 0;
            int count = 0;
            for (int y = 0; y <= 6 && y < _height; ++y)
            {
                sum += _alphaTempWorld[y, x];
                count++;
            }
            for (int y = 0; y < _height; ++y)
            {
                _alphaBlurWorld[y, x] = (byte)(sum / count);

                int ty = y - 6;
                if (ty >= 0)
                {
                    sum -= _alphaTempWorld[ty, x];
                    count--;
                }
                int by = y + 6 + 1;
                if (by < _height)
                {
                    sum += _alphaTempWorld[by, x];
                    count++;
                }
            }
        }
    }

    /// <summary>
    /// Creates an R8 texture of the map's tile size on the first call. It then copies
    /// _alphaBlurWorld row by row into a flat buffer, matching the tile index order, and uploads
    /// it. It sends whatever RecomputeWorldFogField last produced.
    /// </summary>
    public void UploadFogMask(IRenderer renderer)
    {
        if (!_fogMaskTextureInitialized)
        {
            _fogMaskTexture = renderer.CreateTexture(_width, _height, TextureFormat.R8);
            _fogMaskTextureInitialized = true;
        }

        int tileCount = _width * _height;
        if (_fogUploadBuffer == null || _fogUploadBuffer.Length != tileCount)
            _fogUploadBuffer = new byte[tileCount];

        int dst = 0;
        for (int y = 0; y < _height; ++y)
            for (int x = 0; x < _width; ++x)
                _fogUploadBuffer[dst++] = _alphaBlurWorld[y, x];

        renderer.UpdateTexture(_fogMaskTexture, _fogUploadBuffer);
    }

    /// <summary>
    /// Returns null until the first UploadFogMask call.
    /// </summary>
    public ITexture GetFogMaskTexture()
    {
        return _fogMaskTexture;
    }

    /// <summary>
    /// Only empties the list; generation stamps stay, so a tile already recorded in the current
    /// update is not added again before the next processed UpdateVisibility.
    /// </summary>
    public void ClearChangedTiles()
    {
        // Fog changes are consumed by the next MiniMapRenderer.Update.
        _changedTiles.Clear();
    }

    /// <summary>
    /// Checks HealAuditTilesPerUpdate consecutive tiles from a cursor that wraps at the map end. It
    /// queues any Explored tile missing from the ring, whether the tile was dropped when the ring
    /// was full or demoted by a path that does not queue. The cursor persists between calls and
    /// through saves.
    /// </summary>
    void RepairStrandedHealingTiles()
    {
        for (int iteration = 0; iteration < HealAuditTilesPerUpdate; ++iteration)
        {
            if (_healAuditCursor >= _state.Length)
                _healAuditCursor = 0;

            int idx = _healAuditCursor;
            _healAuditCursor = _healAuditCursor + 1;

            if (_state[idx] != FogTileState.Explored || _inHealQueue[idx])
                continue;

            // The incrementally updated buffers forget their per-tile timestamps.
            // This bounded audit repairs stranded healing memory without a
            // O(width * height) per-frame world scan.
            EnqueueForHealing(idx);
        }
    }

    void ReportTempDebugFogInstrumentation()
    {
    }
}
