/*
 * Routes zoom notifications into the shared notification popup system under the Zoom owner. Render
 * accepts its arguments and does nothing.
 */
using static MyFourthGame.Engine.Main.Core;
using MyFourthGame.Engine.Rendering;

namespace MyFourthGame.Engine.UI
{
    /// <summary>
    /// Compatibility delegate into the complete notification-popup platform. The original
    /// public call surface is retained while its independent timers, styling, and ordering
    /// now live in NotificationPopupSystem.
    /// </summary>
    public static class ZoomPopup
    {
        /// <summary>
        /// The message is passed as is, tagged with the Zoom owner.
        /// </summary>
        public static void Show(string message)
        {
            NotificationPopupSystem.Show(NotificationOwner.Zoom, message);
        }

        public static void Render(IRenderer renderer, int canvasWidth, int canvasHeight, float deltaTime)
        {
            // The unified system must batch all visible popup panels together before
            // starting/ending its UI rendering operation. Rendering one owner here would
            // split the platform's single UI batch and return Zoom to stacked draw calls.
        }

        /// <summary>
        /// Passes the Zoom owner, so the hide request targets that owner's popup.
        /// </summary>
        public static void Hide()
        {
            NotificationPopupSystem.Hide(NotificationOwner.Zoom);
        }
    }
}
