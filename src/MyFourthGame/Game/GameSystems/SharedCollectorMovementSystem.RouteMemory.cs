/*
 * Keeps per-bot route memory for harvesters and uses it to judge candidate move directions: recent
 * direction decisions, a ring of known bad spots, and a ring of sharp-turn spots that may later
 * become bad spots. A journey is opened or restarted by EnsureLevelXRouteJourney, and the
 * recording methods ignore bots without an active journey, so that call must come first for each
 * bot. Turn spots collect signed turns until enough turning in one place, or a world-edge failure,
 * promotes nearby candidates into the bad-spot ring. Bad spots then steer direction checks away,
 * and failed decisions make the direction chooser rotate to other headings. Everything works on
 * the 24-way direction ring and on state shared through static dictionaries.
 */
using System;
using System.Collections.Generic;
using MyFourthGame.Engine.Configuration;
using OpenTK.Mathematics;

namespace MyFourthGame.Game.GameSystems;

public static partial class SharedCollectorMovementSystem
{
    /// <summary>
    /// Not read or written anywhere in this class; the -1 start value is the only thing set here.
    /// </summary>
    private static long _tempLevelXPathfindingLastReportInterval = -1;
    /// <summary>
    /// Every dictionary below is keyed by the movement data instance, so each collection of bots
    /// gets its own state, and each array inside is indexed by bot id.
    /// </summary>
    private static readonly Dictionary<CollectorMovementData, float[]> TempBotVisionTimers = new();
    private static readonly Dictionary<CollectorMovementData, float[]> LevelXPathfindingUpdateTimers = new();
    private static readonly Dictionary<CollectorMovementData, LevelXStaticCollisionState> LevelXStaticCollisionStates = new();
    private static readonly Dictionary<CollectorMovementData, MovementBlockKind[]> TempMovementBlockKinds = new();
    /// <summary>
    /// Holds the breadcrumb and turn-candidate rings plus the decision ring that the Level6 and
    /// LevelX methods below read and write.
    /// </summary>
    private static readonly Dictionary<CollectorMovementData, LevelXRouteMemory> LevelXRouteMemories = new();
    private static readonly Dictionary<CollectorMovementData, Level6RouteMemory> Level6RouteMemories = new();
    private static readonly Dictionary<CollectorMovementData, LevelXLocalReleaseCycleState> LevelXLocalReleaseCycleStates = new();

    /// <summary>
    /// Parallel per-bot arrays sized by maxBots, so a bot id must be below that size when used as
    /// an index.
    /// </summary>
    private sealed class LevelXStaticCollisionState
    {
        public readonly float[] DistanceRemaining;
        public readonly float[] DirectionX;
        public readonly float[] DirectionY;
        public readonly bool[] HasDirection;
        public readonly bool[] CheckedThisStep;

        public LevelXStaticCollisionState(int maxBots)
        {
            DistanceRemaining = new float[maxBots];
            DirectionX = new float[maxBots];
            DirectionY = new float[maxBots];
            HasDirection = new bool[maxBots];
            CheckedThisStep = new bool[maxBots];
        }
    }

    /// <summary>
    /// One slot per bot in each parallel array, all zero or false until written, with ReleaseCount
    /// limited to a byte range.
    /// </summary>
    private sealed class LevelXLocalReleaseCycleState
    {
        public readonly float[] AnchorX;
        public readonly float[] AnchorY;
        public readonly float[] AnchorTargetDistance;
        public readonly byte[] ReleaseCount;
        public readonly bool[] Tracking;

        public LevelXLocalReleaseCycleState(int maxBots)
        {
            AnchorX = new float[maxBots];
            AnchorY = new float[maxBots];
            AnchorTargetDistance = new float[maxBots];
            ReleaseCount = new byte[maxBots];
            Tracking = new bool[maxBots];
        }
    }

