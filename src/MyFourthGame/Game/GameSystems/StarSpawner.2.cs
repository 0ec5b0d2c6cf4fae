/*
 * Spawns a new parent star at a random free spot in the world and scatters a cluster of smaller
 * stars around it. TrySpawnPendingStars runs only while a spawn is due and the parent-star count
 * is below the configured maximum. It clears the due flag first, then tries up to 200 random
 * points against terrain, a dead zone around impassable tiles, buildings and walls. A found point
 * is spawned into StarPool and registered with the spatial grid and chunk system.
 * SpawnClusterStars then places the cluster, checking each candidate with the lighter
 * IsValidStarLocation.
 */
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Scenes;
using MyFourthGame.Engine.Simulation;
using MyFourthGame.Game.GameObjects;
using Vector3 = MyFourthGame.Engine.Math.Vector3;

namespace MyFourthGame.Game.GameSystems;

/// <summary>
/// Handles spawning stars in the world. Responsible for finding valid spawn locations
/// and creating star entities.
/// </summary>
public static class StarSpawner
{
    // Each spawned parent star emits a random cluster of MinClusterStars up to
    // MaxClusterStarsExclusive - 1 cluster stars around itself, alternating an
    // inner band (6..30px) and an outer band (6..150px). Candidates that land
    // on an invalid location are skipped.
    private const int MinClusterStars = 10;
    // Upper exclusive bound of the cluster size; also used as the world-edge
    // margin for parent star spawns.
    public const int MaxClusterStarsExclusive = 30;
    /// <summary>
    /// Cluster distance bounds: even-numbered cluster stars land between ClusterInnerRadius and 6
    /// pixels from the parent, odd-numbered ones between 6 and ClusterOuterRadius.
    /// </summary>
    private const float ClusterInnerRadius = 30f;
    private const float ClusterOuterRadius = 150f;

    /// <summary>
    /// Tries to spawn a pending parent star and its cluster when a spawn is due.
    /// </summary>
    public static void TrySpawnPendingStars()
    {
        if (Core.IsPaused)
            return;

        if (!Core.StarSpawnDue)
            return;

        if (Core.IsMapEditorActive)
            return;

        // Reaching the cap uses up the pending spawn instead of leaving it due.
        if (Core.StarsRemaining >= Settings.Current.Gameplay.MaxStars)
        {
            Core.StarSpawnDue = false;
            return;
        }

        int deadZoneTiles = Settings.Current.Gameplay.StarSpawnerDeadZoneTiles;
        bool nearImpassable = false;
        // The flag is cleared before searching, so if all 200 attempts fail, this spawn is dropped
        // until StarSpawnDue is set again.
        Core.StarSpawnDue = false;

        FloatPoint spawnPoint;
        bool validLocation;
        int attemptGuard = 0;

        do
        {
            attemptGuard++;
            if (attemptGuard > 200)
            {
                return;
            }

            spawnPoint = GetRandomLocationInWorld();
            validLocation = true;
            nearImpassable = false;

            // The point must map to a tile inside the terrain, that tile's top palette index must
            // be 0, and the world point must not be impassable. Only then is the surrounding dead
            // zone checked.
            Core.Terrain.WorldToTile(spawnPoint.X, spawnPoint.Y, out int playerTileX, out int playerTileY);
            if (playerTileX < 0 || playerTileY < 0 ||
                playerTileX >= TerrainSystem.WidthInTiles ||
                playerTileY >= TerrainSystem.HeightInTiles)
            {
                validLocation = false;
            }
            else if (Core.Terrain.GetTopPaletteIndex(playerTileX, playerTileY) != 0)
            {
                validLocation = false;
            }
            else if (TerrainCollision.IsImpassableAtWorld(new Vector3(spawnPoint.X, spawnPoint.Y, 0f)))
            {
                validLocation = false;
            }
            else
            {
                Core.Terrain.WorldToTile(spawnPoint.X, spawnPoint.Y, out int startTileX, out int startTileY);
                // Scans a square centred on the spawn tile, (2 × deadZoneTiles + 1) tiles on a
                // side; with 2 that is 5 × 5 = 25 tiles. Tiles off the map are skipped, and both
                // loops stop at the first impassable tile.
                for (int offsetTileY = -deadZoneTiles; offsetTileY <= deadZoneTiles && !nearImpassable; offsetTileY++)
                {
                    for (int offsetTileX = -deadZoneTiles; offsetTileX <= deadZoneTiles && !nearImpassable; offsetTileX++)
                    {
                        int checkTileX = startTileX + offsetTileX;
                        int checkTileY = startTileY + offsetTileY;
                        if (checkTileX < 0 || checkTileY < 0 ||
                            checkTileX >= TerrainSystem.WidthInTiles ||
                            checkTileY >= TerrainSystem.HeightInTiles)
                        {
                            continue;
                        }

                        if (TerrainCollision.IsImpassableTile(checkTileX, checkTileY))
                        {
                            nearImpassable = true;
                        }
                    }
                }

                if (nearImpassable)
                {
                    validLocation = false;
                }
                else
                {
                    // The parent star is tested as a 10 × 10 box at the spawn point against every
                    // live building's rectangle, and then, if still valid, against every live
                    // wall's bounds.
                    foreach (var building in Core.BuildingsList)
                    {
                        if (building == null || building.IsDestroyed) continue;
                        FloatRect buildingBounds = new(
                            building.WorldPosition.X,
                            building.WorldPosition.Y,
                            building.Width,
                            building.Height);
                        FloatRect starBounds = new(spawnPoint.X, spawnPoint.Y, 10, 10);
                        if (starBounds.Intersects(buildingBounds))
                        {
                            validLocation = false;
                            break;
                        }
                    }

                    if (validLocation)
                    {
                        foreach (var wall in Core.WallsList)
                        {
                            if (wall == null || wall.IsDestroyed) continue;
                            FloatRect wallBounds = wall.NewWallEntity.WorldBounds;
                            FloatRect starBounds = new(spawnPoint.X, spawnPoint.Y, 10, 10);
                            if (starBounds.Intersects(wallBounds))
                            {
                                validLocation = false;
                                break;
                            }
                        }
                    }
                }
            }

        } while (!validLocation);

        var (newStarX, newStarY) = (spawnPoint.X, spawnPoint.Y);
        var parentWorldPos = new Vector3(newStarX, newStarY, 0f);
        var parentSprite = SpriteRegistry.Get("goldstar.png");
        // The pool gets MinClusterStars as both width and height. A negative index means no slot
        // was taken, so nothing is registered or counted.
        int parentIndex = StarPool.Spawn(
            parentWorldPos,
            MinClusterStars,
            MinClusterStars,
            parentSprite,
            System.Guid.NewGuid().ToString(),
            StarType.Generic,
            spriteSheetIndex: 1);
        if (parentIndex < 0)
            return;
        SpatialGrid.AddStar(parentIndex, parentWorldPos.X, parentWorldPos.Y);
        ChunkSystem.RegisterStar(parentIndex, parentWorldPos.X, parentWorldPos.Y);
        // Only parent stars raise StarsRemaining, so cluster stars never count toward the MaxStars
        // cap.
        Core.StarsRemaining++;

        SpawnClusterStars(parentWorldPos, parentSprite);
    }

