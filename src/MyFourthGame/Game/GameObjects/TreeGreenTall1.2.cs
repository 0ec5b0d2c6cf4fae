/*
 * A 64 by 64 placeable tree. Its placement footprint follows its world position, and it draws
 * itself only while it is the placement ghost, as a half-transparent preview.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
    public class TreeGreenTall1 : IPlaceable, IRenderable
    {
        public string Name { get; private set; }
        public Vector3 WorldPosition { get; set; }
        /// <summary>
        /// With Width and Height both 64, the footprint starts 8 right of and 20 below
        /// WorldPosition and is 16 wide by 12 high.
        /// </summary>
        public FloatRect PlacementBounds => new FloatRect(WorldPosition.X + (Width/2-24f), WorldPosition.Y +(Height / 2 -12f), 16f, 12f);
        public int Width => 64;
        public int Height => 64;
        public Sprite Sprite { get; private set; }

        public TreeGreenTall1(string name, Sprite sprite)
        {
            Name = name;
            Sprite = sprite;
            WorldPosition = Vector3.Zero;
        }

        public void Render(IRenderer renderer)
        {
            if (MapPlacementSystem.Ghost == this)
            {
                renderer.DrawSpriteTinted(Sprite, WorldPosition, Width, Height, new EngineColor(255,255,255,128));
            }
        }
    }
}