    /// <summary>
    /// Breadcrumb and potentially-bad-area storage are fixed rings of 150 entries per bot: the
    /// write index wraps with modulo 150, and the count stops at 150 so the oldest entry is
    /// overwritten once full.
    /// </summary>
    private sealed class LevelXRouteMemory
    {
        public readonly bool[] HasWake;
        public readonly float[,] BreadcrumbX;
        public readonly float[,] BreadcrumbY;
        public readonly byte[,] BreadcrumbBacktrackCount;
        public readonly uint[,] BreadcrumbInvalidDirections;
        public readonly int[] BreadcrumbCount;
        public readonly int[] BreadcrumbWriteIndex;
        public readonly float[,] PotentiallyBadAreaX;
        public readonly float[,] PotentiallyBadAreaY;
        public readonly sbyte[,] PotentiallyBadAreaTurn;
        public readonly int[] PotentiallyBadAreaCount;
        public readonly int[] PotentiallyBadAreaWriteIndex;
        public readonly float[] BreadcrumbCaptureX;
        public readonly float[] BreadcrumbCaptureY;
        public readonly uint[] Level2InvalidDirectionMask;
        public readonly int[] Level2BranchStartWriteIndex;
        public readonly float[] Level2BranchStartX;
        public readonly float[] Level2BranchStartY;
        public readonly bool[] Level2BranchTracking;
        public readonly bool[] JourneyActive;
        public readonly float[] JourneyTargetX;
        public readonly float[] JourneyTargetY;
        public readonly float[] JourneyArrivalDistance;
        public readonly NavigationPurpose[] JourneyPurpose;
        public readonly byte[] Level4ControllerMode;
        public readonly float[] ReverseRecoveryStartTargetDistance;
        public readonly float[,] DecisionX;
        public readonly float[,] DecisionY;
        public readonly byte[,] DecisionDirection;
        public readonly int[] DecisionCount;
        public readonly int[] DecisionWriteIndex;

        public LevelXRouteMemory(int maxBots)
        {
            HasWake = new bool[maxBots];
            // Breadcrumbs hold the bad spots written by RecordLevel6BadArea, and
            // IsLevel6DirectionTowardBadArea compares directions against them.
            BreadcrumbX = new float[maxBots, 150];
            BreadcrumbY = new float[maxBots, 150];
            BreadcrumbBacktrackCount = new byte[maxBots, 150];
            // The backtrack count and invalid-direction mask of a slot are zeroed whenever that
            // slot is rewritten, so stale flags never carry over to a new spot.
            BreadcrumbInvalidDirections = new uint[maxBots, 150];
            BreadcrumbCount = new int[maxBots];
            BreadcrumbWriteIndex = new int[maxBots];
            PotentiallyBadAreaX = new float[maxBots, 150];
            PotentiallyBadAreaY = new float[maxBots, 150];
            // Stores the accumulated signed turn for each candidate, clamped to -12..12 so it
            // always fits in an sbyte.
            PotentiallyBadAreaTurn = new sbyte[maxBots, 150];
            PotentiallyBadAreaCount = new int[maxBots];
            PotentiallyBadAreaWriteIndex = new int[maxBots];
            BreadcrumbCaptureX = new float[maxBots];
            BreadcrumbCaptureY = new float[maxBots];
            Level2InvalidDirectionMask = new uint[maxBots];
            Level2BranchStartWriteIndex = new int[maxBots];
            Level2BranchStartX = new float[maxBots];
            Level2BranchStartY = new float[maxBots];
            Level2BranchTracking = new bool[maxBots];
            JourneyActive = new bool[maxBots];
            JourneyTargetX = new float[maxBots];
            JourneyTargetY = new float[maxBots];
            JourneyArrivalDistance = new float[maxBots];
            JourneyPurpose = new NavigationPurpose[maxBots];
            Level4ControllerMode = new byte[maxBots];
            ReverseRecoveryStartTargetDistance = new float[maxBots];
            // The decision ring uses its own capacity constant, separate from the fixed 150 of the
            // other rings.
            DecisionX = new float[maxBots, LEVELX_ROUTE_DECISION_CAPACITY];
            DecisionY = new float[maxBots, LEVELX_ROUTE_DECISION_CAPACITY];
            DecisionDirection = new byte[maxBots, LEVELX_ROUTE_DECISION_CAPACITY];
            DecisionCount = new int[maxBots];
            DecisionWriteIndex = new int[maxBots];
        }
    }

