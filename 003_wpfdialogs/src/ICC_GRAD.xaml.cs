/*
 * Dialog window whose title bar toggles between its own size and filling the work area on
 * double-click, keeping the former bounds in rcNormal to restore them. A single press drags the
 * window, unless it is filled, with resizing switched off during the drag.
 */
namespace wpfdialogs
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media.TextFormatting;



    /// <summary>
    /// ICC_GRAD.xaml の相互作用ロジック
    /// </summary>
    public partial class ICC_GRAD : Window
    {
        /// <summary>
        /// Left, Top, Width and Height saved just before filling the work area, read back on the
        /// next double-click.
        /// </summary>
        Rect rcNormal;


        public ICC_GRAD()
        {
            InitializeComponent();
        }

        private void Title_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                // The filled state is detected by width alone, so a window sized by hand to the
                // work-area width also counts as filled.
                if (ActualWidth == SystemParameters.WorkArea.Width)  // 全画面状態なら、サイズを元に戻して移動
                {
                    Left = rcNormal.Left;
                    Top = rcNormal.Top;
                    Width = rcNormal.Width;
                    Height = rcNormal.Height;
                }
                else    // 独立したウィンドウならば、全画面にして移動
                {
                    // サイズを変えると、ResizeModeの設定によっては、そこへ移動することがある。
                    rcNormal = new Rect(Left, Top, Width, Height);

                    // 現在のウィンドウを作業領域の左上へ移動
                    var r = SystemParameters.WorkArea;
                    Left = r.Left;
                    Top = r.Top;

                    // ディスプレイサイズを適用
                    Width = r.Width;
                    Height = r.Height;
                }
            }
        }

        private void Title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // ウィンドウのドラッグ移動
            if (ActualWidth != SystemParameters.WorkArea.Width)
            {
                // マウスで移動した場合、ResizeModenがCanResizeだとサイズ変更がおきて
                // 大きくなるバグがあるため、
                // ResizeMode を一時的に NoResizeにする
                ResizeMode old_ResizeMode = ResizeMode;
                if (ResizeMode != ResizeMode.NoResize)
                {
                    ResizeMode = ResizeMode.NoResize;
                }
                // UpdateLayout applies the new ResizeMode before DragMove, which blocks until the
                // button is released, so the old mode returns only after the drag.
                UpdateLayout();
                DragMove();
                if (ResizeMode != old_ResizeMode)
                {
                    ResizeMode = old_ResizeMode;
                }
                UpdateLayout();
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
