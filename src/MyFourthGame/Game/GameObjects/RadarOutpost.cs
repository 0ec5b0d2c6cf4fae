/*
 * A 150x150 building that draws 40 power and has a 1000-unit vision radius, the widest of the
 * buildings here. Collision covers the full width and 65% of the height (97.5 units) from
 * WorldPosition.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
    public class RadarOutpost : Building, IRenderable
    {
        public override float VisionRadius => 1000;
        public override BuildingPurpose Purpose => BuildingPurpose.RadarOutpost;
        public override bool ParticipatesInBaseInfrastructure => true;
        public override int PowerConsumption => 40;

        public RadarOutpost(string uniqueId, bool movable)
            : base(uniqueId, movable, "Buildings/radaroutpost_01.png")
        {
            Entity.Width = 150;
            Entity.Height = 150;
        }

        public override FloatRect CollisionBounds =>

        new(

            WorldPosition.X,
            WorldPosition.Y,
            Width,
            Height * 0.65f    // collision only on bottom 65%
    );
   

    /// <summary>
    /// Draws only while this outpost is the placement ghost, half-transparent with a white tint;
    /// otherwise it draws nothing.
    /// </summary>
    public void Render(IRenderer renderer)
        {


            if (PlacementSystem.Ghost != this)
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
