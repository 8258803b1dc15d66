/*
 * Code-behind for a dialog window that is dragged by its title element and dismissed through a
 * close button.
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
    /// GRD_SPOCO.xaml の相互作用ロジック
    /// </summary>
    public partial class GRD_SPOCO : Window
    {


        public GRD_SPOCO()
        {
            InitializeComponent();
        }
        /// <summary>
        /// DragMove returns only after the mouse button is released.
        /// </summary>
        private void Title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // ウィンドウのドラッグ移動
            DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

    }
}
