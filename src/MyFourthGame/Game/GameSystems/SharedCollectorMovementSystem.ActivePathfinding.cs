/*
 * Decides which collector may enter a refinery driveway first, runs the per-bot detour pathfinding
 * tiers, keeps a per-faction route memory, and prints a one-line movement trace per bot. All
 * per-bot state lives in parallel arrays on CollectorMovementData indexed by botId; route memory
 * is a separate LevelXRouteMemory attached lazily to each data object. UpdateActivePathfinding is
 * the frame entry for bots that are detouring: at most once per second it re-evaluates the active
 * tier, and on the frames in between ExecuteRetainedActivePathfindingMovement continues the
 * current dash or boundary walk. A blocked dash or walk escalates through BeginBlockedPathfinding
 * or a RunLevelN call with the Blocked event, and CompletePathfinding ends the detour and restores
 * normal movement, switching to Unloading when the bot stands at its refinery's unload point.
 */
using System;
using MyFourthGame.Game.GameObjects;
using PathfindingLevel = MyFourthGame.Engine.Main.Core.PathfindingLevel;

namespace MyFourthGame.Game.GameSystems
{
    public static partial class SharedCollectorMovementSystem
    {
        private const int TWENTY_FOUR_WAY_DIRECTION_COUNT = 24;

        // Returns true when the live queue ticket is the authoritative priority holder
        // for the building it currently wants. Queue tickets continue to come from
        // BuildingQueue.cs; this only keeps a valid loop released-for-blockage pathfinder
        // from taking the next ticket and blocking the holder at the exit.
        private static bool HasRefineryDrivewayPriorityImplementation(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            int buildingIndex)
        {
            // A ticket of zero or less means the bot holds no queue place, so it can never have
            // priority.
            long myTicket = data.RefineryQueueTicket[botId];
            if (myTicket <= 0)
                return false;

            // The target index refers to the shared global building list; an index outside it
            // means there is no building to compete for.
            if (buildingIndex < 0 || buildingIndex >= Engine.Main.Core.BuildingsList.Count)
                return false;

            // The as cast turns any non-refinery building into null, so targeting some other
            // building type also yields no priority.
            var refinery = Engine.Main.Core.BuildingsList[buildingIndex] as Refinery;
            if (refinery == null || refinery.IsDestroyed)
                return false;

            // A ticket the refinery has already admitted wins outright, before exit occupancy or
            // competing tickets are looked at.
            if (refinery.IsAdmittedTicket(myTicket))
                return true;

            // The queue only runs while the shared refinery exit is occupied. At that point,
            // an already-admitted driveway holder keeps priority even if its route target
            // briefly changes. Physical arrival alone still does not allow admittance.
            if (IsRefineryDrivewayExitOccupied(data, opposingData, refinery, buildingIndex))
                return false;

            // First collector to reach an actually-occupied exit, or the first holder after the
            // exit queue wakes. This prevents the opposing team from racing through an open gate
            // while no refinery queue wait is active.
            long oldestCompetingTicket = long.MaxValue;

            // Finds the smallest positive ticket among all bots of both factions that count as
            // active refinery traffic and target this building. The calling bot is included when
            // it passes the same filters, so priority means holding the oldest ticket there. For
            // example, with tickets 7 (this bot), 9 (same faction) and 5 (opposing faction), the
            // minimum is 5 and this bot does not get priority.
            int count = data.GetCount();
            for (int i = 0; i < count; i++)
            {
                // Bots that do not count as active refinery traffic cannot block priority,
                // whatever ticket they still carry.
                if (!IsActiveRefineryTraffic(data, i))
                    continue;
                // Only bots heading for this same building compete; tickets held for other
                // refineries are ignored.
                if (data.TargetBuildingIndex[i] != buildingIndex)
                    continue;

                // Non-positive tickets are skipped, which matches the early return for the calling
                // bot.
                long otherTicket = data.RefineryQueueTicket[i];
                if (otherTicket <= 0)
                    continue;

                if (otherTicket < oldestCompetingTicket)
                    oldestCompetingTicket = otherTicket;
            }

            // The opposing faction's bots pass the same filters and their tickets are compared on
            // the same scale, so neither faction can pass the other just by reaching the gate
            // first.
            int opposingCount = opposingData.GetCount();
            for (int i = 0; i < opposingCount; i++)
            {
                if (!IsActiveRefineryTraffic(opposingData, i))
                    continue;
                if (opposingData.TargetBuildingIndex[i] != buildingIndex)
                    continue;

                long otherTicket = opposingData.RefineryQueueTicket[i];
                if (otherTicket <= 0)
                    continue;

                if (otherTicket < oldestCompetingTicket)
                    oldestCompetingTicket = otherTicket;
            }

            // Equality rather than a strict comparison, so when several bots share the smallest
            // ticket, each of them gets true. If the calling bot failed the traffic filters itself
            // and no other bot qualified, the minimum stays at long.MaxValue and the result is
            // false for any realistic ticket.
            return myTicket == oldestCompetingTicket;
        }

        /// <summary>
        /// Stops the turn-in-place phase and clears its partial-step accumulator, so a later turn
        /// starts from zero rather than from a leftover fraction.
        /// </summary>
        private static void CancelInitialTurn(
            CollectorMovementData data,
            int botId)
        {
            data.IsTurning[botId] = false;
            data.TurnStepAccumulator[botId] = 0f;
        }

        private static float RandomFloat(
            CollectorMovementData data,
            float minimum,
            float maximum)
        {
            // Maps NextDouble's [0, 1) onto [minimum, maximum) using the faction's own Random, so
            // results repeat with that generator's sequence. Example: minimum 60, maximum 100 and
            // a draw of 0.25 give 60 + 0.25 * 40 = 70.
            return (float)((data.Random.NextDouble() * (maximum - minimum)) + minimum);
        }

        private static void ReportTempDebugRefineryTransition(
            CollectorMovementData data,
            string transition,
            int botId,
            float worldX,
            float worldY)
        {
            // Centralized refinery tracing was removed. Keep any still
            // compiled call sites inert so replay/debug output cannot resume by
            // accident.
        }

        private static bool PrepareTempDebugBotStateReport(
            CollectorMovementData data,
            float dt,
            int botCount)
        {
            return false;
        }

        /// <summary>
        /// Prints a direction as a single character for the trace line: normalized values below 10
        /// become digits and larger ones become letters starting at 'A', so 13 prints as 'D'.
        /// </summary>
        private static char FormatTwentyFourWayDirection(byte direction)
        {
            // The modulo keeps a byte at or above the direction count from printing past the
            // expected character range.
            int normalizedDirection = direction % TWENTY_FOUR_WAY_DIRECTION_COUNT;
            return normalizedDirection < 10
                ? (char)('0' + normalizedDirection)
                : (char)('A' + normalizedDirection - 10);
        }

