using System;
using System.Diagnostics;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

namespace wpfdialogs
{
    public class SETTINGS_MEASDEV : System.Windows.Window, System.Windows.Markup.IComponentConnector
    {
        internal SETTINGS_MEASDEV Wnd_SettingsMeasdev;
        internal TextBlock textBlock2;
        internal TextBlock textBlock1;
        internal TextBlock textBlock3;
        internal ComboBox MEASDEV_DEVICE;
        internal ComboBox MEASDEV_PORT;
        internal ComboBox MEASDEV_BAUD;
        internal Button PROPERTIES;
        internal Button GEOMETRY;
        internal Button MEASDEV_TEST;
        internal TextBlock MEASDEV_TCPIP_ADDRESS_1;
        internal TextBox MEASDEV_TCPIP_ADDRESS;
        internal TextBlock MEASDEV_TCPIP_PORT_1;
        internal TextBox MEASDEV_TCPIP_PORT;
        internal Button ABORT;
        internal Label BARBIERI_MODE_1;
        internal ComboBox BARBIERI_MODE;
        internal RadioButton TRANSMISSION;
        internal RadioButton TRANSMISSION_1;
        internal ComboBox APERTURE;
        internal CheckBox XRGA;
        internal TextBox MEASDEV_INFO;
        internal Button IDOK;
        internal Button ID_HELP;

        private bool _contentLoaded;

        public SETTINGS_MEASDEV()
        {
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


        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (this._contentLoaded)
            {
                return;
            }
            this._contentLoaded = true;
            Uri resourceLocator = new Uri("/wpf_dialogs_override;component/settings_measdev.xaml", UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocator);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    this.Wnd_SettingsMeasdev = (wpfdialogs.SETTINGS_MEASDEV)target;
                    return;
                case 2:
                    
                    #line 55 "settings_measdev.xaml"
                    ((System.Windows.Controls.Grid)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.Title_MouseLeftButtonDown);
                    
                    #line default
                    
                    return;
                case 3:
                    
                    #line 60 "settings_measdev.xaml"
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnClose_Click);
                    
                    #line default
                    
                    return;
                case 4:
                    this.textBlock2 = ((System.Windows.Controls.TextBlock)(target));
                    return;
                case 5:
                    this.textBlock1 = ((System.Windows.Controls.TextBlock)(target));
                    return;
                case 6:
                    this.textBlock3 = ((System.Windows.Controls.TextBlock)(target));
                    return;
                case 7:
                    this.MEASDEV_DEVICE = ((System.Windows.Controls.ComboBox)(target));
                    return;
                case 8:
                    this.MEASDEV_PORT = ((System.Windows.Controls.ComboBox)(target));
                    return;
                case 9:
                    this.MEASDEV_BAUD = ((System.Windows.Controls.ComboBox)(target));
                    return;
                case 10:
                    this.PROPERTIES = ((System.Windows.Controls.Button)(target));
                    return;
                case 11:
                    this.GEOMETRY = ((System.Windows.Controls.Button)(target));
                    return;
                case 12:
                    this.MEASDEV_TEST = ((System.Windows.Controls.Button)(target));
                    return;
                case 13:
                    this.MEASDEV_TCPIP_ADDRESS_1 = ((System.Windows.Controls.TextBlock)(target));
                    return;
                case 14:
                    this.MEASDEV_TCPIP_ADDRESS = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 15:
                    this.MEASDEV_TCPIP_PORT_1 = ((System.Windows.Controls.TextBlock)(target));
                    return;
                case 16:
                    this.MEASDEV_TCPIP_PORT = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 17:
                    this.ABORT = ((System.Windows.Controls.Button)(target));
                    return;
                case 18:
                    this.BARBIERI_MODE_1 = ((System.Windows.Controls.Label)(target));
                    return;
                case 19:
                    this.BARBIERI_MODE = ((System.Windows.Controls.ComboBox)(target));
                    return;
                case 20:
                    this.TRANSMISSION = ((System.Windows.Controls.RadioButton)(target));
                    return;
                case 21:
                    this.TRANSMISSION_1 = ((System.Windows.Controls.RadioButton)(target));
                    return;
                case 22:
                    this.APERTURE = ((System.Windows.Controls.ComboBox)(target));
                    return;
                case 23:
                    this.XRGA = ((System.Windows.Controls.CheckBox)(target));
                    return;
                case 24:
                    this.MEASDEV_INFO = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 25:
                    this.IDOK = ((System.Windows.Controls.Button)(target));
                    return;
                case 26:
                    this.ID_HELP = ((System.Windows.Controls.Button)(target));
                    return;
            }
            this._contentLoaded = true;
        }
    }
}
