/*
 * Groups everything the shared collector movement code needs for one faction: its faction value
 * and debug labels, delegates for the bot count, entity lookup, collision, nearby-bot queries and
 * registration moves, and parallel per-bot arrays where one index names the same bot in every
 * array. Most arrays are handed in by the caller and stored by reference, so writes made through
 * this object land in the caller's storage and the reverse. The constructor allocates the rest
 * itself, with maxBots slots each, so that state belongs to this instance alone and starts at zero
 * or false. Each instance also gets its own Random and a mutable debug timer.
 */
using MyFourthGame.Game.GameObjects;

namespace MyFourthGame.Game.GameSystems;

/// <summary>
/// Holds data with no behaviour of its own. Every member except BotStateDebugTimer is get-only, so
/// the references are fixed after construction, but the array contents stay writable.
/// </summary>
public sealed class CollectorMovementData
{
    public Faction Faction { get; }
    public string DebugPrefix { get; }
    public string DebugName { get; }
    /// <summary>
    /// Read through a delegate so each call sees the live count rather than a value fixed when this
    /// object was built.
    /// </summary>
    public Func<int> GetCount { get; }
    /// <summary>
    /// Maps a bot index to its entity and may return null, so callers must handle an index with no
    /// entity behind it.
    /// </summary>
    public Func<int, BotEntityBase?> GetEntity { get; }
    /// <summary>
    /// Hooks supplied by the caller. This class only stores them, so which code runs is decided
    /// where the instance is built.
    /// </summary>
    public CollectorOperation ResolveObstacleCollision { get; }
    public CollectorOperation ResolveStarCapture { get; }
    public CollectorOperation ResolveWorldAndStaticCollisions { get; }
    /// <summary>
    /// Queries for nearby bots of the same faction and of the opposing one, also supplied from
    /// outside and only stored here.
    /// </summary>
    public CollectorNearbyQuery GetNearbySameFactionBots { get; }
    public CollectorNearbyQuery GetNearbyOpposingFactionBots { get; }
    public CollectorPositionOperation MoveSpatialRegistration { get; }
    public CollectorPositionOperation MoveChunkRegistration { get; }
    /// <summary>
    /// Position, velocity and size arrays shared by reference with the caller's storage; element i
    /// of each array describes the same bot.
    /// </summary>
    public float[] X { get; }
    public float[] Y { get; }
    public float[] VX { get; }
    public float[] VY { get; }
    public float[] Width { get; }
    public float[] Height { get; }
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
    public float[] RetargetDelay { get; }
    public bool[] WaitingToRetarget { get; }
    public bool[] IsMoving { get; }
    public bool[] IsTurning { get; }
    public byte[] RenderFrameIndex { get; }
    public byte[] DesiredFrameIndex { get; }
    public float[] TurnStepAccumulator { get; }
    public int[] LastRenderTerrainLevel { get; }
    public float[] TerrainBounceTimer { get; }
    public float[] RefinerySearchCooldown { get; }
    public float[] RefineryQueueRecheckTimer { get; }
    public long[] RefineryQueueTicket { get; }
    public float[] RefineryExitDirectionX { get; }
    public float[] RefineryExitDirectionY { get; }
    public float[] RefineryExitDistanceRemaining { get; }
    public bool[] HasReachedRefineryApproach { get; }
    public float[] HarvestReturnX { get; }
    public float[] HarvestReturnY { get; }
    public bool[] HasHarvestReturnLocation { get; }
    public bool[] HasReachedReturnField { get; }
    public bool[] IsLevel1Pathfinding { get; }
    public float[] Level1PathDistanceRemaining { get; }
    public float[] Level1PathDirectionX { get; }
    public float[] Level1PathDirectionY { get; }
    public byte[] Level1PathAttempt { get; }
    public byte[] Level1PathBaseDirection { get; }
    public byte[] Level1PathCurrentDirection { get; }
    public byte[] Level1PathDash { get; }
    public bool[] IsLevel2Pathfinding { get; }
    /// <summary>
    /// Signed, so it can hold negative side values as well as positive ones.
    /// </summary>
    public sbyte[] Level2BoundarySide { get; }
    public bool[] IsLevel3Pathfinding { get; }
    public float[] Level3TargetX { get; }
    public float[] Level3TargetY { get; }
    /// <summary>
    /// Unlike the Level1 to Level3 arrays, the Level4 arrays are not constructor parameters; this
    /// class allocates them itself.
    /// </summary>
    public bool[] IsLevel4Pathfinding { get; }
    public float[] Level4TargetX { get; }
    public float[] Level4TargetY { get; }
    public byte[] Level4RotationOffset { get; }
    public float[] PushDX { get; }
    public float[] PushDY { get; }
    public float[] PushTimeRemaining { get; }
    public bool[] IsBeingPushed { get; }
    public bool[] PushFromPlacement { get; }
    /// <summary>
    /// Allocated here rather than passed in, so other code reaches these arrays only through this
    /// instance.
    /// </summary>
    public float[] NextX { get; }
    public float[] NextY { get; }
    public float[] StuckTurnAnchorX { get; }
    public float[] StuckTurnAnchorY { get; }
    public float[] StuckTurnTime { get; }
    public bool[] StuckTurnTracking { get; }
    public float[] RefineryApproachAnchorX { get; }
    public float[] RefineryApproachAnchorY { get; }
    public float[] RefineryApproachBlockedTime { get; }
    public bool[] RefineryApproachTracking { get; }
    /// <summary>
    /// Per-bot flags that are allocated here and start false.
    /// </summary>
    public bool[] MovedByLocalSeparation { get; }
    public bool[] MovedByPlacementPush { get; }
    /// <summary>
    /// Unseeded, so no fixed sequence can be replayed. Each construction creates a new generator,
    /// so two instances never share one.
    /// </summary>
    public Random Random { get; }
    /// <summary>
    /// A public mutable field rather than a get-only property, so callers can write to it directly.
    /// The constructor never sets it, so it starts at 0.
    /// </summary>
    public float BotStateDebugTimer;

