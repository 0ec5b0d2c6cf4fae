/*
 * Plain data record for a bot, with no behavior of its own: position, speed, HP, size, star
 * targeting flags, memory and directional sprite state. Other code reads and writes these public
 * fields directly.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Game.GameSystems;
using Rendering = MyFourthGame.Engine.Rendering;

namespace MyFourthGame.Game.GameObjects
{
    public class BotEntityBase
    {

        public Vector3 WorldPosition;
        public float Speed;
        public int HP;

        public float Width;
        public float Height;

        /// <summary>
        /// Star the bot is currently heading for; null means none.
        /// </summary>
        public Star CurrentTarget = null;
        public Star LastTarget;
        public bool StayOnTarget = false;
        public bool LastTargetActive = false;
        public bool IsMoving = false;
        public string BasicBehaviour;

        public BotMemory Memory;






        // Directional Sprite Module
        public DirectionalSprite32 DirSprite32;
        public float FacingAngle = 0f;
        public Rendering.Sprite CurrentFrame;



    }
}
