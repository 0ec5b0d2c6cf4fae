/*
 * Answers terrain questions for movement: whether a point or rectangle hits blocked ground, and
 * how much the ground under a point slows movement. Blocking combines three sources: the DarkWater
 * terrain type, a per-tile overlay set by SetImpassable, and the above-terrain system when one
 * exists. World coordinates map to tiles at 16 pixels per tile, and lookups go through the
 * engine's current TerrainSystem. The overlay grid is created lazily and replaced with an empty
 * one whenever the map's tile dimensions change.
 */
using System;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;

public static class TerrainCollision
{
    private static TerrainSystem Terrain => MyFourthGame.Engine.Main.Core.Terrain;

    private static TerrainSystem.TerrainType GetTerrainAtWorld(float x, float y)
    {
        return Terrain.GetTerrainTypeAtWorld(x, y);
    }

    public static bool IsImpassable(TerrainSystem.TerrainType type)
    {
        return type == TerrainSystem.TerrainType.DarkWater;
    }

    public static bool IsSlow(TerrainSystem.TerrainType type)
    {
        return type == TerrainSystem.TerrainType.Rock
               || type == TerrainSystem.TerrainType.Dirt;
    }

    public static bool IsDamaging(TerrainSystem.TerrainType type)
    {
        // No terrain type is damaging.
        return false;
    }

    public static bool IsWater(TerrainSystem.TerrainType type)
    {
        if (type == TerrainSystem.TerrainType.DarkWater)
            return true;

        return false;
    }

    public static TerrainSystem.TerrainType GetTerrainTypeAtWorld(Vector3 worldPos)
    {
        return GetTerrainAtWorld(worldPos.X, worldPos.Y);
    }

    public static bool IsImpassableAtWorld(Vector3 worldPos)
    {
        int tile = 16; // 16px tile size

        // Uses floor rather than a cast so that negative coordinates land on tile -1 and fail the
        // range test. For x = -5, -5/16 = -0.31 floors to -1, where truncation would give tile 0.
        int tx = (int)Math.Floor(worldPos.X / (float)tile);
        int ty = (int)Math.Floor(worldPos.Y / (float)tile);

        // Points outside the map skip the terrain test but are still checked for above-terrain
        // blocking.
        if (tx >= 0 && ty >= 0 && tx < TerrainSystem.WidthInTiles && ty < TerrainSystem.HeightInTiles)
        {
            if (IsImpassableTile(tx, ty))
            {
                return true;
            }
        }
        // Above-terrain blocking.
        if (IsAboveGroundBlockedAtWorld(worldPos))
        {
            return true;
        }

        return false;
    }

    public static bool IsAboveGroundBlockedAtWorld(Vector3 worldPos)
    {
        var ats = Core.AboveTerrain;
        if (ats == null)
        {
            return false;
        }

        return ats.IsBlockedAtWorld(worldPos.X, worldPos.Y);
    }

    public static bool IntersectsImpassable(FloatRect rect)
    {
        // Empty or inverted rectangles never collide.
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return false;
        }

        int tile = 16;

        // Convert rect bounds to tile coordinates
        int tileLeft = (int)Math.Floor(rect.Left / tile);
        int tileTop = (int)Math.Floor(rect.Top / tile);
        // Pulling the right and bottom edges in by 0.001 keeps a rect that ends exactly on a tile
        // line from including the next tile. With Left 0 and Right 32, it covers tiles 0 and 1,
        // not 2.
        int tileRight = (int)Math.Floor((rect.Right - 0.001f) / tile);
        int tileBottom = (int)Math.Floor((rect.Bottom - 0.001f) / tile);

        // Clamping to the map ignores the parts that lie outside it, and a rect wholly off the map
        // leaves an empty range, so no tile is tested.
        if (tileLeft < 0) tileLeft = 0;
        if (tileTop < 0) tileTop = 0;
        if (tileRight >= TerrainSystem.WidthInTiles) tileRight = TerrainSystem.WidthInTiles - 1;
        if (tileBottom >= TerrainSystem.HeightInTiles) tileBottom = TerrainSystem.HeightInTiles - 1;

        // Check if ANY tile overlapping the rect is impassable
        for (int ty = tileTop; ty <= tileBottom; ty++)
        {
            for (int tx = tileLeft; tx <= tileRight; tx++)
            {
                if (IsImpassableTile(tx, ty))
                {
                    return true;
                }
            }
        }

