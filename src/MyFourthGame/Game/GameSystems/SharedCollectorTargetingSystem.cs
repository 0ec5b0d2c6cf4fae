/*
 * Assigns each collector its next target once per frame: either a resource star to gather or a
 * processing building to haul a load to. Update splits the collectors into chunks of eight that
 * JobSystem runs, and each chunk reads and writes only its own rows of the per-collector arrays in
 * CollectorTargetingData. Loaded collectors go through a state check and a throttled
 * nearest-building search that skips buildings abandoned earlier on the same trip. Empty
 * collectors re-pick the nearest live star every half second, using the spatial grid first and a
 * full pool scan only as a timed fallback. Per-collector exclusion sets live in a weak table keyed
 * by the collector entity and are dropped once cargo reaches zero.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Simulation;
using MyFourthGame.Game.GameObjects;

namespace MyFourthGame.Game.GameSystems
{
    public static class SharedCollectorTargetingSystem
    {
        /// <summary>
        /// Seconds between star re-picks for a collector that is not hauling; RetargetTimer
        /// accumulates frame time toward it.
        /// </summary>
        private const float RETARGET_INTERVAL = 0.5f;
        /// <summary>
        /// Threshold for FallbackTimer before a collector with no current target may scan every
        /// star in the pool instead of just nearby grid cells.
        /// </summary>
        private const float GLOBAL_FALLBACK_INTERVAL = 0.3f;
        /// <summary>
        /// Seconds before a collector that already has a valid building re-runs the
        /// nearest-building search.
        /// </summary>
        private const float REFINERY_TARGET_REFRESH_INTERVAL = 4f;
        /// <summary>
        /// Number of stagger slots for the first search after a collector has no valid building;
        /// slot is index modulo 120, spread over about four seconds.
        /// </summary>
        private const int REFINERY_TARGET_REFRESH_SLOTS = 120;
        private const float REFINERY_TARGET_LOCK_RADIUS = 400f;
        /// <summary>
        /// Collectors per job passed to JobSystem.ScheduleRange.
        /// </summary>
        private const int ChunkSize = 8;
        /// <summary>
        /// Buildings a collector abandoned during the current haul, keyed by entity so a set goes
        /// away with its entity; cleared when cargo drops to zero.
        /// </summary>
        private static readonly ConditionalWeakTable<BotEntityBase, HashSet<int>> ExcludedRefineriesByCollector = new ConditionalWeakTable<BotEntityBase, HashSet<int>>();
        /// <summary>
        /// Accumulated Stopwatch ticks and pass count that feed GetTargetingAvgMs.
        /// </summary>
        private static long _targetingTicksTotal;
        private static int _targetingFrames;
        /// <summary>
        /// Counts building searches; incremented with Interlocked because chunks may run on several
        /// threads, and read-and-reset by ConsumeRefinerySearchCalls.
        /// </summary>
        private static int _refinerySearchCalls;

        /// <summary>
        /// Runs one targeting pass for every collector in data; Complete waits for all chunks, so
        /// the arrays are settled when this returns.
        /// </summary>
        public static void Update(CollectorTargetingData data, float deltaTime)
        {
            if (data == null) return;

            // No targeting happens before startup grace ends, while paused, or while bot movement
            // is locked, and no timers advance then either.
            if (!Core.StartupGraceComplete || Core.IsPaused || Core.botMoveLocked)
                return;

            long t0 = Stopwatch.GetTimestamp();

            int count = data.GetCount();
            if (count <= 0) return;

            JobSystem.BeginFrame();
            JobSystem.ScheduleRange(count, ChunkSize, (start, end) => UpdateRange(data, start, end, deltaTime));
            JobSystem.Complete();

            long t1 = Stopwatch.GetTimestamp();
            _targetingTicksTotal += (t1 - t0); _targetingFrames++;
        }

        /// <summary>
        /// Processes collectors from start up to end, clamping end to the current count so a stale
        /// range cannot index past the arrays.
        /// </summary>
        private static void UpdateRange(CollectorTargetingData data, int start, int end, float deltaTime)
        {
            if (start < 0) start = 0;
            int count = data.GetCount();
            if (end > count) end = count;

            // Array references are fetched once per chunk; every write below goes straight into
            // the shared data arrays.
            var x = data.X; var y = data.Y;
            var targetIndex = data.TargetStarIndex;
            var hasTarget = data.HasTarget;
            var isHarv = data.IsHarvesting;
            var harvIndex = data.HarvestStarIndex;
            var cargo = data.StarCargo;
            var cap = data.StarCargoCapacity;
            var state = data.HarvestState;
            var buildIdx = data.TargetBuildingIndex;
            var retarget = data.RetargetTimer;
            var fallback = data.FallbackTimer;
            var isMoving = data.IsMoving;
            var isTurning = data.IsTurning;
            var turnAccum = data.TurnStepAccumulator;
            var retargetDelay = data.RetargetDelay;
            var waiting = data.WaitingToRetarget;
            var buildingSearchCooldown = data.RefinerySearchCooldown;
            var unloadRetry = data.RefineryQueueRecheckTimer;
            var hasReturnFormation = data.HasHarvestReturnLocation;
            var reachedReturnField = data.HasReachedReturnField;

            for (int i = start; i < end; i++)
            {
                // An empty hold means the previous haul is over, so the abandoned-building list
                // starts fresh for the next trip.
                if (cargo[i] <= 0f)
                {
                    ClearRefineryJourneyExclusions(data, i);
                }

                // A collector pulling away from a building keeps moving with no star target and
                // skips all other logic, including the search cooldown countdown.
                if (state[i] == HarvesterState.LeavingRefinery)
                {
                    isHarv[i] = false;
                    harvIndex[i] = -1;
                    targetIndex[i] = -1;
                    hasTarget[i] = false;
                    waiting[i] = false;
                    retargetDelay[i] = 0f;
                    isMoving[i] = true;
                    continue;
                }

                if (buildingSearchCooldown[i] > 0f)
                {
                    buildingSearchCooldown[i] -= deltaTime;
                }
                
                // Treats a collector as hauling when its hold is at capacity, when it holds some
                // cargo in CargoFull, or when it is returning, waiting or unloading; e.g. 40 of
                // 100 cargo counts in CargoFull but not in Idle.
                bool cargoFullOrReturning = cargo[i] >= cap[i] || ((cargo[i] > 0f && state[i] == HarvesterState.CargoFull) || state[i] == HarvesterState.ReturningToRefinery || state[i] == HarvesterState.WaitingForRefinery || state[i] == HarvesterState.Unloading);

                if (cargoFullOrReturning)
                {                    
                    // Hauling collectors drop any star assignment so the gather branch below never
                    // sees a stale target.
                    isHarv[i] = false;
                    harvIndex[i] = -1;
                    targetIndex[i] = -1;
                    hasTarget[i] = false;

                    if (state[i] == HarvesterState.Unloading)
                    {
                        // Unloading continues only while the stored index still points at a live
                        // Refinery; otherwise the collector reverts to CargoFull and falls through
                        // to pick a new building this frame.
                        int unloadingIndex = buildIdx[i];
                        if (unloadingIndex >= 0 && unloadingIndex < Core.BuildingsList.Count &&
                            Core.BuildingsList[unloadingIndex] is Refinery unloadingRefinery &&
                            !unloadingRefinery.IsDestroyed)
                        {
                            isMoving[i] = false;
                            continue;
                        }
                        state[i] = HarvesterState.CargoFull;
                        buildIdx[i] = -1;
                    }
                    else if (state[i] == HarvesterState.WaitingForRefinery)
                    {
                        // A waiting collector stays put while its building exists and still has
                        // the refinery purpose; if not, both timers are zeroed so the search below
                        // runs at once.
                        int waitingIndex = buildIdx[i];
                        if (waitingIndex >= 0 && waitingIndex < Core.BuildingsList.Count)
                        {
                            var waitingBuilding = Core.BuildingsList[waitingIndex];
                            if (waitingBuilding != null && !waitingBuilding.IsDestroyed && waitingBuilding.Purpose == BuildingPurpose.Refinery)
                            {
                                isMoving[i] = false;
                                continue;
                            }
                        }
                        state[i] = HarvesterState.CargoFull;
                        buildIdx[i] = -1;
                        unloadRetry[i] = 0f;
                        buildingSearchCooldown[i] = 0f;
                    }

                    // Re-validates the stored building index against the live list, since
                    // buildings can be destroyed or the list can shrink between frames.
                    int selectedIndex = buildIdx[i];
                    bool refineryValid = selectedIndex >= 0 && selectedIndex < Core.BuildingsList.Count &&
                                         Core.BuildingsList[selectedIndex] != null &&
                                         !Core.BuildingsList[selectedIndex].IsDestroyed &&
                                         Core.BuildingsList[selectedIndex].Purpose == BuildingPurpose.Refinery;
                    int targetBuildingIndex = refineryValid ? selectedIndex : -1;
                    float targetDx;
                    float targetDy;
                    bool targetInAssignmentArea = false;

                    if (refineryValid)
                    {
                        var targetReturnPoint = Core.BuildingsList[selectedIndex].ReturnPoint;
                        targetDx = targetReturnPoint.X - x[i];
                        targetDy = targetReturnPoint.Y - y[i];
                        // A return point within 400 world units puts the collector in the area
                        // where its building is no longer reconsidered.
                        targetInAssignmentArea = targetDx * targetDx + targetDy * targetDy <= REFINERY_TARGET_LOCK_RADIUS * REFINERY_TARGET_LOCK_RADIUS;
                    }

                    // A collector returning to a valid building, still farther than 400 units from
                    // it, re-checks on cooldown expiry whether a closer non-excluded building now
                    // exists.
                    bool recheckCurrentRefinery = refineryValid &&
                                               state[i] == HarvesterState.ReturningToRefinery &&
                                               !targetInAssignmentArea &&
                                               buildingSearchCooldown[i] <= 0f;

                    // A collector without a valid building searches as soon as its cooldown
                    // allows.
                    bool chooseNewRefinery = !refineryValid && buildingSearchCooldown[i] <= 0f;
                    if (recheckCurrentRefinery || chooseNewRefinery)
                    {
                        // Passing create false returns null when the collector has no exclusions
                        // yet, which the search treats as excluding nothing.
                        var excludedBuildingIndices = GetRefineryJourneyExclusions(data, i, false);
                        int newTargetBuildingIndex = FindClosestBuildingByPurpose(x[i], y[i], BuildingPurpose.Refinery, excludedBuildingIndices);
                        // A failed search keeps the current valid building, or leaves -1 when
                        // there was none.
                        if (newTargetBuildingIndex >= 0)
                        {
                            targetBuildingIndex = newTargetBuildingIndex;
                        }
                        // A collector keeping a valid building waits 4 seconds before re-checking;
                        // one without waits (index mod 120 + 1) thirtieths of a second, e.g. index
                        // 5 waits 0.2 s and index 119 waits 4 s, spreading searches across frames.
                        buildingSearchCooldown[i] = refineryValid ? REFINERY_TARGET_REFRESH_INTERVAL : ((i % REFINERY_TARGET_REFRESH_SLOTS + 1) * 0.033333335f);
                    }

                    // With no building found the collector parks in CargoFull and searches again
                    // when its cooldown runs out.
                    if (targetBuildingIndex < 0)
                    {
                        state[i] = HarvesterState.CargoFull;
                        buildIdx[i] = -1;
                        isMoving[i] = false;
                        isTurning[i] = false;
                        turnAccum[i] = 0f;
                        continue;
                    }

                    // refineryTargetChanged covers both starting a return and switching buildings;
                    // wasAlreadyReturning is only the switch case.
                    bool refineryTargetChanged = state[i] != HarvesterState.ReturningToRefinery || buildIdx[i] != targetBuildingIndex;
                    bool wasAlreadyReturning = state[i] == HarvesterState.ReturningToRefinery && buildIdx[i] >= 0 && buildIdx[i] != targetBuildingIndex;
                    bool wasMoving = isMoving[i];
                    // A building given up mid-trip joins this haul's exclusions so later searches
                    // on the same trip cannot pick it again, and the queue recheck timer is set to
                    // -1.
                    if (wasAlreadyReturning)
                    {
                        GetRefineryJourneyExclusions(data, i, true).Add(buildIdx[i]);
                        unloadRetry[i] = -1f;
                    }
                    waiting[i] = false;
                    retargetDelay[i] = 0f;
                    retarget[i] = 0f;
                    fallback[i] = 0f;

                    state[i] = HarvesterState.ReturningToRefinery;
                    buildIdx[i] = targetBuildingIndex;
                    isMoving[i] = true;
                    // A turn restarts only on a new destination or when the collector was standing
                    // still, so an unchanged route keeps its turn progress.
                    if (refineryTargetChanged || !wasMoving)
                    {
                        isTurning[i] = true;
                        turnAccum[i] = 0f;
                    }
                    continue;
                }

                // A collector that has a field return location it has not yet reached heads there
                // before any star search.
                if (!reachedReturnField[i] && hasReturnFormation[i])
                {
                    state[i] = HarvesterState.ReturningToField;
                    isHarv[i] = false;
                    harvIndex[i] = -1;
                    targetIndex[i] = -1;
                    hasTarget[i] = false;
                    waiting[i] = false;
                    retargetDelay[i] = 0f;
                    isMoving[i] = true;
                    continue;
                }

                // Star re-picks run only every RETARGET_INTERVAL seconds; between them the
                // collector keeps its current assignment.
                retarget[i] += deltaTime;
                if (retarget[i] < RETARGET_INTERVAL) continue;
                retarget[i] = 0f;

                // FallbackTimer grows by one frame's deltaTime per re-pick tick, not by the full
                // half second; at 60 fps, about 0.0167 s a frame, it reaches 0.3 after roughly 18
                // ticks, about nine seconds.
                fallback[i] += deltaTime;
                float botX = x[i];
                float botY = y[i];

                bool hasCurrentTarget = false;
                int currentTarget = targetIndex[i];
                float currentTargetDistance = float.MaxValue;
                if (hasTarget[i] && currentTarget >= 0)
                {
                    // A depleted or despawned target is dropped, and the collector waits 0.25 s
                    // before retargeting with its fallback window reset.
                    if (!StarPool.GetActive(currentTarget) || StarPool.GetResourceHP(currentTarget) <= 0f)
                    {
                        targetIndex[i] = -1;
                        harvIndex[i] = -1;
                        hasTarget[i] = false;
                        isHarv[i] = false;
                        isMoving[i] = false;
                        waiting[i] = true;
                        retargetDelay[i] = 0.25f;
                        ResetFallbackTimer(data, i);
                        continue;
                    }

                    Vector3 pos = StarPool.GetPosition(currentTarget);
                    // Distances are measured to the star's centre, its position plus half its
                    // width and height.
                    float cx = pos.X + StarPool.GetWidth(currentTarget) * 0.5f;
                    float cy = pos.Y + StarPool.GetHeight(currentTarget) * 0.5f;
                    float cdx = cx - botX;
                    float cdy = cy - botY;
                    currentTargetDistance = MathF.Sqrt(cdx * cdx + cdy * cdy);
                    hasCurrentTarget = true;
                }

                // The full-pool scan is allowed only for collectors with no live target whose
                // fallback window has elapsed.
                bool allowGlobalScan = !hasCurrentTarget && fallback[i] >= GLOBAL_FALLBACK_INTERVAL;

                UpdateBotTarget(data, i, botX, botY, hasCurrentTarget, currentTargetDistance, allowGlobalScan);
            }
        }

        /// <summary>
        /// Finds which pool data belongs to by comparing its X array reference with each pool's,
        /// then returns that collector's entity; any other data yields null and no exclusions are
        /// tracked.
        /// </summary>
        private static BotEntityBase GetCollectorEntity(CollectorTargetingData data, int botIndex)
        {
            if (data.X == BotCollectorPool.X)
            {
                if (botIndex < 0 || botIndex >= BotCollectorPool.Count) return null;
                return BotCollectorPool.Instances[botIndex]?.Entity;
            }

            if (data.X == FriendlyBotCollectorPool.X)
            {
                if (botIndex < 0 || botIndex >= FriendlyBotCollectorPool.Count) return null;
                return FriendlyBotCollectorPool.Instances[botIndex]?.Entity;
            }

            return null;
        }

        private static HashSet<int> GetRefineryJourneyExclusions(CollectorTargetingData data, int botIndex, bool create)
        {
            var entity = GetCollectorEntity(data, botIndex);
            if (entity == null) return null;
            if (ExcludedRefineriesByCollector.TryGetValue(entity, out var excluded))
            {
                return excluded;
            }
            if (!create) return null;

            return ExcludedRefineriesByCollector.GetValue(entity,
                _ => new HashSet<int>());
        }

        private static void ClearRefineryJourneyExclusions(CollectorTargetingData data, int botIndex)
        {
            var entity = GetCollectorEntity(data, botIndex);
            if (entity != null)
            {
                ExcludedRefineriesByCollector.Remove(entity);
            }
        }

        /// <summary>
        /// Returns the list index of the nearest live building of the given purpose by squared
        /// distance to its return point, skipping excluded indices; -1 if none.
        /// </summary>
        private static int FindClosestBuildingByPurpose(float worldX, float worldY, BuildingPurpose purpose, HashSet<int> excludedBuildingIndices)
        {
            Interlocked.Increment(ref _refinerySearchCalls);
            var indices = BuildingPurposeIndex.Get(purpose);
            int bestIndex = -1;
            float bestDistSq = float.MaxValue;

            int count = indices.Count;
            for (int j = 0; j < count; j++)
            {
                int i = indices[j];
                if (i < 0 || i >= Core.BuildingsList.Count) continue;
                if (excludedBuildingIndices != null && excludedBuildingIndices.Contains(i)) continue;

                var building = Core.BuildingsList[i];
                if (building == null || building.IsDestroyed || building.Purpose != purpose) continue;

                var returnPoint = building.ReturnPoint;
                float dx = returnPoint.X - worldX;
                float dy = returnPoint.Y - worldY;
                float distSq = dx * dx + dy * dy;
                if (distSq >= bestDistSq) continue;

                bestDistSq = distSq;
                bestIndex = i;
            }
            return bestIndex;
        }
        /// <summary>
        /// Applies the result of GetClosestStarIndex: a returned index replaces the current target,
        /// while -1 keeps an existing target or clears a collector that had none.
        /// </summary>
        private static void UpdateBotTarget(CollectorTargetingData data, int botIndex, float botX, float botY, bool hasCurrentTarget, float currentTargetDistance, bool allowGlobalScan)
        {
            // When movement is locked the collector stops and loses its star target.
            if (Core.botMoveLocked)
            {
                data.IsMoving[botIndex] = false;
                data.TargetStarIndex[botIndex] = -1;
                data.HasTarget[botIndex] = false;
                return;
            }

            var (closestIndex, distanceSq, usedGlobalScan) = GetClosestStarIndex(botX, botY, hasCurrentTarget, currentTargetDistance, allowGlobalScan);

            if (closestIndex >= 0)
            {
                bool wasMoving = data.IsMoving[botIndex];
                int previousTarget = data.TargetStarIndex[botIndex];

                data.TargetStarIndex[botIndex] = closestIndex;
                data.HasTarget[botIndex] = true;
                data.IsMoving[botIndex] = true;

                // Turning restarts only when the collector was stationary or had no previous
                // target; switching to a closer star while moving keeps the current turn state.
                if (!wasMoving || previousTarget < 0)
                {
                    data.IsTurning[botIndex] = true;
                    data.TurnStepAccumulator[botIndex] = 0f;
                }

                // A successful full-pool scan restarts the fallback window, so the next full scan
                // needs the fallback time to build up again.
                if (usedGlobalScan)
                {
                    data.FallbackTimer[botIndex] = 0f;
                }
            }
            else if (data.HasTarget[botIndex])
            {
                // No closer star was found but the current one is still valid; an idle, stopped,
                // non-harvesting collector is set moving toward it again.
                if (!data.IsHarvesting[botIndex] && data.HarvestState[botIndex] == HarvesterState.Idle && !data.IsMoving[botIndex])
                {
                    data.IsMoving[botIndex] = true;
                    data.IsTurning[botIndex] = true;
                    data.TurnStepAccumulator[botIndex] = 0f;
                }
            }
            else
            {
                data.TargetStarIndex[botIndex] = -1;
                data.HasTarget[botIndex] = false;
                data.IsMoving[botIndex] = false;
            }
        }

        /// <summary>
        /// Finds the nearest live star centre, first within grid radius 1, then radius 2, and only
        /// if both are empty and allowGlobalScan is set, across the whole pool; the second tuple
        /// value is a plain distance, not squared.
        /// </summary>
        private static (int index, float distanceSq, bool usedGlobalScan) GetClosestStarIndex(float botX, float botY, bool hasCurrentTarget, float currentTargetDistance, bool allowGlobalScan)
        {
            int bestIndex = -1;
            float bestDistSq = float.MaxValue;
            bool usedGlobalScan = false;

            // The wider radius is tried only when the first returns nothing.
            var nearby = SpatialGrid.GetNearbyStars(botX, botY, 1);
            if (nearby.Count == 0)
                nearby = SpatialGrid.GetNearbyStars(botX, botY, 2);

            if (nearby.Count > 0)
            {
                for (int n = 0; n < nearby.Count; n++)
                {
                    int i = nearby[n];
                    if (!StarPool.GetActive(i) || StarPool.GetResourceHP(i) <= 0f)
                        continue;

                    Vector3 pos = StarPool.GetPosition(i);
                    float cx = pos.X + StarPool.GetWidth(i) * 0.5f;
                    float cy = pos.Y + StarPool.GetHeight(i) * 0.5f;
                    float dx = cx - botX;
                    float dy = cy - botY;
                    // This holds the square root, so comparisons here and against
                    // currentTargetDistance are in plain distance units.
                    float distSq = MathF.Sqrt(dx * dx + dy * dy);
                    if (distSq >= bestDistSq) continue;
                    bestDistSq = distSq;
                    bestIndex = i;
                }

                // With a current target, a nearby star wins only if strictly closer; e.g. current
                // at 50 and best candidate at 50 returns -1 and the current target stays.
                if (hasCurrentTarget)
                {
                    if (bestIndex >= 0 && bestDistSq < currentTargetDistance)
                        return (bestIndex, bestDistSq, usedGlobalScan);
                    else
                        return (-1, currentTargetDistance, usedGlobalScan);
                }
                return (bestIndex, bestDistSq, usedGlobalScan);
            }

            // Nothing nearby and no full scan allowed: report no candidate, carrying the current
            // distance if there is one.
            if (!allowGlobalScan)
                return (-1, hasCurrentTarget ? currentTargetDistance : float.MaxValue, false);

            int activeCount = StarPool.ActiveCount;
            if (activeCount == 0)
                return (-1, hasCurrentTarget ? currentTargetDistance : float.MaxValue, false);

            int capacity = StarPool.Capacity;
            float minDistSq = float.MaxValue;
            // Walks every pool slot up to Capacity rather than ActiveCount, skipping inactive or
            // depleted slots.
            for (int i = 0; i < capacity; i++)
            {
                if (!StarPool.GetActive(i) || StarPool.GetResourceHP(i) <= 0f)
                    continue;

                Vector3 pos = StarPool.GetPosition(i);
                float cx = pos.X + StarPool.GetWidth(i) * 0.5f;
                float cy = pos.Y + StarPool.GetHeight(i) * 0.5f;
                float dx = cx - botX;
                float dy = cy - botY;
                // The scan compares squared distances and takes one square root at the end,
                // matching the units of the nearby branch.
                float distSq = dx * dx + dy * dy;
                if (distSq >= minDistSq) continue;
                minDistSq = distSq;
                bestIndex = i;
                usedGlobalScan = true;
            }

            if (bestIndex < 0)
            {
                return (-1, hasCurrentTarget ? currentTargetDistance : float.MaxValue, false);
            }

            bestDistSq = MathF.Sqrt(minDistSq);
            return (bestIndex, bestDistSq, usedGlobalScan);
        }

        /// <summary>
        /// Returns the search count since the last call and resets it to zero in one atomic step.
        /// </summary>
        public static int ConsumeRefinerySearchCalls()
        {
            return Interlocked.Exchange(ref _refinerySearchCalls, 0);
        }
        
        /// <summary>
        /// Average milliseconds per Update pass that got past the early returns; 0 before any such
        /// pass.
        /// </summary>
        public static double GetTargetingAvgMs() => _targetingFrames == 0 ? 0 : (_targetingTicksTotal * 1000.0 / Stopwatch.Frequency) / _targetingFrames;

        /// <summary>
        /// Restarts a collector's fallback window and clears its global-scan flag; null data and
        /// out-of-range indices are ignored.
        /// </summary>
        public static void ResetFallbackTimer(CollectorTargetingData data, int botIndex)
        {
            if (data == null) return;
            if (botIndex < 0 || botIndex >= data.GetCount()) return;
            data.FallbackTimer[botIndex] = 0f;
            data.GlobalScanUsedThisWindow[botIndex] = false;
        }
    }
}
