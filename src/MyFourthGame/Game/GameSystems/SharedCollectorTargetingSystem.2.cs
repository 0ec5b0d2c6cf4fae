/*
 * Assigns each collector bot in a CollectorTargetingData set either a refinery to unload at or a
 * star to harvest, once per frame. Update splits the bots into batches of eight and runs
 * UpdateRange on the job system for them. For each bot, UpdateRange first handles refinery-bound
 * and field-return states. Then, at most every half second, it checks the current star and calls
 * UpdateBotTarget, which asks GetClosestStarIndex for a nearer star from the spatial grid or,
 * after enough idle ticks, from a scan of the whole star pool. Each range writes only the array
 * slots of its own bots, and the static counters feed the diagnostics getters.
 */
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Simulation;
using MyFourthGame.Game.GameObjects;
using Vector3 = MyFourthGame.Engine.Math.Vector3;

namespace MyFourthGame.Game.GameSystems;

/// <summary>
/// Operates on CollectorTargetingData to find and assign star targets to collector pool members.
/// </summary>
public static class SharedCollectorTargetingSystem
{
    /// <summary>
    /// Minimum time between star retarget checks for one bot. RetargetTimer adds deltaTime every
    /// frame, and the check runs only when the timer reaches this value, after which it restarts
    /// from zero.
    /// </summary>
    private const float RETARGET_INTERVAL      = 0.5f;
    // Time a bot without a current target must accumulate on its retarget ticks
    // before it may fall back to the global scan over every star in the pool.
    private const float GLOBAL_FALLBACK_INTERVAL = 0.3f;

    // Number of bots per job batch when the targeting update is spread across
    // worker threads.
    private const int ChunkSize = 8;

    // Diagnostics counters: total ticks spent in Update and the number of
    // Update calls, exposed as an average via GetTargetingAvgMs.
    private static long _targetingTicksTotal;
    private static int _targetingFrames;
    // Count of refinery searches since the last ConsumeRefinerySearchCalls.
    private static int _refinerySearchCalls;

    /// <summary>
    /// Runs one targeting pass over every bot in data. It returns early and records no timing when
    /// data is null, startup grace has not finished, the game is paused, bot movement is locked or
    /// the set is empty, so GetTargetingAvgMs averages only passes that actually scheduled work.
    /// </summary>
    public static void Update(CollectorTargetingData data, float deltaTime)
    {
        if (data == null || !Core.StartupGraceComplete || Core.IsPaused || Core.botMoveLocked)
        {
            return;
        }

        var ticksStart = System.Diagnostics.Stopwatch.GetTimestamp();

        int count = data.GetCount();
        if (count <= 0)
            return;

        JobSystem.BeginFrame();
        JobSystem.ScheduleRange(count, ChunkSize, (start, end) => UpdateRange(data, start, end, deltaTime));
        JobSystem.Complete();

        var ticksEnd = System.Diagnostics.Stopwatch.GetTimestamp();
        // These two totals are changed only here, outside the worker ranges, so they use plain
        // increments, unlike the interlocked refinery counter.
        _targetingTicksTotal += ticksEnd - ticksStart;
        _targetingFrames++;
    }

