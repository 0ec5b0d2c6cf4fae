/*
 * Holds one loaded image: its Bitmap, an RGBA byte copy of its pixels for upload, the OpenGL
 * texture id once one is created, and optional texture coordinates into an atlas.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.IO.Compression;

namespace MyFourthGame.Engine.Rendering
{
    public class Sprite
    {
        public int Width { get; }
        public int Height { get; }
        public object NativeHandle { get; }
        public string FileName { get; private set; }
        public Bitmap Bitmap { get; private set; }

        public uint GLTextureId = 0;
        public bool GLUploaded = false;

        public byte[] PixelData;
        public int PixelStride;
        public bool HasPixelData;

        /// <summary>
        /// A new sprite starts with UsesAtlas false and all four corners at zero.
        /// </summary>
        public float AtlasU0, AtlasV0, AtlasU1, AtlasV1;
        public bool UsesAtlas;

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
