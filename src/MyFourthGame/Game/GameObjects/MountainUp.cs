/*
 * Placeable mountain tile facing up with a fixed 64 by 64 size. Its bounds are recomputed from
 * WorldPosition on each read, and WorldPosition starts at the origin. Render shows it half
 * transparent, and only while MapPlacementSystem.Ghost refers to this same instance.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
    /// <summary>
    /// Horská skála směrem nahoru (64×64 pixely)
    /// </summary>
    public class MountainUp : IPlaceable, IRenderable
    {
        public string Name { get; private set; }
        public Vector3 WorldPosition { get; set; }
        /// <summary>
        /// Example: position (256,0) gives the bounds 256,0,64,64.
        /// </summary>
        public FloatRect PlacementBounds => new FloatRect(WorldPosition.X, WorldPosition.Y, Width, Height);
        public int Width => 64;
        public int Height => 64;
        public Sprite Sprite { get; private set; }

        public MountainUp(string name, Sprite sprite)
        {
            Name = name;
            Sprite = sprite;
            WorldPosition = Vector3.Zero;
        }

        /// <summary>
        /// Width and Height are constant, so the ghost is always drawn at 64 by 64 whatever the
        /// sprite's own size.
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
