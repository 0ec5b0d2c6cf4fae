/*
 * Defines a map prop that the placement system can drop; it draws its own 64×64 sprite only while
 * it is the placement ghost. Its footprint for placement is a small rectangle near the bottom of
 * the sprite rather than the full sprite.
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
    /// Placeable green tree batch object for the MapPlacementSystem system.
    /// Can be dropped on the map via the place mode overlay.
    /// </summary>
    public class TreeGreenBatch1 : IPlaceable, IRenderable
    {
        public string Name { get; private set; }
        public Vector3 WorldPosition { get; set; }
        /// <summary>
        /// With WorldPosition (100, 200) the footprint is 24×14 at (104, 218), inside the 64×64
        /// sprite area.
        /// </summary>
        public FloatRect PlacementBounds =>
            new FloatRect(
                WorldPosition.X + 4,   // bottom area
                WorldPosition.Y + 18,     // bottom edge
                24,
                14
            );

        public int Width => 64;
        public int Height => 64;
        public Sprite Sprite { get; private set; }

        public TreeGreenBatch1(string name, Sprite sprite)
        {
            Name = name;
            Sprite = sprite;
            WorldPosition = Vector3.Zero;
        }

        /// <summary>
        /// Draws only while this instance is MapPlacementSystem.Ghost, at alpha 128 of 255;
        /// otherwise this method draws nothing.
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
