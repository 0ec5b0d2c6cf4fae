// Stand-in for OpenTK 4's OpenTK.Windowing.GraphicsLibraryFramework (MouseButton, Keys, KeyModifiers,
// MouseState) plus the internal P/Invoke declarations for Debian's GLFW 3.3; written for this project,
// not the real OpenTK. Key and button values are GLFW's public constants.
using System.Runtime.InteropServices;

namespace OpenTK.Windowing.GraphicsLibraryFramework
{
    /// <summary>
    /// The numeric values match GLFW's button numbers, but OpenTK's extra names Button1, Button2,
    /// Button3 and Last are absent here; those first three buttons arrive only as Left, Right and
    /// Middle.
    /// </summary>
    public enum MouseButton { Left = 0, Right = 1, Middle = 2, Button4 = 3, Button5 = 4, Button6 = 5, Button7 = 6, Button8 = 7 }

    [Flags]
    public enum KeyModifiers { Shift = 0x1, Control = 0x2, Alt = 0x4, Super = 0x8, CapsLock = 0x10, NumLock = 0x20 }

    public enum Keys
    {
        Unknown = -1, Space = 32, Apostrophe = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        D0 = 48, D1, D2, D3, D4, D5, D6, D7, D8, D9, Semicolon = 59, Equal = 61,
        A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, GraveAccent = 96,
        Escape = 256, Enter, Tab, Backspace, Insert, Delete, Right, Left, Down, Up, PageUp, PageDown, Home, End,
        CapsLock = 280, ScrollLock, NumLock, PrintScreen, Pause,
        F1 = 290, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15, F16, F17, F18, F19, F20, F21, F22, F23, F24, F25,
        KeyPad0 = 320, KeyPad1, KeyPad2, KeyPad3, KeyPad4, KeyPad5, KeyPad6, KeyPad7, KeyPad8, KeyPad9,
        KeyPadDecimal = 330, KeyPadDivide, KeyPadMultiply, KeyPadSubtract, KeyPadAdd, KeyPadEnter, KeyPadEqual,
        LeftShift = 340, LeftControl, LeftAlt, LeftSuper, RightShift, RightControl, RightAlt, RightSuper, Menu,
    }

    /// <summary>Cursor position (client coordinates, pixels) and held buttons, updated by the window's callbacks.</summary>
    public sealed class MouseState
    {
        /// <summary>
        /// Unlike OpenTK's MouseState, which also keeps the previous frame's position and buttons,
        /// a position delta and scroll values, this one holds only the current cursor position and
        /// eight held-button flags.
        /// </summary>
        private readonly bool[] _buttons = new bool[8];
        public float X { get; internal set; }
        public float Y { get; internal set; }
        public bool IsButtonDown(MouseButton button) => _buttons[(int)button];
        internal void SetButton(int button, bool down) { if ((uint)button < 8) _buttons[button] = down; }
    }
}

