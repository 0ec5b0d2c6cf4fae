namespace MyFourthGame.Engine.Math
{
    /// <summary>
    /// Float helpers used by the camera code.
    /// </summary>
    public static class Mathf
    {
        public static float Min(float a, float b) => MathF.Min(a, b);

        public static float Max(float a, float b) => MathF.Max(a, b);

        public static float Abs(float value) => MathF.Abs(value);
    }
}