        /// <summary>
        /// Writes one console line of abbreviated tag/value pairs describing the bot's harvest
        /// state, cargo, targets, movement deltas, pathfinding tier and controller, block kind,
        /// refinery queue and exit state, push state and dispersal state. Values that are flags
        /// print as 1 or 0.
        /// </summary>
        private static void ReportTempDebugBotState(
            CollectorMovementData data,
            int botId,
            float oldX,
            float oldY,
            float intendedX,
            float intendedY,
            float finalX,
            float finalY,
            bool reportThisFrame)
        {
            // The caller decides whether this frame reports; when it does not, nothing is computed
            // and nothing is printed.
            if (!reportThisFrame)
                return;

            // Printed both as its numeric value (HN) and as its enum name (HS).
            HarvesterState state = data.HarvestState[botId];

            // Intent and actual deltas are both measured from the position at the start of the
            // frame. Example: old (100,100), intended (103,100), final (103,102) prints N3.0,0.0,
            // A3.0,2.0 and C0.0,2.0, showing a sideways shift of 2 applied after the core move.
            float intentDeltaX = intendedX - oldX;
            float intentDeltaY = intendedY - oldY;
            float actualDeltaX = finalX - oldX;
            float actualDeltaY = finalY - oldY;

            // Any residual movement beyond the selected intent indicates automatic
            // separation/overlap behavior after the core position was calculated.
            float overrideDeltaX = finalX - intendedX;
            float overrideDeltaY = finalY - intendedY;

            // The faction-wide tier is printed as an integer under PL, next to the controller name
            // under PF.
            int pathfindingLevel = (int)GetFactionPathfindingLevel(data);

            string activeController =
                GetActivePathfindingController(data, botId);

            // -1,-1 is printed under RTX whenever the bot has no live refinery target, so a valid
            // return point and a missing one stay distinguishable.
            float gpsX = -1f;
            float gpsY = -1f;

            int targetBuildingIndex = data.TargetBuildingIndex[botId];
            if (targetBuildingIndex >= 0 &&
                targetBuildingIndex < Engine.Main.Core.BuildingsList.Count)
            {
                Building targetBuilding =
                    Engine.Main.Core.BuildingsList[targetBuildingIndex];

                // Destroyed refineries and non-refinery targets leave the -1 sentinel in place.
                if (targetBuilding is Refinery && !targetBuilding.IsDestroyed)
                {
                    Engine.Math.Vector3 returnPoint =
                        targetBuilding.ReturnPoint;

                    gpsX = returnPoint.X;
                    gpsY = returnPoint.Y;
                }
            }

            MovementBlockKind blockKind =
                GetTempMovementBlockKind(data, botId);

            float facingDirectionX;
            float facingDirectionY;
            // The facing is derived from the dispersal direction, not from the path direction that
            // D reports, and is then converted into a facing frame (XDF) so the two can be
            // compared in the trace.
            GetTwentyFourWayDirection(
                data.LevelXDispersalDirection[botId],
                out facingDirectionX,
                out facingDirectionY);

            byte x7DStyleFacingDirection =
                SharedBotFacingSystem.CalculateDirectionFrame(
                    facingDirectionX,
                    facingDirectionY);

            // Counts print without decimals, deltas and timers with one place, and push time with
            // two. The tag order is fixed, so changing or inserting a tag changes the layout of
            // every trace line.
            System.Console.WriteLine(
                $"{data.DebugPrefix}{botId} " +
                $"HN{(int)state} HS{state} " +
                $"CG{data.StarCargo[botId]:F0}/{data.StarCargoCapacity[botId]:F0} " +
                $"TB{data.TargetBuildingIndex[botId]} RTX{gpsX:F0},{gpsY:F0} " +
                $"TS{data.TargetStarIndex[botId]} " +
                $"HT{(data.HasTarget[botId] ? 1 : 0)} " +
                $"HR{(data.HasHarvestReturnLocation[botId] ? 1 : 0)} " +
                $"RF{(data.HasReachedReturnField[botId] ? 1 : 0)} " +
                $"HRX{data.HarvestReturnX[botId]:F0},{data.HarvestReturnY[botId]:F0} " +
                $"P{finalX:F0},{finalY:F0} " +
                $"N{intentDeltaX:F1},{intentDeltaY:F1} " +
                $"A{actualDeltaX:F1},{actualDeltaY:F1} " +
                $"C{overrideDeltaX:F1},{overrideDeltaY:F1} " +
                $"M{(data.IsMoving[botId] ? 1 : 0)} " +
                $"T{(data.IsTurning[botId] ? 1 : 0)} " +
                $"PL{pathfindingLevel} " +
                $"PF{activeController} " +
                $"K{(int)blockKind} " +
                $"D{FormatTwentyFourWayDirection(data.Level1PathCurrentDirection[botId])} " +
                $"B{data.Level2BoundarySide[botId]} " +
                $"R{data.Level1PathDistanceRemaining[botId]:F0} " +
                $"Q{data.RefineryQueueTicket[botId]} " +
                $"I{(data.HasReachedRefineryApproach[botId] ? 1 : 0)} " +
                $"E{data.RefineryExitDistanceRemaining[botId]:F0} " +
                $"S{(data.MovedByLocalSeparation[botId] ? 1 : 0)} " +
                $"U{(data.MovedByPlacementPush[botId] ? 1 : 0)} " +
                $"W{data.MovementBlockedTime[botId]:F1} " +
                $"V{data.MovementReverseDistanceRemaining[botId]:F0} " +
                $"Z{data.MovementReversePauseTime[botId]:F1} " +
                $"PP{(data.IsBeingPushed[botId] ? 1 : 0)} " +
                $"PX{data.PushDX[botId]:F1} " +
                $"PY{data.PushDY[botId]:F1} " +
                $"PT{data.PushTimeRemaining[botId]:F2} " +
                $"XT{(data.LevelXDispersalTracking[botId] ? 1 : 0)} " +
                $"XA{(data.LevelXDispersalActive[botId] ? 1 : 0)} " +
                $"XS{data.LevelXDispersalStuckTime[botId]:F1} " +
                $"XD{FormatTwentyFourWayDirection(data.LevelXDispersalDirection[botId])} " +
                $"XN{data.LevelXDispersalAttempts[botId]} " +
                $"XR{data.LevelXDispersalDistanceRemaining[botId]:F0} " +
                $"XF{data.RenderFrameIndex[botId]} " +
                $"XDF{x7DStyleFacingDirection}");
        }