    /// <summary>
    /// Per-bot arrays for Level6 routes, all starting at zero, false or null.
    /// </summary>
    private sealed class Level6RouteMemory
    {
        public readonly long[][] RouteCells;
        public readonly int[] RouteCounts;
        public readonly int[] RouteWriteIndices;
        public readonly float[] TargetX;
        public readonly float[] TargetY;
        public readonly bool[] HasTarget;
        public readonly float[] RetryCheckpointDistances;
        public readonly float[] PreviousDirectionX;
        public readonly float[] PreviousDirectionY;
        public readonly bool[] HasPreviousDirection;
        public readonly byte[] LocalReversalCounts;
        public readonly float[] BestTargetDistances;
        public readonly float[] ProgressWatchdogElapsed;
        public readonly sbyte[] FailedBoundarySides;
        public readonly float[] FailedTargetX;
        public readonly float[] FailedTargetY;
        public readonly bool[] HasFailedBoundarySide;

        public Level6RouteMemory(int maxBots)
        {
            // Only the outer jagged array is allocated here, so each bot's RouteCells entry stays
            // null until something assigns it an array.
            RouteCells = new long[maxBots][];
            RouteCounts = new int[maxBots];
            RouteWriteIndices = new int[maxBots];
            TargetX = new float[maxBots];
            TargetY = new float[maxBots];
            HasTarget = new bool[maxBots];
            RetryCheckpointDistances = new float[maxBots];
            PreviousDirectionX = new float[maxBots];
            PreviousDirectionY = new float[maxBots];
            HasPreviousDirection = new bool[maxBots];
            LocalReversalCounts = new byte[maxBots];
            BestTargetDistances = new float[maxBots];
            ProgressWatchdogElapsed = new float[maxBots];
            FailedBoundarySides = new sbyte[maxBots];
            FailedTargetX = new float[maxBots];
            FailedTargetY = new float[maxBots];
            HasFailedBoundarySide = new bool[maxBots];
        }
    }

    /// <summary>
    /// Projects one step of base speed along the normalised direction and reports whether the bot's
    /// box would leave the world. For example, a speed of 100 with dt 0.02 gives a 2-unit step, so
    /// a bot at x=0 heading left would reach x=-2 and be blocked.
    /// </summary>
    private static bool IsLevelXDestinationStepBlockedByWorldBounds(
        CollectorMovementData data,
        int botId,
        float worldX,
        float worldY,
        float directionX,
        float directionY,
        float dt)
    {
        float directionMagnitude = directionX * directionX + directionY * directionY;
        // A zero or near-zero direction cannot be normalised, so it is treated as not blocked
        // instead of dividing by zero.
        if (directionMagnitude <= 0.00000001f)
        {
            return false;
        }

        float normalizer = 1.0f / MathF.Sqrt(directionMagnitude);
        float distanceBeforeStep = Settings.Current.Units.BaseMovementSpeed * dt;
        float nextWorldX = worldX + directionX * normalizer * distanceBeforeStep;
        float nextWorldY = worldY + directionY * normalizer * distanceBeforeStep;

        // Position is the box's low corner, so the right and bottom edges add Width and Height
        // before comparing with the world size.
        return nextWorldX < 0f
            || nextWorldY < 0f
            || nextWorldX + data.Width[botId] > TerrainSystem.WorldWidth
            || nextWorldY + data.Height[botId] > TerrainSystem.WorldHeight;
    }

