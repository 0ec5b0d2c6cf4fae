/*
 * Runs the per-tier pathfinding that brings a collector back to its unloading point. Each
 * RunLevelN method reacts to one PathfindingEvent (start, blocked or update) for one bot and
 * writes that bot's state into the parallel arrays of CollectorMovementData, indexed by botId.
 * Higher tiers wrap lower ones. Level 6 forwards to Level 5, which may take over start and blocked
 * events for terrain blocks before it falls through to Level 4. Level 4 switches between the Level
 * 2 and Level 3 controllers and keeps its own copy of their target. Obstacle checks place
 * bot-sized collision bounds at fixed steps and test them against world edges, impassable terrain,
 * the environment and the player's bounds, while Level6RouteMemory keeps a ring of visited 8-unit
 * cells per bot so that backtracking can be detected. Every change of direction ends the same way:
 * set the direction, clear IsMoving, set IsTurning and zero TurnStepAccumulator, so the bot turns
 * before it moves again.
 */
using System;

namespace MyFourthGame.Game.GameSystems
{
    public static partial class SharedCollectorMovementSystem
    {
        /// <summary>
        /// Wall-following controller with one branch per situation: start, blocked at the world
        /// edge, blocked by anything else, and then, on updates, continuing a dash, checking the
        /// goal after a release dash, arriving, meeting a world edge, keeping wall contact, and
        /// finally choosing a release direction with its dash. Every branch returns, so exactly one
        /// of them acts per call.
        /// </summary>
        private static void RunLevel3Pathfinding(CollectorMovementData data, CollectorMovementData opposingData, int botId, PathfindingEvent pathfindingEvent, float worldX, float worldY, float intentDirectionX, float intentDirectionY, float targetX, float targetY, bool blockedByWorldBounds, float dt)
        {
            // A None event is handled exactly like a refinery start, so a bot without a recorded
            // event always gets a fresh route.
            if (pathfindingEvent == PathfindingEvent.None || pathfindingEvent == PathfindingEvent.StartRefinery)
            {
                // The incoming intent vector is quantized before the reset and kept as the base
                // direction, while the chosen start direction and boundary side come from
                // ChooseLevel3StartDirection.
                byte previousRouteDirection = DirectionVectorToTwentyFourWay(intentDirectionX, intentDirectionY);
                byte routeDirection = ChooseLevel3StartDirection(data, botId, worldX, worldY, previousRouteDirection, targetX, targetY, out sbyte routeBoundarySide);
                // The target, flags and side are written after ResetPathfinding, so they are the
                // values left in place whatever the reset touches.
                ResetPathfinding(data, botId, true);
                data.Level3TargetX[botId] = targetX;
                data.Level3TargetY[botId] = targetY;
                data.Level1PathBaseDirection[botId] = previousRouteDirection;
                BeginLevel2RouteBranch(data, botId);
                // All three level flags are set. Level 4 later reads IsLevel3Pathfinding to decide
                // whether its child route is still running.
                data.IsLevel1Pathfinding[botId] = true;
                data.IsLevel2Pathfinding[botId] = true;
                data.IsLevel3Pathfinding[botId] = true;
                data.Level2BoundarySide[botId] = routeBoundarySide;
                SetPathfindingDirection(data, botId, routeDirection);
                // Dash 0 with no distance left means the next Update skips both the dash branch
                // and the release-goal check, and goes straight to the arrival and wall logic.
                data.Level1PathDash[botId] = 0;
                data.Level1PathDistanceRemaining[botId] = 0f;
                data.IsMoving[botId] = false;
                data.IsTurning[botId] = true;
                data.TurnStepAccumulator[botId] = 0f;
                return;
            }

            // Blocked at the world edge: the base is the free 32-unit step that lands nearest the
            // stored Level 3 target, which the unfailed-boundary chooser may then adjust and whose
            // side it may flip through ref.
            if (pathfindingEvent == PathfindingEvent.Blocked && blockedByWorldBounds)
            {
                float currentBoundarySensorTargetX = data.Level3TargetX[botId];
                float currentBoundarySensorTargetY = data.Level3TargetY[botId];
                byte boundaryBaseDirection = ChooseDeterministicWorldBoundaryDirection(data, botId, worldX, worldY, currentBoundarySensorTargetX, currentBoundarySensorTargetY);
                // Read before SetPathfindingDirection replaces it, so the decision record and the
                // failed branch both refer to the direction that actually hit the edge.
                byte blockedWorldBoundaryDirection = data.Level1PathCurrentDirection[botId];
                RecordLevelXRouteDecision(data, botId, worldX, worldY, blockedWorldBoundaryDirection);
                // The old branch is marked failed at this position before a new branch begins, so
                // the failure belongs to the route that was blocked.
                MarkLevel2RouteBranchFailed(data, botId, worldX, worldY, blockedWorldBoundaryDirection);
                BeginLevel2RouteBranch(data, botId);
                sbyte boundarySide = data.Level2BoundarySide[botId];
                byte boundaryDirection = ChooseLevel2UnfailedBoundaryDirection(
                    data,
                    botId,
                    worldX,
                    worldY,
                    boundaryBaseDirection,
                    ref boundarySide);
                data.Level2BoundarySide[botId] = boundarySide;
                SetPathfindingDirection(data, botId, boundaryDirection);
                // Dash 1 marks a turn made after a block, not a release dash, so finishing it
                // never triggers the goal corridor check, which only runs for dash 2 or 3.
                data.Level1PathDash[botId] = 1;
                data.Level1PathDistanceRemaining[botId] = 0f;
                data.IsMoving[botId] = false;
                data.IsTurning[botId] = true;
                data.TurnStepAccumulator[botId] = 0f;
                return;
            }

            // Any other block: a hand-on-wall turn. A side of 0 means none was chosen yet, and it
            // defaults to +1.
            if (pathfindingEvent == PathfindingEvent.Blocked)
            {
                byte blockedRouteDirection = data.Level1PathCurrentDirection[botId];
                RecordLevelXRouteDecision(data, botId, worldX, worldY, blockedRouteDirection);
                sbyte handSign = data.Level2BoundarySide[botId];
                if (handSign == 0)
                {
                    handSign = 1;
                }
                sbyte initialHandSign = handSign;
                // The base steps one index back against the hand side. Example: blocked at 5 with
                // sign +1 gives 4; with sign -1 gives 6; blocked at 0 with sign +1 gives -1, which
                // wraps to 23.
                byte handBaseDirection = WrapTwentyFourWayDirection(blockedRouteDirection - handSign);
                byte handDirection = ChooseLevel2HandOnWallDirection(
                    data,
                    botId,
                    worldX,
                    worldY,
                    handBaseDirection,
                    ref handSign);
                RecordLevel6PotentiallyBadAreaTurn(data, botId, worldX, worldY, blockedRouteDirection, handDirection);
                // If the hand chooser flipped the side through ref, the route along the old side
                // counts as failed and a fresh branch is opened.
                if (handSign != initialHandSign)
                {
                    MarkLevel2RouteBranchFailed(data, botId, worldX, worldY, blockedRouteDirection);
                    BeginLevel2RouteBranch(data, botId);
                }
                data.Level2BoundarySide[botId] = handSign;
                // Counts attempts modulo 24, so attempt 23 becomes 0.
                data.Level1PathAttempt[botId] = (byte)((data.Level1PathAttempt[botId] + 1) % 24);
                SetPathfindingDirection(data, botId, handDirection);
                data.Level1PathDash[botId] = 1;
                data.Level1PathDistanceRemaining[botId] = 0f;
                data.IsMoving[botId] = false;
                data.IsTurning[botId] = true;
                data.TurnStepAccumulator[botId] = 0f;
                return;
            }

            // From here on the event is Update or another non-start, non-blocked event.
            float remainingDistance = data.Level1PathDistanceRemaining[botId];

            // A dash with distance left keeps running. A blocked dash is fed back in as a Blocked
            // event, and intent is passed as zero because neither Blocked branch reads it.
            if (remainingDistance > 0f)
            {
                MovementResult dashResult = ExecutePathfindingDash(data, opposingData, botId, worldX, worldY, dt, remainingDistance);
                if (dashResult == MovementResult.Blocked)
                {
                    // The world-edge test decides which Blocked branch handles the re-entry.
                    bool blockedWorldBoundary = IsLevel2DirectionBlockedByWorldBounds(data, botId, worldX, worldY, data.Level1PathCurrentDirection[botId]);
                    // Factions at level 5 or higher that are stopped by terrain hand the block to
                    // Level 5 with the Level 4 targets, which can lead back through Level 4 into
                    // this method.
                    if ((byte)GetFactionPathfindingLevel(data) >= 5 && GetTempMovementBlockKind(data, botId) == MovementBlockKind.Terrain)
                    {
                        RunLevel5Pathfinding(data, opposingData, botId, PathfindingEvent.Blocked, worldX, worldY, data.Level1PathDirectionX[botId], data.Level1PathDirectionY[botId], data.Level4TargetX[botId], data.Level4TargetY[botId], blockedWorldBoundary, dt);
                        return;
                    }

                    RunLevel3Pathfinding(data, opposingData, botId, PathfindingEvent.Blocked, worldX, worldY, 0f, 0f, data.Level3TargetX[botId], data.Level3TargetY[botId], blockedWorldBoundary, dt);
                }
                // A dash step that was not blocked ends this update. Nothing below runs while
                // distance remains.
                return;
            }

            // Dash 2 or 3 with no distance left means a release dash has just ended. The dash is
            // cleared first so this goal check runs only once per dash.
            if (data.Level1PathDash[botId] == 2 || data.Level1PathDash[botId] == 3)
            {
                data.Level1PathDash[botId] = 0;
                float directGoalVectorX = data.Level3TargetX[botId] - worldX;
                float directGoalVectorY = data.Level3TargetY[botId] - worldY;
                float directGoalDistanceSquared = directGoalVectorX * directGoalVectorX + directGoalVectorY * directGoalVectorY;
                // A squared distance of 1e-8 means a distance of 0.0001. The bot is treated as
                // arrived, which also avoids quantizing a zero vector.
                if (directGoalDistanceSquared <= 0.00000001f)
                {
                    CompletePathfinding(data, botId, worldX, worldY);
                    return;
                }

                byte directGoalDirection = DirectionVectorToTwentyFourWay(directGoalVectorX, directGoalVectorY);
                // The probe reaches only to the goal if the goal is nearer than
                // LEVELX_GPS_REACQUIRE_DISTANCE. Example: a goal 30 units away with a larger cap
                // is probed over 30 units.
                float reacquireProbeDistance = MathF.Min(MathF.Sqrt(directGoalDistanceSquared), LEVELX_GPS_REACQUIRE_DISTANCE);
                // An open corridor ends wall following and reacquires GPS. If it is closed, the
                // bot keeps following the wall below.
                if (IsLevelXReleaseCorridorOpen(data, botId, worldX, worldY, directGoalDirection, reacquireProbeDistance))
                {
                    CompletePathfindingAndReacquireGps(data, botId, worldX, worldY);
                    return;
                }
            }

            // Being in the Unloading state or at the unload point ends the route, whatever the
            // dash state.
            if (data.HarvestState[botId] == HarvesterState.Unloading || HasReachedRefineryUnloadPoint(data, botId, worldX, worldY))
            {
                CompletePathfinding(data, botId, worldX, worldY);
                return;
            }

            byte currentDirection = data.Level1PathCurrentDirection[botId];
            // World edge straight ahead during an update: unlike the Blocked branch, no branch is
            // marked failed. The direction is re-picked, and the base and attempt count are reset
            // to it.
            if (IsLevel2DirectionBlockedByWorldBounds(data, botId, worldX, worldY, currentDirection))
            {
                byte worldBoundaryBaseDirection = ChooseDeterministicWorldBoundaryDirection(data, botId, worldX, worldY, data.Level3TargetX[botId], data.Level3TargetY[botId]);
                sbyte boundarySide = data.Level2BoundarySide[botId];
                byte boundaryDirection = ChooseLevel2UnfailedBoundaryDirection(
                    data,
                    botId,
                    worldX,
                    worldY,
                    worldBoundaryBaseDirection,
                    ref boundarySide);
                data.Level2BoundarySide[botId] = boundarySide;

                data.Level1PathBaseDirection[botId] = boundaryDirection;
                data.Level1PathAttempt[botId] = 0;
                SetPathfindingDirection(data, botId, boundaryDirection);
                data.Level1PathDash[botId] = 1;
                data.Level1PathDistanceRemaining[botId] = 0f;
                data.IsMoving[botId] = false;
                data.IsTurning[botId] = true;
                data.TurnStepAccumulator[botId] = 0f;
                return;
            }
            // The same default of +1 for a side that was never chosen as in the Blocked branch.
            sbyte wallHandSign = data.Level2BoundarySide[botId];
            if (wallHandSign == 0)
            {
                wallHandSign = 1;
            }

            // Six of the 24 steps toward the hand side, a quarter of the way round. Example:
            // current 20 with sign +1 gives 26, which wraps to 2; with sign -1 it gives 14.
            byte wallHandDirection = WrapTwentyFourWayDirection(currentDirection + (wallHandSign * 6));
            // While the wall side is still blocked, the bot keeps following the boundary and no
            // release is tried.
            if (IsLevel2WallContactBlocked(data, botId, worldX, worldY, currentDirection, wallHandSign))
            {
                ExecuteLevel3BoundaryMovement(data, opposingData, botId, worldX, worldY, dt);
                return;
            }

            // The wall side has opened, so the quarter turn toward it becomes the candidate that
            // keeps the hand on the wall.
            byte ownerHandOnSafeDirection = wallHandDirection;

            float releaseVectorX = data.Level3TargetX[botId] - worldX;
            float releaseVectorY = data.Level3TargetY[botId] - worldY;
            float releaseVectorLength = MathF.Sqrt(releaseVectorX * releaseVectorX + releaseVectorY * releaseVectorY);
            // The cycle breaker gets the straight-line distance to the goal. If it acts, it owns
            // this update.
            if (TryBreakLevel3LocalReleaseCycle(data, botId, worldX, worldY, currentDirection, releaseVectorLength))
            {
                return;
            }

            byte releaseDirection = DirectionVectorToTwentyFourWay(releaseVectorX, releaseVectorY);
            byte promotedOwnerHandOnSafeDirection = WrapTwentyFourWayDirection(ownerHandOnSafeDirection + LEVEL6_POTENTIALLY_BAD_AREA_PROMOTION_TURN);
            byte promotedCurrentDirection = WrapTwentyFourWayDirection(currentDirection + LEVEL6_POTENTIALLY_BAD_AREA_PROMOTION_TURN);
            // Each candidate direction is scored by the clear corridor its collision hull has over
            // 128 units.
            float currentCorridor = MeasureLevelXCollisionHullCorridor(data, botId, worldX, worldY, currentDirection, 128f);
            float ownerHandOnSafeCorridor = MeasureLevelXCollisionHullCorridor(data, botId, worldX, worldY, ownerHandOnSafeDirection, 128f);
            float releaseCorridor = MeasureLevelXCollisionHullCorridor(data, botId, worldX, worldY, releaseDirection, 128f);
            float promotedOwnerHandOnSafeCorridor = MeasureLevelXCollisionHullCorridor(data, botId, worldX, worldY, promotedOwnerHandOnSafeDirection, 128f);
            float promotedCurrentCorridor = MeasureLevelXCollisionHullCorridor(data, botId, worldX, worldY, promotedCurrentDirection, 128f);
            // The chooser returns both the direction and how far the release dash should run.
            byte selectedDirection = ChooseLevel3ReleaseDirection(
                data,
                botId,
                worldX,
                worldY,
                data.Level3TargetX[botId],
                data.Level3TargetY[botId],
                currentDirection,
                releaseDirection,
                ownerHandOnSafeDirection,
                promotedOwnerHandOnSafeDirection,
                currentCorridor,
                releaseCorridor,
                ownerHandOnSafeCorridor,
                promotedOwnerHandOnSafeCorridor,
                out float releaseDashDistance);
            // The bad-area filter can still replace the chosen direction after the corridor
            // choice.
            selectedDirection = ChooseLevel6BadAreaSafeDirection(data, botId, worldX, worldY, selectedDirection);
            data.Level1PathBaseDirection[botId] = selectedDirection;
            SetPathfindingDirection(data, botId, selectedDirection);
            // Dash 2 with a distance makes the following updates run the dash at the
            // remaining-distance branch. When no distance is left, the goal corridor check above
            // runs.
            data.Level1PathDash[botId] = 2;
            data.Level1PathDistanceRemaining[botId] = releaseDashDistance;
            data.IsMoving[botId] = false;
            data.IsTurning[botId] = true;
            data.TurnStepAccumulator[botId] = 0f;
        }

