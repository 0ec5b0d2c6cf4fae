// Stand-in for OpenTK 4's windowing types: OpenTK.Windowing.Common (enums, event args),
// OpenTK.Windowing.Common.Input (Image, WindowIcon) and the settings/monitor classes of
// OpenTK.Windowing.Desktop; written for this project, not the real OpenTK.
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Common.Input;
using OpenTK.Windowing.GraphicsLibraryFramework;

namespace OpenTK.Windowing.Common
{
    public enum VSyncMode { Off, On, Adaptive }
    public enum WindowState { Normal, Minimized, Maximized, Fullscreen }
    public enum WindowBorder { Resizable, Fixed, Hidden }
    [Flags] public enum ContextFlags { Default = 0, Debug = 1, ForwardCompatible = 2 }
    public enum ContextAPI { NoAPI, OpenGLES, OpenGL }
    public enum ContextProfile { Any, Compatability, Core }

    /// <summary>Time is the seconds elapsed since the previous frame.</summary>
    public readonly struct FrameEventArgs(double time) { public double Time { get; } = time; }

    public readonly struct ResizeEventArgs(int width, int height)
    {
        public int Width { get; } = width;
        public int Height { get; } = height;
        public Vector2i Size => new(Width, Height);
    }

    public readonly struct MouseButtonEventArgs(MouseButton button, bool isPressed, KeyModifiers modifiers)
    {
        public MouseButton Button { get; } = button;
        public bool IsPressed { get; } = isPressed;
        public KeyModifiers Modifiers { get; } = modifiers;
    }

    public readonly struct MouseMoveEventArgs(float x, float y, float deltaX, float deltaY)
    {
        public float X { get; } = x;
        public float Y { get; } = y;
        public float DeltaX { get; } = deltaX;
        public float DeltaY { get; } = deltaY;
    }

    public readonly struct MouseWheelEventArgs(float offsetX, float offsetY)
    {
        public float OffsetX { get; } = offsetX;
        public float OffsetY { get; } = offsetY;
    }

    public readonly struct FocusedChangedEventArgs(bool isFocused) { public bool IsFocused { get; } = isFocused; }

    /// <summary>
    /// OpenTK's version also has a Command property for the Super modifier; here that state is
    /// reachable only by testing Modifiers for KeyModifiers.Super.
    /// </summary>
    public readonly struct KeyboardKeyEventArgs(Keys key, int scanCode, KeyModifiers modifiers, bool isRepeat)
    {
        public Keys Key { get; } = key;
        public int ScanCode { get; } = scanCode;
        public KeyModifiers Modifiers { get; } = modifiers;
        public bool IsRepeat { get; } = isRepeat;
        public bool Shift => (Modifiers & KeyModifiers.Shift) != 0;
        public bool Control => (Modifiers & KeyModifiers.Control) != 0;
        public bool Alt => (Modifiers & KeyModifiers.Alt) != 0;
    }

    /// <summary>Unicode is the code point typed; AsString is it as a string ("" if not a valid scalar).</summary>
    public readonly struct TextInputEventArgs(int unicode)
    {
        public int Unicode { get; } = unicode;
        /// <summary>
        /// OpenTK hands the value straight to char.ConvertFromUtf32, which throws for a surrogate
        /// or out-of-range code point; this stub returns an empty string instead, so such input is
        /// silently dropped rather than raising an exception.
        /// </summary>
        public string AsString => System.Text.Rune.IsValid(Unicode) ? char.ConvertFromUtf32(Unicode) : "";
    }
}

namespace OpenTK.Windowing.Common.Input
{
    /// <summary>RGBA, 8 bits per channel, rows top to bottom, Width * Height * 4 bytes.</summary>
    public sealed class Image(int width, int height, byte[] data)
    {
        public int Width { get; } = width;
        public int Height { get; } = height;
        public byte[] Data { get; } = data;
    }

    public sealed class WindowIcon(params Image[] images) { public Image[] Images { get; } = images; }
}

namespace OpenTK.Windowing.Desktop
{
    public sealed class GameWindowSettings
    {
        /// <summary>Frames (update + render) per second; 0 means as fast as possible.</summary>
        public double UpdateFrequency { get; set; }
        public static GameWindowSettings Default => new();
    }

    public sealed class NativeWindowSettings
    {
        public string Title { get; set; } = "OpenTK Window";
        public Vector2i Size { get; set; } = new(640, 360);
        public Vector2i? Location { get; set; }
        public WindowState WindowState { get; set; } = WindowState.Normal;
        public WindowBorder WindowBorder { get; set; } = WindowBorder.Resizable;
        public bool StartVisible { get; set; } = true;
        public bool StartFocused { get; set; } = true;
        public ContextFlags Flags { get; set; } = ContextFlags.Default;
        public ContextAPI API { get; set; } = ContextAPI.OpenGL;
        public ContextProfile Profile { get; set; } = ContextProfile.Core;
        public Version APIVersion { get; set; } = new(3, 3);
        public WindowIcon? Icon { get; set; }
        public static NativeWindowSettings Default => new();
    }

    /// <summary>ClientArea is the monitor's rectangle in screen coordinates (position + current video
    /// mode).</summary>
    public sealed class MonitorInfo(Box2i clientArea)
    {
        public Box2i ClientArea { get; } = clientArea;
    }

    public static unsafe class Monitors
    {
        /// <summary>Lists connected monitors, primary first. Initialises GLFW if needed.</summary>
        public static List<MonitorInfo> GetMonitors()
        {
            Glfw.EnsureInitialized();
            var result = new List<MonitorInfo>();
            IntPtr* monitors = Glfw.glfwGetMonitors(out int count);
            for (int i = 0; i < count; i++)
            {
                IntPtr m = monitors[i];
                Glfw.glfwGetMonitorPos(m, out int x, out int y);
                GlfwVidMode* mode = Glfw.glfwGetVideoMode(m);
                int w = mode != null ? mode->Width : 0, h = mode != null ? mode->Height : 0;
                result.Add(new MonitorInfo(new Box2i(x, y, x + w, y + h)));
            }
            return result;
        }
    }
}
