/*
 * Resolves collisions for pooled harvester units of two factions and for the player, and checks
 * where walls and buildings may be dragged. Harvester state lives in parallel arrays in
 * BotCollectorPool and FriendlyBotCollectorPool, indexed by id. The public per-faction entry
 * points pass those arrays to shared private routines, which clamp positions directly and queue
 * pushes by writing PushDX, PushDY, PushTimeRemaining and IsBeingPushed for the consuming system
 * to apply. All harvester collision uses a fixed 20 by 20 box centred in the render rectangle.
 * Player movement is clamped, tested against obstacles and harvesters, then rolled back per
 * blocked axis, and the star capture methods latch harvesters onto overlapping resources or dig
 * buried ones out.
 */
using System;
using System.Collections.Generic;
using MyFourthGame.Engine.Audio;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Simulation;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.GameSystems;
using static ChunkSystem;

namespace MyFourthGame.Game.CollisionSystem
{
    public static class CollisionSystem
    {
        /// <summary>
        /// Every harvester collides with a box of this size, whatever its render size;
        /// GetBotCollisionBounds centres it inside the render rectangle.
        /// </summary>
        public const float BotCollisionWidth = 20f;
        public const float BotCollisionHeight = 20f;

        /// <summary>
        /// Accepts a candidate top-left position only if the whole render rectangle lies inside the
        /// world and the centred collision box touches no impassable terrain. Example: with
        /// WorldWidth 1000 and a render width of 32, any worldX above 968 fails the world test
        /// before terrain is queried.
        /// </summary>
        private static bool IsUnitCorrectionPositionValid(float worldX, float worldY, float renderWidth, float renderHeight)
        {
            if (worldX < 0 ||
                worldY < 0 ||
                worldX + renderWidth > TerrainSystem.WorldWidth ||
                worldY + renderHeight > TerrainSystem.WorldHeight)
            {
                return false;
            }

            FloatRect collisionBounds = GetBotCollisionBounds(
                worldX,
                worldY,
                renderWidth,
                renderHeight
            );

            return !TerrainCollision.IntersectsImpassable(collisionBounds);
        }

        /// <summary>
        /// Maps a world point to its chunk and returns the neighbour set that GetNeighborChunks
        /// gives for it. A point in no chunk yields an empty sequence, so a caller's foreach simply
        /// tests no walls.
        /// </summary>
        public static IEnumerable<Chunk> GetBotNeighborChunks(float x, float y)
        {
            if (TryGetChunkAtWorld(x, y, out int chunkX, out int chunkY))
            {
                return GetNeighborChunks(chunkX, chunkY);
            }
            else
            {
                return Array.Empty<Chunk>();
            }
        }

        /// <summary>
        /// Centres the fixed box in the render rectangle. Example: render rect at (100, 50) sized
        /// 40 by 30 gives x = 100 + (40 − 20) × 0.5 = 110 and y = 50 + (30 − 20) × 0.5 = 55, a box
        /// spanning 110–130 by 55–75. A render size below 20 gives a negative offset, so the box
        /// sticks out on both sides.
        /// </summary>
        public static FloatRect GetBotCollisionBounds(float worldX, float worldY, float renderWidth, float renderHeight)
        {
            float x = worldX + (renderWidth - BotCollisionWidth) * 0.5f;
            float y = worldY + (renderHeight - BotCollisionHeight) * 0.5f;

            return new FloatRect(x, y, BotCollisionWidth, BotCollisionHeight);
        }

        /// <summary>
        /// Entry point for a hostile harvester: ids outside the pool or with a null instance slot
        /// are ignored, then the pool's parallel arrays go to the shared resolver with the Hostile
        /// movement faction.
        /// </summary>
        public static void ResolveBotWorldAndStaticCollisions(int id)
        {
            if (id < 0 || id >= BotCollectorPool.Count || BotCollectorPool.Instances[id] == null)
            {
                return;
            }

            ResolveUnitWorldAndStaticCollisions(
                CollectorMovementFactions.Hostile,
                id,

                BotCollectorPool.X,
                BotCollectorPool.Y,
                BotCollectorPool.Width,
                BotCollectorPool.Height,

                BotCollectorPool.PushFromPlacement,
                BotCollectorPool.IsBeingPushed,
                BotCollectorPool.PushDX,
                BotCollectorPool.PushDY,
                BotCollectorPool.PushTimeRemaining
            );
        }

        /// <summary>
        /// Friendly counterpart of the hostile entry point, with the same id and null-slot guard,
        /// passing FriendlyBotCollectorPool's arrays and the Friendly faction.
        /// </summary>
        public static void ResolveFriendlyBotWorldAndStaticCollisions(int id)
        {
            if (id < 0 || id >= FriendlyBotCollectorPool.Count || FriendlyBotCollectorPool.Instances[id] == null)
            {
                return;
            }

            ResolveUnitWorldAndStaticCollisions(
                CollectorMovementFactions.Friendly,
                id,

                FriendlyBotCollectorPool.X,
                FriendlyBotCollectorPool.Y,
                FriendlyBotCollectorPool.Width,
                FriendlyBotCollectorPool.Height,

                FriendlyBotCollectorPool.PushFromPlacement,
                FriendlyBotCollectorPool.IsBeingPushed,
                FriendlyBotCollectorPool.PushDX,
                FriendlyBotCollectorPool.PushDY,
                FriendlyBotCollectorPool.PushTimeRemaining
            );
        }

