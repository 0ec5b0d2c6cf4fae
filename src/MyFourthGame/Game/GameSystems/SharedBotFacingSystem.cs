/*
 * Turns a bot's movement vector into one of 32 sprite directions, each 11.25° wide. The shown
 * direction then rotates toward it one frame at a time at 10 frames per second. Per-bot state
 * lives in caller-owned arrays indexed by pool id: the rendered frame, the desired frame, and a
 * fractional step accumulator. The entity's FacingAngle and CurrentFrame are always set from the
 * rendered frame. UpdateFacingAndSprite reads velocity, skips stationary bots so they keep their
 * facing, and hands off to RotateTowardsFrame.
 */
using System;
using MyFourthGame.Game.GameObjects;

namespace MyFourthGame.Game.GameSystems;

public static class SharedBotFacingSystem
{
    /// <summary>
    /// At 10 frames per second a half turn of 16 frames takes 1.6 s.
    /// </summary>
    private const float BotTurnFramesPerSecond = 10.0f;

    public static byte CalculateDirectionFrame(float directionX, float directionY)
    {
        if (directionX == 0f && directionY == 0f)
        {
            // A zero vector has no direction and maps to frame 0.
            return 0;
        }

        float radians = MathF.Atan2(directionY, directionX);
        // Converts radians to degrees, then shifts negative results into the 0–360 range.
        float degrees = radians * 57.295776f;
        if (degrees < 0f)
        {
            degrees += 360f;
        }

        // Adding 90° makes direction (0, -1) frame 0. For example, (1, 0) gives 0 + 90 = 90, and
        // 90 / 11.25 = frame 8. Frames are floored, not rounded, and the mod 32 keeps a value that
        // lands on 360 in range.
        degrees = (degrees + 90f) % 360f;
        int index = (int)(degrees / 11.25f);
        index %= 32;
        if (index < 0)
        {
            index += 32;
        }

        return (byte)index;
    }

    public static bool RotateTowardsFrame(
        int poolId,
        int poolCount,
        BotEntityBase entity,
        byte desiredFrame,
        float deltaTime,
        byte[] renderFrameIndex,
        byte[] desiredFrameIndex,
        float[] turnStepAccumulator)
    {
        if (poolId < 0 || poolId >= poolCount || entity == null || entity.DirSprite32 == null)
        {
            // Invalid input reports true (aligned) so callers do not wait on a turn that can never
            // happen.
            return true;
        }

        int currentIndex = renderFrameIndex[poolId];
        int targetIndex = desiredFrame;
        // The desired frame is recorded even when no step is taken this call.
        desiredFrameIndex[poolId] = desiredFrame;

        if (currentIndex == targetIndex)
        {
            // Already aligned: the accumulator resets so the next turn starts from zero, and the
            // sprite is refreshed.
            turnStepAccumulator[poolId] = 0f;
            entity.FacingAngle = currentIndex * 11.25f;
            entity.CurrentFrame = entity.DirSprite32.Frames[currentIndex];
            return true;
        }

        // Time becomes fractional frame steps. At dt 1/60 each call adds about 0.167, so the first
        // step happens on the sixth call; until then nothing visible changes.
        turnStepAccumulator[poolId] += deltaTime * BotTurnFramesPerSecond;
        if (turnStepAccumulator[poolId] < 1f)
        {
            return false;
        }

        // Whole steps are spent and the fraction carries over; a long dt can yield several steps
        // at once.
        int steps = (int)turnStepAccumulator[poolId];
        turnStepAccumulator[poolId] -= steps;

        // Picks the shorter way round, with ties (16 apart) going clockwise. For example, current
        // 30 and target 2 give clockwise 4 versus counter-clockwise 28, so the index steps up: 31,
        // 0, 1, 2.
        int clockwiseDistance = (targetIndex - currentIndex + 32) % 32;
        int counterClockwiseDistance = (currentIndex - targetIndex + 32) % 32;

        while (steps > 0 && currentIndex != targetIndex)
        {
            // Adding 31 mod 32 steps back by one, wrapping from 0 to 31.
            currentIndex = clockwiseDistance <= counterClockwiseDistance
                ? (currentIndex + 1) % 32
                : (currentIndex + 31) % 32;

            clockwiseDistance = (targetIndex - currentIndex + 32) % 32;
            counterClockwiseDistance = (currentIndex - targetIndex + 32) % 32;
            steps--;
        }

        renderFrameIndex[poolId] = (byte)currentIndex;
        entity.FacingAngle = currentIndex * 11.25f;
        entity.CurrentFrame = entity.DirSprite32.Frames[currentIndex];

        bool aligned = currentIndex == targetIndex;
        // The remaining fraction is dropped only on arrival; mid-turn it carries into the next
        // call.
        if (currentIndex == targetIndex)
        {
            turnStepAccumulator[poolId] = 0f;
        }

        return aligned;
    }

    public static void UpdateFacingAndSprite(
        int poolId,
        int poolCount,
        BotEntityBase entity,
        float deltaTime,
        float[] velocityX,
        float[] velocityY,
        byte[] renderFrameIndex,
        byte[] desiredFrameIndex,
        float[] turnStepAccumulator)
    {
        if (poolId < 0 || poolId >= poolCount || entity == null || entity.DirSprite32 == null)
        {
            return;
        }

        float directionX = velocityX[poolId];
        float directionY = velocityY[poolId];
        // Stationary bots keep their current facing, and their desired frame is not updated.
        if (directionX == 0f && directionY == 0f)
        {
            return;
        }

        byte desiredFrame = CalculateDirectionFrame(directionX, directionY);
        RotateTowardsFrame(poolId, poolCount, entity, desiredFrame, deltaTime, renderFrameIndex, desiredFrameIndex, turnStepAccumulator);
    }
}
