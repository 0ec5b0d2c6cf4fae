using System;
using System.Collections.Generic;
using System.Diagnostics;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Game;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.CollisionSystem;

namespace MyFourthGame.Game.GameSystems
{
    public static partial class SharedCollectorMovementSystem
    {
        /// <summary>
        /// Decides this tick's next position for collector i of data and writes it to NextX/NextY.
        /// opposingData is the other faction's collector set and is only handed on to helpers.
        /// Steps run in priority order and each decisive step returns, so a collector that is being
        /// pushed, dispersing or held by a watchdog does not reach the harvest state machine below
        /// on that tick.
        /// </summary>
        private static void UpdateBotFull(CollectorMovementData data, CollectorMovementData opposingData, int i, float dt)
        {
            float currentX = data.X[i];
            float currentY = data.Y[i];
            // Reset first so a block kind set on an earlier tick does not linger; helpers further
            // down may record a new one for this tick.
            SetTempMovementBlockKind(data, i, MovementBlockKind.None);

            // Queue admission is checked before anything else, so a waiting collector can start
            // driving in on the same tick its ticket is admitted. Collectors flagged
            // PushFromPlacement skip this and stay in WaitingForRefinery until that flag clears.
            if (!data.PushFromPlacement[i] &&
                data.HarvestState[i] == HarvesterState.WaitingForRefinery)
            {
                int activeQueueBuilding = data.TargetBuildingIndex[i];
                long activeQueueTicket = data.RefineryQueueTicket[i];
                // Resolves the queued refinery only when the index is in range and the building
                // really is a Refinery. An index of -1, a stale index past the end of the list, or
                // another building type all give null, and the admission step is skipped.
                Refinery admittedRefinery = activeQueueBuilding >= 0 &&
                    activeQueueBuilding < Core.BuildingsList.Count &&
                    Core.BuildingsList[activeQueueBuilding] is Refinery
                    ? Core.BuildingsList[activeQueueBuilding] as Refinery
                    : null;

                // A ticket of 0 means none is held, so only positive tickets are checked against
                // the refinery.
                if (admittedRefinery != null &&
                    !admittedRefinery.IsDestroyed &&
                    activeQueueTicket > 0L)
                {
                    // When nobody is admitted, the refinery is prompted to release its next
                    // waiting collector first. If this collector's ticket is next, the admission
                    // check below can then succeed on this same tick.
                    if (!admittedRefinery.HasAdmittedCollector)
                    {
                        admittedRefinery.TryReleaseNextWaitingCollector();
                    }

                    if (admittedRefinery.IsAdmittedTicket(activeQueueTicket))
                    {
                        // Admitted: switch back to driving in, drop any leftover push, stop, and
                        // request a turn. Resetting the pathfinding timer and static collision
                        // state means the drive to the unload point starts fresh rather than from
                        // whatever was left over while queued.
                        data.HarvestState[i] = HarvesterState.ReturningToRefinery;
                        data.RefineryQueueRecheckTimer[i] = 0f;
                        data.PushDX[i] = 0f;
                        data.PushDY[i] = 0f;
                        data.PushTimeRemaining[i] = 0f;
                        data.IsBeingPushed[i] = false;
                        data.IsMoving[i] = false;
                        data.IsTurning[i] = true;
                        data.TurnStepAccumulator[i] = 0f;
                        ResetLevelXPathfindingUpdateTimer(data, i);
                        ResetLevelXStaticCollisionState(data, i);
                    }
                }
            }

            // An active push overrides everything else, but only when it actually moved the
            // collector. If ApplyPush leaves the position unchanged, the tick falls through to the
            // normal steps below.
            if (data.IsBeingPushed[i] && data.PushTimeRemaining[i] > 0f)
            {
                float px = currentX;
                float py = currentY;
                ApplyPush(data, i, dt, ref px, ref py);
                if (px != currentX || py != currentY)
                {
                    data.NextX[i] = px;
                    data.NextY[i] = py;
                    return;
                }
            }

            // A queued collector that is neither being placed nor pushed holds still, with its
            // position copied unchanged and any initial turn cancelled. The later
            // WaitingForRefinery branch is therefore reached only by a collector with one of those
            // flags set.
            if (data.HarvestState[i] == HarvesterState.WaitingForRefinery &&
                !data.PushFromPlacement[i] &&
                !data.IsBeingPushed[i])
            {
                data.IsMoving[i] = false;
                CancelInitialTurn(data, i);
                data.NextX[i] = currentX;
                data.NextY[i] = currentY;
                return;
            }

            // Dispersal that is already in progress gets first claim on the tick, ahead of
            // deadlock recovery.
            if (data.LevelXDispersalActive[i] &&
                UpdateLevelXDispersal(data, opposingData, i, currentX, currentY, dt))
            {
                return;
            }

            // Deadlock recovery runs next; when it returns true it has taken the tick and nothing
            // further runs.
            if (UpdateMovementDeadlockRecovery(data, opposingData, i, currentX, currentY, dt))
            {
                return;
            }

            // Dispersal is consulted a second time here, after deadlock recovery declined the
            // tick. This call runs whether or not LevelXDispersalActive was set.
            if (UpdateLevelXDispersal(
                data,
                opposingData,
                i,
                currentX,
                currentY,
                dt))
            {
                return;
            }

            // When the refinery-approach watchdog claims the tick, the collector holds its current
            // position for this tick.
            if (UpdateRefineryApproachDeadlockWatchdog(
                data,
                opposingData,
                i,
                currentX,
                currentY,
                dt))
            {
                data.NextX[i] = currentX;
                data.NextY[i] = currentY;
                return;
            }

            // The stationary-turn watchdog likewise holds the collector in place for the tick when
            // it returns true.
            if (UpdateStationaryTurnWatchdog(
                data,
                i,
                currentX,
                currentY,
                dt))
            {
                data.NextX[i] = currentX;
                data.NextY[i] = currentY;
                return;
            }

            // A negative RefineryQueueRecheckTimer while driving to a refinery is treated as a
            // request to start over. The timer is zeroed so this runs once, the path and approach
            // watchdog are reset, and the collector stops and turns, so movement resumes from a
            // standstill.
            if (data.HarvestState[i] == HarvesterState.ReturningToRefinery &&
                data.RefineryQueueRecheckTimer[i] < 0f)
            {
                data.RefineryQueueRecheckTimer[i] = 0f;
                ResetPathfinding(data, i, false);
                ResetRefineryApproachDeadlockWatchdog(data, i);
                ResetLevelXPathfindingUpdateTimer(data, i);
                ResetLevelXStaticCollisionState(data, i);
                data.IsMoving[i] = false;
                data.IsTurning[i] = true;
                data.TurnStepAccumulator[i] = 0f;
                data.MovementAcceleration[i] = 0f;
            }

            // Timing is taken only when shared-system debug instrumentation is on and this data is
            // the hostile faction's set; otherwise the cost is just the flag check. The timestamp
            // difference is in Stopwatch ticks, not milliseconds, so divide by Stopwatch.Frequency
            // to get seconds.
            bool instrumentPerformance =
                Core.TempDebugInstrumentationEnabledForSharedSystems &&
                data == CollectorMovementFactions.Hostile;
            long activePathfindingStart = instrumentPerformance
                ? Stopwatch.GetTimestamp()
                : 0L;
            // Active pathfinding gets the tick before the state machine. When it reports that it
            // handled movement, none of the harvest states below are examined.
            bool pathHandled = UpdateActivePathfinding(
                data,
                opposingData,
                i,
                currentX,
                currentY,
                dt);
            if (instrumentPerformance)
            {
                // Adds the elapsed ticks and one call to counters that are shared across all
                // collectors and ticks; nothing in this method resets them.
                _tempPerformanceActivePathfindingTicks +=
                    Stopwatch.GetTimestamp() - activePathfindingStart;
                _tempPerformanceActivePathfindingCalls++;
            }

            if (pathHandled)
            {
                return;
            }

            // A collector still flagged as harvesting with a full hold is sent through
            // BeginCargoFullReturn here, before the harvesting branch runs.
            if (data.StarCargo[i] >= data.StarCargoCapacity[i] &&
                data.IsHarvesting[i])
            {
                BeginCargoFullReturn(
                    data,
                    i,
                    currentX,
                    currentY);
            }

            // The retarget pause counts down only outside the refinery and field-return states.
            // While time remains, the collector only takes pushes. Example: a delay of 0.6 s at dt
            // 0.016 s lasts 38 ticks. On the tick it reaches zero or below, the flag clears and
            // the collector continues into the steps below in that same tick.
            if (data.WaitingToRetarget[i] &&
                data.HarvestState[i] != HarvesterState.ReturningToRefinery &&
                data.HarvestState[i] != HarvesterState.WaitingForRefinery &&
                data.HarvestState[i] != HarvesterState.Unloading &&
                data.HarvestState[i] != HarvesterState.LeavingRefinery &&
                data.HarvestState[i] != HarvesterState.ReturningToField)
            {
                data.RetargetDelay[i] -= dt;
                if (data.RetargetDelay[i] > 0f)
                {
                    float px = currentX;
                    float py = currentY;
                    ApplyPush(data, i, dt, ref px, ref py);
                    data.NextX[i] = px;
                    data.NextY[i] = py;
                    return;
                }

                data.WaitingToRetarget[i] = false;
            }

            // Harvesting keeps the collector on its star: every exit from this branch returns, and
            // only pushes move it.
            if (data.IsHarvesting[i])
            {
                CancelInitialTurn(data, i);
                int harvestIndex = data.HarvestStarIndex[i];
                // The star was removed or never set. Harvesting is abandoned and a random pause of
                // 0.25 to 1 s starts before retargeting; the random length spreads out the
                // retarget times of collectors that lost their stars together.
                if (harvestIndex < 0 || !StarPool.GetActive(harvestIndex))
                {
                    data.IsHarvesting[i] = false;
                    data.HarvestStarIndex[i] = -1;
                    data.HasTarget[i] = false;
                    data.TargetStarIndex[i] = -1;
                    data.WaitingToRetarget[i] = true;
                    data.RetargetDelay[i] = RandomFloat(data, 0.25f, 1f);
                    data.IsMoving[i] = false;
                    CancelInitialTurn(data, i);
                    float px = currentX;
                    float py = currentY;
                    ApplyPush(data, i, dt, ref px, ref py);
                    data.NextX[i] = px;
                    data.NextY[i] = py;
                    return;
                }

                Vector3 starPosition = StarPool.GetPosition(harvestIndex);
                int starWidth = StarPool.GetWidth(harvestIndex);
                int starHeight = StarPool.GetHeight(harvestIndex);
                FloatRect botRect = new FloatRect(currentX, currentY, data.Width[i], data.Height[i]);
                FloatRect starRect = new FloatRect(starPosition.X, starPosition.Y, starWidth, starHeight);
                // Harvesting requires the collector's rectangle to overlap the star's. If a push
                // has moved it off the star, it is treated like a lost star and pauses before
                // retargeting.
                if (!botRect.Intersects(starRect))
                {
                    data.IsHarvesting[i] = false;
                    data.HarvestStarIndex[i] = -1;
                    data.HasTarget[i] = false;
                    data.TargetStarIndex[i] = -1;
                    data.WaitingToRetarget[i] = true;
                    data.RetargetDelay[i] = RandomFloat(data, 0.25f, 1f);
                    data.IsMoving[i] = false;
                    CancelInitialTurn(data, i);
                    float px = currentX;
                    float py = currentY;
                    ApplyPush(data, i, dt, ref px, ref py);
                    data.NextX[i] = px;
                    data.NextY[i] = py;
                    return;
                }

                float hp = StarPool.GetResourceHP(harvestIndex);
                if (hp > 0f)
                {
                    // Mines 1 unit per second, clamped first to the star's remaining HP and then
                    // to the free hold space. Example: dt 0.02 with HP 0.5 and 0.01 space left
                    // pulls 0.02, which stays under the HP, then drops to 0.01. HP becomes 0.49
                    // and the hold is exactly full.
                    float pullAmount = HARVEST_RATE * dt;
                    if (pullAmount > hp)
                        pullAmount = hp;
                    float remainingCargo = data.StarCargoCapacity[i] - data.StarCargo[i];
                    if (pullAmount > remainingCargo)
                        pullAmount = remainingCargo;
                    float newHp = hp - pullAmount;
                    StarPool.SetResourceHP(harvestIndex, newHp);
                    data.StarCargo[i] += pullAmount;

                    // An emptied star is captured under a label chosen by faction, and harvesting
                    // ends. The full-hold check below still runs, so both can happen on the same
                    // tick.
                    if (newHp <= 0f)
                    {
                        StarSystem.CaptureStarByIndex(data.Faction == Faction.Friendly ? "FriendlyBot" : "Bot", harvestIndex);
                        data.IsHarvesting[i] = false;
                        data.HarvestStarIndex[i] = -1;
                        data.HasTarget[i] = false;
                        data.TargetStarIndex[i] = -1;
                        data.IsMoving[i] = false;
                        CancelInitialTurn(data, i);
                    }

                    if (data.StarCargo[i] >= data.StarCargoCapacity[i])
                    {
                        BeginCargoFullReturn(
                            data,
                            i,
                            currentX,
                            currentY);
                    }
                }

                // Runs even when the star's HP was already zero or below and nothing was mined,
                // keeping the collector in place apart from pushes.
                float hx = currentX;
                float hy = currentY;
                ApplyPush(data, i, dt, ref hx, ref hy);
                data.NextX[i] = hx;
                data.NextY[i] = hy;
                return;
            }

            // Reached only with PushFromPlacement or IsBeingPushed set, because the earlier
            // waiting check returned otherwise. A bad index or destroyed refinery drops the
            // collector back to CargoFull if it holds any cargo, else to SeekingStars. It also
            // zeroes the refinery search cooldown.
            if (data.HarvestState[i] == HarvesterState.WaitingForRefinery)
            {
                int refineryIndex = data.TargetBuildingIndex[i];
                if (refineryIndex < 0 || refineryIndex >= Core.BuildingsList.Count)
                {
                    data.HarvestState[i] = data.StarCargo[i] > 0f ? HarvesterState.CargoFull : HarvesterState.SeekingStars;
                    data.TargetBuildingIndex[i] = -1;
                    data.RefineryQueueRecheckTimer[i] = 0f;
                    data.RefinerySearchCooldown[i] = 0f;
                    data.IsMoving[i] = false;
                    CancelInitialTurn(data, i);
                    data.NextX[i] = currentX;
                    data.NextY[i] = currentY;
                    return;
                }

                Refinery refinery = Core.BuildingsList[refineryIndex] as Refinery;
                if (refinery == null || refinery.IsDestroyed)
                {
                    data.HarvestState[i] = data.StarCargo[i] > 0f ? HarvesterState.CargoFull : HarvesterState.SeekingStars;
                    data.TargetBuildingIndex[i] = -1;
                    data.RefineryQueueRecheckTimer[i] = 0f;
                    data.RefinerySearchCooldown[i] = 0f;
                    data.IsMoving[i] = false;
                    CancelInitialTurn(data, i);
                    data.NextX[i] = currentX;
                    data.NextY[i] = currentY;
                    return;
                }

                // The refinery is valid: the recheck timer is zeroed and the collector simply
                // holds still this tick.
                data.RefineryQueueRecheckTimer[i] = 0f;
                data.IsMoving[i] = false;
                CancelInitialTurn(data, i);
                data.NextX[i] = currentX;
                data.NextY[i] = currentY;
                return;
            }

            // Drives away from the driveway along the direction latched at unload time. The target
            // is recomputed every tick as the current position plus the remaining distance along
            // that direction, so it slides along with the collector instead of being a fixed
            // point.
            if (data.HarvestState[i] == HarvesterState.LeavingRefinery)
            {
                float remainingDistance = data.RefineryExitDistanceRemaining[i];
                // Exit finished: the ticket is cleared. The collector heads back to its remembered
                // field only if it has a return location it has not yet reached; otherwise it
                // seeks stars afresh. Only the field return starts moving and turning immediately.
                if (remainingDistance <= 0f)
                {
                    data.RefineryExitDirectionX[i] = 0f;
                    data.RefineryExitDirectionY[i] = 0f;
                    data.RefineryExitDistanceRemaining[i] = 0f;
                    data.RefineryQueueRecheckTimer[i] = 0f;
                    data.RefineryQueueTicket[i] = 0L;
                    bool hasMemo = data.HasHarvestReturnLocation[i] && !data.HasReachedReturnField[i];
                    data.HarvestState[i] = hasMemo ? HarvesterState.ReturningToField : HarvesterState.SeekingStars;
                    data.TargetBuildingIndex[i] = -1;
                    data.IsMoving[i] = hasMemo;
                    data.RetargetTimer[i] = 0f;
                    data.FallbackTimer[i] = 0f;
                    CancelInitialTurn(data, i);
                    if (hasMemo)
                    {
                        data.IsTurning[i] = true;
                        data.TurnStepAccumulator[i] = 0f;
                    }
                    data.NextX[i] = currentX;
                    data.NextY[i] = currentY;
                    return;
                }

                float directionX = data.RefineryExitDirectionX[i];
                float directionY = data.RefineryExitDirectionY[i];
                float exitTargetX = currentX + directionX * remainingDistance;
                float exitTargetY = currentY + directionY * remainingDistance;
                float beforeExitX = currentX;
                float beforeExitY = currentY;
                MovementResult exitResult = MoveTowardsDestination(
                    data,
                    opposingData,
                    i,
                    exitTargetX,
                    exitTargetY,
                    dt,
                    0.0001f,
                    true,
                    false,
                    true);

                // The remaining distance is reduced by the distance actually travelled, measured
                // from NextX/NextY, not by the requested step, so a blocked collector keeps its
                // full remainder. Example: 200 remaining and a 3.2-unit step leave 196.8, while a
                // zero-length step changes nothing. Arrived forces zero, so the next tick finishes
                // the exit.
                float exitDeltaX = data.NextX[i] - beforeExitX;
                float exitDeltaY = data.NextY[i] - beforeExitY;
                float exitMovedDistance = MathF.Sqrt(exitDeltaX * exitDeltaX + exitDeltaY * exitDeltaY);
                if (exitResult == MovementResult.InProgress &&
                    exitMovedDistance > 0f)
                {
                    data.RefineryExitDistanceRemaining[i] =
                        MathF.Max(0f, remainingDistance - exitMovedDistance);
                }

                if (exitResult == MovementResult.Arrived)
                {
                    data.RefineryExitDistanceRemaining[i] = 0f;
                }
                return;
            }

            // Travels back to the remembered field position. Without a remembered location, the
            // route is cleared and the collector seeks stars from where it stands.
            if (data.HarvestState[i] == HarvesterState.ReturningToField)
            {
                if (!data.HasHarvestReturnLocation[i])
                {
                    CollectorGpsSystem.ClearTargetRoute(data, i);
                    data.HarvestState[i] = HarvesterState.SeekingStars;
                    data.IsMoving[i] = false;
                    CancelInitialTurn(data, i);
                    data.NextX[i] = currentX;
                    data.NextY[i] = currentY;
                    return;
                }

                // The GPS lookup is given two points: the centre of the collector's collision
                // bounds placed at the field target, and the top-left target itself. If it
                // supplies a waypoint, the collector drives to that waypoint instead of the field.
                float fieldTargetX = data.HarvestReturnX[i];
                float fieldTargetY = data.HarvestReturnY[i];
                FloatRect returnSearchBounds =
                    CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                        fieldTargetX,
                        fieldTargetY,
                        data.Width[i],
                        data.Height[i]);
                float beforeWaypointCenterX = returnSearchBounds.Left + returnSearchBounds.Width * 0.5f;
                float beforeWaypointCenterY = returnSearchBounds.Top + returnSearchBounds.Height * 0.5f;
                float waypointX = fieldTargetX;
                float waypointY = fieldTargetY;
                bool routeUndoesConfirmedElbow = false;
                float routeWaypointX;
                float routeWaypointY;
                bool hasWaypoint =
                    CollectorGpsSystem.TryGetTargetWaypoint(
                        data,
                        i,
                        CollectorGpsSystem.GpsTargetKind.HarvestField,
                        0,
                        beforeWaypointCenterX,
                        beforeWaypointCenterY,
                        fieldTargetX,
                        fieldTargetY,
                        currentX,
                        currentY,
                        data.Width[i],
                        data.Height[i],
                        out routeWaypointX,
                        out routeWaypointY,
                        out routeUndoesConfirmedElbow);
                if (hasWaypoint)
                {
                    waypointX = routeWaypointX;
                    waypointY = routeWaypointY;
                }
                // A 4-unit tolerance lets a waypoint or the field count as reached without an
                // exact landing.
                float arrivalDistance = 4f;

                MovementResult returnResult = MoveTowardsDestination(
                    data,
                    opposingData,
                    i,
                    waypointX,
                    waypointY,
                    dt,
                    arrivalDistance,
                    true,
                    true,
                    false);

                // Reaching an intermediate waypoint keeps the collector moving and starts a fresh
                // turn toward the next leg. A waypoint flagged as undoing a confirmed elbow is
                // treated like the final arrival instead.
                if (returnResult == MovementResult.Arrived &&
                    hasWaypoint &&
                    !routeUndoesConfirmedElbow)
                {
                    data.IsMoving[i] = true;
                    data.IsTurning[i] = true;
                    data.TurnStepAccumulator[i] = 0f;
                    return;
                }

                // Final arrival marks the field as reached and clears the remembered location;
                // together these stop a later driveway exit from sending the collector back here.
                if (returnResult == MovementResult.Arrived)
                {
                    CollectorGpsSystem.ClearTargetRoute(data, i);
                    data.HasReachedReturnField[i] = true;
                    data.HarvestReturnX[i] = 0f;
                    data.HarvestReturnY[i] = 0f;
                    data.HasHarvestReturnLocation[i] = false;
                    data.HarvestState[i] = HarvesterState.SeekingStars;
                    data.IsMoving[i] = false;
                    data.RetargetTimer[i] = 0f;
                    data.FallbackTimer[i] = 0f;
                    CancelInitialTurn(data, i);
                }
                return;
            }

