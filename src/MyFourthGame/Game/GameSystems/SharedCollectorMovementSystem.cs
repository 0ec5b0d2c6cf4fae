/*
 * Advances one faction's collector units by one frame in two passes. First, a per-unit logic pass
 * fills NextX/NextY. Then a commit pass clamps each proposal to the world, applies it and updates
 * facing. It also resolves obstacle, star, world and static-rectangle collisions, then
 * re-registers the unit in its spatial and chunk indexes. Deadlock recovery tracks each navigating
 * unit's progress from an anchor and, after two seconds without a one-unit move, starts a 25-unit
 * reverse; a third failed attempt in a streak switches to dispersal. Hostile-faction timings
 * collect in static totals that ReportAndResetTempPerformanceBreakdown prints and zeroes.
 */
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Game.GameObjects;
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;

namespace MyFourthGame.Game.GameSystems
{
    public static partial class SharedCollectorMovementSystem
    {
        /// <summary>
        /// Static totals shared by every caller: Stopwatch ticks per phase plus call counts. The
        /// shown code adds to them only when hostile tracking is on, and
        /// ReportAndResetTempPerformanceBreakdown zeroes them all together.
        /// </summary>
        private static long _tempPerformanceInitializationTicks;
        private static long _tempPerformanceBotLogicTicks;
        private static long _tempPerformanceMovementCoreTicks;
        private static long _tempPerformanceRecoveryTicks;
        private static long _tempPerformanceRefineryPriorityTicks;
        private static long _tempPerformanceActivePathfindingTicks;
        private static long _tempPerformanceCommitTicks;
        private static long _tempPerformanceObstacleCollisionTicks;
        private static long _tempPerformanceStarCollisionTicks;
        private static long _tempPerformanceWorldStaticCollisionTicks;
        private static long _tempPerformanceStaticCorrectionTicks;
        private static long _tempPerformanceBreadcrumbTicks;
        private static long _tempPerformanceRegistrationTicks;
        private static long _tempPerformancePersonalSpaceTicks;
        private static long _tempPerformancePushTicks;
        private static long _tempPerformanceNearbyCandidateCount;
        private static int _tempPerformanceUpdateCount;
        private static int _tempPerformanceProcessedBotCount;
        private static int _tempPerformanceMovementCoreCalls;
        private static int _tempPerformanceRecoveryCalls;
        private static int _tempPerformanceRefineryPriorityCalls;
        private static int _tempPerformanceActivePathfindingCalls;
        private static int _tempPerformanceActivePathfindingDeferred;
        private static int _tempPerformanceActivePathfindingExecutions;
        private static int _tempPerformancePersonalSpaceCalls;
        private static int _tempPerformancePushCalls;
        /// <summary>
        /// Value loaded into TerrainBounceTimer whenever the terrain level sampled under a unit's
        /// centre differs from the level recorded at its previous commit.
        /// </summary>
        private const float TERRAIN_BOUNCE_DURATION = 0.1f;
        private const float REFINERY_QUEUE_DISTANCE = 80f;
        private const float HARVEST_RATE = 1f;
        private const float UNLOAD_RATE = 2f;
        private const int TANK_PIVOT_THRESHOLD_FRAMES = 6;
        private const float LEVELX_PATHFINDING_UPDATE_INTERVAL_SECONDS = 1f;
        private const float LEVELX_STATIC_COLLISION_CHECK_DISTANCE = 4f;
        private const float LEVELX_STATIC_COLLISION_DIRECTION_DOT_LIMIT = 0.999f;
        /// <summary>
        /// The vision step does two jobs. Cast to int, it is the ray angle increment, giving 10
        /// degrees and so 36 rays. It is also the sampling distance along each ray, so 1200 / 10
        /// gives at most 120 samples per ray.
        /// </summary>
        private const float TEMP_BOT_VISION_RANGE = 1200f;
        private const float TEMP_BOT_VISION_STEP = 10f;
        private const float TEMP_BOT_VISION_INTERVAL_SECONDS = 1f;
        private const float LEVEL1_PATH_DISTANCE_MIN = 40f;
        private const float LEVEL1_PATH_DISTANCE_MAX = 160f;
        private const float LEVEL2_INTENT_PROBE_DISTANCE = 128f;
        private const float PATHFINDING_DEBUG_PROBE_DISTANCE = 32f;
        private const float BOUNDARY_SIDE_VISION_DISTANCE = 2048f;
        private const float LEVEL4_TRACE_STEP_DISTANCE = 8f;
        private const float LEVELX_GPS_REACQUIRE_DISTANCE = 500f;
        private const float LEVELX_TARGET_RETRY_DISTANCE = 48f;
        private const byte LEVELX_TARGET_RETRY_LIMIT = 5;
        private const float LEVEL7_TARGET_RETRY_RENEW_PROGRESS = 128f;
        private const float LEVEL7_NEGATIVE_PROGRESS_RESET_DISTANCE = 512f;
        private const float LEVEL7_LOCAL_CYCLE_RADIUS = 96f;
        private const float LEVEL7_LOCAL_CYCLE_MINIMUM_PROGRESS = 32f;
        private const float LEVEL7_LOCAL_CYCLE_DURATION = 3f;
        private const float LEVEL7_ROUTE_PROGRESS_IMPROVEMENT = 128f;
        private const float LEVEL7_ROUTE_PROGRESS_TIMEOUT = 30f;
        private const int LEVELX_ROUTE_BREADCRUMB_CAPACITY = 150;
        private const float LEVEL6_BAD_AREA_RADIUS = 48f;
        private const float LEVEL6_BAD_AREA_PROBE_DISTANCE = 64f;
        private const int LEVEL6_POTENTIALLY_BAD_AREA_CAPACITY = 150;
        private const float LEVEL6_POTENTIALLY_BAD_AREA_RADIUS = 72f;
        private const int LEVEL6_POTENTIALLY_BAD_AREA_MINIMUM_TURN = 6;
        private const int LEVEL6_POTENTIALLY_BAD_AREA_PROMOTION_TURN = 12;
        private const int LEVELX_ROUTE_DECISION_CAPACITY = 512;
        private const float LEVELX_ROUTE_DECISION_RADIUS = 48f;
        private const float LEVELX_ROUTE_JOURNEY_TARGET_RADIUS = 16f;
        private const float LEVELX_ROUTE_CORRIDOR_SAMPLE_SPACING = 16f;
        private const float LEVEL6_BREADCRUMB_REVISIT_RADIUS = 48f;
        private const byte LEVEL6_BREADCRUMB_BACKTRACK_LIMIT = 1;
        private const int LEVEL6_BREADCRUMB_RECENT_IGNORE_COUNT = 2;
        private const float LEVEL6_BREADCRUMB_PROBE_STEP = 16f;
        private const float LEVEL6_BREADCRUMB_PROBE_DISTANCE = 64f;
        private const int LEVEL6_ROUTE_MEMORY_CAPACITY = 2048;
        private const float LEVEL6_ROUTE_CELL_SIZE = 8f;
        private const int LEVEL6_ROUTE_RECENT_IGNORE_COUNT = 8;
        private const float LEVEL6_ROUTE_MEMORY_PROBE_DISTANCE = 64f;
        private const float LEVEL6_ROUTE_PHYSICAL_PROBE_DISTANCE = 32f;
        private const float LEVEL7_ROUTE_MEMORY_RADIUS = 96f;
        /// <summary>
        /// Returns the per-unit timer array for this data instance, creating it on first use. A new
        /// zeroed array of MaxBots entries replaces the stored one whenever it is shorter, so
        /// indexes up to MaxBots - 1 are valid. A replacement drops the earlier timer values.
        /// </summary>
        private static float[] GetTempBotVisionTimers(CollectorMovementData data)
        {
            if (!TempBotVisionTimers.TryGetValue(data, out float[] timers) || timers.Length < data.MaxBots)
            {
                timers = new float[data.MaxBots];
                TempBotVisionTimers[data] = timers;
            }

            return timers;
        }