    /// <summary>
    /// Order matters: harvest states decide first, and a target counts as ResourceTarget only when
    /// no harvest state matched and the star index is non-negative. Waiting and unloading map to
    /// the same purpose as returning, so a harvester queued at a refinery keeps its journey memory.
    /// </summary>
    private static NavigationPurpose GetLevelXNavigationPurpose(CollectorMovementData data, int botId)
    {
        if (data.HarvestState[botId] == HarvesterState.ReturningToRefinery
            || data.HarvestState[botId] == HarvesterState.WaitingForRefinery
            || data.HarvestState[botId] == HarvesterState.Unloading)
        {
            return NavigationPurpose.RefineryDelivery;
        }
        if (data.HarvestState[botId] == HarvesterState.ReturningToField)
        {
            return NavigationPurpose.HarvestFieldReturn;
        }
        if (data.HarvestState[botId] == HarvesterState.LeavingRefinery)
        {
            return NavigationPurpose.RefineryExit;
        }
        if (data.HasTarget[botId] && data.TargetStarIndex[botId] >= 0)
        {
            return NavigationPurpose.ResourceTarget;
        }
        return NavigationPurpose.LocalTraffic;
    }

    /// <summary>
    /// Starts a journey on the first call and wipes route memory when the target moves more than 16
    /// units or the purpose changes. For example, an old target of (100,100) and a new one of
    /// (110,110) give 100+100=200, below 256, so the memory is kept.
    /// </summary>
    private static void EnsureLevelXRouteJourney(
        CollectorMovementData data,
        int botId,
        float targetX,
        float targetY,
        float arrivalDistance)
    {
        LevelXRouteMemory memory = GetLevelXRouteMemory(data);
        NavigationPurpose purpose = GetLevelXNavigationPurpose(data, botId);
        float dx = targetX - memory.JourneyTargetX[botId];
        float dy = targetY - memory.JourneyTargetY[botId];
        bool materiallyDifferentTarget = dx * dx + dy * dy > 16f * 16f;
        bool differentLogicalPurpose = memory.JourneyPurpose[botId] != purpose;
        // A journey that is not yet active is only switched on, with no clearing; after that, the
        // stored target and purpose always take the new values.
        if (!memory.JourneyActive[botId])
        {
            memory.JourneyActive[botId] = true;
        }
        else if (materiallyDifferentTarget || differentLogicalPurpose)
        {
            // Resets counts and write indices instead of clearing the arrays, because the rings
            // read only entries below their count, so old data is simply ignored.
            memory.HasWake[botId] = false;
            memory.BreadcrumbCount[botId] = 0;
            memory.BreadcrumbWriteIndex[botId] = 0;
            memory.PotentiallyBadAreaCount[botId] = 0;
            memory.PotentiallyBadAreaWriteIndex[botId] = 0;
            memory.BreadcrumbCaptureX[botId] = 0f;
            memory.BreadcrumbCaptureY[botId] = 0f;
            memory.Level2InvalidDirectionMask[botId] = 0;
            memory.Level2BranchStartWriteIndex[botId] = 0;
            memory.Level2BranchStartX[botId] = 0f;
            memory.Level2BranchStartY[botId] = 0f;
            memory.Level2BranchTracking[botId] = false;
            memory.DecisionCount[botId] = 0;
            memory.DecisionWriteIndex[botId] = 0;
            memory.Level4ControllerMode[botId] = 0;
        }

        memory.JourneyTargetX[botId] = targetX;
        memory.JourneyTargetY[botId] = targetY;
        memory.JourneyArrivalDistance[botId] = arrivalDistance;
        memory.JourneyPurpose[botId] = purpose;
    }

