/*
 * Archer tower building with a 600 vision radius and a collision rectangle covering its full width
 * and height from WorldPosition. Render draws its sprite with a white tint at alpha 128 of 255,
 * about half opacity, only while this object is the placement system's ghost; otherwise it draws
 * nothing.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameSystems;
using MyFourthGame.World;
using System.Numerics;

namespace MyFourthGame.Game.GameObjects
{
    public class ArcherTower : Building, IRenderable
    {
        internal float fireCooldown;
        internal float fireInterval = 0.2f;
        public override float VisionRadius => 600f;
        public override BuildingPurpose Purpose => BuildingPurpose.ArcherTower;
        public Sprite ArcherTowerImage => BuildingImage;

        public override FloatRect CollisionBounds =>
        new FloatRect(WorldPosition.X, WorldPosition.Y, Width, Height);
        public ArcherTower(string uniqueId, bool movable)
    : base(uniqueId, movable)
        {
            this.Entity.BuildingImage = ArcherTowerImage;
        }

        /// <summary>
        /// The comparison is by identity with PlacementSystem.Ghost, so only the one building being
        /// placed gets the translucent draw.
        /// </summary>
        public void Render(IRenderer renderer)
        {
            if (MyFourthGame.Game.GameSystems.PlacementSystem.Ghost == (MyFourthGame.Game.GameObjects.Building)this)
            {

                renderer.DrawSpriteTinted(Sprite,
                                  WorldPosition,
                                  width: this.Width,
                                  height: this.Height,
                                  new EngineColor(255, 255, 255, 128));

            }
        }
    }
}
