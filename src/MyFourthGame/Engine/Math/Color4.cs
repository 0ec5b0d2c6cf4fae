namespace MyFourthGame.Engine.Math
{
    /// <summary>
    /// RGBA colour with float channels from 0 to 1, as sent to the GPU per sprite instance.
    /// </summary>
    public struct Color4
    {
        public float R;
        public float G;
        public float B;
        public float A;

        public Color4(float r, float g, float b, float a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }
    }
}
