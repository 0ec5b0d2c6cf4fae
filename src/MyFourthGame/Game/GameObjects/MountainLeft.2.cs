/*
 * A 64 by 64 placeable mountain piece with bounds anchored at its position, drawn as a
 * half-transparent preview only while it is the map placement ghost.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
    public class MountainLeft : IPlaceable, IRenderable
    {
        public string Name { get; private set; }
        public Vector3 WorldPosition { get; set; }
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

        public void Render(IRenderer renderer)
        {
            // Any other object being the ghost, or none, means nothing is drawn.
            if (MapPlacementSystem.Ghost != this)
                return;

            // Alpha 128 of 255 draws the sprite half transparent.
            renderer.DrawSpriteTinted(Sprite, WorldPosition, Width, Height,
                new Engine.Rendering.EngineColor(255, 255, 255, 128));
        }
    }
}