    private static void SpawnClusterStars(Vector3 parentPosition, Sprite sprite)
    {
        // Next excludes its upper bound, so 10 to 29 candidates are drawn. A candidate on an
        // invalid location is skipped without a retry, so fewer stars may appear, and a full pool
        // ends the cluster early.
        int clusterSize = Core.RNG.Next(MinClusterStars, MaxClusterStarsExclusive);
        for (int i = 0; i < clusterSize; i++)
        {
            bool innerPass = (i % 2 == 0);
            float minDist = innerPass ? ClusterInnerRadius : 6f;
            float maxDist = innerPass ? 6f : ClusterOuterRadius;

            float angle = (float)(Core.RNG.NextDouble() * System.Math.PI * 2);
            // Example: NextDouble 0.5 gives 30 + 0.5 × (6 − 30) = 18 pixels for an even index, and
            // 6 + 0.5 × 144 = 78 pixels for an odd index.
            float distance = minDist + (float)Core.RNG.NextDouble() * (maxDist - minDist);

            float x = parentPosition.X + System.MathF.Cos(angle) * distance;
            float y = parentPosition.Y + System.MathF.Sin(angle) * distance;

            if (!IsValidStarLocation(x, y))
                continue;

            int idx = StarPool.Spawn(
                new Vector3(x, y, 0f), 10, 10,
                sprite, System.Guid.NewGuid().ToString(),
                StarType.ClusterStar, spriteSheetIndex: 1);
            if (idx < 0)
                return;
            SpatialGrid.AddStar(idx, x, y);
            ChunkSystem.RegisterStar(idx, x, y);
        }
    }

    private static FloatPoint GetRandomLocationInWorld()
    {
        // Keeps parent stars at least 30 units inside each edge; a world too small for that margin
        // uses the full axis. Example: width 1000 gives x from 30 to 969, since Next excludes its
        // upper bound.
        int margin = MaxClusterStarsExclusive;
        int minX = margin;
        int maxX = TerrainSystem.WorldWidth - margin;
        int minY = margin;
        int maxY = TerrainSystem.WorldHeight - margin;

        if (maxX <= minX)
        {
            minX = 0;
            maxX = TerrainSystem.WorldWidth;
        }

        if (maxY <= minY)
        {
            minY = 0;
            maxY = TerrainSystem.WorldHeight;
        }

        int x = Core.RNG.Next(minX, maxX);
        int y = Core.RNG.Next(minY, maxY);
        return new FloatPoint(x, y);
    }

    /// <summary>
    /// Checks a 10 × 10 box at the point against the world bounds, impassable terrain at the point,
    /// live buildings and live walls. Unlike the parent search, it applies no palette or dead-zone
    /// test.
    /// </summary>
    private static bool IsValidStarLocation(float worldX, float worldY)
    {
        FloatRect starBounds = new FloatRect(worldX, worldY, 10, 10);

        if (!PlacementValidation.IsInsideWorld(starBounds))
            return false;

        if (TerrainCollision.IsImpassableAtWorld(new Vector3(worldX, worldY, 0f)))
            return false;

        foreach (var building in Core.BuildingsList)
        {
            if (building == null || building.IsDestroyed) continue;
            FloatRect buildingBounds = new FloatRect(
                building.WorldPosition.X,
                building.WorldPosition.Y,
                building.Width,
                building.Height);
            if (starBounds.Intersects(buildingBounds))
                return false;
        }

        foreach (var wall in Core.WallsList)
        {
            if (wall == null || wall.IsDestroyed) continue;
            if (starBounds.Intersects(wall.NewWallEntity.WorldBounds))
                return false;
        }

        return true;
    }
}
