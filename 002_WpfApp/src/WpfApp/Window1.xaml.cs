/*
 * Hosts the UV layout canvas window: it restores the chosen canvas size from size.json beside the
 * executable, wires clipboard, select-all, delete and Esc shortcuts, and on closing saves that
 * size and deletes the temp folder. Images come in through a file dialog and a size dialog and
 * live on a per-tab TabData. A mouse press on an image selects it, then either paints a gloss
 * mask, starts a single-image resize from an edge band, or starts a drag, storing start geometry
 * in TabData. Mouse moves then apply offsets from that stored geometry and keep the orange
 * selection rectangles aligned by index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using BitMiracle.LibTiff.Classic;
using DrawingPoint = System.Windows.Point;
using lcmsNET;
using Microsoft.Win32;
using System.ComponentModel;
using MaterialDesignThemes.Wpf;
using PrintVision;

namespace WpfApp
{
    public partial class Window1 : System.Windows.Window
    {
        #region Fields
        private const int MaxUndoRedoStackSize = 50;
        private PrintVision.MainViewModel tcpUploader;

        //Texture
        private System.Windows.Window _texturePreviewWindow;
        private System.Timers.Timer _textureDensityTimer;
        private System.Timers.Timer _textureThicknessTimer;
        // 导航模式
        private bool _isDragOnlyMode = false;
        private bool _isHandToolMode = false;
        private bool _isDraggingView = false;
        private DrawingPoint _dragViewStart;
        private double _startHOffset, _startVOffset;
        private bool _isUpdatingTextureUI = false;
        private bool _isUpdatingZoomText = false;

        // 视图
        private int _tabCounter = 1;
        /// <summary>
        /// ImportImage_Click returns silently, without opening the file dialog, once the current
        /// canvas already holds this many images.
        /// </summary>
        private const int MaxImagesPerCanvas = 10;
        /// <summary>
        /// Static, so one copied image and its settings are shared by every Window1 instance in the
        /// process.
        /// </summary>
        private static System.Windows.Controls.Image _copiedImage;
        private static ImageSettings _copiedSettings;

        //Gloss
        private bool _isGlossAddChecked = false;
        #endregion

        private Button _addTabButton;

        private const double MinImageDistance = 20;

        /// <summary>
        /// The file sits in the application base directory rather than a per-user folder.
        /// </summary>
        private string GetSizeConfigPath()
        {
            return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "size.json");
        }

        /// <summary>
        /// Any missing file, unreadable JSON, null result or empty SelectedSize falls back to the
        /// built-in default, so startup never fails on a bad config.
        /// </summary>
        private string LoadSelectedSize()
        {
            string path = GetSizeConfigPath();
            string defaultSize = "350X450mm(UV)";
            try
            {
                if (File.Exists(path))
                {
                    var cfg = JsonSerializer.Deserialize<SizeConfig>(File.ReadAllText(path));
                    if (cfg != null && !string.IsNullOrEmpty(cfg.SelectedSize))
                        return cfg.SelectedSize;
                }
            }
            catch (Exception)
            {
            }
            return defaultSize;
        }

        /// <summary>
        /// Takes the selected ComboBoxItem's Content text; with no selection nothing is written,
        /// and write errors are swallowed so window closing is never blocked.
        /// </summary>
        private void SaveSelectedSize()
        {
            string? selected = ((ComboBoxItem)CanvasSizeComboBox.SelectedItem)?.Content?.ToString();
            if (string.IsNullOrEmpty(selected)) return;

            string path = GetSizeConfigPath();
            try
            {
                var cfg = new SizeConfig { SelectedSize = selected };
                string json = JsonSerializer.Serialize(cfg, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                File.WriteAllText(path, json);
            }
            catch (Exception)
            {
                // 写入失败时忽略
            }
        }

        /// <summary>
        /// Runs once before the first Window1 is built, so the MaterialDesign styles exist before
        /// InitializeComponent resolves them; the presence of the switch toggle style key is the
        /// marker that they are already loaded.
        /// </summary>
        static Window1()
        {
            if (!Application.Current.Resources.Contains("MaterialDesignSwitchToggleButton"))
            {
                // Order matters: base theme, then colour, then control styles, with the M3
                // defaults last, because later merged dictionaries win when keys repeat.
                var light = new System.Uri("pack://application:,,,/MaterialDesignThemes.Wpf;component/Themes/MaterialDesignTheme.Light.xaml");
                Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = light });

                var blue = new System.Uri("pack://application:,,,/MaterialDesignColors;component/Themes/Recommended/Primary/MaterialDesignColor.Blue.xaml");
                Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = blue });

                var toggleBtn = new System.Uri("pack://application:,,,/MaterialDesignThemes.Wpf;component/Themes/MaterialDesignTheme.ToggleButton.xaml");
                Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = toggleBtn });

                var radioBtn = new System.Uri("pack://application:,,,/MaterialDesignThemes.Wpf;component/Themes/MaterialDesignTheme.RadioButton.xaml");
                Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = radioBtn });

                var m3 = new System.Uri("pack://application:,,,/MaterialDesignThemes.Wpf;component/Themes/MaterialDesign3.Defaults.xaml");
                Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = m3 });
            }
        }

        /// <summary>
        /// Map each tab header radio button to its content element and its TabData.
        /// </summary>
        private Dictionary<RadioButton, UIElement> _headerToContent = new Dictionary<RadioButton, UIElement>();
        private Dictionary<RadioButton, TabData> _headerToData = new Dictionary<RadioButton, TabData>();

        /// <summary>
        /// The Closing handler is attached first; InitializeComponent must run before
        /// CanvasSizeComboBox is read.
        /// </summary>
        public Window1()
        {
            this.Closing += MainWindow_Closing;
            this.InitializeComponent();
            //选择上次选中的项
            string lastSize = LoadSelectedSize();
            // Matches by the item's Content text; if no item matches the saved size, the combo box
            // keeps whatever selection the XAML gave it.
            foreach (var obj in CanvasSizeComboBox.Items)
            {
                if (obj is ComboBoxItem item && item.Content?.ToString() == lastSize)
                {
                    CanvasSizeComboBox.SelectedItem = item;
                    break;
                }
            }

            tcpUploader = new PrintVision.MainViewModel();
            // The printer panel binds to the view model, which disconnects when the window closes.
            DataContext = tcpUploader;
            this.Closing += tcpUploader.OnWindowClosing;

            //设置文档视图
            this.MaxHeight = this.MaxHeight + 20;
            this.CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, Copy_Executed, Copy_CanExecute));
            this.CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, Paste_Executed, Paste_CanExecute));
            this.CommandBindings.Add(new CommandBinding(ApplicationCommands.SelectAll, SelectAll_Executed, SelectAll_CanExecute));
            this.CommandBindings.Add(new CommandBinding(ApplicationCommands.Delete, Delete_Executed, Delete_CanExecute));

            this.InputBindings.Add(new KeyBinding(ApplicationCommands.Copy, Key.C, ModifierKeys.Control));
            this.InputBindings.Add(new KeyBinding(ApplicationCommands.Paste, Key.V, ModifierKeys.Control));
            this.InputBindings.Add(new KeyBinding(ApplicationCommands.SelectAll, Key.A, ModifierKeys.Control));
            // Backspace alone, with no modifier, also triggers Delete.
            this.InputBindings.Add(new KeyBinding(ApplicationCommands.Delete, Key.Back, ModifierKeys.None));

            Card1();

            // Esc clears the selection only on the tab returned by GetCurrentTabData, and does
            // nothing when it returns null.
            KeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    var td = GetCurrentTabData();   // 当前 TabData
                    if (td != null)
                        DeselectAllImages(td);  // 取消所有选中
                }
            };


            this.FunctionPanel.Visibility = Visibility.Collapsed;
            // The add-tab button is built in code and appended to the header panel while no tab
            // headers exist yet.
            _addTabButton = new Button
            {
                Width = 36,
                Height = 36,
                VerticalContentAlignment = VerticalAlignment.Top,
                Style = (Style)FindResource("MaterialDesignToolButton"),
                Content = new PackIcon
                {
                    Kind = PackIconKind.Plus,
                    Foreground = Brushes.White,
                    Width = 20,
                    Height = 20
                }
            };
            _addTabButton.Click += AddTabButton_Click;

            TabHeadersPanel.Children.Add(_addTabButton);

            // Tab headers and tab content start collapsed.
            this.TabHeadersPanel.Visibility = Visibility.Collapsed;
            this.TabContentControl.Visibility = Visibility.Collapsed;

            SetupEffectButtons();

        }

        /// <summary>
        /// Saves the canvas size first, then recursively deletes the temp folder under the
        /// executing assembly's directory; a file still open there leaves the folder in place.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {


            SaveSelectedSize();


            // 获取当前程序所在目录
            string exeDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            // 构建 temp 文件夹完整路径
            string tempPath = System.IO.Path.Combine(exeDir, "temp");

            // 如果文件夹存在就删除
            if (Directory.Exists(tempPath))
            {
                try
                {
                    Directory.Delete(tempPath, true);
                }
                catch (IOException)
                {
                }
            }
        }

        #region Events
        private void ImportImage_Click(object sender, RoutedEventArgs e)
        {
            // EnsureTabData guarantees a TabData here, so the limit check and import always have a
            // canvas.
            var td = EnsureTabData();               // 没有就自动创建，并显示其 UI

            if (GetImageCount(td.DesignCanvas) >= MaxImagesPerCanvas)
                return;

            var dlg = new OpenFileDialog
            {
                Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.tif",
                Multiselect = true
            };

            // A cancelled or closed file dialog returns null or false and ends the import.
            if (!(dlg.ShowDialog() ?? false)) return;

            // Any exception, such as an unreadable image, ends the import with a notification.
            try
            {
                string[] files = dlg.FileNames;

                // 单张导入：读取图像像素及 DPI，换算为毫米并预填
                ImportSettingsWindow win;
                // Only a single file gets prefilled millimetre sizes; with several files the size
                // dialog gets nulls.
                if (files.Length == 1)
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(files[0]);
                    bmp.EndInit();

                    // Pixels divided by DPI give inches, times 25.4 gives millimetres; for
                    // example, 2000 px at 300 DPI gives 2000 / 300 * 25.4 ≈ 169.3 mm.
                    double widthMm = bmp.PixelWidth / bmp.DpiX * 25.4;
                    double heightMm = bmp.PixelHeight / bmp.DpiY * 25.4;
                    win = new ImportSettingsWindow(widthMm, heightMm);
                }
                else
                {
                    win = new ImportSettingsWindow(null, null);
                }

                if (!(win.ShowDialog() ?? false)) return;

                // State is recorded, clearing redo, only after both dialogs are accepted, so
                // cancelling leaves the history untouched.
                RecordState(td, clearRedo: true);
                ImportImages(td, files, win.KeepOriginal,
                                      win.LockWidth, win.WidthMm,
                                      win.LockHeight, win.HeightMm);
            }
            catch (Exception ex)
            {
                ShowFailNotification("导入失败：" + ex.Message);
            }
        }


        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down, hence the state check.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // 打开测试窗口
        private void OpenTestWindow_Click(object sender, RoutedEventArgs e)
        {
            new PrintVision.Window1().Show();
        }




        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e, TabData td)
        {
            if (sender is not System.Windows.Controls.Image img) return;

            // Canvas coordinates are used for the drag and resize start points, because the move
            // handler measures in the same space.
            var pos = e.GetPosition(td.DesignCanvas);

            // Ctrl adds the clicked image to the selection; without Ctrl it becomes the only
            // selected image.
            bool ctrlDown = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            SelectImage(td, img, ctrlDown);


            var mouse = e.GetPosition(img);
            // The edge band is 8 screen units converted to canvas units; at Zoom 2 it is 4 units
            // wide, so grab zones look the same size on screen at any zoom.
            double tol = 8 / td.Zoom;


            // Flags are measured in the image's own coordinates, so left and top mean within tol
            // of its top-left corner.
            bool left = mouse.X < tol;
            bool right = mouse.X > img.Width - tol;
            bool top = mouse.Y < tol;
            bool bottom = mouse.Y > img.Height - tol;

            // 光泽模式

            bool glossMode = RbGloss.IsChecked == true && _isGlossAddChecked;

            // 光泽模式下的光泽蒙版绘制
            if (!_isDragOnlyMode && glossMode && td.SelectedImages.Contains(img))
            {
                // A null from GetPixelColor skips the painting but still marks the event handled,
                // so no drag starts.
                var pt = GetPixelColor(img, mouse);
                if (pt != null)
                {
                    // 读取图像设置与原图
                    if (img.Tag is not ImageSettings data)
                        return;

                    var src = data.OriginalSource;
                    if (src == null) return;
                    int wPix = src.PixelWidth, hPix = src.PixelHeight;

                    // 将视图坐标映射到图像像素坐标
                    int xPix = (int)(mouse.X * (wPix / img.Width));
                    int yPix = (int)(mouse.Y * (hPix / img.Height));
                    // A seed outside the source bitmap aborts the operation rather than passing an
                    // invalid point to the mask generator.
                    if (xPix < 0 || xPix >= wPix || yPix < 0 || yPix >= hPix) return;
                    using (var origMat = BitmapSourceToMat(src))
                    {
                        OpenCvSharp.Point seed = new OpenCvSharp.Point(xPix, yPix);
                        double delta = data.GlossColorDifference;
                        // 是否启用自动减弱模式
                        bool autoReduce = false;
                        // The auto-reduce toggle is found by its child position inside
                        // EffectOptionsPanel; if that layout does not match, autoReduce stays
                        // false and GenerateGlossMask is used.
                        if (EffectOptionsPanel.Content is StackPanel effPanel
                            && effPanel.Children[2] is StackPanel glossPanel
                            && glossPanel.Children[1] is StackPanel glossSubPanel
                            && glossSubPanel.Children[1] is System.Windows.Controls.Primitives.ToggleButton toggle)
                        {
                            autoReduce = toggle.IsChecked == true;
                        }
                        using (Mat m = autoReduce
                            ? WhiteTIFF.GenerateGlossMaskByColor(origMat, seed, delta)
                            : WhiteTIFF.GenerateGlossMask(origMat, seed, delta))
                        {
                            // Cloned because m is disposed when its using block ends, while
                            // GlossMask must outlive it.
                            data.GlossMask = m.Clone();

                            // The preview is rebuilt from OriginalSource every time, texture first
                            // and then gloss, so repeated clicks replace the effect instead of
                            // stacking it.
                            using (Mat raw = BitmapSourceToMat(data.OriginalSource))
                            using (Mat effect = raw.Clone())
                            {
                                // a) 纹理叠加
                                if (data.TexturePreview != null)
                                {
                                    using (var withTexMat = OverlayTexture(raw, data.TexturePreview))
                                    {
                                        withTexMat.CopyTo(effect);
                                    }
                                }
                                using (var withGlossMat = OverlayGloss(effect, data.GlossMask))
                                {
                                    withGlossMat.CopyTo(effect);
                                }

                                img.Source = MatToBitmapSource(effect);
                            }

                        }
                    }
                }
                e.Handled = true;
                return;
            }

            // 普通选中 & 拖拽/缩放
            td.ImgStartLeft.Clear();
            td.ImgStartTop.Clear();
            td.ImgStartWidth.Clear();
            td.ImgStartHeight.Clear();

            // Resizing needs exactly one selected image and a press inside the edge band;
            // drag-only mode always forces a plain drag.
            bool isResizing = 
                td.SelectedImages.Count == 1 
                && (left || right || top || bottom);

            if (_isDragOnlyMode) 
                isResizing = false;

            // The layout is snapshotted before any geometry changes so the gesture can be recorded
            // as one step.
            if (isResizing || td.SelectedImages.Count > 0)
                RecordState(td, true);

            if (isResizing)
            {
                td.IsResizing = true;
                td.ResizeStart = pos;
                td.ResizeLeft = left;
                td.ResizeRight = right;
                td.ResizeTop = top;
                td.ResizeBottom = bottom;
                // A corner is any press that sits on both a horizontal and a vertical edge band.
                td.ResizeCorner = (left || right) && (top || bottom);
            }
            else
            {
                td.IsDragging = true;
                td.DragStart = pos;
            }

            // The move handler offsets from these stored starts rather than adding per-event
            // deltas, so small errors never accumulate.
            foreach (var i in td.SelectedImages)
            {
                td.ImgStartLeft[i] = Canvas.GetLeft(i);
                td.ImgStartTop[i] = Canvas.GetTop(i);
                td.ImgStartWidth[i] = i.Width;
                td.ImgStartHeight[i] = i.Height;
            }

            // Capturing the mouse keeps move events arriving at this image even when the pointer
            // leaves it during a fast drag.
            img.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Ends a drag or resize. A resized image's size is stored as its scale against the
        /// original millimetre size, which SaveImageToTiff prints at.
        /// </summary>
        private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e, TabData td)
        {
            if (sender is not System.Windows.Controls.Image img) return;

            bool wasResizing = td.IsResizing;
            td.IsDragging = false;
            td.IsResizing = false;
            img.ReleaseMouseCapture();

            if (wasResizing)
            {
                foreach (var im in td.SelectedImages)
                {
                    if (im.Tag is ImageSettings settings && settings.OriginalWidthMm > 0 && settings.OriginalHeightMm > 0)
                    {
                        settings.CurrentScaleX = im.Width / settings.OriginalWidthMm;
                        settings.CurrentScaleY = im.Height / settings.OriginalHeightMm;
                    }
                }
            }

            UpdateSelectedImageInfo(td);
            UpdateCanvasSize(td);
            UpdateRulers(td);
        }

        private void Image_MouseMove(object sender, MouseEventArgs e, TabData td)
        {
            DrawingPoint GetCanvasPos() => e.GetPosition(td.DesignCanvas);

            // 确保传入的是真正的 System.Windows.Controls.Image
            if (sender is not System.Windows.Controls.Image img)
                return;

            // —— 拖拽或缩放逻辑 ——
            if (td.IsDragging)
            {
                // dx and dy are total offsets from the press point, applied to each image's stored
                // start position.
                var cur = GetCanvasPos();
                double dx = cur.X - td.DragStart.X;
                double dy = cur.Y - td.DragStart.Y;

                for (int i = 0; i < td.SelectedImages.Count; i++)
                {
                    var im = td.SelectedImages[i];
                    // 移動圖片
                    Canvas.SetLeft(im, td.ImgStartLeft[im] + dx);
                    Canvas.SetTop(im, td.ImgStartTop[im] + dy);

                    // 同步更新選中框位置
                    if (i < td.SelectionRects.Count)
                    {
                        var rect = td.SelectionRects[i];
                        Canvas.SetLeft(rect, Canvas.GetLeft(im));
                        Canvas.SetTop(rect, Canvas.GetTop(im));
                    }
                }

                // 拖拽過程中也持續刷新標尺
                UpdateRulers(td);

                return;
            }


            if (td.IsResizing)
            {
                var cur = GetCanvasPos();
                // The aspect ratio is locked by default; holding Shift frees it.
                bool keepRatio = true;


                //按住Shift键不锁定比例
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                {
                    keepRatio = false;
                }

                for (int i = 0; i < td.SelectedImages.Count; i++)
                {
                    var im = td.SelectedImages[i];

                    double origLeft = td.ImgStartLeft[im];
                    double origTop = td.ImgStartTop[im];
                    double origW = td.ImgStartWidth[im];
                    double origH = td.ImgStartHeight[im];

                    double dx = cur.X - td.ResizeStart.X;
                    double dy = cur.Y - td.ResizeStart.Y;

                    // Neither side may shrink below 10 canvas units; a left-handle drag of dx = 30
                    // on width 200 gives 170, while dx = 195 clamps to 10.
                    double minSize = 10;

                    // 先算出未修正时的候选尺寸
                    double nw = origW, nh = origH;
                    if (td.ResizeRight) nw = Math.Max(minSize, origW + dx);
                    if (td.ResizeLeft) nw = Math.Max(minSize, origW - dx);
                    if (td.ResizeBottom) nh = Math.Max(minSize, origH + dy);
                    if (td.ResizeTop) nh = Math.Max(minSize, origH - dy);

                    // 锁定宽高比的修正
                    if (keepRatio)
                    {
                        // r is the start width over height; with 200 by 100, r = 2, so a
                        // right-handle drag of dx = 50 gives 250 by 125.
                        double r = origW / origH;
                        if (td.ResizeCorner)
                        {
                            // 角手柄：选变化更大的那边
                            double changeX = Math.Abs(dx);
                            double changeY = Math.Abs(dy);
                            // On a corner, the axis with the larger pointer movement drives the
                            // size; dx 40 and dy 10 make width lead and height follow.
                            if (changeX >= changeY)
                                nh = nw / r;   // 用宽度推算高度
                            else
                                nw = nh * r;   // 用高度推算宽度
                        }
                        else if (td.ResizeLeft || td.ResizeRight)
                        {
                            // 左右手柄：只推算高度；宽度保持 nw
                            nh = nw / r;
                        }
                        else if (td.ResizeTop || td.ResizeBottom)
                        {
                            // 上下手柄：只推算宽度；高度保持 nh
                            nw = nh * r;
                        }
                    }

                    // Changes under one unit on both axes are skipped, which avoids redundant
                    // layout updates from jitter.
                    if (Math.Abs(nw - origW) < 1 && Math.Abs(nh - origH) < 1) continue;

                    double finalW = nw, finalH = nh;
                    double newL = origLeft, newT = origTop;
                    // Left and top handles keep the opposite edge fixed; width 200 shrinking to
                    // 170 moves Left right by 30.
                    if (td.ResizeLeft) newL = origLeft + (origW - finalW);
                    if (td.ResizeTop) newT = origTop + (origH - finalH);

                    // 更新图像尺寸
                    im.Width = finalW;
                    im.Height = finalH;
                    Canvas.SetLeft(im, newL);
                    Canvas.SetTop(im, newT);

                    // 同步更新选框尺寸和位置
                    if (i < td.SelectionRects.Count)
                    {
                        var selRect = td.SelectionRects[i];
                        selRect.Width = finalW;
                        selRect.Height = finalH;
                        Canvas.SetLeft(selRect, newL);
                        Canvas.SetTop(selRect, newT);
                    }
                }

                // 拖拽过程中也持续刷新标尺
                UpdateRulers(td);

                return;
            }


            // In drag-only mode the move cursor is always shown and edge detection is skipped.
            if (_isDragOnlyMode)
            {
                img.Cursor = System.Windows.Input.Cursors.SizeAll;
                return;
            }
            else if (td.SelectedImages.Count > 1 || !td.SelectedImages.Contains(img))
            {
                img.Cursor = System.Windows.Input.Cursors.SizeAll;
                return;
            }

            var pos = e.GetPosition(td.DesignCanvas);
            var imgLeft = Canvas.GetLeft(img);
            var imgTop = Canvas.GetTop(img);
            // Hover position is taken relative to the image's Canvas.Left and Canvas.Top, in the
            // same canvas units as tol.
            var mouseX = pos.X - imgLeft;
            var mouseY = pos.Y - imgTop;
            var tol = 8.0 / td.Zoom;

            bool left = mouseX < tol;
            bool right = mouseX > img.Width - tol;
            bool top = mouseY < tol;
            bool bottom = mouseY > img.Height - tol;

            bool glossmode = (RbGloss.IsChecked ?? false) && _isGlossAddChecked;

            // In gloss-add mode the pen cursor replaces the resize cursors, because a press paints
            // instead of resizing.
            if (!_isDragOnlyMode && glossmode)
            {
                img.Cursor = System.Windows.Input.Cursors.Pen;
                return;
            }


            // Opposite corners share a diagonal cursor: top-left and bottom-right use NWSE,
            // bottom-left and top-right use NESW.
            if ((left && top) || (right && bottom))

                img.Cursor = System.Windows.Input.Cursors.SizeNWSE;

            else if ((left && bottom) || (right && top))

                img.Cursor = System.Windows.Input.Cursors.SizeNESW;

            else if (left || right)

                img.Cursor = System.Windows.Input.Cursors.SizeWE;

            else if (top || bottom)

                img.Cursor = System.Windows.Input.Cursors.SizeNS;

            else
                img.Cursor = System.Windows.Input.Cursors.SizeAll;

        }

        #endregion

        #region Image Selection & Creation

        /// <summary>
        /// Without addToSelection, the current selection is cleared first; an image that is already
        /// selected is not added twice, so no duplicate rectangle is created.
        /// </summary>
        private void SelectImage(TabData td, System.Windows.Controls.Image img, bool addToSelection = false)
        {
            if (!addToSelection)
            {
                DeselectAllImages(td);
            }

            if (!td.SelectedImages.Contains(img))
            {
                td.SelectedImages.Add(img);
                // The rectangle ignores hit testing so clicks pass through it to the image; it
                // copies the image's size and position at the moment of selection.
                var rect = new Rectangle
                {
                    Stroke = Brushes.Orange,
                    StrokeThickness = 2,
                    Width = img.Width,
                    Height = img.Height,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(rect, Canvas.GetLeft(img));
                Canvas.SetTop(rect, Canvas.GetTop(img));
                td.DesignCanvas.Children.Add(rect);
                td.SelectionRects.Add(rect);
            }

            // Info, effect options and rulers are refreshed even when the image was already
            // selected.
            UpdateSelectedImageInfo(td);
            UpdateEffectOptions(td);
            UpdateRulers(td);
        }

        /// <summary>
        /// Stretch Fill lets the Width and Height set during resizing distort the bitmap freely
        /// when the ratio is unlocked.
        /// </summary>
        private System.Windows.Controls.Image CreateImage(BitmapSource bmp, TabData td)
        {
            var img = new System.Windows.Controls.Image
            {
                Source = bmp,
                Stretch = System.Windows.Media.Stretch.Fill,
                RenderTransform = new ScaleTransform(1.0, 1.0),
                RenderTransformOrigin = new DrawingPoint(0, 0)
            };
            // Tag carries the ImageSettings, with OriginalSource kept so later effect previews
            // rebuild from the unmodified bitmap.
            img.Tag = new ImageSettings { OriginalSource = bmp };

            // Each handler closes over td, so an image's events always act on the tab that created
            // it.
            img.MouseLeftButtonDown += (s, e) =>
            {
                Image_MouseLeftButtonDown(s!, e, td);
                e.Handled = true;
            };
            img.MouseLeftButtonUp += (s, e) => Image_MouseLeftButtonUp(s!, e, td);
            img.MouseMove += (s, e) => Image_MouseMove(s!, e, td);

            img.Cursor = System.Windows.Input.Cursors.SizeAll;
            // Every image gets its own context menu instance from CreateContextMenu.
            img.ContextMenu = CreateContextMenu();

            return img;
        }

        /// <summary>
        /// Copy, Paste and Delete run through the window's command bindings.
        /// </summary>
        private ContextMenu CreateContextMenu()
        {
            var menu = new ContextMenu();
            menu.Items.Add(new MenuItem { Header = "Copy", Command = ApplicationCommands.Copy });
            menu.Items.Add(new MenuItem { Header = "Paste", Command = ApplicationCommands.Paste });
            menu.Items.Add(new MenuItem { Header = "Delete", Command = ApplicationCommands.Delete });
            return menu;
        }

    }

}
#endregion
