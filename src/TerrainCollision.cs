/*
 * Answers movement questions for world positions and rectangles by turning pixel coordinates into
 * 16-pixel tile indices and combining three sources: the terrain type from the core terrain
 * system, a runtime per-tile blocked overlay, and the above-ground blocker layer. Speed is scaled
 * from above-ground elevation or, on flat tiles, from the top palette layer and configured
 * multipliers. The overlay is allocated lazily and can be flattened to, and restored from, a
 * row-major array for saving. Each change to it is reported to the collector GPS system so that
 * route passability stays in step.
 */
using System;
using System.IO;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Terrain;

/// <summary>
/// Checks whether a world position overlaps impassable terrain.
/// Uses the paletted TerrainSystem as the source of truth for all layers.
/// </summary>
public static class TerrainCollision
{
    /// <summary>
    /// Read from the engine core on every access, so callers always see whichever terrain system is
    /// currently installed there.
    /// </summary>
    static TerrainSystem? Terrain => MyFourthGame.Engine.Main.Core.Terrain;

    /// <summary>
    /// Gets the terrain type at the given world coordinates.
    /// </summary>
    static TerrainSystem.TerrainType GetTerrainAtWorld(float x, float y)
    {
        return Terrain.GetTerrainTypeAtWorld(x, y);
    }

    /// <summary>
    /// Returns true if this terrain type blocks movement entirely.
    /// </summary>
    public static bool IsImpassable(TerrainSystem.TerrainType type)
    {
        // DarkWater (abyssal) = impassable
        return type == TerrainSystem.TerrainType.DarkWater;
    }

    /// <summary>
    /// Returns true if this terrain type slows movement.
    /// Rock and Dirt slow the player, Water doesn't.
    /// </summary>
    public static bool IsSlow(TerrainSystem.TerrainType type)
    {
        return type == TerrainSystem.TerrainType.Rock || type == TerrainSystem.TerrainType.Dirt;
    }

    /// <summary>
    /// Returns true if this terrain type damages the player over time.
    /// </summary>
    public static bool IsDamaging(TerrainSystem.TerrainType type)
    {
        return false;
    }

    public static bool IsWater(TerrainSystem.TerrainType type)
    {
        return type == TerrainSystem.TerrainType.DarkWater;
    }

    /// <summary>
    /// Gets terrain type at a world position from the paletted terrain.
    /// </summary>
    public static TerrainSystem.TerrainType GetTerrainTypeAtWorld(Vector3 worldPos)
    {
        return GetTerrainAtWorld(worldPos.X, worldPos.Y);
    }

    /// <summary>
    /// Returns true if the world position overlaps impassable terrain.
    /// Checks impassable tiles and above-ground blockers.
    /// </summary>
    public static bool IsImpassableAtWorld(Vector3 worldPos)
    {
        // Tiles are 16 world pixels square. Floor rather than a cast keeps negative coordinates
        // negative: x = -5 gives tile -1, which fails the range test so only the above-ground
        // check applies, while x = 33 gives tile 2.
        int tilePixels = 16;
        int tx = (int)Math.Floor(worldPos.X / tilePixels);
        int ty = (int)Math.Floor(worldPos.Y / tilePixels);
        if (tx >= 0 && ty >= 0 && tx < TerrainSystem.WidthInTiles && ty < TerrainSystem.HeightInTiles)
        {
            if (IsImpassableTile(tx, ty))
                return true;
        }

        // Above-ground terrain blocks movement (trees, bushes, walls, stones)
        if (IsAboveGroundBlockedAtWorld(worldPos))
            return true;

        return false;
    }

    /// <summary>
    /// Returns true if the world position is blocked by above-ground terrain.
    /// </summary>
    public static bool IsAboveGroundBlockedAtWorld(Vector3 worldPos)
    {
        var above = MyFourthGame.Engine.Main.Core.AboveTerrain;
        // Without an above-ground layer nothing is blocked above ground, so only tile terrain and
        // the overlay decide.
        if (above == null) return false;
        return above.IsBlockedAtWorld(worldPos.X, worldPos.Y);
    }

