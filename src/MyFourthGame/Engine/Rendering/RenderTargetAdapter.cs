/*
 * Exposes a RenderTarget through IRenderTarget by forwarding size, binding and the color texture
 * id cast to int. Clear maps the 0–255 EngineColor channels to the 0–1 floats that GL expects; for
 * example, R = 128 becomes about 0.502.
 */
using MyFourthGame.Engine.Rendering.OpenGL;

namespace MyFourthGame.Engine.Rendering
{
    public class RenderTargetAdapter : IRenderTarget
    {
        public RenderTarget Target { get; private set; }

        public int Width => Target.Width;
        public int Height => Target.Height;

        public int TextureId => (int)Target.ColorTextureId;

        public RenderTargetAdapter(RenderTarget target)
        {
            Target = target;
        }

        public void Bind()
        {
            Target.Bind();
        }

        public void Clear(EngineColor color)
        {
            Target.Clear(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
        }
    }
}
