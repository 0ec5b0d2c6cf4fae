/*
 * Tracks a fog state (Unseen, Explored, Visible) for every tile of a grid of 16-world-unit tiles,
 * and turns it into a blurred alpha mask that is uploaded to a GPU texture. UpdateVisibility runs
 * at most one pass per 1/60 s of game time. Each pass demotes tiles around the player's previous
 * tile to Explored, ages Explored tiles back to Unseen through a bounded heal queue in
 * self-healing mode, rebuilds building and friendly-unit vision, and re-reveals the player's
 * circle with ApplyLOS. ApplyLOS skips 32×32-tile chunks that the circle cannot reach. Every state
 * change passes through MarkFogTileChanged, which feeds the minimap and the changed-tile list.
 * RecomputeWorldFogField has to run before UploadFogMask, because the upload copies the blurred
 * buffer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MyFourthGame.Engine;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.RTS.AI.BuildingAI;
using MyFourthGame.Engine.Rendering;
using System.Diagnostics;
using MyFourthGame.Engine.Configuration;

public class FogOfWarSystem
{
    /// <summary>
    /// Row-major tile states, indexed y * _width + x (see Index); every tile starts as Unseen.
    /// </summary>
    private readonly FogTileState[] _state;
    /// <summary>
    /// Game time at which each tile was last visible or demoted. Self-healing compares it with
    /// FogSelfHealSeconds to decide when an Explored tile returns to Unseen.
    /// </summary>
    private readonly TimeSpan[] _lastSeen;
    private readonly int _width;
    public int Width { get => _width; }
    private readonly int _height;
    public int Height { get => _height; }
    
    // Tile-space chunking
    public const int ChunkSize = 32;
    /// <summary>
    /// Chunk counts are rounded up, so a partial last chunk still gets a slot; a width of 100 gives
    /// 4 chunks, and the last one covers tiles 96..99.
    /// </summary>
    public readonly int _chunksX;
    public readonly int _chunksY;

    // Per-center LOS reachability cache: which chunks can be touched by one LOS call
    private bool[,] _losReachableChunks;
    /// <summary>
    /// Dimensions the reachability and class arrays were allocated with; BuildLosReachableChunks
    /// reallocates both arrays when these differ from _chunksX/_chunksY.
    /// </summary>
    private int _losReachableChunksX;
    private int _losReachableChunksY;

    // Per-LOS-call classification of reachable chunks.
    // Outside = no work, Partial = scalar exact path, Inside = provably all-visible chunk.
    private enum LosChunkClass : byte
    {
        Outside = 0,
        Partial = 1,
        Inside = 2
    }

    /// <summary>
    /// Class per chunk for the latest ApplyLOS call, indexed [chunkX, chunkY] like
    /// _losReachableChunks.
    /// </summary>
    private LosChunkClass[,] _losChunkClasses;
    
    /// <summary>
    /// These three alpha buffers are static and so shared by every instance; the constructor
    /// reallocates them only when the map size differs from the current buffers.
    /// </summary>
    private static byte[,] _alphaBaseWorld;
    private static byte[,] _alphaTempWorld;
    private static byte[,] _alphaBlurWorld;
    /// <summary>
    /// Mode seen on the previous update; it is used to detect leaving Shroud and to decide whether
    /// ApplyLOS queues newly revealed tiles for healing.
    /// </summary>
    private FogOfWarMode _lastMode;
    /// <summary>
    /// Vector3.Zero works as a "no previous position" marker: UpdateVisibility then runs a full
    /// ApplyLOS, and ResetPlayerVisionTracking sets it back to force that.
    /// </summary>
    private Vector3 _lastPlayerPos;
    /// <summary>
    /// Ring buffer of tile indices waiting to heal; _inHealQueue keeps each tile in the queue at
    /// most once.
    /// </summary>
    private readonly int[] _healQueue;
    private readonly bool[] _inHealQueue;
    private int _healHead;
    private int _healTail;
    /// <summary>
    /// Upper bound on the number of queue entries popped per update, so the cost of healing stays
    /// bounded however large the queue grows.
    /// </summary>
    private const int HealTilesPerFrame = 512; // tune this if needed
    
    private readonly System.Diagnostics.Stopwatch _tempDebugFogReportStopwatch = System.Diagnostics.Stopwatch.StartNew();
    private const bool TempFogInstrumentationEnabled = false;

    private long _tempDebugFogBaseTicks;
    private long _tempDebugFogBlurHTicks;
    private long _tempDebugFogBlurVTicks;
    private long _tempDebugFogNoiseTicks;
    private long _tempDebugFogFlattenTicks;
    private long _tempDebugFogUploadTicks;
    private int _tempDebugFogRebuilds;
    private long _tempDebugFogMaximumRebuildTicks;
    private long _tempDebugFogCurrentRebuildStart;

    private enum TempDebugFogChangeSource : byte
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

    private readonly long[] _tempDebugFogChangesBySource = new long[8];
    private readonly int[] _tempDebugFogChangedGeneration;
    private int _tempDebugFogCurrentChangedGeneration;
    private long _tempDebugFogUniqueChanges;
    private long _tempDebugFogDuplicateChanges;
    private long _tempDebugApplyLosCalls;
    private long _tempDebugFriendlyRebuildCalls;
    private long _tempDebugBuildingRebuildCalls;

    private void ReportTempDebugFogInstrumentation()
    {
    }


    /// <summary>
    /// Creates all per-tile arrays at widthInTiles * heightInTiles, sets every tile to Unseen, and
    /// builds the initial LOS mask.
    /// </summary>
    public FogOfWarSystem(int widthInTiles, int heightInTiles)
    {
        _width = widthInTiles;
        _height = heightInTiles;
        _state = new FogTileState[_width * _height];
        
        _lastSeen = new TimeSpan[_width * _height];
        // Per-tile generation stamps used by MarkFogTileChanged to report each tile at most once
        // per update.
        _tempDebugFogChangedGeneration = new int[_state.Length];
        
        // Ceiling division: (w + 31) / 32.
        _chunksX = (_width  + ChunkSize - 1) / ChunkSize;
        _chunksY = (_height + ChunkSize - 1) / ChunkSize;

        for (int i = 0; i < _state.Length; ++i)
        {
            _state[i] = FogTileState.Unseen;
            _lastSeen[i] = TimeSpan.Zero;
        }

        _lastPlayerPos = Vector3.Zero;
        
        // Healing ring buffer (queue of tile indices)
        _healQueue = new int[_state.Length + 1];
        // The queue has one slot more than there are tiles, because head == tail means empty; this
        // lets every tile be queued at once without a false "full".
        _inHealQueue = new bool[_state.Length];
        _healHead = 0;
        _healTail = 0;
        
        // The static buffers are reallocated only when they are missing or their [height, width]
        // shape does not match this map.
        if (!_fogBuffersInitialized ||
            _alphaBaseWorld.GetLength(0) != _height ||
            _alphaBaseWorld.GetLength(1) != _width)
        {
            _alphaBaseWorld = new byte[_height, _width];
            _alphaTempWorld = new byte[_height, _width];
            _alphaBlurWorld = new byte[_height, _width];
            _fogBuffersInitialized = true;
        }
        
        // GenerateMask reads Core.Player1 or the settings, so those must be usable at construction
        // time.
        GenerateMask();
    }

    /// <summary>
    /// Builds a square boolean disk of side 2r+1 tiles around a centre cell for the current player
    /// vision radius, and rebuilds it only when the radius in tiles changes.
    /// </summary>
    private void GenerateMask()
    {
        // Falls back to the configured player vision radius when no player exists yet.
        float radiusWorld =
            Core.Player1?.VisionRadius
            ?? Settings.Current.Player.PlayerVisionRadius;

        float tilePixels = 16f;
        // Example: a 100-unit radius gives ceil(100/16) = 7 tiles, so the mask is 15×15 with its
        // centre at 7.
        int newRadiusTiles = (int)Math.Ceiling(radiusWorld / tilePixels);

        // Reuse the existing pattern if it is identical.
        if (_losMask is not null && newRadiusTiles == _lastMaskRadiusTiles)
            return;

        // _maskRadiusTiles is also used by UpdateVisibility to size the box of tiles demoted
        // around the player's previous tile.
        _maskRadiusTiles = newRadiusTiles;
        _maskSize        = _maskRadiusTiles * 2 + 1;
        _maskCenter      = _maskRadiusTiles;
        _lastMaskRadiusTiles = _maskRadiusTiles;

        _losMask = new bool[_maskSize, _maskSize];

        // Distances are measured in world units, with offsets at whole multiples of 16 from the
        // centre cell. With r = 100, the cell (6, 0) is 96 away and visible, and (5, 4) is about
        // 102.4 away and not visible.
        float rSquared = radiusWorld * radiusWorld;

        for (int dy = -_maskRadiusTiles; dy <= _maskRadiusTiles; dy++)
        {
            float dySq = dy * tilePixels * (dy * tilePixels);

            for (int dx = -_maskRadiusTiles; dx <= _maskRadiusTiles; dx++)
            {
                float dxSq = dx * tilePixels * (dx * tilePixels);
                bool visible = (dxSq + dySq) <= rSquared;

                _losMask[dy + _maskCenter, dx + _maskCenter] = visible;
            }
        }
    }
    
    /// <summary>
    /// Adds a tile to the heal queue unless it is already queued. When the buffer is full, the
    /// oldest entry is dropped; RepairStrandedHealingTiles later re-queues Explored tiles that were
    /// dropped this way.
    /// </summary>
    private void EnqueueForHealing(int idx)
    {
        // Duplicate requests are ignored, so a tile never takes two slots.
        if (_inHealQueue[idx]) return;
        // ring buffer enqueue with "drop oldest when full" policy
        int nextTail = _healTail + 1;
        if (nextTail >= _healQueue.Length) nextTail = 0;

        // if queue is full, advance head (drop oldest item), otherwise keep head as is
        if (nextTail == _healHead)
        {
            // The dropped tile's flag is cleared so that it can be queued again later.
            int dropped = _healQueue[_healHead];
            _inHealQueue[dropped] = false;
            _healHead++;
            if (_healHead >= _healQueue.Length) _healHead = 0;
        }

        // The slot at _healTail is written first and the tail advanced after, so the tail always
        // points at the next free slot.
        _healQueue[_healTail] = idx;
        _healTail = nextTail;
        _inHealQueue[idx] = true;
    }

    /// <summary>
    /// Coordinates outside the map read as Unseen instead of throwing.
    /// </summary>
    public FogTileState GetState(int x, int y)
    {
        if (x < 0 || y < 0 || x >= _width || y >= _height)
            return FogTileState.Unseen;
        return _state[Index(x, y)];
    }

    /// <summary>
    /// Converts a world position to a tile using 16-unit tiles.
    /// </summary>
    public FogTileState GetStateAtWorld(float worldX, float worldY)
    {
        // The int cast truncates toward zero, so positions in (-16, 0) map to tile 0; anything
        // further negative is out of range and reads as Unseen.
        int tileX = (int)(worldX / 16f);
        int tileY = (int)(worldY / 16f);
        return GetState(tileX, tileY);
    }
    
    /// <summary>
    /// LOS disk from GenerateMask; _lastMaskRadiusTiles starts at -1, so the first GenerateMask
    /// call always builds it.
    /// </summary>
    private bool[,] _losMask;
    private int _maskSize;
    private int _maskRadiusTiles;
    private int _maskCenter;
    private int _lastMaskRadiusTiles = -1;
    
    /// <summary>
    /// Created on the first UploadFogMask call; GetFogMaskTexture returns whatever this holds,
    /// including null before that call.
    /// </summary>
    private ITexture _fogMaskTexture;
    private bool     _fogMaskTextureInitialized;
    
    // Reusable upload buffer, same size as the map.
    private byte[] _fogUploadBuffer;
    
    // Index of a tile in the _state array
    private int Index(int x, int y) => y * _width + x;
    
    /// <summary>
    /// Game time of the last pass that got past the throttle in UpdateVisibility.
    /// </summary>
    private TimeSpan _lastFowUpdate = TimeSpan.Zero;
    /// <summary>
    /// Tiles whose state changed during the current update, each at most once, in the order they
    /// changed.
    /// </summary>
    private readonly List<(int x, int y)> _changedTiles = new();
    public IReadOnlyList<(int x, int y)> ChangedTilesThisFrame => _changedTiles;
    
    /// <summary>
    /// Throttle interval: updates closer together than this in game time are ignored entirely.
    /// </summary>
    private static readonly TimeSpan FowUpdateInterval = TimeSpan.FromSeconds(1.0 / 60.0);
    
    private TimeSpan _nextVisionDebugTime = TimeSpan.Zero;
    private TimeSpan _selfHealAccumulatedTime = TimeSpan.Zero;
    
    private TimeSpan _lastSeenGlobal = TimeSpan.Zero;
    
    /// <summary>
    /// Building-lit tiles from the last rebuild (_buildingVisibleTiles) and the rebuild in progress
    /// (…Current). Their difference gives the tiles to demote.
    /// </summary>
    private readonly HashSet<int> _buildingVisibleTiles = new();
    private readonly HashSet<int> _buildingVisibleTilesCurrent = new();
    /// <summary>
    /// long.MinValue is the "force rescan" value: the next signature will not match it, so
    /// buildings are rebuilt on the next update.
    /// </summary>
    private long _buildingVisibilitySignature = long.MinValue;

    /// <summary>
    /// Same previous/current pair for friendly units. The previous set is also checked so that
    /// player demotion leaves friendly-lit tiles alone.
    /// </summary>
    private readonly HashSet<int> _friendlyUnitVisibleTiles = new();
    private readonly HashSet<int> _friendlyUnitVisibleTilesCurrent = new();

    /// <summary>
    /// Clear the list of tiles whose fog state changed since the last
    /// UpdateVisibility call.
    /// </summary>
    public void ClearChangedTiles()
    {
        _changedTiles.Clear();
    }

    /// <summary>
    /// Records one tile change: a per-update generation stamp filters out repeats, and the first
    /// change per update notifies the minimap and adds the tile to _changedTiles.
    /// </summary>
    private void MarkFogTileChanged(
        int idx,
        TempDebugFogChangeSource source)
    {
        // The stamp equals the current generation only if this tile was already reported in this
        // update.
        if (_tempDebugFogChangedGeneration[idx] == _tempDebugFogCurrentChangedGeneration)
        {
            return;
        }

        _tempDebugFogChangedGeneration[idx] =
            _tempDebugFogCurrentChangedGeneration;

        // Recovers x and y from the row-major index.
        int y = idx / _width;
        int x = idx - y * _width;

        // The minimap is notified only once per tile per update, because of the generation check
        // above.
        MiniMapRenderer.MarkFogTileDirty(x, y);

        _changedTiles.Add((x, y));
    }

    /// <summary>
    /// Empties both building sets and resets the signature, so the next update rescans all
    /// buildings.
    /// </summary>
    public void ClearBuildingVisibilityTracking()
    {
        _buildingVisibleTiles.Clear();
        _buildingVisibleTilesCurrent.Clear();

        _buildingVisibilitySignature = long.MinValue;
    }

    /// <summary>
    /// Turns every Visible tile into Explored, sets its time to zero, and forces full rescans of
    /// player, building and friendly vision on the next update.
    /// </summary>
    public void ResetPlayerVisionTracking()
    {
        // Zero position makes the next UpdateVisibility run a full ApplyLOS around the player.
        _lastPlayerPos = Vector3.Zero;

        // Only demote tiles that are currently marked Visible by the player.
        for (int i = 0; i < _state.Length; i++)
        {
            if (_state[i] == FogTileState.Visible)
            {
                // Previously seen, but no longer visible within the old radius.
                _state[i] = FogTileState.Explored;
                // Last-seen time is zeroed, and these tiles are not queued here; in self-healing
                // mode the audit in RepairStrandedHealingTiles queues them later.
                _lastSeen[i] = TimeSpan.Zero;
            }
        }
        
        // Force buildings to rescan FOW tiles on the next update.
        _buildingVisibilitySignature = long.MinValue;
        
        // Force friendly units to rescan
        _friendlyUnitVisibleTiles.Clear();
        // Clearing the previous friendly set means the next friendly rebuild demotes nothing and
        // simply re-promotes what units see.
        _friendlyUnitVisibleTilesCurrent.Clear();
    }
    
    /// <summary>
    /// Hashes every vision-bearing building (index, position bits, vision radius, width, height)
    /// with the FNV-1a 64-bit constants. Any change to these makes
    /// RebuildBuildingVisibilityIfChanged redo its work.
    /// </summary>
    private long CalculateBuildingVisibilitySignature()
    {
        var buildings = Core.BuildingsList;

        // FNV-1a style 64-bit hash
        long hash = unchecked((long)1469598103934665603L);

        // The list index is hashed as well, so reordering buildings also changes the signature.
        for (int i = 0; i < buildings.Count; i++)
        {
            Building b = buildings[i];
            // Buildings skipped here are the same ones RebuildBuildingVisibilityIfChanged skips,
            // so the hash covers exactly the buildings that give vision.
            if (b == null || b.IsDestroyed || b.VisionRadius <= 0.0f)
                continue;

            unchecked
            {
                // XOR then multiply by the FNV prime for each field; unchecked lets the multiply
                // wrap instead of throwing.
                hash ^= i;
                hash *= 1099511628211L;

                hash ^= BitConverter.SingleToInt32Bits(b.WorldPosition.X);
                hash *= 1099511628211L;

                hash ^= BitConverter.SingleToInt32Bits(b.WorldPosition.Y);
                hash *= 1099511628211L;

                hash ^= BitConverter.SingleToInt32Bits(b.VisionRadius);
                hash *= 1099511628211L;

                // Width and Height are mixed in because they move the vision centre that
                // RebuildBuildingVisibilityIfChanged computes.
                hash ^= b.Width;
                hash *= 1099511628211L;

                hash ^= b.Height;
                hash *= 1099511628211L;
            }
        }

        return hash;
    }

    /// <summary>
    /// Adds to _buildingVisibleTilesCurrent every tile whose centre lies within radiusWorld of
    /// (worldX, worldY), scanning only the clamped bounding box of the circle.
    /// </summary>
    private void MarkBuildingVisionCircle(float worldX, float worldY, float radiusWorld)
    {
        float tilePixels = 16f;
        float rSquared = radiusWorld * radiusWorld;

        // Bounding box in tiles, clamped to the map so that indices stay valid for circles near
        // the edges.
        int minTileX = Math.Max(0, (int)MathF.Floor((worldX - radiusWorld) / tilePixels));
        int maxTileX = Math.Min(_width - 1, (int)MathF.Floor((worldX + radiusWorld) / tilePixels));
        int minTileY = Math.Max(0, (int)MathF.Floor((worldY - radiusWorld) / tilePixels));
        int maxTileY = Math.Min(_height - 1, (int)MathF.Floor((worldY + radiusWorld) / tilePixels));

        for (int y = minTileY; y <= maxTileY; y++)
        {
            // Tile centre in world units: tile 3 has its centre at 3*16 + 8 = 56.
            float cy = y * tilePixels + tilePixels * 0.5f;
            float dy = cy - worldY;
            float dySq = dy * dy;
            int rowBase = y * _width;

            for (int x = minTileX; x <= maxTileX; x++)
            {
                float cx = x * tilePixels + tilePixels * 0.5f;
                float dx = cx - worldX;

                // Inclusive test: a tile centre exactly on the radius counts as visible.
                if (dx * dx + dySq <= rSquared)
                    _buildingVisibleTilesCurrent.Add(rowBase + x);
            }
        }
    }

    /// <summary>
    /// Same tile-centre circle test as the building version, but it fills
    /// _friendlyUnitVisibleTilesCurrent and returns early for a radius of zero or less.
    /// </summary>
    private void MarkFriendlyUnitVisionCircle(float worldX, float worldY, float radiusWorld)
    {
        // A radius of zero or less would give an empty circle, so it is skipped.
        if (radiusWorld <= 0.0f)
            return;

        const float tilePixels = 16f;
        float rSquared = radiusWorld * radiusWorld;

        int minTileX = Math.Max(0, (int)MathF.Floor((worldX - radiusWorld) / tilePixels));
        int maxTileX = Math.Min(_width - 1, (int)MathF.Floor((worldX + radiusWorld) / tilePixels));
        int minTileY = Math.Max(0, (int)MathF.Floor((worldY - radiusWorld) / tilePixels));
        int maxTileY = Math.Min(_height - 1, (int)MathF.Floor((worldY + radiusWorld) / tilePixels));

        for (int y = minTileY; y <= maxTileY; y++)
        {
            float cy = y * tilePixels + tilePixels * 0.5f;
            float dy = cy - worldY;
            float dySq = dy * dy;
            int rowBase = y * _width;

            for (int x = minTileX; x <= maxTileX; x++)
            {
                float cx = x * tilePixels + tilePixels * 0.5f;
                float dx = cx - worldX;

                if (dx * dx + dySq <= rSquared)
                    _friendlyUnitVisibleTilesCurrent.Add(rowBase + x);
            }
        }
    }

    /// <summary>
    /// If the building signature changed, this recomputes the building-lit tile set, demotes tiles
    /// that lost building vision, promotes newly lit tiles, and returns true. Otherwise it returns
    /// false without touching any state.
    /// </summary>
    private bool RebuildBuildingVisibilityIfChanged(
        FogOfWarMode mode,
        Vector3 playerPos,
        TimeSpan gameTime)
    {
        // Every building is hashed on every update; only the tile work is skipped when nothing
        // changed.
        long signature = CalculateBuildingVisibilitySignature();
        if (signature == _buildingVisibilitySignature)
            return false;

        _buildingVisibilitySignature = signature;

        // The current set is rebuilt from scratch, while _buildingVisibleTiles still holds the
        // previous result for the diff below.
        _buildingVisibleTilesCurrent.Clear();

        foreach (Building b in Core.BuildingsList)
        {
            if (b == null || b.IsDestroyed || b.VisionRadius <= 0.0f)
                continue;

            // Vision is centred on the building's middle: its position plus half of Width and
            // Height.
            float centerX = b.WorldPosition.X + b.Width * 0.5f;
            float centerY = b.WorldPosition.Y + b.Height * 0.5f;

            MarkBuildingVisionCircle(centerX, centerY, b.VisionRadius);
        }

        // Demote tiles that were previously visible from buildings only
        // and are no longer visible from any building.
        foreach (int idx in _buildingVisibleTiles)
        {
            // Tiles still lit by a building keep their state.
            if (_buildingVisibleTilesCurrent.Contains(idx))
                continue;

            var cur = _state[idx];
            // Only Visible tiles are demoted. A tile that is no longer building-lit is demoted
            // even if the player also sees it; the later ApplyLOS promotes it again when the
            // player's view or the buildings changed.
            if (cur != FogTileState.Visible)
                continue;

            _state[idx] = FogTileState.Explored;
            _lastSeen[idx] = gameTime;
            
            if (mode == FogOfWarMode.EnabledSelfHealing)
                EnqueueForHealing(idx);
            
            MarkFogTileChanged(idx, TempDebugFogChangeSource.BuildingDemotion);
        }

        // Promote tiles visible from buildings.
        foreach (int idx in _buildingVisibleTilesCurrent)
        {
            // Already-visible tiles only get a new time, so they are not reported as changed.
            FogTileState cur = _state[idx];

            if (cur == FogTileState.Visible)
            {
                // Keep refreshing visible tiles.
                _lastSeen[idx] = gameTime;
                continue;
            }

            _state[idx] = FogTileState.Visible;
            _lastSeen[idx] = gameTime;
            MarkFogTileChanged(idx, TempDebugFogChangeSource.BuildingReveal);
        }

        // The current set becomes the previous set for the next rebuild and for the exclusion
        // checks in player and friendly demotion.
        _buildingVisibleTiles.Clear();
        foreach (int idx in _buildingVisibleTilesCurrent)
            _buildingVisibleTiles.Add(idx);

        return true;
    }
    
    /// <summary>
    /// Rebuilds friendly-unit vision from FriendlyBotCollectorPool on every update. It demotes
    /// tiles no longer seen by any unit, building or the player's circle, and promotes tiles units
    /// now see.
    /// </summary>
    private void RebuildFriendlyUnitVisibility(
        FogOfWarMode mode,
        Vector3 playerPos,
        TimeSpan gameTime)
    {
        int friendlyCount = FriendlyBotCollectorPool.Count;

        // With no units and nothing tracked there is nothing to add or demote. Once the last unit
        // is gone, one more pass runs to demote its old tiles.
        if (friendlyCount <= 0 && _friendlyUnitVisibleTiles.Count == 0)
            return;

        _friendlyUnitVisibleTilesCurrent.Clear();

        for (int i = 0; i < friendlyCount; i++)
        {
            if (FriendlyBotCollectorPool.Instances[i] == null)
                continue;

            float radius = FriendlyBotCollectorPool.VisionRadius[i];
            if (radius <= 0.0f)
                continue;

            float centerX = FriendlyBotCollectorPool.X[i] + FriendlyBotCollectorPool.Width[i] * 0.5f;
            float centerY = FriendlyBotCollectorPool.Y[i] + FriendlyBotCollectorPool.Height[i] * 0.5f;

            MarkFriendlyUnitVisionCircle(centerX, centerY, radius);
        }

        // The player's radius is taken from Player1, or 0 without a player, so that tiles inside
        // the player's circle are not demoted here.
        float playerVisionRadiusWorld = Core.Player1?.VisionRadius ?? 0.0f;
        float playerVisionRadiusSq = playerVisionRadiusWorld * playerVisionRadiusWorld;
        const float tilePixels = 16f;

        // Demote tiles that were previously friendly-visible and are no longer visible.
        // Skip tiles currently lit by player vision or building vision.
        foreach (int idx in _friendlyUnitVisibleTiles)
        {
            if (_friendlyUnitVisibleTilesCurrent.Contains(idx))
                continue;

            // Building-lit tiles stay Visible no matter what friendly units see.
            if (_buildingVisibleTiles.Contains(idx))
                continue;

            int y = idx / _width;
            int x = idx - y * _width;

            // Same 16-unit tile-centre convention as the circle marking.
            float tileCenterX = x * tilePixels + tilePixels * 0.5f;
            float tileCenterY = y * tilePixels + tilePixels * 0.5f;

            // Skip tiles whose center lies within player vision radius.
            // Those tiles should remain visible through the player mask pass.
            float dxPlayer = tileCenterX - playerPos.X;
            float dyPlayer = tileCenterY - playerPos.Y;

            float playerDistSq = dxPlayer * dxPlayer + dyPlayer * dyPlayer;
            // Tiles inside the player's circle are kept Visible, because they are not re-revealed
            // unless ApplyLOS runs again this update.
            if (playerDistSq <= playerVisionRadiusSq)
                continue;

            // Tiles that are already Explored or Unseen are left as they are.
            if (_state[idx] != FogTileState.Visible)
                continue;

            _state[idx] = FogTileState.Explored;
            _lastSeen[idx] = gameTime;
            
            if (mode == FogOfWarMode.EnabledSelfHealing)
                EnqueueForHealing(idx);
            
            MarkFogTileChanged(idx, TempDebugFogChangeSource.FriendlyDemotion);
        }

        // Promote tiles now visible from friendly units.
        foreach (int idx in _friendlyUnitVisibleTilesCurrent)
        {
            // Only tiles that actually change are reported; the time is refreshed for every tile
            // units see.
            if (_state[idx] != FogTileState.Visible)
            {
                _state[idx] = FogTileState.Visible;
                MarkFogTileChanged(idx, TempDebugFogChangeSource.FriendlyReveal);
            }

            _lastSeen[idx] = gameTime;
        }

        // The current set is copied into the previous set for the next diff.
        _friendlyUnitVisibleTiles.Clear();
        foreach (int idx in _friendlyUnitVisibleTilesCurrent)
            _friendlyUnitVisibleTiles.Add(idx);
    }

    // Allocation-less visibility update: fills stateArray directly.
    // lastSeenArray here is the real long-lived in-memory memory.
    public void UpdateVisibility(FogOfWarMode mode, Vector3 playerPos, TimeSpan gameTime)
    {
        // Throttled by game time: a call less than 1/60 s after the last accepted pass returns at
        // once and leaves _changedTiles as it was.
        if (gameTime - _lastFowUpdate < FowUpdateInterval)
            return;

        // From here on, _changedTiles holds only this update's changes.
        _changedTiles.Clear();

        // Bumps the generation so that every tile can be reported again. Before the counter could
        // overflow, the stamps are cleared and counting restarts at 1, which keeps old stamps from
        // matching.
        if (_tempDebugFogCurrentChangedGeneration >= int.MaxValue - 1)
        {
            Array.Clear(_tempDebugFogChangedGeneration,
                        0,
                        _tempDebugFogChangedGeneration.Length);

            _tempDebugFogCurrentChangedGeneration = 1;
        }
        else
        {
            _tempDebugFogCurrentChangedGeneration++;
        }

        // The time is stored before the Disabled check, so disabled updates are throttled too.
        _lastFowUpdate = gameTime;

        // With fog of war disabled, only remember the mode.
        if (mode == FogOfWarMode.Disabled)
        {
            // Disabled mode changes no tiles; only the mode is stored, so leaving Shroud is still
            // detected later.
            _lastMode = mode;
            return;
        }
        
        // Rebuilds the mask only if the player's vision radius in tiles changed since the last
        // call.
        GenerateMask();
        
        // Initial reveal, when there is no previous position: it runs before the demotion pass, so
        // the first pass has something to demote.
        if (_lastPlayerPos == Vector3.Zero)
        {
            ApplyLOS(playerPos.X, playerPos.Y, Core.Player1!.VisionRadius, gameTime);
        }

        // Leaving Shroud for an enabled mode demotes every Visible tile outside the player's
        // circle and forces buildings to rescan.
        if (_lastMode == FogOfWarMode.Shroud)
        {
            // When leaving Shroud, CleanupAfterShroud will clamp visible tiles.
            if (mode == FogOfWarMode.Enabled || mode == FogOfWarMode.EnabledSelfHealing)
            {
                CleanupAfterShroud(playerPos, gameTime);

                // Force buildings to rescan FOW tiles on the next update.
                _buildingVisibleTiles.Clear();
                _buildingVisibleTilesCurrent.Clear();
                _buildingVisibilitySignature = long.MinValue;
            }
        }

        // Stored before the ApplyLOS calls below, which read _lastMode to decide whether to queue
        // revealed tiles for healing.
        _lastMode = mode;

        // In Shroud mode a second ApplyLOS runs while the previous position is still zero.
        if (mode == FogOfWarMode.Shroud && _lastPlayerPos == Vector3.Zero)
        {
            ApplyLOS(playerPos.X, playerPos.Y, Core.Player1!.VisionRadius, gameTime);
        }

        // Player tiles use truncation toward zero, the same as GetStateAtWorld.
        int curTileX  = (int)(playerPos.X  / 16f);
        int curTileY  = (int)(playerPos.Y  / 16f);
        int lastTileX = (int)(_lastPlayerPos.X / 16f);
        int lastTileY = (int)(_lastPlayerPos.Y / 16f);

        // Demotion and the player LOS refresh run only when the player crosses into a new tile,
        // not on sub-tile movement.
        bool playerTileChanged =
            curTileX != lastTileX ||
            curTileY != lastTileY;
            

        // Shroud skips demotion, so everything seen while in Shroud stays Visible until
        // CleanupAfterShroud runs.
        if (playerTileChanged && mode != FogOfWarMode.Shroud)
        {
            // Two extra tiles of margin around the previous view. Example: a mask radius of 7
            // gives a 19×19 box centred on the previous tile, clamped to the map.
            int dirtyRadiusTiles = _maskRadiusTiles + 2;

            int minDirtyTileX = lastTileX - dirtyRadiusTiles;
            int maxDirtyTileX = lastTileX + dirtyRadiusTiles;
            int minDirtyTileY = lastTileY - dirtyRadiusTiles;
            int maxDirtyTileY = lastTileY + dirtyRadiusTiles;

            // Clamping keeps every idx in range for players near the map edges.
            if (minDirtyTileX < 0) minDirtyTileX = 0;
            if (minDirtyTileY < 0) minDirtyTileY = 0;

            if (maxDirtyTileX >= _width) maxDirtyTileX = _width - 1;
            if (maxDirtyTileY >= _height) maxDirtyTileY = _height - 1;
            
            for (int y = minDirtyTileY; y <= maxDirtyTileY; y++)
            {
                int rowBase = y * _width;

                for (int x = minDirtyTileX; x <= maxDirtyTileX; x++)
                {
                    int idx = rowBase + x;

                    // Only Visible tiles lose visibility; tiles kept lit by buildings or friendly
                    // units are skipped.
                    if (_state[idx] != FogTileState.Visible)
                        continue;

                    if (_buildingVisibleTiles.Contains(idx))
                        continue;

                    if (_friendlyUnitVisibleTiles.Contains(idx))
                        continue;

                    _state[idx] = FogTileState.Explored;
                    _lastSeen[idx] = gameTime;
                    // Queued whatever the mode is; the heal queue is only drained in
                    // EnabledSelfHealing.
                    EnqueueForHealing(idx);

                    MarkFogTileChanged(idx, TempDebugFogChangeSource.PlayerDemotion);
                }
            }
        }
        
        // Self-healing pass: dedicated pass, does NOT use ApplyLOS.
        if (mode == FogOfWarMode.EnabledSelfHealing)
        {
            // The audit runs before draining, so tiles dropped from a full queue can be picked up
            // again in this pass.
            RepairStrandedHealingTiles();
        }
        
        if (mode == FogOfWarMode.EnabledSelfHealing)
        {       
            // Process at most N queued tiles each frame
            TimeSpan healAfter =
                TimeSpan.FromSeconds(Settings.Current.FogOfWar.FogSelfHealSeconds);
            // Each pop counts toward the cap of 512, including tiles that are pushed back, so the
            // loop always ends.
            int processed = 0;
            // head == tail means the queue is empty.
            while (processed < HealTilesPerFrame && _healHead != _healTail)
            {
                int idx = _healQueue[_healHead];
                _healHead++;
                if (_healHead >= _healQueue.Length) _healHead = 0;

                // The flag is cleared before any re-enqueue, because EnqueueForHealing would
                // otherwise ignore the tile.
                _inHealQueue[idx] = false;
                processed++;

                // Only heal if still Explored
                if (_state[idx] == FogTileState.Explored)
                {
                    // Check expiration
                    TimeSpan delta = gameTime - _lastSeen[idx];
                    // Example: with 10 heal seconds, a tile last seen at 5 s stays Explored at 12
                    // s (delta 7) and turns Unseen from 15 s on.
                    if (delta >= healAfter)
                    {
                        _state[idx] = FogTileState.Unseen;
                        MarkFogTileChanged(idx, TempDebugFogChangeSource.Healing);
                    }
                    else
                    {
                        // An entry that has not expired goes back to the tail, to be checked again
                        // in a later pass.
                        EnqueueForHealing(idx);
                    }
                }

                // else: tile became visible again or was otherwise changed — skip it.
            }
        }

        // The player's view only counts as changed when the player moved to another tile.
        bool playerViewChanged = playerTileChanged;

        // Building vision is rebuilt before the player LOS, so tiles demoted here that the player
        // still sees can be promoted again below.
        bool buildingViewChanged =
            RebuildBuildingVisibilityIfChanged(
                mode,
                playerPos,
                gameTime);

        // Friendly vision is rebuilt on every update. Its demotion leaves tiles inside the
        // player's circle alone, so it does not need the ApplyLOS below.
        RebuildFriendlyUnitVisibility(
            mode,
            playerPos,
            gameTime);

        // The player's circle is re-revealed after all demotion passes, so Visible is the final
        // state for the tiles the player can see.
        if (Core.Player1 != null && (playerViewChanged || buildingViewChanged))
            ApplyLOS(playerPos.X, playerPos.Y, Core.Player1.VisionRadius, gameTime);

        // Stored last, so this update's demotion box was centred on the previous position.
        _lastPlayerPos = playerPos;
    }
    
    /// <summary>
    /// Reveals every tile in the circle of radiusWorld around (worldX, worldY). Chunks are
    /// classified first: tiles in Inside chunks are revealed without a distance test, and Partial
    /// chunks test each tile centre against the radius.
    /// </summary>
    public void ApplyLOS(
        float worldX,
        float worldY,
        float radiusWorld,
        TimeSpan gameTime)
    {
        // Centre tile by truncation; the radius in tiles is rounded up so that the chunk
        // classification does not undercount.
        int cx = (int)(worldX / 16f);
        int cy = (int)(worldY / 16f);
        int radiusTiles = (int)Math.Ceiling(radiusWorld / 16f);

        // Fills _losReachableChunks and _losChunkClasses for this centre and radius; both loops
        // below depend on that.
        BuildLosReachableChunks(cx, cy, radiusTiles);

        for (int cyIdx = 0; cyIdx < _chunksY; cyIdx++)
        {
            for (int cxIdx = 0; cxIdx < _chunksX; cxIdx++)
            {
                // Chunks outside the circle's chunk bounding box stay false and are skipped.
                if (!_losReachableChunks[cxIdx, cyIdx])
                    continue;

                LosChunkClass chunkClass = _losChunkClasses[cxIdx, cyIdx];
                if (chunkClass == LosChunkClass.Outside)
                    continue;

                // Max bounds are exclusive here and clamped for partial chunks at the map edge.
                int minTileX = cxIdx * ChunkSize;
                int minTileY = cyIdx * ChunkSize;
                int maxTileX = Math.Min(minTileX + ChunkSize, _width);
                int maxTileY = Math.Min(minTileY + ChunkSize, _height);

                // Inside chunks skip the per-tile distance test; their tiles are set the same way
                // as in the partial path.
                if (chunkClass == LosChunkClass.Inside)
                {
                    // Entire chunk is provably inside the LOS region.
                    for (int y = minTileY; y < maxTileY; y++)
                    {
                        int rowBase = y * _width;

                        for (int x = minTileX; x < maxTileX; x++)
                        {
                            int idx = rowBase + x;
                            FogTileState cur = _state[idx];

                            // Newly revealed tiles get a new time, are queued for healing in
                            // self-healing mode, and are reported. Tiles that were already visible
                            // only get a new time.
                            if (cur != FogTileState.Visible)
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

                    continue;
                }

                // Partial path: exact tile-centre distance check against the world radius.
                float tileSize = 16f;
                float rSquared = radiusWorld * radiusWorld;

                for (int y = minTileY; y < maxTileY; y++)
                {
                    float cyWorld = (y * tileSize) + (tileSize * 0.5f);
                    float dy = cyWorld - worldY;
                    float dySquared = dy * dy;

                    int rowBasePartial = y * _width;

                    for (int x = minTileX; x < maxTileX; x++)
                    {
                        float cxWorld = (x * tileSize) + (tileSize * 0.5f);
                        float dx = cxWorld - worldX;
                        float distSq = (dx * dx) + dySquared;
                        // Tiles whose centre lies outside the radius are not touched.
                        if (distSq > rSquared)
                            continue;

                        int idx = rowBasePartial + x;
                        FogTileState cur = _state[idx];

                        if (cur != FogTileState.Visible)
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
    /// Demotes every Visible tile on the map whose centre lies outside the configured player vision
    /// radius around playerPos, and queues it for healing.
    /// </summary>
    private void CleanupAfterShroud(Vector3 playerPos, TimeSpan gameTime)
    {
        
        float tilePixels = 16f;
        // The radius comes from Settings, not from Player1.VisionRadius.
        float playerVisionRadiusWorld = Settings.Current.Player.PlayerVisionRadius;
        float playerVisionRadiusSq = playerVisionRadiusWorld * playerVisionRadiusWorld;

        // Pass 1: demote Visible tiles beyond the vision circle
        for (int y = 0; y < _height; y++)
        {
            int rowBase = y * _width;
            float cy = (y * tilePixels) + (tilePixels * 0.5f);
            float dy = cy - playerPos.Y;
            float dySquared = dy * dy;

            for (int x = 0; x < _width; x++)
            {
                int idx = rowBase + x;
                if (_state[idx] == FogTileState.Visible)
                {
                    float cx = (x * tilePixels) + (tilePixels * 0.5f);
                    float dx = cx - playerPos.X;
                    float distSq = dx * dx + dySquared;
                    // Tiles inside the circle stay Visible; tiles outside become Explored with
                    // this game time.
                    if (distSq > playerVisionRadiusSq)
                    {
                        _state[idx] = FogTileState.Explored;
                        _lastSeen[idx] = gameTime;     
                        
                        MarkFogTileChanged(idx, TempDebugFogChangeSource.ShroudCleanup);

                        // Queued whatever the mode is; healing happens only while the mode is
                        // EnabledSelfHealing.
                        EnqueueForHealing(idx);
                    }
                }
            }
        }
    }

    // LOS-based chunk reachability
    private bool DoesLOSReachChunk(
        int cx,
        int cy,
        int centerTileX,
        int centerTileY,
        int radiusTiles)
    {
        // Inclusive tile bounds of the chunk, clamped at the map edges.
        int tileMinX = cx * ChunkSize;
        int tileMinY = cy * ChunkSize;
        int tileMaxX = Math.Min(tileMinX + ChunkSize - 1, _width  - 1);
        int tileMaxY = Math.Min(tileMinY + ChunkSize - 1, _height - 1);

        // Closest point on the chunk to the LOS center
        int closestX = Math.Max(tileMinX, Math.Min(centerTileX, tileMaxX));
        // Clamping the centre into the rectangle gives the chunk's nearest tile to the centre.
        // Example: chunk 2 spans x 64..95, so a centre at x = 50 clamps to 64, dx = 14.
        int closestY = Math.Max(tileMinY, Math.Min(centerTileY, tileMaxY));

        int dx = closestX - centerTileX;
        int dy = closestY - centerTileY;

        // Measured in whole tiles against radiusTiles, which ApplyLOS has already rounded up.
        return dx * dx + dy * dy <= radiusTiles * radiusTiles;
    }

    /// <summary>
    /// Resets the per-chunk tables, then marks and classifies the chunks inside the circle's
    /// bounding box: Outside if the circle misses them, Inside if all four corner tiles lie within
    /// the radius, and Partial otherwise.
    /// </summary>
    private void BuildLosReachableChunks(int centerTileX, int centerTileY, int radiusTiles)
    {
        // Lazy allocation, repeated only if the chunk counts differ from those recorded.
        if (_losReachableChunks == null ||
            _losReachableChunksX != _chunksX ||
            _losReachableChunksY != _chunksY)
        {
            _losReachableChunksX = _chunksX;
            _losReachableChunksY = _chunksY;
            _losReachableChunks = new bool[_chunksX, _chunksY];
            _losChunkClasses = new LosChunkClass[_chunksX, _chunksY];
        }

        // Clear classification from the previous LOS call.
        for (int cy = 0; cy < _chunksY; cy++)
        {
            // Every chunk is reset, so nothing carries over from the previous call.
            for (int cx = 0; cx < _chunksX; cx++)
            {
                _losReachableChunks[cx, cy] = false;
                _losChunkClasses[cx, cy] = LosChunkClass.Outside;
            }
        }

        // Restrict the scan to the LOS bounding box
        int chunkMinX = Math.Max(0, (centerTileX - radiusTiles) / ChunkSize);
        // Chunk bounding box of the circle. Example: centre 40 with radius 7 covers tiles 33..47,
        // which is chunk 1 only.
        int chunkMaxX = Math.Min(_chunksX - 1, (centerTileX + radiusTiles) / ChunkSize);
        int chunkMinY = Math.Max(0, (centerTileY - radiusTiles) / ChunkSize);
        int chunkMaxY = Math.Min(_chunksY - 1, (centerTileY + radiusTiles) / ChunkSize);

        for (int cy = chunkMinY; cy <= chunkMaxY; cy++)
        {
            for (int cx = chunkMinX; cx <= chunkMaxX; cx++)
            {
                bool reachable = DoesLOSReachChunk(
                    cx,
                    cy,
                    centerTileX,
                    centerTileY,
                    radiusTiles);

                // Reachable means the nearest tile of the chunk lies within the radius.
                _losReachableChunks[cx, cy] = reachable;

                if (!reachable)
                {
                    _losChunkClasses[cx, cy] = LosChunkClass.Outside;
                    continue;
                }

                int tileMinX = cx * ChunkSize;
                int tileMinY = cy * ChunkSize;
                int tileMaxX = Math.Min(tileMinX + ChunkSize - 1, _width - 1);
                int tileMaxY = Math.Min(tileMinY + ChunkSize - 1, _height - 1);

                // Offsets of the four corner tiles: (min,min), (max,min), (min,max), (max,max).
                int dstX0 = tileMinX - centerTileX;
                int dstY0 = tileMinY - centerTileY;
                int dstX1 = tileMaxX - centerTileX;
                int dstY1 = tileMinY - centerTileY;
                int dstX2 = tileMinX - centerTileX;
                int dstY2 = tileMaxY - centerTileY;
                int dstX3 = tileMaxX - centerTileX;
                int dstY3 = tileMaxY - centerTileY;

                int radiusSq = radiusTiles * radiusTiles;

                bool corner0Inside = dstX0 * dstX0 + dstY0 * dstY0 <= radiusSq;
                bool corner1Inside = dstX1 * dstX1 + dstY1 * dstY1 <= radiusSq;
                bool corner2Inside = dstX2 * dstX2 + dstY2 * dstY2 <= radiusSq;
                bool corner3Inside = dstX3 * dstX3 + dstY3 * dstY3 <= radiusSq;

                // All four corners inside classes the chunk as Inside, so ApplyLOS sets all its
                // tiles Visible without a distance check.
                if (corner0Inside && corner1Inside && corner2Inside && corner3Inside)
                    _losChunkClasses[cx, cy] = LosChunkClass.Inside;
                else
                    _losChunkClasses[cx, cy] = LosChunkClass.Partial;
            }
        }
    }
    
    /// <summary>
    /// Turns all Visible tiles into Explored, sets every tile's last-seen time to _lastSeenGlobal,
    /// and clears building and friendly tracking so they are rebuilt on the next update.
    /// </summary>
    public void FullResetAfterFogReenabled()
    {
        for (int i = 0; i < _state.Length; i++)
        {
            if (_state[i] == FogTileState.Visible)
                _state[i] = FogTileState.Explored;  // sticky previous-knowledge

            // Every tile gets this time, not only the demoted ones, so all healing delays are
            // measured from the same moment.
            _lastSeen[i] = _lastSeenGlobal;
        }
        
        // Clear tracking so the next update will rescan buildings.
        _buildingVisibleTiles.Clear();
        _buildingVisibleTilesCurrent.Clear();
        _buildingVisibilitySignature = long.MinValue;

        _friendlyUnitVisibleTiles.Clear();
        _friendlyUnitVisibleTilesCurrent.Clear();
    }

    /// <summary>
    /// Builds the blurred fog field: one alpha byte per tile from its state, then a horizontal and
    /// a vertical box blur of radius 6, with the result in _alphaBlurWorld.
    /// </summary>
    public void RecomputeWorldFogField()
    {
        

        // 1) Compute raw alphaBase from logical FogTileState
        for (int y = 0; y < _height; y++)
        {
            int rowBase = y * _width;

            for (int x = 0; x < _width; x++)
            {
                int idx = rowBase + x;
                FogTileState s = _state[idx];

                // Alpha is 0 for Visible, 60 for Explored and 255 for Unseen or any other value.
                _alphaBaseWorld[y, x] = s switch
                {
                    FogTileState.Visible  => 0,   // fully transparent
                    FogTileState.Explored => 60,  // light gray
                    FogTileState.Unseen   => 255, // opaque black
                    _                     => 255
                };
            }
        }

        // 2) Horizontal box blur: alphaBase → alphaTemp
        //    Use a simple window of radius 6 (width 13).
        for (int y = 0; y < _height; y++)
        {
            // Running sum and count of the current window. At the edges the window is shorter, and
            // the count keeps the average correct.
            int windowSum = 0, windowCount = 0;

            // Prime the initial window centered at x = 0: [0, 6]
            for (int dx = 0; dx <= 6 && dx < _width; dx++)
            {
                windowSum += _alphaBaseWorld[y, dx];
                windowCount++;
            }

            // At x = 0 the window is [0..6] with 7 values, and at x = 6 it is [0..12] with 13. The
            // average uses integer division, which truncates.
            for (int x = 0; x < _width; x++)
            {
                // Current window is [x - 6 .. x + 6] clipped to bounds
                _alphaTempWorld[y, x] = (byte)(windowSum / windowCount);

                // Slide window to next x
                int removeIndex = x - 6;
                // After writing x, the value at x-6 leaves and x+7 enters, which gives the window
                // for x+1.
                if (removeIndex >= 0)
                {
                    windowSum -= _alphaBaseWorld[y, removeIndex];
                    windowCount--;
                }

                // Values past the map edge are never added, so the window shrinks instead of
                // reading out of range.
                int addIndex = x + 6 + 1;
                if (addIndex < _width)
                {
                    windowSum += _alphaBaseWorld[y, addIndex];
                    windowCount++;
                }
            }
        }

        // 3) Vertical box blur: alphaTemp → alphaBlur
        for (int x = 0; x < _width; x++)
        {
            // Same sliding window down each column, reading the output of the horizontal pass.
            int windowSum = 0, windowCount = 0;

            for (int dy = 0; dy <= 6 && dy < _height; dy++)
            {
                windowSum += _alphaTempWorld[dy, x];
                windowCount++;
            }

            for (int y = 0; y < _height; y++)
            {
                // Separable blur: running the two passes one after the other gives a 13×13 box
                // average.
                _alphaBlurWorld[y, x] = (byte)(windowSum / windowCount);

                int removeIndex = y - 6;
                if (removeIndex >= 0)
                {
                    windowSum -= _alphaTempWorld[removeIndex, x];
                    windowCount--;
                }

                int addIndex = y + 6 + 1;
                if (addIndex < _height)
                {
                    windowSum += _alphaTempWorld[addIndex, x];
                    windowCount++;
                }
            }
        }
    }
    
    /// <summary>
    /// Copies _alphaBlurWorld into a row-major byte buffer of one byte per tile and pushes it to an
    /// R8 texture of the same size.
    /// </summary>
    public void UploadFogMask(IRenderer renderer)
    {
        // Lazily create GPU texture (R8 format)
        if (!_fogMaskTextureInitialized)
        {
            // The texture is created once at the map size; later calls only update it.
            _fogMaskTexture = renderer.CreateTexture(_width, _height, TextureFormat.R8);
            _fogMaskTextureInitialized = true;
        }
        // Size of one R8 frame: one byte per tile.
        int bytesPerFrame = _width * _height;
        if (_fogUploadBuffer == null || _fogUploadBuffer.Length != bytesPerFrame)
            _fogUploadBuffer = new byte[bytesPerFrame];
        int index = 0;
        for (int y = 0; y < _height; y++)
        {
            for (int x = 0; x < _width; x++)
            {
                // Row-major order, matching the width × height of the texture.
                _fogUploadBuffer[index++] = _alphaBlurWorld[y, x];
            }
        }
        // Uploads whatever RecomputeWorldFogField last wrote.
        renderer.UpdateTexture(_fogMaskTexture, _fogUploadBuffer);
    }

    /// <summary>
    /// Returns null until UploadFogMask has run at least once.
    /// </summary>
    public ITexture GetFogMaskTexture()
    {
        return _fogMaskTexture;
    }
    
    /// <summary>
    /// Static, like the alpha buffers it guards, so every instance shares it.
    /// </summary>
    private static bool _fogBuffersInitialized = false;
    
    /// <summary>
    /// Round-robin audit that re-queues Explored tiles missing from the heal queue, 2048 tiles per
    /// update. A 256×256 map (65,536 tiles) is covered every 32 updates.
    /// </summary>
    private void RepairStrandedHealingTiles()
    {
        // A fixed count per call keeps the audit cheap; the cursor keeps its position between
        // calls.
        for (int n = 0; n < HealAuditTilesPerUpdate; n++)
        {
            if (_healAuditCursor >= _state.Length)
                _healAuditCursor = 0;

            // The cursor wraps to 0 at the end of the map, so every tile keeps coming up again.
            int idx = _healAuditCursor++;

            if (_state[idx] != FogTileState.Explored)
                continue;

            // Tiles already in the queue are skipped.
            if (_inHealQueue[idx])
                continue;

            EnqueueForHealing(idx);
        }
    }
    /// <summary>
    /// Next tile index for the audit, in 0.._state.Length-1.
    /// </summary>
    private int _healAuditCursor;
    /// <summary>
    /// Number of tiles checked per self-healing update.
    /// </summary>
    private const int HealAuditTilesPerUpdate = 2048;
}
