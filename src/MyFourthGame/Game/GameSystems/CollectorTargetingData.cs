/*
 * Groups the subset of a faction's per-bot arrays used for choosing targets and refinery trips,
 * plus a live count delegate, into one object so a single targeting routine can run on either
 * faction. Every array is supplied by the caller and kept by reference. Nothing is allocated or
 * validated here, and entry i of each array describes the same bot.
 */
using System;

namespace MyFourthGame.Game.GameSystems
{
    /// <summary>
    /// Unlike the movement data, it has no faction, random generator or owned arrays, and it adds
    /// GlobalScanUsedThisWindow, which the movement data does not carry.
    /// </summary>
    public sealed class CollectorTargetingData
    {
        /// <summary>
        /// Read through the delegate on each call, so it follows the owner's current count while
        /// the arrays stay the ones given at construction.
        /// </summary>
        public Func<int> GetCount { get; }
        public float[] X { get; }
        public float[] Y { get; }
        public int[] TargetStarIndex { get; }
        public bool[] HasTarget { get; }
        public bool[] IsHarvesting { get; }
        public int[] HarvestStarIndex { get; }
        public float[] StarCargo { get; }
        public float[] StarCargoCapacity { get; }
        public HarvesterState[] HarvestState { get; }
        public int[] TargetBuildingIndex { get; }
        public float[] RetargetTimer { get; }
        public float[] FallbackTimer { get; }
        /// <summary>
        /// The only per-bot array here with no counterpart in the movement data; like the rest, it
        /// is stored as passed.
        /// </summary>
        public bool[] GlobalScanUsedThisWindow { get; }
        public bool[] IsMoving { get; }
        public bool[] IsTurning { get; }
        public float[] TurnStepAccumulator { get; }
        public float[] RetargetDelay { get; }
        public bool[] WaitingToRetarget { get; }
        public float[] RefinerySearchCooldown { get; }
        public float[] RefineryQueueRecheckTimer { get; }
        public bool[] HasHarvestReturnLocation { get; }
        public bool[] HasReachedReturnField { get; }

        public CollectorTargetingData(
            Func<int> getCount,
            float[] x,
            float[] y,
            int[] targetStarIndex,
            bool[] hasTarget,
            bool[] isHarvesting,
            int[] harvestStarIndex,
            float[] starCargo,
            float[] starCargoCapacity,
            HarvesterState[] harvestState,
            int[] targetBuildingIndex,
            float[] retargetTimer,
            float[] fallbackTimer,
            bool[] globalScanUsedThisWindow,
            bool[] isMoving,
            bool[] isTurning,
            float[] turnStepAccumulator,
            float[] retargetDelay,
            bool[] waitingToRetarget,
            float[] refinerySearchCooldown,
            float[] refineryQueueRecheckTimer,
            bool[] hasHarvestReturnLocation,
            bool[] hasReachedReturnField)
        {
            // Plain reference assignments: a null argument is stored unchanged, and when the
            // caller passes the same arrays to the movement data, both objects read and write the
            // same storage.
            GetCount = getCount;
            X = x;
            Y = y;
            TargetStarIndex = targetStarIndex;
            HasTarget = hasTarget;
            IsHarvesting = isHarvesting;
            HarvestStarIndex = harvestStarIndex;
            StarCargo = starCargo;
            StarCargoCapacity = starCargoCapacity;
            HarvestState = harvestState;
            TargetBuildingIndex = targetBuildingIndex;
            RetargetTimer = retargetTimer;
            FallbackTimer = fallbackTimer;
            GlobalScanUsedThisWindow = globalScanUsedThisWindow;
            IsMoving = isMoving;
            IsTurning = isTurning;
            TurnStepAccumulator = turnStepAccumulator;
            RetargetDelay = retargetDelay;
            WaitingToRetarget = waitingToRetarget;
            RefinerySearchCooldown = refinerySearchCooldown;
            RefineryQueueRecheckTimer = refineryQueueRecheckTimer;
            HasHarvestReturnLocation = hasHarvestReturnLocation;
            HasReachedReturnField = hasReachedReturnField;
        }
    }
}
