/*
 * Builds the two targeting views the game uses, one over the hostile collector pool and one over
 * the friendly pool. Each passes its pool's count and arrays to CollectorTargetingData, position
 * by position in constructor order. Both are created during this class's static initialization,
 * the first time the class is used.
 */
namespace MyFourthGame.Game.GameSystems;

public static class CollectorTargetingFactions
{
    /// <summary>
    /// The count is wrapped in a lambda so it stays live, but each array reference is read only
    /// once, here. If a pool later replaced one of its arrays with a new one, this instance would
    /// keep pointing at the old array.
    /// </summary>
    public static readonly CollectorTargetingData Hostile = new(
        () => BotCollectorPool.Count,
        BotCollectorPool.X,
        BotCollectorPool.Y,
        BotCollectorPool.TargetStarIndex,
        BotCollectorPool.HasTarget,
        BotCollectorPool.IsHarvesting,
        BotCollectorPool.HarvestStarIndex,
        BotCollectorPool.StarCargo,
        BotCollectorPool.StarCargoCapacity,
        BotCollectorPool.HarvestState,
        BotCollectorPool.TargetBuildingIndex,
        BotCollectorPool.RetargetTimer,
        BotCollectorPool.FallbackTimer,
        BotCollectorPool.GlobalScanUsedThisWindow,
        BotCollectorPool.IsMoving,
        BotCollectorPool.IsTurning,
        BotCollectorPool.TurnStepAccumulator,
        BotCollectorPool.RetargetDelay,
        BotCollectorPool.WaitingToRetarget,
        BotCollectorPool.RefinerySearchCooldown,
        BotCollectorPool.RefineryQueueRecheckTimer,
        BotCollectorPool.HasHarvestReturnLocation,
        BotCollectorPool.HasReachedReturnField);

    /// <summary>
    /// Uses the same argument order as Hostile. That order must match the constructor's parameter
    /// list position by position, because many parameters share a type.
    /// </summary>
    public static readonly CollectorTargetingData Friendly = new(
        () => FriendlyBotCollectorPool.Count,
        FriendlyBotCollectorPool.X,
        FriendlyBotCollectorPool.Y,
        FriendlyBotCollectorPool.TargetStarIndex,
        FriendlyBotCollectorPool.HasTarget,
        FriendlyBotCollectorPool.IsHarvesting,
        FriendlyBotCollectorPool.HarvestStarIndex,
        FriendlyBotCollectorPool.StarCargo,
        FriendlyBotCollectorPool.StarCargoCapacity,
        FriendlyBotCollectorPool.HarvestState,
        FriendlyBotCollectorPool.TargetBuildingIndex,
        FriendlyBotCollectorPool.RetargetTimer,
        FriendlyBotCollectorPool.FallbackTimer,
        FriendlyBotCollectorPool.GlobalScanUsedThisWindow,
        FriendlyBotCollectorPool.IsMoving,
        FriendlyBotCollectorPool.IsTurning,
        FriendlyBotCollectorPool.TurnStepAccumulator,
        FriendlyBotCollectorPool.RetargetDelay,
        FriendlyBotCollectorPool.WaitingToRetarget,
        FriendlyBotCollectorPool.RefinerySearchCooldown,
        FriendlyBotCollectorPool.RefineryQueueRecheckTimer,
        FriendlyBotCollectorPool.HasHarvestReturnLocation,
        FriendlyBotCollectorPool.HasReachedReturnField);
}
