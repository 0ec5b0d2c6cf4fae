/*
 * Buckets bot, friendly-bot and star ids into a grid of 64-pixel square cells so callers can fetch
 * the ids near a world point without scanning every entity. Initialize sizes the cell array from
 * the world size and must run first; until then the other methods return early. Remove looks only
 * in the cell for the position passed, so that position must map to the cell the id was added
 * under, or nothing is removed. Each cell has its own lock, so threads can work in different cells
 * at once, and each query copies ids into a per-thread list that the same thread's next call of
 * that query reuses.
 */
using System;
using System.Collections.Generic;

namespace MyFourthGame.Engine.Simulation
{
    /// <summary>
    /// Spatial partitioning grid with 64‑pixel cells.
    /// Neighbor queries fill per-thread buffers.
    /// </summary>
    public static class SpatialGrid
    {
        /// <summary>
        /// One grid square: three id lists, each created only when first written, plus the lock
        /// that guards all three.
        /// </summary>
        private sealed class Cell
        {
            public List<int>? BotIds;
            public List<int>? FriendlyBotIds;
            public List<int>? StarIds;

            /// <summary>
            /// Every read or write of this cell's lists happens inside lock(Sync). The locks are
            /// per cell, so threads working in different cells do not wait on each other.
            /// </summary>
            public readonly object Sync = new object();

            /// <summary>Lazy initialization — only create when needed.</summary>
            public void EnsureInitialized()
            {
                if (BotIds == null)
                    BotIds = new List<int>(8);
                if (FriendlyBotIds == null)
                    FriendlyBotIds = new List<int>(8);
                if (StarIds == null)
                    StarIds = new List<int>(8);
            }
        }

        /// <summary>
        /// Side length of a cell in world units; WorldToCell divides by it and Initialize rounds
        /// the world size up to whole cells.
        /// </summary>
        public const int CellSize = 64;

        /// <summary>
        /// Row-major, with CellsX * CellsY entries, and null until Initialize; the null check at
        /// the top of each method relies on this.
        /// </summary>
        private static Cell[] _cells = null!;
        public static int CellsX { get; private set; }
        public static int CellsY { get; private set; }

        // ---------------------------------------------------------
        // Thread-local temporary query buffers (caller used immediately)
        // ---------------------------------------------------------
        [ThreadStatic]
        private static List<int> _starBuffer = null!;

        /// <summary>
        /// A [ThreadStatic] field starts null on every thread, which is why GetNearbyBots creates
        /// it with ??= before use. The list it returns is cleared by that thread's next
        /// GetNearbyBots call.
        /// </summary>
        [ThreadStatic]
        private static List<int> _botBuffer = null!;

        /// <summary>
        /// Per-thread result list for GetNearbyFriendlyBots, with the same reuse rule.
        /// </summary>
        [ThreadStatic]
        private static List<int> _friendlyBotBuffer = null!;

        // ---------------------------------------------------------
        // Initialization
        // ---------------------------------------------------------
        public static void Initialize(int worldWidth, int worldHeight)
        {
            // Ceiling division: a 1000-wide world gives (1000 + 63) / 64 = 16 columns, so a
            // partial strip at the edge still gets a cell. Max(1, ...) keeps at least one cell
            // when the size is zero or negative.
            CellsX = System.Math.Max(1, (worldWidth + CellSize - 1) / CellSize);
            CellsY = System.Math.Max(1, (worldHeight + CellSize - 1) / CellSize);

            // Calling Initialize again replaces the whole array and drops every stored id. All
            // cells are built up front, so lookups never meet a null cell.
            _cells = new Cell[CellsX * CellsY];
            for (int i = 0; i < _cells.Length; i++)
            {
                _cells[i] = new Cell();
            }
        }

