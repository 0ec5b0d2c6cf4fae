/*
 * Placeable mountain tile facing left, fixed at 64 by 64. WorldPosition starts at zero, and the
 * placement bounds follow it because they are recomputed on every read. Render only paints the
 * half-transparent ghost while MapPlacementSystem holds this very instance as its ghost.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
    /// <summary>
    /// Horská skála směrem doleva (64×64 pixely)
    /// </summary>
    public class MountainLeft : IPlaceable, IRenderable
    {
        public string Name { get; private set; }
        public Vector3 WorldPosition { get; set; }
        /// <summary>
        /// Example: moving to (64,192) makes the bounds 64,192,64,64.
        /// </summary>
        public FloatRect PlacementBounds => new FloatRect(WorldPosition.X, WorldPosition.Y, Width, Height);
        public int Width => 64;
        public int Height => 64;
        public Sprite Sprite { get; private set; }

        public MountainLeft(string name, Sprite sprite)
        {
            Name = name;
            Sprite = sprite;
            WorldPosition = Vector3.Zero;
        }

        /// <summary>
        /// Reference comparison, so another tile with the same name and sprite does not count as
        /// the ghost.
        /// </summary>
        public void Render(IRenderer renderer)
        {
            // Vykreslit jako ghost když je v režimu ghost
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
