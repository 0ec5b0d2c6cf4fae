/*
 * Controls the player's tank each frame: Update reads movement keys or, when none are held, steers
 * toward a clicked MoveTarget, normalizes the direction, scales speed by boost and terrain
 * multipliers, and passes the candidate position to the collision system for resolution. Position,
 * size, HP and the current image live in the nested PlayerEntity, which the Player properties
 * forward to. Update stores the prior position first so GetInterpolatedPosition can blend frames,
 * and it starts a short visual bounce whenever the terrain level under the tank's center changes.
 * The drawn frame is picked from 32 directional sprites by facing angle.
 */
using MyFourthGame.Game.GameSystems;
using System;

using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.CollisionSystem;


using static MyFourthGame.Engine.Rendering.UIRenderer;




namespace MyFourthGame.Game.GameObjects
{
	public class Player
	{

        /// <summary>
        /// int.MinValue marks "no terrain level sampled yet", so the first Update records the level
        /// without triggering a bounce.
        /// </summary>
        private int lastRenderTerrainLevel = int.MinValue;

        public bool IsInWorld { get; set; } = true;

		/// <summary>
		/// Forwards to Entity, so the player and its PlayerEntity always share one position.
		/// </summary>
		public Vector3 WorldPosition
		{
			get => Entity.WorldPosition;
			set => Entity.WorldPosition = value;
		}

        /// <summary>
        /// Collision box size, kept separate from the 64×64 drawn size set in the constructor.
        /// </summary>
        public int CollisionWidth { get; set; } = 20;
        public int CollisionHeight { get; set; } = 20;

        public int Width
        {
			get => Entity.Width;
			set => Entity.Width = value;
		}

		public int Height
		{
			get => Entity.Height;
			set => Entity.Height = value;
		}

        public float VisionRadius => MyFourthGame.Engine.Configuration.Settings.Current.Player.PlayerVisionRadius - 0;
        public FloatRect WorldBounds => new FloatRect(WorldPosition.X, WorldPosition.Y, Width, Height);

        /// <summary>
        /// Centers the collision box inside the drawn rectangle: with Width 64 and CollisionWidth
        /// 20 the box starts 22 units in from the left edge, (64 - 20) * 0.5.
        /// </summary>
        public FloatRect CollisionBounds
        {
            get
            {
                float x = WorldPosition.X + (Width - CollisionWidth) * 0.5f;
                float y = WorldPosition.Y + (Height - CollisionHeight) * 0.5f;
                return new FloatRect(x, y, CollisionWidth, CollisionHeight);
            }
        }

        /// <summary>
        /// Reads the private playerHP counter; Entity.HP is a mirror that TakeDamage and PlayerDied
        /// keep in step.
        /// </summary>
        public int HP => playerHP;
		public int MaxHP => 100;

		public PlayerEntity Entity { get; private set; }

		public string PlayerID { get; private set; }

		private bool debugLogPlayerCoordinates = true;

		public DirectionalSprite? DirSprite;
        private float speed = Settings.Current.Units.BaseMovementSpeed;

		public float FacingAngle = 0f;
		/// <summary>
		/// Position at the start of the last Update, used as the "from" end of interpolation.
		/// </summary>
		private Vector3 previousPosition;
		private const float TERRAIN_BOUNCE_DURATION = 0.1f;
		private float terrainBounceTimer = 0f;


        /// <summary>
        /// Direction frames loaded in the constructor; UpdateSpriteFromAngle picks one by
        /// FacingAngle.
        /// </summary>
        public Sprite[]? Tank32; // index 0..31
		/// <summary>
		/// Click-to-move destination, honoured only while HasMoveTarget is true and no movement key
		/// is held.
		/// </summary>
		public Vector3 MoveTarget;
		public bool HasMoveTarget = false;

		int playerHP = 100;

        public class PlayerEntity
        {
            public Sprite? PlayerImage { get; set; }


            public Vector3 WorldPosition;
            public int Width;
            public int Height;
            public int HP;
            public float Speed;


        }

