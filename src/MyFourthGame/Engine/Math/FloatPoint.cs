namespace MyFourthGame.Engine.Math
{
    /// <summary>
    /// Float point, in world or screen coordinates depending on the caller.
    /// </summary>
    public struct FloatPoint
    {
        public float X;
        public float Y;

        public FloatPoint(float x, float y)
        {
            X = x;
            Y = y;
        }
    }
}
