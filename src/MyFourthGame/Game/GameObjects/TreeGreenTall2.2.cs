/*
 * The same 64 by 64 placeable tree as its sibling variants. Its look comes only from the sprite
 * given to the constructor, and its 16 by 12 footprint sits 8 right of and 20 below its position.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
    public class TreeGreenTall2 : IPlaceable, IRenderable
    {
        public string Name { get; private set; }
        public Vector3 WorldPosition { get; set; }
        public FloatRect PlacementBounds => new FloatRect(WorldPosition.X + (Width / 2 - 24f), WorldPosition.Y + (Height / 2 - 12f), 16f, 12f);

        public int Width => 64;
        public int Height => 64;
        public Sprite Sprite { get; private set; }

        public TreeGreenTall2(string name, Sprite sprite)
        {
            Name = name;
            Sprite = sprite;
            WorldPosition = Vector3.Zero;
        }

        public void Render(IRenderer renderer)
        {
            // When this instance is not the ghost nothing is drawn; alpha 128 out of 255 gives
            // roughly half opacity.
            if (MapPlacementSystem.Ghost == this)
            {
                renderer.DrawSpriteTinted(Sprite, WorldPosition, Width, Height, new EngineColor(255, 255, 255, 128));
            }
        }
    }
}
