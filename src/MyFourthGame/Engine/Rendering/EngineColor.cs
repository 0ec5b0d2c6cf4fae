/*
 * Holds an RGBA color as four byte channels, with alpha defaulting to fully opaque, plus preset
 * white, black and fully transparent values.
 */
namespace MyFourthGame.Engine.Rendering
{
    /// <summary>
    /// Engine color representation (RGBA, 0-255 per channel).
    /// Uses value type for performance-critical rendering paths.
    /// </summary>
    public struct EngineColor
    {
        public byte R, G, B, A;

        public EngineColor(byte r, byte g, byte b, byte a = 255)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        /// <summary>
        /// Gives the same result as the constructor; alpha is 255 when omitted, so FromRGBA(255, 0,
        /// 0) is opaque red.
        /// </summary>
        public static EngineColor FromRGBA(byte r, byte g, byte b, byte a = 255)
        {
            return new EngineColor(r, g, b, a);
        }

        public static readonly EngineColor White = new EngineColor(255, 255, 255, 255);
        public static readonly EngineColor Black = new EngineColor(0, 0, 0, 255);
        public static readonly EngineColor Transparent = new EngineColor(0, 0, 0, 0);
    }
}
