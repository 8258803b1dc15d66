/*
 * Lays out images on per-tab design canvases and handles the mouse, zoom, ruler, gloss and save
 * actions for them. Every handler first finds the active tab through GetCurrentTabData, which
 * looks up the checked header RadioButton in _headerToData and works on that tab's TabData.
 * Mouse-move and mouse-up read the shared _isDraggingView, _dragViewStart and offset fields to
 * either scroll the view or stretch and then resolve a selection box. Importing decodes each file,
 * sizes it, places it with FindNonOverlappingPosition and then grows the canvas with
 * UpdateCanvasSize. Saving walks the canvas images and hands each to SaveImageToTiff.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Collections.Generic;
using BitMiracle.LibTiff.Classic;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;
using DColor = System.Drawing.Color;
using OpenCvSharp.Extensions;
using OpenCvSharp;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Rect = System.Windows.Rect;
using System.Windows.Shapes;
using System.Windows.Controls.Primitives;

namespace WpfApp
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : System.Windows.Window
    {
        #region 设计画布鼠标事件
        private void DesignCanvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Both drag modes need the Canvas as sender and an active tab; otherwise the move is
            // ignored.
            if (!(sender is Canvas canvas)) return;
            var td = GetCurrentTabData();
            if (td == null) return;

            // 如果正在拖动 ScrollViewer 视图，则处理拖动逻辑
            if (_isDraggingView)
            {
                // The position is taken relative to the ScrollViewer, not the canvas, because the
                // canvas itself shifts while scrolling and would feed back into the delta. The
                // offset is the start offset plus (start minus current), so dragging the mouse
                // right by 30 pixels scrolls 30 pixels left and the content follows the cursor.
                var currentPos = e.GetPosition(td.ScrollViewer);
                double dx = _dragViewStart.X - currentPos.X;
                double dy = _dragViewStart.Y - currentPos.Y;
                td.ScrollViewer.ScrollToHorizontalOffset(_startHOffset + dx);
                td.ScrollViewer.ScrollToVerticalOffset(_startVOffset + dy);
                // Marking the event handled and returning keeps a view drag from also resizing a
                // selection box.
                e.Handled = true;
                return;
            }

            // 否则，处理划选逻辑
            if (!td.IsSelecting) return;
            Point pos = e.GetPosition(canvas);
            // The box is normalised from the anchor so it works in any drag direction, e.g. anchor
            // (100,80) and cursor (60,120) give left 60, top 80, width 40, height 40.
            double x = Math.Min(pos.X, td.SelectionBoxStart.X);
            double y = Math.Min(pos.Y, td.SelectionBoxStart.Y);
            double w = Math.Abs(pos.X - td.SelectionBoxStart.X);
            double h = Math.Abs(pos.Y - td.SelectionBoxStart.Y);
            Canvas.SetLeft(td.SelectionBox, x);
            Canvas.SetTop(td.SelectionBox, y);
            td.SelectionBox.Width = w;
            td.SelectionBox.Height = h;
        }

        private void DesignCanvas_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!(sender is Canvas canvas)) return;
            var td = GetCurrentTabData();
            if (td == null) return;

            if (_isDraggingView)
            {
                // Ending a view drag releases the capture and stops here, so no selection is
                // resolved on the same release.
                _isDraggingView = false;
                canvas.ReleaseMouseCapture();
                e.Handled = true;
                return;
            }

            if (!td.IsSelecting) return;
            td.IsSelecting = false;
            canvas.ReleaseMouseCapture();

            if (td.SelectionBox != null)
            {
                double left = Canvas.GetLeft(td.SelectionBox);
                double top = Canvas.GetTop(td.SelectionBox);
                double w = td.SelectionBox.Width;
                double h = td.SelectionBox.Height;
                // Negative left or top are clamped to 0 before the hit test; width and height are
                // kept as measured.
                if (left < 0) left = 0;
                if (top < 0) top = 0;
                Rect selRect = new Rect(left, top, w, h);
                // A plain click leaves a zero-size box, which selects nothing, but the box is
                // still removed below.
                if (selRect.Width > 0 && selRect.Height > 0)
                {
                    // 遍历画布中所有图片元素（考虑缩放后的尺寸）
                    foreach (Image imgElem in td.DesignCanvas.Children.OfType<Image>().ToList())
                    {
                        // Hit rectangles use the rendered size, Width times ScaleX, so zoomed
                        // images are selected by their visible area; images without a
                        // ScaleTransform count as 1:1.
                        ScaleTransform sc = imgElem.RenderTransform as ScaleTransform ?? new ScaleTransform(1, 1);
                        Rect imgRect = new Rect(
                            Canvas.GetLeft(imgElem),
                            Canvas.GetTop(imgElem),
                            imgElem.Width * sc.ScaleX,
                            imgElem.Height * sc.ScaleY
                        );
                        if (selRect.IntersectsWith(imgRect))
                        {
                            SelectImage(td, imgElem, true);
                        }
                    }
                }
                // The temporary box is always taken off the canvas and the reference cleared, so
                // the next drag starts a fresh one.
                canvas.Children.Remove(td.SelectionBox);
                td.SelectionBox = null;
            }
        }

        /// <summary>
        /// In hand-tool mode a press starts dragging the view; otherwise it clears the selection
        /// and starts a rubber-band box. Either way the canvas captures the mouse until
        /// DesignCanvas_MouseLeftButtonUp.
        /// </summary>
        private void DesignCanvas_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!(sender is Canvas canvas)) return;
            var td = GetCurrentTabData();
            if (td == null) return;

            if (_isHandToolMode)
            {
                // Measured against the ScrollViewer, as DesignCanvas_MouseMove does.
                _isDraggingView = true;
                _dragViewStart = e.GetPosition(td.ScrollViewer);
                _startHOffset = td.ScrollViewer.HorizontalOffset;
                _startVOffset = td.ScrollViewer.VerticalOffset;
                canvas.CaptureMouse();
                e.Handled = true;
                return;
            }

            // 划选：从按下点开始一个零尺寸的选框
            DeselectAllImages(td);
            td.IsSelecting = true;
            td.SelectionBoxStart = e.GetPosition(canvas);
            td.SelectionBox = new Rectangle
            {
                Stroke = Brushes.DodgerBlue,
                StrokeThickness = 1,
                Fill = new SolidColorBrush(Color.FromArgb(40, 30, 144, 255)),
                IsHitTestVisible = false,
                Width = 0,
                Height = 0
            };
            Canvas.SetLeft(td.SelectionBox, td.SelectionBoxStart.X);
            Canvas.SetTop(td.SelectionBox, td.SelectionBoxStart.Y);
            canvas.Children.Add(td.SelectionBox);
            canvas.CaptureMouse();
            e.Handled = true;
        }
        #endregion

        #region 导入图片（包括粘贴、创建画布）

        /// <summary>
        /// 新建画布标签页：白色底板按所选尺寸放在 (2000, 2000)，其后是提示文字；
        /// 标尺、滚动视图和标签头一起建好，并切换到新标签。
        /// </summary>
        private void CreateNewCanvasTab()
        {
            // Canvas units are millimetres, so "350X450mm(UV)" gives a 350 by 450 border.
            string sizeText = ((ComboBoxItem)CanvasSizeComboBox.SelectedItem)?.Content?.ToString() ?? "350X450mm(UV)";
            string[] dims = sizeText.Substring(0, sizeText.IndexOf("mm")).Split('X');
            var rulerBrush = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));

            var td = new TabData
            {
                DesignCanvas = new Canvas { Background = new SolidColorBrush(Color.FromRgb(0x2B, 0x2B, 0x2B)) },
                TopRuler = new Canvas { Height = 20, ClipToBounds = true, Background = rulerBrush },
                LeftRuler = new Canvas { Width = 20, ClipToBounds = true, Background = rulerBrush }
            };

            // The white border comes first and the hint second: ImportImages relies on both.
            var whiteBorder = new Border { Background = Brushes.White, Width = double.Parse(dims[0]), Height = double.Parse(dims[1]) };
            Canvas.SetLeft(whiteBorder, 2000);
            Canvas.SetTop(whiteBorder, 2000);
            td.DesignCanvas.Children.Add(whiteBorder);
            var hint = new TextBlock { Text = "Import or drop images here", Foreground = Brushes.Gray, FontSize = 14 };
            Canvas.SetLeft(hint, 2010);
            Canvas.SetTop(hint, 2010);
            td.DesignCanvas.Children.Add(hint);

            td.DesignCanvas.MouseLeftButtonDown += DesignCanvas_MouseLeftButtonDown;
            td.DesignCanvas.MouseMove += DesignCanvas_MouseMove;
            td.DesignCanvas.MouseLeftButtonUp += DesignCanvas_MouseLeftButtonUp;

            td.ScrollViewer = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Visible,
                VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
                Content = td.DesignCanvas
            };
            td.ScrollViewer.ScrollChanged += PageScroll_Changed;
            UpdateCanvasSize(td);

            // Rulers on the top and left, the scrolled canvas beside them.
            var content = new Grid();
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.RowDefinitions.Add(new RowDefinition());
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(td.TopRuler, 1);
            Grid.SetRow(td.LeftRuler, 1);
            Grid.SetRow(td.ScrollViewer, 1);
            Grid.SetColumn(td.ScrollViewer, 1);
            content.Children.Add(td.TopRuler);
            content.Children.Add(td.LeftRuler);
            content.Children.Add(td.ScrollViewer);

            var header = new RadioButton
            {
                Content = $"Canvas {_tabCounter++}",
                GroupName = "CanvasTabs",
                Style = (Style)FindResource(typeof(ToggleButton)),
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 4, 0)
            };
            header.Checked += Tabs_Checked;
            TabHeadersPanel.Children.Insert(TabHeadersPanel.Children.IndexOf(_addTabButton), header);
            _headerToContent[header] = content;
            _headerToData[header] = td;

            StartCardsPanel.Visibility = Visibility.Collapsed;
            TabHeadersPanel.Visibility = Visibility.Visible;
            TabContentControl.Visibility = Visibility.Visible;
            FunctionPanel.Visibility = Visibility.Visible;
            header.IsChecked = true;
        }

        private void AddTabButton_Click(object sender, RoutedEventArgs e)
        {
            CreateNewCanvasTab();
        }

        /// <summary>
        /// 显示该标签的画布，并刷新图片信息、效果选项和标尺
        /// </summary>
        private void SelectTab(RadioButton header)
        {
            if (!_headerToContent.TryGetValue(header, out UIElement content)) return;
            TabContentControl.Content = content;
            TabData td = _headerToData[header];
            UpdateSelectedImageInfo(td);
            UpdateEffectOptions(td);
            UpdateRulers(td);
        }

        /// <summary>
        /// 确保当前有一个可用的设计画布标签页（若无则新建一个）
        /// </summary>
        private TabData EnsureTabData()
        {
            // When no tab is checked a new canvas tab is created and the current tab is read
            // again, so callers get the new tab's data.
            TabData td = GetCurrentTabData();
            if (td == null)
            {
                // 创建一个新的画布标签（固定尺寸）
                CreateNewCanvasTab();
                td = GetCurrentTabData();
            }
            return td;
        }

        /// <summary>
        /// 将图片文件导入到指定画布，放置在不重叠的位置
        /// </summary>
        private void ImportImages(TabData td, IEnumerable<string> fileNames)
        {
            // Counting starts from the images already on the canvas, so MaxImagesPerCanvas caps
            // the total, not just this batch.
            int count = GetImageCount(td.DesignCanvas);
            foreach (var file in fileNames)
            {
                // Once the cap is reached the remaining files are skipped without a message.
                if (count >= MaxImagesPerCanvas)
                    break;
                try
                {
                    BitmapImage bi = new BitmapImage(new Uri(file));
                    Image img = CreateImage(bi, td);

                    // An image that finds no free slot is silently dropped and the loop moves on
                    // to the next file.
                    if (!FindNonOverlappingPosition(td.DesignCanvas, img))
                        continue;

                    // 如果是第一个图片，则移除画布中用于提示的元素
                    if (count == 0)
                        td.DesignCanvas.Children.RemoveAt(1);

                    td.DesignCanvas.Children.Add(img);
                    count++;
                }
                catch (Exception ex)
                {
                    // A file that fails to load or place reports its error and the loop continues
                    // with the next file.
                    ShowFailNotification("导入失败：" + ex.Message);
                }
            }
            // The canvas is grown once after the whole batch so scrolling covers every placed
            // image.
            UpdateCanvasSize(td);
        }

        /// <summary>
        /// 在画布白色背景边框内查找不重叠位置，使图片与已有图片保持至少 MinImageDistance 的间距
        /// </summary>
        private bool FindNonOverlappingPosition(Canvas canvas, Image img)
        {
            // Placement is measured from the white background Border; without it the method
            // reports failure and leaves the image unpositioned.
            Border whiteBorder = canvas.Children.OfType<Border>().FirstOrDefault(b => b.Background == Brushes.White);
            if (whiteBorder == null)
                return false;
            double borderLeft = Canvas.GetLeft(whiteBorder);
            if (double.IsNaN(borderLeft)) borderLeft = 0;
            double borderTop = Canvas.GetTop(whiteBorder);
            if (double.IsNaN(borderTop)) borderTop = 0;
            // The search area reaches 2000 units past the white border's right and bottom edges,
            // so images can land outside the border.
            double borderW = whiteBorder.Width + 2000;
            double borderH = whiteBorder.Height + 2000;
            double minDistance = MinImageDistance;
            double step = 10;
            double offsetX = 10, offsetY = 10;
            var existingRects = canvas.Children.OfType<Image>()
                .Select(ex => {
                    double exLeft = Canvas.GetLeft(ex);
                    if (double.IsNaN(exLeft)) exLeft = 0;
                    double exTop = Canvas.GetTop(ex);
                    if (double.IsNaN(exTop)) exTop = 0;
                    // 由于图片可能有缩放，先计算实际宽高
                    var sc = ex.RenderTransform as ScaleTransform ?? new ScaleTransform(1, 1);
                    double exW = ex.Width * sc.ScaleX;
                    double exH = ex.Height * sc.ScaleY;
                    // Each existing image is inflated by minDistance on every side, so a candidate
                    // only has to avoid these enlarged rectangles to keep the gap.
                    return new Rect(exLeft - minDistance, exTop - minDistance, exW + 2 * minDistance, exH + 2 * minDistance);
                })
                .ToList();
            var scale = img.RenderTransform as ScaleTransform ?? new ScaleTransform(1, 1);
            // imgW and imgH include the margin on both sides and are used only for the loop
            // bounds; the candidate rectangle is the image itself, minDistance inside the tested
            // corner.
            double imgW = img.Width * scale.ScaleX + 2 * minDistance;
            double imgH = img.Height * scale.ScaleY + 2 * minDistance;
            // The scan runs row by row in 10-unit steps from 10 units inside the border and takes
            // the first free slot, so images fill left to right and then top to bottom.
            for (double y = borderTop + offsetY; y + imgH <= borderTop + borderH; y += step)
            {
                for (double x = borderLeft + offsetX; x + imgW <= borderLeft + borderW; x += step)
                {
                    Rect candidateRect = new Rect(x + minDistance, y + minDistance, imgW - 2 * minDistance, imgH - 2 * minDistance);
                    bool intersects = existingRects.Any(exRect => candidateRect.IntersectsWith(exRect));
                    if (!intersects)
                    {
                        // The image is placed minDistance right of and below the tested corner.
                        Canvas.SetLeft(img, x + minDistance);
                        Canvas.SetTop(img, y + minDistance);
                        return true;
                    }
                }
            }
            // Returning false means no slot fit within the enlarged area; the image's Left and Top
            // stay unset.
            return false;
        }


        /// <summary>
        /// 获取画布中图片数量
        /// </summary>
        private int GetImageCount(Canvas canvas)
        {
            return canvas.Children.OfType<Image>().Count();
        }

        /// <summary>
        /// 取消当前画布中所有图片的选中状态，并隐藏图片放大器滑块
        /// </summary>
        private void DeselectAllImages(TabData td)
        {
            // Selection outlines are canvas children, so they are removed from the canvas before
            // the list is cleared.
            foreach (var rect in td.SelectionRects)
                td.DesignCanvas.Children.Remove(rect);
            td.SelectionRects.Clear();
            td.SelectedImages.Clear();
            ImgZoomPanel.IsEnabled = false;
            // The stored start positions and sizes are cleared with the selection so they are
            // never used for a different image set.
            td.ImgStartLeft.Clear();
            td.ImgStartTop.Clear();
            td.ImgStartWidth.Clear();
            td.ImgStartHeight.Clear();
            UpdateRulers(td);
            UpdateEffectOptions(td);
            // All OpenCV HighGUI windows are closed and a full garbage collection is forced on
            // every deselect.
            Cv2.DestroyAllWindows();
            GC.Collect();
        }
        /// <summary>
        /// Builds a BGRA overlay the same size as a single-channel image, with opaque blue where
        /// the pixel is at most threshold and transparent everywhere else. With the default
        /// threshold 0 only pixels exactly 0 turn blue.
        /// </summary>
        public static Mat ConvertBlue(Mat src, int threshold = 0)
        {
            // 检查输入是否为灰度图
            if (src.Channels() != 1)
                throw new ArgumentException("Input must be a single-channel grayscale image.");

            int height = src.Rows;
            int width = src.Cols;

            // 透明区域 Alpha = 0
            Mat dst = new Mat(height, width, MatType.CV_8UC4, new Scalar(0, 0, 0, 0));

            // 创建布尔掩码
            Mat mask = new Mat();
            // InRange writes 255 into mask for values in [0, threshold] and 0 otherwise, e.g.
            // threshold 10 marks pixels 0 to 10.
            Cv2.InRange(src, new Scalar(0), new Scalar(threshold), mask);

            // 使用掩码设置像素值
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (mask.At<byte>(y, x) > 0)
                    {
                        // OpenCV stores pixels as BGRA, so (255,0,0,255) is fully opaque blue.
                        dst.Set(y, x, new Vec4b(255, 0, 0, 255)); // 蓝色不透明
                    }
                    else
                    {
                        // The destination already starts all zero, so this branch writes the same
                        // transparent value again.
                        dst.Set(y, x, new Vec4b(0, 0, 0, 0)); // 透明
                    }
                }
            }

            mask.Dispose();
            return dst;
        }

        /// <summary>
        /// Darkens the first three channels of src by the mask and paints blue where the mask is
        /// zero. The mask is scaled to 0 to 1, so mask 255 keeps a pixel, 128 roughly halves it
        /// (200 becomes 100) and 0 blacks it out before blue is added.
        /// </summary>
        private Mat OverlayGloss(Mat src, Mat mask)
        {
            // A three-channel mask is reduced to grayscale so one factor applies to every colour
            // channel.
            using var maskGray = mask.Channels() == 1
                ? mask.Clone()
                : mask.CvtColor(ColorConversionCodes.BGR2GRAY);

            using var maskFloat = new Mat();
            maskGray.ConvertTo(maskFloat, MatType.CV_32FC1);
            Cv2.Divide(maskFloat, 255.0, maskFloat);

            // 分通道乘
            var channels = Cv2.Split(src);
            // Only channels 0 to 2 are multiplied; a fourth (alpha) channel of src passes through
            // unchanged.
            for (int i = 0; i < 3; i++)
            {
                using var chanFloat = new Mat();
                using var tmp = new Mat();
                channels[i].ConvertTo(chanFloat, MatType.CV_32FC1);
                Cv2.Multiply(chanFloat, maskFloat, tmp);
                // Converting back to 8-bit rounds and saturates the product into 0 to 255.
                tmp.ConvertTo(channels[i], MatType.CV_8UC1);
            }

            using var add = new Mat();
            Cv2.Merge(channels, add);
            // Split returns new Mats that the caller owns, so they are disposed once merged.
            foreach (var c in channels) c.Dispose();

            // 将原 mask 置成蓝色并 Alpha=255
            using var mask_blue = ConvertBlue(maskGray);
            var result = new Mat();
            // Add needs src to be four-channel 8-bit and the same size as mask to match the
            // CV_8UC4 overlay. Addition saturates, so blue (255) over a blacked-out pixel gives
            // pure blue and alpha ends at 255.
            Cv2.Add(add, mask_blue, result);

            // The result is returned undisposed; the caller owns it.
            return result;
        }

        /// <summary>
        /// Maps a point in element units to source pixels, e.g. element width 50 over 500 pixels
        /// makes X 12.3 read pixel 123; points outside the bitmap give null.
        /// </summary>
        private Color? GetPixelColor(Image img, Point relPos)
        {
            BitmapSource bs = img.Source as BitmapSource;
            if (bs == null)
                return null;
            int sx = (int)(relPos.X * (bs.PixelWidth / img.Width));
            int sy = (int)(relPos.Y * (bs.PixelHeight / img.Height));
            if (sx < 0 || sx >= bs.PixelWidth || sy < 0 || sy >= bs.PixelHeight)
                return null;
            byte[] pixel = new byte[4];
            bs.CopyPixels(new System.Windows.Int32Rect(sx, sy, 1, 1), pixel, 4, 0);
            // The four bytes are read in B, G, R, A order and reordered for Color.FromArgb, so a
            // 32-bit BGRA pixel format is assumed.
            return Color.FromArgb(pixel[3], pixel[2], pixel[1], pixel[0]);
        }

        #endregion
        #region 画布缩放
        #region 右侧图片缩放面板事件
        private void ImgZoomMinus_Click(object sender, RoutedEventArgs e)
        {
            // The buttons step by 10 percentage points, e.g. 95% becomes 105%; ApplyImageZoomDelta
            // clamps to the 10% to 1000% range.
            ApplyImageZoomDelta(-10);
        }
        private void ImgZoomPlus_Click(object sender, RoutedEventArgs e)
        {
            ApplyImageZoomDelta(10);
        }
        // 选择下拉框时直接设置图片缩放倍数
        private void ImgZoomCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The program's own writes to the text only show a zoom; they must not apply one.
            if (e.AddedItems.Count == 0 || _isUpdatingZoomText) return;
            if (e.AddedItems[0] is ComboBoxItem item)
            {
                // A trailing % is stripped so "150%" and "150" parse alike; text that doesn't
                // parse leaves the zoom unchanged.
                string content = item.Content.ToString();
                if (content.EndsWith("%"))
                    content = content.TrimEnd('%');
                if (double.TryParse(content, out double val))
                {
                    // The chosen value is clamped to 10 to 1000 and written back so the box always
                    // shows the zoom actually applied.
                    val = Math.Clamp(val, 10, 1000);
                    ImgZoomCombo.Text = $"{val}%";
                    ApplyImageZoom(val);
                }
            }
        }
        #endregion
        /// <summary>
        /// Sets the one selected image to percent of its original millimetre size, e.g. 150 on a
        /// 100 by 80 mm image gives 150 by 120, and keeps its scale and outline in step.
        /// </summary>
        private void ApplyImageZoom(double percent)
        {
            var td = GetCurrentTabData();
            if (td == null || td.SelectedImages.Count != 1) return;
            var img = td.SelectedImages[0];
            if (!(img.Tag is ImageSettings settings) || settings.OriginalWidthMm <= 0) return;

            RecordState(td, true);
            double scale = percent / 100.0;
            img.Width = settings.OriginalWidthMm * scale;
            img.Height = settings.OriginalHeightMm * scale;
            settings.CurrentScaleX = scale;
            settings.CurrentScaleY = scale;
            if (td.SelectionRects.Count > 0)
            {
                td.SelectionRects[0].Width = img.Width;
                td.SelectionRects[0].Height = img.Height;
            }
            UpdateCanvasSize(td);
            UpdateRulers(td);
        }
        private void ApplyImageZoomDelta(double delta)
        {
            // The text must hold a number with an optional trailing %; text that doesn't parse
            // leaves the zoom unchanged.
            if (!double.TryParse(ImgZoomCombo.Text.TrimEnd('%'), out double current)) return;
            // Clamping keeps the sum in 10 to 1000, so 1000 plus 10 stays 1000 and 15 minus 10
            // becomes 10.
            double newVal = Math.Clamp(current + delta, 10, 1000);
            _isUpdatingZoomText = true;
            ImgZoomCombo.Text = $"{newVal}%";
            _isUpdatingZoomText = false;
            ApplyImageZoom(newVal);
        }
        /// <summary>
        /// Re-applies the combo's current value after clamping it, e.g. typed "2000%" is rewritten
        /// as "1000%" before zooming.
        /// </summary>
        private void ApplyImageZoomDelta()
        {
            if (!double.TryParse(ImgZoomCombo.Text.TrimEnd('%'), out double current)) return;
            double newVal = Math.Clamp(current, 10, 1000);
            _isUpdatingZoomText = true;
            ImgZoomCombo.Text = $"{newVal}%";
            _isUpdatingZoomText = false;
            ApplyImageZoom(newVal);
        }
        // 在下拉框中按回车时应用输入的缩放倍数
        private void ImgZoomCombo_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                ApplyImageZoomDelta();
        }
        private void UpdateSelectedImageInfo(TabData td)
        {
            // With no tab or no selection the panel is disabled and the display reset to 100%.
            // The text written here only shows the zoom, so it must not select and apply an item.
            _isUpdatingZoomText = true;
            if (td == null || td.SelectedImages.Count == 0)
            {
                ImgZoomPanel.IsEnabled = false;
                ImgZoomCombo.Text = "100%";
                _isUpdatingZoomText = false;
                return;
            }
            // 仅当选中一张图片时启用图片放大滑块
            ImgZoomPanel.IsEnabled = (td.SelectedImages.Count == 1);
            if (td.SelectedImages.Count == 1)
            {
                var img = td.SelectedImages[0];
                // 仅当宽高比例未发生变化时显示 scaleX（缩放倍数）
                if (img.Tag is ImageSettings settings &&
                    settings.OriginalWidthMm > 0 &&
                    Math.Abs((img.Width / settings.OriginalWidthMm) - (img.Height / settings.OriginalHeightMm)) < 0.0001)
                {
                    double scaleX = settings.CurrentScaleX;
                    // The percentage is truncated, not rounded, so a scale of 1.257 shows as 125%.
                    ImgZoomCombo.Text = $"{(int)(scaleX * 100)}%";
                }
                else
                {
                    ImgZoomCombo.Text = "100%";
                }
            }
            _isUpdatingZoomText = false;
        }

        private void UpdateRulers(TabData td)
        {
            if (td == null) return;
            // Rulers are rebuilt from scratch on every call, so all old ticks and labels go first.
            td.TopRuler.Children.Clear();
            td.LeftRuler.Children.Clear();

            double zoom = td.Zoom;
            var scroll = td.ScrollViewer;
            var whiteBorder = td.DesignCanvas.Children.OfType<Border>().FirstOrDefault(b => b.Background == Brushes.White);
            // Ticks are counted from the white border's corner so 0 on the ruler matches the
            // design origin; without the border the canvas origin is used.
            double borderLeft = whiteBorder != null ? Canvas.GetLeft(whiteBorder) : 0;
            double borderTop = whiteBorder != null ? Canvas.GetTop(whiteBorder) : 0;
            if (double.IsNaN(borderLeft)) borderLeft = 0;
            if (double.IsNaN(borderTop)) borderTop = 0;

            double hOffset = scroll.HorizontalOffset;
            double vOffset = scroll.VerticalOffset;
            // Dividing the scroll offsets by zoom turns the visible viewport into canvas units,
            // e.g. offset 300 at zoom 2 starts the view at canvas 150.
            double visStart = hOffset / zoom;
            double visEnd = (hOffset + scroll.ViewportWidth) / zoom;
            double visTop = vOffset / zoom;
            double visBottom = (vOffset + scroll.ViewportHeight) / zoom;

            // Steps widen as zoom falls so labels don't crowd, e.g. zoom 0.3 uses ticks every 50
            // and labels every 250; the later zoom above 5 check overrides the above 2 one.
            double minorStep = 10, majorStep = 50;
            if (zoom < 1.0 && zoom >= 0.5)
            {
                minorStep = 20;
                majorStep = 100;
            }
            else if (zoom < 0.5 && zoom >= 0.2)
            {
                minorStep = 50;
                majorStep = 250;
            }
            else if (zoom < 0.2 && zoom >= 0.1)
            {
                minorStep = 100;
                majorStep = 500;
            }
            else if (zoom < 0.1)
            {
                minorStep = 200;
                majorStep = 1000;
            }
            if (zoom > 2)
            {
                minorStep = 5;
                majorStep = 25;
            }
            if (zoom > 5)
            {
                minorStep = 2;
                majorStep = 10;
            }

            double topRuleHeight = td.TopRuler.Height;
            // The first tick is snapped down to a multiple of minorStep from the border, e.g. view
            // start 137, border 20, step 50 gives floor(117/50)*50+20 = 120.
            double startVisX = Math.Floor((visStart - borderLeft) / minorStep) * minorStep + borderLeft;
            // Running one extra step past the visible end keeps a tick at the right edge when
            // scrolling.
            for (double x = startVisX; x <= visEnd + minorStep; x += minorStep)
            {
                double screenX = x * zoom - hOffset;
                double designX = x - borderLeft;
                // The modulo uses a small tolerance because repeated double addition can drift off
                // exact multiples; Math.Abs handles positions left of the border where the
                // remainder is negative.
                bool isMajor = (Math.Abs(designX % majorStep) < 0.001);
                // Major ticks span the whole ruler height while minor ticks are 5 units long at
                // the bottom edge.
                Line tick = new Line { X1 = screenX, Y1 = topRuleHeight, X2 = screenX, Y2 = isMajor ? 0 : topRuleHeight - 5, Stroke = Brushes.White, StrokeThickness = 1 };
                td.TopRuler.Children.Add(tick);
                if (isMajor)
                {
                    TextBlock lbl = new TextBlock { Text = ((int)designX).ToString(), Foreground = Brushes.White, FontSize = 10 };
                    td.TopRuler.Children.Add(lbl);
                    // The label is measured before positioning so it can be centred on its tick
                    // using DesiredSize.
                    lbl.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    Canvas.SetLeft(lbl, screenX - lbl.DesiredSize.Width / 2);
                    Canvas.SetTop(lbl, 2);
                }
            }

            double leftRuleWidth = td.LeftRuler.Width;
            double startVisY = Math.Floor((visTop - borderTop) / minorStep) * minorStep + borderTop;
            for (double y = startVisY; y <= visBottom + minorStep; y += minorStep)
            {
                double screenY = y * zoom - vOffset;
                double designY = y - borderTop;
                bool isMajor = (Math.Abs(designY % majorStep) < 0.001);
                // The left ruler mirrors the top one, with ticks drawn from its right edge inward.
                Line tick = new Line { X1 = leftRuleWidth, Y1 = screenY, X2 = isMajor ? 0 : leftRuleWidth - 5, Y2 = screenY, Stroke = Brushes.White, StrokeThickness = 1 };
                td.LeftRuler.Children.Add(tick);
                if (isMajor)
                {
                    TextBlock lbl = new TextBlock { Text = ((int)designY).ToString(), Foreground = Brushes.White, FontSize = 10 };
                    td.LeftRuler.Children.Add(lbl);
                    lbl.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    // Vertical labels are right-aligned 2 units from the tick edge and centred on
                    // the tick's height.
                    Canvas.SetLeft(lbl, leftRuleWidth - lbl.DesiredSize.Width - 2);
                    Canvas.SetTop(lbl, screenY - lbl.DesiredSize.Height / 2);
                }
            }
        }

        private TabData GetCurrentTabData()
        {
            // The active tab is the checked header RadioButton; null comes back before the panel
            // exists, when no header is checked or when the header has no mapping.
            if (TabHeadersPanel == null) return null;
            RadioButton selectedRb = TabHeadersPanel.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.IsChecked == true);
            if (selectedRb == null) return null;
            _headerToData.TryGetValue(selectedRb, out TabData td);
            return td;
        }

        private void UpdateCanvasSize(TabData td)
        {
            if (td == null) return;
            double maxX = 0, maxY = 0;
            // Every FrameworkElement counts, including borders and outlines, with its
            // ScaleTransform applied; unpositioned elements count from 0.
            foreach (var child in td.DesignCanvas.Children.OfType<FrameworkElement>())
            {
                double cl = Canvas.GetLeft(child);
                if (double.IsNaN(cl)) cl = 0;
                double ct = Canvas.GetTop(child);
                if (double.IsNaN(ct)) ct = 0;
                var scale = child.RenderTransform as ScaleTransform ?? new ScaleTransform(1, 1);
                double rightEdge = cl + child.Width * scale.ScaleX;
                double bottomEdge = ct + child.Height * scale.ScaleY;
                if (rightEdge > maxX) maxX = rightEdge;
                if (bottomEdge > maxY) maxY = bottomEdge;
            }
            // 增加2000的间距
            maxX += 2000;
            maxY += 2000;
            // The canvas only grows: a smaller extent never shrinks it, and an unset (NaN) size is
            // always replaced.
            if (td.DesignCanvas.Width < maxX || double.IsNaN(td.DesignCanvas.Width))
                td.DesignCanvas.Width = maxX;
            if (td.DesignCanvas.Height < maxY || double.IsNaN(td.DesignCanvas.Height))
                td.DesignCanvas.Height = maxY;
        }
        #endregion

        #region 缩放（复杂功能）（画布与图片）

        /// <summary>
        /// Sizes images in millimetres from their pixel size and DPI, falling back to 96 DPI when
        /// the file has none. For example 3000 pixels at 300 DPI gives 10 inches, which is 254 mm.
        /// </summary>
        private void ImportImages(
            TabData td,
            IEnumerable<string> fileNames,
            bool keepOriginal = true,
            bool lockWidth = false, double? widthMm = null,
            bool lockHeight = false, double? heightMm = null)
        {
            int count = GetImageCount(td.DesignCanvas);
            foreach (var file in fileNames)
            {
                if (count >= MaxImagesPerCanvas) break;
                try
                {
                    // 加载图片
                    BitmapImage bi = new BitmapImage(new Uri(file));
                    double pxW = bi.PixelWidth, pxH = bi.PixelHeight;
                    double dpiX = bi.DpiX > 0 ? bi.DpiX : 96.0;
                    double dpiY = bi.DpiY > 0 ? bi.DpiY : 96.0;

                    double defW, defH;
                    if (keepOriginal)
                    {
                        // 保持原始尺寸（物理毫米）
                        defW = (pxW / dpiX) * 25.4;
                        defH = (pxH / dpiY) * 25.4;
                    }
                    else
                    {
                        // 缩放设置时，先用指定的 mm 值或原始值
                        defW = widthMm ?? (pxW / dpiX) * 25.4;
                        defH = heightMm ?? (pxH / dpiY) * 25.4;

                        // 保持比例
                        if (lockWidth && !lockHeight && widthMm.HasValue)
                            defH = pxH * (defW / pxW);
                        else if (!lockWidth && lockHeight && heightMm.HasValue)
                            defW = pxW * (defH / pxH);
                    }

                    // 创建并设置样式
                    Image img = CreateImage(bi, td);
                    img.Width = defW;
                    img.Height = defH;

                    // Scale factors are stored against the physical size, so a 254 mm image
                    // imported at 127 mm wide has CurrentScaleX 0.5.
                    double origW = (pxW / dpiX) * 25.4;
                    double origH = (pxH / dpiY) * 25.4;
                    var settings = new ImageSettings
                    {
                        OriginalSource = bi,
                        OriginalWidthMm = origW,
                        OriginalHeightMm = origH,
                        CurrentScaleX = defW / origW,
                        CurrentScaleY = defH / origH
                    };
                    // The ImageSettings in Tag is what UpdateSelectedImageInfo reads to show the
                    // zoom.
                    img.Tag = settings;

                    // 放入画布
                    if (!FindNonOverlappingPosition(td.DesignCanvas, img))
                    {
                        // Running out of space stops the whole import, skipping the rest of the
                        // files; the canvas is still resized below for those already placed.
                        ShowFailNotification("无法放置图片：画布空间不足");
                        break;
                    }

                    // 第一张图片放入之前，清理当前页签画布中所有 TextBlock（提示文字）
                    if (count == 0)
                    {
                        // Before the first image all TextBlocks are removed, whatever their index.
                        var localTexts = td.DesignCanvas.Children.OfType<TextBlock>().ToList();
                        foreach (var tb in localTexts)
                            td.DesignCanvas.Children.Remove(tb);
                    }
                    td.DesignCanvas.Children.Add(img);
                    count++;
                }
                catch (Exception ex)
                {
                    ShowFailNotification("导入失败：" + ex.Message);
                }
            }
            UpdateCanvasSize(td);
        }
        private void SaveCanvas_Click(object sender, RoutedEventArgs e)
        {
            var td = GetCurrentTabData();
            // Nothing happens when there is no tab or no image on it.
            if (td == null || GetImageCount(td.DesignCanvas) == 0)
                return;
            // 收集画布中所有图片
            var images = td.DesignCanvas.Children.OfType<Image>().ToList();
            // One image asks for a single file name; several images go to a chosen folder.
            if (images.Count == 1)
            {
                // 单张直接保存
                var dlg = new SaveFileDialog { Filter = "TIFF 图片|*.tif" };
                if (dlg.ShowDialog() == true && SaveImageToTiff(images[0], dlg.FileName))
                {
                    ShowSuccessNotification("Saved successfully");
                }
            }
            else
            {
                // 多张先选文件夹
                var folderDlg = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = "请选择保存文件夹"
                };
                if (folderDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var folder = folderDlg.SelectedPath;
                    int saved = 0;
                    for (int i = 0; i < images.Count; i++)
                    {
                        // 自动用序号命名
                        var filePath = System.IO.Path.Combine(folder, $"image{i + 1}.tif");
                        if (SaveImageToTiff(images[i], filePath))
                            saved++;
                    }
                    if (saved == images.Count)
                        ShowSuccessNotification($"已保存 {images.Count} 个 TIFF 文件到 {folder}。");
                    else
                        ShowFailNotification($"{images.Count - saved} 个 TIFF 文件保存失败。");
                }
            }
        }
        #endregion
    }
}
