/*
 * Holds the per-tab canvas data, the snapshot types behind undo and redo, and a few toolbar and
 * scroll handlers. ImageState copies one Image's position, scale, size, a cloned bitmap and a
 * cloned ImageSettings taken from its Tag, so a CanvasState owns copies that are separate from the
 * live canvas. ReleaseResources on a state drops those copies and disposes their OpenCV Mats. Each
 * handler first fetches the current TabData, then either redraws the rulers, scrolls to the canvas
 * centre, or applies the chosen effect to every selected image before refreshing the image info
 * and canvas size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using Newtonsoft.Json;
using OpenCvSharp;
using MaterialDesignThemes.Wpf;

namespace WpfApp
{
    public partial class Window1 : System.Windows.Window
    {
        private partial class TabData
        {
            /// <summary>
            /// Keyed by Image reference, so an entry belongs to one control instance and not to its
            /// bitmap.
            /// </summary>
            public Dictionary<Image, double> ImgStartWidth { get; } = new Dictionary<Image, double>();
            public Dictionary<Image, double> ImgStartHeight { get; } = new Dictionary<Image, double>();
            /// <summary>
            /// Multiplier between canvas coordinates and scroll offsets; btnCenter_Click scales the
            /// canvas centre by it.
            /// </summary>
            public double Zoom = 1.0;
            public List<Image> SelectedImages = new List<Image>();
            public List<Rectangle> SelectionRects = new List<Rectangle>();
            public Dictionary<Image, double> ImgStartLeft = new Dictionary<Image, double>();
            public Dictionary<Image, double> ImgStartTop = new Dictionary<Image, double>();
            public Dictionary<Image, double> ImgStartScaleX = new Dictionary<Image, double>();
            public Dictionary<Image, double> ImgStartScaleY = new Dictionary<Image, double>();
            /// <summary>
            /// Both stacks live in TabData, so each tab keeps its own history.
            /// </summary>
            public Stack<CanvasState> UndoStack = new Stack<CanvasState>();
            public Stack<CanvasState> RedoStack = new Stack<CanvasState>();
        }

        private class CanvasState
        {
            public List<ImageState> Images = new List<ImageState>();

            /// <summary>
            /// Afterwards Images is empty, so a released state has nothing left to restore.
            /// </summary>
            public void ReleaseResources()
            {
                foreach (var imgState in Images)
                {
                    imgState.ReleaseResources();
                }
                Images.Clear();
            }
        }

        private class ImageState
        {
            public double Left;
            public double Top;
            public double ScaleX;
            public double ScaleY;
            public double Width;
            public double Height;
            public System.Windows.Media.Imaging.BitmapSource Source;
            public ImageSettings Settings;

            /// <summary>
            /// Reads Canvas.Left and Canvas.Top, so the Image must be a child of a Canvas.
            /// </summary>
            public ImageState(Image img)
            {
                Left = Canvas.GetLeft(img);
                Top = Canvas.GetTop(img);
                // Throws InvalidCastException unless RenderTransform is a ScaleTransform.
                var st = (ScaleTransform)img.RenderTransform;
                ScaleX = st.ScaleX;
                ScaleY = st.ScaleY;
                Width = img.Width;
                Height = img.Height;
                // The clone keeps this snapshot independent of later changes to the live bitmap.
                Source = ((System.Windows.Media.Imaging.BitmapSource)img.Source).Clone();
                // A null Tag makes this throw, because the cast gives null and Clone is then
                // called on it.
                Settings = ((ImageSettings)img.Tag).Clone();
            }

            public void ReleaseResources()
            {
                if (Source != null)
                {
                    Source = null;
                }
                Settings?.ReleaseResources();
                Settings = null;
            }
        }

        private class ImageSettings
        {
            public double TextureDensity { get; set; } = 10;
            public double TextureLineThickness { get; set; }
            public double TextureOpacity { get; set; } = 30;
            public double GlossOpacity { get; set; } = 30;
            public double GlossColorDifference { get; set; } = 32;
            public bool TextureAddGloss { get; set; } = false;
            public bool TextureAddGloss2 { get; set; } = true;
            public bool OilPainting { get; set; } = true;
            public bool GlossAdd { get; set; } = false;
            public bool GlossContinuous { get; set; } = false;
            public bool UpscaleApplied { get; set; }
            public string UpscaleMode { get; set; }
            public bool RemoveBgApplied { get; set; }
            public string RemoveBgModel { get; set; }
            public string RemoveBgOutputSize { get; set; }
            public bool TextureApplied { get; set; }
            public System.Windows.Media.Imaging.BitmapSource? OriginalSource { get; set; }
            public Mat? TexturePreview { get; set; }
            public Mat? GlossMask { get; set; }
            /// <summary>
            /// OriginalSource and both Mats are cloned, so disposing a snapshot's Mats leaves the
            /// live settings' Mats intact.
            /// </summary>
            public ImageSettings Clone()
            {
                return new ImageSettings
                {
                    TextureDensity = TextureDensity,
                    TextureLineThickness = TextureLineThickness,
                    TextureOpacity = TextureOpacity,
                    GlossOpacity = GlossOpacity,
                    GlossColorDifference = GlossColorDifference,
                    TextureAddGloss = TextureAddGloss,
                    TextureAddGloss2 = TextureAddGloss2,
                    OilPainting = OilPainting,
                    GlossAdd = GlossAdd,
                    GlossContinuous = GlossContinuous,
                    UpscaleApplied = UpscaleApplied,
                    UpscaleMode = UpscaleMode,
                    RemoveBgApplied = RemoveBgApplied,
                    RemoveBgModel = RemoveBgModel,
                    RemoveBgOutputSize = RemoveBgOutputSize,
                    TextureApplied = TextureApplied,
                    OriginalWidthMm = OriginalWidthMm,
                    OriginalHeightMm = OriginalHeightMm,
                    CurrentScaleX = CurrentScaleX,
                    CurrentScaleY = CurrentScaleY,
                    OriginalSource = OriginalSource?.Clone(),
                    TexturePreview = TexturePreview?.Clone(),
                    GlossMask = GlossMask?.Clone()
                };
            }
            public double OriginalWidthMm { get; set; } = 0.0;
            public double OriginalHeightMm { get; set; } = 0.0;
            public double CurrentScaleX { get; set; }
            public double CurrentScaleY { get; set; }

            /// <summary>
            /// The Mats hold native memory and are disposed explicitly; the bitmap is only
            /// dereferenced.
            /// </summary>
            public void ReleaseResources()
            {
                OriginalSource = null;
                TexturePreview?.Dispose();
                TexturePreview = null;
                GlossMask?.Dispose();
                GlossMask = null;
            }
        }

        /// <summary>
        /// The cast assumes every tab button raising Checked is a RadioButton.
        /// </summary>
        private void Tabs_Checked(object sender, RoutedEventArgs e) => SelectTab((RadioButton)sender);

        private void PageScroll_Changed(object sender, ScrollChangedEventArgs e)
        {
            var td = GetCurrentTabData();
            // Runs on every scroll or viewport change, so the rulers follow the visible area.
            UpdateRulers(td);
        }

        private void btnCenter_Click(object sender, RoutedEventArgs e)
        {
            var td = GetCurrentTabData();
            if (td == null) return;
            // The ScrollViewer is the one the current tab keeps in its TabData.
            var sv = td.ScrollViewer;
            if (sv == null) return;

            double initialMargin = 1986;
            double canvasWidth = 980;
            double canvasHeight = 450;

            double canvasCenterX = initialMargin + canvasWidth / 2;
            double canvasCenterY = initialMargin + canvasHeight / 2;

            // Example: centre X = 1986 + 980 / 2 = 2476; at Zoom 2 with a viewport 1000 wide the
            // offset is 4952 − 500 = 4452.
            double targetHorizontalOffset = (canvasCenterX * td.Zoom) - (sv.ViewportWidth / 2);
            double targetVerticalOffset = (canvasCenterY * td.Zoom) - (sv.ViewportHeight / 2);

            // Clamps at 0: at Zoom 0.1 the centre scales to 247.6, and with a viewport 1000 wide
            // the offset would be −252.4.
            sv.ScrollToHorizontalOffset(Math.Max(0, targetHorizontalOffset));
            sv.ScrollToVerticalOffset(Math.Max(0, targetVerticalOffset));

            UpdateRulers(td);
        }

        private async void BtnRun5_Click(object sender, RoutedEventArgs e)
        {
            var td = GetCurrentTabData();
            // Does nothing without a tab or without a selection.
            if (td == null || td.SelectedImages.Count == 0) return;

            // Runs before the panel check and before any effect branch, so every path below has
            // already made this call.
            RecordState(td, true);

            // Stops here unless the options panel's content is a StackPanel.
            var sp = EffectOptionsPanel.Content as StackPanel;
            if (sp == null) return;

            // 处理选中的图像
            // A copy of the selection is walked, since it may change while a request is awaited.
            foreach (var selectedImage in td.SelectedImages.ToList())
            {
                // Upscale Effect
                if (RbUpscale.IsChecked == true)
                {
                    ShowFailNotification("Coming Soon");
                    // Exits the whole handler on the first image, so the info and canvas-size
                    // refresh at the end never run.
                    return;
                }
                // Remove Background Effect
                else if (RbRemoveBg.IsChecked == true)
                {
                    // The mask is shown again for each image, and each call is awaited, so images
                    // are processed one at a time.
                    LoadingMask.Visibility = Visibility.Visible;
                    try { 
                    await ApplyRemoveBg(selectedImage, "os.path.join(os.getcwd(),\\input.png)", "/output.png");
                    }
                    catch (Exception)
                    {
                        // Any failure ends the loop: images already processed keep their result,
                        // later ones are skipped, and the final refresh does not run.
                        LoadingMask.Visibility = Visibility.Collapsed;
                        ShowFailNotification("服务器暂不可用");
                        return;
                    }
                    LoadingMask.Visibility = Visibility.Collapsed;
                }
                // Texture Effect
                else if (RbTexture.IsChecked == true)
                {
                    // Closes every OpenCV HighGUI window, not just one tied to this image.
                    Cv2.DestroyAllWindows();
                    // 关闭实时预览
                    if (_texturePreviewWindow != null)
                    {
                        _texturePreviewWindow.Close();
                    }

                    // Sits inside the loop, so one notification appears per selected image.
                    ShowSuccessNotification("Application successful");
                }
                // Gloss Effect
                else if (RbGloss.IsChecked == true)
                {
                    Cv2.DestroyAllWindows();
                    // 关闭实时预览
                    if (_texturePreviewWindow != null)
                    {
                        _texturePreviewWindow.Close();
                    }
                    ShowSuccessNotification("Application successful");
                }
            }

            // Runs once, after every selected image has been handled.
            UpdateSelectedImageInfo(td);
            UpdateCanvasSize(td);
        }
    }
}
