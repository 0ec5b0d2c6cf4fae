/*
 * Advances one faction's collectors by one frame, in two phases. First UpdateBotFull writes a
 * NextX/NextY intent for every bot, reading positions that this faction's commit loop has not yet
 * changed. Then Update commits each intent, pushes the bot out of buildings, mountains and walls,
 * clamps it to the world and moves its spatial and chunk registration. UpdateBotFull is a per-bot
 * state machine over HarvesterState, covering harvesting, the refinery trip, queueing, unloading,
 * leaving and the return to the field. It routes travel through MoveTowardsDestination, which
 * turns the bot, scales its speed, tests the step and, when blocked, hands over to four
 * pathfinding levels. Refinery entry is ordered by queue tickets compared across both factions,
 * and two watchdogs release bots that stay stuck turning or stuck near a refinery.
 */
using System;
using System.Collections.Generic;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Game.CollisionSystem;
using MyFourthGame.Game.GameObjects;

namespace MyFourthGame.Game.GameSystems
{
    /// <summary>
    /// Faction-owned collector movement. Movement reads the opposing faction
    /// for local separation and collision without changing that faction's data.
    /// </summary>
    public static class SharedCollectorMovementSystem
    {
        /// <summary>
        /// Cargo taken from a star per second of dt. The amount per frame is also capped by what
        /// the star has left and by the bot's free cargo space.
        /// </summary>
        private const float HARVEST_RATE = 1f;
        /// <summary>
        /// Cargo moved into a refinery per second while Unloading, capped by what the bot still
        /// carries. At 2 per second a load of 10 takes five seconds if the refinery stores all of
        /// it.
        /// </summary>
        private const float UNLOAD_RATE = 2f;
        /// <summary>
        /// Largest facing gap, in a ring of 32 frames, at which a bot still drives while turning. A
        /// wider gap (more than 6 frames, over 67.5 degrees) makes GetTrackedSteeringMultiplier
        /// return zero, so the bot pivots in place.
        /// </summary>
        private const int TANK_PIVOT_THRESHOLD_FRAMES = 6;
        /// <summary>
        /// Seconds the terrain-bounce timer is set to when a committed move carries the bot's
        /// centre onto a different signed terrain level. Update counts it down to zero at the start
        /// of each frame.
        /// </summary>
        private const float TERRAIN_BOUNCE_DURATION = 0.10f;
        private const float SYMMETRY_BREAK_DISTANCE = 0.5f;
        private const float REFINERY_QUEUE_DISTANCE = 160f;

        // Pathfinding configuration.
        private const float LEVEL1_PATH_DISTANCE_MIN = 40f;
        /// <summary>
        /// Upper bound for every randomly drawn pathfinding leg. First legs draw from 60 up to this
        /// value; later legs draw from LEVEL1_PATH_DISTANCE_MIN up to it.
        /// </summary>
        private const float LEVEL1_PATH_DISTANCE_MAX = 160f;
        /// <summary>
        /// Length of the straight-line probe that pathfinding levels 2 to 4 check in 4-unit steps
        /// (32 samples) before ending a detour. It is also the radius inside which
        /// MoveTowardsDestination slows a bot as it nears its destination.
        /// </summary>
        private const float LEVEL2_INTENT_PROBE_DISTANCE = 128f;

        /// <summary>
        /// Runs one frame for all bots in data. Both data sets must be non-null, and nothing moves
        /// before the startup grace ends. Intents are computed for every bot before any commit, so
        /// no bot reads a neighbour's position that has already moved this frame.
        /// </summary>
        public static void Update(CollectorMovementData data, CollectorMovementData opposingData, float dt)
        {
            // A missing data set makes the whole update a no-op: no state, timer or debug report
            // advances.
            if (data == null || opposingData == null)
            {
                return;
            }

            // Until the startup grace completes, bots keep their positions, velocities and timers
            // unchanged.
            if (!Core.StartupGraceComplete)
            {
                return;
            }

            // While movement is locked, velocity and move intent are cleared every frame.
            // Positions, harvesting state, timers and registrations are left as they are, so bots
            // resume from the same state once the lock lifts.
            if (Core.botMoveLocked)
            {
                int count = data.GetCount();
                for (int i = 0; i < count; i++)
                {
                    data.VX[i] = 0.0f;
                    data.VY[i] = 0.0f;
                    data.IsMoving[i] = false;
                }
                return;
            }

            int botCount = data.GetCount();
            // An empty faction returns here, before the debug report timer is advanced.
            if (botCount <= 0)
            {
                return;
            }

            // Seeding NextX/NextY with the current position means a bot whose branch in
            // UpdateBotFull writes nothing stays put. The two Moved flags are per-frame markers
            // for the debug report; ApplyPush and local separation set them again.
            for (int i = 0; i < botCount; i++)
            {
                data.NextX[i] = data.X[i];
                data.NextY[i] = data.Y[i];
                data.MovedByLocalSeparation[i] = false;
                data.MovedByPlacementPush[i] = false;

                // The bounce timer only counts down here and stops at zero. The commit loop below
                // restarts it when the terrain level under the bot changes.
                if (data.TerrainBounceTimer[i] > 0.0f)
                {
                    data.TerrainBounceTimer[i] -= dt;
                    if (data.TerrainBounceTimer[i] < 0.0f)
                        data.TerrainBounceTimer[i] = 0.0f;
                }
            }

            // Decided once per frame, so the header, every bot line and the footer belong to the
            // same report.
            bool reportThisFrame = PrepareTempDebugBotStateReport(data, dt, botCount);

            // Every intent is computed here before the commit loop below reads any NextX/NextY.
            RunFullSimulationForAllBots(data, opposingData, dt);

            // Commit loop: each bot's intent becomes its position, then collision clean-up may
            // move it further before its registrations are updated.
            for (int i = 0; i < botCount; i++)
            {
                float oldX = data.X[i];
                float oldY = data.Y[i];

                float finalX = data.NextX[i];
                float finalY = data.NextY[i];

                // max60x/max60y are the world size. max30x/max30y are the largest top-left
                // coordinates that keep the bot's full width and height inside the world; for a
                // 960-wide world and a 30-wide bot the X limit is 930.
                float max60x = TerrainSystem.WorldWidth;
                float max60y = TerrainSystem.WorldHeight;
                float max30x = max60x - data.Width[i];
                float max30y = max60y - data.Height[i];

                // First clamp keeps the committed intent inside the world before velocity is
                // derived from it.
                if (finalX < 0.0f) finalX = 0.0f;
                if (finalY < 0.0f) finalY = 0.0f;
                if (finalX > max30x) finalX = max30x;
                if (finalY > max30y) finalY = max30y;

                data.X[i] = finalX;
                data.Y[i] = finalY;
                // VX/VY are the per-frame displacement of the clamped intent. They are measured
                // before the collision passes below adjust X/Y, and they feed the facing update.
                data.VX[i] = finalX - oldX;
                data.VY[i] = finalY - oldY;

                var entity = data.GetEntity(i);
                // Facing follows velocity only when the bot is not in an explicit turn. During a
                // turn, RotateTowardsFrame in MoveTowardsDestination sets the sprite frame
                // instead.
                if (entity != null && !data.IsTurning[i])
                {
                    SharedBotFacingSystem.UpdateFacingAndSprite(
                        i,
                        data.GetCount(),
                        entity,
                        dt,
                        data.VX,
                        data.VY,
                        data.RenderFrameIndex,
                        data.DesiredFrameIndex,
                        data.TurnStepAccumulator
                    );
                }

                // Collision clean-up runs in a fixed order: obstacles, then star capture, then
                // world and static collisions, then the building, mountain and wall push-outs
                // computed below.
                data.ResolveObstacleCollision(i);

                // Star capture is skipped while a bot is on its way back to a remembered field it
                // has not yet reached. It runs once the field is reached, or when no return
                // location is kept.
                if (data.HasReachedReturnField[i] || !data.HasHarvestReturnLocation[i])
                {
                    data.ResolveStarCapture(i);
                }
                data.ResolveWorldAndStaticCollisions(i);

                // Push-outs accumulate into these copies, so each obstacle is resolved against the
                // position left by the previous one.
                float boundedRenderX = data.X[i];
                float boundedRenderY = data.Y[i];

                // Missing or destroyed buildings are ignored. Each live building's collision
                // rectangle pushes the bot out along the axis of least overlap.
                for (int b = 0; b < Core.BuildingsList.Count; b++)
                {
                    var building = Core.BuildingsList[b];
                    if (building == null || building.IsDestroyed)
                    {
                        continue;
                    }

                    FloatRect buildingBounds = building.CollisionBounds;
                    ResolveBotAgainstStaticRect(data, i, buildingBounds, ref boundedRenderX, ref boundedRenderY);
                }

                // The mountain rectangle is built from the mountain's world position and size.
                foreach (var mountainObj in Core.MountainsList)
                {
                    if (mountainObj == null)
                    {
                        continue;
                    }

                    FloatRect mountainBounds = new FloatRect(
                        mountainObj.WorldPosition.X,
                        mountainObj.WorldPosition.Y,
                        mountainObj.Width,
                        mountainObj.Height
                    );
                    ResolveBotAgainstStaticRect(data, i, mountainBounds, ref boundedRenderX, ref boundedRenderY);
                }

                // Walls are looked up only through the chunks next to the bot's current, already
                // pushed position. Wall indices are bounds-checked against Core.WallsList before
                // use.
                List<ChunkSystem.Chunk> busyChunks = CollisionSystem.CollisionSystem.GetBotNeighborChunks(boundedRenderX, boundedRenderY);
                for (int cCount = 0; cCount < busyChunks.Count; cCount++)
                {
                    ChunkSystem.Chunk currentChunk = busyChunks[cCount];
                    for (int wIdx = 0; wIdx < currentChunk.WallIndices.Count; wIdx++)
                    {
                        int wallIndex = currentChunk.WallIndices[wIdx];
                        if (wallIndex < 0 || wallIndex >= Core.WallsList.Count)
                        {
                            continue;
                        }

                        Wall wall = Core.WallsList[wallIndex];
                        if (wall == null)
                        {
                            continue;
                        }

                        FloatRect wallBounds = new FloatRect(
                            wall.WorldPosition.X,
                            wall.WorldPosition.Y,
                            wall.Width,
                            wall.Height
                        );
                        ResolveBotAgainstStaticRect(data, i, wallBounds, ref boundedRenderX, ref boundedRenderY);
                    }
                }

                // The pushed position is written back before the second clamp, since a push-out
                // can carry the bot past the world edge.
                data.X[i] = boundedRenderX;
                data.Y[i] = boundedRenderY;

                // Second clamp with the same limits as the first, so the committed position always
                // lies inside the world.
                float clampedWorldX = Math.Clamp(data.X[i], 0.0f, max30x);
                float clampedWorldY = Math.Clamp(data.Y[i], 0.0f, max30y);
                data.X[i] = clampedWorldX;
                data.Y[i] = clampedWorldY;

                // The terrain level is sampled at the bot's centre, not its top-left corner.
                float centerWorldX_bounce = clampedWorldX + data.Width[i] * 0.5f;
                float centerWorldY_bounce = clampedWorldY + data.Height[i] * 0.5f;
                int currentTerrainLevel = Core.Terrain.GetSignedTerrainLevelAtWorld(centerWorldX_bounce, centerWorldY_bounce);
                // int.MinValue marks that no level has been seen yet, so the first sample only
                // records the level and does not start a bounce.
                if (data.LastRenderTerrainLevel[i] == int.MinValue)
                {
                    data.LastRenderTerrainLevel[i] = currentTerrainLevel;
                }
                else if (currentTerrainLevel != data.LastRenderTerrainLevel[i])
                {
                    // Any change of level, up or down, restarts the bounce timer at
                    // TERRAIN_BOUNCE_DURATION.
                    data.LastRenderTerrainLevel[i] = currentTerrainLevel;
                    data.TerrainBounceTimer[i] = TERRAIN_BOUNCE_DURATION;
                }

                ReportTempDebugBotState(
                    data,
                    i,
                    oldX,
                    oldY,
                    clampedWorldX,
                    clampedWorldY,
                    reportThisFrame);

                // Spatial and chunk registrations both move from the start-of-frame position to
                // the final clamped one, so neighbour queries on the next frame see the committed
                // position.
                data.MoveSpatialRegistration(
                    i,
                    oldX,
                    oldY,
                    clampedWorldX,
                    clampedWorldY
                );

                data.MoveChunkRegistration(
                    i,
                    oldX,
                    oldY,
                    clampedWorldX,
                    clampedWorldY
                );
            }

            // Closes the report only on frames where PrepareTempDebugBotStateReport opened one.
            CompleteTempDebugBotStateReport(data, reportThisFrame);
        }

        /// <summary>
        /// Fills NextX/NextY for every bot in index order. Positions stay as they were at the start
        /// of the frame, but state changes made for an earlier bot, such as a new HarvestState read
        /// by queue checks, are visible to later bots.
        /// </summary>
        private static void RunFullSimulationForAllBots(CollectorMovementData data, CollectorMovementData opposingData, float dt)
        {
            int botCount = data.GetCount();
            for (int i = 0; i < botCount; i++)
            {
                UpdateBotFull(data, opposingData, i, dt);
            }
        }

