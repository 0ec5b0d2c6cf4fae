/*
 * Handles friendly collector bots: facing and sprite updates, plus removal by melee range or by
 * damage. The facing methods pass the friendly pool's arrays and count to the shared facing logic.
 * TryMeleeKillBot and ApplyDamage both remove a bot by saving its memory, dropping it from the
 * core list, freeing its pool slot and playing a sound.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Audio;
using System.Collections.Generic;
using System;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.GameSystems;

public static class FriendlyBotSystem
{
    /// <summary>
    /// Maximum distance between player and bot centres for a melee kill, compared in squared form.
    /// </summary>
    private const float KillRadius = 60f;

    public static byte CalculateDirectionFrame(float directionX, float directionY)
    {
        return SharedBotFacingSystem.CalculateDirectionFrame(directionX, directionY);
    }

    /// <summary>
    /// When bot is null, a null entity is passed on; the pool count lets the shared code
    /// bounds-check poolId.
    /// </summary>
    public static bool RotateTowardsFrame(int poolId, FriendlyBotCollector bot,
                                          byte desiredFrame, float deltaTime)
    {
        return SharedBotFacingSystem.RotateTowardsFrame(
            poolId,
            FriendlyBotCollectorPool.Count,
            bot?.Entity,
            desiredFrame,
            deltaTime,
            FriendlyBotCollectorPool.RenderFrameIndex,
            FriendlyBotCollectorPool.DesiredFrameIndex,
            FriendlyBotCollectorPool.TurnStepAccumulator);
    }

    public static void UpdateFacingAndSprite(int poolId, FriendlyBotCollector bot, float deltaTime)
    {
        SharedBotFacingSystem.UpdateFacingAndSprite(
            poolId,
            FriendlyBotCollectorPool.Count,
            bot?.Entity,
            deltaTime,
            FriendlyBotCollectorPool.VX,
            FriendlyBotCollectorPool.VY,
            FriendlyBotCollectorPool.RenderFrameIndex,
            FriendlyBotCollectorPool.DesiredFrameIndex,
            FriendlyBotCollectorPool.TurnStepAccumulator);
    }

    /// <summary>
    /// Measures centre to centre. With the player centre at (100, 100) and a bot centre at (136,
    /// 148), dx is 36 and dy is 48, so distSq is 3600, which equals 60 squared, and the bot is
    /// removed because the test is inclusive.
    /// </summary>
    public static void TryMeleeKillBot(Player player)
    {
        if (player == null) return;

        float radiusSq = KillRadius * KillRadius;

        float cx = player.WorldPosition.X + player.Width * 0.5f;
        float cy = player.WorldPosition.Y + player.Height * 0.5f;

        // Indices are collected first and freed afterwards, so freeing slots does not change the
        // scan that finds them.
        var toRemove = new List<int>();

        for (int i = 0, n = FriendlyBotCollectorPool.Count; i < n; i++)
        {
            if (FriendlyBotCollectorPool.Instances[i] == null)
                continue;

            float bx = FriendlyBotCollectorPool.X[i];
            float by = FriendlyBotCollectorPool.Y[i];

            float bcx = bx + FriendlyBotCollectorPool.Width[i] * 0.5f;
            float bcy = by + FriendlyBotCollectorPool.Height[i] * 0.5f;

            float dx = bcx - cx;
            float dy = bcy - cy;
            float distSq = dx * dx + dy * dy;

            if (distSq <= radiusSq)
                toRemove.Add(i);
        }

        // Slots are freed from the highest index down, and each index is checked against Count
        // again before use.
        toRemove.Sort((left, right) => right.CompareTo(left));

        foreach (int i in toRemove)
        {
            if (i < 0 || i >= FriendlyBotCollectorPool.Count) continue;

            var bot = FriendlyBotCollectorPool.Instances[i];
            if (bot != null)
            {
                bot.SaveBotMemory();
                Core.FriendlyBotsList.Remove(bot);
            }

            FriendlyBotCollectorPool.FreeSlot(i);
        }

        // One sound plays for the whole batch, not one per bot.
        if (toRemove.Count > 0)
        {
            SoundManager.PlaySound(
                "Resources/Media/Sounds/FriendlyBotCollector/ahh.mp3",
                1.0f);
        }
    }

    /// <summary>
    /// Ignores out-of-range ids and damage of zero or less, so it never raises health. The entity's
    /// HP mirrors pool health truncated and floored at zero: 12.7 becomes 12 and -5 becomes 0.
    /// Health at or below zero removes the bot.
    /// </summary>
    public static void ApplyDamage(int botId, float damage)
    {
        if (botId < 0 || botId >= FriendlyBotCollectorPool.Count || damage <= 0f)
            return;

        FriendlyBotCollectorPool.Health[botId] -= damage;

        var bot = FriendlyBotCollectorPool.Instances[botId];
        if (bot?.Entity != null)
        {
            bot.Entity.HP = Math.Max(0, (int)FriendlyBotCollectorPool.Health[botId]);
        }

        if (FriendlyBotCollectorPool.Health[botId] > 0f)
            return;

        RemoveBot(botId);
    }

    /// <summary>
    /// Plays the sound once per removed bot.
    /// </summary>
    private static void RemoveBot(int botId)
    {
        if (botId < 0 || botId >= FriendlyBotCollectorPool.Count)
            return;

        var bot = FriendlyBotCollectorPool.Instances[botId];
        if (bot != null)
        {
            bot.SaveBotMemory();
            Core.FriendlyBotsList.Remove(bot);
        }

        FriendlyBotCollectorPool.FreeSlot(botId);

        SoundManager.PlaySound(
            "Resources/Media/Sounds/FriendlyBotCollector/ahh.mp3",
            1.0f);
    }
}