namespace OpenTK.Windowing.Desktop
{
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct GlfwImage { public int Width, Height; public byte* Pixels; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct GlfwVidMode { public int Width, Height, RedBits, GreenBits, BlueBits, RefreshRate; }

    internal static unsafe class Glfw
    {
        private const string Lib = "libglfw.so.3";

        public const int Focused = 0x20001, Resizable = 0x20003, Visible = 0x20004, Decorated = 0x20005,
            Maximized = 0x20008, FocusOnShow = 0x2000C, ClientApi = 0x22001, ContextVersionMajor = 0x22002,
            ContextVersionMinor = 0x22003, ForwardCompat = 0x22006, DebugContext = 0x22007, OpenGLProfile = 0x22008,
            OpenGLApi = 0x30001, OpenGLEsApi = 0x30002, CoreProfile = 0x32001, CompatProfile = 0x32002;

        [DllImport(Lib)] public static extern int glfwInit();
        [DllImport(Lib)] public static extern int glfwGetError(out IntPtr description);
        [DllImport(Lib)] public static extern void glfwDefaultWindowHints();
        [DllImport(Lib)] public static extern void glfwWindowHint(int hint, int value);
        [DllImport(Lib)] public static extern IntPtr glfwCreateWindow(int width, int height,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string title, IntPtr monitor, IntPtr share);
        [DllImport(Lib)] public static extern void glfwDestroyWindow(IntPtr window);
        [DllImport(Lib)] public static extern void glfwMakeContextCurrent(IntPtr window);
        [DllImport(Lib)] public static extern IntPtr glfwGetProcAddress([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
        [DllImport(Lib)] public static extern void glfwSwapBuffers(IntPtr window);
        [DllImport(Lib)] public static extern void glfwSwapInterval(int interval);
        [DllImport(Lib)] public static extern void glfwPollEvents();
        [DllImport(Lib)] public static extern int glfwWindowShouldClose(IntPtr window);
        [DllImport(Lib)] public static extern void glfwSetWindowShouldClose(IntPtr window, int value);
        [DllImport(Lib)] public static extern void glfwGetWindowSize(IntPtr window, out int width, out int height);
        [DllImport(Lib)] public static extern void glfwSetWindowPos(IntPtr window, int x, int y);
        [DllImport(Lib)] public static extern void glfwShowWindow(IntPtr window);
        [DllImport(Lib)] public static extern void glfwFocusWindow(IntPtr window);
        [DllImport(Lib)] public static extern void glfwIconifyWindow(IntPtr window);
        [DllImport(Lib)] public static extern void glfwSetWindowIcon(IntPtr window, int count, GlfwImage* images);
        [DllImport(Lib)] public static extern void glfwGetCursorPos(IntPtr window, out double x, out double y);
        [DllImport(Lib)] public static extern IntPtr* glfwGetMonitors(out int count);
        [DllImport(Lib)] public static extern IntPtr glfwGetPrimaryMonitor();
        [DllImport(Lib)] public static extern GlfwVidMode* glfwGetVideoMode(IntPtr monitor);
        [DllImport(Lib)] public static extern void glfwGetMonitorPos(IntPtr monitor, out int x, out int y);

        [DllImport(Lib)] public static extern IntPtr glfwSetMouseButtonCallback(IntPtr w, delegate* unmanaged<IntPtr, int, int, int, void> cb);
        [DllImport(Lib)] public static extern IntPtr glfwSetCursorPosCallback(IntPtr w, delegate* unmanaged<IntPtr, double, double, void> cb);
        [DllImport(Lib)] public static extern IntPtr glfwSetScrollCallback(IntPtr w, delegate* unmanaged<IntPtr, double, double, void> cb);
        [DllImport(Lib)] public static extern IntPtr glfwSetKeyCallback(IntPtr w, delegate* unmanaged<IntPtr, int, int, int, int, void> cb);
        [DllImport(Lib)] public static extern IntPtr glfwSetCharCallback(IntPtr w, delegate* unmanaged<IntPtr, uint, void> cb);
        [DllImport(Lib)] public static extern IntPtr glfwSetWindowFocusCallback(IntPtr w, delegate* unmanaged<IntPtr, int, void> cb);
        [DllImport(Lib)] public static extern IntPtr glfwSetWindowSizeCallback(IntPtr w, delegate* unmanaged<IntPtr, int, int, void> cb);

        private static bool _initialized;

        /// <summary>Initialises GLFW once (lazily, on first use); throws with GLFW's error text on failure.</summary>
        public static void EnsureInitialized()
        {
            if (_initialized) return;
            if (glfwInit() == 0) throw new InvalidOperationException("glfwInit failed: " + LastError());
            _initialized = true;
        }

        public static string LastError()
        {
            int code = glfwGetError(out IntPtr description);
            return code == 0 ? "no GLFW error reported" : $"0x{code:X} {Marshal.PtrToStringUTF8(description)}";
        }
    }
}