        private static void ReportTempDebugPathfindingRealtime(
            CollectorMovementData data,
            int botId,
            float oldX,
            float oldY,
            float finalX,
            float finalY,
            float fallbackTargetX,
            float fallbackTargetY,
            MovementResult movementResult)
        {
            // The two point-in-time X diagnostic probes reached their planned
            // validation state and were removed. The Level X pathfinding
            // decisions themselves remain untouched below.
        }

        /// <summary>
        /// Returns the route memory attached to this data object and creates it on first use, sized
        /// to MaxBots, so every bot index of that faction has a slot. Because the key is the data
        /// instance, each faction keeps its own memory.
        /// </summary>
        private static LevelXRouteMemory GetLevelXRouteMemory(CollectorMovementData data)
        {
            if (!LevelXRouteMemories.TryGetValue(data, out LevelXRouteMemory? memory))
            {
                memory = new LevelXRouteMemory(data.MaxBots);
                LevelXRouteMemories.Add(data, memory);
            }

            return memory;
        }

        /// <summary>
        /// Resets the bot's whole route memory, including breadcrumbs, suspect areas, Level 2
        /// branch tracking, the current journey, the Level 4 controller mode and the decision log,
        /// by zeroing counts and write indices. Stored coordinates in the ring slots are left in
        /// place, but with a count of zero no scan reads them.
        /// </summary>
        private static void ClearLevelXRouteMemory(
            CollectorMovementData data,
            int botId)
        {
            LevelXRouteMemory memory = GetLevelXRouteMemory(data);

            // The old wake record can still be useful for a short time after
            // its team clears, but a newly admitted collector must not inherit
            // directions that belonged to a previous harvest/unload cycle.
            memory.HasWake[botId] = false;
            // With count and write index both zero, the next breadcrumb goes into slot 0 and
            // backtrack scans see an empty ring.
            memory.BreadcrumbCount[botId] = 0;
            memory.BreadcrumbWriteIndex[botId] = 0;
            memory.PotentiallyBadAreaCount[botId] = 0;
            memory.PotentiallyBadAreaWriteIndex[botId] = 0;
            memory.BreadcrumbCaptureX[botId] = 0f;
            memory.BreadcrumbCaptureY[botId] = 0f;
            // A zero mask marks no direction as invalid for the next Level 2 branch.
            memory.Level2InvalidDirectionMask[botId] = 0U;
            memory.Level2BranchStartWriteIndex[botId] = 0;
            memory.Level2BranchStartX[botId] = 0f;
            memory.Level2BranchStartY[botId] = 0f;
            memory.Level2BranchTracking[botId] = false;
            // An inactive journey makes TryRecordLevel6BreadcrumbBacktrack return false until a
            // new journey is set up.
            memory.JourneyActive[botId] = false;
            memory.JourneyTargetX[botId] = 0f;
            memory.JourneyTargetY[botId] = 0f;
            memory.JourneyArrivalDistance[botId] = 0f;
            memory.JourneyPurpose[botId] = NavigationPurpose.None;
            // Mode 0 is not 2, so a bot on the Level 4 tier falls back to Level 3 boundary
            // movement in ExecuteRetainedActivePathfindingMovement until the mode is set again.
            memory.Level4ControllerMode[botId] = 0;
            memory.ReverseRecoveryStartTargetDistance[botId] = 0f;
            memory.DecisionCount[botId] = 0;
            memory.DecisionWriteIndex[botId] = 0;
        }

        /// <summary>
        /// The route debug level is simply the faction's pathfinding tier as an integer.
        /// </summary>
        private static int GetLevelXRouteDebugLevel(CollectorMovementData data)
        {
            return (int)GetFactionPathfindingLevel(data);
        }

        /// <summary>
        /// Appends one position to the bot's 150-slot ring of breadcrumbs, overwriting the oldest
        /// slot once the ring is full.
        /// </summary>
        private static void WriteLevelXRouteBreadcrumb(
            CollectorMovementData data,
            LevelXRouteMemory memory,
            int botId,
            float worldX,
            float worldY)
        {
            // The write index always points at the slot to fill next; once the ring is full, that
            // is also the oldest mark.
            int writeIndex = memory.BreadcrumbWriteIndex[botId];
            memory.BreadcrumbX[botId, writeIndex] = worldX;
            memory.BreadcrumbY[botId, writeIndex] = worldY;
            // A new mark starts with no recorded backtrack, even if its slot held an older mark
            // that had one.
            memory.BreadcrumbBacktrackCount[botId, writeIndex] = 0;
            // Stores the Level 2 invalid-direction mask as it stands now, so each mark keeps the
            // directions that were ruled out when it was laid down.
            memory.BreadcrumbInvalidDirections[botId, writeIndex] =
                memory.Level2InvalidDirectionMask[botId];

            const int breadcrumbCapacity = 150;
            // Wraps at the capacity: a write at index 149 moves the next write to 0.
            memory.BreadcrumbWriteIndex[botId] =
                (writeIndex + 1) % breadcrumbCapacity;
            // The count saturates at 150, so a full ring stays full and the oldest mark is found
            // through the write index.
            memory.BreadcrumbCount[botId] = Math.Min(
                memory.BreadcrumbCount[botId] + 1,
                breadcrumbCapacity);
            // Any written breadcrumb marks the bot as having a wake until ClearLevelXRouteMemory
            // resets it.
            memory.HasWake[botId] = true;
        }

