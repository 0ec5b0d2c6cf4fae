/*
 * Builds the hostile and friendly targeting instances from BotCollectorPool and
 * FriendlyBotCollectorPool, passing the same pool members that the movement faction objects
 * receive. As a result, targeting and movement for one faction work on shared per-bot storage
 * whenever the pool hands out the same array each time. The count is a lambda and stays current,
 * while the arrays are read once, when this class is first used.
 */
namespace MyFourthGame.Game.GameSystems
{
    /// <summary>
    /// Takes no maxBots argument, because the targeting data allocates nothing; every array length
    /// comes from the pool.
    /// </summary>
    public static class CollectorTargetingFactions
    {
        /// <summary>
        /// Wired argument by argument from BotCollectorPool; GlobalScanUsedThisWindow is passed
        /// here but not to the movement data, so only targeting sees it through these objects.
        /// </summary>
        public static readonly CollectorTargetingData Hostile = new CollectorTargetingData(
            getCount: () => BotCollectorPool.Count,
            x: BotCollectorPool.X,
            y: BotCollectorPool.Y,
            targetStarIndex: BotCollectorPool.TargetStarIndex,
            hasTarget: BotCollectorPool.HasTarget,
            isHarvesting: BotCollectorPool.IsHarvesting,
            harvestStarIndex: BotCollectorPool.HarvestStarIndex,
            starCargo: BotCollectorPool.StarCargo,
            starCargoCapacity: BotCollectorPool.StarCargoCapacity,
            harvestState: BotCollectorPool.HarvestState,
            targetBuildingIndex: BotCollectorPool.TargetBuildingIndex,
            retargetTimer: BotCollectorPool.RetargetTimer,
            fallbackTimer: BotCollectorPool.FallbackTimer,
            globalScanUsedThisWindow: BotCollectorPool.GlobalScanUsedThisWindow,
            isMoving: BotCollectorPool.IsMoving,
            isTurning: BotCollectorPool.IsTurning,
            turnStepAccumulator: BotCollectorPool.TurnStepAccumulator,
            retargetDelay: BotCollectorPool.RetargetDelay,
            waitingToRetarget: BotCollectorPool.WaitingToRetarget,
            refinerySearchCooldown: BotCollectorPool.RefinerySearchCooldown,
            refineryQueueRecheckTimer: BotCollectorPool.RefineryQueueRecheckTimer,
            hasHarvestReturnLocation: BotCollectorPool.HasHarvestReturnLocation,
            hasReachedReturnField: BotCollectorPool.HasReachedReturnField);

        /// <summary>
        /// Mirrors Hostile against FriendlyBotCollectorPool. A new field on the targeting data
        /// needs wiring in both initializers, and the named arguments keep each array bound to the
        /// parameter of the same name.
        /// </summary>
        public static readonly CollectorTargetingData Friendly = new CollectorTargetingData(
            getCount: () => FriendlyBotCollectorPool.Count,
            x: FriendlyBotCollectorPool.X,
            y: FriendlyBotCollectorPool.Y,
            targetStarIndex: FriendlyBotCollectorPool.TargetStarIndex,
            hasTarget: FriendlyBotCollectorPool.HasTarget,
            isHarvesting: FriendlyBotCollectorPool.IsHarvesting,
            harvestStarIndex: FriendlyBotCollectorPool.HarvestStarIndex,
            starCargo: FriendlyBotCollectorPool.StarCargo,
            starCargoCapacity: FriendlyBotCollectorPool.StarCargoCapacity,
            harvestState: FriendlyBotCollectorPool.HarvestState,
            targetBuildingIndex: FriendlyBotCollectorPool.TargetBuildingIndex,
            retargetTimer: FriendlyBotCollectorPool.RetargetTimer,
            fallbackTimer: FriendlyBotCollectorPool.FallbackTimer,
            globalScanUsedThisWindow: FriendlyBotCollectorPool.GlobalScanUsedThisWindow,
            isMoving: FriendlyBotCollectorPool.IsMoving,
            isTurning: FriendlyBotCollectorPool.IsTurning,
            turnStepAccumulator: FriendlyBotCollectorPool.TurnStepAccumulator,
            retargetDelay: FriendlyBotCollectorPool.RetargetDelay,
            waitingToRetarget: FriendlyBotCollectorPool.WaitingToRetarget,
            refinerySearchCooldown: FriendlyBotCollectorPool.RefinerySearchCooldown,
            refineryQueueRecheckTimer: FriendlyBotCollectorPool.RefineryQueueRecheckTimer,
            hasHarvestReturnLocation: FriendlyBotCollectorPool.HasHarvestReturnLocation,
            hasReachedReturnField: FriendlyBotCollectorPool.HasReachedReturnField);
    }
}
