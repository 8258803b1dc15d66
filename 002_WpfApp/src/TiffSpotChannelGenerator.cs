/*
 * Turns an 8-bit CMYK TIFF into a five-channel Photoshop document whose fifth channel is a named
 * spot channel filled with one constant value. GenerateWhiteSpotChannel reads the TIFF into
 * separate per-channel planes. It then writes the header, asks BuildPhotoshopIRB_Full for the
 * image resource section, and finally writes one compression word and the planes uncompressed.
 * The resource builder relies on BuildPascalStringSeries and WriteResourceBlock for
 * length-prefixed, even-padded fields. Every
 * multi-byte number goes through the BigEndian helpers because the format is big-endian whatever
 * the host byte order.
 */
using BitMiracle.LibTiff.Classic;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

public class TiffSpotChannelGenerator
{
    /// <summary>
    /// spotValue is copied into every pixel of the fifth plane, so the default 255 gives a fully
    /// covered spot channel. spotChannelName is encoded as ASCII, so non-ASCII characters become
    /// '?'. A name longer than 255 bytes throws from the resource builder after the output file has
    /// already been created.
    /// </summary>
    public static void GenerateWhiteSpotChannel(string inputPath, string outputPath, string spotChannelName = "WhiteSpot", byte spotValue = 255)
    {
        // --- 读取 CMYK TIFF ---
        using (Tiff input = Tiff.Open(inputPath, "r"))
        {
            if (input == null) throw new Exception("Failed to open input TIFF file.");

            var widthField = input.GetField(TiffTag.IMAGEWIDTH);
            var heightField = input.GetField(TiffTag.IMAGELENGTH);
            var samplesField = input.GetField(TiffTag.SAMPLESPERPIXEL);
            var bitsField = input.GetField(TiffTag.BITSPERSAMPLE);
            var photoField = input.GetField(TiffTag.PHOTOMETRIC);
            var planarField = input.GetField(TiffTag.PLANARCONFIG);

            // Planar configuration is left out of this check because TIFF treats a missing tag as
            // contiguous, which the default below mirrors.
            if (widthField == null || heightField == null || samplesField == null || bitsField == null || photoField == null)
                throw new Exception("Missing required TIFF tags in input file.");

            int width = widthField[0].ToInt();
            int height = heightField[0].ToInt();
            short samplesPerPixel = samplesField[0].ToShort();
            short bitsPerSample = bitsField[0].ToShort();
            Photometric photometric = (Photometric)photoField[0].ToInt();
            PlanarConfig planar = PlanarConfig.CONTIG;

            if (planarField != null && planarField.Length > 0)
                planar = (PlanarConfig)planarField[0].ToInt();

            // Only four 8-bit samples with separated photometric pass, so RGB, 16-bit or
            // CMYK-plus-alpha input is rejected here. Both read branches can therefore assume
            // exactly four one-byte samples per pixel.
            if (samplesPerPixel != 4 || bitsPerSample != 8 || photometric != Photometric.SEPARATED)
                throw new Exception("Input TIFF must be 4-channel (CMYK), 8 bits per sample, with separated photometric interpretation.");

            // --- 读取 CMYK 数据，按通道存储 ---
            byte[][] channels = new byte[5][]; // 0-3 CMYK, 4 spot
            // Each plane holds width*height bytes in row-major order, the same layout the image
            // data section is written in; only the CMYK values are inverted on the way out.
            for (int i = 0; i < 5; i++)
                channels[i] = new byte[width * height];

            // Contiguous files interleave C,M,Y,K per pixel in one scanline. With width 3, pixel
            // x=2 of row 1 comes from scanline bytes 8..11 and lands at plane index 1*3+2 = 5.
            if (planar == PlanarConfig.CONTIG)
            {
                byte[] scanline = new byte[width * 4];
                for (int row = 0; row < height; row++)
                {
                    input.ReadScanline(scanline, row);
                    for (int x = 0; x < width; x++)
                    {
                        int idx = row * width + x;
                        channels[0][idx] = scanline[x * 4 + 0];
                        channels[1][idx] = scanline[x * 4 + 1];
                        channels[2][idx] = scanline[x * 4 + 2];
                        channels[3][idx] = scanline[x * 4 + 3];
                        channels[4][idx] = spotValue;
                    }
                }
            }
            else
            {
                // In separate-plane files each scanline call with a sample index returns one
                // channel's row, so one width-sized buffer is reused for all four channels.
                byte[] scanline = new byte[width];
                for (int row = 0; row < height; row++)
                {
                    input.ReadScanline(scanline, row, 0); // C
                    for (int x = 0; x < width; x++) channels[0][row * width + x] = scanline[x];
                    input.ReadScanline(scanline, row, 1); // M
                    for (int x = 0; x < width; x++) channels[1][row * width + x] = scanline[x];
                    input.ReadScanline(scanline, row, 2); // Y
                    for (int x = 0; x < width; x++) channels[2][row * width + x] = scanline[x];
                    input.ReadScanline(scanline, row, 3); // K
                    for (int x = 0; x < width; x++) channels[3][row * width + x] = scanline[x];
                }
                // The per-channel loops above never touch the spot plane, so it is filled in its
                // own pass here.
                for (int i = 0; i < width * height; i++)
                    channels[4][i] = spotValue;
            }

            // --- 读取原 TIFF 其他关键信息 ---
            var xresField = input.GetField(TiffTag.XRESOLUTION);
            // Any of these may be null; BuildPhotoshopIRB_Full then leaves out the resolution
            // block instead of inventing a value.
            var yresField = input.GetField(TiffTag.YRESOLUTION);
            var unitField = input.GetField(TiffTag.RESOLUTIONUNIT);

            // --- 写 PSD 文件，带正确资源块 ---
            using (FileStream fs = new FileStream(outputPath, FileMode.Create))
            using (BinaryWriter bw = new BinaryWriter(fs))
            {
                // The header from here to the colour mode is 26 bytes: signature, version, six
                // zero bytes, channel count, height, width, depth and mode, with height written
                // before width.
                bw.Write(System.Text.Encoding.ASCII.GetBytes("8BPS")); // Signature
                bw.Write(BigEndian((ushort)1)); // Version = 1
                bw.Write(new byte[6]); // Reserved

                // Five must agree with the five planes, the five names in block 1008 and the
                // slices loop; changing the channel count means changing all of them.
                bw.Write(BigEndian((ushort)5)); // Channel count
                bw.Write(BigEndian((uint)height));
                bw.Write(BigEndian((uint)width));
                bw.Write(BigEndian((ushort)8)); // Depth
                bw.Write(BigEndian((ushort)4)); // Color Mode = 4 (CMYK)

                bw.Write(BigEndian((uint)0)); // Color Mode Data Length = 0

                // Build Image Resource Blocks with full info
                byte[] irb = BuildPhotoshopIRB_Full(spotChannelName, 4,
                    xresField: xresField,
                    yresField: yresField,
                    unitField: unitField
                );

                // The resource section is length-prefixed, so its size goes first; every block
                // inside is already padded to an even length.
                bw.Write(BigEndian((uint)irb.Length));
                bw.Write(irb);

                bw.Write(BigEndian((uint)0)); // Layer and Mask Information Length = 0

                // Write image data in CMYK + Spot order
                ushort compression = 0; // raw
                // One two-byte compression value of 0 precedes all the planes, each written as
                // width*height raw bytes, in the same C, M, Y, K, spot order as the names in block
                // 1008. PSD stores CMYK ink inverted (255 is no ink), so those four planes are
                // written as 255 - value; the spot plane goes out as it is.
                bw.Write(BigEndian(compression));
                for (int ch = 0; ch < 5; ch++)
                {
                    for (int i = 0; ch < 4 && i < channels[ch].Length; i++)
                        channels[ch][i] = (byte)(255 - channels[ch][i]);
                    bw.Write(channels[ch]);
                }
            }
        }
    }


