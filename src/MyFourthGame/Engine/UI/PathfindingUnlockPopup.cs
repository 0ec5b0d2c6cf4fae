/*
 * Shows a single modal notice with a title, a description line and an OK button, centred on the
 * canvas. Show claims the shared Core notification slot and hides FogModePopup and ZoomPopup, so
 * only one such popup is up at a time. Render lays out and draws the popup on every frame and also
 * stores the OK button rectangle that HandleClick tests against, so a click can only land after at
 * least one Render since Show. Hide clears the text and bounds and gives up the notification slot
 * only if this popup still holds it.
 */
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Main;

namespace MyFourthGame.Engine.UI
{
    public static class PathfindingUnlockPopup
    {
        /// <summary>
        /// Gates both Render and HandleClick; only Show sets it to true and only Hide sets it to
        /// false.
        /// </summary>
        private static bool _visible = false;
        
        /// <summary>
        /// Written by Render on each frame and read by HandleClick. Hide resets it to a zero-size
        /// rectangle, which no point can fall inside, because the check needs X &lt;= mouseX &lt; X
        /// + 0.
        /// </summary>
        private static IntRect _okButtonBounds;
        
        public static bool IsVisible => _visible;

        public static void Show(string title, string description)
        {
            // Ownership is claimed before the other popups are hidden. Hide below releases the
            // slot only when it still reads PathfindingUnlock, so a later owner is not cleared by
            // mistake.
            Core.ActiveNotificationOwner = Core.NotificationOwner.PathfindingUnlock;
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
            
            const int popupMaxWidth = 900;
            const int popupHeight = 180;
            const int borderThickness = 2;
            const int buttonWidth = 120;
            const int buttonHeight = 36;
            const int buttonBottomMargin = 22;

            // The available size depends on the current screen

            int popupWidth = System.Math.Min(popupMaxWidth, canvasWidth - 80);
            // On a 1280x720 canvas the popup is 900 wide, so popupX = 190 and popupY = (720 - 180)
            // / 2 = 270.
            int popupX = (canvasWidth - popupWidth) / 2;
            int popupY = (canvasHeight - popupHeight) / 2;

            int buttonX = popupX + (popupWidth - buttonWidth) / 2;
            // With the numbers above, buttonX = 190 + (900 - 120) / 2 = 580 and buttonY = 270 +
            // 180 - 36 - 22 = 392.
            int buttonY = popupY + popupHeight - buttonHeight - buttonBottomMargin;

            IntRect popupBounds = new IntRect(
                popupX,
                popupY,
                popupWidth,
                popupHeight
            );

            IntRect innerBounds = new IntRect(
                popupX + borderThickness,
                popupY + borderThickness,
                popupWidth - borderThickness * 2,
                popupHeight - borderThickness * 2
            );

            _okButtonBounds = new IntRect(
                buttonX,
                buttonY,
                buttonWidth,
                buttonHeight
            );

            EngineColor borderColor = new EngineColor(80, 150, 255, 255);
            EngineColor popupColor = new EngineColor(12, 18, 28, 235);
            EngineColor buttonColor = new EngineColor(120, 180, 255, 255);
            EngineColor buttonInnerColor = new EngineColor(32, 70, 115, 255);
            EngineColor titleColor = new EngineColor(255, 220, 90, 255);
            EngineColor textColor = new EngineColor(235, 240, 250, 255);
            EngineColor buttonTextColor = new EngineColor(255, 255, 255, 255);

            // The border colour fills the whole popup first and the inner fill is drawn over it,
            // which leaves a 2-pixel frame. Swapping the two calls would hide the body.
            renderer.FillRectangle(borderColor, popupBounds);

            renderer.FillRectangle(popupColor, innerBounds);

            renderer.DrawTextCentered(
                _title,
                canvasWidth / 2,
                popupY + 42,
                titleColor
            );

            renderer.DrawTextCentered(
                _description,
                canvasWidth / 2,
                popupY + 88,
                textColor
            );

            renderer.FillRectangle(buttonColor, _okButtonBounds);

            renderer.FillRectangle(
                buttonInnerColor,
                new IntRect(
                    buttonX + borderThickness,
                    buttonY + borderThickness,
                    buttonWidth - borderThickness * 2,
                    buttonHeight - borderThickness * 2
                )
            );

            renderer.DrawTextCentered(
                "OK",
                canvasWidth / 2,
                buttonY + 11,
                buttonTextColor
            );
        }
        
        /// <summary>
        /// Returns true only when the click hit OK while the popup is visible, and the popup is
        /// closed in that case. Callers can use the result to stop the click from reaching anything
        /// else.
        /// </summary>
        public static bool HandleClick(int mouseX, int mouseY)
        {
            bool mouseOverOkButton =
                mouseX >= _okButtonBounds.X &&
                mouseX < _okButtonBounds.X + _okButtonBounds.Width &&
                mouseY >= _okButtonBounds.Y &&
                mouseY < _okButtonBounds.Y + _okButtonBounds.Height;

            if (_visible && mouseOverOkButton)
            {
                Hide();
                return true;
            }

            return false;
        }

        public static void Hide()
        {
            _visible = false;
            
            _title = "";
            _description = "";

            _okButtonBounds = new IntRect();
            if (Core.ActiveNotificationOwner == Core.NotificationOwner.PathfindingUnlock)
                Core.ActiveNotificationOwner = Core.NotificationOwner.None;
        }

        private static string _title = "";
        private static string _description = "";
    }
}
