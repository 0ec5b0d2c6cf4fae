/*
 * Models the player's tank. Each Update reads the bound keys (or arrow keys), or steers toward a
 * move target, then scales speed by boost and terrain, picks one of 32 facing sprites, and lets
 * the collision system adjust the step. It also starts a short visual bounce when the terrain
 * level under the tank's center changes. Position and size live in a nested PlayerEntity, and the
 * Player properties forward to it. previousPosition is captured at the start of every Update so
 * GetInterpolatedPosition can blend it with the current position. CapturePersistenceState and
 * RestorePersistenceState copy all of this to and from a flat readonly struct.
 */
using System;
using System.Drawing;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.CollisionSystem;
using MyFourthGame.Game.GameSystems;
using MyFourthGame.Engine.Input;
using Rendering = MyFourthGame.Engine.Rendering;

namespace MyFourthGame.Game.GameObjects
{

    public class Player
    {

        public DirectionalSprite DirSprite;
        /// <summary>
        /// Heading in degrees, 0..360 after an update that moved; 0 points toward +X and 270 toward
        /// -Y, matching Atan2 of the move direction. It keeps its last value while the tank stands
        /// still.
        /// </summary>
        public float FacingAngle = 0;
        /// <summary>
        /// Thirty-two facing frames loaded at construction; UpdateSpriteFromAngle maps FacingAngle
        /// onto one 11.25-degree slot of this array.
        /// </summary>
        public Rendering.Sprite[] Tank32;
        /// <summary>
        /// Point the tank drives to when no movement key is held; it is only followed while
        /// HasMoveTarget is true, and any key press clears that flag.
        /// </summary>
        public Vector3 MoveTarget;
        public bool HasMoveTarget = false;
        private Vector3 previousPosition;
        /// <summary>
        /// Length in seconds of the bounce started on a terrain level change;
        /// GetTerrainBounceOffset derives its progress from the time remaining out of this value.
        /// </summary>
        private const float TERRAIN_BOUNCE_DURATION = 0.10f;
        /// <summary>
        /// Distance in world units at which a move target counts as reached; it is compared
        /// squared, so a squared distance under 4 drops the target.
        /// </summary>
        private const float MoveTargetArrivalTolerance = 2f;

        private float speed = Settings.Current.Units.BaseMovementSpeed;
        private int playerHP = 100;
        /// <summary>
        /// int.MinValue marks a level not yet sampled, so the first Update records the level
        /// without starting a bounce.
        /// </summary>
        private int lastRenderTerrainLevel = int.MinValue;
      

        private float terrainBounceTimer;

        public float VisionRadius => Settings.Current.Player.PlayerVisionRadius - 0f;

        public int HP => playerHP;
        public int MaxHP => 100;

        public FloatRect WorldBounds =>
            new FloatRect(WorldPosition.X, WorldPosition.Y, Width, Height);

        public PlayerEntity Entity { get; private set; }
        public string PlayerID { get; private set; }

        public bool IsInWorld { get; set; } = true;

        public int CollisionWidth { get; set; } = 20;
        public int CollisionHeight { get; set; } = 20;

        /// <summary>
        /// Centers a CollisionWidth by CollisionHeight box inside the sprite rectangle; with the
        /// 64x64 entity and the 20x20 default the offset is (64 - 20) / 2 = 22 on each axis.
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
        /// Loads the frames tank32/00_tank.png through tank32/31_tank.png from the sprite registry,
        /// then creates the entity at the origin, 64x64, with 100 HP and frame 0.
        /// </summary>
        public Player()
        {
            PlayerID = "MyPlayer";
            Tank32 = new Rendering.Sprite[32];

            for (int i = 0; i < 32; i++)
            {
                string cardinalName = $"tank32/{i:D2}_tank.png";
                Tank32[i] = Rendering.SpriteRegistry.Get(cardinalName);
            }

            Entity = new PlayerEntity
            {
                WorldPosition = new Vector3(0, 0, 0),
                Width = 64,
                Height = 64,
                HP = playerHP,
                Speed = speed,
                PlayerImage = Tank32[0]
            };
        }

        /// <summary>
        /// Forwarded to Entity so the Player and the entity it owns never hold two copies of
        /// position or size.
        /// </summary>
        public Vector3 WorldPosition
        {
            get => Entity.WorldPosition;
            set => Entity.WorldPosition = value;
        }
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

