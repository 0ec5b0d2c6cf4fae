/*
 * Handles hostile collector bots on top of the parallel arrays in BotCollectorPool, the twin of
 * FriendlyBotSystem. The player's melee hit removes every hostile bot within a fixed radius, and
 * damage lowers pool health until the bot is removed. Every removal saves the bot's memory, drops
 * it from Core.BotsList, frees its pool slot and plays the hostile collector's sound.
 */
using MyFourthGame.Engine.Audio;
using MyFourthGame.Engine.Main;
using MyFourthGame.Game.GameObjects;

/// <summary>
/// Hostile collector bots: player melee kills and damage.
/// </summary>
public static class BotSystem
{
    /// <summary>
    /// Melee reach in world units, measured between centres and compared squared.
    /// </summary>
    private const float KillRadius = 60f;

    private const string RemovalSound = "Resources/Media/Sounds/BotCollector/sonicboom.mp3";

    /// <summary>
    /// Player melee: one hit kills every hostile bot in range, not just the closest.
    /// </summary>
    public static void TryMeleeKillFriendlyBot(Player? player)
    {
        if (player == null) return;

        float killRadiusSquared = KillRadius * KillRadius;
        float playerCenterX = player.WorldPosition.X + player.Width * 0.5f;
        float playerCenterY = player.WorldPosition.Y + player.Height * 0.5f;

        // Indices are gathered first and removed highest first, because FreeSlot moves the last
        // row into the freed one.
        var inRangeIndices = new List<int>();
        for (int i = 0, n = BotCollectorPool.Count; i < n; i++)
        {
            if (BotCollectorPool.Instances[i] == null) continue;

            float dx = BotCollectorPool.X[i] + BotCollectorPool.Width[i] * 0.5f - playerCenterX;
            float dy = BotCollectorPool.Y[i] + BotCollectorPool.Height[i] * 0.5f - playerCenterY;
            if (dx * dx + dy * dy <= killRadiusSquared)
                inRangeIndices.Add(i);
        }

        inRangeIndices.Sort((left, right) => right.CompareTo(left));
        foreach (int idx in inRangeIndices)
        {
            Remove(idx);
        }

        // One sound per strike however many bots died.
        if (inRangeIndices.Count > 0)
        {
            SoundManager.PlaySound(RemovalSound, 1f);
        }
    }

    public static void ApplyDamage(int botId, float damage)
    {
        // Out-of-range ids and zero or negative damage are ignored, so damage can never heal.
        if (botId < 0 || botId >= BotCollectorPool.Count || damage <= 0f) return;

        BotCollectorPool.Health[botId] -= damage;
        var bot = BotCollectorPool.Instances[botId];
        if (bot?.Entity != null)
            bot.Entity.HP = System.Math.Max(0, (int)BotCollectorPool.Health[botId]);

        if (BotCollectorPool.Health[botId] > 0f) return;

        Remove(botId);
        SoundManager.PlaySound(RemovalSound, 1f);
    }

    private static void Remove(int botId)
    {
        if (botId < 0 || botId >= BotCollectorPool.Count) return;

        var bot = BotCollectorPool.Instances[botId];
        if (bot != null)
        {
            bot.SaveBotMemory();
            Core.BotsList.Remove(bot);
        }
        BotCollectorPool.FreeSlot(botId);
    }
}
