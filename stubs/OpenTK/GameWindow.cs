// Stand-in for OpenTK 4's OpenTK.Windowing.Desktop.GameWindow, written for this project; not the real
// OpenTK. A GLFW 3.3 window with an OpenGL context, a single-threaded update/render loop and the input
// events the game subscribes to. Everything (constructor, Run, GL calls) must happen on one thread.
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Common.Input;
using OpenTK.Windowing.GraphicsLibraryFramework;

namespace OpenTK.Windowing.Desktop;

public unsafe class GameWindow : IDisposable
{
    // GLFW window pointer -> window object, for the static callbacks (no delegates for the GC to collect).
    private static readonly Dictionary<IntPtr, GameWindow> Windows = new();

    private IntPtr _handle;
    private bool _closeRequested;
    private VSyncMode _vsync = VSyncMode.Off;
    private Vector2i _clientSize;
    // First exception thrown by a handler inside a GLFW callback; rethrown once glfwPollEvents returns.
    private ExceptionDispatchInfo? _pendingException;

    /// <summary>Frames (one update + one render) per second; 0 = unlimited.</summary>
    public double UpdateFrequency { get; set; }
    public Vector2i ClientSize => _clientSize;
    public MouseState MouseState { get; } = new();
    /// <summary>True once Close() was called or the window's close flag is set (e.g. the user closed it).</summary>
    public bool IsExiting => _closeRequested || _handle == IntPtr.Zero || Glfw.glfwWindowShouldClose(_handle) != 0;

    public VSyncMode VSync
    {
        get => _vsync;
        set { Glfw.glfwSwapInterval(value switch { VSyncMode.On => 1, VSyncMode.Adaptive => -1, _ => 0 }); _vsync = value; }
    }

    public event Action<ResizeEventArgs>? Resize;
    public event Action<MouseButtonEventArgs>? MouseDown;
    public event Action<MouseButtonEventArgs>? MouseUp;
    public event Action<MouseMoveEventArgs>? MouseMove;
    public event Action<MouseWheelEventArgs>? MouseWheel;
    public event Action<FocusedChangedEventArgs>? FocusedChanged;
    public event Action<KeyboardKeyEventArgs>? KeyDown;
    public event Action<KeyboardKeyEventArgs>? KeyUp;
    public event Action<TextInputEventArgs>? TextInput;