    /// <summary>Called by JobSystem workers for each [start, end) range. Contains the per-bot loop body.</summary>
    private static void UpdateRange(CollectorTargetingData data, int start, int end, float deltaTime)
    {
        // Clamps the range to the current count so that a range can never index past the bots that
        // exist now.
        if (start < 0) start = 0;
        int dataCount = data.GetCount();
        if (end > dataCount) end = dataCount;

        // Array references are read once per range. Every write below goes to the slot of the bot
        // being processed, so ranges on different workers touch separate slots.
        float[] posXs = data.X;
        float[] posYs = data.Y;
        int[] targetStarIndexes = data.TargetStarIndex;
        bool[] hasTargetFlags = data.HasTarget;
        bool[] isHarvestingFlags = data.IsHarvesting;
        int[] harvestStarIndexes = data.HarvestStarIndex;
        float[] starCargos = data.StarCargo;
        float[] cargoCapacities = data.StarCargoCapacity;
        HarvesterState[] harvestStates = data.HarvestState;
        int[] targetBuildingIndexes = data.TargetBuildingIndex;
        float[] retargetTimers = data.RetargetTimer;
        float[] fallbackTimers = data.FallbackTimer;
        bool[] isMovingFlags = data.IsMoving;
        bool[] isTurningFlags = data.IsTurning;
        float[] turnStepAccumulator = data.TurnStepAccumulator;
        float[] retargetDelay = data.RetargetDelay;
        bool[] waitingToRetarget = data.WaitingToRetarget;
        float[] refinerySearchCooldown = data.RefinerySearchCooldown;
        float[] refineryQueueRecheckTimer = data.RefineryQueueRecheckTimer;
        bool[] hasHarvestReturnLocationFlags = data.HasHarvestReturnLocation;
        bool[] hasReachedReturnFieldFlags = data.HasReachedReturnField;
        // Refinery searches are throttled per bot by RefinerySearchCooldown. Bots
        // whose search finds no refinery idle in CargoFull until the cooldown expires.
        for (int botIndex = start; botIndex < end; botIndex++)
        {
            // LeavingRefinery bots skip all other handling this frame, including the refinery
            // cooldown countdown below.
            if (harvestStates[botIndex] == HarvesterState.LeavingRefinery)
            {
                // Bot is exiting the queue. Clear any residual harvest
                // targeting and keep it moving.
                isHarvestingFlags[botIndex] = false;
                harvestStarIndexes[botIndex] = -1;
                targetStarIndexes[botIndex] = -1;
                hasTargetFlags[botIndex] = false;
                waitingToRetarget[botIndex] = false;
                retargetDelay[botIndex] = 0f;
                isMovingFlags[botIndex] = true;
                continue;
            }

            // The cooldown counts down by deltaTime and may go negative. Any value at or below
            // zero permits a new refinery search.
            if (refinerySearchCooldown[botIndex] > 0f)
            {
                refinerySearchCooldown[botIndex] -= deltaTime;
            }

            // A bot has unload work when its cargo has reached capacity, when it is in CargoFull
            // with any cargo, or when it is already in one of the three refinery states. Example:
            // cargo 3 of capacity 10 counts in CargoFull, but cargo 3 in SeekingStars does not.
            bool hasUnloadWorkThisFrame =
                starCargos[botIndex] >= cargoCapacities[botIndex] ||
                (starCargos[botIndex] > 0f && harvestStates[botIndex] == HarvesterState.CargoFull) ||
                harvestStates[botIndex] == HarvesterState.ReturningToRefinery ||
                harvestStates[botIndex] == HarvesterState.WaitingForRefinery ||
                harvestStates[botIndex] == HarvesterState.Unloading;

            if (hasUnloadWorkThisFrame)
            {
                // Star targeting is dropped while unload work is pending, and the branch always
                // ends in continue, so the retarget logic below never runs for these bots this
                // frame.
                isHarvestingFlags[botIndex] = false;
                harvestStarIndexes[botIndex] = -1;
                targetStarIndexes[botIndex] = -1;
                hasTargetFlags[botIndex] = false;

                // If an Unloading bot's building index is out of range, is not a Refinery or is
                // destroyed, the bot drops to CargoFull with no building and goes on to refinery
                // selection below in the same frame.
                if (harvestStates[botIndex] == HarvesterState.Unloading)
                {
                    int tbIdx = targetBuildingIndexes[botIndex];
                    if (tbIdx >= 0 && tbIdx < Core.BuildingsList.Count &&
                        Core.BuildingsList[tbIdx] is Refinery activeRefinery &&
                        !activeRefinery.IsDestroyed)
                    {
                        // R20.C: keep the unload-state machine alive; the refinery's
                        // own UnloadHarvesters drives the hold-timer countdown.
                        isMovingFlags[botIndex] = false;
                        continue;
                    }

                    harvestStates[botIndex] = HarvesterState.CargoFull;
                    targetBuildingIndexes[botIndex] = -1;
                }

                // The holder only has to be a live building with Refinery purpose. If it is gone,
                // the bot drops to CargoFull and both refinery timers are zeroed, which lets the
                // search below run at once in this same frame.
                if (harvestStates[botIndex] == HarvesterState.WaitingForRefinery)
                {
                    int holdIdx = targetBuildingIndexes[botIndex];
                    if (holdIdx >= 0 && holdIdx < Core.BuildingsList.Count)
                    {
                        Building holder = Core.BuildingsList[holdIdx];
                        if (holder != null && !holder.IsDestroyed && holder.Purpose == BuildingPurpose.Refinery)
                        {
                            // Park while the refinery still exists.
                            isMovingFlags[botIndex] = false;
                            continue;
                        }
                    }

                    harvestStates[botIndex] = HarvesterState.CargoFull;
                    targetBuildingIndexes[botIndex] = -1;
                    refineryQueueRecheckTimer[botIndex] = 0f;
                    refinerySearchCooldown[botIndex] = 0f;
                }

                // A stored building index stays in use only while it is in range, non-null, not
                // destroyed and still has Refinery purpose. Otherwise a new search is needed.
                int targetRefineryIdx = targetBuildingIndexes[botIndex];
                bool hasValidRefinery = targetRefineryIdx >= 0 && targetRefineryIdx < Core.BuildingsList.Count &&
                                        Core.BuildingsList[targetRefineryIdx] != null &&
                                        !Core.BuildingsList[targetRefineryIdx].IsDestroyed &&
                                        Core.BuildingsList[targetRefineryIdx].Purpose == BuildingPurpose.Refinery;

                int selectedRefineryIdx = -1;
                if (hasValidRefinery)
                {
                    selectedRefineryIdx = targetRefineryIdx;
                }
                else if (refinerySearchCooldown[botIndex] <= 0f)
                {
                    selectedRefineryIdx = FindClosestBuildingByPurpose(posXs[botIndex], posYs[botIndex], BuildingPurpose.Refinery);
                    refinerySearchCooldown[botIndex] = 5f;
                }

                // Reached both when the search found nothing and when the cooldown blocked a
                // search. In either case the bot stands still in CargoFull with turning cleared.
                if (selectedRefineryIdx < 0)
                {
                    harvestStates[botIndex] = HarvesterState.CargoFull;
                    targetBuildingIndexes[botIndex] = -1;
                    isMovingFlags[botIndex] = false;
                    isTurningFlags[botIndex] = false;
                    turnStepAccumulator[botIndex] = 0f;
                    continue;
                }

                // True when the bot is just entering ReturningToRefinery or switching refineries.
                // In that case, or when the bot was standing still, the turn step restarts. A bot
                // already moving to the same refinery keeps its current turn.
                bool wasReturning = harvestStates[botIndex] != HarvesterState.ReturningToRefinery ||
                                    targetBuildingIndexes[botIndex] != selectedRefineryIdx;
                bool wasMoving = isMovingFlags[botIndex];
                waitingToRetarget[botIndex] = false;
                retargetDelay[botIndex] = 0f;
                // Retarget and fallback timers are zeroed so that star retargeting starts a fresh
                // half-second interval once unloading ends.
                retargetTimers[botIndex] = 0f;
                fallbackTimers[botIndex] = 0f;
                harvestStates[botIndex] = HarvesterState.ReturningToRefinery;
                targetBuildingIndexes[botIndex] = selectedRefineryIdx;
                isMovingFlags[botIndex] = true;
                if (wasReturning || !wasMoving)
                {
                    isTurningFlags[botIndex] = true;
                    turnStepAccumulator[botIndex] = 0f;
                }
                continue;
            }

            // A bot that has a stored harvest return location but has not reached that field is
            // sent back there before any star search. Its star targeting stays cleared until
            // HasReachedReturnField becomes true.
            if (!hasReachedReturnFieldFlags[botIndex] && hasHarvestReturnLocationFlags[botIndex])
            {
                harvestStates[botIndex] = HarvesterState.ReturningToField;
                isHarvestingFlags[botIndex] = false;
                harvestStarIndexes[botIndex] = -1;
                targetStarIndexes[botIndex] = -1;
                hasTargetFlags[botIndex] = false;
                waitingToRetarget[botIndex] = false;
                retargetDelay[botIndex] = 0f;
                isMovingFlags[botIndex] = true;
                continue;
            }

            // Example: at deltaTime 0.1 the timer reaches 0.5 on the fifth frame, the checks below
            // run, and it restarts at 0.
            retargetTimers[botIndex] += deltaTime;
            if (retargetTimers[botIndex] < RETARGET_INTERVAL)
                continue;

            retargetTimers[botIndex] = 0f;
            // Each retarget tick adds only this frame's deltaTime, not the elapsed interval. At
            // deltaTime 0.1 the timer grows by 0.1 every half second, so it needs about three
            // ticks (roughly 1.5 s) to reach 0.3.
            fallbackTimers[botIndex] += deltaTime;

            float botX = posXs[botIndex];
            float botY = posYs[botIndex];

            // Distance is measured from the bot to the centre of the star's width and height box,
            // the same measure GetClosestStarIndex uses, so the two distances can be compared
            // directly.
            bool hasCurrentTarget = false;
            int currentTargetIndex = targetStarIndexes[botIndex];
            float currentTargetDistance = float.MaxValue;
            if (hasTargetFlags[botIndex] && currentTargetIndex >= 0)
            {
                if (StarPool.GetActive(currentTargetIndex) && StarPool.GetResourceHP(currentTargetIndex) > 0f)
                {
                    Vector3 starPos = StarPool.GetPosition(currentTargetIndex);
                    float starX = starPos.X + StarPool.GetWidth(currentTargetIndex) * 0.5f;
                    float starY = starPos.Y + StarPool.GetHeight(currentTargetIndex) * 0.5f;
                    float dx = starX - botX;
                    float dy = starY - botY;
                    currentTargetDistance = System.MathF.Sqrt(dx * dx + dy * dy);
                    hasCurrentTarget = true;
                }
                else
                {
                    targetStarIndexes[botIndex] = -1;
                    harvestStarIndexes[botIndex] = -1;
                    hasTargetFlags[botIndex] = false;
                    isHarvestingFlags[botIndex] = false;
                    isMovingFlags[botIndex] = false;
                    waitingToRetarget[botIndex] = true;
                    retargetDelay[botIndex] = 0.25f;
                    ResetFallbackTimer(data, botIndex);
                    continue;
                }
            }

            // Only a bot with no live target and enough accumulated fallback time may use the
            // pool-wide scan.
            bool allowGlobalScan = !hasCurrentTarget &&
                                   fallbackTimers[botIndex] >= GLOBAL_FALLBACK_INTERVAL;

            UpdateBotTarget(data, botIndex, botX, botY, hasCurrentTarget, currentTargetDistance, allowGlobalScan);
        }
    }

