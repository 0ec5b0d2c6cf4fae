/*
 * Renders the char codes 0 to 255 in white 12-pixel Consolas onto a transparent 256 by 256 bitmap,
 * one 16 by 16 cell each and 16 cells per row. It then creates the target folder and saves the
 * result as PNG.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace MyFourthGame.Engine.Rendering
{
    [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "The generator is an internal developer script with a non-null constructed atlas path.")]
    public static class FontAtlasGenerator
    {
        public static void GenerateAsciiAtlas(string outputPath)
        {
            using Bitmap bmp = new(256, 256, PixelFormat.Format32bppArgb);
            using Graphics g = Graphics.FromImage(bmp);
            g.Clear(Color.Transparent);
            using Font monospacedFont = new("Consolas", 12, FontStyle.Regular, GraphicsUnit.Pixel); // Monospaced for terminal feel

            for (int i = 0; i < 256; i++)
            {
                char ch = (char)i;
                // Code 65 lands in column 1, row 4, which is the cell at (16, 64).
                int x = (i % 16) * 16;
                int y = (i / 16) * 16;
                RectangleF rect = new(x, y, 16, 16);
                g.DrawString(ch.ToString(), monospacedFont, Brushes.White, rect);
            }

            string? directory = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(directory)) _ = Directory.CreateDirectory(directory);
            bmp.Save(outputPath, ImageFormat.Png);
        }
    }

}