        /// <summary>
        /// On Level 6 and above, during an active journey, finds the nearest older breadcrumb
        /// within 48 units of the given point and flags it as backtracked. Returns true when such a
        /// mark exists, even if it was already flagged.
        /// </summary>
        private static bool TryRecordLevel6BreadcrumbBacktrack(
            CollectorMovementData data,
            LevelXRouteMemory memory,
            int botId,
            float worldX,
            float worldY)
        {
            if ((int)GetFactionPathfindingLevel(data) < 6 ||
                !memory.JourneyActive[botId])
                return false;

            // The current fill level of the ring, between 0 and 150.
            int count = memory.BreadcrumbCount[botId];

            // Skip this bot's only marks and the newest marks captured in
            // this frame. Those nearby marks are usually ordinary movement,
            // not a tighter side passage rediscovered by backtracking.
            int eligibleCount = count - 2;
            // Only the oldest count - 2 marks are scanned. With 5 marks, the oldest 3 are checked;
            // with 2 or fewer there is nothing eligible and the method returns false.
            if (eligibleCount <= 0)
                return false;

            const int breadcrumbCapacity = 150;
            // Comparisons use squared distances, so the 48-unit radius becomes 2304 and no square
            // root is needed.
            const float backtrackMatchDistance = 48f;
            const float backtrackMatchDistanceSquared =
                backtrackMatchDistance * backtrackMatchDistance;

            // Before the ring fills, the oldest mark sits in slot 0. After that it sits at the
            // write index. Example: count 150 and write index 20 scan slots 20 to 149 and then 0
            // to 17, leaving out the two newest marks in slots 18 and 19.
            int oldestIndex = count < breadcrumbCapacity
                ? 0
                : memory.BreadcrumbWriteIndex[botId];

            int bestIndex = -1;
            float bestDistanceSquared = float.MaxValue;

            // Choose the nearest mark but change nothing during the scan.
            for (int relativeIndex = 0;
                 relativeIndex < eligibleCount;
                 relativeIndex++)
            {
                // The modulo walks the ring in age order across the wrap point.
                int breadcrumbIndex =
                    (oldestIndex + relativeIndex) % breadcrumbCapacity;

                float distanceX =
                    worldX - memory.BreadcrumbX[botId, breadcrumbIndex];
                float distanceY =
                    worldY - memory.BreadcrumbY[botId, breadcrumbIndex];
                float distanceSquared =
                    (distanceX * distanceX) + (distanceY * distanceY);

                // Marks farther than 48 units are never candidates, however few marks remain.
                if (distanceSquared > backtrackMatchDistanceSquared)
                    continue;

                // Only a strictly closer mark replaces the best one, so on equal distance the
                // older mark wins.
                if (distanceSquared >= bestDistanceSquared)
                    continue;

                bestIndex = breadcrumbIndex;
                bestDistanceSquared = distanceSquared;
            }

            // No mark within range means no backtrack is recorded.
            if (bestIndex < 0)
                return false;

            // The counter is capped at 1, so it works as a flag and repeated backtracks to the
            // same mark do not raise it.
            if (memory.BreadcrumbBacktrackCount[botId, bestIndex] < 1)
                memory.BreadcrumbBacktrackCount[botId, bestIndex]++;

            return true;
        }

        /// <summary>
        /// Clears the bot's route memory on every call made while it is unloading, so a new trip
        /// out of the refinery never starts with breadcrumbs or a journey left over from the
        /// previous trip.
        /// </summary>
        private static void RecordLevelXRouteBreadcrumbs(
            CollectorMovementData data,
            int botId,
            float worldX,
            float worldY)
        {
            if (data.HarvestState[botId] == HarvesterState.Unloading)
                ClearLevelXRouteMemory(data, botId);
        }

        /// <summary>
        /// Continues the bot's current pathfinding movement on frames between the one-second
        /// re-evaluations, without picking new directions. A dash with distance left always goes
        /// first; after that the Level 4, Level 3 and Level 2 flags are checked in that order. A
        /// bot with none of these flags holds its position this frame.
        /// </summary>
        private static void ExecuteRetainedActivePathfindingMovement(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            float worldX,
            float worldY,
            float dt)
        {
            // Any remaining dash distance takes precedence over boundary walking on every tier.
            if (data.Level1PathDistanceRemaining[botId] > 0f)
            {
                MovementResult retainedDashResult =
                    ExecutePathfindingDash(
                        data,
                        opposingData,
                        botId,
                        worldX,
                        worldY,
                        dt,
                        data.Level1PathDistanceRemaining[botId]);

                // When a retained dash is blocked, escalation starts at once instead of waiting
                // for the next timed update. The dash direction is passed on as the intent
                // direction.
                if (retainedDashResult == MovementResult.Blocked)
                {
                    // Checks whether the dash direction itself runs into the world edge, so the
                    // tier handler can tell an edge from an obstacle.
                    bool retainedBlockedByWorldBounds =
                        IsLevel2DirectionBlockedByWorldBounds(
                            data,
                            botId,
                            worldX,
                            worldY,
                            data.Level1PathCurrentDirection[botId]);

                    // Bots on the Level 4 tier aim at their Level 4 target; every other tier aims
                    // at the Level 3 target fields.
                    float retainedTargetX =
                        data.IsLevel4Pathfinding[botId]
                            ? data.Level4TargetX[botId]
                            : data.Level3TargetX[botId];

                    float retainedTargetY =
                        data.IsLevel4Pathfinding[botId]
                            ? data.Level4TargetY[botId]
                            : data.Level3TargetY[botId];

                    BeginBlockedPathfinding(
                        data,
                        opposingData,
                        botId,
                        worldX,
                        worldY,
                        data.Level1PathDirectionX[botId],
                        data.Level1PathDirectionY[botId],
                        retainedTargetX,
                        retainedTargetY,
                        retainedBlockedByWorldBounds,
                        dt);
                }

                // A dash frame never also performs boundary movement, whether it progressed,
                // arrived or was blocked.
                return;
            }

            if (data.IsLevel4Pathfinding[botId])
            {
                // Controller mode 2 makes a Level 4 bot walk with the Level 2 boundary routine;
                // any other mode, including the 0 set by ClearLevelXRouteMemory, uses the Level 3
                // routine.
                if (GetLevelXRouteMemory(data).Level4ControllerMode[botId] == 2)
                    ExecuteLevel2BoundaryMovement(
                        data,
                        opposingData,
                        botId,
                        worldX,
                        worldY,
                        dt);
                else
                    ExecuteLevel3BoundaryMovement(
                        data,
                        opposingData,
                        botId,
                        worldX,
                        worldY,
                        dt);

                return;
            }

            if (data.IsLevel3Pathfinding[botId])
            {
                ExecuteLevel3BoundaryMovement(
                    data,
                    opposingData,
                    botId,
                    worldX,
                    worldY,
                    dt);

                return;
            }

            if (data.IsLevel2Pathfinding[botId])
            {
                ExecuteLevel2BoundaryMovement(
                    data,
                    opposingData,
                    botId,
                    worldX,
                    worldY,
                    dt);

                return;
            }

            // With no tier flag set, the next position equals the current one, so the bot stays
            // where it is this frame.
            data.NextX[botId] = worldX;
            data.NextY[botId] = worldY;
        }

