namespace MyFourthGame.Engine.Math
{
    /// <summary>
    /// Screen-space rectangle in pixels, used for hit tests of UI elements (buttons, minimap,
    /// HUD icons). Drawing uses MyFourthGame.Engine.Rendering.IntRect.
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

        /// <summary>
        /// Half-open, like InputManager.IsMouseOver: the right and bottom edges are outside.
        /// </summary>
        public bool Contains(int x, int y)
        {
            return x >= X && x < X + Width && y >= Y && y < Y + Height;
        }
    }
}
