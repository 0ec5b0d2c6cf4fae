/*
 * Creates five offscreen render targets, four sized to the screen and one fixed square, and wraps
 * each in its own adapter. It keeps the stored screen size current so that binding the default
 * framebuffer always uses the latest dimensions. Callers bind a target or the screen between
 * passes, call Resize when the window size changes, and call Dispose to release the targets.
 */
namespace MyFourthGame.Engine.Rendering
{
    public class MultiPassRenderTargetSystem
    {
        /// <summary>
        /// Side length in pixels of the square minimap target. Both the constructor and Resize use
        /// it, so the minimap stays 200 by 200 whatever the window size.
        /// </summary>
        private const int MinimapTargetSize = 200;

        /// <summary>
        /// Last known screen size, read by BindScreen. Resize updates these first, so a BindScreen
        /// call after a resize passes the new size rather than the old one.
        /// </summary>
        private int _screenWidth;
        private int _screenHeight;

        public RenderTarget WorldTarget { get; private set; }
        public RenderTarget FogTarget { get; private set; }
        public RenderTarget MinimapTarget { get; private set; }
        public RenderTarget UiTarget { get; private set; }
        public RenderTarget PostFxTarget { get; private set; }
        /// <summary>
        /// Each adapter wraps the target created beside it in the constructor. Resize and Dispose
        /// act on the targets directly, not through the adapters.
        /// </summary>
        public RenderTargetAdapter WorldTargetAdapter { get; private set; }
        public RenderTargetAdapter FogTargetAdapter { get; private set; }
        public RenderTargetAdapter MinimapTargetAdapter { get; private set; }
        public RenderTargetAdapter UiTargetAdapter { get; private set; }
        public RenderTargetAdapter PostFxTargetAdapter { get; private set; }

        public MultiPassRenderTargetSystem(int screenWidth, int screenHeight)
        {
            _screenWidth = screenWidth;
            _screenHeight = screenHeight;

            WorldTarget = new RenderTarget(screenWidth, screenHeight);
            FogTarget = new RenderTarget(screenWidth, screenHeight);
            MinimapTarget = new RenderTarget(MinimapTargetSize, MinimapTargetSize);
            UiTarget = new RenderTarget(screenWidth, screenHeight);
            PostFxTarget = new RenderTarget(screenWidth, screenHeight);
            WorldTargetAdapter = new RenderTargetAdapter(WorldTarget);
            FogTargetAdapter = new RenderTargetAdapter(FogTarget);
            MinimapTargetAdapter = new RenderTargetAdapter(MinimapTarget);
            UiTargetAdapter = new RenderTargetAdapter(UiTarget);
            PostFxTargetAdapter = new RenderTargetAdapter(PostFxTarget);
        }

        public void Bind(RenderTarget target) => target.Bind();

        public void BindScreen() => RenderTarget.BindScreen(_screenWidth, _screenHeight);

        /// <summary>
        /// The stored size is updated before the targets. For example, Resize(1920, 1080) makes
        /// four targets 1920 by 1080, and the minimap target is asked for 200 by 200 again.
        /// </summary>
        public void Resize(int newWidth, int newHeight)
        {
            _screenWidth = newWidth;
            _screenHeight = newHeight;

            WorldTarget.Resize(newWidth, newHeight);
            FogTarget.Resize(newWidth, newHeight);
            // Minimap intentionally keeps a fixed-size target.
            MinimapTarget.Resize(MinimapTargetSize, MinimapTargetSize);
            UiTarget.Resize(newWidth, newHeight);
            PostFxTarget.Resize(newWidth, newHeight);
        }

        public void Dispose()
        {
            WorldTarget.Dispose();
            FogTarget.Dispose();
            MinimapTarget.Dispose();
            UiTarget.Dispose();
            PostFxTarget.Dispose();
        }
    }
}
