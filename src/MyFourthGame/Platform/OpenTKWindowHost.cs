/*
 * Hosts the game in an OpenTK window with an OpenGL 4.5 core context. It builds the window from
 * display settings, then on load sets the icon and loads the sprites and renderer before handing
 * each loop step to Core. Each update tick advances the engine unless a modal popup or a new-game
 * request takes over. Each render tick starts an input frame, draws through Core.Render and swaps
 * buffers. Mouse events are turned into engine buttons for InputManager and then drive dragging,
 * and the wheel zooms around the screen centre. Optional timing counters are summed across
 * callbacks and printed as per-call averages about once a second.
 */
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Common.Input;
using OpenTK.Windowing.Desktop;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using OpenTK.Windowing.GraphicsLibraryFramework;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.Audio;
using MyFourthGame.Engine.Rendering.OpenGL;
using MyFourthGame.Engine.Input;
using MyFourthGame.Game.CollisionSystem;
using MyFourthGame.Game.GameObjects;
using MyFourthGame.Engine.Simulation;
using System.Diagnostics;
using MyFourthGame.Engine.Configuration;
using MyFourthGame.Engine.UI;
using MyFourthGame.Game.GameSystems;
using System.IO;
using MyFourthGame.Engine.Cameras;
using Vector3 = MyFourthGame.Engine.Math.Vector3;
using MouseButton = MyFourthGame.Engine.Input.MouseButton;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace MyFourthGame.Platform
{
    /// <summary>
    /// Host-only OpenGL/OpenTK interop layer.
    ///
    /// This class owns native window/input/context types and forwards normalized input into the platform-agnostic engine.
    /// </summary>
    public sealed class OpenTKWindowHost : GameWindow
    {
        private int _focusReturnMouseGraceFrames;
        private int _tempFocusDebugFramesRemaining;
        private Vector3 _tempCameraPositionBeforeFocusLoss;
        /// <summary>
        /// Stopwatch tick totals and call counts, summed only while
        /// Core.TempDebugInstrumentationEnabledForSharedSystems is set and cleared after each
        /// report.
        /// </summary>
        private long _tempHostUpdateTicks;
        private long _tempHostEngineTickTicks;
        private long _tempHostRenderCallbackTicks;
        private long _tempHostInputTicks;
        private long _tempHostCoreRenderTicks;
        private long _tempHostSwapTicks;
        private long _tempHostRenderIntervalTicks;
        /// <summary>
        /// Timestamp of the previous render start; while it is zero, no render interval is added.
        /// </summary>
        private long _tempHostLastRenderStart;
        private int _tempHostUpdateCalls;
        private int _tempHostEngineTickCalls;
        private int _tempHostRenderCalls;
        /// <summary>
        /// Times the one-second report window and is restarted after every report.
        /// </summary>
        private readonly Stopwatch _tempHostDebugReportStopwatch = Stopwatch.StartNew();

        /// <summary>
        /// The update frequency starts at 60 here and is changed to 0 in OnLoad.
        /// </summary>
        public OpenTKWindowHost()
            : base(new GameWindowSettings()
            {
                UpdateFrequency = 60
            }, CreateNativeWindowSettings())
        {
        }

        /// <summary>
        /// Yields one of three startup shapes. Windowed uses the logical size with a fixed border.
        /// Exclusive fullscreen uses WindowState.Fullscreen with a hidden border. Borderless is a
        /// normal-state, hidden-border window covering the first monitor's client area. If no
        /// monitor is reported, borderless keeps the logical size and the default location.
        /// </summary>
        private static NativeWindowSettings CreateNativeWindowSettings()
        {
            bool startFullscreen = Settings.Current.Display.StartFullscreen;
            FullscreenMode fullscreenMode = Settings.Current.Display.FullscreenMode;
            bool borderlessStartup = startFullscreen && fullscreenMode == FullscreenMode.Borderless;
            int logicalWidth = Settings.Current.Display.LogicalWidth;
            int logicalHeight = Settings.Current.Display.LogicalHeight;

            Vector2i size = new Vector2i(logicalWidth, logicalHeight);
            Vector2i? location = null;
            if (borderlessStartup)
            {
                var monitors = Monitors.GetMonitors();
                if (monitors.Count > 0)
                {
                    MonitorInfo monitor = monitors[0];
                    size = monitor.ClientArea.Size;
                    location = monitor.ClientArea.Min;
                }
            }

            NativeWindowSettings settings = new NativeWindowSettings
            {
                Title = "MyFourthGame - OpenGL",
                Size = size,
                WindowState = startFullscreen && !borderlessStartup ? WindowState.Fullscreen : WindowState.Normal,
                WindowBorder = startFullscreen ? WindowBorder.Hidden : WindowBorder.Fixed,
                StartVisible = true,
                StartFocused = true,
                Flags = ContextFlags.ForwardCompatible | ContextFlags.Debug,
                API = OpenTK.Windowing.Common.ContextAPI.OpenGL,
                Profile = OpenTK.Windowing.Common.ContextProfile.Core,
                APIVersion = new Version(4, 5),
                Icon = LoadWindowIcon()
            };

            if (location.HasValue)
            {
                settings.Location = location.Value;
            }

            return settings;
        }

        /// <summary>
        /// Reads the icon from a sprite under the output folder's Resources directory; a missing or
        /// unreadable file throws here, while the window settings are being built.
        /// </summary>
        private static WindowIcon LoadWindowIcon()
        {
            string spritePath = Path.Combine(AppContext.BaseDirectory, "Resources", "Media", "Sprites", "redfaceunit.png");
            using Bitmap source = new Bitmap(spritePath);
            using Bitmap normalized = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
            // Redrawing into a 32bpp ARGB bitmap normalizes any source pixel format, so every
            // pixel is then 4 bytes stored as B, G, R, A in memory.
            using (Graphics graphics = Graphics.FromImage(normalized))
            {
                graphics.DrawImage(source, 0, 0, source.Width, source.Height);
            }

            Rectangle rectangle = new Rectangle(0, 0, normalized.Width, normalized.Height);
            BitmapData data = normalized.LockBits(rectangle, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Stride can exceed width * 4 because of row padding, so rows are addressed by
                // stride while the output is packed at exactly width * 4 bytes per row.
                int stride = Math.Abs(data.Stride);
                byte[] bgra = new byte[stride * normalized.Height];
                byte[] rgba = new byte[normalized.Width * normalized.Height * 4];
                Marshal.Copy(data.Scan0, bgra, 0, bgra.Length);

                for (int y = 0; y < normalized.Height; y++)
                {
                    // The sign of Stride picks the row order: non-negative reads row y at y *
                    // stride, negative reads from the mirrored row index.
                    int sourceRow = data.Stride >= 0 ? y * stride : (normalized.Height - 1 - y) * stride;
                    int dstRow = y * normalized.Width * 4;
                    for (int x = 0; x < normalized.Width; x++)
                    {
                        int src = sourceRow + x * 4;
                        int dst = dstRow + x * 4;
                        // Swaps blue and red: source bytes B, G, R, A become R, G, B, A, the order
                        // OpenTK's Image takes.
                        rgba[dst] = bgra[src + 2];
                        rgba[dst + 1] = bgra[src + 1];
                        rgba[dst + 2] = bgra[src + 0];
                        rgba[dst + 3] = bgra[src + 3];
                    }
                }

                OpenTK.Windowing.Common.Input.Image icon = new OpenTK.Windowing.Common.Input.Image(normalized.Width, normalized.Height, rgba);
                return new WindowIcon(icon);
            }
            finally
            {
                // Unlocking in finally releases the bits even if conversion throws; the icon keeps
                // its own rgba array.
                normalized.UnlockBits(data);
            }
        }

        protected override void OnResize(ResizeEventArgs e)
        {
        }

        protected override void OnLoad()
        {
            base.OnLoad();
            // A rate of 0 removes the update cap, and with VSync off below, update and render
            // callbacks run as fast as the loop allows.
            UpdateFrequency = 0;
            OpenTKInputBridge.Attach(this);
            MouseDown += OnMouseDownHandler;
            MouseUp += OnMouseUpHandler;
            MouseMove += OnMouseMoveHandler;
            MouseWheel += OnMouseWheelHandler;
            FocusedChanged += OnWindowFocusedChangedHandler;

            // With LEQUAL, a fragment at equal depth passes the test and overwrites what is
            // already drawn.
            GL.ClearColor(0.05f, 0.05f, 0.08f, 1.0f);
            GL.Enable(EnableCap.DepthTest);
            GL.DepthFunc(DepthFunction.Lequal);
            VSync = VSyncMode.Off;

            // Order matters: the sprites, including TerrainChunkRenderer.TerrainSprites, must be
            // loaded before BuildTerrainAtlas reads them. The renderer is published to
            // Core.Renderer only after InitializeGL.
            Core.InitTime();
            SpriteLoader.LoadAllSpritesFromDisk();
            TerrainChunkRenderer.LoadTerrainSprites();
            Camera camera = Core.Camera;

            OpenGLRenderer renderer = new OpenGLRenderer(ClientSize.X, ClientSize.Y, camera);
            renderer.InitializeGL();
            renderer.BuildTerrainAtlas(TerrainChunkRenderer.TerrainSprites, 16);
            Core.Renderer = renderer;
            renderer.UseTerrainInstancing = true;
        }

        /// <summary>
        /// Each early return skips the rest of the tick. A visible modal popup gets the only
        /// update, and a new-game request replaces the engine tick. Update timing is recorded only
        /// when the method reaches its end.
        /// </summary>
        protected override void OnUpdateFrame(FrameEventArgs args)
        {
            long updateStart = Core.TempDebugInstrumentationEnabledForSharedSystems ? Stopwatch.GetTimestamp() : 0L;
            base.OnUpdateFrame(args);

            if (Core.RequestExit)
            {
                Close();
                return;
            }

            // A zero client size falls back to the engine's stored viewport size.
            int w = ClientSize.X > 0 ? ClientSize.X : Core.ViewportWidth;
            int h = ClientSize.Y > 0 ? ClientSize.Y : Core.ViewportHeight;

            if (EngineModalPopup.IsVisible)
            {
                EngineModalPopup.Update(w, h);
                return;
            }

            // The pause menu updates on every tick that gets past the popup, paused or not.
            PauseMenuSystem.Update();

            if (Core.NewGameRequested)
            {
                Core.StartNewGame();
                return;
            }

            if (!Core.IsPaused)
            {
                int mouseX = (int)MouseState.X;
                int mouseY = (int)MouseState.Y;
                // A cursor outside the client area is replaced by the screen centre; in a 1280 x
                // 720 window, (-5, 300) becomes (640, 360).
                if (mouseX < 0 || mouseY < 0 || mouseX >= w || mouseY >= h)
                {
                    mouseX = w / 2;
                    mouseY = h / 2;
                }
                long engineTickStart = Core.TempDebugInstrumentationEnabledForSharedSystems ? Stopwatch.GetTimestamp() : 0L;
                Core.EngineTick(new Size(w, h), new IntPoint(mouseX, mouseY), InputManager.IsMouseOverMinimap);
                if (Core.TempDebugInstrumentationEnabledForSharedSystems)
                {
                    _tempHostEngineTickTicks += Stopwatch.GetTimestamp() - engineTickStart;
                    _tempHostEngineTickCalls++;
                }
            }

            if (IsExiting)
            {
                return;
            }

            if (Core.TempDebugInstrumentationEnabledForSharedSystems)
            {
                _tempHostUpdateTicks += Stopwatch.GetTimestamp() - updateStart;
                _tempHostUpdateCalls++;
            }
        }

        /// <summary>
        /// Each frame begins an input frame, draws through Core.Render at the current client size,
        /// then swaps buffers. The render interval is the time from one render start to the next.
        /// </summary>
        protected override void OnRenderFrame(FrameEventArgs args)
        {
            long renderStart = Core.TempDebugInstrumentationEnabledForSharedSystems ? Stopwatch.GetTimestamp() : 0L;
            if (Core.TempDebugInstrumentationEnabledForSharedSystems && _tempHostLastRenderStart != 0L)
            {
                _tempHostRenderIntervalTicks += renderStart - _tempHostLastRenderStart;
            }
            if (Core.TempDebugInstrumentationEnabledForSharedSystems)
            {
                _tempHostLastRenderStart = renderStart;
            }
            base.OnRenderFrame(args);
            long inputStart = Core.TempDebugInstrumentationEnabledForSharedSystems ? Stopwatch.GetTimestamp() : 0L;
            // InputManager.BeginFrame runs once per rendered frame, not once per update tick.
            InputManager.BeginFrame();
            if (Core.TempDebugInstrumentationEnabledForSharedSystems)
            {
                _tempHostInputTicks += Stopwatch.GetTimestamp() - inputStart;
            }

            long coreRenderStart = Core.TempDebugInstrumentationEnabledForSharedSystems ? Stopwatch.GetTimestamp() : 0L;
            Core.Render(Core.Renderer, new Size(ClientSize.X, ClientSize.Y));
            if (Core.TempDebugInstrumentationEnabledForSharedSystems)
            {
                _tempHostCoreRenderTicks += Stopwatch.GetTimestamp() - coreRenderStart;
            }

            long swapStart = Core.TempDebugInstrumentationEnabledForSharedSystems ? Stopwatch.GetTimestamp() : 0L;
            SwapBuffers();
            if (Core.TempDebugInstrumentationEnabledForSharedSystems)
            {
                _tempHostSwapTicks += Stopwatch.GetTimestamp() - swapStart;
                _tempHostRenderCallbackTicks += Stopwatch.GetTimestamp() - renderStart;
                _tempHostRenderCalls++;
                ReportTempHostInstrumentation();
            }
        }

        /// <summary>
        /// Prints at most once per second. Each figure is total ticks times milliseconds per tick,
        /// divided by its call count, with zero counts replaced by 1. Overheads are callback time
        /// minus the measured parts, floored at 0. For example, a 4 ms render callback with 1 ms
        /// input, 2 ms core render and 0.5 ms swap reports 0.5 ms overhead.
        /// </summary>
        private void ReportTempHostInstrumentation()
        {
            if (!Core.TempDebugInstrumentationEnabledForSharedSystems || _tempHostDebugReportStopwatch.Elapsed.TotalSeconds < 1.0d)
            {
                return;
            }

            double msPerTick = 1000.0d / Stopwatch.Frequency;
            double updateCalls = _tempHostUpdateCalls > 0 ? _tempHostUpdateCalls : 1;
            double engineTickCalls = _tempHostEngineTickCalls > 0 ? _tempHostEngineTickCalls : 1;
            double renderCalls = _tempHostRenderCalls > 0 ? _tempHostRenderCalls : 1;
            double updateMs = _tempHostUpdateTicks * msPerTick / updateCalls;
            double engineTickMs = _tempHostEngineTickTicks * msPerTick / engineTickCalls;
            double updateHostMs = Math.Max(0.0d, updateMs - engineTickMs);
            double renderMs = _tempHostRenderCallbackTicks * msPerTick / renderCalls;
            double inputMs = _tempHostInputTicks * msPerTick / renderCalls;
            double coreRenderMs = _tempHostCoreRenderTicks * msPerTick / renderCalls;
            double swapMs = _tempHostSwapTicks * msPerTick / renderCalls;
            double renderHostMs = Math.Max(0.0d, renderMs - inputMs - coreRenderMs - swapMs);
            // Intervals are averaged over one fewer than the render count, with at least 1 as
            // divisor.
            double renderIntervalMs = _tempHostRenderIntervalTicks * msPerTick / Math.Max(1, _tempHostRenderCalls - 1);
            double outsideRenderCallbackMs = Math.Max(0.0d, renderIntervalMs - renderMs);

            Console.WriteLine(
                $"// HOST FRAME AVG; RenderInterval={renderIntervalMs:F4}ms; RenderCallback={renderMs:F4}ms; CoreRender={coreRenderMs:F4}ms; Swap={swapMs:F4}ms; Input={inputMs:F4}ms; RenderHostOverhead={renderHostMs:F4}ms; OutsideRenderCallback={outsideRenderCallbackMs:F4}ms; UpdateCallback={updateMs:F4}ms; EngineTick={engineTickMs:F4}ms; UpdateHostOverhead={updateHostMs:F4}ms; RenderCalls={_tempHostRenderCalls}; UpdateCalls={_tempHostUpdateCalls}");

            _tempHostUpdateTicks = 0L;
            _tempHostEngineTickTicks = 0L;
            _tempHostRenderCallbackTicks = 0L;
            _tempHostInputTicks = 0L;
            _tempHostCoreRenderTicks = 0L;
            _tempHostSwapTicks = 0L;
            _tempHostRenderIntervalTicks = 0L;
            _tempHostUpdateCalls = 0;
            _tempHostEngineTickCalls = 0;
            _tempHostRenderCalls = 0;
            // Clearing it means the first render after a report adds no interval, so each window
            // holds one fewer interval than renders.
            _tempHostLastRenderStart = 0L;
            _tempHostDebugReportStopwatch.Restart();
        }

        /// <summary>
        /// Releases the renderer, terrain, sprites and remaining systems after the base unload. It
        /// then forces a full collection and waits for pending finalizers.
        /// </summary>
        protected override void OnUnload()
        {
            base.OnUnload();

            Core.Renderer?.Dispose();
            Core.TerrainSystem?.Dispose();
            SpriteLoader.DisposeAllSprites();
            Core.DisposeAllSystems();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        private static void DebugCallback(
            DebugSource source,
            DebugType type,
            int id,
            DebugSeverity severity,
            int length,
            IntPtr message,
            IntPtr userParam)
        {
            string text = Marshal.PtrToStringAnsi(message, length);
        }

        /// <summary>
        /// Blocks until the window closes; the using declaration disposes the window afterwards.
        /// </summary>
        public static void RunWindow()
        {
            using OpenTKWindowHost window = new OpenTKWindowHost();
            window.Run();
        }

        private void OnMouseDownHandler(MouseButtonEventArgs e)
        {
            // Left, right and middle map directly; every other OpenTK button is treated as a left
            // click.
            MouseButton engineButton = e.Button switch
            {
                OpenTK.Windowing.GraphicsLibraryFramework.MouseButton.Left => MouseButton.Left,
                OpenTK.Windowing.GraphicsLibraryFramework.MouseButton.Right => MouseButton.Right,
                OpenTK.Windowing.GraphicsLibraryFramework.MouseButton.Middle => MouseButton.Middle,
                _ => MouseButton.Left
            };

            // InputManager sees the press before the pause and minimap checks, so its button state
            // stays current even when the game ignores the click.
            InputManager.OnMouseDown(engineButton);

            if (Core.IsPaused)
            {
                return;
            }

            if (InputManager.IsMouseOverMinimap)
            {
                return;
            }

            if (engineButton == MouseButton.Left)
            {
                // While any placement or map tool is active, a left click belongs to that tool:
                // both systems are marked as consumed and no drag starts.
                if (PlacementSystem.IsPlacing || MapPlacementSystem.IsPlacing || MapPlacementSystem.CurrentToolMode != MapPlacementSystem.MapToolMode.None)
                {
                    PlacementSystem.ClickConsumedThisFrame = true;
                    MapPlacementSystem.ClickConsumedThisFrame = true;
                    return;
                }

                Vector3 mouse = InputManager.MousePosition;
                // Destroyed buildings and walls can still be picked but are discarded, so they are
                // never dragged.
                var target = CollisionSystem.PickDraggable(new IntPoint((int)mouse.X, (int)mouse.Y));
                if (target is Building b && b.IsDestroyed) target = null;
                else if (target is Wall w && w.IsDestroyed) target = null;
                if (target != null)
                {
                    // After a drag starts, the click is marked consumed on the drag system and on
                    // PlacementSystem.
                    Core.DragSystem.BeginDrag(target, mouse);
                    Core.DragSystem.ConsumeClick();
                    PlacementSystem.ClickConsumedThisFrame = true;
                    return;
                }
            }
        }

        private void OnMouseUpHandler(MouseButtonEventArgs e)
        {
            MouseButton button = e.Button switch
            {
                OpenTK.Windowing.GraphicsLibraryFramework.MouseButton.Left => MouseButton.Left,
                OpenTK.Windowing.GraphicsLibraryFramework.MouseButton.Right => MouseButton.Right,
                OpenTK.Windowing.GraphicsLibraryFramework.MouseButton.Middle => MouseButton.Middle,
                _ => MouseButton.Left
            };

            // Every release reaches InputManager; a left release ends a drag in progress even
            // while paused.
            InputManager.OnMouseUp(button);

            if (button == MouseButton.Left && Core.DragSystem.IsDragging)
            {
                Core.DragSystem.EndDrag();
            }
        }

        private void OnMouseMoveHandler(MouseMoveEventArgs e)
        {
            InputManager.OnMouseMove(new Vector3(e.X, e.Y, 0f));
        }

        private void OnMouseWheelHandler(MouseWheelEventArgs e)
        {
            if (Core.IsPaused)
            {
                return;
            }

            // Keeps the world point under the screen centre fixed. The centre is mapped to world
            // space before and after SetZoom, and the camera moves by the difference. If the
            // centre was at world (100, 50) and maps to (90, 45) after zooming, the camera shifts
            // by (+10, +5).
            Vector3 zoomAnchor = Core.Camera.ScreenToWorld(new FloatPoint(ClientSize.X * 0.5f, ClientSize.Y * 0.5f));
            float zoom = Core.Camera.Zoom;
            // Each wheel event scales zoom by 5% in or out, however far the wheel moved; a zero
            // OffsetY leaves it unchanged.
            if (e.OffsetY > 0)
            {
                zoom *= 1.05f;
            }
            else if (e.OffsetY < 0)
            {
                zoom *= 0.95f;
            }

            Core.Camera.SetZoom(zoom);
            // The popup reads the zoom back from the camera after SetZoom, not the value computed
            // above.
            ZoomPopup.Show($"Zoom: {Core.Camera.Zoom:F2}x");

                Vector3 zoomedAnchor = Core.Camera.ScreenToWorld(new FloatPoint(ClientSize.X * 0.5f, ClientSize.Y * 0.5f));
            Core.Camera.Position = new Vector3(
                Core.Camera.Position.X + (zoomAnchor.X - zoomedAnchor.X),
                Core.Camera.Position.Y + (zoomAnchor.Y - zoomedAnchor.Y),
                0.0f);
            // Previous and current positions are set to the new position so every stored camera
            // position agrees after the jump; Z is forced to 0.
            Core.Camera.PreviousPosition = Core.Camera.Position;
            Core.Camera.CurrentPosition = Core.Camera.Position;
        }

        private void OnWindowFocusedChangedHandler(FocusedChangedEventArgs e)
        {
            // On focus loss the mouse counts as having left the window, and the camera's
            // edge-scroll velocity and owner are cleared so no leftover scrolling continues.
            if (!e.IsFocused)
            {
                InputManager.OnMouseLeave();
                CameraSystem.Instance.State.RtsCameraVelocity = Vector3.Zero;
                CameraSystem.Instance.State.CurrentOwner = CameraEdgeOwner.None;
                return;
            }

            // On regaining focus, the camera's stored positions are synced to its position and the
            // scroll state is cleared again.
            if (Core.Camera != null)
            {
                Core.Camera.PreviousPosition = Core.Camera.Position;
                Core.Camera.CurrentPosition = Core.Camera.Position;
            }

            CameraSystem.Instance.State.RtsCameraVelocity = Vector3.Zero;
            CameraSystem.Instance.State.CurrentOwner = CameraEdgeOwner.None;
        }
    }
}