        /// <summary>
        /// Clamps to the grid, so every point lands in a valid cell, even one outside the world.
        /// Example in a 16 x 16 grid: (130, -10) gives 2.03 → 2 and -0.16 → 0, while (-70, 5000)
        /// gives -1 → 0 and 78 → 15.
        /// </summary>
        public static void WorldToCell(float x, float y, out int cx, out int cy)
        {
            cx = (int)(x / CellSize);
            cy = (int)(y / CellSize);

            if (cx < 0) cx = 0;
            if (cy < 0) cy = 0;
            if (cx >= CellsX) cx = CellsX - 1;
            if (cy >= CellsY) cy = CellsY - 1;
        }

        /// <summary>
        /// Row-major: cell (3, 2) in a grid 16 wide is 2 * 16 + 3 = 35. There is no range check, so
        /// inputs must come from WorldToCell or be bounds-checked first, as the queries do.
        /// </summary>
        private static int ToIndex(int cx, int cy) => cy * CellsX + cx;

        // ---------------------------------------------------------
        // Insert/Remove/Move
        // ---------------------------------------------------------
        public static void AddBot(int botId, float x, float y)
        {
            if (_cells == null) return;

            // There is no duplicate check: adding an id twice stores it twice, and a later
            // RemoveBot takes out only one copy.
            WorldToCell(x, y, out int cx, out int cy);
            int idx = ToIndex(cx, cy);
            Cell cell = _cells[idx];
            lock (cell.Sync)
            {
                cell.BotIds ??= new List<int>(8);
                cell.BotIds.Add(botId);
            }
        }

        public static void RemoveBot(int botId, float x, float y)
        {
            if (_cells == null) return;

            WorldToCell(x, y, out int cx, out int cy);
            int idx = ToIndex(cx, cy);

            Cell cell = _cells[idx];
            lock (cell.Sync)
            {
                if (cell.BotIds == null) return;
                // Swap-with-last removal does not keep list order: removing 5 from [4, 5, 6, 7]
                // leaves [4, 7, 6].
                int i = cell.BotIds.IndexOf(botId);
                if (i >= 0)
                {
                    int last = cell.BotIds.Count - 1;
                    cell.BotIds[i] = cell.BotIds[last];
                    cell.BotIds.RemoveAt(last);
                }
            }
        }

        /// <summary>
        /// Comparing cells first skips the remove/add pair when the move stays inside one cell.
        /// </summary>
        public static void MoveBot(int botId, float oldX, float oldY, float newX, float newY)
        {
            if (_cells == null) return;

            WorldToCell(oldX, oldY, out int oldCX, out int oldCY);
            WorldToCell(newX, newY, out int newCX, out int newCY);
            if (oldCX == newCX && oldCY == newCY) return;

            // Remove from old cell + add to new cell (the locks will be acquired in order and released immediately)
            RemoveBot(botId, oldX, oldY);
            // Between the two calls the bot is in neither cell, so a query running on another
            // thread at that moment does not see it.
            AddBot(botId, newX, newY);
        }

        /// <summary>
        /// Mirrors AddBot, but for FriendlyBotIds, which is queried and cleared separately from
        /// BotIds.
        /// </summary>
        public static void AddFriendlyBot(int botId, float x, float y)
        {
            if (_cells == null)
                return;

            WorldToCell(x, y, out int cx, out int cy);
            Cell cell = _cells[ToIndex(cx, cy)];

            lock (cell.Sync)
            {
                cell.FriendlyBotIds ??= new List<int>(8);
                cell.FriendlyBotIds.Add(botId);
            }
        }

        public static void RemoveFriendlyBot(int botId, float x, float y)
        {
            if (_cells == null)
                return;

            WorldToCell(x, y, out int cx, out int cy);
            Cell cell = _cells[ToIndex(cx, cy)];

            lock (cell.Sync)
            {
                if (cell.FriendlyBotIds == null)
                    return;

                int existingIndex = cell.FriendlyBotIds.IndexOf(botId);
                if (existingIndex < 0)
                    return;

                int lastIndex = cell.FriendlyBotIds.Count - 1;
                cell.FriendlyBotIds[existingIndex] = cell.FriendlyBotIds[lastIndex];
                cell.FriendlyBotIds.RemoveAt(lastIndex);
            }
        }