    public GameWindow(GameWindowSettings gameWindowSettings, NativeWindowSettings nativeWindowSettings)
    {
        var ns = nativeWindowSettings;
        Glfw.EnsureInitialized();
        UpdateFrequency = gameWindowSettings.UpdateFrequency;

        Glfw.glfwDefaultWindowHints();
        Glfw.glfwWindowHint(Glfw.ClientApi, ns.API switch { ContextAPI.OpenGL => Glfw.OpenGLApi, ContextAPI.OpenGLES => Glfw.OpenGLEsApi, _ => 0 });
        Glfw.glfwWindowHint(Glfw.ContextVersionMajor, ns.APIVersion.Major);
        Glfw.glfwWindowHint(Glfw.ContextVersionMinor, ns.APIVersion.Minor);
        Glfw.glfwWindowHint(Glfw.OpenGLProfile, ns.Profile switch { ContextProfile.Core => Glfw.CoreProfile, ContextProfile.Compatability => Glfw.CompatProfile, _ => 0 });
        Glfw.glfwWindowHint(Glfw.ForwardCompat, (ns.Flags & ContextFlags.ForwardCompatible) != 0 ? 1 : 0);
        Glfw.glfwWindowHint(Glfw.DebugContext, (ns.Flags & ContextFlags.Debug) != 0 ? 1 : 0);
        Glfw.glfwWindowHint(Glfw.Visible, 0); // shown below, after position and icon are set
        Glfw.glfwWindowHint(Glfw.Decorated, ns.WindowBorder == WindowBorder.Hidden ? 0 : 1);
        Glfw.glfwWindowHint(Glfw.Resizable, ns.WindowBorder == WindowBorder.Resizable ? 1 : 0);
        Glfw.glfwWindowHint(Glfw.Maximized, ns.WindowState == WindowState.Maximized ? 1 : 0);
        Glfw.glfwWindowHint(Glfw.FocusOnShow, ns.StartFocused ? 1 : 0);

        int width = ns.Size.X, height = ns.Size.Y;
        IntPtr monitor = IntPtr.Zero;
        if (ns.WindowState == WindowState.Fullscreen)
        {
            // Exclusive fullscreen on the primary monitor at its current video mode, as OpenTK does.
            monitor = Glfw.glfwGetPrimaryMonitor();
            GlfwVidMode* mode = monitor != IntPtr.Zero ? Glfw.glfwGetVideoMode(monitor) : null;
            if (mode != null) { width = mode->Width; height = mode->Height; }
        }

        _handle = Glfw.glfwCreateWindow(width, height, ns.Title, monitor, IntPtr.Zero);
        if (_handle == IntPtr.Zero)
            throw new InvalidOperationException($"GLFW could not create a {width}x{height} window with an OpenGL {ns.APIVersion} {ns.Profile} context: {Glfw.LastError()}");
        Windows[_handle] = this;

        Glfw.glfwMakeContextCurrent(_handle);
        GL.LoadBindings(name => Glfw.glfwGetProcAddress(name));

        if (ns.Location is Vector2i location && monitor == IntPtr.Zero)
            Glfw.glfwSetWindowPos(_handle, location.X, location.Y);
        if (ns.Icon != null)
            SetIcon(ns.Icon);
        if (ns.StartVisible)
        {
            Glfw.glfwShowWindow(_handle);
            if (ns.WindowState == WindowState.Minimized) Glfw.glfwIconifyWindow(_handle);
        }

        Glfw.glfwGetWindowSize(_handle, out int w, out int h);
        _clientSize = new Vector2i(w, h);
        Glfw.glfwGetCursorPos(_handle, out double cx, out double cy);
        MouseState.X = (float)cx;
        MouseState.Y = (float)cy;

        Glfw.glfwSetMouseButtonCallback(_handle, &OnMouseButtonCallback);
        Glfw.glfwSetCursorPosCallback(_handle, &OnCursorPosCallback);
        Glfw.glfwSetScrollCallback(_handle, &OnScrollCallback);
        Glfw.glfwSetKeyCallback(_handle, &OnKeyCallback);
        Glfw.glfwSetCharCallback(_handle, &OnCharCallback);
        Glfw.glfwSetWindowFocusCallback(_handle, &OnFocusCallback);
        Glfw.glfwSetWindowSizeCallback(_handle, &OnSizeCallback);
    }

    /// <summary>
    /// Calls OnLoad and OnResize, then loops: poll events, OnUpdateFrame, OnRenderFrame (each with the
    /// seconds since the previous frame), paced to UpdateFrequency when it is above 0, until Close() is
    /// called or the window is closed; then calls OnUnload. An exception from an override or from an
    /// event handler leaves Run() at once (OnUnload is then not called).
    /// </summary>
    public virtual void Run()
    {
        if (_handle == IntPtr.Zero) throw new ObjectDisposedException(nameof(GameWindow));
        Glfw.glfwMakeContextCurrent(_handle);
        OnLoad();
        OnResize(new ResizeEventArgs(_clientSize.X, _clientSize.Y));

        var clock = Stopwatch.StartNew();
        double last = 0;
        while (!IsExiting)
        {
            Glfw.glfwPollEvents();
            RethrowPendingException();
            if (IsExiting) break;

            double now = clock.Elapsed.TotalSeconds, elapsed = now - last;
            double period = UpdateFrequency > 0 ? 1.0 / UpdateFrequency : 0;
            if (elapsed < period)
            {
                // Sleep in 1 ms steps while far from the deadline, then yield; events keep being polled.
                if (period - elapsed > 0.002) Thread.Sleep(1); else Thread.Yield();
                continue;
            }
            last = now;
            OnUpdateFrame(new FrameEventArgs(elapsed));
            if (IsExiting) break;
            OnRenderFrame(new FrameEventArgs(elapsed));
        }
        OnUnload();
    }

    /// <summary>Asks the loop to stop; Run() returns after the current frame and OnUnload.</summary>
    public virtual void Close()
    {
        _closeRequested = true;
        if (_handle != IntPtr.Zero) Glfw.glfwSetWindowShouldClose(_handle, 1);
    }

    public void SwapBuffers() => Glfw.glfwSwapBuffers(_handle);

