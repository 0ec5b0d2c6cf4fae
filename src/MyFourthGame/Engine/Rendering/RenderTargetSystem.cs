/*
 * Creates color-only OpenGL render targets and clears them. CreateRenderTarget allocates an empty
 * RGBA8 texture, attaches it to a new framebuffer and returns both ids wrapped in an
 * OpenGLRenderTarget, with no depth attachment. ClearRenderTarget binds a given target only for
 * the clear, then restores the default framebuffer and the backbuffer viewport.
 * ClearCurrentRenderTarget clears whatever framebuffer is bound at the time.
 */
using MyFourthGame.Engine.Rendering.OpenGL;
using OpenTK.Graphics.OpenGL4;
using System;

namespace MyFourthGame.Engine.Rendering
{
    public class RenderTargetSystem
    {
        public IRenderTarget CreateRenderTarget(int width, int height)
        {
            int tex = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, tex);

            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);

            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba,
                width, height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);

            GL.GenFramebuffers(1, out int fbo);
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer,
                FramebufferAttachment.ColorAttachment0,
                TextureTarget.Texture2D, tex, 0);

            GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
            // Unbinding means later drawing goes to the window until a target is bound explicitly.
            // The new texture stays bound to Texture2D.
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);

            return new OpenGLRenderTarget(tex, fbo, width, height);
        }

        public void ClearRenderTarget(IRenderTarget target, EngineColor color, int backbufferWidth, int backbufferHeight)
        {
            // Targets of any other type, including RenderTargetAdapter, are skipped without being
            // cleared.
            if (target is not OpenGLRenderTarget rt)
                return;

            GL.BindFramebuffer(FramebufferTarget.Framebuffer, rt.FboId);
            GL.Viewport(0, 0, rt.Width, rt.Height);

            GL.ClearColor(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
            // Only the color bit is cleared, matching the targets built here, which have no depth
            // attachment.
            GL.Clear(ClearBufferMask.ColorBufferBit);

            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            // The caller passes the backbuffer size because this class stores none, and the window
            // viewport must be back in place for the drawing that follows.
            GL.Viewport(0, 0, backbufferWidth, backbufferHeight);
        }

        public void ClearCurrentRenderTarget(EngineColor color)
        {
            GL.ClearColor(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
            // Only color is cleared, so any depth contents of the bound framebuffer are kept.
            GL.Clear(ClearBufferMask.ColorBufferBit);
        }
    }
}