    /// <summary>
    /// Adds a bad spot to the breadcrumb ring unless one already lies within 48 units, which stops
    /// repeated failures in one place from filling the 150 slots.
    /// </summary>
    private static void RecordLevel6BadArea(CollectorMovementData data, int botId, float worldX, float worldY)
    {
        if ((byte)GetFactionPathfindingLevel(data) < 6)
        {
            return;
        }

        LevelXRouteMemory memory = GetLevelXRouteMemory(data);
        if (!memory.JourneyActive[botId])
        {
            return;
        }

        const float cooldownDistance = 48f;
        int count = memory.BreadcrumbCount[botId];
        // Until the ring first fills, the oldest entry is at slot 0; after that it sits at the
        // write index, which is the next slot to be overwritten.
        int oldestOffset = count < 150 ? 0 : memory.BreadcrumbWriteIndex[botId];
        float cooldownSquared = cooldownDistance * cooldownDistance;
        for (int offset = 0; offset < count; offset++)
        {
            int candidateIndex = (oldestOffset + offset) % 150;
            float deltaX = worldX - memory.BreadcrumbX[botId, candidateIndex];
            float deltaY = worldY - memory.BreadcrumbY[botId, candidateIndex];
            if (deltaX * deltaX + deltaY * deltaY <= cooldownSquared)
            {
                return;
            }
        }

        int writeIndex = memory.BreadcrumbWriteIndex[botId];
        memory.BreadcrumbX[botId, writeIndex] = worldX;
        memory.BreadcrumbY[botId, writeIndex] = worldY;
        memory.BreadcrumbBacktrackCount[botId, writeIndex] = 0;
        memory.BreadcrumbInvalidDirections[botId, writeIndex] = 0;
        memory.BreadcrumbWriteIndex[botId] = (writeIndex + 1) % 150;
        // Once the count reaches 150 it stays there, and each new write replaces the oldest spot.
        memory.BreadcrumbCount[botId] = Math.Min(count + 1, 150);
        memory.HasWake[botId] = true;
    }

    /// <summary>
    /// A world-edge failure counts as proof right away: the current spot is recorded first, then
    /// the turn candidates near it are promoted and the candidate ring is cleared.
    /// </summary>
    private static void RecordLevel6WorldEdgeBadArea(
        CollectorMovementData data,
        int botId,
        float worldX,
        float worldY,
        byte failedDirection)
    {
        if ((byte)GetFactionPathfindingLevel(data) < 6)
        {
            return;
        }
        if (!GetLevelXRouteMemory(data).JourneyActive[botId])
        {
            return;
        }

        RecordLevel6BadArea(data, botId, worldX, worldY);
        PromoteAndClearLevel6PotentiallyBadAreas(data, botId, worldX, worldY);
    }

    /// <summary>
    /// Records a dead end only when the failed heading and the headings six steps to either side
    /// are all closed while the heading twelve steps round, behind the bot on the 24-step ring, is
    /// still open.
    /// </summary>
    private static void TryRecordLevel6DeadEndArea(
        CollectorMovementData data,
        int botId,
        float worldX,
        float worldY,
        byte failedDirection)
    {
        if ((byte)GetFactionPathfindingLevel(data) < 6)
        {
            return;
        }

        // Taking the value modulo 24 keeps an out-of-range input on the ring before the side and
        // back headings are derived from it.
        byte normalizedFailedDirection = (byte)(failedDirection % 24);
        byte leftBoundaryCrossing = WrapTwentyFourWayDirection(normalizedFailedDirection - 6);
        byte rightBoundaryCrossing = WrapTwentyFourWayDirection(normalizedFailedDirection + 6);
        byte backBoundaryCrossing = WrapTwentyFourWayDirection(normalizedFailedDirection + 12);
        bool failedBoundaryClosed = !IsLevel2BoundaryDirectionOpen(data, botId, worldX, worldY, normalizedFailedDirection);
        bool leftBoundaryClosed = !IsLevel2BoundaryDirectionOpen(data, botId, worldX, worldY, leftBoundaryCrossing);
        bool rightBoundaryClosed = !IsLevel2BoundaryDirectionOpen(data, botId, worldX, worldY, rightBoundaryCrossing);
        bool backBoundaryOpen = IsLevel2BoundaryDirectionOpen(data, botId, worldX, worldY, backBoundaryCrossing);
        if (!failedBoundaryClosed || !leftBoundaryClosed || !rightBoundaryClosed || !backBoundaryOpen)
        {
            return;
        }

        RecordLevel6BadArea(data, botId, worldX, worldY);
    }

