/*
 * Defines the construction yard: a 200 by 200 base building with vision radius 500 that generates
 * 15 power and counts as base infrastructure. Its collision box starts at WorldPosition with full
 * width but only 65 percent of the height, so a 200-high yard collides over 130 units. It draws
 * itself only while it is the ghost held by PlacementSystem, tinted half transparent.
 */
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Math;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
    /// <summary>
    /// Stavební dvůr (Construction Yard) - velká stavební budova
    /// </summary>
    public class ConstructionYard : Building, IRenderable
    {
        /// <summary>
        /// Poloměr viditelnosti stavení - pro stavební dvůr
        /// </summary>
        public override float VisionRadius => 500f;

        /// <summary>
        /// Získat účel budovy
        /// </summary>
        public override BuildingPurpose Purpose => BuildingPurpose.ConstructionYard;

        /// <summary>
        /// ConstructionYard je součástí infrastruktury základny
        /// </summary>
        public override bool ParticipatesInBaseInfrastructure => true;

        public override int PowerGeneration => 15;

        public ConstructionYard(string uniqueId, bool movable)
            : base(uniqueId, movable, "Buildings/constructionyard_01.png")
        {
            // Speciální velikost pro stavební dvůr
            Entity.Width = 200;
            // Set after the base constructor runs, so these sizes replace whatever the base
            // assigned.
            Entity.Height = 200;
        }

        /// <summary>
        /// Hranice kolize stavebního dvora
        /// </summary>
        public override FloatRect CollisionBounds => new FloatRect(
            WorldPosition.X,
            WorldPosition.Y,
            Width,
            Height * 0.65f
        );

        /// <summary>
        /// Returns without drawing unless PlacementSystem.Ghost is this very instance. Alpha 128 of
        /// 255 gives roughly half opacity.
        /// </summary>
        public void Render(IRenderer renderer)
        {
            // Vykreslit jen pokud je v režimu ghost
            if (PlacementSystem.Ghost != this) return;
            
            // Poloprůhledný sprite
            renderer.DrawSpriteTinted(
                Sprite, 
                WorldPosition, 
                Width, Height,
                new EngineColor(255, 255, 255, 128));
        }
    }
}