        /// <summary>
        /// Returns false when the bot is not pathfinding; true means this method has set the bot's
        /// movement for the frame. The Level 1 flag serves as the master flag, so it must stay set
        /// while any higher tier is active, or none of them runs here.
        /// </summary>
        private static bool UpdateActivePathfinding(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            float worldX,
            float worldY,
            float dt)
        {
            if (!data.IsLevel1Pathfinding[botId])
                return false;

            // Collector-state work (GPS/return/unload/idle/repath) remains real-time.
            // This only rate-limits active pathfinding/progress evaluation. Level 1
            // and Level 2 deliberately use the same retained one-second cadence as
            // Levels 3 and 4 to protect the baseline early-tier player experience.
            float[] updateTimers = GetLevelXPathfindingUpdateTimers(data);
            // The timer counts down by frame time. After it is reset to 1, at dt = 0.016 about 62
            // frames use retained movement before the next full evaluation.
            updateTimers[botId] -= dt;
            if (updateTimers[botId] > 0f)
            {
                // These counters only advance for the hostile faction, and only when shared-system
                // instrumentation is enabled.
                if (Engine.Main.Core.TempDebugInstrumentationEnabledForSharedSystems && data == CollectorMovementFactions.Hostile) _tempPerformanceActivePathfindingDeferred++;
                ExecuteRetainedActivePathfindingMovement(data, opposingData, botId, worldX, worldY, dt);
                return true;
            }

            // The timer is reset to a full second instead of carrying over the overshoot, so the
            // cadence can drift by up to one frame per cycle.
            updateTimers[botId] = 1f;

            if (Engine.Main.Core.TempDebugInstrumentationEnabledForSharedSystems && data == CollectorMovementFactions.Hostile) _tempPerformanceActivePathfindingExecutions++;

            // The Level 4 flag covers Levels 4, 5 and 6; which handler runs depends on the
            // faction's current tier, not on the bot.
            if (data.IsLevel4Pathfinding[botId])
            {
                PathfindingLevel activeLevel =
                    GetFactionPathfindingLevel(data);

                // Tiers are compared as integers, so any level at or above Level 6 takes this
                // branch.
                if ((int)activeLevel >= (int)PathfindingLevel.Level6)
                {
                    RunLevel6Pathfinding(
                        data,
                        opposingData,
                        botId,
                        PathfindingEvent.Update,
                        worldX,
                        worldY,
                        0f,
                        0f,
                        data.Level4TargetX[botId],
                        data.Level4TargetY[botId],
                        false,
                        dt);
                }
                else if ((int)activeLevel >= (int)PathfindingLevel.Level5)
                {
                    RunLevel5Pathfinding(
                        data,
                        opposingData,
                        botId,
                        PathfindingEvent.Update,
                        worldX,
                        worldY,
                        0f,
                        0f,
                        data.Level4TargetX[botId],
                        data.Level4TargetY[botId],
                        false,
                        dt);
                }
                else
                {
                    RunLevel4Pathfinding(
                        data,
                        opposingData,
                        botId,
                        PathfindingEvent.Update,
                        worldX,
                        worldY,
                        0f,
                        0f,
                        data.Level4TargetX[botId],
                        data.Level4TargetY[botId],
                        false,
                        dt);
                }

                return true;
            }

            // Level 3 updates aim at the Level 3 target fields.
            if (data.IsLevel3Pathfinding[botId])
            {
                RunLevel3Pathfinding(
                    data,
                    opposingData,
                    botId,
                    PathfindingEvent.Update,
                    worldX,
                    worldY,
                    0f,
                    0f,
                    data.Level3TargetX[botId],
                    data.Level3TargetY[botId],
                    false,
                    dt);

                return true;
            }

            // Level 2 has no target fields of its own and passes the Level 3 target.
            if (data.IsLevel2Pathfinding[botId])
            {
                RunLevel2Pathfinding(
                    data,
                    opposingData,
                    botId,
                    PathfindingEvent.Update,
                    worldX,
                    worldY,
                    0f,
                    0f,
                    data.Level3TargetX[botId],
                    data.Level3TargetY[botId],
                    false,
                    dt);

                return true;
            }

            // A bot with only the Level 1 flag gets the basic Level 1 update, which takes no
            // target.
            RunLevel1Pathfinding(
                data,
                opposingData,
                botId,
                PathfindingEvent.Update,
                worldX,
                worldY,
                0f,
                0f,
                dt);

            return true;
        }

        /// <summary>
        /// Moves the bot toward a point that lies the remaining dash distance away along the stored
        /// path direction, then reduces the remaining distance by the step actually taken this
        /// frame. Returns the core movement result unchanged.
        /// </summary>
        private static MovementResult ExecutePathfindingDash(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            float worldX,
            float worldY,
            float dt,
            float remainingDistance)
        {
            // The target is recomputed from the current position every frame, so pushes or
            // separation during the dash shift the whole target along with the bot.
            float targetX =
                worldX +
                (data.Level1PathDirectionX[botId] * remainingDistance);

            float targetY =
                worldY +
                (data.Level1PathDirectionY[botId] * remainingDistance);

            MovementResult dashResult =
                MoveTowardsDestinationCore(
                    data,
                    opposingData,
                    botId,
                    targetX,
                    targetY,
                    dt,
                    0.0001f,
                    true,
                    false);

            // The step is measured from the position the core wrote, not from the intended speed,
            // so a partly obstructed frame uses up only the distance really travelled.
            float dashDeltaX = data.NextX[botId] - worldX;
            float dashDeltaY = data.NextY[botId] - worldY;

            float dashStep =
                MathF.Sqrt(
                    (dashDeltaX * dashDeltaX) +
                    (dashDeltaY * dashDeltaY));

            // Example: 80 units remaining and a measured step of 3.5 leave 76.5. The Max keeps the
            // value from going negative on the final step. A blocked result leaves the distance
            // unchanged, so the same dash resumes later.
            if (dashResult == MovementResult.Progressed && dashStep > 0f)
            {
                data.Level1PathDistanceRemaining[botId] =
                    MathF.Max(0f, remainingDistance - dashStep);
            }

            // Arrival ends the dash outright, even if the measured step was shorter than the
            // distance that was left.
            if (dashResult == MovementResult.Arrived)
            {
                data.Level1PathDistanceRemaining[botId] = 0f;
            }

            ReportTempDebugPathfindingRealtime(
                data,
                botId,
                worldX,
                worldY,
                data.NextX[botId],
                data.NextY[botId],
                targetX,
                targetY,
                dashResult);

            return dashResult;
        }

