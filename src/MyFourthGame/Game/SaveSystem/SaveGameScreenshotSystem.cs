/*
 * Takes the preview picture stored with a save. Opening the Save screen calls RequestCapture, which
 * only raises a flag and drops the previous picture. The render loop calls CaptureIfRequested once
 * per frame after the game screen is drawn and before the pause-menu overlay is, so the picture
 * shows the match without the menu. That call reads the framebuffer with GL.ReadPixels, flips it
 * (GL rows run bottom-up), crops it to the preview box's shape, averages it down to 480x225 and
 * encodes a PNG with System.Drawing. SaveGameMenuSystem shows the result, and
 * GameSaveSnapshotSystem copies it into the save.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using OpenTK.Graphics.OpenGL4;
using DrawingPixelFormat = System.Drawing.Imaging.PixelFormat;
using GLPixelFormat = OpenTK.Graphics.OpenGL4.PixelFormat;

namespace MyFourthGame.Game.SaveSystem
{
    /// <summary>
    /// The capture must run on the thread that owns the GL context.
    /// </summary>
    public static class SaveGameScreenshotSystem
    {
        /// <summary>
        /// The size of the preview boxes in the Save and Load screens, which draw the picture
        /// stretched to exactly this size. Storing it at that size keeps saves small and shows it
        /// one to one.
        /// </summary>
        private const int PreviewWidth = 480;

        private const int PreviewHeight = 225;

        private static bool captureRequested;

        private static byte[] pendingScreenshotPng = Array.Empty<byte>();

        /// <summary>
        /// PNG bytes of the latest capture; empty until a capture after the last RequestCapture has
        /// finished. Each capture stores a new array, because SaveGameMenuSystem detects a new
        /// picture by comparing references. Readers must not change the array.
        /// </summary>
        public static byte[] PendingScreenshotPng => pendingScreenshotPng;

        public static bool HasPendingScreenshot
        {
            get
            {
                byte[] png = pendingScreenshotPng;
                return png != null && png.Length > 0;
            }
        }

        /// <summary>
        /// Asks for a capture on the next rendered frame. The previous picture is dropped at once,
        /// so neither the Save screen nor a save made now can show a picture of an earlier moment.
        /// </summary>
        public static void RequestCapture()
        {
            pendingScreenshotPng = Array.Empty<byte>();
            captureRequested = true;
        }

        /// <summary>
        /// Called by the render loop every frame, after the game screen and before the pause-menu
        /// overlay are drawn; it does nothing unless a capture was requested. width and height are
        /// the framebuffer size in pixels.
        /// </summary>
        public static void CaptureIfRequested(int width, int height)
        {
            if (!captureRequested)
                return;

            captureRequested = false;

            byte[] rgba = new byte[width * height * 4];
            GL.ReadPixels(0, 0, width, height, GLPixelFormat.Rgba, PixelType.UnsignedByte, rgba);

            byte[] previewBgra = BuildPreviewPixels(rgba, width, height);
            pendingScreenshotPng = EncodePng(previewBgra, PreviewWidth, PreviewHeight);
        }

        /// <summary>
        /// Turns the bottom-up RGBA framebuffer into top-down BGRA preview pixels. The largest
        /// centred region with the preview box's 480:225 shape is kept, so the picture is not
        /// distorted when the box stretches it; on a 1920x1080 screen that is 1920x900, cutting 90
        /// rows from the top and from the bottom. Each preview pixel is the average of the screen
        /// pixels it covers (at least one), and alpha is set to opaque, because the framebuffer's
        /// alpha channel does not describe what is on screen.
        /// </summary>
        private static byte[] BuildPreviewPixels(byte[] rgba, int width, int height)
        {
            int cropWidth = width;
            int cropHeight = (int)((long)width * PreviewHeight / PreviewWidth);

            if (cropHeight > height)
            {
                cropHeight = height;
                cropWidth = (int)((long)height * PreviewWidth / PreviewHeight);
            }

            int cropX = (width - cropWidth) / 2;
            int cropY = (height - cropHeight) / 2;

            byte[] bgra = new byte[PreviewWidth * PreviewHeight * 4];

            for (int py = 0; py < PreviewHeight; py++)
            {
                // Rows of the crop counted from the top of the screen.
                int rowStart = cropY + (int)((long)py * cropHeight / PreviewHeight);
                int rowEnd = cropY + (int)((long)(py + 1) * cropHeight / PreviewHeight);
                if (rowEnd <= rowStart)
                    rowEnd = rowStart + 1;

                for (int px = 0; px < PreviewWidth; px++)
                {
                    int columnStart = cropX + (int)((long)px * cropWidth / PreviewWidth);
                    int columnEnd = cropX + (int)((long)(px + 1) * cropWidth / PreviewWidth);
                    if (columnEnd <= columnStart)
                        columnEnd = columnStart + 1;

                    long red = 0;
                    long green = 0;
                    long blue = 0;
                    int samples = 0;

                    for (int sy = rowStart; sy < rowEnd; sy++)
                    {
                        // GL's row 0 is the bottom of the screen, so screen row sy is GL row
                        // height - 1 - sy.
                        int glRowOffset = (height - 1 - sy) * width * 4;

                        for (int sx = columnStart; sx < columnEnd; sx++)
                        {
                            int source = glRowOffset + sx * 4;
                            red += rgba[source];
                            green += rgba[source + 1];
                            blue += rgba[source + 2];
                            samples++;
                        }
                    }

                    int target = (py * PreviewWidth + px) * 4;
                    bgra[target] = (byte)(blue / samples);
                    bgra[target + 1] = (byte)(green / samples);
                    bgra[target + 2] = (byte)(red / samples);
                    bgra[target + 3] = 255;
                }
            }

            return bgra;
        }

        /// <summary>
        /// Encodes top-down BGRA pixels, the memory order of Format32bppArgb, as a PNG and returns
        /// a new array. Rows are copied one by one, because the bitmap's stride may be wider than
        /// a row of pixels.
        /// </summary>
        private static byte[] EncodePng(byte[] bgra, int width, int height)
        {
            using Bitmap bitmap = new Bitmap(width, height, DrawingPixelFormat.Format32bppArgb);

            BitmapData data = bitmap.LockBits(
                new Rectangle(0, 0, width, height),
                ImageLockMode.WriteOnly,
                DrawingPixelFormat.Format32bppArgb);

            try
            {
                int rowBytes = width * 4;
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(
                        bgra,
                        y * rowBytes,
                        IntPtr.Add(data.Scan0, y * data.Stride),
                        rowBytes);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }

            using MemoryStream stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);
            return stream.ToArray();
        }
    }
}
