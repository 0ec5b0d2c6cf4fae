using System;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.CollisionSystem;

namespace MyFourthGame.Game.GameObjects
{
	/// <summary>
	/// Plain data holder for bots. Fields are public and the constructor sets nothing.
	/// </summary>
	public class BotEntityBase
	{
		public Vector3 WorldPosition; // Wx,Wy,Wz
		public float Speed;           // pixels per second
		public int HP;                // 0–100
		public float Width, Height;
		/// <summary>
		/// Star handles point into StarPool, so this target can go inactive or be reused while it
		/// is still referenced here.
		/// </summary>
		public Star? CurrentTarget;    // Nearest Star being pursued
		public Star? LastTarget;
		public bool StayOnTarget;     // Stay parked once we arrive
		public bool LastTargetActive;
		public bool IsMoving;
		public string? BasicBehaviour; // NEW

        public BotMemory Memory; 

        public float ClumpTimer; // Tracks how long a Collector has been stuck clumping

		// NEW: 32-direction sprite support (optional)
		public DirectionalSprite32? DirSprite32;
		public float FacingAngle = 0f; // 0..360 degrees

		// NEW: current drawable frame
		public Sprite? CurrentFrame;

		/// <summary>
		/// Memory and the sprite fields start out null or default until the owner fills them in.
		/// </summary>
		public BotEntityBase()
		{
		}


    }
}
