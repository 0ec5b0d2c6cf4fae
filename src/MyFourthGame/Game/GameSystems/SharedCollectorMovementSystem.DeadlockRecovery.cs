/*
 * Moves a stuck collector out of a deadlock in two stages, always writing where it should go to
 * NextX/NextY rather than its actual position. First, a timed reverse drives it along a stored
 * direction, using the same bounds, terrain, environment, player and collector checks as normal
 * movement. When the reverse ends, a pause follows; if LevelXReverseRecoveryCount is at least 2, a
 * sideways dispersal starts instead. Dispersal also starts when a collector on a route stays
 * within 5 units for 3 seconds: it tries the other 23 twenty-four-way directions in turn, and if
 * none works it jumps to the nearest point with a clear straight path. All state lives in per-bot
 * arrays of CollectorMovementData indexed by botId, and opposingData is passed along so collectors
 * in both sets count as obstacles.
 */
using System;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;

namespace MyFourthGame.Game.GameSystems
{
    public static partial class SharedCollectorMovementSystem
    {
        /// <summary>
        /// Resolves a collector movement-deadlock reverse using the same collision checks as normal movement.
        /// Returns true when active route cleanup should stop for this collector.
        /// </summary>
        private static bool ExecuteMovementDeadlockReverse(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            float worldX,
            float worldY,
            float dt)
        {
            // A reverse is active only while distance remains. A value of zero or less means no
            // reverse is under way, and returning false tells the caller this method did nothing
            // this frame.
            float remaining = data.MovementReverseDistanceRemaining[botId];

            if (remaining <= 0f)
            {
                return false;
            }

            // Acceleration rises by dt/0.75 per call, capped at 1, so a reversal reaches full
            // speed after 0.75 s; speedRatio maps it onto 0.15..1. Example: from 0 with dt 0.016,
            // acceleration becomes about 0.0213 and speedRatio about 0.168.
            data.MovementAcceleration[botId] =
                MathF.Min(1f, data.MovementAcceleration[botId] + dt / 0.75f);
            float speedRatio = 0.15f + 0.85f * data.MovementAcceleration[botId];

            // The step is clamped to the distance left so the reverse never overshoots. For
            // example, with 2 units remaining and a 5-unit step, the bot moves exactly 2 and the
            // reverse ends this frame.
            float distanceToMove = MathF.Min(
                Settings.Current.Units.BaseMovementSpeed * speedRatio * dt,
                remaining);

            float candidateX = worldX +
                               data.MovementReverseDirectionX[botId] * distanceToMove;
            float candidateY = worldY +
                               data.MovementReverseDirectionY[botId] * distanceToMove;

            // The bounds test treats worldX/worldY as the bot's minimum corner. With WorldWidth
            // 1000 and Width 30, candidateX 975 fails because 975 + 30 exceeds 1000.
            bool blockedByBounds =
                candidateX < 0f ||
                candidateY < 0f ||
                candidateX + data.Width[botId] > TerrainSystem.WorldWidth ||
                candidateY + data.Height[botId] > TerrainSystem.WorldHeight;

            // Terrain and environment are tested against the rectangle from GetBotCollisionBounds,
            // not the raw width and height rectangle used by the bounds test.
            FloatRect candidateBounds =
                CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                    candidateX,
                    candidateY,
                    data.Width[botId],
                    data.Height[botId]);

            bool blockedByTerrain =
                TerrainCollision.IntersectsImpassable(candidateBounds);

            bool blockedByEnvironment =
                CollisionSystem.CollisionSystem.IntersectsEnvironment(candidateBounds);

            // With no Player1, the player never blocks.
            bool blockedByLocalPlayer =
                Core.Player1 != null &&
                candidateBounds.Intersects(Core.Player1.CollisionBounds);

            bool blockedAwayFromCandidate =
                blockedByBounds ||
                blockedByTerrain ||
                blockedByEnvironment ||
                blockedByLocalPlayer;

            // The collector check always runs, even when another blocker already applies, and is
            // measured from the current position to the candidate. Its pushed-collector outputs
            // are discarded because a reverse never pushes anyone.
            bool blockedByCollector =
                IsCollectorPersonalSpaceBlocked(
                    data,
                    opposingData,
                    botId,
                    worldX,
                    worldY,
                    candidateX,
                    candidateY,
                    out _,
                    out _);

