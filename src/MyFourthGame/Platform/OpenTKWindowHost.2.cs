/*
 * Runs the game inside an OpenTK GameWindow, using a fixed-size OpenGL 4.5 core-profile window.
 * OnLoad wires mouse and focus events, sets GL state, loads sprites and creates the renderer that
 * it assigns to Core.Renderer. Each update frame runs PauseMenuSystem and, when not paused,
 * Core.EngineTick; each render frame calls Core.Render and swaps buffers. Mouse handlers convert
 * OpenTK buttons to the engine's MouseButton and report them to InputManager. Left clicks then go
 * to placement or dragging, and the wheel goes to camera zoom. OnUnload disposes the renderer,
 * terrain, sprites and systems.
 */
using OpenTK.Graphics.OpenGL4;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;
using OpenTK.Windowing.GraphicsLibraryFramework;
using System.Drawing;
using System.Runtime.InteropServices;
using MyFourthGame.Engine.Cameras;
using MyFourthGame.Engine.Input;
using MyFourthGame.Engine.Main;
using MyFourthGame.Engine.Rendering;
using MyFourthGame.Engine.Rendering.OpenGL;
using MyFourthGame.Engine.Simulation;
using MyFourthGame.Engine.Math;
using MyFourthGame.Engine.UI;
using MyFourthGame.Game.GameSystems;
using System;
using System.Diagnostics;
using MyFourthGame.Engine.Terrain;
using MouseButton = OpenTK.Windowing.GraphicsLibraryFramework.MouseButton;

namespace MyFourthGame.Platform
{
    public sealed class OpenTKWindowHost : GameWindow
    {
        private const bool StartFullscreen = false;

        // Fixed logical resolution
        private const int LogicalWidth = 1920;
        private const int LogicalHeight = 1000;
        private int _focusReturnMouseGraceFrames;
        private int _tempFocusDebugFramesRemaining;
        private Vector3 _tempCameraPositionBeforeFocusLoss;

        /// <summary>
        /// The base settings ask for 60 updates per second, but OnLoad later overrides
        /// UpdateFrequency.
        /// </summary>
        public OpenTKWindowHost()
            : base(new GameWindowSettings { UpdateFrequency = 60.0 }, CreateNativeWindowSettings())
        {
        }

        /// <summary>
        /// The border is fixed, so the user cannot drag-resize the window. The icon is loaded here,
        /// so a missing or unreadable icon file makes window construction throw.
        /// </summary>
        private static NativeWindowSettings CreateNativeWindowSettings()
        {
            return new NativeWindowSettings
            {
                Title = "MyFourthGame - OpenGL",
                Size = new OpenTK.Mathematics.Vector2i(LogicalWidth, LogicalHeight),
                WindowState = OpenTK.Windowing.Common.WindowState.Normal,
                WindowBorder = WindowBorder.Fixed,
                StartVisible = true,
                StartFocused = true,
                Flags = OpenTK.Windowing.Common.ContextFlags.Debug | OpenTK.Windowing.Common.ContextFlags.ForwardCompatible,
                API = OpenTK.Windowing.Common.ContextAPI.OpenGL,
                Profile = OpenTK.Windowing.Common.ContextProfile.Core,
                APIVersion = new Version(4, 5),
                Icon = LoadWindowIcon()
            };
        }

