/*
 * Centers text by assuming a fixed cell of 8 by 14 pixels per character and shifting the start
 * point back by half of that box. For "HELLO" at (100, 50) the width is 40, so DrawText starts at
 * (80, 43).
 */
namespace MyFourthGame.Engine.Rendering
{
        public static class RendererExtensions
    {
        public static void DrawTextCentered(this IRenderer renderer, string text, float centerX, float centerY, EngineColor color)
        {
            float charWidth = 8f;
            float charHeight = 14f;

            float width  = text.Length * charWidth;
            float height = charHeight;

            float x = centerX - width  * 0.5f;
            float y = centerY - height * 0.5f;

            renderer.DrawText(text, x, y, color);
        }
    }
}