        // Above-terrain blocking: check each tile the rect overlaps.
        var ats = Core.AboveTerrain;
        if (ats != null)
        {
            int tlX = (int)Math.Floor(rect.Left / tile);
            int tlY = (int)Math.Floor(rect.Top / tile);
            int tlR = (int)Math.Floor((rect.Right - 0.001f) / tile);
            int tlB = (int)Math.Floor((rect.Bottom - 0.001f) / tile);
            if (tlX < 0) tlX = 0;
            if (tlY < 0) tlY = 0;
            if (tlR >= TerrainSystem.WidthInTiles) tlR = TerrainSystem.WidthInTiles - 1;
            if (tlB >= TerrainSystem.HeightInTiles) tlB = TerrainSystem.HeightInTiles - 1;

            for (int y = tlY; y <= tlB; y++)
            {
                for (int x = tlX; x <= tlR; x++)
                {
                    // Above-terrain blocking is sampled at one point just inside each tile's
                    // top-left corner, not across the whole rect.
                    if (ats.IsBlockedAtWorld(x * tile + 0.1f, y * tile + 0.1f))
                        return true;
                }
            }
        }

        return false;
    }

    public static float GetMovementSpeedMultiplierAtWorld(Vector3 worldPos)
    {
        TerrainSystem.TerrainType type = Terrain.GetTerrainTypeAtWorld(worldPos.X, worldPos.Y);
        // DarkWater stops movement outright, before any other rule applies.
        if (type == TerrainSystem.TerrainType.DarkWater)
            return 0.0f;

        int paletteIndex = Terrain.GetTopPaletteIndexAtWorld(worldPos.X, worldPos.Y);

        int tx, ty;
        Terrain.WorldToTile(worldPos.X, worldPos.Y, out tx, out ty);

        byte aboveElev = Terrain.GetAboveGroundElevation(tx, ty);
        // Any above-ground elevation overrides the palette slowdown, and the speed falls linearly:
        // elevation 7 gives 1 - 0.6 = 0.4, and elevation 3 gives about 0.74.
        if (aboveElev > 0)
        {
            // Above-terrain elevation reduces speed.
            float t = aboveElev / 7f;
            const float max = 0.6f;
            return 1.0f - t * max;
        }

        // Clamped to the table's eight entries; index 3 gives a multiplier of 0.5 and index 7
        // gives 0.
        if (paletteIndex < 0)
            paletteIndex = 0;
        if (paletteIndex > 7)
            paletteIndex = 7;

        float slow = LayerSlowdown[paletteIndex];
        return 1.0f - slow;
    }

    // Palette index → slowdown (0 = normal speed, 1 = fully stopped)
    private static readonly float[] LayerSlowdown = new float[]
    {
        0.00f, // 0
        0.20f, // 1
        0.40f, // 2
        0.50f, // 3
        0.60f, // 4
        0.70f, // 5
        0.80f, // 6
        1.00f, // 7
    };

    /// <summary>
    /// Flags set by SetImpassable, indexed [tx, ty]; stays null until the first Get or Set call.
    /// </summary>
    private static bool[,] _impassableOverlay;

    private static void EnsureOverlay()
    {
        // Reallocating on a size change drops every flag set for the previous map.
        if (_impassableOverlay == null || _impassableOverlay.GetLength(0) != TerrainSystem.WidthInTiles ||
            _impassableOverlay.GetLength(1) != TerrainSystem.HeightInTiles)
        {
            _impassableOverlay = new bool[TerrainSystem.WidthInTiles, TerrainSystem.HeightInTiles];
        }
    }

    public static bool GetOverlayImpassable(int tx, int ty)
    {
        EnsureOverlay();
        if (tx < 0 || ty < 0 || tx >= TerrainSystem.WidthInTiles || ty >= TerrainSystem.HeightInTiles)
            return false;
        return _impassableOverlay[tx, ty];
    }

    public static void SetImpassable(int tx, int ty, bool value)
    {
        EnsureOverlay();
        if (tx < 0 || ty < 0 || tx >= TerrainSystem.WidthInTiles || ty >= TerrainSystem.HeightInTiles)
            return;
        _impassableOverlay[tx, ty] = value;
    }

    /// <summary>
    /// A tile is blocked if its base terrain is impassable or its overlay flag is set. This check
    /// neither creates the overlay nor range-checks, and the callers in this file only pass tiles
    /// inside the map.
    /// </summary>
    public static bool IsImpassableTile(int tx, int ty)
    {
        TerrainSystem.TerrainType baseType = Terrain.GetTerrainType(tx, ty);
        if (IsImpassable(baseType))
            return true;

        if (_impassableOverlay != null && _impassableOverlay[tx, ty])
            return true;

        return false;
    }
}
