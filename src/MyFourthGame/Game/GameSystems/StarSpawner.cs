/*
 * Spawns one resource cluster whenever a spawn is flagged as due: a parent star at a random open
 * ground spot plus a random number of cluster stars scattered around it. The parent spot is
 * redrawn up to 200 times until it lies on an in-bounds tile with top palette index 0, is not
 * impassable, has no impassable tile within the dead-zone square, and its 10-by-10 box overlaps no
 * standing building or wall. Every spawned star is registered with the spatial grid and chunk
 * system so collectors can find it, but only the parent adds to the remaining-star count.
 */
using System;
using System.Linq;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Simulation;
using MyFourthGame.Game.GameObjects;

namespace MyFourthGame.Game.GameSystems
{
    public static class StarSpawner
    {
        public static void TrySpawnPendingStars()
        {
            if (Core.IsPaused) return;
            if (!Core.StarSpawnDue) return;
            if (Core.IsMapEditorActive) return;
            // At or above the configured maximum, the pending spawn is discarded rather than kept.
            if (Core.StarsRemaining >= Settings.Current.Gameplay.MaxStars) { Core.StarSpawnDue = false; return; }
            int deadZoneTiles = Settings.Current.Gameplay.StarSpawnerDeadZoneTiles;
            bool nearImpassable = false;
            // Clearing the flag before searching means a failed search drops this spawn instead of
            // retrying it on the next call.
            Core.StarSpawnDue = false;
            FloatPoint location;
            bool valid;
            int attempts = 0;
            do
            {
                attempts++;
                // Gives up after 200 rejected locations, spawning nothing.
                if (attempts > 200) return;
                location = GetRandomLocationInWorld();
                valid = true;
                nearImpassable = false;

                Core.Terrain.WorldToTile(location.X, location.Y, out int tileX, out int tileY);
                if (tileX < 0 || tileY < 0 || tileX >= TerrainSystem.WidthInTiles || tileY >= TerrainSystem.HeightInTiles)
                {
                    valid = false;
                    // continue in a do-while jumps to the while test, and since valid is false the
                    // loop draws a new location.
                    continue;
                }
                // Only tiles whose top palette index is 0 are accepted.
                if (Core.Terrain.GetTopPaletteIndex(tileX, tileY) != 0)
                {
                    valid = false;
                    continue;
                }
                if (TerrainCollision.IsImpassableAtWorld(new Vector3(location.X, location.Y, 0f)))
                {
                    valid = false;
                    continue;
                }

                Core.Terrain.WorldToTile(location.X, location.Y, out int tx, out int ty);
                // Scans a square of (2 × deadZoneTiles + 1) tiles per side around the spot, e.g. 5
                // by 5 for a dead zone of 2, stopping at the first impassable tile; out-of-map
                // neighbours are ignored.
                for (int dy = -deadZoneTiles; dy <= deadZoneTiles && !nearImpassable; dy++)
                    for (int dx = -deadZoneTiles; dx <= deadZoneTiles && !nearImpassable; dx++)
                    {
                        int nx = tx + dx;
                        int ny = ty + dy;
                        if (nx < 0 || ny < 0 || nx >= TerrainSystem.WidthInTiles || ny >= TerrainSystem.HeightInTiles) continue;
                        if (TerrainCollision.IsImpassableTile(nx, ny))
                            nearImpassable = true;
                    }
                if (nearImpassable)
                {
                    valid = false;
                    continue;
                }

                foreach (Building building in Core.BuildingsList)
                {
                    if (building != null && !building.IsDestroyed)
                    {
                        // Overlap uses a 10-by-10 box anchored at the spot, the same size the star
                        // is spawned with.
                        FloatRect buildingBounds = new FloatRect(building.WorldPosition.X, building.WorldPosition.Y, building.Width, building.Height);
                        FloatRect starBounds = new FloatRect(location.X, location.Y, 10, 10);

                        if (starBounds.Intersects(buildingBounds))
                        {
                            valid = false;
                            break;
                        }
                    }
                }

                if (!valid) continue;

                foreach (Wall wall in Core.WallsList)
                {
                    if (wall != null && !wall.IsDestroyed)
                    {
                        FloatRect wallBounds = wall.NewWallEntity.WorldBounds;
                        FloatRect starBounds = new FloatRect(location.X, location.Y, 10, 10);

                        if (starBounds.Intersects(wallBounds))
                        {
                            valid = false;
                            break;
                        }
                    }
                }
            }
            while (!valid);

            var parentPos = new Vector3(location.X, location.Y, 0f);
            int parentStar = StarPool.Spawn(parentPos, 10, 10,
                SpriteRegistry.Get("goldstar.png"), Guid.NewGuid().ToString(),
                StarType.Generic, 1);
            // A negative index means the pool could not spawn; the count stays unchanged and no
            // cluster is added.
            if (parentStar < 0) return;
            SpatialGrid.AddStar(parentStar, parentPos.X, parentPos.Y);
            ChunkSystem.RegisterStar(parentStar, parentPos.X, parentPos.Y);
            // Only the parent counts toward StarsRemaining and the MaxStars cap; cluster stars do
            // not.
            Core.StarsRemaining++;

            SpawnClusterStars(parentPos, SpriteRegistry.Get("goldstar.png"));
        }

