/*
 * Converts an RGB picture to an 8-bit CMYK TIFF through lcms, using an sRGB input profile and a
 * coated CMYK output profile that is embedded in the result. ConvertImageRgbToCmyk streams one row
 * at a time. GDI+ locks the bitmap as 24-bit BGR, and each row is copied out, reordered to RGB,
 * transformed and written as a scanline. The private helpers do the same job in whole-image steps:
 * ExtractRgbBytes yields packed RGB for any pixel format, ConvertBytesRgbToCmyk makes four bytes
 * per pixel, and SaveCmykTiff writes that buffer as a single strip. The contiguous 8-bit CMYK
 * output is the layout TiffSpotChannelGenerator accepts.
 */
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;
using lcmsNET;

namespace PrintVision
{
    public static class ColorConvertLcms
    {
        public static void ConvertImageRgbToCmyk(string inputImagePath, string outputTiffPath)
        {
            // ICC profile paths
            string inputIccPath = Path.Combine("ICC", "sRGB.icc");
            string outputCmykIccPath = Path.Combine("ICC", "ISOcoated_v2_300_eci.icc");

            // Validate input files
            if (!File.Exists(inputImagePath))
                throw new FileNotFoundException("找不到输入图像", inputImagePath);
            if (!File.Exists(inputIccPath))
                throw new FileNotFoundException("找不到输入 ICC 文件", inputIccPath);
            if (!File.Exists(outputCmykIccPath))
                throw new FileNotFoundException("找不到输出 ICC 文件", outputCmykIccPath);

            using Bitmap image = new(inputImagePath);
            int width = image.Width;
            int height = image.Height;
            Rectangle rect = new(0, 0, width, height);
            // Locking with Format24bppRgb asks GDI+ for 24-bit data whatever the file's own
            // format, so every picture arrives as three bytes per pixel in B,G,R order.
            BitmapData bmpData = image.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            using (Profile inProfile = Profile.Open(inputIccPath, "r"))
            using (Profile outProfile = Profile.Open(outputCmykIccPath, "r"))
            using (var transform = Transform.Create(inProfile, Cms.TYPE_RGB_8, outProfile, Cms.TYPE_CMYK_8, Intent.Perceptual, CmsFlags.None))
            using (var tiff = Tiff.Open(outputTiffPath, "w"))
            {
                // Set TIFF tags
                tiff.SetField(TiffTag.IMAGEWIDTH, width);
                tiff.SetField(TiffTag.IMAGELENGTH, height);
                tiff.SetField(TiffTag.SAMPLESPERPIXEL, 4);
                tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
                tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.SEPARATED);
                // Four 8-bit samples, separated photometric and contiguous planes are exactly the
                // combination the spot channel generator's check requires.
                tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                tiff.SetField(TiffTag.COMPRESSION, Compression.LZW);
                // No X or Y resolution is set, so the spot channel generator writes no resolution
                // block for files made here.
                tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);

                // Embed CMYK ICC profile
                byte[] cmykIcc = File.ReadAllBytes(outputCmykIccPath);
                tiff.SetField(TiffTag.ICCPROFILE, cmykIcc.Length, cmykIcc);

                // Perform pixel-wise transform and write
                byte[] rgbLine = new byte[width * 3];
                byte[] cmykLine = new byte[width * 4];

                for (int y = 0; y < height; y++)
                {
                    // Read RGB row
                    Marshal.Copy(bmpData.Scan0 + y * bmpData.Stride, rgbLine, 0, width * 3);

                    // Swap GDI+ B,G,R order to R,G,B
                    for (int x = 0; x < width; x++)
                    {
                        byte b = rgbLine[x * 3 + 0];
                        rgbLine[x * 3 + 0] = rgbLine[x * 3 + 2]; // B ← R
                        rgbLine[x * 3 + 2] = b;                  // R ← B
                    }

                    // Transform to CMYK
                    transform.DoTransform(rgbLine, cmykLine, width);

                    // Save TIFF scanline
                    tiff.WriteScanline(cmykLine, y);
                }