            if (blockedAwayFromCandidate || blockedByCollector)
            {
                // Only one kind is recorded, in priority order: collector, world bounds, terrain,
                // static environment, then player.
                MovementBlockKind blocker =
                    blockedByCollector
                        ? MovementBlockKind.Collector
                        : blockedByBounds
                            ? MovementBlockKind.WorldBounds
                            : blockedByTerrain
                                ? MovementBlockKind.Terrain
                                : blockedByEnvironment
                                    ? MovementBlockKind.StaticEnvironment
                                    : MovementBlockKind.Player;
                SetTempMovementBlockKind(data, botId, blocker);

                // A blocked reverse is abandoned, not retried. Direction, distance, pause and
                // blocked time are cleared, and the progress anchor moves to the current spot so
                // deadlock detection starts fresh from here.
                data.MovementReverseDirectionX[botId] = 0f;
                data.MovementReverseDirectionY[botId] = 0f;
                data.MovementReverseDistanceRemaining[botId] = 0f;
                data.MovementReversePauseTime[botId] = 0f;
                data.MovementBlockedTime[botId] = 0f;
                data.MovementProgressAnchorX[botId] = worldX;
                data.MovementProgressAnchorY[botId] = worldY;

                // Writing the current position as the next position keeps the bot still this
                // frame; returning true still stops route cleanup for it.
                data.NextX[botId] = worldX;
                data.NextY[botId] = worldY;

                return true;
            }

            // A successful step marks the bot as moving and cancels any turn in progress, so its
            // facing does not change while it backs away.
            data.NextX[botId] = candidateX;
            data.NextY[botId] = candidateY;
            data.IsMoving[botId] = true;
            data.IsTurning[botId] = false;
            data.TurnStepAccumulator[botId] = 0f;

            data.MovementReverseDistanceRemaining[botId] =
                MathF.Max(0f, remaining - distanceToMove);

            // When the reverse is used up, the direction is cleared and progress anchoring
            // restarts at the position just reached.
            if (data.MovementReverseDistanceRemaining[botId] <= 0f)
            {
                data.MovementReverseDirectionX[botId] = 0f;
                data.MovementReverseDirectionY[botId] = 0f;
                data.MovementProgressAnchorX[botId] = candidateX;
                data.MovementProgressAnchorY[botId] = candidateY;
                data.MovementBlockedTime[botId] = 0f;

                // Once LevelXReverseRecoveryCount reaches 2, no pause is set and the sideways
                // dispersal starts at once from the reached position. Otherwise a pause drawn by
                // RandomFloat with bounds 1 and 3 is stored.
                if (data.LevelXReverseRecoveryCount[botId] >= 2)
                {
                    data.MovementReversePauseTime[botId] = 0f;
                    BeginLevelXDispersal(data, opposingData, botId, candidateX, candidateY);
                }
                else
                {
                    data.MovementReversePauseTime[botId] = RandomFloat(data, 1f, 3f);
                }
            }

            return true;
        }

        /// <summary>
        /// Clears the blocked timer, re-anchors progress at the given spot and switches progress
        /// tracking off.
        /// </summary>
        private static void ResetMovementDeadlockTracking(
            CollectorMovementData data,
            int botId,
            float worldX,
            float worldY)
        {
            data.MovementBlockedTime[botId] = 0f;
            data.MovementProgressAnchorX[botId] = worldX;
            data.MovementProgressAnchorY[botId] = worldY;
            data.MovementProgressTracking[botId] = false;
        }

        /// <summary>
        /// Sideways safety-valve recovery for corner deadlocks.
        /// </summary>
        private static bool UpdateLevelXDispersal(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            float worldX,
            float worldY,
            float dt)
        {
            // Timing is taken only when shared-system instrumentation is on and data is the
            // Hostile set. Elapsed Stopwatch ticks and the call count are added to static totals,
            // and the result is passed through unchanged.
            bool profileRecovery =
                Core.TempDebugInstrumentationEnabledForSharedSystems &&
                ReferenceEquals(data, CollectorMovementFactions.Hostile);
            long performanceStart = profileRecovery
                ? System.Diagnostics.Stopwatch.GetTimestamp()
                : 0L;
            bool result = UpdateLevelXDispersalImplementation(
                data,
                opposingData,
                botId,
                worldX,
                worldY,
                dt);
            if (profileRecovery)
            {
                _tempPerformanceRecoveryTicks +=
                    System.Diagnostics.Stopwatch.GetTimestamp() - performanceStart;
                _tempPerformanceRecoveryCalls++;
            }
            return result;
        }

