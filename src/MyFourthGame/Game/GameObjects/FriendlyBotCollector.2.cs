/*
 * Friendly counterpart of the harvester bot wrapper, backed by FriendlyBotCollectorPool, the
 * friendly behaviour list and the friendly harvester sprites. Setters push values into the pool
 * slot and the entity. Getters prefer the pool once PoolId is set. Star capture and player
 * distance work the same way as in the hostile version.
 */
using System;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
    public class FriendlyBotCollector
    {
        public const float WorldUnitsPerPixel = 1f;
        public FriendlyBotEntity Entity { get; private set; }
        public string BotId { get; private set; }
        /// <summary>
        /// HP and MaxHP also check PoolId against FriendlyBotCollectorPool.Count; an id at or past
        /// Count reads Entity.HP.
        /// </summary>
        public int HP
        {
            get => PoolId >= 0 && PoolId < FriendlyBotCollectorPool.Count
                ? (int)FriendlyBotCollectorPool.Health[PoolId]
                : Entity.HP;
            set
            {
                Entity.HP = value;
                if (PoolId >= 0 && PoolId < FriendlyBotCollectorPool.Count)
                    FriendlyBotCollectorPool.Health[PoolId] = value;
            }
        }
        /// <summary>
        /// With no valid slot this falls back to botHP, 100, the same value given to the entity at
        /// creation.
        /// </summary>
        public int MaxHP => PoolId >= 0 && PoolId < FriendlyBotCollectorPool.Count
            ? (int)FriendlyBotCollectorPool.MaxHealth[PoolId]
            : botHP;
        /// <summary>
        /// This and the properties below test only PoolId &gt;= 0, so PoolId must stay inside the
        /// pool's arrays once set.
        /// </summary>
        public float Speed
        {
            get => PoolId >= 0 ? FriendlyBotCollectorPool.Speed[PoolId] : Entity.Speed;
            set { if (PoolId >= 0) FriendlyBotCollectorPool.Speed[PoolId] = value; Entity.Speed = value; }
        }
        /// <summary>
        /// Pool-only state: an unpooled bot reads 0 and writes are dropped.
        /// </summary>
        public float ClumpTimer
        {
            get => PoolId >= 0 ? FriendlyBotCollectorPool.ClumpTimer[PoolId] : 0f;
            set { if (PoolId >= 0) FriendlyBotCollectorPool.ClumpTimer[PoolId] = value; }
        }
        public FriendlyBotBehaviour Behaviour
        {
            get => PoolId >= 0 ? FriendlyBotCollectorPool.FriendlyBasicBehaviour[PoolId] : FriendlyBotBehaviour.Normal;
            set
            {
                if (PoolId >= 0)
                    FriendlyBotCollectorPool.FriendlyBasicBehaviour[PoolId] = value;

                // The enum value indexes FriendlyBasicBehaviourList; an out-of-range value, such
                // as -1 or one past the end, falls back to entry 0, so the list needs at least one
                // entry.
                int i = (int)value;
                if (i >= 0 && i < Settings.Current.FriendlyBotBehaviour.FriendlyBasicBehaviourList.Count)
                    Entity.FriendlyBasicBehaviour = Settings.Current.FriendlyBotBehaviour.FriendlyBasicBehaviourList[i];
                else
                    Entity.FriendlyBasicBehaviour = Settings.Current.FriendlyBotBehaviour.FriendlyBasicBehaviourList[0];
            }
        }
        public float RetargetTimer
        {
            get => PoolId >= 0 ? FriendlyBotCollectorPool.RetargetTimer[PoolId] : 0f;
            set { if (PoolId >= 0) FriendlyBotCollectorPool.RetargetTimer[PoolId] = value; }
        }
        /// <summary>
        /// Returns a fresh Star wrapper for the pooled index on each read, or null without a slot
        /// or with a negative index.
        /// </summary>
        public Star CurrentTarget
        {
            get
            {
                if (PoolId < 0) return null;
                int idx = FriendlyBotCollectorPool.TargetStarIndex[PoolId];
                return idx >= 0 ? new Star(idx) : null;
            }
        }
        /// <summary>
        /// Only X and Y are pooled, so a pooled read returns Z = 0.
        /// </summary>
        public Vector3 WorldPosition
        {
            get => PoolId >= 0
                ? new Vector3(FriendlyBotCollectorPool.X[PoolId], FriendlyBotCollectorPool.Y[PoolId], 0f)
                : Entity.WorldPosition;
            set
            {
                if (PoolId >= 0)
                {
                    FriendlyBotCollectorPool.X[PoolId] = value.X;
                    FriendlyBotCollectorPool.Y[PoolId] = value.Y;
                }
                Entity.WorldPosition = value;
            }
        }
        /// <summary>
        /// Read from the entity; the pool copy is kept in step on write.
        /// </summary>
        public float Width
        {
            get => Entity.Width;
            set
            {
                Entity.Width = value;
                if (PoolId >= 0) FriendlyBotCollectorPool.Width[PoolId] = value;
            }
        }
        public float Height
        {
            get => Entity.Height;
            set
            {
                Entity.Height = value;
                if (PoolId >= 0) FriendlyBotCollectorPool.Height[PoolId] = value;
            }
        }
        /// <summary>
        /// -1 means the collector has no pool slot.
        /// </summary>
        public int PoolId { get; set; } = -1;

        private int botHP = 100;

        public FriendlyBotCollector(string uniqueId)
        {
            BotId = uniqueId;

            Entity = new FriendlyBotEntity
            {
                WorldPosition = new Vector3(0f, 0f, 0f),
                Speed = 5f,
                HP = botHP,
                Memory = new BotMemory(uniqueId),
                FriendlyBasicBehaviour = Settings.Current.FriendlyBotBehaviour.FriendlyBasicBehaviourList[0],
                DirSprite32 = new DirectionalSprite32("friendlyharvester32", "friendlyharvester"),
                FacingAngle = 0f,
            };

            // Frame 0 scaled by 1.2 sets the hitbox, so a 32-pixel frame gives 38.4 units.
            Sprite spr0 = Entity.DirSprite32.Frames[0];
            Entity.Width = spr0.Width * 1.2f;
            Entity.Height = spr0.Height * 1.2f;
            Entity.CurrentFrame = spr0;

            // PoolId is -1 during construction, so these calls change only the entity, and
            // Behaviour writes the first list entry into it.
            Speed = 5f;
            ClumpTimer = 0f;
            Behaviour = FriendlyBotBehaviour.Normal;

            if (PoolId >= 0)
            {
                FriendlyBotCollectorPool.Width[PoolId] = Entity.Width;
                FriendlyBotCollectorPool.Height[PoolId] = Entity.Height;
            }
        }

        public void CaptureStar(Star targetStar)
        {
            // Uses the same "Bot" tag as the hostile collector when handing the capture to
            // StarSystem.
            StarSystem.CaptureStar("Bot", this, targetStar);
        }

        public void SaveBotMemory()
        {
        }

        /// <summary>
        /// XY distance with Z ignored: bot at (1,1) and player at (4,5) gives 5.
        /// </summary>
        public double DistanceTo(Player player)
        {
            Vector3 pos = WorldPosition;
            Vector3 pPos = player.WorldPosition;
            float dx = pPos.X - pos.X;
            float dy = pPos.Y - pos.Y;
            return System.Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
