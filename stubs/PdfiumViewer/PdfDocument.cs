// Stand-in for the PdfiumViewer package, which NuGet does not serve here: the members that
// 001_part's Converter calls, rendering pages through Docnet.Core (PDFium).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;

namespace PdfiumViewer
{
    public class PdfDocument : IDisposable
    {
        private readonly string _path;
        private readonly IDocReader _reader;

        private PdfDocument(string path)
        {
            _path = path;
            // At scale 1 a page's pixel size is its size in points (1/72 inch).
            _reader = DocLib.Instance.GetDocReader(path, new PageDimensions(1.0));
        }

        public static PdfDocument Load(string path) => new PdfDocument(path);

        public int PageCount => _reader.GetPageCount();

        public Image Render(int page, float dpiX, float dpiY, bool forPrinting)
        {
            int width, height;
            using (var pageReader = _reader.GetPageReader(page))
            {
                width = (int)Math.Round(pageReader.GetPageWidth() * dpiX / 72.0);
                height = (int)Math.Round(pageReader.GetPageHeight() * dpiY / 72.0);
            }

            var result = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            result.SetResolution(dpiX, dpiY);
            using (var reader = DocLib.Instance.GetDocReader(_path, new PageDimensions(Math.Max(dpiX, dpiY) / 72.0)))
            using (var pageReader = reader.GetPageReader(page))
            {
                // PDFium gives BGRA with a transparent background: lay it on white.
                int w = pageReader.GetPageWidth(), h = pageReader.GetPageHeight();
                byte[] bgra = pageReader.GetImage(forPrinting ? RenderFlags.RenderAnnotations | RenderFlags.RenderForPrinting : RenderFlags.RenderAnnotations);
                using (var rendered = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                using (var g = Graphics.FromImage(result))
                {
                    var data = rendered.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    for (int y = 0; y < h; y++)
                        Marshal.Copy(bgra, y * w * 4, data.Scan0 + y * data.Stride, w * 4);
                    rendered.UnlockBits(data);
                    g.Clear(Color.White);
                    g.DrawImage(rendered, 0, 0, width, height);
                }
            }
            return result;
        }

        public void Dispose() => _reader.Dispose();
    }
}