        private static bool UpdateLevelXDispersalImplementation(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            float worldX,
            float worldY,
            float dt)
        {
            // CompleteLevelXDispersal uses the same six route conditions to decide whether
            // movement resumes. An idle collector counts only when it has a target with a
            // non-negative TargetStarIndex.
            bool routeOwnsMovement =
                (data.HarvestState[botId] == HarvesterState.Idle &&
                 data.HasTarget[botId] &&
                 data.TargetStarIndex[botId] >= 0) ||
                data.HarvestState[botId] == HarvesterState.ReturningToRefinery ||
                data.HarvestState[botId] == HarvesterState.LeavingRefinery ||
                data.HarvestState[botId] == HarvesterState.ReturningToField ||
                data.HarvestState[botId] == HarvesterState.ReturningToBase ||
                data.HarvestState[botId] == HarvesterState.SeekingRepairBay;

            // Outside a route, all dispersal state is cleared, including tracking, so a later
            // route starts detection from scratch.
            if (!routeOwnsMovement)
            {
                ResetLevelXDispersal(data, botId, worldX, worldY);
                return false;
            }

            // An active dispersal takes over the whole frame until it completes, teleports or is
            // reset.
            if (data.LevelXDispersalActive[botId])
            {
                return ExecuteLevelXDispersal(data, opposingData, botId, worldX, worldY, dt);
            }

            // The first call only sets an anchor and adds no time, so stuck time starts counting
            // on the following call.
            if (!data.LevelXDispersalTracking[botId])
            {
                data.LevelXDispersalTracking[botId] = true;
                data.LevelXDispersalAnchorX[botId] = worldX;
                data.LevelXDispersalAnchorY[botId] = worldY;
                data.LevelXDispersalStuckTime[botId] = 0f;
                return false;
            }

            // Progress is measured per axis, not as a straight-line distance. Moving more than 5
            // units on either axis re-anchors and zeroes the timer. Example: drifting 4 units in x
            // and 4 in y (about 5.7 diagonally) still counts as stuck.
            float dx = MathF.Abs(worldX - data.LevelXDispersalAnchorX[botId]);
            float dy = MathF.Abs(worldY - data.LevelXDispersalAnchorY[botId]);

            if (dx > 5f ||
                dy > 5f)
            {
                data.LevelXDispersalAnchorX[botId] = worldX;
                data.LevelXDispersalAnchorY[botId] = worldY;
                data.LevelXDispersalStuckTime[botId] = 0f;
                return false;
            }

            // At dt of about 0.0167, roughly 180 stuck calls reach the 3-second threshold.
            data.LevelXDispersalStuckTime[botId] += dt;

            if (data.LevelXDispersalStuckTime[botId] < 3f)
            {
                return false;
            }

            // Dispersal begins and executes in the same frame, so its first turn step is not
            // delayed.
            BeginLevelXDispersal(data, opposingData, botId, worldX, worldY);
            return ExecuteLevelXDispersal(data, opposingData, botId, worldX, worldY, dt);
        }