        /// <summary>
        /// Per-bot decision step, checked in strict priority order, with most branches ending in a
        /// return. The order is: refinery deadlock watchdog, stationary-turn watchdog, active
        /// pathfinding, cargo-full switch, retarget wait, harvesting, the HarvesterState branches,
        /// then star targeting. Each branch either writes NextX/NextY or leaves the value Update
        /// seeded, which is the current position.
        /// </summary>
        private static void UpdateBotFull(CollectorMovementData data, CollectorMovementData opposingData, int i, float dt)
        {
            float worldX = data.X[i];
            float worldY = data.Y[i];

            // When the refinery watchdog starts a recovery detour, the bot holds still this frame;
            // pathfinding drives it from the next frame on.
            if (UpdateRefineryApproachDeadlockWatchdog(data, opposingData, i, worldX, worldY, dt))
            {
                data.NextX[i] = worldX;
                data.NextY[i] = worldY;
                return;
            }

            // A bot released by the stationary-turn watchdog also holds still for this frame.
            if (UpdateStationaryTurnWatchdog(data, i, worldX, worldY, dt))
            {
                data.NextX[i] = worldX;
                data.NextY[i] = worldY;
                return;
            }

            // Pathfinding owns detailed path choices. While any pathfinding level
            // is active, the normal distance/intent AI is intentionally bypassed.
            if (UpdateActivePathfinding(data, opposingData, i, worldX, worldY, dt))
            {
                // The pathfinding runner has already produced this frame's NextX/NextY, or left
                // the seeded value.
                return;
            }

            // Catches a bot that filled up while harvesting. BeginCargoFullReturn clears
            // IsHarvesting, so the harvesting branch below is skipped in this same frame.
            if (data.StarCargo[i] >= data.StarCargoCapacity[i] && data.IsHarvesting[i])
            {
                BeginCargoFullReturn(data, i, worldX, worldY);
            }

            // Retarget waits are ignored during refinery and return-to-field trips. Otherwise the
            // bot stays in place, moved only by push and separation, until RetargetDelay reaches
            // zero; then the flag clears and the bot falls through to the normal branches in the
            // same frame.
            if (data.WaitingToRetarget[i] &&
                data.HarvestState[i] != HarvesterState.ReturningToRefinery &&
                data.HarvestState[i] != HarvesterState.WaitingForRefinery &&
                data.HarvestState[i] != HarvesterState.Unloading &&
                data.HarvestState[i] != HarvesterState.LeavingRefinery &&
                data.HarvestState[i] != HarvesterState.ReturningToField)
            {
                data.RetargetDelay[i] -= dt;
                if (data.RetargetDelay[i] > 0.0f)
                {
                    float worldXWait = worldX;
                    float worldYWait = worldY;
                    ApplyPush(data, i, dt, ref worldXWait, ref worldYWait);
                    ApplyLocalSeparation(data, opposingData, i, ref worldXWait, ref worldYWait);
                    data.NextX[i] = worldXWait;
                    data.NextY[i] = worldYWait;
                    return;
                }
                data.WaitingToRetarget[i] = false;
            }

            // A harvesting bot does not travel. The star must still be active and still overlap
            // the bot's rectangle; otherwise harvesting stops and a retarget wait of 0.25 to 1
            // second begins.
            if (data.IsHarvesting[i])
            {
                CancelInitialTurn(data, i);
                int starIdx = data.HarvestStarIndex[i];
                if (starIdx < 0 || !StarPool.GetActive(starIdx))
                {
                    data.IsHarvesting[i] = false;
                    data.HarvestStarIndex[i] = -1;
                    data.HasTarget[i] = false;
                    data.TargetStarIndex[i] = -1;
                    data.WaitingToRetarget[i] = true;
                    data.RetargetDelay[i] = RandomFloat(data, 0.25f, 1.0f);
                    data.IsMoving[i] = false;
                    CancelInitialTurn(data, i);

                    float worldXBot = worldX;
                    float worldYBot = worldY;
                    ApplyPush(data, i, dt, ref worldXBot, ref worldYBot);
                    ApplyLocalSeparation(data, opposingData, i, ref worldXBot, ref worldYBot);
                    data.NextX[i] = worldXBot;
                    data.NextY[i] = worldYBot;
                    return;
                }

                Vector3 starPos = StarPool.GetPosition(starIdx);
                int starW = StarPool.GetWidth(starIdx);
                int starH = StarPool.GetHeight(starIdx);

                FloatRect botBounds = new FloatRect(worldX, worldY, data.Width[i], data.Height[i]);
                FloatRect starBounds = new FloatRect(starPos.X, starPos.Y, starW, starH);

                // Overlap is tested between the bot's top-left rectangle and the star's rectangle
                // from StarPool. Losing contact, for example after a push, ends harvesting just as
                // a vanished star does.
                if (!botBounds.Intersects(starBounds))
                {
                    data.IsHarvesting[i] = false;
                    data.HarvestStarIndex[i] = -1;
                    data.HasTarget[i] = false;
                    data.TargetStarIndex[i] = -1;
                    data.WaitingToRetarget[i] = true;
                    data.RetargetDelay[i] = RandomFloat(data, 0.25f, 1.0f);
                    data.IsMoving[i] = false;
                    CancelInitialTurn(data, i);

                    float wRes = worldX;
                    float hRes = worldY;
                    ApplyPush(data, i, dt, ref wRes, ref hRes);
                    ApplyLocalSeparation(data, opposingData, i, ref wRes, ref hRes);
                    data.NextX[i] = wRes;
                    data.NextY[i] = hRes;
                    return;
                }

                float currentVeins = StarPool.GetResourceHP(starIdx);
                if (currentVeins > 0.0f)
                {
                    // Example: dt 0.016 offers 0.016 cargo. If the star holds only 0.01, or only
                    // 0.01 cargo space is free, just 0.01 is taken, so the star never goes
                    // negative and cargo never exceeds capacity.
                    float harvestThisFrame = HARVEST_RATE * dt;
                    if (harvestThisFrame > currentVeins) harvestThisFrame = currentVeins;

                    float spaceRemaining = data.StarCargoCapacity[i] - data.StarCargo[i];
                    if (harvestThisFrame > spaceRemaining) harvestThisFrame = spaceRemaining;

                    float newStarVeins = currentVeins - harvestThisFrame;
                    StarPool.SetResourceHP(starIdx, newStarVeins);
                    data.StarCargo[i] += harvestThisFrame;

                    // Depleting the star captures it for this bot's faction: faction byte 0 is
                    // passed as FriendlyBot and any other value as Bot.
                    if (newStarVeins <= 0.0f)
                    {
                        StarSystem.CaptureStarByIndex((byte)data.Faction == 0 ? "FriendlyBot" : "Bot", starIdx);
                        data.IsHarvesting[i] = false;
                        data.HarvestStarIndex[i] = -1;
                        data.HasTarget[i] = false;
                        data.TargetStarIndex[i] = -1;
                        data.IsMoving[i] = false;
                        CancelInitialTurn(data, i);
                    }

                    // A load completed this frame starts the return at once. When that option is
                    // on, this spot is recorded as the field to come back to.
                    if (data.StarCargo[i] >= data.StarCargoCapacity[i])
                    {
                        BeginCargoFullReturn(data, i, worldX, worldY);
                    }
                }

                // Whether or not anything was harvested, the bot stays in place apart from push
                // and separation.
                float wFinal = worldX;
                float hFinal = worldY;
                ApplyPush(data, i, dt, ref wFinal, ref hFinal);
                ApplyLocalSeparation(data, opposingData, i, ref wFinal, ref hFinal);
                data.NextX[i] = wFinal;
                data.NextY[i] = hFinal;
                return;
            }

            // A queued bot waits here until it is cleared to enter the driveway. A missing,
            // destroyed or non-refinery target sends it back to CargoFull if it still carries
            // cargo, otherwise to SeekingStars.
            if (data.HarvestState[i] == HarvesterState.WaitingForRefinery)
            {
                int buildingIndex = data.TargetBuildingIndex[i];
                if (buildingIndex < 0 || buildingIndex >= Core.BuildingsList.Count)
                {
                    data.HarvestState[i] = data.StarCargo[i] > 0.0f ? HarvesterState.CargoFull : HarvesterState.SeekingStars;
                    data.TargetBuildingIndex[i] = -1;
                    data.RefineryQueueRecheckTimer[i] = 0.0f;
                    data.RefinerySearchCooldown[i] = 0.0f;
                    data.IsMoving[i] = false;
                    CancelInitialTurn(data, i);

                    data.NextX[i] = worldX;
                    data.NextY[i] = worldY;
                    return;
                }

                Building building = Core.BuildingsList[buildingIndex];
                if (building == null || building.IsDestroyed || building.Purpose != BuildingPurpose.Refinery)
                {
                    data.HarvestState[i] = data.StarCargo[i] > 0.0f ? HarvesterState.CargoFull : HarvesterState.SeekingStars;
                    data.TargetBuildingIndex[i] = -1;
                    data.RefineryQueueRecheckTimer[i] = 0.0f;
                    data.RefinerySearchCooldown[i] = 0.0f;
                    data.IsMoving[i] = false;
                    CancelInitialTurn(data, i);

                    data.NextX[i] = worldX;
                    data.NextY[i] = worldY;
                    return;
                }

                Vector3 unloadPoint = building.ReturnPoint;
                // Distance is measured from the bot's centre to the refinery's return point.
                float centerWorldX = worldX + data.Width[i] * 0.5f;
                float centerWorldY = worldY + data.Height[i] * 0.5f;
                float dx = centerWorldX - unloadPoint.X;
                float dy = centerWorldY - unloadPoint.Y;
                float distanceSquared = dx * dx + dy * dy;

                // 25600 is 160 squared, so a queued bot closer than 160 to the return point
                // without driveway priority backs off 96 units straight away from that point. The
                // ReturningToRefinery branch drives that leg while HasReachedRefineryApproach
                // stays set, then puts the bot back into this waiting state.
                if (distanceSquared < 25600.0f && !HasRefineryDrivewayPriority(data, opposingData, i, buildingIndex))
                {
                    float distance = MathF.Sqrt(distanceSquared);
                    // A bot exactly on the return point has no away direction, so it backs off
                    // along +Y.
                    if (distance <= 0.0001f)
                    {
                        dx = 0.0f;
                        dy = 1.0f;
                        distance = 1.0f;
                    }

                    data.RefineryExitDirectionX[i] = dx / distance;
                    data.RefineryExitDirectionY[i] = dy / distance;
                    data.RefineryExitDistanceRemaining[i] = 96.0f;
                    data.HarvestState[i] = HarvesterState.ReturningToRefinery;
                    data.IsMoving[i] = true;
                    data.IsTurning[i] = true;
                    data.TurnStepAccumulator[i] = 0.0f;
                    data.NextX[i] = worldX;
                    data.NextY[i] = worldY;
                    return;
                }

                // Priority is checked again only when the recheck timer runs out. In between, the
                // bot stays put and rotates to face the return point.
                data.RefineryQueueRecheckTimer[i] -= dt;
                if (data.RefineryQueueRecheckTimer[i] > 0.0f)
                {
                    data.IsMoving[i] = false;
                    RotateQueuedCollectorTowardsRefinery(data, i, building, worldX, worldY, dt);
                    float waitingWorldX = worldX;
                    float waitingWorldY = worldY;
                    ApplyPush(data, i, dt, ref waitingWorldX, ref waitingWorldY);
                    ApplyLocalSeparation(data, opposingData, i, ref waitingWorldX, ref waitingWorldY);
                    data.NextX[i] = waitingWorldX;
                    data.NextY[i] = waitingWorldY;
                    return;
                }

                // Without priority, the next check is 1 to 3 seconds away, drawn at random, which
                // staggers re-checks across queued bots.
                if (!HasRefineryDrivewayPriority(data, opposingData, i, buildingIndex))
                {
                    data.RefineryQueueRecheckTimer[i] = RandomFloat(data, 1.0f, 3.0f);
                    data.IsMoving[i] = false;
                    RotateQueuedCollectorTowardsRefinery(data, i, building, worldX, worldY, dt);
                    float waitingWorldX = worldX;
                    float waitingWorldY = worldY;
                    ApplyPush(data, i, dt, ref waitingWorldX, ref waitingWorldY);
                    ApplyLocalSeparation(data, opposingData, i, ref waitingWorldX, ref waitingWorldY);
                    data.NextX[i] = waitingWorldX;
                    data.NextY[i] = waitingWorldY;
                    return;
                }

                // Priority granted. While the approach flag is set and no exit distance remains,
                // as the WAIT transition leaves them, ReturningToRefinery now drives to the return
                // point. The turn flag makes the bot face that point before moving.
                ReportTempDebugRefineryTransition(data, "RELEASE", i, worldX, worldY);
                data.HarvestState[i] = HarvesterState.ReturningToRefinery;
                data.RefineryQueueRecheckTimer[i] = 0.0f;
                data.IsMoving[i] = true;
                data.IsTurning[i] = true;
                data.TurnStepAccumulator[i] = 0.0f;
                data.NextX[i] = worldX;
                data.NextY[i] = worldY;
                return;
            }

            // Drives the bot along its exit direction until RefineryExitDistanceRemaining is used
            // up, then returns it to field work and releases the refinery's driveway.
            if (data.HarvestState[i] == HarvesterState.LeavingRefinery)
            {
                float remainingDistance = data.RefineryExitDistanceRemaining[i];
                if (remainingDistance <= 0.0f)
                {
                    // The ticket and refinery are read before the ticket field is cleared, because
                    // the driveway release below needs both.
                    int buildingIndex = data.TargetBuildingIndex[i];
                    long exitTicket = data.RefineryQueueTicket[i];
                    Refinery exitRefinery = null;
                    if (buildingIndex >= 0 && buildingIndex < Core.BuildingsList.Count)
                    {
                        exitRefinery =
                            Core.BuildingsList[buildingIndex] as Refinery;
                    }

                    data.RefineryExitDirectionX[i] = 0.0f;
                    data.RefineryExitDirectionY[i] = 0.0f;
                    data.RefineryExitDistanceRemaining[i] = 0.0f;
                    data.RefineryQueueRecheckTimer[i] = 0.0f;
                    data.RefineryQueueTicket[i] = 0;

                    // With a remembered field not yet reached, the bot heads back there, already
                    // moving and starting with a turn. Otherwise it seeks stars from where it is.
                    bool hasHarvestReturnPriority =
                        data.HasHarvestReturnLocation[i] &&
                        !data.HasReachedReturnField[i];
                    data.HarvestState[i] = hasHarvestReturnPriority ?
                        HarvesterState.ReturningToField :
                        HarvesterState.SeekingStars;
                    data.TargetBuildingIndex[i] = -1;
                    data.IsMoving[i] = hasHarvestReturnPriority;
                    data.RetargetTimer[i] = 0.0f;
                    data.FallbackTimer[i] = 0.0f;
                    CancelInitialTurn(data, i);
                    if (hasHarvestReturnPriority)
                    {
                        data.IsTurning[i] = true;
                        data.TurnStepAccumulator[i] = 0.0f;
                    }
                    // Releases the driveway this bot held, so IsRefineryDrivewayExitOccupied no
                    // longer finds it occupied.
                    if (exitRefinery != null && !exitRefinery.IsDestroyed)
                    {
                        exitRefinery.CompleteDrivewayExit(exitTicket);
                    }

                    // When this bot's ticket is the highest the refinery has issued,
                    // ResetQueueTickets is called on the refinery. A zero ticket never triggers
                    // this.
                    if (exitRefinery != null &&
                        !exitRefinery.IsDestroyed &&
                        exitTicket > 0 &&
                        exitTicket == exitRefinery.HighestIssuedQueueTicket)
                    {
                        exitRefinery.ResetQueueTickets();
                    }
                    data.NextX[i] = worldX;
                    data.NextY[i] = worldY;
                    return;
                }

                // The destination is recomputed each frame as remainingDistance ahead of the
                // current position, so progress is measured by how far the bot actually moved, not
                // by reaching a fixed point.
                float directionX = data.RefineryExitDirectionX[i];
                float directionY = data.RefineryExitDirectionY[i];
                float destinationX = worldX + directionX * remainingDistance;
                float destinationY = worldY + directionY * remainingDistance;
                float previousExitX = worldX;
                float previousExitY = worldY;
                MovementResult result = MoveTowardsDestination(
                    data,
                    opposingData,
                    i,
                    destinationX,
                    destinationY,
                    dt,
                    0.0001f,
                    true,
                    false);
                // Only a Moving result counts toward the leg: Turning and Blocked frames leave the
                // remaining distance unchanged, and Arrived ends the leg. Example: 96 remaining
                // and a 2.5-unit step leaves 93.5.
                float exitDeltaX = data.NextX[i] - previousExitX;
                float exitDeltaY = data.NextY[i] - previousExitY;
                float exitMoved = MathF.Sqrt(
                    exitDeltaX * exitDeltaX +
                    exitDeltaY * exitDeltaY);
                if (result == MovementResult.Moving && exitMoved > 0.0f)
                {
                    data.RefineryExitDistanceRemaining[i] = MathF.Max(
                        0.0f,
                        remainingDistance - exitMoved);
                }
                if (result == MovementResult.Arrived)
                {
                    data.RefineryExitDistanceRemaining[i] = 0.0f;
                }
                return;
            }

            // Returns to the field recorded when the cargo filled up. If that record is gone, the
            // bot drops to SeekingStars where it stands.
            if (data.HarvestState[i] == HarvesterState.ReturningToField)
            {
                if (!data.HasHarvestReturnLocation[i])
                {
                    data.HarvestState[i] = HarvesterState.SeekingStars;
                    data.IsMoving[i] = false;
                    CancelInitialTurn(data, i);
                    data.NextX[i] = worldX;
                    data.NextY[i] = worldY;
                    return;
                }

                // Arrival counts within 4 units of the recorded top-left position, and the player
                // blocks this route.
                MovementResult result = MoveTowardsDestination(
                    data,
                    opposingData,
                    i,
                    data.HarvestReturnX[i],
                    data.HarvestReturnY[i],
                    dt,
                    4.0f,
                    true,
                    true);

                // On arrival the record is cleared and HasReachedReturnField is set, which
                // re-enables star capture in Update's commit loop.
                if (result == MovementResult.Arrived)
                {
                    data.HasReachedReturnField[i] = true;
                    data.HarvestReturnX[i] = 0.0f;
                    data.HarvestReturnY[i] = 0.0f;
                    data.HasHarvestReturnLocation[i] = false;
                    data.HarvestState[i] = HarvesterState.SeekingStars;
                    data.IsMoving[i] = false;
                    data.RetargetTimer[i] = 0.0f;
                    data.FallbackTimer[i] = 0.0f;
                    CancelInitialTurn(data, i);
                }
                return;
            }

            // Unloading needs a live refinery at TargetBuildingIndex and the bot's centre within 4
            // units (16 squared) of its return point. Any failure clears harvest and target state
            // and falls back to CargoFull or SeekingStars, depending on remaining cargo.
            if (data.HarvestState[i] == HarvesterState.Unloading)
            {
                int buildingIndex = data.TargetBuildingIndex[i];
                if (buildingIndex < 0 || buildingIndex >= Core.BuildingsList.Count)
                {
                    data.HarvestState[i] = data.StarCargo[i] > 0.0f ? HarvesterState.CargoFull : HarvesterState.SeekingStars;
                    data.TargetBuildingIndex[i] = -1;
                    data.IsMoving[i] = false;
                    data.IsHarvesting[i] = false;
                    data.HarvestStarIndex[i] = -1;
                    data.HasTarget[i] = false;
                    data.TargetStarIndex[i] = -1;
                    data.WaitingToRetarget[i] = false;
                    data.RetargetDelay[i] = 0.0f;
                    data.RefinerySearchCooldown[i] = 0.0f;
                    CancelInitialTurn(data, i);

                    data.NextX[i] = worldX;
                    data.NextY[i] = worldY;
                    return;
                }

                Refinery refinery = Core.BuildingsList[buildingIndex] as Refinery;
                if (refinery == null || refinery.IsDestroyed)
                {
                    data.HarvestState[i] = data.StarCargo[i] > 0.0f ? HarvesterState.CargoFull : HarvesterState.SeekingStars;
                    data.TargetBuildingIndex[i] = -1;
                    data.IsMoving[i] = false;
                    data.IsHarvesting[i] = false;
                    data.HarvestStarIndex[i] = -1;
                    data.HasTarget[i] = false;
                    data.TargetStarIndex[i] = -1;
                    data.WaitingToRetarget[i] = false;
                    data.RetargetDelay[i] = 0.0f;
                    data.RefinerySearchCooldown[i] = 0.0f;
                    CancelInitialTurn(data, i);

                    data.NextX[i] = worldX;
                    data.NextY[i] = worldY;
                    return;
                }

                Vector3 unloadPoint = refinery.ReturnPoint;
                float dx = unloadPoint.X - (worldX + data.Width[i] * 0.5f);
                float dy = unloadPoint.Y - (worldY + data.Height[i] * 0.5f);
                if (dx * dx + dy * dy > 16.0f)
                {
                    data.HarvestState[i] = data.StarCargo[i] > 0.0f ? HarvesterState.CargoFull : HarvesterState.SeekingStars;
                    data.TargetBuildingIndex[i] = -1;
                    data.IsMoving[i] = false;
                    data.IsHarvesting[i] = false;
                    data.HarvestStarIndex[i] = -1;
                    data.HasTarget[i] = false;
                    data.TargetStarIndex[i] = -1;
                    data.WaitingToRetarget[i] = false;
                    data.RetargetDelay[i] = 0.0f;
                    data.RefinerySearchCooldown[i] = 0.0f;
                    CancelInitialTurn(data, i);

                    data.NextX[i] = worldX;
                    data.NextY[i] = worldY;
                    return;
                }

                // Example: dt 0.5 offers 1.0, capped by the cargo held. StoreStars returns how
                // much it accepted and only that amount leaves the cargo, so a refinery that takes
                // less keeps the bot unloading.
                float unloadThisFrame = UNLOAD_RATE * dt;
                if (unloadThisFrame > data.StarCargo[i]) unloadThisFrame = data.StarCargo[i];

                float stored = refinery.StoreStars(unloadThisFrame, data.Faction);
                data.StarCargo[i] -= stored;

                // Emptying the cargo opens the driveway exit under this bot's ticket and starts a
                // 96-unit LeavingRefinery leg.
                if (data.StarCargo[i] <= 0.0f)
                {
                    data.StarCargo[i] = 0.0f;
                    refinery.BeginDrivewayExit(data.RefineryQueueTicket[i]);
                    data.HarvestState[i] = HarvesterState.LeavingRefinery;
                    data.RefineryQueueRecheckTimer[i] = 0.0f;
                    float exitAngle;
                    const float MINIMUM_VERTICAL_COMPONENT_COS = 0.5f;
                    // Rejection sampling over 0 to PI: angles whose cosine is below 0.5 in
                    // magnitude are drawn again. The exit direction therefore lies within 60
                    // degrees of the X axis and its Y component is never negative; about two draws
                    // in three are accepted.
                    do
                    {
                        exitAngle = RandomFloat(data, 0.0f, MathF.PI);
                    }
                    while (MathF.Abs(MathF.Cos(exitAngle)) < MINIMUM_VERTICAL_COMPONENT_COS);

                    data.RefineryExitDirectionX[i] = MathF.Cos(exitAngle);
                    data.RefineryExitDirectionY[i] = MathF.Sin(exitAngle);
                    data.RefineryExitDistanceRemaining[i] = 96.0f;
                    data.IsMoving[i] = true;
                    data.RetargetTimer[i] = 0.0f;
                    data.FallbackTimer[i] = 0.0f;
                    data.WaitingToRetarget[i] = false;
                    data.RetargetDelay[i] = 0.0f;
                    CancelInitialTurn(data, i);

                    data.NextX[i] = worldX;
                    data.NextY[i] = worldY;
                    return;
                }

                // While unloading, the bot yields only to push; local separation is not applied,
                // so neighbouring bots do not nudge it off the return point.
                float workerPushX = worldX;
                float workerPushY = worldY;
                ApplyPush(data, i, dt, ref workerPushX, ref workerPushY);
                data.NextX[i] = workerPushX;
                data.NextY[i] = workerPushY;
                return;
            }

            // Covers three phases, chosen by HasReachedRefineryApproach and the exit distance:
            // driving to the centre of ArrivalBounds, driving a 96-unit leg away before queueing,
            // and driving to the return point to unload. A missing or destroyed refinery drops the
            // bot back to CargoFull and clears the approach and exit data.
            if (data.HarvestState[i] == HarvesterState.ReturningToRefinery)
            {
                int buildingIndex = data.TargetBuildingIndex[i];
                if (buildingIndex < 0 || buildingIndex >= Core.BuildingsList.Count)
                {
                    data.HarvestState[i] = HarvesterState.CargoFull;
                    data.TargetBuildingIndex[i] = -1;
                    data.HasReachedRefineryApproach[i] = false;
                    data.RefineryExitDirectionX[i] = 0.0f;
                    data.RefineryExitDirectionY[i] = 0.0f;
                    data.RefineryExitDistanceRemaining[i] = 0.0f;
                    data.IsMoving[i] = false;
                    CancelInitialTurn(data, i);
                    data.NextX[i] = worldX;
                    data.NextY[i] = worldY;
                    return;
                }

                Refinery refinery = Core.BuildingsList[buildingIndex] as Refinery;
                if (refinery == null || refinery.IsDestroyed)
                {
                    data.HarvestState[i] = HarvesterState.CargoFull;
                    data.TargetBuildingIndex[i] = -1;
                    data.HasReachedRefineryApproach[i] = false;
                    data.RefineryExitDirectionX[i] = 0.0f;
                    data.RefineryExitDirectionY[i] = 0.0f;
                    data.RefineryExitDistanceRemaining[i] = 0.0f;
                    data.IsMoving[i] = false;
                    CancelInitialTurn(data, i);
                    data.NextX[i] = worldX;
                    data.NextY[i] = worldY;
                    return;
                }

                // Exit-leg phase, measured the same way as LeavingRefinery. The bot returns early
                // while distance remains; once it is used up, it enters WaitingForRefinery with a
                // 1 to 3 second recheck.
                if (data.HasReachedRefineryApproach[i] &&
                    data.RefineryExitDistanceRemaining[i] > 0.0f)
                {
                    float remainingDistance =
                        data.RefineryExitDistanceRemaining[i];
                    float exitDirectionX = data.RefineryExitDirectionX[i];
                    float exitDirectionY = data.RefineryExitDirectionY[i];
                    float exitDestinationX = worldX + exitDirectionX * remainingDistance;
                    float exitDestinationY = worldY + exitDirectionY * remainingDistance;

                    float previousExitX = worldX;
                    float previousExitY = worldY;
                    MovementResult exitResult = MoveTowardsDestination(
                        data,
                        opposingData,
                        i,
                        exitDestinationX,
                        exitDestinationY,
                        dt,
                        0.0001f,
                        true,
                        false);
                    float exitDeltaX = data.NextX[i] - previousExitX;
                    float exitDeltaY = data.NextY[i] - previousExitY;
                    float exitMovedDistance = MathF.Sqrt(
                        exitDeltaX * exitDeltaX +
                        exitDeltaY * exitDeltaY);
                    if (exitResult == MovementResult.Moving && exitMovedDistance > 0.0f)
                    {
                        data.RefineryExitDistanceRemaining[i] = MathF.Max(
                            0.0f,
                            remainingDistance - exitMovedDistance);
                    }
                    if (exitResult == MovementResult.Arrived)
                    {
                        data.RefineryExitDistanceRemaining[i] = 0.0f;
                    }
                    if (data.RefineryExitDistanceRemaining[i] > 0.0f)
                    {
                        return;
                    }

                    data.RefineryExitDirectionX[i] = 0.0f;
                    data.RefineryExitDirectionY[i] = 0.0f;

                    ReportTempDebugRefineryTransition(data, "WAIT", i, data.NextX[i], data.NextY[i]);
                    data.HarvestState[i] = HarvesterState.WaitingForRefinery;
                    data.RefineryQueueRecheckTimer[i] = RandomFloat(data, 1.0f, 3.0f);
                    data.IsMoving[i] = false;
                    data.IsTurning[i] = true;
                    data.TurnStepAccumulator[i] = 0.0f;
                    data.NextX[i] = worldX;
                    data.NextY[i] = worldY;
                    return;
                }

                Vector3 unloadPoint = refinery.ReturnPoint;
                FloatRect arrivalBounds = refinery.ArrivalBounds;
                float centerWorldX = worldX + data.Width[i] * 0.5f;
                float centerWorldY = worldY + data.Height[i] * 0.5f;
                // Inclusive test of the bot's centre against the arrival rectangle.
                bool insideApproachRectangle =
                    centerWorldX >= arrivalBounds.Left &&
                    centerWorldX <= arrivalBounds.Right &&
                    centerWorldY >= arrivalBounds.Top &&
                    centerWorldY <= arrivalBounds.Bottom;

                // Entering the rectangle on the way in takes a queue ticket, only once because 0
                // means no ticket is held. It also arms a 96-unit exit leg in a random direction
                // with non-negative Y; the bot joins the queue only after that leg.
                if (!data.HasReachedRefineryApproach[i] && insideApproachRectangle)
                {
                    if (data.RefineryQueueTicket[i] == 0)
                    {
                        data.RefineryQueueTicket[i] = refinery.TakeQueueTicket();
                    }

                    data.HasReachedRefineryApproach[i] = true;
                    float exitAngle = RandomFloat(data, 0.0f, MathF.PI);
                    data.RefineryExitDirectionX[i] = MathF.Cos(exitAngle);
                    data.RefineryExitDirectionY[i] = MathF.Sin(exitAngle);
                    data.RefineryExitDistanceRemaining[i] = 96.0f;
                    ReportTempDebugRefineryTransition(data, "ARRIVAL", i, worldX, worldY);
                    data.IsMoving[i] = true;
                    data.IsTurning[i] = true;
                    data.TurnStepAccumulator[i] = 0.0f;
                    data.NextX[i] = worldX;
                    data.NextY[i] = worldY;
                    return;
                }

                float destinationX;
                float destinationY;
                // Before the approach, the target is the top-left position that centres the bot in
                // ArrivalBounds. After it, the target is the top-left position that centres the
                // bot on the return point.
                if (!data.HasReachedRefineryApproach[i])
                {
                    destinationX = arrivalBounds.Left +
                        (arrivalBounds.Width * 0.5f) -
                        data.Width[i] * 0.5f;
                    destinationY = arrivalBounds.Top +
                        (arrivalBounds.Height * 0.5f) -
                        data.Height[i] * 0.5f;
                }
                else
                {
                    destinationX = unloadPoint.X - data.Width[i] * 0.5f;
                    destinationY = unloadPoint.Y - data.Height[i] * 0.5f;
                }

                // Arrival counts within 4 units. Bots in refinery traffic skip the bot-versus-bot
                // checks in MoveTowardsDestination.
                MovementResult result = MoveTowardsDestination(
                    data,
                    opposingData,
                    i,
                    destinationX,
                    destinationY,
                    dt,
                    4.0f,
                    true,
                    false);

                // Reaching the rectangle's centre counts as reaching the approach when the
                // inclusive test above has not already fired, with the same ticket and exit-leg
                // setup.
                if (result == MovementResult.Arrived && !data.HasReachedRefineryApproach[i])
                {
                    if (data.RefineryQueueTicket[i] == 0)
                    {
                        data.RefineryQueueTicket[i] = refinery.TakeQueueTicket();
                    }
                    data.HasReachedRefineryApproach[i] = true;
                    float exitAngle = RandomFloat(data, 0.0f, MathF.PI);
                    data.RefineryExitDirectionX[i] = MathF.Cos(exitAngle);
                    data.RefineryExitDirectionY[i] = MathF.Sin(exitAngle);
                    data.RefineryExitDistanceRemaining[i] = 96.0f;
                    ReportTempDebugRefineryTransition(data, "ARRIVAL", i, worldX, worldY);
                    data.IsMoving[i] = true;
                    data.IsTurning[i] = true;
                    data.TurnStepAccumulator[i] = 0.0f;
                    data.NextX[i] = worldX;
                    data.NextY[i] = worldY;
                    return;
                }

                // With the approach already reached, arrival means the bot's centre is within 4
                // units of the return point, which is exactly what the Unloading branch requires
                // on the next frame.
                if (result == MovementResult.Arrived)
                {
                    ResetPathfinding(data, i);
                    data.HasReachedRefineryApproach[i] = false;
                    data.RefineryExitDirectionX[i] = 0.0f;
                    data.RefineryExitDirectionY[i] = 0.0f;
                    data.RefineryExitDistanceRemaining[i] = 0.0f;
                    ReportTempDebugRefineryTransition(data, "UNLOAD", i, worldX, worldY);
                    data.HarvestState[i] = HarvesterState.Unloading;
                    data.RefineryQueueRecheckTimer[i] = 0.0f;
                    data.IsMoving[i] = false;
                    CancelInitialTurn(data, i);
                }
                return;
            }

            // A star target that has gone inactive, or a negative index, starts a 0.25 to 1 second
            // retarget wait.
            if (data.HasTarget[i])
            {
                int targetStarIdx = data.TargetStarIndex[i];
                if (targetStarIdx < 0 || !StarPool.GetActive(targetStarIdx))
                {
                    data.WaitingToRetarget[i] = true;
                    data.RetargetDelay[i] = RandomFloat(data, 0.25f, 1.0f);
                    data.HasTarget[i] = false;
                    data.IsMoving[i] = false;
                    data.TargetStarIndex[i] = -1;
                    CancelInitialTurn(data, i);

                    float worldXStarGone = worldX;
                    float worldYStarGone = worldY;
                    ApplyPush(data, i, dt, ref worldXStarGone, ref worldYStarGone);
                    ApplyLocalSeparation(data, opposingData, i, ref worldXStarGone, ref worldYStarGone);
                    data.NextX[i] = worldXStarGone;
                    data.NextY[i] = worldYStarGone;
                    return;
                }
            }

            // A bot without move intent yields only to separation and push.
            if (!data.IsMoving[i])
            {
                float worldXIdle = worldX;
                float worldYIdle = worldY;
                ApplyLocalSeparation(data, opposingData, i, ref worldXIdle, ref worldYIdle);
                ApplyPush(data, i, dt, ref worldXIdle, ref worldYIdle);
                data.NextX[i] = worldXIdle;
                data.NextY[i] = worldYIdle;
                return;
            }

            // Move intent without a star target stops the bot.
            int targetIdx = data.TargetStarIndex[i];
            if (targetIdx < 0)
            {
                data.IsMoving[i] = false;
                CancelInitialTurn(data, i);
                float worldXCoasting = worldX;
                float worldYCoasting = worldY;
                ApplyPush(data, i, dt, ref worldXCoasting, ref worldYCoasting);
                ApplyLocalSeparation(data, opposingData, i, ref worldXCoasting, ref worldYCoasting);
                data.NextX[i] = worldXCoasting;
                data.NextY[i] = worldYCoasting;
                return;
            }

            Vector3 starPosition = StarPool.GetPosition(targetIdx);
            float targetWX = starPosition.X;
            float targetWY = starPosition.Y;

            // Drives toward the star's position, which the harvesting branch treats as the star
            // rectangle's top-left, with a near-zero arrival distance; the player blocks this
            // route.
            MovementResult moveResult = MoveTowardsDestination(
                data,
                opposingData,
                i,
                targetWX,
                targetWY,
                dt,
                0.0001f,
                true,
                true);

            // Arrival clears move intent; nothing in this method sets IsHarvesting.
            if (moveResult == MovementResult.Arrived)
            {
                data.IsMoving[i] = false;
                CancelInitialTurn(data, i);
            }
        }

