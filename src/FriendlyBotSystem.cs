/*
 * Handles white-team collector bots on top of the parallel arrays in FriendlyBotCollectorPool.
 * Facing calls forward to SharedBotFacingSystem together with this pool's frame and turn arrays.
 * The player's melee hit removes every bot within a fixed radius, and damage lowers pool health
 * until the bot is removed. Every removal saves the bot's memory, drops it from
 * Core.FriendlyBotsList, frees its pool slot and plays the same sound.
 */
using MyFourthGame.Engine.Audio;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Game.GameObjects;

/// <summary>
/// Friendly (white-team) collector bots: facing / sprite updates, player melee kills and damage.
/// </summary>
public static class FriendlyBotSystem
{
    /// <summary>
    /// Melee reach in world units. It is measured between centres and compared squared, so no
    /// square root is needed.
    /// </summary>
    private const float KillRadius = 60f;

    /// <summary>
    /// The facing frame math is shared with other bot kinds; this wrapper only forwards.
    /// </summary>
    public static byte CalculateDirectionFrame(float directionX, float directionY)
    {
        return MyFourthGame.Game.GameSystems.SharedBotFacingSystem.CalculateDirectionFrame(directionX, directionY);
    }

    /// <summary>
    /// Passes the friendly pool's arrays so the shared code works on slot poolId of this pool. A
    /// null bot passes a null entity.
    /// </summary>
    public static bool RotateTowardsFrame(int poolId, FriendlyBotCollector? bot, byte desiredFrame, float deltaTime)
    {
        return MyFourthGame.Game.GameSystems.SharedBotFacingSystem.RotateTowardsFrame(
            poolId,
            FriendlyBotCollectorPool.Count,
            bot?.Entity,
            desiredFrame,
            deltaTime,
            FriendlyBotCollectorPool.RenderFrameIndex,
            FriendlyBotCollectorPool.DesiredFrameIndex,
            FriendlyBotCollectorPool.TurnStepAccumulator);
    }

    /// <summary>
    /// Same as RotateTowardsFrame, but it also passes the pool's VX and VY velocity arrays.
    /// </summary>
    public static void UpdateFacingAndSprite(int poolId, FriendlyBotCollector? bot, float deltaTime)
    {
        MyFourthGame.Game.GameSystems.SharedBotFacingSystem.UpdateFacingAndSprite(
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
    /// Player melee (KeyDown <see cref="InputHandler.KillBot"/> via <see cref="KillBotCommand"/>): one hit can
    /// kill every white-team bot in range, not just the closest.
    /// </summary>
    public static void TryMeleeKillBot(Player? player)
    {
        if (player == null) return;

        // Example: a radius of 60 gives 3600. A bot whose centre is 36 right and 48 down from the
        // player's centre scores 1296 + 2304 = 3600 and is still hit, because the test is
        // inclusive.
        float killRadiusSquared = KillRadius * KillRadius;
        float playerCenterX = player.WorldPosition.X + player.Width * 0.5f;
        float playerCenterY = player.WorldPosition.Y + player.Height * 0.5f;

        // Indices are gathered first and removed afterwards, so no slot is freed while the pool is
        // being scanned.
        var inRangeIndices = new System.Collections.Generic.List<int>();
        for (int i = 0, n = FriendlyBotCollectorPool.Count; i < n; i++)
        {
            if (FriendlyBotCollectorPool.Instances[i] == null) continue;

            float botX = FriendlyBotCollectorPool.X[i];
            float botY = FriendlyBotCollectorPool.Y[i];
            float botCenterX = botX + FriendlyBotCollectorPool.Width[i] * 0.5f;
            float botCenterY = botY + FriendlyBotCollectorPool.Height[i] * 0.5f;

            float dx = botCenterX - playerCenterX;
            float dy = botCenterY - playerCenterY;
            if (dx * dx + dy * dy <= killRadiusSquared)
                inRangeIndices.Add(i);
        }

        // Highest pool index first.
        inRangeIndices.Sort((left, right) => right.CompareTo(left));
        foreach (int idx in inRangeIndices)
        {
            if (idx < 0 || idx >= FriendlyBotCollectorPool.Count) continue;
            var bot = FriendlyBotCollectorPool.Instances[idx];
            if (bot != null)
            {
                bot.SaveBotMemory();
                Core.FriendlyBotsList.Remove(bot);
            }
            FriendlyBotCollectorPool.FreeSlot(idx);
        }

        // One sound plays per strike however many bots died, and none plays if nothing was in
        // range.
        if (inRangeIndices.Count > 0)
        {
            SoundManager.PlaySound("Resources/Media/Sounds/FriendlyBotCollector/ahh.mp3", 1f);
        }
    }

    public static void ApplyDamage(int botId, float damage)
    {
        // Out-of-range ids and zero or negative damage are ignored, so damage can never heal.
        if (botId < 0 || botId >= FriendlyBotCollectorPool.Count || damage <= 0f) return;

        FriendlyBotCollectorPool.Health[botId] -= damage;
        var bot = FriendlyBotCollectorPool.Instances[botId];
        // The entity's HP mirrors pool health as a clamped integer. For example, health 10 hit for
        // 12.5 becomes -2.5, which truncates to -2 and clamps to 0.
        if (bot?.Entity != null)
            bot.Entity.HP = System.Math.Max(0, (int)FriendlyBotCollectorPool.Health[botId]);

        // Health at or below zero removes the bot.
        if (FriendlyBotCollectorPool.Health[botId] > 0f) return;

        RemoveBot(botId);
    }

    /// <summary>
    /// Same removal as a melee kill, except the sound plays once for each bot removed.
    /// </summary>
    private static void RemoveBot(int botId)
    {
        if (botId < 0 || botId >= FriendlyBotCollectorPool.Count) return;

        var bot = FriendlyBotCollectorPool.Instances[botId];
        if (bot != null)
        {
            bot.SaveBotMemory();
            Core.FriendlyBotsList.Remove(bot);
        }
        FriendlyBotCollectorPool.FreeSlot(botId);
        SoundManager.PlaySound("Resources/Media/Sounds/FriendlyBotCollector/ahh.mp3", 1f);
    }
}