        private static void BeginLevelXDispersal(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            float worldX,
            float worldY)
        {
            // A non-zero movement intent sets the start direction. A squared length at or below
            // 1e-8 counts as no intent.
            float intentX = data.MovementIntentDirectionX[botId];
            float intentY = data.MovementIntentDirectionY[botId];

            byte startDirection;

            if (intentX * intentX + intentY * intentY > 1e-08f)
            {
                startDirection = DirectionVectorToTwentyFourWay(
                    intentX,
                    intentY);
            }
            else
            {
                // Without intent, the render frame gives the heading. Each index covers 11.25
                // degrees and index 0 maps to -90 degrees, so frame 8 gives vector (1, 0) and
                // frame 0 gives (0, -1). 0.017453292 converts degrees to radians.
                float frameDegrees = data.RenderFrameIndex[botId] *
                                     11.25f - 90f;

                float frameRadians = frameDegrees * 0.017453292f;

                startDirection =
                    DirectionVectorToTwentyFourWay(
                        MathF.Cos(frameRadians),
                        MathF.Sin(frameRadians));
            }

            // Next(0, 2) returns 0 or 1, so each side is searched first with probability one half.
            sbyte turnStep = data.Random.Next(0, 2) == 0 ? (sbyte)-1 : (sbyte)1;

            data.LevelXDispersalActive[botId] = true;
            data.LevelXDispersalTurnStep[botId] = turnStep;
            data.LevelXDispersalStartDirection[botId] = startDirection;
            // The search starts in phase 0 at offset 1, one step from the start direction on the
            // chosen side. The start direction itself is not tried first.
            data.LevelXDispersalSearchOffset[botId] = 1;
            data.LevelXDispersalSearchPhase[botId] = 0;
            data.LevelXDispersalDirection[botId] =
                WrapTwentyFourWayDirection(
                    startDirection + turnStep);
            data.LevelXDispersalAttempts[botId] = 0;
            // Each direction gets REFINERY_QUEUE_DISTANCE of travel; covering it completes the
            // recovery.
            data.LevelXDispersalDistanceRemaining[botId] = REFINERY_QUEUE_DISTANCE;
            data.LevelXDispersalStuckTime[botId] = 0f;
            data.LevelXDispersalTurnAccumulator[botId] = 0f;

            // Setting IsTurning and holding position makes the first execute call rotate toward
            // the new direction before any movement.
            data.IsMoving[botId] = false;
            data.IsTurning[botId] = true;
            data.TurnStepAccumulator[botId] = 0f;
            data.NextX[botId] = worldX;
            data.NextY[botId] = worldY;
        }

        /// <summary>
        /// Picks the shorter rotation between two directions in 0..23, returning +1 or -1. Example:
        /// current 2, target 20 gives positiveDistance 18 and negativeDistance 6, so -1. A tie at
        /// 12, or equal directions, also gives -1.
        /// </summary>
        private static sbyte GetLevelXDispersalTurnStep(
            byte currentDirection,
            byte targetDirection)
        {
            int positiveDistance =
                (targetDirection - currentDirection + 24) %
                24;

            int negativeDistance =
                (currentDirection - targetDirection + 24) %
                24;

            return positiveDistance >= negativeDistance ? (sbyte)-1 : (sbyte)1;
        }

        private static bool ExecuteLevelXDispersal(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            float worldX,
            float worldY,
            float dt)
        {
            // The twenty-four-way index becomes a direction vector and then the facing frame the
            // bot must reach before it may move.
            GetTwentyFourWayDirection(
                data.LevelXDispersalDirection[botId],
                out float directionX,
                out float directionY);

            MyFourthGame.Game.GameObjects.BotEntityBase entity = data.GetEntity(botId);
            byte desiredFrame = SharedBotFacingSystem.CalculateDirectionFrame(directionX, directionY);

            // RotateTowardsFrame uses LevelXDispersalTurnAccumulator as its accumulator and
            // returns true only once the bot faces the frame. Until then, the bot holds still and
            // the frame is spent turning.
            if (!SharedBotFacingSystem.RotateTowardsFrame(
                botId,
                data.GetCount(),
                entity,
                desiredFrame,
                dt,
                data.RenderFrameIndex,
                data.DesiredFrameIndex,
                data.LevelXDispersalTurnAccumulator))
            {
                data.IsMoving[botId] = false;
                data.IsTurning[botId] = true;
                data.NextX[botId] = worldX;
                data.NextY[botId] = worldY;
                return true;
            }

            data.IsTurning[botId] = false;

            // Phase 1 only turns back to the start direction. Once the bot faces it, phase 2
            // begins on the other side at start minus turnStep. Example: start 0 with turnStep +1
            // turns to 0, then targets 23, without moving.
            if (data.LevelXDispersalSearchPhase[botId] == 1)
            {
                data.LevelXDispersalSearchPhase[botId] = 2;
                data.LevelXDispersalSearchOffset[botId] = 1;
                data.LevelXDispersalDirection[botId] =
                    WrapTwentyFourWayDirection(
                        data.LevelXDispersalStartDirection[botId] -
                        data.LevelXDispersalTurnStep[botId]);
                data.LevelXDispersalDistanceRemaining[botId] = REFINERY_QUEUE_DISTANCE;
                data.LevelXDispersalTurnAccumulator[botId] = 0f;
                data.IsMoving[botId] = false;
                data.IsTurning[botId] = true;
                data.NextX[botId] = worldX;
                data.NextY[botId] = worldY;
                return true;
            }

            // Dispersal moves at full BaseMovementSpeed with no acceleration ramp, clamped to the
            // distance left for the current direction.
            float remainingDistance = data.LevelXDispersalDistanceRemaining[botId];

            float distanceToMove = MathF.Min(
                Settings.Current.Units.BaseMovementSpeed * dt,
                remainingDistance);

            float candidateX = worldX + directionX * distanceToMove;
            float candidateY = worldY + directionY * distanceToMove;

            // A blocked step never moves the bot; the search advances to the next direction, whose
            // distance starts over.
            if (!IsLevelXDispersalPositionValid(
                data,
                opposingData,
                botId,
                worldX,
                worldY,
                candidateX,
                candidateY))
            {
                // When a collector is the block, that collector is pushed along this direction
                // before the search advances.
                if (IsCollectorPersonalSpaceBlocked(
                        data,
                        opposingData,
                        botId,
                        worldX,
                        worldY,
                        candidateX,
                        candidateY,
                        out CollectorMovementData pushedCollectorData,
                        out int pushedCollectorId))
                {
                    ApplyCollectorTrafficPush(
                        data,
                        botId,
                        pushedCollectorData,
                        pushedCollectorId,
                        directionX,
                        directionY,
                        dt);
                }

                AdvanceLevelXDispersalDirection(
                    data,
                    opposingData,
                    botId,
                    worldX,
                    worldY);

                return true;
            }

            // A clear step is taken. IsTurning stays false, as set after the rotation check.
            data.NextX[botId] = candidateX;
            data.NextY[botId] = candidateY;
            data.IsMoving[botId] = true;

            data.LevelXDispersalDistanceRemaining[botId] =
                MathF.Max(0f, remainingDistance - distanceToMove);

            // Covering the full distance along any one direction completes the whole recovery.
            if (data.LevelXDispersalDistanceRemaining[botId] <= 0f)
            {
                CompleteLevelXDispersal(data, botId, candidateX, candidateY);
            }

            return true;
        }

