/*
 * Splits a tile-based world into a grid of 32-tile-square chunks so that game objects, camera
 * visibility and unit vision can be looked up by area instead of over the whole world. Initialize
 * must run first: it sizes the grid and gives every chunk its world-space bounds and empty id
 * lists. Callers then keep the lists current with the Register, Move and Remove methods, each of
 * which maps a world position to a chunk through TryGetChunkAtWorld. Each frame,
 * UpdateVisibleChunks marks the chunks the camera sees, and UpdateChunkVisibilityFromUnits marks
 * the chunks inside any vision circle of the player, enemy bots or friendly bots.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using MyFourthGame.Engine.Cameras;
using MyFourthGame.Engine.Math;
using MyFourthGame.Game.GameObjects;

public static class ChunkSystem
{
    /// <summary>
    /// Rebuilt by every UpdateVisibleChunks call. It holds copies of the Chunk structs, so flags
    /// read from it are a snapshot, while its id lists are the same list objects as in the grid.
    /// </summary>
    public static List<ChunkSystem.Chunk> VisibleChunks = new List<ChunkSystem.Chunk>(256);

    /// <summary>
    /// A value type stored in the Chunks array. Changes only stick when made through a ref to the
    /// array slot, as the loops here do.
    /// </summary>
    public struct Chunk
    {
        public int ChunkX;
        public int ChunkY;
        public bool IsDiscovered;

        /// <summary>
        /// World-space rectangle of the chunk, in the same units as camera and object positions,
        /// not tiles.
        /// </summary>
        public MyFourthGame.Engine.Math.FloatRect Bounds;

        /// <summary>
        /// The id lists hold whatever ints callers register. Nothing stops duplicates, and removal
        /// uses swap-with-last, so their order is not kept.
        /// </summary>
        public System.Collections.Generic.List<int> BotIndices;
        public System.Collections.Generic.List<int> FriendlyBotIndices;
        public System.Collections.Generic.List<int> BuildingIndices;
        public System.Collections.Generic.List<int> WallIndices;

        public System.Collections.Generic.List<int> BulletIndices;
        public System.Collections.Generic.List<int> StarIndices;

        public bool IsVisible;
        /// <summary>
        /// Set to true in Initialize and not changed anywhere else in this class.
        /// </summary>
        public bool IsDirty;

        /// <summary>
        /// Number of vision circles that touched this chunk in the last
        /// UpdateChunkVisibilityFromUnits pass. For example, the player plus two bots in range
        /// gives 3.
        /// </summary>
        public int VisibleUnitCount;
        public bool IsCurrentlyVisible;
        /// <summary>
        /// Stays true once a unit has seen the chunk, until Initialize rebuilds the grid.
        /// </summary>
        public bool EverSeen;
        public bool WasVisibleLastFrame;
    }

    public const int ChunkSizeTiles = 32;

    /// <summary>
    /// Indexed [cx, cy], so the column comes first. It is null until Initialize runs.
    /// </summary>
    public static ChunkSystem.Chunk[,] Chunks;

    public static int ChunksX { get; private set; }
    public static int ChunksY { get; private set; }
    public static int TileSize { get; private set; }

    public static void Initialize(int worldWidthTiles, int worldHeightTiles, int tileSize)
    {
        TileSize = tileSize;
        // Ceiling division, so a partial chunk at the far edge still gets a slot. For example, 100
        // tiles gives (100 + 31) / 32 = 4 chunks, and the last one spans tiles 96 to 127, past the
        // world edge.
        ChunksX = (worldWidthTiles + ChunkSizeTiles - 1) / ChunkSizeTiles;
        ChunksY = (worldHeightTiles + ChunkSizeTiles - 1) / ChunkSizeTiles;
        // A new array each call, so calling it again drops every registered id and the visibility
        // history.
        Chunks = new ChunkSystem.Chunk[ChunksX, ChunksY];
        for (int cx = 0; cx < ChunksX; cx++)
        {
            for (int cy = 0; cy < ChunksY; cy++)
            {
                ref ChunkSystem.Chunk c = ref Chunks[cx, cy];
                c.ChunkX = cx;
                c.ChunkY = cy;
                // Multiplied as ints before the float conversion. With a tile size of 16, a chunk
                // is 512 units wide, so chunk (2, 1) starts at left 1024 and top 512.
                float left = cx * ChunkSizeTiles * TileSize;
                float top = cy * ChunkSizeTiles * TileSize;
                c.Bounds = new MyFourthGame.Engine.Math.FloatRect(left, top, ChunkSizeTiles * TileSize, ChunkSizeTiles * TileSize);
                c.BotIndices = new System.Collections.Generic.List<int>(16);
                c.FriendlyBotIndices = new System.Collections.Generic.List<int>(16);
                c.BuildingIndices = new System.Collections.Generic.List<int>(16);
                c.WallIndices = new System.Collections.Generic.List<int>(16);
                c.BulletIndices = new System.Collections.Generic.List<int>(ChunkSizeTiles);
                c.StarIndices = new System.Collections.Generic.List<int>(ChunkSizeTiles);
                c.IsVisible = false;
                c.IsDirty = true;
                c.VisibleUnitCount = 0;
                c.IsCurrentlyVisible = false;
                c.EverSeen = false;
            }
        }
    }

    /// <summary>
    /// Uses strict comparisons, so rectangles that only share an edge don't count. For example, a
    /// chunk ending at x = 512 and a camera rect starting at x = 512 do not intersect.
    /// </summary>
    private static bool Intersects(in MyFourthGame.Engine.Math.FloatRect a, in MyFourthGame.Engine.Math.FloatRect b)
    {
        float aRight = a.X + a.Width;
        float aBottom = a.Y + a.Height;
        float bRight = b.X + b.Width;
        float bBottom = b.Y + b.Height;
        if (aRight <= b.X || bRight <= a.X)
        {
            return false;
        }
        if (aBottom <= b.Y || bBottom <= a.Y)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Does nothing before Initialize. The first pass also resets VisibleUnitCount and
    /// IsCurrentlyVisible, so if this runs after UpdateChunkVisibilityFromUnits in the same frame,
    /// it wipes that method's results.
    /// </summary>
    public static void UpdateVisibleChunks(Camera camera, Size viewportSize)
    {
        if (Chunks == null)
        {
            return;
        }

        for (int cx = 0; cx < ChunksX; cx++)
        {
            for (int cy = 0; cy < ChunksY; cy++)
            {
                ref ChunkSystem.Chunk c = ref Chunks[cx, cy];
                // Keeps last frame's camera result before it is cleared. The second loop compares
                // against this value to find chunks that have just come into view.
                c.WasVisibleLastFrame = c.IsVisible;
                c.IsVisible = false;
                c.IsCurrentlyVisible = false;
                c.VisibleUnitCount = 0;
            }
        }

        // Calculate visible world rect using camera.Zoom
        float worldWidth = viewportSize.Width / camera.Zoom;
        float worldHeight = viewportSize.Height / camera.Zoom;
        // Treats camera.Position as the top-left of the view. For example, a 1280 by 720 viewport
        // at Zoom 2 covers a 640 by 360 world-unit rect starting at Position.
        MyFourthGame.Engine.Math.FloatRect cameraRect = new MyFourthGame.Engine.Math.FloatRect(camera.Position.X, camera.Position.Y, worldWidth, worldHeight);

        VisibleChunks.Clear();
        for (int cx = 0; cx < ChunksX; cx++)
        {
            for (int cy = 0; cy < ChunksY; cy++)
            {
                ref ChunkSystem.Chunk c = ref Chunks[cx, cy];
                bool intersects = Intersects(c.Bounds, cameraRect);
                c.IsVisible = intersects;
                if (intersects)
                {
                    VisibleChunks.Add(c);
                    // Only chunks that were not visible last frame notify Terrain, once each time
                    // they enter view. The tile coordinates passed are the chunk's top-left tile,
                    // for example chunk (3, 2) passes (96, 64).
                    if (!c.WasVisibleLastFrame)
                    {
                        int chunkMinTileX = cx * ChunkSizeTiles;
                        int chunkMinTileY = cy * ChunkSizeTiles;
                        MyFourthGame.Engine.Main.Core.Terrain.MarkChunkDirtyForCameraVisibility(chunkMinTileX, chunkMinTileY);
                    }
                }
            }
        }
    }

    public static bool TryGetChunkAtWorld(float worldX, float worldY, out int cx, out int cy)
    {
        if (TileSize <= 0 || Chunks == null)
        {
            cx = cy = -1;
            return false;
        }
        // Checked before the casts because (int) truncates toward zero. Without it, a position
        // such as -5 would become tile 0 and wrongly land in chunk 0.
        if (worldX < 0f || worldY < 0f)
        {
            cx = cy = -1;
            return false;
        }
        // For example, worldX 1000 with tile size 16 gives tile 62 and then chunk 1. Positions
        // past the last chunk are caught by the range check below.
        int tileX = (int)(worldX / TileSize);
        int tileY = (int)(worldY / TileSize);
        cx = tileX / ChunkSizeTiles;
        cy = tileY / ChunkSizeTiles;
        if (cx < 0 || cy < 0 || cx >= ChunksX || cy >= ChunksY)
        {
            cx = cy = -1;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns a copy of the struct. Setting its flags does not change the grid, but adding to its
    /// lists does change the grid's lists.
    /// </summary>
    public static bool TryGetChunkForWorld(float worldX, float worldY, out ChunkSystem.Chunk chunk)
    {
        if (TryGetChunkAtWorld(worldX, worldY, out int cx, out int cy))
        {
            chunk = Chunks[cx, cy];
            return true;
        }
        chunk = default;
        return false;
    }

    /// <summary>
    /// Yields the 3 by 3 block centred on (cx, cy), including that chunk itself, and skips cells
    /// outside the grid. A corner chunk therefore yields 4 chunks and an interior one yields 9. The
    /// iterator is lazy, so it reads the grid when enumerated.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<ChunkSystem.Chunk> GetNeighborChunks(int cx, int cy)
    {
        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dy = -1; dy <= 1; dy++)
            {
                int nx = cx + dx;
                int ny = cy + dy;
                if (nx >= 0 && ny >= 0 && nx < ChunksX && ny < ChunksY)
                {
                    yield return Chunks[nx, ny];
                }
            }
        }
    }
    public static System.Collections.Generic.IEnumerable<ChunkSystem.Chunk> GetChunksOverlappingRect(MyFourthGame.Engine.Math.FloatRect rect)
    {
        // Truncation toward zero, then clamping to 0, folds negative coordinates into the first
        // row or column.
        int minCX = (int)(rect.X / (ChunkSizeTiles * TileSize));
        int minCY = (int)(rect.Y / (ChunkSizeTiles * TileSize));
        // The upper index is inclusive. With 512-unit chunks, a rect from x = 0 with width 512
        // gives maxCX = 1, so the chunk that only touches its right edge is also yielded if it
        // exists.
        int maxCX = (int)((rect.X + rect.Width) / (ChunkSizeTiles * TileSize));
        int maxCY = (int)((rect.Y + rect.Height) / (ChunkSizeTiles * TileSize));

        minCX = System.Math.Max(0, minCX);
        minCY = System.Math.Max(0, minCY);
        maxCX = System.Math.Min(ChunksX - 1, maxCX);
        maxCY = System.Math.Min(ChunksY - 1, maxCY);

        for (int cx = minCX; cx <= maxCX; cx++)
        {
            for (int cy = minCY; cy <= maxCY; cy++)
            {
                yield return Chunks[cx, cy];
            }
        }
    }

    /// <summary>
    /// Positions outside the grid are dropped without any signal. Registering the same id twice
    /// adds it twice.
    /// </summary>
    public static void RegisterBot(int botId, float x, float y)
    {
        if (!TryGetChunkAtWorld(x, y, out int cx, out int cy))
            return;

        Chunks[cx, cy].BotIndices.Add(botId);
    }
    /// <summary>
    /// The old position must fall in the chunk where the id was registered, because only that
    /// chunk's list is searched. If the id isn't found there, it is still added to the new chunk.
    /// </summary>
    public static void MoveBot(int botId, float oldX, float oldY, float newX, float newY)
    {
        if (!TryGetChunkAtWorld(oldX, oldY, out int oldCX, out int oldCY))
            oldCX = oldCY = -1;

        if (!TryGetChunkAtWorld(newX, newY, out int newCX, out int newCY))
            newCX = newCY = -1;

        // Staying in the same chunk is a no-op, and so is moving between two positions that are
        // both outside the grid, since both sides are -1.
        if (oldCX == newCX && oldCY == newCY)
            return;

        // remove from OLD chunk
        if (oldCX >= 0)
        {
            var old = Chunks[oldCX, oldCY].BotIndices;
            int idx = old.IndexOf(botId);
            if (idx >= 0)
            {
                // Swap-with-last removal: the last id overwrites the one found, then the tail is
                // cut. This avoids shifting the list, but changes the order. Only the first match
                // is removed.
                int last = old.Count - 1;
                old[idx] = old[last];
                old.RemoveAt(last);
            }
        }

        // insert into NEW chunk
        if (newCX >= 0)
        {
            Chunks[newCX, newCY].BotIndices.Add(botId);
        }
    }
    /// <summary>
    /// Searches only the chunk at (x, y), so the id stays listed if the position given is in a
    /// different chunk from the one it was registered in.
    /// </summary>
    public static void RemoveBot(int botId, float x, float y)
    {
        if (!TryGetChunkAtWorld(x, y, out int cx, out int cy))
            return;

        var list = Chunks[cx, cy].BotIndices;
        int idx = list.IndexOf(botId);
        if (idx >= 0)
        {
            int last = list.Count - 1;
            list[idx] = list[last];
            list.RemoveAt(last);
        }
    }

    /// <summary>
    /// Same rules as RegisterBot, but for the friendly list.
    /// </summary>
    public static void RegisterFriendlyBot(int friendlyBotId, float x, float y)
    {
        if (!TryGetChunkAtWorld(x, y, out int cx, out int cy))
            return;

        Chunks[cx, cy].FriendlyBotIndices.Add(friendlyBotId);
    }
    /// <summary>
    /// Same flow as MoveBot, applied to FriendlyBotIndices.
    /// </summary>
    public static void MoveFriendlyBot(int friendlyBotId, float oldX, float oldY, float newX, float newY)
    {
        if (!TryGetChunkAtWorld(oldX, oldY, out int oldCX, out int oldCY))
            oldCX = oldCY = -1;

        if (!TryGetChunkAtWorld(newX, newY, out int newCX, out int newCY))
            newCX = newCY = -1;

        if (oldCX == newCX && oldCY == newCY)
            return;

        // remove from OLD chunk
        if (oldCX >= 0)
        {
            var old = Chunks[oldCX, oldCY].FriendlyBotIndices;
            int idx = old.IndexOf(friendlyBotId);
            if (idx >= 0)
            {
                int last = old.Count - 1;
                old[idx] = old[last];
                old.RemoveAt(last);
            }
        }

        // insert into NEW chunk
        if (newCX >= 0)
        {
            Chunks[newCX, newCY].FriendlyBotIndices.Add(friendlyBotId);
        }
    }
    public static void RemoveFriendlyBot(int friendlyBotId, float x, float y)
    {
        if (!TryGetChunkAtWorld(x, y, out int cx, out int cy))
            return;

        var list = Chunks[cx, cy].FriendlyBotIndices;
        int idx = list.IndexOf(friendlyBotId);
        if (idx >= 0)
        {
            int last = list.Count - 1;
            list[idx] = list[last];
            list.RemoveAt(last);
        }
    }

    /// <summary>
    /// Buildings, walls, bullets and stars follow the same register, move and remove pattern as
    /// bots, each in its own list.
    /// </summary>
    public static void RegisterBuilding(int buildingId, float x, float y)
    {
        if (!TryGetChunkAtWorld(x, y, out int cx, out int cy))
            return;

        Chunks[cx, cy].BuildingIndices.Add(buildingId);
    }

    public static void RegisterWall(int wallId, float x, float y)
    {
        if (!TryGetChunkAtWorld(x, y, out int cx, out int cy))
            return;

        Chunks[cx, cy].WallIndices.Add(wallId);
    }

    public static void RegisterBullet(int bulletId, float x, float y)
    {
        if (!TryGetChunkAtWorld(x, y, out int cx, out int cy))
            return;

        Chunks[cx, cy].BulletIndices.Add(bulletId);
    }
    public static void RegisterStar(int starId, float x, float y)
    {
        if (!TryGetChunkAtWorld(x, y, out int cx, out int cy))
            return;

        Chunks[cx, cy].StarIndices.Add(starId);
    }
    /// <summary>
    /// Same flow as MoveBot, applied to BulletIndices. A bullet that leaves the grid is removed
    /// from its old chunk and not added anywhere.
    /// </summary>
    public static void MoveBullet(int bulletId, float oldX, float oldY, float newX, float newY)
    {
        if (!TryGetChunkAtWorld(oldX, oldY, out int oldCX, out int oldCY))
            oldCX = oldCY = -1;

        if (!TryGetChunkAtWorld(newX, newY, out int newCX, out int newCY))
            newCX = newCY = -1;

        if (oldCX == newCX && oldCY == newCY)
            return;

        if (oldCX >= 0)
        {
            var oldList = Chunks[oldCX, oldCY].BulletIndices;
            int idx = oldList.IndexOf(bulletId);
            if (idx >= 0)
            {
                int last = oldList.Count - 1;
                oldList[idx] = oldList[last];
                oldList.RemoveAt(last);
            }
        }

        if (newCX >= 0)
        {
            Chunks[newCX, newCY].BulletIndices.Add(bulletId);
        }
    }

    public static void RemoveBullet(int bulletId, float x, float y)
    {
        if (!TryGetChunkAtWorld(x, y, out int cx, out int cy))
            return;

        var list = Chunks[cx, cy].BulletIndices;
        int idx = list.IndexOf(bulletId);
        if (idx >= 0)
        {
            int last = list.Count - 1;
            list[idx] = list[last];
            list.RemoveAt(last);
        }
    }
    public static void RemoveStar(int starId, float x, float y)
    {
        if (!TryGetChunkAtWorld(x, y, out int cx, out int cy))
            return;

        var list = Chunks[cx, cy].StarIndices;
        int idx = list.IndexOf(starId);
        if (idx >= 0)
        {
            int last = list.Count - 1;
            list[idx] = list[last];
            list.RemoveAt(last);
        }
    }

    public static void RemoveBuilding(int buildingId, float x, float y)
    {
        if (!TryGetChunkAtWorld(x, y, out int cx, out int cy))
            return;

        var list = Chunks[cx, cy].BuildingIndices;
        int idx = list.IndexOf(buildingId);
        if (idx >= 0)
        {
            int last = list.Count - 1;
            list[idx] = list[last];
            list.RemoveAt(last);
        }
    }

    public static void RemoveWall(int wallId, float x, float y)
    {
        if (!TryGetChunkAtWorld(x, y, out int cx, out int cy))
            return;

        var list = Chunks[cx, cy].WallIndices;
        int idx = list.IndexOf(wallId);
        if (idx >= 0)
        {
            int last = list.Count - 1;
            list[idx] = list[last];
            list.RemoveAt(last);
        }
    }
    /// <summary>
    /// Same flow as MoveBot, applied to BuildingIndices.
    /// </summary>
    public static void MoveBuilding(int buildingId, float oldX, float oldY, float newX, float newY)
    {
        if (!TryGetChunkAtWorld(oldX, oldY, out int oldCX, out int oldCY))
            oldCX = oldCY = -1;

        if (!TryGetChunkAtWorld(newX, newY, out int newCX, out int newCY))
            newCX = newCY = -1;

        if (oldCX == newCX && oldCY == newCY)
            return;

        if (oldCX >= 0)
        {
            var old = Chunks[oldCX, oldCY].BuildingIndices;
            int idx = old.IndexOf(buildingId);
            if (idx >= 0)
            {
                int last = old.Count - 1;
                old[idx] = old[last];
                old.RemoveAt(last);
            }
        }

        if (newCX >= 0)
        {
            Chunks[newCX, newCY].BuildingIndices.Add(buildingId);
        }
    }

    /// <summary>
    /// Same flow as MoveBot, applied to WallIndices.
    /// </summary>
    public static void MoveWall(int wallId, float oldX, float oldY, float newX, float newY)
    {
        if (!TryGetChunkAtWorld(oldX, oldY, out int oldCX, out int oldCY))
            oldCX = oldCY = -1;

        if (!TryGetChunkAtWorld(newX, newY, out int newCX, out int newCY))
            newCX = newCY = -1;

        if (oldCX == newCX && oldCY == newCY)
            return;

        if (oldCX >= 0)
        {
            var old = Chunks[oldCX, oldCY].WallIndices;
            int idx = old.IndexOf(wallId);
            if (idx >= 0)
            {
                int last = old.Count - 1;
                old[idx] = old[last];
                old.RemoveAt(last);
            }
        }

        if (newCX >= 0)
        {
            Chunks[newCX, newCY].WallIndices.Add(wallId);
        }
    }
    /// <summary>
    /// Unlike UpdateVisibleChunks, this method has no null check, so it needs Initialize to have
    /// run. The pass order matters: counts are zeroed first, every vision circle adds to them, and
    /// the flags are derived only once all circles are stamped.
    /// </summary>
    public static void UpdateChunkVisibilityFromUnits()
    {
        // Clear current visibility info
        for (int cx = 0; cx < ChunksX; cx++)
        {
            for (int cy = 0; cy < ChunksY; cy++)
            {
                ref ChunkSystem.Chunk c = ref Chunks[cx, cy];
                c.VisibleUnitCount = 0;
                c.IsCurrentlyVisible = false;
            }
        }

        // Player
        var player = MyFourthGame.Engine.Main.Core.Player1;
        float px = player.WorldPosition.X;
        float py = player.WorldPosition.Y;
        float pr = player.VisionRadius;

        StampVisionCircle(px, py, pr);

        // Enemy bots
        int enemyCount = BotCollectorPool.Count;
        for (int i = 0; i < enemyCount; i++)
        {
            float vx = BotCollectorPool.X[i];
            float vy = BotCollectorPool.Y[i];
            float vr = BotCollectorPool.VisionRadius[i];

            StampVisionCircle(vx, vy, vr);
        }

        // Friendly bots
        int friendlyCount = FriendlyBotCollectorPool.Count;
        for (int i = 0; i < friendlyCount; i++)
        {
            float vx = FriendlyBotCollectorPool.X[i];
            float vy = FriendlyBotCollectorPool.Y[i];
            float vr = FriendlyBotCollectorPool.VisionRadius[i];

            StampVisionCircle(vx, vy, vr);
        }

        // Finalize visibility + EverSeen
        for (int cx = 0; cx < ChunksX; cx++)
        {
            for (int cy = 0; cy < ChunksY; cy++)
            {
                ref ChunkSystem.Chunk c = ref Chunks[cx, cy];
                // A chunk is visible if at least one circle touched it. EverSeen is set here and
                // never cleared in this method.
                c.IsCurrentlyVisible = c.VisibleUnitCount > 0;
                if (c.IsCurrentlyVisible)
                {
                    c.EverSeen = true;
                }
            }
        }
    }

    /// <summary>
    /// First narrows the search to the chunks under the circle's bounding box, then runs the exact
    /// circle test on each. This way a small circle costs a few checks instead of a scan of the
    /// whole grid.
    /// </summary>
    private static void StampVisionCircle(float vx, float vy, float vr)
    {
        // 1. Compute bounding box around vision circle
        var bounds = new MyFourthGame.Engine.Math.FloatRect(vx - vr, vy - vr, vr * 2f, vr * 2f);

        // 2. Convert to chunk coordinates
        int minCX = (int)(bounds.X / (ChunkSizeTiles * TileSize));
        int minCY = (int)(bounds.Y / (ChunkSizeTiles * TileSize));
        int maxCX = (int)((bounds.X + bounds.Width) / (ChunkSizeTiles * TileSize));
        int maxCY = (int)((bounds.Y + bounds.Height) / (ChunkSizeTiles * TileSize));

        // 3. Clamp to world bounds
        minCX = System.Math.Max(0, minCX);
        minCY = System.Math.Max(0, minCY);
        maxCX = System.Math.Min(ChunksX - 1, maxCX);
        maxCY = System.Math.Min(ChunksY - 1, maxCY);

        // 4. For each chunk in the bounding box, test circle-rectangle intersection
        for (int cx = minCX; cx <= maxCX; cx++)
        {
            for (int cy = minCY; cy <= maxCY; cy++)
            {
                ref ChunkSystem.Chunk c = ref Chunks[cx, cy];
                if (CircleIntersectsRect(vx, vy, vr, c.Bounds))
                {
                    c.VisibleUnitCount += 1;
                }
            }
        }
    }

    /// <summary>
    /// Clamps the centre onto the rect to find the rect's nearest point. A centre inside the rect
    /// therefore gives a distance of 0 and always counts.
    /// </summary>
    private static bool CircleIntersectsRect(float cx, float cy, float radius, in MyFourthGame.Engine.Math.FloatRect rect)
    {
        // Clamp the circle center to the rectangle
        float nearestX = MathF.Max(rect.X, MathF.Min(cx, rect.X + rect.Width));
        float nearestY = MathF.Max(rect.Y, MathF.Min(cy, rect.Y + rect.Height));

        // Distance from circle center to the nearest point on the rect
        float dx = cx - nearestX;
        float dy = cy - nearestY;

        // Circle intersects rect if the distance is <= radius
        return (dx * dx + dy * dy) <= (radius * radius);
    }
    /// <summary>
    /// Yields struct copies, going through every cy for each cx in turn.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<ChunkSystem.Chunk> GetAllChunks()
    {
        for (int cx = 0; cx < ChunksX; cx++)
        {
            for (int cy = 0; cy < ChunksY; cy++)
            {
                yield return Chunks[cx, cy];
            }
        }
    }
    /// <summary>
    /// Empties each list in place, keeping the grid and the list objects. The null checks let it
    /// run before Initialize or on slots that have no lists.
    /// </summary>
    public static void ClearStars()
    {
        if (Chunks == null) return;
        for (int x = 0; x < ChunksX; x++)
        {
            for (int y = 0; y < ChunksY; y++)
            {
                var list = Chunks[x, y].StarIndices;
                if (list != null) list.Clear();
            }
        }
    }
    /// <summary>
    /// Same as ClearStars, for enemy bot ids.
    /// </summary>
    public static void ClearBots()
    {
        if (Chunks == null) return;
        for (int x = 0; x < ChunksX; x++)
        {
            for (int y = 0; y < ChunksY; y++)
            {
                var list = Chunks[x, y].BotIndices;
                if (list != null) list.Clear();
            }
        }
    }

    /// <summary>
    /// Same as ClearStars, for friendly bot ids.
    /// </summary>
    public static void ClearFriendlyBots()
    {
        if (Chunks == null) return;
        for (int x = 0; x < ChunksX; x++)
        {
            for (int y = 0; y < ChunksY; y++)
            {
                var list = Chunks[x, y].FriendlyBotIndices;
                if (list != null) list.Clear();
            }
        }
    }
    /// <summary>
    /// Same as ClearStars, for building ids.
    /// </summary>
    public static void ClearBuildings()
    {
        if (Chunks == null) return;
        for (int x = 0; x < ChunksX; x++)
        {
            for (int y = 0; y < ChunksY; y++)
            {
                var list = Chunks[x, y].BuildingIndices;
                if (list != null) list.Clear();
            }
        }
    }

    /// <summary>
    /// Same as ClearStars, for wall ids.
    /// </summary>
    public static void ClearWalls()
    {
        if (Chunks == null) return;
        for (int x = 0; x < ChunksX; x++)
        {
            for (int y = 0; y < ChunksY; y++)
            {
                var list = Chunks[x, y].WallIndices;
                if (list != null) list.Clear();
            }
        }
    }
}
