/*
 * A 150x150 building that contributes 100 power, sees 400 units and takes part in base
 * infrastructure. Its collision box spans the full width and 65% of the height from WorldPosition,
 * which is 97.5 units here. Render draws it only while it is the placement ghost, as a
 * half-transparent white-tinted sprite.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
    public class PowerPlant : Building, IRenderable
    {
        public override float VisionRadius => 400f;
        public override BuildingPurpose Purpose => BuildingPurpose.PowerPlant;
        public override bool ParticipatesInBaseInfrastructure => true;
        public override int PowerGeneration => 100;

        public PowerPlant(string uniqueId, bool movable)
            : base(uniqueId, movable, "Buildings/powerplant_01.png")
        {
            
            // Replaces the size set by the base constructor; CollisionBounds and Render both read
            // these values.
            Entity.Width = 150;
            Entity.Height = 150;
        }
        public override FloatRect CollisionBounds =>

     new(
         WorldPosition.X,
         WorldPosition.Y, Width,
         Height * 0.65f    // collision only on bottom 65%
     );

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
