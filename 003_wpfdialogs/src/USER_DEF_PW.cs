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
    public class USER_DEF_PW : System.Windows.Window, System.Windows.Markup.IComponentConnector
    {
        internal USER_DEF_PW Wnd_UserDefPw;
        internal RadioButton UDPW_METHOD;
        internal TextBlock UDPW_CALC_C;
        internal TextBlock UDPW_CALC_M;
        internal TextBlock UDPW_CALC_Y;
        internal TextBlock UDPW_CALC_K;
        internal RadioButton UDPW_METHOD_1;
        internal TextBox UDPW_C;
        internal TextBox UDPW_M;
        internal TextBox UDPW_Y;
        internal TextBox UDPW_K;
        internal Slider PAPER_WHITE;
        internal TextBox PAPER_WHITE_TX;
        internal Button PAPER_WHITE_DEF;
        internal Button IDOK;
        internal Button CANCEL;
        internal Button ID_HELP;

        private bool _contentLoaded;

        public USER_DEF_PW()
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
            Uri resourceLocator = new Uri("/wpf_dialogs_override;component/mf_user_def_pw.xaml", UriKind.Relative);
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
                    this.Wnd_UserDefPw = (wpfdialogs.USER_DEF_PW)target;
                    return;
                case 2:
                    
                    #line 48 "mf_user_def_pw.xaml"
                    ((System.Windows.Controls.Grid)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.Title_MouseLeftButtonDown);
                    
                    #line default
                    
                    return;
                case 3:
                    
                    #line 53 "mf_user_def_pw.xaml"
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnClose_Click);
                    
                    #line default
                    
                    return;
                case 4:
                    this.UDPW_METHOD = ((System.Windows.Controls.RadioButton)(target));
                    return;
                case 5:
                    this.UDPW_CALC_C = ((System.Windows.Controls.TextBlock)(target));
                    return;
                case 6:
                    this.UDPW_CALC_M = ((System.Windows.Controls.TextBlock)(target));
                    return;
                case 7:
                    this.UDPW_CALC_Y = ((System.Windows.Controls.TextBlock)(target));
                    return;
                case 8:
                    this.UDPW_CALC_K = ((System.Windows.Controls.TextBlock)(target));
                    return;
                case 9:
                    this.UDPW_METHOD_1 = ((System.Windows.Controls.RadioButton)(target));
                    return;
                case 10:
                    this.UDPW_C = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 11:
                    this.UDPW_M = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 12:
                    this.UDPW_Y = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 13:
                    this.UDPW_K = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 14:
                    this.PAPER_WHITE = ((System.Windows.Controls.Slider)(target));
                    return;
                case 15:
                    this.PAPER_WHITE_TX = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 16:
                    this.PAPER_WHITE_DEF = ((System.Windows.Controls.Button)(target));
                    return;
                case 17:
                    this.IDOK = ((System.Windows.Controls.Button)(target));
                    return;
                case 18:
                    this.CANCEL = ((System.Windows.Controls.Button)(target));
                    return;
                case 19:
                    this.ID_HELP = ((System.Windows.Controls.Button)(target));
                    return;
            }
            this._contentLoaded = true;
        }
    }
}
