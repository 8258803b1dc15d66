using System;
using System.Diagnostics;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Markup;

namespace wpfdialogs
{
    public class PW_INPUT : System.Windows.Window, System.Windows.Markup.IComponentConnector
    {
        internal PW_INPUT Wnd_PwInput;
        internal TextBlock INPUT_HINT;
        internal TextBlock textBlock5;
        internal TextBox MC_MEASURE_DEVICE;
        internal Button MC_DEVICE_SELECT;
        internal Button NSC_MEASURE;
        internal GroupBox groupBox2;
        internal Label NSC_LAB_L_1;
        internal TextBox NSC_LAB_L_TX;
        internal System.Windows.Controls.Primitives.ScrollBar NSC_LAB_L;
        internal Label NSC_LAB_A_1;
        internal TextBox NSC_LAB_A_TX;
        internal System.Windows.Controls.Primitives.ScrollBar NSC_LAB_A;
        internal Label NSC_LAB_B_1;
        internal TextBox NSC_LAB_B_TX;
        internal System.Windows.Controls.Primitives.ScrollBar NSC_LAB_B;
        internal System.Windows.Shapes.Rectangle NSC_COL_LAB;
        internal System.Windows.Controls.Image NSC_WARN_LAB;
        internal Button IDOK;
        internal Button CANCEL;
        internal Button ID_HELP;

        private bool _contentLoaded;

        public PW_INPUT()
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
            Uri resourceLocator = new Uri("/wpf_dialogs_override;component/pw_input.xaml", UriKind.Relative);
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
                    this.Wnd_PwInput = (wpfdialogs.PW_INPUT)target;
                    return;
                case 2:
                    
                    #line 49 "pw_input.xaml"
                    ((System.Windows.Controls.Grid)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.Title_MouseLeftButtonDown);
                    
                    #line default
                    
                    return;
                case 3:
                    
                    #line 54 "pw_input.xaml"
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnClose_Click);
                    
                    #line default
                    
                    return;
                case 4:
                    this.INPUT_HINT = ((System.Windows.Controls.TextBlock)(target));
                    return;
                case 5:
                    this.textBlock5 = ((System.Windows.Controls.TextBlock)(target));
                    return;
                case 6:
                    this.MC_MEASURE_DEVICE = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 7:
                    this.MC_DEVICE_SELECT = ((System.Windows.Controls.Button)(target));
                    return;
                case 8:
                    this.NSC_MEASURE = ((System.Windows.Controls.Button)(target));
                    return;
                case 9:
                    this.groupBox2 = ((System.Windows.Controls.GroupBox)(target));
                    return;
                case 10:
                    this.NSC_LAB_L_1 = ((System.Windows.Controls.Label)(target));
                    return;
                case 11:
                    this.NSC_LAB_L_TX = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 12:
                    this.NSC_LAB_L = ((System.Windows.Controls.Primitives.ScrollBar)(target));
                    return;
                case 13:
                    this.NSC_LAB_A_1 = ((System.Windows.Controls.Label)(target));
                    return;
                case 14:
                    this.NSC_LAB_A_TX = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 15:
                    this.NSC_LAB_A = ((System.Windows.Controls.Primitives.ScrollBar)(target));
                    return;
                case 16:
                    this.NSC_LAB_B_1 = ((System.Windows.Controls.Label)(target));
                    return;
                case 17:
                    this.NSC_LAB_B_TX = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 18:
                    this.NSC_LAB_B = ((System.Windows.Controls.Primitives.ScrollBar)(target));
                    return;
                case 19:
                    this.NSC_COL_LAB = ((System.Windows.Shapes.Rectangle)(target));
                    return;
                case 20:
                    this.NSC_WARN_LAB = ((System.Windows.Controls.Image)(target));
                    return;
                case 21:
                    this.IDOK = ((System.Windows.Controls.Button)(target));
                    return;
                case 22:
                    this.CANCEL = ((System.Windows.Controls.Button)(target));
                    return;
                case 23:
                    this.ID_HELP = ((System.Windows.Controls.Button)(target));
                    return;
            }
            this._contentLoaded = true;
        }
    }
}