        /// <summary>
        /// Flat snapshot of every field needed to resume the player; positions keep only X and Y,
        /// and restoring rebuilds them with Z = 0.
        /// </summary>
        public readonly struct PersistenceState
        {
            public readonly string PlayerID;
            public readonly float WorldX;
            public readonly float WorldY;
            public readonly float PreviousX;
            public readonly float PreviousY;
            public readonly int Width;
            public readonly int Height;
            public readonly float Speed;
            public readonly int Health;
            public readonly int CollisionWidth;
            public readonly int CollisionHeight;
            public readonly float FacingAngle;
            public readonly float MoveTargetX;
            public readonly float MoveTargetY;
            public readonly bool HasMoveTarget;
            public readonly bool IsInWorld;
            public readonly int LastRenderTerrainLevel;
            public readonly float TerrainBounceTimer;

            public PersistenceState(string playerID, float worldX, float worldY, float previousX, float previousY, int width, int height, float speed, int health, int collisionWidth, int collisionHeight, float facingAngle, float moveTargetX, float moveTargetY, bool hasMoveTarget, bool isInWorld, int lastRenderTerrainLevel, float terrainBounceTimer)
            {
                PlayerID = playerID;
                WorldX = worldX;
                WorldY = worldY;
                PreviousX = previousX;
                PreviousY = previousY;
                Width = width;
                Height = height;
                Speed = speed;
                Health = health;
                CollisionWidth = collisionWidth;
                CollisionHeight = collisionHeight;
                FacingAngle = facingAngle;
                MoveTargetX = moveTargetX;
                MoveTargetY = moveTargetY;
                HasMoveTarget = hasMoveTarget;
                IsInWorld = isInWorld;
                LastRenderTerrainLevel = lastRenderTerrainLevel;
                TerrainBounceTimer = terrainBounceTimer;
            }
        }

        public PersistenceState CapturePersistenceState()
        {
            return new PersistenceState(
                PlayerID,
                WorldPosition.X,
                WorldPosition.Y,
                previousPosition.X,
                previousPosition.Y,
                Width,
                Height,
                speed,
                playerHP,
                CollisionWidth,
                CollisionHeight,
                FacingAngle,
                MoveTarget.X,
                MoveTarget.Y,
                HasMoveTarget,
                IsInWorld,
                lastRenderTerrainLevel,
                terrainBounceTimer);
        }

        /// <summary>
        /// Writes the snapshot into both the Player fields and the mirrored Entity fields. It then
        /// reselects the sprite so Entity.PlayerImage matches the restored FacingAngle rather than
        /// the frame shown before loading.
        /// </summary>
        public void RestorePersistenceState(PersistenceState state)
        {
            PlayerID = state.PlayerID;
            playerHP = state.Health;
            speed = state.Speed;
            previousPosition = new Vector3(state.PreviousX, state.PreviousY, 0f);
            lastRenderTerrainLevel = state.LastRenderTerrainLevel;
            terrainBounceTimer = state.TerrainBounceTimer;
            FacingAngle = state.FacingAngle;
            MoveTarget = new Vector3(state.MoveTargetX, state.MoveTargetY, 0f);
            HasMoveTarget = state.HasMoveTarget;
            IsInWorld = state.IsInWorld;
            CollisionWidth = state.CollisionWidth;
            CollisionHeight = state.CollisionHeight;

            Entity.WorldPosition = new Vector3(state.WorldX, state.WorldY, 0f);
            Entity.Width = state.Width;
            Entity.Height = state.Height;
            Entity.HP = state.Health;
            Entity.Speed = state.Speed;

            UpdateSpriteFromAngle();
        }

        /// <summary>
        /// Linear blend between the position at the start of the last Update (alpha 0) and the
        /// current one (alpha 1); previous X 100, current X 110 and alpha 0.25 give X 102.5.
        /// </summary>
        public Vector3 GetInterpolatedPosition(float alpha)
        {
            return previousPosition * (1f - alpha) +
                   Entity.WorldPosition * alpha;
        }

        /// <summary>
        /// State record the player exposes; its HP and Speed are kept in step by TakeDamage,
        /// PlayerDied and RestorePersistenceState.
        /// </summary>
        public class PlayerEntity
        {
            public Vector3 WorldPosition;
            public int Width;
            public int Height;
            public int HP;
            public float Speed;

            // Just a reference, not an owned sprite
            public Rendering.Sprite PlayerImage { get; set; }
        }

        private class LineSegment
        {
            public Point Start { get; }
            public Point End { get; }

            public LineSegment(Point start, Point end)
            {
                Start = start;
                End = end;
            }
        }

