/*
 * Moves collector vehicles for two faction data sets, Hostile and Friendly. Each set is a
 * CollectorMovementData of parallel per-bot arrays indexed by bot id. Per-frame helpers apply
 * leftover pushes in capped steps and scale speed by how far the sprite facing is from the wanted
 * heading. Two watchdogs reset a collector that turns in place without moving or stops gaining on
 * its refinery approach target. Refinery placed, moved and destroyed events gather every
 * cargo-carrying collector tied to the affected base and spread them over the base's refineries,
 * or release them to CargoFull when no refinery remains. The sampling wrappers add Stopwatch ticks
 * and call counts to shared static counters, but only for the Hostile data and only while the
 * instrumentation flag is set.
 */
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Game.GameObjects;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using PathfindingLevel = MyFourthGame.Engine.Main.Core.PathfindingLevel;

namespace MyFourthGame.Game.GameSystems
{
    public static partial class SharedCollectorMovementSystem
    {
        /// <summary>
        /// Moves the collector by at most 32 world units of its remaining push vector per call and
        /// writes the new position back through the ref arguments. When the full step is blocked,
        /// it tries sliding along one axis. The push ends when the remainder falls to about zero. A
        /// blocked non-placement push also ends at once, while a blocked placement push stays
        /// active and is retried next call. Example: remaining push (60, 80) has length 100, so
        /// this call moves (19.2, 25.6) and leaves (40.8, 54.4).
        /// </summary>
        private static void ApplyPush(
            CollectorMovementData data,
            int botId,
            float dt,
            ref float worldX,
            ref float worldY)
        {
            // Timing is sampled only for the Hostile data set while the shared-system
            // instrumentation flag is on. Every return path below adds its elapsed ticks, so early
            // exits are counted too.
            bool tempPerformanceSample =
                Core.TempDebugInstrumentationEnabledForSharedSystems &&
                ReferenceEquals(data, CollectorMovementFactions.Hostile);
            long tempPerformanceStart = tempPerformanceSample
                ? Stopwatch.GetTimestamp()
                : 0L;

            // A bot with no active push keeps its position, and its push fields are left as they
            // are.
            if (!data.IsBeingPushed[botId])
            {
                if (tempPerformanceSample)
                {
                    _tempPerformancePushTicks +=
                        Stopwatch.GetTimestamp() - tempPerformanceStart;
                }
                return;
            }

            if (tempPerformanceSample)
            {
                _tempPerformancePushCalls++;
            }

            float remainingDx = data.PushDX[botId];
            float remainingDy = data.PushDY[botId];
            float remainingDistanceSquared =
                (remainingDx * remainingDx) +
                (remainingDy * remainingDy);

            // The 0.000001 threshold is on the squared length, so any remainder shorter than 0.001
            // units counts as finished. Clearing here also keeps the division below from using a
            // near-zero length.
            if (remainingDistanceSquared <= 0.000001f)
            {
                data.PushDX[botId] = 0.0f;
                data.PushDY[botId] = 0.0f;
                data.PushTimeRemaining[botId] = 0.0f;
                data.IsBeingPushed[botId] = false;
                data.PushFromPlacement[botId] = false;
                if (tempPerformanceSample)
                {
                    _tempPerformancePushTicks +=
                        Stopwatch.GetTimestamp() - tempPerformanceStart;
                }
                return;
            }

            float remainingDistance = MathF.Sqrt(remainingDistanceSquared);
            float stepDistance = MathF.Min(
                remainingDistance,
                32.0f
            );
            // The direction is normalized once and then scaled by the capped step. A remainder
            // under 32 units is therefore consumed exactly in one step, and a longer one loses
            // exactly 32 units.
            float inverseRemainingDistance =
                1.0f / remainingDistance;

            float stepDx =
                remainingDx *
                inverseRemainingDistance *
                stepDistance;
            float stepDy =
                remainingDy *
                inverseRemainingDistance *
                stepDistance;

            float appliedDx = 0.0f;
            float appliedDy = 0.0f;

            // Three candidates are tried in order: the full diagonal step, then X alone, then Y
            // alone. Each must pass both the correction-position check and the collector check
            // measured from the current position. Only the first candidate that passes is applied,
            // so at most one of them moves the bot this call.
            if (
                IsExternalCorrectionPositionValid(
                    data,
                    botId,
                    worldX + stepDx,
                    worldY + stepDy
                ) &&
                IsExternalPushCollectorPositionValid(
                    data,
                    botId,
                    worldX,
                    worldY,
                    worldX + stepDx,
                    worldY + stepDy
                )
            )
            {
                appliedDx = stepDx;
                appliedDy = stepDy;
            }
            else if (
                stepDx != 0.0f &&
                IsExternalCorrectionPositionValid(
                    data,
                    botId,
                    worldX + stepDx,
                    worldY
                ) &&
                IsExternalPushCollectorPositionValid(
                    data,
                    botId,
                    worldX,
                    worldY,
                    worldX + stepDx,
                    worldY
                )
            )
            {
                appliedDx = stepDx;
            }
            else if (
                stepDy != 0.0f &&
                IsExternalCorrectionPositionValid(
                    data,
                    botId,
                    worldX,
                    worldY + stepDy
                ) &&
                IsExternalPushCollectorPositionValid(
                    data,
                    botId,
                    worldX,
                    worldY,
                    worldX,
                    worldY + stepDy
                )
            )
            {
                appliedDy = stepDy;
            }

            worldX += appliedDx;
            worldY += appliedDy;

            // Any real movement marks the bot as moved by a placement push and resets its level-X
            // static collision state, so collision tracking restarts from the new spot.
            if (appliedDx != 0.0f || appliedDy != 0.0f)
            {
                data.MovedByPlacementPush[botId] = true;
                ResetLevelXStaticCollisionState(data, botId);
            }

            // A non-placement push that could not move on any axis is dropped outright instead of
            // retried. PushFromPlacement is already false in this branch, so it needs no clearing.
            if (
                !data.PushFromPlacement[botId] &&
                appliedDx == 0.0f &&
                appliedDy == 0.0f
            )
            {
                data.PushDX[botId] = 0.0f;
                data.PushDY[botId] = 0.0f;
                data.PushTimeRemaining[botId] = 0.0f;
                data.IsBeingPushed[botId] = false;
                if (tempPerformanceSample)
                {
                    _tempPerformancePushTicks +=
                        Stopwatch.GetTimestamp() - tempPerformanceStart;
                }
                return;
            }

            // Only the applied part is subtracted. After a one-axis slide, the blocked axis keeps
            // its full remainder for later calls.
            data.PushDX[botId] -= appliedDx;
            data.PushDY[botId] -= appliedDy;

            float remainingPush =
                (data.PushDX[botId] * data.PushDX[botId]) +
                (data.PushDY[botId] * data.PushDY[botId]);

            // A push that finishes exactly on this step is cleared here, including its placement
            // flag, so the next call returns early.
            if (remainingPush <= 0.000001f)
            {
                data.PushDX[botId] = 0.0f;
                data.PushDY[botId] = 0.0f;
                data.PushTimeRemaining[botId] = 0.0f;
                data.IsBeingPushed[botId] = false;
                data.PushFromPlacement[botId] = false;
                if (tempPerformanceSample)
                {
                    _tempPerformancePushTicks +=
                        Stopwatch.GetTimestamp() - tempPerformanceStart;
                }
                return;
            }

            // An unfinished push refreshes its timer to 1.0 on every call that reaches here and
            // stays flagged as active.
            data.PushTimeRemaining[botId] = 1.0f;
            data.IsBeingPushed[botId] = true;

            if (tempPerformanceSample)
            {
                _tempPerformancePushTicks +=
                    Stopwatch.GetTimestamp() - tempPerformanceStart;
            }
            return;
        }


