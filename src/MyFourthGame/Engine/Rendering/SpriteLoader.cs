/*
 * Loads image files into Sprites, each holding an RGBA byte copy of its pixels and an OpenGL
 * texture built from that copy. Load looks on disk under the sprites folder first, then among the
 * assembly's embedded resources. It converts the locked 32-bit pixels from BGRA to RGBA, uploads a
 * texture, and stores the sprite in a static cache and in SpriteRegistry. Load makes GL calls, so
 * a GL context must be current on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using OpenTK.Graphics.OpenGL4;

namespace MyFourthGame.Engine.Rendering
{
    public static class SpriteLoader
    {
        private static readonly string BasePath = "Resources/Media/Sprites/";
        /// <summary>
        /// Keyed by the file name exactly as passed to Load, so "units/tank.png" and
        /// "units\tank.png" become two separate entries with two textures.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        public static Sprite Load(string fileName)
        {
            if (Cache.TryGetValue(fileName, out var existing))
                return existing;

            string fullPath = Path.Combine(BasePath, fileName);

            Bitmap bmp;
            if (File.Exists(fullPath))
            {
                bmp = new Bitmap(fullPath);
            }
            else
            {
                // Fall back to embedded resource of the same name. Resource name matches the
                // path relative to the project root with separators replaced by '.'.
                string resourceName = "MyFourthGame.Resources.Media.Sprites." +
                    fileName.Replace('\\', '.').Replace('/', '.');
                // For example, "units/tank.png" yields the resource name
                // MyFourthGame.Resources.Media.Sprites.units.tank.png; a missing resource throws
                // FileNotFoundException instead of returning null.
                Assembly asm = typeof(SpriteLoader).Assembly;
                using (Stream stream = asm.GetManifestResourceStream(resourceName)
                    ?? throw new FileNotFoundException("Sprite not found on disk or as embedded resource: " + fileName))
                using (Bitmap temp = new Bitmap(stream))
                {
                    // Image data dies with the stream, so clone it into a standalone Bitmap.
                    bmp = new Bitmap(temp);
                }
            }

            var sprite = new Sprite(bmp, bmp.Width, bmp.Height, fileName);

            Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            // Format32bppArgb lays each pixel out in memory as B, G, R, A bytes whatever the
            // file's own format, which is why the loop below swaps bytes 0 and 2.
            BitmapData data = bmp.LockBits(rect, ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            // At 32 bits per pixel the rows carry no padding, so a 3 by 2 image gives a stride of
            // 12 and 24 bytes, and the loop steps through whole pixels.
            int bytes = System.Math.Abs(data.Stride) * bmp.Height;
            byte[] pixels = new byte[bytes];

            Marshal.Copy(data.Scan0, pixels, 0, bytes);
            bmp.UnlockBits(data);

            // Convert BGRA → RGBA
            for (int i = 0; i < bytes; i += 4)
            {
                byte b = pixels[i + 0];
                byte g = pixels[i + 1];
                byte r = pixels[i + 2];
                byte a = pixels[i + 3];

                pixels[i + 0] = r;
                pixels[i + 1] = g;
                pixels[i + 2] = b;
                pixels[i + 3] = a;
            }

            sprite.PixelData = pixels;
            sprite.PixelStride = data.Stride;
            sprite.HasPixelData = true;

            // This runs before caching, so if loading or the upload throws, nothing is cached and
            // the next Load for that name starts again from scratch.
            TryCreateGLTexture(sprite);

            Cache[fileName] = sprite;
            SpriteRegistry.Register(sprite);

            return sprite;
        }

        public static void DisposeAllSprites()
		{
		    // Afterwards every cached sprite has GLTextureId 0 and HasPixelData false, and a later
		    // Load reads the file again instead of returning the old object.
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
		        sprite.Bitmap?.Dispose();
		    }
		
		    SpriteRegistry.Clear();
		    Cache.Clear();
		}

        /// <summary>
        /// Rebuilds PixelData from the sprite's Bitmap the same way Load does but creates no
        /// texture, so callers that need one follow with EnsureTexture; a null sprite or bitmap is
        /// ignored.
        /// </summary>
        public static void LoadPixelDataFromBitmap(Sprite sprite)
        {
            if (sprite == null || sprite.Bitmap == null)
                return;

            Bitmap bmp = sprite.Bitmap;

            Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            BitmapData data = bmp.LockBits(rect, ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            int bytes = System.Math.Abs(data.Stride) * bmp.Height;
            byte[] pixels = new byte[bytes];

            Marshal.Copy(data.Scan0, pixels, 0, bytes);

            // Convert BGRA → RGBA
            for (int i = 0; i < bytes; i += 4)
            {
                byte b = pixels[i + 0];
                byte g = pixels[i + 1];
                byte r = pixels[i + 2];
                byte a = pixels[i + 3];

                pixels[i + 0] = r;
                pixels[i + 1] = g;
                pixels[i + 2] = b;
                pixels[i + 3] = a;
            }

            bmp.UnlockBits(data);

            sprite.PixelData = pixels;
            sprite.PixelStride = data.Stride;
            sprite.HasPixelData = true;
        }

        public static void EnsureTexture(Sprite sprite)
        {
            if (sprite == null)
                return;

            TryCreateGLTexture(sprite);
        }

        private static void TryCreateGLTexture(Sprite sprite)
        {
            if (sprite == null)
                return;

            // A nonzero id means a texture already exists, so repeated calls never create a second
            // one.
            if (sprite.GLTextureId != 0)
                return;

            if (!sprite.HasPixelData || sprite.PixelData == null)
                return;

            int texId = GL.GenTexture();
            sprite.GLTextureId = (uint)texId;

            GL.BindTexture(TextureTarget.Texture2D, texId);

            // The array is pinned so the garbage collector cannot move it while GL reads from its
            // address.
            var handle = GCHandle.Alloc(sprite.PixelData, GCHandleType.Pinned);
            nint ptr = handle.AddrOfPinnedObject();

            GL.TexImage2D(
                TextureTarget.Texture2D,
                0,
                PixelInternalFormat.Rgba,
                sprite.Width,
                sprite.Height,
                0,
                OpenTK.Graphics.OpenGL4.PixelFormat.Rgba,   // FULLY QUALIFIED
                PixelType.UnsignedByte,
                ptr
            );

            // Linear minification without mipmaps keeps the texture complete with only level 0;
            // the GL default minification filter expects mipmaps and would leave the texture
            // unsampleable.
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);

            GL.BindTexture(TextureTarget.Texture2D, 0);
            handle.Free();
        }

        public static void LoadAllSpritesFromDisk()
        {
            string root = "Resources/Media/Sprites/";
            Console.WriteLine("[SpriteLoader] Loading...");

            string[] files = Directory.GetFiles(root, "*.png", SearchOption.AllDirectories);

            foreach (string path in files)
            {
                // Strips the root folder and normalises the separators, so
                // "Resources/Media/Sprites/units\tank.png" becomes "units/tank.png", the same key
                // a caller using forward slashes passes to Load.
                string relative = path.Substring(root.Length).Replace("\\", "/");
                Console.WriteLine("[SpriteLoader] Auto-loading: " + relative);

                // Load already builds the texture for a new sprite, so the EnsureTexture call that
                // follows only acts if that step was skipped.
                var sprite = Load(relative);

                // FORCE GL TEXTURE CREATION
                SpriteLoader.EnsureTexture(sprite);
            }

            Console.WriteLine("[SpriteLoader] Finished loading all sprites.");
        }
    }
}
