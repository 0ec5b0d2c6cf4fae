/*
 * Resolves collisions and contacts for world-space units: hostile and friendly collector bots,
 * stored in parallel pool arrays indexed by id, plus the player, draggable walls and buildings,
 * and stars. Bots use a fixed 20 by 20 collider centred in their render box. Hostile bots are
 * first separated from friendly bots, then any bot is clamped to the world and moved out of the
 * player, buildings, mountains and chunk walls, with corrected positions written straight back
 * into the pool arrays. Player moves are clamped and slid along free axes, drag targets are
 * hit-tested and validated, and star overlap becomes harvesting, a detonation or a capture call.
 * All state is shared through static pools, Core lists, the chunk system and the spatial grid.
 */
using System;
using System.Collections.Generic;
using MyFourthGame.Engine.Graphics;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Simulation;
using MyFourthGame.Engine.Time;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.CollisionSystem
{
    public static class CollisionSystem
    {
        /// <summary>
        /// Fixed collider size shared by every bot of either pool, whatever its render size. A
        /// render box narrower or shorter than 20 gives a negative inset, so the collider then
        /// sticks out past the sprite.
        /// </summary>
        private const float BotCollisionWidth = 20f;
        private const float BotCollisionHeight = 20f;

        /// <summary>
        /// Returns the neighbour chunks of the chunk holding the given world point, as
        /// ChunkSystem.GetNeighborChunks reports them. A point outside every chunk yields an empty
        /// sequence, so callers can foreach over the result without a null check.
        /// </summary>
        public static IEnumerable<ChunkSystem.Chunk> GetBotNeighborChunks(float x, float y)
        {
            if (ChunkSystem.TryGetChunkAtWorld(x, y, out int chunkX, out int chunkY))
            {
                return ChunkSystem.GetNeighborChunks(chunkX, chunkY);
            }

            return Array.Empty<ChunkSystem.Chunk>();
        }

        // Square collider centred inside the bot's render box.
        public static FloatRect GetBotCollisionBounds(
            float worldX,
            float worldY,
            float renderWidth,
            float renderHeight)
        {
            // Worked example: worldX 100 with renderWidth 32 gives left = 100 + (32 - 20) * 0.5 =
            // 106. The collider then spans 106 to 126, centred in the 100 to 132 render box.
            float left = worldX + (renderWidth - BotCollisionWidth) * 0.5f;
            float top = worldY + (renderHeight - BotCollisionHeight) * 0.5f;
            return new FloatRect(left, top, BotCollisionWidth, BotCollisionHeight);
        }

        /// <summary>
        /// Checks a proposed corrected bot position. The whole render box must lie inside the
        /// world, and the centred collider must not touch impassable terrain. Buildings, walls and
        /// other bots are not consulted here.
        /// </summary>
        private static bool IsUnitCorrectionPositionValid(
            float worldX,
            float worldY,
            float renderWidth,
            float renderHeight)
        {
            // The bounds test uses the render box, not the collider. A position is rejected as
            // soon as any part of the sprite would leave the world, even if the smaller collider
            // would still fit.
            if (worldX < 0f || worldY < 0f || worldX + renderWidth > TerrainSystem.WorldWidth ||
                worldY + renderHeight > TerrainSystem.WorldHeight)
            {
                return false;
            }

            // Only the collider is tested against terrain, so render-box area outside the collider
            // may overlap impassable terrain and still pass.
            FloatRect correctedBounds = GetBotCollisionBounds(worldX, worldY, renderWidth, renderHeight);
            return !TerrainCollision.IntersectsImpassable(correctedBounds);
        }

        /// <summary>
        /// Separates one bot (index id in the first set of arrays) from every overlapping bot in
        /// the opposing arrays, one pair at a time. Both bots' new positions are written back into
        /// the arrays in place. Each push is split by movement state, and each bot's part is
        /// applied only if its new spot passes IsUnitCorrectionPositionValid. opposingIsFriendly
        /// picks which pool's Instances array is null-checked and which grid and chunk update calls
        /// run when the opposing bot moves.
        /// </summary>
        private static void ResolveUnitAgainstOpposingBots(
            int id,
            float[] positionsX,
            float[] positionsY,
            float[] widths,
            float[] heights,
            bool[] isMoving,
            int opposingCount,
            float[] opposingX,
            float[] opposingY,
            float[] opposingWidths,
            float[] opposingHeights,
            bool[] opposingIsMoving,
            bool opposingIsFriendly)
        {
            // resolvedX and resolvedY accumulate the current bot's correction across all opposing
            // bots, so later pairs are tested against the already shifted position.
            float resolvedX = positionsX[id];
            float resolvedY = positionsY[id];
            FloatRect resolvedBounds = GetBotCollisionBounds(
                resolvedX,
                resolvedY,
                widths[id],
                heights[id]);

            for (int j = 0; j < opposingCount; j++)
            {
                // Empty slots in the opposing pool are skipped. The check reads that pool's
                // Instances array directly rather than any passed-in array.
                if (opposingIsFriendly ? FriendlyBotCollectorPool.Instances[j] == null : BotCollectorPool.Instances[j] == null)
                {
                    continue;
                }

                // The opposing bot's starting position is kept so the spatial grid and chunk
                // system can be told where it moved from once the pair is resolved.
                float beforeOpposingX = opposingX[j];
                float beforeOpposingY = opposingY[j];
                float otherResolvedX = beforeOpposingX;
                float otherResolvedY = beforeOpposingY;

                FloatRect otherBounds = GetBotCollisionBounds(
                    otherResolvedX,
                    otherResolvedY,
                    opposingWidths[j],
                    opposingHeights[j]);

                if (!resolvedBounds.Intersects(otherBounds))
                {
                    continue;
                }

                float currentCenterX = resolvedBounds.Left + resolvedBounds.Width * 0.5f;
                float currentCenterY = resolvedBounds.Top + resolvedBounds.Height * 0.5f;
                float otherCenterX = otherBounds.Left + otherBounds.Width * 0.5f;
                float otherCenterY = otherBounds.Top + otherBounds.Height * 0.5f;

                float deltaX = otherCenterX - currentCenterX;
                float deltaY = otherCenterY - currentCenterY;
                // When the two colliders share a centre, no separation direction exists. Forcing
                // deltaX to 0.001 gives overlapX 19.999 against overlapY 20, so the X branch runs
                // with direction +1 and the pair still separates.
                if (MathF.Abs(deltaX) <= 0.0001f && MathF.Abs(deltaY) <= 0.0001f)
                {
                    deltaX = 0.001f;
                }

                // Overlap on each axis is half-width plus half-width minus the centre distance,
                // which is 20 minus the absolute centre offset for two 20 by 20 colliders.
                // Example: centres 14 apart in X and 3 apart in Y give overlapX 6 and overlapY 17,
                // so the pair is separated along X by 6.
                float overlapX = resolvedBounds.Width * 0.5f + otherBounds.Width * 0.5f - MathF.Abs(deltaX);
                float overlapY = resolvedBounds.Height * 0.5f + otherBounds.Height * 0.5f - MathF.Abs(deltaY);

                // The share is the fraction of the overlap the current bot absorbs. A moving bot
                // meeting a stationary one takes none, and the stationary one is shoved the full
                // distance. The reverse case takes all of it. Two moving or two stationary bots
                // split it evenly.
                bool currentMoving = isMoving[id];
                bool otherMoving = opposingIsMoving[j];
                float currentShare;
                if (currentMoving && !otherMoving)
                {
                    currentShare = 0f;
                }
                else if (!currentMoving && otherMoving)
                {
                    currentShare = 1f;
                }
                else
                {
                    currentShare = 0.5f;
                }
                float otherShare = 1f - currentShare;

                float currentDeltaX = 0f;
                float currentDeltaY = 0f;
                float otherDeltaX = 0f;
                float otherDeltaY = 0f;
                // Separation runs along the axis of smaller penetration. The current bot moves
                // against the direction to the other bot, and the other moves along it. With
                // overlapX 6, direction +1 and even shares, the current bot gets -3 and the other
                // +3, together opening the full 6-pixel gap.
                if (overlapX < overlapY)
                {
                    float directionX = deltaX > 0f ? 1f : -1f;
                    currentDeltaX = -directionX * overlapX * currentShare;
                    otherDeltaX = directionX * overlapX * otherShare;
                }
                else
                {
                    float directionY = deltaY > 0f ? 1f : -1f;
                    currentDeltaY = -directionY * overlapY * currentShare;
                    otherDeltaY = directionY * overlapY * otherShare;
                }

                float proposedCurrentX = resolvedX + currentDeltaX;
                float proposedCurrentY = resolvedY + currentDeltaY;
                float proposedOtherX = otherResolvedX + otherDeltaX;
                float proposedOtherY = otherResolvedY + otherDeltaY;

                // Each proposed position is checked on its own against world bounds and impassable
                // terrain before anything is committed.
                bool currentPositionValid = IsUnitCorrectionPositionValid(
                    proposedCurrentX,
                    proposedCurrentY,
                    widths[id],
                    heights[id]);
                bool otherPositionValid = IsUnitCorrectionPositionValid(
                    proposedOtherX,
                    proposedOtherY,
                    opposingWidths[j],
                    opposingHeights[j]);

                // Both spots valid: each bot takes its own share of the separation.
                if (currentPositionValid && otherPositionValid)
                {
                    resolvedX = proposedCurrentX;
                    resolvedY = proposedCurrentY;
                    otherResolvedX = proposedOtherX;
                    otherResolvedY = proposedOtherY;
                }
                else if (!otherPositionValid)
                {
                    // The opposing bot cannot move, so the current bot tries to take the whole
                    // separation by also subtracting the other's part. With the even-split deltas
                    // -3 and +3 this gives -6. If that spot is invalid too, neither bot moves for
                    // this pair. When both proposals are invalid, this branch is the one taken.
                    float fallbackCurrentX = resolvedX + currentDeltaX - otherDeltaX;
                    float fallbackCurrentY = resolvedY + currentDeltaY - otherDeltaY;
                    if (IsUnitCorrectionPositionValid(
                        fallbackCurrentX,
                        fallbackCurrentY,
                        widths[id],
                        heights[id]))
                    {
                        resolvedX = fallbackCurrentX;
                        resolvedY = fallbackCurrentY;
                    }
                }
                else if (!currentPositionValid)
                {
                    // Mirror case: the current bot is blocked, so the opposing bot tries to absorb
                    // the whole separation, for example +3 - (-3) = +6. It stays put if that spot
                    // is invalid as well.
                    float fallbackOtherX = otherResolvedX + otherDeltaX - currentDeltaX;
                    float fallbackOtherY = otherResolvedY + otherDeltaY - currentDeltaY;
                    if (IsUnitCorrectionPositionValid(
                        fallbackOtherX,
                        fallbackOtherY,
                        opposingWidths[j],
                        opposingHeights[j]))
                    {
                        otherResolvedX = fallbackOtherX;
                        otherResolvedY = fallbackOtherY;
                    }
                }

                // Positions are written back for every intersecting pair, even when unchanged, so
                // the arrays always hold the latest resolved values.
                positionsX[id] = resolvedX;
                positionsY[id] = resolvedY;
                opposingX[j] = otherResolvedX;
                opposingY[j] = otherResolvedY;

                // Grid and chunk bookkeeping is updated only when the opposing bot actually moved.
                // Both old and new coordinates are passed so its entry can be relocated, and the
                // friendly and hostile pools use separate calls.
                if (otherResolvedX != beforeOpposingX || otherResolvedY != beforeOpposingY)
                {
                    if (opposingIsFriendly)
                    {
                        SpatialGrid.MoveFriendlyBot(j, beforeOpposingX, beforeOpposingY, otherResolvedX, otherResolvedY);
                        ChunkSystem.MoveFriendlyBot(j, beforeOpposingX, beforeOpposingY, otherResolvedX, otherResolvedY);
                    }
                    else
                    {
                        SpatialGrid.MoveBot(j, beforeOpposingX, beforeOpposingY, otherResolvedX, otherResolvedY);
                        ChunkSystem.MoveBot(j, beforeOpposingX, beforeOpposingY, otherResolvedX, otherResolvedY);
                    }
                }

                // The current bot's collider is rebuilt from its possibly moved position before
                // the next opposing bot is tested.
                resolvedBounds = GetBotCollisionBounds(resolvedX, resolvedY, widths[id], heights[id]);
            }
        }

        // Resolves a hostile bot against friendly bots first, then against
        // the world bounds, the player and static obstacles.
        public static void ResolveBotWorldAndStaticCollisions(int id)
        {
            // Out-of-range ids and empty pool slots are ignored, so callers may pass any index.
            if (id < 0 || id >= BotCollectorPool.Count || BotCollectorPool.Instances[id] == null)
                return;

            // Bot-versus-bot separation runs first, so the world clamp, player and obstacle stages
            // that follow have the final say over the hostile bot's position. Friendly bots are
            // moved here as the opposing side. The friendly entry point below does no
            // bot-versus-bot pass of its own.
            ResolveUnitAgainstOpposingBots(
                id,
                BotCollectorPool.X,
                BotCollectorPool.Y,
                BotCollectorPool.Width,
                BotCollectorPool.Height,
                BotCollectorPool.IsMoving,
                FriendlyBotCollectorPool.Count,
                FriendlyBotCollectorPool.X,
                FriendlyBotCollectorPool.Y,
                FriendlyBotCollectorPool.Width,
                FriendlyBotCollectorPool.Height,
                FriendlyBotCollectorPool.IsMoving,
                true);
            ResolveUnitWorldAndStaticCollisions(
                id,
                BotCollectorPool.X,
                BotCollectorPool.Y,
                BotCollectorPool.Width,
                BotCollectorPool.Height,
                BotCollectorPool.PushFromPlacement,
                BotCollectorPool.IsBeingPushed,
                BotCollectorPool.PushDX,
                BotCollectorPool.PushDY,
                BotCollectorPool.PushTimeRemaining);
        }

        /// <summary>
        /// Friendly counterpart: skips bot-versus-bot separation and goes straight to the world,
        /// player and static obstacle pass with the friendly pool's arrays.
        /// </summary>
        public static void ResolveFriendlyBotWorldAndStaticCollisions(int id)
        {
            if (id < 0 || id >= FriendlyBotCollectorPool.Count || FriendlyBotCollectorPool.Instances[id] == null)
            {
                return;
            }

            ResolveUnitWorldAndStaticCollisions(
                id,
                FriendlyBotCollectorPool.X,
                FriendlyBotCollectorPool.Y,
                FriendlyBotCollectorPool.Width,
                FriendlyBotCollectorPool.Height,
                FriendlyBotCollectorPool.PushFromPlacement,
                FriendlyBotCollectorPool.IsBeingPushed,
                FriendlyBotCollectorPool.PushDX,
                FriendlyBotCollectorPool.PushDY,
                FriendlyBotCollectorPool.PushTimeRemaining);
        }

        /// <summary>
        /// Shared world and obstacle pass for either pool. The stages run in order: clamp to the
        /// world, move out of the player, then buildings, mountains and chunk walls, each starting
        /// from the position the previous stage left. With pushFromPlacement set, an overlapping
        /// obstacle does not reposition the bot. Instead a push vector is stored in pushDX and
        /// pushDY, pushTimeRemaining is set to 1 and isBeingPushed is raised. Each stage then
        /// leaves its loop at its first intersecting obstacle.
        /// </summary>
        private static void ResolveUnitWorldAndStaticCollisions(
            int id,
            float[] positionsX,
            float[] positionsY,
            float[] widths,
            float[] heights,
            bool[] pushFromPlacement,
            bool[] isBeingPushed,
            float[] pushDX,
            float[] pushDY,
            float[] pushTimeRemaining)
        {
            // Nothing is corrected until Core reports the startup grace period complete. Until
            // then bots are neither clamped to the world nor moved out of obstacles by this pass.
            if (!Core.StartupGraceComplete)
            {
                return;
            }

            float botX = positionsX[id];
            float botY = positionsY[id];
            float botW = widths[id];
            float botH = heights[id];

            // Clamp to world bounds first so subsequent intersection logic
            // doesn't push the bot further off the map.
            float maxX = MathF.Max(0f, TerrainSystem.WorldWidth - botW);
            // MathF.Max keeps the limit at zero when a bot is larger than the world, so the clamp
            // never gets a negative maximum. Example: world width 1000 and bot width 32 allow X
            // from 0 to 968.
            float maxY = MathF.Max(0f, TerrainSystem.WorldHeight - botH);
            if (botX < 0f) botX = 0f;
            if (botY < 0f) botY = 0f;
            if (botX > maxX) botX = maxX;
            if (botY > maxY) botY = maxY;

            // The clamped position is committed before any obstacle check, so the arrays already
            // hold it if a later stage returns early.
            positionsX[id] = botX;
            positionsY[id] = botY;
            FloatRect botBounds = GetBotCollisionBounds(botX, botY, botW, botH);

            // --- BOT vs PLAYER ---
            // Player is AABB now, so a static-axis overlap correction suffices.
            Player player = Core.Player1;
            // Player overlap is resolved by snapping the bot so its collider edge touches the
            // player's collision edge on the axis of smaller penetration. The player itself is
            // never moved here.
            if (player != null)
            {
                FloatRect pBounds = player.CollisionBounds;
                if (botBounds.Intersects(pBounds))
                {
                    float botCenterX = botBounds.Left + botBounds.Width * 0.5f;
                    float botCenterY = botBounds.Top + botBounds.Height * 0.5f;
                    float pCenterX = pBounds.Left + pBounds.Width * 0.5f;
                    float pCenterY = pBounds.Top + pBounds.Height * 0.5f;

                    float dx = pCenterX - botCenterX;
                    float dy = pCenterY - botCenterY;

                    float overlapX = (pBounds.Width * 0.5f) + (botBounds.Width * 0.5f) - MathF.Abs(dx);
                    float overlapY = (pBounds.Height * 0.5f) + (botBounds.Height * 0.5f) - MathF.Abs(dy);
                    // The inset is the gap between the render-box edge and the collider edge. It
                    // is needed because the arrays store the render-box origin while the snap
                    // targets the collider edge.
                    float botColInsetX = (botW - BotCollisionWidth) * 0.5f;
                    float botColInsetY = (botH - BotCollisionHeight) * 0.5f;

                    if (overlapX < overlapY)
                    {
                        // With the player to the right (dx > 0), the collider's right edge is put
                        // on the player's left edge; otherwise its left edge goes on the player's
                        // right edge. Example: width 32 gives inset 6, and pBounds.Left 100 makes
                        // bot X 100 - 20 - 6 = 74, so the collider spans 80 to 100.
                        botX = dx > 0 ? pBounds.Left - BotCollisionWidth - botColInsetX : pBounds.Right - botColInsetX;
                    }
                    else
                    {
                        botY = dy > 0 ? pBounds.Top - BotCollisionHeight - botColInsetY : pBounds.Bottom - botColInsetY;
                    }

                    positionsX[id] = botX;
                    positionsY[id] = botY;
                }
            }

            // --- BOT vs BUILDINGS (rectangles) and MOUNTAINS (rectangles) ---
            FloatRect botResolvedBounds = GetBotCollisionBounds(botX, botY, botW, botH);

            // Buildings are tested with their CollisionBounds, skipping null and destroyed ones.
            // In static mode each hit snaps the bot out and rebuilds the collider, so later
            // buildings are tested against the corrected spot.
            for (int i = 0; i < Core.BuildingsList.Count; i++)
            {
                var building = Core.BuildingsList[i];
                if (building == null || building.IsDestroyed)
                    continue;

                FloatRect bBounds = building.CollisionBounds;
                if (!botResolvedBounds.Intersects(bBounds))
                    continue;

                // Push mode: the direction runs from the building's centre to the bot's centre, is
                // normalised, and is scaled by the larger of the two axis overlaps. Example: bot
                // centre 5 right of a 20 by 60 building's centre at equal height gives normal (1,
                // 0), overlapX 15 and overlapY 40, so the push is (40, 0).
                if (pushFromPlacement[id])
                {
                    // Only act if we aren't already drifting from a previous push.
                    if (isBeingPushed[id])
                    {
                        break;
                    }

                    float botCenterX = botResolvedBounds.Left + botResolvedBounds.Width * 0.5f;
                    float botCenterY = botResolvedBounds.Top + botResolvedBounds.Height * 0.5f;
                    float bCenterX = bBounds.Left + bBounds.Width * 0.5f;
                    float bCenterY = bBounds.Top + bBounds.Height * 0.5f;
                    float pushDx = botCenterX - bCenterX;
                    float pushDy = botCenterY - bCenterY;
                    // Coincident centres would make the length zero and the division undefined.
                    // Nudging pushDx to 0.001 gives a unit normal of (1, 0).
                    if (pushDx == 0 && pushDy == 0)
                        pushDx = 0.001f;

                    float pushLength = MathF.Sqrt(pushDx * pushDx + pushDy * pushDy);
                    float normalX = pushDx / pushLength;
                    float normalY = pushDy / pushLength;

                    float overlapX = (bBounds.Width * 0.5f + botResolvedBounds.Width * 0.5f) - MathF.Abs(bCenterX - botCenterX);
                    float overlapY = (bBounds.Height * 0.5f + botResolvedBounds.Height * 0.5f) - MathF.Abs(bCenterY - botCenterY);
                    float resolveOverlap = MathF.Max(overlapX, overlapY);

                    pushDX[id] = normalX * resolveOverlap;
                    pushDY[id] = normalY * resolveOverlap;
                    // While isBeingPushed stays set, later push-mode contacts leave the stored
                    // push alone and just exit their loop.
                    pushTimeRemaining[id] = 1.0f;
                    isBeingPushed[id] = true;
                    break;
                }
                else
                {
                    // Static rule: buildings never push the bot; reposition it instead.
                    float botCenterX = botResolvedBounds.Left + botResolvedBounds.Width * 0.5f;
                    float botCenterY = botResolvedBounds.Top + botResolvedBounds.Height * 0.5f;
                    float bCenterX = bBounds.Left + bBounds.Width * 0.5f;
                    float bCenterY = bBounds.Top + bBounds.Height * 0.5f;

                    float dx0 = bCenterX - botCenterX;
                    float dy0 = bCenterY - botCenterY;
                    float overlapX = (bBounds.Width * 0.5f + botResolvedBounds.Width * 0.5f) - MathF.Abs(dx0);
                    float overlapY = (bBounds.Height * 0.5f + botResolvedBounds.Height * 0.5f) - MathF.Abs(dy0);

                    float newBotX = botX;
                    float newBotY = botY;

                    // Snaps along the smaller-penetration axis, putting the collider edge flush
                    // with the building edge using the same inset arithmetic as the player case.
                    // The other axis keeps its current value.
                    if (overlapX < overlapY)
                    {
                        float inset = (botW - BotCollisionWidth) * 0.5f;
                        newBotX = dx0 > 0 ? bBounds.Left - BotCollisionWidth - inset : bBounds.Right - inset;
                    }
                    else
                    {
                        float inset = (botH - BotCollisionHeight) * 0.5f;
                        newBotY = dy0 > 0 ? bBounds.Top - BotCollisionHeight - inset : bBounds.Bottom - inset;
                    }

                    botX = newBotX;
                    botY = newBotY;
                    positionsX[id] = botX;
                    positionsY[id] = botY;
                    botResolvedBounds = GetBotCollisionBounds(botX, botY, botW, botH);
                }
            }

            // The mountain stage rebuilds the collider from whatever position the building stage
            // left.
            FloatRect botMountainBounds = GetBotCollisionBounds(botX, botY, botW, botH);
            for (int i = 0; i < Core.MountainsList.Count; i++)
            {
                var m = Core.MountainsList[i];
                if (m == null)
                    continue;

                // Mountain rectangles are built from world position and size rather than a
                // collision-bounds property; null entries are skipped.
                var mBounds = new FloatRect(m.WorldPosition.X, m.WorldPosition.Y, m.Width, m.Height);
                if (!botMountainBounds.Intersects(mBounds))
                    continue;

                // Same push-mode handling as buildings. A bot already drifting from an earlier
                // push leaves the mountain loop. Otherwise a push along the centre-to-centre
                // normal, scaled by the larger overlap, is stored and the loop ends at this
                // mountain.
                if (pushFromPlacement[id])
                {
                    if (isBeingPushed[id])
                    {
                        break;
                    }

                    float botCenterX = botMountainBounds.Left + botMountainBounds.Width * 0.5f;
                    float botCenterY = botMountainBounds.Top + botMountainBounds.Height * 0.5f;
                    float mCenterX = mBounds.Left + mBounds.Width * 0.5f;
                    float mCenterY = mBounds.Top + mBounds.Height * 0.5f;
                    float pushDx2 = botCenterX - mCenterX;
                    float pushDy2 = botCenterY - mCenterY;
                    if (pushDx2 == 0 && pushDy2 == 0)
                        pushDx2 = 0.001f;

                    float pushLength2 = MathF.Sqrt(pushDx2 * pushDx2 + pushDy2 * pushDy2);
                    float normalX2 = pushDx2 / pushLength2;
                    float normalY2 = pushDy2 / pushLength2;

                    float overlapX = (mBounds.Width / 2f + botMountainBounds.Width / 2f) - MathF.Abs(mCenterX - botCenterX);
                    float overlapY = (mBounds.Height / 2f + botMountainBounds.Height / 2f) - MathF.Abs(mCenterY - botCenterY);
                    float resolveOverlap2 = MathF.Max(overlapX, overlapY);

                    pushDX[id] = normalX2 * resolveOverlap2;
                    pushDY[id] = normalY2 * resolveOverlap2;
                    pushTimeRemaining[id] = 1.0f;
                    isBeingPushed[id] = true;
                    break;
                }
                else
                {
                    // Static rule: bots NEVER push mountains. Reposition so
                    // the rectangles no longer intersect.
                    float botCenterX = botMountainBounds.Left + botMountainBounds.Width * 0.5f;
                    float botCenterY = botMountainBounds.Top + botMountainBounds.Height * 0.5f;
                    float mCenterX = mBounds.Left + mBounds.Width * 0.5f;
                    float mCenterY = mBounds.Top + mBounds.Height * 0.5f;

                    float overlapX = (mBounds.Width / 2f + botMountainBounds.Width / 2f) - MathF.Abs(mCenterX - botCenterX);
                    float overlapY = (mBounds.Height / 2f + botMountainBounds.Height / 2f) - MathF.Abs(mCenterY - botCenterY);

                    float newBotX = botX;
                    float newBotY = botY;

                    if (overlapX < overlapY)
                    {
                        // Here the render-box origin itself is put flush against the mountain edge
                        // (mBounds.Left - botW or mBounds.Right), without the collider inset used
                        // for the player and buildings.
                        newBotX = (mCenterX - botCenterX) > 0 ? mBounds.Left - botW : mBounds.Right;
                    }
                    else
                    {
                        newBotY = (mCenterY - botCenterY) > 0 ? mBounds.Top - botH : mBounds.Bottom;
                    }

                    botX = newBotX;
                    botY = newBotY;
                    positionsX[id] = botX;
                    positionsY[id] = botY;
                    // The refreshed bounds are the centred collider, so later mountain tests in
                    // this loop use the same box as the first test.
                    botMountainBounds = GetBotCollisionBounds(botX, botY, botW, botH);
                }
            }

            // --- BOT vs CHUNK WALLS ---
            FloatRect botWallBounds = GetBotCollisionBounds(botX, botY, botW, botH);
            // Walls are found through the wall indices of the chunks neighbouring the bot's own
            // chunk, not by scanning Core.WallsList. Only walls registered in those chunks are
            // tested, and a position outside every chunk skips this stage.
            foreach (ChunkSystem.Chunk neighborChunk in GetBotNeighborChunks(botX, botY))
            {
                List<int> cIdx = neighborChunk.WallIndices;
                int cIdxCount = cIdx.Count;
                for (int k = 0; k < cIdxCount; k++)
                {
                    // Chunk entries are indices into Core.WallsList; null entries there are
                    // skipped.
                    int wIdx = cIdx[k];
                    Wall wall = Core.WallsList[wIdx];
                    if (wall == null) continue;

                    var wBounds = new FloatRect(wall.WorldPosition.X, wall.WorldPosition.Y, wall.Width, wall.Height);

                    if (!botWallBounds.Intersects(wBounds)) continue;

                    // In push mode this is the last stage, so the method returns instead of
                    // breaking. It returns at once if a push is already running, otherwise after
                    // storing a new push from this wall.
                    if (pushFromPlacement[id])
                    {
                        if (isBeingPushed[id])
                        {
                            return;
                        }

                        float botCenterX = botWallBounds.Left + botWallBounds.Width * 0.5f;
                        float botCenterY = botWallBounds.Top + botWallBounds.Height * 0.5f;
                        float wCenterX = wBounds.Left + wBounds.Width * 0.5f;
                        float wCenterY = wBounds.Top + wBounds.Height * 0.5f;
                        float pushDx3 = botCenterX - wCenterX;
                        float pushDy3 = botCenterY - wCenterY;
                        if (pushDx3 == 0 && pushDy3 == 0)
                            pushDx3 = 0.001f;

                        float pushLength3 = MathF.Sqrt(pushDx3 * pushDx3 + pushDy3 * pushDy3);
                        float normalX3 = pushDx3 / pushLength3;
                        float normalY3 = pushDy3 / pushLength3;

                        float overlapX = (wBounds.Width / 2f + botWallBounds.Width / 2f) - MathF.Abs(wCenterX - botCenterX);
                        float overlapY = (wBounds.Height / 2f + botWallBounds.Height / 2f) - MathF.Abs(wCenterY - botCenterY);
                        float resolveOverlap3 = MathF.Max(overlapX, overlapY);

                        pushDX[id] = normalX3 * resolveOverlap3;
                        pushDY[id] = normalY3 * resolveOverlap3;
                        pushTimeRemaining[id] = 1.0f;
                        isBeingPushed[id] = true;

                        return;
                    }
                    else
                    {
                        float botCenterX = botWallBounds.Left + botWallBounds.Width * 0.5f;
                        float botCenterY = botWallBounds.Top + botWallBounds.Height * 0.5f;
                        float wCenterX = wBounds.Left + wBounds.Width * 0.5f;
                        float wCenterY = wBounds.Top + wBounds.Height * 0.5f;

                        float wdx0 = wCenterX - botCenterX;
                        float wallOverlapX = (wBounds.Width / 2f + botWallBounds.Width / 2f) - MathF.Abs(wdx0);
                        float wdy0 = wCenterY - botCenterY;
                        float wallOverlapY = (wBounds.Height / 2f + botWallBounds.Height / 2f) - MathF.Abs(wdy0);

                        float newBotX = botX;
                        float newBotY = botY;

                        if (wallOverlapX < wallOverlapY)
                        {
                            // As with mountains, the render-box origin is put flush against the
                            // wall edge without the collider inset.
                            newBotX = wdx0 > 0 ? wBounds.Left - botW : wBounds.Right;
                        }
                        else
                        {
                            newBotY = wdy0 > 0 ? wBounds.Top - botH : wBounds.Bottom;
                        }

                        botX = newBotX;
                        botY = newBotY;
                        positionsX[id] = botX;
                        positionsY[id] = botY;
                        // Later walls in this loop are tested against a rectangle rebuilt from the
                        // render-box origin and the full render size.
                        botWallBounds = new FloatRect(botX, botY, botW, botH);
                    }
                }
            }
        }

        /// <summary>
        /// Point-in-rectangle test that is inclusive on all four edges, so a point exactly on the
        /// right or bottom edge still counts as inside.
        /// </summary>
        private static bool Contains(FloatRect r, FloatPoint p)
        {
            return p.X >= r.Left && p.X <= r.Right && p.Y >= r.Top && p.Y <= r.Bottom;
        }

        // Hit-tests walls and buildings at the mouse position (in world space,
        // since buildings/walls live in world coordinates). Walls win on tie so
        // you can drag walls placed on top of a building. Returns null if
        // nothing draggable is under the cursor.
        public static IDraggable PickDraggable(IntPoint mousePos)
        {
            // The camera converts the mouse position from screen to world coordinates, since wall
            // and building bounds are stored in world space.
            Vector3 worldMouse = Core.Camera.ScreenToWorld(mousePos);
            var wp = new FloatPoint(worldMouse.X, worldMouse.Y);

            // Walls first so a player-built wall on top of a building wins.
            foreach (var w in Core.WallsList)
            {
                // Null and destroyed walls cannot be picked up, as with buildings below.
                if (w != null && !w.IsDestroyed && Contains(w.Bounds, wp))
                {
                    return w;
                }
            }

            // Buildings are reached only when no wall contains the point. Within each list, the
            // first match in list order is returned.
            foreach (var b in Core.BuildingsList)
            {
                if (b != null && !b.IsDestroyed && Contains(b.Bounds, wp))
                {
                    return b;
                }
            }

            return null;
        }

        // Stricter check for wall drags: does not allow the wall to overlap
        // impassable terrain, any building or other wall.
        public static bool ValidateWallDrag(Wall wall, FloatRect proposedRect)
        {
            // Checks run in order: terrain, then every other live wall, then every live building.
            // The first overlap returns false, and bots and the player are not considered.
            if (TerrainCollision.IntersectsImpassable(proposedRect))
            {
                return false;
            }

            // Against other walls. A wall shouldn't be allowed to merge into
            // a wall occupying the same slot.
            foreach (var other in Core.WallsList)
            {
                if (other == null || other.IsDestroyed) continue;
                // Skips the dragged wall by reference so its own current footprint doesn't
                // block the move.
                if (other == wall) continue;
                // Other walls are compared by their wall entity's WorldBounds, while buildings
                // below use a rectangle built from world position and size.
                if (proposedRect.Intersects(other.NewWallEntity.WorldBounds))
                {
                    return false;
                }
            }

            // Against buildings.
            foreach (var b in Core.BuildingsList)
            {
                if (b == null || b.IsDestroyed) continue;
                var bBounds = new FloatRect(b.WorldPosition.X, b.WorldPosition.Y, b.Width, b.Height);
                if (proposedRect.Intersects(bBounds))
                {
                    return false;
                }
            }

            return true;
        }

        // Building-vs-everything collision check used by the drag-to-move
        // path. Same shape as ValidateWallDrag, but it excludes the building
        // currently being dragged so a building's own pre-drag footprint
        // doesn't block the new spot.
        public static bool ValidateBuildingDrag(Building building, FloatRect proposedRect)
        {
            // Same early-out scheme as ValidateWallDrag, except that buildings are checked before
            // walls and the dragged building is skipped by reference.
            if (TerrainCollision.IntersectsImpassable(proposedRect))
            {
                return false;
            }

            foreach (var other in Core.BuildingsList)
            {
                if (other == null || other.IsDestroyed) continue;
                if (other == building) continue;
                // Other buildings are compared by position and size rather than CollisionBounds,
                // and walls by their entity's WorldBounds.
                var oBounds = new FloatRect(other.WorldPosition.X, other.WorldPosition.Y, other.Width, other.Height);
                if (proposedRect.Intersects(oBounds))
                {
                    return false;
                }
            }

            foreach (var w in Core.WallsList)
            {
                if (w == null || w.IsDestroyed) continue;
                if (proposedRect.Intersects(w.NewWallEntity.WorldBounds))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True when the rectangle overlaps any live building's CollisionBounds or any live wall's
        /// position-and-size rectangle. Terrain is not tested, so ResolvePlayerCollisions pairs
        /// this with TerrainCollision.IntersectsImpassable.
        /// </summary>
        private static bool CollidesWithEnvironmentWorld(FloatRect worldBounds)
        {
            foreach (var b in Core.BuildingsList)
            {
                if (b == null || b.IsDestroyed) continue;
                if (worldBounds.Intersects(b.CollisionBounds))
                {
                    return true;
                }
            }

            foreach (var w in Core.WallsList)
            {
                if (w == null || w.IsDestroyed) continue;
                var wBounds = new FloatRect(w.WorldPosition.X, w.WorldPosition.Y, w.Width, w.Height);
                if (worldBounds.Intersects(wBounds))
                {
                    return true;
                }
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
        /// Public environment test with the same coverage as CollidesWithEnvironmentWorld, written
        /// through GetBuildingBounds and GetWallBounds. It covers live buildings and walls only: no
        /// terrain, mountains or units.
        /// </summary>
        public static bool IntersectsEnvironment(FloatRect rect)
        {
            foreach (var b in Core.BuildingsList)
            {
                if (b == null || b.IsDestroyed) continue;
                if (rect.Intersects(GetBuildingBounds(b))) return true;
            }
            foreach (var w in Core.WallsList)
            {
                if (w == null || w.IsDestroyed) continue;
                if (rect.Intersects(GetWallBounds(w))) return true;
            }
            return false;
        }

        /// <summary>
        /// Adjusts a proposed player move in place. The target is clamped to the world, then the
        /// centred collider is tested against buildings, walls and impassable terrain. On a hit,
        /// the X-only and Y-only moves from currentWorldPos are tried so the player can slide along
        /// an obstacle. currentWorldPos is the fallback and is not itself re-tested. Players not in
        /// the world are left untouched.
        /// </summary>
        public static void ResolvePlayerCollisions(Player player, Vector3 currentWorldPos, ref Vector3 nextWorldPos)
        {
            // Player position is already in WORLD space, no conversion needed.
            if (!player.IsInWorld) return;

            // Clamp to world bounds first (runs even with no obstacles).
            if (nextWorldPos.X < 0) nextWorldPos.X = 0;
            if (nextWorldPos.Y < 0) nextWorldPos.Y = 0;
            // Example: world width 1000 and player width 40 cap X at 960, keeping the whole player
            // box inside the world.
            if (nextWorldPos.X > TerrainSystem.WorldWidth - player.Width) nextWorldPos.X = TerrainSystem.WorldWidth - player.Width;
            if (nextWorldPos.Y > TerrainSystem.WorldHeight - player.Height) nextWorldPos.Y = TerrainSystem.WorldHeight - player.Height;

            // The collider is centred inside the player box by half the size difference on each
            // axis, as with bot colliders. For example, width 40 and collision width 24 offset it
            // by 8.
            FloatRect nextBounds = new FloatRect(
                nextWorldPos.X + ((player.Width - player.CollisionWidth) * 0.5f),
                nextWorldPos.Y + ((player.Height - player.CollisionHeight) * 0.5f),
                player.CollisionWidth,
                player.CollisionHeight);

            // Axis-aligned resolution against obstacles: on a hit, each axis
            // is tested on its own and motion along a free axis is preserved.
            bool collided = false;

            // Each obstacle group is scanned only while no hit has been found, so the first hit
            // ends the search.
            if (!collided)
            {
                foreach (var b in Core.BuildingsList)
                {
                    if (b == null || b.IsDestroyed) continue;
                    FloatRect bBounds = GetBuildingBounds(b);
                    if (nextBounds.Intersects(bBounds))
                    {
                        collided = true;
                        break;
                    }
                }
            }

            if (!collided)
            {
                foreach (var w in Core.WallsList)
                {
                    if (w == null || w.IsDestroyed) continue;
                    var wBounds = new FloatRect(w.WorldPosition.X, w.WorldPosition.Y, w.Width, w.Height);
                    if (nextBounds.Intersects(wBounds))
                    {
                        collided = true;
                        break;
                    }
                }
            }

            if (!collided && TerrainCollision.IntersectsImpassable(nextBounds))
            {
                collided = true;
            }

            if (collided)
            {
                // The X-only test keeps the new X with the old Y; the Y-only test below does the
                // reverse. Example: moving right and down into a wall on the right, the X-only
                // move is blocked and the Y-only move is free, so only Y advances.
                Vector3 testX = new Vector3(nextWorldPos.X, currentWorldPos.Y, 0);
                FloatRect testXBounds = new FloatRect(
                    testX.X + ((player.Width - player.CollisionWidth) * 0.5f),
                    testX.Y + ((player.Height - player.CollisionHeight) * 0.5f),
                    player.CollisionWidth,
                    player.CollisionHeight);
                bool xFree = !CollidesWithEnvironmentWorld(testXBounds) && !TerrainCollision.IntersectsImpassable(testXBounds);

                Vector3 testY = new Vector3(currentWorldPos.X, nextWorldPos.Y, 0);
                FloatRect testYBounds = new FloatRect(
                    testY.X + ((player.Width - player.CollisionWidth) * 0.5f),
                    testY.Y + ((player.Height - player.CollisionHeight) * 0.5f),
                    player.CollisionWidth,
                    player.CollisionHeight);
                bool yFree = !CollidesWithEnvironmentWorld(testYBounds) && !TerrainCollision.IntersectsImpassable(testYBounds);

                // If both single-axis moves are free but the diagonal is blocked, or neither is
                // free, the player stays at the current position.
                if (xFree && !yFree)
                    nextWorldPos.Y = currentWorldPos.Y;
                else if (yFree && !xFree)
                    nextWorldPos.X = currentWorldPos.X;
                else
                    nextWorldPos = currentWorldPos;
            }
        }

        /// <summary>
        /// Captures every active star whose rectangle overlaps the player's full render box.
        /// player.CaptureStar is called once per overlapping star, so several stars can be taken in
        /// one call.
        /// </summary>
        public static void ResolvePlayerStarCapture(Player player, bool debugLogPlayerCoordinates)
        {
            // Player sprite coordinates are already in WORLD space, no conversion needed.
            var playerWorldRect = new FloatRect(player.WorldPosition.X, player.WorldPosition.Y, player.Width, player.Height);

            // Use spatial grid for nearby stars
            var nearbyStars = SpatialGrid.GetNearbyStars(player.WorldPosition.X, player.WorldPosition.Y, 1);
            
            // If no stars in grid, fall back to checking all stars (for new live-spawned stars)
            if (nearbyStars.Count == 0)
            {
                // The fallback scan walks every slot up to StarPool.Capacity and checks its active
                // flag. It costs the full pool size on each call where the grid query returns
                // nothing.
                var activeStars = StarPool.Capacity;
                for (int i = 0; i < activeStars; i++)
                {
                    if (StarPool.GetActive(i))
                    {
                        // Stars are already in WORLD space, no conversion needed.
                        var starWorldPos = StarPool.GetPosition(i);
                        int starWidth = StarPool.GetWidth(i);
                        int starHeight = StarPool.GetHeight(i);
                        var starWorldRect = new FloatRect(starWorldPos.X, starWorldPos.Y, starWidth, starHeight);

                        if (playerWorldRect.Intersects(starWorldRect))
                        {
                            var starInstance = new Star(i);
                            player.CaptureStar(starInstance);
                        }
                    }
                }
                return;
            }
            
            // Grid results are star pool indices. The active check is repeated for each one before
            // its rectangle is built.
            for (int k = 0; k < nearbyStars.Count; k++)
            {
                int i = nearbyStars[k];
                if (StarPool.GetActive(i))
                {
                    // Stars are already in WORLD space, no conversion needed.
                    var starWorldPos = StarPool.GetPosition(i);
                    int starWidth = StarPool.GetWidth(i);
                    int starHeight = StarPool.GetHeight(i);
                    var starWorldRect = new FloatRect(starWorldPos.X, starWorldPos.Y, starWidth, starHeight);

                    if (playerWorldRect.Intersects(starWorldRect))
                    {
                        var starInstance = new Star(i);
                        player.CaptureStar(starInstance);
                    }
                }
            }
        }

        /// <summary>
        /// Hostile bot star contact for one bot id. A bot that cannot take cargo drops any harvest
        /// and target. Otherwise the first live star overlapping its render box is chosen, or
        /// failing that its current target star. An unexposed star detonates at the bot's centre
        /// and the bot stops but keeps the star targeted. An exposed star starts harvesting and
        /// resets pathfinding and the targeting fallback timer.
        /// </summary>
        public static void ResolveBotStarCapture(int id)
        {
            if (id < 0 || id >= BotCollectorPool.Count)
            {
                return;
            }

            // Bail out when the slot isn't currently populated.
            if (BotCollectorPool.Instances[id] == null)
            {
                return;
            }

            // A full bot, a cargo-full bot carrying some load, or any refinery-trip state clears
            // the harvest and target fields and returns before any star search. Example: cargo 50
            // with capacity 50 takes this path whatever the harvest state.
            if (BotCollectorPool.StarCargo[id] >= BotCollectorPool.StarCargoCapacity[id]
                || (BotCollectorPool.StarCargo[id] > 0f && BotCollectorPool.HarvestState[id] == HarvesterState.CargoFull)
                || BotCollectorPool.HarvestState[id] == HarvesterState.ReturningToRefinery
                || BotCollectorPool.HarvestState[id] == HarvesterState.WaitingForRefinery
                || BotCollectorPool.HarvestState[id] == HarvesterState.Unloading
                || BotCollectorPool.HarvestState[id] == HarvesterState.LeavingRefinery)
            {
                // Bot is full or returning to base — clear harvest contact and target state.
                BotCollectorPool.IsHarvesting[id] = false;
                BotCollectorPool.HarvestStarIndex[id] = -1;
                BotCollectorPool.TargetStarIndex[id] = -1;
                BotCollectorPool.HasTarget[id] = false;
                return;
            }

            // World-space bot rect uses the full render box.
            float botXValue = BotCollectorPool.X[id];
            float botYValue = BotCollectorPool.Y[id];
            float botW = BotCollectorPool.Width[id];
            float botH = BotCollectorPool.Height[id];
            // Star contact uses the full render box rather than the centred collider used for
            // obstacles.
            var botWorldHull = new FloatRect(botXValue, botYValue, botW, botH);

            // Use chunk-based spatial query directly (already world-space rects)
            var chunks = ChunkSystem.GetChunksOverlappingRect(botWorldHull);
            int bestStarIndex = -1;

            foreach (var chunk in chunks)
            {
                var starIndices = chunk.StarIndices;
                int starCount = starIndices.Count;
                // Stars that are inactive or have no resource HP left are skipped, so a depleted
                // star is never chosen.
                for (int i = 0; i < starCount; i++)
                {
                    int starIdx = starIndices[i];
                    if (!StarPool.GetActive(starIdx)) continue;

                    float res = StarPool.GetResourceHP(starIdx);
                    if (res <= 0f) continue;

                    var starPos = StarPool.GetPosition(starIdx);
                    int starW = StarPool.GetWidth(starIdx);
                    int starH = StarPool.GetHeight(starIdx);

                    var starRect = new FloatRect(starPos.X, starPos.Y, starW, starH);
                    if (botWorldHull.Intersects(starRect))
                    {
                        bestStarIndex = starIdx;
                        break; // Stop at first overlap to cap per-bot capture cost
                    }
                }
                // Leaves the outer chunk loop as soon as the inner loop found a star. The first
                // overlapping star in chunk and list order wins, not the nearest one.
                if (bestStarIndex >= 0) break;
            }

            // Fallback: if no chunk star was overlapped, check the current target star directly
            // This handles the case where a star just spawned live and hasn't been added to chunks yet
            if (bestStarIndex < 0)
            {
                // Every early return in this fallback leaves all bot state untouched, including
                // the current target.
                int targetStarIdx = BotCollectorPool.TargetStarIndex[id];
                if (targetStarIdx >= 0)
                {
                    if (!StarPool.GetActive(targetStarIdx)) return;
                    float res = StarPool.GetResourceHP(targetStarIdx);
                    if (res <= 0f) return;

                    var starPos = StarPool.GetPosition(targetStarIdx);
                    int starW = StarPool.GetWidth(targetStarIdx);
                    int starH = StarPool.GetHeight(targetStarIdx);

                    var starRect = new FloatRect(starPos.X, starPos.Y, starW, starH);
                    if (botWorldHull.Intersects(starRect))
                    {
                        bestStarIndex = targetStarIdx;
                    }
                    else
                    {
                        // Target star not overlapped, no capture
                        return;
                    }
                }
                else
                {
                    return; // No target star and no overlapping chunk star
                }
            }

            // Final capture decision point: only once the physical bot reaches
            // the star is the landing phase entered. Unexposed stars detonate.
            int starIndex = bestStarIndex;
            if (starIndex < 0) return;
            // Unexposed star: ExplodeBomb is called at the bot's centre and the sound is played.
            // HarvestState is left as it was on this path.
            if (!StarPool.IsExposed(starIndex))
            {
                float botCenterX = botXValue + botW * 0.5f;
                float botCenterY = botYValue + botH * 0.5f;
                var hitPos = new Vector3(botCenterX, botCenterY, 0);
                Core.Terrain.ExplodeBomb(hitPos, 3);
                MyFourthGame.Engine.Audio.SoundManager.PlaySound("Resources/Media/Sounds/BotCollector/sonicboom.mp3", 1.0f);

                // Bot contacted the star but stays stopped so it does not keep
                // moving forward into the blast.
                BotCollectorPool.IsMoving[id] = false;
                BotCollectorPool.IsHarvesting[id] = false;
                BotCollectorPool.HarvestStarIndex[id] = -1;

                // Keep targeting the star after the blast.
                BotCollectorPool.TargetStarIndex[id] = starIndex;
                BotCollectorPool.HasTarget[id] = true;
                return;
            }

            // Stop the bot from continuing to push itself into the star while it is still alive.
            BotCollectorPool.IsMoving[id] = false;

            // Set capture state directly
            BotCollectorPool.IsHarvesting[id] = true;
            BotCollectorPool.HarvestStarIndex[id] = starIndex;
            BotCollectorPool.HarvestState[id] = HarvesterState.Harvesting;
            // Entering Harvesting also resets the hostile bot's pathfinding through the shared
            // movement system, alongside IsMoving being cleared above.
            SharedCollectorMovementSystem.ResetPathfinding(
                CollectorMovementFactions.Hostile,
                id);

            // Set target state for harvester lifecycle
            BotCollectorPool.TargetStarIndex[id] = starIndex;
            BotCollectorPool.HasTarget[id] = true;

            // Starting a new target — reset the retarget-fallback timer.
            BotTargetingSystem.ResetFallbackTimer(id);
        }

        /// <summary>
        /// Friendly counterpart of ResolveBotStarCapture. It runs the same search, fallback,
        /// detonation and harvest steps on FriendlyBotCollectorPool, the friendly pathfinding
        /// faction and FriendlyBotTargetingSystem.
        /// </summary>
        public static void ResolveFriendlyBotStarCapture(int id)
        {
            if (id < 0 || id >= FriendlyBotCollectorPool.Count)
            {
                return;
            }

            if (FriendlyBotCollectorPool.Instances[id] == null)
            {
                return;
            }

            // Friendly bots are refused in two more cases than hostile ones: while in
            // ReturningToField, and while they hold a harvest return location but have not yet
            // reached that field.
            if (FriendlyBotCollectorPool.StarCargo[id] >= FriendlyBotCollectorPool.StarCargoCapacity[id]
                || (FriendlyBotCollectorPool.StarCargo[id] > 0f && FriendlyBotCollectorPool.HarvestState[id] == HarvesterState.CargoFull)
                || FriendlyBotCollectorPool.HarvestState[id] == HarvesterState.ReturningToRefinery
                || FriendlyBotCollectorPool.HarvestState[id] == HarvesterState.WaitingForRefinery
                || FriendlyBotCollectorPool.HarvestState[id] == HarvesterState.Unloading
                || FriendlyBotCollectorPool.HarvestState[id] == HarvesterState.LeavingRefinery
                || FriendlyBotCollectorPool.HarvestState[id] == HarvesterState.ReturningToField
                || (!FriendlyBotCollectorPool.HasReachedReturnField[id]
                    && FriendlyBotCollectorPool.HasHarvestReturnLocation[id]))
            {
                FriendlyBotCollectorPool.IsHarvesting[id] = false;
                FriendlyBotCollectorPool.HarvestStarIndex[id] = -1;
                FriendlyBotCollectorPool.TargetStarIndex[id] = -1;
                FriendlyBotCollectorPool.HasTarget[id] = false;
                return;
            }

            float botXValue = FriendlyBotCollectorPool.X[id];
            float botYValue = FriendlyBotCollectorPool.Y[id];
            float botW = FriendlyBotCollectorPool.Width[id];
            float botH = FriendlyBotCollectorPool.Height[id];
            var botWorldHull = new FloatRect(botXValue, botYValue, botW, botH);

            int bestStarIndex = -1;
            foreach (var chunk in ChunkSystem.GetChunksOverlappingRect(botWorldHull))
            {
                var starIndices = chunk.StarIndices;
                for (int i = 0; i < starIndices.Count; i++)
                {
                    int starIdx = starIndices[i];
                    if (!StarPool.GetActive(starIdx) || StarPool.GetResourceHP(starIdx) <= 0f)
                    {
                        continue;
                    }

                    var starPos = StarPool.GetPosition(starIdx);
                    var starRect = new FloatRect(starPos.X, starPos.Y, StarPool.GetWidth(starIdx), StarPool.GetHeight(starIdx));
                    if (botWorldHull.Intersects(starRect))
                    {
                        bestStarIndex = starIdx;
                        break;
                    }
                }

                if (bestStarIndex >= 0)
                {
                    break;
                }
            }

            if (bestStarIndex < 0)
            {
                int targetStarIdx = FriendlyBotCollectorPool.TargetStarIndex[id];
                // The fallback target is rejected if unset, inactive or depleted, returning with
                // state untouched. Past this block bestStarIndex is always at least 0, so no
                // separate negative check follows.
                if (targetStarIdx < 0 || !StarPool.GetActive(targetStarIdx) || StarPool.GetResourceHP(targetStarIdx) <= 0f)
                {
                    return;
                }

                var starPos = StarPool.GetPosition(targetStarIdx);
                var starRect = new FloatRect(starPos.X, starPos.Y, StarPool.GetWidth(targetStarIdx), StarPool.GetHeight(targetStarIdx));
                if (!botWorldHull.Intersects(starRect))
                {
                    return;
                }

                bestStarIndex = targetStarIdx;
            }

            // Same detonation rule as the hostile path: the bot stops, its harvest fields are
            // dropped, the star stays its target, and HarvestState is unchanged.
            if (!StarPool.IsExposed(bestStarIndex))
            {
                float botCenterX = botXValue + botW * 0.5f;
                float botCenterY = botYValue + botH * 0.5f;
                var hitPos = new Vector3(botCenterX, botCenterY, 0);
                Core.Terrain.ExplodeBomb(hitPos, 3);
                MyFourthGame.Engine.Audio.SoundManager.PlaySound("Resources/Media/Sounds/BotCollector/sonicboom.mp3", 1.0f);

                FriendlyBotCollectorPool.IsMoving[id] = false;
                FriendlyBotCollectorPool.IsHarvesting[id] = false;
                FriendlyBotCollectorPool.HarvestStarIndex[id] = -1;
                FriendlyBotCollectorPool.TargetStarIndex[id] = bestStarIndex;
                FriendlyBotCollectorPool.HasTarget[id] = true;
                return;
            }

            // Exposed star: the friendly bot stops and enters Harvesting. Its friendly pathfinding
            // is reset and its targeting fallback timer restarted.
            FriendlyBotCollectorPool.IsMoving[id] = false;
            FriendlyBotCollectorPool.IsHarvesting[id] = true;
            FriendlyBotCollectorPool.HarvestStarIndex[id] = bestStarIndex;
            FriendlyBotCollectorPool.HarvestState[id] = HarvesterState.Harvesting;
            SharedCollectorMovementSystem.ResetPathfinding(
                CollectorMovementFactions.Friendly,
                id);
            FriendlyBotCollectorPool.TargetStarIndex[id] = bestStarIndex;
            FriendlyBotCollectorPool.HasTarget[id] = true;
            FriendlyBotTargetingSystem.ResetFallbackTimer(id);
        }
    }
}