        private static void UpdateTempBotVision(CollectorMovementData data, float dt)
        {
        }

        /// <summary>
        /// Prints one console line showing how far the unit's collision footprint could slide in
        /// each of 36 directions. Each ray starts at the centre of the unit's collision bounds, and
        /// the footprint is tested every 10 units. For each direction the line shows the last clear
        /// distance after C. If a sample hit something, it adds W for the world edge or B for
        /// terrain, environment or the player, with that distance. Example: if the sample at 40 is
        /// the first to overlap, the entry reads C30 B40.
        /// </summary>
        private static void ReportTempBotVision(CollectorMovementData data, int botId)
        {
            float x = data.X[botId];
            float y = data.Y[botId];
            float width = data.Width[botId];
            float height = data.Height[botId];
            FloatRect bounds = MyFourthGame.Game.CollisionSystem.CollisionSystem.GetBotCollisionBounds(x, y, width, height);
            float originX = bounds.Left + bounds.Width * 0.5f;
            float originY = bounds.Top + bounds.Height * 0.5f;
            System.Text.StringBuilder builder = new System.Text.StringBuilder(1024);
            builder.Append(data.DebugPrefix).Append(botId).Append(" Vision P")
                .Append(x.ToString("F0")).Append(',').Append(y.ToString("F0")).Append(':');

            for (int angle = 0; angle < 360; angle += (int)TEMP_BOT_VISION_STEP)
            {
                if (angle > 0) builder.Append(',');
                builder.Append(' ').Append(GetTempBotVisionAngleLabel(angle));
                // Angle 0 points toward negative Y and angles grow clockwise: sin gives the X part
                // and -cos the Y part. So 90 yields (1, 0), labelled E90, and 180 yields (0, 1).
                double radians = angle * Math.PI / 180.0;
                float directionX = (float)Math.Sin(radians);
                float directionY = (float)-Math.Cos(radians);
                float clearDistance = 0f;
                float blockedDistance = 0f;
                char blockedType = '\0';
                // Samples start one step out, so a unit already blocked at 10 reports C0. When
                // nothing is hit within 1200, no blocked entry is added and C is the last sample,
                // 1200.
                for (float sample = TEMP_BOT_VISION_STEP; sample <= TEMP_BOT_VISION_RANGE; sample += TEMP_BOT_VISION_STEP)
                {
                    float sampleOriginX = originX + directionX * sample;
                    float sampleOriginY = originY + directionY * sample;
                    float sampleLeft = sampleOriginX - width * 0.5f;
                    float sampleTop = sampleOriginY - height * 0.5f;
                    // The footprint is re-centred on the sample point using the unit's own width
                    // and height. Any part leaving the world rectangle counts as a W hit before
                    // any collision query runs.
                    if (sampleLeft < 0f || sampleTop < 0f || sampleLeft + width > TerrainSystem.WorldWidth || sampleTop + height > TerrainSystem.WorldHeight)
                    {
                        blockedDistance = sample;
                        blockedType = 'W';
                        break;
                    }

                    FloatRect sampleBounds = MyFourthGame.Game.CollisionSystem.CollisionSystem.GetBotCollisionBounds(sampleLeft, sampleTop, width, height);
                    // Terrain, environment and the first player's bounds are tested in that order;
                    // the player test is skipped when Core.Player1 is null.
                    if (TerrainCollision.IntersectsImpassable(sampleBounds) ||
                        MyFourthGame.Game.CollisionSystem.CollisionSystem.IntersectsEnvironment(sampleBounds) ||
                        (Core.Player1 != null && sampleBounds.Intersects(Core.Player1.CollisionBounds)))
                    {
                        blockedDistance = sample;
                        blockedType = 'B';
                        break;
                    }
                    clearDistance = sample;
                }
                builder.Append(" C").Append(clearDistance.ToString("F0"));
                if (blockedType != '\0')
                {
                    builder.Append(' ').Append(blockedType).Append(blockedDistance.ToString("F0"));
                }
            }

            builder.Append("\r\n");
            System.Console.WriteLine(builder.ToString());
        }

