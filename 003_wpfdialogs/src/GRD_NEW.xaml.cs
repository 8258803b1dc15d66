/*
 * Code-behind for a dialog window that the user moves by pressing on its title element and closes
 * with a button.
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
    /// GRD_NEW.xaml の相互作用ロジック
    /// </summary>
    public partial class GRD_NEW : Window
    {


        public GRD_NEW()
        {
            InitializeComponent();
        }
        /// <summary>
        /// DragMove needs the left mouse button held down, which this handler's event guarantees.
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