    /// <summary>
    /// Returns true if the given rectangle intersects any impassable terrain.
    /// Checks impassable tiles and above-ground blockers.
    /// </summary>
    public static bool IntersectsImpassable(FloatRect rect)
    {
        // An empty or inverted rectangle covers no tiles and is never blocked.
        if (rect.Width <= 0f || rect.Height <= 0f)
            return false;

        int tilePixels = 16;
        int x1 = (int)Math.Floor(rect.Left / tilePixels);
        int y1 = (int)Math.Floor(rect.Top / tilePixels);
        // Subtracting 0.001 keeps a right or bottom edge that lies exactly on a tile boundary out
        // of the next tile: a rect from x 16 to 32 gives x1 = 1 and x2 = floor(31.999 / 16) = 1,
        // so only tile 1 is tested.
        int x2 = (int)Math.Floor((rect.Right - 0.001f) / tilePixels);
        int y2 = (int)Math.Floor((rect.Bottom - 0.001f) / tilePixels);

        // Clamping to the map keeps IsImpassableTile indexing inside the terrain and overlay;
        // parts of the rect that are off the map are not tested.
        if (x1 < 0) x1 = 0;
        if (y1 < 0) y1 = 0;
        if (x2 >= TerrainSystem.WidthInTiles) x2 = TerrainSystem.WidthInTiles - 1;
        if (y2 >= TerrainSystem.HeightInTiles) y2 = TerrainSystem.HeightInTiles - 1;

        // Check underground terrain
        for (int ty = y1; ty <= y2; ty++)
        {
            for (int tx = x1; tx <= x2; tx++)
            {
                if (IsImpassableTile(tx, ty))
                    return true;
            }
        }

        // Check above-ground terrain (trees, walls, etc.)
        var above = MyFourthGame.Engine.Main.Core.AboveTerrain;
        if (above != null)
        {
            // Pixel sample at each tile — cheap, catches occupancy at collision rect boundaries.
            // World coord convention: origin +0.1px stays inside tile N for positive indices.
            int ax1 = (int)Math.Floor(rect.Left / tilePixels);
            int ay1 = (int)Math.Floor(rect.Top / tilePixels);
            int ax2 = (int)Math.Floor((rect.Right - 0.001f) / tilePixels);
            int ay2 = (int)Math.Floor((rect.Bottom - 0.001f) / tilePixels);

            // The above-ground range uses floor, like the tile range, and is then
            // clamped to the map the same way as the tile range.
            if (ax1 < 0) ax1 = 0;
            if (ay1 < 0) ay1 = 0;
            if (ax2 >= TerrainSystem.WidthInTiles) ax2 = TerrainSystem.WidthInTiles - 1;
            if (ay2 >= TerrainSystem.HeightInTiles) ay2 = TerrainSystem.HeightInTiles - 1;

            for (int ty = ay1; ty <= ay2; ty++)
            {
                for (int tx = ax1; tx <= ax2; tx++)
                {
                    // Probes a single point 0.1 px inside each covered tile's top-left corner, so
                    // tile (2, 3) is sampled at (32.1, 48.1); a blocker that occupies only another
                    // part of a tile is not seen here.
                    if (above.IsBlockedAtWorld(tx * tilePixels + 0.1f, ty * tilePixels + 0.1f))
                        return true;
                }
            }
        }

        return false;
    }

    // Slowdown factor per top palette layer (0-7)
    static readonly float[] LayerSlowdown = { 0f, 0.2f, 0.4f, 0.5f, 0.6f, 0.7f, 0.8f, 1f };

    /// <summary>
    /// Returns a speed multiplier for the player based on terrain at the given world position.
    /// Uses above-ground elevation or the top palette layer for gradual slowdown.
    /// 
    /// Returns 0 = completely blocked, 1 = full speed.
    /// </summary>
    public static float GetMovementSpeedMultiplierAtWorld(Vector3 worldPos)
    {
        // DarkWater is checked first and returns 0, so neither elevation nor layer can raise the
        // speed above a stop there.
        var type = Terrain.GetTerrainTypeAtWorld(worldPos.X, worldPos.Y);
        if (type == TerrainSystem.TerrainType.DarkWater)
            return 0; // hard wall at deepest sub-layer

        int layerIndex = Terrain.GetTopPaletteIndexAtWorld(worldPos.X, worldPos.Y);
        Terrain.WorldToTile(worldPos.X, worldPos.Y, out int tx, out int ty);
        // Elevation comes from the tile that contains the point, found via WorldToTile, while the
        // layer index is read at the world point itself.
        byte elevation = Terrain.GetAboveGroundElevation(tx, ty);

        // Elevation slowdown: higher elevation = slower (hill climbing)
        if (elevation > 0)
        {
            // Any nonzero elevation takes precedence over the palette layer. Elevation is scaled
            // over 0-7, so with a configured multiplier of 0.5 an elevation of 7 gives 1 - 1 * 0.5
            // = 0.5, and an elevation of 1 gives about 0.93.
            float elevFactor = elevation / 7f;
            return 1f - elevFactor * MyFourthGame.Engine.Configuration.Settings.Current.Terrain.AboveGroundMovementSlowdownMultiplier;
        }

        // Out-of-range layer indices are clamped so they always index the 8-entry LayerSlowdown
        // table.
        if (layerIndex < 0) layerIndex = 0;
        if (layerIndex > 7) layerIndex = 7;

        // Dividing by 0.8 makes layer 6 (0.8) the reference layer, which gets the full configured
        // multiplier; for layer 3 with a multiplier of 1 the slowdown is 0.5 / 0.8 = 0.625, giving
        // a speed of 0.375.
        float slowdown = LayerSlowdown[layerIndex] / 0.8f * MyFourthGame.Engine.Configuration.Settings.Current.Terrain.BelowGroundMovementSlowdownMultiplier;
        return 1f - slowdown;
    }

    /// <summary>
    /// Per-tile blocked flags indexed [x, y]. The field stays null until first needed, and while it
    /// is null IsImpassableTile ignores it, so only the terrain type blocks.
    /// </summary>
    static bool[,]? _impassableOverlay;