        /// <summary>
        /// Tier 4 controller: it runs either Level 2 or Level 3 for the bot and mirrors the child's
        /// state into its own Level 4 flag and target.
        /// </summary>
        private static void RunLevel4Pathfinding(CollectorMovementData data, CollectorMovementData opposingData, int botId, PathfindingEvent pathfindingEvent, float worldX, float worldY, float intentDirectionX, float intentDirectionY, float targetX, float targetY, bool blockedByWorldBounds, float dt)
        {
            LevelXRouteMemory memory = GetLevelXRouteMemory(data);
            if (pathfindingEvent == PathfindingEvent.None || pathfindingEvent == PathfindingEvent.StartRefinery)
            {
                // Every start toggles the child controller. Mode 3 becomes 2, and any other value,
                // including a fresh 0, becomes 3. Example: 0 → 3 → 2 → 3 over three starts.
                memory.Level4ControllerMode[botId] = memory.Level4ControllerMode[botId] switch
                {
                    3 => (byte)2,
                    _ => (byte)3,
                };
                // The children are always run against the Level 4 target, not against the
                // targetX/Y arguments.
                data.Level4TargetX[botId] = targetX;
                data.Level4TargetY[botId] = targetY;
            }

            // During an update, a bot that is heading away from a target it can see in a straight
            // line ends the route here.
            if (pathfindingEvent == PathfindingEvent.Update && ShouldLevel4ReturnToTarget(data, botId, worldX, worldY))
            {
                CompletePathfinding(data, botId, worldX, worldY);
                return;
            }

            // Read after the start-time toggle, so a start event already runs with the new mode.
            byte controllerMode = memory.Level4ControllerMode[botId];
            // A world edge counts whether it came in as a Blocked event or is found ahead during
            // an update.
            bool worldBoundaryWasBlocked =
                (pathfindingEvent == PathfindingEvent.Blocked && blockedByWorldBounds)
                || (pathfindingEvent == PathfindingEvent.Update && IsLevel2DirectionBlockedByWorldBounds(data, botId, worldX, worldY, data.Level1PathCurrentDirection[botId]));
            if ((byte)GetFactionPathfindingLevel(data) >= 6 && worldBoundaryWasBlocked)
            {
                byte blockedWorldEdgeDirection = data.Level1PathCurrentDirection[botId];
                RecordLevel6WorldEdgeBadArea(data, botId, worldX, worldY, blockedWorldEdgeDirection);
            }

            // Mode 3 running into the world edge during an update switches permanently to mode 2
            // and restarts Level 2 with a StartBlocked event, using the current path direction as
            // intent.
            if (
                pathfindingEvent == PathfindingEvent.Update
                && controllerMode == 3
                && IsLevel2DirectionBlockedByWorldBounds(data, botId, worldX, worldY, data.Level1PathCurrentDirection[botId]))
            {
                // The target is copied to locals and written back after Level 2 runs, so the Level
                // 4 target survives whatever the child writes.
                float local2TargetX = data.Level4TargetX[botId];
                float local2TargetY = data.Level4TargetY[botId];
                byte blockedWorldBoundaryDirection = data.Level1PathCurrentDirection[botId];
                memory.Level4ControllerMode[botId] = 2;
                RunLevel2Pathfinding(
                    data,
                    opposingData,
                    botId,
                    PathfindingEvent.StartBlocked,
                    worldX,
                    worldY,
                    data.Level1PathDirectionX[botId],
                    data.Level1PathDirectionY[botId],
                    local2TargetX,
                    local2TargetY,
                    false,
                    dt);
                data.IsLevel4Pathfinding[botId] = true;
                data.Level4TargetX[botId] = local2TargetX;
                data.Level4TargetY[botId] = local2TargetY;
                return;
            }

            if (controllerMode == 2)
            {
                RunLevel2Pathfinding(
                    data,
                    opposingData,
                    botId,
                    pathfindingEvent,
                    worldX,
                    worldY,
                    intentDirectionX,
                    intentDirectionY,
                    data.Level4TargetX[botId],
                    data.Level4TargetY[botId],
                    blockedByWorldBounds,
                    dt);
            }
            else
            {
                RunLevel3Pathfinding(
                    data,
                    opposingData,
                    botId,
                    pathfindingEvent,
                    worldX,
                    worldY,
                    intentDirectionX,
                    intentDirectionY,
                    data.Level4TargetX[botId],
                    data.Level4TargetY[botId],
                    blockedByWorldBounds,
                    dt);
            }

            // The child's own flag decides whether Level 4 stays active. Once the child has
            // finished, Level 4 ends without copying any target.
            bool childPathStillActive = controllerMode == 2
                ? data.IsLevel2Pathfinding[botId]
                : data.IsLevel3Pathfinding[botId];
            if (!childPathStillActive)
            {
                data.IsLevel4Pathfinding[botId] = false;
                return;
            }

            data.IsLevel4Pathfinding[botId] = true;
            // In both modes the next Level 4 target is taken from the Level 3 target fields.
            data.Level4TargetX[botId] = data.Level3TargetX[botId];
            data.Level4TargetY[botId] = data.Level3TargetY[botId];
        }