        /// <summary>
        /// Returns a vertical offset that rises to 6 and falls back over TERRAIN_BOUNCE_DURATION,
        /// and 0 when no bounce is active. With 0.05 s left, progress is 0.5 and the offset is
        /// sin(pi/2) * 6 = 6.
        /// </summary>
        public float GetTerrainBounceOffset()
        {
            if (terrainBounceTimer <= 0f)
            {
                return 0f;
            }

            // 0 -> 1 as the bounce completes. Sin gives a smooth up-and-back motion.
            float progress = 1f - (terrainBounceTimer / TERRAIN_BOUNCE_DURATION);
            return MathF.Sin(progress * MathF.PI) * 6f;
        }

        public void Update(double dt)
        {
            // Captured before any movement so interpolation spans exactly this update's step.
            previousPosition = Entity.WorldPosition;

            // Counts the bounce down and clamps at zero so GetTerrainBounceOffset never sees a
            // negative timer.
            if (terrainBounceTimer > 0f)
            {
                terrainBounceTimer -= (float)dt;

                if (terrainBounceTimer < 0f)
                {
                    terrainBounceTimer = 0f;
                }
            }

            // Each direction accepts either the configured binding or the matching arrow key.
            bool moveUp = InputManager.IsKeyDown(InputManager.ParseKey(Settings.Current.KeyBindings.MoveUp))
                          || InputManager.IsKeyDown(KeyCode.Up);

            bool moveDown = InputManager.IsKeyDown(InputManager.ParseKey(Settings.Current.KeyBindings.MoveDown))
                            || InputManager.IsKeyDown(KeyCode.Down);

            bool moveLeft = InputManager.IsKeyDown(InputManager.ParseKey(Settings.Current.KeyBindings.MoveLeft))
                            || InputManager.IsKeyDown(KeyCode.Left);

            bool moveRight = InputManager.IsKeyDown(InputManager.ParseKey(Settings.Current.KeyBindings.MoveRight))
                             || InputManager.IsKeyDown(KeyCode.Right);

            bool boostHeld = InputManager.IsKeyDown(InputManager.ParseKey(Settings.Current.KeyBindings.SpeedBoost));
            bool freezeBotsPressed = InputManager.WasKeyJustPressed(InputManager.ParseKey(Settings.Current.KeyBindings.FreezeBots));
            bool meleeHeld = InputManager.IsKeyDown(InputManager.ParseKey(Settings.Current.KeyBindings.MeleeKill));

            if (meleeHeld)
            {
                BotSystem.TryMeleeKillFriendlyBot(this);
            }

            float dirX = 0f;
            float dirY = 0f;

            // Opposite keys cancel, so holding up and down together gives dirY = 0.
            if (moveUp) dirY -= 1;
            if (moveDown) dirY += 1;
            if (moveLeft) dirX -= 1;
            if (moveRight) dirX += 1;

            bool moveInput = (dirX != 0f || dirY != 0f);

            // Keys take priority: the target is only followed when no key is pressed, and pressing
            // any key discards it in the else branch.
            if (!moveInput && HasMoveTarget)
            {
                Vector3 pos = WorldPosition;

                var dx = MoveTarget.X - pos.X;
                var dy = MoveTarget.Y - pos.Y;

                float distanceSquared = dx * dx + dy * dy;

                // Inside the arrival tolerance the target is dropped and the tank does not move
                // this update.
                if (distanceSquared < MoveTargetArrivalTolerance * MoveTargetArrivalTolerance)
                {
                    HasMoveTarget = false;
                }
                else
                {
                    // Dividing the offset by its length gives a unit direction toward the target.
                    float targetDistance = MathF.Sqrt(distanceSquared);
                    float inv = 1f / targetDistance;
                    dirX = dx * inv;
                    dirY = dy * inv;
                }
            }
            else if (moveInput)
            {
                HasMoveTarget = false;
            }

            // Normalizes so diagonal key movement is not faster: (1, -1) has length about 1.414
            // and becomes about (0.707, -0.707).
            if (dirX != 0 || dirY != 0)
            {
                float len = MathF.Sqrt(dirX * dirX + dirY * dirY);
                dirX /= len;
                dirY /= len;
            }

            // Speed is rebuilt from settings every update. It is multiplied by the boost factor
            // while the key is held, and by the terrain multiplier sampled at the sprite center.
            float currentSpeed = Settings.Current.Units.BaseMovementSpeed;

            if (boostHeld)
            {
                currentSpeed *= Settings.Current.Player.PlayerSpeedBoostMultiplier;
            }

            float terrainSpeedMultiplier = TerrainCollision.GetMovementSpeedMultiplierAtWorld(
                new Vector3(
                    WorldPosition.X + Width * 0.5f,
                    WorldPosition.Y + Height * 0.5f,
                    0.0f));

            currentSpeed *= terrainSpeedMultiplier;

            // World units to travel this update; for example speed 200 and dt 0.016 give 3.2
            // units.
            float distance = currentSpeed * (float)dt;

            Vector3 candidatePosition = new Vector3(
                WorldPosition.X + dirX * distance,
                WorldPosition.Y + dirY * distance,
                0f);

            // Snaps onto the target when this step would reach or pass it, so the tank does not
            // overshoot and swing back and forth across the point. The snapped position still goes
            // through collision resolution below.
            if (HasMoveTarget && !moveInput)
            {
                float remainingDistance = MathF.Sqrt(
                    (MoveTarget.X - WorldPosition.X) * (MoveTarget.X - WorldPosition.X) +
                    (MoveTarget.Y - WorldPosition.Y) * (MoveTarget.Y - WorldPosition.Y));

                if (distance >= remainingDistance)
                {
                    candidatePosition = MoveTarget;
                    HasMoveTarget = false;
                }
            }
            // Heading only changes while there is a direction, so a stopped tank keeps facing
            // where it last moved.
            if (dirX != 0 || dirY != 0)
            {
                // Heading angle in degrees (-180..180)
                FacingAngle = MathF.Atan2(dirY, dirX) * 180 / MathF.PI;

                // Normalize to 0..360
                if (FacingAngle < 0) FacingAngle += 360;
            }
            UpdateSpriteFromAngle();

            Vector3 oldPosition = WorldPosition;
            Vector3 resolvedPosition = candidatePosition;

            // The collision system receives the pre-move position and may rewrite
            // resolvedPosition; only the value it leaves is committed.
            CollisionSystem.CollisionSystem.ResolvePlayerCollisions(
                this,
                oldPosition,
                ref resolvedPosition);

            WorldPosition = resolvedPosition;

            float currentCenterX = WorldPosition.X + Width * 0.5f;
            float currentCenterY = WorldPosition.Y + Height * 0.5f;
            // Terrain level sampled at the sprite center; any change from the last recorded level
            // restarts the bounce timer.
            int currentTerrainLevel = Engine.Main.Core.Terrain.GetSignedTerrainLevelAtWorld(currentCenterX, currentCenterY);
            if (lastRenderTerrainLevel == int.MinValue)
            {
                lastRenderTerrainLevel = currentTerrainLevel;
            }
            else if (currentTerrainLevel != lastRenderTerrainLevel)
            {
                lastRenderTerrainLevel = currentTerrainLevel;
                terrainBounceTimer = TERRAIN_BOUNCE_DURATION;
            }

            if (meleeHeld) BotSystem.TryMeleeKillFriendlyBot(this);


        }

  