        /// <summary>
        /// Shared resolver for one harvester. It clamps the stored position into the world, then
        /// checks the player, buildings, mountains and nearby walls in that order. Obstacles never
        /// move the unit here; contact only writes push requests into the passed arrays, which the
        /// consuming system applies over time.
        /// </summary>
        private static void ResolveUnitWorldAndStaticCollisions(
            CollectorMovementData data,
            int id,

            float[] positionsX,
            float[] positionsY,
            float[] widths,
            float[] heights,
            
            bool[] pushFromPlacement,
            bool[] isBeingPushed,
            float[] pushDX,
            float[] pushDY,
            float[] pushTimeRemaining
        )
        {
            // Until the startup grace period completes, positions are left unclamped and no pushes
            // are queued.
            if (!Core.StartupGraceComplete)
            {
                return;
            }

            // Works on local copies; the clamped values are written back once, before any obstacle
            // test.
            float x = positionsX[id];
            float y = positionsY[id];
            float width = widths[id];
            float height = heights[id];

            // Largest top-left coordinate that keeps the render rectangle inside the world.
            // Math.Max keeps it at zero when the unit is wider or taller than the world, so a unit
            // 40 wide in a 30-wide world is pinned at x = 0.
            float maxX = Math.Max(0f, TerrainSystem.WorldWidth - width);
            float maxY = Math.Max(0f, TerrainSystem.WorldHeight - height);

            // Lower bounds are applied before upper bounds, so an oversized unit ends at 0 rather
            // than at a negative limit.
            if (x < 0f)
            {
                x = 0f;
            }

            if (y < 0f)
            {
                y = 0f;
            }

            if (x > maxX)
            {
                x = maxX;
            }

            if (y > maxY)
            {
                y = maxY;
            }

            // The clamped position is stored even if every later test finds no contact.
            positionsX[id] = x;
            positionsY[id] = y;

            // Collision box at the clamped position, used for the player test.
            FloatRect worldBounds = GetBotCollisionBounds(
                x,
                y,
                width,
                height
            );

            Player player = Core.Player1;

            // The player only counts while in the world. QueuePlayerPush decides whether to push,
            // and skips units with a placement push pending.
            if (player != null && player.IsInWorld && worldBounds.Intersects(player.CollisionBounds))
            {
                QueuePlayerPush(
                    id,
                    worldBounds,
                    player.CollisionBounds,
                    pushFromPlacement,
                    isBeingPushed,
                    pushDX,
                    pushDY,
                    pushTimeRemaining
                );
            }

            // Rebuilt from the same x and y, so the box is unchanged: a player push alters only
            // the queued deltas, never the position.
            worldBounds = GetBotCollisionBounds(
                x,
                y,
                width,
                height
            );

            // Box-box world collision
            // Buildings
            for (int i = 0; i < Core.BuildingsList.Count; i++)
            {
                // Empty or destroyed building slots are skipped; buildings collide through
                // CollisionBounds, not their render bounds.
                Building obstacle = Core.BuildingsList[i];

                if (obstacle == null || obstacle.IsDestroyed)
                    continue;

                FloatRect obstacleBounds = obstacle.CollisionBounds;

                if (worldBounds.Intersects(obstacleBounds))
                {
                    // For a unit flagged PushFromPlacement, the first intersecting building gets
                    // one push straight away from its centre. If a push is already running, the
                    // building loop stops so that push is not replaced.
                    if (pushFromPlacement[id])
                    {
                        if (isBeingPushed[id])
                        {
                            break;
                        }

                        // Centres of the unit's box and the building's bounds give the direction
                        // to push along.
                        float rectCenterX = worldBounds.Left + worldBounds.Width * 0.5f;
                        float rectCenterY = worldBounds.Top + worldBounds.Height * 0.5f;

                        float obstacleCenterX = obstacleBounds.Left + obstacleBounds.Width * 0.5f;
                        float obstacleCenterY = obstacleBounds.Top + obstacleBounds.Height * 0.5f;

                        float directionX = rectCenterX - obstacleCenterX;
                        float directionY = rectCenterY - obstacleCenterY;

                        // Coinciding centres would give a zero direction and a division by zero
                        // below; a tiny x component makes the push go along +x.
                        if (directionX == 0f && directionY == 0f)
                        {
                            directionX = 0.001f;
                        }

                        float directionLength = (float)Math.Sqrt(
                            directionX * directionX +
                            directionY * directionY
                        );

                        // Unit direction from the building's centre to the unit's.
                        float normalX = directionX / directionLength;
                        float normalY = directionY / directionLength;

                        // Penetration depth per axis: half-widths summed minus the centre
                        // distance. Example: a 20-wide box centred at x 105 against a 40-wide
                        // building centred at x 100 overlaps 10 + 20 − 5 = 25 on x.
                        float overlapX = obstacleBounds.Width * 0.5f + worldBounds.Width * 0.5f - Math.Abs(obstacleCenterX - rectCenterX);
                        float overlapY = obstacleBounds.Height * 0.5f + worldBounds.Height * 0.5f - Math.Abs(obstacleCenterY - rectCenterY);

                        // The larger depth becomes the push length. Example: box centre (105,
                        // 100), building 40 by 40 centred at (100, 100): direction (5, 0)
                        // normalises to (1, 0), overlaps are 25 on x and 30 on y, so pushDX = 30
                        // and pushDY = 0.
                        float pushDistance = Math.Max(overlapX, overlapY);

                        pushDX[id] = normalX * pushDistance;
                        pushDY[id] = normalY * pushDistance;

                        // PushTimeRemaining starts at 1 and IsBeingPushed is set; the movement
                        // itself is left to whatever consumes these arrays.
                        pushTimeRemaining[id] = 1f;
                        isBeingPushed[id] = true;

                        // Only one building push is queued per call.
                        break;
                    }

                    // Box-box world collision
                    float worldCenterX = worldBounds.Left + worldBounds.Width * 0.5f;
                    float worldCenterY = worldBounds.Top + worldBounds.Height * 0.5f;

                    float obstacleCenterXN = obstacleBounds.Left + obstacleBounds.Width * 0.5f;
                    float obstacleCenterYN = obstacleBounds.Top + obstacleBounds.Height * 0.5f;

                    float overlapXN = obstacleCenterXN - worldCenterX;
                    float overlapYN = obstacleCenterYN - worldCenterY;

                    float overlapSizeX =
                        obstacleBounds.Width * 0.5f + worldBounds.Width * 0.5f - Math.Abs(overlapXN);

                    float overlapSizeY =
                        obstacleBounds.Height * 0.5f + worldBounds.Height * 0.5f - Math.Abs(overlapYN);

                    if (overlapSizeX < overlapSizeY)
                    {
                        if (overlapXN > 0f)
                        {
                            _ = obstacleBounds.Left;
                        }
                        else
                        {
                            _ = obstacleBounds.Right;
                        }
                    }
                    else
                    {
                        if (overlapYN > 0f)
                        {
                            _ = obstacleBounds.Top;
                        }
                        else
                        {
                            _ = obstacleBounds.Bottom;
                        }
                    }

                    // Rebuilt from the unchanged x and y, so every later building is tested
                    // against the same box.
                    worldBounds = GetBotCollisionBounds(
                        x,
                        y,
                        width,
                        height
                    );
                }
            }

            // Box-box world collision
            // Mountains
            worldBounds = GetBotCollisionBounds(
                x,
                y,
                width,
                height
            );

            // Mountains are IPlaceable entries whose bounds come from WorldPosition and size. The
            // placement push rule is the same as for buildings, and a running push again ends only
            // this loop.
            for (int i = 0; i < Core.MountainsList.Count; i++)
            {
                IPlaceable mountain = Core.MountainsList[i];

                if (mountain == null)
                    continue;

                // Mountain bounds are the full position-and-size rectangle.
                var obstacleBounds = new FloatRect(
                    mountain.WorldPosition.X,
                    mountain.WorldPosition.Y,
                    mountain.Width,
                    mountain.Height
                );

                if (worldBounds.Intersects(obstacleBounds))
                {
                    // Only PushFromPlacement units are pushed off a mountain here.
                    if (pushFromPlacement[id])
                    {
                        if (isBeingPushed[id])
                        {
                            break;
                        }

                        float rectCenterX = worldBounds.Left + worldBounds.Width * 0.5f;
                        float rectCenterY = worldBounds.Top + worldBounds.Height * 0.5f;

                        float mountainCenterX = obstacleBounds.Left + obstacleBounds.Width * 0.5f;
                        float mountainCenterY = obstacleBounds.Top + obstacleBounds.Height * 0.5f;

                        float directionX = rectCenterX - mountainCenterX;
                        float directionY = rectCenterY - mountainCenterY;

                        // Same zero-direction guard as for buildings, sending a centred unit along
                        // +x.
                        if (directionX == 0f && directionY == 0f)
                        {
                            directionX = 0.001f;
                        }

                        float directionLength = (float)Math.Sqrt(
                            directionX * directionX +
                            directionY * directionY
                        );

                        float normalX = directionX / directionLength;
                        float normalY = directionY / directionLength;

                        // Same overlap measure as for buildings, written with division by 2.
                        float overlapX = obstacleBounds.Width / 2f + worldBounds.Width / 2f - Math.Abs(mountainCenterX - rectCenterX);
                        float overlapY = obstacleBounds.Height / 2f + worldBounds.Height / 2f - Math.Abs(mountainCenterY - rectCenterY);

                        float pushDistance = Math.Max(overlapX, overlapY);

                        // Push along the centre-to-centre normal by the larger overlap, then mark
                        // the push active for one time unit.
                        pushDX[id] = normalX * pushDistance;
                        pushDY[id] = normalY * pushDistance;

                        pushTimeRemaining[id] = 1f;
                        isBeingPushed[id] = true;

                        // Stops scanning mountains after the first push.
                        break;
                    }

                    // Box-box world collision
                    float worldCenterX = worldBounds.Left + worldBounds.Width * 0.5f;
                    float worldCenterY = worldBounds.Top + worldBounds.Height * 0.5f;
                    
                    float obstacleCenterX = obstacleBounds.Left + obstacleBounds.Width * 0.5f;
                    float obstacleCenterY = obstacleBounds.Top + obstacleBounds.Height * 0.5f;

                    float overlapXO = obstacleCenterX - worldCenterX;
                    
                    float overlapSizeX =
                        obstacleBounds.Width / 2f + worldBounds.Width / 2f - Math.Abs(overlapXO);

                    float overlapYO = obstacleCenterY - worldCenterY;

                    float overlapSizeY =
                        obstacleBounds.Height / 2f + worldBounds.Height / 2f - Math.Abs(overlapYO);

                    if (overlapSizeX < overlapSizeY)
                    {
                        if (overlapXO > 0f)
                        {
                            _ = obstacleBounds.Left;
                        }
                        else
                        {
                            _ = obstacleBounds.Right;
                        }
                    }
                    else
                    {
                        if (overlapYO > 0f)
                        {
                            _ = obstacleBounds.Top;
                        }
                        else
                        {
                            _ = obstacleBounds.Bottom;
                        }
                    }
                    
                    worldBounds = new FloatRect(
                        x,
                        y,
                        width,
                        height
                    );
                }
            }

            // Box-box world collision
            // Static map walls
            worldBounds = GetBotCollisionBounds(
                x,
                y,
                width,
                height
            );

            // Walls come from the chunk grid around the unit's top-left render position rather
            // than a scan of Core.WallsList, so only walls indexed in those chunks are tested.
            var neighbors = GetBotNeighborChunks(x, y);

            foreach (var n in neighbors)
            {
                // Each chunk stores indices into Core.WallsList, so the chunk indices and the list
                // have to stay in step.
                var wallIndices = n.WallIndices;
                int wallCount = wallIndices.Count;

                for (int j = 0; j < wallCount; j++)
                {
                    int obstacleIndex = wallIndices[j];

                    Wall obstacle = Core.WallsList[obstacleIndex];

                    // Empty or destroyed wall slots are skipped.
                    if (obstacle == null || obstacle.IsDestroyed)
                        continue;

                    var obstacleBounds = new FloatRect(
                        obstacle.WorldPosition.X,
                        obstacle.WorldPosition.Y,
                        obstacle.Width,
                        obstacle.Height
                    );

                    if (worldBounds.Intersects(obstacleBounds))
                    {
                        // Unlike the building and mountain loops, the wall case returns from the
                        // whole method, both when a push is already running and after queuing a
                        // new one, so at most one wall push is queued.
                        if (pushFromPlacement[id])
                        {
                            if (isBeingPushed[id])
                            {
                                return;
                            }

                            float rectCenterX = worldBounds.Left + worldBounds.Width * 0.5f;
                            float rectCenterY = worldBounds.Top + worldBounds.Height * 0.5f;

                            float obstacleCenterX = obstacleBounds.Left + obstacleBounds.Width * 0.5f;
                            float obstacleCenterY = obstacleBounds.Top + obstacleBounds.Height * 0.5f;

                            float directionX = rectCenterX - obstacleCenterX;
                            float directionY = rectCenterY - obstacleCenterY;

                            // Same zero-direction guard as above.
                            if (directionX == 0f && directionY == 0f)
                            {
                                directionX = 0.001f;
                            }

                            float directionLength = (float)Math.Sqrt(
                                directionX * directionX +
                                directionY * directionY
                            );

                            float normalX = directionX / directionLength;
                            float normalY = directionY / directionLength;

                            // Push length is the larger per-axis overlap, as for buildings and
                            // mountains.
                            float overlapX = obstacleBounds.Width * 0.5f + worldBounds.Width * 0.5f - Math.Abs(obstacleCenterX - rectCenterX);
                            float overlapY = obstacleBounds.Height * 0.5f + worldBounds.Height * 0.5f - Math.Abs(obstacleCenterY - rectCenterY);

                            float pushDistance = Math.Max(overlapX, overlapY);

                            pushDX[id] = normalX * pushDistance;
                            pushDY[id] = normalY * pushDistance;

                            pushTimeRemaining[id] = 1f;
                            isBeingPushed[id] = true;

                            return;
                        }

                        // Box-box world collision
                        float worldCenterX = worldBounds.Left + worldBounds.Width * 0.5f;
                        float worldCenterY = worldBounds.Top + worldBounds.Height * 0.5f;

                        float wallCenterX = obstacleBounds.Left + obstacleBounds.Width * 0.5f;
                        float wallCenterY = obstacleBounds.Top + obstacleBounds.Height * 0.5f;

                        float overlapXC = wallCenterX - worldCenterX;

                        float overlapSizeX =
                            obstacleBounds.Width * 0.5f + worldBounds.Width * 0.5f - Math.Abs(overlapXC);

                        float overlapYC = wallCenterY - worldCenterY;

                        float overlapSizeY =
                            obstacleBounds.Height * 0.5f + worldBounds.Height * 0.5f - Math.Abs(overlapYC);

                        if (overlapSizeX < overlapSizeY)
                        {
                            if (overlapXC > 0f)
                            {
                                _ = obstacleBounds.Left;
                            }
                            else
                            {
                                _ = obstacleBounds.Right;
                            }
                        }
                        else
                        {
                            if (overlapYC > 0f)
                            {
                                _ = obstacleBounds.Top;
                            }
                            else
                            {
                                _ = obstacleBounds.Bottom;
                            }
                        }

                        worldBounds = new FloatRect(
                            x,
                            y,
                            width,
                            height
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Queues a push that moves a harvester out of the player's box along the axis of least
        /// penetration. It recomputes the overlap itself, so boxes that only touch or are apart
        /// give nothing, and a pending placement push is never overridden.
        /// </summary>
        private static void QueuePlayerPush(
            int id,
            FloatRect botWorldRect,
            FloatRect playerRect,

            bool[] pushFromPlacement,
            bool[] isBeingPushed,
            float[] pushDX,
            float[] pushDY,
            float[] pushTimeRemaining
        )
        {
            float botCenterX = botWorldRect.Left + botWorldRect.Width * 0.5f;
            float botCenterY = botWorldRect.Top + botWorldRect.Height * 0.5f;

            float playerCenterX = playerRect.Left + playerRect.Width * 0.5f;
            float playerCenterY = playerRect.Top + playerRect.Height * 0.5f;

            // Direction points from the player's centre to the bot's, so the sign of the push
            // moves the bot away from the player.
            float dirX = botCenterX - playerCenterX;
            float dirY = botCenterY - playerCenterY;

            float overlapX =
                playerRect.Width * 0.5f + botWorldRect.Width * 0.5f - Math.Abs(dirX);

            float overlapY =
                playerRect.Height * 0.5f + botWorldRect.Height * 0.5f - Math.Abs(dirY);

            // Touching edges give zero overlap and are not pushed.
            if (overlapX <= 0f || overlapY <= 0f)
            {
                return;
            }

            if (pushFromPlacement[id])
            {
                return;
            }

            // The smaller overlap picks the axis, with ties going to y. Example: a 20 by 20 bot
            // centred at (110, 100) and a 20 by 20 player centred at (100, 104): dirX 10, dirY −4,
            // overlapX 20 − 10 = 10, overlapY 20 − 4 = 16, so pushDX = +10 and pushDY = 0.
            if (overlapX < overlapY)
            {
                // A dirX of exactly zero takes the positive branch, pushing along +x.
                pushDX[id] = dirX >= 0f
                    ? overlapX
                    : -overlapX;

                pushDY[id] = 0f;
            }
            else
            {
                pushDX[id] = 0f;

                pushDY[id] = dirY >= 0f
                    ? overlapY
                    : -overlapY;
            }

            // No IsBeingPushed check is made, so a running push has its deltas replaced and its
            // time restarted.
            pushTimeRemaining[id] = 1f;
            isBeingPushed[id] = true;
            pushFromPlacement[id] = false;
        }

        /// <summary>
        /// Tests the player's box against every live harvester of both factions, queues a push for
        /// each overlap, and reports whether any overlapped. It does not stop at the first hit,
        /// because each overlapping harvester needs its own push.
        /// </summary>
        public static bool QueuePlayerCollectorPushes(FloatRect playerBounds)
        {
            var intersectsCollector = false;

            for (int i = 0; i < BotCollectorPool.Count; i++)
            {
                if (BotCollectorPool.Instances[i] == null)
                {
                    continue;
                }

                // Harvesters are tested with their centred collision box, not their render
                // rectangle.
                FloatRect rect = CollisionSystem.GetBotCollisionBounds(
                    BotCollectorPool.X[i],
                    BotCollectorPool.Y[i],
                    BotCollectorPool.Width[i],
                    BotCollectorPool.Height[i]
                );

                if (playerBounds.Intersects(rect))
                {
                    QueuePlayerPush(
                        i,
                        rect,
                        playerBounds,

                        BotCollectorPool.PushFromPlacement,
                        BotCollectorPool.IsBeingPushed,
                        BotCollectorPool.PushDX,
                        BotCollectorPool.PushDY,
                        BotCollectorPool.PushTimeRemaining
                    );

                    // True on any intersection, even when QueuePlayerPush declined to push because
                    // a placement push was pending.
                    intersectsCollector = true;
                }
            }

            for (int i = 0; i < FriendlyBotCollectorPool.Count; i++)
            {
                if (FriendlyBotCollectorPool.Instances[i] == null)
                {
                    continue;
                }

                FloatRect rect = CollisionSystem.GetBotCollisionBounds(
                    FriendlyBotCollectorPool.X[i],
                    FriendlyBotCollectorPool.Y[i],
                    FriendlyBotCollectorPool.Width[i],
                    FriendlyBotCollectorPool.Height[i]
                );

                if (playerBounds.Intersects(rect))
                {
                    QueuePlayerPush(
                        i,
                        rect,
                        playerBounds,
                        
                        FriendlyBotCollectorPool.PushFromPlacement,
                        FriendlyBotCollectorPool.IsBeingPushed,
                        FriendlyBotCollectorPool.PushDX,
                        FriendlyBotCollectorPool.PushDY,
                        FriendlyBotCollectorPool.PushTimeRemaining
                    );

                    intersectsCollector = true;
                }
            }

            return intersectsCollector;
        }

        /// <summary>
        /// Query only: the same per-harvester overlap test as QueuePlayerCollectorPushes, queuing
        /// nothing and returning at the first hostile or friendly harvester whose box meets the
        /// rectangle.
        /// </summary>
        public static bool IntersectsCollector(FloatRect playerBounds)
        {
            for (int i = 0; i < BotCollectorPool.Count; i++)
            {
                if (BotCollectorPool.Instances[i] == null)
                {
                    continue;
                }

                FloatRect rect = GetBotCollisionBounds(
                    BotCollectorPool.X[i],
                    BotCollectorPool.Y[i],
                    BotCollectorPool.Width[i],
                    BotCollectorPool.Height[i]
                );

                if (playerBounds.Intersects(rect))
                {
                    return true;
                }
            }

            for (int i = 0; i < FriendlyBotCollectorPool.Count; i++)
            {
                if (FriendlyBotCollectorPool.Instances[i] == null)
                {
                    continue;
                }

                FloatRect rect = GetBotCollisionBounds(
                    FriendlyBotCollectorPool.X[i],
                    FriendlyBotCollectorPool.Y[i],
                    FriendlyBotCollectorPool.Width[i],
                    FriendlyBotCollectorPool.Height[i]
                );

                if (playerBounds.Intersects(rect))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Point-in-rectangle test with inclusive edges, so a point exactly on Right or Bottom
        /// still counts as inside.
        /// </summary>
        static bool Contains(FloatRect r, FloatPoint p)
        {
            return (p.X >= r.Left && p.X <= r.Right) && (p.Y >= r.Top && p.Y <= r.Bottom);
        }
        
        /// <summary>
        /// Converts the mouse's screen position to world space and returns the first wall, then the
        /// first live building, whose Bounds contain it. Walls win where both cover the point, and
        /// null means nothing draggable is under the cursor.
        /// </summary>
        public static IDraggable PickDraggable(IntPoint mousePos)
        {
            // Only X and Y of the camera's world result are used.
            Vector3 world3 = Core.Camera.ScreenToWorld(mousePos);
            var world = new FloatPoint(world3.X, world3.Y);

            foreach (Wall w in Core.WallsList)
            {
                if (w == null || w.IsDestroyed)
                    continue;

                if (Contains(w.Bounds, world)) return w;
            }

            foreach (Building b in Core.BuildingsList)
            {
                if (b == null || b.IsDestroyed)
                    continue;

                if (Contains(b.Bounds, world))
                {
                    return b;
                }
            }

            return null;
        }

        /// <summary>
        /// Approves a wall's proposed rectangle only if it avoids impassable terrain, every live
        /// wall's NewWallEntity.WorldBounds and every live building's position-and-size rectangle.
        /// The first conflict returns false at once.
        /// </summary>
        public static bool ValidateWallDrag(
            Wall wall,
            FloatRect proposedRect
        )
        {
            if (TerrainCollision.IntersectsImpassable(proposedRect))
            {
                return false;
            }

            for (int i = 0; i < Core.WallsList.Count; i++)
            {
                Wall other = Core.WallsList[i];

                if (other == null || other.IsDestroyed)
                    continue;

                if (other == wall)
                    continue;

                if (proposedRect.Intersects(other.NewWallEntity.WorldBounds))
                {
                    return false;
                }
            }

            for (int i = 0; i < Core.BuildingsList.Count; i++)
            {
                Building building = Core.BuildingsList[i];

                if (building == null || building.IsDestroyed)
                    continue;

                // Buildings are compared by position and size here, not by CollisionBounds.
                var otherRect = new FloatRect(
                    building.WorldPosition.X,
                    building.WorldPosition.Y,
                    building.Width,
                    building.Height
                );

                if (proposedRect.Intersects(otherRect))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Approves a building's proposed rectangle with the same terrain, building and wall checks
        /// as for walls.
        /// </summary>
        public static bool ValidateBuildingDrag(
            Building building,
            FloatRect proposedRect
        )
        {
            if (TerrainCollision.IntersectsImpassable(proposedRect))
            {
                return false;
            }

            for (int i = 0; i < Core.BuildingsList.Count; i++)
            {
                Building other = Core.BuildingsList[i];

                if (other == null || other.IsDestroyed)
                    continue;

                // The dragged building is skipped by reference, so its old footprint cannot block
                // its new one.
                if (other == building)
                    continue;

                var otherRect = new FloatRect(
                    other.WorldPosition.X,
                    other.WorldPosition.Y,
                    other.Width,
                    other.Height
                );

                if (proposedRect.Intersects(otherRect))
                {
                    return false;
                }
            }

            for (int i = 0; i < Core.WallsList.Count; i++)
            {
                Wall wall = Core.WallsList[i];

                if (wall == null || wall.IsDestroyed)
                    continue;

                if (proposedRect.Intersects(wall.NewWallEntity.WorldBounds))
                {
                    return false;
                }
            }

            return true;
        }
        
        /// <summary>
        /// Used by the player's per-axis tests: true if the rectangle meets any live building's
        /// CollisionBounds or any live wall's position-and-size rectangle. It scans the whole wall
        /// list, and leaves terrain and harvesters to the caller.
        /// </summary>
        static bool CollidesWithEnvironmentWorld(FloatRect worldBounds)
        {
            // Buildings use logic collision bounds
            foreach (Building b in Core.BuildingsList)
            {
                if (b == null || b.IsDestroyed)
                    continue;

                if (worldBounds.Intersects(b.CollisionBounds))
                    return true;
            }

            // Walls use rendered/world bounds
            for (int i = 0; i < Core.WallsList.Count; i++)
            {
                Wall w = Core.WallsList[i];

                if (w == null || w.IsDestroyed)
                    continue;

                var wallBounds = new FloatRect(
                    w.WorldPosition.X,
                    w.WorldPosition.Y,
                    w.Width,
                    w.Height
                );

                if (worldBounds.Intersects(wallBounds))
                    return true;
            }

            return false;
        }

        private static FloatRect GetBuildingBounds(Building b)
        {
            return b.CollisionBounds;
        }

        private static FloatRect GetWallBounds(Wall w)
        {
            return new FloatRect(w.WorldPosition.X, w.WorldPosition.Y, w.Width, w.Height);
        }

        /// <summary>
        /// Same building test as CollidesWithEnvironmentWorld, but walls are found through the
        /// chunks around the rectangle's centre instead of the full list.
        /// </summary>
        public static bool IntersectsEnvironment(FloatRect rect)
        {
            foreach (Building b in Core.BuildingsList)
            {
                if (b != null && !b.IsDestroyed && rect.Intersects(GetBuildingBounds(b)))
                {
                    return true;
                }
            }

            // The centre, not the top-left, picks the chunk neighbourhood. Example: a rect at
            // (100, 200) sized 40 by 20 looks up chunks around (120, 210).
            float centerX = rect.Left  + rect.Width  * 0.5f;
            float centerY = rect.Top   + rect.Height * 0.5f;

            var neighbors = GetBotNeighborChunks(centerX, centerY);

            foreach (var n in neighbors)
            {
                int count = n.WallIndices.Count;
                for (int j = 0; j < count; j++)
                {
                    int idx = n.WallIndices[j];
                    // Indices outside Core.WallsList are skipped rather than read.
                    if (idx < 0 || idx >= Core.WallsList.Count)
                        continue;

                    Wall w = Core.WallsList[idx];

                    if (w != null && !w.IsDestroyed && rect.Intersects(GetWallBounds(w)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Adjusts the player's proposed next position in place. It clamps the position into the
        /// world and builds the centred collision box there. If the box meets a building, wall,
        /// impassable terrain or harvester, each axis of the move is tested alone and only the
        /// unblocked axes are kept. Blocked axes fall back to the current position.
        /// </summary>
        public static void ResolvePlayerCollisions(Player player, Vector3 currentWorldPos, ref Vector3 nextWorldPos)
        {
            // A player outside the world keeps the proposed position untouched.
            if (!player.IsInWorld) return;

            // Lower bounds are applied first, then the upper bounds from world size minus player
            // size.
            if (nextWorldPos.X < 0) { nextWorldPos.X = 0; }
            if (nextWorldPos.Y < 0) { nextWorldPos.Y = 0; }
            if (nextWorldPos.X > TerrainSystem.WorldWidth - player.Width)
            {
                nextWorldPos.X = TerrainSystem.WorldWidth - player.Width;
            }

            if (nextWorldPos.Y > TerrainSystem.WorldHeight - player.Height)
            {
                nextWorldPos.Y = TerrainSystem.WorldHeight - player.Height;
            }

            // Centres the player's CollisionWidth by CollisionHeight box in its render size.
            // Example: Width 32, CollisionWidth 20 at X 100 gives a box from 106 to 126.
            FloatRect worldBounds = new FloatRect(
                nextWorldPos.X + (player.Width - player.CollisionWidth) * 0.5f,
                nextWorldPos.Y + (player.Height - player.CollisionHeight) * 0.5f,
                player.CollisionWidth,
                player.CollisionHeight
            );
            

            // Each of the next tests runs only while no earlier one has found contact, so the
            // first contact found settles the flag.
            bool move = false;

            if (!move)
            {
                foreach (Building b in Core.BuildingsList)
                {
                    if (b == null || b.IsDestroyed)
                        continue;

                    FloatRect buildingBounds = b.CollisionBounds;

                    if (worldBounds.Intersects(buildingBounds))
                    {
                        move = true;
                        break;
                    }
                }
            }

            if (!move)
            {
                foreach (Wall w in Core.WallsList)
                {
                    if (w == null || w.IsDestroyed)
                        continue;

                    var wallBounds = new FloatRect(
                        w.WorldPosition.X,
                        w.WorldPosition.Y,
                        w.Width,
                        w.Height
                    );

                    if (worldBounds.Intersects(wallBounds))
                    {
                        move = true;
                        break;
                    }
                }
            }

            // Impassable terrain is checked on the same collision box as buildings and walls.
            if (!move && TerrainCollision.IntersectsImpassable(worldBounds))
            {
                move = true;
            }

            // This test runs even after another contact, because it also queues pushes on every
            // overlapped harvester: a player walking into a harvester both stops and shoves it.
            if (CollisionSystem.QueuePlayerCollectorPushes(worldBounds))
            {
                move = true;
            }

            // Axis separation: testX keeps the new X with the old Y, testY the old X with the new
            // Y. Example: moving from (100, 100) to (105, 108) with a wall only to the right, the
            // X-only box hits and the Y-only box is free, so the result is (100, 108), sliding
            // along the wall.
            if (move)
            {
                var testX = new Vector3(nextWorldPos.X, currentWorldPos.Y, 0f);

                FloatRect worldBoundsX = new FloatRect(
                    testX.X + (player.Width - player.CollisionWidth) * 0.5f,
                    testX.Y + (player.Height - player.CollisionHeight) * 0.5f,
                    player.CollisionWidth,
                    player.CollisionHeight
                );

                bool hitX = CollidesWithEnvironmentWorld(worldBoundsX);
                bool impassableX = TerrainCollision.IntersectsImpassable(worldBoundsX);
                // IntersectsCollector queues no pushes, so the per-axis tests do not push
                // harvesters a second time.
                bool collectorX = CollisionSystem.IntersectsCollector(worldBoundsX);
                bool blockedOnX = hitX || impassableX || collectorX;

                var testY = new Vector3(currentWorldPos.X, nextWorldPos.Y, 0f);

                FloatRect worldBoundsY = new FloatRect(
                    testY.X + (player.Width - player.CollisionWidth) * 0.5f,
                    testY.Y + (player.Height - player.CollisionHeight) * 0.5f,
                    player.CollisionWidth,
                    player.CollisionHeight
                );

                bool hitY = CollidesWithEnvironmentWorld(worldBoundsY);
                bool impassableY = TerrainCollision.IntersectsImpassable(worldBoundsY);
                bool collectorY = CollisionSystem.IntersectsCollector(worldBoundsY);
                bool blockedOnY = hitY || impassableY || collectorY;

                // Any of the three contact kinds reverts its axis to the current coordinate; the
                // separate branches all lead to the same rollback.
                if (impassableX)
                {
                    nextWorldPos.X = currentWorldPos.X;
                }

                if (impassableY)
                {
                    nextWorldPos.Y = currentWorldPos.Y;
                }

                if (hitX && !impassableX)
                {
                    nextWorldPos.X = currentWorldPos.X;
                }

                if (hitY && !impassableY)
                {
                    nextWorldPos.Y = currentWorldPos.Y;
                }

                if (collectorX && !impassableX)
                {
                    nextWorldPos.X = currentWorldPos.X;
                }

                if (collectorY && !impassableY)
                {
                    nextWorldPos.Y = currentWorldPos.Y;
                }

                // If both axes are blocked alone, or neither is, as when only the diagonal corner
                // touches, the whole vector, Z included, becomes the current position.
                if (blockedOnX == blockedOnY)
                {
                    nextWorldPos = currentWorldPos;
                }
            }
        }

        /// <summary>
        /// Tries to latch a hostile harvester onto a star it overlaps. A harvester that is full or
        /// busy with the refinery trip has its harvest and target cleared instead. The star comes
        /// from the chunks under the unit, or else from its current target if that still overlaps.
        /// A buried star is excavated and kept as target, and an exposed one starts harvesting.
        /// </summary>
        public static void ResolveBotStarCapture(int id)
        {
            if (id < 0 || id >= BotCollectorPool.Count) return;
            if (BotCollectorPool.Instances[id] == null) return;

            // Stop conditions are cargo at capacity, a CargoFull state with something on board, or
            // any refinery stage. Example: capacity 100 with cargo 100 stops even in the
            // Harvesting state.
            if (BotCollectorPool.StarCargo[id] >= BotCollectorPool.StarCargoCapacity[id] ||
                (BotCollectorPool.StarCargo[id] > 0f && BotCollectorPool.HarvestState[id] == HarvesterState.CargoFull) ||
                BotCollectorPool.HarvestState[id] == HarvesterState.ReturningToRefinery ||
                BotCollectorPool.HarvestState[id] == HarvesterState.WaitingForRefinery ||
                BotCollectorPool.HarvestState[id] == HarvesterState.Unloading ||
                BotCollectorPool.HarvestState[id] == HarvesterState.LeavingRefinery)
            {
                // Clearing both indices and HasTarget leaves the unit with no star to return to
                // after the stop.
                BotCollectorPool.IsHarvesting[id] = false;
                BotCollectorPool.HarvestStarIndex[id] = -1;
                BotCollectorPool.TargetStarIndex[id] = -1;
                BotCollectorPool.HasTarget[id] = false;
                return;
            }

            float x = BotCollectorPool.X[id];
            float y = BotCollectorPool.Y[id];
            float width = BotCollectorPool.Width[id];
            float height = BotCollectorPool.Height[id];

            // Capture uses the full render rectangle, not the 20 by 20 collision box.
            FloatRect rect = new FloatRect(x, y, width, height);

            // The first active star with HP left that overlaps the rectangle wins, in the order
            // the chunks and their index lists are visited.
            var chunks = GetChunksOverlappingRect(rect);

            int starIdx = -1;

            foreach (var chunk in chunks)
            {
                var indices = chunk.StarIndices;
                int count = indices.Count;

                for (int j = 0; j < count; j++)
                {
                    int si = indices[j];

                    // Inactive or depleted stars are skipped.
                    if (!StarPool.GetActive(si)) continue;
                    if (StarPool.GetResourceHP(si) <= 0f) continue;

                    var starPosition = StarPool.GetPosition(si);
                    int starWidth = StarPool.GetWidth(si);
                    int starHeight = StarPool.GetHeight(si);

                    var starBounds = new FloatRect(
                        starPosition.X,
                        starPosition.Y,
                        starWidth,
                        starHeight
                    );

                    if (rect.Intersects(starBounds))
                    {
                        starIdx = si;
                        break;
                    }
                }

                // Leaves the chunk loop as soon as a star is found.
                if (starIdx >= 0)
                {
                    break;
                }
            }

            // With nothing found in the chunks, the stored target is used if it is still active,
            // has HP left and overlaps the rectangle. Otherwise the unit is left as it is.
            if (starIdx < 0)
            {
                int targetIdx = BotCollectorPool.TargetStarIndex[id];

                if (targetIdx < 0) return;
                if (!StarPool.GetActive(targetIdx)) return;
                if (StarPool.GetResourceHP(targetIdx) <= 0f) return;

                var targetStarPosition = StarPool.GetPosition(targetIdx);
                int targetStarWidth = StarPool.GetWidth(targetIdx);
                int targetStarHeight = StarPool.GetHeight(targetIdx);

                var targetStarBounds = new FloatRect(
                    targetStarPosition.X,
                    targetStarPosition.Y,
                    targetStarWidth,
                    targetStarHeight
                );

                if (!rect.Intersects(targetStarBounds))
                {
                    return;
                }

                starIdx = targetIdx;
            }

            if (starIdx < 0) return;

            // A star that is not exposed is dug out first: terrain is excavated around the unit's
            // centre and a sound plays. Harvesting stays off with the star kept as target, so a
            // later call that finds it exposed starts harvesting.
            if (!StarPool.IsExposed(starIdx))
            {
                float centerX = x + width * 0.5f;
                float centerY = y + height * 0.5f;

                Core.Terrain.ExcavateForCollector(new Vector3(centerX, centerY, 0f), 3, 600f);
                SoundManager.PlaySound("Resources/Media/Sounds/BotCollector/sonicboom.mp3");

                BotCollectorPool.IsMoving[id] = false;
                BotCollectorPool.IsHarvesting[id] = false;
                BotCollectorPool.HarvestStarIndex[id] = -1;

                BotCollectorPool.TargetStarIndex[id] = starIdx;
                BotCollectorPool.HasTarget[id] = true;
                return;
            }

            // Exposed star: the unit stops, records the star as harvest and target index, and
            // switches to Harvesting.
            BotCollectorPool.IsMoving[id] = false;
            BotCollectorPool.IsHarvesting[id] = true;
            BotCollectorPool.HarvestStarIndex[id] = starIdx;

            BotCollectorPool.HarvestState[id] = HarvesterState.Harvesting;
            
            // Pathfinding is reset under the Hostile faction tag, which must match the pool being
            // edited.
            SharedCollectorMovementSystem.ResetPathfinding(CollectorMovementFactions.Hostile, id);

            BotCollectorPool.TargetStarIndex[id] = starIdx;
            BotCollectorPool.HasTarget[id] = true;

            // The hostile targeting fallback timer is restarted once the unit latches on.
            BotTargetingSystem.ResetFallbackTimer(id);
        }

        /// <summary>
        /// Friendly version of the capture with the same flow, plus two extra stop conditions, and
        /// using the Friendly faction and FriendlyBotTargetingSystem.
        /// </summary>
        public static void ResolveFriendlyBotStarCapture(int id)
        {
            if (id < 0 || id >= FriendlyBotCollectorPool.Count) return;
            if (FriendlyBotCollectorPool.Instances[id] == null) return;

            // On top of the hostile conditions, capture stops in ReturningToField or while a
            // harvest return location is set but the return field is not yet reached. Example:
            // HasHarvestReturnLocation true and HasReachedReturnField false stops capture even
            // with empty cargo.
            bool shouldStop =
                FriendlyBotCollectorPool.StarCargo[id] >= FriendlyBotCollectorPool.StarCargoCapacity[id] ||
                (FriendlyBotCollectorPool.StarCargo[id] > 0f && FriendlyBotCollectorPool.HarvestState[id] == HarvesterState.CargoFull) ||
                FriendlyBotCollectorPool.HarvestState[id] == HarvesterState.ReturningToRefinery ||
                FriendlyBotCollectorPool.HarvestState[id] == HarvesterState.WaitingForRefinery ||
                FriendlyBotCollectorPool.HarvestState[id] == HarvesterState.Unloading ||
                FriendlyBotCollectorPool.HarvestState[id] == HarvesterState.LeavingRefinery ||
                FriendlyBotCollectorPool.HarvestState[id] == HarvesterState.ReturningToField ||
                (!FriendlyBotCollectorPool.HasReachedReturnField[id] &&
                 FriendlyBotCollectorPool.HasHarvestReturnLocation[id]);

            if (shouldStop)
            {
                FriendlyBotCollectorPool.IsHarvesting[id] = false;
                FriendlyBotCollectorPool.HarvestStarIndex[id] = -1;
                FriendlyBotCollectorPool.TargetStarIndex[id] = -1;
                FriendlyBotCollectorPool.HasTarget[id] = false;
                return;
            }

            float x = FriendlyBotCollectorPool.X[id];
            float y = FriendlyBotCollectorPool.Y[id];
            float width = FriendlyBotCollectorPool.Width[id];
            float height = FriendlyBotCollectorPool.Height[id];

            FloatRect rect = new FloatRect(x, y, width, height);

            // As for hostile units, the full render rectangle selects the chunks.
            var chunks = ChunkSystem.GetChunksOverlappingRect(rect);

            int starIdx = -1;

            foreach (Chunk chunk in chunks)
            {
                for (int i = 0; i < chunk.StarIndices.Count; i++)
                {
                    int candidateIndex = chunk.StarIndices[i];

                    if (!StarPool.GetActive(candidateIndex))
                    {
                        continue;
                    }

                    if (StarPool.GetResourceHP(candidateIndex) <= 0f)
                    {
                        continue;
                    }

                    Vector3 starPosition = StarPool.GetPosition(candidateIndex);
                    
                    FloatRect starBounds = new FloatRect(
                        starPosition.X,
                        starPosition.Y,
                        StarPool.GetWidth(candidateIndex),
                        StarPool.GetHeight(candidateIndex)
                    );

                    if (rect.Intersects(starBounds))
                    {
                        starIdx = candidateIndex;
                        break;
                    }
                }

                if (starIdx >= 0)
                {
                    break;
                }
            }

            // Fallback to the stored target under the same active, HP and overlap rules as the
            // hostile version.
            if (starIdx < 0)
            {
                int targetIndex = FriendlyBotCollectorPool.TargetStarIndex[id];

                if (targetIndex < 0 ||
                    !StarPool.GetActive(targetIndex) ||
                    StarPool.GetResourceHP(targetIndex) <= 0f)
                {
                    return;
                }

                Vector3 targetStarPosition = StarPool.GetPosition(targetIndex);
                FloatRect targetStarBounds = new FloatRect(
                    targetStarPosition.X,
                    targetStarPosition.Y,
                    StarPool.GetWidth(targetIndex),
                    StarPool.GetHeight(targetIndex)
                );

                if (!rect.Intersects(targetStarBounds))
                {
                    return;
                }

                starIdx = targetIndex;
            }

            // By this point starIdx always holds a valid index, because the fallback either
            // returned or assigned the target.
            if (!StarPool.IsExposed(starIdx))
            {
                float centerX = x + width * 0.5f;
                float centerY = y + height * 0.5f;

                // Same excavation, sound and hold as the hostile version; the star stays targeted
                // until a later call finds it exposed.
                Core.Terrain.ExcavateForCollector(new Vector3(centerX, centerY, 0f), 3, 600f);
                SoundManager.PlaySound("Resources/Media/Sounds/BotCollector/sonicboom.mp3");

                FriendlyBotCollectorPool.IsMoving[id] = false;
                FriendlyBotCollectorPool.IsHarvesting[id] = false;
                FriendlyBotCollectorPool.HarvestStarIndex[id] = -1;

                FriendlyBotCollectorPool.TargetStarIndex[id] = starIdx;
                FriendlyBotCollectorPool.HasTarget[id] = true;
                return;
            }

            // Exposed star: the unit stops and starts harvesting it.
            FriendlyBotCollectorPool.IsMoving[id] = false;
            FriendlyBotCollectorPool.IsHarvesting[id] = true;
            FriendlyBotCollectorPool.HarvestStarIndex[id] = starIdx;

            FriendlyBotCollectorPool.HarvestState[id] = HarvesterState.Harvesting;
            
            // Pathfinding is reset under the Friendly tag to match FriendlyBotCollectorPool.
            SharedCollectorMovementSystem.ResetPathfinding(CollectorMovementFactions.Friendly, id);

            FriendlyBotCollectorPool.TargetStarIndex[id] = starIdx;
            FriendlyBotCollectorPool.HasTarget[id] = true;

            FriendlyBotTargetingSystem.ResetFallbackTimer(id);
        }
    }
}
