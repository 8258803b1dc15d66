/*
 * Converts an RGB image into print-ready TIFFs and builds masks for the white and gloss layers.
 * ConvertImageRgbToCmyk flattens the image onto white and maps it through two ICC profiles into a
 * 4-sample CMYK TIFF. GenerateSpotTiff writes that CMYK to a temporary file, reads it back,
 * scales it by transparency, and appends one or two white-ink samples. SaveTiffWithSpotAndAlpha
 * then writes the result as a separated TIFF with named inks. The OpenCV methods return Mat masks:
 * an edge band from Lab distance to white, which is also kept in the shared outdata, and regions
 * near a clicked colour.
 */
using BitMiracle.LibTiff.Classic;
using lcmsNET;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;


/// <summary>
/// Every method opens and disposes its own bitmaps and TIFF handles, and Mat results are returned
/// to the caller; outdata is the only state kept between calls.
/// </summary>
public class WhiteTIFF
{
    /// <summary>
    /// Holds the edge mask most recently returned by GenerateWhiteChannel; being static, it is
    /// shared by all callers and replaced on every call.
    /// </summary>
    public static Mat outdata;

    /// <summary>
    /// Reads any image System.Drawing can open and writes an uncompressed, contiguous 8-bit CMYK
    /// TIFF, returning the resolution it wrote. Both ICC files must sit in an ICC folder beside the
    /// executable, because Profile.Open reads them before anything is written.
    /// </summary>
    public static void ConvertImageRgbToCmyk(string inputImagePath, string outputTiffPath, out float dpiX, out float dpiY)
    {
        string sRgbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ICC", "sRGB.icc");
        string fogra39Path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ICC", "ISOcoated_v2_300_eci.icc");

        using (var bmp = new Bitmap(inputImagePath))
        {
            // A resolution below 1 falls back to 72, so 0 and 0.5 both become 72 while 300 stays
            // 300.
            dpiX = bmp.HorizontalResolution < 1f ? 72f : bmp.HorizontalResolution;
            dpiY = bmp.VerticalResolution < 1f ? 72f : bmp.VerticalResolution;
            int width = bmp.Width;
            int height = bmp.Height;

            // Redrawing onto a 24-bit canvas cleared to white composites any transparency over
            // white and fixes the layout at three bytes per pixel, whatever the source format.
            using (var bmp24 = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                using (var g = Graphics.FromImage(bmp24))
                {
                    g.Clear(Color.White);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(bmp, new Rectangle(0, 0, width, height));
                }

                // Locked read-only for the whole conversion; the finally block releases it even if
                // the profile, transform or TIFF step throws.
                var bmpData = bmp24.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

                try
                {
                    // Format24bppRgb stores bytes as B,G,R in memory, which is why the input
                    // format is TYPE_BGR_8; relative colorimetric intent with black point
                    // compensation maps sRGB into the CMYK profile, and NoOptimize tells lcms not
                    // to optimise the transform.
                    using (var inputProfile = Profile.Open(sRgbPath, "r"))
                    using (var outputProfile = Profile.Open(fogra39Path, "r"))
                    using (var transform = Transform.Create(inputProfile, Cms.TYPE_BGR_8, outputProfile, Cms.TYPE_CMYK_8, Intent.RelativeColorimetric, CmsFlags.BlackPointCompensation | CmsFlags.NoOptimize))
                    {
                        using (var tiff = Tiff.Open(outputTiffPath, "w"))
                        {
                            tiff.SetField(TiffTag.IMAGEWIDTH, new object[] { width });
                            tiff.SetField(TiffTag.IMAGELENGTH, new object[] { height });
                            // Four interleaved 8-bit samples with SEPARATED photometric mark the
                            // pixels as C,M,Y,K ink values; GenerateSpotTiff depends on this
                            // exact uncompressed, contiguous layout when it reads the scanlines
                            // back.
                            tiff.SetField(TiffTag.SAMPLESPERPIXEL, new object[] { 4 });
                            tiff.SetField(TiffTag.BITSPERSAMPLE, new object[] { 8 });
                            tiff.SetField(TiffTag.PHOTOMETRIC, new object[] { Photometric.SEPARATED });
                            tiff.SetField(TiffTag.PLANARCONFIG, new object[] { PlanarConfig.CONTIG });
                            tiff.SetField(TiffTag.COMPRESSION, new object[] { Compression.NONE });
                            tiff.SetField(TiffTag.XRESOLUTION, new object[] { (double)dpiX });
                            tiff.SetField(TiffTag.YRESOLUTION, new object[] { (double)dpiY });
                            tiff.SetField(TiffTag.RESOLUTIONUNIT, new object[] { ResUnit.INCH });

                            // Embeds the output profile as the ICC tag so readers know which CMYK
                            // space the values belong to; the tag takes the byte count followed by
                            // the bytes.
                            if (File.Exists(fogra39Path))
                            {
                                byte[] iccBytes = File.ReadAllBytes(fogra39Path);
                                tiff.SetField(TiffTag.ICCPROFILE, new object[] { iccBytes.Length, iccBytes });
                            }

                            // One pair of row buffers is reused for every line: width*3 BGR bytes
                            // in, width*4 CMYK bytes out.
                            var rgbLine = new byte[width * 3];
                            var cmykLine = new byte[width * 4];

                            for (int y = 0; y < height; y++)
                            {
                                // Each row starts at Scan0 + y*Stride because Stride is padded to
                                // a multiple of four bytes, and copying only width*3 bytes leaves
                                // the padding out; for width 5, Stride is 16 but 15 bytes are
                                // copied.
                                Marshal.Copy(IntPtr.Add(bmpData.Scan0, y * bmpData.Stride), rgbLine, 0, width * 3);
                                // Converts a whole row of width pixels in one call.
                                transform.DoTransform(rgbLine, cmykLine, width);
                                tiff.WriteScanline(cmykLine, y);
                            }

                            tiff.WriteDirectory();
                        }
                    }
                }
                finally
                {
                    bmp24.UnlockBits(bmpData);
                }
            }
        }
    }


