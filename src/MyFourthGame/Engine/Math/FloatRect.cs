namespace MyFourthGame.Engine.Math
{
    /// <summary>
    /// World-space rectangle in float coordinates, with Left and Top at the top-left corner and
    /// Width and Height as sizes.
    /// </summary>
    public readonly struct FloatRect
    {
        public float Left { get; }
        public float Top { get; }
        public float Width { get; }
        public float Height { get; }

        public FloatRect(float left, float top, float width, float height)
        {
            Left = left;
            Top = top;
            Width = width;
            Height = height;
        }

        public float X => Left;
        public float Y => Top;
        public float Right => Left + Width;
        public float Bottom => Top + Height;

        /// <summary>
        /// Edges are exclusive: rectangles that only touch do not intersect.
        /// </summary>
        public bool Intersects(FloatRect other)
        {
            return Left < other.Right && other.Left < Right &&
                   Top < other.Bottom && other.Top < Bottom;
        }
    }
}