                tiff.WriteDirectory(); // Finalize output anyway

            }
            // The bitmap stays locked for the whole conversion because every row is read straight
            // from Scan0.
            image.UnlockBits(bmpData);
        }


        // 从 bitmap 数据提取 RGB 字节
        private static byte[] ExtractRgbBytes(Bitmap bmp)
        {
            // Returns width*height*3 bytes of packed R,G,B with stride padding removed. A 24-bit
            // source is read directly; any other format is first drawn onto a 24-bit bitmap.
            if (bmp.PixelFormat == PixelFormat.Format24bppRgb)
            {
                return Extract24bppRgbBytes(bmp);
            }
            else
            {
                int width = bmp.Width;
                int height = bmp.Height;
                byte[] rgbBuffer = new byte[width * height * 3];

                // 先用 Graphics 画到 24bpp 格式的临时 bitmap
                using (Bitmap tempBmp = new Bitmap(width, height, PixelFormat.Format24bppRgb))
                using (Graphics g = Graphics.FromImage(tempBmp))
                {
                    // Clearing to white first means transparent or semi-transparent pixels are
                    // composited over white rather than over the new bitmap's initial contents.
                    g.Clear(Color.White); // 防止透明通道
                    g.DrawImage(bmp, 0, 0, width, height);

                    // 锁定 RGB bitmap
                    Rectangle rect = new Rectangle(0, 0, width, height);
                    BitmapData bmpData = tempBmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

                    try
                    {
                        int stride = bmpData.Stride;
                        // The buffer is a full stride long so each padded row comes over in one
                        // copy; only the first width*3 bytes are used.
                        byte[] line = new byte[stride];

                        for (int y = 0; y < height; y++)
                        {
                            Marshal.Copy(bmpData.Scan0 + y * stride, line, 0, stride);

                            // Destination rows are packed at width*3 bytes, so with width 5 row 2
                            // starts at offset 30, while source rows are 16 bytes apart.
                            int rowOffset = y * width * 3;
                            for (int x = 0; x < width; x++)
                            {
                                int srcIdx = x * 3;
                                byte b = line[srcIdx];
                                byte gVal = line[srcIdx + 1];
                                byte r = line[srcIdx + 2];

                                int dstIdx = rowOffset + x * 3;
                                rgbBuffer[dstIdx + 0] = r;
                                rgbBuffer[dstIdx + 1] = gVal;
                                rgbBuffer[dstIdx + 2] = b;
                            }
                        }
                    }
                    finally
                    {
                        tempBmp.UnlockBits(bmpData);
                    }
                }

                return rgbBuffer;
            }
        }


        /// <summary>
        /// Same packing as the other branch of ExtractRgbBytes, but reading the bitmap's own
        /// pixels; UnlockBits sits in finally so an exception leaves the bitmap unlocked.
        /// </summary>
        private static byte[] Extract24bppRgbBytes(Bitmap bmp)
        {
            int width = bmp.Width;
            int height = bmp.Height;
            byte[] rgbBuffer = new byte[width * height * 3];

            Rectangle rect = new Rectangle(0, 0, width, height);
            BitmapData bmpData = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

            try
            {
                int stride = bmpData.Stride;
                byte[] line = new byte[stride];

                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(bmpData.Scan0 + y * stride, line, 0, stride);

                    int rowOffset = y * width * 3;
                    for (int x = 0; x < width; x++)
                    {
                        int srcIdx = x * 3;
                        byte b = line[srcIdx + 0];
                        byte g = line[srcIdx + 1];
                        byte r = line[srcIdx + 2];

                        int dstIdx = rowOffset + x * 3;
                        rgbBuffer[dstIdx + 0] = r;
                        rgbBuffer[dstIdx + 1] = g;
                        rgbBuffer[dstIdx + 2] = b;
                    }
                }
            }
            finally
            {
                bmp.UnlockBits(bmpData);
            }

            return rgbBuffer;
        }


        /// <summary>
        /// rgbBytes must hold pixelCount*3 packed R,G,B bytes, as ExtractRgbBytes returns. The
        /// result has four C,M,Y,K bytes per pixel, so 1000 pixels give 4000 bytes. Profiles and
        /// transform are opened and released on every call.
        /// </summary>
        private static byte[] ConvertBytesRgbToCmyk(byte[] rgbBytes, int pixelCount, string inputIccPath, string outputCmykIccPath)
        {
            using var inProfile = Profile.Open(inputIccPath, "r");
            using var outProfile = Profile.Open(outputCmykIccPath, "r");
            using var transform = Transform.Create(inProfile, Cms.TYPE_RGB_8, outProfile, Cms.TYPE_CMYK_8, Intent.Perceptual, CmsFlags.None);

            byte[] cmykData = new byte[pixelCount * 4];
            transform.DoTransform(rgbBytes, cmykData, pixelCount);

            return cmykData;
        }

        private static void SaveCmykTiff(string path, byte[] cmykData, int width, int height, string iccProfilePath)
        {
            using var tiff = Tiff.Open(path, "w");

            // 基本 CMYK 图像标签
            tiff.SetField(TiffTag.IMAGEWIDTH, width);
            tiff.SetField(TiffTag.IMAGELENGTH, height);
            tiff.SetField(TiffTag.SAMPLESPERPIXEL, 4);
            tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
            tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.SEPARATED);
            tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);

            // 行/条带设置
            tiff.SetField(TiffTag.ROWSPERSTRIP, height);
            tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);

            // 分辨率 DPI（可调整）
            tiff.SetField(TiffTag.XRESOLUTION, 300.0);
            tiff.SetField(TiffTag.YRESOLUTION, 300.0);

            // 嵌入 ICC 配置文件
            byte[] icc = File.ReadAllBytes(iccProfilePath);
            tiff.SetField(TiffTag.ICCPROFILE, icc.Length, icc);

            // 写入图像数据
            tiff.WriteEncodedStrip(0, cmykData, cmykData.Length);
            tiff.WriteDirectory();
        }


    }
}
