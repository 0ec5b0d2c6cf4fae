using MyFourthGame.Engine;
using MyFourthGame.Engine.Math;
using System;

namespace MyFourthGame.Engine.Cameras
{
    public class Camera
    {
        // Position is typically the top-left of the viewport in world space
        public Vector3 Position = Vector3.Zero;

        // Movement smoothing state
        public Vector3 PreviousPosition = Vector3.Zero;
        /// <summary>
        /// Zoom scales world to screen: screen = (world - Position) * Zoom.
        /// </summary>
        public Vector3 CurrentPosition = Vector3.Zero;
        public Vector3 Velocity = Vector3.Zero;

        // Zoom factor
        public float Zoom { get; private set; } = 1.0f;

        public void SetZoom(float zoom)
        {
            // Zoom changes are ignored while the engine modal popup is visible.
            if (MyFourthGame.Engine.UI.EngineModalPopup.IsVisible)
            {
                return;
            }
            // Example: a request of 10 becomes 4, and 0.1 becomes 0.25. Because the lower bound is
            // above zero, ScreenToWorld never divides by zero.
            Zoom = System.Math.Clamp(zoom, 0.25f, 4.0f);
        }

        /// <summary>
        /// Convert world coordinates to screen space.
        /// </summary>
        public FloatPoint WorldToScreen(Vector3 world)
        {
            // World minus camera position, multiplied by zoom
            float sx = ((world.X - Position.X) * Zoom);
            float sy = ((world.Y - Position.Y) * Zoom);

            // Snap to whole pixels
            int px = (int)MathF.Round(sx);
            // Rounding means a round trip through ScreenToWorld can be off by up to half a pixel
            // divided by Zoom.
            int py = (int)MathF.Round(sy);

            return new FloatPoint(px, py);
        }

        /// <summary>
        /// Convert screen coordinates to world space.
        /// </summary>
        public Vector3 ScreenToWorld(FloatPoint screen)
        {
            // This is the inverse of WorldToScreen before rounding. Example: with Zoom 2 and
            // Position.X 100, screen X 50 maps to world X 125.
            return new Vector3(
                screen.X / Zoom + Position.X,
                screen.Y / Zoom + Position.Y,
                0f
            );
        }

        public Vector3 ScreenToWorld(IntPoint screen)
        {
            return ScreenToWorld(new FloatPoint(screen.X, screen.Y));
        }
    }
}
