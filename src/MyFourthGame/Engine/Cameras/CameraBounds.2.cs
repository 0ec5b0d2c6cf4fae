using System;
using System.Drawing;
using MyFourthGame.Engine;
using MyFourthGame.Engine.Math;

namespace MyFourthGame.Engine.Cameras
{
    /// <summary>
    /// Clamping works on the top-left camera position, measured in world units, against the world
    /// rectangle plus a 600-unit margin on each side.
    /// </summary>
    public static class CameraBounds
    {
        /// <summary>
        /// Clamp top-left camera position so the camera stays within the terrain's background
        /// area (procedural textured area). Background area is the playable map expanded by
        /// 600 units on every side.
        /// </summary>
        public static Vector3 ClampToBackground(Vector3 requestedPosition, Size viewportSize, Camera camera)
        {
            // Playable world size
            float worldW = TerrainSystem.WorldWidth;
            float worldH = TerrainSystem.WorldHeight;

            // Background expansion (procedural background extra margin)
            const float expand = 600f;

            float bgLeft = -expand;
            float bgTop = -expand;
            float bgRight = worldW + expand;
            float bgBottom = worldH + expand;

            // Example: a world 1000 units wide gives a background running from -600 to 1600, so
            // bgW is 2200.
            float bgW = bgRight - bgLeft;
            float bgH = bgBottom - bgTop;

            // Viewport size in world units at current zoom
            float viewW = (float)viewportSize.Width / camera.Zoom;
            // Example: an 800 pixel viewport at Zoom 0.25 covers 3200 world units.
            float viewH = (float)viewportSize.Height / camera.Zoom;

            float clampedX;
            float clampedY;

            // When the viewport is at least as wide as the background, the requested X is ignored
            // and the background is centred. Example: viewW 3200 and bgW 2200 give X = -600 - 500
            // = -1100.
            if (viewW >= bgW)
            {
                // If viewport is wider than background, center background horizontally
                clampedX = bgLeft - (viewW - bgW) * 0.5f;
            }
            else
            {
                // camera.Position is top-left in world units; maxScroll puts right edge of
                // viewport at bgRight.
                float minScroll = bgLeft;
                // This is never below minScroll, because viewW is smaller than bgW in this branch.
                float maxScroll = bgRight - viewW;
                clampedX = System.Math.Max(minScroll, System.Math.Min(maxScroll, requestedPosition.X));
            }

            if (viewH >= bgH)
            {
                // If viewport is taller than background, center background vertically
                clampedY = bgTop - (viewH - bgH) * 0.5f;
            }
            else
            {
                // camera.Position is top-left; maxScroll puts bottom edge at bgBottom
                float minScroll = bgTop;
                // Same rule as the horizontal axis; this is never below bgTop because viewH is
                // smaller than bgH here.
                float maxScroll = bgBottom - viewH;
                clampedY = System.Math.Max(minScroll, System.Math.Min(maxScroll, requestedPosition.Y));
            }

            // Z is always reset to 0, whatever the requested Z was.
            return new Vector3(clampedX, clampedY, 0f);
        }
    }
}
