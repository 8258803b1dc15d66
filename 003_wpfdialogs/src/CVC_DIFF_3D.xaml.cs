/*
 * Window code-behind where a left press on the title element drags the window and the close button
 * closes it.
 */
using System.Windows;
using System.Windows.Input;

namespace wpfdialogs
{
	public partial class CVC_DIFF_3D : Window
	{
		public CVC_DIFF_3D ()
		{
			InitializeComponent ();
		}
		void Title_MouseLeftButtonDown (object sender, MouseButtonEventArgs e)
		{
			DragMove ();
		}
		void BtnClose_Click (object sender, RoutedEventArgs e)
		{
			Close ();
		}
	}
}
