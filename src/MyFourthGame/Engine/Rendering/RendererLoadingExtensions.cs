/*
 * Draws a loading screen from state shared on Main.Core: a black full-viewport fill, an optional
 * splash image, a title line, a progress bar and a status message. They are drawn in that order,
 * so each later item paints over the background. DrawFadeOverlay covers the viewport with black at
 * a given opacity.
 */
using System;
using System.Drawing;

namespace MyFourthGame.Engine.Rendering
{
    public static class RendererLoadingExtensions
    {
        public static void DrawLoadingScreen(this IRenderer renderer, Size viewportSize)
        {
            renderer.FillRectangle(new EngineColor(0, 0, 0, 255), new IntRect(0, 0, viewportSize.Width, viewportSize.Height));

            int w = viewportSize.Width;
            int h = viewportSize.Height;

            // Optional splash
            if (Main.Core.LoadingSplash != null)
            {
                // Leave 300 px margin on each side
                int maxW = Main.Core.LoadingSplash.Width - 600;
                // The drawn splash is the image's own size reduced by 600 in width and 200 in
                // height. It is centered horizontally, with its bottom edge 80 pixels above the
                // vertical middle of the viewport.
                int maxH = Main.Core.LoadingSplash.Height - 200;

                int x = (w - maxW) / 2;
                int y = (h / 2) - maxH - 80;

                // Screen-space draw
                renderer.DrawSpriteScreenSpace(
                    Main.Core.LoadingSplash,
                    new IntRect(x, y, maxW, maxH)
                );
            }

            // Title
            renderer.DrawText("Ai Command - Loading", 20, h - 40, new EngineColor(255, 255, 255, 255));

            // Progress bar
            int barWidth = 600;
            int barHeight = 20;
            // For a 1920 by 1080 viewport, barX = 960 - 300 = 660 and barY = 540 + 150 = 690.
            int barX = (w / 2) - (barWidth / 2);
            int barY = (h / 2) + 150;

            renderer.FillRectangle(new EngineColor(60, 60, 60, 255), new IntRect(barX, barY, barWidth, barHeight));

            // The fill width is LoadingProgress times 600, truncated by the int cast; for example,
            // 0.375 gives 225 pixels.
            int progressWidth = (int)(barWidth * Main.Core.LoadingProgress);
            renderer.FillRectangle(
                new EngineColor(255, 255, 255, 255),
                new IntRect(barX, barY, progressWidth, barHeight)
            );

            // Loading text under bar
            renderer.DrawText(Main.Core.LoadingText, barX, barY + 30, new EngineColor(255, 255, 255, 255));
        }

        public static void DrawFadeOverlay(this IRenderer renderer, Size viewportSize, float alpha)
        {
            // The cast truncates: alpha 1 gives 255, and alpha 0.5 gives 127 because 127.5 is cut
            // down.
            byte a = (byte)(alpha * 255);
            renderer.FillRectangle(
                new EngineColor(0, 0, 0, a),
                new IntRect(0, 0, viewportSize.Width, viewportSize.Height)
            );
        }
    }
}