        /// <summary>
        /// Timing wrapper around the stationary-turn watchdog that records into the recovery
        /// counters. It returns true only when the implementation has just reset the collector.
        /// </summary>
        private static bool UpdateStationaryTurnWatchdog(
            CollectorMovementData data,
            int botId,
            float worldX,
            float worldY,
            float dt)
        {
            bool tempPerformanceSample =
                Core.TempDebugInstrumentationEnabledForSharedSystems &&
                ReferenceEquals(data, CollectorMovementFactions.Hostile);
            long tempPerformanceStart = tempPerformanceSample
                ? Stopwatch.GetTimestamp()
                : 0L;

            bool result = UpdateStationaryTurnWatchdogImplementation(
                data,
                botId,
                worldX,
                worldY,
                dt
            );

            if (tempPerformanceSample)
            {
                _tempPerformanceRecoveryTicks +=
                    Stopwatch.GetTimestamp() - tempPerformanceStart;
                _tempPerformanceRecoveryCalls++;
            }

            return result;
        }

        /// <summary>
        /// Catches a collector that stays turning without moving or running Level 1 pathfinding and
        /// stays within 1 unit of an anchor for 5 seconds of summed dt. It then drops the
        /// collector's harvest, target, route, refinery and retarget state and returns true. The
        /// first qualifying call only records the anchor, and drifting more than 1 unit moves the
        /// anchor and restarts the count. Example: at a dt of 0.016, the reset fires on the 313th
        /// qualifying call after the anchor is set.
        /// </summary>
        private static bool UpdateStationaryTurnWatchdogImplementation(
            CollectorMovementData data,
            int botId,
            float worldX,
            float worldY,
            float dt)
        {
            // Refinery traffic legitimately keeps a stationary collector in a
            // turning state while it waits for a queue move order or an exit
            // lane. Do not let the ordinary seeking-stars escape watchdog burn
            // a queued collector and reset its GPS route while that exit lane is
            // still being negotiated.
            HarvesterState harvestState = data.HarvestState[botId];
            bool refineryTrafficMustTurnInPlace =
                harvestState == HarvesterState.ReturningToRefinery ||
                harvestState == HarvesterState.WaitingForRefinery ||
                harvestState == HarvesterState.Unloading ||
                harvestState == HarvesterState.LeavingRefinery;

            // Any state outside the watched case clears tracking, so a later stall always starts a
            // new 5-second count from a fresh anchor.
            if (
                (!data.IsTurning[botId] ||
                 data.IsMoving[botId] ||
                 data.IsLevel1Pathfinding[botId]) ||
                refineryTrafficMustTurnInPlace
            )
            {
                data.StuckTurnTracking[botId] = false;
                data.StuckTurnTime[botId] = 0.0f;
                return false;
            }

            if (!data.StuckTurnTracking[botId])
            {
                data.StuckTurnTracking[botId] = true;
                data.StuckTurnAnchorX[botId] = worldX;
                data.StuckTurnAnchorY[botId] = worldY;
                data.StuckTurnTime[botId] = 0.0f;
                return false;
            }

            float dx = worldX - data.StuckTurnAnchorX[botId];
            float dy = worldY - data.StuckTurnAnchorY[botId];

            // The comparison is on squared distance, so 1.0 means a drift of more than 1 unit
            // counts as progress. Example: a drift of (0.8, 0.7) has a squared length of 1.13 and
            // resets the anchor.
            if ((dx * dx) + (dy * dy) > 1.0f)
            {
                data.StuckTurnAnchorX[botId] = worldX;
                data.StuckTurnAnchorY[botId] = worldY;
                data.StuckTurnTime[botId] = 0.0f;
                return false;
            }

            // Time only accumulates while the bot stays near the anchor. The reset below fires
            // once the total reaches 5.0.
            data.StuckTurnTime[botId] += dt;

            if (data.StuckTurnTime[botId] < 5.0f)
            {
                return false;
            }

            // The recovery clears harvesting, star and building targets, movement and the refinery
            // queue ticket and exit state. FallbackTimer is set to 0.3 rather than to zero.
            data.IsHarvesting[botId] = false;
            data.HarvestStarIndex[botId] = -1;
            data.HasTarget[botId] = false;
            data.TargetStarIndex[botId] = -1;
            data.TargetBuildingIndex[botId] = -1;
            data.IsMoving[botId] = false;
            ResetPathfinding(
                data,
                botId,
                false
            );
            data.HasReachedRefineryApproach[botId] = false;
            data.RefineryQueueRecheckTimer[botId] = 0.0f;
            data.RefineryQueueTicket[botId] = 0L;
            data.RefineryExitDirectionX[botId] = 0.0f;
            data.RefineryExitDirectionY[botId] = 0.0f;
            data.RefineryExitDistanceRemaining[botId] = 0.0f;
            data.WaitingToRetarget[botId] = false;
            data.RetargetDelay[botId] = 0.0f;
            data.RetargetTimer[botId] = 0.0f;
            data.FallbackTimer[botId] = 0.3f;
            CancelInitialTurn(data, botId);

            // After the reset, a collector with room left goes back to seeking stars. One whose
            // cargo has reached capacity goes to CargoFull.
            bool hasCargoRoom =
                data.StarCargo[botId] <
                data.StarCargoCapacity[botId];

            data.HarvestState[botId] =
                hasCargoRoom
                    ? HarvesterState.SeekingStars
                    : HarvesterState.CargoFull;
            data.StuckTurnTracking[botId] = false;
            data.StuckTurnTime[botId] = 0.0f;

            return true;
        }


        /// <summary>
        /// Timing wrapper around the refinery-approach deadlock watchdog that records into the same
        /// recovery counters. The result passes through unchanged.
        /// </summary>
        private static bool UpdateRefineryApproachDeadlockWatchdog(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            float worldX,
            float worldY,
            float dt)
        {
            bool tempPerformanceSample =
                Core.TempDebugInstrumentationEnabledForSharedSystems &&
                ReferenceEquals(data, CollectorMovementFactions.Hostile);
            long tempPerformanceStart = tempPerformanceSample
                ? Stopwatch.GetTimestamp()
                : 0L;

            bool result = UpdateRefineryApproachDeadlockWatchdogImplementation(
                data,
                opposingData,
                botId,
                worldX,
                worldY,
                dt
            );

            if (tempPerformanceSample)
            {
                _tempPerformanceRecoveryTicks +=
                    Stopwatch.GetTimestamp() - tempPerformanceStart;
                _tempPerformanceRecoveryCalls++;
            }

            return result;
        }

