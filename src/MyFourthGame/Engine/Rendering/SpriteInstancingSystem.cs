/*
 * Creates a set of solid-colour minimap sprites, then packs every registered sprite that has pixel
 * data into one 4096×4096 RGBA texture. Packing uses rows (shelves): sprites go left to right, and
 * a new row starts below the tallest sprite of the previous row. Each packed sprite gets its atlas
 * UVs and UsesAtlas set to true. The pixel buffer is then uploaded once as a GL texture with
 * nearest filtering. A flag turns later calls into no-ops once an upload has finished.
 */
using System;
using System.Runtime.InteropServices;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;

namespace MyFourthGame.Engine.Rendering
{
    public class SpriteInstancingSystem
    {
        /// <summary>
        /// Set only after the texture upload succeeds, so an exception partway through leaves it
        /// false and a later call redoes the whole build.
        /// </summary>
        private bool _spriteAtlasBuilt;
        private uint _spriteAtlasTextureId;

        /// <summary>
        /// Side length in pixels of the square atlas; the CPU buffer is 4096 × 4096 × 4 =
        /// 67,108,864 bytes.
        /// </summary>
        private const int SpriteAtlasSize = 4096;

        private TextureSystem _textureSystem;

        public uint SpriteAtlasTextureId => _spriteAtlasTextureId;

        public SpriteInstancingSystem(TextureSystem textureSystem)
        {
            _textureSystem = textureSystem;
        }

        public void BuildSpriteAtlas()
        {
            if (_spriteAtlasBuilt) return;
            // These sprites are created before the packing loop, so they receive atlas coordinates
            // only if they appear in SpriteRegistry.All with pixel data by the time the loop runs.
            MyFourthGame.Engine.Main.Core.MiniMapSprites.Building = _textureSystem.CreateSolidSprite(8, 8, new EngineColor(128, 128, 128, 255));
            MyFourthGame.Engine.Main.Core.MiniMapSprites.Wall = _textureSystem.CreateSolidSprite(4, 4, new EngineColor(64, 64, 64, 255));
            MyFourthGame.Engine.Main.Core.MiniMapSprites.Mountain = _textureSystem.CreateSolidSprite(8, 8, new EngineColor(100, 100, 100, 255));

            MyFourthGame.Engine.Main.Core.MiniMapSprites.Bot = _textureSystem.CreateSolidSprite(6, 6, new EngineColor(255, 0, 0, 255));
            MyFourthGame.Engine.Main.Core.MiniMapSprites.Player = _textureSystem.CreateSolidSprite(6, 6, new EngineColor(60, 110, 40, 255));
            MyFourthGame.Engine.Main.Core.MiniMapSprites.Star = _textureSystem.CreateSolidSprite(4, 4, new EngineColor(255, 255, 0, 255));
            MyFourthGame.Engine.Main.Core.MiniMapSprites.CameraCorner = _textureSystem.CreateSolidSprite(2, 2, new EngineColor(255, 255, 255, 255));
            MyFourthGame.Engine.Main.Core.MiniMapSprites.CameraEdge = _textureSystem.CreateSolidSprite(1, 4, new EngineColor(255, 255, 255, 255));

            const int atlasSize = SpriteAtlasSize;
            const int bytesPerPixel = 4;
            byte[] atlasPixels = new byte[atlasSize * atlasSize * bytesPerPixel];
            int currentX = 0, currentY = 0, rowHeight = 0;

            foreach (var sprite in SpriteRegistry.All)
            {
                if (sprite == null || !sprite.HasPixelData || sprite.PixelData == null)
                    continue;

                int w = sprite.Width;
                int h = sprite.Height;
                // A one-pixel border of untouched, zero-initialised pixels surrounds each sprite,
                // so a 6×6 sprite occupies an 8×8 cell and neighbours never touch.
                int paddedW = w + 2;
                int paddedH = h + 2;

                // Row wrap: for example, with currentX = 4090 and paddedW = 8, the sprite moves to
                // x = 0 and down by the tallest padded height seen in the finished row.
                if (currentX + paddedW > atlasSize)
                {
                    currentX = 0;
                    currentY += rowHeight;
                    rowHeight = 0;
                }
                // Once the atlas is full vertically, the loop stops; this sprite and all later
                // ones keep their previous UV and UsesAtlas values.
                if (currentY + paddedH > atlasSize)
                    break;

                // The source row stride may be larger than w × 4, so each row is copied separately
                // and only w × 4 bytes are taken from it.
                int stride = sprite.PixelStride;
                byte[] src = sprite.PixelData;
                for (int row = 0; row < h; row++)
                {
                    int srcOffset = row * stride;
                    int dstY = currentY + row + 1;
                    int dstX = currentX + 1;
                    // Example: the first sprite at (0, 0), row 0, lands at pixel (1, 1), which is
                    // byte (1 × 4096 + 1) × 4 = 16388.
                    int dstIndex = (dstY * atlasSize + dstX) * bytesPerPixel;
                    Buffer.BlockCopy(src, srcOffset, atlasPixels, dstIndex, w * bytesPerPixel);
                }

                // UVs cover only the sprite's own pixels and exclude the border; an 8×8 sprite at
                // the origin gets U0 = 1/4096 and U1 = 9/4096.
                sprite.AtlasU0 = (float)(currentX + 1) / atlasSize;
                sprite.AtlasV0 = (float)(currentY + 1) / atlasSize;
                sprite.AtlasU1 = (float)(currentX + w + 1) / atlasSize;
                sprite.AtlasV1 = (float)(currentY + h + 1) / atlasSize;
                sprite.UsesAtlas = true;

                currentX += paddedW;
                if (paddedH > rowHeight)
                    rowHeight = paddedH;
            }

            int tex = GL.GenTexture();
            _spriteAtlasTextureId = (uint)tex;
            GL.BindTexture(TextureTarget.Texture2D, tex);
            // Pinning keeps the GC from moving the array while GL reads from the raw pointer; the
            // finally block releases the pin even if the upload throws.
            var handle = GCHandle.Alloc(atlasPixels, GCHandleType.Pinned);
            try
            {
                GL.TexImage2D(
                    TextureTarget.Texture2D,
                    0,
                    PixelInternalFormat.Rgba,
                    atlasSize,
                    atlasSize,
                    0,
                    PixelFormat.Rgba,
                    PixelType.UnsignedByte,
                    handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMinFilter.Nearest);
            GL.BindTexture(TextureTarget.Texture2D, 0);

            _spriteAtlasBuilt = true;
        }
    }
}
