/*
 * Per-sprite draw data: sprite, world position, integer size and tint, copied by value as a
 * struct.
 */
using MyFourthGame.Engine.Math;
namespace MyFourthGame.Engine.Rendering
{
    public struct GpuSpriteInstance
    {
        public Sprite Sprite;
        public Vector3 WorldPosition;

        public int Width;
        public int Height;

        public EngineColor Tint;
    }
}
