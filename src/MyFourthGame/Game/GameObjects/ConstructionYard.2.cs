/*
 * A construction yard building, 200 by 200 with a 500-unit vision radius, that draws itself only
 * while PlacementSystem holds it as the ghost.
 */
using MyFourthGame.Engine.GameStructures;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
    public class ConstructionYard : Building, IRenderable
    {
        public override float VisionRadius => 500f;
        public override BuildingPurpose Purpose => BuildingPurpose.ConstructionYard;

        public ConstructionYard(string uniqueId, bool movable)
            : base(uniqueId, movable, @"Buildings/constructionyard_01.png")
        {
            Entity.Width  = 200;
            Entity.Height = 200;
        }

        /// <summary>
        /// Collision covers the first 65% of the height measured from WorldPosition.Y, so a
        /// 200-high yard collides over 130 units.
        /// </summary>
        public override FloatRect CollisionBounds =>
            new FloatRect(WorldPosition.X, WorldPosition.Y, Width, Height * 0.65f);

        public void Render(IRenderer renderer)
        {
            // Reference check: only the very instance held as the placement ghost is drawn, at
            // alpha 128 of 255.
            if (!ReferenceEquals(PlacementSystem.Ghost, this))
                return;

            renderer.DrawSpriteTinted(
                Sprite,
                WorldPosition,
                Width,
                Height,
                new EngineColor(255, 255, 255, 128));
        }
    }
}