        /// <summary>
        /// Only the four compass angles get a letter prefix; every other angle prints as its bare
        /// number, such as 10.
        /// </summary>
        private static string GetTempBotVisionAngleLabel(int angle)
        {
            switch (angle)
            {
                case 0: return "N0";
                case 90: return "E90";
                case 180: return "S180";
                case 270: return "W270";
                default: return angle.ToString();
            }
        }
        /// <summary>
        /// Runs one frame for the faction in data; opposingData is only passed on to the per-unit
        /// logic and recovery. Nothing happens if either faction is null or startup grace is not
        /// complete. Order matters here. NextX/NextY are seeded with the current position before
        /// RunFullSimulationForAllBots, so a unit the logic pass leaves untouched stays put. The
        /// commit loop then reads those proposals.
        /// </summary>
        public static void Update(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            float dt)
        {
            if (data == null || opposingData == null || !Core.StartupGraceComplete)
                return;
            UpdateTempBotVision(data, dt);

            // While movement is locked, every unit keeps its position but has its velocity and
            // IsMoving cleared. The rest of the frame, including collision and registration, is
            // skipped.
            if (Core.botMoveLocked)
            {
                int lockedCount = data.GetCount();

                for (int i = 0; i < lockedCount; i++)
                {
                    data.VX[i] = 0f;
                    data.VY[i] = 0f;
                    data.IsMoving[i] = false;
                }

                return;
            }

            int count = data.GetCount();

            if (count <= 0)
                return;

            // Enemy performance accumulators are disabled except when explicitly requested for optimization work.
            bool trackHostilePerformance = Core.TempDebugInstrumentationEnabledForSharedSystems && (object)data == (object)CollectorMovementFactions.Hostile;
            long performanceStart = trackHostilePerformance ? Stopwatch.GetTimestamp() : 0L;

            // Fetched once per frame; its CheckedThisStep flags are cleared for every unit below
            // before any unit logic runs.
            LevelXStaticCollisionState levelXStaticCollisionState = GetLevelXStaticCollisionState(data);

            for (int botId = 0; botId < count; botId++)
            {
                // Per-frame reset: each proposal equals the current position, and the separation,
                // placement-push and static-check flags start false.
                data.NextX[botId] = data.X[botId];
                data.NextY[botId] = data.Y[botId];
                data.MovedByLocalSeparation[botId] = false;
                data.MovedByPlacementPush[botId] = false;
                levelXStaticCollisionState.CheckedThisStep[botId] = false;
            }

            if (trackHostilePerformance) _tempPerformanceInitializationTicks += Stopwatch.GetTimestamp() - performanceStart;
            // The returned flag is passed unchanged to ReportTempDebugBotState for every unit in
            // the commit loop.
            bool tempDebugBotStateReportEnabled = PrepareTempDebugBotStateReport(data, dt, count);

            performanceStart = trackHostilePerformance ? Stopwatch.GetTimestamp() : 0L;
            RunFullSimulationForAllBots(
                data,
                opposingData,
                dt);
            if (trackHostilePerformance) { _tempPerformanceBotLogicTicks += Stopwatch.GetTimestamp() - performanceStart; _tempPerformanceUpdateCount++; _tempPerformanceProcessedBotCount += count; }

            performanceStart = trackHostilePerformance ? Stopwatch.GetTimestamp() : 0L;
            // startX/startY are captured before any change, so three later steps all refer to the
            // unit's position at the start of the frame. These are the VX/VY delta, the decision
            // to run world collision, and the spatial and chunk re-registration. World size is
            // reread on each iteration.
            for (int botId = 0; botId < count; botId++)
            {
                float startX = data.X[botId];
                float startY = data.Y[botId];
                float candidateX = data.NextX[botId];
                float candidateY = data.NextY[botId];

                float worldWidth = TerrainSystem.WorldWidth;
                float worldHeight = TerrainSystem.WorldHeight;

                float minX = 0f;
                float minY = 0f;
                // The upper limits subtract the unit's size because X and Y are its top-left
                // corner. For a 4096-wide world and a 32-wide unit, a proposal of 4070 clamps to
                // 4064.
                float maxX = worldWidth - data.Width[botId];
                float maxY = worldHeight - data.Height[botId];

                if (candidateX < minX)
                    candidateX = minX;

                if (candidateY < minY)
                    candidateY = minY;

                if (candidateX > maxX)
                    candidateX = maxX;

                if (candidateY > maxY)
                    candidateY = maxY;

                data.X[botId] = candidateX;
                data.Y[botId] = candidateY;
                // Velocity is this frame's clamped displacement, taken before collision
                // resolution, so later corrections do not change VX/VY and it is a per-frame
                // distance rather than a per-second speed.
                data.VX[botId] = candidateX - startX;
                data.VY[botId] = candidateY - startY;

                BotEntityBase visualEntity = data.GetEntity(botId);

                // Facing and sprite frame are updated only when a visual entity exists and the
                // unit is not flagged as turning.
                if (visualEntity != null && !data.IsTurning[botId])
                {
                    SharedBotFacingSystem.UpdateFacingAndSprite(
                        botId,
                        data.GetCount(),
                        visualEntity,
                        dt,
                        data.VX,
                        data.VY,
                        data.RenderFrameIndex,
                        data.DesiredFrameIndex,
                        data.TurnStepAccumulator);
                }

                long commitSubstepStart = trackHostilePerformance ? Stopwatch.GetTimestamp() : 0L;
                data.ResolveObstacleCollision(botId);
                if (trackHostilePerformance) _tempPerformanceObstacleCollisionTicks += Stopwatch.GetTimestamp() - commitSubstepStart;

                commitSubstepStart = trackHostilePerformance ? Stopwatch.GetTimestamp() : 0L;
                // Star capture is tried only for units that have reached their return field or
                // have no harvest return location recorded.
                if (data.HasReachedReturnField[botId] || !data.HasHarvestReturnLocation[botId])
                {
                    data.ResolveStarCapture(botId);
                }

                if (trackHostilePerformance) _tempPerformanceStarCollisionTicks += Stopwatch.GetTimestamp() - commitSubstepStart;

                commitSubstepStart = trackHostilePerformance ? Stopwatch.GetTimestamp() : 0L;
                // World and static collision work is skipped for a unit that is under neither a
                // placement push nor an ordinary push and has not moved. A position change caused
                // by obstacle or star resolution also counts as movement.
                bool requiresWorldStaticCollision =
                    data.X[botId] != startX ||
                    data.Y[botId] != startY ||
                    data.PushFromPlacement[botId] ||
                    data.IsBeingPushed[botId];

                if (requiresWorldStaticCollision)
                {
                    data.ResolveWorldAndStaticCollisions(botId);
                }

                if (trackHostilePerformance) _tempPerformanceWorldStaticCollisionTicks += Stopwatch.GetTimestamp() - commitSubstepStart;
                commitSubstepStart = trackHostilePerformance ? Stopwatch.GetTimestamp() : 0L;

                // Close any final building/mountain overlap introduced by register/star/world collision movement
                // without triggering the world-boundary light push.
                if (requiresWorldStaticCollision)
                {
                    // resolvedX/Y keep the post-world-collision position so the static correction
                    // can be rejected and undone. staticSafeX/Y accumulate corrections rectangle
                    // by rectangle, so each later rectangle is tested against the already
                    // corrected position.
                    float resolvedX = data.X[botId];
                    float resolvedY = data.Y[botId];
                    float staticSafeX = resolvedX;
                    float staticSafeY = resolvedY;

                    // Null and destroyed buildings are skipped. Every building and mountain is
                    // tested, whereas walls are limited to nearby chunks.
                    for (int buildingIndex = 0; buildingIndex < Core.BuildingsList.Count; buildingIndex++)
                    {
                        Building building = Core.BuildingsList[buildingIndex];

                        if (building == null || building.IsDestroyed)
                            continue;

                        FloatRect buildingBounds = building.CollisionBounds;

                        ResolveBotAgainstStaticRect(
                            data,
                            botId,
                            buildingBounds,
                            ref staticSafeX,
                            ref staticSafeY);
                    }

                    for (int mountainIndex = 0; mountainIndex < Core.MountainsList.Count; mountainIndex++)
                    {
                        IPlaceable mountain = Core.MountainsList[mountainIndex];

                        if (mountain == null)
                            continue;

                        // Mountains are tested as axis-aligned rectangles built from their world
                        // position and size.
                        FloatRect mountainBounds = new FloatRect(
                            mountain.WorldPosition.X,
                            mountain.WorldPosition.Y,
                            mountain.Width,
                            mountain.Height);

                        ResolveBotAgainstStaticRect(
                            data,
                            botId,
                            mountainBounds,
                            ref staticSafeX,
                            ref staticSafeY);
                    }

                    // The chunk lookup uses the position already corrected by buildings and
                    // mountains. A wall index outside WallsList, or a null wall, is skipped
                    // instead of failing.
                    var staticWallChunks = MyFourthGame.Game.CollisionSystem.CollisionSystem.GetBotNeighborChunks(staticSafeX, staticSafeY).ToList();

                    for (int chunkResultIndex = 0; chunkResultIndex < staticWallChunks.Count; chunkResultIndex++)
                    {
                        ChunkSystem.Chunk chunk = staticWallChunks[chunkResultIndex];

                        foreach (int wallIndex in chunk.WallIndices)
                        {
                            if (wallIndex < 0 || wallIndex >= Core.WallsList.Count)
                                continue;

                            Wall wall = Core.WallsList[wallIndex];

                            if (wall == null)
                                continue;

                            FloatRect wallBounds = new FloatRect(
                                wall.WorldPosition.X,
                                wall.WorldPosition.Y,
                                wall.Width,
                                wall.Height);

                            ResolveBotAgainstStaticRect(
                                data,
                                botId,
                                wallBounds,
                                ref staticSafeX,
                                ref staticSafeY);
                        }
                    }

                    bool staticMovedThisBot =
                        staticSafeX != resolvedX ||
                        staticSafeY != resolvedY;

                    // The correction is kept when nothing moved, or when both validity checks
                    // accept the corrected spot. Otherwise the unit stays at its world-collision
                    // result and the overlap is handed to the push state instead.
                    // PushTimeRemaining is raised to at least 1, and any longer remaining push is
                    // kept.
                    if (!staticMovedThisBot ||
                        (IsExternalCorrectionPositionValid(
                            data,
                            botId,
                            staticSafeX,
                            staticSafeY) &&
                        IsExternalPushCollectorPositionValid(
                            data,
                            botId,
                            resolvedX,
                            resolvedY,
                            staticSafeX,
                            staticSafeY)))
                    {
                        data.X[botId] = staticSafeX;
                        data.Y[botId] = staticSafeY;
                    }
                    else
                    {
                        data.X[botId] = resolvedX;
                        data.Y[botId] = resolvedY;

                        data.PushFromPlacement[botId] = true;
                        data.IsBeingPushed[botId] = true;
                        data.PushTimeRemaining[botId] = MathF.Max(data.PushTimeRemaining[botId], 1f);
                    }
                }

                if (trackHostilePerformance) _tempPerformanceStaticCorrectionTicks += Stopwatch.GetTimestamp() - commitSubstepStart;

                // Clamped again because collision and static corrections may have moved the unit
                // past the world edge. This final value is the one that is sampled, reported,
                // recorded and registered.
                float boundedX = Math.Clamp(data.X[botId], 0f, maxX);
                float boundedY = Math.Clamp(data.Y[botId], 0f, maxY);

                data.X[botId] = boundedX;
                data.Y[botId] = boundedY;

                // Terrain level is sampled at the unit's centre. int.MinValue marks a unit that
                // has never been sampled, so its first sample only stores the level. A later
                // different level, higher or lower, restarts the bounce timer.
                float terrainSampleX = boundedX + data.Width[botId] * 0.5f;
                float terrainSampleY = boundedY + data.Height[botId] * 0.5f;
                int sampledTerrainLevel = Core.Terrain.GetSignedTerrainLevelAtWorld(terrainSampleX, terrainSampleY);

                if (data.LastRenderTerrainLevel[botId] == int.MinValue)
                {
                    data.LastRenderTerrainLevel[botId] = sampledTerrainLevel;
                }
                else if (sampledTerrainLevel != data.LastRenderTerrainLevel[botId])
                {
                    data.LastRenderTerrainLevel[botId] = sampledTerrainLevel;
                    data.TerrainBounceTimer[botId] = TERRAIN_BOUNCE_DURATION;
                }

                ReportTempDebugBotState(
                    data,
                    botId,
                    startX,
                    startY,
                    candidateX,
                    candidateY,
                    boundedX,
                    boundedY,
                    tempDebugBotStateReportEnabled);

                long commitCacheStart = trackHostilePerformance ? Stopwatch.GetTimestamp() : 0L;
                // Breadcrumbs and registration use the final clamped position. Registration moves
                // each entry from the start position captured at the top of the loop, which is
                // where the unit was registered before this frame.
                RecordLevelXRouteBreadcrumbs(data, botId, boundedX, boundedY);
                if (trackHostilePerformance) _tempPerformanceBreadcrumbTicks += Stopwatch.GetTimestamp() - commitCacheStart;
                long commitRegistrationStart = trackHostilePerformance ? Stopwatch.GetTimestamp() : 0L;
                data.MoveSpatialRegistration(botId, startX, startY, boundedX, boundedY);
                data.MoveChunkRegistration(botId, startX, startY, boundedX, boundedY);
                if (trackHostilePerformance) _tempPerformanceRegistrationTicks += Stopwatch.GetTimestamp() - commitRegistrationStart;
            }

            if (trackHostilePerformance) _tempPerformanceCommitTicks += Stopwatch.GetTimestamp() - performanceStart;
        }


