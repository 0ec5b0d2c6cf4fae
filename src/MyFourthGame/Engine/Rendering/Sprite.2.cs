using System.Drawing;

namespace MyFourthGame.Engine.Rendering
{
    public class Sprite
    {
        public int Width { get; }
        public int Height { get; }
        public object NativeHandle { get; }
        public string FileName { get; private set; }

        public Bitmap Bitmap { get; private set; }

        // OpenGL texture handle (0 until uploaded).
        public uint GLTextureId = 0;
        public bool GLUploaded = false;

        // Raw RGBA pixel data for the sprite
        public byte[] PixelData = null;
        /// <summary>
        /// Bytes per row as reported by LockBits, which can be larger than Width * 4.
        /// </summary>
        public int PixelStride = 0; // bytes per row
        public bool HasPixelData = false;

        // Atlas packing fields (optional)
        public float AtlasU0 = 0f, AtlasV0 = 0f, AtlasU1 = 1f, AtlasV1 = 1f; // normalized UV rect
        public bool UsesAtlas = false;

        // Constructor
        public Sprite(Bitmap bmp, int width, int height, string fileName)
        {
            Bitmap = bmp;
            NativeHandle = bmp;
            Width = width;
            Height = height;
            FileName = fileName;
            UsesAtlas = false;
        }
    }
}