        /// <summary>
        /// Computes one step toward a top-left destination, writes it to NextX/NextY and returns
        /// Arrived, Turning, Blocked or Moving. Inside arrivalDistance the bot stops. During a
        /// turn, or with too wide a facing gap, it stays put. Otherwise the scaled step is tested:
        /// a blocked step starts or advances pathfinding when allowLevel1Pathfinding is set and the
        /// faction has Level1 or higher, or else clears move intent. blockPlayer decides whether
        /// the player counts as an obstacle.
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
            bool blockPlayer)
        {
            float worldX = data.X[botId];
            float worldY = data.Y[botId];
            float deltaX = destinationX - worldX;
            float deltaY = destinationY - worldY;
            float distanceSquared = deltaX * deltaX + deltaY * deltaY;

            float arrivalDistanceSquared = arrivalDistance * arrivalDistance;
            if (distanceSquared <= arrivalDistanceSquared)
            {
                data.IsMoving[botId] = false;
                CancelInitialTurn(data, botId);
                float targetStopX = worldX;
                float targetStopY = worldY;
                // A stopped bot is pushed only in refinery states; outside them, push is skipped
                // on this path.
                if (AllowsRefineryPush(data, botId))
                {
                    ApplyPush(data, botId, dt, ref targetStopX, ref targetStopY);
                }
                data.NextX[botId] = targetStopX;
                data.NextY[botId] = targetStopY;
                return MovementResult.Arrived;
            }

            // Zero-length guard ahead of the 1/distance step below; it ends the move the same way
            // as arrival.
            if (distanceSquared <= 0.00000001f)
            {
                data.IsMoving[botId] = false;
                CancelInitialTurn(data, botId);
                float targetStopX = worldX;
                float targetStopY = worldY;
                if (AllowsRefineryPush(data, botId))
                {
                    ApplyPush(data, botId, dt, ref targetStopX, ref targetStopY);
                }
                data.NextX[botId] = targetStopX;
                data.NextY[botId] = targetStopY;
                return MovementResult.Arrived;
            }

            var entity = data.GetEntity(botId);
            // The desired facing is one of 32 frames, computed from the raw offset to the
            // destination.
            byte desiredFrame = SharedBotFacingSystem.CalculateDirectionFrame(deltaX, deltaY);

            // An explicit turn must finish before any distance is covered. During it, only push
            // moves the bot and the result is Turning.
            if (data.IsTurning[botId])
            {
                bool turnComplete = SharedBotFacingSystem.RotateTowardsFrame(
                    botId,
                    data.GetCount(),
                    entity,
                    desiredFrame,
                    dt,
                    data.RenderFrameIndex,
                    data.DesiredFrameIndex,
                    data.TurnStepAccumulator
                );

                if (!turnComplete)
                {
                    float turningWorldX = worldX;
                    float turningWorldY = worldY;
                    ApplyPush(data, botId, dt, ref turningWorldX, ref turningWorldY);
                    data.NextX[botId] = turningWorldX;
                    data.NextY[botId] = turningWorldY;
                    return MovementResult.Turning;
                }

                data.IsTurning[botId] = false;
            }

            // Even after an explicit turn, the remaining facing gap scales the speed. A gap above
            // TANK_PIVOT_THRESHOLD_FRAMES gives zero, and the bot pivots in place.
            float steeringMultiplier = GetTrackedSteeringMultiplier(
                data,
                botId,
                entity,
                deltaX,
                deltaY,
                dt
            );

            if (steeringMultiplier <= 0.0f)
            {
                float blockedWorldX = worldX;
                float blockedWorldY = worldY;
                if (AllowsRefineryPush(data, botId))
                {
                    ApplyPush(data, botId, dt, ref blockedWorldX, ref blockedWorldY);
                }
                data.NextX[botId] = blockedWorldX;
                data.NextY[botId] = blockedWorldY;
                return MovementResult.Turning;
            }

            float distance = MathF.Sqrt(distanceSquared);
            float invDist = 1.0f / distance;
            float botCenterX = worldX + data.Width[botId] * 0.5f;
            float botCenterY = worldY + data.Height[botId] * 0.5f;
            float terrainSpeedMultiplier = TerrainCollision.GetMovementSpeedMultiplierAtWorld(
                new Vector3(botCenterX, botCenterY, 0.0f)
            );
            // Slows the final approach: within 128 units, speed scales by distance/128 with a
            // floor of 0.15. Example: 64 away gives 0.5; 10 away gives 0.078, which is raised to
            // 0.15.
            float distanceAproachMul = 1.00f;

            if (distance < LEVEL2_INTENT_PROBE_DISTANCE)
            {
                distanceAproachMul = distance / LEVEL2_INTENT_PROBE_DISTANCE;
                if (distanceAproachMul < 0.15f) distanceAproachMul = 0.15f;
                
            }
            // The step never exceeds the remaining distance, so the bot cannot overshoot. Example:
            // speed 60, all multipliers 1 and dt 0.016 give a step of 0.96 units.
            float maxStepDistance = Math.Min(Settings.Current.Units.BaseMovementSpeed * 
                terrainSpeedMultiplier * steeringMultiplier * distanceAproachMul * dt, distance);
            float proposedWorldX = worldX + deltaX * invDist * maxStepDistance;
            float proposedWorldY = worldY + deltaY * invDist * maxStepDistance;

            // The proposed step is tested against world edges, impassable terrain, the
            // environment, the player when blockPlayer is set, and bots of both factions.
            bool blockedByWorldBounds =
                proposedWorldX < 0.0f ||
                proposedWorldY < 0.0f ||
                proposedWorldX + data.Width[botId] > TerrainSystem.WorldWidth ||
                proposedWorldY + data.Height[botId] > TerrainSystem.WorldHeight;

            FloatRect proposedBounds = CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                proposedWorldX,
                proposedWorldY,
                data.Width[botId],
                data.Height[botId]
            );