        private static void RunLevel5Pathfinding(CollectorMovementData data, CollectorMovementData opposingData, int botId, PathfindingEvent pathfindingEvent, float worldX, float worldY, float intentDirectionX, float intentDirectionY, float targetX, float targetY, bool blockedByWorldBounds, float dt)
        {
            // Only terrain blocks qualify for the three-way reversal. Blocks of any other kind
            // always go to Level 4.
            MovementBlockKind lastBlockKind = GetTempMovementBlockKind(data, botId);
            bool terrainBlocked = lastBlockKind == MovementBlockKind.Terrain;

            // Level 5 only modifies event ordering: when Level 4 asks for its normal
            // one-time startup wall reversal, threeway reversal owns/completes that
            // request instead of starting Level 4. Stuck/position-unchanged events
            // continue through the normal Level 4 resolver.
            bool restorableReversalEvent = pathfindingEvent == PathfindingEvent.StartBlocked
                || pathfindingEvent == PathfindingEvent.StartRefinery
                || pathfindingEvent == PathfindingEvent.Blocked;
            if (restorableReversalEvent && terrainBlocked && TryBeginLevel5ThreeWayBlockedReversal(data, opposingData, botId, worldX, worldY, targetX, targetY, dt))
            {
                return;
            }

            RunLevel4Pathfinding(
                data,
                opposingData,
                botId,
                pathfindingEvent,
                worldX,
                worldY,
                intentDirectionX,
                intentDirectionY,
                targetX,
                targetY,
                blockedByWorldBounds,
                dt);
        }
        /// <summary>
        /// Identical arguments go to Level 5. What differs at level 6 comes from checks on
        /// GetFactionPathfindingLevel of 6 or more elsewhere, such as the world-edge bad-area
        /// record in Level 4.
        /// </summary>
        private static void RunLevel6Pathfinding(CollectorMovementData data, CollectorMovementData opposingData, int botId, PathfindingEvent pathfindingEvent, float worldX, float worldY, float intentDirectionX, float intentDirectionY, float targetX, float targetY, bool blockedByWorldBounds, float dt)
        {
            RunLevel5Pathfinding(data, opposingData, botId, pathfindingEvent, worldX, worldY, intentDirectionX, intentDirectionY, targetX, targetY, blockedByWorldBounds, dt);
        }

