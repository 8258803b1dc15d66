/*
 * Implements the effect and editing commands of the design window. It covers background removal
 * through an HTTP AI client with optional trimming of fully transparent borders, generated texture
 * layers kept per image as an inverted preview, and copy, paste, select-all and delete on the
 * current tab's canvas. Each image carries its effect state in an ImageSettings object in its Tag,
 * which these handlers read, clone and update. Edits call RecordState before changing anything, so
 * a snapshot always comes before the change. Slider handlers store values at once but put the
 * costly texture render behind 200 ms one-shot timers, and every effect panel is reached through
 * fixed child indices, so the code depends on the exact layout built by Card1 to Card4.
 */
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Interop;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Math = System.Math;
using OpenCvSharp;
using OpenCvSharp.Extensions; // OpenCV .NET
using Newtonsoft.Json;           // 用于 JSON 解析
using Newtonsoft.Json.Linq;
using PrintVision;

namespace WpfApp
{
    public partial class Window1 : System.Windows.Window
    {
        /// <summary>
        /// Replaces the image's source with the AI result, optionally trimmed to its opaque area,
        /// and makes that result the new OriginalSource. Later texture renders therefore start from
        /// the background-removed image.
        /// </summary>
        protected virtual async Task ApplyRemoveBg(System.Windows.Controls.Image img, string model, string outputSize)
        {
            if (img.Source is not BitmapSource bitmap) return;
            // Uses the uncompressed size estimate: an 8000×6000 Bgra32 image gives 192,000,000
            // bytes, which is over the 104,857,600-byte limit and is refused before any request is
            // sent.
            if (GetImageSizeInBytes(bitmap) > 100 * 1024 * 1024) //大于100MB
            {
                ShowFailNotification("Background removal failed: Image data too large (limit 100MB).");
                return;
            }
            // Maps the UI labels to model identifiers; any label not listed here, including
            // different casing, falls back to the general model.
            string modelName = model switch
            {
                "General Model" => "isnet-general-use",
                "Anime Model" => "isnet-anime",
                "Human Model" => "u2net_human_seg",
                _ => "isnet-general-use"
            };

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            try
            {
                // A null result is reported as a plain failure, and the image is left untouched.
                BitmapSource result = await AiHttpClient.RemoveBackgroundAsync(bitmap, modelName, cts.Token);
                if (result != null)
                {
                    // The uncropped result is shown first; only the crop option replaces it again
                    // below.
                    img.Source = result;

                    // 仅当 outputSize 为 "Crop to Edges" 时裁剪透明边缘
                    if (outputSize == "Crop to Edges")
                    {
                        // Trimming runs only when the output-size string equals the literal
                        // compared above; any other option keeps the full canvas size returned by
                        // the service.
                        result = CropTransparentEdges(result);
                        img.Source = result;
                        // Resets the render transform to identity scale, so any zoom the image had
                        // before is dropped after cropping.
                        img.RenderTransform = new ScaleTransform(1, 1); // 保持原始缩放
                    }

                    // OriginalSource is what ApplyTexture builds from, so storing the processed
                    // bitmap here makes later texture passes start from the cut-out image rather
                    // than the pre-removal one.
                    if (img.Tag is ImageSettings settings)
                    {
                        settings.OriginalSource = result; // 更新原始图像以保留裁剪
                    }

                    ShowSuccessNotification("Application successful");
                }
                else
                {
                    ShowFailNotification("Background removal failed");
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported as a timeout; every other exception is shown with its
                // message and leaves the image as it was.
                ShowFailNotification("Background removal request timed out (20s)");
            }
            catch (Exception ex)
            {
                ShowFailNotification("Background removal failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Estimates raw pixel memory as width × height × whole bytes per pixel. Integer division
        /// means formats under 8 bits per pixel give 0 here.
        /// </summary>
        private long GetImageSizeInBytes(BitmapSource bitmap)
        {
            // Casting to long before multiplying keeps large dimensions from overflowing int, for
            // example 50000 × 50000 × 4.
            return (long)bitmap.PixelWidth * bitmap.PixelHeight * (bitmap.Format.BitsPerPixel / 8); // 简单估算
        }

        /// <summary>
        /// Returns the bounding box of all pixels whose alpha is non-zero. A fully transparent
        /// image is returned whole, after conversion to Bgra32.
        /// </summary>
        private BitmapSource CropTransparentEdges(BitmapSource source)
        {
            // Conversion guarantees four bytes per pixel with alpha at offset 3, which the index
            // arithmetic below relies on.
            if (source.Format != PixelFormats.Bgra32)
                source = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);

            int width = source.PixelWidth;
            int height = source.PixelHeight;
            // Rows are copied tightly packed with no padding, so pixel (x, y) starts at y * stride
            // + x * 4.
            int stride = width * 4;
            var pixels = new byte[height * stride];
            source.CopyPixels(pixels, stride, 0);

            // Min bounds start at the image size and max bounds at 0, so the first non-transparent
            // pixel found sets all four.
            int minX = width, minY = height, maxX = 0, maxY = 0;
            bool hasAlpha = false;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int index = y * stride + x * 4;
                    byte alpha = pixels[index + 3];
                    // Any alpha above zero counts as content, so even a nearly invisible halo
                    // pixel with alpha 1 widens the box.
                    if (alpha > 0)
                    {
                        hasAlpha = true;
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
                }
            }

            if (!hasAlpha) return source;

            // Bounds are inclusive: opaque pixels spanning x = 10 to 89 give a width of 89 - 10 +
            // 1 = 80.
            int newWidth = maxX - minX + 1;
            int newHeight = maxY - minY + 1;
            // Copying into a WriteableBitmap holds the cropped pixels separately from the
            // CroppedBitmap view, and Freeze makes the result immutable so it can be shared across
            // threads.
            var cropped = new WriteableBitmap(new CroppedBitmap(source, new Int32Rect(minX, minY, newWidth, newHeight)));
            cropped.Freeze();
            return cropped;
        }

        /// <summary>
        /// Builds a texture channel from the image's OriginalSource, stores its inverse in
        /// settings.TexturePreview, refreshes the canvas preview, and prepares a reduced preview
        /// bitmap no larger than 600×400.
        /// </summary>
        protected virtual void ApplyTexture(System.Windows.Controls.Image img, double density, double lineThickness, bool addGloss)
        {
            // Images without ImageSettings are skipped entirely.
            if (img.Tag is not ImageSettings settings) return;
            var presentSource = img.Source as BitmapSource; // 从 Image 控件获取源图像
            // The first call snapshots the current source as OriginalSource; later calls reuse
            // that snapshot.
            if (settings.OriginalSource == null)
                settings.OriginalSource = presentSource.Clone(); // 使用 Image 控件的源图像作为初始值
            // Always rendering from OriginalSource means repeated slider moves replace the texture
            // instead of stacking it on top of earlier results.
            using var src = BitmapSourceToMat(settings.OriginalSource); // 从原始图像生成
            using var texture = WhiteTIFF.GenerateWhiteChannel(src, density, lineThickness);
            using var invertedTexture = new Mat();
            // BitwiseNot inverts each 8-bit value: 0 becomes 255 and 200 becomes 55.
            Cv2.BitwiseNot(texture, invertedTexture);

            // The previous preview Mat holds native memory, so it is disposed before being
            // replaced. The stored copy is a clone because invertedTexture is disposed when the
            // method exits.
            settings.TexturePreview?.Dispose();
            settings.TexturePreview = invertedTexture.Clone();
            // RefreshCurrentImagePreview runs after TexturePreview is updated, so the canvas
            // preview shows the new texture.
            var currentTab = GetCurrentTabData();
            if (currentTab != null)
                RefreshCurrentImagePreview(currentTab);
            
            // 生成缩小的纹理预览图像
            using var previewImage = settings.TexturePreview.Clone(); // 使用生成的纹理预览
            const int maxWidth = 600;
            const int maxHeight = 400;
            // Scales down with the aspect ratio kept: a 1200×400 texture gives min(600/1200,
            // 400/400) = 0.5, resulting in 600×200. Smaller textures are left at full size.
            if (previewImage.Width > maxWidth || previewImage.Height > maxHeight)
            {
                double scale = Math.Min((double)maxWidth / previewImage.Width, (double)maxHeight / previewImage.Height);
                Cv2.Resize(previewImage, previewImage, new OpenCvSharp.Size(), scale, scale);
            }

            var bitmapSource = MatToBitmapSource(previewImage);

            if (_texturePreviewWindow == null || !_texturePreviewWindow.IsLoaded)
            {
                var image = new System.Windows.Controls.Image { Source = bitmapSource };
            }
            else
            {
                ((System.Windows.Controls.Image)_texturePreviewWindow.Content).Source = bitmapSource;
            }
        }

        /// <summary>
        /// Multiply-blends a grayscale texture into the first three channels of src: each value
        /// becomes channel × texture / 255. For example, 200 with texture 128 gives about 100. A
        /// fourth channel, if present, is merged back unchanged, and src must have at least three
        /// channels.
        /// </summary>
        private Mat OverlayTexture(Mat src, Mat texture)
        {
            // 确保纹理图像是单通道灰度图
            using var textureGray = texture.Channels() != 1 ? texture.CvtColor(ColorConversionCodes.BGR2GRAY) : null;
            texture = textureGray ?? texture;

            // 将纹理图像转换为浮点型，并归一化到 [0, 1]
            using var textureFloat = new Mat();
            // Float math avoids 8-bit overflow while multiplying. Dividing by 255 maps texture
            // white to 1.0, which keeps a channel, and black to 0, which clears it.
            texture.ConvertTo(textureFloat, MatType.CV_32FC1); // 转换为浮点型
            Cv2.Divide(textureFloat, 255.0, textureFloat); // 归一化到 [0, 1]

            // 分离源图像的 RGB 通道
            Mat[] channels = Cv2.Split(src);
            for (int i = 0; i < 3; i++)
            {
                using var channelFloat = new Mat();
                using var temp = new Mat();
                channels[i].ConvertTo(channelFloat, MatType.CV_32FC1); // 转换为浮点型
                Cv2.Multiply(channelFloat, textureFloat, temp); // 直接相乘
                // Converting back to 8-bit rounds and saturates the product into the 0 to 255
                // range.
                temp.ConvertTo(channels[i], MatType.CV_8UC1); // 转换回 8 位整型
            }

            // 合并通道
            var result = new Mat();
            Cv2.Merge(channels, result);
            // Merge has already copied the channel data into result, so the split Mats can be
            // released here.
            foreach (var channel in channels) channel.Dispose();
            return result;
        }

        /// <summary>
        /// Copy is enabled only while the current tab has at least one selected image.
        /// </summary>
        private void Copy_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var currentTab = GetCurrentTabData();
            e.CanExecute = currentTab != null && currentTab.SelectedImages.Count > 0;
        }

        private void Copy_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var currentTab = GetCurrentTabData();
            if (currentTab != null && currentTab.SelectedImages.Count > 0)
            {
                // Only the first selected image is copied, even when several are selected.
                var img = currentTab.SelectedImages[0];
                // The bitmap is cloned so the stored copy does not share its source object with
                // the canvas image.
                var bitmap = (img.Source as BitmapSource)?.Clone();
                if (bitmap != null)
                {
                    // The stored image copies size, stretch and scale. The casts expect a
                    // ScaleTransform and throw InvalidCastException for any other RenderTransform
                    // type.
                    _copiedImage = new System.Windows.Controls.Image
                    {
                        Source = bitmap,
                        Width = img.Width,
                        Height = img.Height,
                        Stretch = img.Stretch,
                        RenderTransform = new ScaleTransform(
                            ((ScaleTransform)img.RenderTransform).ScaleX,
                            ((ScaleTransform)img.RenderTransform).ScaleY),
                        RenderTransformOrigin = img.RenderTransformOrigin
                    };
                    // 克隆 ImageSettings
                    if (img.Tag is ImageSettings settings)
                    {
                        // If the copied image has no ImageSettings, _copiedSettings keeps whatever
                        // was stored by an earlier copy.
                        _copiedSettings = settings.Clone();
                    }
                }
            }
        }