        /// <summary>
        /// Watches a full collector returning to its target refinery, once the refinery has
        /// admitted its ticket or the collector has reached the approach. It measures distance to
        /// an approach target. After 3 seconds without at least 4 units of progress, it rebuilds a
        /// refinery route from the current position when the faction pathfinding level is 1 or
        /// higher, and returns true. At Level 0 it only clears its own tracking and returns false.
        /// </summary>
        private static bool UpdateRefineryApproachDeadlockWatchdogImplementation(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            float worldX,
            float worldY,
            float dt)
        {
            int refineryIndex = data.TargetBuildingIndex[botId];
            bool hasRefineryTarget =
                refineryIndex >= 0 &&
                refineryIndex < Core.BuildingsList.Count;
            // Cargo must be at or above capacity, so partly loaded collectors heading to a
            // refinery are never watched.
            bool hasCargoToUnload =
                data.StarCargo[botId] >=
                    data.StarCargoCapacity[botId];
            Refinery watchedRefinery =
                hasRefineryTarget
                    ? Core.BuildingsList[refineryIndex] as Refinery
                    : null;
            long watchedTicket = data.RefineryQueueTicket[botId];
            // A collector counts as admitted only with a positive ticket that the live refinery
            // accepts. A ticket of 0 always means not queued here.
            bool watchedRefineryIsAdmitted =
                watchedRefinery != null &&
                !watchedRefinery.IsDestroyed &&
                watchedTicket > 0L &&
                watchedRefinery.IsAdmittedTicket(
                    watchedTicket
                );

            // Any failed condition clears the watchdog, so the blocked time never carries over
            // from an earlier trip or target.
            if (
                data.HarvestState[botId] !=
                    HarvesterState.ReturningToRefinery ||
                !hasCargoToUnload ||
                watchedRefinery == null ||
                watchedRefinery.IsDestroyed ||
                data.TargetStarIndex[botId] != -1 ||
                (!watchedRefineryIsAdmitted &&
                 !data.HasReachedRefineryApproach[botId])
            )
            {
                ResetRefineryApproachDeadlockWatchdog(
                    data,
                    botId
                );
                return false;
            }

            Vector3 refineryReturnPoint =
                watchedRefinery.ReturnPoint;
            FloatRect arrivalBounds =
                watchedRefinery.ArrivalBounds;
            // An admitted collector is measured against the refinery return point. One not yet
            // admitted aims at the arrival bounds, with its own center X clamped into the bounds
            // and the bounds' vertical middle as Y. Example: bounds Left 100 and Right 200 with a
            // collector center X of 250 give a desired center X of 200.
            float desiredWorldX =
                watchedRefineryIsAdmitted
                    ? refineryReturnPoint.X
                    : System.Math.Clamp(
                        worldX + data.Width[botId] * 0.5f,
                        arrivalBounds.Left,
                        arrivalBounds.Right
                    );
            float desiredWorldY =
                watchedRefineryIsAdmitted
                    ? refineryReturnPoint.Y
                    : arrivalBounds.Top +
                      arrivalBounds.Height * 0.5f;
            // Subtracting half the bot size turns the desired center into the origin coordinates
            // that worldX and worldY use.
            float desiredX =
                desiredWorldX - data.Width[botId] * 0.5f;
            float desiredY =
                desiredWorldY - data.Height[botId] * 0.5f;

            // The first qualifying call only sets the anchor and starts the blocked time at zero,
            // so no progress is judged until the next call.
            if (
                !data.RefineryApproachTracking[botId]
            )
            {
                data.RefineryApproachTracking[botId] = true;
                data.RefineryApproachAnchorX[botId] =
                    worldX;
                data.RefineryApproachAnchorY[botId] =
                    worldY;
                data.RefineryApproachBlockedTime[botId] =
                    0.0f;
                return false;
            }

            float desiredDx = desiredX - worldX;
            float desiredDy = desiredY - worldY;
            float currentDistanceSq =
                (desiredDx * desiredDx) +
                (desiredDy * desiredDy);

            float anchorDx =
                desiredX -
                data.RefineryApproachAnchorX[botId];
            float anchorDy =
                desiredY -
                data.RefineryApproachAnchorY[botId];
            float anchorDistanceSq =
                (anchorDx * anchorDx) +
                (anchorDy * anchorDy);
            float currentDistance =
                MathF.Sqrt(currentDistanceSq);
            float anchorDistance =
                MathF.Sqrt(anchorDistanceSq);

            // Accept ordinary speed/timing wiggles. Any real shrink in distance
            // to the queued collector's exact assigned approach target means
            // the approach phase is still moving.
            const float RefineryApproachProgressEpsilon = 4.0f;
            // Progress means the current distance is at least 4 units shorter than the anchor's
            // distance to the same target. The anchor then moves here and the timer restarts.
            // Example: with an anchor distance of 50, a current distance of 47 counts as no
            // progress, and 46 counts as progress.
            if (
                currentDistance <=
                anchorDistance - RefineryApproachProgressEpsilon
            )
            {
                data.RefineryApproachAnchorX[botId] =
                    worldX;
                data.RefineryApproachAnchorY[botId] =
                    worldY;
                data.RefineryApproachBlockedTime[botId] =
                    0.0f;
                return false;
            }

            // Blocked time keeps summing across calls that make no progress. Recovery needs a full
            // 3 seconds of it.
            data.RefineryApproachBlockedTime[botId] += dt;
            if (
                data.RefineryApproachBlockedTime[botId] <
                    3.0f
            )
            {
                return false;
            }

            // A failed exact-approach route is not a permanent refinery state.
            // Clear the live watchdog first, then rebuild a route from the
            // collector's current world position in Level 1/2 only. Level 0 has
            // no route solver and keeps the collector at its current approach
            // point, while active-refinery collision continues to prevent any
            // overlap.
            if (
                GetFactionPathfindingLevel(data) <
                    PathfindingLevel.Level1
            )
            {
                ResetRefineryApproachDeadlockWatchdog(
                    data,
                    botId
                );
                return false;
            }

            // Pathfinding is cleared before the recovery route starts, so the new route begins
            // clean. The watchdog is cleared afterwards, so a new 3-second window follows.
            ResetPathfinding(
                data,
                botId,
                false
            );
            BeginRefineryApproachDeadlockRecovery(
                data,
                opposingData,
                botId,
                worldX,
                worldY,
                dt
            );
            ResetRefineryApproachDeadlockWatchdog(
                data,
                botId
            );
            return true;
        }

