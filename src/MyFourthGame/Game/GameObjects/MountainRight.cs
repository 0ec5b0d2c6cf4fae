/*
 * Placeable mountain tile facing right, a fixed 64 by 64 square. Placement bounds are derived
 * fresh from WorldPosition, which starts at the origin, so moving the tile moves its bounds. It is
 * drawn, tinted to alpha 128, only while it is MapPlacementSystem's current ghost.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
    /// <summary>
    /// Horská skála směrem doprava (64×64 pixely)
    /// </summary>
    public class MountainRight : IPlaceable, IRenderable
    {
        public string Name { get; private set; }
        public Vector3 WorldPosition { get; set; }
        /// <summary>
        /// Example: at the origin the bounds are 0,0,64,64.
        /// </summary>
        public FloatRect PlacementBounds => new FloatRect(WorldPosition.X, WorldPosition.Y, Width, Height);
        public int Width => 64;
        public int Height => 64;
        public Sprite Sprite { get; private set; }

        public MountainRight(string name, Sprite sprite)
        {
            Name = name;
            Sprite = sprite;
            WorldPosition = Vector3.Zero;
        }

        /// <summary>
        /// Outside ghost mode this method paints nothing; alpha 128 of 255 gives the
        /// half-transparent look.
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
