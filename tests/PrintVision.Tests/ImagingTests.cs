/*
 * Tests the imaging code of PrintVision: RGB to CMYK conversion through ColorConvertLcms and
 * WhiteTIFF, spot and gray TIFFs, the white channel and gloss masks, the PSD with a spot channel,
 * and the wallpaper embedding. Inputs are made in a temporary directory for each instance, PNGs
 * pixel by pixel through GDI+ and TIFFs through LibTiff.Net in CmykTiff. Outputs are read back
 * with LibTiff.Net through TiffPixels, or parsed as raw PSD bytes with BigEndian and ResourceIds.
 * Both CMYK converters must pass the same checks in AssertWhiteRedBlackCmyk, including embedding
 * the same ICC profile byte for byte.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using BitMiracle.LibTiff.Classic;
using OpenCvSharp;
using PrintVision;
using Xunit;
using Color = System.Drawing.Color;

public class ImagingTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "img_" + Guid.NewGuid().ToString("N"));

    public ImagingTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// pixel(x, y) gives each pixel's colour. The default 32-bit ARGB format keeps alpha in the
    /// PNG; 24-bit RGB gives an image without alpha.
    /// </summary>
    private string Png(string name, int w, int h, Func<int, int, Color> pixel, PixelFormat format = PixelFormat.Format32bppArgb)
    {
        string path = Path.Combine(_dir, name);
        using (var bmp = new Bitmap(w, h, format))
        {
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    bmp.SetPixel(x, y, pixel(x, y));
            bmp.Save(path, ImageFormat.Png);
        }
        return path;
    }

    // The pixels of a contiguous 8-bit TIFF, row by row, with its samples per pixel.
    private static byte[] TiffPixels(Tiff tif, out int samples)
    {
        // LibTiff.Net's GetField returns an array of values; for these tags element 0 holds the
        // number.
        int w = tif.GetField(TiffTag.IMAGEWIDTH)[0].ToInt(), h = tif.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
        samples = tif.GetField(TiffTag.SAMPLESPERPIXEL)[0].ToInt();
        // Assumes 8 bits per sample stored contiguously; only the first w * samples bytes of each
        // scanline are copied, so any padding in the scanline buffer is dropped.
        var pixels = new byte[w * h * samples];
        var line = new byte[tif.ScanlineSize()];
        for (int y = 0; y < h; y++)
        {
            tif.ReadScanline(line, y);
            Array.Copy(line, 0, pixels, y * w * samples, w * samples);
        }
        return pixels;
    }

    /// <summary>
    /// Loaded once for the class from the ICC folder beside the test binaries; the outputs must
    /// embed exactly these bytes.
    /// </summary>
    private static readonly byte[] CmykIcc = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "ICC", "ISOcoated_v2_300_eci.icc"));

    // White, pure red and black, side by side.
    private string WhiteRedBlack() =>
        Png("wrb.png", 3, 1, (x, y) => x == 0 ? Color.White : x == 1 ? Color.Red : Color.Black, PixelFormat.Format24bppRgb);

    private static void AssertWhiteRedBlackCmyk(Tiff tif)
    {
        Assert.Equal(4, tif.GetField(TiffTag.SAMPLESPERPIXEL)[0].ToInt());
        Assert.Equal(Photometric.SEPARATED, (Photometric)tif.GetField(TiffTag.PHOTOMETRIC)[0].ToInt());
        // For the ICC profile tag, element 1 of the returned array carries the profile bytes.
        Assert.Equal(CmykIcc, tif.GetField(TiffTag.ICCPROFILE)[1].GetBytes());
        // Four bytes for each pixel: white is px[0..3], red px[4..7] and black px[8..11], each in
        // C, M, Y, K order.
        byte[] px = TiffPixels(tif, out _);
        // White takes no ink.
        Assert.All(px.Take(4), v => Assert.True(v <= 3, $"white gives ink {v}"));
        // Red is magenta and yellow, without cyan: the R and B bytes were not mixed up.
        Assert.True(px[4] < 20 && px[5] > 150 && px[6] > 150, $"red gives {px[4]},{px[5]},{px[6]},{px[7]}");
        // Black inks heavily.
        Assert.True(px[8] + px[9] + px[10] + px[11] > 500);
    }

    [Fact]
    public void ColorConvertLcmsWritesLzwCmykTiffWithProfile()
    {
        string output = Path.Combine(_dir, "out.tif");
        // Same output path for both calls: the second call must throw before it writes anything
        // that matters to this test.
        ColorConvertLcms.ConvertImageRgbToCmyk(WhiteRedBlack(), output);

        using (var tif = Tiff.Open(output, "r"))
        {
            Assert.Equal(Compression.LZW, (Compression)tif.GetField(TiffTag.COMPRESSION)[0].ToInt());
            AssertWhiteRedBlackCmyk(tif);
        }
        Assert.Throws<FileNotFoundException>(() => ColorConvertLcms.ConvertImageRgbToCmyk(Path.Combine(_dir, "none.png"), output));
    }

    [Fact]
    public void WhiteTiffConvertWritesUncompressedCmykAndItsResolution()
    {
        // An RGB TIFF carries its resolution through GDI+ on every platform.
        string input = CmykTiff("rgb150.tif", 3, 1, PlanarConfig.CONTIG, 150, 3, Photometric.RGB, (s, i) => (byte)(i == 0 || i == 1 && s == 0 ? 255 : 0));
        string output = Path.Combine(_dir, "out.tif");
        WhiteTIFF.ConvertImageRgbToCmyk(input, output, out float dpiX, out float dpiY);

        // The third argument compares the floats rounded to one decimal place.
        Assert.Equal(150f, dpiX, 1);
        Assert.Equal(150f, dpiY, 1);
        using (var tif = Tiff.Open(output, "r"))
        {
            // WhiteTIFF writes uncompressed data where ColorConvertLcms uses LZW; the pixel checks
            // are the same.
            Assert.Equal(Compression.NONE, (Compression)tif.GetField(TiffTag.COMPRESSION)[0].ToInt());
            Assert.Equal(150f, tif.GetField(TiffTag.XRESOLUTION)[0].ToFloat(), 1);
            AssertWhiteRedBlackCmyk(tif);
        }

        // A bitmap without a resolution falls back to 72.
        string bmp = Path.Combine(_dir, "nores.bmp");
        using (var b = new Bitmap(2, 2)) b.Save(bmp, ImageFormat.Bmp);
        WhiteTIFF.ConvertImageRgbToCmyk(bmp, output, out dpiX, out _);
        Assert.Equal(72f, dpiX);
    }

    [Fact]
    public void SpotTiffAddsWhiteInksAndFoldsAlpha()
    {
        // Opaque black, half-transparent black and fully transparent black.
        string input = Png("in.png", 3, 1, (x, y) => Color.FromArgb(x == 0 ? 255 : x == 1 ? 128 : 0, 0, 0, 0));
        float dpi;
        // The PNG's resolution as GDI+ reports it; the spot TIFF must carry it, rounded.
        using (var bmp = new Bitmap(input)) dpi = bmp.HorizontalResolution;
        string white1 = Png("w1.png", 3, 1, (x, y) => Color.FromArgb(100, 100, 100));
        string white2 = Png("w2.png", 3, 1, (x, y) => Color.FromArgb(0, 0, 0));
        string baseCmyk = Path.Combine(_dir, "base.tif");
        // Plain CMYK of the same input, as the reference for the ink bytes of the spot TIFF.
        WhiteTIFF.ConvertImageRgbToCmyk(input, baseCmyk, out _, out _);
        byte[] cmyk;
        using (var tif = Tiff.Open(baseCmyk, "r")) cmyk = TiffPixels(tif, out _);

        string one = Path.Combine(_dir, "one.tif");
        WhiteTIFF.GenerateSpotTiff(input, white1, null, one, TextureOpacity: 20);
        using (var tif = Tiff.Open(one, "r"))
        {
            // Five samples for each pixel here, so pixel 1 starts at byte 5 and pixel 2 at byte
            // 10.
            byte[] px = TiffPixels(tif, out int samples);
            Assert.Equal(5, samples);
            Assert.Equal(Math.Round(dpi), tif.GetField(TiffTag.XRESOLUTION)[0].ToFloat());
            Assert.Equal("Cyan\0Magenta\0Yellow\0Black\0White Ink 1\0", tif.GetField(TiffTag.INKNAMES)[0].ToString());
            // Opaque: the inks pass, white is 255 - 100 inverted with 20% taken off.
            Assert.Equal(cmyk.Take(4), px.Take(4));
            // White is (255 - 100) * (1 - 20 / 100) = 155 * 0.8 = 124 after the cast.
            Assert.Equal((byte)(155 * 0.8), px[4]);
            // Alpha 128 scales the inks and adds half the missing cover to white.
            for (int c = 0; c < 4; c++)
                Assert.Equal((byte)(cmyk[4 + c] * (128 / 255f)), px[5 + c]);
            // The missing cover is 255 - 128 = 127; half of it is 63 in integers, so white becomes
            // 124 + 63 = 187.
            Assert.Equal((byte)(155 * 0.8) + 63, px[9]);
            // Alpha 0: no colour, full white.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 255 }, px.Skip(10).Take(5));
        }

        string two = Path.Combine(_dir, "two.tif");
        // No TextureOpacity is given, so six samples come out: CMYK, white ink 1 and white ink 2.
        WhiteTIFF.GenerateSpotTiff(input, white1, white2, two);
        using (var tif = Tiff.Open(two, "r"))
        {
            byte[] px = TiffPixels(tif, out int samples);
            Assert.Equal(6, samples);
            Assert.EndsWith("White Ink 1\0White Ink 2\0", tif.GetField(TiffTag.INKNAMES)[0].ToString());
            // White ink 1 is the inverted 100, 155, with nothing taken off; white ink 2 comes from
            // black, inverted to 255, and is expected at 255 * 0.7, which truncates to 178.
            Assert.Equal(155, px[4]);
            Assert.Equal((byte)(255 * 0.7), px[5]);
        }

        string small = Png("small.png", 2, 1, (x, y) => Color.White);
        // Assert.Throws checks the exact type, so a subclass of Exception would fail it. A 2 by 1
        // white image does not match the 3 by 1 input.
        Assert.Throws<Exception>(() => WhiteTIFF.GenerateSpotTiff(input, small, null, Path.Combine(_dir, "bad.tif")));
    }

    [Fact]
    public void GrayTiffKeepsTheAverageUninverted()
    {
        // (100 + 150 + 200) / 3 = 150, and white stays 255, so the gray values are not inverted.
        string input = Png("g.png", 2, 1, (x, y) => x == 0 ? Color.FromArgb(100, 150, 200) : Color.White);
        string output = Path.Combine(_dir, "g.tif");
        WhiteTIFF.GenerateGrayTiff(input, output);

        using (var tif = Tiff.Open(output, "r"))
        {
            Assert.Equal(Photometric.MINISBLACK, (Photometric)tif.GetField(TiffTag.PHOTOMETRIC)[0].ToInt());
            Assert.Equal(new byte[] { 150, 255 }, TiffPixels(tif, out int samples));
            Assert.Equal(1, samples);
        }
    }

    [Fact]
    public void WhiteChannelIsABandAlongTheNearWhiteRegion()
    {
        // A 60 by 60 image of dark grey 40 with a filled white square covering rows and columns 10
        // to 49.
        using var src = new Mat(60, 60, MatType.CV_8UC3, new Scalar(40, 40, 40));
        Cv2.Rectangle(src, new Rect(10, 10, 40, 40), new Scalar(255, 255, 255), -1);

        // The returned Mat is the very object held in the static WhiteTIFF.outdata.
        Mat band = WhiteTIFF.GenerateWhiteChannel(src, 20, 5);

        Assert.Same(band, WhiteTIFF.outdata);
        // At takes (row, column): (10, 30) is on the square's top edge and (30, 49) on its right
        // edge.
        Assert.Equal(255, band.At<byte>(10, 30));   // the region's edge
        Assert.Equal(255, band.At<byte>(30, 49));
        Assert.Equal(0, band.At<byte>(30, 30));     // its inside
        Assert.Equal(0, band.At<byte>(5, 5));       // the dark surround
        // Column 55 is six pixels right of the square's last column, 49.
        Assert.Equal(0, band.At<byte>(30, 55));
    }

    [Fact]
    public void GlossMaskTakesTheConnectedRegionAndMaskByColorEveryMatch()
    {
        // 40 rows by 60 columns, black. Scalars are in B, G, R order, so the squares are red 200
        // and red 205, 5 apart and within the tolerance of 10.
        using var src = new Mat(40, 60, MatType.CV_8UC3, new Scalar(0, 0, 0));
        Cv2.Rectangle(src, new Rect(5, 5, 10, 10), new Scalar(0, 0, 200), -1);
        Cv2.Rectangle(src, new Rect(40, 5, 10, 10), new Scalar(0, 0, 205), -1);
        // OpenCvSharp's Point is (x, y), while At below takes (row, column); (8, 8) is inside the
        // left square.
        var seed = new OpenCvSharp.Point(8, 8);

        Mat connected = WhiteTIFF.GenerateGlossMask(src, seed, 10);
        Assert.Equal(new OpenCvSharp.Size(60, 40), connected.Size());
        Assert.NotEqual(255, connected.At<byte>(8, 8));  // reached: the inverted fill value
        // Row 8, column 45 is inside the right square, which is close enough in colour but is not
        // joined to the seed.
        Assert.Equal(255, connected.At<byte>(8, 45));    // same colour, not connected
        Assert.Equal(255, connected.At<byte>(30, 30));

        Mat every = WhiteTIFF.GenerateGlossMaskByColor(src, seed, 10);
        Assert.Equal(0, every.At<byte>(8, 8));
        Assert.Equal(0, every.At<byte>(8, 45));
        // By colour, both squares give 0, while the black background gives 255.
        Assert.Equal(255, every.At<byte>(30, 30));

        // x = 60 is one past the last column of a 60-wide image; the exact type ArgumentException
        // is expected.
        Assert.Throws<ArgumentException>(() => WhiteTIFF.GenerateGlossMaskByColor(src, new OpenCvSharp.Point(60, 0), 10));
    }

    // Sample s of pixel i is value(s, i), by default 10 * s + i.
    private string CmykTiff(string name, int w, int h, PlanarConfig planar, double dpi, int samples = 4, Photometric photometric = Photometric.SEPARATED, Func<int, int, byte> value = null)
    {
        // For example, with the default, sample 2 of pixel 4 is 24.
        value ??= (s, i) => (byte)(10 * s + i);
        string path = Path.Combine(_dir, name);
        using (var tif = Tiff.Open(path, "w"))
        {
            tif.SetField(TiffTag.IMAGEWIDTH, w);
            tif.SetField(TiffTag.IMAGELENGTH, h);
            tif.SetField(TiffTag.SAMPLESPERPIXEL, samples);
            tif.SetField(TiffTag.BITSPERSAMPLE, 8);
            tif.SetField(TiffTag.PHOTOMETRIC, photometric);
            tif.SetField(TiffTag.PLANARCONFIG, planar);
            // A dpi of 0 writes no resolution tags at all.
            if (dpi > 0)
            {
                tif.SetField(TiffTag.XRESOLUTION, dpi);
                tif.SetField(TiffTag.YRESOLUTION, dpi);
                tif.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
            }
            if (planar == PlanarConfig.CONTIG)
            {
                for (int y = 0; y < h; y++)
                    tif.WriteScanline(Enumerable.Range(0, w * samples).Select(k => value(k % samples, y * w + k / samples)).ToArray(), y);
            }
            else
            {
                // For a separate layout, one strip per sample holds the whole image, so strip s is
                // the plane of sample s with w * h bytes.
                tif.SetField(TiffTag.ROWSPERSTRIP, h);
                for (int s = 0; s < samples; s++)
                    tif.WriteEncodedStrip(s, Enumerable.Range(0, w * h).Select(i => value(s, i)).ToArray(), w * h);
            }
        }
        return path;
    }

    /// <summary>
    /// PSD numbers are big-endian: the bytes are read most significant first, so 0x00 0x2C reads as
    /// 44.
    /// </summary>
    private static int BigEndian(byte[] b, int at, int count)
    {
        int v = 0;
        for (int i = 0; i < count; i++) v = (v << 8) | b[at + i];
        return v;
    }

    private static List<int> ResourceIds(byte[] psd, out int resourceEnd, out int imageData)
    {
        // The PSD header is 26 bytes long; the color mode data section's length follows it, and
        // then the image resources section's length.
        int colorModeLength = BigEndian(psd, 26, 4);
        int at = 30 + colorModeLength;
        int length = BigEndian(psd, at, 4);
        int end = at + 4 + length;
        var ids = new List<int>();
        // Each block is "8BIM", a 2-byte id, a name taken here to be empty (2 bytes), a 4-byte
        // data length, and then the data padded to an even length: 5 bytes of data give a step of
        // 12 + 5 + 1 = 18.
        for (at += 4; at < end;)
        {
            Assert.Equal("8BIM", Encoding.ASCII.GetString(psd, at, 4));
            ids.Add(BigEndian(psd, at + 4, 2));
            int dataLength = BigEndian(psd, at + 8, 4);
            at += 12 + dataLength + dataLength % 2;
        }
        resourceEnd = end;
        // After the resources comes the layer and mask section with its own 4-byte length; the
        // image data starts right after it.
        imageData = end + 4 + BigEndian(psd, end, 4);
        return ids;
    }

    [Theory]
    [InlineData(PlanarConfig.CONTIG, 300.0)]
    [InlineData(PlanarConfig.SEPARATE, 0.0)]
    public void SpotChannelPsdHoldsCmykPlanesAndTheSpotPlane(PlanarConfig planar, double dpi)
    {
        string input = CmykTiff("cmyk.tif", 3, 2, planar, dpi);
        string output = Path.Combine(_dir, "out.psd");
        // The spot plane is expected to be filled with 200 everywhere, as the plane check below
        // shows.
        TiffSpotChannelGenerator.GenerateWhiteSpotChannel(input, output, "White", 200);

        byte[] psd = File.ReadAllBytes(output);
        Assert.Equal("8BPS", Encoding.ASCII.GetString(psd, 0, 4));
        // The channel count sits at offset 12, after the 4-byte signature, 2-byte version and 6
        // reserved bytes: CMYK plus the spot channel is 5.
        Assert.Equal(5, BigEndian(psd, 12, 2));
        Assert.Equal(2, BigEndian(psd, 14, 4));   // height before width
        Assert.Equal(3, BigEndian(psd, 18, 4));
        Assert.Equal(4, BigEndian(psd, 24, 2));   // CMYK mode

        var ids = ResourceIds(psd, out int resourceEnd, out int at);
        // The resolution block 1005 comes last, and only when the TIFF had a resolution.
        Assert.Equal(dpi > 0 ? new[] { 1006, 1007, 1008, 1009, 1005 } : new[] { 1006, 1007, 1008, 1009 }, ids);
        if (dpi > 0)
            Assert.Equal(300 << 16, BigEndian(psd, resourceEnd - 16, 4));   // 16.16 fixed point
        // Block 1007's data, 12 bytes past its signature, holds five 14-byte records; the kind
        // byte of the last is 2, a spot channel.
        int records = Enumerable.Range(0, resourceEnd).First(i => BigEndian(psd, i, 4) == 0x3842494D && BigEndian(psd, i + 4, 2) == 1007) + 12;
        Assert.Equal(new byte[] { 0, 0, 0, 0, 2 }, Enumerable.Range(0, 5).Select(r => psd[records + 14 * r + 12]));
        // Compression 0 means raw planes.
        Assert.Equal(0, BigEndian(psd, at, 2));   // one compression word before all planes
        at += 2;
        for (int ch = 0; ch < 5; ch++)
        {
            byte[] plane = psd.Skip(at).Take(6).ToArray();
            // The PSD stores CMYK inverted: channel ch of pixel i is 255 - (10 * ch + i), so
            // channel 2 of pixel 3 is 255 - 23 = 232. The spot plane is 200, not inverted. Each
            // plane holds 3 * 2 = 6 bytes.
            Assert.Equal(ch < 4 ? Enumerable.Range(0, 6).Select(i => (byte)(255 - (10 * ch + i))) : Enumerable.Repeat((byte)200, 6), plane);
            at += 6;
        }
        // The file ends right after the five planes.
        Assert.Equal(psd.Length, at);
    }

    [Fact]
    public void SpotChannelRefusesRgbTiff()
    {
        string rgb = CmykTiff("rgb.tif", 2, 2, PlanarConfig.CONTIG, 0, 3, Photometric.RGB);
        // Exact type again: a subclass of Exception would fail the check.
        Assert.Throws<Exception>(() => TiffSpotChannelGenerator.GenerateWhiteSpotChannel(rgb, Path.Combine(_dir, "x.psd")));
    }

    [Fact]
    public void WallpaperLandsInBrightQuadrilateralsOnly()
    {
        string test = Path.Combine(_dir, "test.png");
        using (var img = new Mat(200, 300, MatType.CV_8UC3, new Scalar(0, 0, 0)))
        {
            // Covers columns 50 to 149 and rows 40 to 99.
            Cv2.Rectangle(img, new Rect(50, 40, 100, 60), new Scalar(255, 255, 255), -1);   // the target
            Cv2.Circle(img, new OpenCvSharp.Point(230, 60), 30, new Scalar(255, 255, 255), -1);   // not four-cornered
            Cv2.Rectangle(img, new Rect(200, 150, 15, 15), new Scalar(255, 255, 255), -1);  // too small
            Cv2.ImWrite(test, img);
        }
        string wallpaper = Path.Combine(_dir, "wall.png");
        // Scalar(255, 0, 0) in B, G, R order is pure blue.
        using (var wall = new Mat(10, 10, MatType.CV_8UC3, new Scalar(255, 0, 0)))
            Cv2.ImWrite(wallpaper, wall);
        string output = Path.Combine(_dir, "embedded.png");

        ImageEmbedder.EmbedWallpaper(test, wallpaper, output);

        using var result = Cv2.ImRead(output);
        // At takes (row, column): (70, 100) is inside the target and (41, 51) one pixel inside its
        // top left corner; (120, 100) is black below it, while the circle's centre (60, 230) and
        // the small square's (157, 207) stay white.
        Assert.Equal(new Vec3b(255, 0, 0), result.At<Vec3b>(70, 100));
        Assert.Equal(new Vec3b(255, 0, 0), result.At<Vec3b>(41, 51));
        Assert.Equal(new Vec3b(0, 0, 0), result.At<Vec3b>(120, 100));
        Assert.Equal(new Vec3b(255, 255, 255), result.At<Vec3b>(60, 230));
        Assert.Equal(new Vec3b(255, 255, 255), result.At<Vec3b>(157, 207));
    }
}