        public Player()
        {
            PlayerID = "MyPlayer";
            Tank32 = new Sprite[32];
            for (int i = 0; i < 32; i++)
            {
                // D2 pads the index to two digits, so frames load as tank32/00_tank.png through
                // tank32/31_tank.png.
                string path = $"tank32/{i:D2}_tank.png";
                Tank32[i] = SpriteRegistry.Get(path);
            }
            // Starts at the world origin at 64×64 with full HP and frame 0 as the image.
            Entity = new PlayerEntity
            {
                WorldPosition = new Vector3(0, 0, 0f),
                Width = 64,
                Height = 64,
                HP = playerHP,
                Speed = speed,
                PlayerImage = Tank32[0]  // default image
            };
        }

        /// <summary>
        /// Linear blend between last frame's and this frame's position: alpha 0 gives
        /// previousPosition, 1 gives the current position, 0.5 the midpoint.
        /// </summary>
        public Vector3 GetInterpolatedPosition(float alpha)
    => previousPosition * (1 - alpha) + Entity.WorldPosition * alpha;

		/// <summary>
		/// Returns a vertical offset that rises and falls once over the bounce: with 0.1 s total
		/// and 0.05 s left, progress is 0.5 and sin(0.5π)·6 = 6, the peak; at the start and end the
		/// offset is 0.
		/// </summary>
		public float GetTerrainBounceOffset()
		{
			if (terrainBounceTimer <= 0f)
				return 0f;

			// Create a bounce curve: arc from 0 to peak
			float progress = 1f - (terrainBounceTimer / TERRAIN_BOUNCE_DURATION);
			
			float bounceAmount = 6f;
			
			return (MathF.Sin(progress * MathF.PI) * bounceAmount);
		}