    /// <summary>
    /// Returns the index of the closest live building of the given purpose, measured to its
    /// return point, or -1 if none exist. Scans the purpose index for that building type.
    /// </summary>
    private static int FindClosestBuildingByPurpose(float worldX, float worldY, BuildingPurpose purpose)
    {
        // Interlocked is used because this search runs inside UpdateRange on job-system workers.
        Interlocked.Increment(ref _refinerySearchCalls);
        var refIdx = BuildingPurposeIndex.Get(purpose);
        int closestIndex = -1;
        float closestDistanceSq = float.MaxValue;
        for (int i = 0; i < refIdx.Count; i++)
        {
            int bIdx = refIdx[i];
            // Each entry from the purpose index is checked against the current building list, and
            // the building's purpose is checked again, so stale entries are skipped rather than
            // returned.
            if (bIdx < 0 || bIdx >= Core.BuildingsList.Count) continue;
            Building bld = Core.BuildingsList[bIdx];
            if (bld == null || bld.IsDestroyed || bld.Purpose != purpose) continue;
            var rp = bld.ReturnPoint;
            float dx = rp.X - worldX;
            float dy = rp.Y - worldY;
            float distSq = dx * dx + dy * dy;
            // Squared distance is enough because only the ordering matters. The strict comparison
            // means a tie keeps the earlier entry.
            if (distSq < closestDistanceSq) { closestDistanceSq = distSq; closestIndex = bIdx; }
        }
        return closestIndex;
    }

