/*
 * Bundles the live count and per-bot arrays that the shared collector targeting code reads and
 * writes for one faction. It is a narrower view than the movement data: it has no faction or debug
 * labels, no delegates apart from the count, and it allocates no arrays of its own. Every array
 * here is therefore the caller's storage, kept by reference. It adds GlobalScanUsedThisWindow,
 * which the movement data does not carry.
 */
namespace MyFourthGame.Game.GameSystems;

public sealed class CollectorTargetingData
{
    /// <summary>
    /// A delegate, so each call returns the current count rather than one captured at construction.
    /// </summary>
    public Func<int> GetCount { get; }
    public float[] X { get; }
    public float[] Y { get; }
    public int[] TargetStarIndex { get; }
    public bool[] HasTarget { get; }
    public bool[] IsHarvesting { get; }
    public int[] HarvestStarIndex { get; }
    public float[] StarCargo { get; }
    public float[] StarCargoCapacity { get; }
    public HarvesterState[] HarvestState { get; }
    public int[] TargetBuildingIndex { get; }
    public float[] RetargetTimer { get; }
    public float[] FallbackTimer { get; }
    /// <summary>
    /// Per-bot flag present only in the targeting view; its array comes from the caller like all
    /// the others.
    /// </summary>
    public bool[] GlobalScanUsedThisWindow { get; }
    public bool[] IsMoving { get; }
    public bool[] IsTurning { get; }
    public float[] TurnStepAccumulator { get; }
    public float[] RetargetDelay { get; }
    public bool[] WaitingToRetarget { get; }
    public float[] RefinerySearchCooldown { get; }
    public float[] RefineryQueueRecheckTimer { get; }
    public bool[] HasHarvestReturnLocation { get; }
    public bool[] HasReachedReturnField { get; }

    /// <summary>
    /// Stores each argument as given, with no length or null checks. Adjacent parameters often
    /// share a type, so arguments in the wrong order would still compile and silently swap per-bot
    /// fields.
    /// </summary>
    public CollectorTargetingData(
        Func<int> getCount,
        float[] x,
        float[] y,
        int[] targetStarIndex,
        bool[] hasTarget,
        bool[] isHarvesting,
        int[] harvestStarIndex,
        float[] starCargo,
        float[] starCargoCapacity,
        HarvesterState[] harvestState,
        int[] targetBuildingIndex,
        float[] retargetTimer,
        float[] fallbackTimer,
        bool[] globalScanUsedThisWindow,
        bool[] isMoving,
        bool[] isTurning,
        float[] turnStepAccumulator,
        float[] retargetDelay,
        bool[] waitingToRetarget,
        float[] refinerySearchCooldown,
        float[] refineryQueueRecheckTimer,
        bool[] hasHarvestReturnLocation,
        bool[] hasReachedReturnField)
    {
        GetCount = getCount;
        X = x;
        Y = y;
        TargetStarIndex = targetStarIndex;
        HasTarget = hasTarget;
        IsHarvesting = isHarvesting;
        HarvestStarIndex = harvestStarIndex;
        StarCargo = starCargo;
        StarCargoCapacity = starCargoCapacity;
        HarvestState = harvestState;
        TargetBuildingIndex = targetBuildingIndex;
        RetargetTimer = retargetTimer;
        FallbackTimer = fallbackTimer;
        GlobalScanUsedThisWindow = globalScanUsedThisWindow;
        IsMoving = isMoving;
        IsTurning = isTurning;
        TurnStepAccumulator = turnStepAccumulator;
        RetargetDelay = retargetDelay;
        WaitingToRetarget = waitingToRetarget;
        RefinerySearchCooldown = refinerySearchCooldown;
        RefineryQueueRecheckTimer = refineryQueueRecheckTimer;
        HasHarvestReturnLocation = hasHarvestReturnLocation;
        HasReachedReturnField = hasReachedReturnField;
    }
}
