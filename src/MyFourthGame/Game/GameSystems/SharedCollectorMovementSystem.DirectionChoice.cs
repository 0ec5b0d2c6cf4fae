/*
 * Steers collector bots around obstacles using 24 direction indices at 15 degree steps, where 0
 * points along +X and 6 along +Y. Probe helpers slide the bot's collision hull along a direction
 * at fixed steps and test world edges, impassable terrain, environment blockers and Player1's
 * bounds. Direction choosers combine these probes with per-bot route memory, which records failed
 * decisions and breadcrumbs with forbidden directions. A release-cycle detector, kept per
 * CollectorMovementData in LevelXLocalReleaseCycleStates, forces the followed wall to flip when
 * releases repeat without progress. All per-bot state lives in arrays indexed by botId, and the
 * reset methods clear those arrays back to an idle pose.
 */
using System;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Game.CollisionSystem;

namespace MyFourthGame.Game.GameSystems;

public static partial class SharedCollectorMovementSystem
{
    /// <summary>
    /// Returns the direction nearest to preferredDirection that is neither toward a bad area nor
    /// physically blocked. The search only runs at faction Level6 or above, and only when the
    /// preferred direction itself points toward a bad area. If no direction passes both tests, the
    /// preferred direction is returned unchanged.
    /// </summary>
    private static byte ChooseLevel6BadAreaSafeDirection(
        CollectorMovementData data,
        int botId,
        float worldX,
        float worldY,
        byte preferredDirection)
    {
        // Normalizing first keeps every return path in 0..23; for example, 26 becomes 2 before
        // either early return.
        preferredDirection %= 24;
        // Below Level6 the bad-area rule is ignored entirely, so lower factions keep their
        // preferred heading even when it points into a bad area.
        if (GetFactionPathfindingLevel(data) < MyFourthGame.Engine.Main.Core.PathfindingLevel.Level6 ||
            !IsLevel6DirectionTowardBadArea(data, botId, worldX, worldY, preferredDirection))
        {
            return preferredDirection;
        }
        // Candidates alternate +offset then -offset, so the first hit is the angularly closest
        // one, with ties going to the +offset side. For a preferred direction of 5, the order is
        // 6, 4, 7, 3 and so on.
        for (int offset = 1; offset < 24; offset++)
        {
            // Both tests must pass; an open direction that still points toward a bad area is
            // skipped.
            byte candidate = WrapTwentyFourWayDirection(preferredDirection + offset);
            if (!IsLevel6DirectionTowardBadArea(data, botId, worldX, worldY, candidate) &&
                IsLevel6DirectionPhysicallyOpen(data, botId, worldX, worldY, candidate))
                return candidate;
            candidate = WrapTwentyFourWayDirection(preferredDirection - offset);
            if (!IsLevel6DirectionTowardBadArea(data, botId, worldX, worldY, candidate) &&
                IsLevel6DirectionPhysicallyOpen(data, botId, worldX, worldY, candidate))
                return candidate;
        }
        // This is reached only when all 23 alternatives failed. The bot then keeps its heading
        // toward the bad area rather than having no direction.
        return preferredDirection;
    }

    /// <summary>
    /// Changes the heading in one place so the stored index and the unit vector always agree.
    /// </summary>
    private static void SetPathfindingDirection(CollectorMovementData data, int botId, byte direction)
    {
        // The pending turn-limited step is cleared first so it cannot finish a turn toward the
        // previous heading.
        ClearLevelXTurnLimitedStep(data, botId, "PathfindingDirectionChanged");
        // Storing the index modulo 24 matches the modulo applied inside GetTwentyFourWayDirection,
        // so the index and the vector describe the same angle.
        data.Level1PathCurrentDirection[botId] = (byte)(direction % 24);
        GetTwentyFourWayDirection(
            direction,
            out data.Level1PathDirectionX[botId],
            out data.Level1PathDirectionY[botId]);
    }

    /// <summary>
    /// Returns true when the bot has a wall to hug: the direction 90 degrees toward wallSide from
    /// the tangent is not open within the 32-unit boundary probe.
    /// </summary>
    private static bool IsLevel2WallContactBlocked(
        CollectorMovementData data,
        int botId,
        float worldX,
        float worldY,
        byte tangentDirection,
        sbyte wallSide)
    {
        // A side of 0 means none has been chosen yet, and it is treated as +1 here, as in every
        // other side-based chooser in this class.
        if (wallSide == 0)
            wallSide = 1;
        // Six steps is 90 degrees. With tangent 0, side +1 probes direction 6, while side -1 forms
        // 0 - 6 = -6 before WrapTwentyFourWayDirection is applied.
        byte adjacentBoundaryDirection =
            WrapTwentyFourWayDirection(tangentDirection + wallSide * 6);
        return !IsLevel2BoundaryDirectionOpen(
            data,
            botId,
            worldX,
            worldY,
            adjacentBoundaryDirection);
    }

    /// <summary>
    /// Lazily creates the release-cycle arrays for this data object. Player and AI movement data
    /// therefore never share detector state.
    /// </summary>
    private static LevelXLocalReleaseCycleState GetLevelXLocalReleaseCycleState(CollectorMovementData data)
    {
        // If MaxBots has grown beyond the stored arrays, the whole state is replaced. That
        // discards the tracking of every bot in this data object, not only the new ones.
        if (!LevelXLocalReleaseCycleStates.TryGetValue(
                data,
                out LevelXLocalReleaseCycleState? state) ||
            state.AnchorX.Length < data.MaxBots)
        {
            state = new LevelXLocalReleaseCycleState(data.MaxBots);
            LevelXLocalReleaseCycleStates[data] = state;
        }
        return state;
    }

    /// <summary>
    /// Disarms the detector for one bot. The next TryBreakLevel3LocalReleaseCycle call then starts
    /// a fresh anchor instead of counting a repeat.
    /// </summary>
    private static void ClearLevelXLocalReleaseCycle(
        CollectorMovementData data,
        int botId)
    {
        LevelXLocalReleaseCycleState state = GetLevelXLocalReleaseCycleState(data);
        state.AnchorX[botId] = 0f;
        state.AnchorY[botId] = 0f;
        state.AnchorTargetDistance[botId] = 0f;
        state.ReleaseCount[botId] = 0;
        // Tracking is the flag TryBreakLevel3LocalReleaseCycle checks; the zeroed anchor values
        // are overwritten before they are read again.
        state.Tracking[botId] = false;
    }

