/*
 * WPF window that moves when dragged with the left mouse button and has a click handler that
 * closes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace wpfdialogs
{
    public partial class SPOT_PURGE : Window
    {
        public SPOT_PURGE()
        {
            InitializeComponent();
        }

        private void Title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Close raises Closing, where a handler can cancel it, and then raises Closed.
            Close();
        }
    }
}