            // Unloading needs a live refinery and the collector still on its unload point. A bad
            // index or destroyed refinery resets every harvest and retarget field, so the
            // collector restarts from CargoFull or SeekingStars with no pause.
            if (data.HarvestState[i] == HarvesterState.Unloading)
            {
                int unloadingRefineryIndex = data.TargetBuildingIndex[i];
                if (unloadingRefineryIndex < 0 || unloadingRefineryIndex >= Core.BuildingsList.Count)
                {
                    data.HarvestState[i] = data.StarCargo[i] > 0f ? HarvesterState.CargoFull : HarvesterState.SeekingStars;
                    data.TargetBuildingIndex[i] = -1;
                    data.IsMoving[i] = false;
                    data.IsHarvesting[i] = false;
                    data.HarvestStarIndex[i] = -1;
                    data.HasTarget[i] = false;
                    data.TargetStarIndex[i] = -1;
                    data.WaitingToRetarget[i] = false;
                    data.RetargetDelay[i] = 0f;
                    data.RefinerySearchCooldown[i] = 0f;
                    CancelInitialTurn(data, i);
                    data.NextX[i] = currentX;
                    data.NextY[i] = currentY;
                    return;
                }
                Refinery unloadingRefinery = Core.BuildingsList[unloadingRefineryIndex] as Refinery;
                if (unloadingRefinery == null || unloadingRefinery.IsDestroyed)
                {
                    data.HarvestState[i] = data.StarCargo[i] > 0f ? HarvesterState.CargoFull : HarvesterState.SeekingStars;
                    data.TargetBuildingIndex[i] = -1;
                    data.IsMoving[i] = false;
                    data.IsHarvesting[i] = false;
                    data.HarvestStarIndex[i] = -1;
                    data.HasTarget[i] = false;
                    data.TargetStarIndex[i] = -1;
                    data.WaitingToRetarget[i] = false;
                    data.RetargetDelay[i] = 0f;
                    data.RefinerySearchCooldown[i] = 0f;
                    CancelInitialTurn(data, i);
                    data.NextX[i] = currentX;
                    data.NextY[i] = currentY;
                    return;
                }

                // Pushed off the unload point: the admission is handed back to the refinery
                // through CancelAdmission and the ticket is dropped, then the collector falls back
                // exactly as for a missing refinery.
                if (!HasReachedRefineryUnloadPoint(
                    data,
                    i,
                    unloadingRefinery,
                    currentX,
                    currentY))
                {
                    unloadingRefinery.CancelAdmission(data.RefineryQueueTicket[i]);
                    data.RefineryQueueTicket[i] = 0L;
                    data.HarvestState[i] = data.StarCargo[i] > 0f
                        ? HarvesterState.CargoFull
                        : HarvesterState.SeekingStars;
                    data.TargetBuildingIndex[i] = -1;
                    data.IsMoving[i] = false;
                    data.IsHarvesting[i] = false;
                    data.HarvestStarIndex[i] = -1;
                    data.HasTarget[i] = false;
                    data.TargetStarIndex[i] = -1;
                    data.WaitingToRetarget[i] = false;
                    data.RetargetDelay[i] = 0f;
                    data.RefinerySearchCooldown[i] = 0f;
                    CancelInitialTurn(data, i);
                    data.NextX[i] = currentX;
                    data.NextY[i] = currentY;
                    return;
                }

                // Unloads 2 units per second, clamped to the cargo left. Cargo drops only by what
                // StoreStars reports as deposited, which can be less than what was offered.
                // Example: at dt 0.016, a hold of 10 offers 0.032 per tick and empties after about
                // 313 ticks if everything is accepted.
                float unloadRate = UNLOAD_RATE * dt;
                if (unloadRate > data.StarCargo[i])
                {
                    unloadRate = data.StarCargo[i];
                }

                float deposited = unloadingRefinery.StoreStars(unloadRate, data.Faction);
                data.StarCargo[i] -= deposited;
                // Cargo at or below zero is snapped to exactly zero before the exit sequence
                // starts.
                if (data.StarCargo[i] <= 0f)
                {
                    data.StarCargo[i] = 0f;
                    ResetPathfinding(data, i, false);
                    // The ticket is read before the field is cleared, so the refinery is told
                    // which admission is leaving its driveway.
                    long exitingTicket = data.RefineryQueueTicket[i];
                    data.RefineryQueueTicket[i] = 0L;
                    unloadingRefinery.BeginDrivewayExit(exitingTicket);

                    data.HarvestState[i] = HarvesterState.LeavingRefinery;
                    data.RefineryQueueRecheckTimer[i] = 0f;
                    data.MovementAcceleration[i] = 0f;

                    // Picks a random exit angle between 0 and π and redraws until the absolute
                    // cosine is at least 0.5, keeping the direction within 60 degrees of the X
                    // axis on either side. Sine is not negative on that range, so the Y component
                    // is 0 or more. Example: 0.5 rad gives (0.878, 0.479) and is kept; 1.2 rad
                    // gives a cosine of 0.362 and is redrawn.
                    float chosenExitAngle;
                    do
                    {
                        chosenExitAngle = RandomFloat(data, 0f, MathF.PI);
                    }
                    while (MathF.Abs(MathF.Cos(chosenExitAngle)) < 0.5f);
                    data.RefineryExitDirectionX[i] = MathF.Cos(chosenExitAngle);
                    data.RefineryExitDirectionY[i] = MathF.Sin(chosenExitAngle);
                    // Exit the refinery driveway by 200 units in the latched direction.
                    data.RefineryExitDistanceRemaining[i] = 200f;
                    data.IsMoving[i] = true;
                    data.RetargetTimer[i] = 0f;
                    data.FallbackTimer[i] = 0f;
                    data.WaitingToRetarget[i] = false;
                    data.RetargetDelay[i] = 0f;
                    CancelInitialTurn(data, i);
                    data.NextX[i] = currentX;
                    data.NextY[i] = currentY;
                    return;
                }

                float upx = currentX;
                float upy = currentY;
                ApplyPush(data, i, dt, ref upx, ref upy);
                data.NextX[i] = upx;
                data.NextY[i] = upy;
                return;
            }