    /// <summary>
    /// Promotes every turn candidate within 120 units of the origin into the bad-spot ring, then
    /// empties the candidate ring, far candidates included. The return value counts promotion
    /// attempts, so it also counts candidates that RecordLevel6BadArea skipped for lying within 48
    /// units of an existing spot.
    /// </summary>
    private static int PromoteAndClearLevel6PotentiallyBadAreas(
        CollectorMovementData data,
        int botId,
        float originBAX,
        float originBAY)
    {
        LevelXRouteMemory memory = GetLevelXRouteMemory(data);
        int count = memory.PotentiallyBadAreaCount[botId];
        if (count <= 0)
        {
            return 0;
        }

        int oldestOffset = count < 150 ? 0 : memory.PotentiallyBadAreaWriteIndex[botId];
        float divergentRadius = 120f;
        float divergentRadiusSquared = divergentRadius * divergentRadius;
        int promotedCandidateCount = 0;
        for (int offset = 0; offset < count; offset++)
        {
            int index = (oldestOffset + offset) % 150;
            float candidateX = memory.PotentiallyBadAreaX[botId, index];
            float candidateY = memory.PotentiallyBadAreaY[botId, index];
            float deltaBX = candidateX - originBAX;
            float deltaBY = candidateY - originBAY;
            // The negated greater-than means a candidate exactly 120 units away is still promoted.
            if (!(deltaBX * deltaBX + deltaBY * deltaBY > divergentRadiusSquared))
            {
                RecordLevel6BadArea(data, botId, candidateX, candidateY);
                promotedCandidateCount++;
            }
        }

        memory.PotentiallyBadAreaCount[botId] = 0;
        memory.PotentiallyBadAreaWriteIndex[botId] = 0;
        return promotedCandidateCount;
    }

    /// <summary>
    /// Turns smaller than six steps are ignored. A larger turn joins the nearest candidate within
    /// 144 units, or starts a new one, and promotion happens when the summed turn in that area
    /// reaches 12.
    /// </summary>
    private static void RecordLevel6PotentiallyBadAreaTurn(
        CollectorMovementData data,
        int botId,
        float worldX,
        float worldY,
        byte previousDirection,
        byte selectedDirection)
    {
        if ((byte)GetFactionPathfindingLevel(data) < 6)
        {
            return;
        }

        LevelXRouteMemory memory = GetLevelXRouteMemory(data);
        if (!memory.JourneyActive[botId])
        {
            return;
        }

        int signedTurn = GetSignedTwentyFourWayTurn(previousDirection, selectedDirection);
        if (Math.Abs(signedTurn) < 6)
        {
            return;
        }

        const int promotionTurn = 12;
        int count = memory.PotentiallyBadAreaCount[botId];
        int oldestOffset = count < 150 ? 0 : memory.PotentiallyBadAreaWriteIndex[botId];
        float groupingRadius = 144f;
        float groupingRadiusSquared = groupingRadius * groupingRadius;
        int existingIndex = -1;
        float existingDistanceSquared = float.MaxValue;
        // Picks the closest candidate inside the grouping radius, not the first one found, so
        // nearby clusters do not merge in scan order.
        for (int offset = 0; offset < count; offset++)
        {
            int index = (oldestOffset + offset) % 150;
            float deltaX = worldX - memory.PotentiallyBadAreaX[botId, index];
            float deltaY = worldY - memory.PotentiallyBadAreaY[botId, index];
            float distanceSquared = deltaX * deltaX + deltaY * deltaY;
            if (distanceSquared <= groupingRadiusSquared && distanceSquared < existingDistanceSquared)
            {
                existingIndex = index;
                existingDistanceSquared = distanceSquared;
            }
        }

        if (existingIndex < 0)
        {
            int writeIndex = memory.PotentiallyBadAreaWriteIndex[botId];
            memory.PotentiallyBadAreaX[botId, writeIndex] = worldX;
            memory.PotentiallyBadAreaY[botId, writeIndex] = worldY;
            memory.PotentiallyBadAreaTurn[botId, writeIndex] = (sbyte)signedTurn;
            memory.PotentiallyBadAreaWriteIndex[botId] = (writeIndex + 1) % 150;
            memory.PotentiallyBadAreaCount[botId] = Math.Min(count + 1, 150);
            return;
        }

        // Turns keep their sign, so opposite turns cancel: 7 then -7 sums to 0, while 7 then 6
        // sums to 13, which is clamped to 12 and triggers promotion.
        int aggregateTurn = memory.PotentiallyBadAreaTurn[botId, existingIndex] + signedTurn;
        aggregateTurn = Math.Clamp(aggregateTurn, -12, promotionTurn);
        memory.PotentiallyBadAreaTurn[botId, existingIndex] = (sbyte)aggregateTurn;
        if (Math.Abs(aggregateTurn) < promotionTurn)
        {
            return;
        }

        // The bot's current position is what gets recorded as the bad spot, not the position
        // stored with the matched candidate.
        RecordLevel6BadArea(data, botId, worldX, worldY);
        PromoteAndClearLevel6PotentiallyBadAreas(data, botId, worldX, worldY);
    }

