/*
 * Wraps one hostile harvester bot's entity and, once PoolId names a slot, mirrors its state into
 * the parallel arrays of BotCollectorPool. Setters write to the pool slot and to the entity.
 * Getters read the pool when a slot is set and otherwise fall back to the entity or a fixed
 * default. The constructor builds the entity from the first directional sprite frame and the first
 * configured behaviour. Star capture is passed to StarSystem, and distance to the player is
 * measured in the XY plane.
 */
using System;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
    public class BotCollector
    {
        public const float WorldUnitsPerPixel = 1f;
        public BotEntity Entity { get; private set; }
        public string BotId { get; private set; }
        /// <summary>
        /// Only HP and MaxHP also check PoolId against BotCollectorPool.Count; an id at or past
        /// Count reads Entity.HP instead of the pool.
        /// </summary>
        public int HP
        {
            get => PoolId >= 0 && PoolId < BotCollectorPool.Count
                ? (int)BotCollectorPool.Health[PoolId]
                : Entity.HP;
            set
            {
                Entity.HP = value;
                if (PoolId >= 0 && PoolId < BotCollectorPool.Count)
                    BotCollectorPool.Health[PoolId] = value;
            }
        }
        /// <summary>
        /// With no valid slot this returns the botHP field, 100, which is also the entity's
        /// starting HP.
        /// </summary>
        public int MaxHP => PoolId >= 0 && PoolId < BotCollectorPool.Count
            ? (int)BotCollectorPool.MaxHealth[PoolId]
            : botHP;
        /// <summary>
        /// Unlike HP, the other pooled properties test only PoolId &gt;= 0, so whoever sets PoolId
        /// must keep it inside the pool's arrays.
        /// </summary>
        public float Speed
        {
            get => PoolId >= 0 ? BotCollectorPool.Speed[PoolId] : Entity.Speed;
            set { if (PoolId >= 0) BotCollectorPool.Speed[PoolId] = value; Entity.Speed = value; }
        }
        /// <summary>
        /// ClumpTimer and RetargetTimer live only in the pool; an unpooled bot reads 0 and any
        /// write is dropped.
        /// </summary>
        public float ClumpTimer
        {
            get => PoolId >= 0 ? BotCollectorPool.ClumpTimer[PoolId] : 0f;
            set { if (PoolId >= 0) BotCollectorPool.ClumpTimer[PoolId] = value; }
        }
        public BotBehaviour Behaviour
        {
            get => PoolId >= 0 ? BotCollectorPool.BasicBehaviour[PoolId] : BotBehaviour.Normal;
            set
            {
                if (PoolId >= 0)
                    BotCollectorPool.BasicBehaviour[PoolId] = value;

                // The enum value is used as an index into BasicBehaviourList; a value outside the
                // list, such as 3 with a two-entry list, falls back to entry 0, so the list must
                // not be empty.
                int i = (int)value;
                if (i >= 0 && i < Settings.Current.BotBehaviour.BasicBehaviourList.Count)
                    Entity.BasicBehaviour = Settings.Current.BotBehaviour.BasicBehaviourList[i];
                else
                    Entity.BasicBehaviour = Settings.Current.BotBehaviour.BasicBehaviourList[0];
            }
        }
        public float RetargetTimer
        {
            get => PoolId >= 0 ? BotCollectorPool.RetargetTimer[PoolId] : 0f;
            set { if (PoolId >= 0) BotCollectorPool.RetargetTimer[PoolId] = value; }
        }
        /// <summary>
        /// Builds a new Star wrapper from the pooled index on every read; no slot or a negative
        /// index means no target.
        /// </summary>
        public Star CurrentTarget
        {
            get
            {
                if (PoolId < 0) return null;
                int idx = BotCollectorPool.TargetStarIndex[PoolId];
                return idx >= 0 ? new Star(idx) : null;
            }
        }
        /// <summary>
        /// The pool stores only X and Y, so a pooled read always returns Z = 0 even if the entity's
        /// Z differs.
        /// </summary>
        public Vector3 WorldPosition
        {
            get => PoolId >= 0
                ? new Vector3(BotCollectorPool.X[PoolId], BotCollectorPool.Y[PoolId], 0f)
                : Entity.WorldPosition;
            set
            {
                if (PoolId >= 0)
                {
                    BotCollectorPool.X[PoolId] = value.X;
                    BotCollectorPool.Y[PoolId] = value.Y;
                }
                Entity.WorldPosition = value;
            }
        }
        /// <summary>
        /// Size is read from the entity; the pool copies are written here but never read back.
        /// </summary>
        public float Width
        {
            get => Entity.Width;
            set
            {
                Entity.Width = value;
                if (PoolId >= 0) BotCollectorPool.Width[PoolId] = value;
            }
        }
        public float Height
        {
            get => Entity.Height;
            set
            {
                Entity.Height = value;
                if (PoolId >= 0) BotCollectorPool.Height[PoolId] = value;
            }
        }
        /// <summary>
        /// -1 marks a collector with no pool slot, which sends every property to the entity or its
        /// default.
        /// </summary>
        public int PoolId { get; set; } = -1;

        private int botHP = 100;

        public BotCollector(string uniqueId)
        {
            BotId = uniqueId;

            Entity = new BotEntity
            {
                WorldPosition = new Vector3(0f, 0f, 0f),
                Speed = 5f,
                HP = botHP,
                Memory = new BotMemory(uniqueId),
                BasicBehaviour = Settings.Current.BotBehaviour.BasicBehaviourList[0],
                DirSprite32 = new DirectionalSprite32("harvester32", "harvester"),
                FacingAngle = 0f,
            };

            // The hitbox is the first frame enlarged by 1.2, so a 32-pixel frame gives 38.4 units.
            Sprite spr0 = Entity.DirSprite32.Frames[0];
            Entity.Width = spr0.Width * 1.2f;
            Entity.Height = spr0.Height * 1.2f;
            Entity.CurrentFrame = spr0;

            // PoolId is still -1 here, so these setters update only the entity; setting Behaviour
            // also looks up the configured behaviour entry.
            Speed = 5f;
            ClumpTimer = 0f;
            Behaviour = BotBehaviour.Normal;

            if (PoolId >= 0)
            {
                BotCollectorPool.Width[PoolId] = Entity.Width;
                BotCollectorPool.Height[PoolId] = Entity.Height;
            }
        }

        public void CaptureStar(Star targetStar)
        {
            // Passes the "Bot" tag and this collector to StarSystem, which performs the capture.
            StarSystem.CaptureStar("Bot", this, targetStar);
        }

        public void SaveBotMemory()
        {
        }

        /// <summary>
        /// Planar distance that ignores Z: a bot at (0,0) and a player at (3,4) gives 5.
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
