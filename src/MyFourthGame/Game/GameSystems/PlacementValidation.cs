/*
 * Provides the shared rectangle tests for placement: whether a rectangle lies inside the tiled
 * world, and whether it overlaps any live building or wall. Each test does a linear scan of the
 * global structure lists. Destroyed or null entries are skipped, and the caller may exclude one
 * structure from the check.
 */
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Game.GameObjects;

namespace MyFourthGame.Game.GameSystems
{
    public static class PlacementValidation
    {
        public static bool IsInsideWorld(FloatRect footprintRect)
        {
            // The world size is its tile count times the 16-pixel tile size.
            float worldW = TerrainSystem.WidthInTiles * 16;
            float worldH = TerrainSystem.HeightInTiles * 16;

            // Edges are inclusive, so a rectangle that exactly touches the world border still
            // counts as inside.
            return footprintRect.Left >= 0f &&
                   footprintRect.Top >= 0f &&
                   footprintRect.Right <= worldW &&
                   footprintRect.Bottom <= worldH;
        }

        public static bool IntersectsAnyBuilding(FloatRect proposedRect, Building excludedBuilding = null)
        {
            foreach (var building in Core.BuildingsList)
            {
                // Overlap uses the drawn rectangle from WorldPosition and size, not the collision
                // bounds. The first hit returns true.
                if (building == null || building.IsDestroyed) continue;
                if (building == excludedBuilding) continue;

                FloatRect buildingRect = new FloatRect(
                    building.WorldPosition.X,
                    building.WorldPosition.Y,
                    building.Width,
                    building.Height);

                if (proposedRect.Intersects(buildingRect))
                    return true;
            }
            return false;
        }

        public static bool IntersectsAnyWall(FloatRect proposedRect, Wall excludedWall = null)
        {
            foreach (var wall in Core.WallsList)
            {
                // Walls use the same rules as buildings: null and destroyed entries are skipped,
                // and the first overlap returns true.
                if (wall == null || wall.IsDestroyed) continue;
                if (wall == excludedWall) continue;

                FloatRect wallRect = new FloatRect(
                    wall.WorldPosition.X,
                    wall.WorldPosition.Y,
                    wall.Width,
                    wall.Height);

                if (proposedRect.Intersects(wallRect))
                    return true;
            }
            return false;
        }
    }
}