        public void Update(double dt)
        {
            // Saved before anything moves, so the interpolation spans exactly this frame's motion.
            previousPosition = Entity.WorldPosition;

            // Update terrain bounce timer
            if (terrainBounceTimer > 0f)
            {
                // Counts the bounce down by frame time and clamps at zero so
                // GetTerrainBounceOffset returns 0 once it runs out.
                terrainBounceTimer -= (float)dt;
                if (terrainBounceTimer < 0f)
                    terrainBounceTimer = 0f;
            }

            // --- WASD bindings (configurable via Keyboard settings) ---
            bool up = InputManager.IsKeyDown(InputManager.ParseKey(Settings.Current.KeyBindings.MoveUp)) || InputManager.IsKeyDown(MyFourthGame.Engine.Input.KeyCode.Up);
            // Each direction accepts either its configured binding or the matching arrow key.
            bool down = InputManager.IsKeyDown(InputManager.ParseKey(Settings.Current.KeyBindings.MoveDown)) || InputManager.IsKeyDown(MyFourthGame.Engine.Input.KeyCode.Down);
            bool left = InputManager.IsKeyDown(InputManager.ParseKey(Settings.Current.KeyBindings.MoveLeft)) || InputManager.IsKeyDown(MyFourthGame.Engine.Input.KeyCode.Left);
            bool right = InputManager.IsKeyDown(InputManager.ParseKey(Settings.Current.KeyBindings.MoveRight)) || InputManager.IsKeyDown(MyFourthGame.Engine.Input.KeyCode.Right);
            bool speedBoost = InputManager.IsKeyDown(InputManager.ParseKey(Settings.Current.KeyBindings.SpeedBoost));
            // Edge-triggered freeze toggle uses WasKeyJustPressed (consume once)
            bool freezeToggle = InputManager.WasKeyJustPressed(InputManager.ParseKey(Settings.Current.KeyBindings.FreezeBots));
            bool isMeleeKilling = InputManager.IsKeyDown(InputManager.ParseKey(Settings.Current.KeyBindings.MeleeKill));
            if (isMeleeKilling)
            {
                // A held-key check, so the melee attempt runs on every frame the key stays down.
                BotSystem.TryMeleeKillFriendlyBot(this);
            }

            // create a raw input vector from booleans (y positive = down)
            float inputX = 0f;
            float inputY = 0f;

            if (up) inputY -= 1f;   // up decreases Y
            if (down) inputY += 1f;   // down increases Y
            if (left) inputX -= 1f;
            if (right) inputX += 1f;

            bool wasdPressed = (inputX != 0f || inputY != 0f);

            // Click-to-move only drives the tank when no movement key is held; the unit direction
            // to the target replaces the keyboard vector.
            if (!wasdPressed && HasMoveTarget)
            {
                Vector3 pos = WorldPosition;
                Vector3 toTarget = new Vector3(
                    MoveTarget.X - pos.X,
                    MoveTarget.Y - pos.Y,
                    MoveTarget.Z - pos.Z
                );

                // Distance is measured in X and Y only; the target's Z does not count toward
                // arrival.
                float distSqr = toTarget.X * toTarget.X + toTarget.Y * toTarget.Y;

                // arrival threshold
                if (distSqr < 2.0f * 2.0f)
                {
                    // Within 2 units (squared distance under 4) the target counts as reached and
                    // is dropped, leaving the input at zero so the tank stops.
                    HasMoveTarget = false;
                }
                else
                {
                    // normalize
                    float invDist = 1f / MathF.Sqrt(distSqr);

                    // set the virtual input vector (replace keyboard input)
                    inputX = toTarget.X * invDist;
                    inputY = toTarget.Y * invDist;
                }
            }

            if (wasdPressed)
            {
                // Any movement key cancels a pending click-to-move target.
                HasMoveTarget=false;
            }

            if (inputX != 0f || inputY != 0f)
            {
                // Makes diagonal key input unit length: up plus right is (1, -1) with magnitude
                // √2, so it becomes about (0.707, -0.707) and diagonals are not faster than
                // straight moves.
                float mag = (float)Math.Sqrt(inputX * inputX + inputY * inputY);
                inputX /= mag;
                inputY /= mag;
            }

            // base movement speed (tiles per second)
            float finalSpeed = Settings.Current.Units.BaseMovementSpeed; // tiles/sec

            // apply player toggles
            if (speedBoost) finalSpeed *= Settings.Current.Player.PlayerSpeedBoostMultiplier;

			// apply terrain speed multiplier from terrain types
			float terrainMul = TerrainCollision.GetMovementSpeedMultiplierAtWorld(
				new Vector3(WorldPosition.X + Width * 0.5f, WorldPosition.Y + Height * 0.5f, 0f));
			// The terrain multiplier is sampled at the center of the drawn rectangle, not at its
			// top-left corner.
			finalSpeed *= terrainMul;

            // multiply by dt
            float moveDist = finalSpeed * (float)dt;

            // candidate position before collision
            Vector3 targetPos = new Vector3(
                WorldPosition.X + inputX * moveDist,
                WorldPosition.Y + inputY * moveDist,
                0f
            );

			// If we have a move target and WASD is not pressed, check if we'll overshoot
			if (HasMoveTarget && !wasdPressed)
			{
				// Calculate distance to target
				float dx = MoveTarget.X - WorldPosition.X;
				float dy = MoveTarget.Y - WorldPosition.Y;
				// Uses the position before this frame's step, the same one the candidate was built
				// from.
				float distToTarget = MathF.Sqrt(dx * dx + dy * dy);
				
				// If move distance >= distance to target, snap to target
				if (moveDist >= distToTarget)
				{
					// Lands on the target instead of stepping past it when this frame's travel
					// reaches the remaining distance; e.g. 3 units left with moveDist 5 lands
					// exactly on MoveTarget. The snapped position carries MoveTarget.Z, while a
					// normal step sets Z to 0.
					targetPos = MoveTarget;
					HasMoveTarget = false;
				}
			}

			// update facing angle based on input direction
			if (inputX != 0f || inputY != 0f)
			{
				// Angle in degrees from +X with Y growing downward: right gives 0, down 90, left
				// 180, and up gives -90, which the next line turns into 270. Without input the
				// angle keeps its last value.
				FacingAngle = MathF.Atan2(inputY, inputX) * (180f / MathF.PI);
				if (FacingAngle < 0f) FacingAngle += 360f; // normalize 0..360
			}
			
			// Update sprite based on facing angle
			UpdateSpriteFromAngle();

			// --- NEW: collision resolution ---
			Vector3 oldPos = WorldPosition;
			Vector3 newPos = targetPos;
			// Receives the old and proposed positions and may adjust newPos before it is
			// committed.
			CollisionSystem.CollisionSystem.ResolvePlayerCollisions(this, oldPos, ref newPos);
			WorldPosition = newPos;

            // Check for terrain level changes and trigger bounce (after position update)
            float playerCenterX = WorldPosition.X + Width * 0.5f;
            float playerCenterY = WorldPosition.Y + Height * 0.5f;
            // Sampled after the move so the bounce reflects the level the tank ends up on.
            int currentTerrainLevel = MyFourthGame.Engine.Main.Core.Terrain.GetSignedTerrainLevelAtWorld(playerCenterX, playerCenterY);
			                
			if (lastRenderTerrainLevel == int.MinValue)
			{
				// First frame - initialize without bouncing
				lastRenderTerrainLevel = currentTerrainLevel;
			}
			else if (currentTerrainLevel != lastRenderTerrainLevel)
			{
				// Terrain level changed - trigger bounce
				lastRenderTerrainLevel = currentTerrainLevel;
				// Restarting the timer at full duration begins a fresh arc even if a bounce was
				// already running.
				terrainBounceTimer = TERRAIN_BOUNCE_DURATION;
			}

  
            if (isMeleeKilling)
            {
                BotSystem.TryMeleeKillFriendlyBot(this);
            }

        }
        public void CaptureStar(Star targetStar)
        {

            StarSystem.CaptureStar("Player", this, targetStar);
            targetStar = null;
        }

