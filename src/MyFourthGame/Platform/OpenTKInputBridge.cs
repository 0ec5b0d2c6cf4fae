/*
 * Feeds the window's keyboard, typed text and wheel into InputManager. The host handles mouse
 * buttons and movement itself; everything else reaches the engine only through here. OpenTK key
 * names that differ from the engine's are mapped explicitly, the rest by name, and keys the
 * engine does not know become KeyCode.None.
 */
using MyFourthGame.Engine.Input;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.GraphicsLibraryFramework;

namespace MyFourthGame.Platform
{
    public static class OpenTKInputBridge
    {
        public static void Attach(OpenTKWindowHost host)
        {
            host.KeyDown += e => InputManager.OnKeyDown(ToKeyCode(e.Key));
            host.KeyUp += e => InputManager.OnKeyUp(ToKeyCode(e.Key));
            host.TextInput += OnTextInput;
            host.MouseWheel += e => InputManager.OnMouseWheel((int)MathF.Round(e.OffsetY));
        }

        public static KeyCode ToKeyCode(Keys key)
        {
            switch (key)
            {
                case Keys.LeftControl: return KeyCode.LeftCtrl;
                case Keys.RightControl: return KeyCode.RightCtrl;
                case Keys.KeyPadEnter: return KeyCode.KeypadEnter;
                case Keys.Unknown: return KeyCode.None;
            }

            return Enum.TryParse(key.ToString(), out KeyCode keyCode) ? keyCode : KeyCode.None;
        }

        private static void OnTextInput(TextInputEventArgs e)
        {
            foreach (char character in e.AsString)
            {
                InputManager.OnTextInput(character);
            }
        }
    }
}