    /// <summary>
    /// Uses maxBots only to size the arrays it allocates. Passed-in arrays are stored without a
    /// length check, so the caller must supply arrays that cover every index the count can reach.
    /// Arguments must follow this parameter order exactly: many neighbouring parameters share a
    /// type, so a swapped pair would still compile and silently mix up per-bot fields.
    /// </summary>
    public CollectorMovementData(
        Faction faction,
        string debugPrefix,
        string debugName,
        int maxBots,
        Func<int> getCount,
        Func<int, BotEntityBase?> getEntity,
        CollectorOperation resolveObstacleCollision,
        CollectorOperation resolveStarCapture,
        CollectorOperation resolveWorldAndStaticCollisions,
        CollectorNearbyQuery getNearbySameFactionBots,
        CollectorNearbyQuery getNearbyOpposingFactionBots,
        CollectorPositionOperation moveSpatialRegistration,
        CollectorPositionOperation moveChunkRegistration,
        float[] x,
        float[] y,
        float[] vx,
        float[] vy,
        float[] width,
        float[] height,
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
        float[] retargetDelay,
        bool[] waitingToRetarget,
        bool[] isMoving,
        bool[] isTurning,
        byte[] renderFrameIndex,
        byte[] desiredFrameIndex,
        float[] turnStepAccumulator,
        int[] lastRenderTerrainLevel,
        float[] terrainBounceTimer,
        float[] refinerySearchCooldown,
        float[] refineryQueueRecheckTimer,
        long[] refineryQueueTicket,
        float[] refineryExitDirectionX,
        float[] refineryExitDirectionY,
        float[] refineryExitDistanceRemaining,
        bool[] hasReachedRefineryApproach,
        float[] harvestReturnX,
        float[] harvestReturnY,
        bool[] hasHarvestReturnLocation,
        bool[] hasReachedReturnField,
        bool[] isLevel1Pathfinding,
        float[] level1PathDistanceRemaining,
        float[] level1PathDirectionX,
        float[] level1PathDirectionY,
        byte[] level1PathAttempt,
        byte[] level1PathBaseDirection,
        byte[] level1PathCurrentDirection,
        byte[] level1PathDash,
        bool[] isLevel2Pathfinding,
        sbyte[] level2BoundarySide,
        bool[] isLevel3Pathfinding,
        float[] level3TargetX,
        float[] level3TargetY,
        float[] pushDX,
        float[] pushDY,
        float[] pushTimeRemaining,
        bool[] isBeingPushed,
        bool[] pushFromPlacement)
    {
        Faction = faction;
        DebugPrefix = debugPrefix;
        DebugName = debugName;
        GetCount = getCount;
        GetEntity = getEntity;
        ResolveObstacleCollision = resolveObstacleCollision;
        ResolveStarCapture = resolveStarCapture;
        ResolveWorldAndStaticCollisions = resolveWorldAndStaticCollisions;
        GetNearbySameFactionBots = getNearbySameFactionBots;
        GetNearbyOpposingFactionBots = getNearbyOpposingFactionBots;
        MoveSpatialRegistration = moveSpatialRegistration;
        MoveChunkRegistration = moveChunkRegistration;
        // Each assignment keeps the caller's array reference rather than a copy, so the owning
        // pool and the movement code edit the same elements.
        X = x;
        Y = y;
        VX = vx;
        VY = vy;
        Width = width;
        Height = height;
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
        RetargetDelay = retargetDelay;
        WaitingToRetarget = waitingToRetarget;
        IsMoving = isMoving;
        IsTurning = isTurning;
        RenderFrameIndex = renderFrameIndex;
        DesiredFrameIndex = desiredFrameIndex;
        TurnStepAccumulator = turnStepAccumulator;
        LastRenderTerrainLevel = lastRenderTerrainLevel;
        TerrainBounceTimer = terrainBounceTimer;
        RefinerySearchCooldown = refinerySearchCooldown;
        RefineryQueueRecheckTimer = refineryQueueRecheckTimer;
        RefineryQueueTicket = refineryQueueTicket;
        RefineryExitDirectionX = refineryExitDirectionX;
        RefineryExitDirectionY = refineryExitDirectionY;
        RefineryExitDistanceRemaining = refineryExitDistanceRemaining;
        HasReachedRefineryApproach = hasReachedRefineryApproach;
        HarvestReturnX = harvestReturnX;
        HarvestReturnY = harvestReturnY;
        HasHarvestReturnLocation = hasHarvestReturnLocation;
        HasReachedReturnField = hasReachedReturnField;
        IsLevel1Pathfinding = isLevel1Pathfinding;
        Level1PathDistanceRemaining = level1PathDistanceRemaining;
        Level1PathDirectionX = level1PathDirectionX;
        Level1PathDirectionY = level1PathDirectionY;
        Level1PathAttempt = level1PathAttempt;
        Level1PathBaseDirection = level1PathBaseDirection;
        Level1PathCurrentDirection = level1PathCurrentDirection;
        Level1PathDash = level1PathDash;
        IsLevel2Pathfinding = isLevel2Pathfinding;
        Level2BoundarySide = level2BoundarySide;
        IsLevel3Pathfinding = isLevel3Pathfinding;
        Level3TargetX = level3TargetX;
        Level3TargetY = level3TargetY;
        PushDX = pushDX;
        PushDY = pushDY;
        PushTimeRemaining = pushTimeRemaining;
        IsBeingPushed = isBeingPushed;
        PushFromPlacement = pushFromPlacement;
        // From here the arrays are new, with one element per possible bot. A maxBots of zero gives
        // empty arrays, and a negative value makes array creation throw.
        IsLevel4Pathfinding = new bool[maxBots];
        Level4TargetX = new float[maxBots];
        Level4TargetY = new float[maxBots];
        Level4RotationOffset = new byte[maxBots];
        NextX = new float[maxBots];
        NextY = new float[maxBots];
        StuckTurnAnchorX = new float[maxBots];
        StuckTurnAnchorY = new float[maxBots];
        StuckTurnTime = new float[maxBots];
        StuckTurnTracking = new bool[maxBots];
        RefineryApproachAnchorX = new float[maxBots];
        RefineryApproachAnchorY = new float[maxBots];
        RefineryApproachBlockedTime = new float[maxBots];
        RefineryApproachTracking = new bool[maxBots];
        MovedByLocalSeparation = new bool[maxBots];
        MovedByPlacementPush = new bool[maxBots];
        // Created last, after all arrays; it is not passed in, so callers cannot supply a seeded
        // generator.
        Random = new Random();
    }
}
