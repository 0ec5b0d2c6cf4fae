/*
 * Tracks building and wall ids whose GPU data must be rebuilt, in two sets under one shared lock.
 * Each Consume call copies one set into a caller-owned list and empties that set. RequestFullReset
 * discards both pending sets and sets a flag; ConsumeFullResetRequest reads and clears it, so a
 * true result is seen once. Clear drops everything, including the flag.
 */
using System.Collections.Generic;

namespace MyFourthGame.Engine.Rendering
{
    public static class StructureGpuChangeTracker
    {
        private static readonly HashSet<int> _dirtyBuildings = new HashSet<int>();
        private static readonly HashSet<int> _dirtyWalls = new HashSet<int>();
        private static readonly object _sync = new object();
        private static bool _fullResetRequested;


        /// <summary>
        /// Returns true only the first time an id is marked since the last ConsumeBuildings, Clear
        /// or RequestFullReset, which lets callers skip duplicate work.
        /// </summary>
        public static bool MarkBuildingDirty(int buildingId)
        {
            lock (_sync)
            {
                return _dirtyBuildings.Add(buildingId);
            }
        }

        public static void MarkWallDirty(int wallId)
        {
            lock (_sync)
            {
                _dirtyWalls.Add(wallId);
            }
        }

        public static void ConsumeBuildings(List<int> outList)
        {
            // There is no null check here, so a null outList throws before the lock is taken.
            outList.Clear();
            lock (_sync)
            {
                foreach (var id in _dirtyBuildings)
                    outList.Add(id);
                _dirtyBuildings.Clear();
            }
        }

        public static void ConsumeWalls(List<int> outList)
        {
            outList.Clear();
            lock (_sync)
            {
                foreach (var id in _dirtyWalls)
                    outList.Add(id);
                _dirtyWalls.Clear();
            }
        }

        public static void Clear()
        {
            lock (_sync)
            {
                _dirtyBuildings.Clear();
                _dirtyWalls.Clear();
                _fullResetRequested = false;
            }
        }

        public static void RequestFullReset()
        {
            lock (_sync)
            {
                _dirtyBuildings.Clear();
                _dirtyWalls.Clear();
                _fullResetRequested = true;
            }
        }

        public static bool ConsumeFullResetRequest()
        {
            lock (_sync)
            {
                var requested = _fullResetRequested;
                _fullResetRequested = false;
                return requested;
            }
        }
    }
}
