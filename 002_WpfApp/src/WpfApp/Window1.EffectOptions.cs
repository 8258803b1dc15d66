/*
 * Manages the effect toggles, previews and option widgets for the images selected in the current
 * tab. Each check handler first calls RecordState once, then writes a flag into every selected
 * image's ImageSettings stored in its Tag. Some handlers also reset sliders that they find by
 * fixed child positions inside the StackPanel in EffectOptionsPanel. RefreshCurrentImagePreview
 * rebuilds each selected image's Source from OriginalSource, drawing the texture preview first and
 * the gloss mask on top. The slider factories pair a slider with an editable value box and step
 * buttons that stay in sync, and the card handlers switch the task radio button, open a new canvas
 * tab and build its option panel.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WpfApp
{
    public partial class Window1 : System.Windows.Window
    {
        /// <summary>
        /// Applies the texture gloss toggle to every selected image. Unchecking disposes the
        /// texture preview and returns density to 10 and line thickness to 0, in both the settings
        /// and the sliders. Checking renders the texture again through ApplyTexture using the
        /// current slider values, then the preview is redrawn.
        /// </summary>
        private void TextureAddGlossCheck_Changed(object sender, RoutedEventArgs e)
        {
            // _isUpdatingTextureUI is true while this handler resets sliders and calls
            // ApplyTexture, so a change raised during that work returns here instead of running
            // the handler again.
            if (_isUpdatingTextureUI)
                return;

            var chk = sender as ToggleButton;
            var tab = GetCurrentTabData();
            if (tab == null || tab.SelectedImages.Count == 0)
                return;

            // RecordState runs once per click, before any setting changes, not once per image.
            RecordState(tab, true);

            // A null sender or an indeterminate (null) IsChecked counts as unchecked.
            bool isChecked = chk?.IsChecked == true;

            _isUpdatingTextureUI = true;

            foreach (var img in tab.SelectedImages)
            {
                // Images whose Tag is not an ImageSettings are skipped and keep their current
                // settings.
                if (img.Tag is not ImageSettings settings)
                    continue;

                settings.TextureAddGloss = isChecked;

                if (!isChecked)
                {
                    // Dispose comes before clearing the reference so the preview's resources are
                    // released; with TexturePreview null, RefreshCurrentImagePreview draws no
                    // texture layer for this image.
                    settings.TexturePreview?.Dispose();
                    settings.TexturePreview = null;
                    // 10 and 0 are the same defaults the checked branch falls back to when it
                    // cannot find the sliders.
                    settings.TextureDensity = 10.0;
                    settings.TextureLineThickness = 0.0;

                    // Reset sliders
                    if (EffectOptionsPanel.Content is StackPanel panel)
                    {
                        // Density slider in "TextureDensityPanel"
                        if (panel.Children[1] is StackPanel densityPanel)
                        {
                            // The lookup depends on position: the panel must keep the density
                            // slider group at child 1 and the line group at child 3. The Slider
                            // must be child 0 of each group, which matches the order in which
                            // CreateSliderWithValue adds it before the value box.
                            Slider textureDensitySlider = densityPanel.Children[0] as Slider;
                            if (textureDensitySlider != null)
                                textureDensitySlider.Value = 10.0;
                        }

                        // Line thickness slider in "TextureLinePanel"
                        if (panel.Children[3] is StackPanel linePanel)
                        {
                            Slider textureLineSlider = linePanel.Children[0] as Slider;
                            if (textureLineSlider != null)
                                textureLineSlider.Value = 0.0;
                        }
                    }

                }
                else
                {
                    // Update texture preview
                    if (EffectOptionsPanel.Content is StackPanel panel)
                    {
                        // If the expected sliders are not at these positions, density falls back
                        // to 10 and line thickness falls back to 0.
                        double density = (panel.Children[1] as StackPanel)
                            ?.Children[0] is Slider densitySlider ? densitySlider.Value : 10.0;

                        double lineThickness = (panel.Children[3] as StackPanel)
                            ?.Children[0] is Slider lineThicknessSlider ? lineThicknessSlider.Value : 0.0;

                        // The line value is passed plus one, so a slider reading of 0 reaches
                        // ApplyTexture as 1. isChecked is always true in this branch.
                        ApplyTexture(img, density, lineThickness + 1, isChecked);

                    }
                }
            }

            // The flag is cleared before the refresh, and every selected image is redrawn once
            // after the loop instead of once per image.
            _isUpdatingTextureUI = false;
            RefreshCurrentImagePreview(tab);
        }



        /// <summary>
        /// Sets GlossAdd on every selected image and disposes the gloss mask when unchecked. It
        /// then stores the click state in _isGlossAddChecked and redraws the previews.
        /// </summary>
        private void GlossAddCheck_Changed(object sender, RoutedEventArgs e)
        {
            var chk = sender as ToggleButton;
            var tab = GetCurrentTabData();
            if (tab == null || tab.SelectedImages.Count == 0) return;

            RecordState(tab, true); // Track changes per click

            bool isChecked = chk?.IsChecked == true;

            foreach (var img in tab.SelectedImages)
            {
                if (img.Tag is not ImageSettings settings)
                    continue;

                settings.GlossAdd = isChecked;

                if (!isChecked)
                {
                    // With the mask null, the preview's gloss condition fails in both gloss mode
                    // and texture mode, because both require a non-null GlossMask.
                    settings.GlossMask?.Dispose();
                    settings.GlossMask = null;
                }
            }

            // This window-level copy is set even when every selected image was skipped.
            _isGlossAddChecked = isChecked;
            RefreshCurrentImagePreview(tab); // Redraw image
        }

        /// <summary>
        /// Only the GlossContinuous flag changes; the preview is not refreshed, so the displayed
        /// images stay as they were.
        /// </summary>
        private void GlossContinuousCheck_Changed(object sender, RoutedEventArgs e)
        {
            var chk = sender as ToggleButton;
            var tab = GetCurrentTabData();
            if (tab == null || tab.SelectedImages.Count == 0) return;

            RecordState(tab, true); // Track changes per click

            bool isChecked = chk?.IsChecked == true;

            foreach (var img in tab.SelectedImages)
            {
                if (img.Tag is not ImageSettings settings)
                    continue;

                settings.GlossContinuous = isChecked;
                // No visual update here
            }
        }

        /// <summary>
        /// Sets OilPainting on every selected image. Unchecking zeroes TextureOpacity and resets
        /// the slider group at child 9 of the options panel. The preview is not refreshed.
        /// </summary>
        private void OilPaintingCheck_Changed(object sender, RoutedEventArgs e)
        {
            var chk = sender as ToggleButton;
            var tab = GetCurrentTabData();
            if (tab == null || tab.SelectedImages.Count == 0)
                return;

            RecordState(tab, true);

            bool isChecked = chk?.IsChecked == true;

            foreach (var img in tab.SelectedImages)
            {
                if (img.Tag is not ImageSettings settings)
                    continue;

                settings.OilPainting = isChecked;

                // Reset Oil Opacity if unchecked
                if (!isChecked)
                {
                    settings.TextureOpacity = 0;

                    if (EffectOptionsPanel.Content is StackPanel panel)
                    {
                        // Position 9 must hold the group whose first child is the opacity slider;
                        // any other panel layout silently skips the slider reset.
                        var oilOpacityPanel = panel.Children[9] as StackPanel;
                        if (oilOpacityPanel != null)
                        {
                            Slider oilOpacitySlider = oilOpacityPanel.Children[0] as Slider;
                            if (oilOpacitySlider != null)
                            {
                                oilOpacitySlider.Value = 0; // reset slider UI
                            }
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Sets TextureAddGloss2 on every selected image. Unchecking zeroes GlossOpacity and resets
        /// the slider group at child 6; the preview is not refreshed.
        /// </summary>
        private void GlossCheck_Changed(object sender, RoutedEventArgs e)
        {
            var chk = sender as ToggleButton;
            var tab = GetCurrentTabData();
            if (tab == null || tab.SelectedImages.Count == 0)
                return;

            RecordState(tab, true);

            bool isChecked = chk?.IsChecked == true;

            foreach (var img in tab.SelectedImages)
            {
                if (img.Tag is not ImageSettings settings)
                    continue;

                settings.TextureAddGloss2 = isChecked;

                // Reset Gloss Opacity if unchecked
                if (!isChecked)
                {
                    settings.GlossOpacity = 0;

                    // Also reset slider value in UI
                    if (EffectOptionsPanel.Content is StackPanel panel)
                    {
                        // As with the other resets, this depends on the options panel keeping this
                        // slider group at index 6.
                        var glossOpacityPanel = panel.Children[6] as StackPanel;
                        if (glossOpacityPanel != null)
                        {
                            Slider glossOpacitySlider = glossOpacityPanel.Children[0] as Slider;
                            if (glossOpacitySlider != null)
                            {
                                glossOpacitySlider.Value = 0; // <-- reset slider
                            }
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Each selected image is rebuilt from OriginalSource on every call, so effects never stack
        /// up across refreshes. Images without ImageSettings or without OriginalSource keep
        /// whatever Source they already show.
        /// </summary>
        private void RefreshCurrentImagePreview(TabData td)
        {
            if (td?.SelectedImages == null)
                return;

            foreach (var img in td.SelectedImages)
            {
                if (img.Tag is not ImageSettings settings || settings.OriginalSource == null)
                    continue;

                using var originalMat = BitmapSourceToMat(settings.OriginalSource);
                // A separate copy lets the texture overlay read from the untouched original while
                // the result builds up in displayMat.
                using var displayMat = originalMat.Clone();

                // 1. Texture (Mist)
                if (settings.TexturePreview != null)
                {
                    // Texture is laid over the original. Gloss is then laid over displayMat, so
                    // when both are present the gloss sits on top of the texture.
                    using var textured = OverlayTexture(originalMat, settings.TexturePreview);
                    textured.CopyTo(displayMat);
                }

                // 2. Gloss Preview (same logic as texture)
                bool applyGloss =
                    (RbGloss.IsChecked == true && settings.GlossAdd && settings.GlossMask != null) ||
                    (RbTexture.IsChecked == true && settings.GlossMask != null);

                // In texture mode, any gloss mask is drawn whatever GlossAdd says; in gloss mode,
                // GlossAdd must also be true. For example, with RbTexture checked, GlossAdd false
                // and a mask present, the gloss is drawn.
                if (applyGloss)
                {
                    using var gloss = OverlayGloss(displayMat, settings.GlossMask);
                    gloss.CopyTo(displayMat);
                }

                // The using declarations dispose both Mats at the end of each pass, after the
                // conversion has run.
                img.Source = MatToBitmapSource(displayMat);
            }

            // One forced collection runs after all selected images are redrawn, not once per
            // image.
            GC.Collect(); // Optional
        }
        /// <summary>
        /// Builds the same control as CreateSliderWithValue but without the theme colours. It
        /// returns a horizontal StackPanel with the Slider at child 0 and the value box border at
        /// child 1, which the positional slider lookups rely on.
        /// </summary>
        private StackPanel CreatePlainSliderWithValue(double min, double max, double value, double width = 200)
        {
            Slider slider = new Slider
            {
                Minimum = min,
                Maximum = max,
                Value = value,
                Width = width,
                Margin = new Thickness(0, 0, 6, 0)
            };

            Border border = new Border
            {
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Background = Brushes.Transparent
            };

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // F0 shows whole numbers only, while the slider itself can hold fractions; a value of
            // 2.6 displays as "3".
            TextBox valueBox = new TextBox
            {
                Text = value.ToString("F0"),
                Foreground = Brushes.White,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(4),
                IsReadOnly = false // Editable
            };
            Grid.SetColumn(valueBox, 0);

            StackPanel buttons = new StackPanel { Orientation = Orientation.Vertical };
            Grid.SetColumn(buttons, 1);

            RepeatButton up = new RepeatButton
            {
                Content = "▲",
                Padding = new Thickness(4, 0, 4, 0),
                Height = 12,
                FontSize = 8,
                BorderThickness = new Thickness(0)
            };
            RepeatButton down = new RepeatButton
            {
                Content = "▼",
                Padding = new Thickness(4, 0, 4, 0),
                Height = 12,
                FontSize = 8,
                BorderThickness = new Thickness(0)
            };
            buttons.Children.Add(up);
            buttons.Children.Add(down);

            // The step buttons move the value by 1 and clamp it to the range. For example, with a
            // maximum of 100 and a value of 99.5, pressing up gives 100.
            up.Click += (s, e) =>
            {
                double newValue = slider.Value + 1;
                slider.Value = Math.Clamp(newValue, min, max);
            };
            down.Click += (s, e) =>
            {
                double newValue = slider.Value - 1;
                slider.Value = Math.Clamp(newValue, min, max);
            };

            grid.Children.Add(valueBox);
            grid.Children.Add(buttons);
            border.Child = grid;

            // The box is rewritten on every slider change, including changes made by the buttons
            // and by committed box edits.
            slider.ValueChanged += (s, e) => valueBox.Text = slider.Value.ToString("F0");

            // Losing focus commits the typed value. A parsed number is clamped, so typing 150 into
            // a 0–100 slider sets the slider and the box to 100; unparseable text reverts to the
            // slider's value. Parsing follows the current culture.
            valueBox.LostFocus += (s, e) =>
            {
                if (double.TryParse(valueBox.Text, out double entered))
                {
                    entered = Math.Clamp(entered, min, max);
                    slider.Value = entered;
                    valueBox.Text = entered.ToString("F0");
                }
                else
                {
                    valueBox.Text = slider.Value.ToString("F0");
                }
            };

            valueBox.KeyDown += (s, e) =>
            {
                // Enter commits with the same clamp-or-revert rules as losing focus; all other
                // keys pass through unchanged.
                if (e.Key == Key.Enter)
                {
                    if (double.TryParse(valueBox.Text, out double entered))
                    {
                        entered = Math.Clamp(entered, min, max);
                        slider.Value = entered;
                        valueBox.Text = entered.ToString("F0");
                    }
                    else
                    {
                        valueBox.Text = slider.Value.ToString("F0");
                    }
                }
            };

            StackPanel sliderWithBox = new StackPanel { Orientation = Orientation.Horizontal };
            sliderWithBox.Children.Add(slider);
            sliderWithBox.Children.Add(border);
            return sliderWithBox;
        }



        /// <summary>
        /// Themed variant of CreatePlainSliderWithValue with the same child layout, so the
        /// positional lookups in the check handlers work with either one.
        /// </summary>
        private StackPanel CreateSliderWithValue(double min, double max, double value, double width = 200)
        {
            // Blue theme accent color
            var themeColor = (Color)ColorConverter.ConvertFromString("#158CC5");
            SolidColorBrush themeBrush = new SolidColorBrush(themeColor);

            Slider slider = new Slider
            {
                Minimum = min,
                Maximum = max,
                Value = value,
                Width = width,
                Margin = new Thickness(0, 0, 6, 0),
                Foreground = themeBrush // Applies accent color to thumb/ticks
            };

            Border border = new Border
            {
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Background = Brushes.Transparent
            };

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBox valueBox = new TextBox
            {
                Text = value.ToString("F0"),
                Foreground = Brushes.White,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(4),
                IsReadOnly = false
            };
            Grid.SetColumn(valueBox, 0);

            StackPanel buttons = new StackPanel { Orientation = Orientation.Vertical };
            Grid.SetColumn(buttons, 1);

            // Up Button
            RepeatButton up = new RepeatButton
            {
                Content = "▲",
                Padding = new Thickness(4, 0, 4, 0),
                Height = 12,
                FontSize = 8,
                BorderThickness = new Thickness(0),
                Background = themeBrush,
                Foreground = Brushes.White
            };

            // Down Button
            RepeatButton down = new RepeatButton
            {
                Content = "▼",
                Padding = new Thickness(4, 0, 4, 0),
                Height = 12,
                FontSize = 8,
                BorderThickness = new Thickness(0),
                Background = themeBrush,
                Foreground = Brushes.White
            };

            buttons.Children.Add(up);
            buttons.Children.Add(down);

            up.Click += (s, e) =>
            {
                double newValue = slider.Value + 1;
                slider.Value = Math.Clamp(newValue, min, max);
            };
            down.Click += (s, e) =>
            {
                double newValue = slider.Value - 1;
                slider.Value = Math.Clamp(newValue, min, max);
            };

            grid.Children.Add(valueBox);
            grid.Children.Add(buttons);
            border.Child = grid;

            slider.ValueChanged += (s, e) => valueBox.Text = slider.Value.ToString("F0");

            valueBox.LostFocus += (s, e) =>
            {
                if (double.TryParse(valueBox.Text, out double entered))
                {
                    entered = Math.Clamp(entered, min, max);
                    slider.Value = entered;
                    valueBox.Text = entered.ToString("F0");
                }
                else
                {
                    valueBox.Text = slider.Value.ToString("F0");
                }
            };

            valueBox.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    if (double.TryParse(valueBox.Text, out double entered))
                    {
                        entered = Math.Clamp(entered, min, max);
                        slider.Value = entered;
                        valueBox.Text = entered.ToString("F0");
                    }
                    else
                    {
                        valueBox.Text = slider.Value.ToString("F0");
                    }
                }
            };

            StackPanel sliderWithBox = new StackPanel { Orientation = Orientation.Horizontal };
            sliderWithBox.Children.Add(slider);
            sliderWithBox.Children.Add(border);
            return sliderWithBox;
        }

        /// <summary>
        /// Builds a fixed-size option card whose Tag holds qualityName for the selection code. A
        /// selected card gets a white border and the others a dark gray one; both are 2px, so the
        /// card's size does not change when selection moves.
        /// </summary>
        public Border CreateOptionCard(string text, string iconPath, bool isChecked, string qualityName)
        {
            var border = new Border
            {
                Background = Brushes.Transparent,
                BorderBrush = isChecked ? Brushes.White : new SolidColorBrush(Color.FromArgb(255, 66, 66, 66)),
                BorderThickness = new Thickness(2), // always 2px
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 20, 0),
                Width = 145,
                Height = 35,
                Tag = qualityName
            };

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var icon = new Image
            {
                Source = new BitmapImage(new Uri(iconPath, UriKind.RelativeOrAbsolute)),
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 8, 0)
            };

            var textBlock = new TextBlock
            {
                Text = text,
                Foreground = Brushes.White,
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center
            };

            panel.Children.Add(icon);
            panel.Children.Add(textBlock);
            border.Child = panel;

            return border;
        }



        /// <summary>
        /// Unlike the other card handlers, this one calls UpdateEffectOptions with the newly
        /// created tab rather than calling Card1 directly. In every handler the task radio button
        /// is set before the tab is created.
        /// </summary>
        private void Card1_Click(object sender, MouseButtonEventArgs e)
        {
            RbUpscale.IsChecked = true;
            CreateNewCanvasTab(); // Add a new tab
            // GetCurrentTabData is called after CreateNewCanvasTab, so it is expected to return
            // the new tab; a null result skips the option update.
            var newTabData = GetCurrentTabData(); // Get new tab data
            if (newTabData != null)
            {
                UpdateEffectOptions(newTabData);
            }
        }



        private void Card2_Click(object sender, MouseButtonEventArgs e)
        {
            RbRemoveBg.IsChecked = true;
            CreateNewCanvasTab(); // Add a new tab
            Card2();
        }

        private void Card3_Click(object sender, MouseButtonEventArgs e)
        {
            RbTexture.IsChecked = true;
            CreateNewCanvasTab(); // Add a new tab
            Card3();
        }

        private void Card4_Click(object sender, MouseButtonEventArgs e)
        {
            RbGloss.IsChecked = true;
            CreateNewCanvasTab(); // Add a new tab
            Card4();
        }

        /// <summary>
        /// Builds the upscale quality panel with Standard preselected and Professional unselected,
        /// loading each card's icon from the application base directory.
        /// </summary>
        public void Card1()
        {
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string iconPath1 = Path.Combine(appDir, @"a1.png"); // Standard choice
            string iconPath2 = Path.Combine(appDir, @"a2.png"); // Pro choice

            var standardCard = CreateOptionCard("Standard", iconPath1, true, "Standard");
            var professionalCard = CreateOptionCard("Professional", iconPath2, false, "Professional");

            // Assigning Content replaces the previous panel, so sliders from another task are no
            // longer reachable by the positional lookups.
            EffectOptionsPanel.Content = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = "Clarity",
                        Foreground = Brushes.White,
                        Margin = new Thickness(0, 10, 0, 15)
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Children =
                        {
                            standardCard,
                            professionalCard
                        }
                    }
                }
            };

            // Exclusive selection between the two cards
            standardCard.MouseDown += (s, e) => UpdateCardSelection(standardCard, professionalCard);
            // UpdateCardSelection always receives the clicked card first and the other card
            // second, which gives exclusive selection between the two.
            professionalCard.MouseDown += (s, e) => UpdateCardSelection(professionalCard, standardCard);
        }

        /// <summary>
        /// Works like Card2's SelectCropCard: the clicked card turns white and the other gray.
        /// </summary>
        private void UpdateCardSelection(Border clickedCard, Border otherCard)
        {
            clickedCard.BorderBrush = Brushes.White;
            otherCard.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 66, 66, 66));
        }

        /// <summary>
        /// Attached after InitializeComponent, so the radio button checked in the XAML builds no
        /// card; the constructor calls Card1 itself.
        /// </summary>
        private void SetupEffectButtons()
        {
            RbUpscale.Checked += EffectRadioButton_Checked;
            RbRemoveBg.Checked += EffectRadioButton_Checked;
            RbTexture.Checked += EffectRadioButton_Checked;
            RbGloss.Checked += EffectRadioButton_Checked;
        }

    }
}