        /// <summary>
        /// Rebuilds a route toward the arrival-bounds target, using the same clamp as the
        /// watchdog's not-admitted case even when the collector is admitted. It passes
        /// BeginRefineryPathfinding a unit heading toward that target. It returns without action if
        /// the target index is out of range, is not a refinery, or names a destroyed one.
        /// </summary>
        private static void BeginRefineryApproachDeadlockRecovery(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            float worldX,
            float worldY,
            float dt)
        {
            int refineryIndex =
                data.TargetBuildingIndex[botId];
            if (
                refineryIndex < 0 ||
                refineryIndex >= Core.BuildingsList.Count
            )
            {
                return;
            }

            Refinery refinery =
                Core.BuildingsList[refineryIndex] as
                    Refinery;
            if (
                refinery == null ||
                refinery.IsDestroyed
            )
            {
                return;
            }

            FloatRect arrivalBounds =
                refinery.ArrivalBounds;
            float desiredWorldX =
                System.Math.Clamp(
                    worldX +
                    data.Width[botId] * 0.5f,
                    arrivalBounds.Left,
                    arrivalBounds.Right
                );
            float desiredWorldY =
                arrivalBounds.Top +
                arrivalBounds.Height * 0.5f;
            float desiredX =
                desiredWorldX -
                data.Width[botId] * 0.5f;
            float desiredY =
                desiredWorldY -
                data.Height[botId] * 0.5f;

            float directionX = desiredX - worldX;
            float directionY = desiredY - worldY;
            float directionSquared =
                (directionX * directionX) +
                (directionY * directionY);

            // When the collector is within 0.01 units of the target (0.0001 squared), the heading
            // defaults to (0, -1) instead of normalizing a near-zero vector.
            if (
                directionSquared <=
                    0.0001f
            )
            {
                directionX = 0.0f;
                directionY = -1.0f;
            }
            else
            {
                float inverseDistance =
                    1.0f /
                    MathF.Sqrt(
                        directionSquared
                    );
                directionX *=
                    inverseDistance;
                directionY *=
                    inverseDistance;
            }

            BeginRefineryPathfinding(
                data,
                opposingData,
                botId,
                worldX,
                worldY,
                directionX,
                directionY,
                desiredX,
                desiredY,
                dt
            );
        }

        /// <summary>
        /// Clears every approach-watchdog field, so the next qualifying call sets a new anchor.
        /// </summary>
        private static void ResetRefineryApproachDeadlockWatchdog(
            CollectorMovementData data,
            int botId)
        {
            data.RefineryApproachTracking[botId] = false;
            data.RefineryApproachAnchorX[botId] = 0.0f;
            data.RefineryApproachAnchorY[botId] = 0.0f;
            data.RefineryApproachBlockedTime[botId] = 0.0f;
        }



        /// <summary>
        /// Puts a collector into CargoFull and clears its harvesting, star target, retarget wait,
        /// movement and refinery queue state. When the setting to return to the previous field is
        /// on, the current position is stored as the return point and the field is marked not yet
        /// reached. Otherwise no return location is kept and the field counts as already reached.
        /// </summary>
        private static void BeginCargoFullReturn(
            CollectorMovementData data,
            int botId,
            float worldX,
            float worldY)
        {
            if (Settings.Current.Gameplay.HarvestersReturnToPreviousField)
            {
                data.HarvestReturnX[botId] = worldX;
                data.HarvestReturnY[botId] = worldY;
                data.HasHarvestReturnLocation[botId] = true;
                data.HasReachedReturnField[botId] = false;
            }
            else
            {
                data.HarvestReturnX[botId] = 0.0f;
                data.HarvestReturnY[botId] = 0.0f;
                data.HasHarvestReturnLocation[botId] = false;
                data.HasReachedReturnField[botId] = true;
            }

            data.HarvestState[botId] = HarvesterState.CargoFull;

            data.IsHarvesting[botId] = false;
            data.HarvestStarIndex[botId] = -1;
            data.HasTarget[botId] = false;
            data.TargetStarIndex[botId] = -1;
            data.WaitingToRetarget[botId] = false;
            data.RetargetDelay[botId] = 0.0f;

            data.IsMoving[botId] = false;
            data.MovementAcceleration[botId] = 0.0f;

            data.HasReachedRefineryApproach[botId] = false;
            data.RefineryExitDirectionX[botId] = 0.0f;
            data.RefineryExitDirectionY[botId] = 0.0f;
            data.RefineryExitDistanceRemaining[botId] = 0.0f;
            // Dropping the ticket to 0 is what the admission checks in this class treat as not
            // queued at any refinery.
            data.RefineryQueueTicket[botId] = 0L;
        }

        /// <summary>
        /// Forgets every bot's stored return-field location and marks the field as reached,
        /// whatever the bot's state. Only collectors currently ReturningToField are switched back
        /// to SeekingStars, stopped and have their initial turn cancelled. A null data set is
        /// ignored.
        /// </summary>
        public static void CancelAllHarvestReturnJourneys(
            CollectorMovementData data)
        {
            if (data == null)
            {
                return;
            }

            int count = data.GetCount();

            for (int i = 0; i < count; i++)
            {
                data.HarvestReturnX[i] = 0.0f;
                data.HarvestReturnY[i] = 0.0f;
                data.HasHarvestReturnLocation[i] = false;
                data.HasReachedReturnField[i] = true;

                if (data.HarvestState[i] ==
                    HarvesterState.ReturningToField)
                {
                    data.HarvestState[i] =
                        HarvesterState.SeekingStars;

                    data.IsMoving[i] = false;
                    CancelInitialTurn(
                        data,
                        i 
                    );
                }
            }
        }

        /// <summary>
        /// Reports whether the collector origin is within 4 units of the origin that would center
        /// the collector on its target refinery's return point. This overload does not check queue
        /// admission. Example: return point (300, 200) and size 40x30 give a target of (280, 185),
        /// and an origin at (282, 188) is about 3.6 away, so it counts as arrived.
        /// </summary>
        private static bool HasReachedRefineryUnloadPoint(
            CollectorMovementData data,
            int botId,
            float worldX,
            float worldY)
        {
            int refineryIndex =
                data.TargetBuildingIndex[botId];

            if (
                refineryIndex < 0 ||
                refineryIndex >= Core.BuildingsList.Count
            )
            {
                return false;
            }

            Refinery refinery =
                Core.BuildingsList[refineryIndex] as Refinery;

            if (
                refinery == null ||
                refinery.IsDestroyed
            )
            {
                return false;
            }

            Vector3 returnPoint =
                refinery.ReturnPoint;

            float harvesterCenterX =
                returnPoint.X - data.Width[botId] * 0.5f;

            float harvesterCenterY =
                returnPoint.Y - data.Height[botId] * 0.5f;

            float dx = harvesterCenterX - worldX;
            float dy = harvesterCenterY - worldY;

            const float refineryUnloadArrivalDistance = 4f;

            return (dx * dx) + (dy * dy) <=
                   refineryUnloadArrivalDistance *
                   refineryUnloadArrivalDistance;
        }


