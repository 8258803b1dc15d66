// Stand-in for the OpenCvSharp4.Extensions package, which NuGet does not serve here: the
// BitmapConverter.ToBitmap that the designer's export calls, copying an 8-bit Mat's pixels into a
// System.Drawing bitmap.
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        public static Bitmap ToBitmap(Mat src)
        {
            if (src.Depth() != MatType.CV_8U)
                throw new NotSupportedException("Only 8-bit Mats are supported.");

            PixelFormat format = src.Channels() switch
            {
                1 => PixelFormat.Format8bppIndexed,
                3 => PixelFormat.Format24bppRgb,
                4 => PixelFormat.Format32bppArgb,
                _ => throw new NotSupportedException("Only Mats of 1, 3 or 4 channels are supported."),
            };

            var bitmap = new Bitmap(src.Width, src.Height, format);
            if (format == PixelFormat.Format8bppIndexed)
            {
                // One channel is grey: index i shows grey level i.
                ColorPalette palette = bitmap.Palette;
                for (int i = 0; i < 256; i++)
                    palette.Entries[i] = Color.FromArgb(i, i, i);
                bitmap.Palette = palette;
            }

            // OpenCV's B,G,R(,A) byte order is GDI+'s in memory, so rows copy as they are.
            int rowBytes = src.Width * src.Channels(), height = src.Height;
            var data = bitmap.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.WriteOnly, format);
            try
            {
                unsafe
                {
                    for (int y = 0; y < height; y++)
                        Buffer.MemoryCopy((byte*)src.Ptr(y), (byte*)data.Scan0 + y * data.Stride, rowBytes, rowBytes);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }
    }
}
