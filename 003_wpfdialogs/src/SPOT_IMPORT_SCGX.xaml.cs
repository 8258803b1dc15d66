/*
 * WPF dialog window that can be dragged with the left mouse button and closed from a button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace wpfdialogs
{
    public partial class SPOT_IMPORT_SCGX : Window
    {
        public SPOT_IMPORT_SCGX()
        {
            InitializeComponent();
        }

        private void Title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Runs while the left button is down, which DragMove needs in order to work.
            DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
