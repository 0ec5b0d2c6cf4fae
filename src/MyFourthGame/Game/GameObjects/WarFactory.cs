/*
 * Defines a war factory building with fixed vision, power draw and a 200×220 entity size, and a
 * collision box shorter than the sprite. It draws itself here only while it is the PlacementSystem
 * ghost.
 */
using MyFourthGame.Engine;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Rendering.OpenGL;
using MyFourthGame.Engine.Math;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
    /// <summary>
    /// Player-built War Factory building.
    /// Purpose: WarFactory
    /// </summary>
    public class WarFactory : Building, IRenderable
    {
        public override float VisionRadius => 500f;

        public override BuildingPurpose Purpose => BuildingPurpose.WarFactory;

        public override bool ParticipatesInBaseInfrastructure => true;

        /// <summary>
        /// Each war factory draws 30 units of power.
        /// </summary>
        public override int PowerConsumption => 30;


        public WarFactory(string uniqueId, bool movable)
                : base(
                    uniqueId,
                    movable,
                    "Buildings/warfactory_01.png")
        {
                    // The size is set on Entity after the base constructor has run, so it replaces
                    // whatever size the base sets up.
                    Entity.Width = 200;
                    Entity.Height = 220;
        }

    /// <summary>
    /// Uses the full width but only 65% of Height from the origin: with a Height of 220 the box is
    /// 143 tall, leaving the last 77 units without collision.
    /// </summary>
    public override FloatRect CollisionBounds => new FloatRect(
            WorldPosition.X,
            WorldPosition.Y,
            Width,
            Height * .65f
    );

        // ==========================================================
        // RENDER
        // ==========================================================

        public void Render(IRenderer renderer)
        {
            // Draws only as the half-transparent PlacementSystem ghost; in every other case this
            // method returns without drawing.
            if (PlacementSystem.Ghost != this)
                return;

            renderer.DrawSpriteTinted(
                Sprite,
                WorldPosition,
                Width,
                Height,
                new EngineColor(255, 255, 255, 128)
            );
        }
    }
}
