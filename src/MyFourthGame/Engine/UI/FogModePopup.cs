using System.Diagnostics;
using MyFourthGame.Engine.Rendering;

namespace MyFourthGame.Engine.UI
{
    /// <summary>
    /// Compact FOW notification popup.
    /// Shows a single centered line of text for a fixed time.
    /// </summary>
    public static class FogModePopup
    {
        private static string _text = "";
        private static readonly float DISPLAY_DURATION = 2.0f;
        private static long _startTimestamp = 0;
        private static bool _visible = false;

        /// <summary>
        /// Taking the shared notification slot and hiding the zoom popup keep the two messages from
        /// drawing over each other.
        /// </summary>
        public static void Show(string message)
        {
            // Hide ZoomPopup so it cannot draw behind or overlap this text. It hides only while
            // Zoom still owns the slot, so this comes before FOW takes it.
            ZoomPopup.Hide();

            // FOW owns the shared notification slot.
            MyFourthGame.Engine.Main.Core.ActiveNotificationOwner =
                MyFourthGame.Engine.Main.Core.NotificationOwner.FogMode;

            _text = message;
            _startTimestamp = Stopwatch.GetTimestamp();
            _visible = true;
        }

        public static void Render(IRenderer renderer, int canvasWidth, int canvasHeight, float deltaTime)
        {
            if (!_visible)
                return;

            long now = Stopwatch.GetTimestamp();
            // Uses wall-clock Stopwatch ticks rather than deltaTime, so the popup expires after 2
            // seconds even while frames are slow or the game is paused.
            float elapsed = (float)(now - _startTimestamp) / (float)Stopwatch.Frequency;

            // Expiry is noticed only when Render is called; until then _visible stays true.
            if (elapsed >= DISPLAY_DURATION)
            {
                _visible = false;

                // Releases the slot only if this popup still owns it, so a notification that took
                // over in the meantime is not cleared.
                if (MyFourthGame.Engine.Main.Core.ActiveNotificationOwner ==
                    MyFourthGame.Engine.Main.Core.NotificationOwner.FogMode)
                {
                    MyFourthGame.Engine.Main.Core.ActiveNotificationOwner =
                        MyFourthGame.Engine.Main.Core.NotificationOwner.None;
                }
                return;
            }

            int centerX = canvasWidth / 2;
            int textY = canvasHeight / 2;

            // Semi-transparent white text
            byte alpha = 180;

            var bgColor = new EngineColor(255, 255, 255, alpha);

            renderer.DrawTextCentered(_text, centerX, textY, bgColor);
        }

        /// <summary>
        /// Safe to call when not visible; it never takes ownership away from another popup.
        /// </summary>
        public static void Hide()
        {
            _visible = false;

            if (MyFourthGame.Engine.Main.Core.ActiveNotificationOwner ==
                MyFourthGame.Engine.Main.Core.NotificationOwner.FogMode)
            {
                MyFourthGame.Engine.Main.Core.ActiveNotificationOwner =
                    MyFourthGame.Engine.Main.Core.NotificationOwner.None;
            }
        }
    }
}