    /// <summary>
    /// Builds a separated TIFF with C,M,Y,K plus one or two white-ink samples per pixel. inputPath
    /// gives the size, the resolution and optionally the transparency. WhiteinputPath and
    /// WhiteinputPath2 are greyscale sources for the white channels and must match that size
    /// exactly. TextureOpacity and TextureOpacity2 are percentages taken off each white channel: 0
    /// keeps it whole, 30 keeps 70%. A supplied alphaChannel replaces the bitmap's alpha and is
    /// read as width*height row-major bytes.
    /// </summary>
    public static void GenerateSpotTiff(string inputPath, string WhiteinputPath, string WhiteinputPath2, string outputPath, double TextureOpacity = 0.0, double TextureOpacity2 = 30.0, byte[] alphaChannel = null)
    {
        if (string.IsNullOrEmpty(inputPath))
            throw new ArgumentNullException(nameof(inputPath));
        if (string.IsNullOrEmpty(outputPath))
            throw new ArgumentNullException(nameof(outputPath));

        float dpiX;
        float dpiY;
        int width;
        int height;
        bool hasAlpha = false;

        // --- 1. 获取尺寸信息及透明度通道 ---
        using (var bmp = new Bitmap(inputPath))
        {
            // The resolution is taken as stored, without the fallback to 72 used in
            // ConvertImageRgbToCmyk.
            dpiX = bmp.HorizontalResolution;
            dpiY = bmp.VerticalResolution;
            width = bmp.Width;
            height = bmp.Height;

            if (alphaChannel == null)
            {
                // Alpha is read only from ARGB or premultiplied ARGB bitmaps; every other format
                // is treated as opaque. hasAlpha becomes true only if some pixel is below 255, so
                // a fully opaque alpha plane is ignored later.
                if (bmp.PixelFormat == System.Drawing.Imaging.PixelFormat.Format32bppArgb
                 || bmp.PixelFormat == System.Drawing.Imaging.PixelFormat.Format32bppPArgb)
                {
                    alphaChannel = new byte[width * height];
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            System.Drawing.Color c = bmp.GetPixel(x, y);
                            alphaChannel[y * width + x] = c.A;
                            if (c.A < 255)
                                hasAlpha = true;
                        }
                    }
                }
            }
            else
            {
                // A supplied plane is only scanned for any value below 255, and its contents are
                // then used exactly as given.
                for (int i = 0; i < alphaChannel.Length; i++)
                {
                    if (alphaChannel[i] < 255)
                    {
                        hasAlpha = true;
                        break;
                    }
                }
            }
        }

        // --- 2. 准备白墨数据 (通道1) ---
        byte[] whiteDataBuffer = new byte[width * height];
        // A missing or absent white source leaves channel 1 at the array's default of zero instead
        // of failing; only a size mismatch throws.
        if (!string.IsNullOrEmpty(WhiteinputPath) && File.Exists(WhiteinputPath))
        {
            using (var whiteBmp = new Bitmap(WhiteinputPath))
            {
                if (whiteBmp.Width != width || whiteBmp.Height != height)
                    throw new Exception("白墨通道1尺寸不一致");

                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        System.Drawing.Color c = whiteBmp.GetPixel(x, y);
                        // Averages R, G and B and inverts the result, so white gives 0 ink and
                        // black gives 255; for (100,150,200) the average is 150 and the stored
                        // value is 105.
                        int gray2 = (c.R + c.G + c.B) / 3;
                        whiteDataBuffer[y * width + x] = (byte)(255 - gray2);
                    }
                }
            }
        }
        else
        {
            Array.Fill(whiteDataBuffer, (byte)0);
        }

        // --- 3. 准备可选的第二个白墨通道 (通道2) ---
        byte[] whiteDataBuffer2 = null;
        // Channel 2 exists only when its file exists. hasWhite2 then decides the sample count, the
        // ink list and whether whiteDataBuffer2 is touched, so the buffer stays null otherwise.
        bool hasWhite2 = !string.IsNullOrEmpty(WhiteinputPath2) && File.Exists(WhiteinputPath2);
        if (hasWhite2)
        {
            whiteDataBuffer2 = new byte[width * height];
            using (var whiteBmp2 = new Bitmap(WhiteinputPath2))
            {
                if (whiteBmp2.Width != width || whiteBmp2.Height != height)
                    throw new Exception("白墨通道2尺寸不一致");

                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        System.Drawing.Color c = whiteBmp2.GetPixel(x, y);
                        int gray2 = (c.R + c.G + c.B) / 3;
                        whiteDataBuffer2[y * width + x] = (byte)(255 - gray2);
                    }
                }
            }
        }

        // --- 4. 获取 CMYK 色彩数据 ---
        string tempTiffPath = null;
        // The try/finally spans both the conversion and the read-back, so the temporary CMYK file
        // is removed even when either step fails.
        try
        {
            // 创建临时 TIFF 文件路径，并将其后缀暂时改为 .tif 以符合转换工具的要求
            string tempFile = Path.GetTempFileName();
            tempTiffPath = Path.ChangeExtension(tempFile, ".tif");
            // GetTempFileName leaves an empty file behind, which only served to reserve the name.
            File.Delete(tempFile);

            // 调用现有的转换方法，将原图转为物理存在的临时 CMYK TIFF
            ConvertImageRgbToCmyk(inputPath, tempTiffPath, out _, out _);

            // A packed row-major CMYK buffer of width*height*4 bytes; the temporary TIFF has the
            // same width and height as the bitmap above, so each scanline is exactly width*4
            // bytes.
            byte[] baseCmykData = new byte[width * height * 4];

            // 读取该临时 TIFF 文件中的 CMYK 像素数据
            using (var tempTiff = Tiff.Open(tempTiffPath, "r"))
            {
                if (tempTiff == null)
                    throw new Exception("无法读取 CMYK 临时文件");

                byte[] scanline = new byte[width * 4];
                for (int y = 0; y < height; y++)
                {
                    // ReadScanline relies on the temporary file being uncompressed and contiguous,
                    // which is how ConvertImageRgbToCmyk writes it.
                    tempTiff.ReadScanline(scanline, y);
                    Array.Copy(scanline, 0, baseCmykData, y * width * 4, width * 4);
                }
            }

            // --- 5. 将 CMYK 与白墨（可能含第2通道）预乘合并预处理 ---
            int whiteChannels = hasWhite2 ? 2 : 1;
            // Samples per pixel are 5 with one white channel and 6 with two, interleaved as
            // C,M,Y,K,W1 and then W2 if present.
            int outSamples = 4 + whiteChannels;
            byte[] combinedData = new byte[width * height * outSamples];

            for (int i = 0; i < width * height; i++)
            {
                int cmykOffset = i * 4;
                int destOffset = i * outSamples;

                // Without transparency every pixel is treated as alpha 255, so CMYK passes through
                // unchanged and white takes the opaque branch.
                byte alphaVal = hasAlpha && alphaChannel != null ? alphaChannel[i] : (byte)255;
                float alphaFraction = alphaVal / 255.0f;

                // Colour is premultiplied by alpha and truncated: C=200 at alpha 128 gives
                // 200*0.502 = 100.4, stored as 100. Alpha 0 zeroes all four inks.
                if (alphaVal == 0)
                {
                    combinedData[destOffset + 0] = 0;
                    combinedData[destOffset + 1] = 0;
                    combinedData[destOffset + 2] = 0;
                    combinedData[destOffset + 3] = 0;
                }
                else
                {
                    combinedData[destOffset + 0] = (byte)(baseCmykData[cmykOffset + 0] * alphaFraction);
                    combinedData[destOffset + 1] = (byte)(baseCmykData[cmykOffset + 1] * alphaFraction);
                    combinedData[destOffset + 2] = (byte)(baseCmykData[cmykOffset + 2] * alphaFraction);
                    combinedData[destOffset + 3] = (byte)(baseCmykData[cmykOffset + 3] * alphaFraction);
                }

                // 白墨通道1：alpha 过渡区叠加额外白色混合
                double gainWhiteFactor1 = (100.0 - TextureOpacity) / 100.0;
                // White channel 1 has three cases. Alpha 0 gives a full 255. Partial alpha adds
                // half the missing coverage to the scaled white. Opaque pixels use only the scaled
                // white. With TextureOpacity 30, white 200 and alpha 128: 200*0.7 = 140, plus
                // 127*0.5 truncated to 63, gives 203.
                byte outWhite1;
                if (alphaVal == 0)
                {
                    outWhite1 = 255;
                }
                else if (alphaVal < 255)
                {
                    byte rawWhite1 = (byte)(whiteDataBuffer[i] * gainWhiteFactor1);
                    byte halfBlendNoAlpha1 = (byte)((255 - alphaVal) * 0.5);
                    // Math.Min works on the int sum, so 200+100 is capped at 255 before the byte
                    // cast instead of wrapping around.
                    outWhite1 = (byte)Math.Min(rawWhite1 + halfBlendNoAlpha1, 255);
                }
                else
                {
                    outWhite1 = (byte)(whiteDataBuffer[i] * gainWhiteFactor1);
                }
                combinedData[destOffset + 4] = outWhite1;

                // 白墨通道2：同样预乘处理
                if (hasWhite2)
                {
                    // Channel 2 follows the same three cases, scaled by TextureOpacity2, whose
                    // default of 30 keeps 70% of the source.
                    double gainWhiteFactor2 = (100.0 - TextureOpacity2) / 100.0;
                    byte outWhite2;
                    if (alphaVal == 0)
                    {
                        outWhite2 = 255;
                    }
                    else if (alphaVal < 255)
                    {
                        byte rawWhite2 = (byte)(whiteDataBuffer2[i] * gainWhiteFactor2);
                        byte halfBlendNoAlpha2 = (byte)((255 - alphaVal) * 0.5);
                        outWhite2 = (byte)Math.Min(rawWhite2 + halfBlendNoAlpha2, 255);
                    }
                    else
                    {
                        outWhite2 = (byte)(whiteDataBuffer2[i] * gainWhiteFactor2);
                    }
                    combinedData[destOffset + 5] = outWhite2;
                }
            }

            // --- 6. 使用 LibTiff 写入包含自定义色版的 TIFF 文件 ---
            List<string> inkList = new List<string>
            {
                "Cyan", "Magenta", "Yellow", "Black", "White Ink 1"
            };
            // The ink names must be in sample order and their count must equal outSamples, which
            // SaveTiffWithSpotAndAlpha checks.
            if (hasWhite2)
                inkList.Add("White Ink 2");

            // Alpha is already folded into the ink values, so no alpha sample is written.
            SaveTiffWithSpotAndAlpha(
                outputPath: outputPath,
                raster: combinedData,
                width: width,
                height: height,
                samplesPerPixel: outSamples,
                inkNames: inkList.ToArray(),
                dpiX: dpiX,
                dpiY: dpiY,
                hasAlpha: false);
        }
        finally
        {
            // 安全清理：无论成功与否，确保删除产生的零时磁盘文件，防止系统TEMP文件夹产生垃圾
            if (tempTiffPath != null && File.Exists(tempTiffPath))
            {
                // Delete failures are swallowed so they cannot replace an exception from the
                // conversion or fail an otherwise finished write.
                try { File.Delete(tempTiffPath); } catch { }
            }
        }

    }
    /// <summary>
    /// Writes an interleaved 8-bit raster as an LZW-compressed separated TIFF with one named ink
    /// per sample. raster must hold width*height*samplesPerPixel bytes row by row. The first four
    /// samples are treated as CMYK and the rest are declared as extra samples.
    /// </summary>
    private static void SaveTiffWithSpotAndAlpha(
    string outputPath,
    byte[] raster,
    int width,
    int height,
    int samplesPerPixel,
    string[] inkNames,
    float dpiX,
    float dpiY,
    bool hasAlpha)
    {
        // At least one sample beyond CMYK is required, and every sample needs exactly one name.
        if (samplesPerPixel < 5)
            throw new ArgumentException("samplesPerPixel 必须 >= 5");

        if (inkNames == null || inkNames.Length != samplesPerPixel)
            throw new ArgumentException("inkNames 长度必须等于 samplesPerPixel");

        // DPI转换
        int dpiXInt = (int)Math.Round(dpiX);
        int dpiYInt = (int)Math.Round(dpiY);

        using (var tif = BitMiracle.LibTiff.Classic.Tiff.Open(outputPath, "w"))
        {
            if (tif == null)
                throw new Exception("无法创建 TIFF 文件");

            // 基本图像信息
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGEWIDTH, width);
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGELENGTH, height);
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.SAMPLESPERPIXEL, (short)samplesPerPixel);
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.BITSPERSAMPLE, (short)8);
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.ORIENTATION, BitMiracle.LibTiff.Classic.Orientation.TOPLEFT);
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.PHOTOMETRIC,
                BitMiracle.LibTiff.Classic.Photometric.SEPARATED);
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.PLANARCONFIG,
                BitMiracle.LibTiff.Classic.PlanarConfig.CONTIG);
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.RESOLUTIONUNIT,
                BitMiracle.LibTiff.Classic.ResUnit.INCH);
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.XRESOLUTION, dpiXInt);
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.YRESOLUTION, dpiYInt);

            // 设置 RowsPerStrip
            int bytesPerRow = width * samplesPerPixel;
            // Strips aim at about 32 KB. Width 1000 with 5 samples is 5000 bytes per row, which
            // gives 6 rows per strip. A row wider than 32 KB gives 0, which is raised to 1, and
            // short images are capped at their height.
            int targetStripSize = 32768; // 32KB
            int rowsPerStrip = Math.Max(1, targetStripSize / bytesPerRow);
            rowsPerStrip = Math.Min(rowsPerStrip, height);
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.ROWSPERSTRIP, rowsPerStrip);

            // INKSET 和 NUMBEROFINKS
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.INKSET, BitMiracle.LibTiff.Classic.InkSet.CMYK);
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.NUMBEROFINKS, (short)samplesPerPixel);

            // INKNAMES - 竖向连接并用 \0 分割
            string inkNamesStr = string.Join("\0", inkNames) + "\0";
            // Every name ends in a NUL, the last one included. Encoding.ASCII turns any non-ASCII
            // character into '?'.
            byte[] inkNamesBytes = Encoding.ASCII.GetBytes(inkNamesStr);
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.INKNAMES, inkNamesBytes.Length, inkNamesBytes);

            // DOTRANGE - 0-255
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.DOTRANGE, 0, 255);

            // EXTRASAMPLES - 专色通道数
            int spotChannels = samplesPerPixel - 4; // 总通道减去前4个CMYK

            // Declares every sample after the first four as an extra sample of type 0
            // (unspecified) rather than alpha; the zero-filled short array supplies those types.
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.EXTRASAMPLES,
                spotChannels,  // count of samples per pixel
                new short[spotChannels]);  // types array, 0 = unspecified

            // 压缩写入
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.COMPRESSION,
                BitMiracle.LibTiff.Classic.Compression.LZW);

            // 写入栅格数据
            byte[] scanline = new byte[width * samplesPerPixel];
            // Copies one row of width*samplesPerPixel bytes at a time, and LZW compression is
            // applied as the strips are written.
            for (int y = 0; y < height; y++)
            {
                Array.Copy(raster, y * width * samplesPerPixel, scanline, 0, width * samplesPerPixel);
                tif.WriteScanline(scanline, y);
            }

            tif.WriteDirectory();
            tif.Close();
        }
    }

    // ==========================================
    // 核心提取算法：生成白墨通道边缘掩膜
    // 先按与白色的 Lab 距离生成二值掩膜，再经形态学腐蚀，取两者之差得到边缘。
    // ==========================================
    public static Mat GenerateWhiteChannel(Mat src, double gradMax, double kernelSize)
    {
        // gradMax is the Lab distance from white at which the mask ends and must be positive;
        // kernelSize is the erosion kernel size and is raised to at least 1.
        if (gradMax <= 0)
        {
            gradMax = 1;
        }
        if (kernelSize < 1)
        {
            kernelSize = 1;
        }
        // 1. 色彩空间变换与特征计算 (提取 sqrt((L-255)^2 + (a-128)^2 + (b-128)^2))
        Mat lab = new Mat();
        // The white reference below assumes 8-bit BGR input, where OpenCV scales L to 0-255 and
        // offsets a and b by 128.
        Cv2.CvtColor(src, lab, ColorConversionCodes.BGR2Lab);

        Mat labFloat = new Mat();
        lab.ConvertTo(labFloat, MatType.CV_32F);

        // (255,128,128) is pure white in OpenCV's 8-bit Lab, so the distance computed next
        // measures how far each pixel is from white.
        Scalar middleGrayLab = new Scalar(255, 128, 128);
        Mat shifted = new Mat(labFloat.Rows, labFloat.Cols, labFloat.Type(), middleGrayLab);
        Mat subtracted = new Mat();
        Cv2.Subtract(labFloat, shifted, subtracted);

        Mat[] splitC = new Mat[3];
        Cv2.Split(subtracted, out splitC); // splitC[0]:L', 1:a, 2:b

        Mat lSq = new Mat(), aSq = new Mat(), bSq = new Mat();
        Cv2.Multiply(splitC[0], splitC[0], lSq);
        Cv2.Multiply(splitC[1], splitC[1], aSq);
        Cv2.Multiply(splitC[2], splitC[2], bSq);

        Mat sum1 = new Mat(), distSq = new Mat(), euclidean = new Mat();
        Cv2.Add(lSq, aSq, sum1);
        Cv2.Add(sum1, bSq, distSq);
        Cv2.Sqrt(distSq, euclidean);

        // 2. 归一化并计算补集 [梯度阵]
        Mat normalized = new Mat();
        // Dividing by gradMax and taking 1 minus the result maps distance 0 to 1 and distance
        // gradMax to 0. Anything farther away goes negative.
        Cv2.Divide(euclidean, new Scalar(gradMax), normalized);

        Mat oneMat = new Mat(euclidean.Rows, euclidean.Cols, MatType.CV_32F, Scalar.All(1.0));
        Cv2.Subtract(oneMat, normalized, normalized); // 补集操作 1 - dist/max

        // 3. 调制成 [0, 255] 灰度掩膜并限制边界
        Mat maskRaw = new Mat();
        Cv2.Multiply(normalized, new Scalar(255), maskRaw);
        // ConvertTo rounds and saturates, so negative values become 0. With gradMax 20, distance
        // 10 gives 0.5*255 = 127.5, stored as 128, while distance 25 goes negative and gives 0.
        // Max and Min then leave the values unchanged.
        maskRaw.ConvertTo(maskRaw, MatType.CV_8UC1);
        Cv2.Max(maskRaw, 0, maskRaw);
        Cv2.Min(maskRaw, 255, maskRaw);

        // 4. 非线性硬拦截截断掩膜边界
        Mat maskInitial = new Mat();
        // Any non-zero value becomes 255, so the mask covers pixels closer to white than about
        // gradMax; a pixel survives only if its scaled value rounds to at least 1.
        Cv2.Threshold(maskRaw, maskInitial, 0, 255, ThresholdTypes.Binary);

        // 5. 形态学腐蚀，并取原掩膜与腐蚀结果之差（边缘）
        Mat maskOut = new Mat();
        // Subtracting the eroded mask leaves a band along the inner edge of each region, and the
        // band widens as kernelSize grows. kernelSize of 1 gives a 1x1 kernel, no erosion and an
        // empty result.
        Mat closekernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new OpenCvSharp.Size(kernelSize, kernelSize));
        Cv2.Erode(maskInitial, maskOut, closekernel, null, 1, BorderTypes.Constant, null);
        Mat edgeMask = new Mat();

        Cv2.Subtract(maskInitial, maskOut, edgeMask);

        // The same Mat is stored in outdata and returned, so a change made through either
        // reference shows in both.
        outdata = edgeMask;
        return edgeMask;
    }

    /// <summary>
    /// Writes an uncompressed single-channel 8-bit TIFF from the average of R, G and B, with white
    /// as 255 and black as 0. Unlike the white channels in GenerateSpotTiff, the value is not
    /// inverted, and no resolution is written.
    /// </summary>
    public static void GenerateGrayTiff(string WhiteinputPath, string outputPath)
    {
        if (string.IsNullOrEmpty(WhiteinputPath))
            throw new ArgumentNullException(nameof(WhiteinputPath));
        if (string.IsNullOrEmpty(outputPath))
            throw new ArgumentNullException(nameof(outputPath));

        // 1. 读取白墨通道1，转换为灰度数据
        int width;
        int height;
        byte[] maskBuffer;

        using (var whiteBmp = new System.Drawing.Bitmap(WhiteinputPath))
        {
            width = whiteBmp.Width;
            height = whiteBmp.Height;
            maskBuffer = new byte[width * height];

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    System.Drawing.Color c = whiteBmp.GetPixel(x, y);
                    // 转换为灰度 (白=255, 黑=0)
                    byte grayScale = (byte)((c.R + c.G + c.B) / 3);
                    int dy = y * width + x;
                    maskBuffer[dy] = grayScale;

                }
            }
        }

        // 2. 写入灰度TIFF文件
        using (var tif = BitMiracle.LibTiff.Classic.Tiff.Open(outputPath, "w"))
        {
            if (tif == null)
                throw new Exception("无法创建输出文件。");

            // 设置 TIFF 属性（单通道灰度模式）
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGEWIDTH, width);
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGELENGTH, height);
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.SAMPLESPERPIXEL, 1);
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.BITSPERSAMPLE, 8);
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.PHOTOMETRIC, BitMiracle.LibTiff.Classic.Photometric.MINISBLACK); // 灰度模式
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.ORIENTATION, BitMiracle.LibTiff.Classic.Orientation.TOPLEFT);
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.PLANARCONFIG, BitMiracle.LibTiff.Classic.PlanarConfig.CONTIG);
            tif.SetField(BitMiracle.LibTiff.Classic.TiffTag.COMPRESSION, BitMiracle.LibTiff.Classic.Compression.NONE);

            // 逐行写入
            for (int y = 0; y < height; y++)
            {
                // A fresh row buffer of width bytes is made for each line and filled from the
                // row-major buffer.
                byte[] scanline = new byte[width];
                System.Array.Copy(maskBuffer, y * width, scanline, 0, width);
                tif.WriteScanline(scanline, y);
            }

            tif.WriteDirectory();
        }
    }
    /// <summary>
    /// Selects the 4-connected region around seed whose pixels lie within tolerance of the seed
    /// pixel, and returns the inverted mask at the size of src. seed must lie inside the image.
    /// 4-channel input is reduced to BGR, and 1- or 3-channel input is used as is.
    /// </summary>
    public static Mat GenerateGlossMask(Mat src, OpenCvSharp.Point seed, double tolerance)
    {

        // 1. 将输入图像统一为 1 或 3 通道
        Mat gray = new Mat();

        // 根据原图通道数灵活转换
        if (src.Channels() == 4)
        {
            // BGRA 转 BGR
            Cv2.CvtColor(src, gray, ColorConversionCodes.BGRA2BGR);
        }
        else if (src.Channels() == 1 || src.Channels() == 3)
        {
            // 已是灰度 或 BGR
            gray = src.Clone();
        }
        else
        {
            throw new ArgumentException("Input image must have 1, 3, or 4 channels.");
        }

        // 2. 初始化庶用掩膜（需比原图大2像素）
        Mat mask = new Mat(src.Rows + 2, src.Cols + 2, MatType.CV_8UC1, Scalar.All(0));

        // 3. 配置阈值参数与连通性
        Scalar loDiff = new Scalar(tolerance, tolerance, tolerance);
        // The same tolerance applies to every channel, so seed value 100 with tolerance 10 accepts
        // 90 to 110. FixedRange compares each pixel with the seed, not with its neighbour, so the
        // range does not drift across gradients. MaskOnly leaves gray untouched and marks reached
        // pixels only in mask.
        Scalar upDiff = new Scalar(tolerance, tolerance, tolerance);

        // 4. 执行泛洪填充
        Cv2.FloodFill(
            gray,
            mask,
            seed,
            Scalar.All(0),
            out Rect boundingRect,
            loDiff,
            upDiff,
            FloodFillFlags.FixedRange | FloodFillFlags.MaskOnly | FloodFillFlags.Link4);

        // 5. 截取有效掩膜区域：弥除边界补偿
        Mat glossMask = mask[new OpenCvSharp.Range(1, src.Rows + 1), new OpenCvSharp.Range(1, src.Cols + 1)].Clone();

        // Inversion turns unreached pixels, which are 0 in the mask, into 255, and turns reached
        // ones into the complement of the fill value.
        Mat inverted = new Mat();
        Cv2.BitwiseNot(glossMask, inverted); // 按位取反
        return inverted;

    }
    /// <summary>
    /// Selects every pixel whose B, G and R each lie within tolerance of the clicked pixel, whether
    /// or not it is connected to it, and returns the inverted mask. Unlike GenerateGlossMask, it
    /// rejects empty images and seeds outside the image.
    /// </summary>
    public static Mat GenerateGlossMaskByColor(Mat src, OpenCvSharp.Point seed, double tolerance)
    {
        if (src.Empty())
            throw new ArgumentException("源图像为空");

        if (seed.X < 0 || seed.Y < 0 || seed.X >= src.Cols || seed.Y >= src.Rows)
            throw new ArgumentException("点击点超出范围");


        // 2. 统一转为 BGR（彩色）
        Mat bgrImage = new Mat();
        // Grey input is expanded to BGR so the clicked colour can always be read as three bytes.
        if (src.Channels() == 4)
            Cv2.CvtColor(src, bgrImage, ColorConversionCodes.BGRA2BGR);
        else if (src.Channels() == 1)
            Cv2.CvtColor(src, bgrImage, ColorConversionCodes.GRAY2BGR);
        else
            bgrImage = src.Clone();  // 已是彩色

        // 2. 获取点击点颜色（BGR）
        Vec3b clickedColor = bgrImage.At<Vec3b>(seed.Y, seed.X);


        // Prints the clicked colour to the console.
        Console.WriteLine($"点击颜色: B={clickedColor[0]}, G={clickedColor[1]}, R={clickedColor[2]}");

        // 3. 定义容差范围（BGR通道）
        Scalar lowerBound = new Scalar(
            Math.Max(clickedColor[0] - tolerance, 0),    // B降
            Math.Max(clickedColor[1] - tolerance, 0),    // G降
            Math.Max(clickedColor[2] - tolerance, 0));   // R降

        // Both bounds are clamped to 0-255: a clicked B of 240 with tolerance 30 gives 210 to 255,
        // and a B of 20 gives 0 to 50.
        Scalar upperBound = new Scalar(
            Math.Min(clickedColor[0] + tolerance, 255),  // B升
            Math.Min(clickedColor[1] + tolerance, 255),  // G升
            Math.Min(clickedColor[2] + tolerance, 255)); // R升

        // 4. 生成掩膜（白色=匹配）
        Mat glossMask = new Mat();
        // InRange sets 255 where all three channels lie within their bounds and 0 elsewhere.
        Cv2.InRange(bgrImage, lowerBound, upperBound, glossMask);

        // 5. 计算统计信息
        double maskMin, maskMax;
        // These statistics are only logged and do not change the result.
        Cv2.MinMaxLoc(glossMask, out maskMin, out maskMax);
        Console.WriteLine($"Mask范围: min={maskMin}, max={maskMax}");

        // Inverted in place on the same Mat, so matched pixels end up 0 and all others 255.
        Cv2.BitwiseNot(glossMask, glossMask);
        return glossMask;
    }


}