        private void Paste_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var currentTab = GetCurrentTabData();
            // Paste needs a copied image and a canvas still below MaxImagesPerCanvas.
            e.CanExecute = currentTab != null && _copiedImage != null && GetImageCount(currentTab.DesignCanvas) < MaxImagesPerCanvas;
        }

        private void Paste_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var currentTab = GetCurrentTabData();
            if (currentTab != null && _copiedImage != null)
            {
                // The limit is checked again inside Execute, so a paste at the cap does nothing.
                if (GetImageCount(currentTab.DesignCanvas) >= MaxImagesPerCanvas)
                {
                    return;
                }

                // Cloning again on every paste gives each pasted image its own bitmap, so one copy
                // can be pasted many times.
                var bitmap = (_copiedImage.Source as BitmapSource)?.Clone();
                if (bitmap != null)
                {
                    // Settings are cloned per paste so pasted images never share an ImageSettings
                    // object; without copied settings, the image gets a fresh default instance.
                    var img = new System.Windows.Controls.Image
                    {
                        Source = bitmap,
                        Width = _copiedImage.Width,
                        Height = _copiedImage.Height,
                        Stretch = _copiedImage.Stretch,
                        RenderTransform = new ScaleTransform(
                            ((ScaleTransform)_copiedImage.RenderTransform).ScaleX,
                            ((ScaleTransform)_copiedImage.RenderTransform).ScaleY),
                        RenderTransformOrigin = _copiedImage.RenderTransformOrigin,
                        Tag = _copiedSettings?.Clone() ?? new ImageSettings() // 使用复制的设置
                    };

                    // The handlers capture currentTab, so the image always reports to the tab it
                    // was pasted into. Marking the mouse-down handled keeps it from reaching the
                    // canvas.
                    img.MouseLeftButtonDown += (s, ev) => { Image_MouseLeftButtonDown(s, ev, currentTab); ev.Handled = true; };
                    img.MouseLeftButtonUp += (s, ev) => Image_MouseLeftButtonUp(s, ev, currentTab);
                    img.MouseMove += (s, ev) => Image_MouseMove(s, ev, currentTab);
                    img.Cursor = Cursors.SizeAll;
                    img.ContextMenu = CreateContextMenu();

                    // 寻找不重叠的位置
                    if (!FindNonOverlappingPosition(currentTab.DesignCanvas, img))
                        return;

                    // The snapshot is taken only once a free position is found, so a paste that
                    // places nothing leaves no empty undo step.
                    RecordState(currentTab, true); // Record state before pasting

                    // The image is added only after FindNonOverlappingPosition succeeds, then it
                    // is selected and the canvas is resized to fit it.
                    currentTab.DesignCanvas.Children.Add(img);
                    // Passes false here, while SelectAll passes true for each image it adds to the
                    // selection.
                    SelectImage(currentTab, img, false);
                    UpdateCanvasSize(currentTab);
                }
            }
        }

        /// <summary>
        /// Select-all is enabled only when the canvas holds at least one image.
        /// </summary>
        private void SelectAll_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var currentTab = GetCurrentTabData();
            e.CanExecute = currentTab != null && GetImageCount(currentTab.DesignCanvas) > 0;
        }

        private void SelectAll_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var currentTab = GetCurrentTabData();
            if (currentTab != null)
            {
                // The selection is cleared first, so the result is exactly the canvas's current
                // Image children.
                DeselectAllImages(currentTab);
                // Materialising the list protects the loop if SelectImage changes the canvas
                // children while it iterates.
                var children = currentTab.DesignCanvas.Children.OfType<System.Windows.Controls.Image>().ToList();
                foreach (var child in children)
                {
                    SelectImage(currentTab, child, true);
                }
            }
        }

        private void Delete_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var currentTab = GetCurrentTabData();
            e.CanExecute = currentTab != null && currentTab.SelectedImages.Count > 0;
        }

        /// <summary>
        /// Deletes every selected image after one snapshot, releasing each image's ImageSettings
        /// resources before removing it from the canvas.
        /// </summary>
        private void Delete_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var currentTab = GetCurrentTabData();
            if (currentTab != null && currentTab.SelectedImages.Count > 0)
            {
                RecordState(currentTab, true); // Record state before deletion

                // Iterates over a copy of the selection, so removal and resource release do not
                // modify the collection being enumerated.
                foreach (var child in currentTab.SelectedImages.ToList())
                {
                    if (child.Tag is ImageSettings settings)
                    {
                        settings.ReleaseResources();
                    }
                    currentTab.DesignCanvas.Children.Remove(child);
                }
                // Selection is cleared after removal, so it holds no references to detached
                // images.
                DeselectAllImages(currentTab);
                // When the canvas has no images left, an empty gray TextBlock is placed at the
                // fixed canvas point (2000, 2000).
                if (GetImageCount(currentTab.DesignCanvas) == 0)
                {
                    TextBlock textBlock = new TextBlock
                    {
                        Text = "",
                        Foreground = Brushes.Gray,
                        FontSize = 14,
                    };

                    // 将中心位置设为 (2000, 2000)
                    double centerX = 2000; // 画布中心 X 坐标
                    double centerY = 2000; // 画布中心 Y 坐标
                    Canvas.SetLeft(textBlock, centerX);
                    Canvas.SetTop(textBlock, centerY);

                    currentTab.DesignCanvas.Children.Add(textBlock);
                }
            }
        }

        /// <summary>
        /// Applies the effect chosen by the radio buttons to every selected image and then reloads
        /// the option controls. Only the upscale, remove-background and texture branches exist
        /// here.
        /// </summary>
        private async void BtnEffectConfirm_Click(object sender, RoutedEventArgs e)
        {
            var td = GetCurrentTabData();
            if (td == null || td.SelectedImages.Count == 0)
            {
                ShowFailNotification("Please select an effect first");
                return;
            }

            // A single snapshot covers all selected images, taken before any flag is set.
            RecordState(td, true); // 修改前备份
            // A copy of the selection is walked, since it may change while a request is awaited.
            foreach (var img in td.SelectedImages.ToList())
            {
                if (img.Tag is not Window1.ImageSettings s) continue;

                // The radio buttons are checked in order, so exactly one branch runs per click.
                if (RbUpscale.IsChecked == true)
                {
                    s.UpscaleApplied = true;
                    // Upscale only records the flag and the chosen multiplier, taking the label
                    // text or "2x" when nothing is selected. No pixels change here.
                    s.UpscaleMode = CmbUpscaleMulti.SelectedItem is System.Windows.Controls.ComboBoxItem it
                                  ? it.Content.ToString()
                                  : "2x";
                }
                else if (RbRemoveBg.IsChecked == true)
                {
                    s.RemoveBgApplied = true;
                    if (EffectOptionsPanel.Content is StackPanel panel)
                    {
                        // Relies on the remove-background card layout: the three model cards stand
                        // in rows 1 to 3, the two crop cards in row 5. The chosen card of each group
                        // has the white border and carries its name in Tag.
                        var cards = panel.Children.OfType<StackPanel>().SelectMany(row => row.Children.OfType<Border>()).ToList();
                        s.RemoveBgModel = cards.Take(3).FirstOrDefault(c => c.BorderBrush == Brushes.White)?.Tag as string ?? "General Model";
                        s.RemoveBgOutputSize = cards.Skip(3).FirstOrDefault(c => c.BorderBrush == Brushes.White)?.Tag as string ?? "Crop to Edges";
                        // Images are processed one at a time, and each awaited request finishes
                        // before the next image starts.
                        await ApplyRemoveBg(img, s.RemoveBgModel, s.RemoveBgOutputSize);
                    }
                }
                else if (RbTexture.IsChecked == true)
                {
                    s.TextureApplied = true;
                    // Reads the first child of panel child 9, the white-ink opacity slider, as the
                    // opacity; if that cast fails, the stored opacity stays unchanged.
                    var slider = (EffectOptionsPanel.Content as StackPanel)?.Children[9] as StackPanel;
                    if (slider?.Children[0] is Slider opacitySlider)
                        s.TextureOpacity = opacitySlider.Value;
                }
            }
            // Re-syncs the controls, so a single selected image shows its newly stored values.
            UpdateEffectOptions(td);
        }

        private void EffectRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while XAML is still loading, before EffectOptionsPanel exists.
            if (EffectOptionsPanel == null) return; // 避免初始化时为空

            // Builds the option card that matches the checked effect.
            if (RbUpscale.IsChecked == true) Card1();
            else if (RbRemoveBg.IsChecked == true) Card2();
            else if (RbTexture.IsChecked == true) Card3();
            else if (RbGloss.IsChecked == true) Card4();
        }

        /// <summary>
        /// Stores the new texture opacity on every selected image. A value above zero also turns on
        /// OilPainting and its toggle, but moving back to zero never turns either off.
        /// </summary>
        private void TextureOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var td = GetCurrentTabData();
            if (td == null || td.SelectedImages.Count == 0)
            {
                return;
            }

            // RecordState runs on every ValueChanged, so one drag records a snapshot per value
            // step.
            RecordState(td, true);
            double newOpacity = e.NewValue;

            foreach (var img in td.SelectedImages)
            {
                if (img.Tag is ImageSettings s)
                {
                    s.TextureOpacity = newOpacity;
                    if (newOpacity > 0)
                    {
                        s.OilPainting = true;
                    }
                }
            }
            var panel = EffectOptionsPanel.Content as StackPanel;
            if (panel != null)
            {
                // Assumes the oil toggle is the second child of panel child 7 in the texture card.
                var addOilCheckBox = (panel.Children[7] as StackPanel)?.Children[1] as ToggleButton;
                if (addOilCheckBox != null && newOpacity > 0)
                {
                    addOilCheckBox.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Same pattern as the texture opacity handler, but it drives GlossOpacity and
        /// TextureAddGloss2, whose toggle is child 3 of panel child 4.
        /// </summary>
        private void GlossOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var td = GetCurrentTabData();
            if (td == null || td.SelectedImages.Count == 0)
            {
                return;
            }

            RecordState(td, true);
            double newOpacity = e.NewValue;

            foreach (var img in td.SelectedImages)
            {
                if (img.Tag is ImageSettings s)
                {
                    s.GlossOpacity = newOpacity;
                    if (newOpacity > 0)
                    {
                        s.TextureAddGloss2 = true;
                    }
                }
            }
            var panel = EffectOptionsPanel.Content as StackPanel;
            if (panel != null)
            {
                var addGlossCheckBox = (panel.Children[4] as StackPanel)?.Children[3] as ToggleButton;
                if (addGlossCheckBox != null && newOpacity > 0)
                {
                    addGlossCheckBox.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Loads the effect controls from the single selected image's settings. With no selection
        /// or several images, the hard-coded defaults are shown instead.
        /// </summary>
        private void UpdateEffectOptions(TabData td)
        {
            var panel = EffectOptionsPanel.Content as StackPanel;
            if (panel == null) return;

            // 默认值
            double density = 10, lineThickness = 0, opacity = 30, glossOpacity = 30, glossColorDifference = 32;
            bool texAdd1 = false, texAdd2 = true, texOils = true, glossAdd = false, continuous = false;

            // 若只选中一张图片，读条目里的真实参数
            if (td != null && td.SelectedImages.Count == 1)
            {
                if (td.SelectedImages[0].Tag is ImageSettings s)
                {
                    density = s.TextureDensity;
                    // The stored thickness carries a +1 offset that the slider does not show: a
                    // stored 3 appears as slider value 2, and the render handler adds 1 back.
                    lineThickness = s.TextureLineThickness - 1; // 0 起步
                    opacity = s.TextureOpacity;
                    glossOpacity = s.GlossOpacity;
                    glossColorDifference = s.GlossColorDifference;
                    texAdd1 = s.TextureAddGloss;
                    texAdd2 = s.TextureAddGloss2;
                    glossAdd = s.GlossAdd;
                    continuous = s.GlossContinuous;
                    texOils = s.OilPainting;
                }
            }

            // 把值写进对应控件
            if (RbTexture.IsChecked == true)
            {
                // Assigning Slider.Value raises ValueChanged when the value differs, so handlers
                // attached to these sliders also run for these writes.
                if (panel.Children[1] is StackPanel densityPanel) (densityPanel.Children[0] as Slider)!.Value = density;
                if (panel.Children[3] is StackPanel thicknessPanel) (thicknessPanel.Children[0] as Slider)!.Value = lineThickness;
                if (panel.Children[9] is StackPanel opacityPanel) (opacityPanel.Children[0] as Slider)!.Value = opacity;
                if (panel.Children[6] is StackPanel glossOpacityPanel) (glossOpacityPanel.Children[0] as Slider)!.Value = glossOpacity;
                ((panel.Children[4] as StackPanel)?.Children[1] as ToggleButton)!.IsChecked = texAdd1;
                ((panel.Children[4] as StackPanel)?.Children[3] as ToggleButton)!.IsChecked = texAdd2;
                if (panel.Children[7] is StackPanel oilPanel) (oilPanel.Children[1] as ToggleButton)!.IsChecked = texOils;
            }
            else if (RbGloss.IsChecked == true)
            {
                // The gloss card nests its toggles inside panel child 2, each as child 1 of its
                // own row. The color-difference slider sits in panel child 1.
                var cardPanel = panel.Children[2] as StackPanel;
                ((cardPanel.Children[0] as StackPanel)?.Children[1] as ToggleButton)!.IsChecked = glossAdd;
                ((cardPanel.Children[1] as StackPanel)?.Children[1] as ToggleButton)!.IsChecked = continuous;
                if (panel.Children[1] is StackPanel colorDiffPanel) (colorDiffPanel.Children[0] as Slider)!.Value = glossColorDifference; // 光油色差
                // Mirrors the loaded gloss state into _isGlossAddChecked.
                _isGlossAddChecked = glossAdd;
            }
        }
        /// <summary>
        /// Stores the density on all selected images at once but debounces the texture render. The
        /// early return on _isUpdatingTextureUI skips both storing and rendering while that flag is
        /// set.
        /// </summary>
        private void TextureDensitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingTextureUI) return;
            var td = GetCurrentTabData();
            if (td == null || td.SelectedImages.Count == 0) return;

            double newDensity = e.NewValue;

            foreach (var img in td.SelectedImages)
            {
                if (img.Tag is ImageSettings s)
                {
                    s.TextureDensity = newDensity;
                    // The gloss-2 flag is set once density goes above the default 10 or a line
                    // thickness above the slider's 0 (stored as 1) is stored; it is never cleared
                    // here.
                    if (newDensity > 10 || s.TextureLineThickness > 1)
                    {
                        s.TextureAddGloss2 = true;
                    }
                }
            }

            var panel = EffectOptionsPanel.Content as StackPanel;
            if (panel != null)
            {
                var addGlossCheckBox = (panel.Children[4] as StackPanel)?.Children[3] as ToggleButton;
                if (addGlossCheckBox != null && newDensity > 10)
                    addGlossCheckBox.IsChecked = true;
            }

            // 防抖定时器
            if (_textureDensityTimer == null)
            {
                // The one-shot timer is created lazily and reused by later moves.
                _textureDensityTimer = new System.Timers.Timer(200);
                _textureDensityTimer.AutoReset = false;
                _textureDensityTimer.Elapsed += (s, e) =>
                {
                    // System.Timers.Timer raises Elapsed on a thread-pool thread, so the render is
                    // moved back to the UI thread that owns the controls.
                    Dispatcher.Invoke(() => ApplyTextureDensityRender());
                };
            }
            // Restarting on every change means the render runs only once the slider has been still
            // for 200 ms.
            _textureDensityTimer.Stop();
            _textureDensityTimer.Start();
        }

        /// <summary>
        /// Renders all selected images with the first image's stored density and the thickness
        /// slider plus 1; a missing slider counts as 2, giving 3.
        /// </summary>
        private void ApplyTextureDensityRender()
        {
            var td = GetCurrentTabData();
            if (td == null || td.SelectedImages.Count == 0) return;
            RecordState(td, true);
            double density = (td.SelectedImages[0].Tag is ImageSettings s) ? s.TextureDensity : 10;
            var panel = EffectOptionsPanel.Content as StackPanel;
            if (panel != null)
            {
                double lineThickness = (panel.Children[3] as StackPanel)?.Children[0] is Slider thSlider ? thSlider.Value : 2;
                bool addGloss = (panel.Children[4] as StackPanel)?.Children[1] is ToggleButton glossToggle && glossToggle.IsChecked == true;
                foreach (var img in td.SelectedImages)
                {
                    ApplyTexture(img, density, lineThickness + 1, addGloss);
                }
            }
        }

        /// <summary>
        /// The slider starts at 0, so the stored thickness is the slider value plus 1; slider value
        /// 2 is stored as 3.
        /// </summary>
        private void TextureThicknessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingTextureUI) return;
            var td = GetCurrentTabData();
            if (td == null || td.SelectedImages.Count == 0) return;

            double newThickness = e.NewValue + 1;

            foreach (var img in td.SelectedImages)
            {
                if (img.Tag is ImageSettings s)
                {
                    s.TextureLineThickness = newThickness;
                    if (newThickness > 1 || s.TextureDensity > 10)
                    {
                        s.TextureAddGloss2 = true;
                    }
                }
            }

            var panel = EffectOptionsPanel.Content as StackPanel;
            if (panel != null)
            {
                var addGlossCheckBox = (panel.Children[4] as StackPanel)?.Children[3] as ToggleButton;
                if (addGlossCheckBox != null && newThickness > 1)
                    addGlossCheckBox.IsChecked = true;
            }

            // 防抖定时器
            if (_textureThicknessTimer == null)
            {
                _textureThicknessTimer = new System.Timers.Timer(200);
                _textureThicknessTimer.AutoReset = false;
                _textureThicknessTimer.Elapsed += (s, e) =>
                {
                    Dispatcher.Invoke(() => ApplyTextureThicknessRender());
                };
            }
            _textureThicknessTimer.Stop();
            _textureThicknessTimer.Start();
        }

        private void ApplyTextureThicknessRender()
        {
            var td = GetCurrentTabData();
            if (td == null || td.SelectedImages.Count == 0) return;
            RecordState(td, true);
            // The stored thickness already includes the +1 offset, so it is passed on unchanged,
            // while density is read from the slider or defaults to 10.
            double lineThickness = (td.SelectedImages[0].Tag is ImageSettings s) ? s.TextureLineThickness : 2;
            var panel = EffectOptionsPanel.Content as StackPanel;
            if (panel != null)
            {
                double density = (panel.Children[1] as StackPanel)?.Children[0] is Slider densSlider ? densSlider.Value : 10;
                bool addGloss = (panel.Children[4] as StackPanel)?.Children[1] is ToggleButton glossToggle && glossToggle.IsChecked == true;
                foreach (var img in td.SelectedImages)
                {
                    ApplyTexture(img, density, lineThickness, addGloss);
                }
            }
        }

        /// <summary>
        /// Stores only the gloss color difference on each selected image after a snapshot; no
        /// render is started.
        /// </summary>
        private void GlossColorDiffSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var td = GetCurrentTabData();
            if (td == null || td.SelectedImages.Count == 0) return;

            RecordState(td, true); // 修改前备份

            double newDiff = e.NewValue;

            foreach (var img in td.SelectedImages)
            {
                if (img.Tag is ImageSettings s)
                {
                    s.GlossColorDifference = newDiff;
                }
            }
        }
    }
}
