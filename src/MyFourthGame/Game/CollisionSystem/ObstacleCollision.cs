/*
 * Pushes a collector bot out of impassable terrain by nudging it 4 units along one axis. Each
 * public entry point checks the id against its pool's count. It then hands that pool's parallel X,
 * Y, width and height arrays to one shared resolver, which writes the chosen position back into
 * the same arrays. A bot that is not overlapping is left alone. If none of the four nudged
 * positions is clear, the position also stays unchanged.
 */
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.GameSystems;
using OpenTK.Mathematics;
using System;

namespace MyFourthGame.Game.CollisionSystem;

public static class ObstacleCollision
{
    public static void ResolveBotObstacleCollision(int id)
    {
        if (id < 0 || id >= BotCollectorPool.Count)
        {
            return;
        }

        ResolveObstacleCollision(id, BotCollectorPool.X, BotCollectorPool.Y, BotCollectorPool.Width, BotCollectorPool.Height);
    }

    public static void ResolveFriendlyBotObstacleCollision(int id)
    {
        if (id < 0 || id >= FriendlyBotCollectorPool.Count)
        {
            return;
        }

        ResolveObstacleCollision(id, FriendlyBotCollectorPool.X, FriendlyBotCollectorPool.Y, FriendlyBotCollectorPool.Width, FriendlyBotCollectorPool.Height);
    }

    private static void ResolveObstacleCollision(int id, float[] positionsX, float[] positionsY, float[] widths, float[] heights)
    {
        float currentX = positionsX[id];
        float currentY = positionsY[id];
        float renderWidth = widths[id];
        float renderHeight = heights[id];
        // Overlap is tested with the collision bounds derived from the render size, not the raw
        // rectangle, so candidates below use the same bounds.
        if (!TerrainCollision.IntersectsImpassable(CollisionSystem.GetBotCollisionBounds(currentX, currentY, renderWidth, renderHeight)))
        {
            return;
        }

        float bestX = currentX;
        float bestY = currentY;
        // A MaxValue sentinel means the first clear candidate always beats it.
        float bestDistanceSquared = float.MaxValue;

        // All four candidates lie exactly 4 units away, so each has distance squared 16. TryEscape
        // keeps only strictly smaller distances, so the first clear one in the order +X, -X, +Y,
        // -Y wins and later ones never replace it.
        TryEscape(currentX + 4f, currentY, currentX, currentY, renderWidth, renderHeight, ref bestX, ref bestY, ref bestDistanceSquared);
        TryEscape(currentX - 4f, currentY, currentX, currentY, renderWidth, renderHeight, ref bestX, ref bestY, ref bestDistanceSquared);
        TryEscape(currentX, currentY + 4f, currentX, currentY, renderWidth, renderHeight, ref bestX, ref bestY, ref bestDistanceSquared);
        TryEscape(currentX, currentY - 4f, currentX, currentY, renderWidth, renderHeight, ref bestX, ref bestY, ref bestDistanceSquared);

        // If no candidate was clear, bestX and bestY still hold the current position. The
        // write-back then changes nothing, and the bot stays overlapping until a later call.
        positionsX[id] = bestX;
        positionsY[id] = bestY;
    }

    private static void TryEscape(
        float candidateX,
        float candidateY,
        float originalX,
        float originalY,
        float renderWidth,
        float renderHeight,
        ref float bestX,
        ref float bestY,
        ref float bestDistanceSquared)
    {
        if (TerrainCollision.IntersectsImpassable(CollisionSystem.GetBotCollisionBounds(candidateX, candidateY, renderWidth, renderHeight)))
        {
            return;
        }

        float deltaX = candidateX - originalX;
        float deltaY = candidateY - originalY;
        float distanceSquared = (deltaX * deltaX) + (deltaY * deltaY);
        // Equal distances are rejected, which makes the call order decide ties.
        if (distanceSquared >= bestDistanceSquared)
        {
            return;
        }

        bestDistanceSquared = distanceSquared;
        bestX = candidateX;
        bestY = candidateY;
    }
}
