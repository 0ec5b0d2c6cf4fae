/*
 * Shows one message box over a dimmed screen until the user dismisses it. Show stores the title
 * and text and sets the visible flag. Update takes the canvas size and checks Enter, keypad Enter
 * and Space first, then a left click inside the OK rectangle; either one calls Hide, which clears
 * the state. Render draws the overlay, an optional title, the text split on '\n', and the button.
 * Update and Render each compute the button position from the canvas size with the same formula,
 * so both must change together.
 */
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Main;

namespace MyFourthGame.Engine.UI
{
    public static class EngineModalPopup
    {
        private static string _title = "";
        private static string _text = "";

        private static bool _visible = false;

        private static readonly EngineColor PanelColor = new EngineColor(40, 40, 40, 220);
        private static readonly EngineColor TextColor = new EngineColor(255, 255, 255, 255);

        private static int _okX, _okY;
        private const int OK_BUTTON_WIDTH = 120;
        private const int OK_BUTTON_HEIGHT = 40;

        public static bool IsVisible => _visible;

        public static void Show(string message)
        {
            // The empty title makes Render skip the title line, so the text starts where the title
            // would be.
            _title = "";
            _text = message;
            _visible = true;
            InputManager.ResetAll();
        }

        public static void Show(string title, string description)
        {
            _title = title;
            _text = description;
            _visible = true;
            InputManager.ResetAll();
        }

        public static void Update(int canvasWidth, int canvasHeight)
        {
            if (!_visible)
                return;

            if (InputManager.WasKeyJustPressed(KeyCode.Enter) ||
                InputManager.WasKeyJustPressed(KeyCode.KeypadEnter) ||
                InputManager.WasKeyJustPressed(KeyCode.Space))
            {
                Hide();
                return;
            }

            // On a 1280 x 720 canvas the button sits at (580, 460); 60 is half its 120 width, so
            // it is centered, and clicks from x 580 to 699 and y 460 to 499 close the box.
            _okX = canvasWidth / 2 - 60;
            _okY = canvasHeight / 2 + 100;

            if (!InputManager.WasMouseJustPressed(MouseButton.Left))
                return;

            // Mouse coordinates are truncated to ints before the half-open bounds test.
            int mx = (int)InputManager.MousePosition.X;
            int my = (int)InputManager.MousePosition.Y;

            if (mx >= _okX && mx < _okX + OK_BUTTON_WIDTH &&
                my >= _okY && my < _okY + OK_BUTTON_HEIGHT)
            {
                Hide();
            }
        }

        public static void Render(IRenderer renderer, int canvasWidth, int canvasHeight)
        {
            if (!_visible) return;

            renderer.FillRectangle(
                new EngineColor(0, 0, 0, 180),
                new IntRect(0, 0, canvasWidth, canvasHeight));

            int centerX = canvasWidth / 2;
            // Content starts 80 pixels above center. With a title, the text begins 44 pixels
            // lower: the title is at y 280 and the text at 324 on a 720-high canvas.
            int startY = canvasHeight / 2 - 80;
            int lineHeight = 22;
            int y = startY;

            // Draw title
            if (!string.IsNullOrWhiteSpace(_title))
            {
                renderer.DrawTextCentered(_title, centerX, y, TextColor);
                y += lineHeight * 2; // extra spacing after title
            }

            // Draw description lines
            var lines = _text.Split('\n');
            foreach (var line in lines)
            {
                renderer.DrawTextCentered(line, centerX, y, TextColor);
                y += lineHeight;
            }

            // OK button
            _okX = canvasWidth / 2 - 60;
            _okY = canvasHeight / 2 + 100;

            renderer.FillRectangle(PanelColor,
                new IntRect(_okX, _okY, OK_BUTTON_WIDTH, OK_BUTTON_HEIGHT));

            // (60, 20) is the center of the 120 x 40 button.
            renderer.DrawTextCentered("OK", _okX + 60, _okY + 20, TextColor);
        }

        public static void Hide()
        {
            _visible = false;
            _title = "";
            _text = "";
        }
    }
}