        /// <summary>
        /// Redraws the source image into a 32-bit ARGB bitmap so every pixel is four bytes,
        /// whatever the file's format. It then copies those bytes out and repacks them as tightly
        /// packed RGBA rows for OpenTK's Image.
        /// </summary>
        private static OpenTK.Windowing.Common.Input.WindowIcon? LoadWindowIcon()
        {
            var path = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", "Media", "Sprites", "redfaceunit.png");
            using var source = new System.Drawing.Bitmap(path);
            using var normalized = new System.Drawing.Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            using (var g = System.Drawing.Graphics.FromImage(normalized))
            {
                g.DrawImage(source, 0, 0, source.Width, source.Height);
            }

            var rect = new System.Drawing.Rectangle(0, 0, normalized.Width, normalized.Height);
            var data = normalized.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                // Stride can exceed Width * 4 because of row padding, and it can be negative. Its
                // absolute value sizes the raw copy, while the RGBA buffer uses exactly Width * 4
                // bytes per row.
                int stride = Math.Abs(data.Stride);
                byte[] raw = new byte[stride * normalized.Height];
                byte[] rgba = new byte[normalized.Width * normalized.Height * 4];

                Marshal.Copy(data.Scan0, raw, 0, raw.Length);

                for (int y = 0; y < normalized.Height; y++)
                {
                    // For a negative stride the rows are read in reverse order. With height 32 and
                    // stride 128, output row 3 normally comes from byte 3 * 128 = 384, or from (32
                    // - 1 - 3) * 128 = 3584 when reversed.
                    int srcRow = data.Stride >= 0 ? y * stride : (normalized.Height - 1 - y) * stride;
                    int dstRow = y * normalized.Width * 4;

                    for (int x = 0; x < normalized.Width; x++)
                    {
                        // Each pixel is four bytes, so pixel 5 of a row starts at byte 20 in both
                        // buffers.
                        int src = srcRow + (x * 4);
                        int dst = dstRow + (x * 4);

                        // GDI+ gives BGRA; Image expects RGBA.
                        rgba[dst + 0] = raw[src + 2];
                        rgba[dst + 1] = raw[src + 1];
                        rgba[dst + 2] = raw[src + 0];
                        rgba[dst + 3] = raw[src + 3];
                    }
                }

                var image = new OpenTK.Windowing.Common.Input.Image(normalized.Width, normalized.Height, rgba);
                return new OpenTK.Windowing.Common.Input.WindowIcon(image);
            }
            finally
            {
                // Runs even when repacking throws, so the locked bits are released before the
                // using declarations dispose the bitmaps.
                normalized.UnlockBits(data);
            }
        }

        /// <summary>
        /// Left empty and base.OnResize is not called, so nothing here reacts to size changes.
        /// </summary>
        protected override void OnResize(ResizeEventArgs e)
        {
            // Keep fixed logical resolution - ignore window resize
        }

        protected override void OnLoad()
        {
            base.OnLoad();
            // Zero lifts OpenTK's update-rate limit. Together with VSync off below, updates and
            // renders run as fast as the loop allows.
            this.UpdateFrequency = 0;

            OpenTKInputBridge.Attach(this);

            MouseDown += OnMouseDownHandler;
            MouseUp += OnMouseUpHandler;
            MouseMove += OnMouseMoveHandler;
            MouseWheel += OnMouseWheelHandler;
            FocusedChanged += OnWindowFocusedChangedHandler;

            GL.ClearColor(0.05f, 0.05f, 0.08f, 1.0f);
            GL.Enable(EnableCap.DepthTest);
            // Lequal lets a fragment at exactly the stored depth pass, so later draws at equal
            // depth overwrite earlier ones.
            GL.DepthFunc(DepthFunction.Lequal);
            this.VSync = VSyncMode.Off;

            Core.InitTime();
            SpriteLoader.LoadAllSpritesFromDisk();
            // Terrain sprites are loaded here because BuildTerrainAtlas below reads
            // TerrainChunkRenderer.TerrainSprites.
            TerrainChunkRenderer.LoadTerrainSprites();

            var camera = Core.Camera;

            var renderer = new OpenGLRenderer(
                ClientSize.X,
                ClientSize.Y,
                camera);

            renderer.InitializeGL();

            renderer.BuildTerrainAtlas(TerrainChunkRenderer.TerrainSprites, 16);

            // Core.Renderer is assigned only here, and OnRenderFrame and OnUnload use it.
            Core.Renderer = renderer;
            renderer.UseTerrainInstancing = true;
        }