    protected virtual void OnLoad() { }
    protected virtual void OnUnload() { }
    protected virtual void OnUpdateFrame(FrameEventArgs args) { }
    protected virtual void OnRenderFrame(FrameEventArgs args) { }
    protected virtual void OnResize(ResizeEventArgs e) => Resize?.Invoke(e);

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    // Destroys the window and its context. GLFW itself stays initialised (and libGL loaded), so stray
    // GL calls made later (e.g. from finalizers) hit "no current context" instead of unloaded code.
    protected virtual void Dispose(bool disposing)
    {
        if (_handle == IntPtr.Zero) return;
        Windows.Remove(_handle);
        Glfw.glfwDestroyWindow(_handle);
        _handle = IntPtr.Zero;
    }

    private void SetIcon(WindowIcon icon)
    {
        Image[] images = icon.Images;
        var pins = new GCHandle[images.Length];
        GlfwImage* native = stackalloc GlfwImage[images.Length];
        try
        {
            for (int i = 0; i < images.Length; i++)
            {
                Image img = images[i];
                pins[i] = GCHandle.Alloc(img.Data, GCHandleType.Pinned);
                native[i] = new GlfwImage { Width = img.Width, Height = img.Height, Pixels = (byte*)pins[i].AddrOfPinnedObject() };
            }
            Glfw.glfwSetWindowIcon(_handle, images.Length, native);
        }
        finally
        {
            foreach (GCHandle pin in pins) if (pin.IsAllocated) pin.Free();
        }
    }

    private void RethrowPendingException()
    {
        ExceptionDispatchInfo? pending = _pendingException;
        _pendingException = null;
        pending?.Throw();
    }

    // Runs a handler for the window behind a GLFW callback. Nothing may unwind through native GLFW
    // frames (that aborts the process), so exceptions are stored and rethrown after glfwPollEvents.
    private static void Dispatch<TState>(IntPtr handle, TState state, Action<GameWindow, TState> handler)
    {
        if (!Windows.TryGetValue(handle, out GameWindow? window)) return;
        try { handler(window, state); }
        catch (Exception e) { window._pendingException ??= ExceptionDispatchInfo.Capture(e); }
    }

    [UnmanagedCallersOnly]
    private static void OnMouseButtonCallback(IntPtr handle, int button, int action, int mods) =>
        Dispatch(handle, (button, action, mods), static (w, s) =>
        {
            bool pressed = s.action != 0;
            w.MouseState.SetButton(s.button, pressed);
            var e = new MouseButtonEventArgs((MouseButton)s.button, pressed, (KeyModifiers)s.mods);
            if (pressed) w.MouseDown?.Invoke(e); else w.MouseUp?.Invoke(e);
        });

    [UnmanagedCallersOnly]
    private static void OnCursorPosCallback(IntPtr handle, double x, double y) =>
        Dispatch(handle, (x: (float)x, y: (float)y), static (w, s) =>
        {
            float dx = s.x - w.MouseState.X, dy = s.y - w.MouseState.Y;
            w.MouseState.X = s.x;
            w.MouseState.Y = s.y;
            w.MouseMove?.Invoke(new MouseMoveEventArgs(s.x, s.y, dx, dy));
        });

    [UnmanagedCallersOnly]
    private static void OnScrollCallback(IntPtr handle, double dx, double dy) =>
        Dispatch(handle, new MouseWheelEventArgs((float)dx, (float)dy), static (w, e) => w.MouseWheel?.Invoke(e));

    [UnmanagedCallersOnly]
    private static void OnKeyCallback(IntPtr handle, int key, int scanCode, int action, int mods) =>
        Dispatch(handle, (key, scanCode, action, mods), static (w, s) =>
        {
            var e = new KeyboardKeyEventArgs((Keys)s.key, s.scanCode, (KeyModifiers)s.mods, s.action == 2);
            if (s.action == 0) w.KeyUp?.Invoke(e); else w.KeyDown?.Invoke(e);
        });

    [UnmanagedCallersOnly]
    private static void OnCharCallback(IntPtr handle, uint codepoint) =>
        Dispatch(handle, new TextInputEventArgs((int)codepoint), static (w, e) => w.TextInput?.Invoke(e));

    [UnmanagedCallersOnly]
    private static void OnFocusCallback(IntPtr handle, int focused) =>
        Dispatch(handle, focused != 0, static (w, f) => w.FocusedChanged?.Invoke(new FocusedChangedEventArgs(f)));

    [UnmanagedCallersOnly]
    private static void OnSizeCallback(IntPtr handle, int width, int height) =>
        Dispatch(handle, new ResizeEventArgs(width, height), static (w, e) =>
        {
            w._clientSize = e.Size;
            w.OnResize(e);
        });
}
