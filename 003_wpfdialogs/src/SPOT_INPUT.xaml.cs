/*
 * Loads its markup, moves the window on a left-button press, and closes it on a click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace wpfdialogs
{
    public partial class SPOT_INPUT : Window
    {
        public SPOT_INPUT()
        {
            // Builds the controls declared in the paired XAML markup.
            InitializeComponent();
        }

        private void Title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