        protected override void OnUpdateFrame(FrameEventArgs args)
        {
            base.OnUpdateFrame(args);

            // An exit request is handled before anything else, so no further tick runs once it is
            // set.
            if (Core.RequestExit)
            {
                Close();
                return;
            }
            
            // A client area with no width or height skips the tick entirely.
            if (ClientSize.X <= 0 || ClientSize.Y <= 0)
            {
                return;
            }

            // The pause menu updates before the IsPaused check, so a pause change it makes applies
            // to this same frame's tick.
            PauseMenuSystem.Update();
            if (!Core.IsPaused)
            {
                int mouseX = (int)MouseState.X;
                int mouseY = (int)MouseState.Y;
                // A cursor outside the client area is replaced by the centre. In a 1920 × 1000
                // client, a cursor at x = -5 gives (960, 500).
                if (mouseX < 0 || mouseY < 0 || mouseX >= ClientSize.X || mouseY >= ClientSize.Y)
                {
                    mouseX = ClientSize.X / 2;
                    mouseY = ClientSize.Y / 2;
                }

                Core.EngineTick(
                    new System.Drawing.Size(ClientSize.X, ClientSize.Y),
                    new IntPoint(mouseX, mouseY),
                    InputManager.IsMouseOverMinimap);
            }
        }

        protected override void OnRenderFrame(FrameEventArgs args)
        {
            base.OnRenderFrame(args);

            // InputManager's per-frame begin runs here in the render frame, not in the update
            // frame, and rendering continues while paused.
            InputManager.BeginFrame();
            Core.Render(Core.Renderer, new System.Drawing.Size(ClientSize.X, ClientSize.Y));

            SwapBuffers();
        }

        protected override void OnUnload()
        {
            base.OnUnload();

            // Shutdown order is renderer, terrain, sprites, then the remaining systems, followed
            // by a forced collection that also waits for finalizers.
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
        nint message,
        nint userParam)
        {
            Marshal.PtrToStringAnsi(message, length);
        }

        /// <summary>
        /// Blocks in Run until the window closes; the using declaration then disposes the window.
        /// </summary>
        public static void RunWindow()
        {
            using var host = new OpenTKWindowHost();
            host.Run();
        }

        private void OnMouseDownHandler(MouseButtonEventArgs e)
        {
            // Any other button, such as a side button, is treated as Left, so it can start drags
            // and placement like a left click.
            var marker = e.Button == MouseButton.Left ? MyFourthGame.Engine.Input.MouseButton.Left :
                         e.Button == MouseButton.Right ? MyFourthGame.Engine.Input.MouseButton.Right :
                         e.Button == MouseButton.Middle ? MyFourthGame.Engine.Input.MouseButton.Middle :
                         MyFourthGame.Engine.Input.MouseButton.Left;
            // InputManager always hears about the press before the pause and minimap checks. Its
            // button state stays in step even when the click is otherwise ignored.
            InputManager.OnMouseDown(marker);
            if (Core.IsPaused)
            {
                return;
            }

            // Ignore clicks on minimap
            if (InputManager.IsMouseOverMinimap)
            {
                return;
            }

            if (marker == MyFourthGame.Engine.Input.MouseButton.Left)
            {
                // Placement counts as active when either system is placing, or when a map tool
                // mode other than None is selected.
                var placementActive =
                    PlacementSystem.IsPlacing ||
                    MapPlacementSystem.IsPlacing ||
                    MapPlacementSystem.CurrentToolMode != MapPlacementMode.None;

                // If placement/paint is active, reserve left click for construction and do not
                // allow drag pickup to steal the same click.
                if (placementActive)
                {
                    PlacementSystem.ClickConsumedThisFrame = true;
                    MapPlacementSystem.ClickConsumedThisFrame = true;
                    return;
                }

                var worldMouse = InputManager.MousePosition;
                // The world mouse position is truncated to whole units before picking.
                var dragTarget = Game.CollisionSystem.CollisionSystem.PickDraggable(new IntPoint((int)worldMouse.X, (int)worldMouse.Y));

                // Destroyed buildings and walls are never picked up for dragging.
                if (dragTarget is Building b && b.IsDestroyed)
                    dragTarget = null;
                if (dragTarget is Wall w && w.IsDestroyed)
                    dragTarget = null;


                if (dragTarget != null)
                {
                    // Starting a drag marks the click consumed for the drag system and
                    // PlacementSystem, but not for MapPlacementSystem.
                    Core.DragSystem.BeginDrag(dragTarget, worldMouse);
                    Core.DragSystem.ConsumeClick();
                    PlacementSystem.ClickConsumedThisFrame = true;

                    return;
                }
            }

        }

