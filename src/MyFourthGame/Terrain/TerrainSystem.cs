/*
 * Holds per-tile terrain state in flat row-major arrays and turns gameplay events into changes to
 * it: blasts and collector digs deepen a tile's surface palette index (removing raised elevation
 * first), raising adds elevation, and a healing queue on its own clock steps each damaged tile
 * back toward its editor baseline. Every change refreshes the derived colour and type tables and
 * flags the render chunk holding the tile, and most changes also mark the minimap dirty.
 * RebuildRenderChunk later turns a dirty chunk into per-tile alpha values shaped by fog of war and
 * pop-in fade. Tick must run every frame: it advances pop-in fades, flushes their batched chunk
 * requests, then, outside the map editor, drains due healing entries, using per-tile generation
 * counters so that rescheduling or cancelling simply makes older queue entries stale.
 * CaptureSaveState and RestoreSaveState copy the raw tables out and back, and restore rebuilds
 * every derived table, the pop-in list and all chunks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using MyFourthGame.Engine;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Terrain;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.GameSystems;
using MyFourthGame.Game.SaveSystem;
using Main = MyFourthGame.Engine.Main;


namespace MyFourthGame.Terrain;

/// <summary>
/// Manages terrain tiles, damage, healing and render chunk state.
/// </summary>
public class TerrainSystem
{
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
    private readonly int[] _tempDebugDirtyRequestsBySource = new int[(int)TempDebugChunkDirtySource.Count];
    private readonly int[] _tempDebugNewDirtyChunksBySource = new int[(int)TempDebugChunkDirtySource.Count];
    private readonly Stopwatch _tempDebugTerrainReportStopwatch = Stopwatch.StartNew();

    /// <summary>
    /// Static copies of the grid size, overwritten by every constructor call; Index uses the
    /// instance fields instead, while several methods below read these statics.
    /// </summary>
    public static int WidthInTiles { get; private set; }
    public static int HeightInTiles { get; private set; }

    /// <summary>
    /// World extent in pixels, e.g. a 100-tile-wide map is 1600 wide.
    /// </summary>
    public static int WorldWidth => WidthInTiles * TileSize;
    public static int WorldHeight => HeightInTiles * TileSize;

    public const int TileSize = 16;

    // Keep the loaded values on the instance so every table uses the same geometry.
    private readonly int _instanceWidthInTiles;
    private readonly int _instanceHeightInTiles;
    /// <summary>
    /// Length of every per-tile array; tile (x, y) lives at y * width + x.
    /// </summary>
    private readonly int TileCount;

    // Render chunks
    public const int RenderChunkSize = 32;
    /// <summary>
    /// Chunk counts are rounded up, so edge chunks may cover fewer than RenderChunkSize tiles.
    /// </summary>
    private readonly int _renderChunksX;
    private readonly int _renderChunksY;

    // RenderChunk info
    private struct RenderChunk
    {
        public bool IsDirty;
        public int StartX;
        public int StartY;
        public int EndX;
        public int EndY;
    }

    /// <summary>
    /// Indexed [cx, cy]; IsDirty tells the renderer that RebuildRenderChunk is needed, and
    /// Start/End are half-open tile bounds fixed at construction.
    /// </summary>
    private readonly RenderChunk[,] _renderChunks;

    // Chunk mesh
    public struct ChunkMesh
    {
        public EngineColor[] Colors; // Instance colors (e.g. popin, fog)
        public bool IsBuilt;
    };

    /// <summary>
    /// Elements are structs, so a change made through a local copy only persists once it is written
    /// back into the array.
    /// </summary>
    private readonly ChunkMesh[,] _chunkMeshes;

    public int RenderChunksX => _renderChunksX;
    public int RenderChunksY => _renderChunksY;

    /// <summary>
    /// Neither accessor checks bounds, so cx and cy must be inside RenderChunksX and RenderChunksY.
    /// </summary>
    public bool IsChunkMeshBuilt(int cx, int cy) => _chunkMeshes[cx, cy].IsBuilt;

    /// <summary>
    /// Returns a copy of the struct, but its Colors array is the same one RebuildRenderChunk
    /// overwrites in place when the chunk size is unchanged.
    /// </summary>
    public ChunkMesh GetChunkMesh(int cx, int cy) => _chunkMeshes[cx, cy];

    private enum TempDebugChunkDirtySource
    {
        Unknown = 0,
        PopIn = 1,
        Healing = 2,
        Damage = 3,
        PaletteChange = 4,
        EditorRestore = 5,
        CameraVisibility = 6,
        Count = 7
    }

    // Terrain type enum
    public enum TerrainType
    {
        Grass = 0,
        Dirt = 1,
        Sand = 2,
        Rock = 3,
        Stone = 4,
        Rockwater = 5,
        Water = 6,
        DarkWater = 7
    }

    // Tile data
    private readonly TerrainType[] _terrainType;
    /// <summary>
    /// Elevation levels above ground, 0 to 7; while above 0 the surface is held at palette 0 grass,
    /// and each destroyed layer removes one level before any palette layer is touched.
    /// </summary>
    private readonly byte[] _aboveGroundElevation;
    /// <summary>
    /// Permanent tiles are never scheduled for healing, and Tick cancels any entry that reaches
    /// one.
    /// </summary>
    private readonly bool[] _permanentDamage;

    // Top surface layer data
    private readonly byte[] _topPaletteIndex;
    /// <summary>
    /// _topColor and _terrainType are caches derived from _topPaletteIndex and must be refreshed
    /// whenever it changes; the palette index runs from 0, the grass surface, to 7, the deepest
    /// layer, rising by one per destroyed layer.
    /// </summary>
    private readonly uint[] _topColor;
    /// <summary>
    /// 255 means fully shown; a lower value is still fading in and must also be in
    /// _activePopInTiles for Tick to advance it.
    /// </summary>
    private readonly byte[] _popInAlpha;

    // Editor session baseline for landscape restore
    private readonly byte[] _editorBaselinePalette;
    /// <summary>
    /// Per-tile healing targets; until _editorBaselineHasMem is set for a tile, healing aims for
    /// palette 0 at elevation 0 whatever the stored baseline values are.
    /// </summary>
    private readonly bool[] _editorBaselineHasMem;
    private readonly byte[] _editorBaselineElevation;

    /// <summary>
    /// Tiles still fading in; the membership flags keep each index in the list at most once.
    /// </summary>
    private readonly List<int> _activePopInTiles = new List<int>();
    private readonly bool[] _activePopInMembership;

    /// <summary>
    /// Chunk indices (cy * RenderChunksX + cx) queued by pop-in during one Tick, deduplicated by
    /// the flags and turned into dirty marks in a single flush.
    /// </summary>
    private readonly List<int> _popInDirtyChunkIndices = new List<int>();
    private readonly bool[] _popInDirtyChunkFlags;

    /// <summary>
    /// A queue entry is acted on only while its Generation still equals the tile's current counter.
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

    /// <summary>
    /// Caps dequeues per Tick, stale entries included; anything still due stays queued and is
    /// handled on later ticks, because its due time remains at or below the clock.
    /// </summary>
    private const int MaximumHealingEventsPerTick = 4096;

    // Min-heap by terrain-healing time. Stale generations
    // are discarded lazily when they reach the front of the queue.
    private readonly PriorityQueue<HealingEntry, double> _healingQueue = new();
    /// <summary>
    /// Bumped on every schedule and every cancel, so at most one queued entry per tile can match.
    /// </summary>
    private readonly uint[] _healingGeneration;
    /// <summary>
    /// _healingScheduled marks tiles with a live entry and _healingTileCount counts them; the two
    /// change together in ScheduleHealing and CancelHealing and are recounted on restore.
    /// </summary>
    private readonly bool[] _healingScheduled;
    /// <summary>
    /// Seconds of healing time, advanced only by Tick while the map editor is inactive; due times
    /// in the queue are absolute values on this clock.
    /// </summary>
    private double _terrainHealingClock;
    private int _healingTileCount;

    // Seconds required for each missing layer to heal up.
    private double HealSecondsPerLayer => Settings.Current.Terrain.HealSecondsPerLayer;

    /// <summary>
    /// Sizes the grid from the current terrain settings.
    /// </summary>
    public TerrainSystem() : this(Settings.Current.Terrain.WorldWidthInTiles, Settings.Current.Terrain.WorldHeightInTiles)
    {
    }

    /// <summary>
    /// Allocates all tables for the given grid and fills it with flat grass at full pop-in alpha;
    /// checked makes an overflowing width times height throw rather than wrap to a wrong size.
    /// </summary>
    public TerrainSystem(int widthInTiles, int heightInTiles)
    {
        _instanceWidthInTiles = widthInTiles;
        _instanceHeightInTiles = heightInTiles;
        WidthInTiles = _instanceWidthInTiles;
        HeightInTiles = _instanceHeightInTiles;
        TileCount = checked(_instanceWidthInTiles * _instanceHeightInTiles);



        _topPaletteIndex = new byte[TileCount];
        _topColor = new uint[TileCount];
        _popInAlpha = new byte[TileCount];

        _healingGeneration = new uint[TileCount];
        _healingScheduled = new bool[TileCount];

        _terrainType = new TerrainType[TileCount];
        _aboveGroundElevation = new byte[TileCount];
        _permanentDamage = new bool[TileCount];
        _editorBaselinePalette = new byte[TileCount];
        _editorBaselineHasMem = new bool[TileCount];
        _editorBaselineElevation = new byte[TileCount];

        // Ceiling division: 100 tiles gives (100 + 31) / 32 = 4 chunks.
        _renderChunksX = (WidthInTiles + RenderChunkSize - 1) / RenderChunkSize;
        _renderChunksY = (HeightInTiles + RenderChunkSize - 1) / RenderChunkSize;

        _renderChunks = new RenderChunk[_renderChunksX, _renderChunksY];
        _activePopInMembership = new bool[TileCount];
        _popInDirtyChunkFlags = new bool[_renderChunksX * _renderChunksY];

        // Once-per-chunk initialization of render chunks
        for (int cy = 0; cy < _renderChunksY; ++cy)
            for (int cx = 0; cx < _renderChunksX; ++cx)
            {
                // On a 100-wide map chunk (3, 0) spans tiles 96 up to 100 exclusive, so it is 4
                // tiles wide; every chunk starts dirty so each gets built once.
                int sx = cx * RenderChunkSize;
                int sy = cy * RenderChunkSize;
                int ex = Math.Min(sx + RenderChunkSize, WidthInTiles);
                int ey = Math.Min(sy + RenderChunkSize, HeightInTiles);
                _renderChunks[cx, cy] = new RenderChunk
                {
                    IsDirty = true,
                    StartX = sx,
                    StartY = sy,
                    EndX = ex,
                    EndY = ey
                };
            }

        // Meshes start empty and unbuilt; RebuildRenderChunk allocates their colour arrays at the
        // right size.
        _chunkMeshes = new ChunkMesh[_renderChunksX, _renderChunksY];
        for (int cy = 0; cy < _renderChunksY; ++cy)
            for (int cx = 0; cx < _renderChunksX; ++cx)
            {
                _chunkMeshes[cx, cy] = new ChunkMesh
                {
                    Colors = [],
                    IsBuilt = false
                };
            }

        // The baseline starts as grass at ground level, but _editorBaselineHasMem stays false, so
        // healing ignores it until CommitEditorBaseline or a restore sets the flag.
        byte grassIndex = 0;
        uint grassColor = TerrainPalette.GetColor(grassIndex);

        for (int i = 0; i < TileCount; i++)
        {
            _topPaletteIndex[i] = grassIndex;
            _topColor[i] = grassColor;
            _popInAlpha[i] = 255;
            _terrainType[i] = TerrainType.Grass;
            _editorBaselinePalette[i] = grassIndex;
            _editorBaselineElevation[i] = 0;
        }
    }

    /// <summary>
    /// Builds a detached snapshot: every array is cloned so later play cannot alter the save data,
    /// and AboveTerrain and the TerrainCollision overlay are captured with it.
    /// </summary>
    public TerrainSaveData CaptureSaveState()
    {
        // The queue is read in its internal unordered form; order does not matter because restore
        // re-enqueues by due time, and stale entries keep their old generations so they stay stale
        // after loading.
        var healingQueue = new TerrainHealingEntrySaveData[_healingQueue.Count];
        int queueIndex = 0;
        foreach (var entry in _healingQueue.UnorderedItems)
        {
            healingQueue[queueIndex++] = new TerrainHealingEntrySaveData
            {
                TileIndex = entry.Element.TileIndex,
                Generation = entry.Element.Generation,
                DueTime = entry.Priority
            };
        }

        return new TerrainSaveData
        {
            TopPaletteIndex = (byte[])_topPaletteIndex.Clone(),
            AboveGroundElevation = (byte[])_aboveGroundElevation.Clone(),
            PermanentDamage = (bool[])_permanentDamage.Clone(),
            PopInAlpha = (byte[])_popInAlpha.Clone(),
            EditorBaselinePalette = (byte[])_editorBaselinePalette.Clone(),
            EditorBaselineHasMemory = (bool[])_editorBaselineHasMem.Clone(),
            EditorBaselineElevation = (byte[])_editorBaselineElevation.Clone(),
            HealingGeneration = (uint[])_healingGeneration.Clone(),
            HealingScheduled = (bool[])_healingScheduled.Clone(),
            AboveTerrainTypes = Main.Core.AboveTerrain.CaptureSaveState(),
            ImpassableOverlay = TerrainCollision.CaptureImpassableOverlay(),
            TerrainHealingClock = _terrainHealingClock,
            HealingQueue = healingQueue
        };
    }

    /// <summary>
    /// Static so a snapshot can be checked against given dimensions before any instance exists; it
    /// throws on the first problem found and changes nothing.
    /// </summary>
    public static void ValidateDetachedRestoreData(TerrainSaveData saveData, int widthInTiles, int heightInTiles)
    {
        if (saveData == null)
        {
            throw new ArgumentNullException(nameof(saveData));
        }

        if (widthInTiles <= 0 || heightInTiles <= 0)
        {
            throw new InvalidDataException("Saved terrain dimensions are invalid");
        }

        // Multiplied as long so oversized dimensions are caught: 50000 by 50000 gives 2.5 billion,
        // above int.MaxValue.
        long expectedTileCount = (long)widthInTiles * heightInTiles;
        if (expectedTileCount > int.MaxValue)
        {
            throw new InvalidDataException("Saved terrain dimensions exceed the supported tile count");
        }

        // Every per-tile array, including the AboveTerrain and overlay data, must match the tile
        // count exactly, because restore copies TileCount elements from each.
        int expectedTileCountInt = (int)expectedTileCount;
        if (saveData.TopPaletteIndex == null ||
            saveData.TopPaletteIndex.Length != expectedTileCountInt ||
            saveData.AboveGroundElevation == null ||
            saveData.AboveGroundElevation.Length != expectedTileCountInt ||
            saveData.PermanentDamage == null ||
            saveData.PermanentDamage.Length != expectedTileCountInt ||
            saveData.PopInAlpha == null ||
            saveData.PopInAlpha.Length != expectedTileCountInt ||
            saveData.EditorBaselinePalette == null ||
            saveData.EditorBaselinePalette.Length != expectedTileCountInt ||
            saveData.EditorBaselineHasMemory == null ||
            saveData.EditorBaselineHasMemory.Length != expectedTileCountInt ||
            saveData.EditorBaselineElevation == null ||
            saveData.EditorBaselineElevation.Length != expectedTileCountInt ||
            saveData.HealingGeneration == null ||
            saveData.HealingGeneration.Length != expectedTileCountInt ||
            saveData.HealingScheduled == null ||
            saveData.HealingScheduled.Length != expectedTileCountInt ||
            saveData.AboveTerrainTypes == null ||
            saveData.AboveTerrainTypes.Length != expectedTileCountInt ||
            saveData.ImpassableOverlay == null ||
            saveData.ImpassableOverlay.Length != expectedTileCountInt)
        {
            throw new InvalidDataException("Saved terrain dimensions do not match the declared Ai Command world");
        }

        // The healing clock must be finite and non-negative; NaN would make every due-time
        // comparison in Tick false, so nothing would ever heal.
        if (double.IsNaN(saveData.TerrainHealingClock) ||
            double.IsInfinity(saveData.TerrainHealingClock) ||
            saveData.TerrainHealingClock < 0.0)
        {
            throw new InvalidDataException("Saved terrain contains an invalid healing clock");
        }

        if (saveData.HealingQueue == null)
        {
            throw new InvalidDataException("Saved terrain healing queue is missing");
        }

        // Each queue entry needs a tile index inside the grid and a finite, non-negative due time;
        // generations are not checked, since a mismatched one only makes its entry stale.
        for (int entryIndex = 0; entryIndex < saveData.HealingQueue.Length; entryIndex++)
        {
            TerrainHealingEntrySaveData entry = saveData.HealingQueue[entryIndex];
            if (entry == null)
            {
                throw new InvalidDataException($"Saved terrain healing queue entry {entryIndex} is missing");
            }

            if (entry.TileIndex < 0 || entry.TileIndex >= expectedTileCountInt)
            {
                throw new InvalidDataException("Saved terrain healing queue contains an invalid tile index");
            }

            if (double.IsNaN(entry.DueTime) ||
                double.IsInfinity(entry.DueTime) ||
                entry.DueTime < 0.0)
            {
                throw new InvalidDataException($"Saved terrain healing queue entry {entryIndex} contains an invalid due time");
            }
        }
    }

    /// <summary>
    /// Checks against the current static grid size.
    /// </summary>
    public void ValidateRestoreData(TerrainSaveData saveData)
    {
        ValidateDetachedRestoreData(saveData, WidthInTiles, HeightInTiles);
    }

    /// <summary>
    /// Validation runs before anything is copied, so a rejected snapshot leaves the terrain as it
    /// was.
    /// </summary>
    public void RestoreSaveState(TerrainSaveData saveData)
    {
        ValidateRestoreData(saveData);

        Array.Copy(saveData.TopPaletteIndex, _topPaletteIndex, TileCount);
        Array.Copy(saveData.AboveGroundElevation, _aboveGroundElevation, TileCount);
        Array.Copy(saveData.PermanentDamage, _permanentDamage, TileCount);
        Array.Copy(saveData.PopInAlpha, _popInAlpha, TileCount);
        Array.Copy(saveData.EditorBaselinePalette, _editorBaselinePalette, TileCount);
        Array.Copy(saveData.EditorBaselineHasMemory, _editorBaselineHasMem, TileCount);
        Array.Copy(saveData.EditorBaselineElevation, _editorBaselineElevation, TileCount);
        Array.Copy(saveData.HealingGeneration, _healingGeneration, TileCount);
        Array.Copy(saveData.HealingScheduled, _healingScheduled, TileCount);
        // AboveTerrain and the impassable overlay are restored alongside the tile tables so
        // collision matches the restored ground.
        Main.Core.AboveTerrain.RestoreSaveState(saveData.AboveTerrainTypes);
        TerrainCollision.RestoreImpassableOverlay(saveData.ImpassableOverlay);

        // Colours and terrain types are not saved; they are rebuilt here from the palette index.
        for (int index = 0; index < TileCount; index++)
        {
            byte paletteIndex = _topPaletteIndex[index];
            _topColor[index] = TerrainPalette.GetColor(paletteIndex);
            _terrainType[index] = MapPaletteIndexToTerrainType(paletteIndex);
        }

        // The pop-in list is rebuilt from scratch from tiles whose alpha is below 255, so fades in
        // progress continue after loading.
        _activePopInTiles.Clear();
        Array.Clear(_activePopInMembership, 0, _activePopInMembership.Length);
        for (int index = 0; index < TileCount; index++)
        {
            if (_popInAlpha[index] < 255)
            {
                AddActivePopInTile(index);
            }
        }

        // Scheduled tiles are recounted rather than saved, keeping _healingTileCount consistent
        // with the restored flags.
        _healingQueue.Clear();
        _terrainHealingClock = saveData.TerrainHealingClock;
        _healingTileCount = 0;
        for (int index = 0; index < TileCount; index++)
        {
            if (_healingScheduled[index])
            {
                _healingTileCount++;
            }
        }

        // Entries keep their saved generations, so only those matching the restored counters will
        // act when they come due.
        if (saveData.HealingQueue != null)
        {
            for (int index = 0; index < saveData.HealingQueue.Length; index++)
            {
                TerrainHealingEntrySaveData entry = saveData.HealingQueue[index];
                _healingQueue.Enqueue(
                    new HealingEntry(entry.TileIndex, entry.Generation),
                    entry.DueTime);
            }
        }

        // Every chunk is dirtied and its mesh dropped, forcing a full rebuild from the restored
        // tiles; pending pop-in chunk requests are discarded since every chunk is dirty anyway.
        _popInDirtyChunkIndices.Clear();
        Array.Clear(_popInDirtyChunkFlags, 0, _popInDirtyChunkFlags.Length);
        for (int cy = 0; cy < _renderChunksY; ++cy)
        {
            for (int cx = 0; cx < _renderChunksX; ++cx)
            {
                _renderChunks[cx, cy].IsDirty = true;
                _chunkMeshes[cx, cy].Colors = Array.Empty<EngineColor>();
                _chunkMeshes[cx, cy].IsBuilt = false;
            }
        }

        // The minimap is refreshed once for the whole restored map.
        MiniMapRenderer.MarkTerrainDirty();
    }

    public void Initialize()
    {
    }

    /// <summary>
    /// Empties the healing queue and the pop-in bookkeeping; the tile arrays keep their values.
    /// </summary>
    public void Dispose()
    {
        _healingQueue.Clear();
        _healingTileCount = 0;
        _activePopInTiles.Clear();
        _popInDirtyChunkIndices.Clear();
        Array.Clear(_activePopInMembership, 0, _activePopInMembership.Length);
        Array.Clear(_popInDirtyChunkFlags, 0, _popInDirtyChunkFlags.Length);
    }

    //================ Accessors ================

    private int Index(int x, int y)
    {
        // Returns -1 for any tile outside this instance's grid, and callers treat -1 as off-map.
        if (x < 0 || y < 0 || x >= _instanceWidthInTiles || y >= _instanceHeightInTiles)
            return -1;

        // Row-major: on a 100-wide map tile (3, 2) is index 203.
        int index = (y * _instanceWidthInTiles) + x;
        if (index < 0 || index >= TileCount)
            return -1;

        return index;
    }

    public uint GetTopColor(int x, int y)
    {
        int idx = Index(x, y);
        // Off-map tiles read as opaque black.
        if (idx < 0) return 0xFF000000;
        return _topColor[idx];
    }

    public byte GetPopInAlpha(int x, int y)
    {
        int idx = Index(x, y);
        if (idx < 0) return 0;
        return _popInAlpha[idx];
    }

    /// <summary>
    /// Repaints only the surface layer; elevation, permanence and any scheduled healing are left as
    /// they were.
    /// </summary>
    public void SetTopPaletteIndex(int x, int y, byte paletteIndex)
    {
        int idx = Index(x, y);
        if (idx < 0) return;

        _topPaletteIndex[idx] = paletteIndex;
        _topColor[idx] = TerrainPalette.GetColor(paletteIndex);
        _terrainType[idx] = MapPaletteIndexToTerrainType(paletteIndex);

        MiniMapRenderer.MarkTerrainDirty();

        MarkChunkDirtyForTile(x, y, TempDebugChunkDirtySource.PaletteChange);
    }

    /// <summary>
    /// Only registers the tile for fading; Tick marks its chunk dirty once the alpha advances, and
    /// a tile set to 255 while listed is dropped on Tick's next pass.
    /// </summary>
    public void SetPopInAlpha(int x, int y, byte alpha)
    {
        int idx = Index(x, y);
        if (idx < 0) return;

        _popInAlpha[idx] = alpha;
        if (alpha < 255)
        {
            AddActivePopInTile(idx);
        }
    }

    //================ Utility ================

    public void WorldToTile(float worldX, float worldY,
                            out int tileX, out int tileY)
    {
        // Floor rather than truncation keeps negative positions off-map: world -3 gives -3 / 16 =
        // -0.1875, floored to tile -1 instead of 0.
        tileX = (int)MathF.Floor(worldX / TileSize);
        tileY = (int)MathF.Floor(worldY / TileSize);
    }

    //================ Update / Healing ================

    /// <summary>Schedules a tile to heal after the given delay on the healing clock.
    /// Any earlier queued entry for the tile becomes stale.</summary>
    private void ScheduleHealing(int idx, double delay)
    {
        // Bumping first makes every entry already queued for this tile stale, so only the new due
        // time counts.
        _healingGeneration[idx]++;

        if (!_healingScheduled[idx])
        {
            _healingScheduled[idx] = true;
            _healingTileCount++;
        }

        // The due time is absolute on the healing clock: clock 40 plus delay 3 gives 43.
        _healingQueue.Enqueue(
            new HealingEntry(idx, _healingGeneration[idx]),
            _terrainHealingClock + delay);
    }

    /// <summary>
    /// Clears the live flag and bumps the generation, so leftover queue entries are skipped when
    /// they surface.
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
    /// Runs the pop-in fade first, then healing; the fade advances per call regardless of time,
    /// while healing advances by deltaTime.
    /// </summary>
    public void Tick(double deltaTime)
    {
        int activePopInCount = _activePopInTiles.Count;
        int remainingPopInCount = 0;

        // Compacts the list in place: survivors are written back from the front, so after the loop
        // the first remainingPopInCount slots hold the tiles still fading.
        for (int index = 0; index < activePopInCount; index++)
        {
            int tileIndex = _activePopInTiles[index];
            byte alpha = _popInAlpha[tileIndex];

            // Tiles set to 255 elsewhere while listed are dropped here without a chunk update.
            if (alpha >= 255)
            {
                _activePopInMembership[tileIndex] = false;
                continue;
            }

            // Ten alpha per tick: from 0, 25 ticks reach 250 and the 26th clamps to 255.
            int nextAlpha = alpha + 10;
            if (nextAlpha > 255)
            {
                nextAlpha = 255;
            }

            _popInAlpha[tileIndex] = (byte)nextAlpha;
            // Decodes the row-major index using the static width.
            int popInTileX = tileIndex % WidthInTiles;
            int popInTileY = tileIndex / WidthInTiles;
            QueuePopInChunkDirty(popInTileX, popInTileY);

            if (nextAlpha < 255)
            {
                _activePopInTiles[remainingPopInCount++] = tileIndex;
            }
            else
            {
                _activePopInMembership[tileIndex] = false;
            }
        }

        // Trims the tail left over from compaction.
        if (remainingPopInCount < _activePopInTiles.Count)
        {
            _activePopInTiles.RemoveRange(remainingPopInCount, _activePopInTiles.Count - remainingPopInCount);
        }

        // Each chunk touched by pop-in is marked dirty once per tick, however many of its tiles
        // faded.
        FlushPopInChunkDirtyRequests();

        // Healing and its clock are frozen while the map editor is active, so nothing heals during
        // editing and pending due times wait for the pause to end.
        if (!Main.Core.IsMapEditorActive)
        {
            _terrainHealingClock += deltaTime;

            // Explosive impacts cancel healing through O(1) generation checks.
            int processed = 0;
            // Stops at the cap, on an empty queue, or at the first entry not yet due; the min-heap
            // order means nothing behind it is due either.
            while (processed < MaximumHealingEventsPerTick &&
                   _healingQueue.TryPeek(out HealingEntry entry, out double dueTime) &&
                   dueTime <= _terrainHealingClock)
            {
                // Dequeued before the stale check, so stale entries are discarded and count toward
                // the cap.
                _healingQueue.Dequeue();
                processed++;

                int idx = entry.TileIndex;
                // Skips stale entries: the tile was cancelled or rescheduled after this entry was
                // queued.
                if (!_healingScheduled[idx] || entry.Generation != _healingGeneration[idx])
                {
                    continue;
                }

                // A tile made permanent after being scheduled stops healing here.
                if (_permanentDamage[idx])
                {
                    CancelHealing(idx);
                    continue;
                }

                // Phase 1: ground elevation moves back toward its baseline elevation as grass.
                byte curAg = _aboveGroundElevation[idx];
                // Without baseline memory both targets are flat grass: elevation 0 and palette 0.
                byte tgtAg = _editorBaselineHasMem[idx] ? _editorBaselineElevation[idx] : (byte)0;

                // Phase 2: sunken layers step back toward the baseline palette.
                byte curTop = _topPaletteIndex[idx];
                byte tgtTop = _editorBaselineHasMem[idx] ? _editorBaselinePalette[idx] : (byte)0;

                // Elevation heals before the surface: each step moves one level toward the target
                // and keeps the surface grass until the target elevation brings back the baseline
                // palette, so elevation 3 over target 0 takes three steps, each a full
                // HealSecondsPerLayer apart.
                if (curAg != tgtAg)
                {
                    _aboveGroundElevation[idx] = (byte)(curAg > tgtAg ? curAg - 1 : curAg + 1);
                    byte restoredPalette = _aboveGroundElevation[idx] == tgtAg ? tgtTop : (byte)0;
                    _topPaletteIndex[idx] = restoredPalette;
                    _topColor[idx] = TerrainPalette.GetColor(restoredPalette);
                    _terrainType[idx] = MapPaletteIndexToTerrainType(restoredPalette);
                    _popInAlpha[idx] = 255;

                    MiniMapRenderer.MarkTerrainDirty();
                    int tileX = idx % WidthInTiles;
                    int tileY = idx / WidthInTiles;
                    MarkChunkDirtyForTile(tileX, tileY, TempDebugChunkDirtySource.Healing);

                    // Stops once elevation is at its target, where the baseline palette is back;
                    // otherwise another full-length step is scheduled.
                    if (_aboveGroundElevation[idx] == tgtAg)
                    {
                        CancelHealing(idx);
                    }
                    else
                    {
                        ScheduleHealing(idx, HealSecondsPerLayer);
                    }
                }
                else if (curTop > tgtTop)
                {
                    // Steps one layer back toward the target and never past it.
                    byte nextLayer = (byte)Math.Max(0, curTop - 1);
                    if (nextLayer < tgtTop) nextLayer = tgtTop;
                    _topPaletteIndex[idx] = nextLayer;
                    _topColor[idx] = TerrainPalette.GetColor(nextLayer);
                    _terrainType[idx] = MapPaletteIndexToTerrainType(nextLayer);

                    MiniMapRenderer.MarkTerrainDirty();
                    _popInAlpha[idx] = 255;

                    int tileX = idx % WidthInTiles;
                    int tileY = idx / WidthInTiles;
                    MarkChunkDirtyForTile(tileX, tileY, TempDebugChunkDirtySource.Healing);
                    // A shallower layer can change whether the tile blocks movement, so collector
                    // pathing is checked.
                    RefreshGpsIfTilePassabilityChanged(tileX, tileY);

                    // Returning to palette 0 marks this tile's StarPool entries dirty.
                    if (nextLayer == 0) StarPool.MarkTerrainTileStarsDirty(tileX, tileY);

                    // Reaching the target ends healing for this tile.
                    if (nextLayer == tgtTop)
                    {
                        CancelHealing(idx);
                    }
                    else
                    {
                        // The next wait shrinks with depth, with a floor of half: landing on layer
                        // 2 waits 1 - 2/6 = 0.67 of HealSecondsPerLayer, layer 1 waits 0.83, and
                        // layers 3 and deeper all wait 0.5.
                        double linearFraction = nextLayer / 6.0;
                        double rawMultiplier = 1.0 - linearFraction;
                        double multiplier = Math.Max(rawMultiplier, 0.5);
                        ScheduleHealing(idx, HealSecondsPerLayer * multiplier);
                    }
                }
                else
                {
                    CancelHealing(idx);
                }
            }
        }
    }

    /// <summary>Notify terrain system that a tile was actively damaged.</summary>
    public void NotifyTileDamaged(int x, int y)
    {
        // Off-map and permanent tiles never get healing scheduled.
        int idx = Index(x, y);
        if (idx < 0 || _permanentDamage[idx])
        {
            return;
        }

        // Reschedule healing only if the tile has missing terrain.
        byte curAg = _aboveGroundElevation[idx];
        byte tgtAg = _editorBaselineHasMem[idx] ? _editorBaselineElevation[idx] : (byte)0;
        byte curTop = _topPaletteIndex[idx];
        byte tgtTop = _editorBaselineHasMem[idx] ? _editorBaselinePalette[idx] : (byte)0;

        // Any elevation difference from the target counts as damage, but surface damage counts
        // only when the palette is deeper than its target.
        bool hasAgDamage = curAg != tgtAg;
        bool hasTopDamage = curTop > tgtTop;
        if (!hasAgDamage && !hasTopDamage)
        {
            return;
        }

        // Elevation damage takes priority and uses the full per-layer delay, since Tick heals
        // elevation first.
        if (hasAgDamage)
        {
            ScheduleHealing(idx, HealSecondsPerLayer);
            return;
        }

        // Linear relationship between palette layer (0-6) and healing time
        double linearFraction = curTop / 6.0;
        double rawMultiplier = 1.0 - linearFraction;
        double multiplier = Math.Max(rawMultiplier, 0.5);

        ScheduleHealing(idx, HealSecondsPerLayer * multiplier);
    }

    /// <summary>
    /// Maps a color palette layer index to its corresponding top terrain type.
    /// </summary>
    private TerrainType MapPaletteIndexToTerrainType(byte paletteIndex)
    {
        // Indices 3 and 5 both give Rock, and anything at 7 or above gives DarkWater.
        return paletteIndex switch
        {
            0 => TerrainType.Grass,
            1 => TerrainType.Dirt,
            2 => TerrainType.Sand,
            3 => TerrainType.Rock,
            4 => TerrainType.Stone,
            5 => TerrainType.Rock,
            6 => TerrainType.Water,
            _ => TerrainType.DarkWater
        };
    }

    public TerrainType GetTerrainType(int x, int y)
    {
        int idx = Index(x, y);
        // Off-map reads as DarkWater, matching the palette 7 that GetTopPaletteIndexAtWorld
        // returns off-map.
        if (idx < 0) return TerrainType.DarkWater;
        return _terrainType[idx];
    }

    public TerrainType GetTerrainTypeAtWorld(float worldX, float worldY)
    {
        WorldToTile(worldX, worldY, out int tx, out int ty);
        // Bounds use the static size and Index uses the instance size; they agree whenever this
        // instance was the last one constructed.
        if (tx < 0 || ty < 0 || tx >= WidthInTiles || ty >= HeightInTiles)
            return TerrainType.DarkWater;
        return _terrainType[Index(tx, ty)];
    }

    public byte GetTopPaletteIndexAtWorld(float worldX, float worldY)
    {
        WorldToTile(worldX, worldY, out int tx, out int ty);
        if (tx < 0 || ty < 0 || tx >= WidthInTiles || ty >= HeightInTiles)
            return 7; // Default to Darkwater boundary
        return _topPaletteIndex[Index(tx, ty)];
    }

    /// <summary>
    /// Off-map reads as ground level.
    /// </summary>
    public byte GetAboveGroundElevation(int x, int y)
    {
        int idx = Index(x, y);
        if (idx < 0) return 0;
        return _aboveGroundElevation[idx];
    }

    /// <summary>
    /// Tile's signed level. Positive means above-ground elevation; negative means
    /// a visible horizontal sunken layer on the original palette surface.
    /// </summary>
    public int GetSignedTerrainLevelAtWorld(float worldX, float worldY)
    {
        // Example: elevation 2 gives +2, elevation 0 with palette 3 gives -3, and flat grass gives
        // 0, as does an off-map position.
        WorldToTile(worldX, worldY, out int tileX, out int tileY);
        int index = Index(tileX, tileY);
        if (index < 0) return 0;
        byte elevation = _aboveGroundElevation[index];
        if (elevation > 0) return elevation;
        return -_topPaletteIndex[index];
    }

    public int GetSignedTerrainLevel(int tileX, int tileY)
    {
        int index = Index(tileX, tileY);
        if (index < 0) return 0;
        // Tile-coordinate form of the same signed level.
        return _aboveGroundElevation[index] > 0 ? _aboveGroundElevation[index] : -_topPaletteIndex[index];
    }

    /// <summary>
    /// Direct level set on the same scale as GetSignedTerrainLevel: positive is elevation, negative
    /// is palette depth.
    /// </summary>
    public void SetSignedTerrainLevel(int tileX, int tileY, int signedLevel)
    {
        int index = Index(tileX, tileY);
        if (index < 0) return;

        // Clamped to 7 on either side to match the 0 to 7 range of both tables.
        signedLevel = Math.Clamp(signedLevel, -7, 7);
        // Any non-zero level becomes permanent so healing never undoes it, while level 0 clears
        // permanence; pending healing is cancelled either way.
        _permanentDamage[index] = signedLevel != 0;
        CancelHealing(index);

        if (signedLevel > 0)
        {
            _aboveGroundElevation[index] = (byte)signedLevel;
            _topPaletteIndex[index] = 0;
            _topColor[index] = TerrainPalette.GetColor(0);
            _terrainType[index] = TerrainType.Grass;
        }
        else
        {
            // Zero and negative levels set the surface at ground level: -3 gives palette 3, Rock.
            _aboveGroundElevation[index] = 0;
            byte colorIndex = (byte)(-signedLevel);
            _topPaletteIndex[index] = colorIndex;
            _topColor[index] = TerrainPalette.GetColor(colorIndex);
            _terrainType[index] = MapPaletteIndexToTerrainType(colorIndex);
        }

        // The tile is shown at once instead of fading in.
        _popInAlpha[index] = 255;
        MiniMapRenderer.MarkTerrainDirty();
        MarkChunkDirtyForTile(tileX, tileY, TempDebugChunkDirtySource.PaletteChange);
        StarPool.MarkTerrainTileStarsDirty(tileX, tileY);
    }

    public void AdjustSignedTerrainLevel(int tileX, int tileY, int direction)
    {
        int current = GetSignedTerrainLevel(tileX, tileY);
        // Direction is clamped to a single step, so +5 from -1 gives 0, which also clears
        // permanence.
        SetSignedTerrainLevel(tileX, tileY, current + Math.Clamp(direction, -1, 1));
    }

    /// <summary>
    /// Takes crater depth and size from settings.
    /// </summary>
    public void ExplodeBomb(Vector3 worldPos)
    {
        ExplodeBomb(worldPos, Settings.Current.Terrain.CraterBiomeIntensity);
    }

    public void ExplodeBomb(Vector3 worldPos, int maxLayers)
    {
        ExplodeBomb(worldPos, maxLayers, Settings.Current.Terrain.CraterBiomeSize);
    }

    /// <summary>Excavates a cone down to the given depth for a collector. Depth
    /// shrinks toward the rim; tiles already deep enough are left alone.</summary>
    public void ExcavateForCollector(Vector3 worldPos, int maxDepth, float diameterWorld)
    {
        // Unlike ExplodeBomb, digs only where the surface is shallower than the wanted depth, so
        // repeated calls at one spot do not deepen an existing pit.
        if (maxDepth < 1 || diameterWorld <= 0f) return;

        float radius = diameterWorld * 0.5f;
        float radiusSq = radius * radius;
        WorldToTile(worldPos.X, worldPos.Y, out int centerTileX, out int centerTileY);
        // The tile radius is rounded up by one so the scanned box covers the whole circle, then
        // clamped to the map.
        int radiusTiles = (int)(radius / TileSize) + 1;
        int minX = Math.Max(0, centerTileX - radiusTiles);
        int maxX = Math.Min(WidthInTiles - 1, centerTileX + radiusTiles);
        int minY = Math.Max(0, centerTileY - radiusTiles);
        int maxY = Math.Min(HeightInTiles - 1, centerTileY + radiusTiles);

        // Bands are rings of equal width from centre to rim, one per depth level.
        int profileBands = maxDepth;
        for (int tileY = minY; tileY <= maxY; tileY++)
        {
            for (int tileX = minX; tileX <= maxX; tileX++)
            {
                float cellCenterX = (tileX + 0.5f) * TileSize;
                float cellCenterY = (tileY + 0.5f) * TileSize;
                float dx = cellCenterX - worldPos.X;
                float dy = cellCenterY - worldPos.Y;
                float distanceSq = dx * dx + dy * dy;
                if (distanceSq > radiusSq) continue;

                // Example: maxDepth 4, diameter 64, radius 32. A tile centre 10 away gives 10 / 32
                // * 4 = 1.25, band 1, depth 3; 20 away gives band 2, capped to depth 2; 30 away
                // gives band 3, depth 1. The Min keeps a centre exactly on the rim in the last
                // band.
                int band = Math.Min(
                    (int)(MathF.Sqrt(distanceSq) / radius * profileBands),
                    profileBands - 1);
                int targetDepth = Math.Max(1, maxDepth - band);
                if (band >= profileBands - 2) targetDepth = Math.Min(targetDepth, 2);

                int currentSurfaceIndex =
                    _topPaletteIndex[Index(tileX, tileY)];
                // Compares against palette depth only; raised elevation is not counted here, so on
                // raised ground DestroyLayersAt spends its first steps removing elevation.
                int layersToDestroy = Math.Max(0, targetDepth - currentSurfaceIndex);
                if (layersToDestroy > 0)
                {
                    DestroyLayersAt(tileX, tileY, layersToDestroy);
                }
            }
        }

        // Marks all active StarPool stars dirty once, after the whole area has changed.
        StarPool.MarkAllActiveStarsDirty();
    }

    /// <summary>
    /// Removes layers in a circle, deepest at the centre; every tile in range loses at least one
    /// layer, even one that is already deep.
    /// </summary>
    public void ExplodeBomb(Vector3 worldPos, int maxLayers, float diameterWorld)
    {
        if (maxLayers < 1 || diameterWorld <= 0f) return;

        float radius = diameterWorld * 0.5f;
        float radiusSq = radius * radius;
        WorldToTile(worldPos.X, worldPos.Y, out int centerTileX, out int centerTileY);
        int radiusTiles = (int)(radius / TileSize) + 1;
        int minX = Math.Max(0, centerTileX - radiusTiles);
        int maxX = Math.Min(WidthInTiles - 1, centerTileX + radiusTiles);
        int minY = Math.Max(0, centerTileY - radiusTiles);
        int maxY = Math.Min(HeightInTiles - 1, centerTileY + radiusTiles);

        int profileBands = maxLayers;
        for (int tileY = minY; tileY <= maxY; tileY++)
        {
            for (int tileX = minX; tileX <= maxX; tileX++)
            {
                float cellCenterX = (tileX + 0.5f) * TileSize;
                float cellCenterY = (tileY + 0.5f) * TileSize;
                float dx = cellCenterX - worldPos.X;
                float dy = cellCenterY - worldPos.Y;
                float distanceSq = dx * dx + dy * dy;
                if (distanceSq > radiusSq) continue;

                int band = Math.Min(
                    (int)(MathF.Sqrt(distanceSq) / radius * profileBands),
                    profileBands - 1);
                // Same band profile as ExcavateForCollector: maxLayers 4 with radius 32 removes 4,
                // 3, 2 and 1 layers from the centre outward, with the two outer rings capped at 2.
                int layersToDestroy = Math.Max(1, maxLayers - band);
                if (band >= profileBands - 2) layersToDestroy = Math.Min(layersToDestroy, 2);

                // DestroyLayersAt also schedules healing for non-permanent tiles.
                DestroyLayersAt(tileX, tileY, layersToDestroy);
            }
        }

        StarPool.MarkAllActiveStarsDirty();
    }

    /// <summary>
    /// Raises a cone of elevated ground. The center reaches the given number of
    /// elevation levels; the profile narrows and flattens toward the rim while
    /// preserving higher stacks over lower terrain.
    /// </summary>
    public void RaiseMountain(Vector3 worldPos)
    {
        // Uses the crater intensity setting as the peak height.
        RaiseMountain(worldPos, Settings.Current.Terrain.CraterBiomeIntensity);
    }

    public void RaiseMountain(Vector3 worldPos, int maxLayers)
    {
        if (maxLayers < 1) return;

        // The diameter always comes from the crater size setting.
        float radius = Settings.Current.Terrain.CraterBiomeSize * 0.5f;
        float radiusSq = radius * radius;
        WorldToTile(worldPos.X, worldPos.Y, out int centerTileX, out int centerTileY);
        int radiusTiles = (int)(radius / TileSize) + 1;
        int minX = Math.Max(0, centerTileX - radiusTiles);
        int maxX = Math.Min(WidthInTiles - 1, centerTileX + radiusTiles);
        int minY = Math.Max(0, centerTileY - radiusTiles);
        int maxY = Math.Min(HeightInTiles - 1, centerTileY + radiusTiles);

        int profileBands = maxLayers;
        for (int tileY = minY; tileY <= maxY; tileY++)
        {
            for (int tileX = minX; tileX <= maxX; tileX++)
            {
                float cellCenterX = (tileX + 0.5f) * TileSize;
                float cellCenterY = (tileY + 0.5f) * TileSize;
                float dx = cellCenterX - worldPos.X;
                float dy = cellCenterY - worldPos.Y;
                float distanceSq = dx * dx + dy * dy;
                if (distanceSq > radiusSq) continue;

                int band = Math.Min(
                    (int)(MathF.Sqrt(distanceSq) / radius * profileBands),
                    profileBands - 1);
                // Same band profile as the craters: with 4 bands the centre targets elevation 4
                // and the rim 1, and the two outer rings are capped at 2.
                int targetElevation = Math.Max(1, maxLayers - band);
                if (band >= profileBands - 2)
                {
                    targetElevation = Math.Min(targetElevation, 2);
                }

                // Only raises, so where a stack is already higher it stays as it is.
                RaiseElevationAt(tileX, tileY, targetElevation);
            }
        }

        // The minimap is marked dirty once for the whole mountain, since RaiseElevationAt does not
        // do it per tile.
        MiniMapRenderer.MarkTerrainDirty();
    }

    private void RaiseElevationAt(int tileX, int tileY, int targetElevation)
    {
        int idx = Index(tileX, tileY);
        if (idx < 0) return;

        // Clamped to 0..7, the elevation range that healing and destruction also use.
        byte newElevation = (byte)Math.Clamp(targetElevation, 0, 7);
        if (_aboveGroundElevation[idx] >= newElevation) return;

        _aboveGroundElevation[idx] = newElevation;
        _topPaletteIndex[idx] = 0;
        _topColor[idx] = TerrainPalette.GetColor(0);
        _terrainType[idx] = TerrainType.Grass;
        _popInAlpha[idx] = 255;

        // Outside the editor, raised ground on non-permanent tiles is scheduled to sink back one
        // level per HealSecondsPerLayer.
        if (!Main.Core.IsMapEditorActive && !_permanentDamage[idx])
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
    /// Removes count layers: each step takes one elevation level if any remains, otherwise deepens
    /// the palette index by one, stopping at 7. Example: elevation 1, palette 0 and count 3 end at
    /// elevation 0, palette 2.
    /// </summary>
    private void DestroyLayersAt(int tileX, int tileY, int count)
    {
        // Off-map positions are ignored.
        if (tileX < 0 || tileY < 0 || tileX >= WidthInTiles || tileY >= HeightInTiles)
            return;

        int idx = Index(tileX, tileY);
        bool changed = false;

        for (int step = 0; step < count; step++)
        {
            if (_aboveGroundElevation[idx] > 0)
            {
                _aboveGroundElevation[idx]--;
                _topPaletteIndex[idx] = 0;
                _topColor[idx] = TerrainPalette.GetColor(0);
                _terrainType[idx] = TerrainType.Grass;
                changed = true;
            }
            else
            {
                byte currentTop = _topPaletteIndex[idx];
                if (currentTop >= 7 || (_permanentDamage[idx] && currentTop >= 7))
                    break; // Cannot go below index 7 (DarkWater)

                // Each deeper layer is the next palette index, e.g. 2 becomes 3, Rock.
                byte nextLayer = (byte)(currentTop + 1);
                _topPaletteIndex[idx] = nextLayer;
                _topColor[idx] = TerrainPalette.GetColor(nextLayer);
                _terrainType[idx] = MapPaletteIndexToTerrainType(nextLayer);
                MiniMapRenderer.MarkTerrainDirty();
                changed = true;
            }
        }

        // Follow-up work runs once per call and only if something changed, so a tile already at
        // palette 7 with no elevation triggers no refresh and no healing.
        if (changed)
        {
            _popInAlpha[idx] = 255;

            MiniMapRenderer.MarkTerrainDirty();

            MarkChunkDirtyForTile(tileX, tileY, TempDebugChunkDirtySource.Damage);
            RefreshGpsIfTilePassabilityChanged(tileX, tileY);

            // Schedule healing for requested non-permanent tiles.
            if (!_permanentDamage[idx])
            {
                // Healing is scheduled from the tile's final state, measured against its baseline.
                NotifyTileDamaged(tileX, tileY);
            }
        }
    }

    /// <summary>Refreshes collector pathing when a tile's passability no longer
    /// matches the blocked state the collector GPS holds for it.</summary>
    private void RefreshGpsIfTilePassabilityChanged(int tileX, int tileY)
    {
        // Nothing to refresh before CollectorGpsSystem is initialized.
        if (!CollectorGpsSystem.IsInitialized) return;
        bool impassable = TerrainCollision.IsImpassableTile(tileX, tileY);
        // A full refresh runs only when the stored blocked state disagrees with the terrain's
        // current impassability.
        if (CollectorGpsSystem.IsBlockedTile(tileX, tileY) == impassable) return;
        CollectorGpsSystem.RefreshWorldPassability();
    }

    public byte GetTopPaletteIndex(int x, int y)
    {
        int idx = Index(x, y);
        if (idx < 0) return 0;
        return _topPaletteIndex[idx];
    }

    /// <summary>
    /// Converts a tile position to its render chunk index.
    /// </summary>
    private void TileToRenderChunk(int tileX, int tileY,
                                   out int cx, out int cy)
    {
        // Integer division then clamping keeps any tile, even an off-map one, inside the chunk
        // grid: tile 70 is chunk 2, and tile -5 becomes chunk 0.
        cx = tileX / RenderChunkSize;
        cy = tileY / RenderChunkSize;

        if (cx < 0) cx = 0;
        if (cy < 0) cy = 0;
        if (cx >= _renderChunksX) cx = _renderChunksX - 1;
        if (cy >= _renderChunksY) cy = _renderChunksY - 1;
    }

    /// <summary>
    /// Returns the tile bounds for a render chunk.
    /// </summary>
    public void GetRenderChunkBounds(int cx, int cy,
        out int startX, out int startY,
        out int endX, out int endY)
    {
        // No bounds check, so cx and cy must be valid chunk coordinates.
        var chunk = _renderChunks[cx, cy];

        startX = chunk.StartX;
        startY = chunk.StartY;
        endX = chunk.EndX;
        endY = chunk.EndY;
    }

    /// <summary>
    /// Returns true if a render chunk needs rebuilding.
    /// </summary>
    public bool IsRenderChunkDirty(int cx, int cy)
    {
        return _renderChunks[cx, cy].IsDirty;
    }

    /// <summary>
    /// Rebuilds a render chunk.
    /// </summary>
    public void RebuildRenderChunk(int cx, int cy)
    {
        // Writes one colour per tile in row-major order within the chunk; RGB is always 255 and
        // only alpha carries the tile state.
        GetRenderChunkBounds(cx, cy,
            out int startX, out int startY,
            out int endX, out int endY);

        // Fog settings
        FogSettings fw = Settings.Current.FogOfWar;

        int width = endX - startX;
        int height = endY - startY;

        // A full 32 by 32 chunk holds 1024 entries; edge chunks hold fewer.
        int vertexCount = width * height;

        // mesh is a struct copy, written back to the array at the end.
        var mesh = _chunkMeshes[cx, cy];
        // The existing array is reused when its length still matches, so it is overwritten in
        // place.
        if (mesh.Colors == null || mesh.Colors.Length != vertexCount) mesh.Colors = new EngineColor[vertexCount];

        int v = 0;

        // === Tile colors ===
        for (int ty = startY; ty < endY; ty++)
        {
            for (int tx = startX; tx < endX; tx++)
            {
                uint color = GetTopColor(tx, ty);
                byte alpha = GetPopInAlpha(tx, ty);

                // Adjust toggle fog
                if (fw.FogMode != FogOfWarMode.Off)
                {

                    // Fog is applied before pop-in so that an unseen tile shows as opaque black
                    // whatever its fade.
                    FogTileState state = Main.Core.FogOfWar.GetState(tx, ty);

                    // Setting alpha to 255 also skips the pop-in step below.
                    if (state == FogTileState.Unseen)
                    {
                        color = 0xFF000000;
                        alpha = 0xFF;
                    }
                    else if (state == FogTileState.Explored && fw.FogMode != FogOfWarMode.Shroud)
                    {
                        // Explored tiles outside shroud mode have the lower three bytes of the
                        // colour scaled to 35% while the top byte is kept.
                        uint alphaChannel = (color >> 24) & 0xFF;
                        uint redChannel = (color >> 16) & 0xFF;
                        uint greenChannel = (color >> 8) & 0xFF;
                        uint blueChannel = color & 0xFF;

                        redChannel = (uint)(redChannel * 0.35f);
                        greenChannel = (uint)(greenChannel * 0.35f);
                        blueChannel = (uint)(blueChannel * 0.35f);

                        color = (alphaChannel << 24) | (redChannel << 16) | (greenChannel << 8) | blueChannel;
                    }
                }

                // Adjust toggle popin
                if (alpha < 255)
                {
                    // To apply popin adjust with alpha overlap
                    uint strippedColor = color & 0x00FFFFFF;

                    // Pop-in replaces the top byte with the fade alpha: alpha 120 on 0xFF336699
                    // gives 0x78336699.
                    color = ((uint)alpha << 24) | strippedColor;
                }

                // Adjust toggle alpha
                byte finalAlpha = (byte)((color >> 24) & 0xFF);

                // Convert MSB LSB and store
                mesh.Colors[v++] = new EngineColor(
                    255, // R
                    255, // G
                    255, // B
                    finalAlpha
                );
            }
        }

        // Writing the copy back is what makes the new colours and IsBuilt visible; the chunk then
        // stays clean until the next dirty mark.
        mesh.IsBuilt = true;
        _chunkMeshes[cx, cy] = mesh;
        _renderChunks[cx, cy].IsDirty = false;
    }

    /// <summary>
    /// Maps the tile to its clamped chunk and sets IsDirty; repeated marks before a rebuild just
    /// leave it set.
    /// </summary>
    private void MarkChunkDirtyForTile(int tileX, int tileY,
                                     TempDebugChunkDirtySource source)
    {
        TileToRenderChunk(
            tileX,
            tileY,
            out var cx,
            out var cy
        );

        _renderChunks[cx, cy].IsDirty = true;
    }


    /// <summary>
    /// Marks the correct render chunk dirty when tile state changes.
    /// </summary>
    public void MarkChunkDirtyForTile(int tileX, int tileY)
    {
        // Entry point for callers outside the terrain system.
        MarkChunkDirtyForTile(tileX, tileY, TempDebugChunkDirtySource.Unknown);
    }

    public void MarkChunkDirtyForCameraVisibility(int tileX, int tileY)
    {
        // The same dirty mark, used when camera visibility changes.
        MarkChunkDirtyForTile(tileX, tileY, TempDebugChunkDirtySource.CameraVisibility);
    }

    /// <summary>
    /// Cancels any pending healing for a tile.
    /// </summary>
    public void LockTile(int x, int y)
    {
        // Only cancels what is pending; unlike MarkTilePermanent, later damage can schedule
        // healing again.
        int idx = Index(x, y);
        if (idx < 0) return;

        CancelHealing(idx);
    }

    /// <summary>
    /// Permanently locks the tile so gameplay damage cannot heal it.
    /// </summary>
    public void MarkTilePermanent(int x, int y)
    {
        // With the flag set, damage no longer schedules healing and Tick drops any entry that
        // reaches the tile.
        int idx = Index(x, y);
        if (idx < 0) return;

        _permanentDamage[idx] = true;
        CancelHealing(idx);
    }

    /// <summary>Clears the permanent flag and cancels pending healing for a tile.</summary>
    public void ClearPermanentAndHealingForTile(int x, int y)
    {
        // After this the tile heals again only once new damage reaches NotifyTileDamaged.
        int idx = Index(x, y);
        if (idx < 0) return;

        _permanentDamage[idx] = false;
        CancelHealing(idx);
    }

    public bool IsTilePermanent(int x, int y)
    {
        int idx = Index(x, y);
        if (idx < 0) return false;
        return _permanentDamage[idx];
    }

    /// <summary>Sparse editor-only overwrite without gameplay damage rings / healing schedules.</summary>
    public void RestoreEditorTileState(int x, int y, byte paletteIndex, byte popInAlpha, bool permanent, byte elevation)
    {
        // Changes the surface, elevation, fade and permanence.
        int idx = Index(x, y);
        if (idx < 0) return;
        _aboveGroundElevation[idx] = elevation;
        _topPaletteIndex[idx] = paletteIndex;
        _topColor[idx] = TerrainPalette.GetColor(paletteIndex);
        _terrainType[idx] = MapPaletteIndexToTerrainType(paletteIndex);
        _popInAlpha[idx] = popInAlpha;
        _permanentDamage[idx] = permanent;
        CancelHealing(idx);

        // A fade below 255 is registered so Tick animates it.
        if (popInAlpha < 255)
        {
            AddActivePopInTile(idx);
        }

        MarkChunkDirtyForTile(x, y, TempDebugChunkDirtySource.EditorRestore);
        MiniMapRenderer.MarkTerrainDirty();
    }

    /// <summary>Commit current tile snapshot as baseline when editor stays open.</summary>
    public void CommitEditorBaseline()
    {
        // After a commit every tile heals toward its current surface and elevation rather than
        // toward flat grass.
        for (int i = 0; i < TileCount; i++)
        {
            _editorBaselinePalette[i] = _topPaletteIndex[i];
            _editorBaselineElevation[i] = _aboveGroundElevation[i];
            _editorBaselineHasMem[i] = true;
        }
    }

    /// <summary>
    /// The membership flag prevents a duplicate when a tile is added again while still fading.
    /// </summary>
    private void AddActivePopInTile(int idx)
    {
        if (_activePopInMembership[idx]) return;
        _activePopInMembership[idx] = true;
        _activePopInTiles.Add(idx);
    }

    private void QueuePopInChunkDirty(int tileX, int tileY)
    {
        TileToRenderChunk(tileX, tileY, out int cx, out int cy);
        // Flat chunk index: with 4 chunks across, chunk (2, 1) is 6.
        int flagIndex = cy * _renderChunksX + cx;
        // The chunk is already queued this tick.
        if (_popInDirtyChunkFlags[flagIndex]) return;
        _popInDirtyChunkFlags[flagIndex] = true;
        _popInDirtyChunkIndices.Add(flagIndex);
    }

    /// <summary>
    /// Decodes each queued index back to chunk coordinates (6 with 4 across is (2, 1)), marks that
    /// chunk dirty and resets its flag so it can be queued again next tick.
    /// </summary>
    private void FlushPopInChunkDirtyRequests()
    {
        for (int index = 0; index < _popInDirtyChunkIndices.Count; index++)
        {
            int flagIndex = _popInDirtyChunkIndices[index];
            int cx = flagIndex % _renderChunksX;
            int cy = flagIndex / _renderChunksX;
            _popInDirtyChunkFlags[flagIndex] = false;
            _renderChunks[cx, cy].IsDirty = true;
        }

        _popInDirtyChunkIndices.Clear();
    }

    private void ReportTempDebugTerrainInstrumentation()
    {

    }
}
