/*
 * Advances one collector per call toward a destination and writes the result into NextX/NextY, not
 * X/Y, returning Arrived, Turning, Moving or Blocked. MoveTowardsDestination can set up a route
 * journey first, then runs the timed core. If the core reports Blocked because of world bounds,
 * terrain, static environment or the player, it hands over to BeginBlockedPathfinding. The core
 * turns the bot first, scales speed by acceleration, terrain, steering and arrival slowdown, then
 * tests world bounds, a throttled static corridor, the player and collector personal space before
 * committing the step. Per-faction scratch arrays live in dictionaries keyed by the
 * CollectorMovementData instance, and collectors that block each other are moved by writing into
 * the blocker's Push fields.
 */
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Game.GameObjects;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace MyFourthGame.Game.GameSystems
{
    public static partial class SharedCollectorMovementSystem
    {
        /// <summary>
        /// Scans one faction's nearby list for collectors that block a move from the current to the
        /// candidate position, and keeps the one whose center is nearest the candidate center in
        /// the ref outputs. The ref values carry over between calls, so repeated calls for the same
        /// and the opposing faction with a shared closestDistanceSquared end with the overall
        /// nearest blocker. If closestDistanceSquared starts at zero, nothing can ever be chosen.
        /// </summary>
        private static void FindNearestFactionPersonalSpaceBlocker(
        CollectorMovementData data,
        CollectorMovementData otherData,
        int botId,
        bool sameFaction,
        List<int> nearby,
        float currentX,
        float currentY,
        float candidateX,
        float candidateY,
        float personalSpace,
        ref CollectorMovementData blockingData,
        ref int blockingBotId,
        ref float closestDistanceSquared)
            {
                // A null or empty list leaves the ref outputs untouched, so a best blocker found
                // in another faction's list survives.
                if (nearby == null || nearby.Count == 0)
                {
                    return;
                }

                // Ids from the nearby list are checked against this count before any otherData
                // array is indexed.
                int otherCount = otherData.GetCount();

                FloatRect currentBounds = CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                    currentX,
                    currentY,
                    data.Width[botId],
                    data.Height[botId]);

                FloatRect candidateBounds = CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                    candidateX,
                    candidateY,
                    data.Width[botId],
                    data.Height[botId]);

                // Personal bounds grow the hard bounds by personalSpace on every side. For
                // example, a 32x32 box with personalSpace 4 becomes 40x40, starting 4 units
                // further up and left.
                FloatRect currentPersonalBounds = new FloatRect(
                    currentBounds.Left - personalSpace,
                    currentBounds.Top - personalSpace,
                    currentBounds.Width + personalSpace * 2f,
                    currentBounds.Height + personalSpace * 2f);

                FloatRect candidatePersonalBounds = new FloatRect(
                    candidateBounds.Left - personalSpace,
                    candidateBounds.Top - personalSpace,
                    candidateBounds.Width + personalSpace * 2f,
                    candidateBounds.Height + personalSpace * 2f);

                // Distances are measured from the candidate center, so the chosen blocker is the
                // one nearest to where the bot would end up.
                float candidateCenterX = candidateBounds.Left + candidateBounds.Width * 0.5f;
                float candidateCenterY = candidateBounds.Top + candidateBounds.Height * 0.5f;

                for (int i = 0; i < nearby.Count; i++)
                {
                    int otherBotId = nearby[i];

                    // Only the same-faction list can contain the bot itself; in the opposing list
                    // the same index belongs to a different bot.
                    if (sameFaction && otherBotId == botId)
                    {
                        continue;
                    }

                    // Out-of-range ids and slots without a live entity are skipped, so stale
                    // spatial entries cannot block or be pushed.
                    if (otherBotId < 0 || otherBotId >= otherCount || otherData.GetEntity(otherBotId) == null)
                    {
                        continue;
                    }

                    FloatRect otherBounds = CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                        otherData.X[otherBotId],
                        otherData.Y[otherBotId],
                        otherData.Width[otherBotId],
                        otherData.Height[otherBotId]);

                    // The hard overlap is measured at the candidate bounds, so any body contact at
                    // the end of this step blocks, whatever the personal-space test says.
                    float currentHardOverlap = GetCollectorOverlapArea(candidateBounds, otherBounds);
                    float currentPersonalOverlap = GetCollectorOverlapArea(currentPersonalBounds, otherBounds);
                    float candidatePersonalOverlap = GetCollectorOverlapArea(candidatePersonalBounds, otherBounds);

                    // A move is also blocked when the candidate personal space touches the other
                    // collector and either it did not touch before or the overlap does not shrink.
                    // For example, a current personal overlap of 30 and a candidate overlap of 20
                    // lets the bot back away, while 30 or 40 blocks it. Crowded collectors can
                    // therefore separate but not close in.
                    bool blocksThisMove =
                        currentHardOverlap > 0f ||
                        (
                            candidatePersonalOverlap > 0f &&
                            (currentPersonalOverlap <= 0f || candidatePersonalOverlap >= currentPersonalOverlap)
                        );

                    if (!blocksThisMove)
                    {
                        continue;
                    }

                    // Only blockers are ranked by distance; non-blocking neighbours never replace
                    // a stored blocker.
                    float otherCenterX = otherBounds.Left + otherBounds.Width * 0.5f;
                    float otherCenterY = otherBounds.Top + otherBounds.Height * 0.5f;

                    float dx = otherCenterX - candidateCenterX;
                    float dy = otherCenterY - candidateCenterY;
                    float distanceSquared = dx * dx + dy * dy;

                    // Strict less-than keeps the blocker found first when two are equally close.
                    if (distanceSquared < closestDistanceSquared)
                    {
                        closestDistanceSquared = distanceSquared;
                        blockingData = otherData;
                        blockingBotId = otherBotId;
                    }
                }
        }

        /// <summary>
        /// Maps harvest state to a priority where a higher number means a more urgent intent:
        /// LeavingRefinery is 100 and Unloading is 5, while Repairing and any unlisted state give
        /// 0. SeekingStars gives 40 with a target and 30 without, so a collector already heading
        /// for a target outranks one still searching.
        /// </summary>
        private static int GetCollectorIntentPriority(CollectorMovementData data, int botId)
            {
                switch (data.HarvestState[botId])
                {
                    case HarvesterState.LeavingRefinery:
                        return 100;
                    case HarvesterState.ReturningToRefinery:
                        return 90;
                    case HarvesterState.ReturningToField:
                        return 80;
                    case HarvesterState.SeekingRepairBay:
                        return 70;
                    case HarvesterState.ReturningToBase:
                        return 60;
                    case HarvesterState.CargoFull:
                        return 50;
                    case HarvesterState.SeekingStars:
                        return data.HasTarget[botId] ? 40 : 30;
                    case HarvesterState.Harvesting:
                        return 20;
                    case HarvesterState.WaitingForRefinery:
                        return 10;
                    case HarvesterState.Unloading:
                        return 5;
                    case HarvesterState.Repairing:
                    default:
                        return 0;
                }
            }

        /// <summary>
        /// Records why the bot was last blocked in a per-faction array. When the array is missing
        /// or shorter than MaxBots, a fresh one replaces it, which resets every bot in that faction
        /// to the default kind.
        /// </summary>
        private static void SetTempMovementBlockKind(CollectorMovementData data, int botId, MovementBlockKind blockKind)
            {
                if (!TempMovementBlockKinds.TryGetValue(data, out MovementBlockKind[] blockKinds) || blockKinds.Length < data.MaxBots)
                {
                    blockKinds = new MovementBlockKind[data.MaxBots];
                    TempMovementBlockKinds[data] = blockKinds;
                }

                blockKinds[botId] = blockKind;
            }

        /// <summary>
        /// Returns None when nothing was recorded or botId lies outside the array, so reading never
        /// allocates. Every Blocked return in the core sets the kind first, so after a Blocked
        /// result this value describes that step.
        /// </summary>
        private static MovementBlockKind GetTempMovementBlockKind(CollectorMovementData data, int botId)
            {
                if (!TempMovementBlockKinds.TryGetValue(data, out MovementBlockKind[] blockKinds) || botId < 0 || botId >= blockKinds.Length)
                {
                    return MovementBlockKind.None;
                }
                return blockKinds[botId];
            }

        /// <summary>
        /// Created lazily like the block-kind array. A replacement array starts at zero for all
        /// bots, which restarts every timer in the faction.
        /// </summary>
        private static float[] GetLevelXPathfindingUpdateTimers(CollectorMovementData data)
            {
                if (!LevelXPathfindingUpdateTimers.TryGetValue(data, out float[] timers) || timers.Length < data.MaxBots)
                {
                    timers = new float[data.MaxBots];
                    LevelXPathfindingUpdateTimers[data] = timers;
                }

                return timers;
            }

        private static void ResetLevelXPathfindingUpdateTimer(CollectorMovementData data, int botId)
            {
                // Goes through the getter so the array exists and is large enough before indexing.
                float[] timers = GetLevelXPathfindingUpdateTimers(data);
                timers[botId] = 0f;
            }

        /// <summary>
        /// One state object is created per data instance with MaxBots slots, then reused on later
        /// calls.
        /// </summary>
        private static LevelXStaticCollisionState GetLevelXStaticCollisionState(CollectorMovementData data)
            {
                if (!LevelXStaticCollisionStates.TryGetValue(data, out LevelXStaticCollisionState state))
                {
                    state = new LevelXStaticCollisionState(data.MaxBots);
                    LevelXStaticCollisionStates.Add(data, state);
                }

                return state;
            }

        /// <summary>
        /// Clearing HasDirection and DistanceRemaining makes the next
        /// ShouldCheckLevelXStaticCollision call return true, which forces a fresh corridor check.
        /// </summary>
        private static void ResetLevelXStaticCollisionState(CollectorMovementData data, int botId)
            {
                LevelXStaticCollisionState state = GetLevelXStaticCollisionState(data);
                state.DistanceRemaining[botId] = 0f;
                state.DirectionX[botId] = 0f;
                state.DirectionY[botId] = 0f;
                state.HasDirection[botId] = false;
                state.CheckedThisStep[botId] = false;
            }

        /// <summary>
        /// Returns the axis-aligned box covering the bot's collision bounds at both start and end,
        /// so a single intersection test covers the whole step. For example, 20-wide bounds with
        /// left edges at 100 and 104 give a corridor with left 100 and width 24.
        /// </summary>
        private static FloatRect GetLevelXStaticCollisionCorridor(
            CollectorMovementData data,
            int botId,
            float startX,
            float startY,
            float endX,
            float endY)
            {
                FloatRect startBounds = CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                    startX,
                    startY,
                    data.Width[botId],
                    data.Height[botId]);

                FloatRect endBounds = CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                    endX,
                    endY,
                    data.Width[botId],
                    data.Height[botId]);

                float left = MathF.Min(startBounds.Left, endBounds.Left);
                float top = MathF.Min(startBounds.Top, endBounds.Top);
                float right = MathF.Max(startBounds.Right, endBounds.Right);
                float bottom = MathF.Max(startBounds.Bottom, endBounds.Bottom);

                return new FloatRect(left, top, right - left, bottom - top);
            }

        /// <summary>
        /// Decides whether the terrain and environment corridor test runs this step. It runs when
        /// no direction is stored, when the dot product of the stored and new directions falls
        /// below LEVELX_STATIC_COLLISION_DIRECTION_DOT_LIMIT, or when this move uses up the
        /// remaining checked distance within a 0.0001 tolerance. The caller passes normalized
        /// directions, so the dot product reflects only the angle between them.
        /// </summary>
        private static bool ShouldCheckLevelXStaticCollision(
            CollectorMovementData data,
            int botId,
            float directionX,
            float directionY,
            float movementDistance)
            {
                LevelXStaticCollisionState state = GetLevelXStaticCollisionState(data);

                bool newDirection =
                    !state.HasDirection[botId] ||
                    state.DirectionX[botId] * directionX + state.DirectionY[botId] * directionY < LEVELX_STATIC_COLLISION_DIRECTION_DOT_LIMIT;

                bool remainingDistanceEnded =
                    state.DistanceRemaining[botId] <= movementDistance + 0.0001f;

                if (!newDirection && !remainingDistanceEnded)
                {
                    return false;
                }

                // The new direction becomes the reference for later steps. DistanceRemaining is
                // not set here; the caller sets it after the corridor test.
                state.DirectionX[botId] = directionX;
                state.DirectionY[botId] = directionY;
                state.HasDirection[botId] = true;
                state.CheckedThisStep[botId] = true;
                return true;
            }

        /// <summary>
        /// Wraps the core step with route setup beforehand and blocked-move pathfinding afterwards.
        /// The result returned is always the core's result, even when pathfinding is started.
        /// </summary>
        private static MovementResult MoveTowardsDestination(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            float destinationX,
            float destinationY,
            float dt,
            float arrivalDistance,
            bool allowLevel1Pathfinding,
            bool blockPlayer,
            bool suppressArrivalSlowdown = false)
            {
                // A route journey is set up only when the caller allows it and the faction's
                // pathfinding level is at least 1.
                if (allowLevel1Pathfinding && (byte)GetFactionPathfindingLevel(data) >= 1)
                {
                    EnsureLevelXRouteJourney(data, botId, destinationX, destinationY, arrivalDistance);
                }

                MovementResult movementResult = MoveTowardsDestinationCore(
                    data,
                    opposingData,
                    botId,
                    destinationX,
                    destinationY,
                    dt,
                    arrivalDistance,
                    blockPlayer,
                    suppressArrivalSlowdown);

                // Collector blocks are left out here, because the core already handles them by
                // pushing the blocking collector.
                MovementBlockKind blockKind = GetTempMovementBlockKind(data, botId);
                bool shouldAttemptLevelXPathfinding =
                    blockKind == MovementBlockKind.WorldBounds ||
                    blockKind == MovementBlockKind.Terrain ||
                    blockKind == MovementBlockKind.StaticEnvironment ||
                    blockKind == MovementBlockKind.Player;

                // Results other than Blocked, calls that disallow pathfinding, and collector
                // blocks all return unchanged.
                if (movementResult != MovementResult.Blocked || !allowLevel1Pathfinding || !shouldAttemptLevelXPathfinding)
                {
                    return movementResult;
                }

                // X/Y still hold the position from before the step, because the core writes only
                // NextX/NextY.
                float currentX = data.X[botId];
                float currentY = data.Y[botId];
                float directionX = destinationX - currentX;
                float directionY = destinationY - currentY;

                // Records whether the direct step toward the destination would leave the world, so
                // BeginBlockedPathfinding can treat edge blocks differently.
                bool worldBoundsStep = IsLevelXDestinationStepBlockedByWorldBounds(
                    data,
                    botId,
                    currentX,
                    currentY,
                    directionX,
                    directionY,
                    dt);

                BeginBlockedPathfinding(
                    data,
                    opposingData,
                    botId,
                    currentX,
                    currentY,
                    directionX,
                    directionY,
                    destinationX,
                    destinationY,
                    worldBoundsStep,
                    dt);

                return movementResult;
            }

        /// <summary>
        /// Timing wrapper: only Hostile-faction calls are measured, and only while the debug
        /// instrumentation flag is on. The movement result is passed through unchanged either way.
        /// </summary>
        private static MovementResult MoveTowardsDestinationCore(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            float destinationX,
            float destinationY,
            float dt,
            float arrivalDistance,
            bool blockPlayer,
            bool suppressArrivalSlowdown = false)
            {
                bool profile = Core.TempDebugInstrumentationEnabledForSharedSystems && ReferenceEquals(data, CollectorMovementFactions.Hostile);
                long startTicks = profile ? Stopwatch.GetTimestamp() : 0L;
                MovementResult result = MoveTowardsDestinationCoreImplementation(data, opposingData, botId, destinationX, destinationY, dt, arrivalDistance, blockPlayer, suppressArrivalSlowdown);

                if (profile)
                {
                    _tempPerformanceMovementCoreTicks += Stopwatch.GetTimestamp() - startTicks;
                    _tempPerformanceMovementCoreCalls++;
                }

                return result;
            }

        /// <summary>
        /// Every path below sets NextX/NextY before returning, so the caller always has a position
        /// to apply, even when the bot is turning or blocked.
        /// </summary>
        private static MovementResult MoveTowardsDestinationCoreImplementation(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            float destinationX,
            float destinationY,
            float dt,
            float arrivalDistance,
            bool blockPlayer,
            bool suppressArrivalSlowdown = false)
            {
                float currentX = data.X[botId];
                float currentY = data.Y[botId];
                float directionX = destinationX - currentX;
                float directionY = destinationY - currentY;
                float distanceSquared = directionX * directionX + directionY * directionY;
                float arrivalDistanceSquared = arrivalDistance * arrivalDistance;

                // The intent direction is normalized only for a non-negligible distance. Otherwise
                // the previous intent is kept, which avoids dividing by a near-zero length.
                if (distanceSquared > 0.00000001f)
                {
                    float inverseDistance = 1f / MathF.Sqrt(distanceSquared);
                    data.MovementIntentDirectionX[botId] = directionX * inverseDistance;
                    data.MovementIntentDirectionY[botId] = directionY * inverseDistance;
                }

                // Arrival compares squared values. With arrivalDistance 8, the threshold is 64, so
                // a bot 6 units away on both axes (72) keeps moving.
                if (distanceSquared <= arrivalDistanceSquared || distanceSquared <= 0.00000001f)
                {
                    // On arrival, the committed step is cleared, movement stops and any initial
                    // turn is cancelled, so the next destination starts from a clean state.
                    ClearLevelXTurnLimitedStep(data, botId, "AuthoritativeDestinationArrived");
                    data.IsMoving[botId] = false;
                    CancelInitialTurn(data, botId);

                    float arrivalX = currentX;
                    float arrivalY = currentY;

                    // A standing collector in a refinery state can still be moved by a pending
                    // push, for example to clear the refinery entrance.
                    if (AllowsRefineryPush(data, botId))
                    {
                        ApplyPush(data, botId, dt, ref arrivalX, ref arrivalY);
                    }

                    data.NextX[botId] = arrivalX;
                    data.NextY[botId] = arrivalY;

                    return MovementResult.Arrived;
                }

                var bot = data.GetEntity(botId);

                // This frame comes from the true destination direction and decides whether a
                // turn-limited step starts, before any committed direction replaces the steering
                // vector.
                byte desiredFrameIndex = SharedBotFacingSystem.CalculateDirectionFrame(directionX, directionY);

                // Start a turn-limited step when the destination leaves the
                // active facing cone while the bot is still turning.
                if (!data.IsLevel1Pathfinding[botId] &&
                    !data.LevelXTurnLimitedStepActive[botId] &&
                    data.IsTurning[botId] &&
                    GetCircularFrameDifference(data.RenderFrameIndex[botId], desiredFrameIndex) > 8)
                {
                    BeginLevelXTurnLimitedStep(data, botId, desiredFrameIndex);
                }

                // Turn-limited steps must keep their committed corridor
                // direction once selected.
                float steeringDirectionX = directionX;
                float steeringDirectionY = directionY;
                float steeringDistanceSquared = distanceSquared;

                // While a committed step is active, steering uses the stored unit direction scaled
                // by the remaining committed distance. The bot follows that corridor instead of
                // the raw destination, and the clamp below uses the committed distance.
                if (data.LevelXTurnLimitedStepActive[botId])
                {
                    float committedDistance = data.LevelXTurnLimitedStepDistanceRemaining[botId];
                    steeringDirectionX = data.LevelXTurnLimitedStepDirectionX[botId] * committedDistance;
                    steeringDirectionY = data.LevelXTurnLimitedStepDirectionY[botId] * committedDistance;
                    steeringDistanceSquared = committedDistance * committedDistance;
                }

                byte directionFrame = SharedBotFacingSystem.CalculateDirectionFrame(steeringDirectionX, steeringDirectionY);

                // A turning bot does not translate. Turning is returned until RotateTowardsFrame
                // reports the frame reached; then IsTurning clears and the bot moves in this same
                // call.
                if (data.IsTurning[botId])
                {
                    bool reachedDirection = SharedBotFacingSystem.RotateTowardsFrame(
                        botId,
                        data.GetCount(),
                        bot,
                        directionFrame,
                        dt,
                        data.RenderFrameIndex,
                        data.DesiredFrameIndex,
                        data.TurnStepAccumulator);

                    if (!reachedDirection)
                    {
                        float renderedX = currentX;
                        float renderedY = currentY;

                        if (AllowsRefineryPush(data, botId))
                        {
                            ApplyPush(data, botId, dt, ref renderedX, ref renderedY);
                        }

                        // Only the push offset, if any, moves a turning bot.
                        data.NextX[botId] = renderedX;
                        data.NextY[botId] = renderedY;
                        return MovementResult.Turning;
                    }

                    data.IsTurning[botId] = false;
                }

                // A non-positive steering multiplier means the bot may not advance yet, so it is
                // reported as turning and only pushes apply.
                float steeringMultiplier = GetTrackedSteeringMultiplier(data, botId, bot, steeringDirectionX, steeringDirectionY, dt);

                if (steeringMultiplier <= 0f)
                {
                    float renderedX = currentX;
                    float renderedY = currentY;

                    if (AllowsRefineryPush(data, botId))
                    {
                        ApplyPush(data, botId, dt, ref renderedX, ref renderedY);
                    }

                    data.NextX[botId] = renderedX;
                    data.NextY[botId] = renderedY;
                    return MovementResult.Turning;
                }

                float steeringDistance = MathF.Sqrt(steeringDistanceSquared);
                float inverseSteeringDistance = 1f / steeringDistance;
                // These are the current X/Y plus half the size, so terrain speed is sampled under
                // the bot where it stands now, not at the step's end.
                float candidateX = currentX + data.Width[botId] * 0.5f;
                float candidateY = currentY + data.Height[botId] * 0.5f;
                float terrainSpeedMultiplier = TerrainCollision.GetMovementSpeedMultiplierAtWorld(new Vector3(candidateX, candidateY, 0f));
                float arrivalSpeedMultiplier = 1f;

                // Below 128 units the speed scales linearly with distance, with a floor of 0.15.
                // For example, 64 units gives 0.5, and 10 units gives 0.078, which is raised to
                // 0.15. Committed steps and callers that suppress slowdown skip this.
                if (!suppressArrivalSlowdown && !data.LevelXTurnLimitedStepActive[botId] && steeringDistance < 128f)
                {
                    arrivalSpeedMultiplier = steeringDistance / 128f;

                    if (arrivalSpeedMultiplier < 0.15f)
                    {
                        arrivalSpeedMultiplier = 0.15f;
                    }
                }

                // Acceleration rises by dt/0.75 per call and caps at 1, so full speed takes 0.75 s
                // of steps. For example, dt 0.25 adds about 0.333.
                data.MovementAcceleration[botId] = MathF.Min(
                    1f,
                    data.MovementAcceleration[botId] + dt / 0.75f);

                // The ramp goes from 0.15 at rest to 1 at full acceleration; an acceleration of
                // 0.5 gives 0.575.
                float rampMultiplier =
                    0.15f + 0.85f * data.MovementAcceleration[botId];

                // All factors multiply. For example, a base speed of 100 with ramp 0.575, terrain
                // 1, steering 1 and arrival 0.5 gives 28.75 units per second.
                float speed =
                    Settings.Current.Units.BaseMovementSpeed *
                    rampMultiplier *
                    terrainSpeedMultiplier *
                    steeringMultiplier *
                    arrivalSpeedMultiplier;

                float baseCandidateMoveDistance =
                    speed * dt;

                // Clamping to the steering distance keeps the bot from overshooting the
                // destination or the end of a committed step.
                float candidateMoveDistance = MathF.Min(
                    baseCandidateMoveDistance,
                    steeringDistance);

                float normalizedX = steeringDirectionX * inverseSteeringDistance;
                float normalizedY = steeringDirectionY * inverseSteeringDistance;

                float candidatePosX = currentX + normalizedX * candidateMoveDistance;
                float candidatePosY = currentY + normalizedY * candidateMoveDistance;

                // World bounds are tested against the raw top-left position and full width and
                // height, not against the collision bounds.
                bool worldBoundsBlocked =
                    candidatePosX < 0f ||
                    candidatePosY < 0f ||
                    candidatePosX + data.Width[botId] > TerrainSystem.WorldWidth ||
                    candidatePosY + data.Height[botId] > TerrainSystem.WorldHeight;

                FloatRect candidateBounds = CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                    candidatePosX,
                    candidatePosY,
                    data.Width[botId],
                    data.Height[botId]);

                LevelXStaticCollisionState staticCollisionState = GetLevelXStaticCollisionState(data);
                // This call runs even when world bounds already block the step, so the stored
                // direction is updated either way.
                bool checkStaticCollisionThisStep = ShouldCheckLevelXStaticCollision(
                    data,
                    botId,
                    normalizedX,
                    normalizedY,
                    candidateMoveDistance);

                bool terrainBlocked = false;
                bool collisionZoneBlocked = false;

                if (checkStaticCollisionThisStep && !worldBoundsBlocked)
                {
                    // The probe reaches at least 4 units ahead, so very slow steps still test a
                    // meaningful stretch. After a clear test, DistanceRemaining is 4, and further
                    // tests are skipped until about 4 units have been covered in a similar
                    // direction.
                    float staticCollisionSpeed = MathF.Max(4f, candidateMoveDistance);

                    float staticCollisionCandidatePosX = currentX + normalizedX * staticCollisionSpeed;
                    float staticCollisionCandidatePosY = currentY + normalizedY * staticCollisionSpeed;

                    FloatRect localStaticCollisionCorridor = GetLevelXStaticCollisionCorridor(
                        data,
                        botId,
                        currentX,
                        currentY,
                        staticCollisionCandidatePosX,
                        staticCollisionCandidatePosY);

                    terrainBlocked = TerrainCollision.IntersectsImpassable(localStaticCollisionCorridor);
                    collisionZoneBlocked = CollisionSystem.CollisionSystem.IntersectsEnvironment(localStaticCollisionCorridor);

                    // Keep the local intention window alive until the whole
                    // committed distance through the corridor has been crossed.
                    staticCollisionState.DistanceRemaining[botId] =
                        terrainBlocked || collisionZoneBlocked ? 0f : 4f;
                }

                // The player is tested against the candidate bounds only when blockPlayer is set
                // and a player exists.
                bool shouldCheckPlayerCollision = blockPlayer && Core.Player1 != null;
                bool playerBlocked = shouldCheckPlayerCollision &&
                                     candidateBounds.Intersects(Core.Player1.CollisionBounds);

                CollectorMovementData collectorTrafficData;
                int collectorTrafficBotId;

                // Collector traffic is tested before environment blocks and takes precedence, so a
                // collector blocked by both is recorded as Collector.
                bool collectorPersonalSpaceBlocked = IsCollectorPersonalSpaceBlocked(
                    data,
                    opposingData,
                    botId,
                    currentX,
                    currentY,
                    candidatePosX,
                    candidatePosY,
                    out collectorTrafficData,
                    out collectorTrafficBotId);

                bool blocked =
                    worldBoundsBlocked ||
                    terrainBlocked ||
                    collisionZoneBlocked ||
                    playerBlocked;

                // The blocking collector is pushed out of the way while this bot holds still.
                // Neither IsMoving nor the static-collision state is changed on this path.
                if (collectorPersonalSpaceBlocked)
                {
                    SetTempMovementBlockKind(data, botId, MovementBlockKind.Collector);

                    ApplyCollectorTrafficPush(
                        data,
                        botId,
                        collectorTrafficData,
                        collectorTrafficBotId,
                        steeringDirectionX,
                        steeringDirectionY,
                        dt);

                    data.NextX[botId] = currentX;
                    data.NextY[botId] = currentY;
                    return MovementResult.Blocked;
                }

                if (blocked)
                {
                    // Resetting the static state forces a fresh corridor test next step. The block
                    // kind follows a fixed order: world bounds, then terrain, then static
                    // environment, then player.
                    staticCollisionState.DistanceRemaining[botId] = 0f;
                    staticCollisionState.HasDirection[botId] = false;
                    ClearLevelXTurnLimitedStep(data, botId, "EnvironmentBlocked");
                    MovementBlockKind blockKind =
                        worldBoundsBlocked ? MovementBlockKind.WorldBounds :
                        terrainBlocked ? MovementBlockKind.Terrain :
                        collisionZoneBlocked ? MovementBlockKind.StaticEnvironment :
                        MovementBlockKind.Player;
                    SetTempMovementBlockKind(data, botId, blockKind);
                    data.IsMoving[botId] = false;

                    float blockedX = currentX;
                    float blockedY = currentY;

                    if (AllowsRefineryPush(data, botId))
                    {
                        ApplyPush(data, botId, dt, ref blockedX, ref blockedY);
                    }

                    data.NextX[botId] = blockedX;
                    data.NextY[botId] = blockedY;

                    return MovementResult.Blocked;
                }

                // On a clear step, any pending push is added to the candidate position in every
                // harvest state. The standing paths apply pushes only in refinery states.
                ApplyPush(data, botId, dt, ref candidatePosX, ref candidatePosY);

                // Checked again because the push may have shifted the candidate into another
                // collector's space. No traffic push is queued in this case.
                if (IsCollectorPersonalSpaceBlocked(
                        data,
                        opposingData,
                        botId,
                        currentX,
                        currentY,
                        candidatePosX,
                        candidatePosY,
                        out _,
                        out _))
                {
                    SetTempMovementBlockKind(data, botId, MovementBlockKind.Collector);
                    data.NextX[botId] = currentX;
                    data.NextY[botId] = currentY;
                    return MovementResult.Blocked;
                }

                data.IsMoving[botId] = true;

                data.NextX[botId] = candidatePosX;
                data.NextY[botId] = candidatePosY;
                // Consumes the checked corridor window by the distance actually travelled.
                staticCollisionState.DistanceRemaining[botId] = MathF.Max(0f, staticCollisionState.DistanceRemaining[botId] - candidateMoveDistance);
                if (data.LevelXTurnLimitedStepActive[botId])
                {
                    // Committed distance is spent by the same amount, floored at zero. For
                    // example, 10 remaining minus a 4-unit move leaves 6.
                    float remaining = data.LevelXTurnLimitedStepDistanceRemaining[botId];
                    data.LevelXTurnLimitedStepDistanceRemaining[botId] = MathF.Max(0f, remaining - candidateMoveDistance);
                    if (data.LevelXTurnLimitedStepDistanceRemaining[botId] <= 0.0001f)
                    {
                        ClearLevelXTurnLimitedStep(data, botId, "CommittedDistanceCompleted");
                        // The committed step is done. Turn the bot back to its
                        // facing before the next limited step is accepted.
                        data.IsMoving[botId] = false;
                        data.IsTurning[botId] = true;
                        data.TurnStepAccumulator[botId] = 0f;
                    }
                }

                return MovementResult.Moving;
            }

        /// <summary>
        /// Moves the render position out of an obstacle along the axis with the smaller overlap.
        /// For example, with overlapX 5 and overlapY 12, the bot shifts 5 units horizontally away
        /// from the obstacle center. Returns false and leaves the position alone when there is no
        /// intersection.
        /// </summary>
        private static bool ResolveBotAgainstStaticRect(
            CollectorMovementData data,
            int botId,
            FloatRect obstacleRect,
            ref float renderX,
            ref float renderY)
            {
                FloatRect botBounds = CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                    renderX,
                    renderY,
                    data.Width[botId],
                    data.Height[botId]);

                if (!botBounds.Intersects(obstacleRect))
                {
                    return false;
                }

                float botCenterX = botBounds.Left + botBounds.Width * 0.5f;
                float botCenterY = botBounds.Top + botBounds.Height * 0.5f;

                float obstacleCenterX = obstacleRect.Left + obstacleRect.Width * 0.5f;
                float obstacleCenterY = obstacleRect.Top + obstacleRect.Height * 0.5f;

                float dx = obstacleCenterX - botCenterX;
                float dy = obstacleCenterY - botCenterY;

                float overlapX = obstacleRect.Width * 0.5f + botBounds.Width * 0.5f - MathF.Abs(dx);
                float overlapY = obstacleRect.Height * 0.5f + botBounds.Height * 0.5f - MathF.Abs(dy);

                // On equal overlaps the correction goes along Y.
                if (overlapX < overlapY)
                {
                    renderX += dx > 0 ? -overlapX : overlapX;
                }
                else
                {
                    renderY += dy > 0 ? -overlapY : overlapY;
                }

                return true;
            }

        /// <summary>
        /// Only these four states may receive push offsets while standing, arriving or blocked.
        /// </summary>
        private static bool AllowsRefineryPush(CollectorMovementData data, int botId)
            {
                HarvesterState state = data.HarvestState[botId];

                return state == HarvesterState.ReturningToRefinery
                    || state == HarvesterState.WaitingForRefinery
                    || state == HarvesterState.Unloading
                    || state == HarvesterState.LeavingRefinery;
            }

        /// <summary>
        /// A position is valid only if it lies inside the world and does not touch impassable
        /// terrain, the static environment or the player. Other collectors are not considered here.
        /// </summary>
        private static bool IsExternalCorrectionPositionValid(CollectorMovementData data, int botId, float worldX, float worldY)
            {
                if (worldX < 0f ||
                    worldY < 0f ||
                    worldX + data.Width[botId] > TerrainSystem.WorldWidth ||
                    worldY + data.Height[botId] > TerrainSystem.WorldHeight)
                {
                    return false;
                }

                FloatRect bounds = CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                    worldX,
                    worldY,
                    data.Width[botId],
                    data.Height[botId]);

                if (TerrainCollision.IntersectsImpassable(bounds))
                {
                    return false;
                }

                if (CollisionSystem.CollisionSystem.IntersectsEnvironment(bounds))
                {
                    return false;
                }

                if (Core.Player1 != null && bounds.Intersects(Core.Player1.CollisionBounds))
                {
                    return false;
                }

                return true;
            }

        /// <summary>
        /// Pushes the blocking collector along the line from the moving collector's center to its
        /// own, so queues of collectors shuffle forward. The blocker's pending push is overwritten,
        /// not added to. It is also set to moving and turning, so it re-faces before driving on.
        /// </summary>
        private static void ApplyCollectorTrafficPush(
            CollectorMovementData movingData,
            int movingBotId,
            CollectorMovementData blockingData,
            int blockingBotId,
            float directionX,
            float directionY,
            float dt)
            {
                // An invalid or removed blocker is ignored.
                if (blockingData == null ||
                    blockingBotId < 0 ||
                    blockingBotId >= blockingData.GetCount() ||
                    blockingData.GetEntity(blockingBotId) == null)
                {
                    return;
                }

                float movingCenterX = movingData.X[movingBotId] + movingData.Width[movingBotId] * 0.5f;
                float movingCenterY = movingData.Y[movingBotId] + movingData.Height[movingBotId] * 0.5f;
                float blockingCenterX = blockingData.X[blockingBotId] + blockingData.Width[blockingBotId] * 0.5f;
                float blockingCenterY = blockingData.Y[blockingBotId] + blockingData.Height[blockingBotId] * 0.5f;

                float chainDirectionX = blockingCenterX - movingCenterX;
                float chainDirectionY = blockingCenterY - movingCenterY;
                float chainDirectionLengthSquared = chainDirectionX * chainDirectionX + chainDirectionY * chainDirectionY;

                // When both centers coincide, the moving bot's steering direction is used instead.
                // If that is also zero, no push happens.
                if (chainDirectionLengthSquared <= 0.00000001f)
                {
                    chainDirectionX = directionX;
                    chainDirectionY = directionY;
                    chainDirectionLengthSquared = chainDirectionX * chainDirectionX + chainDirectionY * chainDirectionY;
                }

                if (chainDirectionLengthSquared <= 0.00000001f)
                {
                    return;
                }

                float inverseLength = 1f / MathF.Sqrt(chainDirectionLengthSquared);
                chainDirectionX *= inverseLength;
                chainDirectionY *= inverseLength;

                // If the moving collector's target is a live refinery whose ReturnPoint is within
                // 400 units of its center, the push is stronger. At dt 0.016, this gives 16 units
                // instead of 4.8.
                bool arrivingCollectorPush = false;
                int blockedBuildingIndex = movingData.TargetBuildingIndex[movingBotId];

                if (blockedBuildingIndex >= 0 && blockedBuildingIndex < Core.BuildingsList.Count)
                {
                    if (Core.BuildingsList[blockedBuildingIndex] is Refinery blockedRefinery &&
                        !blockedRefinery.IsDestroyed)
                    {
                        float movingToRefineryDx = movingCenterX - blockedRefinery.ReturnPoint.X;
                        float movingToRefineryDy = movingCenterY - blockedRefinery.ReturnPoint.Y;
                        arrivingCollectorPush =
                            movingToRefineryDx * movingToRefineryDx +
                            movingToRefineryDy * movingToRefineryDy <=
                            400f * 400f;
                    }
                }

                float pushSpeed = arrivingCollectorPush ? 1000f : 300f;
                float pushAmount = pushSpeed * dt;

                // PushDX/PushDY hold the displacement for this push, not a speed.
                blockingData.PushDX[blockingBotId] = chainDirectionX * pushAmount;
                blockingData.PushDY[blockingBotId] = chainDirectionY * pushAmount;
                blockingData.PushTimeRemaining[blockingBotId] = 1f;
                blockingData.IsBeingPushed[blockingBotId] = true;
                blockingData.IsMoving[blockingBotId] = true;
                blockingData.IsTurning[blockingBotId] = true;
                blockingData.TurnStepAccumulator[blockingBotId] = 0f;
                // Marking the push as not from placement lets later chain pushes replace it.
                blockingData.PushFromPlacement[blockingBotId] = false;
            }

        /// <summary>
        /// Tests a pushed collector's candidate position against collectors of both factions, using
        /// a fixed personal space of 4 units. Terrain and buildings are expected to be checked
        /// before this.
        /// </summary>
        private static bool IsExternalPushCollectorPositionValid(
            CollectorMovementData data,
            int botId,
            float currentX,
            float currentY,
            float candidateX,
            float candidateY)
            {
                // Picks the other faction's data by reference comparison with Hostile, so any data
                // other than Hostile is treated as facing Hostile.
                CollectorMovementData otherFactionData =
                    ReferenceEquals(data, CollectorMovementFactions.Hostile)
                        ? CollectorMovementFactions.Friendly
                        : CollectorMovementFactions.Hostile;

                FloatRect currentBounds = CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                    currentX,
                    currentY,
                    data.Width[botId],
                    data.Height[botId]);

                FloatRect candidateBounds = CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                    candidateX,
                    candidateY,
                    data.Width[botId],
                    data.Height[botId]);

                FloatRect currentPersonalBounds = new FloatRect(
                    currentBounds.Left - 4f,
                    currentBounds.Top - 4f,
                    currentBounds.Width + 8f,
                    currentBounds.Height + 8f);

                FloatRect candidatePersonalBounds = new FloatRect(
                    candidateBounds.Left - 4f,
                    candidateBounds.Top - 4f,
                    candidateBounds.Width + 8f,
                    candidateBounds.Height + 8f);

                // Both neighbour lists are queried around the candidate position, so only
                // collectors near where the bot would end up are tested.
                List<int> sameFactionNearby = data.GetNearbySameFactionBots(candidateX, candidateY, 1);
                List<int> opposingFactionNearby = data.GetNearbyOpposingFactionBots(candidateX, candidateY, 1);
                // The bot is passed as both data and otherData, so the same-faction pass can skip
                // the bot itself by index.
                if (!IsExternalPushFactionPositionValid(
                        data,
                        data,
                        botId,
                        true,
                        sameFactionNearby,
                        currentBounds,
                        candidateBounds,
                        currentPersonalBounds,
                        candidatePersonalBounds))
                {
                    return false;
                }

                if (!IsExternalPushFactionPositionValid(
                        data,
                        otherFactionData,
                        botId,
                        false,
                        opposingFactionNearby,
                        currentBounds,
                        candidateBounds,
                        currentPersonalBounds,
                        candidatePersonalBounds))
                {
                    return false;
                }

                return true;
            }

        /// <summary>
        /// Sets a pending push on a collector that stands in the way of another pushed collector.
        /// Each call replaces any earlier pending push rather than adding to it.
        /// </summary>
        private static void QueueCollectorChainPush(
        CollectorMovementData data,
        int botId,
        float moveX,
        float moveY,
        float dt)
            {
                if (data == null ||
                    botId < 0 ||
                    botId >= data.GetCount() ||
                    data.GetEntity(botId) == null)
                {
                    return;
                }

                // Placement pushes own their own movement path. Do not let a
                // collector chain try to add its own correction to that path.
                if (data.PushFromPlacement[botId])
                {
                    return;
                }

                // Moves shorter than about 0.001 units are ignored, so zero-length chains leave
                // the bot's push state untouched.
                if (moveX * moveX + moveY * moveY <= 0.000001f)
                {
                    return;
                }

                data.PushDX[botId] = moveX;
                data.PushDY[botId] = moveY;
                data.PushTimeRemaining[botId] = 1f;
                data.IsBeingPushed[botId] = true;
                data.PushFromPlacement[botId] = false;
            }

        /// <summary>
        /// Returns false at the first collector that the pushed bot would run into, and queues a
        /// chain push on that collector. A null or empty list counts as valid.
        /// </summary>
        private static bool IsExternalPushFactionPositionValid(
            CollectorMovementData data,
            CollectorMovementData otherData,
            int botId,
            bool sameFaction,
            List<int> nearby,
            FloatRect currentBounds,
            FloatRect candidateBounds,
            FloatRect currentPersonalBounds,
            FloatRect candidatePersonalBounds)
            {
                if (nearby == null || nearby.Count == 0)
                {
                    return true;
                }

                int otherCount = otherData.GetCount();

                for (int i = 0; i < nearby.Count; i++)
                {
                    int otherBotId = nearby[i];

                    // Only the same-faction list can contain the pushed bot itself.
                    if (sameFaction && otherBotId == botId)
                    {
                        continue;
                    }

                    // Stale or out-of-range ids are skipped, so they never block a push.
                    if (otherBotId < 0 || otherBotId >= otherCount || otherData.GetEntity(otherBotId) == null)
                    {
                        continue;
                    }

                    FloatRect otherBounds = CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                        otherData.X[otherBotId],
                        otherData.Y[otherBotId],
                        otherData.Width[otherBotId],
                        otherData.Height[otherBotId]);

                    float currentHardOverlap = GetCollectorOverlapArea(currentBounds, otherBounds);
                    float candidateHardOverlap = GetCollectorOverlapArea(candidateBounds, otherBounds);

                    // Buildings/terrain have already been checked before this
                    // point. This check only covers bot-to-bot overlap.
                    if (candidateHardOverlap > 0f &&
                        (currentHardOverlap <= 0f || candidateHardOverlap >= currentHardOverlap))
                    {
                        // The queued displacement equals the pushed bot's own step, so the blocker
                        // is moved along in the same direction and by the same amount.
                        QueueCollectorChainPush(
                            otherData,
                            otherBotId,
                            candidateBounds.Left - currentBounds.Left,
                            candidateBounds.Top - currentBounds.Top,
                            data.PushTimeRemaining[botId]);

                        return false;
                    }

                    // This is the same shrink-or-clear rule as the hard test, applied to the
                    // 4-unit personal margin. For example, a personal overlap dropping from 30 to
                    // 20 passes, while a rise from 0 to 5 fails.
                    float currentPersonalOverlap = GetCollectorOverlapArea(currentPersonalBounds, otherBounds);
                    float candidatePersonalOverlap = GetCollectorOverlapArea(candidatePersonalBounds, otherBounds);

                    if (candidatePersonalOverlap > 0f &&
                        (currentPersonalOverlap <= 0f || candidatePersonalOverlap >= currentPersonalOverlap))
                    {
                        QueueCollectorChainPush(
                            otherData,
                            otherBotId,
                            candidateBounds.Left - currentBounds.Left,
                            candidateBounds.Top - currentBounds.Top,
                            data.PushTimeRemaining[botId]);

                        return false;
                    }
                }

                // Every neighbour was either skipped or left clear, so the push may go ahead.
                return true;
            }
    }
}