        /// <summary>
        /// Walks along the stored path direction on the Level 2 tier. A zero direction ends
        /// pathfinding, and a blocked step is handed back to the pathfinding tiers.
        /// </summary>
        private static void ExecuteLevel2BoundaryMovement(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            float worldX,
            float worldY,
            float dt)
        {
            float directionX =
                data.Level1PathDirectionX[botId];
            float directionY =
                data.Level1PathDirectionY[botId];

            // A squared length of 1e-8 or less means a direction length of at most 1e-4, which is
            // treated as having no direction.
            if ((directionX * directionX) +
                (directionY * directionY) <= 0.00000001f)
            {
                CompletePathfinding(data, botId, worldX, worldY);
                return;
            }

            // This target is only a direction. The boundary oracle scans to the actual
            // world bounds, which also keeps shortened Level 2R remote legs from
            // treating the new destination as the end of the legitimate side.
            // The oracle still measures to the actual world edge; this far point
            // merely supplies a direction and can never behave as a false edge.
            float projectionDistance =
                MathF.Max(TerrainSystem.WorldWidth, TerrainSystem.WorldHeight) * 2f;

            float destinationTargetX =
                worldX + (directionX * projectionDistance);

            float destinationTargetY =
                worldY + (directionY * projectionDistance);

            // This call uses the same arguments as a dash except the final flag, which is true
            // here and false there.
            MovementResult result = MoveTowardsDestinationCore(data, opposingData, botId, destinationTargetX, destinationTargetY, dt, 0.0001f, true, true);

            if (result == MovementResult.Blocked)
            {
                // Checks whether the next step in this direction is stopped by the world edge
                // rather than by an obstacle; the result is passed to the tier handler.
                bool blockedByWorldBounds =
                    IsLevelXDestinationStepBlockedByWorldBounds(data, botId, worldX, worldY, directionX, directionY, dt);

                // On faction Level 5 and above, a terrain block escalates to Level 5 with the
                // Level 4 target, even though this bot was walking on the Level 2 tier. Other
                // blocks, or lower faction tiers, stay on Level 2 with the Level 3 target.
                if ((int)GetFactionPathfindingLevel(data) >= (int)PathfindingLevel.Level5 &&
                    GetTempMovementBlockKind(data, botId) == MovementBlockKind.Terrain)
                {
                    RunLevel5Pathfinding(
                        data,
                        opposingData,
                        botId,
                        PathfindingEvent.Blocked,
                        worldX,
                        worldY,
                        directionX,
                        directionY,
                        data.Level4TargetX[botId],
                        data.Level4TargetY[botId],
                        blockedByWorldBounds,
                        dt);
                }
                else
                {
                    RunLevel2Pathfinding(
                        data,
                        opposingData,
                        botId,
                        PathfindingEvent.Blocked,
                        worldX,
                        worldY,
                        directionX,
                        directionY,
                        data.Level3TargetX[botId],
                        data.Level3TargetY[botId],
                        blockedByWorldBounds,
                        dt);
                }

                return;
            }

            ReportTempDebugPathfindingRealtime(data, botId, worldX, worldY, data.NextX[botId], data.NextY[botId], destinationTargetX, destinationTargetY, result);
        }

        /// <summary>
        /// Works like ExecuteLevel2BoundaryMovement but on the Level 3 tier: a blocked step goes to
        /// Level 3 unless the faction is on Level 5 or above and the block is terrain.
        /// </summary>
        private static void ExecuteLevel3BoundaryMovement(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            float worldX,
            float worldY,
            float dt)
        {
            float directionX = data.Level1PathDirectionX[botId];
            float directionY = data.Level1PathDirectionY[botId];

            // As on Level 2, a direction no longer than 1e-4 ends pathfinding instead of
            // projecting a target.
            if ((directionX * directionX) + (directionY * directionY) <= 0.00000001f)
            {
                CompletePathfinding(data, botId, worldX, worldY);
                return;
            }

            // Reuse the existing boundary approach and terrain-looking movement.
            // The normal target scan is the authority: reaching the world edge in the new
            // travel direction counts as the perpendicular boundary contact. This deliberately
            // ignores a stale side captured at current.Level1PathStartX/Y. The far projected
            // point is still only a direction target; the boundary oracle scans to the real
            // edge, so the farther point cannot create a false boundary or dispersal pulse.
            // The oracle still measures to the actual world edge; this far point
            // merely supplies a direction and can never behave as a false edge.
            float projectionDistance = MathF.Max(TerrainSystem.WorldWidth, TerrainSystem.WorldHeight) * 2f;
            // The far point is the same multiple of the larger world dimension used on Level 2.
            float destinationTargetX =
                worldX + (directionX * projectionDistance);
            float destinationTargetY =
                worldY + (directionY * projectionDistance);

            MovementResult result = MoveTowardsDestinationCore(data, opposingData, botId, destinationTargetX, destinationTargetY, dt, 0.0001f, true, true);

            // Only a blocked result changes the tier; a move that progresses or arrives keeps
            // walking on the next frame.
            if (result == MovementResult.Blocked)
            {
                bool blockedByWorldBounds =
                    IsLevelXDestinationStepBlockedByWorldBounds(data, botId, worldX, worldY, directionX, directionY, dt);

                if ((int)GetFactionPathfindingLevel(data) >= (int)PathfindingLevel.Level5 &&
                    GetTempMovementBlockKind(data, botId) == MovementBlockKind.Terrain)
                {
                    RunLevel5Pathfinding(
                        data,
                        opposingData,
                        botId,
                        PathfindingEvent.Blocked,
                        worldX,
                        worldY,
                        directionX,
                        directionY,
                        data.Level4TargetX[botId],
                        data.Level4TargetY[botId],
                        blockedByWorldBounds,
                        dt);
                }
                else
                {
                    // Non-terrain blocks, and faction tiers below Level 5, re-run Level 3 with the
                    // Blocked event.
                    RunLevel3Pathfinding(
                        data,
                        opposingData,
                        botId,
                        PathfindingEvent.Blocked,
                        worldX,
                        worldY,
                        directionX,
                        directionY,
                        data.Level3TargetX[botId],
                        data.Level3TargetY[botId],
                        blockedByWorldBounds,
                        dt);
                }

                return;
            }

            ReportTempDebugPathfindingRealtime(data, botId, worldX, worldY, data.NextX[botId], data.NextY[botId], destinationTargetX, destinationTargetY, result);
        }