        /// <summary>
        /// Rotates the sprite toward the frame for the wanted direction and returns a speed
        /// multiplier from the circular frame gap. A gap above 6 makes the collector stop and turn
        /// in place, returning 0. A gap of up to 2 gives full speed, 3 to 4 gives 0.7, and 5 to 6
        /// gives 0.35. It also sets IsTurning and IsMoving to match. Without an entity or a
        /// 32-direction sprite, it returns 1 and changes no state.
        /// </summary>
        private static float GetTrackedSteeringMultiplier(
            CollectorMovementData data,
            int botId,
            BotEntityBase entity,
            float directionX,
            float directionY,
            float dt)
        {
            if (
                entity == null ||
                entity.DirSprite32 == null
            )
            {
                return 1.0f;
            }

            byte desiredFrame =
                SharedBotFacingSystem.CalculateDirectionFrame(
                    directionX,
                    directionY
                );

            int currentFrame = data.RenderFrameIndex[botId];

            // The gap is measured before RotateTowardsFrame runs, so the multiplier reflects the
            // facing this frame started with.
            int frameDifference =
                GetCircularFrameDifference(
                    currentFrame,
                    desiredFrame
                );

            SharedBotFacingSystem.RotateTowardsFrame(
                botId,
                data.GetCount(),
                entity,
                desiredFrame,
                dt,
                data.RenderFrameIndex,
                data.DesiredFrameIndex,
                data.TurnStepAccumulator
            );

            // Example: current frame 3 and desired frame 12 are 9 frames apart, so the collector
            // halts and only turns this call.
            if (frameDifference > TANK_PIVOT_THRESHOLD_FRAMES)
            {
                data.IsTurning[botId] = true;
                data.IsMoving[botId] = true;
                return 0.0f;
            }

            data.IsTurning[botId] = false;
            data.IsMoving[botId] = true;

            if (frameDifference <= 2)
            {
                return 1.0f;
            }

            if (frameDifference <= 4)
            {
                return 0.7f;
            }

            return 0.35f;
        }





        /// <summary>
        /// Starts a fixed 48-unit step along a heading 8 frames (90 degrees, at 11.25 degrees per
        /// frame) away from the current facing. It turns the shorter way toward targetFrame, with
        /// ties going forward, and halts normal motion while turning. Example: current frame 0 and
        /// target 20 give forward 20 and backward 12, so the direction is -1 and the step frame is
        /// 24.
        /// </summary>
        private static void BeginLevelXTurnLimitedStep(
            CollectorMovementData data,
            int botId,
            byte targetFrame)
        {
            int currentFrame =
                data.RenderFrameIndex[botId];

            int forwardSteps =
                (targetFrame - currentFrame + 32) % 32;

            int backwardSteps =
                (currentFrame - targetFrame + 32) % 32;

            int stepDirection =
                forwardSteps <= backwardSteps ? 1 : -1;
            int safeTurnStepFrame =
                (currentFrame +
                 stepDirection *
                 8 + 32) % 32;
            // Frame 0 maps to -90 degrees, so frame 0 gives direction (0, -1), frame 8 gives (1,
            // 0) and frame 24 gives (-1, 0).
            float safeTurnRadians =
                (safeTurnStepFrame * 11.25f - 90.0f) *
                MathF.PI / 180.0f;

            data.LevelXTurnLimitedStepActive[botId] = true;
            data.LevelXTurnLimitedStepDirectionX[botId] =
                MathF.Cos(
                    safeTurnRadians
                );
            data.LevelXTurnLimitedStepDirectionY[botId] =
                MathF.Sin(
                    safeTurnRadians
                );
            data.LevelXTurnLimitedStepDistanceRemaining[botId] =
                48.0f;
            data.MovementAcceleration[botId] = 0.0f;
            data.IsMoving[botId] = false;
            data.IsTurning[botId] = true;
            data.TurnStepAccumulator[botId] = 0.0f;
        }

        /// <summary>
        /// Clears only the turn-limited step fields. IsTurning, IsMoving and acceleration are left
        /// to the caller.
        /// </summary>
        private static void ClearLevelXTurnLimitedStep(
            CollectorMovementData data,
            int botId,
            string reason = "RuntimeReset")
        {
            data.LevelXTurnLimitedStepActive[botId] = false;
            data.LevelXTurnLimitedStepDirectionX[botId] = 0.0f;
            data.LevelXTurnLimitedStepDirectionY[botId] = 0.0f;
            data.LevelXTurnLimitedStepDistanceRemaining[botId] = 0.0f;
        }

        /// <summary>
        /// Returns the shorter distance around the 32-frame wheel, from 0 to 16. Adding 32 before
        /// the modulo keeps the result non-negative for frames 0 to 31. Example: frames 30 and 2
        /// give forward 4 and backward 28, so the result is 4.
        /// </summary>
        private static int GetCircularFrameDifference(
            int currentFrame,
            int desiredFrame)
        {
            int forward = (desiredFrame - currentFrame + 32) % 32;
            int backward = (currentFrame - desiredFrame + 32) % 32;

            return Math.Min(forward, backward);
        }

        /// <summary>
        /// True for a live bot in any of the four refinery states: returning, waiting, unloading or
        /// leaving. Out-of-range ids and empty slots give false, so callers can pass any id.
        /// </summary>
        private static bool IsActiveRefineryTraffic(
            CollectorMovementData data,
            int botId)
        {
            if (
                botId < 0 ||
                botId >= data.GetCount() ||
                data.GetEntity(botId) == null
            )
            {
                return false;
            }


            HarvesterState harvestState = data.HarvestState[botId];

            return harvestState == HarvesterState.ReturningToRefinery ||
                   harvestState == HarvesterState.WaitingForRefinery ||
                   harvestState == HarvesterState.Unloading ||
                   harvestState == HarvesterState.LeavingRefinery;
        }

        /// <summary>
        /// A stricter overload. It requires a live refinery that has admitted the collector's
        /// positive ticket, and uses a 24-unit arrival radius instead of 4.
        /// </summary>
        private static bool HasReachedRefineryUnloadPoint(
            CollectorMovementData data,
            int botId,
            Refinery refinery,
            float worldX,
            float worldY)
        {
            if (
                refinery == null ||
                refinery.IsDestroyed ||
                data.RefineryQueueTicket[botId] <= 0L ||
                !refinery.IsAdmittedTicket(
                    data.RefineryQueueTicket[botId]
                )
            )
            {
                return false;
            }

            Vector3 returnPoint = refinery.ReturnPoint;
            float harvesterCenterX =
                returnPoint.X - data.Width[botId] * 0.5f;
            float harvesterCenterY =
                returnPoint.Y - data.Height[botId] * 0.5f;

            float dx = harvesterCenterX - worldX;
            float dy = harvesterCenterY - worldY;

            const float refineryUnloadArrivalDistance = 24f;

            return (dx * dx) + (dy * dy) <=
                   refineryUnloadArrivalDistance *
                   refineryUnloadArrivalDistance;
        }