        /// <summary>
        /// Same cell-change test and remove-then-add sequence as MoveBot.
        /// </summary>
        public static void MoveFriendlyBot(int botId, float oldX, float oldY, float newX, float newY)
        {
            if (_cells == null)
                return;

            WorldToCell(oldX, oldY, out int oldCx, out int oldCy);
            WorldToCell(newX, newY, out int newCx, out int newCy);

            if (oldCx == newCx && oldCy == newCy)
                return;

            RemoveFriendlyBot(botId, oldX, oldY);
            AddFriendlyBot(botId, newX, newY);
        }

        public static void AddStar(int starId, float x, float y)
        {
            if (_cells == null) return;

            WorldToCell(x, y, out int cx, out int cy);
            int idx = ToIndex(cx, cy);
            Cell cell = _cells[idx];
            lock (cell.Sync)
            {
                cell.StarIds ??= new List<int>(8);
                cell.StarIds.Add(starId);
            }
        }

        public static void RemoveStar(int starId, float x, float y)
        {
            if (_cells == null) return;

            WorldToCell(x, y, out int cx, out int cy);
            int idx = ToIndex(cx, cy);
            Cell cell = _cells[idx];
            lock (cell.Sync)
            {
                if (cell.StarIds == null) return;
                int i = cell.StarIds.IndexOf(starId);
                if (i >= 0)
                {
                    int last = cell.StarIds.Count - 1;
                    cell.StarIds[i] = cell.StarIds[last];
                    cell.StarIds.RemoveAt(last);
                }
            }
        }

        public static void MoveStar(int starId, float oldX, float oldY, float newX, float newY)
        {
            if (_cells == null) return;

            WorldToCell(oldX, oldY, out int oldCX, out int oldCY);
            WorldToCell(newX, newY, out int newCX, out int newCY);
            if (oldCX == newCX && oldCY == newCY) return;

            // Remove from old cell + add to new cell (the locks will be acquired in order and released immediately)
            RemoveStar(starId, oldX, oldY);
            AddStar(starId, newX, newY);
        }

        // ---------------------------------------------------------
        // Queries — each call fills its own thread-local buffer
        // ---------------------------------------------------------
        public static List<int> GetNearbyBots(float x, float y, int radius)
        {
            // Reads the square of cells within radius cells, not pixels, of the cell holding (x,
            // y), clipped at the grid edge. Radius 1 around cell (5, 5) reads 9 cells, but at
            // corner (0, 0) it reads 4. Radius 0 reads only the home cell, and a negative radius
            // reads none.
            if (_cells == null)
                return _botBuffer ?? (_botBuffer = new List<int>(32));

            // The same list instance comes back on every call from this thread, so callers must
            // finish with it, or copy it, before calling again.
            _botBuffer ??= new List<int>(32);
            _botBuffer.Clear();

            WorldToCell(x, y, out int cx, out int cy);

            for (int dy = -radius; dy <= radius; dy++)
            {
                int ny = cy + dy;
                if (ny < 0 || ny >= CellsY) continue;

                for (int dx = -radius; dx <= radius; dx++)
                {
                    int nx = cx + dx;
                    if (nx < 0 || nx >= CellsX) continue;

                    int idx = ToIndex(nx, ny);
                    Cell cell = _cells[idx];
                    // Each cell is locked only while its ids are copied, so the result holds
                    // together within each cell but not across the whole square.
                    lock (cell.Sync)
                    {
                        if (cell.BotIds == null || cell.BotIds.Count == 0)
                            continue;
                        int count = cell.BotIds.Count;
                        for (int i = 0; i < count; i++)
                        {
                            _botBuffer.Add(cell.BotIds[i]);
                        }
                    }
                }
            }

            return _botBuffer;
        }

