namespace MyFourthGame.Engine.Math
{
    /// <summary>
    /// Integer point, such as a mouse position in screen pixels.
    /// </summary>
    public struct IntPoint
    {
        public int X;
        public int Y;

        public IntPoint(int x, int y)
        {
            X = x;
            Y = y;
        }
    }
}