    // --- 完整的 Photoshop Image Resource Blocks 构建 ---
    private static byte[] BuildPhotoshopIRB_Full(string spotName, int channelIndexZeroBased,
        FieldValue[] xresField = null, FieldValue[] yresField = null, FieldValue[] unitField = null)
    {
        // Blocks go into one buffer in the order 1006, 1007, 1008, 1009 and, when resolution is
        // known, 1005. Each is wrapped by WriteResourceBlock, so the returned array is the
        // complete resource section.
        using (var ms = new MemoryStream())
        {
            // 只写 Spot 名称（1006）
            var namesData = BuildPascalStringSeries(new[] { spotName });
            WriteResourceBlock(ms, 1006, "", namesData);

            // 写 Slices (1007)
            int numChannels = 5; // CMYK + Spot
            using (var slices = new MemoryStream())
            {
                // Each channel record is 14 bytes (compression word, four bound words, bits word,
                // type byte, zero byte), so the block data is 5 * 14 = 70 bytes and needs no
                // padding.
                for (int i = 0; i < numChannels; i++)
                {
                    ushort compression = i < 4 ? (ushort)2 : (ushort)8; // CMYK RLE, Spot RAW
                    ushort[] bounds = new ushort[4] { 0, 0, 0, 0 };
                    ushort bitsPerPixel = 100;
                    byte channelType = i < 4 ? (byte)0 : (byte)2; // kind 2 marks the spot channel

                    slices.Write(BigEndian(compression), 0, 2);
                    for (int j = 0; j < 4; j++)
                        slices.Write(BigEndian(bounds[j]), 0, 2);

                    slices.Write(BigEndian(bitsPerPixel), 0, 2);
                    slices.WriteByte(channelType);
                    slices.WriteByte(0);
                }
                WriteResourceBlock(ms, 1007, "", slices.ToArray());
            }

            // 写通道名称（1008）
            var chanNamesData = BuildPascalStringSeries(new[] { "Cyan", "Magenta", "Yellow", "Black", spotName });
            WriteResourceBlock(ms, 1008, "", chanNamesData);

            // Spot Channel block (1009)
            using (var spotMs = new MemoryStream())
            {
                // The fixed fields take 18 bytes and the padded name follows; "WhiteSpot" adds 1 +
                // 9 = 10 bytes, giving 28 bytes, an even length.
                spotMs.Write(BigEndian((ushort)1), 0, 2); // count of spot channels
                spotMs.Write(BigEndian((ushort)channelIndexZeroBased), 0, 2); // channel index = 4
                spotMs.Write(BigEndian((ushort)1), 0, 2); // colorSpaceID = CMYK
                spotMs.Write(BigEndian((ushort)10000), 0, 2); // opacity
                spotMs.Write(BigEndian((ushort)0), 0, 2); // initialColor Cyan
                spotMs.Write(BigEndian((ushort)0), 0, 2); // Magenta
                spotMs.Write(BigEndian((ushort)0), 0, 2); // Yellow
                spotMs.Write(BigEndian((ushort)100), 0, 2); // Key (Black)
                spotMs.WriteByte(1); // solid
                spotMs.WriteByte(0); // hide
                var spotNameBytes = System.Text.Encoding.ASCII.GetBytes(spotName);
                // The same name already went through BuildPascalStringSeries for block 1006, so an
                // overlong name throws there first.
                if (spotNameBytes.Length > 255)
                    throw new ArgumentException("Spot name too long (>255)");

                spotMs.WriteByte((byte)spotNameBytes.Length);
                spotMs.Write(spotNameBytes, 0, spotNameBytes.Length);
                // Same even-padding rule for the length byte plus name as in
                // BuildPascalStringSeries.
                if ((1 + spotNameBytes.Length) % 2 != 0)
                    spotMs.WriteByte(0);

                WriteResourceBlock(ms, 1009, "", spotMs.ToArray());
            }

            // Resolution info (1005)
            if (xresField != null && xresField.Length >= 1 && yresField != null && yresField.Length >= 1)
            {
                // XResolution
                double xresVal = xresField[0].ToDouble();
                // LibTiff hands each TIFF rational over as one number, converted here to 16.16
                // fixed point. 300 gives integer part 300 and fraction 0, so the value is
                // 300 << 16 = 19660800. 72.5 gives (72 << 16) | 32768.
                int resFixedX = (int)xresVal;
                int resFracX = (int)((xresVal - resFixedX) * 65536);
                int resFixed32X = (resFixedX << 16) | resFracX;

                // YResolution
                double yresVal = yresField[0].ToDouble();
                int resFixedY = (int)yresVal;
                int resFracY = (int)((yresVal - resFixedY) * 65536);
                int resFixed32Y = (resFixedY << 16) | resFracY;

                // Inches is the default. Only TIFF unit 3, centimetres in the TIFF standard,
                // switches both units to 2; a missing unit or inches keeps 1.
                short widthUnit = 1;  // 1 = inches
                short heightUnit = 1; // 1 = inches

                if (unitField != null && unitField.Length > 0)
                {
                    short unit = unitField[0].ToShort();
                    if (unit == 3) // cm
                    {
                        widthUnit = 2;
                        heightUnit = 2;
                    }
                }

                using (var resMs = new MemoryStream())
                {
                    // Each axis stores its fixed-point value followed by two unit words, 8 bytes
                    // per axis, X first, for 16 bytes in total.
                    resMs.Write(BigEndian((uint)resFixed32X), 0, 4);
                    resMs.Write(BigEndian((ushort)widthUnit), 0, 2);
                    resMs.Write(BigEndian((ushort)heightUnit), 0, 2);

                    resMs.Write(BigEndian((uint)resFixed32Y), 0, 4);
                    resMs.Write(BigEndian((ushort)widthUnit), 0, 2);
                    resMs.Write(BigEndian((ushort)heightUnit), 0, 2);

                    WriteResourceBlock(ms, 1005, "", resMs.ToArray());
                }
            }

            return ms.ToArray();
        }
    }

