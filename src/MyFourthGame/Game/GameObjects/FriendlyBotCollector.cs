/*
 * Wraps one friendly collector bot, mirroring the hostile collector but backed by
 * FriendlyBotCollectorPool and a FriendlyBotEntity. Each property uses the pool slot when PoolId
 * is non-negative and the entity otherwise. Setters write both so they stay in step, while
 * RetargetTimer and CurrentTarget exist only in the pool. PoolId starts at -1, so until a caller
 * assigns it, reads come from the entity and pool-only values report defaults.
 */
using System;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
    /// <summary>
    /// Logika friendly botů: animovaný sprite - samostatný typ od BotCollector.
    /// </summary>
    public class FriendlyBotCollector
    {
        public FriendlyBotEntity Entity { get; private set; }
        public string BotId { get; private set; }
        public int HP
        {
            // Only HP and MaxHP also require PoolId below the pool's Count. Health is pooled as
            // float and truncated on read, so 99.7 reads as 99.
            get => PoolId >= 0 && PoolId < FriendlyBotCollectorPool.Count ? (int)FriendlyBotCollectorPool.Health[PoolId] : Entity.HP;
            set { Entity.HP = value; if (PoolId >= 0 && PoolId < FriendlyBotCollectorPool.Count) FriendlyBotCollectorPool.Health[PoolId] = (float)value; }
        }
        /// <summary>
        /// Starting health for the entity, also returned as MaxHP while no valid slot exists.
        /// </summary>
        private int botHP = 100;
        public int MaxHP => PoolId >= 0 && PoolId < FriendlyBotCollectorPool.Count ? (int)FriendlyBotCollectorPool.MaxHealth[PoolId] : botHP;
        public float Speed
        {
            get => PoolId >= 0 ? FriendlyBotCollectorPool.Speed[PoolId] : Entity.Speed;
            set
            {
                if (PoolId >= 0) FriendlyBotCollectorPool.Speed[PoolId] = value;
                Entity.Speed = value;
            }
        }
        public FriendlyBotBehaviour Behaviour
        {
            // Without a slot the getter always returns Normal. The setter mirrors the value into
            // the entity as its enum name string.
            get => PoolId >= 0 ? FriendlyBotCollectorPool.FriendlyBasicBehaviour[PoolId] : FriendlyBotBehaviour.Normal;
            set
            {
                if (PoolId >= 0) FriendlyBotCollectorPool.FriendlyBasicBehaviour[PoolId] = value;
                Entity.FriendlyBasicBehaviour = value.ToString();
            }
        }
        public float RetargetTimer
        {
            get => PoolId >= 0 ? FriendlyBotCollectorPool.RetargetTimer[PoolId] : 0f;
            set { if (PoolId >= 0) FriendlyBotCollectorPool.RetargetTimer[PoolId] = value; }
        }
        public Star? CurrentTarget
        {
            get
            {
                if (PoolId < 0) return null;
                // A negative index means the bot has no target star; otherwise a new Star is made
                // for that index on each read.
                int starIdx = FriendlyBotCollectorPool.TargetStarIndex[PoolId];
                return starIdx >= 0 ? new Star(starIdx) : null;
            }
        }
        public Vector3 WorldPosition
        {
            // Only X and Y are pooled, so a pooled bot always reports Z as 0.
            get => PoolId >= 0 ? new Vector3(FriendlyBotCollectorPool.X[PoolId], FriendlyBotCollectorPool.Y[PoolId], 0f) : Entity.WorldPosition;
            set
            {
                if (PoolId >= 0) { FriendlyBotCollectorPool.X[PoolId] = value.X; FriendlyBotCollectorPool.Y[PoolId] = value.Y; }
                Entity.WorldPosition = value;
            }
        }
        public float Width { get => Entity.Width; set { Entity.Width = value; if (PoolId >= 0) FriendlyBotCollectorPool.Width[PoolId] = value; } }
        public float Height { get => Entity.Height; set { Entity.Height = value; if (PoolId >= 0) FriendlyBotCollectorPool.Height[PoolId] = value; } }
        public int PoolId { get; set; } = -1;

        // Skutečné jednotky na světovou osu (bez vlivu kamery).
        public const float WorldUnitsPerPixel = 1f;
        public FriendlyBotCollector(string uniqueId)
        {
            BotId = uniqueId;
            // Starts at the origin with speed 5, Normal behaviour, the friendly harvester sprite
            // set and a memory keyed by the bot id.
            Entity = new FriendlyBotEntity
            {
                // Spawn bota na počátek herního světa
                WorldPosition = new Vector3(0, 0, 0),
                Speed = 5f,
                HP = botHP,
                Memory = new BotMemory(uniqueId),
                FriendlyBasicBehaviour = FriendlyBotBehaviour.Normal.ToString(),
                DirSprite32 = new DirectionalSprite32("friendlyharvester32", "friendlyharvester"),
                FacingAngle = 0f
            };

            var firstFrame = Entity.DirSprite32.Frames[0];
            // Size is the first frame scaled by 1.2, so a 40 by 30 frame gives 48 by 36.
            Entity.Width = firstFrame.Width * 1.2f;
            Entity.Height = firstFrame.Height * 1.2f;

            Entity.CurrentFrame = firstFrame;

            // Výchozí rychlost a chování.
            Speed = 5f;
            Behaviour = FriendlyBotBehaviour.Normal;

            if (PoolId >= 0)
            {
                FriendlyBotCollectorPool.Width[PoolId] = Entity.Width;
                FriendlyBotCollectorPool.Height[PoolId] = Entity.Height;
            }
        }

        /// <summary>
        /// Passes the same "Bot" tag as the hostile collector, with this friendly instance as the
        /// second argument.
        /// </summary>
        public void CaptureStar(Star targetStar)
        {
            // Pro bota použij CaptureStar("Bot", targetStar)
            StarSystem.CaptureStar("Bot", this, targetStar);
        }

        public void SaveBotMemory()
        {
        }

        public double DistanceTo(Player player)
        {
            // XY distance only; example: bot at (6,8) and player at the origin gives 10.
            var pos = WorldPosition;
            var pPos = player.WorldPosition;
            float dx = pPos.X - pos.X;
            float dy = pPos.Y - pos.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