            bool intersectsImpassableTerrain =
                TerrainCollision.IntersectsImpassable(proposedBounds);

            bool intersectsEnvironment =
                CollisionSystem.CollisionSystem.IntersectsEnvironment(proposedBounds);

            bool intersectsPlayer =
                blockPlayer &&
                Core.Player1 != null &&
                proposedBounds.Intersects(Core.Player1.CollisionBounds);

            // Refinery traffic and any bot already pathfinding skip the bot-versus-bot tests, so
            // queue moves and detours are not stopped by other collectors. Local separation then
            // nudges them apart.
            bool preserveRefineryTraffic =
                data.HarvestState[botId] == HarvesterState.ReturningToRefinery ||
                data.HarvestState[botId] == HarvesterState.WaitingForRefinery ||
                data.HarvestState[botId] == HarvesterState.Unloading ||
                data.HarvestState[botId] == HarvesterState.LeavingRefinery ||
                data.IsLevel1Pathfinding[botId];

            bool intersectsSameFactionBot = !preserveRefineryTraffic &&
                IntersectsSameFactionBot(data, botId, proposedBounds, proposedWorldX, proposedWorldY);

            bool intersectsOpposingFactionBot = !preserveRefineryTraffic &&
                IntersectsOpposingFactionBot(opposingData, proposedBounds, proposedWorldX, proposedWorldY);

            // Any single hit rejects the whole step; the bot does not slide along the obstacle.
            if (blockedByWorldBounds ||
                intersectsImpassableTerrain ||
                intersectsEnvironment ||
                intersectsPlayer ||
                intersectsSameFactionBot ||
                intersectsOpposingFactionBot)
            {
                bool factionHasPathfinding =
                    GetFactionPathfindingLevel(data) >= Core.PathfindingLevel.Level1;

                // With pathfinding available, the blocked step starts or advances a detour, and
                // the runner sets move intent. Without it, the bot simply loses move intent.
                if (allowLevel1Pathfinding && factionHasPathfinding)
                {
                    BeginBlockedPathfinding(
                        data,
                        opposingData,
                        botId,
                        worldX,
                        worldY,
                        deltaX,
                        deltaY,
                        destinationX,
                        destinationY,
                        blockedByWorldBounds,
                        dt);
                }
                else
                {
                    data.IsMoving[botId] = false;
                }

                float blockedWorldX = worldX;
                float blockedWorldY = worldY;
                // Even when blocked, local separation and, in refinery states, push may still
                // shift the bot.
                ApplyLocalSeparation(
                    data,
                    opposingData,
                    botId,
                    ref blockedWorldX,
                    ref blockedWorldY);
                if (AllowsRefineryPush(data, botId))
                {
                    ApplyPush(data, botId, dt, ref blockedWorldX, ref blockedWorldY);
                }
                data.NextX[botId] = blockedWorldX;
                data.NextY[botId] = blockedWorldY;
                return MovementResult.Blocked;
            }

            // An accepted step is then adjusted by separation and push. These check only world
            // bounds and impassable terrain; the commit loop's building, mountain and wall
            // push-outs handle any overlap they create.
            ApplyLocalSeparation(
                data,
                opposingData,
                botId,
                ref proposedWorldX,
                ref proposedWorldY);

