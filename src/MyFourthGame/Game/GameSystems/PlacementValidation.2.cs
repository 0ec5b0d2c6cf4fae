/*
 * Provides footprint tests used during placement. It checks world bounds from the terrain's tile
 * counts at 16 units per tile, and scans the building and wall lists for any rectangle that
 * intersects. Null and destroyed entries are skipped, and an optional excluded instance lets a
 * caller test a structure against everything except itself.
 */
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Main;

namespace MyFourthGame.Game.GameSystems;

public static class PlacementValidation
{
    public static bool IsInsideWorld(FloatRect footprintRect)
    {
        // Example: a 100x80-tile map covers 1600x1280 units; a footprint ending exactly on the far
        // edge still counts as inside.
        float worldWidth = TerrainSystem.WidthInTiles * 16;
        float worldHeight = TerrainSystem.HeightInTiles * 16;
        return footprintRect.Left >= 0 &&
               footprintRect.Top >= 0 &&
               footprintRect.Right <= worldWidth &&
               footprintRect.Bottom <= worldHeight;
    }

    public static bool IntersectsAnyBuilding(FloatRect proposedRect, Building excludedBuilding = null)
    {
        // A linear scan that stops at the first hit.
        foreach (Building building in Core.BuildingsList)
        {
            if (building == null || building.IsDestroyed || building == excludedBuilding)
                continue;

            FloatRect existingRect = new(building.WorldPosition.X, building.WorldPosition.Y, building.Width, building.Height);
            if (proposedRect.Intersects(existingRect))
                return true;
        }

        return false;
    }

    public static bool IntersectsAnyWall(FloatRect proposedRect, Wall excludedWall = null)
    {
        foreach (Wall wall in Core.WallsList)
        {
            if (wall == null || wall.IsDestroyed || wall == excludedWall)
                continue;

            FloatRect existingRect = new(wall.WorldPosition.X, wall.WorldPosition.Y, wall.Width, wall.Height);
            if (proposedRect.Intersects(existingRect))
                return true;
        }

        return false;
    }
}