        /// <summary>
        /// Prints three console lines of per-update averages and counts, then zeroes every
        /// accumulator. millisecondsPerTick converts Stopwatch ticks to milliseconds: 2,000,000
        /// ticks at 0.0001 ms per tick over 100 updates prints 2.0000ms/update. With
        /// instrumentation off, it returns before printing and leaves the totals as they are.
        /// </summary>
        public static void ReportAndResetTempPerformanceBreakdown(double millisecondsPerTick)
        {
            if (!Core.TempDebugInstrumentationEnabledForSharedSystems)
                return;

            // A zero divisor is replaced with 1, so an empty window prints zeros rather than NaN.
            double updates = _tempPerformanceUpdateCount > 0 ? _tempPerformanceUpdateCount : 1;
            double bots = _tempPerformanceProcessedBotCount > 0 ? _tempPerformanceProcessedBotCount : 1;
            double personalSpaceCalls = _tempPerformancePersonalSpaceCalls > 0 ? _tempPerformancePersonalSpaceCalls : 1;

            System.Console.WriteLine(
                $"// HOSTILE MOVE AVG; " +
                $"Init={_tempPerformanceInitializationTicks * millisecondsPerTick / updates:F4}ms/update; " +
                $"BotLogic={_tempPerformanceBotLogicTicks * millisecondsPerTick / updates:F4}ms/update; " +
                $"MovementCore={_tempPerformanceMovementCoreTicks * millisecondsPerTick / updates:F4}ms/update; " +
                $"Recovery={_tempPerformanceRecoveryTicks * millisecondsPerTick / updates:F4}ms/update; " +
                $"RefineryPriority={_tempPerformanceRefineryPriorityTicks * millisecondsPerTick / updates:F4}ms/update; " +
                $"Commit={_tempPerformanceCommitTicks * millisecondsPerTick / updates:F4}ms/update; " +
                $"ActivePF={_tempPerformanceActivePathfindingTicks * millisecondsPerTick / updates:F4}ms/update; " +
                $"PersonalSpace={_tempPerformancePersonalSpaceTicks * millisecondsPerTick / updates:F4}ms/update; " +
                $"Push={_tempPerformancePushTicks * millisecondsPerTick / updates:F4}ms/update");

            System.Console.WriteLine(
                $"// HOSTILE COMMIT AVG; " +
                $"Obstacle={_tempPerformanceObstacleCollisionTicks * millisecondsPerTick / updates:F4}ms/update; " +
                $"Star={_tempPerformanceStarCollisionTicks * millisecondsPerTick / updates:F4}ms/update; " +
                $"WorldStatic={_tempPerformanceWorldStaticCollisionTicks * millisecondsPerTick / updates:F4}ms/update; " +
                $"StaticCorrection={_tempPerformanceStaticCorrectionTicks * millisecondsPerTick / updates:F4}ms/update; " +
                $"Breadcrumb={_tempPerformanceBreadcrumbTicks * millisecondsPerTick / updates:F4}ms/update; " +
                $"Registration={_tempPerformanceRegistrationTicks * millisecondsPerTick / updates:F4}ms/update");

            System.Console.WriteLine(
                $"// HOSTILE MOVE COUNTS; " +
                $"Updates={_tempPerformanceUpdateCount}; " +
                $"Bots={_tempPerformanceProcessedBotCount}; " +
                $"MovementCoreCalls={_tempPerformanceMovementCoreCalls}; " +
                $"RecoveryCalls={_tempPerformanceRecoveryCalls}; " +
                $"RefineryPriorityCalls={_tempPerformanceRefineryPriorityCalls}; " +
                $"ActivePFChecks={_tempPerformanceActivePathfindingCalls}; " +
                $"ActivePFDeferred={_tempPerformanceActivePathfindingDeferred}; " +
                $"ActivePFExecutions={_tempPerformanceActivePathfindingExecutions}; " +
                $"PersonalSpaceCalls={_tempPerformancePersonalSpaceCalls}; " +
                $"PushCalls={_tempPerformancePushCalls}; " +
                $"NearbyCandidates={_tempPerformanceNearbyCandidateCount}; " +
                $"CandidatesPerPersonalSpace={_tempPerformanceNearbyCandidateCount / personalSpaceCalls:F2}; " +
                $"BotLogicPerBot={_tempPerformanceBotLogicTicks * millisecondsPerTick / bots:F5}ms");

            _tempPerformanceInitializationTicks = 0L;
            _tempPerformanceBotLogicTicks = 0L;
            _tempPerformanceMovementCoreTicks = 0L;
            _tempPerformanceRecoveryTicks = 0L;
            _tempPerformanceRefineryPriorityTicks = 0L;
            _tempPerformanceActivePathfindingTicks = 0L;
            _tempPerformanceCommitTicks = 0L;
            _tempPerformanceObstacleCollisionTicks = 0L;
            _tempPerformanceStarCollisionTicks = 0L;
            _tempPerformanceWorldStaticCollisionTicks = 0L;
            _tempPerformanceStaticCorrectionTicks = 0L;
            _tempPerformanceBreadcrumbTicks = 0L;
            _tempPerformanceRegistrationTicks = 0L;
            _tempPerformancePersonalSpaceTicks = 0L;
            _tempPerformancePushTicks = 0L;
            _tempPerformanceNearbyCandidateCount = 0L;
            _tempPerformanceUpdateCount = 0;
            _tempPerformanceProcessedBotCount = 0;
            _tempPerformanceMovementCoreCalls = 0;
            _tempPerformanceRecoveryCalls = 0;
            _tempPerformanceRefineryPriorityCalls = 0;
            _tempPerformanceActivePathfindingCalls = 0;
            _tempPerformanceActivePathfindingDeferred = 0;
            _tempPerformanceActivePathfindingExecutions = 0;
            _tempPerformancePersonalSpaceCalls = 0;
            _tempPerformancePushCalls = 0;
        }
        /// <summary>
        /// Runs the per-unit logic for every index below the current count, in index order, so
        /// lower indices act first within a frame.
        /// </summary>
        private static void RunFullSimulationForAllBots(
            CollectorMovementData data,
            CollectorMovementData opposingData,
            float dt)
        {
            int count = data.GetCount();

            for (int botId = 0; botId < count; botId++)
            {
                UpdateBotFull(
                    data,
                    opposingData,
                    botId,
                    dt);
            }
        }