    /// <summary>
    /// Resets any runtime impassable overlays (e.g. after placing objects or game load).
    /// </summary>
    public static void ResetImpassableOverlay()
    {
        // Dropping the array clears every overlay flag at once; the next overlay access allocates
        // a fresh all-false array.
        _impassableOverlay = null;
    }

    /// <summary>
    /// Returns a snapshot of the current impassable overlay (terrain overlay).
    /// If the overlay hasn't been initialized, returns a zeroed overlay of the correct size.
    /// </summary>
    public static bool[] CaptureImpassableOverlay()
    {
        EnsureOverlay();
        int width = TerrainSystem.WidthInTiles;
        int height = TerrainSystem.HeightInTiles;
        // Flattened row by row so tile (x, y) lands at y * width + x; with width 100, tile (3, 2)
        // goes to index 203. RestoreImpassableOverlay reads the same layout.
        var saved = new bool[width * height];
        for (int y = 0; y < height; y++)
        {
            int rowOffset = y * width;
            for (int x = 0; x < width; x++)
            {
                saved[rowOffset + x] = _impassableOverlay![x, y];
            }
        }
        return saved;
    }

    /// <summary>
    /// Restores a previously captured terrain overlay without reallocating engine-owned memory.
    /// </summary>
    public static void RestoreImpassableOverlay(bool[] savedOverlay)
    {
        if (savedOverlay == null) throw new ArgumentNullException(nameof(savedOverlay));

        int width = TerrainSystem.WidthInTiles;
        int height = TerrainSystem.HeightInTiles;
        // The length check runs before EnsureOverlay, so a mismatched save throws and leaves the
        // current overlay untouched.
        if (savedOverlay.Length != width * height)
            throw new InvalidDataException("Saved terrain collision dimensions do not match the current Ai Command world.");

        // When the dimensions already match, the existing array is overwritten in place rather
        // than replaced.
        EnsureOverlay();

        for (int y = 0; y < height; y++)
        {
            int rowOffset = y * width;
            for (int x = 0; x < width; x++)
            {
                _impassableOverlay![x, y] = savedOverlay[rowOffset + x];
            }
        }
    }

    static void EnsureOverlay()
    {
        // Reallocates when the map size has changed, which discards all existing flags rather than
        // copying them.
        if (_impassableOverlay == null ||
            _impassableOverlay.GetLength(0) != TerrainSystem.WidthInTiles ||
            _impassableOverlay.GetLength(1) != TerrainSystem.HeightInTiles)
        {
            _impassableOverlay = new bool[TerrainSystem.WidthInTiles, TerrainSystem.HeightInTiles];
        }
    }

    /// <summary>
    /// Returns whether the overlay marks a tile as impassable.
    /// </summary>
    public static bool GetOverlayImpassable(int tx, int ty)
    {
        // Even a read allocates the overlay, and coordinates off the map are treated as not
        // blocked.
        EnsureOverlay();
        if (tx < 0 || ty < 0 || tx >= TerrainSystem.WidthInTiles || ty >= TerrainSystem.HeightInTiles)
            return false;
        return _impassableOverlay![tx, ty];
    }

    /// <summary>
    /// Sets the overlay impassable flag for a specific tile.
    /// When true, the player is blocked from entering that tile.
    /// </summary>
    public static void SetImpassable(int tx, int ty, bool value)
    {
        EnsureOverlay();
        if (tx < 0 || ty < 0 || tx >= TerrainSystem.WidthInTiles || ty >= TerrainSystem.HeightInTiles)
            return;
        // An unchanged flag returns early, so repeated calls with the same value never trigger a
        // passability refresh.
        if (_impassableOverlay![tx, ty] == value) return;
        _impassableOverlay[tx, ty] = value;

        // Auto-update GPS waypoints
        if (MyFourthGame.Game.GameSystems.CollectorGpsSystem.IsInitialized)
        {
            // Compares the tile's combined blocking (terrain type plus overlay) with the GPS
            // system's view and refreshes only when they disagree. Flagging a DarkWater tile that
            // the GPS system already reports as blocked therefore costs no refresh.
            bool shouldBeBlocked = IsImpassableTile(tx, ty);
            if (MyFourthGame.Game.GameSystems.CollectorGpsSystem.IsBlockedTile(tx, ty) != shouldBeBlocked)
                MyFourthGame.Game.GameSystems.CollectorGpsSystem.RefreshWorldPassability();
        }
    }

    /// <summary>
    /// Returns true if the tile at (tx, ty) is impassable.
    /// Impassable terrain types and the overlay impassable flag block movement.
    /// </summary>
    public static bool IsImpassableTile(int tx, int ty)
    {
        // Callers must pass in-range coordinates, because the overlay is indexed here without its
        // own bounds check.
        if (IsImpassable(Terrain.GetTerrainType(tx, ty)))
            return true;
        if (_impassableOverlay != null && _impassableOverlay[tx, ty])
            return true;
        return false;
    }
}
