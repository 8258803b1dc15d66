/*
 * Dialog window whose code only loads its layout, lets a left-button press drag it, and closes on
 * a click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace wpfdialogs
{
    public partial class SPOT_NCLR_OPTI : Window
    {
        public SPOT_NCLR_OPTI()
        {
            InitializeComponent();
        }

        private void Title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove keeps control until the mouse button is released.
            DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