            // Drives a full collector to its refinery in stages. It first comes within 400 units
            // of the return point, then moves to a ring 250 units from it and waits there for
            // driveway priority, then drives onto the unload point.
            if (data.HarvestState[i] == HarvesterState.ReturningToRefinery)
            {
                int destRefineryIndex = data.TargetBuildingIndex[i];
                if (destRefineryIndex < 0 || destRefineryIndex >= Core.BuildingsList.Count)
                {
                    // Here the fallback state is CargoFull regardless of cargo. The approach flag
                    // and the shared direction fields used by the ring move are also cleared.
                    data.HarvestState[i] = HarvesterState.CargoFull;
                    data.TargetBuildingIndex[i] = -1;
                    data.HasReachedRefineryApproach[i] = false;
                    data.RefineryExitDirectionX[i] = 0f;
                    data.RefineryExitDirectionY[i] = 0f;
                    data.RefineryExitDistanceRemaining[i] = 0f;
                    data.IsMoving[i] = false;
                    CancelInitialTurn(data, i);
                    data.NextX[i] = currentX;
                    data.NextY[i] = currentY;
                    return;
                }
                Refinery destRefinery = Core.BuildingsList[destRefineryIndex] as Refinery;
                if (destRefinery == null || destRefinery.IsDestroyed)
                {
                    data.HarvestState[i] = HarvesterState.CargoFull;
                    data.TargetBuildingIndex[i] = -1;
                    data.HasReachedRefineryApproach[i] = false;
                    data.RefineryExitDirectionX[i] = 0f;
                    data.RefineryExitDirectionY[i] = 0f;
                    data.RefineryExitDistanceRemaining[i] = 0f;
                    data.IsMoving[i] = false;
                    CancelInitialTurn(data, i);
                    data.NextX[i] = currentX;
                    data.NextY[i] = currentY;
                    return;
                }

                // Ring move: reuses the RefineryExitDirection and RefineryExitDistanceRemaining
                // fields set on first approach, with the same measured-distance bookkeeping as the
                // driveway exit.
                if (data.HasReachedRefineryApproach[i] &&
                    data.RefineryExitDistanceRemaining[i] > 0f)
                {
                    float remainingDistance = data.RefineryExitDistanceRemaining[i];
                    float directionX = data.RefineryExitDirectionX[i];
                    float directionY = data.RefineryExitDirectionY[i];
                    float exitTargetX = currentX + directionX * remainingDistance;
                    float exitTargetY = currentY + directionY * remainingDistance;
                    float beforeExitX = currentX;
                    float beforeExitY = currentY;
                    MovementResult exitResult = MoveTowardsDestination(
                        data,
                        opposingData,
                        i,
                        exitTargetX,
                        exitTargetY,
                        dt,
                        0.0001f,
                        true,
                        false,
                        true);

                    float exitDeltaX = data.NextX[i] - beforeExitX;
                    float exitDeltaY = data.NextY[i] - beforeExitY;
                    float exitMovedDistance = MathF.Sqrt(exitDeltaX * exitDeltaX + exitDeltaY * exitDeltaY);
                    if (exitResult == MovementResult.InProgress &&
                        exitMovedDistance > 0f)
                    {
                        data.RefineryExitDistanceRemaining[i] =
                            MathF.Max(0f, remainingDistance - exitMovedDistance);
                    }

                    if (exitResult == MovementResult.Arrived)
                    {
                        data.RefineryExitDistanceRemaining[i] = 0f;
                    }

                    if (data.RefineryExitDistanceRemaining[i] > 0f)
                    {
                        return;
                    }

                    // On the ring the collector queues: it stops in WaitingForRefinery, and the
                    // refinery is prompted to release its next waiting collector. That may admit
                    // this collector through the admission check at the top of a later tick.
                    data.RefineryExitDirectionX[i] = 0f;
                    data.RefineryExitDirectionY[i] = 0f;
                    data.HarvestState[i] = HarvesterState.WaitingForRefinery;
                    data.RefineryQueueRecheckTimer[i] = 0f;
                    data.IsMoving[i] = false;
                    CancelInitialTurn(data, i);
                    data.NextX[i] = currentX;
                    data.NextY[i] = currentY;
                    destRefinery.TryReleaseNextWaitingCollector();
                    return;
                }

                // Distance is measured from the collector's centre, not its top-left, to the
                // refinery's ReturnPoint. Squared distances are compared so no square root is
                // needed here.
                Vector3 ret = destRefinery.ReturnPoint;
                float cx = currentX + data.Width[i] * 0.5f;
                float cy = currentY + data.Height[i] * 0.5f;
                float dx = cx - ret.X;
                float dy = cy - ret.Y;
                float distSq = dx * dx + dy * dy;

                // The first entry into the 400-unit radius sets up the ring move, and the
                // collector ends on the ring 250 units from the return point. From inside the ring
                // it moves outward along the radial; from outside it moves inward. Example: at 100
                // units it moves 150 outward; at 380 it moves 130 inward.
                if (!data.HasReachedRefineryApproach[i] &&
                    distSq <= 400f * 400f)
                {
                    // A ticket is taken only when none is held, so an existing ticket is kept.
                    if (data.RefineryQueueTicket[i] == 0L)
                    {
                        data.RefineryQueueTicket[i] =
                            destRefinery.TakeQueueTicket(
                                data.Faction,
                                GetCollectorFacade(data, i));
                    }

                    data.HasReachedRefineryApproach[i] = true;
                    float approachDistance = MathF.Sqrt(distSq);
                    if (approachDistance > 0.0001f)
                    {
                        float inverseApproachDistance = 1f / approachDistance;
                        float radialX = dx * inverseApproachDistance;
                        float radialY = dy * inverseApproachDistance;

                        // collectorIsInsideExitRing is true when the collector is closer than 250 units,
                        // and it selects the outward radial, which points from the return point
                        // toward the collector.
                        bool collectorIsInsideExitRing = approachDistance < 250f;
                        data.RefineryExitDirectionX[i] = collectorIsInsideExitRing ? radialX : -radialX;
                        data.RefineryExitDirectionY[i] = collectorIsInsideExitRing ? radialY : -radialY;
                        data.RefineryExitDistanceRemaining[i] = MathF.Abs(approachDistance - 250f);
                    }
                    else
                    {
                        data.RefineryExitDirectionX[i] = 0f;
                        data.RefineryExitDirectionY[i] = 1f;
                        data.RefineryExitDistanceRemaining[i] = 250f;
                    }
                    data.IsMoving[i] = true;
                    data.IsTurning[i] = true;
                    data.TurnStepAccumulator[i] = 0f;
                    data.NextX[i] = currentX;
                    data.NextY[i] = currentY;
                    return;
                }

                // A ticket holder without driveway priority waits in WaitingForRefinery with its
                // path reset. The admission check at the top of the method moves it on once its
                // ticket is admitted.
                if (data.RefineryQueueTicket[i] > 0L &&
                    !HasRefineryDrivewayPriority(
                        data,
                        opposingData,
                        i,
                        destRefineryIndex))
                {
                    data.HarvestState[i] = HarvesterState.WaitingForRefinery;
                    data.RefineryQueueRecheckTimer[i] = 0f;
                    data.IsMoving[i] = false;
                    CancelInitialTurn(data, i);
                    ResetPathfinding(data, i, false);
                    data.NextX[i] = currentX;
                    data.NextY[i] = currentY;
                    return;
                }

                // This top-left position puts the collector's centre on the ReturnPoint and serves
                // as the drive target.
                float destTopLeftX = ret.X - data.Width[i] * 0.5f;
                float destTopLeftY = ret.Y - data.Height[i] * 0.5f;
                // Already on the unload point, however it got there: the route, path and approach
                // state are cleared, and unloading starts on the next tick.
                if (HasReachedRefineryUnloadPoint(
                    data,
                    i,
                    destRefinery,
                    currentX,
                    currentY))
                {
                    CollectorGpsSystem.ClearTargetRoute(data, i);
                    ResetPathfinding(data, i, false);
                    data.HasReachedRefineryApproach[i] = false;
                    data.RefineryExitDirectionX[i] = 0f;
                    data.RefineryExitDirectionY[i] = 0f;
                    data.RefineryExitDistanceRemaining[i] = 0f;
                    data.HarvestState[i] = HarvesterState.Unloading;
                    data.RefineryQueueRecheckTimer[i] = 0f;
                    data.IsMoving[i] = false;
                    CancelInitialTurn(data, i);
                    data.NextX[i] = currentX;
                    data.NextY[i] = currentY;
                    return;
                }

                bool routeUndoesConfirmedElbow = false;
                // Before reaching the approach radius, the collector follows GPS waypoints toward
                // the refinery.
                if (!data.HasReachedRefineryApproach[i])
                {
                    float beforeReturnWaypointX = ret.X;
                    float beforeReturnWaypointY = ret.Y;
                    float returnWaypointX;
                    float returnWaypointY;
                    bool hasReturnWaypoint =
                        CollectorGpsSystem.TryGetTargetWaypoint(
                            data,
                            i,
                            CollectorGpsSystem.GpsTargetKind.Refinery,
                            destRefineryIndex,
                            beforeReturnWaypointX,
                            beforeReturnWaypointY,
                            destTopLeftX,
                            destTopLeftY,
                            currentX,
                            currentY,
                            data.Width[i],
                            data.Height[i],
                            out returnWaypointX,
                            out returnWaypointY,
                            out routeUndoesConfirmedElbow);
                    if (hasReturnWaypoint)
                    {
                        destTopLeftX = returnWaypointX;
                        destTopLeftY = returnWaypointY;
                    }

                    float unloadArrivalDistance = 4f;
                    MovementResult returnResult = MoveTowardsDestination(
                        data,
                        opposingData,
                        i,
                        destTopLeftX,
                        destTopLeftY,
                        dt,
                        unloadArrivalDistance,
                        true,
                        false,
                        false);
                    // As on the field return, an intermediate waypoint reached without undoing a
                    // confirmed elbow keeps the collector moving with a fresh turn.
                    if (returnResult == MovementResult.Arrived &&
                        hasReturnWaypoint &&
                        !routeUndoesConfirmedElbow)
                    {
                        data.IsMoving[i] = true;
                        data.IsTurning[i] = true;
                        data.TurnStepAccumulator[i] = 0f;
                        return;
                    }

                    // Unloading also starts when the step just taken lands on the unload point
                    // without Arrived. In that case the new position from NextX/NextY is kept; on
                    // Arrived the collector stays at its current position instead.
                    if (returnResult == MovementResult.Arrived ||
                        HasReachedRefineryUnloadPoint(
                            data,
                            i,
                            destRefinery,
                            data.NextX[i],
                            data.NextY[i]))
                    {
                        float arrivalX = returnResult == MovementResult.Arrived
                            ? currentX
                            : data.NextX[i];
                        float arrivalY = returnResult == MovementResult.Arrived
                            ? currentY
                            : data.NextY[i];

                        CollectorGpsSystem.ClearTargetRoute(data, i);
                        ResetPathfinding(data, i, false);
                        data.HasReachedRefineryApproach[i] = false;
                        data.RefineryExitDirectionX[i] = 0f;
                        data.RefineryExitDirectionY[i] = 0f;
                        data.RefineryExitDistanceRemaining[i] = 0f;
                        data.HarvestState[i] = HarvesterState.Unloading;
                        data.RefineryQueueRecheckTimer[i] = 0f;
                        data.IsMoving[i] = false;
                        CancelInitialTurn(data, i);
                        data.NextX[i] = arrivalX;
                        data.NextY[i] = arrivalY;
                    }
                }
                else
                {
                    // Past the ring and holding priority, the collector drives straight to the
                    // unload point without GPS waypoints and starts unloading once it arrives
                    // within 4 units.
                    MovementResult unloadResult = MoveTowardsDestination(
                        data,
                        opposingData,
                        i,
                        destTopLeftX,
                        destTopLeftY,
                        dt,
                        4f,
                        true,
                        false,
                        true);
                    if (unloadResult == MovementResult.Arrived)
                    {
                        ResetPathfinding(data, i, false);
                        data.HasReachedRefineryApproach[i] = false;
                        data.RefineryExitDirectionX[i] = 0f;
                        data.RefineryExitDirectionY[i] = 0f;
                        data.RefineryExitDistanceRemaining[i] = 0f;
                        data.HarvestState[i] = HarvesterState.Unloading;
                        data.RefineryQueueRecheckTimer[i] = 0f;
                        data.IsMoving[i] = false;
                        CancelInitialTurn(data, i);
                    }
                }
                return;
            }