            ApplyPush(data, botId, dt, ref proposedWorldX, ref proposedWorldY);
            data.IsMoving[botId] = true;
            data.NextX[botId] = proposedWorldX;
            data.NextY[botId] = proposedWorldY;
            return MovementResult.Moving;
        }

        /// <summary>
        /// Tests the proposed rectangle against this faction's bots returned by the spatial query
        /// around the proposed position (third argument 1). It skips the bot itself and any id
        /// outside the arrays or without an entity; a null result counts as no contact.
        /// </summary>
        private static bool IntersectsSameFactionBot(
            CollectorMovementData data,
            int botId,
            FloatRect proposedBounds,
            float worldX,
            float worldY)
        {
            List<int> nearby = data.GetNearbySameFactionBots(worldX, worldY, 1);

            if (nearby == null)
            {
                return false;
            }

            int count = data.GetCount();
            for (int nIdx = 0; nIdx < nearby.Count; nIdx++)
            {
                int otherId = nearby[nIdx];
                if (otherId == botId || otherId < 0 || otherId >= count || data.GetEntity(otherId) == null)
                {
                    continue;
                }

                FloatRect otherBounds = CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                    data.X[otherId],
                    data.Y[otherId],
                    data.Width[otherId],
                    data.Height[otherId]
                );

                if (proposedBounds.Intersects(otherBounds))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same test against the other faction, using GetNearbySameFactionBots on opposingData,
        /// which queries that faction's own bots. No self check is needed, because these ids belong
        /// to the other data set.
        /// </summary>
        private static bool IntersectsOpposingFactionBot(
            CollectorMovementData opposingData,
            FloatRect proposedBounds,
            float worldX,
            float worldY)
        {
            List<int> nearby = opposingData.GetNearbySameFactionBots(worldX, worldY, 1);

            if (nearby == null)
            {
                return false;
            }

            int count = opposingData.GetCount();
            for (int nIdx = 0; nIdx < nearby.Count; nIdx++)
            {
                int otherId = nearby[nIdx];
                if (otherId < 0 || otherId >= count || opposingData.GetEntity(otherId) == null)
                {
                    continue;
                }

                FloatRect otherBounds = CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                    opposingData.X[otherId],
                    opposingData.Y[otherId],
                    opposingData.Width[otherId],
                    opposingData.Height[otherId]
                );

                if (proposedBounds.Intersects(otherBounds))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Pushes the bot's collision rectangle out of one obstacle along the axis of smaller
        /// overlap and reports whether they touched. Example: a 10-wide bot centred at 0 and a
        /// 20-wide obstacle centred at 12 overlap by (5+10)-12 = 3 in X; if the Y overlap is
        /// larger, the bot moves 3 to the left. Equal overlaps are resolved along Y.
        /// </summary>
        private static bool ResolveBotAgainstStaticRect(
            CollectorMovementData data,
            int botId,
            FloatRect obstacleRect,
            ref float renderX,
            ref float renderY)
        {
            FloatRect botRect = CollisionSystem.CollisionSystem.GetBotCollisionBounds(renderX, renderY, data.Width[botId], data.Height[botId]);
            if (!botRect.Intersects(obstacleRect))
            {
                return false;
            }

            float botCenterX = botRect.Left + botRect.Width * 0.5f;
            float botCenterY = botRect.Top + botRect.Height * 0.5f;
            float obstacleCenterX = obstacleRect.Left + obstacleRect.Width * 0.5f;
            float obstacleCenterY = obstacleRect.Top + obstacleRect.Height * 0.5f;

            float centerDeltaX = obstacleCenterX - botCenterX;
            float centerDeltaY = obstacleCenterY - botCenterY;

            float overlapX = (obstacleRect.Width * 0.5f + botRect.Width * 0.5f) - MathF.Abs(centerDeltaX);
            float overlapY = (obstacleRect.Height * 0.5f + botRect.Height * 0.5f) - MathF.Abs(centerDeltaY);

            if (overlapX < overlapY)
            {
                renderX += (centerDeltaX > 0.0f) ? -overlapX : overlapX;
            }
            else
            {
                renderY += (centerDeltaY > 0.0f) ? -overlapY : overlapY;
            }

            return true;
        }

        /// <summary>
        /// Turns a waiting bot in place toward the return point, leaving IsTurning set while the
        /// rotation is unfinished. A destroyed refinery, a bot already on the point or a missing
        /// entity cancels the turn instead.
        /// </summary>
        private static void RotateQueuedCollectorTowardsRefinery(
            CollectorMovementData data,
            int botId,
            Building refinery,
            float worldX,
            float worldY,
            float dt)
        {
            if (refinery == null || refinery.IsDestroyed)
            {
                CancelInitialTurn(data, botId);
                return;
            }

            float centerWorldX = worldX + data.Width[botId] * 0.5f;
            float centerWorldY = worldY + data.Height[botId] * 0.5f;
            Vector3 unloadPoint = refinery.ReturnPoint;
            float deltaX = unloadPoint.X - centerWorldX;
            float deltaY = unloadPoint.Y - centerWorldY;

            if (deltaX * deltaX + deltaY * deltaY <= 0.00000001f)
            {
                CancelInitialTurn(data, botId);
                return;
            }

            var entity = data.GetEntity(botId);
            if (entity == null)
            {
                CancelInitialTurn(data, botId);
                return;
            }

            byte desiredFrame = SharedBotFacingSystem.CalculateDirectionFrame(deltaX, deltaY);
            bool rotationFinished = SharedBotFacingSystem.RotateTowardsFrame(
                botId,
                data.GetCount(),
                entity,
                desiredFrame,
                dt,
                data.RenderFrameIndex,
                data.DesiredFrameIndex,
                data.TurnStepAccumulator);

            data.IsTurning[botId] = !rotationFinished;
            if (rotationFinished)
            {
                data.TurnStepAccumulator[botId] = 0.0f;
            }
        }

        /// <summary>
        /// True for the four refinery-traffic states. MoveTowardsDestination pushes a stopped or
        /// blocked bot only in these states, while a freely moving bot is always pushed.
        /// </summary>
        private static bool AllowsRefineryPush(CollectorMovementData data, int botId)
        {
            HarvesterState state = data.HarvestState[botId];
            return state == HarvesterState.ReturningToRefinery ||
                state == HarvesterState.WaitingForRefinery ||
                state == HarvesterState.Unloading ||
                state == HarvesterState.LeavingRefinery;
        }

        /// <summary>
        /// Validity check for push and separation nudges: the bot must lie fully inside the world
        /// and clear of impassable terrain. Environment objects and other bots are not checked
        /// here.
        /// </summary>
        private static bool IsExternalCorrectionPositionValid(CollectorMovementData data, int botId, float worldX, float worldY)
        {
            if (worldX < 0.0f ||
                worldY < 0.0f ||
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

            return !TerrainCollision.IntersectsImpassable(bounds);
        }

        /// <summary>
        /// Moves the bot by a fraction dt (at most 1) of the push still owed, and subtracts that
        /// fraction from the owed amount whether or not it was applied, so the remainder shrinks
        /// geometrically. Example: 10 owed and dt 0.1 moves 1 and leaves 9. The move is tried on
        /// both axes, then X alone, then Y alone. The push ends when PushTimeRemaining runs out,
        /// whatever is still owed.
        /// </summary>
        private static void ApplyPush(CollectorMovementData data, int botId, float dt, ref float worldX, ref float worldY)
        {
            if (!data.IsBeingPushed[botId] || data.PushTimeRemaining[botId] <= 0.0f)
            {
                return;
            }

            float pushT = dt / 1.0f;
            if (pushT > 1.0f) pushT = 1.0f;

            float moveX = data.PushDX[botId] * pushT;
            float moveY = data.PushDY[botId] * pushT;

            float appliedMoveX = 0.0f;
            float appliedMoveY = 0.0f;

            if (IsExternalCorrectionPositionValid(data, botId, worldX + moveX, worldY + moveY))
            {
                appliedMoveX = moveX;
                appliedMoveY = moveY;
            }
            else if (moveX != 0.0f && IsExternalCorrectionPositionValid(data, botId, worldX + moveX, worldY))
            {
                appliedMoveX = moveX;
            }
            else if (moveY != 0.0f && IsExternalCorrectionPositionValid(data, botId, worldX, worldY + moveY))
            {
                appliedMoveY = moveY;
            }

            worldX += appliedMoveX;
            worldY += appliedMoveY;

            if (appliedMoveX != 0.0f || appliedMoveY != 0.0f)
            {
                data.MovedByPlacementPush[botId] = true;
            }

            data.PushDX[botId] -= moveX;
            data.PushDY[botId] -= moveY;
            data.PushTimeRemaining[botId] -= dt;

            if (data.PushTimeRemaining[botId] <= 0.0f)
            {
                data.PushTimeRemaining[botId] = 0.0f;
                data.IsBeingPushed[botId] = false;
                data.PushFromPlacement[botId] = false;
            }
        }

        /// <summary>
        /// Applies same-faction separation first, then queries again around the possibly moved
        /// position and applies separation from the other faction.
        /// </summary>
        private static void ApplyLocalSeparation(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            ref float worldX,
            ref float worldY)
        {
            List<int> nearby = data.GetNearbySameFactionBots(worldX, worldY, 1);

            ApplyLocalSeparationFromFaction(data, data, botId, true, nearby, ref worldX, ref worldY);

            // Cross-faction active proximity detection only. No persistent blocker.
            List<int> nearbyEnemies = data.GetNearbyOpposingFactionBots(worldX, worldY, 1);
            ApplyLocalSeparationFromFaction(data, opposingData, botId, false, nearbyEnemies, ref worldX, ref worldY);
        }

        /// <summary>
        /// Nudges the bot one unit away from each listed neighbour whose top-left lies within 24
        /// units, one neighbour at a time, so two close neighbours give up to two units per frame,
        /// independent of dt. Each nudge is tried whole, then on X alone, then on Y alone, and
        /// skipped if none is valid. Distances use the position left by the previous nudge.
        /// </summary>
        private static void ApplyLocalSeparationFromFaction(
            CollectorMovementData data,
            CollectorMovementData otherData,
            int botId,
            bool sameFaction,
            List<int> nearby,
            ref float worldX,
            ref float worldY)
        {
            if (nearby == null || nearby.Count == 0)
            {
                return;
            }

            float qWX = worldX;
            float qWY = worldY;

            const float LOCAL_SEPARATION_DISTANCE = 24.0f;
            const float PLOCAL_SEPARATION_DISTANCE = LOCAL_SEPARATION_DISTANCE * LOCAL_SEPARATION_DISTANCE;
            const float LOCAL_SEPARATION_STRENGTH = 1f;

            int count = otherData.GetCount();
            for (int nIdx = 0; nIdx < nearby.Count; nIdx++)
            {
                int otherId = nearby[nIdx];

                // The self check applies only to the same faction; in the opposing data, the same
                // index is a different bot.
                if (sameFaction && otherId == botId)
                {
                    continue;
                }

                if (otherId < 0 || otherId >= count || otherData.GetEntity(otherId) == null)
                {
                    continue;
                }

                float otherWX = otherData.X[otherId];
                float otherWY = otherData.Y[otherId];

                float diffX = qWX - otherWX;
                float diffY = qWY - otherWY;
                float distanceSquared = diffX * diffX + diffY * diffY;

                if (distanceSquared >= PLOCAL_SEPARATION_DISTANCE)
                {
                    continue;
                }

                float targetX = worldX;
                float targetY = worldY;

                // Nearly coincident bots (within 0.5 units) have no usable away direction, so a
                // direction specific to the pair is used; the two bots receive it with opposite
                // signs.
                if (distanceSquared <= 0.25f)
                {
                    GetUniversalSymmetryBreakingDirection(
                        data,
                        otherData,
                        botId,
                        otherId,
                        out float breakDirX,
                        out float breakDirY
                    );

                    targetX += breakDirX * LOCAL_SEPARATION_STRENGTH;
                    targetY += breakDirY * LOCAL_SEPARATION_STRENGTH;
                }
                else
                {
                    // Unit vector away from the neighbour, times strength 1. Example: a neighbour
                    // 12 units to the left moves the bot 1 unit to the right.
                    float invDist = 1.0f / MathF.Sqrt(distanceSquared);

                    targetX += diffX * invDist * LOCAL_SEPARATION_STRENGTH;
                    targetY += diffY * invDist * LOCAL_SEPARATION_STRENGTH;
                }

                if (IsExternalCorrectionPositionValid(data, botId, targetX, targetY))
                {
                    worldX = targetX;
                    worldY = targetY;
                    data.MovedByLocalSeparation[botId] = true;
                }
                else if (targetX != worldX && IsExternalCorrectionPositionValid(data, botId, targetX, worldY))
                {
                    worldX = targetX;
                    data.MovedByLocalSeparation[botId] = true;
                }
                else if (targetY != worldY && IsExternalCorrectionPositionValid(data, botId, worldX, targetY))
                {
                    worldY = targetY;
                    data.MovedByLocalSeparation[botId] = true;
                }

                qWX = worldX;
                qWY = worldY;
            }
        }

        /// <summary>
        /// Derives a deterministic unit direction for a pair of bots that is the same whichever bot
        /// asks. Each key is a faction flag times 100000 plus the bot index; sorting the keys makes
        /// the hash independent of order, and the int products wrap in C#'s default unchecked
        /// context. The hash modulo 6283, times 0.001, gives an angle from 0 to 6.282 radians.
        /// </summary>
        private static void GetUniversalSymmetryBreakingDirection(
            CollectorMovementData data,
            CollectorMovementData otherData,
            int botId,
            int otherBotId,
            out float directionX,
            out float directionY)
        {
            int localFactionPriority = (byte)data.Faction == 0 ? 0 : 1;
            bool otherIsOpposing = (byte)otherData.Faction != 0;
            int otherFactionPriority = otherIsOpposing ? 1 : 0;

            int firstKey = (localFactionPriority * 100000) + botId;
            int secondKey = (otherFactionPriority * 100000) + otherBotId;

            int first = Math.Min(firstKey, secondKey);
            int second = Math.Max(firstKey, secondKey);

            uint hash = (uint)((first * 73856093) ^ (second * 19349663));
            float angle = (float)(hash % 6283u) * 0.001f;

            float baseX = MathF.Cos(angle);
            float baseY = MathF.Sin(angle);

            // The bot with the smaller key moves along the negated direction and its partner along
            // the direction itself, so the two separate.
            float sideSign = (firstKey < secondKey) ? -1.0f : 1.0f;

            directionX = baseX * sideSign;
            directionY = baseY * sideSign;
        }

        /// <summary>
        /// Releases a bot that has spent 5 seconds in an explicit turn without move intent while
        /// staying within 1 unit of where tracking began. Moving, pathfinding, refinery traffic or
        /// the end of the turn resets tracking, and drifting more than 1 unit restarts the clock
        /// from the new spot. On release it clears targets, refinery progress and pathfinding, sets
        /// CargoFull or SeekingStars by cargo and a 0.3 FallbackTimer, and returns true so the
        /// caller holds position.
        /// </summary>
        private static bool UpdateStationaryTurnWatchdog(
            CollectorMovementData data,
            int botId,
            float worldX,
            float worldY,
            float dt)
        {
            HarvesterState state = data.HarvestState[botId];
            bool harvesterRefineryTrafficMayTurn =
                state == HarvesterState.ReturningToRefinery ||
                state == HarvesterState.WaitingForRefinery ||
                state == HarvesterState.Unloading ||
                state == HarvesterState.LeavingRefinery;

            if (!data.IsTurning[botId] ||
                data.IsMoving[botId] ||
                data.IsLevel1Pathfinding[botId] ||
                harvesterRefineryTrafficMayTurn)
            {
                data.StuckTurnTracking[botId] = false;
                data.StuckTurnTime[botId] = 0.0f;
                return false;
            }

            // The first qualifying frame only records the anchor; time is counted from the next
            // frame.
            if (!data.StuckTurnTracking[botId])
            {
                data.StuckTurnTracking[botId] = true;
                data.StuckTurnAnchorX[botId] = worldX;
                data.StuckTurnAnchorY[botId] = worldY;
                data.StuckTurnTime[botId] = 0.0f;
                return false;
            }

            float deltaX = worldX - data.StuckTurnAnchorX[botId];
            float deltaY = worldY - data.StuckTurnAnchorY[botId];
            float movedSquared = deltaX * deltaX + deltaY * deltaY;
            const float STATIONARY_TURN_ALLOWED_MOVEMENT_SQUARED = 1.0f;

            if (movedSquared > STATIONARY_TURN_ALLOWED_MOVEMENT_SQUARED)
            {
                data.StuckTurnAnchorX[botId] = worldX;
                data.StuckTurnAnchorY[botId] = worldY;
                data.StuckTurnTime[botId] = 0.0f;
                return false;
            }

            data.StuckTurnTime[botId] += dt;
            const float STATIONARY_TURN_TIMEOUT = 5.0f;
            if (data.StuckTurnTime[botId] < STATIONARY_TURN_TIMEOUT)
            {
                return false;
            }

            const float STATIONARY_TURN_RELEASE_GRACE = 0.3f;
            data.IsHarvesting[botId] = false;
            data.HarvestStarIndex[botId] = -1;
            data.HasTarget[botId] = false;
            data.TargetStarIndex[botId] = -1;
            data.TargetBuildingIndex[botId] = -1;
            data.IsMoving[botId] = false;
            ResetPathfinding(data, botId);
            data.HasReachedRefineryApproach[botId] = false;
            data.RefineryQueueRecheckTimer[botId] = 0.0f;
            data.RefineryQueueTicket[botId] = 0;
            data.RefineryExitDirectionX[botId] = 0.0f;
            data.RefineryExitDirectionY[botId] = 0.0f;
            data.RefineryExitDistanceRemaining[botId] = 0.0f;
            data.WaitingToRetarget[botId] = false;
            data.RetargetDelay[botId] = 0.0f;
            data.RetargetTimer[botId] = 0.0f;
            data.FallbackTimer[botId] = STATIONARY_TURN_RELEASE_GRACE;
            CancelInitialTurn(data, botId);

            data.HarvestState[botId] =
                data.StarCargo[botId] >= data.StarCargoCapacity[botId] ?
                    HarvesterState.CargoFull :
                    HarvesterState.SeekingStars;

            data.StuckTurnTracking[botId] = false;
            data.StuckTurnTime[botId] = 0.0f;
            return true;
        }

        /// <summary>
        /// Watches bots in ReturningToRefinery with full cargo and no star target that have passed
        /// the approach and are not pathfinding. If such a bot stays within 4 units of its anchor
        /// for 3 seconds and its faction has Level1 pathfinding or better, a refinery detour starts
        /// and true is returned so the caller holds position this frame. Any frame outside these
        /// conditions clears the tracking.
        /// </summary>
        private static bool UpdateRefineryApproachDeadlockWatchdog(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            float worldX,
            float worldY,
            float dt)
        {
            int buildingIndex = data.TargetBuildingIndex[botId];
            bool hasTargetBuilding =
                buildingIndex >= 0 &&
                buildingIndex < Core.BuildingsList.Count;
            bool cargoIsFull = data.StarCargo[botId] >= data.StarCargoCapacity[botId];
            bool waitingAlongReturnPath =
                data.HarvestState[botId] ==
                HarvesterState.ReturningToRefinery &&
                cargoIsFull &&
                hasTargetBuilding &&
                data.TargetStarIndex[botId] == -1 &&
                data.HasReachedRefineryApproach[botId] &&
                !data.IsLevel1Pathfinding[botId];

            if (!waitingAlongReturnPath)
            {
                ResetRefineryApproachDeadlockWatchdog(data, botId);
                return false;
            }

            if (!data.RefineryApproachTracking[botId])
            {
                data.RefineryApproachTracking[botId] = true;
                data.RefineryApproachAnchorX[botId] = worldX;
                data.RefineryApproachAnchorY[botId] = worldY;
                data.RefineryApproachBlockedTime[botId] = 0.0f;
                return false;
            }

            float deltaX = worldX - data.RefineryApproachAnchorX[botId];
            float deltaY = worldY - data.RefineryApproachAnchorY[botId];
            float movedSquared = deltaX * deltaX + deltaY * deltaY;
            const float APPROACH_DEADLOCK_ALLOWED_MOVEMENT = 4.0f;
            const float APPROACH_DEADLOCK_ALLOWED_MOVEMENT_SQUARED =
                APPROACH_DEADLOCK_ALLOWED_MOVEMENT * APPROACH_DEADLOCK_ALLOWED_MOVEMENT;

            if (movedSquared > APPROACH_DEADLOCK_ALLOWED_MOVEMENT_SQUARED)
            {
                data.RefineryApproachAnchorX[botId] = worldX;
                data.RefineryApproachAnchorY[botId] = worldY;
                data.RefineryApproachBlockedTime[botId] = 0.0f;
                return false;
            }

            data.RefineryApproachBlockedTime[botId] += dt;
            const float APPROACH_DEADLOCK_TIMEOUT = 3.0f;
            if (data.RefineryApproachBlockedTime[botId] < APPROACH_DEADLOCK_TIMEOUT)
            {
                return false;
            }

            // Without pathfinding, the timer simply restarts and nothing else is done for the bot.
            if (GetFactionPathfindingLevel(data) < Core.PathfindingLevel.Level1)
            {
                ResetRefineryApproachDeadlockWatchdog(data, botId);
                return false;
            }

            BeginRefineryApproachDeadlockRecovery(
                data,
                opposingData,
                botId,
                worldX,
                worldY,
                dt);
            ResetRefineryApproachDeadlockWatchdog(data, botId);
            return true;
        }

        /// <summary>
        /// Starts a detour aimed at the top-left position that centres the bot on the refinery's
        /// return point. The intent direction runs from the bot's top-left to the return point and
        /// is normalised; a bot exactly on the point uses (0, -1). Nothing happens if the refinery
        /// has become invalid.
        /// </summary>
        private static void BeginRefineryApproachDeadlockRecovery(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            float worldX,
            float worldY,
            float dt)
        {
            int buildingIndex = data.TargetBuildingIndex[botId];
            if (buildingIndex < 0 || buildingIndex >= Core.BuildingsList.Count)
            {
                return;
            }

            Refinery refinery =
                Core.BuildingsList[buildingIndex] as Refinery;
            if (refinery == null || refinery.IsDestroyed)
            {
                return;
            }

            Vector3 unloadPoint = refinery.ReturnPoint;
            float directionToReturnX = unloadPoint.X - worldX;
            float directionToReturnY = unloadPoint.Y - worldY;
            float distanceSquared =
                directionToReturnX * directionToReturnX +
                directionToReturnY * directionToReturnY;
            if (distanceSquared <= 0.0001f)
            {
                directionToReturnX = 0.0f;
                directionToReturnY = -1.0f;
            }
            else
            {
                float inverseDistance =
                    1.0f / MathF.Sqrt(distanceSquared);
                directionToReturnX *= inverseDistance;
                directionToReturnY *= inverseDistance;
            }

            float targetX = unloadPoint.X -
                data.Width[botId] * 0.5f;
            float targetY = unloadPoint.Y -
                data.Height[botId] * 0.5f;

            BeginRefineryPathfinding(
                data,
                opposingData,
                botId,
                worldX,
                worldY,
                directionToReturnX,
                directionToReturnY,
                targetX,
                targetY,
                dt);
        }

        /// <summary>
        /// Clears tracking, so the next qualifying frame sets a fresh anchor.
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
        /// Switches a bot to CargoFull and clears star, retarget, approach, exit and ticket state.
        /// With Core.HarvestersReturnToPreviousField on, the given position is remembered as
        /// unreached so LeavingRefinery later sends the bot back. Otherwise the field is marked
        /// reached, which keeps star capture enabled in Update.
        /// </summary>
        private static void BeginCargoFullReturn(
            CollectorMovementData data,
            int botId,
            float worldX,
            float worldY)
        {
            if (Core.HarvestersReturnToPreviousField)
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
            data.HasReachedRefineryApproach[botId] = false;
            data.RefineryExitDirectionX[botId] = 0.0f;
            data.RefineryExitDirectionY[botId] = 0.0f;
            data.RefineryExitDistanceRemaining[botId] = 0.0f;
            data.RefineryQueueTicket[botId] = 0;
        }

        /// <summary>
        /// Forgets every bot's remembered field and marks it reached. Bots currently in
        /// ReturningToField stop and become SeekingStars; other states keep running. A null data
        /// set is ignored.
        /// </summary>
        public static void CancelAllHarvestReturnJourneys(CollectorMovementData data)
        {
            if (data == null)
            {
                return;
            }

            int count = data.GetCount();
            for (int botId = 0; botId < count; botId++)
            {
                data.HarvestReturnX[botId] = 0.0f;
                data.HarvestReturnY[botId] = 0.0f;
                data.HasHarvestReturnLocation[botId] = false;
                data.HasReachedReturnField[botId] = true;

                if (data.HarvestState[botId] == HarvesterState.ReturningToField)
                {
                    data.HarvestState[botId] = HarvesterState.SeekingStars;
                    data.IsMoving[botId] = false;
                    CancelInitialTurn(data, botId);
                }
            }
        }

        /// <summary>
        /// Compares top-left positions, which amounts to testing that the bot's centre lies within
        /// 4 units (16 squared) of the return point. Returns false when TargetBuildingIndex is not
        /// a live refinery.
        /// </summary>
        private static bool HasReachedRefineryUnloadPoint(
            CollectorMovementData data,
            int botId,
            float worldX,
            float worldY)
        {
            int buildingIndex = data.TargetBuildingIndex[botId];
            if (buildingIndex < 0 || buildingIndex >= Core.BuildingsList.Count)
            {
                return false;
            }

            Refinery refinery = Core.BuildingsList[buildingIndex] as Refinery;
            if (refinery == null || refinery.IsDestroyed)
            {
                return false;
            }

            Vector3 unloadPoint = refinery.ReturnPoint;
            float pointWorldX = unloadPoint.X - data.Width[botId] * 0.5f;
            float pointWorldY = unloadPoint.Y - data.Height[botId] * 0.5f;
            float pointDeltaX = pointWorldX - worldX;
            float pointDeltaY = pointWorldY - worldY;

            return pointDeltaX * pointDeltaX + pointDeltaY * pointDeltaY <= 16.0f;
        }

        /// <summary>
        /// Rotates the sprite one step toward the desired frame and maps the facing gap, measured
        /// before that step, to a speed factor. Up to 2 frames gives 1.0, up to 4 gives 0.7, up to
        /// 6 gives 0.35, and more gives 0 with IsTurning set. Whenever a sprite exists, move intent
        /// is set. A bot with no entity or no 32-direction sprite gets full speed.
        /// </summary>
        private static float GetTrackedSteeringMultiplier(
            CollectorMovementData data,
            int botId,
            BotEntityBase entity,
            float directionX,
            float directionY,
            float dt)
        {
            if (entity == null || entity.DirSprite32 == null)
            {
                return 1.0f;
            }

            byte desiredFrame = SharedBotFacingSystem.CalculateDirectionFrame(directionX, directionY);
            int frameDifference = GetCircularFrameDifference(
                data.RenderFrameIndex[botId],
                desiredFrame
            );

            // Rotate towards the desired frame; once closely lined up,
            // start driving normally.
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
                return 1.00f;
            }

            if (frameDifference <= 4)
            {
                return 0.70f;
            }

            return 0.35f;
        }

        /// <summary>
        /// Shortest distance around a ring of 32 frames; the +32 keeps the modulo operands
        /// non-negative for frames 0 to 31. Example: current 30 and desired 2 give forward 4 and
        /// backward 28, so 4.
        /// </summary>
        private static int GetCircularFrameDifference(int currentFrame, int desiredFrame)
        {
            int forward = (desiredFrame - currentFrame + 32) % 32;
            int backward = (currentFrame - desiredFrame + 32) % 32;
            return Math.Min(forward, backward);
        }

        /// <summary>
        /// True for a valid, live bot in one of the four refinery states. It decides whose tickets
        /// compete for a driveway.
        /// </summary>
        private static bool IsActiveRefineryTraffic(
            CollectorMovementData data,
            int botId)
        {
            if (botId < 0 || botId >= data.GetCount() || data.GetEntity(botId) == null)
            {
                return false;
            }

            HarvesterState state = data.HarvestState[botId];
            return state == HarvesterState.ReturningToRefinery ||
                state == HarvesterState.WaitingForRefinery ||
                state == HarvesterState.Unloading ||
                state == HarvesterState.LeavingRefinery;
        }

        /// <summary>
        /// A positive DrivewayExitTicket counts as occupied only while some bot of either faction
        /// is LeavingRefinery from this building with that exact ticket. If none is found, the
        /// stale record is cleared on the refinery and false is returned.
        /// </summary>
        private static bool IsRefineryDrivewayExitOccupied(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            Refinery refinery,
            int buildingIndex)
        {
            long exitTicket = refinery.DrivewayExitTicket;
            if (exitTicket <= 0)
            {
                return false;
            }

            int count = data.GetCount();
            for (int other = 0; other < count; other++)
            {
                if (data.GetEntity(other) != null &&
                    data.HarvestState[other] == HarvesterState.LeavingRefinery &&
                    data.TargetBuildingIndex[other] == buildingIndex &&
                    data.RefineryQueueTicket[other] == exitTicket)
                {
                    return true;
                }
            }

            int opposingCount = opposingData.GetCount();
            for (int other = 0; other < opposingCount; other++)
            {
                if (opposingData.GetEntity(other) != null &&
                    opposingData.HarvestState[other] ==
                        HarvesterState.LeavingRefinery &&
                    opposingData.TargetBuildingIndex[other] == buildingIndex &&
                    opposingData.RefineryQueueTicket[other] == exitTicket)
                {
                    return true;
                }
            }

            refinery.ClearStaleDrivewayExit();
            return false;
        }

        /// <summary>
        /// A bot may enter only if it holds a positive ticket, the refinery is live, no bot is
        /// still leaving its driveway, and its ticket is the smallest positive one among refinery
        /// traffic of both factions aimed at this building. Example: tickets 3, 5 and 7 give
        /// priority to 3 only. The scan includes the bot itself, so with no rivals it succeeds
        /// whenever the bot's own state counts as traffic.
        /// </summary>
        private static bool HasRefineryDrivewayPriority(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            int buildingIndex)
        {
            long myTicket = data.RefineryQueueTicket[botId];
            if (myTicket <= 0)
            {
                return false;
            }

            if (buildingIndex < 0 || buildingIndex >= Core.BuildingsList.Count)
            {
                return false;
            }

            Refinery refinery =
                Core.BuildingsList[buildingIndex] as Refinery;
            if (refinery == null || refinery.IsDestroyed)
            {
                return false;
            }

            if (IsRefineryDrivewayExitOccupied(
                data,
                opposingData,
                refinery,
                buildingIndex))
            {
                return false;
            }

            long earliestTicket = long.MaxValue;

            int count = data.GetCount();
            for (int other = 0; other < count; other++)
            {
                if (!IsActiveRefineryTraffic(data, other) ||
                    data.TargetBuildingIndex[other] != buildingIndex)
                {
                    continue;
                }

                long otherTicket = data.RefineryQueueTicket[other];
                if (otherTicket > 0 && otherTicket < earliestTicket)
                {
                    earliestTicket = otherTicket;
                }
            }

            int opposingCount = opposingData.GetCount();
            for (int other = 0; other < opposingCount; other++)
            {
                if (!IsActiveRefineryTraffic(opposingData, other) ||
                    opposingData.TargetBuildingIndex[other] != buildingIndex)
                {
                    continue;
                }

                long otherTicket = opposingData.RefineryQueueTicket[other];
                if (otherTicket > 0 && otherTicket < earliestTicket)
                {
                    earliestTicket = otherTicket;
                }
            }

            return myTicket == earliestTicket;
        }

        /// <summary>
        /// Ends any explicit turn and empties the turn-step accumulator, so the next turn starts
        /// from scratch.
        /// </summary>
        private static void CancelInitialTurn(CollectorMovementData data, int botId)
        {
            data.IsTurning[botId] = false;
            data.TurnStepAccumulator[botId] = 0.0f;
        }

        /// <summary>
        /// Uniform value from minimum up to, but not including, maximum, drawn from this data set's
        /// own Random sequence.
        /// </summary>
        private static float RandomFloat(CollectorMovementData data, float minimum, float maximum)
        {
            return (float)(data.Random.NextDouble() * (maximum - minimum) + minimum);
        }

        /// <summary>
        /// Writes one console line per refinery transition (ARRIVAL, WAIT, RELEASE, UNLOAD) with
        /// ticket, state and exit data. An invalid building prints default arrival bounds.
        /// </summary>
        private static void ReportTempDebugRefineryTransition(
            CollectorMovementData data,
            string transition,
            int botId,
            float worldX,
            float worldY)
        {
            int buildingIndex = data.TargetBuildingIndex[botId];
            Refinery refinery = buildingIndex >= 0 &&
                buildingIndex < Core.BuildingsList.Count ?
                Core.BuildingsList[buildingIndex] as Refinery :
                null;
            FloatRect arrivalBounds = refinery != null ?
                refinery.ArrivalBounds : default;

            Console.WriteLine(
                $"REFINERY {transition} {data.DebugPrefix}{botId}: " +
                $"Position=({worldX:F1},{worldY:F1}); " +
                $"Building={buildingIndex}; " +
                $"Ticket={data.RefineryQueueTicket[botId]}; " +
                $"State={data.HarvestState[botId]}; " +
                $"ApproachReached={data.HasReachedRefineryApproach[botId]}; " +
                $"ArrivalBounds=({arrivalBounds.Left:F1},{arrivalBounds.Top:F1},{arrivalBounds.Width:F1},{arrivalBounds.Height:F1}); " +
                $"ExitDirection=({data.RefineryExitDirectionX[botId]:F2},{data.RefineryExitDirectionY[botId]:F2}); " +
                $"ExitRemaining={data.RefineryExitDistanceRemaining[botId]:F1}");
        }

        /// <summary>
        /// Accumulates dt and opens a report at most once per second of accumulated time. The timer
        /// resets to zero rather than dropping by one, so any overshoot is lost.
        /// </summary>
        private static bool PrepareTempDebugBotStateReport(
            CollectorMovementData data,
            float dt,
            int botCount)
        {
            data.BotStateDebugTimer += dt;
            if (data.BotStateDebugTimer < 1.0f)
            {
                return false;
            }

            data.BotStateDebugTimer = 0.0f;
            Console.WriteLine($"{data.DebugName} BOT STATE REPORT BEGIN - Count={botCount}");
            return true;
        }

        /// <summary>
        /// Prints one line per bot on report frames. The activity label is chosen in priority
        /// order: harvesting, then each refinery or return state, then turning, then moving or
        /// idle. Return trips are marked Stuck when the committed position moved by no more than
        /// 0.001 units.
        /// </summary>
        private static void ReportTempDebugBotState(
            CollectorMovementData data,
            int botId,
            float oldX,
            float oldY,
            float finalX,
            float finalY,
            bool reportThisFrame)
        {
            if (!reportThisFrame)
            {
                return;
            }

            float deltaX = finalX - oldX;
            float deltaY = finalY - oldY;
            bool actuallyMoved = deltaX * deltaX + deltaY * deltaY > 0.000001f;
            bool movedByLocalSeparation = data.MovedByLocalSeparation[botId];
            bool movedByPlacementPush = data.MovedByPlacementPush[botId];
            bool pushedByAnything = movedByLocalSeparation || movedByPlacementPush;

            string activity;
            if (data.IsHarvesting[botId])
            {
                activity = "Harvesting";
            }
            else if (data.HarvestState[botId] == HarvesterState.ReturningToRefinery)
            {
                activity = actuallyMoved ? "ReturningToRefinery" : "StuckReturningToRefinery";
            }
            else if (data.HarvestState[botId] == HarvesterState.WaitingForRefinery)
            {
                activity = "WaitingForRefinery";
            }
            else if (data.HarvestState[botId] == HarvesterState.Unloading)
            {
                activity = "Unloading";
            }
            else if (data.HarvestState[botId] == HarvesterState.LeavingRefinery)
            {
                activity = "LeavingRefinery";
            }
            else if (data.HarvestState[botId] == HarvesterState.ReturningToField)
            {
                activity = actuallyMoved ? "ReturningToField" : "StuckReturningToField";
            }
            else if (data.IsTurning[botId])
            {
                activity = "Turning";
            }
            else if (actuallyMoved)
            {
                activity = "Moving";
            }
            else
            {
                activity = "Idle";
            }

            Console.WriteLine(
                $"{data.DebugPrefix}{botId}: " +
                $"Activity={activity}; " +
                $"State={data.HarvestState[botId]}; " +
                $"Position=({finalX:F1},{finalY:F1}); " +
                $"ActualMoved={actuallyMoved}; " +
                $"Delta=({deltaX:F3},{deltaY:F3}); " +
                $"MoveIntent={data.IsMoving[botId]}; " +
                $"Turning={data.IsTurning[botId]}; " +
                $"Frame={data.RenderFrameIndex[botId]}; " +
                $"Level1={data.IsLevel1Pathfinding[botId]}; " +
                $"Level1Attempt={data.Level1PathAttempt[botId]}; " +
                $"Level1Direction=({data.Level1PathDirectionX[botId]:F0},{data.Level1PathDirectionY[botId]:F0}); " +
                $"Level1Remaining={data.Level1PathDistanceRemaining[botId]:F1}; " +
                $"Level2={data.IsLevel2Pathfinding[botId]}; " +
                $"BoundarySide={data.Level2BoundarySide[botId]}; " +
                $"Level3={data.IsLevel3Pathfinding[botId]}; " +
                $"Level4={data.IsLevel4Pathfinding[botId]}; " +
                $"Level4RotationOffset={data.Level4RotationOffset[botId]}; " +
                $"PushedByAnything={pushedByAnything}; " +
                $"LocalSeparation={movedByLocalSeparation}; " +
                $"PlacementPushMoved={movedByPlacementPush}; " +
                $"BeingPushed={data.IsBeingPushed[botId]}; " +
                $"PlacementPush={data.PushFromPlacement[botId]}; " +
                $"PushRemaining={data.PushTimeRemaining[botId]:F2}; " +
                $"Cargo={data.StarCargo[botId]:F2}/{data.StarCargoCapacity[botId]:F2}; " +
                $"TargetStar={data.TargetStarIndex[botId]}; " +
                $"TargetBuilding={data.TargetBuildingIndex[botId]}; " +
                $"QueueTicket={data.RefineryQueueTicket[botId]}; " +
                $"QueueRecheck={data.RefineryQueueRecheckTimer[botId]:F2}; " +
                $"ExitRemaining={data.RefineryExitDistanceRemaining[botId]:F1}; " +
                $"RetargetWait={data.WaitingToRetarget[botId]}");
        }

        /// <summary>
        /// Closes the report that PrepareTempDebugBotStateReport began on the same frame.
        /// </summary>
        private static void CompleteTempDebugBotStateReport(
            CollectorMovementData data,
            bool reportThisFrame)
        {
            if (!reportThisFrame)
            {
                return;
            }

            Console.WriteLine(data.DebugName + " BOT STATE REPORT END");
        }

        /// <summary>
        /// IsLevel1Pathfinding is the master flag: each level's start sets it together with every
        /// lower level flag, so the highest flag set picks the runner. Returns true whenever a
        /// detour is active, so UpdateBotFull skips its state logic for this frame. NextX/NextY are
        /// then written by the dash, or keep the value Update seeded.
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
            {
                return false;
            }

            if (data.IsLevel4Pathfinding[botId])
            {
                RunLevel4Pathfinding(
                    data,
                    opposingData,
                    botId,
                    PathfindingEvent.Update,
                    worldX,
                    worldY,
                    0.0f,
                    0.0f,
                    data.Level4TargetX[botId],
                    data.Level4TargetY[botId],
                    false,
                    dt);
                return true;
            }

            if (data.IsLevel3Pathfinding[botId])
            {
                RunLevel3Pathfinding(
                    data,
                    opposingData,
                    botId,
                    PathfindingEvent.Update,
                    worldX,
                    worldY,
                    0.0f,
                    0.0f,
                    data.Level3TargetX[botId],
                    data.Level3TargetY[botId],
                    false,
                    dt);
                return true;
            }

            if (data.IsLevel2Pathfinding[botId])
            {
                RunLevel2Pathfinding(
                    data,
                    opposingData,
                    botId,
                    PathfindingEvent.Update,
                    worldX,
                    worldY,
                    0.0f,
                    0.0f,
                    false,
                    dt);
                return true;
            }

            RunLevel1Pathfinding(
                data,
                opposingData,
                botId,
                PathfindingEvent.Update,
                worldX,
                worldY,
                0.0f,
                0.0f,
                dt);
            return true;
        }

        /// <summary>
        /// Drives one frame of the current leg. The destination is recomputed as remainingDistance
        /// ahead along the leg's eight-way direction, and on a Moving result the remaining distance
        /// drops by the distance actually moved. A blocked step, when the faction still has
        /// pathfinding, reaches BeginBlockedPathfinding inside MoveTowardsDestination, which sees
        /// the active level flags and sends Blocked to the same runner.
        /// </summary>
        private static void ExecutePathfindingDash(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            float worldX,
            float worldY,
            float dt,
            float remainingDistance)
        {
            float destinationX = worldX +
                data.Level1PathDirectionX[botId] * remainingDistance;
            float destinationY = worldY +
                data.Level1PathDirectionY[botId] * remainingDistance;
            MovementResult result = MoveTowardsDestination(
                data,
                opposingData,
                botId,
                destinationX,
                destinationY,
                dt,
                0.0001f,
                true,
                true);
            float deltaX = data.NextX[botId] - worldX;
            float deltaY = data.NextY[botId] - worldY;
            float moved = MathF.Sqrt(deltaX * deltaX + deltaY * deltaY);
            if (result == MovementResult.Moving && moved > 0.0f)
            {
                data.Level1PathDistanceRemaining[botId] = MathF.Max(
                    0.0f,
                    remainingDistance - moved);
            }
            if (result == MovementResult.Arrived)
            {
                data.Level1PathDistanceRemaining[botId] = 0.0f;
            }
        }

        /// <summary>
        /// Ends a detour. A bot that has reached the return point switches to Unloading first, then
        /// all pathfinding state is cleared. Bots with a star target, or on a refinery or field
        /// trip, get move intent back and start with an explicit turn; the bot holds position this
        /// frame.
        /// </summary>
        private static void CompletePathfinding(
            CollectorMovementData data,
            int botId,
            float worldX,
            float worldY)
        {
            if (HasReachedRefineryUnloadPoint(data, botId, worldX, worldY))
            {
                data.HarvestState[botId] = HarvesterState.Unloading;
                data.RefineryQueueRecheckTimer[botId] = 0.0f;
                data.IsMoving[botId] = false;
                CancelInitialTurn(data, botId);
            }

            ResetPathfinding(data, botId);
            bool hasHarvestTarget = data.HasTarget[botId] &&
                data.TargetStarIndex[botId] >= 0;
            bool returningToRefinery =
                data.HarvestState[botId] == HarvesterState.ReturningToRefinery;
            bool leavingRefinery =
                data.HarvestState[botId] == HarvesterState.LeavingRefinery;
            bool returningToField =
                data.HarvestState[botId] == HarvesterState.ReturningToField;
            data.IsMoving[botId] = hasHarvestTarget ||
                returningToRefinery ||
                leavingRefinery ||
                returningToField;
            data.IsTurning[botId] = data.IsMoving[botId];
            data.TurnStepAccumulator[botId] = 0.0f;
            data.NextX[botId] = worldX;
            data.NextY[botId] = worldY;
        }

        /// <summary>
        /// Sends a blocked step to the highest level that is either already active on the bot or
        /// allowed for the faction. An already active runner gets Blocked; otherwise that level
        /// starts fresh with StartBlocked. A faction level above the bot's active level therefore
        /// restarts the detour at the higher level.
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
            Core.PathfindingLevel factionLevel = GetFactionPathfindingLevel(data);
            if (data.IsLevel4Pathfinding[botId] || factionLevel >= Core.PathfindingLevel.Level4)
            {
                PathfindingEvent pathfindingEvent = data.IsLevel4Pathfinding[botId] ?
                    PathfindingEvent.Blocked : PathfindingEvent.StartBlocked;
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
                return;
            }

            if (data.IsLevel3Pathfinding[botId] ||
                factionLevel == Core.PathfindingLevel.Level3)
            {
                PathfindingEvent pathfindingEvent = data.IsLevel3Pathfinding[botId] ?
                    PathfindingEvent.Blocked : PathfindingEvent.StartBlocked;
                RunLevel3Pathfinding(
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
                return;
            }

            if (data.IsLevel2Pathfinding[botId] ||
                factionLevel == Core.PathfindingLevel.Level2)
            {
                PathfindingEvent pathfindingEvent = data.IsLevel2Pathfinding[botId] ?
                    PathfindingEvent.Blocked : PathfindingEvent.StartBlocked;
                RunLevel2Pathfinding(
                    data,
                    opposingData,
                    botId,
                    pathfindingEvent,
                    worldX,
                    worldY,
                    intentDirectionX,
                    intentDirectionY,
                    blockedByWorldBounds,
                    dt);
                return;
            }

            if (data.IsLevel1Pathfinding[botId] ||
                factionLevel == Core.PathfindingLevel.Level1)
            {
                PathfindingEvent pathfindingEvent = data.IsLevel1Pathfinding[botId] ?
                    PathfindingEvent.Blocked : PathfindingEvent.StartBlocked;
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
                return;
            }

            // Reached only when no level is active and the faction level is below Level1.
            data.IsMoving[botId] = false;
        }

        /// <summary>
        /// Simplest detour. A fresh block turns 90 degrees to a random side and dashes 60 to 160
        /// units. A further block picks any of the seven other directions and dashes again. After
        /// the first dash the bot turns by -45, 0 or +45 degrees and dashes 40 to 160 units; after
        /// the second dash the detour ends. Start and Blocked events only set up the leg and a
        /// turn; later Update calls do the moving.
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
                byte baseDirection = DirectionVectorToEightWay(
                    intentDirectionX,
                    intentDirectionY);
                // A turnChoice of ±2 on the eight-way ring is a 90-degree turn. Example: base 0
                // (+X) with +2 gives 2 (+Y); with -2 it gives (0-2+8)&7 = 6 (-Y).
                int turnChoice = data.Random.Next(0, 2) == 0 ? -2 : 2;
                byte firstTurnDirection = (byte)((baseDirection + turnChoice + 8) & 7);

                ResetPathfinding(data, botId);
                data.Level1PathBaseDirection[botId] = baseDirection;
                data.IsLevel1Pathfinding[botId] = true;
                SetPathfindingDirection(data, botId, firstTurnDirection);
                data.Level1PathDash[botId] = 1;
                data.Level1PathDistanceRemaining[botId] = RandomFloat(
                    data,
                    60.0f,
                    LEVEL1_PATH_DISTANCE_MAX);
                data.IsMoving[botId] = false;
                data.IsTurning[botId] = true;
                data.TurnStepAccumulator[botId] = 0.0f;
                return;
            }

            if (pathfindingEvent == PathfindingEvent.Blocked)
            {
                byte currentDirection = data.Level1PathCurrentDirection[botId];
                // Next(0, 7) returns 0 to 6; raising draws at or above the current direction by
                // one skips it, giving a uniform choice among the other seven. Example: with
                // current 3, a draw of 3 becomes 4 and a draw of 6 becomes 7.
                byte otherDirection = (byte)data.Random.Next(0, 7);
                if (otherDirection >= currentDirection)
                {
                    otherDirection++;
                }

                // The attempt counter wraps from 7 back to 0.
                data.Level1PathAttempt[botId] = (byte)((data.Level1PathAttempt[botId] + 1) & 7);
                SetPathfindingDirection(data, botId, otherDirection);
                data.Level1PathDistanceRemaining[botId] = RandomFloat(
                    data,
                    60.0f,
                    LEVEL1_PATH_DISTANCE_MAX);
                data.IsMoving[botId] = false;
                data.IsTurning[botId] = true;
                data.TurnStepAccumulator[botId] = 0.0f;
                return;
            }

            float remainingDistance = data.Level1PathDistanceRemaining[botId];
            if (remainingDistance > 0.0f)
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

            // The second dash is skipped when the bot is unloading or already at the return point,
            // which ends the detour there.
            if (data.Level1PathDash[botId] == 1 &&
                data.HarvestState[botId] != HarvesterState.Unloading &&
                !HasReachedRefineryUnloadPoint(data, botId, worldX, worldY))
            {
                byte currentDirection = data.Level1PathCurrentDirection[botId];
                // Next(-1, 2) yields -1, 0 or 1, a turn of at most 45 degrees.
                int turnChoice = data.Random.Next(-1, 2);
                byte newDirection = (byte)((currentDirection + turnChoice + 8) & 7);

                SetPathfindingDirection(data, botId, newDirection);
                data.Level1PathDash[botId] = 2;
                data.Level1PathDistanceRemaining[botId] = RandomFloat(
                    data,
                    LEVEL1_PATH_DISTANCE_MIN,
                    LEVEL1_PATH_DISTANCE_MAX);
                data.IsMoving[botId] = false;
                data.IsTurning[botId] = true;
                data.TurnStepAccumulator[botId] = 0.0f;
                return;
            }

            CompletePathfinding(data, botId, worldX, worldY);
        }

        /// <summary>
        /// Follows an obstacle's boundary on one randomly chosen side. A start turns 90 degrees
        /// toward that side. A block by the world edge flips the side and turns 90 degrees the
        /// other way, and any other block turns 45 degrees toward the side. After each pair of
        /// dashes the original blocked direction is probed; the detour ends only when that
        /// direction is open for 128 units or the bot is at the refinery.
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
            bool blockedByWorldBounds,
            float dt)
        {
            if (pathfindingEvent == PathfindingEvent.StartBlocked ||
                pathfindingEvent == PathfindingEvent.StartRefinery)
            {
                byte baseDirection = DirectionVectorToEightWay(
                    intentDirectionX,
                    intentDirectionY);
                sbyte boundarySide = data.Random.Next(0, 2) == 0 ?
                    (sbyte)-1 : (sbyte)1;
                byte pathDirection = (byte)((baseDirection +
                    boundarySide * 2 + 8) & 7);

                ResetPathfinding(data, botId);
                data.Level1PathBaseDirection[botId] = baseDirection;
                data.IsLevel1Pathfinding[botId] = true;
                data.IsLevel2Pathfinding[botId] = true;
                data.Level2BoundarySide[botId] = boundarySide;
                SetPathfindingDirection(data, botId, pathDirection);
                data.Level1PathDash[botId] = 1;
                data.Level1PathDistanceRemaining[botId] = RandomFloat(
                    data,
                    60.0f,
                    LEVEL1_PATH_DISTANCE_MAX);
                data.IsMoving[botId] = false;
                data.IsTurning[botId] = true;
                data.TurnStepAccumulator[botId] = 0.0f;
                return;
            }

            if (pathfindingEvent == PathfindingEvent.Blocked && blockedByWorldBounds)
            {
                // Example: side +1 and current direction 2 become side -1 and direction (2-2+8)&7
                // = 0.
                data.Level2BoundarySide[botId] = (sbyte)(-data.Level2BoundarySide[botId]);
                byte reversedPathDirection = (byte)((data.Level1PathCurrentDirection[botId] +
                    data.Level2BoundarySide[botId] * 2 + 8) & 7);
                SetPathfindingDirection(data, botId, reversedPathDirection);
                data.Level1PathDash[botId] = 1;
                data.Level1PathDistanceRemaining[botId] = RandomFloat(
                    data,
                    60.0f,
                    LEVEL1_PATH_DISTANCE_MAX);
                data.IsMoving[botId] = false;
                data.IsTurning[botId] = true;
                data.TurnStepAccumulator[botId] = 0.0f;
                return;
            }

            if (pathfindingEvent == PathfindingEvent.Blocked)
            {
                // Turns one eighth of a circle toward the kept side; for example, direction 0 with
                // side -1 becomes 7.
                int sideOffset = data.Level2BoundarySide[botId];
                byte pathDirection = (byte)((data.Level1PathCurrentDirection[botId] +
                    sideOffset + 8) & 7);
                data.Level1PathAttempt[botId] = (byte)((data.Level1PathAttempt[botId] + 1) & 7);
                SetPathfindingDirection(data, botId, pathDirection);
                data.Level1PathDash[botId] = 1;
                data.Level1PathDistanceRemaining[botId] = RandomFloat(
                    data,
                    60.0f,
                    LEVEL1_PATH_DISTANCE_MAX);
                data.IsMoving[botId] = false;
                data.IsTurning[botId] = true;
                data.TurnStepAccumulator[botId] = 0.0f;
                return;
            }

            float remainingDistance = data.Level1PathDistanceRemaining[botId];
            if (remainingDistance > 0.0f)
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

            if (data.HarvestState[botId] == HarvesterState.Unloading ||
                HasReachedRefineryUnloadPoint(data, botId, worldX, worldY))
            {
                CompletePathfinding(data, botId, worldX, worldY);
                return;
            }

            // The second dash keeps the current direction; only its length is drawn again.
            if (data.Level1PathDash[botId] == 1)
            {
                data.Level1PathDash[botId] = 2;
                data.Level1PathDistanceRemaining[botId] = RandomFloat(
                    data,
                    LEVEL1_PATH_DISTANCE_MIN,
                    LEVEL1_PATH_DISTANCE_MAX);
                data.IsMoving[botId] = false;
                data.IsTurning[botId] = true;
                data.TurnStepAccumulator[botId] = 0.0f;
                return;
            }

            // A closed original direction starts another pair of dashes along the same heading.
            if (!IsLevel2OriginalIntentOpen(data, botId, worldX, worldY))
            {
                data.Level1PathDash[botId] = 1;
                data.Level1PathDistanceRemaining[botId] = RandomFloat(
                    data,
                    LEVEL1_PATH_DISTANCE_MIN,
                    LEVEL1_PATH_DISTANCE_MAX);
                data.IsMoving[botId] = false;
                data.IsTurning[botId] = true;
                data.TurnStepAccumulator[botId] = 0.0f;
                return;
            }

            CompletePathfinding(data, botId, worldX, worldY);
        }

        /// <summary>
        /// Like Level 2, but aimed at a stored target point instead of a fixed base direction,
        /// recomputing the eight-way direction to the target at start and at each check. A block by
        /// the world edge heads straight along the target direction instead of turning toward the
        /// side. After a pair of dashes the line to the target is probed for 128 units: if it is
        /// open the detour ends, otherwise it restarts 90 degrees off the target direction on the
        /// kept side.
        /// </summary>
        private static void RunLevel3Pathfinding(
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
            if (pathfindingEvent == PathfindingEvent.StartBlocked ||
                pathfindingEvent == PathfindingEvent.StartRefinery)
            {
                float targetDirectionX = targetX - worldX;
                float targetDirectionY = targetY - worldY;
                byte baseDirection = DirectionVectorToEightWay(
                    targetDirectionX,
                    targetDirectionY);
                sbyte boundarySide = data.Random.Next(0, 2) == 0 ?
                    (sbyte)-1 : (sbyte)1;
                byte pathDirection = (byte)((baseDirection + boundarySide * 2 + 8) & 7);

                ResetPathfinding(data, botId);
                data.Level1PathBaseDirection[botId] = baseDirection;
                data.IsLevel1Pathfinding[botId] = true;
                data.IsLevel2Pathfinding[botId] = true;
                data.IsLevel3Pathfinding[botId] = true;
                data.Level2BoundarySide[botId] = boundarySide;
                data.Level3TargetX[botId] = targetX;
                data.Level3TargetY[botId] = targetY;
                SetPathfindingDirection(data, botId, pathDirection);
                data.Level1PathDash[botId] = 1;
                data.Level1PathDistanceRemaining[botId] = RandomFloat(
                    data,
                    60.0f,
                    LEVEL1_PATH_DISTANCE_MAX);
                data.IsMoving[botId] = false;
                data.IsTurning[botId] = true;
                data.TurnStepAccumulator[botId] = 0.0f;
                return;
            }

            if (pathfindingEvent == PathfindingEvent.Blocked)
            {
                float currentDirectionX = data.Level3TargetX[botId] - worldX;
                float currentDirectionY = data.Level3TargetY[botId] - worldY;
                // Already at the target, so the detour simply ends.
                if (currentDirectionX * currentDirectionX +
                    currentDirectionY * currentDirectionY <= 0.00000001f)
                {
                    CompletePathfinding(data, botId, worldX, worldY);
                    return;
                }

                byte baseDirection = DirectionVectorToEightWay(
                    currentDirectionX,
                    currentDirectionY);
                byte pathDirection;
                sbyte sideOffset = data.Level2BoundarySide[botId];
                pathDirection = (byte)((data.Level1PathCurrentDirection[botId] +
                    sideOffset + 8) & 7);
                if (blockedByWorldBounds)
                {
                    pathDirection = baseDirection;
                }

                data.Level1PathBaseDirection[botId] = baseDirection;
                data.Level1PathAttempt[botId] = (byte)((data.Level1PathAttempt[botId] + 1) & 7);
                SetPathfindingDirection(data, botId, pathDirection);
                data.Level1PathDash[botId] = 1;
                data.Level1PathDistanceRemaining[botId] = RandomFloat(
                    data,
                    60.0f,
                    LEVEL1_PATH_DISTANCE_MAX);
                data.IsMoving[botId] = false;
                data.IsTurning[botId] = true;
                data.TurnStepAccumulator[botId] = 0.0f;
                return;
            }

            float remainingDistance = data.Level1PathDistanceRemaining[botId];
            if (remainingDistance > 0.0f)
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

            if (data.HarvestState[botId] == HarvesterState.Unloading ||
                HasReachedRefineryUnloadPoint(data, botId, worldX, worldY))
            {
                CompletePathfinding(data, botId, worldX, worldY);
                return;
            }

            if (data.Level1PathDash[botId] == 1)
            {
                data.Level1PathDash[botId] = 2;
                data.Level1PathDistanceRemaining[botId] = RandomFloat(
                    data,
                    LEVEL1_PATH_DISTANCE_MIN,
                    LEVEL1_PATH_DISTANCE_MAX);
                data.IsMoving[botId] = false;
                data.IsTurning[botId] = true;
                data.TurnStepAccumulator[botId] = 0.0f;
                return;
            }

            float deltaX = data.Level3TargetX[botId] - worldX;
            float deltaY = data.Level3TargetY[botId] - worldY;
            float distanceSquared = deltaX * deltaX + deltaY * deltaY;
            if (distanceSquared <= 0.00000001f)
            {
                CompletePathfinding(data, botId, worldX, worldY);
                return;
            }

            float inverseDistance = 1.0f / MathF.Sqrt(distanceSquared);
            float directionX = deltaX * inverseDistance;
            float directionY = deltaY * inverseDistance;
            bool targetIntentIsOpen = true;
            // 32 probes, 4 units apart up to 128, test bot-sized rectangles against world edges,
            // impassable terrain, the environment and the player; other bots are not probed.
            for (float probeDistance = 4.0f;
                probeDistance <= LEVEL2_INTENT_PROBE_DISTANCE;
                probeDistance += 4.0f)
            {
                float probeWorldX = worldX + directionX * probeDistance;
                float probeWorldY = worldY + directionY * probeDistance;

                if (probeWorldX < 0.0f ||
                    probeWorldY < 0.0f ||
                    probeWorldX + data.Width[botId] > TerrainSystem.WorldWidth ||
                    probeWorldY + data.Height[botId] > TerrainSystem.WorldHeight)
                {
                    targetIntentIsOpen = false;
                    break;
                }

                FloatRect probeBounds = CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                    probeWorldX,
                    probeWorldY,
                    data.Width[botId],
                    data.Height[botId]);

                if (TerrainCollision.IntersectsImpassable(probeBounds) ||
                    CollisionSystem.CollisionSystem.IntersectsEnvironment(probeBounds) ||
                    (Core.Player1 != null &&
                        probeBounds.Intersects(Core.Player1.CollisionBounds)))
                {
                    targetIntentIsOpen = false;
                    break;
                }
            }

            if (targetIntentIsOpen)
            {
                CompletePathfinding(data, botId, worldX, worldY);
                return;
            }

            byte currentTargetDirection = DirectionVectorToEightWay(
                deltaX,
                deltaY);
            // Example: target direction 0 with kept side +1 resumes along direction 2.
            sbyte retainedSideOffset = data.Level2BoundarySide[botId];
            byte resumedDirection = (byte)((currentTargetDirection +
                retainedSideOffset * 2 + 8) & 7);

            data.Level1PathBaseDirection[botId] = currentTargetDirection;
            SetPathfindingDirection(data, botId, resumedDirection);
            data.Level1PathDash[botId] = 1;
            data.Level1PathDistanceRemaining[botId] = RandomFloat(
                data,
                LEVEL1_PATH_DISTANCE_MIN,
                LEVEL1_PATH_DISTANCE_MAX);
            data.IsMoving[botId] = false;
            data.IsTurning[botId] = true;
            data.TurnStepAccumulator[botId] = 0.0f;
        }

        /// <summary>
        /// Same structure as Level 3, with its own stored target. A start always rotates 2 steps
        /// (90 degrees) toward the random side and stores that offset. Each block adds one to
        /// Level4RotationOffset, while the turn taken is still one step toward the side. When the
        /// probe toward the target fails, the bot keeps its current heading for another pair of
        /// dashes instead of aiming off the target again.
        /// </summary>
        private static void RunLevel4Pathfinding(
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
            if (pathfindingEvent == PathfindingEvent.StartBlocked ||
                pathfindingEvent == PathfindingEvent.StartRefinery)
            {
                float targetDirectionX = targetX - worldX;
                float targetDirectionY = targetY - worldY;
                byte baseDirection = DirectionVectorToEightWay(
                    targetDirectionX,
                    targetDirectionY);
                sbyte boundarySide = data.Random.Next(0, 2) == 0 ?
                    (sbyte)-1 : (sbyte)1;
                byte rotationOffset = 2;
                byte pathDirection = (byte)((baseDirection +
                    boundarySide * rotationOffset + 8) & 7);

                ResetPathfinding(data, botId);
                data.Level1PathBaseDirection[botId] = baseDirection;
                data.IsLevel1Pathfinding[botId] = true;
                data.IsLevel2Pathfinding[botId] = true;
                data.IsLevel3Pathfinding[botId] = true;
                data.IsLevel4Pathfinding[botId] = true;
                data.Level2BoundarySide[botId] = boundarySide;
                data.Level4TargetX[botId] = targetX;
                data.Level4TargetY[botId] = targetY;
                data.Level4RotationOffset[botId] = rotationOffset;
                SetPathfindingDirection(data, botId, pathDirection);
                data.Level1PathDash[botId] = 1;
                data.Level1PathDistanceRemaining[botId] = RandomFloat(
                    data,
                    60.0f,
                    LEVEL1_PATH_DISTANCE_MAX);
                data.IsMoving[botId] = false;
                data.IsTurning[botId] = true;
                data.TurnStepAccumulator[botId] = 0.0f;
                return;
            }

            if (pathfindingEvent == PathfindingEvent.Blocked)
            {
                float currentDirectionX = data.Level4TargetX[botId] - worldX;
                float currentDirectionY = data.Level4TargetY[botId] - worldY;
                if (currentDirectionX * currentDirectionX +
                    currentDirectionY * currentDirectionY <= 0.00000001f)
                {
                    CompletePathfinding(data, botId, worldX, worldY);
                    return;
                }

                byte baseDirection = DirectionVectorToEightWay(
                    currentDirectionX,
                    currentDirectionY);
                byte pathDirection;
                sbyte sideOffset = data.Level2BoundarySide[botId];
                pathDirection = (byte)((data.Level1PathCurrentDirection[botId] +
                    sideOffset + 8) & 7);
                if (blockedByWorldBounds)
                {
                    pathDirection = baseDirection;
                }

                data.Level1PathBaseDirection[botId] = baseDirection;
                data.Level1PathAttempt[botId] = (byte)((data.Level1PathAttempt[botId] + 1) & 7);
                // Saturating increment, so the byte stops at 255 instead of wrapping.
                if (data.Level4RotationOffset[botId] < 255)
                {
                    data.Level4RotationOffset[botId]++;
                }

                SetPathfindingDirection(data, botId, pathDirection);
                data.Level1PathDash[botId] = 1;
                data.Level1PathDistanceRemaining[botId] = RandomFloat(
                    data,
                    60.0f,
                    LEVEL1_PATH_DISTANCE_MAX);
                data.IsMoving[botId] = false;
                data.IsTurning[botId] = true;
                data.TurnStepAccumulator[botId] = 0.0f;
                return;
            }

            float remainingDistance = data.Level1PathDistanceRemaining[botId];
            if (remainingDistance > 0.0f)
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

            if (data.HarvestState[botId] == HarvesterState.Unloading ||
                HasReachedRefineryUnloadPoint(data, botId, worldX, worldY))
            {
                CompletePathfinding(data, botId, worldX, worldY);
                return;
            }

            if (data.Level1PathDash[botId] == 1)
            {
                data.Level1PathDash[botId] = 2;
                data.Level1PathDistanceRemaining[botId] = RandomFloat(
                    data,
                    LEVEL1_PATH_DISTANCE_MIN,
                    LEVEL1_PATH_DISTANCE_MAX);
                data.IsMoving[botId] = false;
                data.IsTurning[botId] = true;
                data.TurnStepAccumulator[botId] = 0.0f;
                return;
            }

            float deltaX = data.Level4TargetX[botId] - worldX;
            float deltaY = data.Level4TargetY[botId] - worldY;
            float distanceSquared = deltaX * deltaX + deltaY * deltaY;
            if (distanceSquared <= 0.00000001f)
            {
                CompletePathfinding(data, botId, worldX, worldY);
                return;
            }

            float inverseDistance = 1.0f / MathF.Sqrt(distanceSquared);
            float directionX = deltaX * inverseDistance;
            float directionY = deltaY * inverseDistance;
            bool targetIntentIsOpen = true;
            for (float probeDistance = 4.0f;
                probeDistance <= LEVEL2_INTENT_PROBE_DISTANCE;
                probeDistance += 4.0f)
            {
                float probeWorldX = worldX + directionX * probeDistance;
                float probeWorldY = worldY + directionY * probeDistance;

                if (probeWorldX < 0.0f ||
                    probeWorldY < 0.0f ||
                    probeWorldX + data.Width[botId] > TerrainSystem.WorldWidth ||
                    probeWorldY + data.Height[botId] > TerrainSystem.WorldHeight)
                {
                    targetIntentIsOpen = false;
                    break;
                }

                FloatRect probeBounds = CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                    probeWorldX,
                    probeWorldY,
                    data.Width[botId],
                    data.Height[botId]);

                if (TerrainCollision.IntersectsImpassable(probeBounds) ||
                    CollisionSystem.CollisionSystem.IntersectsEnvironment(probeBounds) ||
                    (Core.Player1 != null &&
                        probeBounds.Intersects(Core.Player1.CollisionBounds)))
                {
                    targetIntentIsOpen = false;
                    break;
                }
            }

            if (targetIntentIsOpen)
            {
                CompletePathfinding(data, botId, worldX, worldY);
                return;
            }

            byte currentTargetDirection = DirectionVectorToEightWay(
                deltaX,
                deltaY);
            // Only the base direction is refreshed; the leg direction stays as it was.
            byte resumedDirection = data.Level1PathCurrentDirection[botId];
            data.Level1PathBaseDirection[botId] = currentTargetDirection;
            SetPathfindingDirection(data, botId, resumedDirection);
            data.Level1PathDash[botId] = 1;
            data.Level1PathDistanceRemaining[botId] = RandomFloat(
                data,
                LEVEL1_PATH_DISTANCE_MIN,
                LEVEL1_PATH_DISTANCE_MAX);
            data.IsMoving[botId] = false;
            data.IsTurning[botId] = true;
            data.TurnStepAccumulator[botId] = 0.0f;
        }

        /// <summary>
        /// Starts a detour toward a refinery target. Levels 2 to 4 start their runners with
        /// StartRefinery; Level 2 uses only the intent direction, Levels 3 and 4 the target. At
        /// Level 1 the intent is rotated 60 to 120 degrees to a random side, snapped to eight
        /// directions and driven for 120 to 200 units as a second dash, so the detour ends after
        /// that single leg.
        /// </summary>
        private static void BeginRefineryPathfinding(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            int botId,
            float worldX,
            float worldY,
            float intentDirectionX,
            float intentDirectionY,
            float targetX,
            float targetY,
            float dt)
        {
            Core.PathfindingLevel factionLevel = GetFactionPathfindingLevel(data);
            if (factionLevel >= Core.PathfindingLevel.Level4)
            {
                RunLevel4Pathfinding(
                    data,
                    opposingData,
                    botId,
                    PathfindingEvent.StartRefinery,
                    worldX,
                    worldY,
                    intentDirectionX,
                    intentDirectionY,
                    targetX,
                    targetY,
                    false,
                    dt);
                return;
            }

            if (factionLevel == Core.PathfindingLevel.Level3)
            {
                RunLevel3Pathfinding(
                    data,
                    opposingData,
                    botId,
                    PathfindingEvent.StartRefinery,
                    worldX,
                    worldY,
                    intentDirectionX,
                    intentDirectionY,
                    targetX,
                    targetY,
                    false,
                    dt);
                return;
            }

            if (factionLevel == Core.PathfindingLevel.Level2)
            {
                RunLevel2Pathfinding(
                    data,
                    opposingData,
                    botId,
                    PathfindingEvent.StartRefinery,
                    worldX,
                    worldY,
                    intentDirectionX,
                    intentDirectionY,
                    false,
                    dt);
                return;
            }

            ResetPathfinding(data, botId);

            float turnSign = data.Random.Next(0, 2) == 0 ? -1.0f : 1.0f;
            float turnAngle =
                RandomFloat(
                    data,
                    MathF.PI / 3.0f,
                    MathF.PI * 2.0f / 3.0f) * turnSign;

            // Standard 2D rotation of the intent vector by turnAngle.
            float turnedDirectionX =
                intentDirectionX * MathF.Cos(turnAngle) -
                intentDirectionY * MathF.Sin(turnAngle);

            float turnedDirectionY =
                intentDirectionX * MathF.Sin(turnAngle) +
                intentDirectionY * MathF.Cos(turnAngle);

            data.Level1PathBaseDirection[botId] =
                DirectionVectorToEightWay(
                    intentDirectionX,
                    intentDirectionY);
            data.IsLevel1Pathfinding[botId] = true;

            SetPathfindingDirection(
                data,
                botId,
                DirectionVectorToEightWay(
                    turnedDirectionX,
                    turnedDirectionY));

            data.Level1PathDash[botId] = 2;
            data.Level1PathDistanceRemaining[botId] = RandomFloat(
                data,
                120.0f,
                200.0f);
            data.IsMoving[botId] = false;
            data.IsTurning[botId] = true;
            data.TurnStepAccumulator[botId] = 0.0f;
        }

        /// <summary>
        /// Stores the eight-way index masked to 0 to 7 and caches its unit vector for
        /// ExecutePathfindingDash.
        /// </summary>
        private static void SetPathfindingDirection(
            CollectorMovementData data,
            int botId,
            byte direction)
        {
            data.Level1PathCurrentDirection[botId] = (byte)(direction & 7);
            GetEightWayDirection(
                direction,
                out data.Level1PathDirectionX[botId],
                out data.Level1PathDirectionY[botId]);
        }

        /// <summary>
        /// Probes the stored base direction with 32 bot-sized rectangles, 4 units apart up to 128.
        /// Any world-edge, impassable-terrain, environment or player hit means the direction is
        /// closed; other bots do not count.
        /// </summary>
        private static bool IsLevel2OriginalIntentOpen(
            CollectorMovementData data,
            int botId,
            float worldX,
            float worldY)
        {
            float directionX;
            float directionY;
            GetEightWayDirection(
                data.Level1PathBaseDirection[botId],
                out directionX,
                out directionY);

            for (float probeDistance = 4.0f;
                probeDistance <= LEVEL2_INTENT_PROBE_DISTANCE;
                probeDistance += 4.0f)
            {
                float probeWorldX = worldX + directionX * probeDistance;
                float probeWorldY = worldY + directionY * probeDistance;

                if (probeWorldX < 0.0f ||
                    probeWorldY < 0.0f ||
                    probeWorldX + data.Width[botId] > TerrainSystem.WorldWidth ||
                    probeWorldY + data.Height[botId] > TerrainSystem.WorldHeight)
                {
                    return false;
                }

                FloatRect probeBounds = CollisionSystem.CollisionSystem.GetBotCollisionBounds(
                    probeWorldX,
                    probeWorldY,
                    data.Width[botId],
                    data.Height[botId]);

                if (TerrainCollision.IntersectsImpassable(probeBounds))
                {
                    return false;
                }

                if (CollisionSystem.CollisionSystem.IntersectsEnvironment(probeBounds))
                {
                    return false;
                }

                if (Core.Player1 != null && probeBounds.Intersects(Core.Player1.CollisionBounds))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Clears every level flag and all leg, side, target and offset fields for one bot. Each
        /// start path calls it first, so no stale field carries into a new detour.
        /// </summary>
        public static void ResetPathfinding(CollectorMovementData data, int botId)
        {
            data.IsLevel1Pathfinding[botId] = false;
            data.Level1PathDistanceRemaining[botId] = 0.0f;
            data.Level1PathDirectionX[botId] = 0.0f;
            data.Level1PathDirectionY[botId] = 0.0f;
            data.Level1PathAttempt[botId] = 0;
            data.Level1PathBaseDirection[botId] = 0;
            data.Level1PathCurrentDirection[botId] = 0;
            data.Level1PathDash[botId] = 0;
            data.IsLevel2Pathfinding[botId] = false;
            data.Level2BoundarySide[botId] = 0;
            data.IsLevel3Pathfinding[botId] = false;
            data.Level3TargetX[botId] = 0.0f;
            data.Level3TargetY[botId] = 0.0f;
            data.IsLevel4Pathfinding[botId] = false;
            data.Level4TargetX[botId] = 0.0f;
            data.Level4TargetY[botId] = 0.0f;
            data.Level4RotationOffset[botId] = 0;
        }

        /// <summary>
        /// Index 0 is +X and each step turns 45 degrees toward +Y: 2 is +Y, 4 is -X and 6 is -Y.
        /// Odd indices are diagonals with components of 1/sqrt(2). Only the low three bits are
        /// used, so 7 and 15 both reach the default case.
        /// </summary>
        private static void GetEightWayDirection(
            byte direction,
            out float directionX,
            out float directionY)
        {
            switch (direction & 7)
            {
                case 0:
                    directionX = 1.0f;
                    directionY = 0.0f;
                    break;
                case 1:
                    directionX = 0.70710677f;
                    directionY = 0.70710677f;
                    break;
                case 2:
                    directionX = 0.0f;
                    directionY = 1.0f;
                    break;
                case 3:
                    directionX = -0.70710677f;
                    directionY = 0.70710677f;
                    break;
                case 4:
                    directionX = -1.0f;
                    directionY = 0.0f;
                    break;
                case 5:
                    directionX = -0.70710677f;
                    directionY = -0.70710677f;
                    break;
                case 6:
                    directionX = 0.0f;
                    directionY = -1.0f;
                    break;
                default:
                    directionX = 0.70710677f;
                    directionY = -0.70710677f;
                    break;
            }
        }

        /// <summary>
        /// Rounds the Atan2 angle to the nearest 45 degrees and wraps negative buckets, matching
        /// GetEightWayDirection's indices. Example: (0, -1) gives -PI/2, bucket -2, then 6.
        /// MathF.Round sends exact halves to the even value, so 22.5 degrees maps to 0 and 67.5
        /// degrees to 2. A zero vector gives 0.
        /// </summary>
        private static byte DirectionVectorToEightWay(float directionX, float directionY)
        {
            float angle = MathF.Atan2(directionY, directionX);
            int bucket = (int)MathF.Round(angle / (MathF.PI / 4.0f));
            if (bucket < 0)
            {
                bucket += 8;
            }

            return (byte)(bucket & 7);
        }

        // -------------------------------------
        // FACTION PATHFINDING
        // -------------------------------------

        private static Core.PathfindingLevel GetFactionPathfindingLevel(CollectorMovementData data)
        {
            // Faction byte 0 uses the player's pathfinding level; any other faction uses the AI
            // level.
            if ((byte)data.Faction != 0)
                return Core.AiPathfindingLevel;

            return Core.PlayerPathfindingLevel;
        }

        /// <summary>
        /// Outcome of one MoveTowardsDestination step. Callers count exit and dash progress only on
        /// Moving, and treat Arrived as the end of the leg.
        /// </summary>
        private enum MovementResult : byte
        {
            Moving,
            Turning,
            Arrived,
            Blocked
        }

        /// <summary>
        /// Event passed to the level runners: StartBlocked and StartRefinery set up a new detour,
        /// Blocked redirects an active one, and Update advances it.
        /// </summary>
        private enum PathfindingEvent : byte
        {
            StartBlocked,
            Update,
            Blocked,
            StartRefinery
        }
    }
}