    /// <summary>
    /// Applies the result of GetClosestStarIndex to one bot. A non-negative index replaces the
    /// target and starts movement. A -1 result keeps an existing target, or clears the bot when it
    /// had none.
    /// </summary>
    private static void UpdateBotTarget(
        CollectorTargetingData data,
        int botIndex,
        float botX,
        float botY,
        bool hasCurrentTarget,
        float currentTargetDistance,
        bool allowGlobalScan)
    {
        // With bot movement locked, the bot is stopped and loses its star target before any
        // search.
        if (Core.botMoveLocked)
        {
            data.IsMoving[botIndex] = false;
            data.TargetStarIndex[botIndex] = -1;
            data.HasTarget[botIndex] = false;
            return;
        }
        var result = GetClosestStarIndex(
            botX,
            botY,
            hasCurrentTarget,
            currentTargetDistance,
            allowGlobalScan);
        int newTarget = result.Item1;
        bool newTargetWasGlobal = result.Item3;

        if (newTarget >= 0)
        {
            bool wasMoving = data.IsMoving[botIndex];
            int oldTarget = data.TargetStarIndex[botIndex];

            data.TargetStarIndex[botIndex] = newTarget;
            data.HasTarget[botIndex] = true;
            data.IsMoving[botIndex] = true;

            // Example: a moving bot switching from star 4 to star 9 keeps its turn state. A bot
            // that was stopped, or had target -1, starts a new turn from step 0.
            if (!wasMoving || oldTarget < 0)
            {
                data.IsTurning[botIndex] = true;
                data.TurnStepAccumulator[botIndex] = 0f;
            }

            // Reset the fallback timer once a global scan has produced a target.
            if (newTargetWasGlobal)
            {
                data.FallbackTimer[botIndex] = 0f;
            }
        }
        else if (data.HasTarget[botIndex])
        {
            // A -1 result with HasTarget still set means the current target is still the best. If
            // the bot is idle, seeking and not harvesting, it is set moving toward that target
            // again.
            if (!data.IsHarvesting[botIndex] &&
                data.HarvestState[botIndex] == HarvesterState.SeekingStars &&
                !data.IsMoving[botIndex])
            {
                data.IsMoving[botIndex] = true;
                data.IsTurning[botIndex] = true;
                data.TurnStepAccumulator[botIndex] = 0f;
            }
        }
        else
        {
            // No new star and no current target, so the bot stops. On a later tick, accumulated
            // fallback time may allow the pool-wide scan.
            data.TargetStarIndex[botIndex] = -1;
            data.HasTarget[botIndex] = false;
            data.IsMoving[botIndex] = false;
        }
    }