        /// <summary>
        /// Ends the current detour at the given position. If the bot is standing at its refinery's
        /// unload point it switches to Unloading; otherwise it resumes movement according to its
        /// harvest state. It always resets pathfinding and holds the bot in place this frame.
        /// </summary>
        private static void CompletePathfinding(
            CollectorMovementData data,
            int botId,
            float worldX,
            float worldY)
        {
            int targetBuildingIndex =
                data.TargetBuildingIndex[botId];

            // Null for an index outside the building list or for a building that is not a
            // refinery; the unload check below then decides with a null refinery.
            Refinery? targetRefinery =
                targetBuildingIndex >= 0 &&
                targetBuildingIndex < Engine.Main.Core.BuildingsList.Count
                    ? Engine.Main.Core.BuildingsList[targetBuildingIndex] as Refinery
                    : null;

            // Reaching the unload point clears the GPS route and all refinery approach and exit
            // state, and stops movement. The queue ticket is left alone, as the comment inside the
            // branch says.
            if (HasReachedRefineryUnloadPoint(
                    data,
                    botId,
                    targetRefinery,
                    worldX,
                    worldY))
            {
                CollectorGpsSystem.ClearTargetRoute(data, botId);

                // Intentionally keep the queue ticket alive while unloading so the
                // driveway owner is not released before it has moved on.
                data.HarvestState[botId] =
                    HarvesterState.Unloading;

                data.RefineryQueueRecheckTimer[botId] = 0f;
                data.HasReachedRefineryApproach[botId] = false;
                data.RefineryExitDirectionX[botId] = 0f;
                data.RefineryExitDirectionY[botId] = 0f;
                data.RefineryExitDistanceRemaining[botId] = 0f;
                data.IsMoving[botId] = false;
                CancelInitialTurn(data, botId);
            }

            // Runs on both paths, so after this call the bot is out of pathfinding whether or not
            // it arrived at the unload point.
            ResetPathfinding(data, botId, false);

            // A harvest route needs both a target flag and a valid star index; a negative index
            // counts as no route.
            bool hasHarvestRoute =
                data.HasTarget[botId] &&
                data.TargetStarIndex[botId] >= 0;

            bool returningToRefinery =
                data.HarvestState[botId] ==
                HarvesterState.ReturningToRefinery;

            bool leavingRefinery =
                data.HarvestState[botId] ==
                HarvesterState.LeavingRefinery;

            bool returningToField =
                data.HarvestState[botId] ==
                HarvesterState.ReturningToField;

            // Recomputed after the unload branch. A bot that was just set to Unloading moves on
            // only if it still has a harvest route; any travelling state also resumes movement.
            data.IsMoving[botId] =
                hasHarvestRoute ||
                returningToRefinery ||
                leavingRefinery ||
                returningToField;

            // A bot that resumes movement starts with a turn, and the accumulator is cleared so
            // that the turn begins from zero.
            data.IsTurning[botId] =
                data.IsMoving[botId];

            data.TurnStepAccumulator[botId] = 0f;

            // The position is held for this frame; normal movement takes over on the next one.
            data.NextX[botId] = worldX;
            data.NextY[botId] = worldY;
        }

        /// <summary>
        /// Unlike CompletePathfinding alone, which clears the GPS route only when the bot reaches
        /// the unload point, this always clears it before completing.
        /// </summary>
        private static void CompletePathfindingAndReacquireGps(
            CollectorMovementData data,
            int botId,
            float worldX,
            float worldY)
        {
            CollectorGpsSystem.ClearTargetRoute(data, botId);
            CompletePathfinding(data, botId, worldX, worldY);
        }

        /// <summary>
        /// Routes a blocked movement to the pathfinding tier that matches the faction's level,
        /// starting from the highest. Levels 6 and 5 are chosen by the faction level alone; Levels
        /// 4 down to 1 are also chosen when the bot already has that tier's flag set. The event is
        /// Blocked when the bot already runs that tier and StartBlocked when it is only now
        /// entering it. Example: faction Level 3 with the bot's Level 4 flag still set goes to
        /// Level 4 with the Blocked event.
        /// </summary>
        private static void BeginBlockedPathfinding(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            float worldX,
            float worldY,
            float intentDirectionX,
            float intentDirectionY,
            float targetX,
            float targetY,
            bool blockedByWorldBounds,
            float dt)
        {
            PathfindingLevel activeLevel =
                GetFactionPathfindingLevel(data);

            // Level 6 and Level 5 use the Level 4 flag to tell a continuing detour from a new one.
            if ((int)activeLevel >= (int)PathfindingLevel.Level6)
            {
                PathfindingEvent level6Event =
                    data.IsLevel4Pathfinding[botId]
                        ? PathfindingEvent.Blocked
                        : PathfindingEvent.StartBlocked;

                RunLevel6Pathfinding(
                    data,
                    opposingData,
                    botId,
                    level6Event,
                    worldX,
                    worldY,
                    intentDirectionX,
                    intentDirectionY,
                    targetX,
                    targetY,
                    blockedByWorldBounds,
                    dt);

                return;
            }

            if ((int)activeLevel >= (int)PathfindingLevel.Level5)
            {
                PathfindingEvent level5Event =
                    data.IsLevel4Pathfinding[botId]
                        ? PathfindingEvent.Blocked
                        : PathfindingEvent.StartBlocked;

                RunLevel5Pathfinding(
                    data,
                    opposingData,
                    botId,
                    level5Event,
                    worldX,
                    worldY,
                    intentDirectionX,
                    intentDirectionY,
                    targetX,
                    targetY,
                    blockedByWorldBounds,
                    dt);

                return;
            }

            // Preserve the older Level 4 behavior when Level 5 is inactive,
            // including direct faction-driven tests that set pathfindingLevel = 4.
            if (data.IsLevel4Pathfinding[botId] ||
                activeLevel == PathfindingLevel.Level4)
            {
                PathfindingEvent level4Event =
                    data.IsLevel4Pathfinding[botId]
                        ? PathfindingEvent.Blocked
                        : PathfindingEvent.StartBlocked;

                RunLevel4Pathfinding(
                    data,
                    opposingData,
                    botId,
                    level4Event,
                    worldX,
                    worldY,
                    intentDirectionX,
                    intentDirectionY,
                    targetX,
                    targetY,
                    blockedByWorldBounds,
                    dt);

                return;
            }

            // Reached only when neither the faction level nor the bot's own flags select Level 4
            // or higher.
            if (data.IsLevel3Pathfinding[botId] ||
                activeLevel == PathfindingLevel.Level3)
            {
                PathfindingEvent level3Event =
                    data.IsLevel3Pathfinding[botId]
                        ? PathfindingEvent.Blocked
                        : PathfindingEvent.StartBlocked;

                RunLevel3Pathfinding(
                    data,
                    opposingData,
                    botId,
                    level3Event,
                    worldX,
                    worldY,
                    intentDirectionX,
                    intentDirectionY,
                    targetX,
                    targetY,
                    blockedByWorldBounds,
                    dt);

                return;
            }

            if (data.IsLevel2Pathfinding[botId] ||
                activeLevel == PathfindingLevel.Level2)
            {
                PathfindingEvent level2Event =
                    data.IsLevel2Pathfinding[botId]
                        ? PathfindingEvent.Blocked
                        : PathfindingEvent.StartBlocked;

                RunLevel2Pathfinding(
                    data,
                    opposingData,
                    botId,
                    level2Event,
                    worldX,
                    worldY,
                    intentDirectionX,
                    intentDirectionY,
                    targetX,
                    targetY,
                    blockedByWorldBounds,
                    dt);

                return;
            }

            if (data.IsLevel1Pathfinding[botId] ||
                activeLevel == PathfindingLevel.Level1)
            {
                PathfindingEvent level1Event =
                    data.IsLevel1Pathfinding[botId]
                        ? PathfindingEvent.Blocked
                        : PathfindingEvent.StartBlocked;

                RunLevel1Pathfinding(
                    data,
                    opposingData,
                    botId,
                    level1Event,
                    worldX,
                    worldY,
                    intentDirectionX,
                    intentDirectionY,
                    dt);

                return;
            }

            // With no tier selected, the bot stops moving; nothing else about its state is
            // changed.
            data.IsMoving[botId] = false;
        }

