/*
 * Window code-behind: the title element drags the window, a double-click on it switches between
 * filling the work area and the bounds saved in rcNormal, and a button closes it.
 */
using System.Windows;
using System.Windows.Input;

namespace wpfdialogs
{
	public partial class CVC_OPT : Window
	{
		Rect rcNormal;
		public CVC_OPT ()
		{
			InitializeComponent ();
		}
		private void Title_MouseDown (object sender, MouseButtonEventArgs e)
		{
			if (e.ClickCount == 2) {
				// A window as wide as the work area counts as maximized, so this double-click
				// restores the saved bounds.
				if (ActualWidth == SystemParameters.WorkArea.Width) {
					Left = rcNormal.Left;
					Top = rcNormal.Top;
					Width = rcNormal.Width;
					Height = rcNormal.Height;
					return;
				}
				rcNormal = new Rect (Left, Top, Width, Height);
				Rect rc = System.Windows.SystemParameters.WorkArea;
				Left = rc.Left;
				Top = rc.Top;
				Width = rc.Width;
				Height = rc.Height;
			}
		}
		void Title_MouseLeftButtonDown (object sender, MouseButtonEventArgs e)
		{
			// Dragging is skipped while maximized, and resizing is turned off during DragMove and
			// restored afterwards.
			if (ActualWidth != SystemParameters.WorkArea.Width) {
				ResizeMode rm = this.ResizeMode;
				if (ResizeMode != ResizeMode.NoResize) {
					ResizeMode = ResizeMode.NoResize;
				}
				UpdateLayout ();
				DragMove ();
				if (ResizeMode != rm)
					ResizeMode = rm;
				UpdateLayout ();
			}
		}
		void BtnClose_Click (object sender, RoutedEventArgs e)
		{
			Close ();
		}
	}
}
