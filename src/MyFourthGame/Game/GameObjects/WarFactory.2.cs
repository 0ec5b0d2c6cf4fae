/*
 * A war factory building with a 500 vision radius and a 200 by 220 size. Its collision box keeps
 * the full width but only 65% of the height measured from WorldPosition.Y, so 143 of 220. It draws
 * itself only as a translucent placement ghost.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
    public class WarFactory: Building, IRenderable
    {
        public override float VisionRadius => 500f;
        public override BuildingPurpose Purpose => BuildingPurpose.WarFactory;
        public WarFactory(string uniqueId, bool movable) :base(uniqueId, movable, "Buildings/warfactory_01.png")
        {
            // These run after the base constructor, so 200 by 220 replaces any size already on
            // Entity.
            Entity.Width = 200;
            Entity.Height = 220;
        }

        // Override the CollisionBounds so the player stops at the 'legs' occupation of the 2.5D factory
        public override FloatRect CollisionBounds => new FloatRect(
            WorldPosition.X,
            WorldPosition.Y, 
            Width, 
            Height * 0.65f
        );
        public void Render(IRenderer renderer)
        {
            // Nothing is drawn unless this instance is PlacementSystem's ghost, which it draws at
            // alpha 128 as a half-transparent preview.
            if (PlacementSystem.Ghost != this) return;
            renderer.DrawSpriteTinted(Sprite, WorldPosition, Width, Height, new EngineColor(255, 255, 255, 128));
        }
    }
}
