/*
 * Removes stars from the shared star pool and from the spatial indexes that find them, either when
 * a unit captures one or when a building footprint covers them. Every removal goes through
 * RemoveStarByIndex. It frees any bot or friendly-bot collectors aimed at the star, and for
 * non-cluster stars it lowers the remaining count and flags a respawn. Captures also credit a
 * score and play a positional sound, while building consumption credits nobody.
 */
namespace MyFourthGame.Game.GameSystems
{
    using System;
    using System.Collections.Generic;
    using MyFourthGame.Engine.Math;
    using MyFourthGame.Engine.Main;
    using MyFourthGame.Engine.Simulation;
    using MyFourthGame.Engine.Audio;
    using MyFourthGame.Game.GameObjects;

    public static class StarSystem
    {
        /// <summary>
        /// A null star is ignored; otherwise it is captured through its pool slot, PoolId.
        /// </summary>
        public static void CaptureStar(string captorType, object? captor, Star? star)
        {
            if (star == null)
            {
                return;
            }

            CaptureStarByIndex(captorType, star.PoolId);
        }

        /// <summary>
        /// Credit and sound happen only when removal succeeds, so an out-of-range or already
        /// inactive index, such as a second capture of the same star, changes nothing.
        /// </summary>
        public static void CaptureStarByIndex(string captorType, int starIndex)
        {
            if (!RemoveStarByIndex(starIndex, out Vector3 position))
            {
                return;
            }

            // Only the exact strings "FriendlyBot" and "Player" count for the player; any other
            // value, null included, goes to the bot tally.
            if (captorType == "FriendlyBot" || captorType == "Player")
            {
                Core.StarsPlayer++;
            }
            else
            {
                Core.StarsBot++;
            }

            SoundManager.PlaySpatial("popsound", position.X, position.Y, 2000f);
        }

        public static void ConsumeStarsUnderBuilding(FloatRect buildingFootprint)
        {
            // Indices are gathered first and removed after the scan, so ChunkSystem.RemoveStar is
            // never called while chunk star lists are being walked. The Contains check skips a
            // star already picked up from another chunk that the footprint also overlaps.
            List<int> starsToHarvest = new();
            foreach (ChunkSystem.Chunk chunk in ChunkSystem.GetChunksOverlappingRect(buildingFootprint))
            {
                List<int> stars = chunk.StarIndices;
                for (int i = 0; i < stars.Count; i++)
                {
                    int starIndex = stars[i];
                    if (starIndex < 0 || starIndex >= StarPool.Capacity || !StarPool.GetActive(starIndex) || starsToHarvest.Contains(starIndex))
                        continue;

                    Vector3 pos = StarPool.GetPosition(starIndex);
                    FloatRect starRect = new(
                        pos.X,
                        pos.Y,
                        StarPool.GetWidth(starIndex),
                        StarPool.GetHeight(starIndex));

                    if (buildingFootprint.Intersects(starRect))
                        starsToHarvest.Add(starIndex);
                }
            }

            // No score or sound here, but the remaining count and the spawn flag still update
            // inside RemoveStarByIndex.
            for (int i = 0; i < starsToHarvest.Count; i++)
            {
                RemoveStarByIndex(starsToHarvest[i], out _);
            }
        }

        /// <summary>
        /// Returns false with position left at zero for an invalid or inactive index; on success
        /// position holds where the star was.
        /// </summary>
        private static bool RemoveStarByIndex(int starIndex, out Vector3 position)
        {
            position = Vector3.Zero;
            if (starIndex < 0 || starIndex >= StarPool.Capacity || !StarPool.GetActive(starIndex))
            {
                return false;
            }

            // Position and type are read before Deactivate, since the grid and chunk removals need
            // the coordinates and the cluster check needs the type.
            position = StarPool.GetPosition(starIndex);
            StarType starType = StarPool.GetType(starIndex);
            ClearStarFromAllCollectors(starIndex);
            SpatialGrid.RemoveStar(starIndex, position.X, position.Y);
            ChunkSystem.RemoveStar(starIndex, position.X, position.Y);
            StarPool.Deactivate(starIndex);
            // Cluster stars leave the count and the spawn flag alone; other stars lower the count,
            // never below zero, and request a spawn.
            if (starType != StarType.ClusterStar)
            {
                Core.StarsRemaining = System.Math.Max(0, Core.StarsRemaining - 1);
                Core.StarSpawnDue = true;
            }
            return true;
        }

        private static void ClearStarFromAllCollectors(int harvestedStarIndex)
        {
            // A collector is reset if either its chosen target or the star it is harvesting is
            // this star. A full collector then goes to CargoFull, otherwise back to SeekingStars.
            for (int i = 0; i < BotCollectorPool.Count; i++)
            {
                bool harvestingTarget = BotCollectorPool.TargetStarIndex[i] == harvestedStarIndex;
                bool harvestingActive = BotCollectorPool.HarvestStarIndex[i] == harvestedStarIndex;
                if (!harvestingTarget && !harvestingActive)
                    continue;

                BotCollectorPool.TargetStarIndex[i] = -1;
                BotCollectorPool.HarvestStarIndex[i] = -1;
                BotCollectorPool.HasTarget[i] = false;
                BotCollectorPool.IsHarvesting[i] = false;
                BotCollectorPool.IsMoving[i] = false;
                BotCollectorPool.WaitingToRetarget[i] = true;
                BotCollectorPool.RetargetDelay[i] = RandomRetargetDelay();
                BotCollectorPool.HarvestState[i] = BotCollectorPool.StarCargo[i] >= BotCollectorPool.StarCargoCapacity[i]
                    ? HarvesterState.CargoFull
                    : HarvesterState.SeekingStars;
                BotTargetingSystem.ResetFallbackTimer(i);
            }

            for (int i = 0; i < FriendlyBotCollectorPool.Count; i++)
            {
                bool harvestingTarget = FriendlyBotCollectorPool.TargetStarIndex[i] == harvestedStarIndex;
                bool harvestingActive = FriendlyBotCollectorPool.HarvestStarIndex[i] == harvestedStarIndex;
                if (!harvestingTarget && !harvestingActive)
                    continue;

                FriendlyBotCollectorPool.TargetStarIndex[i] = -1;
                FriendlyBotCollectorPool.HarvestStarIndex[i] = -1;
                FriendlyBotCollectorPool.HasTarget[i] = false;
                FriendlyBotCollectorPool.IsHarvesting[i] = false;
                FriendlyBotCollectorPool.IsMoving[i] = false;
                FriendlyBotCollectorPool.WaitingToRetarget[i] = true;
                FriendlyBotCollectorPool.RetargetDelay[i] = RandomRetargetDelay();
                FriendlyBotCollectorPool.HarvestState[i] = FriendlyBotCollectorPool.StarCargo[i] >= FriendlyBotCollectorPool.StarCargoCapacity[i]
                    ? HarvesterState.CargoFull
                    : HarvesterState.SeekingStars;
                FriendlyBotTargetingSystem.ResetFallbackTimer(i);
            }
        }

        private static float RandomRetargetDelay()
        {
            // NextDouble is in [0, 1), so the delay falls in [0.25, 1.0); for example 0.5 gives
            // 0.5 * 0.75 + 0.25 = 0.625.
            return (float)(Core.RNG.NextDouble() * 0.75 + 0.25);
        }
    }
}
