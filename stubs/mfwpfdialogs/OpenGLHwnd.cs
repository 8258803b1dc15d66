// Stand-in for the OpenGL drawing surface of the mfwpfdialogs assembly, which the CVC_*_3D views
// place: a plain element that takes its place in the layout and draws nothing.
using System.Windows;

namespace wpfdialogs
{
	public class OpenGLHwnd : FrameworkElement
	{
	}
}