            // A target star that has vanished triggers the same random 0.25 to 1 s pause as a lost
            // harvest star.
            if (data.HasTarget[i])
            {
                int activeTargetIndex = data.TargetStarIndex[i];
                if (activeTargetIndex < 0 || !StarPool.GetActive(activeTargetIndex))
                {
                    data.WaitingToRetarget[i] = true;
                    data.RetargetDelay[i] = RandomFloat(data, 0.25f, 1f);
                    data.HasTarget[i] = false;
                    data.IsMoving[i] = false;
                    data.TargetStarIndex[i] = -1;
                    CancelInitialTurn(data, i);
                    float px = currentX;
                    float py = currentY;
                    ApplyPush(data, i, dt, ref px, ref py);
                    data.NextX[i] = px;
                    data.NextY[i] = py;
                    return;
                }
            }

            // A collector that is not moving only responds to pushes.
            if (!data.IsMoving[i])
            {
                float px = currentX;
                float py = currentY;
                ApplyPush(data, i, dt, ref px, ref py);
                data.NextX[i] = px;
                data.NextY[i] = py;
                return;
            }

            // A collector that is moving but has no star target is stopped.
            int targetIndex = data.TargetStarIndex[i];
            if (targetIndex < 0)
            {
                data.IsMoving[i] = false;
                CancelInitialTurn(data, i);
                float px = currentX;
                float py = currentY;
                ApplyPush(data, i, dt, ref px, ref py);
                data.NextX[i] = px;
                data.NextY[i] = py;
                return;
            }

