/*
 * Value type pairing a sprite with its world position and integer width and height.
 */
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Rendering;

namespace MyFourthGame.Engine.Main
{
    public struct BackgroundTileInstance
    {
        public Vector3 WorldPosition;

        public int Width;
        public int Height;

        public Sprite Sprite;
    }
}
