/*
 * A third 64 by 64 placeable tree variant. It renders only as a half-transparent ghost during
 * placement, and its small footprint box is recomputed from WorldPosition on every read.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
    public class TreeGreenTall3 : IPlaceable, IRenderable
    {
        public string Name { get; private set; }
        public Vector3 WorldPosition { get; set; }
        /// <summary>
        /// Width / 2 is integer division, exactly 32 here, so the offsets come to 8 and 20.
        /// </summary>
        public FloatRect PlacementBounds => new FloatRect(WorldPosition.X + (Width / 2 - 24f), WorldPosition.Y + (Height / 2 - 12f), 16f, 12f);
        public int Width => 64;
        public int Height => 64;
        public Sprite Sprite { get; private set; }

        public TreeGreenTall3(string name, Sprite sprite)
        {
            Name = name;
            Sprite = sprite;
            // It starts at the origin, so WorldPosition must be set before the footprint or the
            // preview matches a map spot.
            WorldPosition = Vector3.Zero;
        }

        public void Render(IRenderer renderer)
        {
            if (MapPlacementSystem.Ghost == this)
            {
                renderer.DrawSpriteTinted(Sprite, WorldPosition, Width, Height, new EngineColor(255, 255, 255, 128));
            }
        }
    }
}
