/*
 * Code-behind for a window that only loads its XAML layout through InitializeComponent and adds no
 * handlers.
 */
namespace wpfdialogs
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Markup;
    using System.Windows.Media.TextFormatting;



    /// <summary>
    /// HTML_POPUP.xaml の相互作用ロジック
    /// </summary>
    public partial class HTML_POPUP : Window
    {


        public HTML_POPUP()
        {
            InitializeComponent();
        }
    }
}