        /// <summary>
        /// Returns true when the bot is at the target, or when it is heading away from the target
        /// and a straight line back to it is clear. A bot heading toward the target, with a dot
        /// product of zero or more, is never ended here.
        /// </summary>
        private static bool ShouldLevel4ReturnToTarget(CollectorMovementData data, int botId, float worldX, float worldY)
        {
            float targetVectorX = data.Level4TargetX[botId] - worldX;
            float targetVectorY = data.Level4TargetY[botId] - worldY;
            float targetDistanceSquared = targetVectorX * targetVectorX + targetVectorY * targetVectorY;
            if (targetDistanceSquared <= 0.00000001f)
            {
                return true;
            }

            float targetDistance = MathF.Sqrt(targetDistanceSquared);
            // The target vector is not normalized here. Only the sign of the dot product matters.
            float pathDotX = data.Level1PathDirectionX[botId] * targetVectorX + data.Level1PathDirectionY[botId] * targetVectorY;
            if (pathDotX >= 0f)
            {
                return false;
            }

            float invTargetDistance = 1f / targetDistance;
            float directionX = targetVectorX * invTargetDistance;
            float directionY = targetVectorY * invTargetDistance;
            // Probes every 4 units, strictly short of the target. Example: 10 units away probes 4
            // and 8, and a target within 4 units is not probed at all and returns true.
            for (float probeDistance = 4f; probeDistance < targetDistance; probeDistance += 4f)
            {
                float probeX = worldX + directionX * probeDistance;
                float probeY = worldY + directionY * probeDistance;
                // The probe position is the rectangle's low corner, with Width and Height
                // extending in the positive direction, and any part outside the world fails it.
                if (probeX < 0f || probeY < 0f || probeX + data.Width[botId] > TerrainSystem.WorldWidth || probeY + data.Height[botId] > TerrainSystem.WorldHeight)
                {
                    return false;
                }

                Engine.Math.FloatRect probeBounds = CollisionSystem.CollisionSystem.GetBotCollisionBounds(probeX, probeY, data.Width[botId], data.Height[botId]);
                // Since && binds tighter than ||, the null check guards only the player-bounds
                // test.
                if (TerrainCollision.IntersectsImpassable(probeBounds) || CollisionSystem.CollisionSystem.IntersectsEnvironment(probeBounds) || Engine.Main.Core.Player1 != null && probeBounds.Intersects(Engine.Main.Core.Player1.CollisionBounds))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Picks the wall side. A corridor that is more than 16 units longer wins. Otherwise the
        /// side whose visible end lies nearer the target wins, and a full tie goes by parity: even
        /// botId gives -1, odd gives +1. Example: left 100 and right 60 give -1, while left 64 and
        /// right 52 fall through to the distance test.
        /// </summary>
        private static sbyte ChooseDeterministicBoundarySide(CollectorMovementData data, int botId, float worldX, float worldY, byte intentDirection, float targetX, float targetY)
        {
            float leftBestCorridor = FindBestBoundarySideVision(data, botId, worldX, worldY, intentDirection, -1, targetX, targetY, out float leftTargetDistance);
            float rightBestCorridor = FindBestBoundarySideVision(data, botId, worldX, worldY, intentDirection, 1, targetX, targetY, out float rightTargetDistance);

            if (leftBestCorridor > rightBestCorridor + 16f)
            {
                return -1;
            }

            if (rightBestCorridor > leftBestCorridor + 16f)
            {
                return 1;
            }

            if (leftTargetDistance < rightTargetDistance)
            {
                return -1;
            }

            if (rightTargetDistance < leftTargetDistance)
            {
                return 1;
            }

            return (botId & 1) == 0 ? (sbyte)-1 : (sbyte)1;
        }

        /// <summary>
        /// Tries 1 to 6 steps toward the given side and keeps the longest corridor. Corridors
        /// within 0.001 of each other are ranked by the squared distance from their end to the
        /// target. If every corridor is 0, the first one still takes the distance because MaxValue
        /// starts the comparison. The out value is squared, and the caller's comparisons stay valid
        /// because both sides are squared.
        /// </summary>
        private static float FindBestBoundarySideVision(CollectorMovementData data, int botId, float worldX, float worldY, byte intentDirection, sbyte boundarySide, float targetX, float targetY, out float bestTargetDistanceSquared)
        {
            float bestVisibleCorridor = 0f;
            bestTargetDistanceSquared = float.MaxValue;
            for (int angleStep = 1; angleStep <= 6; angleStep++)
            {
                byte boundaryVisionDirection = WrapTwentyFourWayDirection(intentDirection + (boundarySide * angleStep));
                float angleVisibleCorridor = MeasureVisibleBoundaryCorridor(data, botId, worldX, worldY, boundaryVisionDirection, out float angleVisibleX, out float angleVisibleY);
                float angleTargetVectorX = targetX - angleVisibleX;
                float angleTargetVectorY = targetY - angleVisibleY;
                float angleTargetDistanceSquared = angleTargetVectorX * angleTargetVectorX + angleTargetVectorY * angleTargetVectorY;
                if (angleVisibleCorridor > bestVisibleCorridor || (MathF.Abs(angleVisibleCorridor - bestVisibleCorridor) <= 0.001f && angleTargetDistanceSquared < bestTargetDistanceSquared))
                {
                    bestVisibleCorridor = angleVisibleCorridor;
                    bestTargetDistanceSquared = angleTargetDistanceSquared;
                }
            }

            return bestVisibleCorridor;
        }

        /// <summary>
        /// Returns the last clear probe distance in steps of 4 up to BOUNDARY_SIDE_VISION_DISTANCE,
        /// stopping at the first blocked probe so any space beyond an obstacle is ignored. If the
        /// first probe is blocked, the result is 0 and the visible point is the bot's own position.
        /// </summary>
        private static float MeasureVisibleBoundaryCorridor(CollectorMovementData data, int botId, float worldX, float worldY, byte direction, out float visibleX, out float visibleY)
        {
            GetTwentyFourWayDirection(direction, out float directionX, out float directionY);
            float largestClearDistance = 0f;

            for (float probeDistance = 4f; probeDistance <= BOUNDARY_SIDE_VISION_DISTANCE; probeDistance += 4f)
            {
                float probeX = worldX + directionX * probeDistance;
                float probeY = worldY + directionY * probeDistance;
                if (probeX < 0f || probeY < 0f || probeX + data.Width[botId] > TerrainSystem.WorldWidth || probeY + data.Height[botId] > TerrainSystem.WorldHeight)
                {
                    break;
                }

                Engine.Math.FloatRect probeBounds = CollisionSystem.CollisionSystem.GetBotCollisionBounds(probeX, probeY, data.Width[botId], data.Height[botId]);
                if (TerrainCollision.IntersectsImpassable(probeBounds) || CollisionSystem.CollisionSystem.IntersectsEnvironment(probeBounds) || Engine.Main.Core.Player1 != null && probeBounds.Intersects(Engine.Main.Core.Player1.CollisionBounds))
                {
                    break;
                }

                largestClearDistance = probeDistance;
            }

            visibleX = worldX + directionX * largestClearDistance;
            visibleY = worldY + directionY * largestClearDistance;
            return largestClearDistance;
        }

        /// <summary>
        /// Tests one 32-unit step in all 24 directions and returns the free one whose landing point
        /// is nearest the target. Ties keep the lower index because the test is strict, and if none
        /// is free the current direction is returned unchanged.
        /// </summary>
        private static byte ChooseDeterministicWorldBoundaryDirection(CollectorMovementData data, int botId, float worldX, float worldY, float targetX, float targetY)
        {
            byte baseDirection = data.Level1PathCurrentDirection[botId];
            float bestTargetDistanceSquared = float.MaxValue;
            bool anyValidCandidate = false;

            for (byte i = 0; i < 24; i++)
            {
                GetTwentyFourWayDirection(i, out float directionX, out float directionY);
                float candidateX = worldX + directionX * 32f;
                float candidateY = worldY + directionY * 32f;

                if (candidateX < 0f || candidateY < 0f || candidateX + data.Width[botId] > TerrainSystem.WorldWidth || candidateY + data.Height[botId] > TerrainSystem.WorldHeight)
                {
                    continue;
                }

                Engine.Math.FloatRect candidateBounds = CollisionSystem.CollisionSystem.GetBotCollisionBounds(candidateX, candidateY, data.Width[botId], data.Height[botId]);
                if (TerrainCollision.IntersectsImpassable(candidateBounds) || CollisionSystem.CollisionSystem.IntersectsEnvironment(candidateBounds) || Engine.Main.Core.Player1 != null && candidateBounds.Intersects(Engine.Main.Core.Player1.CollisionBounds))
                {
                    continue;
                }

                float candidateTargetVectorX = targetX - candidateX;
                float candidateTargetVectorY = targetY - candidateY;
                float candidateTargetDistanceSquared = candidateTargetVectorX * candidateTargetVectorX + candidateTargetVectorY * candidateTargetVectorY;
                if (!anyValidCandidate || candidateTargetDistanceSquared < bestTargetDistanceSquared)
                {
                    anyValidCandidate = true;
                    bestTargetDistanceSquared = candidateTargetDistanceSquared;
                    baseDirection = i;
                }
            }

            return baseDirection;
        }

        /// <summary>
        /// Turns back toward the Level 4 target at most 5 times, while Level4RotationOffset is 0 to
        /// 4. This only happens when the bot is heading away from the target and 48 units toward it
        /// are clear, probed at 4, 8 and so on up to 48.
        /// </summary>
        private static bool TryLevelXPathfindingTargetRetry(CollectorMovementData data, int botId, float worldX, float worldY)
        {
            if (data.Level4RotationOffset[botId] >= 5)
            {
                return false;
            }

            float previousTargetVectorX = data.Level4TargetX[botId] - worldX;
            float previousTargetVectorY = data.Level4TargetY[botId] - worldY;
            float previousTargetDistanceSquared = previousTargetVectorX * previousTargetVectorX + previousTargetVectorY * previousTargetVectorY;
            if (previousTargetDistanceSquared <= 0.00000001f)
            {
                return false;
            }

            float invPreviousTargetDistance = 1f / MathF.Sqrt(previousTargetDistanceSquared);
            float previousTargetDirectionX = previousTargetVectorX * invPreviousTargetDistance;
            float previousTargetDirectionY = previousTargetVectorY * invPreviousTargetDistance;
            float pathDotX = data.Level1PathDirectionX[botId] * previousTargetDirectionX + data.Level1PathDirectionY[botId] * previousTargetDirectionY;
            if (pathDotX >= 0f)
            {
                return false;
            }

            for (float probeDistance = 4f; probeDistance <= 48f; probeDistance += 4f)
            {
                float probeX = worldX + previousTargetDirectionX * probeDistance;
                float probeY = worldY + previousTargetDirectionY * probeDistance;
                if (probeX < 0f || probeY < 0f || probeX + data.Width[botId] > TerrainSystem.WorldWidth || probeY + data.Height[botId] > TerrainSystem.WorldHeight)
                {
                    return false;
                }

                Engine.Math.FloatRect probeBounds = CollisionSystem.CollisionSystem.GetBotCollisionBounds(probeX, probeY, data.Width[botId], data.Height[botId]);
                if (TerrainCollision.IntersectsImpassable(probeBounds) || CollisionSystem.CollisionSystem.IntersectsEnvironment(probeBounds) || Engine.Main.Core.Player1 != null && probeBounds.Intersects(Engine.Main.Core.Player1.CollisionBounds))
                {
                    return false;
                }
            }

            byte releaseDirection = DirectionVectorToTwentyFourWay(previousTargetVectorX, previousTargetVectorY);
            SetPathfindingDirection(data, botId, releaseDirection);
            data.Level1PathBaseDirection[botId] = releaseDirection;
            // Dash 1 rather than 2, so finishing this 48-unit dash never triggers the goal
            // corridor check.
            data.Level1PathDash[botId] = 1;
            data.Level1PathDistanceRemaining[botId] = 48f;
            data.Level4RotationOffset[botId]++;
            data.IsMoving[botId] = false;
            data.IsTurning[botId] = true;
            data.TurnStepAccumulator[botId] = 0f;
            return true;
        }

        /// <summary>
        /// Created on first use for each CollectorMovementData instance and sized by its MaxBots,
        /// so each data set keeps its own route memory.
        /// </summary>
        private static Level6RouteMemory GetLevel6RouteMemory(CollectorMovementData data)
        {
            if (!Level6RouteMemories.TryGetValue(data, out Level6RouteMemory? memory))
            {
                memory = new Level6RouteMemory(data.MaxBots);
                Level6RouteMemories[data] = memory;
            }

            return memory;
        }

        /// <summary>
        /// Allocates a bot's ring buffer only on first need, with LEVEL6_ROUTE_MEMORY_CAPACITY
        /// slots.
        /// </summary>
        private static void EnsureLevel6RouteBuffer(Level6RouteMemory memory, int botId)
        {
            long[][] routeCells = memory.RouteCells;
            int typedArrayIndex = botId;
            if (routeCells[typedArrayIndex] == null)
            {
                routeCells[typedArrayIndex] = new long[LEVEL6_ROUTE_MEMORY_CAPACITY];
            }
        }

        /// <summary>
        /// Packs 8-unit cells with Y in the high 32 bits and X in the low 32. Floor sends negative
        /// coordinates to -1, not 0, and the uint cast stops a negative X from sign-extending into
        /// Y. Example: (20, 9) gives cell (2, 1), packed as (1 &lt;&lt; 32) | 2.
        /// </summary>
        private static long PackLevel6RouteCell(float worldX, float worldY)
        {
            int cellX = (int)MathF.Floor(worldX / 8f);
            int cellY = (int)MathF.Floor(worldY / 8f);
            return ((long)cellY << 32) | (uint)cellX;
        }

        /// <summary>
        /// Resets the counts and per-journey fields. The stored cells stay in the buffer but cannot
        /// be reached, because readers only go up to RouteCounts.
        /// </summary>
        private static void AbandonLevel7RouteJourney(CollectorMovementData data, int botId)
        {
            Level6RouteMemory memory = GetLevel6RouteMemory(data);
            memory.RouteCounts[botId] = 0;
            memory.RouteWriteIndices[botId] = 0;
            memory.TargetX[botId] = 0f;
            memory.TargetY[botId] = 0f;
            memory.HasTarget[botId] = false;
            memory.RetryCheckpointDistances[botId] = 0f;
            memory.PreviousDirectionX[botId] = 0f;
            memory.PreviousDirectionY[botId] = 0f;
            memory.HasPreviousDirection[botId] = false;
            memory.LocalReversalCounts[botId] = 0;
            memory.BestTargetDistances[botId] = 0f;
            memory.ProgressWatchdogElapsed[botId] = 0f;
        }

        /// <summary>
        /// Maps a logical index, 0 being the oldest, to a storage slot. Before the buffer is full,
        /// slots line up with logical indices. Once it is full, the oldest entry sits at the write
        /// index. Example with a full capacity C and write index 3: logical 0 → slot 3, and logical
        /// C−3 → slot 0.
        /// </summary>
        private static long GetLevel6RouteCell(Level6RouteMemory memory, int botId, int logicalIndex)
        {
            int storageIndex = (((memory.RouteCounts[botId] < LEVEL6_ROUTE_MEMORY_CAPACITY) ? 0 : memory.RouteWriteIndices[botId]) + logicalIndex) % LEVEL6_ROUTE_MEMORY_CAPACITY;
            return memory.RouteCells[botId][storageIndex];
        }

        private static bool IsLevel6OldRouteCell(CollectorMovementData data, int botId, float worldX, float worldY)
        {
            Level6RouteMemory memory = GetLevel6RouteMemory(data);
            // The newest 8 cells are left out, so the trail just behind the bot never counts as
            // old. Example: a count of 20 checks logical 0 to 11.
            int oldRouteCount = memory.RouteCounts[botId] - 8;
            if (oldRouteCount <= 0)
            {
                return false;
            }

            long candidateRouteCell = PackLevel6RouteCell(worldX, worldY);
            for (int logicalIndex = 0; logicalIndex < oldRouteCount; logicalIndex++)
            {
                if (GetLevel6RouteCell(memory, botId, logicalIndex) == candidateRouteCell)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Like the exact-cell test, but it matches any older cell whose centre lies within 96
        /// units, which makes it far more permissive.
        /// </summary>
        private static bool IsLevel7NearOldRouteCell(CollectorMovementData data, int botId, float worldX, float worldY)
        {
            Level6RouteMemory memory = GetLevel6RouteMemory(data);
            int oldRouteCount = memory.RouteCounts[botId] - 8;
            if (oldRouteCount <= 0)
            {
                return false;
            }

            const float LEVEL7_RETRY_SPACING = 96f;
            float matchDistanceSquared = LEVEL7_RETRY_SPACING * LEVEL7_RETRY_SPACING;
            for (int logicalIndex = 0; logicalIndex < oldRouteCount; logicalIndex++)
            {
                long routeCell = GetLevel6RouteCell(memory, botId, logicalIndex);
                // Masking the low 32 bits and casting to int restores a negative X, and the
                // arithmetic shift restores a negative Y.
                int routeCellX = (int)(routeCell & uint.MaxValue);
                int routeCellY = (int)(routeCell >> 32);
                // Cell centres sit half a cell in, so cell 2 is centred at 20.
                float routeCenterX = (routeCellX + 0.5f) * 8f;
                float routeCenterY = (routeCellY + 0.5f) * 8f;
                float distanceX = worldX - routeCenterX;
                float distanceY = worldY - routeCenterY;
                if (distanceX * distanceX + distanceY * distanceY <= matchDistanceSquared)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks 8 points, 8 to 64 units along the direction, for an exact match with an older
        /// cell. The points are not bounded by the world, because they are only looked up.
        /// </summary>
        private static bool IsLevel6DirectionBacktracking(CollectorMovementData data, int botId, float worldX, float worldY, byte direction)
        {
            GetTwentyFourWayDirection(direction, out float directionX, out float directionY);
            for (float probeDistance = 8f; probeDistance <= 64f; probeDistance += 8f)
            {
                float probeX = worldX + directionX * probeDistance;
                float probeY = worldY + directionY * probeDistance;
                if (IsLevel6OldRouteCell(data, botId, probeX, probeY))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The same 8 probe points, but tested with the 96-unit proximity rule.
        /// </summary>
        private static bool IsLevel7DirectionBacktracking(CollectorMovementData data, int botId, float worldX, float worldY, byte direction)
        {
            GetTwentyFourWayDirection(direction, out float directionX, out float directionY);
            for (float probeDistance = 8f; probeDistance <= 64f; probeDistance += 8f)
            {
                float probeX = worldX + directionX * probeDistance;
                float probeY = worldY + directionY * probeDistance;
                if (IsLevel7NearOldRouteCell(data, botId, probeX, probeY))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Open only if all 8 probes, 4 to 32 units out, keep the bot inside the world and clear of
        /// terrain, the environment and the player.
        /// </summary>
        private static bool IsLevel6DirectionPhysicallyOpen(CollectorMovementData data, int botId, float worldX, float worldY, byte direction)
        {
            GetTwentyFourWayDirection(direction, out float directionX, out float directionY);
            for (float probeDistance = 4f; probeDistance <= 32f; probeDistance += 4f)
            {
                float probeX = worldX + directionX * probeDistance;
                float probeY = worldY + directionY * probeDistance;
                if (probeX < 0f || probeY < 0f || probeX + data.Width[botId] > TerrainSystem.WorldWidth || probeY + data.Height[botId] > TerrainSystem.WorldHeight)
                {
                    return false;
                }

                Engine.Math.FloatRect probeBounds = CollisionSystem.CollisionSystem.GetBotCollisionBounds(probeX, probeY, data.Width[botId], data.Height[botId]);
                if (TerrainCollision.IntersectsImpassable(probeBounds) || CollisionSystem.CollisionSystem.IntersectsEnvironment(probeBounds) || Engine.Main.Core.Player1 != null && probeBounds.Intersects(Engine.Main.Core.Player1.CollisionBounds))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Picks the controller by the faction's level: levels 5 and 6 use "or higher", and levels
        /// 4, 3 and 2 must match exactly. Any other level gets the random fork below.
        /// </summary>
        private static void BeginRefineryPathfinding(CollectorMovementData data, CollectorMovementData opposingData, int botId, float worldX, float worldY, float intentDirectionX, float intentDirectionY, float targetX, float targetY, float dt)
        {
            Engine.Main.Core.PathfindingLevel pathfindingLevel = GetFactionPathfindingLevel(data);
            if ((byte)pathfindingLevel >= 6)
            {
                // Level 6 currently reuses the stabilized Level 5 route solver.
                RunLevel6Pathfinding(data, opposingData, botId, PathfindingEvent.StartRefinery, worldX, worldY, intentDirectionX, intentDirectionY, targetX, targetY, false, dt);
                return;
            }

            if ((byte)pathfindingLevel >= 5)
            {
                RunLevel5Pathfinding(data, opposingData, botId, PathfindingEvent.StartRefinery, worldX, worldY, intentDirectionX, intentDirectionY, targetX, targetY, false, dt);
                return;
            }

            if (pathfindingLevel == Engine.Main.Core.PathfindingLevel.Level4)
            {
                RunLevel4Pathfinding(data, opposingData, botId, PathfindingEvent.StartRefinery, worldX, worldY, intentDirectionX, intentDirectionY, targetX, targetY, false, dt);
                return;
            }

            if (pathfindingLevel == Engine.Main.Core.PathfindingLevel.Level3)
            {
                RunLevel3Pathfinding(data, opposingData, botId, PathfindingEvent.StartRefinery, worldX, worldY, intentDirectionX, intentDirectionY, targetX, targetY, false, dt);
                return;
            }

            if (pathfindingLevel == Engine.Main.Core.PathfindingLevel.Level2)
            {
                RunLevel2Pathfinding(data, opposingData, botId, PathfindingEvent.StartRefinery, worldX, worldY, intentDirectionX, intentDirectionY, targetX, targetY, false, dt);
                return;
            }

            ResetPathfinding(data, botId, false);
            // Next(0, 2) returns 0 or 1, so each sign is equally likely.
            float turnSign = data.Random.Next(0, 2) == 0 ? -1f : 1f;
            // Turns by 60 to 120 degrees, converted to radians, and rotates the intent vector with
            // the standard 2D rotation. Example: intent (1, 0) turned by +90 degrees gives (0, 1).
            float turnAngle = RandomFloat(data, 60f * MathF.PI / 180f, 120f * MathF.PI / 180f) * turnSign;
            float cos = MathF.Cos(turnAngle);
            float sin = MathF.Sin(turnAngle);
            float forkX = intentDirectionX * cos - intentDirectionY * sin;
            float forkY = intentDirectionX * sin + intentDirectionY * cos;

            // The base keeps the original intent, while the bot actually travels along the rotated
            // fork.
            data.Level1PathBaseDirection[botId] = DirectionVectorToTwentyFourWay(intentDirectionX, intentDirectionY);
            data.IsLevel1Pathfinding[botId] = true;
            SetPathfindingDirection(data, botId, DirectionVectorToTwentyFourWay(forkX, forkY));
            // A release dash of 120 to 200 units, so the goal corridor check runs once it ends.
            data.Level1PathDash[botId] = 2;
            data.Level1PathDistanceRemaining[botId] = RandomFloat(data, 120f, 200f);
            data.IsMoving[botId] = false;
            data.IsTurning[botId] = true;
            data.TurnStepAccumulator[botId] = 0f;
        }

        /// <summary>
        /// The C# remainder keeps the sign of the dividend, so negative results are shifted up by
        /// 24. Examples: 26 → 2, -1 → 23, -25 → -1 → 23.
        /// </summary>
        private static byte WrapTwentyFourWayDirection(int direction)
        {
            direction %= 24;
            if (direction < 0)
            {
                direction += 24;
            }

            return (byte)direction;
        }

        /// <summary>
        /// Shortest signed turn in steps, from -12 to 12. Example: from 22 to 2 the raw turn is
        /// -20, which becomes +4, and from 2 to 22 it becomes -4. An exact half turn stays at +12
        /// or -12, as it was.
        /// </summary>
        private static int GetSignedTwentyFourWayTurn(byte previousDirection, byte selectedDirection)
        {
            int rawTurn = (selectedDirection % 24) - (previousDirection % 24);
            if (rawTurn > 12)
            {
                rawTurn -= 24;
            }
            else if (rawTurn < -12)
            {
                rawTurn += 24;
            }

            return rawTurn;
        }
    }
}