        /// <summary>
        /// Timing wrapper around the implementation. For the hostile faction with instrumentation
        /// on, it adds its ticks and one call to the recovery totals. The result is returned
        /// unchanged.
        /// </summary>
        private static bool UpdateMovementDeadlockRecovery(CollectorMovementData data, CollectorMovementData opposingData, int botId, float worldX, float worldY, float dt)
        {
            bool trackHostilePerformance = Core.TempDebugInstrumentationEnabledForSharedSystems && (object)data == (object)CollectorMovementFactions.Hostile;
            long performanceStart = trackHostilePerformance ? Stopwatch.GetTimestamp() : 0L;
            bool result = UpdateMovementDeadlockRecoveryImplementation(data, opposingData, botId, worldX, worldY, dt);
            if (trackHostilePerformance)
            {
                _tempPerformanceRecoveryTicks += Stopwatch.GetTimestamp() - performanceStart;
                _tempPerformanceRecoveryCalls++;
            }
            return result;
        }

        /// <summary>
        /// Checks recovery phases in a fixed order: a running post-reverse pause, then an
        /// unfinished reverse, then the no-progress detector. True is returned whenever a recovery
        /// phase handled the unit this frame. False is returned when it only updated or reset the
        /// progress tracking.
        /// </summary>
        private static bool UpdateMovementDeadlockRecoveryImplementation(CollectorMovementData data, CollectorMovementData opposingData, int botId, float worldX, float worldY, float dt)
        {
            // The recovery sequence completes its full reverse and forward pause before ordinary
            // navigation resumes. While this phase is active the bot does not enter the ordinary
            // deadlock detector, does not choose another local direction, and does not receive
            // another corrective halt.
            if (data.MovementReversePauseTime[botId] > 0f)
            {
                // The pause counts down without going below zero while holding the unit in place.
                // NextX/NextY get the current position, IsMoving stays true and turning is
                // cleared.
                data.MovementReversePauseTime[botId] =
                    MathF.Max(0f, data.MovementReversePauseTime[botId] - dt);

                data.IsMoving[botId] = true;
                data.IsTurning[botId] = false;
                data.NextX[botId] = worldX;
                data.NextY[botId] = worldY;

                // When the pause ends, the anchor moves to the current spot and blocked time
                // restarts, so the next two-second window measures only movement after the pause.
                // Example: 0.01 left with dt 0.016 reaches 0 and re-anchors on that same frame.
                if (data.MovementReversePauseTime[botId] <= 0f)
                {
                    data.MovementProgressAnchorX[botId] = worldX;
                    data.MovementProgressAnchorY[botId] = worldY;
                    data.MovementBlockedTime[botId] = 0f;
                }

                return true;
            }

            // An unfinished reverse continues before any progress check, so a unit that is backing
            // up is never judged stuck.
            if (data.MovementReverseDistanceRemaining[botId] > 0f)
            {
                return ExecuteMovementDeadlockReverse(
                    data,
                    opposingData,
                    botId,
                    worldX,
                    worldY,
                    dt);
            }

            // Harvesting, waiting for a refinery, unloading and repairing are stationary states. A
            // unit in any of them, or not marked moving, has its tracking reset every frame.
            bool movementExpected =
                data.IsMoving[botId] &&
                data.HarvestState[botId] != HarvesterState.Harvesting &&
                data.HarvestState[botId] != HarvesterState.WaitingForRefinery &&
                data.HarvestState[botId] != HarvesterState.Unloading &&
                data.HarvestState[botId] != HarvesterState.Repairing;

            if (!movementExpected)
            {
                // Deadlock recovery only applies while the bot is actually navigating.
                ResetMovementDeadlockTracking(data, botId, worldX, worldY);
                return false;
            }

            // The first navigating frame only sets the anchor and returns, so blocked time starts
            // counting on the next frame.
            if (!data.MovementProgressTracking[botId])
            {
                data.MovementProgressTracking[botId] = true;
                data.MovementProgressAnchorX[botId] = worldX;
                data.MovementProgressAnchorY[botId] = worldY;
                data.MovementBlockedTime[botId] = 0f;

                return false;
            }

            float movedDeltaX = worldX - data.MovementProgressAnchorX[botId];
            float movedDeltaY = worldY - data.MovementProgressAnchorY[botId];
            float movedDistanceSquared = movedDeltaX * movedDeltaX + movedDeltaY * movedDeltaY;

            // Progress is the straight-line distance from the anchor, compared squared against 1,
            // so the threshold is one world unit. Each success moves the anchor. Example: anchor
            // (100,100) and position (100.6,100.9) give 0.36 + 0.81 = 1.17, which counts as
            // progress.
            if (movedDistanceSquared >= 1f)
            {
                // Ordinary movement keeps the accumulated recovery count until the bot proves
                // it reached a meaningfully different part of the map.
                data.MovementProgressAnchorX[botId] = worldX;
                data.MovementProgressAnchorY[botId] = worldY;
                data.MovementBlockedTime[botId] = 0f;

                if (data.LevelXReverseRecoveryTracking[botId])
                {
                    LevelXRouteMemory routeMemory = GetLevelXRouteMemory(data);
                    // Recovery success needs two conditions. The unit must be at least 128 units
                    // from where the streak began, compared squared against 16384. It must also be
                    // at least 16 units closer to the journey target than at that start; for
                    // example, a start distance of 300 and a current distance of 283 is 17 closer.
                    // With no active journey, or a recorded start distance of 0, the second
                    // condition stays false and the count is not cleared here.
                    float recoveryDeltaX = worldX - data.LevelXReverseRecoveryAnchorX[botId];
                    float recoveryDeltaY = worldY - data.LevelXReverseRecoveryAnchorY[botId];
                    const float recoverySuccessDistance = 128f;
                    const float recoverySuccessDistanceSquared = recoverySuccessDistance * recoverySuccessDistance;
                    const float recoverySuccessTowardTargetDistance = 16f;
                    bool substantialRecoveryMovement = recoveryDeltaX * recoveryDeltaX + recoveryDeltaY * recoveryDeltaY >= recoverySuccessDistanceSquared;
                    bool recoveryMovedTowardPreservedTarget = false;
                    if (routeMemory.JourneyActive[botId] && routeMemory.ReverseRecoveryStartTargetDistance[botId] > 0f)
                    {
                        float currentJourneyTargetDeltaX = routeMemory.JourneyTargetX[botId] - worldX;
                        float currentJourneyTargetDeltaY = routeMemory.JourneyTargetY[botId] - worldY;
                        float currentJourneyTargetDistance = MathF.Sqrt(currentJourneyTargetDeltaX * currentJourneyTargetDeltaX + currentJourneyTargetDeltaY * currentJourneyTargetDeltaY);
                        recoveryMovedTowardPreservedTarget = routeMemory.ReverseRecoveryStartTargetDistance[botId] - currentJourneyTargetDistance >= recoverySuccessTowardTargetDistance;
                    }
                    if (substantialRecoveryMovement && recoveryMovedTowardPreservedTarget)
                    {
                        // Clear the recovery evidence only after the bot moves materially away
                        // from the trigger and has recovered progress toward the journey target.
                        data.LevelXReverseRecoveryCount[botId] = 0;
                        data.LevelXReverseRecoveryAnchorX[botId] = worldX;
                        data.LevelXReverseRecoveryAnchorY[botId] = worldY;
                        data.LevelXReverseRecoveryTracking[botId] = false;
                        routeMemory.ReverseRecoveryStartTargetDistance[botId] = 0f;
                    }
                }

                return false;
            }

            // Blocked time grows only on frames without one-unit progress, since any progress
            // resets it. With dt 0.016 it takes about 125 stuck frames to reach 2.
            data.MovementBlockedTime[botId] += dt;

            if (data.MovementBlockedTime[botId] < 2f)
            {
                return false;
            }

            if (data.LevelXReverseRecoveryCount[botId] >= 2)
            {
                // LevelX reverse/forward recovery is attempted at most twice per no-progress
                // streak. A third consecutive failure enters the dispersal journey.
                data.MovementBlockedTime[botId] = 0f;
                // Blocked time is zeroed before dispersal begins, and dispersal starts and runs in
                // the same frame, so its result becomes this frame's result.
                BeginLevelXDispersal(data, opposingData, botId, worldX, worldY);
                return ExecuteLevelXDispersal(data, opposingData, botId, worldX, worldY, dt);
            }

            // The reverse runs against the unit's current movement intent; the reason string is
            // passed along with it.
            return BeginLevelXReverseRecovery(data, opposingData, botId, worldX, worldY, data.MovementIntentDirectionX[botId], data.MovementIntentDirectionY[botId], dt, "NoProgress");
        }

