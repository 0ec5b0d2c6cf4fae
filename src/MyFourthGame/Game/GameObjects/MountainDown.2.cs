/*
 * A fixed 64 by 64 placeable mountain piece whose PlacementBounds start at its WorldPosition. It
 * draws itself only while MapPlacementSystem holds it as the ghost, so outside placement this
 * Render draws nothing.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Game.GameSystems;

namespace MyFourthGame.Game.GameObjects
{
    public class MountainDown : IPlaceable, IRenderable
    {
        public string Name { get; private set; }
        public Vector3 WorldPosition { get; set; }
        public FloatRect PlacementBounds => new FloatRect(WorldPosition.X, WorldPosition.Y, Width, Height);

        public int Width => 64;
        public int Height => 64;

        public Sprite Sprite { get; private set; }

        public MountainDown(string name, Sprite sprite)
        {
            Name = name;
            Sprite = sprite;
            // Starts at the world origin; callers position it through WorldPosition.
            WorldPosition = Vector3.Zero;
        }

        public void Render(IRenderer renderer)
        {
            // only render when the map placement system has this object as the ghost
            if (MapPlacementSystem.Ghost != this)
                return;

            // semi-transparent tint to indicate placement preview
            renderer.DrawSpriteTinted(Sprite, WorldPosition, Width, Height,
                new Engine.Rendering.EngineColor(255, 255, 255, 128));
        }
    }
}
