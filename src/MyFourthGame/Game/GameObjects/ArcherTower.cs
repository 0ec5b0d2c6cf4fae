/*
 * Defines an archer tower building with a 600-unit vision radius, a power use of 20 and collision
 * over its full footprint. Its firing timers can be captured and restored, and it draws itself
 * half-transparent only while it is the placement ghost.
 */
using System;
using OpenTK.Mathematics;
using MyFourthGame.Engine;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
    public class ArcherTower : Building, IRenderable
    {
        /// <summary>
        /// Kept at zero or more: capture clamps it, and restoring a negative value sets it to 0.
        /// </summary>
        internal float fireCooldown = 0;
        internal float fireInterval = 0.2f;
        
        public override float VisionRadius => 600f;
        public override BuildingPurpose Purpose => BuildingPurpose.ArcherTower;
        public override bool ParticipatesInBaseInfrastructure => true;
        public override int PowerConsumption => 20;

        public void CapturePersistentState(out float cooldown, out float interval)
        {
            cooldown = MathF.Max(0f, fireCooldown);
            interval = fireInterval;
        }

        public void RestorePersistentState(float cooldown, float interval)
        {
            fireCooldown = MathF.Max(0f, cooldown);

            // A non-positive interval falls back to 0.2, the same value the field starts with.
            fireInterval = interval > 0f
                ? interval
                : 0.2f;
        }

        public Sprite ArcherTowerImage => BuildingImage;
        public override FloatRect CollisionBounds => new FloatRect(
            WorldPosition.X, WorldPosition.Y,
            Width, Height
        );
        
        public ArcherTower(string uniqueId, bool movable) : base(uniqueId, movable)
        {
            Entity.BuildingImage = ArcherTowerImage;
        }

        public void Render(IRenderer renderer)
        {
            // Only the placement preview is drawn here, tinted white with alpha 128 of 255, which
            // is about half opacity.
            if(PlacementSystem.Ghost == this)
            {
                renderer.DrawSpriteTinted(Sprite, WorldPosition, Width, Height,
                    new MyFourthGame.Engine.Rendering.EngineColor(255, 255, 255, 128));
            }
        }
    }
}