    /// <summary>
    /// Returns the star index or -1, its distance, and whether it came from the pool-wide scan. The
    /// grid is queried at radius 1, and at radius 2 only if that returns nothing. If the grid
    /// returns any indexes, the answer comes from them alone, even when all of them are inactive.
    /// The pool-wide scan runs only when the grid returned no indexes and allowGlobalScan is set.
    /// </summary>
    private static (int, float, bool) GetClosestStarIndex(
        float botX,
        float botY,
        bool hasCurrentTarget,
        float currentTargetDistance,
        bool allowGlobalScan)
    {
        int closestIndex = -1;
        float closestDistance = float.MaxValue;
        bool foundViaGlobal = false;

        List<int> nearbyIndexes = SpatialGrid.GetNearbyStars(botX, botY, 1);
        if (nearbyIndexes.Count == 0)
            nearbyIndexes = SpatialGrid.GetNearbyStars(botX, botY, 2);

        if (nearbyIndexes.Count > 0)
        {
            for (int i = 0; i < nearbyIndexes.Count; i++)
            {
                int starIndex = nearbyIndexes[i];
                if (!StarPool.GetActive(starIndex) || StarPool.GetResourceHP(starIndex) <= 0f)
                    continue;

                Vector3 starPos = StarPool.GetPosition(starIndex);
                float starX = starPos.X + StarPool.GetWidth(starIndex) * 0.5f;
                float starY = starPos.Y + StarPool.GetHeight(starIndex) * 0.5f;
                float dx = starX - botX;
                float dy = starY - botY;
                float dist = System.MathF.Sqrt(dx * dx + dy * dy);

                if (dist < closestDistance)
                {
                    closestDistance = dist;
                    closestIndex = starIndex;
                }
            }

            // A candidate must be strictly closer than the current target. Example: with the
            // current target at 40, a grid star at 35 is returned; one at 40 or more gives -1, so
            // the bot keeps its target.
            if (hasCurrentTarget)
            {
                if (closestIndex >= 0 && closestDistance < currentTargetDistance)
                    return (closestIndex, closestDistance, false);
                return (-1, currentTargetDistance, false);
            }

            return (closestIndex, closestDistance, false);
        }

        // Without permission for a global scan, the result is -1, carrying the current target's
        // distance if there is one.
        if (!allowGlobalScan)
        {
            float fallbackDistance = hasCurrentTarget ? currentTargetDistance : float.MaxValue;
            return (-1, fallbackDistance, false);
        }

        if (StarPool.ActiveCount == 0)
        {
            float fallbackDistance = hasCurrentTarget ? currentTargetDistance : float.MaxValue;
            return (-1, fallbackDistance, false);
        }

        // Scans every pool slot up to capacity and skips inactive or depleted stars. Squared
        // distances are compared so that only the winner needs a square root.
        int capacity = StarPool.Capacity;
        float globalClosestDistanceSq = float.MaxValue;
        for (int starIndex = 0; starIndex < capacity; starIndex++)
        {
            if (!StarPool.GetActive(starIndex) || StarPool.GetResourceHP(starIndex) <= 0f)
                continue;

            Vector3 starPos = StarPool.GetPosition(starIndex);
            float starX = starPos.X + StarPool.GetWidth(starIndex) * 0.5f;
            float starY = starPos.Y + StarPool.GetHeight(starIndex) * 0.5f;
            float dx = starX - botX;
            float dy = starY - botY;
            float distSq = dx * dx + dy * dy;

            if (distSq < globalClosestDistanceSq)
            {
                globalClosestDistanceSq = distSq;
                closestIndex = starIndex;
                foundViaGlobal = true;
            }
        }

        if (closestIndex < 0)
        {
            float fallbackDistance = hasCurrentTarget ? currentTargetDistance : float.MaxValue;
            return (-1, fallbackDistance, false);
        }

        // The result is flagged as global, which makes UpdateBotTarget reset the bot's fallback
        // timer.
        closestDistance = System.MathF.Sqrt(globalClosestDistanceSq);
        return (closestIndex, closestDistance, foundViaGlobal);
    }

