/*
 * Renders character codes 0 to 255 in white 12-pixel Consolas onto a transparent 256 by 256
 * bitmap, one 16 by 16 cell per code in a 16-column grid, and saves the result as a PNG.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace MyFourthGame.Engine.Rendering
{
    public static class FontAtlasGenerator
    {
        /// <summary>
        /// Generate a simple font atlas (16x16 grid, 256 px) for ASCII glyph rendering.
        /// This is a basic implementation for ASCII only.
        /// </summary>
        public static void GenerateAsciiAtlas(string outputPath)
        {
            const int atlasSize = 256;
            using (var bmp = new Bitmap(atlasSize, atlasSize, PixelFormat.Format32bppArgb))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);

                using (var font = new Font("Consolas", 12, GraphicsUnit.Pixel))
                {
                    for (int i = 0; i < 256; i++)
                    {
                        char c = (char)i;
                        // The grid is row-major: code 65 lands in column 1, row 4, so its cell
                        // starts at x 16, y 64.
                        int x = (i % 16) * 16;
                        int y = (i / 16) * 16;
                        var rect = new RectangleF(x, y, 16, 16);
                        g.DrawString(c.ToString(), font, Brushes.White, rect);
                    }
                }

                string directory = Path.GetDirectoryName(outputPath);
                // A bare file name has no directory part, so no folder is created and the file is
                // saved relative to the working directory.
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                bmp.Save(outputPath, ImageFormat.Png);
            }
        }
    }
}
