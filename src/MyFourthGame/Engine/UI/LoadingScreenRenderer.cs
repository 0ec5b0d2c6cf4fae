/*
 * Draws one frame of the startup loading screen from the state Core exposes: a progress fraction,
 * status text and an optional splash image. Layers are painted in call order, so the black
 * background comes first and the logo last, above the bar.
 */
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Main;

namespace MyFourthGame.Engine.UI
{
    /// <summary>
    /// Renders the startup loading screen — progress bar + status text.
    /// </summary>
    public static class LoadingScreenRenderer
    {
        public static void Render(IRenderer renderer, int viewportWidth, int viewportHeight)
        {
            // Black background
            renderer.FillRectangle(
                new EngineColor(0, 0, 0, 255),
                new IntRect(0, 0, viewportWidth, viewportHeight));

            // Progress bar
            int barWidth = viewportWidth / 3;
            int barHeight = 20;
            int barX = (viewportWidth - barWidth) / 2;
            int barY = viewportHeight / 2;

            renderer.FillRectangle(
                new EngineColor(30, 80, 30, 255),
                new IntRect(barX, barY, barWidth, barHeight));

            // LoadingProgress is read as a 0-to-1 fraction. A 1200-wide viewport gives a 400-pixel
            // bar; at 0.5 the fill is 200 pixels, and truncation means it reaches full width only
            // at 1.0.
            int fillWidth = (int)(barWidth * Core.LoadingProgress);
            renderer.FillRectangle(
                new EngineColor(255, 255, 255, 255),
                new IntRect(barX, barY, fillWidth, barHeight));

            // Status text
            renderer.DrawText(
                Core.LoadingText,
                barX,
                barY + barHeight + 10,
                new EngineColor(255, 255, 255, 255));

            // Title
            renderer.DrawText(
                "Ai Command - Loading",
                10,
                viewportHeight - 30,
                new EngineColor(200, 200, 200, 255));

            // Render splash logo ABOVE the loading bar
            var splash = Core.LoadingSplash;
            if (splash != null)
            {
                // Logo takes half the viewport width
                int logoWidth = viewportWidth / 2;
                // Scaling keeps the aspect ratio. On a 1200 x 800 viewport an 800 x 400 image
                // becomes 600 x 300 at (300, 40), because the bar is at y 400.
                float scale = (float)logoWidth / splash.Width;
                int logoHeight = (int)(splash.Height * scale);

                int logoX = (viewportWidth - logoWidth) / 2;

                int logoY = barY - logoHeight - 60;  // 60px above the bar

                renderer.DrawSpriteScreenSpace(
                    splash,
                    new IntRect(logoX, logoY, logoWidth, logoHeight));
            }
        }
    }
}
