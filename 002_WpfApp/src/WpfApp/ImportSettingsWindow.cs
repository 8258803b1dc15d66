/*
 * Builds a borderless, always-on-top sizing dialog entirely in code and reports the user's choice
 * through read-only properties. The constructor creates a draggable title bar, a "Keep Original
 * Size" radio button and two width/height rows from CreateDimensionPanel, then wires event
 * handlers so that choosing one option clears the other. Confirm copies the control state into the
 * properties and sets DialogResult, so the caller should open the window with ShowDialog and read
 * the properties only after it returns true. Closing with the × button leaves the properties at
 * their defaults.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace WpfApp
{
    internal class ImportSettingsWindow : Window
    {
        /// <summary>
        /// Set only by the Confirm handler; false unless the matching checkbox was ticked when
        /// Confirm was pressed.
        /// </summary>
        public bool LockWidth { get; private set; }
        public bool LockHeight { get; private set; }
        /// <summary>
        /// Null unless the dimension was locked and its text parsed as a double at confirm time.
        /// </summary>
        public double? WidthMm { get; private set; }
        public double? HeightMm { get; private set; }

        /// <summary>
        /// Defaults to true, so a caller that reads the properties after the window is closed with
        /// × still sees "keep original".
        /// </summary>
        public bool KeepOriginal { get; private set; } = true;

        /// <summary>
        /// Each original size becomes the initial text of its box, rounded to whole millimetres; a
        /// null size shows "0".
        /// </summary>
        public ImportSettingsWindow(double? originalWidthMm = null, double? originalHeightMm = null)
        {
            {
                Topmost = true;
                Title = "";
                Width = 400;
                Height = 250;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                Background = Brushes.White;
                // WPF allows AllowsTransparency only together with WindowStyle.None, which is set
                // above.
                AllowsTransparency = true;

                //Primary.Color.Medium.Color
                var ap = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#158CC5"));

                // Centring is done by hand once the window loads. With a 1920×1080 primary screen
                // the window goes to Left 760 and Top 415, using the fixed 400×250 size rather
                // than the measured size.
                WindowStartupLocation = WindowStartupLocation.Manual;
                Loaded += (s, e) =>
                {
                    Left = (SystemParameters.PrimaryScreenWidth - Width) / 2;
                    Top = (SystemParameters.PrimaryScreenHeight - Height) / 2;
                };



                var main = new Border
                {
                    Background = Brushes.White,
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    SnapsToDevicePixels = true
                };

                var dp = new DockPanel();

                // Column 0 takes all remaining width for the title, and the auto-sized column 1
                // holds the close button at the right.
                var titleBar = new Grid
                {
                    Background = Brushes.White,
                    Height = 35
                };
                titleBar.ColumnDefinitions.Add(new ColumnDefinition());
                titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });


                var title = new TextBlock
                {
                    Text = "Image Import Settings",
                    FontSize = 16,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(12, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center

                };
                titleBar.Children.Add(title);

                var closeBtn = new Button
                {
                    Content = "×",
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    Background = Brushes.Transparent,
                    BorderBrush = Brushes.Transparent,
                    Foreground = Brushes.Black,
                    Cursor = Cursors.Hand,
                    Width = 40,
                    Height = 35,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0)
                };
                // Closes without setting DialogResult, so no property is updated.
                closeBtn.Click += (s, e) => Close();
                Grid.SetColumn(closeBtn, 1);
                titleBar.Children.Add(closeBtn);


                // With WindowStyle.None there is no system caption to drag, so the title bar moves
                // the window itself. DragMove throws unless the left button is down, which the
                // ButtonState check ensures.
                titleBar.MouseLeftButtonDown += (s, e) =>
                {
                    if (e.ButtonState == MouseButtonState.Pressed)
                        DragMove();
                };

                // The title bar docks at the top, and the settings panel, added last, fills the
                // rest of the DockPanel.
                DockPanel.SetDock(titleBar, Dock.Top);
                dp.Children.Add(titleBar);


                var panel = new StackPanel
                {
                    Margin = new Thickness(12)
                };

                //Line
                panel.Children.Add(new Border { Height = 1, Background = Brushes.LightGray, Margin = new Thickness(0, 8, 0, 8) });


                // As the only radio button in its group, a click cannot clear it. It becomes
                // unchecked only through the lock checkboxes' Checked handlers.
                var rbKeep = new RadioButton
                {
                    Content = "Keep Original Size",
                    IsChecked = true,
                    Margin = new Thickness(0, 0, 0, 5)
                };

                // The text box stays disabled until its lock checkbox is ticked.
                var widthUI = CreateDimensionPanel("Width", originalWidthMm);
                widthUI.Check.Content = "Lock Width";
                widthUI.Box.IsEnabled = false;

                var heightUI = CreateDimensionPanel("Height", originalHeightMm);
                heightUI.Check.Content = "Lock Height";
                heightUI.Box.IsEnabled = false;


                panel.Children.Add(rbKeep);
                panel.Children.Add(widthUI.Panel);
                panel.Children.Add(heightUI.Panel);

                // Clearing both checkboxes also fires their Unchecked handlers, which disable the
                // two text boxes again.
                rbKeep.Checked += (s, e) =>
                {
                    widthUI.Check.IsChecked = false;
                    heightUI.Check.IsChecked = false;
                };

                // Width and height can both be locked at once. Ticking either one clears the radio
                // button.
                widthUI.Check.Checked += (s, e) =>
                {
                    if (rbKeep.IsChecked == true) rbKeep.IsChecked = false;
                    widthUI.Box.IsEnabled = true;
                    widthUI.Panel.IsEnabled = true;
                };
                // Unchecking does not re-check the radio button, so all three options can end up
                // off. Confirm then reports KeepOriginal false with neither dimension locked.
                widthUI.Check.Unchecked += (s, e) =>
                {
                    widthUI.Box.IsEnabled = false;
                };

                heightUI.Check.Checked += (s, e) =>
                {
                    if (rbKeep.IsChecked == true) rbKeep.IsChecked = false;
                    heightUI.Box.IsEnabled = true;
                    heightUI.Panel.IsEnabled = true;
                };
                heightUI.Check.Unchecked += (s, e) =>
                {
                    heightUI.Box.IsEnabled = false;
                };

                widthUI.Box.IsEnabled = false;
                heightUI.Box.IsEnabled = false;

                panel.Children.Add(new Border { Height = 1, Background = Brushes.LightGray, Margin = new Thickness(0, 8, 0, 8) });

                //Primary.Color.Medium.Color
                var baseAccent = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#158CC5"));

                // Only this button sets DialogResult to true.
                var confirm = new Button
                {
                    Content = "Confirm",
                    Width = 100,
                    Height = 32,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Background = baseAccent,
                    Foreground = Brushes.White,
                    BorderBrush = Brushes.Transparent,
                    Margin = new Thickness(0, 10, 0, 0)
                };

                panel.Children.Add(confirm);
                dp.Children.Add(panel);

                main.Child = dp;
                Content = main;

                // A value is returned only for a locked dimension whose text parses. For example,
                // locking width at "120" gives LockWidth true and WidthMm 120, while HeightMm
                // stays null.
                confirm.Click += (s, e) =>
                {
                    KeepOriginal = rbKeep.IsChecked == true;
                    LockWidth = widthUI.Check.IsChecked == true;
                    LockHeight = heightUI.Check.IsChecked == true;
                    WidthMm = LockWidth && double.TryParse(widthUI.Box.Text, out var w) ? w : (double?)null;
                    HeightMm = LockHeight && double.TryParse(heightUI.Box.Text, out var h) ? h : (double?)null;
                    DialogResult = true;
                    Close();
                };

                // When the text does not parse as a double, the last character is removed,
                // whichever character was typed. Setting Text fires this handler again, so
                // trimming repeats until the text parses. Typing "x" into the middle of "12" gives
                // "1x2", then "1x", then "1". Empty text also fails to parse and becomes "0".
                widthUI.Box.TextChanged += (s, e) =>
                {
                    if (double.TryParse(widthUI.Box.Text, out double v)) return;

                    int caret = widthUI.Box.CaretIndex;
                    if (widthUI.Box.Text.Length > 0)
                    {
                        widthUI.Box.Text = widthUI.Box.Text.Substring(0, widthUI.Box.Text.Length - 1);
                        widthUI.Box.CaretIndex = caret > 0 ? caret - 1 : 0;
                    }
                    else widthUI.Box.Text = "0";
                };

                // Same trimming rule as the width box.
                heightUI.Box.TextChanged += (s, e) =>
                {
                    if (double.TryParse(heightUI.Box.Text, out double v)) return;

                    int caret = heightUI.Box.CaretIndex;
                    if (heightUI.Box.Text.Length > 0)
                    {
                        heightUI.Box.Text = heightUI.Box.Text.Substring(0, heightUI.Box.Text.Length - 1);
                        heightUI.Box.CaretIndex = caret > 0 ? caret - 1 : 0;
                    }
                    else heightUI.Box.Text = "0";
                };

            }
        }

        /// <summary>
        /// Builds the same checkbox, text box, arrow buttons and "mm" label row as
        /// CreateDimensionPanel, but gives the arrows default styling and puts no gap before the
        /// unit label.
        /// </summary>
        private DimensionUI CreatePlainDimensionPanel(string label, double? initial)
        {
            var pan = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };
            var check = new CheckBox { Content = label, VerticalAlignment = VerticalAlignment.Center };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var tb = new TextBox
            {
                Width = 55,
                Text = initial?.ToString("F0") ?? "0",
                Margin = new Thickness(8, 0, 5, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                InputScope = new InputScope
                {
                    Names =
                    {
                        new InputScopeName(InputScopeNameValue.Number)
                    }
                }
            };

            var arrows = new StackPanel
            {
                Orientation = Orientation.Vertical,
            };


            // RepeatButton keeps raising Click while it is held down, so holding an arrow steps
            // the value repeatedly.
            var up = new RepeatButton
            {
                Content = "▲",
                Width = 20,
                Height = 16,
                Padding = new Thickness(0)
            };

            var down = new RepeatButton
            {
                Content = "▼",
                Width = 20,
                Height = 16,
                Padding = new Thickness(0)
            };

            up.Click += (s, e) =>
            {
                // The arrows stay enabled while the box is disabled, so this check is what stops
                // an unlocked value from changing.
                if (tb.IsEnabled)
                    AdjustTextBox(tb, 1);
            };
            down.Click += (s, e) =>
            {
                if (tb.IsEnabled)
                    AdjustTextBox(tb, -1);
            };

            arrows.Children.Add(up);
            arrows.Children.Add(down);

            grid.Children.Add(tb);
            grid.Children.Add(arrows);
            Grid.SetColumn(tb, 0);
            Grid.SetColumn(arrows, 1);

            pan.Children.Add(check);
            pan.Children.Add(grid);
            pan.Children.Add(new TextBlock { Text = "mm", VerticalAlignment = VerticalAlignment.Center });
            return new DimensionUI(pan, check, tb);
        }

        /// <summary>
        /// Returns the row together with its checkbox and text box, so the constructor can wire
        /// handlers across rows and read the values at confirm time.
        /// </summary>
        private DimensionUI CreateDimensionPanel(string label, double? initial)
        {
            var ap = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#158CC5"));

            var pan = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };
            var check = new CheckBox { Content = label, VerticalAlignment = VerticalAlignment.Center };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var tb = new TextBox
            {
                Width = 55,
                Text = initial?.ToString("F0") ?? "0",
                Margin = new Thickness(8, 0, 5, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                InputScope = new InputScope
                {
                    Names =
                    {
                        new InputScopeName(InputScopeNameValue.Number)
                    }
                }
            };

            // The two arrows are stacked vertically to the right of the text box, each 16 high, to
            // form a spin control.
            var arrows = new StackPanel
            {
                Orientation = Orientation.Vertical,
            };

            var up = new RepeatButton
            {
                Content = "▲",
                Width = 20,
                Height = 16,
                Padding = new Thickness(0),
                FontSize = 8,
                Background = ap,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0)
            };

            var down = new RepeatButton
            {
                Content = "▼",
                Width = 20,
                Height = 16,
                Padding = new Thickness(0),
                FontSize = 8,
                Background = ap,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0)
            };

            // Puts the accent brush under this key in each button's own resources. Any resource
            // lookup for that key made inside the button then finds this brush before one defined
            // higher up.
            up.Resources.Add("PrimaryHueMidBrush", ap);
            down.Resources.Add("PrimaryHueMidBrush", ap);

            // Steps of exactly 1 mm, applied only while the box is enabled.
            up.Click += (s, e) =>
            {
                if (tb.IsEnabled)
                    AdjustTextBox(tb, 1);
            };
            down.Click += (s, e) =>
            {
                if (tb.IsEnabled)
                    AdjustTextBox(tb, -1);
            };

            arrows.Children.Add(up);
            arrows.Children.Add(down);

            grid.Children.Add(tb);
            grid.Children.Add(arrows);
            Grid.SetColumn(tb, 0);
            Grid.SetColumn(arrows, 1);

            pan.Children.Add(check);
            pan.Children.Add(grid);
            // The unit label sits 5 units after the arrows.
            pan.Children.Add(new TextBlock { Text = "mm", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 0, 0) });
            return new DimensionUI(pan, check, tb);
        }

        /// <summary>
        /// Parses the text, adds delta, clamps at 0 and writes the result back rounded to a whole
        /// number. For example, "2.4" with +1 gives 3.4, shown as "3", and "0" with −1 stays "0".
        /// Text that does not parse is left unchanged. The new text always parses, so the
        /// TextChanged trimming does not alter it.
        /// </summary>
        void AdjustTextBox(TextBox tb, double delta)
        {
            if (double.TryParse(tb.Text, out double value))
            {
                value = Math.Max(0, value + delta);
                tb.Text = value.ToString("F0");
            }
        }



    }
    /// <summary>
    /// Bundles one dimension row's container, lock checkbox and text box, so the constructor can
    /// treat width and height the same way.
    /// </summary>
    public record DimensionUI
    {
        public StackPanel Panel { get; init; }
        public CheckBox Check { get; init; }
        public TextBox Box { get; init; }
        public DimensionUI(StackPanel Panel, CheckBox Check, TextBox Box)
        {
            this.Panel = Panel;
            this.Check = Check;
            this.Box = Box;
        }


    }
}
