/*
 * Tests Converter.ConvertToJpg on a PDF built by hand, a DXF written line by line, and a missing
 * file and a file of the wrong kind. Each test gets its own temporary directory, created in the
 * constructor and deleted with its contents in Dispose; xUnit builds a new instance for every
 * test, so tests never share files. WritePdf assembles the PDF objects as strings and then lays
 * them out with a cross-reference table of exact byte offsets, so a PDF reader can find every
 * object. The checks read the JPEG pixels back through GDI+.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using Xunit;

public class ConverterTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each instance gets a fresh directory
    /// name.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "conv_" + Guid.NewGuid().ToString("N"));

    public ConverterTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    // A PDF with one page per media box, each page a black rectangle in its lower left quarter.
    private string WritePdf(params (int w, int h)[] pages)
    {
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null };
        var kids = new StringBuilder();
        foreach (var (w, h) in pages)
        {
            // A PDF object's number is its list index plus one, and each page adds two objects,
            // the page and then its content stream: for the first page Count is 2, so the page is
            // object 3 and its contents object 4.
            int page = objects.Count + 1;
            // Set the black fill colour, trace a rectangle from the origin with half the page's
            // width and height, and fill it; PDF's origin is the lower left corner, so this fills
            // the lower left quarter. Integer division: 72 / 2 gives 36.
            string content = $"0 0 0 rg 0 0 {w / 2} {h / 2} re f";
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {w} {h}] /Contents {page + 1} 0 R >>");
            // /Length counts characters, which equals bytes because the file is written as ASCII.
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
            kids.Append($"{page} 0 R ");
        }
        objects[1] = $"<< /Type /Pages /Kids [{kids}] /Count {pages.Length} >>";

        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            // StringBuilder length equals the byte offset only because every character becomes one
            // ASCII byte.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        // The table has one entry more than there are objects: entry 0 is the head of the free
        // list, with generation 65535. Each entry must be exactly 20 bytes, a 10-digit offset, a
        // space, a 5-digit generation, a space, n or f, and a space with a newline.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (int o in offsets) pdf.Append($"{o:D10} 00000 n \n");
        // startxref gives the byte offset of the xref keyword, which was taken before the table
        // was appended.
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");

        string path = Path.Combine(_dir, "in.pdf");
        File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        return path;
    }

    [Fact]
    public void PdfPagesBecomeJpegsSizedByPageAndDpi()
    {
        // Page sizes are in points, 72 to an inch: at 100 dpi 72 points becomes 100 pixels and 144
        // becomes 200, so page 1 is 100 by 200 and page 2 is 200 by 100.
        string pdf = WritePdf((72, 144), (144, 72));
        string outDir = Path.Combine(_dir, "out");

        Converter.ConvertToJpg(pdf, outDir, 100);

        using (var page1 = new Bitmap(Path.Combine(outDir, "page_1.jpg")))
        using (var page2 = new Bitmap(Path.Combine(outDir, "page_2.jpg")))
        {
            Assert.Equal(new Size(100, 200), page1.Size);
            Assert.Equal(new Size(200, 100), page2.Size);
            // Page content is drawn, on a white background.
            Assert.True(page1.GetPixel(20, 180).R < 60);
            Assert.True(page1.GetPixel(80, 20).R > 200);
        }
        // Exactly two files, so nothing is written beyond one JPEG per page.
        Assert.Equal(2, Directory.GetFiles(outDir).Length);
    }

    [Fact]
    public void DxfEntitiesAreDrawnWithYUpAroundTheCentre()
    {
        string dxf = Path.Combine(_dir, "in.dxf");
        // Every group code line is followed by its value line. The HEADER section's 10 and 20
        // values come before ENTITIES and must not turn into an entity, and the layer codes (8)
        // and the TEXT entity's text (1) are left out of the drawing.
        File.WriteAllLines(dxf, new[]
        {
            "0", "SECTION", "2", "HEADER", "10", "999", "20", "999", "0", "ENDSEC",
            "0", "SECTION", "2", "ENTITIES",
            "0", "LINE", "8", "0", "10", "-500", "20", "500", "11", "-100", "21", "500",
            "0", "CIRCLE", "8", "0", "10", "300", "20", "-300", "40", "100",
            "0", "TEXT", "10", "0", "20", "0", "40", "300", "1", "skipped",
            "0", "ARC", "8", "0", "10", "0", "20", "0", "40", "200", "50", "350", "51", "10",
            "0", "ENDSEC", "0", "EOF",
        });

        Converter.ConvertToJpg(dxf, _dir, 150);

        using (var bmp = new Bitmap(Path.Combine(_dir, "dxf_preview.jpg")))
        {
            // From the checks below, a DXF point (x, y) lands at pixel column 1000 + x and row
            // 1000 - y: the line from (-500, 500) to (-100, 500) spans columns 500 to 900 on row
            // 500, and 700 is its middle.
            Assert.Equal(new Size(2000, 2000), bmp.Size);
            // One-pixel strokes blur in JPEG: look for the stroke's colour within two pixels.
            bool Near(int x, int y, Func<Color, bool> test)
            {
                for (int dy = -2; dy <= 2; dy++)
                    for (int dx = -2; dx <= 2; dx++)
                        if (test(bmp.GetPixel(x + dx, y + dy))) return true;
                return false;
            }
            // These colour tests leave wide margins because JPEG shifts the stroke colours a
            // little.
            bool IsBlack(Color c) => c.R < 100 && c.G < 100 && c.B < 100;
            bool IsBlue(Color c) => c.B - c.R > 60 && c.B - c.G > 60;
            bool IsRed(Color c) => c.R - c.G > 60 && c.R - c.B > 60;
            bool IsWhite(Color c) => c.R > 200 && c.G > 200 && c.B > 200;
            bool IsInk(Color c) => !IsWhite(c);
            // The line runs at y = +500, which is row 500 above the centre.
            Assert.True(Near(700, 500, IsBlack));
            // Row 1500 is where the line would fall if y were not flipped.
            Assert.False(Near(700, 1500, IsInk));
            // The circle around (300, -300) crosses its right side at (400, -300).
            Assert.True(Near(1400, 1300, IsBlue));
            // The circle's centre pixel stays white: only its outline is drawn.
            Assert.False(Near(1300, 1300, IsInk));
            // The arc from 350 to 10 degrees passes through 0 degrees, not 180.
            Assert.True(Near(1200, 1000, IsRed));
            Assert.False(Near(800, 1000, IsInk));
            Assert.False(Near(1000, 800, IsInk));
            // The TEXT entity with its height 300 draws nothing at the centre.
            Assert.False(Near(1000, 1000, IsInk));
        }
    }

    [Fact]
    public void MissingOrUnsupportedInputIsRefused()
    {
        // The missing path ends in .pdf, so the file's absence alone gives FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => Converter.ConvertToJpg(Path.Combine(_dir, "none.pdf"), _dir));
        string png = Path.Combine(_dir, "a.png");
        // The file exists with a single byte, so the refusal has to come from its kind rather than
        // its absence.
        File.WriteAllBytes(png, new byte[] { 1 });
        Assert.Throws<NotSupportedException>(() => Converter.ConvertToJpg(png, _dir));
    }
}
