/*
 * Holds the world's terrain as parallel per-tile arrays (palette index, resolved color, terrain
 * type, elevation, fade-in alpha, permanence and an editor baseline), indexed y * width + x, and
 * changes them through bombs, raised mountains, editor edits and timed healing. Damage lowers
 * elevation or pushes the palette index up toward 7, then queues a healing entry in a priority
 * queue keyed on a private clock. Tick fades in tiles whose alpha is below 255, then drains the
 * healing entries that are due, stepping each tile back toward its baseline one layer at a time.
 * Each edit marks its 32x32 render chunk dirty; a caller can poll IsRenderChunkDirty and call
 * RebuildRenderChunk, which turns the chunk's tiles into per-tile alpha values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Terrain;

/// <summary>
/// The static size properties read Settings.Current on every access, while the per-tile arrays are
/// sized only once, from TileCount, when an instance is built.
/// </summary>
public class TerrainSystem
{
    private const bool TempTerrainInstrumentationEnabled = false;
    private long _tempDebugPopInTicks;
    private long _tempDebugHealingTicks;
    private long _tempDebugChunkRebuildTicks;
    private int _tempDebugHealingTilesScanned;
    private int _tempDebugTilesHealed;
    private int _tempDebugPopInTilesProcessed;
    private int _tempDebugChunkDirtyRequests;
    private int _tempDebugChunksNewlyDirtied;
    private int _tempDebugChunkRebuilds;
    private int _tempDebugMinimapDirtyCalls;
    private int _tempDebugStarDirtyCalls;
    private int _tempDebugHealingListPeak;

    private enum TempDebugChunkDirtySource
    {
        Unknown,
        PopIn,
        Healing,
        Damage,
        PaletteChange,
        EditorRestore,
        CameraVisibility,
        Count
    }

    private readonly int[] _tempDebugDirtyRequestsBySource = new int[(int)TempDebugChunkDirtySource.Count];
    private readonly int[] _tempDebugNewDirtyChunksBySource = new int[(int)TempDebugChunkDirtySource.Count];
    private readonly Stopwatch _tempDebugTerrainReportStopwatch = Stopwatch.StartNew();

    /// <summary>
    /// World units per tile side; for example, WorldWidth for a 100-tile-wide map is 100 * 16 =
    /// 1600.
    /// </summary>
    public const int TileSize = 16;
    public static int WidthInTiles => Settings.Current.Terrain.WorldWidthInTiles;
    public static int HeightInTiles => Settings.Current.Terrain.WorldHeightInTiles;
    public static int WorldWidth => WidthInTiles * TileSize;
    public static int WorldHeight => HeightInTiles * TileSize;

    /// <summary>
    /// Computed in a field initializer, so it is set before the constructor body allocates every
    /// per-tile array with it.
    /// </summary>
    private int TileCount = WidthInTiles * HeightInTiles;

    private TerrainSystem.TerrainType[] _terrainType;
    /// <summary>
    /// Kept between 0 and 7 by RaiseElevationAt's clamp; GetSignedTerrainLevelAtWorld reports it as
    /// a positive level.
    /// </summary>
    private byte[] _aboveGroundElevation; // A very out of place art related thing in game logic, for displaying mountains above the tile (0 = flat ground)

    public enum TerrainType
    {
        Grass,
        Dirt,
        Sand,
        Rock,
        Stone,
        Rockwater,
        Water,
        DarkWater
    }

    // Tiles that no longer heal
    private bool[] _permanentDamage;

    // The current background palette index of each tile
    private byte[] _topPaletteIndex;

    // The appropriate pre-resolved color from the pallette based on the current pallette index
    private uint[] _topColor;

    // Transparency level for the top layer, 255 when fully shown
    private byte[] _popInAlpha;

    // What state the map was in after the dev made it 
    private byte[] _editorBaselinePalette;
    /// <summary>
    /// False for every tile until CommitEditorBaseline runs; while false, healing aims for palette
    /// 0 and elevation 0 instead of the baseline arrays.
    /// </summary>
    private bool[] _editorBaselineHasMem;
    private byte[] _editorBaselineElevation;

    // list of tiles that are currently changing, only these need to be updated
    private List<int> _activePopInTiles = new List<int>();
    /// <summary>
    /// Mirrors membership in _activePopInTiles, so AddActivePopInTile never adds a tile twice; Tick
    /// clears a tile's flag when it drops out of the list.
    /// </summary>
    private bool[] _activePopInMembership;
    /// <summary>
    /// Flat chunk indices (cy * _renderChunksX + cx) collected during Tick's fade pass, with one
    /// flag per chunk so each chunk is queued at most once before the flush.
    /// </summary>
    private List<int> _popInDirtyChunkIndices = new List<int>();
    private bool[] _popInDirtyChunkFlags;

    // Timer for the healing of the tiles, in seconds
    private readonly double HealSecondsPerLayer;

    /// <summary>
    /// A queued heal request; its Generation is a snapshot compared with _healingGeneration at
    /// dequeue time, so entries from replaced or cancelled schedules are skipped rather than
    /// searched for and removed.
    /// </summary>
    private readonly struct HealingEntry
    {
        public readonly int TileIndex; 
        public readonly uint Generation;

        public HealingEntry(int tileIndex, uint generation)
        {
            TileIndex = tileIndex;
            Generation = generation;
        }
    }

    // Safety permit for maximum amount of healing in a tick
    private const int MaximumHealingEventsPerTick = 4096;

    /// <summary>
    /// Bumped on every schedule and every cancel, so only the newest queue entry for a tile can
    /// match.
    /// </summary>
    private readonly uint[] _healingGeneration;
    /// <summary>
    /// True while a tile has a live healing entry; _healingTileCount counts how many of these flags
    /// are set.
    /// </summary>
    private readonly bool[] _healingScheduled;
    /// <summary>
    /// Healing due times are absolute values on this clock, which advances only in Tick and only
    /// while the map editor is inactive.
    /// </summary>
    private double _terrainHealingClock;
    private int _healingTileCount;
    /// <summary>
    /// Lowest priority first, so TryPeek in Tick yields the earliest due time.
    /// </summary>
    private readonly PriorityQueue<HealingEntry, double> _healingQueue = new();


    public const int RenderChunkSize = 32;
    private readonly int _renderChunksX, _renderChunksY;

    /// <summary>
    /// Tile bounds are half-open: a chunk covers StartX &lt;= x &lt; EndX and StartY &lt;= y &lt;
    /// EndY.
    /// </summary>
    private struct RenderChunk
    {
        public bool IsDirty;
        public int StartX, StartY, EndX, EndY;
    }

    private RenderChunk[,] _renderChunks;

    /// <summary>
    /// Colors holds one entry per tile of the chunk in row-major order; IsBuilt turns true after
    /// the first RebuildRenderChunk for that chunk.
    /// </summary>
    public struct ChunkMesh
    {
        public EngineColor[] Colors;
        public bool IsBuilt;
    }

    private ChunkMesh[,] _chunkMeshes;

    public int RenderChunksX => _renderChunksX;
    public int RenderChunksY => _renderChunksY;

    public bool IsChunkMeshBuilt(int cx, int cy) => _chunkMeshes[cx, cy].IsBuilt;
    /// <summary>
    /// Returns a copy of the struct, but Colors is an array, so the copy refers to the same color
    /// buffer the next rebuild writes into.
    /// </summary>
    public ChunkMesh GetChunkMesh(int cx, int cy) => _chunkMeshes[cx, cy];

    public TerrainSystem()
    {
        HealSecondsPerLayer = Settings.Current.Terrain.HealSecondsPerLayer;
        _topPaletteIndex = new byte[TileCount];
        _topColor = new uint[TileCount];
        _popInAlpha = new byte[TileCount];
        _healingGeneration = new uint[TileCount];
        _healingScheduled = new bool[TileCount];
        _terrainType = new TerrainSystem.TerrainType[TileCount];
        _aboveGroundElevation = new byte[TileCount];
        _permanentDamage = new bool[TileCount];
        _editorBaselinePalette = new byte[TileCount];
        _editorBaselineHasMem = new bool[TileCount];
        _editorBaselineElevation = new byte[TileCount];
        (_renderChunksX, _renderChunksY, _renderChunks) = InitializeRenderChunks(WidthInTiles, HeightInTiles, RenderChunkSize);
        _activePopInMembership = new bool[TileCount];
        _popInDirtyChunkFlags = new bool[_renderChunksX * _renderChunksY];

        // Meshes start unbuilt with empty arrays; RebuildRenderChunk allocates a correctly sized
        // array on its first run.
        _chunkMeshes = new ChunkMesh[_renderChunksX, _renderChunksY];
        for (int rcy = 0; rcy < _renderChunksY; rcy++)
        {
            for (int rcx = 0; rcx < _renderChunksX; rcx++)
            {
                _chunkMeshes[rcx, rcy].Colors = Array.Empty<EngineColor>();
                _chunkMeshes[rcx, rcy].IsBuilt = false;
            }
        }

        // Every tile starts as grass at palette 0, fully opaque, with a baseline of palette 0 and
        // elevation 0.
        byte groundPaletteIndex = 0;
        uint groundColor = TerrainPalette.GetColor(0);
        for (int tileIndex = 0; tileIndex < TileCount; tileIndex++)
        {
            _topPaletteIndex[tileIndex] = groundPaletteIndex;
            _topColor[tileIndex] = groundColor;
            _popInAlpha[tileIndex] = 255;
            _terrainType[tileIndex] = TerrainSystem.TerrainType.Grass;
            _editorBaselinePalette[tileIndex] = groundPaletteIndex;
            _editorBaselineElevation[tileIndex] = 0;
        }
    }

    private static (int RenderChunksX, int RenderChunksY, RenderChunk[,] RenderChunks) InitializeRenderChunks(int widthInTiles, int heightInTiles, int renderChunkSize)
    {
        // Ceiling division so a partial chunk covers the remainder; for example, 100 tiles with
        // size 32 gives (100 + 31) / 32 = 4 chunks.
        int renderChunksXCount = (widthInTiles + renderChunkSize - 1) / renderChunkSize;
        int renderChunksYCount = (heightInTiles + renderChunkSize - 1) / renderChunkSize;
        RenderChunk[,] chunks = new RenderChunk[renderChunksXCount, renderChunksYCount];

        for (int rcy = 0; rcy < renderChunksYCount; rcy++)
        {
            for (int rcx = 0; rcx < renderChunksXCount; rcx++)
            {
                int startX = rcx * renderChunkSize;
                int startY = rcy * renderChunkSize;
                // Clamped to the map edge, so in the 100-tile example the last chunk spans 96 to
                // 100 and holds only 4 columns.
                int endX = Math.Min(startX + renderChunkSize, widthInTiles);
                int endY = Math.Min(startY + renderChunkSize, heightInTiles);

                // Every chunk starts dirty so the first rebuild pass builds every mesh.
                chunks[rcx, rcy] = new RenderChunk
                {
                    IsDirty = true,
                    StartX = startX,
                    StartY = startY,
                    EndX = endX,
                    EndY = endY
                };
            }
        }

        return (renderChunksXCount, renderChunksYCount, chunks);
    }

    public void Initialize()
    {
    }

    /// <summary>
    /// Empties the healing queue, the fade-in work list and the queued chunk requests along with
    /// their membership flags; the tile arrays keep their contents.
    /// </summary>
    public void Dispose()
    {
        _activePopInTiles.Clear();
        _healingQueue.Clear();
        _healingTileCount = 0;
        _activePopInTiles.Clear();
        _popInDirtyChunkIndices.Clear();
        Array.Clear(_activePopInMembership, 0, _activePopInMembership.Length);
        Array.Clear(_popInDirtyChunkFlags, 0, _popInDirtyChunkFlags.Length);
    }

    // Convert tile tilecoordinates into flat arraylocation, outsidemap=-1
    private static int Index(int x, int y)
    {
        if (x < 0 || y < 0 || x >= WidthInTiles || y >= HeightInTiles)
        {
            return -1;
        }

        // Row-major: on a 100-tile-wide map, tile (5, 2) is 2 * 100 + 5 = 205.
        return y * WidthInTiles + x;
    }

    // For rendering: return the 0xAARRGGBB hue of the top layer at this tile
    public uint GetTopColor(int x, int y)
    {
        int idx = Index(x, y);

        if (idx < 0)
        {
            // Outside the map reads as opaque black in 0xAARRGGBB.
            return 0xFF000000;
        }

        return _topColor[idx];
    }

    // For rendering: current overlay alpha of this tile (255 = opaque, 0 = invisible)
    public byte GetPopInAlpha(int x, int y)
    {
        int idx = Index(x, y);

        if (idx < 0)
        {
            return 0;
        }

        return _popInAlpha[idx];
    }

    // Set what color the top layer is
    public void SetTopPaletteIndex(int x, int y, byte paletteIndex)
    {
        int idx = Index(x, y);

        if (idx < 0)
        {
            return;
        }

        // Changes only palette, color and type; elevation, healing, permanence and the baseline
        // are left as they are.
        _topPaletteIndex[idx] = paletteIndex;
        _topColor[idx] = TerrainPalette.GetColor(paletteIndex);
        _terrainType[idx] = MapPaletteIndexToTerrainType(paletteIndex);
        MiniMapRenderer.MarkTerrainDirty();
        MarkChunkDirtyForTile(x, y, TempDebugChunkDirtySource.PaletteChange);
    }

    // Sets the opacity of the overlay on a tile, For map editor 
    public void SetPopInAlpha(int x, int y, byte alpha)
    {
        int idx = Index(x, y);

        if (idx < 0)
        {
            return;
        }

        // Any alpha below 255 enlists the tile for Tick's fade; setting 255 directly leaves any
        // list entry, which Tick then drops on its next pass.
        _popInAlpha[idx] = alpha;

        if (alpha < 255)
        {
            AddActivePopInTile(idx);
        }
    }

    public void WorldToTile(float worldX, float worldY, out int tileX, out int tileY)
    {
        // The division is floored, so world coordinates between -16 and 0 map to tile -1
        // rather than 0.
        tileX = (int)MathF.Floor(worldX / TileSize);
        tileY = (int)MathF.Floor(worldY / TileSize);
    }

    /// <summary>
    /// Bumping the generation makes any earlier entry for this tile stale, so a reschedule restarts
    /// the wait from the current clock rather than keeping the older due time.
    /// </summary>
    private void ScheduleHealing(int idx, double delay)
    {
        _healingGeneration[idx]++;

        if (!_healingScheduled[idx])
        {
            _healingScheduled[idx] = true;
            _healingTileCount++;
        }

        _healingQueue.Enqueue(new HealingEntry(idx, _healingGeneration[idx]),
                      _terrainHealingClock + delay);
    }

    /// <summary>
    /// Leaves the tile's queue entries in place; the bumped generation makes Tick skip them when
    /// they are dequeued.
    /// </summary>
    private void CancelHealing(int idx)
    {
        if (_healingScheduled[idx])
        {
            _healingScheduled[idx] = false;
            _healingTileCount--;
        }

        _healingGeneration[idx]++;
    }

    /// <summary>
    /// Runs the fade-in pass and flushes its chunk requests first, then runs healing, which marks
    /// chunks dirty directly.
    /// </summary>
    public void Tick(double deltaTime)
    {
        // The list is compacted in place: tiles still fading are copied down to writeIndex, which
        // never passes readIndex, and the tail is trimmed afterwards.
        int popInActiveCount = _activePopInTiles.Count;
        int writeIndex = 0;

        for (int readIndex = 0; readIndex < popInActiveCount; readIndex++)
        {
            int tileIndex = _activePopInTiles[readIndex];
            byte currentAlpha = _popInAlpha[tileIndex];

            // A tile already at 255, for example one set opaque by damage or healing, leaves the
            // list here without queuing a chunk rebuild.
            if (currentAlpha >= 255)
            {
                _activePopInMembership[tileIndex] = false;
                continue;
            }

            // The step is per call and ignores deltaTime: from alpha 0, 25 calls reach 250 and the
            // 26th clamps to 255.
            int nextAlpha = currentAlpha + 10;

            if (nextAlpha > 255)
            {
                nextAlpha = 255;
            }

            _popInAlpha[tileIndex] = (byte)nextAlpha;

            int tileX = tileIndex % WidthInTiles;
            int tileY = tileIndex / WidthInTiles;
            // Chunk requests are batched so a chunk holding many fading tiles is marked dirty only
            // once per tick.
            QueuePopInChunkDirty(tileX, tileY);

            if (nextAlpha < 255)
            {
                _activePopInTiles[writeIndex++] = tileIndex;
            }
            else
            {
                _activePopInMembership[tileIndex] = false;
            }
        }

        if (writeIndex < _activePopInTiles.Count)
        {
            _activePopInTiles.RemoveRange(writeIndex, _activePopInTiles.Count - writeIndex);
        }

        // Marks each queued chunk dirty and resets its flag so the next tick can queue it again.
        FlushPopInChunkDirtyRequests();

        // While the editor is active the clock is frozen, so pending due times move later by the
        // time spent editing.
        if (!Core.IsMapEditorActive)
        {
            _terrainHealingClock += deltaTime;
            int processedHealingEvents = 0;

            // At most 4096 entries are handled per tick; due entries past that stay queued for the
            // next tick.
            while (processedHealingEvents < MaximumHealingEventsPerTick
                && _healingQueue.TryPeek(out var entry, out var priority)
                && priority <= _terrainHealingClock)
            {
                _healingQueue.Dequeue();
                processedHealingEvents++;

                int i = entry.TileIndex;
                // Skips entries for tiles that were cancelled, and entries replaced by a newer
                // schedule.
                if (!_healingScheduled[i]) continue;                    
                if (entry.Generation != _healingGeneration[i]) continue;

                // A tile that became permanent after being scheduled is dropped here instead of
                // healed.
                if (_permanentDamage[i])
                {
                    CancelHealing(i);
                    continue;
                }

                byte currentElevation = _aboveGroundElevation[i];
                // Without a committed baseline, the target is flat grass: elevation 0, palette 0.
                byte targetElevation = _editorBaselineHasMem[i] ? _editorBaselineElevation[i] : (byte)0;
                byte currentPalette = _topPaletteIndex[i];
                byte targetPaletteIndex = _editorBaselineHasMem[i] ? _editorBaselinePalette[i] : (byte)0;

                // Elevation heals before palette: a raised or lowered tile first moves one height
                // step per HealSecondsPerLayer toward the baseline, staying grass, and only once it
                // reaches the baseline height does the palette start stepping back.
                if (currentElevation != targetElevation)
                {
                    // Move elevation one step toward the baseline
                    _aboveGroundElevation[i] = (byte)(currentElevation > targetElevation ? currentElevation - 1 : currentElevation + 1);
                    
                    // Keep palette at 0 until the baseline height is reached, then restore the baseline palette
                    byte restoredPalette = _aboveGroundElevation[i] == targetElevation ? targetPaletteIndex : (byte)0;
                    // Example with baseline elevation 0 and baseline palette 2, starting at
                    // elevation 3: 3 to 2 with palette 0 and reschedule, 2 to 1 with palette 0 and
                    // reschedule, then 1 to 0 with palette 2 and cancel.
                    _topPaletteIndex[i] = restoredPalette;
                    _topColor[i] = TerrainPalette.GetColor(restoredPalette);
                    _terrainType[i] = MapPaletteIndexToTerrainType(restoredPalette);
                    // Forced opaque so a tile that was fading in shows the healed color at once.
                    _popInAlpha[i] = 255;
                    MiniMapRenderer.MarkTerrainDirty();

                    int tileX = i % WidthInTiles;
                    int tileY = i / WidthInTiles;
                    MarkChunkDirtyForTile(tileX, tileY, TempDebugChunkDirtySource.Healing);

                    // Once the baseline height is reached the palette is back at its baseline,
                    // so healing finishes here.
                    if (_aboveGroundElevation[i] == targetElevation)
                    {
                        CancelHealing(i);
                    }
                    else
                    {
                        ScheduleHealing(i, HealSecondsPerLayer);
                    }
                }
                else
                {
                    // Palette healing only moves downward; a tile at or below its target palette
                    // needs nothing and is finished.
                    if (currentPalette <= targetPaletteIndex)
                    {
                        CancelHealing(i);
                        continue;
                    }

                    // One palette step per event, clamped so it never goes below the target.
                    byte healedPaletteIndex = (byte)(currentPalette - 1);
                    if (healedPaletteIndex < targetPaletteIndex)
                    {
                        healedPaletteIndex = targetPaletteIndex;
                    }

                    _topPaletteIndex[i] = healedPaletteIndex;
                    _topColor[i] = TerrainPalette.GetColor(healedPaletteIndex);
                    _terrainType[i] = MapPaletteIndexToTerrainType(healedPaletteIndex);
                    MiniMapRenderer.MarkTerrainDirty();
                    _popInAlpha[i] = 255;

                    int tileX = i % WidthInTiles;
                    int tileY = i / WidthInTiles;
                    MarkChunkDirtyForTile(tileX, tileY, TempDebugChunkDirtySource.Healing);

                    // Only a tile that reaches palette 0 triggers the per-tile StarPool update.
                    if (healedPaletteIndex == 0)
                    {
                        StarPool.MarkTerrainTileStarsDirty(tileX, tileY);
                    }

                    if (healedPaletteIndex == targetPaletteIndex)
                    {
                        CancelHealing(i);
                    }
                    else
                    {
                        // Lower palette indices wait longer: healed index 1 gives 1 - 1/6, about
                        // 0.83 of HealSecondsPerLayer; index 3 gives 0.5; index 5 would give 0.17
                        // but is raised to the 0.5 floor.
                        double fraction = (double)healedPaletteIndex / 6.0;
                        double multiplier = Math.Max(1.0 - fraction, 0.5);
                        ScheduleHealing(i, HealSecondsPerLayer * multiplier);
                    }
                }
            }
        }
    }

    // Called when a tile takes damage. Schedules healing back toward the baseline.
    // Permanent tiles are not affected.
    public void NotifyTileDamaged(int x, int y)
    {
        int idx = Index(x, y);

        if (idx < 0 || _permanentDamage[idx])
        {
            return;
        }

        byte currentElevation = _aboveGroundElevation[idx];
        byte targetElevation = _editorBaselineHasMem[idx] ? _editorBaselineElevation[idx] : (byte)0;
        byte currentPalette = _topPaletteIndex[idx];
        byte targetPaletteIndex = _editorBaselineHasMem[idx] ? _editorBaselinePalette[idx] : (byte)0;

        // A height difference in either direction needs healing, but the palette needs it only
        // when it is above its target.
        bool needsHealing = currentElevation != targetElevation || currentPalette > targetPaletteIndex;

        if (!needsHealing)
        {
            return;
        }

        // Check elevation first
        if (currentElevation != targetElevation)
        {
            // Elevation is healed first, with the full per-layer delay; because ScheduleHealing
            // supersedes any pending entry, repeated damage restarts the wait.
            ScheduleHealing(idx, HealSecondsPerLayer);
            return;
        }

        // Same delay scaling as in Tick, from the current palette: for example, palette 2 gives 1
        // - 2/6, about 0.67 of HealSecondsPerLayer.
        double fraction = (double)currentPalette / 6.0;
        double multiplier = Math.Max(1.0 - fraction, 0.5);

        ScheduleHealing(idx, HealSecondsPerLayer * multiplier);
    }

    // Map a palette index back to its terrain exploration type
    private TerrainSystem.TerrainType MapPaletteIndexToTerrainType(byte paletteIndex)
    {
        // Index 7 and any higher value fall through to DarkWater.
        if (paletteIndex == 0) return TerrainSystem.TerrainType.Grass;
        if (paletteIndex == 1) return TerrainSystem.TerrainType.Dirt;
        if (paletteIndex == 2) return TerrainSystem.TerrainType.Sand;
        if (paletteIndex == 3) return TerrainSystem.TerrainType.Rock;
        if (paletteIndex == 4) return TerrainSystem.TerrainType.Stone;
        if (paletteIndex == 5) return TerrainSystem.TerrainType.Rock;  // Rockwater -> Rock
        if (paletteIndex == 6) return TerrainSystem.TerrainType.Water;
        return TerrainSystem.TerrainType.DarkWater;
    }

    // Returns terrain type at a tile, outside map returns DarkWater
    public TerrainSystem.TerrainType GetTerrainType(int x, int y)
    {
        int idx = Index(x, y);
        if (idx < 0) return TerrainSystem.TerrainType.DarkWater;
        return _terrainType[idx];
    }

    public TerrainSystem.TerrainType GetTerrainTypeAtWorld(float worldX, float worldY)
    {
        WorldToTile(worldX, worldY, out int tileX, out int tileY);
        if (tileX < 0 || tileY < 0 || tileX >= WidthInTiles || tileY >= HeightInTiles)
        {
            return TerrainSystem.TerrainType.DarkWater;
        }
        return _terrainType[Index(tileX, tileY)];
    }

    public byte GetTopPaletteIndexAtWorld(float worldX, float worldY)
    {
        WorldToTile(worldX, worldY, out int tileX, out int tileY);

        if (tileX < 0 || tileY < 0 || tileX >= WidthInTiles || tileY >= HeightInTiles)
        {
            return 7; // DarkWater (deep outside)
        }

        return _topPaletteIndex[Index(tileX, tileY)];
    }

    public byte GetAboveGroundElevation(int x, int y)
    {
        int idx = Index(x, y);

        if (idx < 0)
        {
            return 0;
        }

        // Tiles outside the map report elevation 0, the same as flat ground.
        return _aboveGroundElevation[idx];
    }

    // Returns the game logic terrain level for a world coordinates tile
    // Positive = elevation (hills, 1–7), otherwise the negated palette index (water depth)
    public int GetSignedTerrainLevelAtWorld(float worldX, float worldY)
    {
        int tileX, tileY;
        WorldToTile(worldX, worldY, out tileX, out tileY);

        int idx = Index(tileX, tileY);

        if (idx < 0)
        {
            return 0;
        }

        byte elevation = _aboveGroundElevation[idx];

        if (elevation > 0)
        {
            return elevation;
        }

        // Flat ground returns the negated palette: palette 6 gives -6, while palette 0 gives 0,
        // the same value returned outside the map.
        return -_topPaletteIndex[idx];
    }

    // Bomb crater
    public void ExplodeBomb(MyFourthGame.Engine.Math.Vector3 worldPos)
    {
        // Twelve layers by default; at the crater's center this can strip elevation and then push
        // the palette up to 7.
        ExplodeBomb(worldPos, 12);
    }

    public void ExplodeBomb(MyFourthGame.Engine.Math.Vector3 worldPos, int maxLayers)
    {
        if (maxLayers < 1)
        {
            return;
        }

        // The radius is half of the archer tower range setting; comparing squared distances
        // rejects tiles outside it without a square root.
        float worldRadius = Settings.Current.Combat.ArcherTowerRange * 0.5f;
        float radiusSquared = worldRadius * worldRadius;

        int centerTileX;
        int centerTileY;
        WorldToTile(worldPos.X, worldPos.Y, out centerTileX, out centerTileY);

        // One extra tile of reach covers tiles whose centers lie within the radius even when the
        // blast point is near a tile edge; the box is clamped to the map.
        int tileReach = (int)(worldRadius / TileSize) + 1;

        int minTileX = Math.Max(0, centerTileX - tileReach);
        int maxTileX = Math.Min(WidthInTiles - 1, centerTileX + tileReach);
        int minTileY = Math.Max(0, centerTileY - tileReach);
        int maxTileY = Math.Min(HeightInTiles - 1, centerTileY + tileReach);

        int layersToRemove = maxLayers;
        
        for (int tileY = minTileY; tileY <= maxTileY; tileY++)
        {
            for (int tileX = minTileX; tileX <= maxTileX; tileX++)
            {
                // Distance is measured from each tile's center, not its corner.
                float tileWorldX = (tileX + 0.5f) * TileSize;
                float tileWorldY = (tileY + 0.5f) * TileSize;

                float deltaX = tileWorldX - worldPos.X;
                float deltaY = tileWorldY - worldPos.Y;
                float distSq = (deltaX * deltaX) + (deltaY * deltaY);

                if (distSq > radiusSquared)
                {
                    continue;
                }

                // With 12 layers: a tile at the center gets distance band 0 and loses 12 layers,
                // one at half the radius gets band 6 and loses 6, and bands 10 and 11 near the rim
                // lose 2 and 1.
                int centerDistance = (int)(MathF.Sqrt(distSq) / worldRadius * layersToRemove);
                centerDistance = Math.Min(centerDistance, layersToRemove - 1);
                int layersDestroyed = Math.Max(1, maxLayers - centerDistance);

                if (centerDistance >= layersToRemove - 2)
                {
                    layersDestroyed = Math.Min(layersDestroyed, 2);
                }

                DestroyLayersAt(tileX, tileY, layersDestroyed);
            }
        }

        // Runs after every blast, whether or not any tile changed.
        StarPool.MarkAllActiveStarsDirty();
    }

    public void RaiseMountain(MyFourthGame.Engine.Math.Vector3 worldPos)
    {
        // Seven is the highest elevation RaiseElevationAt keeps.
        RaiseMountain(worldPos, 7);
    }

    public void RaiseMountain(MyFourthGame.Engine.Math.Vector3 worldPos, int maxLayers)
    {
        if (maxLayers < 1) return;
        float worldRadius = Settings.Current.Combat.ArcherTowerRange * 0.5f;
        float radiusSquared = worldRadius * worldRadius;
        int centerTileX, centerTileY;
        WorldToTile(worldPos.X, worldPos.Y, out centerTileX, out centerTileY);
        int tileReach = (int)(worldRadius / TileSize) + 1;
        int minTileX = Math.Max(0, centerTileX - tileReach);
        int maxTileX = Math.Min(WidthInTiles - 1, centerTileX + tileReach);
        int minTileY = Math.Max(0, centerTileY - tileReach);
        int maxTileY = Math.Min(HeightInTiles - 1, centerTileY + tileReach);
        int layersToRaise = maxLayers;

        for (int tileY = minTileY; tileY <= maxTileY; tileY++)
        {
            for (int tileX = minTileX; tileX <= maxTileX; tileX++)
            {
                float tileWorldX = (tileX + 0.5f) * TileSize;
                float tileWorldY = (tileY + 0.5f) * TileSize;
                float deltaX = tileWorldX - worldPos.X;
                float deltaY = tileWorldY - worldPos.Y;
                float distanceSquared = deltaX * deltaX + deltaY * deltaY;
                if (distanceSquared > radiusSquared) continue;

                // With 7 layers: the center rises to 7, half the radius gives band 3 and height 4,
                // and bands 5 and 6 give heights 2 and 1.
                int centerDistance = (int)(MathF.Sqrt(distanceSquared) / worldRadius * layersToRaise);
                centerDistance = Math.Min(centerDistance, layersToRaise - 1);
                int layersGained = Math.Max(1, maxLayers - centerDistance);
                if (centerDistance >= layersToRaise - 2)
                {
                    layersGained = Math.Min(layersGained, 2);
                }

                // The value is a target height, not an increment; overlapping mountains keep the
                // larger height at each tile.
                RaiseElevationAt(tileX, tileY, layersGained);
            }
        }

        MiniMapRenderer.MarkTerrainDirty();
    }

    private void RaiseElevationAt(int tileX, int tileY, int targetElevation)
    {
        int idx = Index(tileX, tileY);
        if (idx < 0) return;

        // Clamped to 0..7 so the cast to byte cannot wrap.
        byte newElevation = (byte)Math.Clamp(targetElevation, 0, 7);

        // Never lowers a tile; equal or taller ground is left unchanged, with no chunk update or
        // healing.
        if (_aboveGroundElevation[idx] >= newElevation) return;

        _aboveGroundElevation[idx] = newElevation;
        // Raised ground is always reset to grass, throwing away any damaged palette below it.
        _topPaletteIndex[idx] = 0;
        _topColor[idx] = TerrainPalette.GetColor(0);
        _terrainType[idx] = TerrainSystem.TerrainType.Grass;
        _popInAlpha[idx] = 255;

        // In the editor no healing is queued, so the raised height stays and becomes part of the
        // baseline when committed.
        if(!Core.IsMapEditorActive && !_permanentDamage[idx])
        {
            ScheduleHealing(idx, HealSecondsPerLayer);   
        }

        MarkChunkDirtyForTile(tileX, tileY, TempDebugChunkDirtySource.Damage);
    }

    public void DestroySingleLayerAt(int tileX, int tileY)
    {
        DestroyLayersAt(tileX, tileY, 1);
    }

    /// <summary>
    /// Each layer first removes one elevation step and then pushes the palette up: elevation 2 at
    /// palette 0 with count 5 ends at elevation 0 and palette 3.
    /// </summary>
    private void DestroyLayersAt(int tileX, int tileY, int count)
    {
        if (tileX < 0 || tileY < 0 || tileX >= WidthInTiles || tileY >= HeightInTiles)
        {
            return;
        }

        int idx = Index(tileX, tileY);
        bool anyChanged = false;

        for (int layer = 0; layer < count; layer++)
        {
            // If it has elevation, remove one elevation layer first
            if (_aboveGroundElevation[idx] > 0)
            {
                _aboveGroundElevation[idx]--;
                // Keep palette index at grass color 0
                _topPaletteIndex[idx] = 0;
                _topColor[idx] = TerrainPalette.GetColor(0);
                _terrainType[idx] = TerrainSystem.TerrainType.Grass;
                anyChanged = true;
                continue;
            }

            // No elevation, reduce palette layer
            byte currentPaletteIndex = _topPaletteIndex[idx];

            // Palette 7 is the deepest layer; once reached, the rest of the count is ignored.
            if (currentPaletteIndex >= 7)
            {
                break;
            }

            if (_permanentDamage[idx] && currentPaletteIndex >= 7)
            {
                break;
            }

            // Degrade by one palette step
            byte newIndex = (byte)(currentPaletteIndex + 1);
            _topPaletteIndex[idx] = newIndex;
            _topColor[idx] = TerrainPalette.GetColor(newIndex);
            _terrainType[idx] = MapPaletteIndexToTerrainType(newIndex);
            MiniMapRenderer.MarkTerrainDirty();
            anyChanged = true;
        }

        // Done once per call, not per layer: the tile is made opaque, its chunk is marked dirty,
        // and NotifyTileDamaged decides healing from the final state.
        if (anyChanged)
        {
            _popInAlpha[idx] = 255;
            MiniMapRenderer.MarkTerrainDirty();
            MarkChunkDirtyForTile(tileX, tileY, TempDebugChunkDirtySource.Damage);
            if (!_permanentDamage[idx])
            {
                NotifyTileDamaged(tileX, tileY);
            }            
        }
    }

    public byte GetTopPaletteIndex(int x, int y)
    {
        int idx = Index(x, y);

        if (idx < 0)
        {
            return 0;
        }

        // Unlike GetTopPaletteIndexAtWorld, which returns 7 outside the map, this returns 0 for
        // out-of-map tiles.
        return _topPaletteIndex[idx];
    }

    private void TileToRenderChunk(int tileX, int tileY, out int cx, out int cy)
    {
        // Out-of-range tiles are clamped to the nearest edge chunk instead of rejected.
        cx = tileX / RenderChunkSize;
        cy = tileY / RenderChunkSize;
        if (cx < 0) cx = 0;
        if (cy < 0) cy = 0;
        if (cx >= _renderChunksX) cx = _renderChunksX - 1;
        if (cy >= _renderChunksY) cy = _renderChunksY - 1;
    }

    public void GetRenderChunkBounds(int cx, int cy, out int startX, out int startY, out int endX, out int endY)
    {
        var chunk = _renderChunks[cx, cy];
        startX = chunk.StartX;
        startY = chunk.StartY;
        endX = chunk.EndX;
        endY = chunk.EndY;
    }

    public bool IsRenderChunkDirty(int cx, int cy) => _renderChunks[cx, cy].IsDirty;

    /// <summary>
    /// Reads current tile data and fog state and writes one alpha per tile into the chunk's color
    /// buffer, then clears the chunk's dirty flag.
    /// </summary>
    public void RebuildRenderChunk(int cx, int cy)
    {
        GetRenderChunkBounds(cx, cy, out int startX, out int startY, out int endX, out int endY);

        var fogSettings = Settings.Current.FogOfWar;
        int width = endX - startX;
        int height = endY - startY;
        int count = width * height;

        // ChunkMesh is a struct, so this is a copy; the write-back after the loop is what stores
        // IsBuilt and any newly allocated array.
        var mesh = _chunkMeshes[cx, cy];
        // The buffer is reused unless the chunk size changed, avoiding an allocation on every
        // rebuild.
        if (mesh.Colors == null || mesh.Colors.Length != count)
        {
            mesh.Colors = new EngineColor[count];
        }

        int idx = 0;
        for (int y = startY; y < endY; y++)
        {
            for (int x = startX; x < endX; x++)
            {
                uint c = GetTopColor(x, y);
                byte pA = GetPopInAlpha(x, y);

                if (fogSettings.FogMode != FogOfWarMode.Disabled)
                {
                    var fogState = Core.FogOfWar.GetState(x, y);
                    if (fogState == FogTileState.Unexplored)
                    {
                        // Unexplored tiles become opaque black, which overrides any fade-in alpha.
                        c = 0xFF000000; 
                        pA = 255; 
                    }
                    else if (fogState == FogTileState.Explored && fogSettings.FogMode != FogOfWarMode.Shroud)
                    {
                        // Explored tiles, outside Shroud mode, keep alpha and scale RGB to 35
                        // percent: 0xFF808080 becomes 0xFF2C2C2C, since 128 * 0.35 = 44.8
                        // truncates to 44.
                        uint a = (c >> 24) & 0xFF;
                        uint r = (c >> 16) & 0xFF;
                        uint g = (c >> 8) & 0xFF;
                        uint b = c & 0xFF;
                        r = (uint)(r * 0.35f);
                        g = (uint)(g * 0.35f);
                        b = (uint)(b * 0.35f);
                        c = (a << 24) | (r << 16) | (g << 8) | b;
                    }
                }

                if (pA < 255)
                {
                    uint rgb = c & 0xFFFFFF;
                    // A fading tile's alpha replaces the color's top byte.
                    c = ((uint)pA << 24) | rgb;
                }

                byte finalA = (byte)((c >> 24) & 0xFF);
                // Each entry is white; only the top byte of c reaches the mesh, as the alpha.
                mesh.Colors[idx++] = new EngineColor(255, 255, 255, finalA);
            }
        }

        mesh.IsBuilt = true;
        _chunkMeshes[cx, cy] = mesh;
        // Cleared last, so an edit made after this point marks the chunk dirty again.
        _renderChunks[cx, cy].IsDirty = false;
    }

    private void MarkChunkDirtyForTile(int tileX, int tileY, TempDebugChunkDirtySource source)
    {
        TileToRenderChunk(tileX, tileY, out int cx, out int cy);
        // Takes effect at once, unlike the fade-in requests that Tick batches and flushes.
        _renderChunks[cx, cy].IsDirty = true;
    }

    public void MarkChunkDirtyForTile(int tileX, int tileY)
    {
        MarkChunkDirtyForTile(tileX, tileY, TempDebugChunkDirtySource.Unknown);
    }

    public void MarkChunkDirtyForCameraVisibility(int tileX, int tileY)
    {
        MarkChunkDirtyForTile(tileX, tileY, TempDebugChunkDirtySource.CameraVisibility);
    }

    // Lock tile by cancelling its healing
    public void LockTile(int x, int y)
    {
        int idx = Index(x, y);

        if (idx < 0)
        {
            return;
        }

        CancelHealing(idx);
    }

    // Called when a tile can not regenerate its terrain anymore
    public void MarkTilePermanent(int x, int y)
    {
        int idx = Index(x, y);

        if (idx < 0)
        {
            return;
        }

        // Besides cancelling now, the flag makes NotifyTileDamaged return early and makes Tick
        // drop any entry it reaches for this tile.
        _permanentDamage[idx] = true;
        CancelHealing(idx);
    }

    // Clears the permanent damage flag and any healing progress, For the editor
    public void ClearPermanentAndHealingForTile(int x, int y)
    {
        int idx = Index(x, y);

        if (idx < 0)
        {
            return;
        }

        // Nothing is rescheduled here; the tile stays as it is until it is damaged again.
        _permanentDamage[idx] = false;
        CancelHealing(idx);        
    }

    public bool IsTilePermanent(int x, int y)
    {
        int idx = Index(x, y);
        if (idx < 0) return false;
        return _permanentDamage[idx];
    }

    public void RestoreEditorTileState(int x, int y, byte paletteIndex, byte popInAlpha, bool permanent)
    {
        // Elevation is not touched; palette, color, type, alpha and permanence are overwritten,
        // and any pending healing is cancelled.
        int idx = Index(x, y);
        if (idx < 0) return;

        _topPaletteIndex[idx] = paletteIndex;
        _topColor[idx] = TerrainPalette.GetColor(paletteIndex);
        _terrainType[idx] = MapPaletteIndexToTerrainType(paletteIndex);
        _popInAlpha[idx] = popInAlpha;
        _permanentDamage[idx] = permanent;

        CancelHealing(idx);

        if (popInAlpha < 255)
        {
            // A restored alpha below 255 resumes the fade-in from that value.
            AddActivePopInTile(idx);
        }

        MarkChunkDirtyForTile(x, y, TempDebugChunkDirtySource.EditorRestore);
        MiniMapRenderer.MarkTerrainDirty();
    }

    // When the dev leaves map edit mode
    public void CommitEditorBaseline()
    {
        // Snapshots every tile's palette and elevation; from then on healing aims for these values
        // instead of flat grass.
        for (int i = 0; i < TileCount; i++)
        {
            _editorBaselinePalette[i] = _topPaletteIndex[i];
            _editorBaselineElevation[i] = _aboveGroundElevation[i];
            _editorBaselineHasMem[i] = true;
        }
    }

    private void AddActivePopInTile(int idx)
    {
        // The membership flag keeps each tile in the list at most once, however often it is
        // enlisted.
        if (_activePopInMembership[idx])
        {
            return;
        }

        _activePopInMembership[idx] = true;
        _activePopInTiles.Add(idx);
    }

    private void QueuePopInChunkDirty(int tileX, int tileY)
    {
        TileToRenderChunk(tileX, tileY, out int cx, out int cy);
        // Same flat layout the flush decodes with % and / by _renderChunksX.
        int chunkIndex = cy * _renderChunksX + cx;

        if (_popInDirtyChunkFlags[chunkIndex])
        {
            return;
        }

        _popInDirtyChunkFlags[chunkIndex] = true;
        _popInDirtyChunkIndices.Add(chunkIndex);
    }

    private void FlushPopInChunkDirtyRequests()
    {
        // The count is read once before the loop, and the list is cleared after every queued chunk
        // has been marked dirty.
        int count = _popInDirtyChunkIndices.Count;
        for (int i = 0; i < count; i++)
        {
            int chunkIndex = _popInDirtyChunkIndices[i];
            int cx = chunkIndex % _renderChunksX;
            int cy = chunkIndex / _renderChunksX;
            _popInDirtyChunkFlags[chunkIndex] = false;
            _renderChunks[cx, cy].IsDirty = true;
        }

        _popInDirtyChunkIndices.Clear();
    }

    private void ReportTempDebugTerrainInstrumentation()
    {
    }
}
