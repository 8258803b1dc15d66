/*
 * Dialog window with two behaviours: dragging it with the left mouse button and closing it from a
 * button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace wpfdialogs
{
    public partial class SPOT_RENAME : Window
    {
        public SPOT_RENAME()
        {
            InitializeComponent();
        }

        private void Title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Moves the whole window for as long as the button stays down.
            DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