    private static byte[] BuildPascalStringSeries(string[] names)
    {
        using (var ms = new MemoryStream())
        {
            foreach (var name in names)
            {
                // A null name becomes an empty string, which still costs one length byte plus one
                // pad byte.
                var nameBytes = System.Text.Encoding.ASCII.GetBytes(name ?? "");
                if (nameBytes.Length > 255)
                    throw new ArgumentException("Pascal string too long (>255)");

                ms.WriteByte((byte)nameBytes.Length);
                ms.Write(nameBytes, 0, nameBytes.Length);
                // The length byte and the text together must fill an even number of bytes. "Cyan"
                // takes 1 + 4 = 5 bytes and gets one zero pad; "WhiteSpot" takes 1 + 9 = 10 bytes
                // and gets none.
                if ((1 + nameBytes.Length) % 2 != 0)
                    ms.WriteByte(0);
            }
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Writes one block as signature, two-byte ID, padded Pascal name, four-byte data length and
    /// data. The recorded length is the unpadded size, and an odd payload gets one trailing zero so
    /// the next block starts on an even offset. Every caller passes an empty name, written as a
    /// zero length byte plus one pad byte.
    /// </summary>
    private static void WriteResourceBlock(Stream outStream, int resourceId, string name, byte[] data)
    {
        outStream.Write(System.Text.Encoding.ASCII.GetBytes("8BIM"), 0, 4);
        outStream.Write(BigEndian((ushort)resourceId), 0, 2);
        var nameBytes = System.Text.Encoding.ASCII.GetBytes(name ?? "");
        if (nameBytes.Length > 255)
            throw new ArgumentException("resource name too long");

        outStream.WriteByte((byte)nameBytes.Length);
        outStream.Write(nameBytes, 0, nameBytes.Length);
        if ((1 + nameBytes.Length) % 2 != 0)
            outStream.WriteByte(0);

        outStream.Write(BigEndian((uint)data.Length), 0, 4);
        outStream.Write(data, 0, data.Length);
        if (data.Length % 2 != 0)
            outStream.WriteByte(0);
    }

    /// <summary>
    /// BitConverter returns host order; reversing on little-endian hosts puts the most significant
    /// byte first, so 5 becomes 00 05.
    /// </summary>
    private static byte[] BigEndian(ushort v)
    {
        var b = BitConverter.GetBytes(v);
        if (BitConverter.IsLittleEndian) Array.Reverse(b);
        return b;
    }

    /// <summary>
    /// Same reordering for 32 bits, so a height of 1000 is written as 00 00 03 E8.
    /// </summary>
    private static byte[] BigEndian(uint v)
    {
        var b = BitConverter.GetBytes(v);
        if (BitConverter.IsLittleEndian) Array.Reverse(b);
        return b;
    }
}
