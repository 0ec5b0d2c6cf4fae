/*
 * Wraps one hostile collector bot around two stores. It uses a slot in the shared BotCollectorPool
 * arrays when PoolId is non-negative, and the BotEntity built in the constructor otherwise.
 * Setters for speed, behaviour, position and size write both stores so they stay in step, while
 * RetargetTimer and CurrentTarget live only in the pool. A new instance starts with PoolId -1, so
 * every read comes from the entity until a caller assigns PoolId. Star capture is handed to
 * StarSystem with this bot as the capturer.
 */
using System;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
    /// <summary>
    /// Logika botů: animovaný sprite
    /// </summary>
    public class BotCollector
    {
        public BotEntity Entity { get; private set; }
        public string BotId { get; private set; }
        public int HP
        {
            // HP and MaxHP also check PoolId against the pool's Count, so an id past the end reads
            // the entity instead. The pool keeps health as float and the cast truncates, so 42.9
            // reads as 42.
            get => PoolId >= 0 && PoolId < BotCollectorPool.Count ? (int)BotCollectorPool.Health[PoolId] : Entity.HP;
            set { Entity.HP = value; if (PoolId >= 0 && PoolId < BotCollectorPool.Count) BotCollectorPool.Health[PoolId] = (float)value; }
        }
        /// <summary>
        /// Starting health for the entity, also reported as MaxHP while the bot has no valid pool
        /// slot.
        /// </summary>
        private int botHP = 100;
        public int MaxHP => PoolId >= 0 && PoolId < BotCollectorPool.Count ? (int)BotCollectorPool.MaxHealth[PoolId] : botHP;
        public float Speed
        {
            get => PoolId >= 0 ? BotCollectorPool.Speed[PoolId] : Entity.Speed;
            set
            {
                if (PoolId >= 0) BotCollectorPool.Speed[PoolId] = value;
                Entity.Speed = value;
            }
        }
        public BotBehaviour Behaviour
        {
            // Without a slot the getter always reports Normal, whatever string the entity holds.
            // The setter stores the entity copy as the enum name.
            get => PoolId >= 0 ? BotCollectorPool.BasicBehaviour[PoolId] : BotBehaviour.Normal;
            set
            {
                if (PoolId >= 0) BotCollectorPool.BasicBehaviour[PoolId] = value;
                Entity.BasicBehaviour = value.ToString();
            }
        }
        public float RetargetTimer
        {
            get => PoolId >= 0 ? BotCollectorPool.RetargetTimer[PoolId] : 0f;
            set { if (PoolId >= 0) BotCollectorPool.RetargetTimer[PoolId] = value; }
        }
        public Star? CurrentTarget
        {
            get
            {
                // A negative TargetStarIndex means no target; any other index is wrapped in a new
                // Star on each read.
                if (PoolId < 0) return null;
                int starIdx = BotCollectorPool.TargetStarIndex[PoolId];
                return starIdx >= 0 ? new Star(starIdx) : null;
            }
        }
        public Vector3 WorldPosition
        {
            // Only X and Y are pooled, so a pooled bot always reports Z as 0.
            get => PoolId >= 0 ? new Vector3(BotCollectorPool.X[PoolId], BotCollectorPool.Y[PoolId], 0f) : Entity.WorldPosition;
            set
            {
                if (PoolId >= 0) { BotCollectorPool.X[PoolId] = value.X; BotCollectorPool.Y[PoolId] = value.Y; }
                Entity.WorldPosition = value;
            }
        }
        /// <summary>
        /// Width and Height always read the entity; the pool copy is only written.
        /// </summary>
        public float Width { get => Entity.Width; set { Entity.Width = value; if (PoolId >= 0) BotCollectorPool.Width[PoolId] = value; } }
        public float Height { get => Entity.Height; set { Entity.Height = value; if (PoolId >= 0) BotCollectorPool.Height[PoolId] = value; } }
        public int PoolId { get; set; } = -1;

        // Skutečné jednotky na světovou osu (bez vlivu kamery).
        public const float WorldUnitsPerPixel = 1f;
        public BotCollector(string uniqueId)
        {
            BotId = uniqueId;
            // Every bot starts at the world origin with speed 5 and Normal behaviour, and gets its
            // own BotMemory under the same id.
            Entity = new BotEntity
            {
                // Spawn bota na počátek herního světa
                WorldPosition = new Vector3(0, 0, 0),
                Speed = 5f,
                HP = botHP,
                Memory = new BotMemory(uniqueId),
                BasicBehaviour = BotBehaviour.Normal.ToString(),
                DirSprite32 = new DirectionalSprite32("harvester32", "harvester"),
                FacingAngle = 0f
            };
            
            // Nastav šířku a výšku z prvního snímku (frame 0). Zvětšeno o 20 %.
            var firstFrame = Entity.DirSprite32.Frames[0];
            // Example: a first frame 32 pixels wide gives a width of 38.4.
            Entity.Width = firstFrame.Width * 1.2f;
            Entity.Height = firstFrame.Height * 1.2f;
            
            // Nastav CurrentFrame pro rendering
            Entity.CurrentFrame = firstFrame;
            
            // Výchozí rychlost a chování.
                Speed = 5f;
                Behaviour = BotBehaviour.Normal; // Výchozí chování

                // Inicializuj velikost v poolu.
                if (PoolId >= 0)
                {
                    BotCollectorPool.Width[PoolId] = Entity.Width;
                    BotCollectorPool.Height[PoolId] = Entity.Height;
                }
        }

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
            // Straight-line distance in the XY plane from the bot's current position (pool or
            // entity) to the player; Z is ignored. Example: bot at (0,0) and player at (3,4) gives
            // 5.
            var pos = WorldPosition;
            var pPos = player.WorldPosition;
            float dx = pPos.X - pos.X;
            float dy = pPos.Y - pos.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