        /// <summary>
        /// Reports whether a live collector of either faction is leaving this building index while
        /// holding the refinery's driveway-exit ticket. If none is found, the refinery's stale exit
        /// is cleared before false is returned, so a false result also has that side effect. A
        /// non-positive exit ticket returns false without clearing anything.
        /// </summary>
        private static bool IsRefineryDrivewayExitOccupied(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            Refinery refinery,
            int buildingIndex)
        {
            long drivewayExitTicket =
                refinery.DrivewayExitTicket;

            if (drivewayExitTicket <= 0L)
            {
                return false;
            }

            int ownerCount = data.GetCount();

            // Both factions are scanned because collectors from either data set can queue at and
            // leave the same refinery.
            for (int botId = 0; botId < ownerCount; botId++)
            {
                if (
                    data.GetEntity(botId) == null ||
                    data.HarvestState[botId] !=
                        HarvesterState.LeavingRefinery ||
                    data.TargetBuildingIndex[botId] !=
                        buildingIndex ||
                    data.RefineryQueueTicket[botId] !=
                        drivewayExitTicket
                )
                {
                    continue;
                }

                return true;
            }

            int opposingCount =
                opposingData.GetCount();

            for (int botId = 0; botId < opposingCount; botId++)
            {
                if (
                    opposingData.GetEntity(botId) == null ||
                    opposingData.HarvestState[botId] !=
                        HarvesterState.LeavingRefinery ||
                    opposingData.TargetBuildingIndex[botId] !=
                        buildingIndex ||
                    opposingData.RefineryQueueTicket[botId] !=
                        drivewayExitTicket
                )
                {
                    continue;
                }

                return true;
            }

            // The refinery still owns the stable queue identity before and
            // after a driveway exit. The right to admit the next collector is
            // therefore derived from the exact same ticket that identifies
            // each collector's current role; do not create a second handoff
            // token when the exit closes.

            refinery.ClearStaleDrivewayExit();
            return false;
        }

        /// <summary>
        /// Maps a bot id to its pool instance for the Hostile or Friendly data set. It returns null
        /// for an id outside the data count or for any other data set. The id is checked against
        /// the data count, not the pool length.
        /// </summary>
        private static object GetCollectorFacade(
            CollectorMovementData data,
            int botId)
        {
            if (
                botId < 0 ||
                botId >= data.GetCount()
            )
            {
                return null;
            }

            if (
                ReferenceEquals(
                    data,
                    CollectorMovementFactions.Hostile
                )
            )
            {
                return BotCollectorPool.Instances[botId];
            }

            if (
                ReferenceEquals(
                    data,
                    CollectorMovementFactions.Friendly
                )
            )
            {
                return FriendlyBotCollectorPool.Instances[botId];
            }

            return null;
        }

        /// <summary>
        /// Rebalances the queues of the base that now owns the refinery. A refinery without a base
        /// (negative id) triggers nothing, and neither does a null or destroyed one.
        /// </summary>
        public static void NotifyRefineryPlaced(Refinery refinery)
        {
            if (
                refinery == null ||
                refinery.IsDestroyed
            )
            {
                return;
            }

            int baseId = BaseInfrastructureSystem.GetBuildingBaseId(refinery);
            if (baseId >= 0)
            {
                // A forced index of -1 means only collectors already holding a ticket at one of
                // the base's refineries are gathered.
                RebalanceBaseRefineryQueues(baseId, forcedBuildingIndex: -1);
            }
        }

        /// <summary>
        /// When the refinery changed bases, the old base is rebalanced first. The current base is
        /// then rebalanced with the moved index forced, so collectors targeting it are included
        /// even without a ticket. If the refinery now has no base, its collectors are released to
        /// CargoFull instead.
        /// </summary>
        public static void NotifyRefineryMoved(
            Refinery refinery,
            int previousBaseId)
        {
            if (refinery == null || refinery.IsDestroyed)
            {
                return;
            }

            // A refinery missing from BuildingsList has no index for collectors to target, so
            // nothing is done.
            int movedBuildingIndex =
                Core.BuildingsList.IndexOf(refinery);

            if (movedBuildingIndex < 0)
            {
                return;
            }

            int currentBaseId =
                BaseInfrastructureSystem.GetBuildingBaseId(refinery);

            if (
                previousBaseId >= 0 &&
                previousBaseId != currentBaseId
            )
            {
                RebalanceBaseRefineryQueues(
                    previousBaseId,
                    forcedBuildingIndex: -1
                );
            }

            if (currentBaseId >= 0)
            {
                RebalanceBaseRefineryQueues(
                    currentBaseId,
                    movedBuildingIndex
                );
                return;
            }

            ReleaseCollectorsFromUnavailableRefinery(
                movedBuildingIndex
            );
        }

        /// <summary>
        /// Rebalances the previous base with the destroyed index forced, or releases collectors
        /// when there was no base. In either case the refinery's own queue is then reset. Called
        /// once the refinery is gone from BuildingsList, it does nothing.
        /// </summary>
        public static void NotifyRefineryDestroyed(
            Refinery refinery,
            int previousBaseId)
        {
            if (refinery == null)
            {
                return;
            }

            int destroyedBuildingIndex =
                Core.BuildingsList.IndexOf(refinery);

            if (destroyedBuildingIndex < 0)
            {
                return;
            }

            if (previousBaseId >= 0)
            {
                RebalanceBaseRefineryQueues(
                    previousBaseId,
                    destroyedBuildingIndex
                );
            }
            else
            {
                ReleaseCollectorsFromUnavailableRefinery(
                    destroyedBuildingIndex
                );
            }

            refinery.ResetQueueAfterTopologyChange();
        }