        private static void AdvanceLevelXDispersalDirection(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            float worldX,
            float worldY)
        {
            // Attempts is only counted here; the branch is chosen by phase and offset alone.
            data.LevelXDispersalAttempts[botId]++;

            byte searchPhase = data.LevelXDispersalSearchPhase[botId];
            byte searchOffset = data.LevelXDispersalSearchOffset[botId];
            byte startDirection = data.LevelXDispersalStartDirection[botId];
            sbyte turnStep = data.LevelXDispersalTurnStep[botId];

            // Phase 0 walks offsets 2..6 on the turnStep side. With start 0 and turnStep +1,
            // directions 1 through 6 are tried; phase 1 returns to 0, and phase 2 walks 23 down to
            // 7 (offsets 1..17). That tries all 23 directions other than the start before any
            // jump.
            if (searchPhase == 0 && searchOffset < 6)
            {
                searchOffset++;
                data.LevelXDispersalSearchOffset[botId] = searchOffset;
                data.LevelXDispersalDirection[botId] =
                    WrapTwentyFourWayDirection(
                        startDirection + turnStep * searchOffset);
            }
            else if (searchPhase == 0)
            {
                // Phase 1 aims at the start direction with zero distance; ExecuteLevelXDispersal
                // only turns to it and then switches to phase 2.
                data.LevelXDispersalSearchPhase[botId] = 1;
                data.LevelXDispersalSearchOffset[botId] = 0;
                data.LevelXDispersalDirection[botId] = startDirection;
            }
            else if (searchPhase == 2 &&
                     searchOffset < 17)
            {
                searchOffset++;
                data.LevelXDispersalSearchOffset[botId] = searchOffset;
                data.LevelXDispersalDirection[botId] =
                    WrapTwentyFourWayDirection(
                        startDirection - turnStep * searchOffset);
            }
            else
            {
                // Any other case, such as phase 2 past offset 17, ends the turning search with a
                // jump.
                TeleportLevelXDispersal(data, opposingData, botId, worldX, worldY);
                return;
            }

            // Phase 1 gets no distance because it never moves. Every other phase restarts the full
            // REFINERY_QUEUE_DISTANCE for the new direction.
            data.LevelXDispersalDistanceRemaining[botId] =
                data.LevelXDispersalSearchPhase[botId] == 1 ? 0f : REFINERY_QUEUE_DISTANCE;
            data.LevelXDispersalTurnAccumulator[botId] = 0f;
            data.IsMoving[botId] = false;
            data.IsTurning[botId] = true;
            data.TurnStepAccumulator[botId] = 0f;
            data.NextX[botId] = worldX;
            data.NextY[botId] = worldY;
        }