        public void CaptureStar(Star targetStar)
        {
            StarSystem.CaptureStar("Player", this, targetStar);
            targetStar = null;
        }




        /// <summary>
        /// Ignores zero or negative damage and any hit while HP is already 0, clamps HP at 0 and
        /// mirrors it to the entity. Reaching 0 calls PlayerDied, which refills HP at once: with 30
        /// HP, a 50-point hit gives 0, then 100.
        /// </summary>
        public void TakeDamage(int damage)
        {
            if (damage <= 0 || playerHP <= 0)
            {
                return;
            }

            playerHP = Math.Max(0, playerHP - damage);
            Entity.HP = playerHP;

            if (playerHP == 0)
            {
                PlayerDied();
            }
        }

        /// <summary>
        /// Logs the death and restores full HP; position, move target and the rest of the state are
        /// left as they are.
        /// </summary>
        private void PlayerDied()
        {
            Console.WriteLine("***************  Player1 has died.*********");
            playerHP = MaxHP;
            Entity.HP = playerHP;
        }



        /// <summary>
        /// Shifts the heading by 90 degrees so frame 0 faces -Y, then splits the circle into 32
        /// slots of 11.25 degrees. FacingAngle 0 gives 90 / 11.25 = 8, and 270 gives 360 % 360 = 0.
        /// The extra modulo and negative check keep the index in 0..31 for angles outside 0..360,
        /// for example -200 becomes -9 and then 23.
        /// </summary>
        private void UpdateSpriteFromAngle()
        {
            if (Tank32 == null)
                return;

            // Normalize angle to 0-360 degrees and divide into 32 segments
            int index = (int)((FacingAngle + 90) % 360 / 11.25f);

            // Wrap safety
            index %= 32;
            if (index < 0) index += 32;

            Entity.PlayerImage = Tank32[index];
        }

    }
}