    /// <summary>
    /// Flags a direction as heading toward a bad spot if any spot within 640 units lies on the same
    /// side along the axis where that spot's offset is largest. For example, a spot at offset
    /// (100,-300) makes Y the main axis, so a candidate with a Y component of -0.5 is flagged.
    /// </summary>
    private static bool IsLevel6DirectionTowardBadArea(
        CollectorMovementData data,
        int botId,
        float worldX,
        float worldY,
        byte direction)
    {
        if ((byte)GetFactionPathfindingLevel(data) < 6)
        {
            return false;
        }

        LevelXRouteMemory memory = GetLevelXRouteMemory(data);
        int count = memory.BreadcrumbCount[botId];
        if (!memory.JourneyActive[botId] || count <= 0)
        {
            return false;
        }

        GetTwentyFourWayDirection(direction, out float candidateX, out float candidateY);
        int oldestOffset = count < 150 ? 0 : memory.BreadcrumbWriteIndex[botId];
        const float lookAheadDistance = 640f;
        float lookAheadSquared = lookAheadDistance * lookAheadDistance;
        const float dotThreshold = 0.0001f;
        for (int offset = 0; offset < count; offset++)
        {
            int breadcrumbIndex = (oldestOffset + offset) % 150;
            float breadcrumbX = memory.BreadcrumbX[botId, breadcrumbIndex];
            float breadcrumbY = memory.BreadcrumbY[botId, breadcrumbIndex];
            float toX = breadcrumbX - worldX;
            float toY = breadcrumbY - worldY;
            float lengthSquared = toX * toX + toY * toY;
            // A spot at the bot's own position has no direction, so it is skipped, along with
            // spots beyond the look-ahead range.
            if (lengthSquared > lookAheadSquared || lengthSquared <= 0.00000001f)
            {
                continue;
            }

            // When the X and Y offsets are equal in size, the Y axis is used.
            float dominantLength = MathF.Abs(toY) >= MathF.Abs(toX) ? toY : toX;
            float dominantCandidate = MathF.Abs(toY) >= MathF.Abs(toX) ? candidateY : candidateX;
            // Components inside the tiny threshold count as perpendicular, so a direction that
            // only runs sideways to a spot is never flagged by it.
            if ((dominantLength < 0f && dominantCandidate < -dotThreshold)
                || (dominantLength > 0f && dominantCandidate > dotThreshold))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Stores the chosen direction at this spot in the decision ring, then runs the dead-end check
    /// for that same direction and spot.
    /// </summary>
    private static void RecordLevelXRouteDecision(
        CollectorMovementData data,
        int botId,
        float worldX,
        float worldY,
        byte direction)
    {
        LevelXRouteMemory memory = GetLevelXRouteMemory(data);
        if (!memory.JourneyActive[botId])
        {
            return;
        }

        int writeIndex = memory.DecisionWriteIndex[botId];
        memory.DecisionX[botId, writeIndex] = worldX;
        memory.DecisionY[botId, writeIndex] = worldY;
        memory.DecisionDirection[botId, writeIndex] = (byte)(direction % 24);
        memory.DecisionWriteIndex[botId] = (writeIndex + 1) % LEVELX_ROUTE_DECISION_CAPACITY;
        memory.DecisionCount[botId] = Math.Min(
            memory.DecisionCount[botId] + 1,
            LEVELX_ROUTE_DECISION_CAPACITY);
        TryRecordLevel6DeadEndArea(data, botId, worldX, worldY, direction);
    }

    /// <summary>
    /// Any recorded decision with the same direction within 48 units counts as failed; the scan
    /// goes from newest to oldest and stops at the first match.
    /// </summary>
    private static bool HasLevelXRouteDecisionFailed(
        CollectorMovementData data,
        int botId,
        float worldX,
        float worldY,
        byte direction)
    {
        LevelXRouteMemory memory = GetLevelXRouteMemory(data);
        if (!memory.JourneyActive[botId])
        {
            return false;
        }

        int count = memory.DecisionCount[botId];
        int oldestOffset = count < LEVELX_ROUTE_DECISION_CAPACITY ? 0 : memory.DecisionWriteIndex[botId];
        const float HitRadius2 = 48f * 48f;
        byte normalizedDirection = (byte)(direction % 24);
        for (int offset = count - 1; offset >= 0; offset--)
        {
            int index = (oldestOffset + offset) % LEVELX_ROUTE_DECISION_CAPACITY;
            if (memory.DecisionDirection[botId, index] != normalizedDirection)
            {
                continue;
            }

            float dx = worldX - memory.DecisionX[botId, index];
            float dy = worldY - memory.DecisionY[botId, index];
            if (dx * dx + dy * dy <= HitRadius2)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Keeps the first direction unless it already failed here, then steps away from it one step at
    /// a time to one randomly chosen side. Starting from 5 with side -1, it tries 4, 3 and so on,
    /// wrapping round the ring, so all 23 other directions are tried once.
    /// </summary>
    private static byte ChooseLevel1UnfailedDirection(
        CollectorMovementData data,
        int botId,
        float worldX,
        float worldY,
        byte firstDirection)
    {
        if (!HasLevelXRouteDecisionFailed(data, botId, worldX, worldY, firstDirection))
        {
            return firstDirection;
        }

        // Explore fixed offsets in a random left/right order
        int direction = data.Random.Next(0, 2) == 0 ? -1 : 1;
        for (int offset = 1; offset < 24; offset++)
        {
            byte candidate = WrapTwentyFourWayDirection(firstDirection + direction * offset);
            if (!HasLevelXRouteDecisionFailed(data, botId, worldX, worldY, candidate))
            {
                return candidate;
            }
        }

        // When every direction has failed at this spot, the original direction is returned instead
        // of nothing.
        return firstDirection;
    }

    /// <summary>
    /// Labels for the kinds of pathfinding moments, backed by a byte.
    /// </summary>
    private enum PathfindingEvent : byte
    {
        StartBlocked,
        Update,
        Blocked,
        StartRefinery,
        None
    }

    /// <summary>
    /// Says what stopped a movement step; None means nothing did.
    /// </summary>
    private enum MovementBlockKind : byte
    {
        None,
        Collector,
        WorldBounds,
        Terrain,
        StaticEnvironment,
        Player
    }

    /// <summary>
    /// Outcome of one movement attempt.
    /// </summary>
    private enum MovementResult : byte
    {
        Moving,
        Turning,
        Arrived,
        Blocked,
        InProgress = Moving,
        Progressed = Moving
    }

    /// <summary>
    /// Logical navigation jobs.
    /// </summary>
    private enum NavigationPurpose : byte
    {
        /// <summary>
        /// GetLevelXNavigationPurpose never returns None, so None appears only as the zero value in
        /// freshly allocated JourneyPurpose arrays.
        /// </summary>
        None,
        ResourceTarget,
        RefineryDelivery,
        HarvestFieldReturn,
        RefineryExit,
        BaseReturn,
        RepairBay,
        CombatMovement,
        CombatPursuit,
        CombatRetreat,
        Patrol,
        Escort,
        LocalTraffic
    }
}