        /// <summary>
        /// Ignores zero or negative damage and hits on a player already at 0 HP, and clamps at
        /// zero: 30 HP taking 50 damage goes to 0 and triggers PlayerDied.
        /// </summary>
        public void TakeDamage(int damage)
        {
            if (damage <= 0 || playerHP <= 0)
                return;

            playerHP = Math.Max(0, playerHP - damage);
            Entity.HP = playerHP;
            if (playerHP == 0)
            {
                PlayerDied();
            }
        }

        /// <summary>
        /// Restores HP to MaxHP on death, leaving position and movement state untouched.
        /// </summary>
        private void PlayerDied()
        {
            Console.WriteLine("***************  Player1 has died.*********");
            playerHP = MaxHP;
            Entity.HP = playerHP;
        }
    
        private class LineSegment
        {
            public System.Drawing.Point Start { get; }
            public System.Drawing.Point End { get; }

            public LineSegment(System.Drawing.Point start, System.Drawing.Point end)
            {
                Start = start;
                End = end;
            }
        }

		// Method to update sprite based on facing angle
		private void UpdateSpriteFromAngle()
		{
			// Leaves the current image in place when no direction frames exist.
			if (Tank32 == null)
				return;
			
			// Each sprite covers 360/32 = 11.25 degrees
			// Sprite 0 = 0-11.25 degrees, Sprite 1 = 11.25-22.5 degrees, etc.
			int spriteIndex = (int)((FacingAngle + 90) % 360 / 11.25f);
            // Ensure we have a valid index (0-31)
            spriteIndex = spriteIndex % 32;
            // Keeps the index within 0..31 even if FacingAngle, a public field, has been set
            // outside 0..360.
            if (spriteIndex < 0) spriteIndex += 32;
			// The +90 shift puts facing up at frame 0: FacingAngle 270 gives (360 % 360) / 11.25 =
			// 0, right (0) gives 90 / 11.25 = 8, and down (90) gives 16.
			Entity.PlayerImage = Tank32[spriteIndex];
		}
	}
}
