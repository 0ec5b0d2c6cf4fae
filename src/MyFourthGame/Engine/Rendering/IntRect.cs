/*
 * A mutable value type holding an integer position and size; PauseMenuSystem uses it for its
 * button bounds.
 */
namespace MyFourthGame.Engine.Rendering
{
    /// <summary>
    /// Integer rectangle (position and size).
    /// </summary>
    public struct IntRect
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public IntRect(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }
}
