/*
 * Removes a captured star from play and updates the score and spawn state. CaptureStarByIndex
 * ignores invalid or inactive indexes. It then detaches the star from every collector in both bot
 * pools, removes it from the spatial grid and chunk system at its stored position, and deactivates
 * it in the pool. Capturing a parent star lowers StarsRemaining and flags a new spawn.
 */
using MyFourthGame.Engine.Audio;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Scenes;
using MyFourthGame.Engine.Simulation;
using MyFourthGame.Game.GameObjects;
using System;
using Vector3 = MyFourthGame.Engine.Math.Vector3;

namespace MyFourthGame.Game.GameSystems;

/// <summary>
/// Handles star capture (harvest) and clears a captured star from the
/// targeting of every collector pool.
/// </summary>
public static class StarSystem
{
    // Called when a star is captured by a collector (bot or player) to update state
    public static void CaptureStar(string captorType, object captor, Star star)
    {
        // A null star is ignored; otherwise capture goes by the star's pool index.
        if (star == null)
            return;

        CaptureStarByIndex(captorType, star.PoolId);
    }

    public static void CaptureStarByIndex(string captorType, int starIndex)
    {
        if (starIndex < 0 ||
            starIndex >= StarPool.Capacity ||
            !StarPool.GetActive(starIndex))
        {
            return;
        }

        // Position and type are read before Deactivate, because the grid and chunk removals need
        // the position and the counters below depend on the type.
        Vector3 capturedPos = StarPool.GetPosition(starIndex);
        StarType capturedType = StarPool.GetType(starIndex);

        ClearStarFromAllCollectors(starIndex);

        SpatialGrid.RemoveStar(starIndex, capturedPos.X, capturedPos.Y);
        ChunkSystem.RemoveStar(starIndex, capturedPos.X, capturedPos.Y);

        StarPool.Deactivate(starIndex);

        if (capturedType != StarType.ClusterStar)
        {
            // Clamped at zero so that StarsRemaining never goes below zero. Only non-cluster stars
            // reach here, matching StarSpawner, which counts only parent stars.
            Core.StarsRemaining = Math.Max(0, Core.StarsRemaining - 1);
            Core.StarSpawnDue = true;
        }

        // Only the exact strings "FriendlyBot" and "Player" credit the player; any other captor
        // type credits the bots.
        if (captorType == "FriendlyBot" || captorType == "Player")
        {
            Core.StarsPlayer++;
        }
        else
        {
            Core.StarsBot++;
        }

        SoundManager.PlaySpatial("popsound", capturedPos.X, capturedPos.Y, maxDistance: 2000f);
    }

    /// <summary>
    /// A bot is reset when either its movement target or its harvest star is the captured index. It
    /// is stopped and made to wait a random delay before retargeting. It is placed in CargoFull if
    /// its cargo has reached capacity, otherwise in SeekingStars.
    /// </summary>
    private static void ClearStarFromAllCollectors(int harvestedStarIndex)
    {
        for (int i = 0; i < BotCollectorPool.Count; i++)
        {
            bool hadTarget = BotCollectorPool.TargetStarIndex[i] == harvestedStarIndex;
            bool hadHarvesting = BotCollectorPool.HarvestStarIndex[i] == harvestedStarIndex;
            if (!hadTarget && !hadHarvesting)
                continue;

            BotCollectorPool.TargetStarIndex[i] = -1;
            BotCollectorPool.HarvestStarIndex[i] = -1;
            BotCollectorPool.HasTarget[i] = false;
            BotCollectorPool.IsHarvesting[i] = false;
            BotCollectorPool.IsMoving[i] = false;
            BotCollectorPool.WaitingToRetarget[i] = true;
            BotCollectorPool.RetargetDelay[i] = RandomRetargetDelay();
            BotCollectorPool.HarvestState[i] = BotCollectorPool.StarCargo[i] >= BotCollectorPool.StarCargoCapacity[i] ? HarvesterState.CargoFull : HarvesterState.SeekingStars;
            BotTargetingSystem.ResetFallbackTimer(i);
        }

        for (int i = 0; i < FriendlyBotCollectorPool.Count; i++)
        {
            bool hadTarget = FriendlyBotCollectorPool.TargetStarIndex[i] == harvestedStarIndex;
            bool hadHarvesting = FriendlyBotCollectorPool.HarvestStarIndex[i] == harvestedStarIndex;
            if (!hadTarget && !hadHarvesting)
                continue;

            FriendlyBotCollectorPool.TargetStarIndex[i] = -1;
            FriendlyBotCollectorPool.HarvestStarIndex[i] = -1;
            FriendlyBotCollectorPool.HasTarget[i] = false;
            FriendlyBotCollectorPool.IsHarvesting[i] = false;
            FriendlyBotCollectorPool.IsMoving[i] = false;
            FriendlyBotCollectorPool.WaitingToRetarget[i] = true;
            FriendlyBotCollectorPool.RetargetDelay[i] = RandomRetargetDelay();
            FriendlyBotCollectorPool.HarvestState[i] = FriendlyBotCollectorPool.StarCargo[i] >= FriendlyBotCollectorPool.StarCargoCapacity[i] ? HarvesterState.CargoFull : HarvesterState.SeekingStars;
            FriendlyBotTargetingSystem.ResetFallbackTimer(i);
        }
    }

    private static float RandomRetargetDelay()
    {
        // Gives a delay from 0.25 up to just under 1.0, so bots that lost the same star retarget
        // at staggered times.
        return (float)(Core.RNG.NextDouble() * 0.75 + 0.25);
    }
}
