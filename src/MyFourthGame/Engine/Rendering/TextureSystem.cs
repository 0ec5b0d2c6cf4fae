using System;
using System.Runtime.InteropServices;
using OpenTK.Graphics.OpenGL4;
using MyFourthGame.Engine.Rendering.OpenGL;

namespace MyFourthGame.Engine.Rendering
{
    /// <summary>
    /// Handles white texture creation, sprite GL upload, pixel data updates,
    /// solid color sprite creation, and texture creation.
    /// </summary>
    public class TextureSystem
    {
        // -- White texture ---------------------------------------------------

        /// <summary>
        /// Create a 1x1 white RGBA8 texture for solid color primitives.
        /// Returns the GL texture ID.
        /// </summary>
        public uint CreateWhiteTexture()
        {
            byte[] whitePixel = new byte[] { 255, 255, 255, 255 };
            // The array is pinned so the GC cannot move it while GL reads from the raw pointer.
            GCHandle pin = GCHandle.Alloc(whitePixel, GCHandleType.Pinned);
            try
            {
                nint ptr = pin.AddrOfPinnedObject();
                int id = GL.GenTexture();
                GL.BindTexture(TextureTarget.Texture2D, id);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba,
                    1, 1, 0, PixelFormat.Rgba, PixelType.UnsignedByte, ptr);
                return (uint)id;
            }
            finally
            {
                // The unpin happens in finally so that an exception in a GL call cannot leave the
                // array pinned.
                pin.Free();
            }
        }

        // -- Sprite texture upload ------------------------------------------

        /// <summary>
        /// Ensure a sprite is uploaded as a GL texture.
        /// Does nothing if already uploaded or if the sprite has no pixel data.
        /// </summary>
        public void EnsureGLTexture(Sprite sprite)
        {
            if (sprite == null) return;
            // Each sprite is uploaded only once; later pixel changes have to go through another
            // path.
            if (sprite.GLUploaded) return;
            // Sprites without pixel data stay unuploaded, so callers that check GLUploaded skip
            // drawing them.
            if (!sprite.HasPixelData || sprite.PixelData == null) return;

            GCHandle pin = GCHandle.Alloc(sprite.PixelData, GCHandleType.Pinned);
            try
            {
                nint ptr = pin.AddrOfPinnedObject();
                int id = GL.GenTexture();
                // The ID is stored before the upload, so a failure in TexImage2D leaves an ID on a
                // sprite whose GLUploaded is still false.
                sprite.GLTextureId = (uint)id;
                GL.BindTexture(TextureTarget.Texture2D, id);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
                // PixelData is assumed to be tightly packed RGBA8 with Width*Height*4 bytes;
                // PixelStride is not read here.
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba,
                    sprite.Width, sprite.Height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, ptr);
                sprite.GLUploaded = true;
            }
            finally
            {
                pin.Free();
            }
        }

        /// <summary>
        /// Update a texture's pixel data. The byte array must match the texture dimensions
        /// as RGBA8 (4 bytes per pixel) or R8 (1 byte per pixel).
        /// </summary>
        public unsafe void UpdateTexture(ITexture texture, byte[] data)
        {
            // Only OpenGLTexture is accepted; any other ITexture throws InvalidCastException.
            OpenGLTexture glTex = (OpenGLTexture)texture;
            int expectedPixels = glTex.Width * glTex.Height;

            GL.BindTexture(TextureTarget.Texture2D, (int)glTex.TextureId);
            // The format is inferred from the array length. A 10x10 texture takes 100 bytes for R8
            // or 400 for RGBA8, and any other length throws.
            if (data.Length == expectedPixels)
            {
                // R8 texture — one channel per pixel
                GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);
                fixed (byte* ptr = data)
                {
                    GL.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, glTex.Width, glTex.Height,
                        PixelFormat.Red, PixelType.UnsignedByte, (nint)ptr);
                }
                // Alignment goes back to the GL default of 4 so later RGBA uploads are not
                // affected.
                GL.PixelStore(PixelStoreParameter.UnpackAlignment, 4);
            }
            else if (data.Length == expectedPixels * 4)
            {
                // RGBA8 texture — four channels per pixel
                fixed (byte* ptr = data)
                {
                    GL.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, glTex.Width, glTex.Height,
                        PixelFormat.Rgba, PixelType.UnsignedByte, (nint)ptr);
                }
            }
            else
            {
                throw new ArgumentException(
                    $"Texture data length {data.Length} does not match {glTex.Width}x{glTex.Height} R8 or RGBA8 storage.", nameof(data));
            }
        }

        // -- Solid sprite creation -----------------------------------------

        /// <summary>
        /// Create a solid RGBA8 color sprite and register it in the shared registry.
        /// </summary>
        public Sprite CreateSolidSprite(int w, int h, EngineColor color)
        {
            // The buffer size is w*h*4; zero or negative sizes give an empty or invalid array.
            byte[] pixels = new byte[w * h * 4];
            for (int i = 0; i < w * h; i++)
            {
                pixels[i * 4 + 0] = color.R;
                pixels[i * 4 + 1] = color.G;
                pixels[i * 4 + 2] = color.B;
                pixels[i * 4 + 3] = color.A;
            }
            Sprite sprite = new Sprite(null, w, h, "solid")
            {
                PixelData = pixels,
                PixelStride = w * 4,
                HasPixelData = true
            };
            // Registration happens before the GL upload, which occurs lazily through
            // EnsureGLTexture.
            SpriteRegistry.Register(sprite);
            return sprite;
        }

        // -- Texture creation ------------------------------------------------

        /// <summary>Create an engine texture object backed by the requested GL storage format.</summary>
        public ITexture CreateTexture(int width, int height, TextureFormat format)
        {
            int id = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, id);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            // Clamping stops sampling from wrapping onto the opposite edge at the texture borders.
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);

            // A zero format value is treated the same as R8.
            if (format == TextureFormat.R8 || format == 0)
            {
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.R8,
                    width, height, 0, PixelFormat.Red, PixelType.UnsignedByte, IntPtr.Zero);
            }
            else
            {
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba8,
                    width, height, 0, PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
            }

            // Storage is allocated without data, so contents are undefined until UpdateTexture
            // fills them.
            return new OpenGLTexture(width, height, (uint)id);
        }
    }
}
