/*
 * Converts a PDF or DXF drawing into JPEG files in an output folder. The public entry checks that
 * the file exists, creates the folder, then picks a renderer by the lower-cased extension. For a
 * PDF it writes one image per page at the requested dpi. For a DXF it writes a single preview
 * drawn on a fixed 2000x2000 canvas. Any other extension throws, after the folder has already been
 * created.
 */
using System;
using System.IO;
using System.Drawing.Imaging;
using System.Drawing;
using PdfiumViewer;
using netDxf;
using netDxf.Entities;

public class Converter
{
    public static void ConvertToJpg(string inputPath, string outputFolder, int dpi = 150)
    {
        if (!File.Exists(inputPath))
            throw new FileNotFoundException("文件不存在", inputPath);

        string ext = Path.GetExtension(inputPath).ToLower();
        Directory.CreateDirectory(outputFolder);

        if (ext == ".pdf")
        {
            ConvertPdfToJpg(inputPath, outputFolder, dpi);
        }
        else if (ext == ".dxf")
        {
            ConvertDxfToJpg(inputPath, outputFolder, dpi);
        }
        else
        {
            throw new NotSupportedException("只支持 PDF 或 DXF 文件");
        }
    }

    private static void ConvertPdfToJpg(string pdfPath, string outputFolder, int dpi)
    {
        using (var document = PdfDocument.Load(pdfPath))
        {
            for (int i = 0; i < document.PageCount; i++)
            {
                using (var image = document.Render(i, dpi, dpi, true))
                {
                    // Page indexes start at zero but names start at one, so index 0 is written as
                    // page_1.jpg.
                    string outputPath = Path.Combine(outputFolder, $"page_{i + 1}.jpg");
                    image.Save(outputPath, ImageFormat.Jpeg);
                }
            }
        }
    }

    private static void ConvertDxfToJpg(string dxfPath, string outputFolder, int dpi)
    {
        var dxf = DxfDocument.Load(dxfPath);
        if (dxf == null) throw new Exception("无法加载 DXF 文件");

        int width = 2000; // 临时画布大小
        int height = 2000;

        using (Bitmap bmp = new Bitmap(width, height))
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);

            // With a 2000-pixel width the scale is 1, so one drawing unit is one pixel and the
            // origin sits at the canvas centre: point (100, 50) lands at pixel (1100, 950).
            // Geometry beyond ±1000 units falls off the canvas.
            float scale = width / 2000f;

            // --- 坐标转换，保证 Y 轴向上 ---
            Func<double, float> XTrans = x => (float)(x * scale + width / 2);
            Func<double, float> YTrans = y => (float)(height / 2 - y * scale);

            // --- 绘制 DXF ---
            foreach (var entity in dxf.Entities.All)
            {
                if (entity is Line line)
                {
                    g.DrawLine(Pens.Black, XTrans(line.StartPoint.X), YTrans(line.StartPoint.Y),
                                           XTrans(line.EndPoint.X), YTrans(line.EndPoint.Y));
                }
                else if (entity is Circle circle)
                {
                    float r = (float)(circle.Radius * scale);
                    float cx = XTrans(circle.Center.X);
                    float cy = YTrans(circle.Center.Y);
                    g.DrawEllipse(Pens.Blue, cx - r, cy - r, 2 * r, 2 * r);
                }
                else if (entity is Arc arc)
                {
                    float r = (float)(arc.Radius * scale);
                    float cx = XTrans(arc.Center.X);
                    float cy = YTrans(arc.Center.Y);
                    // Flipping Y turns DXF's counterclockwise arc into a clockwise one in GDI+, so
                    // drawing starts at the negated end angle: start 30 and end 90 give start -90
                    // and sweep 60.
                    float startAngle = -(float)arc.EndAngle;
                    float sweepAngle = (float)(arc.EndAngle - arc.StartAngle);
                    // Handles arcs that cross 0 degrees: start 300 and end 30 give -270, which
                    // becomes 90.
                    if (sweepAngle < 0) sweepAngle += 360f;
                    g.DrawArc(Pens.Red, cx - r, cy - r, 2 * r, 2 * r, startAngle, sweepAngle);
                }
            }

            string outputPath = Path.Combine(outputFolder, "dxf_preview.jpg");
            // This only sets the dpi stored in the file. The bitmap stays 2000x2000 pixels
            // whatever dpi is passed.
            bmp.SetResolution(dpi, dpi); // 保证分辨率
            bmp.Save(outputPath, ImageFormat.Jpeg);
        }
    }
}