        /// <summary>
        /// Scatters cluster stars around a parent: even-numbered stars land between the inner
        /// radius and 6 units, odd ones between 6 units and the outer radius. Candidates failing
        /// IsValidStarLocation are skipped, not redrawn, so a cluster can come out smaller than its
        /// drawn count.
        /// </summary>
        private static void SpawnClusterStars(Vector3 parentPosition, Sprite sprite)
        {
            int minClusterStars = Math.Max(0, Settings.Current.Gameplay.MinClusterStars);
            // Forcing the exclusive upper bound above the minimum keeps Random.Next valid; with
            // min 3 and a configured max of 2 the count is always 3.
            int maxClusterStarsExclusive = Math.Max(minClusterStars + 1, Settings.Current.Gameplay.MaxClusterStarsExclusive);
            int clusterCount = Core.RNG.Next(minClusterStars, maxClusterStarsExclusive);
            for (int i = 0; i < clusterCount; i++)
            {
                bool isClose = (i % 2 == 0);
                float innerRadius = Math.Max(0f, Settings.Current.Gameplay.ClusterInnerRadius);
                float outerRadius = Math.Max(innerRadius, Settings.Current.Gameplay.ClusterOuterRadius);

                // E.g. inner 2 and outer 20: star 0 gets a radius in [2, 6), star 1 in [6, 20).
                float minR = isClose ? innerRadius : 6f;
                float maxR = isClose ? 6f : outerRadius;

                float angle = (float)(Core.RNG.NextDouble() * Math.PI * 2.0);
                float r = minR + (float)Core.RNG.NextDouble() * (maxR - minR);

                float starX = parentPosition.X + MathF.Cos(angle) * r;
                float starY = parentPosition.Y + MathF.Sin(angle) * r;

                if (IsValidStarLocation(starX, starY))
                {
                    int ci = StarPool.Spawn(new Vector3(starX, starY, 0f), 10, 10, sprite,
                        Guid.NewGuid().ToString(), StarType.ClusterStar, 1);
                    // A full pool ends the whole cluster early rather than skipping just this
                    // star.
                    if (ci < 0) return;
                    SpatialGrid.AddStar(ci, starX, starY);
                    ChunkSystem.RegisterStar(ci, starX, starY);
                }
            }
        }

        /// <summary>
        /// Picks an integer point at least 30 units inside each world edge; Random.Next excludes
        /// the upper bound, so a 1000-wide world gives x in [30, 970). Worlds 60 units or narrower
        /// on an axis use that axis's full range instead.
        /// </summary>
        private static FloatPoint GetRandomLocationInWorld()
        {
            int m = 30;
            int minX = m;
            int maxX = TerrainSystem.WorldWidth - m;
            int minY = m;
            int maxY = TerrainSystem.WorldHeight - m;
            if (maxX <= minX) { minX = 0; maxX = TerrainSystem.WorldWidth; }
            if (maxY <= minY) { minY = 0; maxY = TerrainSystem.WorldHeight; }
            int x = Core.RNG.Next(minX, maxX);
            int y = Core.RNG.Next(minY, maxY);
            return new FloatPoint(x, y);
        }
        
        /// <summary>
        /// Checks a cluster candidate's 10-by-10 box against world bounds, impassable terrain at
        /// its corner point, and standing buildings and walls; unlike the parent it skips the
        /// palette and dead-zone checks.
        /// </summary>
        private static bool IsValidStarLocation(float worldX, float worldY)
        {
            var starBounds = new FloatRect(worldX, worldY, 10, 10);
            if (!PlacementValidation.IsInsideWorld(starBounds))
                return false;
            if (TerrainCollision.IsImpassableAtWorld(new Vector3(worldX, worldY, 0f)))
                return false;

            foreach (Building building in Core.BuildingsList)
            {
                if (building != null && !building.IsDestroyed)
                {
                    var buildingBounds = new FloatRect(building.WorldPosition.X, building.WorldPosition.Y, building.Width, building.Height);
                    if (starBounds.Intersects(buildingBounds))
                        return false;
                }
            }

            foreach (Wall wall in Core.WallsList)
            {
                if (wall != null && !wall.IsDestroyed)
                {
                    var wallBounds = wall.NewWallEntity.WorldBounds;
                    if (starBounds.Intersects(wallBounds))
                        return false;
                }
            }

            return true;
        }
        
    }
}