        /// <summary>
        /// Gathers cargo-carrying collectors of both factions that hold a ticket at one of the
        /// base's refineries or target the forced index. It then resets every base refinery's queue
        /// and assigns each gathered collector, in order (Hostile first, then by bot id), to the
        /// refinery with the fewest assigned so far. Ties go to the nearer return point. With no
        /// refineries left in the base, only the forced index's collectors are released.
        /// </summary>
        private static void RebalanceBaseRefineryQueues(
            int baseId,
            int forcedBuildingIndex)
        {
            List<int> refineryBuildingIndices =
                new List<int>();

            BaseInfrastructureSystem.GetBaseRefineryBuildingIndices(
                baseId,
                refineryBuildingIndices
            );

            if (refineryBuildingIndices.Count == 0)
            {
                if (forcedBuildingIndex >= 0)
                {
                    ReleaseCollectorsFromUnavailableRefinery(
                        forcedBuildingIndex
                    );
                }

                return;
            }

            List<(
                CollectorMovementData Data,
                int BotId
            )> collectors =
                new List<(
                    CollectorMovementData Data,
                    int BotId
                )>();

            CollectBaseRefineryQueueParticipants(
                CollectorMovementFactions.Hostile,
                refineryBuildingIndices,
                forcedBuildingIndex,
                collectors
            );

            CollectBaseRefineryQueueParticipants(
                CollectorMovementFactions.Friendly,
                refineryBuildingIndices,
                forcedBuildingIndex,
                collectors
            );

            // With no one to move, the refinery queues keep their current entries.
            if (collectors.Count == 0)
            {
                return;
            }

            // Queues are reset only after the participants are gathered, because gathering reads
            // each collector's ticket. Every reassigned collector then holds ticket 0 and must
            // queue again.
            for (
                int refineryIndex = 0;
                refineryIndex < refineryBuildingIndices.Count;
                refineryIndex++
            )
            {
                int buildingIndex =
                    refineryBuildingIndices[refineryIndex];

                Refinery refinery =
                    Core.BuildingsList[buildingIndex] as
                        Refinery;

                if (refinery != null)
                {
                    refinery.ResetQueueAfterTopologyChange();
                }
            }

            // Counts collectors given to each refinery in this pass, indexed by position in
            // refineryBuildingIndices, not by building index. Example: with two refineries, the
            // first collector goes to its nearer one, the second goes to the other, and the third
            // again picks its nearer one.
            int[] assignedWorkload =
                new int[refineryBuildingIndices.Count];

            for (
                int collectorIndex = 0;
                collectorIndex < collectors.Count;
                collectorIndex++
            )
            {
                CollectorMovementData data =
                    collectors[collectorIndex].Data;

                int botId =
                    collectors[collectorIndex].BotId;

                int selectedRefineryPosition =
                    SelectBalancedRefinery(
                        data,
                        botId,
                        refineryBuildingIndices,
                        assignedWorkload
                    );

                int selectedBuildingIndex =
                    refineryBuildingIndices[
                        selectedRefineryPosition
                    ];

                assignedWorkload[
                    selectedRefineryPosition
                ]++;

                AssignCollectorToRebalancedRefinery(
                    data,
                    botId,
                    selectedBuildingIndex
                );
            }
        }

        /// <summary>
        /// Appends each live collector with positive cargo that either targets the forced building
        /// index or holds a positive ticket at one of the base's refineries. The list is shared, so
        /// repeated calls append to one combined order.
        /// </summary>
        private static void CollectBaseRefineryQueueParticipants(
            CollectorMovementData data,
            List<int> refineryBuildingIndices,
            int forcedBuildingIndex,
            List<(
                CollectorMovementData Data,
                int BotId
            )> collectors)
        {
            int count = data.GetCount();

            for (int botId = 0; botId < count; botId++)
            {
                // Empty collectors are never moved between refineries, even if they target one.
                if (
                    data.GetEntity(botId) == null ||
                    data.StarCargo[botId] <= 0.0f
                )
                {
                    continue;
                }

                int targetBuildingIndex =
                    data.TargetBuildingIndex[botId];

                bool assignedToForcedRefinery =
                    forcedBuildingIndex >= 0 &&
                    targetBuildingIndex ==
                        forcedBuildingIndex;

                bool queuedAtBaseRefinery =
                    data.RefineryQueueTicket[botId] > 0L &&
                    refineryBuildingIndices.Contains(
                        targetBuildingIndex
                    );

                if (
                    !assignedToForcedRefinery &&
                    !queuedAtBaseRefinery
                )
                {
                    continue;
                }

                collectors.Add(
                    (
                        data,
                        botId
                    )
                );
            }
        }

        /// <summary>
        /// Returns the list position with the lowest workload so far, breaking ties by squared
        /// distance from the collector center to the return point. Null and destroyed entries are
        /// skipped. Example: workloads [1, 0] select position 1 whatever the distances are.
        /// </summary>
        private static int SelectBalancedRefinery(
            CollectorMovementData data,
            int botId,
            List<int> refineryBuildingIndices,
            int[] assignedWorkload)
        {
            int selectedPosition = 0;
            int selectedWorkload = int.MaxValue;
            float selectedDistanceSq = float.MaxValue;

            // The center is the origin plus half the size, matching the center-based return point.
            float collectorCenterX =
                data.X[botId] +
                data.Width[botId] * 0.5f;
            float collectorCenterY =
                data.Y[botId] +
                data.Height[botId] * 0.5f;

            for (
                int position = 0;
                position < refineryBuildingIndices.Count;
                position++
            )
            {
                int buildingIndex =
                    refineryBuildingIndices[position];

                Refinery refinery =
                    Core.BuildingsList[buildingIndex] as
                        Refinery;

                if (
                    refinery == null ||
                    refinery.IsDestroyed
                )
                {
                    continue;
                }

                Vector3 returnPoint =
                    refinery.ReturnPoint;

                float deltaX =
                    returnPoint.X - collectorCenterX;
                float deltaY =
                    returnPoint.Y - collectorCenterY;

                float distanceSq =
                    deltaX * deltaX +
                    deltaY * deltaY;

                int workload =
                    assignedWorkload[position];

                if (
                    workload < selectedWorkload ||
                    (
                        workload == selectedWorkload &&
                        distanceSq < selectedDistanceSq
                    )
                )
                {
                    selectedPosition = position;
                    selectedWorkload = workload;
                    selectedDistanceSq = distanceSq;
                }
            }

            return selectedPosition;
        }

        /// <summary>
        /// Points the collector at the chosen building and drops its ticket, search cooldown,
        /// approach and exit state, route, pathfinding, watchdog and level-X timers. It then sets
        /// ReturningToRefinery, so the collector queues again at its new refinery.
        /// </summary>
        private static void AssignCollectorToRebalancedRefinery(
            CollectorMovementData data,
            int botId,
            int buildingIndex)
        {
            data.TargetBuildingIndex[botId] = buildingIndex;
            data.RefineryQueueTicket[botId] = 0L;
            data.RefineryQueueRecheckTimer[botId] = 0.0f;
            data.RefinerySearchCooldown[botId] = 0.0f;
            data.HasReachedRefineryApproach[botId] = false;
            data.RefineryExitDirectionX[botId] = 0.0f;
            data.RefineryExitDirectionY[botId] = 0.0f;
            data.RefineryExitDistanceRemaining[botId] = 0.0f;
            CollectorGpsSystem.ClearTargetRoute(data, botId);
            ResetPathfinding(data, botId, false);
            ResetRefineryApproachDeadlockWatchdog(
                data,
                botId
            );
            ResetLevelXPathfindingUpdateTimer(data, botId);
            ResetLevelXStaticCollisionState(data, botId);
            data.HarvestState[botId] =
                HarvesterState.ReturningToRefinery;

            // Keep the collector in a compact movement state until its first
            // Level 1/2 heading has been built. This avoids an early approach
            // frame pointing directly through the refinery.
            data.IsMoving[botId] = true;
            data.IsTurning[botId] = true;
            data.TurnStepAccumulator[botId] = 0.0f;
            data.MovementAcceleration[botId] = 0.0f;
        }

