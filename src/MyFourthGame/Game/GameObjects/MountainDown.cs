/*
 * Placeable 64 by 64 mountain tile facing down. Its placement rectangle is rebuilt on each read
 * from WorldPosition, which starts at the origin, and the fixed size. It draws only while
 * MapPlacementSystem.Ghost is this exact instance, tinted to alpha 128 so it shows half
 * transparent.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
    /// <summary>
    /// Horská skála směrem dolů (64×64 pixely)
    /// </summary>
    public class MountainDown : IPlaceable, IRenderable
    {
        public string Name { get; private set; }
        public Vector3 WorldPosition { get; set; }
        /// <summary>
        /// Example: position (128,64) gives the rect 128,64,64,64.
        /// </summary>
        public FloatRect PlacementBounds => new FloatRect(WorldPosition.X, WorldPosition.Y, Width, Height);
        public int Width => 64;
        public int Height => 64;
        public Sprite Sprite { get; private set; }

        public MountainDown(string name, Sprite sprite)
        {
            Name = name;
            Sprite = sprite;
            WorldPosition = Vector3.Zero;
        }

        /// <summary>
        /// Draws nothing unless this tile is the current placement ghost.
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
