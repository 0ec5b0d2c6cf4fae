/*
 * Barracks building with a 400 vision radius, created from its own sprite file and sized 150 by
 * 150. Render draws it translucent, alpha 128 of 255, only while it is the placement system's
 * ghost, and returns early otherwise.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using System.Numerics;

namespace MyFourthGame.Game.GameObjects
{
    public class Barracks : Building, IRenderable
    {
        public override float VisionRadius => 400f;

        public override BuildingPurpose Purpose => BuildingPurpose.Barracks;

        public Barracks(string uniqueId, bool movable)
            : base(uniqueId, movable, "Buildings/barracks_01.png")
        {
            Entity.Width = 150;
            Entity.Height = 150;
        }

        /// <summary>
        /// Keeps the full width but only 0.65 of the height, measured from WorldPosition: with
        /// Height 150 the rectangle is 97.5 tall.
        /// </summary>
        public override FloatRect CollisionBounds =>
            new FloatRect(WorldPosition.X, WorldPosition.Y, Width, Height * 0.65f);

        public void Render(IRenderer renderer)
        {
            if (MyFourthGame.Game.GameSystems.PlacementSystem.Ghost != (MyFourthGame.Game.GameObjects.Building)this)
            {
                return;
            }
            renderer.DrawSpriteTinted(Sprite,
                                       WorldPosition,
                                       width: this.Width,
                                       height: this.Height,
                                       new EngineColor(255, 255, 255, 128));
        }
    }
}
