/*
 * Shows a title and description in a bordered box with an OK button and takes the shared
 * notification slot in Core.ActiveNotificationOwner. Render lays out the box from the canvas size
 * each frame and records the OK rectangle for HandleClick, so a click can close the popup only
 * after Render has run. Hide clears the text and bounds, and gives up the slot only if this popup
 * still owns it.
 */
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Main;

namespace MyFourthGame.Engine.UI
{
    public static class PathfindingUnlockPopup
    {
        private static bool _visible = false;
        private static string _title = "";
        private static string _description = "";
        private static IntRect _okButtonBounds = new IntRect();

        public static bool IsVisible => _visible;

        public static void Show(string title, string description)
        {
            // The claim is made before FogModePopup.Hide runs. That Hide resets the slot only when
            // FogMode owns it, so this claim stays in place.
            Core.ActiveNotificationOwner = Core.NotificationOwner.PathfindingUnlock;

            // Pathfinding unlock owns the shared notification slot.
            FogModePopup.Hide();
            ZoomPopup.Hide();

            _title = title;
            _description = description;
            _visible = true;
        }

        public static void Render(IRenderer renderer, int canvasWidth, int canvasHeight, float deltaTime)
        {
            if (!_visible)
                return;

            // Wide and tall popup
            int popupWidth = System.Math.Min(900, canvasWidth - 80);
            int popupHeight = 180;

            int popupX = (canvasWidth - popupWidth) / 2;
            int popupY = (canvasHeight - popupHeight) / 2;

            int borderThickness = 2;

            // OK button
            int okWidth = 120;
            int okHeight = 36;
            int okX = popupX + (popupWidth - okWidth) / 2;
            // 22-pixel bottom margin: for a 900-wide box at (190, 270) the button lands at (580,
            // 392).
            int okY = popupY + popupHeight - okHeight - 22;

            // Rectangles
            IntRect outerRect = new IntRect(popupX, popupY, popupWidth, popupHeight);
            // The outer rectangle is filled in the border color and this inset one is drawn over
            // it, leaving a 2-pixel frame; the OK button uses the same method below.
            IntRect innerRect = new IntRect(
                popupX + borderThickness,
                popupY + borderThickness,
                popupWidth - borderThickness * 2,
                popupHeight - borderThickness * 2);

            _okButtonBounds = new IntRect(okX, okY, okWidth, okHeight);

            // Colors
            var borderColor = new EngineColor(80, 150, 255, 255);
            var insideColor = new EngineColor(12, 18, 28, 235);
            var buttonColor = new EngineColor(120, 180, 255, 255);
            var buttonInsideColor = new EngineColor(32, 70, 115, 255);
            var titleColor = new EngineColor(255, 220, 90, 255);
            var descriptionColor = new EngineColor(235, 240, 250, 255);
            var okTextColor = new EngineColor(255, 255, 255, 255);

            // Outer border
            renderer.FillRectangle(borderColor, outerRect);

            // Inner background
            renderer.FillRectangle(insideColor, innerRect);

            // Title text
            renderer.DrawTextCentered(
                _title,
                canvasWidth / 2,
                popupY + 42,
                titleColor);

            // Description text
            renderer.DrawTextCentered(
                _description,
                canvasWidth / 2,
                popupY + 88,
                descriptionColor);

            // OK button with outlined style
            renderer.FillRectangle(buttonColor, _okButtonBounds);

            renderer.FillRectangle(
                buttonInsideColor,
                new IntRect(
                    okX + 2,
                    okY + 2,
                    okWidth - 4,
                    okHeight - 4));

            renderer.DrawTextCentered(
                "OK",
                canvasWidth / 2,
                okY + 11,
                okTextColor);
        }

        /// <summary>
        /// Returns true only when the popup is visible and the point falls in the half-open OK
        /// rectangle recorded by the last Render; in that case it also hides the popup.
        /// </summary>
        public static bool HandleClick(int mouseX, int mouseY)
        {
            bool clickedOk =
                mouseX >= _okButtonBounds.X &&
                mouseX < _okButtonBounds.X + _okButtonBounds.Width &&
                mouseY >= _okButtonBounds.Y &&
                mouseY < _okButtonBounds.Y + _okButtonBounds.Height;

            if (!_visible || !clickedOk)
                return false;

            Hide();
            return true;
        }

        public static void Hide()
        {
            _visible = false;
            _title = "";
            _description = "";
            _okButtonBounds = new IntRect();

            // The owner check keeps a popup that has since taken the slot from losing it.
            if (Core.ActiveNotificationOwner == Core.NotificationOwner.PathfindingUnlock)
            {
                Core.ActiveNotificationOwner = Core.NotificationOwner.None;
            }
        }
    }
}
