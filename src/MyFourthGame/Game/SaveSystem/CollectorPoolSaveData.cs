/*
 * Plain data class for one faction's collector pool in a saved match: the pool capacity, the live
 * count, one record per live slot and the faction's movement runtime block. System.Text.Json fills
 * it through the parameterless constructor. It holds no logic, so the rules tying its members
 * together (capacity 50000, Slots exactly Count long, every movement array Count long) are kept by
 * CollectorSaveSystem, which captures, validates and restores it.
 */
using System;

namespace MyFourthGame.Game.SaveSystem
{
    /// <summary>
    /// A new object describes an empty pool: Count 0, no slots and empty movement arrays. Saved
    /// data can still carry null in Slots or MovementRuntime, which validation rejects.
    /// </summary>
    public sealed class CollectorPoolSaveData
    {
        /// <summary>
        /// Pool capacity at save time. Capture writes 50000, and restore accepts only a value equal
        /// to the current capacity.
        /// </summary>
        public int MaxBots { get; set; }

        /// <summary>
        /// Number of live units, 0 to MaxBots; slots 0 to Count-1 are the live ones.
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// One record per live slot, indexed by pool slot, so its length must equal Count.
        /// </summary>
        public CollectorSlotSaveData[] Slots { get; set; } =
            Array.Empty<CollectorSlotSaveData>();

        /// <summary>
        /// The faction's per-unit movement arrays, each Count long, plus its debug timer.
        /// </summary>
        public CollectorMovementRuntimeSaveData MovementRuntime { get; set; } =
            new CollectorMovementRuntimeSaveData();
    }
}