        /// <summary>
        /// Same scan as GetNearbyBots. Here the buffer is cleared before the Initialize check, so
        /// before Initialize the result is empty.
        /// </summary>
        public static List<int> GetNearbyFriendlyBots(float x, float y, int radius)
        {
            _friendlyBotBuffer ??= new List<int>(32);
            _friendlyBotBuffer.Clear();

            if (_cells == null)
                return _friendlyBotBuffer;

            WorldToCell(x, y, out int cx, out int cy);

            for (int dy = -radius; dy <= radius; dy++)
            {
                int ny = cy + dy;
                if (ny < 0 || ny >= CellsY)
                    continue;

                for (int dx = -radius; dx <= radius; dx++)
                {
                    int nx = cx + dx;
                    if (nx < 0 || nx >= CellsX)
                        continue;

                    Cell cell = _cells[ToIndex(nx, ny)];
                    lock (cell.Sync)
                    {
                        if (cell.FriendlyBotIds == null)
                            continue;

                        for (int i = 0; i < cell.FriendlyBotIds.Count; i++)
                        {
                            _friendlyBotBuffer.Add(cell.FriendlyBotIds[i]);
                        }
                    }
                }
            }

            return _friendlyBotBuffer;
        }

        /// <summary>
        /// Same scan as GetNearbyBots, but at most 32 ids are taken from the front of any one
        /// cell's list, and the scan stops once 128 are collected. Example: radius 1 with 40 stars
        /// in each of 9 cells returns 32 from each of the first 4 cells visited (lowest dy, then
        /// lowest dx) and skips the rest.
        /// </summary>
        public static List<int> GetNearbyStars(float x, float y, int radius)
        {

            if (_cells == null)
                return _starBuffer ??= new List<int>(32);

            // Initialize THIS thread's buffer if needed
            _starBuffer ??= new List<int>(32);

            // Clear THIS thread's buffer
            _starBuffer.Clear();

            WorldToCell(x, y, out int cx, out int cy);

            for (int dy = -radius; dy <= radius; dy++)
            {
                int ny = cy + dy;
                if (ny < 0 || ny >= CellsY) continue;

                for (int dx = -radius; dx <= radius; dx++)
                {
                    int nx = cx + dx;
                    if (nx < 0 || nx >= CellsX) continue;

                    int idx = ToIndex(nx, ny);
                    Cell cell = _cells[idx];
                    lock (cell.Sync)
                    {
                        if (cell.StarIds == null || cell.StarIds.Count == 0)
                            continue;

                        // Swap-with-last removal reorders the list, so which ids fall inside the
                        // cap can change after any removal.
                        int count = cell.StarIds.Count;
                        if (count > 32)
                            count = 32;

                        for (int i = 0; i < count; i++)
                        {
                            _starBuffer.Add(cell.StarIds[i]);
                            if (_starBuffer.Count >= 128) return _starBuffer;
                        }
                    }
                }
            }

            return _starBuffer;
        }

        /// <summary>
        /// Empties each star list but keeps the list objects and their capacity. Cells are locked
        /// one at a time, so an AddStar on another thread can land in an already-cleared cell while
        /// the sweep runs.
        /// </summary>
        public static void ClearStars()
        {
            if (_cells == null)
                return;

            for (int i = 0; i < _cells.Length; i++)
            {
                Cell cell = _cells[i];
                lock (cell.Sync)
                {
                    cell.StarIds?.Clear();
                }
            }
        }

        /// <summary>
        /// Same per-cell sweep as ClearStars, for BotIds.
        /// </summary>
        public static void ClearBots()
        {
            if (_cells == null)
                return;

            for (int i = 0; i < _cells.Length; i++)
            {
                Cell cell = _cells[i];
                lock (cell.Sync)
                {
                    cell.BotIds?.Clear();
                }
            }
        }

        /// <summary>
        /// Same per-cell sweep as ClearStars, for FriendlyBotIds.
        /// </summary>
        public static void ClearFriendlyBots()
        {
            if (_cells == null)
                return;

            for (int i = 0; i < _cells.Length; i++)
            {
                Cell cell = _cells[i];
                lock (cell.Sync)
                {
                    cell.FriendlyBotIds?.Clear();
                }
            }
        }
    }
}
