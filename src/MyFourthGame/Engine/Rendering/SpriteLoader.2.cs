/*
 * Loads PNG sprites from Resources/Media/Sprites/, keeping one Sprite per file name in a static
 * cache and registering each new one with SpriteRegistry. Each load decodes the file into a
 * Bitmap, copies its pixels into an RGBA byte array and uploads that array as an OpenGL texture,
 * so the GL calls need a current context on the calling thread. LoadAllSpritesFromDisk walks the
 * folder and loads every PNG. DisposeAllSprites deletes the textures, drops the pixel data and
 * empties both the cache and the registry, so any later load decodes from disk again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using OpenTK.Graphics.OpenGL4;
using MyFourthGame.Engine.Rendering;

namespace MyFourthGame.Engine.Rendering
{
    public static class SpriteLoader
    {
        private static readonly string BasePath = "Resources/Media/Sprites/";
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        public static Sprite Load(string fileName)
        {
            // The cache key is the exact name passed in, so a repeat call returns the same
            // instance without touching the disk or GL.
            if (Cache.TryGetValue(fileName, out Sprite existing))
                return existing;

            string fullPath = Path.Combine(BasePath, fileName);
            if (!File.Exists(fullPath))
                throw new FileNotFoundException("Sprite not found: " + fullPath);

            // Keep the Bitmap around for GDI+ text/glyph and native-resolution rendering
            Bitmap bmp = new Bitmap(fullPath);

            Sprite sprite = new Sprite(bmp, bmp.Width, bmp.Height, fileName);

            // extract raw pixel data (channel-swapped from GDI BGRA to OpenGL RGBA layout)
            Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            // Requesting Format32bppArgb makes GDI+ convert any source format to four bytes per
            // pixel, stored in memory as blue, green, red, alpha.
            BitmapData data = bmp.LockBits(rect, ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            int byteCount = System.Math.Abs(data.Stride) * bmp.Height;
            byte[] src = new byte[byteCount];
            Marshal.Copy(data.Scan0, src, 0, byteCount);

            // Keep the original row order (no vertical flip).
            for (int i = 0; i < byteCount; i += 4)
            {
                // Swaps the first and third byte of each pixel to get RGBA order; for example,
                // bytes 10, 20, 30, 255 become 30, 20, 10, 255.
                byte r = src[i + 0];
                byte g = src[i + 1];
                byte b = src[i + 2];
                byte a = src[i + 3];
                src[i + 0] = b;
                src[i + 1] = g;
                src[i + 2] = r;
                src[i + 3] = a;
            }

            bmp.UnlockBits(data);

            sprite.PixelData = src;
            // The stride is read from the BitmapData after UnlockBits; for this format each row is
            // the width times 4 bytes.
            sprite.PixelStride = data.Stride;
            sprite.HasPixelData = true;

            // create GL texture (only once)
            TryCreateGLTexture(sprite);

            // Caching and registration happen only after decoding succeeds, so a missing or
            // unreadable file leaves no entry behind.
            Cache[fileName] = sprite;
            SpriteRegistry.Register(sprite);
            return sprite;
        }

        /// <summary>
        /// Must run on the GL context thread. Each sprite keeps its Bitmap, so a caller still
        /// holding one can rebuild it with LoadPixelDataFromBitmap followed by EnsureTexture.
        /// </summary>
        public static void DisposeAllSprites()
        {
            foreach (var kvp in Cache)
            {
                var sprite = kvp.Value;
                if (sprite.GLTextureId != 0)
                {
                    GL.DeleteTexture((int)sprite.GLTextureId);
                    sprite.GLTextureId = 0;
                }
                sprite.PixelData = null;
                sprite.HasPixelData = false;
            }
            SpriteRegistry.Clear();
            Cache.Clear();
        }

        /// <summary>
        /// Repeats Load's pixel extraction and byte swap from the sprite's kept Bitmap, and returns
        /// silently for a null sprite or Bitmap. It uploads nothing itself. Because
        /// TryCreateGLTexture skips any sprite that already has a texture id, new data reaches the
        /// GPU only after that id has been cleared.
        /// </summary>
        public static void LoadPixelDataFromBitmap(Sprite sprite)
        {
            if (sprite == null || sprite.Bitmap == null) return;

            Bitmap bmp = sprite.Bitmap;
            Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            BitmapData data = bmp.LockBits(rect, ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            int byteCount = System.Math.Abs(data.Stride) * bmp.Height;
            byte[] src = new byte[byteCount];
            Marshal.Copy(data.Scan0, src, 0, byteCount);

            for (int i = 0; i < byteCount; i += 4)
            {
                byte r = src[i + 0];
                byte g = src[i + 1];
                byte b = src[i + 2];
                byte a = src[i + 3];
                src[i + 0] = b;
                src[i + 1] = g;
                src[i + 2] = r;
                src[i + 3] = a;
            }

            bmp.UnlockBits(data);

            sprite.PixelData = src;
            sprite.PixelStride = data.Stride;
            sprite.HasPixelData = true;
        }

        public static void EnsureTexture(Sprite sprite)
        {
            if (sprite == null) return;
            TryCreateGLTexture(sprite);
        }

        private static void TryCreateGLTexture(Sprite sprite)
        {
            if (sprite == null) return;
            // A nonzero id makes this call idempotent, so calling EnsureTexture after Load does
            // nothing when Load has already uploaded the texture.
            if (sprite.GLTextureId != 0) return; // already uploaded
            if (!sprite.HasPixelData || sprite.PixelData == null) return;

            // Create and upload texture - must be called from the GL context thread
            int tex = GL.GenTexture();
            sprite.GLTextureId = (uint)tex;

            GL.BindTexture(TextureTarget.Texture2D, tex);
            // Pinning stops the garbage collector from moving the array while GL reads it through
            // the raw pointer. TexImage2D copies the data before it returns, so the handle can be
            // freed afterwards.
            GCHandle pinned = GCHandle.Alloc(sprite.PixelData, GCHandleType.Pinned);
            IntPtr ptr = pinned.AddrOfPinnedObject();
            // Rows are passed at the width times 4 bytes, which matches GL's default 4-byte unpack
            // alignment, so there is no row padding to skip.
            GL.TexImage2D(
                TextureTarget.Texture2D,
                0,
                PixelInternalFormat.Rgba,
                sprite.Width,
                sprite.Height,
                0,
                OpenTK.Graphics.OpenGL4.PixelFormat.Rgba,
                PixelType.UnsignedByte,
                ptr
            );

            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)All.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)All.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)All.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)All.ClampToEdge);
            GL.BindTexture(TextureTarget.Texture2D, 0);

            pinned.Free();
        }
        public static void LoadAllSpritesFromDisk()
        {
            Console.WriteLine("[SpriteLoader] Loading...");
            string basePath = BasePath;

            // Recursively find all PNG files in the sprites directory
            string[] files = Directory.GetFiles(basePath, "*.png", SearchOption.AllDirectories);

            // GetFiles returns paths that begin with the base path, so cutting off its length and
            // turning backslashes into slashes turns "Resources/Media/Sprites/units\tank.png" into
            // the cache key "units/tank.png". An exception from Load stops the loop.
            foreach (var file in files)
            {
                // Convert path to "relative to sprites dir" and use forward slashes
                string relative = file.Substring(basePath.Length).Replace("\\", "/");

                Console.WriteLine($"[SpriteLoader] Auto-loading: {relative}");

                // Load() decodes the bitmap, creates the texture and
                // registers it in SpriteRegistry - exactly once.
                Sprite sprite = Load(relative);
                EnsureTexture(sprite);
            }

            Console.WriteLine("[SpriteLoader] Finished loading all sprites.");
        }
    }
}