        private void OnMouseUpHandler(MouseButtonEventArgs e)
        {
            var marker = e.Button == MouseButton.Left ? MyFourthGame.Engine.Input.MouseButton.Left :
                         e.Button == MouseButton.Right ? MyFourthGame.Engine.Input.MouseButton.Right :
                         e.Button == MouseButton.Middle ? MyFourthGame.Engine.Input.MouseButton.Middle :
                         MyFourthGame.Engine.Input.MouseButton.Left;

            InputManager.OnMouseUp(marker);

            // The release ends a drag whether or not the game is paused. Because unmapped buttons
            // map to Left, releasing one of them also ends it.
            if (marker == MyFourthGame.Engine.Input.MouseButton.Left && Core.DragSystem.IsDragging)
            {
                Core.DragSystem.EndDrag();
            }
        }

        private void OnMouseMoveHandler(MouseMoveEventArgs e)
        {
            // Positions stay in window pixels, with z set to 0.
            InputManager.OnMouseMove(new MyFourthGame.Engine.Math.Vector3(e.X, e.Y, 0));
        }

        /// <summary>
        /// Zoom is anchored on the screen centre, not on the cursor. Each notch multiplies zoom by
        /// 1.05 or 0.95, and these are not inverses: 1.00 zoomed up then down gives 1.05 × 0.95 =
        /// 0.9975.
        /// </summary>
        private void OnMouseWheelHandler(MouseWheelEventArgs e)
        {

            if (Core.IsPaused)
            {
                return;
            }
            // Get screen centre in world space BEFORE zoom
            var mouseScreen = new MyFourthGame.Engine.Math.FloatPoint(ClientSize.X * 0.5f, ClientSize.Y *0.5f);
            // Example: if the centre maps to world (100, 50) before zooming and (90, 45) after,
            // the camera position moves by (+10, +5). That puts (100, 50) back at the centre.
            var mouseWorldBefore = Core.Camera.ScreenToWorld(mouseScreen);

            // Zoom
            var newZoom = Core.Camera.Zoom;
            if (e.OffsetY > 0)
                newZoom *= 1.05f;
            else if (e.OffsetY < 0)
                newZoom *= 0.95f;

            Core.Camera.SetZoom(newZoom);
            // The popup reads Zoom back after SetZoom, so it shows the value the camera actually
            // kept.
            ZoomPopup.Show($"Zoom: {Core.Camera.Zoom:F2}x");

            // Get screen centre in world space AFTER zoom
            var mouseWorldAfter = Core.Camera.ScreenToWorld(new MyFourthGame.Engine.Math.FloatPoint(ClientSize.X * 0.5f, ClientSize.Y * 0.5f));

            // Adjust camera to keep screen centre on same world position
            Core.Camera.Position = new MyFourthGame.Engine.Math.Vector3(
                Core.Camera.Position.X + (mouseWorldBefore.X - mouseWorldAfter.X),
                Core.Camera.Position.Y + (mouseWorldBefore.Y - mouseWorldAfter.Y),
                0f
            );
            // Previous and current positions are set to the adjusted position so both agree after
            // the jump.
            Core.Camera.PreviousPosition = Core.Camera.Position;
            Core.Camera.CurrentPosition = Core.Camera.Position;
        }

        /// <summary>
        /// Gaining or losing focus both stop RTS camera drift by zeroing its velocity and clearing
        /// the edge owner. Gaining focus also syncs the previous and current camera positions to
        /// Position. Losing it tells InputManager the mouse has left.
        /// </summary>
        private void OnWindowFocusedChangedHandler(FocusedChangedEventArgs e)
        {
            if (e.IsFocused)
            {
                if (Core.Camera != null)
                {
                    Core.Camera.PreviousPosition = Core.Camera.Position;
                    Core.Camera.CurrentPosition = Core.Camera.Position;
                }
                CameraSystem.Instance.State.RtsCameraVelocity = Engine.Math.Vector3.Zero;
                CameraSystem.Instance.State.CurrentOwner = CameraEdgeOwner.None;
            }
            else
            {
                InputManager.OnMouseLeave();
                CameraSystem.Instance.State.RtsCameraVelocity = Vector3.Zero;
                CameraSystem.Instance.State.CurrentOwner = CameraEdgeOwner.None;
            }
        }
    }
}