        private static void TeleportLevelXDispersal(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            float worldX,
            float worldY)
        {
            // Searches rings from nearest outward, 80 to 384 units in steps of 16. On each ring it
            // tries all 24 directions, starting at the current dispersal direction and stepping by
            // turnStep. The first point with a clear straight corridor wins, so at most 480
            // candidates are checked.
            byte initialDirection = data.LevelXDispersalDirection[botId];

            for (int distance = 5;
                 distance <= 24;
                 distance++)
            {
                float candidateDistance = 16 * distance;
                byte candidateDirection = initialDirection;

                for (int attempt = 0;
                     attempt < 24;
                     attempt++)
                {
                    GetTwentyFourWayDirection(
                        candidateDirection,
                        out float candidateDirectionX,
                        out float candidateDirectionY);

                    float candidateX = worldX + candidateDirectionX * candidateDistance;
                    float candidateY = worldY + candidateDirectionY * candidateDistance;

                    if (IsLevelXDispersalCorridorValid(
                            data,
                            opposingData,
                            botId,
                            worldX,
                            worldY,
                            candidateX,
                            candidateY))
                    {
                        // The bot is placed at the candidate in one frame through NextX/NextY, and
                        // recovery is completed there.
                        data.NextX[botId] = candidateX;
                        data.NextY[botId] = candidateY;
                        CompleteLevelXDispersal(data, botId, candidateX, candidateY);
                        return;
                    }

                    candidateDirection =
                        WrapTwentyFourWayDirection(
                            candidateDirection + data.LevelXDispersalTurnStep[botId]);
                }
            }

            // If no ring has a clear point, dispersal is reset (which also turns tracking off) and
            // the bot stands still this frame without turning. LevelXReverseRecoveryCount is left
            // unchanged.
            ResetLevelXDispersal(data, botId, worldX, worldY);
            data.NextX[botId] = worldX;
            data.NextY[botId] = worldY;
            data.IsMoving[botId] = false;
            data.IsTurning[botId] = false;
            data.TurnStepAccumulator[botId] = 0f;
        }

        /// <summary>
        /// Checks a straight path by sampling every 4 units from 4 up to, but not including, the
        /// full length, then the end point itself. A zero-length move is rejected. Example: a
        /// 10-unit move samples at 4 and 8, then at 10.
        /// </summary>
        private static bool IsLevelXDispersalCorridorValid(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            float worldX,
            float worldY,
            float candidateX,
            float candidateY)
        {
            float deltaX = candidateX - worldX;
            float deltaY = candidateY - worldY;
            float lengthSquared = deltaX * deltaX + deltaY * deltaY;

            if (lengthSquared <= 1e-08f)
            {
                return false;
            }

            float length = MathF.Sqrt(lengthSquared);
            float inverseLength = 1f / length;
            float normalizedX = deltaX * inverseLength;
            float normalizedY = deltaY * inverseLength;

            for (float currentDistance = 4f;
                 currentDistance < length;
                 currentDistance += 4f)
            {
                float sampleX = worldX + normalizedX * currentDistance;
                float sampleY = worldY + normalizedY * currentDistance;

                if (!IsLevelXDispersalPositionValid(
                        data,
                        opposingData,
                        botId,
                        worldX,
                        worldY,
                        sampleX,
                        sampleY))
                {
                    return false;
                }
            }

            return IsLevelXDispersalPositionValid(
                data,
                opposingData,
                botId,
                worldX,
                worldY,
                candidateX,
                candidateY);
        }

        /// <summary>
        /// A position must pass IsExternalCorrectionPositionValid and must not enter another
        /// collector's personal space, measured from the bot's current position.
        /// </summary>
        private static bool IsLevelXDispersalPositionValid(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            float worldX,
            float worldY,
            float candidateX,
            float candidateY)
        {
            if (!IsExternalCorrectionPositionValid(data, botId, candidateX, candidateY))
            {
                return false;
            }

            return !IsCollectorPersonalSpaceBlocked(
                data,
                opposingData,
                botId,
                worldX,
                worldY,
                candidateX,
                candidateY,
                out _,
                out _);
        }