        /// <summary>
        /// Runs the basic random detour. StartBlocked turns a quarter of the direction count to a
        /// random side and begins a first dash; Blocked picks a random new direction. Update
        /// continues the dash, starts a second, longer dash after the first one, and completes
        /// pathfinding after the second. Both direction choices are passed through
        /// ChooseLevel1UnfailedDirection before use.
        /// </summary>
        private static void RunLevel1Pathfinding(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            PathfindingEvent pathfindingEvent,
            float worldX,
            float worldY,
            float intentDirectionX,
            float intentDirectionY,
            float dt)
        {
            if (pathfindingEvent == PathfindingEvent.StartBlocked)
            {
                // The intent vector is converted to a direction index so it can be turned by index
                // steps.
                byte intentDirection = DirectionVectorToTwentyFourWay(intentDirectionX, intentDirectionY);

                // The side is chosen with a 50/50 draw: minus or plus a quarter of the direction
                // count.
                int attemptStep =
                    data.Random.Next(0, 2) == 0
                        ? -(TWENTY_FOUR_WAY_DIRECTION_COUNT / 4)
                        : TWENTY_FOUR_WAY_DIRECTION_COUNT / 4;

                // The sum can fall below zero or reach past the count, so it is wrapped back into
                // range before use.
                byte firstDirection = WrapTwentyFourWayDirection(intentDirection + attemptStep);
                byte selectedFirstDirection = ChooseLevel1UnfailedDirection(data, botId, worldX, worldY, firstDirection);

                // The reset comes before any new field is written, so the values set below belong
                // only to this new detour.
                ResetPathfinding(data, botId, false);

                // Keeps the original intent direction, before any turn, as the base of this
                // detour.
                data.Level1PathBaseDirection[botId] =
                    intentDirection;

                data.IsLevel1Pathfinding[botId] =
                    true;

                SetPathfindingDirection(data, botId, selectedFirstDirection);

                // Dash phase 1 is the first leg; the Update path uses it to start the second leg.
                data.Level1PathDash[botId] =
                    1;

                // The first leg runs between 60 and LEVEL1_PATH_DISTANCE_MAX units.
                data.Level1PathDistanceRemaining[botId] =
                    RandomFloat(data, 60f, LEVEL1_PATH_DISTANCE_MAX);

                // The bot turns in place before moving off in the new direction.
                data.IsMoving[botId] =
                    false;

                data.IsTurning[botId] =
                    true;

                data.TurnStepAccumulator[botId] =
                    0f;

                return;
            }

            if (pathfindingEvent == PathfindingEvent.Blocked)
            {
                // The direction that just failed is logged as a route decision before a new one is
                // chosen.
                byte currentDirection = data.Level1PathCurrentDirection[botId];
                RecordLevelXRouteDecision(data, botId, worldX, worldY, currentDirection);
                // Draws from one fewer value than the count and steps past the current direction,
                // so every other direction is equally likely and the current one is never chosen.
                // Example: with current direction 5, a draw of 4 stays 4, a draw of 5 becomes 6,
                // and the highest draw moves up to the last index.
                byte nextDirection = (byte)data.Random.Next(0, TWENTY_FOUR_WAY_DIRECTION_COUNT - 1);
                if (nextDirection >= currentDirection)
                    nextDirection++;
                byte selectedDirection = ChooseLevel1UnfailedDirection(data, botId, worldX, worldY, nextDirection);

                // The attempt counter wraps at the direction count instead of overflowing the
                // byte.
                data.Level1PathAttempt[botId] = (byte)((data.Level1PathAttempt[botId] + 1) % TWENTY_FOUR_WAY_DIRECTION_COUNT);

                SetPathfindingDirection(data, botId, selectedDirection);

                // A blocked retry gets a new first-leg distance but keeps its current dash phase.
                data.Level1PathDistanceRemaining[botId] =
                    RandomFloat(data, 60f, LEVEL1_PATH_DISTANCE_MAX);

                data.IsMoving[botId] =
                    false;

                data.IsTurning[botId] =
                    true;

                data.TurnStepAccumulator[botId] =
                    0f;

                return;
            }

            // Update path: the remaining distance decides between continuing the dash and ending
            // the current leg.
            float remainingDistance =
                data.Level1PathDistanceRemaining[botId];

            // While the leg has distance left, each update only continues the dash.
            if (remainingDistance > 0f)
            {
                ExecutePathfindingDash(
                    data,
                    opposingData,
                    botId,
                    worldX,
                    worldY,
                    dt,
                    remainingDistance);

                return;
            }

            // After the first leg ends, a second leg starts, unless the bot is unloading or
            // already at its unload point; those cases go straight to completion.
            if (data.Level1PathDash[botId] == 1 &&
                data.HarvestState[botId] !=
                    HarvesterState.Unloading &&
                !HasReachedRefineryUnloadPoint(
                    data,
                    botId,
                    worldX,
                    worldY))
            {
                data.Level1PathDash[botId] =
                    2;

                // The second leg starts at LEVEL1_PATH_DISTANCE_MIN instead of 60 and begins
                // moving at once, without another turn.
                data.Level1PathDistanceRemaining[botId] =
                    RandomFloat(data, LEVEL1_PATH_DISTANCE_MIN, LEVEL1_PATH_DISTANCE_MAX);

                data.IsMoving[botId] =
                    true;

                data.IsTurning[botId] =
                    false;

                data.TurnStepAccumulator[botId] =
                    0f;

                return;
            }

            // Reached after the second leg, or when the first leg ends at the unload point or
            // while unloading.
            CompletePathfinding(data, botId, worldX, worldY);
        }

        /// <summary>
        /// Level 2 reuses the Level 1 logic and ignores the target and world-bounds arguments.
        /// Afterwards it copies the Level 1 flag into the Level 2 flag, so the bot stays on Level 2
        /// exactly as long as the Level 1 detour continues.
        /// </summary>
        private static void RunLevel2Pathfinding(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            PathfindingEvent pathfindingEvent,
            float worldX,
            float worldY,
            float intentDirectionX,
            float intentDirectionY,
            float targetX,
            float targetY,
            bool blockedByWorldBounds,
            float dt)
        {
            RunLevel1Pathfinding(
                data,
                opposingData,
                botId,
                pathfindingEvent,
                worldX,
                worldY,
                intentDirectionX,
                intentDirectionY,
                dt);

            data.IsLevel2Pathfinding[botId] =
                data.IsLevel1Pathfinding[botId];
        }
    }
}