            Vector3 targetPos = StarPool.GetPosition(targetIndex);
            float targetX = targetPos.X;
            float targetY = targetPos.Y;
            float beforeTargetX = 0f;
            float beforeTargetY = 0f;
            bool usedGpsTarget = false;
            // A waypoint, when one is supplied, replaces the star's position as the drive target.
            bool hasTargetWaypoint =
                CollectorGpsSystem.TryGetStarWaypoint(data, i, targetIndex, currentX, currentY, data.Width[i], data.Height[i], out beforeTargetX, out beforeTargetY, out usedGpsTarget);
            if (hasTargetWaypoint)
            {
                targetX = beforeTargetX;
                targetY = beforeTargetY;
            }
            // An intermediate waypoint, supplied with usedGpsTarget false, counts as reached
            // within 4 units. Otherwise the collector must arrive almost exactly, within 0.0001.
            float starArrivalDistance =
                hasTargetWaypoint && !usedGpsTarget ? 4f : 0.0001f;

            MovementResult starResult = MoveTowardsDestination(
                data,
                opposingData,
                i,
                targetX,
                targetY,
                dt,
                starArrivalDistance,
                true,
                true,
                false);

            // Arriving at an intermediate waypoint keeps the collector moving with a fresh turn
            // toward the next one; any other arrival stops it.
            if (starResult == MovementResult.Arrived)
            {
                if (hasTargetWaypoint && !usedGpsTarget)
                {
                    data.IsMoving[i] = true;
                    data.IsTurning[i] = true;
                    data.TurnStepAccumulator[i] = 0f;
                    return;
                }

                data.IsMoving[i] = false;
                CancelInitialTurn(data, i);
            }
        }

