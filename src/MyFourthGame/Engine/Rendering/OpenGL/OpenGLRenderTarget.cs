/*
 * Wraps an existing framebuffer and its texture. Bind sends drawing into it and sizes the viewport
 * to match. Unbind returns to the default framebuffer.
 */
using OpenTK.Graphics.OpenGL4;

namespace MyFourthGame.Engine.Rendering.OpenGL
{
    public sealed class OpenGLRenderTarget : IRenderTarget
    {
        public int TextureId { get; }
        public int FboId     { get; }
        public int Width     { get; }
        public int Height    { get; }

        public OpenGLRenderTarget(int textureId, int fboId, int width, int height)
        {
            TextureId = textureId;
            FboId     = fboId;
            Width     = width;
            Height    = height;
        }

        public void Bind()
        {
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, FboId);
            GL.Viewport(0, 0, Width, Height);
        }

        public void Unbind()
        {
            // The viewport set by Bind stays in effect, so callers need to reset it before drawing
            // to the screen.
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        }
    }
}
