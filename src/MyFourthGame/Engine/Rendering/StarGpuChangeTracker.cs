/*
 * Collects star indices whose GPU copy needs refreshing, guarded by one lock so producers and the
 * render side can run on different threads. MarkDirty adds an index (negatives are ignored), and
 * repeated marks merge. ConsumeDirtySlots moves the pending set into a caller-owned list and
 * empties it, so each index is handed out once per batch. RequestFullReset drops pending indices
 * and sets a flag that ConsumeFullResetRequest returns once and clears.
 */
using System.Collections.Generic;

namespace MyFourthGame.Engine.Rendering
{
    public static class StarGpuChangeTracker
    {
        private static readonly HashSet<int> _dirtySlots = new HashSet<int>();
        private static readonly object _sync = new object();
        private static bool _fullResetRequested;


        public static void MarkDirty(int starIndex)
        {
            if (starIndex < 0)
                return;

            lock (_sync)
            {
                _dirtySlots.Add(starIndex);
            }
        }

        public static void ConsumeDirtySlots(List<int> destination)
        {
            if (destination == null)
                return;

            // The caller's list is cleared outside the lock because only the caller owns it; when
            // nothing is pending it comes back empty.
            destination.Clear();

            lock (_sync)
            {
                foreach (var slot in _dirtySlots)
                    destination.Add(slot);

                _dirtySlots.Clear();
            }
        }

        public static void Clear()
        {
            lock (_sync)
            {
                _dirtySlots.Clear();
                _fullResetRequested = false;
            }
        }

        public static void RequestFullReset()
        {
            lock (_sync)
            {
                _dirtySlots.Clear();
                _fullResetRequested = true;
            }
        }

        public static bool ConsumeFullResetRequest()
        {
            lock (_sync)
            {
                bool requested = _fullResetRequested;
                _fullResetRequested = false;
                return requested;
            }
        }
    }
}