        /// <summary>
        /// Returns the area shared by two rectangles, or 0 when they only touch or are apart.
        /// Example: (0,0,10,10) and (6,4,10,10) overlap 4 wide and 6 high, giving 24. Rectangles
        /// meeting along an edge have width 0 and return 0.
        /// </summary>
        private static float GetCollectorOverlapArea(
            FloatRect firstBounds,
            FloatRect secondBounds)
        {
            float overlapWidth = MathF.Min(
                    firstBounds.Right,
                    secondBounds.Right) -
                MathF.Max(firstBounds.Left, secondBounds.Left);
            float overlapHeight = MathF.Min(
                    firstBounds.Bottom,
                    secondBounds.Bottom) -
                MathF.Max(firstBounds.Top, secondBounds.Top);
            // Either non-positive extent means no overlap. Checking both also keeps two negative
            // extents from multiplying into a positive area.
            if (overlapWidth <= 0f ||
                overlapHeight <= 0f)
            {
                return 0f;
            }

            return overlapWidth * overlapHeight;
        }

        /// <summary>
        /// Reports whether a neighbour blocks collector botId from moving to the candidate
        /// position. The chosen blocker's collector set and index come back through the out
        /// parameters, or null and -1 when there is none.
        /// </summary>
        private static bool IsCollectorPersonalSpaceBlocked(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            float currentX,
            float currentY,
            float candidateX,
            float candidateY,
            out CollectorMovementData blockingData,
            out int blockingBotId)
        {
            bool instrumentPersonalSpace =
                Core.TempDebugInstrumentationEnabledForSharedSystems &&
                data == CollectorMovementFactions.Hostile;
            // Same instrumentation gate as the pathfinding timing; the span covers both neighbour
            // queries and both searches.
            long personalSpaceStart = instrumentPersonalSpace
                ? Stopwatch.GetTimestamp()
                : 0L;
            blockingData = null;
            blockingBotId = -1;
            // Starts at float.MaxValue and is passed by ref through both searches. The
            // opposing-faction search therefore works against whatever the same-faction search
            // recorded rather than starting over.
            float bestOverlapArea = float.MaxValue;
            // Neighbours are gathered around the candidate position, not the current one, because
            // the candidate is the spot being tested.
            List<int> sameFactionNearby =
                data.GetNearbySameFactionBots(
                    candidateX,
                    candidateY,
                    1);
            List<int> opposingFactionNearby =
                data.GetNearbyOpposingFactionBots(
                    candidateX,
                    candidateY,
                    1);
            // Counts each call and the number of candidates examined; a null list counts as zero.
            if (instrumentPersonalSpace)
            {
                _tempPerformancePersonalSpaceCalls++;
                _tempPerformanceNearbyCandidateCount +=
                    (sameFactionNearby?.Count ?? 0) +
                    (opposingFactionNearby?.Count ?? 0);
            }
            // The same-faction search passes data as both sets with a true flag, while the
            // opposing search below passes opposingData with false. Both use a 4-unit argument and
            // share the ref result slots.
            FindNearestFactionPersonalSpaceBlocker(
                data,
                data,
                botId,
                true,
                sameFactionNearby,
                currentX,
                currentY,
                candidateX,
                candidateY,
                4f,
                ref blockingData,
                ref blockingBotId,
                ref bestOverlapArea);
            FindNearestFactionPersonalSpaceBlocker(
                data,
                opposingData,
                botId,
                false,
                opposingFactionNearby,
                currentX,
                currentY,
                candidateX,
                candidateY,
                4f,
                ref blockingData,
                ref blockingBotId,
                ref bestOverlapArea);
            // A blocker counts only when both a set and a valid index were recorded.
            bool hasPersonalSpaceBlocker =
                blockingData != null &&
                blockingBotId >= 0;
            if (instrumentPersonalSpace)
            {
                _tempPerformancePersonalSpaceTicks +=
                    Stopwatch.GetTimestamp() - personalSpaceStart;
            }
            return hasPersonalSpaceBlocker;
        }
    }
}
