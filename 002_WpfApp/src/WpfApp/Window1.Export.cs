/*
 * Exports the current canvas tab's images as print TIFFs and uploads them, and also handles canvas
 * zoom, drag-and-drop import, notifications, undo/redo snapshots and AI upscaling. Export_Click
 * passes each Image to SaveImageToTiff, which reads the ImageSettings in the image's Tag. It
 * writes the original and its texture and gloss layers as PNGs into a per-call temp folder, then
 * calls WhiteTIFF to build the TIFF. The zoom handlers share one pattern: read the centre point
 * through GetCanvasCenter, apply a LayoutTransform, force layout, then scroll so that point stays
 * centred. Undo and redo move CanvasState snapshots between the tab's two stacks, and RestoreState
 * rebuilds the canvas children from a snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using PrintVision;
using Size = OpenCvSharp.Size;
using Point = System.Windows.Point;
using Window = System.Windows.Window;
using Bitmap = System.Drawing.Bitmap;

namespace WpfApp
{
    /// <summary>
    /// Window1.xaml 的交互逻辑
    /// </summary>
    public partial class Window1 : Window
    {
        /// <summary>
        /// Runs in two passes. It first writes every image on the current tab to a TIFF, then sends
        /// each saved file through tcpUploader and shows one notification per file. An empty tab or
        /// a missing tab returns without doing anything.
        /// </summary>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            var td = GetCurrentTabData();
            if (td == null || GetImageCount(td.DesignCanvas) == 0)
            {
                return;
            }
            var images = td.DesignCanvas.Children.OfType<Image>().ToList();
            // Output goes into a temp folder beside the running assembly, and the folder is
            // created on first use.
            string tempDir = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "temp");
            if (!Directory.Exists(tempDir))
                Directory.CreateDirectory(tempDir);

            try
            {
                List<string> savedPaths = new List<string>();

                for (int i = 0; i < images.Count; i++)
                {
                    // File names come from a millisecond timestamp, so two saves in the same
                    // millisecond would get the same path.
                    string now = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
                    string outPath = Path.Combine(tempDir, $"image_{now}.tif");

                    bool result = SaveImageToTiff(images[i], outPath);
                    if (result)
                    {
                        savedPaths.Add(outPath);
                        // The two-second pause after each successful save makes sure the next
                        // timestamp, and so the next file name, differs from this one.
                        System.Threading.Thread.Sleep(2000);
                    }
                    else
                    {
                        ShowFailNotification($"Image {i + 1} failed to save.");
                        continue; // 只跳过失败的
                    }
                }

                // Only files that saved are sent, in the order they were saved; a failed send does
                // not stop the later ones.
                foreach (var path in savedPaths)
                {
                    bool sendResult = tcpUploader.SendFile(path);
                    if (sendResult)
                    {
                        ShowSuccessNotification("Export successful");
                    }
                    else
                    {
                        ShowFailNotification("Please check the printer connection status.");
                    }
                }
            }
            catch (Exception ex)
            {
                // SaveImageToTiff catches its own errors and reports them as false, so exceptions
                // reaching here come from the folder setup or the upload, and they end the
                // remaining sends.
                MessageBox.Show("Upload error, please check printer port.: " + ex.Message);
            }
  
        }
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        /// <summary>
        /// Returns a four-channel BGRA Mat or null. On failure it shows a message box instead of
        /// throwing, so every caller must check for null.
        /// </summary>
        private Mat BitmapSourceToMat(BitmapSource source)
        {
            try
            {
                if (source == null) throw new ArgumentNullException(nameof(source));
                // Converting to Bgra32 first guarantees exactly four bytes per pixel, which the
                // stride below relies on.
                if (source.Format != PixelFormats.Bgra32)
                {
                    source = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
                }

                int width = source.PixelWidth;
                int height = source.PixelHeight;
                // For example, a 1000×800 image gives a stride of 4000 bytes and a 3,200,000-byte
                // buffer.
                int stride = width * 4;
                byte[] pixels = new byte[height * stride];
                source.CopyPixels(pixels, stride, 0);

                var mat = Mat.FromPixelData(height, width, MatType.CV_8UC4, pixels);
                if (mat == null || mat.Empty())
                    throw new InvalidOperationException("Mat 创建失败");
                return mat;
            }
            catch (Exception ex)
            {
                MessageBox.Show("图像转换失败: " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// The reverse of BitmapSourceToMat. It always produces a Bgra32 BitmapSource at 96 DPI, or
        /// returns null after showing a message box.
        /// </summary>
        private BitmapSource MatToBitmapSource(Mat mat)
        {
            try
            {
                if (mat == null || mat.IsDisposed || mat.Empty())
                    throw new ArgumentException("Mat 无效");

                // Mats that are not four-channel go through BGR2BGRA so that the fixed
                // four-bytes-per-pixel stride matches the data.
                using var converted = mat.Channels() != 4 ? mat.CvtColor(ColorConversionCodes.BGR2BGRA) : null;
                mat = converted ?? mat;

                int stride = mat.Cols * 4;
                byte[] buffer = new byte[mat.Rows * stride];
                Marshal.Copy(mat.Data, buffer, 0, buffer.Length);

                var bmpSource = BitmapSource.Create(
                    mat.Cols, mat.Rows, 96, 96,
                    PixelFormats.Bgra32, null,
                    buffer, stride);
                // Freezing makes the bitmap read-only, so it can be shared across threads and
                // bound without being changed later.
                bmpSource.Freeze();
                return bmpSource;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Mat 转换失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns true once the TIFF has been written. It returns false if the Tag has no
        /// ImageSettings, if OriginalSource is missing, if conversion fails or if any step throws.
        /// The settings flags choose which texture and gloss layer paths go to WhiteTIFF.
        /// </summary>
        private bool SaveImageToTiff(Image img, string outputPath)
        {
            // 从图片中获取设置
            if (!(img.Tag is ImageSettings settings))
                return false;
            if (settings.OriginalSource == null)
            {
                MessageBox.Show("图像源无效，请重新加载图片");
                return false;
            }
            double originalDpiXRaw = settings.OriginalSource.DpiX;
            double originalDpiYRaw = settings.OriginalSource.DpiY;

            // A zero, negative or NaN DPI falls back to 96 so the later division always has a
            // usable value.
            if (originalDpiXRaw <= 0 || double.IsNaN(originalDpiXRaw))
                originalDpiXRaw = 96;
            if (originalDpiYRaw <= 0 || double.IsNaN(originalDpiYRaw))
                originalDpiYRaw = 96;
            double scaleX = settings.CurrentScaleX;
            double scaleY = settings.CurrentScaleY;
            if (scaleX <= 0 || double.IsNaN(scaleX)) scaleX = 1.0;
            if (scaleY <= 0 || double.IsNaN(scaleY)) scaleY = 1.0;
            // Dividing the DPI by the display scale keeps the pixels unchanged but changes the
            // printed size. For example, 300 DPI at scale 0.5 becomes 600 DPI, so the image prints
            // at half its original physical size.
            float originalDpiX = (float)(originalDpiXRaw / scaleX);
            float originalDpiY = (float)(originalDpiYRaw / scaleY);
            // Results outside 1 to 10000 reset to 96. For example, 300 DPI at scale 0.01 would
            // give 30000 and is replaced.
            if (originalDpiX < 1 || originalDpiX > 10000) originalDpiX = 96;
            if (originalDpiY < 1 || originalDpiY > 10000) originalDpiY = 96;

            // A fresh GUID folder keeps the fixed PNG names below from clashing between calls; the
            // finally block removes it.
            string tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempFolder);
            string baseName = Path.Combine(tempFolder, "original.png");
            string texturePath = Path.Combine(tempFolder, "texture.png");
            string glossPath = Path.Combine(tempFolder, "gloss.png");
            string addPath = Path.Combine(tempFolder, "add.png");
            string blackPath = Path.Combine(tempFolder, "black.png");

            bool isScaling = Math.Abs(scaleX - 1.0) > 0.0001 || Math.Abs(scaleY - 1.0) > 0.0001;
            InterpolationFlags flag = InterpolationFlags.Nearest;

            try
            {
                byte[] alphaData = null;
                using (Mat src = BitmapSourceToMat(settings.OriginalSource))
                {
                    if (src == null)
                    {
                        MessageBox.Show("主图转换失败");
                        return false;
                    }
                    // BitmapSourceToMat always yields four channels, so this branch always runs
                    // for a non-null source. alphaData then holds one byte per pixel in row order
                    // for WhiteTIFF.
                    if (src.Channels() == 4)
                    {
                        Mat[] bgrAChannels = Cv2.Split(src);
                        Mat alphaMat = bgrAChannels[3];
                        alphaData = new byte[src.Rows * src.Cols];
                        Marshal.Copy(alphaMat.Data, alphaData, 0, alphaData.Length);
                        foreach (var ch in bgrAChannels) ch.Dispose();
                    }
                    // original.png carries the adjusted DPI, so every layer written afterwards
                    // shares the same resolution.
                    using (Bitmap originalBitmap = BitmapConverter.ToBitmap(src))
                    {
                        originalBitmap.SetResolution(originalDpiX, originalDpiY);
                        originalBitmap.Save(baseName, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    Size currentSize = src.Size();
                    // These two calls must run before the ImRead calls below, which read back
                    // texture.png and gloss.png. A null or empty layer leaves no file behind.
                    SaveLayerWithDpi(settings.TexturePreview, texturePath, isScaling, scaleX, scaleY, flag, originalDpiX, originalDpiY);
                    SaveLayerWithDpi(settings.GlossMask, glossPath, isScaling, scaleX, scaleY, flag, originalDpiX, originalDpiY);
                    // An opacity setting applies only when its flag is set; otherwise 30 is used.
                    // For example, TextureAddGloss2 false and OilPainting true gives tOpac 30 and
                    // gOpac equal to GlossOpacity.
                    double tOpac = settings.TextureAddGloss2 ? settings.TextureOpacity : 30;
                    double gOpac = settings.OilPainting ? settings.GlossOpacity : 30;
                    // Writes black.png, an all-black image the size of the original at the same
                    // DPI. It runs only in the branches that pass blackPath as a layer.
                    Action writeBlackLayer = () =>
                    {
                        using (var blackBmp = new Bitmap(currentSize.Width, currentSize.Height))
                        {
                            blackBmp.SetResolution(originalDpiX, originalDpiY);
                            using (var g = System.Drawing.Graphics.FromImage(blackBmp))
                                g.Clear(System.Drawing.Color.Black);
                            blackBmp.Save(blackPath, System.Drawing.Imaging.ImageFormat.Png);
                        }
                    };
                    // This branch needs both layers present and GlossAdd set. With TextureAddGloss
                    // also set, the gloss layer becomes the AND of texture and gloss; otherwise
                    // the gloss mask is used as it is.
                    if (settings.TexturePreview != null &&
                        settings.GlossMask != null &&
                        settings.GlossAdd)
                    {
                        if (settings.TextureAddGloss)
                        {
                            using (var textureMat = Cv2.ImRead(texturePath, ImreadModes.Unchanged))
                            using (var glossMat = Cv2.ImRead(glossPath, ImreadModes.Unchanged))
                            using (var addMat = new Mat())
                            {
                                // BitwiseAnd keeps a pixel value only where both masks have its
                                // bits set. Both images must share size and channel count; a
                                // mismatch throws and is reported by the catch below as a false
                                // result.
                                Cv2.BitwiseAnd(textureMat, glossMat, addMat);
                                using (Bitmap bmp = BitmapConverter.ToBitmap(addMat))
                                {
                                    bmp.SetResolution(originalDpiX, originalDpiY);
                                    bmp.Save(addPath, System.Drawing.Imaging.ImageFormat.Png);
                                }
                            }
                            WhiteTIFF.GenerateSpotTiff(baseName, texturePath, addPath, outputPath, tOpac, gOpac, alphaData);
                        }
                        else
                        {
                            WhiteTIFF.GenerateSpotTiff(baseName, texturePath, glossPath, outputPath, tOpac, gOpac, alphaData);
                        }
                    }
                    else if (settings.TexturePreview != null &&
                        settings.GlossMask == null)
                    {
                        if (settings.OilPainting)
                        {
                            WhiteTIFF.GenerateSpotTiff(baseName, texturePath, texturePath,
                           outputPath, tOpac, gOpac, alphaData);

                        }
                        else if (settings.TextureAddGloss2)
                        {
                            writeBlackLayer();
                            WhiteTIFF.GenerateSpotTiff(baseName, texturePath, blackPath,
                              outputPath, tOpac, gOpac, alphaData);

                        }
                        else
                        {
                            WhiteTIFF.GenerateSpotTiff(baseName, texturePath, null,
                            outputPath, tOpac, 30, alphaData);

                        }
                    }
                    else if (settings.TexturePreview == null &&
                        settings.GlossMask != null && settings.GlossAdd)
                    {
                        writeBlackLayer();
                        WhiteTIFF.GenerateSpotTiff(baseName, blackPath, glossPath,
                              outputPath, tOpac, gOpac, alphaData);
                    }
                    else
                    {
                        // This covers no layers at all, and also a gloss layer without GlossAdd.
                        // Either flag still produces a spot TIFF from black.png; with neither flag
                        // set, the image is only converted from RGB to CMYK and the ink figures
                        // are discarded.
                        if (settings.OilPainting || settings.TextureAddGloss2)
                        {
                            writeBlackLayer();
                            WhiteTIFF.GenerateSpotTiff(baseName, blackPath, settings.TextureAddGloss2 ? blackPath : null,
                              outputPath, tOpac, gOpac, alphaData);
                        }
                        else
                        {
                            WhiteTIFF.ConvertImageRgbToCmyk(baseName, outputPath, out _, out _);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败: " + ex.Message + "\n\n详细信息: " + ex.StackTrace);
                return false;
            }
            finally
            {
                // Runs on every path inside the try, including the early false returns, so the
                // GUID folder is always removed. A failed delete is ignored and never changes the
                // result.
                try
                {
                    Directory.Delete(tempFolder, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Clones the layer and writes it as a PNG carrying the given DPI. Errors show a message
        /// box and are not rethrown, so SaveImageToTiff carries on with that layer's file missing.
        /// </summary>
        private void SaveLayerWithDpi(Mat layer, string path, bool isScaling, double sx, double sy, InterpolationFlags flag, float dx, float dy)
        {
            if (layer == null || layer.IsDisposed || layer.Empty())
                return;
            try
            {
                Mat mat = layer.Clone();
               
                using (var bmp = BitmapConverter.ToBitmap(mat))
                {
                    if (bmp == null) throw new InvalidOperationException("Mat 转 Bitmap 失败");
                    bmp.SetResolution(dx, dy);
                    bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                }
                mat.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存图层失败: " + ex.Message);
            }
        }
        public Mat CreateBlackMat(BitmapSource source)
        {
            return new Mat(source.PixelHeight, source.PixelWidth, MatType.CV_8UC1, Scalar.All(255));
        }
        /// <summary>
        /// Drag-enter and drag-over share this: only file drops show the copy cursor, and marking
        /// the event handled stops default handling.
        /// </summary>
        private void HandleDragEnterOver(DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void DropZone_DragEnter(object sender, DragEventArgs e)
        {
            HandleDragEnterOver(e);
        }

        private void DropZone_DragOver(object sender, DragEventArgs e)
        {
            HandleDragEnterOver(e);
        }

        /// <summary>
        /// Imports dropped files into the current tab, which is created if needed. Nothing happens
        /// when the canvas is already at MaxImagesPerCanvas or the settings dialog is cancelled.
        /// </summary>
        private void DropZone_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var data = EnsureTabData();
                if (GetImageCount(data.DesignCanvas) >= MaxImagesPerCanvas)
                    return;

                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                ImportSettingsWindow dlg;
                if (files.Length == 1)
                {
                    // A file that does not decode as an image is reported and ends the drop.
                    try
                    {
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.UriSource = new Uri(files[0]);
                        bitmap.EndInit();
                        // The pixel size divided by DPI gives inches, and times 25.4 gives
                        // millimetres. For example, 3000 px at 300 DPI is 10 inches, or 254 mm.
                        double widthMm = bitmap.PixelWidth / bitmap.DpiX * 25.4;
                        double heightMm = bitmap.PixelHeight / bitmap.DpiY * 25.4;
                        dlg = new ImportSettingsWindow(widthMm, heightMm);
                    }
                    catch (Exception ex)
                    {
                        ShowFailNotification("导入失败：" + ex.Message);
                        return;
                    }
                }
                else
                    dlg = new ImportSettingsWindow();
                if (dlg.ShowDialog() != true)
                    return;
                // The snapshot is taken after the dialog is confirmed but before importing, so one
                // undo removes the whole import and a cancelled drop leaves the history untouched.
                RecordState(data);
                ImportImages(data, files,
                    keepOriginal: dlg.KeepOriginal,
                    lockWidth: dlg.LockWidth,
                    widthMm: dlg.WidthMm,
                    lockHeight: dlg.LockHeight,
                    heightMm: dlg.HeightMm);
            }
        }

        /// <summary>
        /// The slider value is a percentage, so 150 gives a zoom of 1.5. A LayoutTransform, unlike
        /// a RenderTransform, changes the measured size, so the ScrollViewer's scrollable area
        /// grows and shrinks with the zoom.
        /// </summary>
        private void CanvasZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var td = GetCurrentTabData();
            if (td == null) return;
            td.Zoom = e.NewValue / 100.0;

            td.DesignCanvas.LayoutTransform = new ScaleTransform(td.Zoom, td.Zoom);
            UpdateCanvasSize(td);
            UpdateRulers(td);
        }
        /// <summary>
        /// Zoom chosen from the combo box. Items read like "150%", and the percent sign is trimmed
        /// before parsing; non-numeric items are ignored.
        /// </summary>
        private void CanvasZoomSlider_ValueChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var td = GetCurrentTabData();
            if (td == null) return;
            if (e.AddedItems.Count == 0) return;
            var selectedItem = e.AddedItems[0] as ComboBoxItem;
            if (selectedItem != null)
            {
                string text = selectedItem.Content.ToString();
                if (text.EndsWith("%"))
                    text = text.TrimEnd('%');
                if (double.TryParse(text, out double percent))
                {
                    double newZoom = percent / 100.0;
                    double oldZoom = td.Zoom;
                    // Choosing the current zoom again is ignored, which avoids needless layout and
                    // scrolling.
                    if (Math.Abs(newZoom - oldZoom) < 0.0001) return;


                    Point oldCenterInContentUnscaled = GetCanvasCenter(td);
                    td.Zoom = newZoom;
                    td.DesignCanvas.LayoutTransform = new ScaleTransform(newZoom, newZoom);

                    var sv = td.ScrollViewer;

                    // Layout must update before the offsets are set; otherwise the viewport and
                    // scrollable extent still match the old zoom and the scroll would be clamped
                    // wrongly.
                    sv.UpdateLayout();

                    Point viewportCenter = new Point(sv.ViewportWidth / 2, sv.ViewportHeight / 2);
                    // This keeps the same content point centred. For example, a centre of (500,
                    // 400) at a new zoom of 2 in an 800×600 viewport gives offsets of 600 and 500.
                    double newOffsetX = oldCenterInContentUnscaled.X * newZoom - viewportCenter.X;
                    double newOffsetY = oldCenterInContentUnscaled.Y * newZoom - viewportCenter.Y;

                    sv.ScrollToHorizontalOffset(newOffsetX);
                    sv.ScrollToVerticalOffset(newOffsetY);

                    UpdateCanvasSize(td);
                    UpdateRulers(td);
                }
            }
        }
        /// <summary>
        /// Converts the viewport centre into unscaled canvas coordinates. For example, horizontal
        /// offset 200, viewport width 800 and zoom 2 give (200 + 400) / 2 = 300.
        /// </summary>
        private Point GetCanvasCenter(TabData td)
        {
            if (td == null) return new Point(0, 0);
            var scroll = td.ScrollViewer;
            if (scroll == null) return new Point(0, 0);

            Point viewportCenter = new Point(scroll.ViewportWidth / 2, scroll.ViewportHeight / 2);
            double zoom = td.Zoom;
            double contentX = (scroll.HorizontalOffset + viewportCenter.X) / zoom;
            double contentY = (scroll.VerticalOffset + viewportCenter.Y) / zoom;
            return new Point(contentX, contentY);
        }
        /// <summary>
        /// Zooms out by 10 percentage points around the view centre, reading the current value from
        /// the CanvasZoomSlider text.
        /// </summary>
        private void CanvasMin_Click(object sender, RoutedEventArgs e)
        {
            var td = GetCurrentTabData();
            if (td == null) return;
            if (double.TryParse(CanvasZoomSlider.Text.TrimEnd('%'), out double percent))
            {
                // Stepping down is allowed only from 50% or more, so the lowest zoom this button
                // reaches is 40%. For example, 45% stays unchanged.
                if (percent >= 50)
                {
                    double newPercent = percent - 10;
                    double newZoom = newPercent / 100.0;
                    Point oldCenterInContentUnscaled = GetCanvasCenter(td);
                    td.Zoom = newZoom;
                    td.DesignCanvas.LayoutTransform = new ScaleTransform(newZoom, newZoom);

                    var sv = td.ScrollViewer;
                    sv.UpdateLayout();

                    Point viewportCenter = new Point(sv.ViewportWidth / 2, sv.ViewportHeight / 2);
                    double newOffsetX = oldCenterInContentUnscaled.X * newZoom - viewportCenter.X;
                    double newOffsetY = oldCenterInContentUnscaled.Y * newZoom - viewportCenter.Y;

                    sv.ScrollToHorizontalOffset(newOffsetX);
                    sv.ScrollToVerticalOffset(newOffsetY);

                    CanvasZoomSlider.Text = newPercent.ToString("F0") + "%";
                    UpdateCanvasSize(td);
                    UpdateRulers(td);
                }
            }
        }
        /// <summary>
        /// Zooms in by 10 points with the same centre-keeping steps as CanvasMin_Click.
        /// </summary>
        private void CanvasMax_Click(object sender, RoutedEventArgs e)
        {
            var td = GetCurrentTabData();
            if (td == null) return;
            if (double.TryParse(CanvasZoomSlider.Text.TrimEnd('%'), out double percent))
            {
                // The 390% limit means the highest zoom this button reaches is 400%.
                if (percent <= 390)
                {
                    double newPercent = percent + 10;
                    double newZoom = newPercent / 100.0;
                    Point oldCenterInContentUnscaled = GetCanvasCenter(td);
                    td.Zoom = newZoom;
                    td.DesignCanvas.LayoutTransform = new ScaleTransform(newZoom, newZoom);
                    var sv = td.ScrollViewer;
                    sv.UpdateLayout();
                    Point viewportCenter = new Point(sv.ViewportWidth / 2, sv.ViewportHeight / 2);
                    double newOffsetX = oldCenterInContentUnscaled.X * newZoom - viewportCenter.X;
                    double newOffsetY = oldCenterInContentUnscaled.Y * newZoom - viewportCenter.Y;

                    sv.ScrollToHorizontalOffset(newOffsetX);
                    sv.ScrollToVerticalOffset(newOffsetY);

                    CanvasZoomSlider.Text = newPercent.ToString("F0") + "%";
                    UpdateCanvasSize(td);
                    UpdateRulers(td);
                }
            }
        }

        /// <summary>
        /// Both chips expect a StackPanel as their content whose second child is the TextBlock for
        /// the message; changing the XAML layout breaks the cast.
        /// </summary>
        private void ShowSuccessNotification(string text = "Saved successfully")
        {
            SuccessChip.Visibility = Visibility.Visible;
            var childsStackPanel = (StackPanel)SuccessChip.Content;
            ((TextBlock)childsStackPanel.Children[1]).Text = text;
            ShowNotificationPopup();
        }
        private void ShowFailNotification(string text = "Save failed")
        {
            FailureChip.Visibility = Visibility.Visible;
            var childsStackPanel = (StackPanel)FailureChip.Content;
            ((TextBlock)childsStackPanel.Children[1]).Text = text;
            ShowNotificationPopup();
        }
        private void ShowNotificationPopup()
        {
            // Centres the popup over MySecondColumn using the popup child's last rendered width.
            MyNotificationPopup.HorizontalOffset = MySecondColumn.ActualWidth / 2 - MyNotificationPopup.Child.RenderSize.Width / 2;
            MyNotificationPopup.IsOpen = true;
            // Each call starts its own three-second timer. When it fires, it closes the popup,
            // stops itself and hides both chips.
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            timer.Tick += (s, e) =>
            {
                MyNotificationPopup.IsOpen = false;
                timer.Stop();
                SuccessChip.Visibility = Visibility.Collapsed;
                FailureChip.Visibility = Visibility.Collapsed;
            };

            timer.Start();
        }
        //撤销
        private void BtnUndo_Click(object sender, RoutedEventArgs e)
        {
            // Captures the visible canvas into the redo stack before popping the undo entry, so
            // redo can return to exactly what was on screen.
            var td = GetCurrentTabData();
            if (td == null || td.UndoStack.Count == 0) return;

            CanvasState redoState = new CanvasState();
            foreach (var img in td.DesignCanvas.Children.OfType<Image>())
            {
                redoState.Images.Add(new ImageState(img));
            }
            // When the stack is full, its oldest entry (the last one enumerated) is dropped and its
            // resources released before the push, so the count never exceeds MaxUndoRedoStackSize.
            if (td.RedoStack.Count >= MaxUndoRedoStackSize)
            {
                var oldRedo = td.RedoStack.Last();
                oldRedo.ReleaseResources();
                td.RedoStack = new Stack<CanvasState>(td.RedoStack.Reverse().Skip(1));
            }
            td.RedoStack.Push(redoState);
            CanvasState stateToRestore = td.UndoStack.Pop();
            RestoreState(td, stateToRestore);
        }
        //重做
        private void BtnRedo_Click(object sender, RoutedEventArgs e)
        {
            // The mirror of undo: the current canvas goes onto the undo stack under the same size
            // cap, then the top redo snapshot is restored.
            var td = GetCurrentTabData();
            if (td == null || td.RedoStack.Count == 0) return;

            CanvasState undoState = new CanvasState();
            foreach (var img in td.DesignCanvas.Children.OfType<Image>())
            {
                undoState.Images.Add(new ImageState(img));
            }
            if (td.UndoStack.Count >= MaxUndoRedoStackSize)
            {
                var oldUndo = td.UndoStack.Last();
                oldUndo.ReleaseResources();
                td.UndoStack = new Stack<CanvasState>(td.UndoStack.Reverse().Skip(1));
            }
            td.UndoStack.Push(undoState);
            CanvasState stateToRestore = td.RedoStack.Pop();
            RestoreState(td, stateToRestore);
        }
        //抓手
        private void Drag_Click(object sender, RoutedEventArgs e)
        {
            // Sets the hand-tool mode flags and the move cursor. Only the current tab's canvas
            // gets the new cursor.
            _isHandToolMode = true;
            _isDragOnlyMode = false;
            var td = GetCurrentTabData();
            if (td != null)
            {
                td.DesignCanvas.Cursor = Cursors.SizeAll;
            }
        }
        //选择
        private void Select_Click(object sender, RoutedEventArgs e)
        {
            // Returns to selection mode by clearing both mode flags and restoring the arrow cursor
            // on the current tab.
            _isHandToolMode = false;
            _isDragOnlyMode = false;
            var td = GetCurrentTabData();
            if (td != null)
            {
                td.DesignCanvas.Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Pushes a snapshot of every image on the canvas onto the undo stack under the size cap.
        /// By default the redo history is cleared and its resources released, since a new edit
        /// makes those states unreachable.
        /// </summary>
        private void RecordState(TabData td, bool clearRedo = true)
        {
            if (td == null) return;

            CanvasState state = new CanvasState();
            foreach (var img in td.DesignCanvas.Children.OfType<Image>())
            {
                state.Images.Add(new ImageState(img));
            }
            if (td.UndoStack.Count >= MaxUndoRedoStackSize)
            {
                var oldEntry = td.UndoStack.Last();
                oldEntry.ReleaseResources();
                td.UndoStack = new Stack<CanvasState>(td.UndoStack.Reverse().Skip(1));
            }
            td.UndoStack.Push(state);
            if (clearRedo)
            {
                while (td.RedoStack.Count > 0)
                {
                    var entry = td.RedoStack.Pop();
                    entry.ReleaseResources();
                }
            }
        }
        /// <summary>
        /// Replaces all images and text blocks on the canvas with the images in the snapshot. The
        /// removed images' settings are released, and the selection is cleared before the new
        /// images are added.
        /// </summary>
        private void RestoreState(TabData td, CanvasState state)
        {
            var imagesToRemove = td.DesignCanvas.Children.OfType<Image>().ToList();
            foreach (var img in imagesToRemove)
            {
                if (img.Tag is ImageSettings settings) settings.ReleaseResources();
                td.DesignCanvas.Children.Remove(img);
            }
            var textsToRemove = td.DesignCanvas.Children.OfType<TextBlock>().ToList();
            foreach (var txt in textsToRemove)
            {
                td.DesignCanvas.Children.Remove(txt);
            }
            DeselectAllImages(td);
            foreach (var imgState in state.Images)
            {
                // Source and Settings are cloned, so later edits to the canvas never change the
                // snapshot and the same state can be restored again.
                var restoredImage = new Image
                {
                    Source = imgState.Source.Clone(),
                    Width = imgState.Width,
                    Height = imgState.Height,
                    Stretch = Stretch.Uniform,
                    RenderTransform = new ScaleTransform(imgState.ScaleX, imgState.ScaleY),
                    RenderTransformOrigin = new Point(0, 0),
                    Tag = imgState.Settings.Clone(),
                    Cursor = Cursors.SizeAll,
                    ContextMenu = CreateContextMenu()
                };

                // Each handler captures td so it acts on this tab. Marking the left press handled
                // stops it from also reaching handlers further up the tree.
                restoredImage.MouseLeftButtonDown += (s, e) => { Image_MouseLeftButtonDown(s, e, td); e.Handled = true; };
                restoredImage.MouseLeftButtonUp += (s, e) => Image_MouseLeftButtonUp(s, e, td);
                restoredImage.MouseMove += (s, e) => Image_MouseMove(s, e, td);

                Canvas.SetLeft(restoredImage, imgState.Left);
                Canvas.SetTop(restoredImage, imgState.Top);

                td.DesignCanvas.Children.Add(restoredImage);
            }
            // An empty text placeholder is added only when the snapshot has no images. All text
            // blocks are removed above, so at most one placeholder exists after a restore.
            if (state.Images.Count == 0)
            {
                var emptyText = new TextBlock
                {
                    Text = "",
                    Foreground = Brushes.Gray,
                    FontSize = 14
                };
                Canvas.SetLeft(emptyText, 2000);
                Canvas.SetTop(emptyText, 2000);
                td.DesignCanvas.Children.Add(emptyText);
            }
            UpdateCanvasSize(td);
            UpdateRulers(td);
            UpdateSelectedImageInfo(td);
            UpdateEffectOptions(td);
        }


        /// <summary>
        /// Only the quality value 超清 does anything; any other value returns without changing the
        /// image.
        /// </summary>
        protected virtual async Task ApplyUpscale(Image? img, string quality)
        {
            if (quality == "超清")
            {
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    try
                    {
                        var src = img.Source as BitmapSource;
                        if (src == null) return;
                        // The size estimate is width times height times bytes per pixel. For
                        // example, a 4000×3000 Bgra32 image is 48,000,000 bytes, above the
                        // 20,971,520-byte limit, so it is rejected.
                        long estimateBytes = (long)src.PixelWidth * src.PixelHeight * (src.Format.BitsPerPixel / 8);
                        if (estimateBytes > 20L * 1024 * 1024)
                        {
                            ShowFailNotification("Enhancement failed: Image data size too large (limit 20MB).");
                            return;
                        }
                        var enhancedImage = await AiHttpClient.EnhanceAsync(src, cts.Token);
                        if (enhancedImage != null)
                        {
                            img.Source = enhancedImage;
                            if (img.Tag is ImageSettings settings)
                            {
                                // OriginalSource is what SaveImageToTiff exports, so updating it
                                // makes later exports use the enhanced pixels, not only the
                                // on-screen image.
                                settings.OriginalSource = enhancedImage;
                            }
                            ShowSuccessNotification("Application successful");
                        }
                        else
                        {
                            ShowFailNotification("Enhancement failure");
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        ShowFailNotification("Processing timeout: Server response time exceeds 20 seconds");
                    }
                    catch (Exception ex)
                    {
                        ShowFailNotification("Enhancement failure: " + ex.Message);
                    }
                }
            }
        }

    }
}
