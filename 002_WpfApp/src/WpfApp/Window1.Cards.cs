/*
 * Builds, on demand, one of three effect option panels and places it in EffectOptionsPanel,
 * replacing whatever panel was shown there before. Card2 offers model cards and crop cards, Card3
 * offers texture sliders and gloss and white-ink switches, and Card4 offers the glossy-area
 * sliders and switches. Each method builds new controls, attaches its handlers after setting the
 * initial values, sets the content, and then passes the current tab's data to UpdateEffectOptions
 * when a tab exists. SizeConfig holds a default print size, and TabData holds the canvas, ruler
 * and mouse-interaction state kept for each design tab.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace WpfApp
{
    public partial class Window1 : Window
    {
        public void Card2()
        {
            // Image paths are resolved against the application's base directory rather than the
            // current working directory, so they do not change when the process starts from
            // somewhere else; Path.Combine only joins strings and does not check that the files
            // exist.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string generalImage = Path.Combine(baseDir, "a2-1.png");
            string animeImage = Path.Combine(baseDir, "a2-2.png");
            string humanImage = Path.Combine(baseDir, "a2-3.png");
            string originalSizeImage = Path.Combine(baseDir, "a2-4.png");
            string cropImage = Path.Combine(baseDir, "a2-5.png");

            // The third argument is true only for General Model and Original Size, which are the
            // first card in the model group and in the crop group.
            Border generalModel = CreateOptionCard("General Model", generalImage, true, "General Model");
            Border animeModel = CreateOptionCard("Anime Model", animeImage, false, "Anime Model");
            Border humanModel = CreateOptionCard("Human Model", humanImage, false, "Human Model");
            Border originalSize = CreateOptionCard("Original Size", originalSizeImage, true, "Original Size");
            Border cropToEdges = CreateOptionCard("Crop to Edges", cropImage, false, "Crop to Edges");

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = "Model",
                Foreground = Brushes.White,
                Margin = new Thickness(0, 6, 0, 5)
            });

            // Each model card gets its own horizontal row with an 8-unit bottom margin, so the
            // three models stack vertically, while both crop cards share one row further down.
            var generalRow = new StackPanel { Orientation = Orientation.Horizontal };
            generalRow.Margin = new Thickness(0, 0, 0, 8);
            generalRow.Children.Add(generalModel);
            panel.Children.Add(generalRow);

            var animeRow = new StackPanel { Orientation = Orientation.Horizontal };
            animeRow.Margin = new Thickness(0, 0, 0, 8);
            animeRow.Children.Add(animeModel);
            panel.Children.Add(animeRow);

            var humanRow = new StackPanel { Orientation = Orientation.Horizontal };
            humanRow.Margin = new Thickness(0, 0, 0, 8);
            humanRow.Children.Add(humanModel);
            panel.Children.Add(humanRow);

            panel.Children.Add(new TextBlock
            {
                Text = "Crop",
                Foreground = Brushes.White,
                Margin = new Thickness(0, 6, 0, 5)
            });

            var cropRow = new StackPanel { Orientation = Orientation.Horizontal };
            cropRow.Children.Add(originalSize);
            cropRow.Children.Add(cropToEdges);
            panel.Children.Add(cropRow);

            // Assigning Content discards the previous panel together with its handlers, so only
            // the controls built in this call stay live.
            EffectOptionsPanel.Content = panel;

            // Each handler passes the clicked card first and the rest of its group after it.
            // Clicking Anime Model, for example, gives Anime a white border and General and Human
            // a gray one. These handlers change only border colors and do not write to the tab
            // data.
            generalModel.MouseDown += (s, e) => SelectModelCard(generalModel, animeModel, humanModel);
            animeModel.MouseDown += (s, e) => SelectModelCard(animeModel, generalModel, humanModel);
            humanModel.MouseDown += (s, e) => SelectModelCard(humanModel, generalModel, animeModel);
            cropToEdges.MouseDown += (s, e) => SelectCropCard(cropToEdges, originalSize);
            originalSize.MouseDown += (s, e) => SelectCropCard(originalSize, cropToEdges);

            // This runs after the panel is installed and its handlers are attached. When no tab is
            // current, the controls keep the defaults set above.
            TabData tab = GetCurrentTabData();
            if (tab != null)
            {
                UpdateEffectOptions(tab);
            }

            // The function is static, so it cannot capture the cards and must receive them as
            // arguments. Each call creates a new gray brush for every card that loses the
            // selection.
            static void SelectModelCard(Border clickedCard, Border otherCard, Border otherCard2)
            {
                clickedCard.BorderBrush = Brushes.White;
                otherCard.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 66, 66, 66));
                otherCard2.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 66, 66, 66));
            }

            // This works the same way as SelectModelCard but for a two-card group: the clicked
            // card turns white and the other turns gray.
            static void SelectCropCard(Border clickedCard, Border otherCard)
            {
                clickedCard.BorderBrush = Brushes.White;
                otherCard.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 66, 66, 66));
            }
        }

        public void Card3()
        {
            // The cast expects the helper to return a panel whose first child is a Slider; any
            // other child type throws InvalidCastException. The handler is attached after the
            // helper returns, so any value the helper sets at creation does not reach it.
            StackPanel densityPanel = CreateSliderWithValue(10, 255, 10, 200);
            ((Slider)densityPanel.Children[0]).ValueChanged += TextureDensitySlider_ValueChanged;

            StackPanel thicknessPanel = CreateSliderWithValue(0, 20, 0, 200);
            ((Slider)thicknessPanel.Children[0]).ValueChanged += TextureThicknessSlider_ValueChanged;

            // The white-ink slider is created before the gloss slider but added to the panel after
            // it, because on-screen order follows the sequence of Children.Add calls further down.
            StackPanel whiteInkOpacityPanel = CreateSliderWithValue(0, 100, 30, 200);
            ((Slider)whiteInkOpacityPanel.Children[0]).ValueChanged += TextureOpacitySlider_ValueChanged;

            StackPanel glossOpacityPanel = CreateSliderWithValue(0, 100, 30, 200);
            ((Slider)glossOpacityPanel.Children[0]).ValueChanged += GlossOpacitySlider_ValueChanged;

            var glossRow = new StackPanel { Orientation = Orientation.Horizontal };
            glossRow.Margin = new Thickness(0, 6, 0, 0);
            glossRow.Children.Add(new TextBlock
            {
                Text = "Texture Gloss",
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });

            // FindResource throws if the MaterialDesign switch style is not in the application
            // resources. IsChecked is set in the initializer, before any handler is attached, so
            // the starting state does not raise Checked.
            var textureGlossToggle = new ToggleButton
            {
                Style = (Style)Application.Current.FindResource("MaterialDesignSwitchToggleButton"),
                ToolTip = "When enabled, it includes a sheen in the texture preview.",
                IsChecked = false
            };
            // Checked and Unchecked both go to one handler, so that handler has to read the
            // toggle's state itself to tell them apart.
            textureGlossToggle.Checked += TextureAddGlossCheck_Changed;
            textureGlossToggle.Unchecked += TextureAddGlossCheck_Changed;
            glossRow.Children.Add(textureGlossToggle);

            glossRow.Children.Add(new TextBlock
            {
                Text = "Full Gloss",
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0)
            });

            // Full Gloss starts on, while Texture Gloss starts off.
            var fullGlossToggle = new ToggleButton
            {
                Style = (Style)Application.Current.FindResource("MaterialDesignSwitchToggleButton"),
                IsChecked = true
            };
            glossRow.Children.Add(fullGlossToggle);
            fullGlossToggle.Checked += GlossCheck_Changed;
            fullGlossToggle.Unchecked += GlossCheck_Changed;

            var whiteInkRow = new StackPanel { Orientation = Orientation.Horizontal };
            whiteInkRow.Margin = new Thickness(0, 6, 0, 6);
            whiteInkRow.Children.Add(new TextBlock
            {
                Text = "Full White Ink",
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });

            var whiteInkToggle = new ToggleButton
            {
                Style = (Style)Application.Current.FindResource("MaterialDesignSwitchToggleButton"),
                IsChecked = true
            };
            // The Full White Ink switch is attached to OilPaintingCheck_Changed for both of its
            // transitions.
            whiteInkToggle.Checked += OilPaintingCheck_Changed;
            whiteInkToggle.Unchecked += OilPaintingCheck_Changed;
            whiteInkRow.Children.Add(whiteInkToggle);

            // ConvertFromString returns object, so the result is cast to Color. One brush instance
            // is shared as the on-state track color of all three switches.
            var trackBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#158CC5"));
            ToggleButtonAssist.SetSwitchTrackOnBackground(whiteInkToggle, trackBrush);
            ToggleButtonAssist.SetSwitchTrackOnBackground(fullGlossToggle, trackBrush);
            ToggleButtonAssist.SetSwitchTrackOnBackground(textureGlossToggle, trackBrush);

            // Top-to-bottom order is: density, thickness, the gloss switches, gloss opacity, the
            // white-ink switch, then white-ink opacity.
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = "Texture Density",
                Foreground = Brushes.White,
                Margin = new Thickness(0, 6, 0, 2)
            });
            panel.Children.Add(densityPanel);
            panel.Children.Add(new TextBlock
            {
                Text = "Line Thickness",
                Foreground = Brushes.White,
                Margin = new Thickness(0, 6, 0, 2)
            });
            panel.Children.Add(thicknessPanel);
            panel.Children.Add(glossRow);
            panel.Children.Add(new TextBlock
            {
                Text = "Gloss Opacity",
                Foreground = Brushes.White,
                Margin = new Thickness(0, 6, 0, 2)
            });
            panel.Children.Add(glossOpacityPanel);
            panel.Children.Add(whiteInkRow);
            panel.Children.Add(new TextBlock
            {
                Text = "White Ink Opacity",
                Foreground = Brushes.White,
                Margin = new Thickness(0, 6, 0, 2)
            });
            panel.Children.Add(whiteInkOpacityPanel);

            // This replaces whatever panel Card2 or Card4 left in EffectOptionsPanel.
            EffectOptionsPanel.Content = panel;

            TabData tab = GetCurrentTabData();
            if (tab != null)
            {
                UpdateEffectOptions(tab);
            }
        }

        public void Card4()
        {
            var addGlossRow = new StackPanel { Orientation = Orientation.Horizontal };
            // The 24-unit right margin separates the Add Gloss group from the Continuous group,
            // which shares the same horizontal row.
            addGlossRow.Margin = new Thickness(0, 6, 24, 6);
            addGlossRow.Children.Add(new TextBlock
            {
                Text = "Add Gloss",
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });

            // Add Gloss starts on and Continuous starts off. Because both values are set before
            // handlers are attached, the handlers see only changes the user makes.
            var addGlossToggle = new ToggleButton
            {
                Style = (Style)Application.Current.FindResource("MaterialDesignSwitchToggleButton"),
                ToolTip = "After enabling, click on the image to add a glossy area.",
                IsChecked = true
            };
            addGlossToggle.Checked += GlossAddCheck_Changed;
            addGlossToggle.Unchecked += GlossAddCheck_Changed;
            addGlossRow.Children.Add(addGlossToggle);

            var continuousRow = new StackPanel { Orientation = Orientation.Horizontal };
            continuousRow.Margin = new Thickness(0, 6, 0, 6);
            continuousRow.Children.Add(new TextBlock
            {
                Text = "Continuous",
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });

            var continuousToggle = new ToggleButton
            {
                Style = (Style)Application.Current.FindResource("MaterialDesignSwitchToggleButton"),
                ToolTip = "After activation, the glossy area expands continuously.",
                IsChecked = false
            };
            continuousToggle.Checked += GlossContinuousCheck_Changed;
            continuousToggle.Unchecked += GlossContinuousCheck_Changed;
            continuousRow.Children.Add(continuousToggle);

            var togglesRow = new StackPanel { Orientation = Orientation.Horizontal };
            togglesRow.Children.Add(addGlossRow);
            togglesRow.Children.Add(continuousRow);

            // This brush is built separately from the one in Card3, but it produces the same track
            // color for the on state.
            var trackBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#158CC5"));
            ToggleButtonAssist.SetSwitchTrackOnBackground(addGlossToggle, trackBrush);
            ToggleButtonAssist.SetSwitchTrackOnBackground(continuousToggle, trackBrush);

            // This uses the same first-child Slider cast and the same late attachment of the
            // handler as the sliders in Card3.
            StackPanel colorDiffPanel = CreateSliderWithValue(0, 255, 32, 200);
            ((Slider)colorDiffPanel.Children[0]).ValueChanged += GlossColorDiffSlider_ValueChanged;

            // The slider sits above the row of switches, in the order the children are added.
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = "Color Difference",
                Foreground = Brushes.White,
                Margin = new Thickness(0, 6, 0, 2)
            });
            panel.Children.Add(colorDiffPanel);
            panel.Children.Add(togglesRow);

            EffectOptionsPanel.Content = panel;

            // As in the other card methods, the tab's data is applied only after this panel has
            // become the content.
            TabData tab = GetCurrentTabData();
            if (tab != null)
            {
                UpdateEffectOptions(tab);
            }
        }

        /// <summary>
        /// The only default print size is the string value below, which is kept exactly as written.
        /// </summary>
        public class SizeConfig
        {
            public string SelectedSize { get; set; } = "350X450mm(UV)";
        }

        private partial class TabData
        {
            /// <summary>
            /// These three canvases and the scroll viewer belong to a single tab, so each open
            /// design keeps its own visual tree.
            /// </summary>
            public Canvas DesignCanvas;
            public Canvas TopRuler;
            public Canvas LeftRuler;
            public ScrollViewer ScrollViewer;
            /// <summary>
            /// IsDragging is paired with DragStart and IsResizing with ResizeStart. Each flag marks
            /// a gesture in progress, and its point stores where that gesture began.
            /// </summary>
            public bool IsDragging;
            public bool IsResizing;
            public Point DragStart;
            public Point ResizeStart;
            /// <summary>
            /// The edge flags are independent booleans, so more than one can be true at the same
            /// time, alongside ResizeCorner.
            /// </summary>
            public bool ResizeLeft;
            public bool ResizeRight;
            public bool ResizeTop;
            public bool ResizeBottom;
            public bool ResizeCorner;
            /// <summary>
            /// The selection rectangle has its own anchor point and in-progress flag, kept apart
            /// from the drag and resize state.
            /// </summary>
            public Rectangle SelectionBox;
            public Point SelectionBoxStart;
            public bool IsSelecting;

            /// <summary>
            /// OffsetX and OffsetY are auto-properties, while every other member of this class is a
            /// plain field.
            /// </summary>
            public double OffsetX { get; set; }

            public double OffsetY { get; set; }
        }
    }
}