        /// <summary>
        /// Completion clears every dispersal field and the reverse recovery count, so reverse
        /// recoveries count from zero again. It also resets route memory and the local navigation
        /// vector.
        /// </summary>
        private static void CompleteLevelXDispersal(
            CollectorMovementData data,
            int botId,
            float worldX,
            float worldY)
        {
            data.LevelXDispersalActive[botId] = false;
            data.LevelXDispersalTurnStep[botId] = 0;
            data.LevelXDispersalDirection[botId] = 0;
            data.LevelXDispersalAttempts[botId] = 0;
            data.LevelXDispersalDistanceRemaining[botId] = 0f;
            data.LevelXDispersalStartDirection[botId] = 0;
            data.LevelXDispersalSearchOffset[botId] = 0;
            data.LevelXDispersalSearchPhase[botId] = 0;
            data.LevelXReverseRecoveryCount[botId] = 0;
            data.LevelXReverseRecoveryAnchorX[botId] = worldX;
            data.LevelXReverseRecoveryAnchorY[botId] = worldY;
            data.LevelXReverseRecoveryTracking[botId] = false;
            GetLevelXRouteMemory(data).ReverseRecoveryStartTargetDistance[botId] = 0f;
            data.LevelXDispersalTurnAccumulator[botId] = 0f;

            // Unlike ResetLevelXDispersal, tracking stays on here with a fresh anchor, so stuck
            // detection restarts from the new spot without the one-call setup.
            data.LevelXDispersalAnchorX[botId] = worldX;
            data.LevelXDispersalAnchorY[botId] = worldY;
            data.LevelXDispersalStuckTime[botId] = 0f;
            data.LevelXDispersalTracking[botId] = true;

            ResetLevelXLocalNavigationVector(data, botId);

            // These conditions mirror routeOwnsMovement. Only a collector on one of these routes
            // resumes moving and turning; any other is left stopped.
            bool resumeIdleRoute =
                data.HarvestState[botId] == HarvesterState.Idle &&
                data.HasTarget[botId] &&
                data.TargetStarIndex[botId] >= 0;
            bool resumeReturnRoute =
                data.HarvestState[botId] == HarvesterState.ReturningToRefinery;
            bool resumeLeavingRoute =
                data.HarvestState[botId] == HarvesterState.LeavingRefinery;
            bool resumeFieldRoute =
                data.HarvestState[botId] == HarvesterState.ReturningToField;
            bool resumeBaseRoute =
                data.HarvestState[botId] == HarvesterState.ReturningToBase;
            bool resumeRepairRoute =
                data.HarvestState[botId] == HarvesterState.SeekingRepairBay;

            data.IsMoving[botId] = resumeIdleRoute ||
                                    resumeReturnRoute ||
                                    resumeLeavingRoute ||
                                    resumeFieldRoute ||
                                    resumeBaseRoute ||
                                    resumeRepairRoute;
            data.IsTurning[botId] = data.IsMoving[botId];
            data.TurnStepAccumulator[botId] = 0f;
        }

        /// <summary>
        /// Clears the stuck tracker and all dispersal fields, leaving tracking off. Unlike
        /// CompleteLevelXDispersal, it keeps the reverse recovery count and route memory and does
        /// not touch the movement flags.
        /// </summary>
        private static void ResetLevelXDispersal(
            CollectorMovementData data,
            int botId,
            float worldX,
            float worldY)
        {
            data.LevelXDispersalAnchorX[botId] = worldX;
            data.LevelXDispersalAnchorY[botId] = worldY;
            data.LevelXDispersalStuckTime[botId] = 0f;
            data.LevelXDispersalTracking[botId] = false;

            data.LevelXDispersalActive[botId] = false;
            data.LevelXDispersalTurnStep[botId] = 0;
            data.LevelXDispersalDirection[botId] = 0;
            data.LevelXDispersalAttempts[botId] = 0;
            data.LevelXDispersalDistanceRemaining[botId] = 0f;
            data.LevelXDispersalStartDirection[botId] = 0;
            data.LevelXDispersalSearchOffset[botId] = 0;
            data.LevelXDispersalSearchPhase[botId] = 0;
            data.LevelXDispersalTurnAccumulator[botId] = 0f;
        }
    }
}