        /// <summary>
        /// Applies the release to both faction data sets, because either side's collectors can
        /// target the same building index.
        /// </summary>
        private static void ReleaseCollectorsFromUnavailableRefinery(
            int buildingIndex)
        {
            ReleaseCollectorsFromUnavailableRefineryForFaction(
                CollectorMovementFactions.Hostile,
                buildingIndex
            );

            ReleaseCollectorsFromUnavailableRefineryForFaction(
                CollectorMovementFactions.Friendly,
                buildingIndex
            );
        }

        /// <summary>
        /// Detaches every live collector with cargo that targets the building: target becomes -1
        /// and ticket 0, route and pathfinding are cleared, and it is set to CargoFull, stopped and
        /// not turning. Collectors with no cargo keep their target index.
        /// </summary>
        private static void ReleaseCollectorsFromUnavailableRefineryForFaction(
            CollectorMovementData data,
            int buildingIndex)
        {
            int count = data.GetCount();

            for (int botId = 0; botId < count; botId++)
            {
                if (
                    data.GetEntity(botId) == null ||
                    data.TargetBuildingIndex[botId] !=
                        buildingIndex ||
                    data.StarCargo[botId] <= 0.0f
                )
                {
                    continue;
                }

                data.TargetBuildingIndex[botId] = -1;
                data.RefineryQueueTicket[botId] = 0L;
                data.RefineryQueueRecheckTimer[botId] = 0.0f;
                data.RefinerySearchCooldown[botId] = 0.0f;
                data.HasReachedRefineryApproach[botId] = false;
                data.RefineryExitDirectionX[botId] = 0.0f;
                data.RefineryExitDirectionY[botId] = 0.0f;
                data.RefineryExitDistanceRemaining[botId] = 0.0f;
                CollectorGpsSystem.ClearTargetRoute(data, botId);
                ResetPathfinding(data, botId, false);
                ResetRefineryApproachDeadlockWatchdog(
                    data,
                    botId
                );
                ResetLevelXPathfindingUpdateTimer(data, botId);
                ResetLevelXStaticCollisionState(data, botId);
                data.HarvestState[botId] =
                    HarvesterState.CargoFull;

                data.IsMoving[botId] = false;
                data.IsTurning[botId] = false;
                data.TurnStepAccumulator[botId] = 0.0f;
                data.MovementAcceleration[botId] = 0.0f;
            }
        }

        /// <summary>
        /// Sends a waiting collector from a refinery queue entry back toward the refinery. It
        /// returns false unless the entry holds a hostile or friendly collector with a valid pool
        /// id, that collector is still WaitingForRefinery with the same ticket, and its target
        /// index still refers to this refinery. On success the collector becomes
        /// ReturningToRefinery and turns in place first.
        /// </summary>
        public static bool WakeRefineryQueueEntry(
            Refinery refinery,
            Refinery.QueueEntry entry)
        {
            if (refinery == null || refinery.IsDestroyed)
            {
                return false;
            }

            CollectorMovementData data;
            int botId;

            // The collector's type selects the faction data set, and its PoolId is used as the bot
            // id in that set.
            if (entry.Collector is BotCollector hostileCollector)
            {
                data = CollectorMovementFactions.Hostile;
                botId = hostileCollector.PoolId;
            }
            else if (
                entry.Collector is FriendlyBotCollector
                    friendlyCollector
            )
            {
                data = CollectorMovementFactions.Friendly;
                botId = friendlyCollector.PoolId;
            }
            else
            {
                return false;
            }

            if (
                botId < 0 ||
                botId >= data.GetCount() ||
                data.GetEntity(botId) == null
            )
            {
                return false;
            }

            // A different ticket or state means the collector was requeued or reassigned after the
            // entry was made, so this entry wakes nothing.
            if (
                data.HarvestState[botId] !=
                    HarvesterState.WaitingForRefinery ||
                data.RefineryQueueTicket[botId] !=
                    entry.Ticket
            )
            {
                return false;
            }

            int selectedRefineryIndex =
                data.TargetBuildingIndex[botId];
            // ReferenceEquals confirms that the index still holds this very refinery, not another
            // building now at the same position.
            if (
                selectedRefineryIndex < 0 ||
                selectedRefineryIndex >=
                    Core.BuildingsList.Count ||
                !ReferenceEquals(
                    Core.BuildingsList[selectedRefineryIndex],
                    refinery
                )
            )
            {
                return false;
            }

            Vector3 refineryReturnPoint =
                refinery.ReturnPoint;
            float centerX =
                data.X[botId] +
                data.Width[botId] * 0.5f;
            float centerY =
                data.Y[botId] +
                data.Height[botId] * 0.5f;
            float dx = centerX - refineryReturnPoint.X;
            float dy = centerY - refineryReturnPoint.Y;

            // Keep approach traversal eligibility keyed to the actual queue
            // point rather than to a stale bit from an earlier assignment.
            const float arrivalDistance = 400.0f;
            // Beyond 400 units from center to return point (160000 squared), approach progress,
            // exit state, route, pathfinding and watchdog are reset so a fresh path is built.
            // Within range they are kept.
            if (dx * dx + dy * dy > arrivalDistance * arrivalDistance)
            {
                data.HasReachedRefineryApproach[botId] = false;
                data.RefineryExitDirectionX[botId] = 0.0f;
                data.RefineryExitDirectionY[botId] = 0.0f;
                data.RefineryExitDistanceRemaining[botId] = 0.0f;
                CollectorGpsSystem.ClearTargetRoute(data, botId);
                ResetPathfinding(data, botId, false);
                ResetRefineryApproachDeadlockWatchdog(
                    data,
                    botId
                );
            }

            data.HarvestState[botId] =
                HarvesterState.ReturningToRefinery;
            data.RefineryQueueRecheckTimer[botId] = 0.0f;
            // Leaving IsMoving false with IsTurning true makes the collector turn in place first.
            // The stationary-turn watchdog exempts ReturningToRefinery, so it will not reset the
            // collector during this turn.
            data.IsMoving[botId] = false;
            data.IsTurning[botId] = true;
            data.TurnStepAccumulator[botId] = 0.0f;
            ResetLevelXPathfindingUpdateTimer(data, botId);
            ResetLevelXStaticCollisionState(data, botId);
            return true;
        }

        /// <summary>
        /// Timing wrapper around the driveway-priority check that records into the
        /// refinery-priority counters. The result passes through unchanged.
        /// </summary>
        private static bool HasRefineryDrivewayPriority(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            int buildingIndex)
        {
            bool tempPerformanceSample =
                Core.TempDebugInstrumentationEnabledForSharedSystems &&
                ReferenceEquals(data, CollectorMovementFactions.Hostile);
            long tempPerformanceStart = tempPerformanceSample
                ? Stopwatch.GetTimestamp()
                : 0L;

            bool result = HasRefineryDrivewayPriorityImplementation(
                data,
                opposingData,
                botId,
                buildingIndex
            );

            if (tempPerformanceSample)
            {
                _tempPerformanceRefineryPriorityTicks +=
                    Stopwatch.GetTimestamp() - tempPerformanceStart;
                _tempPerformanceRefineryPriorityCalls++;
            }

            return result;
        }
    }
}
