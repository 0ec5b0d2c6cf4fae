/*
 * Defines a tall tree prop for the placement system, drawn here at half transparency only while it
 * is the placement ghost. Placement checks use a 16×12 footprint near the bottom of its 64×64
 * sprite.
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
    /// Placeable green tall tree object for the MapPlacementSystem system.
    /// Can be dropped on the map via the place mode overlay.
    /// </summary>
    public class TreeGreenTall2 : IPlaceable, IRenderable
    {
        public string Name { get; private set; }
        public Vector3 WorldPosition { get; set; }
     /// <summary>
     /// With WorldPosition (100, 200) the footprint is 16×12 at (108, 220); moving WorldPosition
     /// shifts it by the same amount.
     /// </summary>
     public FloatRect PlacementBounds =>
         new FloatRect(
             WorldPosition.X + 8,   // bottom area
             WorldPosition.Y + 20,     // bottom edge
             16,
             12
         );

        public int Width => 64;
        public int Height => 64;
        public Sprite Sprite { get; private set; }

        public TreeGreenTall2(string name, Sprite sprite)
        {
            Name = name;
            Sprite = sprite;
            WorldPosition = Vector3.Zero;
        }

        /// <summary>
        /// Draws only while this exact instance is MapPlacementSystem.Ghost, at alpha 128 of 255;
        /// in every other case nothing is drawn here.
        /// </summary>
        public void Render(IRenderer renderer)
        {
            // Ghost overlay during place mode
            if (MapPlacementSystem.Ghost == this)
            {
                renderer.DrawSpriteTinted(
                    Sprite,
                    WorldPosition,
                    Width, Height,
                    new EngineColor(255, 255, 255, 128)
                );
            }
        }
    }
}