        // Begins one reverse/forward recovery attempt. The count belongs to the current
        // no-progress streak, not to the final/global journey.
        private static bool BeginLevelXReverseRecovery(CollectorMovementData data, CollectorMovementData opposingData, int botId, float worldX, float worldY, float forwardIntentX, float forwardIntentY, float dt, string reason)
        {
            // A reverse already under way is continued instead of starting a new one, so repeated
            // triggers while backing up neither add to the count nor change the direction.
            if (data.MovementReverseDistanceRemaining[botId] > 0f)
            {
                return ExecuteMovementDeadlockReverse(data, opposingData, botId, worldX, worldY, dt);
            }

            // The same two-attempt limit as in the detector, so callers that reach this method
            // directly also switch to dispersal.
            if (data.LevelXReverseRecoveryCount[botId] >= 2)
            {
                data.MovementBlockedTime[botId] = 0f;
                BeginLevelXDispersal(data, opposingData, botId, worldX, worldY);
                return ExecuteLevelXDispersal(data, opposingData, botId, worldX, worldY, dt);
            }

            // The first attempt of a streak records where it began and, when a journey is active,
            // the straight-line distance to its target. The detector's success test uses these as
            // its baselines, and later attempts keep them. Because the count starts at 0 and is
            // then incremented, the first attempt leaves it at 1, and a third call, finding 2,
            // goes to dispersal.
            if (!data.LevelXReverseRecoveryTracking[botId])
            {
                data.LevelXReverseRecoveryTracking[botId] = true;
                data.LevelXReverseRecoveryAnchorX[botId] = worldX;
                data.LevelXReverseRecoveryAnchorY[botId] = worldY;
                data.LevelXReverseRecoveryCount[botId] = 0;
                LevelXRouteMemory routeMemory = GetLevelXRouteMemory(data);
                routeMemory.ReverseRecoveryStartTargetDistance[botId] = 0f;

                if (routeMemory.JourneyActive[botId])
                {
                    float startTargetDeltaX = routeMemory.JourneyTargetX[botId] - worldX;
                    float startTargetDeltaY = routeMemory.JourneyTargetY[botId] - worldY;
                    routeMemory.ReverseRecoveryStartTargetDistance[botId] = MathF.Sqrt(startTargetDeltaX * startTargetDeltaX + startTargetDeltaY * startTargetDeltaY);
                }
            }

            data.LevelXReverseRecoveryCount[botId]++;

            // The intent is normalised so the reverse direction has unit length; an intent with
            // squared length at most 1e-8 is treated as absent.
            float intentLengthSquared = forwardIntentX * forwardIntentX + forwardIntentY * forwardIntentY;

            if (intentLengthSquared <= 0.00000001f)
            {
                // Fallback direction from the render frame index, where each index step is 11.25
                // degrees. The -90 offset makes index 0 point to (0, -1) and index 8 to (1, 0),
                // matching the north-up, clockwise convention of the vision rays.
                float fallbackAngle = (data.RenderFrameIndex[botId] * 11.25f - 90f) * MathF.PI / 180f;
                forwardIntentX = MathF.Cos(fallbackAngle);
                forwardIntentY = MathF.Sin(fallbackAngle);
            }
            else
            {
                float inverseLength = 1f / MathF.Sqrt(intentLengthSquared);
                forwardIntentX *= inverseLength;
                forwardIntentY *= inverseLength;
            }

            // Sets up a reverse of 25 world units straight back against the intent. Acceleration
            // and blocked time are zeroed, the progress anchor moves here, no pause is pending and
            // the local navigation vector is reset, so the reverse starts from a clean state.
            data.MovementReverseDirectionX[botId] = -forwardIntentX;
            data.MovementReverseDirectionY[botId] = -forwardIntentY;
            data.MovementReverseDistanceRemaining[botId] = 25f;
            data.MovementAcceleration[botId] = 0f;
            data.MovementBlockedTime[botId] = 0f;
            data.MovementProgressTracking[botId] = true;
            data.MovementProgressAnchorX[botId] = worldX;
            data.MovementProgressAnchorY[botId] = worldY;
            data.MovementReversePauseTime[botId] = 0f;
            ResetLevelXLocalNavigationVector(data, botId);

            // The unit stays marked as moving and not turning, the turn accumulator is cleared,
            // and the first reverse step runs in this same frame.
            data.IsMoving[botId] = true;
            data.IsTurning[botId] = false;
            data.TurnStepAccumulator[botId] = 0f;

            return ExecuteMovementDeadlockReverse(data, opposingData, botId, worldX, worldY, dt);
        }
    }
}
