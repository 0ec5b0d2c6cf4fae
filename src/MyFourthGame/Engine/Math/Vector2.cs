namespace MyFourthGame.Engine.Math
{
    /// <summary>
    /// Two-component float vector, used for sprite positions and sizes.
    /// </summary>
    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }
    }
}