    /// <summary>
    /// Detects a bot that keeps releasing from a wall at the same spot without getting closer to
    /// its target, and breaks the loop. The first call only anchors. Later calls count releases,
    /// and once four or more releases happen within 8 units of the anchor with under 32 units of
    /// progress, the method flips the wall side, marks the branch as failed, sets a new heading and
    /// disarms itself. It returns true only when it has overridden the heading.
    /// </summary>
    private static bool TryBreakLevel3LocalReleaseCycle(
        CollectorMovementData data,
        int botId,
        float worldX,
        float worldY,
        byte boundaryDirection,
        float targetDistance)
    {
        LevelXLocalReleaseCycleState state = GetLevelXLocalReleaseCycleState(data);

        // The first release after arming records position, target distance and a count of 1, and
        // it never triggers a break.
        if (!state.Tracking[botId])
        {
            state.AnchorX[botId] = worldX;
            state.AnchorY[botId] = worldY;
            state.AnchorTargetDistance[botId] = targetDistance;
            state.ReleaseCount[botId] = 1;
            state.Tracking[botId] = true;
            return false;
        }

        // The count is raised before the tests, so the fourth release overall is the first that
        // can trigger.
        state.ReleaseCount[botId]++;

        float deltaX = worldX - state.AnchorX[botId];
        float deltaY = worldY - state.AnchorY[botId];
        float movedDistanceSquared = deltaX * deltaX + deltaY * deltaY;
        // The value is positive when the bot got closer; moving away gives a negative value, which
        // counts as no progress.
        float targetProgress =
            state.AnchorTargetDistance[botId] - targetDistance;

        const float CYCLE_POSITION_TOLERANCE = 8f;
        const float REQUIRED_TARGET_PROGRESS = 32f;
        const int SUSPECT_RELEASES = 4;
        const int CONFIRMED_RELEASES = 8;
        // Worked case: anchor (100,100) at target distance 200; the fourth release at (105,103)
        // with distance 195 gives moved squared 34 <= 64 and progress 5 < 32, so a loop is
        // confirmed.
        bool samePositionWithoutProgress =
            state.ReleaseCount[botId] >= SUSPECT_RELEASES &&
            movedDistanceSquared <=
                CYCLE_POSITION_TOLERANCE * CYCLE_POSITION_TOLERANCE &&
            targetProgress < REQUIRED_TARGET_PROGRESS;

        // The anchor moves only after eight releases or after real progress. Releases 4 to 7 that
        // occur away from the anchor without progress keep the old anchor, so the bot can still
        // trigger if it drifts back to it.
        if (!samePositionWithoutProgress)
        {
            // Movement/progress resets the detector so slow but real progress is not a loop.
            if (state.ReleaseCount[botId] >= CONFIRMED_RELEASES ||
                targetProgress >= REQUIRED_TARGET_PROGRESS)
            {
                state.AnchorX[botId] = worldX;
                state.AnchorY[botId] = worldY;
                state.AnchorTargetDistance[botId] = targetDistance;
                state.ReleaseCount[botId] = 1;
            }
            return false;
        }

        // An unset side counts as +1, so the forced side becomes -1.
        sbyte oldWallSide = data.Level2BoundarySide[botId];
        if (oldWallSide == 0)
            oldWallSide = 1;
        sbyte forcedWallSide = (sbyte)(-oldWallSide);
        // The search starts 45 degrees toward the forced side. With boundary direction 6 and
        // forced side -1, the start is 3, and the hand-on-wall sweep tries 3, 4, 5, 6, 7 and so
        // on, passing the old direction at offset 3.
        byte firstDirection = WrapTwentyFourWayDirection(boundaryDirection + forcedWallSide * 3);
        byte newBoundaryDirection = ChooseLevel2HandOnWallDirection(
            data,
            botId,
            worldX,
            worldY,
            firstDirection,
            ref forcedWallSide);

        // The failed branch must be marked before a new one begins, because marking reads the
        // branch start index and then advances it to the current write index.
        MarkLevel2RouteBranchFailed(data, botId, worldX, worldY, boundaryDirection);
        BeginLevel2RouteBranch(data, botId);
        data.Level2BoundarySide[botId] = forcedWallSide;
        // The attempt counter cycles through 0..23, so it never overflows the byte.
        data.Level1PathAttempt[botId] =
            (byte)((data.Level1PathAttempt[botId] + 1) % 24);
        data.Level1PathBaseDirection[botId] = newBoundaryDirection;
        SetPathfindingDirection(data, botId, newBoundaryDirection);
        data.Level1PathDash[botId] = 1;

        // De-arm the detector after breaking it. Keeping the stale anchor and busy state would
        // make the very next blocked probe look like another repeat and create an immediate spin.
        data.Level1PathDistanceRemaining[botId] = 0f;
        // The bot stops and turns in place with a fresh accumulator, so the new heading is reached
        // before any forward motion.
        data.IsMoving[botId] = false;
        data.IsTurning[botId] = true;
        data.TurnStepAccumulator[botId] = 0f;
        ClearLevelXLocalReleaseCycle(data, botId);
        return true;
    }

