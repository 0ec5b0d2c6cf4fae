using System.Diagnostics;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Rendering;
using static MyFourthGame.Engine.Main.Core;

namespace MyFourthGame.Engine.UI
{
    /// <summary>
    /// ZoomPopup - Displays a brief message when zoom changes.
    ///
    /// Automatically hides after a set duration. Used to show
    /// zoom level percentage when user changes zoom in gameplay mode.
    /// </summary>
    public static class ZoomPopup
    {
        /// <summary>
        /// Only one popup message is held; a new Show replaces the text and restarts the timer.
        /// </summary>
        private static string _text = "";
        private static readonly float DISPLAY_DURATION = 2.0f; // 2 seconds

        private static long _startTimestamp = 0;
        private static bool _visible = false;

        /// <summary>
        /// Show the zoom popup with the given message.
        /// </summary>
        public static void Show(string message)
        {
            // Taking ownership and hiding the fog-mode popup keeps two notifications from showing
            // at once.
            ActiveNotificationOwner = NotificationOwner.Zoom;
            FogModePopup.Hide();
            _text = message;
            // Timing uses the Stopwatch clock rather than deltaTime, so the popup expires on wall
            // time even if frames stall.
            _startTimestamp = Stopwatch.GetTimestamp();
            _visible = true;
        }

        /// <summary>
        /// Render the zoom popup until its display duration has elapsed.
        /// </summary>
        public static void Render(IRenderer renderer, int canvasWidth, int canvasHeight, float deltaTime)
        {
            if (!_visible) return;

            // Expire after the display duration
            var now = Stopwatch.GetTimestamp();
            // Ticks divided by Frequency give seconds; with a 10 MHz clock, 20,000,000 ticks is
            // 2.0 s, which expires the popup.
            float elapsedSeconds = (float)(now - _startTimestamp) / Stopwatch.Frequency;
            if (elapsedSeconds >= DISPLAY_DURATION)
            {
                _visible = false;
                // Ownership is released only if Zoom still holds it, so a newer notification's
                // owner is not cleared.
                if (Core.ActiveNotificationOwner == Core.NotificationOwner.Zoom)
                    Core.ActiveNotificationOwner = Core.NotificationOwner.None;
                return;
            }

            int centerX = canvasWidth / 2;
            int centerY = canvasHeight / 2;

            // Semi-transparent white
            byte alpha = 180;
            var color = new EngineColor(255, 255, 255, alpha);

            renderer.DrawTextCentered(_text, centerX, centerY, color);
        }

        public static void Hide()
        {
            _visible = false;
            // Same check as on expiry: clear ownership only if Zoom still holds it.
            if (Core.ActiveNotificationOwner == Core.NotificationOwner.Zoom)
                Core.ActiveNotificationOwner = Core.NotificationOwner.None;
        }
    }
}
