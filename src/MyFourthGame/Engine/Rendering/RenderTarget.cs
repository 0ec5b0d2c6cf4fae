/*
 * Wraps one OpenGL framebuffer that has an RGBA8 color texture and a 24-bit depth renderbuffer,
 * both sized Width by Height. The constructor and Resize both go through Create. Create allocates
 * the three objects, attaches them, checks completeness and unbinds everything, so the default
 * framebuffer is current afterward. Bind and Clear send drawing into this target, and the static
 * BindScreen switches back to the window. Resize and Dispose delete the GL objects, so the
 * instance owns them, and each of these calls needs a current GL context.
 */
using System;
using OpenTK.Graphics.OpenGL4;

namespace MyFourthGame.Engine.Rendering
{
    public class RenderTarget
{
    public int Width { get; private set; }
    public int Height { get; private set; }

    public uint FboId { get; private set; }
    public uint ColorTextureId { get; private set; }
    public uint DepthBufferId { get; private set; }

    public RenderTarget(int width, int height)
    {
        Width = width;
        Height = height;

        Create();
    }

    private void Create()
    {
        // The framebuffer must be bound before the attachments are made, because
        // FramebufferTexture2D and FramebufferRenderbuffer act on whichever framebuffer is
        // currently bound.
        FboId = (uint)GL.GenFramebuffer();
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, (int)FboId);

        // Color texture
        ColorTextureId = (uint)GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, (int)ColorTextureId); 
        
        // Passing IntPtr.Zero allocates storage without uploading pixels, so the texture contents
        // are undefined until the target is cleared or drawn into.
        GL.TexImage2D(
            TextureTarget.Texture2D,
            0,
            PixelInternalFormat.Rgba,
            Width,
            Height,
            0,
            PixelFormat.Rgba,
            PixelType.UnsignedByte,
            IntPtr.Zero
        );

        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        // Clamping stops linear filtering at the edges from blending in texels from the opposite
        // side when the texture is sampled.
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);

        GL.FramebufferTexture2D(
            FramebufferTarget.Framebuffer,
            FramebufferAttachment.ColorAttachment0,
            TextureTarget.Texture2D,
            (int)ColorTextureId,
            0
        );

        // Depth buffer
        DepthBufferId = (uint)GL.GenRenderbuffer();
        GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, (int)DepthBufferId);
        GL.RenderbufferStorage(RenderbufferTarget.Renderbuffer, RenderbufferStorage.DepthComponent24, Width, Height);

        GL.FramebufferRenderbuffer(
            FramebufferTarget.Framebuffer,
            FramebufferAttachment.DepthAttachment,
            RenderbufferTarget.Renderbuffer,
            (int)DepthBufferId
        );

        // Validate
        var status = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        // An incomplete framebuffer throws here, and the status code is placed in the message.
        if (status != FramebufferErrorCode.FramebufferComplete)
            throw new Exception($"RenderTarget incomplete: {status}");

        // Unbind
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        GL.BindTexture(TextureTarget.Texture2D, 0);
        GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, 0);
    }

    public void Bind()
    {
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, (int)FboId);
        // The viewport is set together with the bind so that drawing covers this target's own size
        // rather than the previous viewport.
        GL.Viewport(0, 0, Width, Height);
    }

    public static void BindScreen(int screenWidth, int screenHeight)
    {
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        GL.Viewport(0, 0, screenWidth, screenHeight);
    }

    public void Clear(float r, float g, float b, float a)
    {
        // Binding first makes the clear act on this target's color and depth; the target stays
        // bound afterward.
        Bind();
        GL.ClearColor(r, g, b, a);
        GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
    }

    public void Resize(int width, int height)
    {
        Width = width;
        Height = height;

        // The old objects are deleted before Create generates new ones at the new size. The ids
        // usually change, so any holder of ColorTextureId or FboId must read them again after
        // Resize.
        GL.DeleteFramebuffer((int)FboId);
        GL.DeleteTexture((int)ColorTextureId);
        GL.DeleteRenderbuffer((int)DepthBufferId);

        Create();
    }

    public void Dispose()
    {
        GL.DeleteFramebuffer((int)FboId);
        GL.DeleteTexture((int)ColorTextureId);
        GL.DeleteRenderbuffer((int)DepthBufferId);
    }
}
}