    /// <summary>
    /// Returns how far, in whole units up to maximumDistance, the collision hull can slide along
    /// the direction before the first blocked sample. For example, a block first met at 37 with a
    /// maximum of 128 returns 36. A block at 1 unit returns 0.
    /// </summary>
    private static float MeasureLevelXCollisionHullCorridor(
        CollectorMovementData data,
        int botId,
        float worldX,
        float worldY,
        byte direction,
        float maximumDistance)
    {
        GetTwentyFourWayDirection(direction, out float directionX, out float directionY);
        float openDistance = 0f;
        // This probe samples every unit, unlike the 4-unit probes below, so thin blockers are not
        // stepped over. Its result never exceeds the largest whole number at or below
        // maximumDistance.
        for (float distance = 1f; distance <= maximumDistance; distance += 1f)
        {
            float probeX = worldX + directionX * distance;
            float probeY = worldY + directionY * distance;
            FloatRect bounds = CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                probeX,
                probeY,
                data.Width[botId],
                data.Height[botId]);

            // World edges are tested on the hull bounds returned by GetBotCollisionBounds. The
            // 4-unit probes instead test the raw position plus Width and Height.
            bool blocked =
                bounds.Left < 0f ||
                bounds.Top < 0f ||
                bounds.Right > TerrainSystem.WorldWidth ||
                bounds.Bottom > TerrainSystem.WorldHeight ||
                TerrainCollision.IntersectsImpassable(bounds) ||
                CollisionSystem.CollisionSystem.IntersectsEnvironment(bounds) ||
                (Core.Player1 != null &&
                    bounds.Intersects(Core.Player1.CollisionBounds));

            if (blocked)
                break;
            // This only advances while every earlier sample was free, so it records the last clear
            // distance and not the farthest free sample.
            openDistance = distance;
        }
        return openDistance;
    }

    /// <summary>
    /// Keeps a 2-unit margin from the measured obstacle and caps a single release at 24 units.
    /// Clearance 10 gives 8, clearance 30 gives 24, and clearance 2 or less gives 0.
    /// </summary>
    private static float GetLevel3ReleaseMovementDistance(float clearance)
    {
        if (clearance <= 2f)
            return 0f;
        return MathF.Min(
            24f,
            clearance - 2f);
    }

    /// <summary>
    /// Scores a release candidate by the squared distance from the point it would reach to the
    /// target. float.MaxValue marks a candidate that cannot move, so it never wins a strict
    /// less-than comparison.
    /// </summary>
    private static float ScoreLevel3ReleaseCandidate(
        float worldX,
        float worldY,
        float targetX,
        float targetY,
        byte direction,
        float movementDistance)
    {
        if (movementDistance <= 0f)
            return float.MaxValue;
        GetTwentyFourWayDirection(
            direction,
            out float directionX,
            out float directionY);
        float candidateX = worldX + directionX * movementDistance;
        float candidateY = worldY + directionY * movementDistance;
        float deltaX = targetX - candidateX;
        float deltaY = targetY - candidateY;
        return deltaX * deltaX + deltaY * deltaY;
    }

    /// <summary>
    /// Picks the release direction and its travel distance. The target direction wins outright
    /// whenever it can move at all. Otherwise the lowest score among retained, tangent and opposite
    /// wins, with the retained direction keeping ties. If the winner cannot move, the method falls
    /// back to whichever of tangent and opposite has more room.
    /// </summary>
    private static byte ChooseLevel3ReleaseDirection(
        CollectorMovementData data,
        int botId,
        float worldX,
        float worldY,
        float targetX,
        float targetY,
        byte tangentDirection,
        byte targetDirection,
        byte retainedReleaseDirection,
        byte oppositeReleaseDirection,
        float tangentClearance,
        float targetClearance,
        float retainedReleaseClearance,
        float oppositeReleaseClearance,
        out float selectedMovementDistance)
    {
        float targetMovementDistance =
            GetLevel3ReleaseMovementDistance(targetClearance);
        float tangentMovementDistance =
            GetLevel3ReleaseMovementDistance(tangentClearance);
        float retainedMovementDistance =
            GetLevel3ReleaseMovementDistance(retainedReleaseClearance);
        float oppositeMovementDistance =
            GetLevel3ReleaseMovementDistance(oppositeReleaseClearance);
        float targetScore = ScoreLevel3ReleaseCandidate(
            worldX,
            worldY,
            targetX,
            targetY,
            targetDirection,
            targetMovementDistance);
        float tangentScore = ScoreLevel3ReleaseCandidate(
            worldX,
            worldY,
            targetX,
            targetY,
            tangentDirection,
            tangentMovementDistance);
        float retainedScore = ScoreLevel3ReleaseCandidate(
            worldX,
            worldY,
            targetX,
            targetY,
            retainedReleaseDirection,
            retainedMovementDistance);
        float oppositeScore = ScoreLevel3ReleaseCandidate(
            worldX,
            worldY,
            targetX,
            targetY,
            oppositeReleaseDirection,
            oppositeMovementDistance);
        // Starting from the retained direction makes it the default and the tie winner, which
        // keeps the previous release choice stable between frames.
        byte selectedDirection = retainedReleaseDirection;
        float bestScore = retainedScore;
        selectedMovementDistance = retainedMovementDistance;

        // This holds exactly when target clearance exceeds 2. The target direction's score is then
        // not compared with the others at all.
        if (targetScore < float.MaxValue)
        {
            selectedDirection = targetDirection;
            bestScore = targetScore;
            selectedMovementDistance = targetMovementDistance;
        }
        else
        {
            // Tangent is tested before opposite, so on equal scores the tangent direction wins.
            if (tangentScore < bestScore)
            {
                selectedDirection = tangentDirection;
                bestScore = tangentScore;
                selectedMovementDistance = tangentMovementDistance;
            }
            if (oppositeScore < bestScore)
            {
                selectedDirection = oppositeReleaseDirection;
                bestScore = oppositeScore;
                selectedMovementDistance = oppositeMovementDistance;
            }
        }

        // This happens when the retained direction won with zero movement, for example when all
        // three alternatives have clearance of 2 or less. The fallback can still yield a distance
        // of 0.
        if (selectedMovementDistance <= 0f)
        {
            // Ties go to the tangent. For example, tangent clearance 20 gives 18 and opposite
            // clearance 30 gives 24, so opposite is chosen with 24.
            selectedDirection = tangentMovementDistance >= oppositeMovementDistance
                ? tangentDirection
                : oppositeReleaseDirection;
            selectedMovementDistance = MathF.Max(
                tangentMovementDistance,
                oppositeMovementDistance);
        }

        return selectedDirection;
    }

    /// <summary>
    /// Decides which wall side to follow when wall following starts. Each side's hand-on-wall
    /// direction is found, a hull corridor of up to 128 units is measured along it, and the
    /// endpoint closer to the target wins. The side returned is the one the chooser settled on,
    /// which can differ from the one it started with.
    /// </summary>
    private static byte ChooseLevel3StartDirection(
        CollectorMovementData data,
        int botId,
        float worldX,
        float worldY,
        byte intentDirection,
        float targetX,
        float targetY,
        out sbyte selectedSide)
    {
        sbyte leftSide = -1;
        sbyte rightSide = 1;
        // Each side starts 45 degrees off the intent. The left side sweeps intent-3, intent-2 and
        // onward, while the right side sweeps intent+3, intent+2 and onward.
        byte leftFirstDirection =
            WrapTwentyFourWayDirection(intentDirection + leftSide * 3);
        byte rightFirstDirection =
            WrapTwentyFourWayDirection(intentDirection + rightSide * 3);
        // Side values are passed by ref, so leftSide and rightSide may flip during this search.
        // selectedSide reports the flipped value.
        byte leftDirection = ChooseLevel2HandOnWallDirection(
            data,
            botId,
            worldX,
            worldY,
            leftFirstDirection,
            ref leftSide);
        byte rightDirection = ChooseLevel2HandOnWallDirection(
            data,
            botId,
            worldX,
            worldY,
            rightFirstDirection,
            ref rightSide);
        float leftClearance = MeasureLevelXCollisionHullCorridor(
            data,
            botId,
            worldX,
            worldY,
            leftDirection,
            128f);
        float rightClearance = MeasureLevelXCollisionHullCorridor(
            data,
            botId,
            worldX,
            worldY,
            rightDirection,
            128f);
        GetTwentyFourWayDirection(
            leftDirection,
            out float leftDirectionX,
            out float leftDirectionY);
        GetTwentyFourWayDirection(
            rightDirection,
            out float rightDirectionX,
            out float rightDirectionY);
        // Each endpoint is placed at the full measured clearance; a zero clearance leaves the
        // endpoint at the bot's own position.
        float leftProbeX = worldX + leftDirectionX * leftClearance;
        float leftProbeY = worldY + leftDirectionY * leftClearance;
        float rightProbeX = worldX + rightDirectionX * rightClearance;
        float rightProbeY = worldY + rightDirectionY * rightClearance;
        float leftDeltaX = targetX - leftProbeX;
        float leftDeltaY = targetY - leftProbeY;
        float rightDeltaX = targetX - rightProbeX;
        float rightDeltaY = targetY - rightProbeY;
        float leftDistanceSquared =
            leftDeltaX * leftDeltaX + leftDeltaY * leftDeltaY;
        float rightDistanceSquared =
            rightDeltaX * rightDeltaX + rightDeltaY * rightDeltaY;
        // Left needs positive clearance. It wins when right is blocked, when its endpoint is
        // closer, or on a near tie of 0.001 or less with at least as much clearance. If both
        // clearances are 0, right is returned.
        bool chooseLeft =
            leftClearance > 0f &&
            (rightClearance <= 0f ||
             leftDistanceSquared < rightDistanceSquared ||
             (MathF.Abs(
                     leftDistanceSquared -
                     rightDistanceSquared) <=
                 0.001f &&
              leftClearance >= rightClearance));
        selectedSide = chooseLeft ? leftSide : rightSide;
        byte selectedDirection = chooseLeft ? leftDirection : rightDirection;
        return selectedDirection;
    }

    /// <summary>
    /// Finds a direction that is open for 32 units and keeps a wall on the bot's wallSide. It
    /// sweeps one way keeping the current side, then the other way with the side flipped, and
    /// finally falls back to any open direction. Directions recorded as failed here, and directions
    /// toward a bad area, are always skipped. wallSide reports the side that was used.
    /// </summary>
    private static byte ChooseLevel2HandOnWallDirection(
        CollectorMovementData data,
        int botId,
        float worldX,
        float worldY,
        byte firstDirection,
        ref sbyte wallSide)
    {
        if (wallSide == 0)
            wallSide = 1;

        // The copy fixes the sweep's side while wallSide is only written on success.
        sbyte initialWallSide = wallSide;

        // Prefer hugging the boundary when available, while retaining the last decision if both sides are open.
        for (int offset = 0; offset < 24; offset++)
        {
            // In unified space, wallSide +1 is counterclockwise, so traverse right by subtracting.
            byte candidateDirection = WrapTwentyFourWayDirection(
                firstDirection - initialWallSide * offset);

            // Offset 0 tests firstDirection itself. A failed or bad-area candidate is skipped
            // before any collision probe is paid for.
            if (HasLevelXRouteDecisionFailed(
                    data, botId, worldX, worldY, candidateDirection) ||
                IsLevel6DirectionTowardBadArea(
                    data, botId, worldX, worldY, candidateDirection))
                continue;

            // An open direction is accepted only when wall contact is also kept. Without the
            // contact test, the bot would drift away from the boundary it is following.
            if (IsLevel2BoundaryDirectionOpen(
                    data, botId, worldX, worldY, candidateDirection) &&
                IsLevel2WallContactBlocked(
                    data, botId, worldX, worldY, candidateDirection, initialWallSide))
            {
                wallSide = initialWallSide;
                return candidateDirection;
            }
        }

        // The second sweep rotates the other way, and wall contact is tested on the other side as
        // well.
        sbyte oppositeWallSide = (sbyte)(-initialWallSide);

        // Escape opposite only when the original side cannot continue or make boundary contact.
        for (int offset = 0; offset < 24; offset++)
        {
            byte candidateDirection = WrapTwentyFourWayDirection(
                firstDirection - oppositeWallSide * offset);

            if (HasLevelXRouteDecisionFailed(
                    data, botId, worldX, worldY, candidateDirection) ||
                IsLevel6DirectionTowardBadArea(
                    data, botId, worldX, worldY, candidateDirection))
                continue;

            if (IsLevel2BoundaryDirectionOpen(
                    data, botId, worldX, worldY, candidateDirection) &&
                IsLevel2WallContactBlocked(
                    data, botId, worldX, worldY, candidateDirection, oppositeWallSide))
            {
                wallSide = oppositeWallSide;
                return candidateDirection;
            }
        }

        // The fallback drops the wall-contact requirement and may flip wallSide again through ref.
        // If everything has failed, it returns firstDirection.
        return ChooseLevel2UnfailedBoundaryDirection(
            data,
            botId,
            worldX,
            worldY,
            firstDirection,
            ref wallSide);
    }

    /// <summary>
    /// Turns an exit heading 90 degrees toward the target stored in Level3Target, ignoring the
    /// bot's own target arguments. Only exactly 0 or 12 count as horizontal; every other value is
    /// handled as vertical.
    /// </summary>
    private static byte GetLevel2PerpendicularTargetDirection(
        CollectorMovementData data,
        int botId,
        float worldX,
        float worldY,
        byte exitDirection)
    {
        // A target exactly level with the bot gives 0, which picks 6 or 0 because the tests are
        // strict less-than.
        float toTargetX = data.Level3TargetX[botId] - worldX;
        float toTargetY = data.Level3TargetY[botId] - worldY;

        // Exit Right or Left turns Up if the target is above, otherwise Down.
        if (exitDirection == 0 || exitDirection == 12)
            return toTargetY < 0f ? (byte)18 : (byte)6;

        // Exit Up or Down turns Left if the target is left, otherwise Right.
        return toTargetX < 0f ? (byte)12 : (byte)0;
    }

    /// <summary>
    /// Returns false at the first of the samples taken every 4 units, from 4 up to probeDistance,
    /// that leaves the world or hits terrain, environment or Player1. A probeDistance below 4 takes
    /// no samples and reports open.
    /// </summary>
    private static bool IsLevel5TerrainDirectionOpen(
        CollectorMovementData data,
        int botId,
        float worldX,
        float worldY,
        byte direction,
        float probeDistance)
    {
        GetTwentyFourWayDirection(
            direction,
            out float directionX,
            out float directionY);

        // A distance of 32 gives eight samples (4..32). A distance of 25 gives six samples
        // (4..24), because 28 exceeds it.
        for (float distance = 4f; distance <= probeDistance; distance += 4f)
        {
            float probeX = worldX + directionX * distance;
            float probeY = worldY + directionY * distance;

            // World edges are tested on the raw position plus Width and Height, before hull bounds
            // are built.
            if (probeX < 0f ||
                probeY < 0f ||
                probeX + data.Width[botId] > TerrainSystem.WorldWidth ||
                probeY + data.Height[botId] > TerrainSystem.WorldHeight)
                return false;

            FloatRect bounds = CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                probeX,
                probeY,
                data.Width[botId],
                data.Height[botId]);

            if (TerrainCollision.IntersectsImpassable(bounds) ||
                CollisionSystem.CollisionSystem.IntersectsEnvironment(bounds) ||
                (Core.Player1 != null &&
                 bounds.Intersects(Core.Player1.CollisionBounds)))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Starts a reversal when the bot faces a dead end: the cardinal toward the target and both
    /// side cardinals are blocked within 32 units, while the way back is open for 25. It returns
    /// false when any condition fails, and otherwise returns whatever BeginLevelXReverseRecovery
    /// returns.
    /// </summary>
    private static bool TryBeginLevel5ThreeWayBlockedReversal(
        CollectorMovementData data,
        CollectorMovementData opposingData,
        int botId,
        float worldX,
        float worldY,
        float targetX,
        float targetY,
        float dt)
    {
        float toTargetX = targetX - worldX;
        float toTargetY = targetY - worldY;
        float distanceSquared =
            toTargetX * toTargetX + toTargetY * toTargetY;
        // A bot sitting on its target has no heading to snap, so no reversal is attempted.
        if (distanceSquared <= 0.00000001f)
            return false;

        // Integer division snaps to the nearest multiple of 6. Heading 4 becomes (7/6)*6 = 6,
        // heading 2 becomes 0, and heading 21 becomes 24, which wraps to 0.
        byte forwardDirection = (byte)(((DirectionVectorToTwentyFourWay(
            toTargetX,
            toTargetY) + 3) / 6 * 6) % 24);
        byte leftExit = WrapTwentyFourWayDirection(
            forwardDirection - 6);
        byte rightExit = WrapTwentyFourWayDirection(
            forwardDirection + 6);
        byte backwardDirection = WrapTwentyFourWayDirection(
            forwardDirection + 12);

        const float THREE_WAY_PROBE_DISTANCE = 32f;
        const float BACKWARD_PROBE_DISTANCE = 25f;

        bool forwardBlocked = !IsLevel5TerrainDirectionOpen(
            data,
            botId,
            worldX,
            worldY,
            forwardDirection,
            THREE_WAY_PROBE_DISTANCE);
        bool leftBlocked = !IsLevel5TerrainDirectionOpen(
            data,
            botId,
            worldX,
            worldY,
            leftExit,
            THREE_WAY_PROBE_DISTANCE);
        bool rightBlocked = !IsLevel5TerrainDirectionOpen(
            data,
            botId,
            worldX,
            worldY,
            rightExit,
            THREE_WAY_PROBE_DISTANCE);
        bool backwardOpen = IsLevel5TerrainDirectionOpen(
            data,
            botId,
            worldX,
            worldY,
            backwardDirection,
            BACKWARD_PROBE_DISTANCE);

        // All four conditions are required; one open side or forward exit means the dead end is
        // not confirmed.
        if (!forwardBlocked || !leftBlocked || !rightBlocked || !backwardOpen)
            return false;

        // The blocked forward cardinal is recorded at this position before the reversal starts.
        RecordLevelXRouteDecision(
            data,
            botId,
            worldX,
            worldY,
            forwardDirection);

        return BeginLevelXReverseRecovery(
            data,
            opposingData,
            botId,
            worldX,
            worldY,
            toTargetX,
            toTargetY,
            dt,
            "Level5ThreeWayBlocked");
    }

    /// <summary>
    /// Performs the same 4-unit sampled hull test as IsLevel5TerrainDirectionOpen, up to the
    /// caller's maximumDistance. A maximum below 4 reports open.
    /// </summary>
    private static bool IsLevelXReleaseCorridorOpen(
        CollectorMovementData data,
        int botId,
        float worldX,
        float worldY,
        byte direction,
        float maximumDistance)
    {
        GetTwentyFourWayDirection(
            direction,
            out float directionX,
            out float directionY);

        for (float distance = 4f;
             distance <= maximumDistance;
             distance += 4f)
        {
            float probeX = worldX + directionX * distance;
            float probeY = worldY + directionY * distance;

            if (probeX < 0f ||
                probeY < 0f ||
                probeX + data.Width[botId] >
                    TerrainSystem.WorldWidth ||
                probeY + data.Height[botId] >
                    TerrainSystem.WorldHeight)
            {
                return false;
            }

            FloatRect bounds =
                CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                    probeX,
                    probeY,
                    data.Width[botId],
                    data.Height[botId]);

            bool blocked =
                TerrainCollision.IntersectsImpassable(bounds) ||
                CollisionSystem.CollisionSystem.IntersectsEnvironment(
                    bounds) ||
                (Core.Player1 != null &&
                 bounds.Intersects(Core.Player1.CollisionBounds));

            if (blocked)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Uses a fixed 32-unit reach, which is eight samples at 4, 8 and onward up to 32. This reach
    /// defines "open" for every boundary-following decision in this class.
    /// </summary>
    private static bool IsLevel2BoundaryDirectionOpen(
        CollectorMovementData data,
        int botId,
        float worldX,
        float worldY,
        byte direction)
    {
        GetTwentyFourWayDirection(direction, out float directionX, out float directionY);

        for (float distance = 4f;
             distance <= 32f;
             distance += 4f)
        {
            float probeX = worldX + directionX * distance;
            float probeY = worldY + directionY * distance;

            if (probeX < 0f ||
                probeY < 0f ||
                probeX + data.Width[botId] > TerrainSystem.WorldWidth ||
                probeY + data.Height[botId] > TerrainSystem.WorldHeight)
            {
                return false;
            }

            FloatRect bounds = CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                probeX,
                probeY,
                data.Width[botId],
                data.Height[botId]);

            if (TerrainCollision.IntersectsImpassable(bounds) ||
                CollisionSystem.CollisionSystem.IntersectsEnvironment(bounds) ||
                (Core.Player1 != null && bounds.Intersects(Core.Player1.CollisionBounds)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Tests only whether the 32-unit endpoint leaves the world. Terrain and blockers between here
    /// and that point are ignored.
    /// </summary>
    private static bool IsLevel2DirectionBlockedByWorldBounds(
        CollectorMovementData data,
        int botId,
        float worldX,
        float worldY,
        byte direction)
    {
        GetTwentyFourWayDirection(direction, out float directionX, out float directionY);
        float probeX = worldX + directionX * 32f;
        float probeY = worldY + directionY * 32f;
        return probeX < 0f ||
               probeY < 0f ||
               probeX + data.Width[botId] > TerrainSystem.WorldWidth ||
               probeY + data.Height[botId] > TerrainSystem.WorldHeight;
    }

    /// <summary>
    /// Reports whether moving to the candidate point would re-enter a breadcrumb marked as a dead
    /// end. Breadcrumbs within 48 units of the current position are ignored so the bot is not
    /// blocked by the spot it stands on. A breadcrumb within 48 units of the candidate blocks the
    /// move if it was backtracked or forbids this direction.
    /// </summary>
    private static bool IsLevel6BreadcrumbPositionBlocked(
        CollectorMovementData data,
        int botId,
        float currentX,
        float currentY,
        float candidateX,
        float candidateY,
        byte direction)
    {
        LevelXRouteMemory memory = GetLevelXRouteMemory(data);
        int recordedBreadcrumbs = memory.BreadcrumbCount[botId];
        // With no active journey or no recorded breadcrumbs, nothing can block.
        if (!memory.JourneyActive[botId] || recordedBreadcrumbs <= 0)
            return false;

        const int breadcrumbCapacity = 150;
        const float breadcrumbSpacingSquared = 48f * 48f;
        // The ring holds 150 entries. Until it fills, entries run from 0 upward; once full, the
        // write index is the oldest slot, so the loop reads from oldest to newest.
        int oldestIndex = recordedBreadcrumbs < breadcrumbCapacity
            ? 0 : memory.BreadcrumbWriteIndex[botId];
        // Each of the 24 directions owns one bit of a uint mask.
        uint directionBit = 1u << (direction % 24);

        for (int offset = 0; offset < recordedBreadcrumbs; offset++)
        {
            int breadcrumbIndex = (oldestIndex + offset) % breadcrumbCapacity;
            float currentDeltaX =
                currentX - memory.BreadcrumbX[botId, breadcrumbIndex];
            float currentDeltaY =
                currentY - memory.BreadcrumbY[botId, breadcrumbIndex];
            if (currentDeltaX * currentDeltaX +
                    currentDeltaY * currentDeltaY <=
                breadcrumbSpacingSquared)
            {
                continue;
            }

            float candidateDeltaX =
                candidateX - memory.BreadcrumbX[botId, breadcrumbIndex];
            float candidateDeltaY =
                candidateY - memory.BreadcrumbY[botId, breadcrumbIndex];
            // Example: current (0,0), candidate (32,0), breadcrumb (60,0). The current distance is
            // 60 > 48, so the breadcrumb is not skipped, and the candidate distance is 28 <= 48,
            // so it is checked.
            if (candidateDeltaX * candidateDeltaX +
                    candidateDeltaY * candidateDeltaY >
                breadcrumbSpacingSquared)
            {
                continue;
            }

            // A single backtrack through a breadcrumb locks every direction there; otherwise only
            // the invalid-direction bits apply.
            bool directionLocked =
                memory.BreadcrumbBacktrackCount[botId, breadcrumbIndex] >= 1 ||
                (memory.BreadcrumbInvalidDirections[botId, breadcrumbIndex] &
                    directionBit) != 0;

            if (directionLocked)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks four points along the direction and reports blocked if any of them lands near a
    /// locked breadcrumb.
    /// </summary>
    private static bool IsLevel6BreadcrumbDirectionBlocked(
        CollectorMovementData data,
        int botId,
        float worldX,
        float worldY,
        byte direction)
    {
        GetTwentyFourWayDirection(
            direction,
            out float directionX,
            out float directionY);

        // 16, 32, 48, and 64 units forward.
        for (float distance = 16f;
             distance <= 64f;
             distance += 16f)
        {
            if (IsLevel6BreadcrumbPositionBlocked(
                    data,
                    botId,
                    worldX,
                    worldY,
                    worldX + directionX * distance,
                    worldY + directionY * distance,
                    direction))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Opens a branch at the current breadcrumb write position, using the bot's stored X and Y
    /// rather than caller coordinates. A later failure then knows which breadcrumbs belong to this
    /// branch.
    /// </summary>
    private static void BeginLevel2RouteBranch(
        CollectorMovementData data,
        int botId)
    {
        LevelXRouteMemory memory = GetLevelXRouteMemory(data);
        memory.Level2BranchStartWriteIndex[botId] =
            memory.BreadcrumbWriteIndex[botId];
        memory.Level2BranchStartX[botId] = data.X[botId];
        memory.Level2BranchStartY[botId] = data.Y[botId];
        memory.Level2BranchTracking[botId] = true;
    }

    /// <summary>
    /// Forbids the failed direction in the bot-wide mask and in every breadcrumb written since the
    /// branch began. The branch start then moves to the present, so a later failure marks only
    /// newer breadcrumbs. Nothing happens without an active journey and an open branch.
    /// </summary>
    private static void MarkLevel2RouteBranchFailed(
        CollectorMovementData data,
        int botId,
        float worldX,
        float worldY,
        byte failedDirection)
    {
        LevelXRouteMemory memory = GetLevelXRouteMemory(data);
        if (!memory.JourneyActive[botId] ||
            !memory.Level2BranchTracking[botId])
        {
            return;
        }

        byte direction = (byte)(failedDirection % 24);
        uint directionBit = 1u << direction;
        memory.Level2InvalidDirectionMask[botId] |= directionBit;

        int startIndex = memory.Level2BranchStartWriteIndex[botId];
        int endIndex = memory.BreadcrumbWriteIndex[botId];
        const int breadcrumbCapacity = 150;
        // The walk follows ring order. Start 148 and end 2 mark 148, 149, 0 and 1. Start equal to
        // end marks nothing, and the count cap stops the walk after at most 150 entries.
        for (int index = startIndex, count = 0;
             index != endIndex && count < breadcrumbCapacity;
             index = (index + 1) % breadcrumbCapacity, count++)
        {
            memory.BreadcrumbInvalidDirections[botId, index] |= directionBit;
        }

        // Advancing the start here means BeginLevel2RouteBranch is not needed to close the failed
        // branch; the caller still calls it to refresh the position.
        memory.Level2BranchStartWriteIndex[botId] = endIndex;
        memory.Level2BranchStartX[botId] = worldX;
        memory.Level2BranchStartY[botId] = worldY;
    }

    /// <summary>
    /// Sweeps for any open direction that has not failed and is not toward a bad area, with no
    /// wall-contact requirement. It first rotates by +side per offset, unlike the hand-on-wall
    /// sweep, which subtracts, and then rotates the other way. boundarySide is updated only when
    /// the second sweep succeeds.
    /// </summary>
    private static byte ChooseLevel2UnfailedBoundaryDirection(
        CollectorMovementData data,
        int botId,
        float worldX,
        float worldY,
        byte firstDirection,
        ref sbyte boundarySide)
    {
        if (boundarySide == 0)
        {
            boundarySide = 1;
        }

        for (int offset = 0; offset < 24; offset++)
        {
            byte candidateDirection = WrapTwentyFourWayDirection(
                firstDirection + boundarySide * offset);
            if (!HasLevelXRouteDecisionFailed(
                    data, botId, worldX, worldY, candidateDirection) &&
                !IsLevel6DirectionTowardBadArea(
                    data, botId, worldX, worldY, candidateDirection) &&
                IsLevel2BoundaryDirectionOpen(
                    data, botId, worldX, worldY, candidateDirection))
            {
                return candidateDirection;
            }
        }

        sbyte oppositeBoundarySide = (sbyte)(-boundarySide);
        // Offset 0 was already tested by the first loop, so the reverse sweep starts at 1.
        for (int offset = 1; offset < 24; offset++)
        {
            byte candidateDirection = WrapTwentyFourWayDirection(
                firstDirection + oppositeBoundarySide * offset);
            if (!HasLevelXRouteDecisionFailed(
                    data, botId, worldX, worldY, candidateDirection) &&
                !IsLevel6DirectionTowardBadArea(
                    data, botId, worldX, worldY, candidateDirection) &&
                IsLevel2BoundaryDirectionOpen(
                    data, botId, worldX, worldY, candidateDirection))
            {
                boundarySide = oppositeBoundarySide;
                return candidateDirection;
            }
        }

        // All clear boundary choices at this node already failed. Let the existing
        // turn-limited blocked path return to the breadcrumb backtracking memory.
        return firstDirection;
    }

    /// <summary>
    /// Checks whether the cardinal nearest the base direction is clear for the full 128 units,
    /// sampled every 4. Base 10 snaps to (13/6)*6 = 12, and base 2 snaps to 0.
    /// </summary>
    private static bool IsLevel2OriginalIntentOpen(
        CollectorMovementData data,
        int botId,
        float worldX,
        float worldY)
    {
        byte originalDirection = (byte)(
            ((data.Level1PathBaseDirection[botId] + 3) / 6 * 6) %
            24);
        GetTwentyFourWayDirection(
            originalDirection,
            out float directionX,
            out float directionY);

        // This only tests whether the original wall has genuinely opened;
        // it does not move the bot or clear boundary-following.
        for (float distance = 4f; distance <= 128f; distance += 4f)
        {
            float probeX = worldX + directionX * distance;
            float probeY = worldY + directionY * distance;

            if (probeX < 0f ||
                probeY < 0f ||
                probeX + data.Width[botId] > TerrainSystem.WorldWidth ||
                probeY + data.Height[botId] > TerrainSystem.WorldHeight)
            {
                return false;
            }

            FloatRect hull = CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                probeX,
                probeY,
                data.Width[botId],
                data.Height[botId]);
            if (TerrainCollision.IntersectsImpassable(hull))
                return false;
            if (CollisionSystem.CollisionSystem.IntersectsEnvironment(hull))
                return false;
            if (Core.Player1 != null && hull.Intersects(Core.Player1.CollisionBounds))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Reports whether a 32-unit move along the direction would hit anything, sampling every unit.
    /// probeX and probeY are always set to the 32-unit endpoint, whatever the result. The 1-unit
    /// steps can give a different answer than the 4-unit gameplay probes for thin blockers.
    /// </summary>
    private static bool IsPathfindingDebugProbeBlocked(
        CollectorMovementData data,
        int botId,
        float worldX,
        float worldY,
        byte direction,
        out float probeX,
        out float probeY)
    {
        GetTwentyFourWayDirection(direction, out float directionX, out float directionY);
        probeX = worldX + directionX * 32f;
        probeY = worldY + directionY * 32f;

        for (float distance = 1f;
             distance <= 32f;
             distance += 1f)
        {
            float testX = worldX + directionX * distance;
            float testY = worldY + directionY * distance;

            if (testX < 0f ||
                testY < 0f ||
                testX + data.Width[botId] > TerrainSystem.WorldWidth ||
                testY + data.Height[botId] > TerrainSystem.WorldHeight)
            {
                return true;
            }

            FloatRect hull = CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                testX,
                testY,
                data.Width[botId],
                data.Height[botId]);
            if (TerrainCollision.IntersectsImpassable(hull))
                return true;
            if (CollisionSystem.CollisionSystem.IntersectsEnvironment(hull))
                return true;
            if (Core.Player1 != null && hull.Intersects(Core.Player1.CollisionBounds))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Clears only the stored path vector and heading bookkeeping. The pathfinding-level flags and
    /// targets are kept, so the active level continues with a fresh heading.
    /// </summary>
    private static void ResetLevelXLocalNavigationVector(
        CollectorMovementData data,
        int botId)
    {
        data.Level1PathDistanceRemaining[botId] = 0f;
        data.Level1PathDirectionX[botId] = 0f;
        data.Level1PathDirectionY[botId] = 0f;
        data.Level1PathAttempt[botId] = 0;
        data.Level1PathBaseDirection[botId] = 0;
        data.Level1PathCurrentDirection[botId] = 0;
        data.Level1PathDash[botId] = 0;

        // A material local transition is still an active AI action.
        data.IsMoving[botId] = true;
        // A zero accumulator makes the next heading's turn begin from no partial step.
        data.IsTurning[botId] = true;
        data.TurnStepAccumulator[botId] = 0f;
    }

    /// <summary>
    /// The Level4 flag outranks the Level3, Level2 and Level1 flags, which are checked in that
    /// order. Level4 maps to 6, 5 or 4 by the faction's setting, so an active Level4 bot in a
    /// Level5 faction reports 5.
    /// </summary>
    private static int GetActivePathfindingLevel(
        CollectorMovementData data,
        int botId)
    {
        if (data.IsLevel4Pathfinding[botId])
        {
            MyFourthGame.Engine.Main.Core.PathfindingLevel factionLevel =
                GetFactionPathfindingLevel(data);
            if (factionLevel >= MyFourthGame.Engine.Main.Core.PathfindingLevel.Level6)
                return 6;
            if (factionLevel >= MyFourthGame.Engine.Main.Core.PathfindingLevel.Level5)
                return 5;
            return 4;
        }

        if (data.IsLevel3Pathfinding[botId])
            return 3;

        if (data.IsLevel2Pathfinding[botId])
            return 2;

        if (data.IsLevel1Pathfinding[botId])
            return 1;

        return 0;
    }

    private static string GetActivePathfindingController(
        CollectorMovementData data,
        int botId)
    {
        int pathfindingLevel = GetActivePathfindingLevel(data, botId);
        // Level 0 reports the generic LXPF controller; level 3, for example, reports "L3PF".
        return pathfindingLevel == 0 ? "LXPF" : $"L{pathfindingLevel}PF";
    }

    private static void GetPathfindingDebugTarget(
        CollectorMovementData data,
        int botId,
        int pathfindingLevel,
        float fallbackTargetX,
        float fallbackTargetY,
        out float targetX,
        out float targetY)
    {
        // Levels 4 to 6 share the Level4 target, and levels 2 and 3 share the Level3 target, which
        // is the same target GetLevel2PerpendicularTargetDirection reads. Level 0 or 1 uses the
        // caller's fallback.
        if (pathfindingLevel >= 4)
        {
            targetX = data.Level4TargetX[botId];
            targetY = data.Level4TargetY[botId];
        }
        else if (pathfindingLevel >= 2)
        {
            targetX = data.Level3TargetX[botId];
            targetY = data.Level3TargetY[botId];
        }
        else
        {
            targetX = fallbackTargetX;
            targetY = fallbackTargetY;
        }
    }

    /// <summary>
    /// Clears every LXPF microstate at a material pose transition (blocker release or
    /// automatic repair). Stale hold timers, position anchors, movement-lane anchors,
    /// and queued directions all share one reset point.
    /// </summary>
    public static void ResetLevelXCollectorRuntime(
        CollectorMovementData data,
        int botId,
        float worldX,
        float worldY)
    {
        // A null data object or an out-of-range botId is ignored silently. Every anchor below is
        // reset to the given pose, so stuck timers and progress checks measure from here rather
        // than from an earlier position.
        if (data == null || botId < 0 || botId >= data.MaxBots)
            return;

        ClearLevelXRouteMemory(data, botId);
        // Passing false also clears the release-cycle detector, unlike Level 3 avoidance releases,
        // which keep it.
        ResetPathfinding(data, botId, preserveLocalReleaseCycle: false);
        AbandonLevel7RouteJourney(data, botId);
        data.NextX[botId] = worldX;
        data.NextY[botId] = worldY;
        ClearLevelXTurnLimitedStep(data, botId, "RuntimeReset");
        data.MovementBlockedTime[botId] = 0f;
        data.MovementProgressAnchorX[botId] = worldX;
        data.MovementProgressAnchorY[botId] = worldY;
        data.MovementProgressTracking[botId] = false;
        data.MovementIntentDirectionX[botId] = 0f;
        data.MovementIntentDirectionY[botId] = 0f;
        data.MovementReverseDirectionX[botId] = 0f;
        data.MovementReverseDirectionY[botId] = 0f;
        data.MovementReverseDistanceRemaining[botId] = 0f;
        data.MovementReversePauseTime[botId] = 0f;
        // Acceleration returns to 1 along with the cleared reverse and intent vectors.
        data.MovementAcceleration[botId] = 1f;
        ResetLevelXStaticCollisionState(data, botId);
        data.LevelXReverseRecoveryCount[botId] = 0;
        data.LevelXReverseRecoveryAnchorX[botId] = worldX;
        data.LevelXReverseRecoveryAnchorY[botId] = worldY;
        data.LevelXReverseRecoveryTracking[botId] = false;
        GetLevelXRouteMemory(data).ReverseRecoveryStartTargetDistance[botId] = 0f;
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
        data.StuckTurnAnchorX[botId] = worldX;
        data.StuckTurnAnchorY[botId] = worldY;
        data.StuckTurnTime[botId] = 0f;
        data.StuckTurnTracking[botId] = false;
        data.RefineryApproachAnchorX[botId] = worldX;
        data.RefineryApproachAnchorY[botId] = worldY;
        data.RefineryApproachBlockedTime[botId] = 0f;
        data.RefineryApproachTracking[botId] = false;
        data.MovedByLocalSeparation[botId] = false;
        data.MovedByPlacementPush[botId] = false;
    }

    public static void ResetPathfinding(
        CollectorMovementData data,
        int botId,
        bool preserveLocalReleaseCycle = false)
    {
        // botId is used directly as an array index, so it must be within 0..MaxBots-1. After this
        // call every level flag is false and GetActivePathfindingLevel returns 0.
        ResetLevelXPathfindingUpdateTimer(data, botId);
        data.IsLevel1Pathfinding[botId] = false;
        data.Level1PathDistanceRemaining[botId] = 0f;
        data.Level1PathDirectionX[botId] = 0f;
        data.Level1PathDirectionY[botId] = 0f;
        data.Level1PathAttempt[botId] = 0;
        data.Level1PathBaseDirection[botId] = 0;
        data.Level1PathCurrentDirection[botId] = 0;
        data.Level1PathDash[botId] = 0;

        data.IsLevel2Pathfinding[botId] = false;
        data.Level2BoundarySide[botId] = 0;

        data.IsLevel3Pathfinding[botId] = false;
        data.Level3TargetX[botId] = 0f;
        data.Level3TargetY[botId] = 0f;
        // Normal completion and material progress are not repeats, but
        // avoidance Level 3 releases must preserve their anchor so a
        // different immediate wall contact can still enter Level 4.
        if (!preserveLocalReleaseCycle)
            ClearLevelXLocalReleaseCycle(data, botId);

        // Level6 cycle tracking is cleared along with Level4 state because both belong to the
        // Level4-flagged controller.
        data.IsLevel4Pathfinding[botId] = false;
        data.Level4TargetX[botId] = 0f;
        data.Level4TargetY[botId] = 0f;
        data.Level4RotationOffset[botId] = 0;
        data.Level6CycleAnchorX[botId] = 0f;
        data.Level6CycleAnchorY[botId] = 0f;
        data.Level6CycleAnchorTargetDistance[botId] = 0f;
        data.Level6CycleElapsedTime[botId] = 0f;
        data.Level6CycleRecoveryCount[botId] = 0;
        data.Level6CycleTracking[botId] = false;
    }

    private static void GetTwentyFourWayDirection(byte direction, out float directionX, out float directionY)
    {
        // 0.2617994 is pi/12, or 15 degrees. Index 6 gives about (0, 1), and 12 gives (-1, 0).
        float angle = (direction % 24) * 0.2617994f;
        directionX = MathF.Cos(angle);
        directionY = MathF.Sin(angle);
    }

    private static byte DirectionVectorToTwentyFourWay(float directionX, float directionY)
    {
        // Atan2 spans -pi..pi, so the rounded value lies in -12..12 and negatives are shifted up
        // by 24. For example, (0, -1) gives -6, which becomes 18, and (1, 1) gives 3. A zero
        // vector gives 0.
        int direction = (int)MathF.Round(MathF.Atan2(directionY, directionX) / 0.2617994f);
        if (direction < 0)
            direction += 24;
        return (byte)(direction % 24);
    }

    // The player faction and the AI factions each use their own pathfinding level.
    private static MyFourthGame.Engine.Main.Core.PathfindingLevel
        GetFactionPathfindingLevel(CollectorMovementData data)
    {
        // The faction field alone picks the setting, so every non-player faction shares the AI
        // level.
        return data.Faction == MyFourthGame.Game.GameObjects.Faction.Player
            ? MyFourthGame.Engine.Main.Core.PlayerPathfindingLevel
            : MyFourthGame.Engine.Main.Core.AiPathfindingLevel;
    }
}