    /// <summary>
    /// Reads and clears the count of <see cref="FindClosestBuildingByPurpose"/>
    /// invocations since the previous call.
    /// </summary>
    public static int ConsumeRefinerySearchCalls() =>
        Interlocked.Exchange(ref _refinerySearchCalls, 0);

    /// <summary>
    /// Average ms spent inside Update per call, over all calls so far.
    /// 0 when Update has not run yet.
    /// </summary>
    public static double GetTargetingAvgMs()
    {
        // Example: 2,000,000 total ticks at a frequency of 10,000,000 per second is 200 ms, which
        // averages 2 ms over 100 frames.
        if (_targetingFrames == 0) return 0;
        return (_targetingTicksTotal * 1000.0 / System.Diagnostics.Stopwatch.Frequency) / _targetingFrames;
    }

    /// <summary>Resets a bot's global-scan fallback timer and clears its
    /// global-scan-used flag for the current window.</summary>
    public static void ResetFallbackTimer(CollectorTargetingData data, int botIndex)
    {
        // Null data and out-of-range indexes are ignored. Within this file it runs when a bot's
        // current star has vanished.
        if (data == null || botIndex < 0 || botIndex >= data.GetCount())
            return;

        data.FallbackTimer[botIndex] = 0f;
        data.GlobalScanUsedThisWindow[botIndex] = false;
    }
}
