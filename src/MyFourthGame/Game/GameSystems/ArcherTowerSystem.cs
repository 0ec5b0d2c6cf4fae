/*
 * Fires archer towers at hostile collector bots. Each update ticks down the cooldown of every
 * archer tower in the building list that is not destroyed. Once a tower's cooldown expires, it
 * picks the nearest living hostile bot within the configured range and launches a bullet from its
 * center at that bot's center. The cooldown resets only when a shot is actually fired. A ready
 * tower with no target therefore stays at or below zero and fires on the first frame a bot enters
 * range.
 */
using System;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameObjects;

namespace MyFourthGame.Game.GameSystems;

public static class ArcherTowerSystem
{
    public static void Update(double deltaTime)
    {
        float dt = (float)deltaTime;
        
        foreach (Building building in Core.BuildingsList)
        {
            if (building is not ArcherTower archer || archer.IsDestroyed)
                continue;
                
            // The cooldown is not clamped, so it keeps falling below zero while the tower waits
            // for a target.
            archer.fireCooldown -= dt;
            if (archer.fireCooldown > 0f)
                continue;
            
            int targetId = FindBestBotTarget(archer);

            if (targetId >= 0)
            {
                ShootBulletAtBot(archer, targetId);
                archer.fireCooldown = archer.fireInterval;
            }
        }
    }

    private static int FindBestBotTarget(ArcherTower tower)
    {
        FloatPoint towerCenter = GetTowerCenter(tower);
        // Use configured tower range (in world units)
        float rangeWorld = Settings.Current.Combat.ArcherTowerRange;
        // Distances are compared squared to avoid a square root. Starting from the squared range
        // means only bots within range can win; for example, a range of 300 gives 90000.
        float bestDist = rangeWorld * rangeWorld;

        int bestId = -1;
        
        for (int i = 0; i < BotCollectorPool.Count; i++)
        {
            if (BotCollectorPool.Instances[i] == null || BotCollectorPool.Health[i] <= 0f)
                continue;
                
            float botCenterX = BotCollectorPool.X[i] + BotCollectorPool.Width[i] * 0.5f;
            float botCenterY = BotCollectorPool.Y[i] + BotCollectorPool.Height[i] * 0.5f;
            
            float dx = botCenterX - towerCenter.X;
            float dy = botCenterY - towerCenter.Y;
            float distSq = dx * dx + dy * dy;
            
            // Written as "not greater", so a bot exactly on the range edge qualifies. Among equal
            // distances the later pool index wins.
            if (!(distSq > bestDist))
            {
                bestDist = distSq;
                bestId = i;
            }
        }

        return bestId;
    }

    private static void ShootBulletAtBot(ArcherTower tower, int botId)
    {
        // Repeats the liveness check so the method stays valid if it is called with an id from an
        // earlier scan.
        if (botId < 0 || botId >= BotCollectorPool.Count || BotCollectorPool.Instances[botId] == null || BotCollectorPool.Health[botId] <= 0f)
            return;

        FloatPoint towerCenter = GetTowerCenter(tower);
        FloatPoint botCenter = new FloatPoint(
            BotCollectorPool.X[botId] + BotCollectorPool.Width[botId] * 0.5f,
            BotCollectorPool.Y[botId] + BotCollectorPool.Height[botId] * 0.5f);

        float dx = botCenter.X - towerCenter.X;
        float dy = botCenter.Y - towerCenter.Y;
        float distance = MathF.Sqrt(dx * dx + dy * dy);
        float speed = 400f;
        // Lifetime is the straight-line travel time plus 20%. For example, a distance of 200 at
        // speed 400 gives 0.5 s × 1.2 = 0.6 s. The bullet heads for the bot's center as it was at
        // firing time.
        float lifeTime = distance / speed * 1.2f;

        Sprite sprite = SpriteRegistry.Get("redplasma.png");
        
        // Deals 10 damage with a 4×4 hit box, flagged to strike bots rather than the player.
        BulletPool.SpawnAgainstBots(
            towerCenter,
            botCenter,
            speed,
            10f,
            4,
            4,
            lifeTime,
            sprite);
    }

    private static FloatPoint GetTowerCenter(ArcherTower tower)
    {
        return new FloatPoint(
            tower.WorldPosition.X + tower.Width * 0.5f,
            tower.WorldPosition.Y + tower.Height * 0.5f);
    }
}
