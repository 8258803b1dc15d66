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
    public class ACC_OPT_ACT_ADV : System.Windows.Window, System.Windows.Markup.IComponentConnector
    {
        internal ACC_OPT_ACT_ADV Wnd_SpotRename;
        internal TextBox ACCO_CAL_4WLD;
        internal Button ACCO_CAL_4WLD_DO;
        internal TextBox ACCO_TARGET;
        internal Button ACCO_MEASURE;
        internal Button ACCO_TARGET_DO;
        internal TextBox ACCO_IMAGE;
        internal Button ACCO_IMAGE_DO;
        internal TextBlock ACCO_TRAFO_IMAGE_1;
        internal TextBox ACCO_TRAFO_IMAGE;
        internal Button ACCO_TRAFO_IMAGE_DO;
        internal ComboBox ACCO_RI;
        internal GroupBox groupBox1;
        internal CheckBox ACCO_KEEP_K;
        internal CheckBox ACCO_KEEP_K100;
        internal CheckBox ACCO_KEEP_PRIMARIES;
        internal CheckBox ACCO_STABILIZER;
        internal Slider ACCO_GCR_METHOD;
        internal TextBox ACCO_GCR_METHOD_TX;
        internal Slider ACCO_START_K;
        internal TextBox ACCO_START_K_TX;
        internal CheckBox GCRM_PMW12_GCR;
        internal CheckBox ACCO_DO_K_WIDTH;
        internal Slider ACCO_K_WIDTH;
        internal TextBox ACCO_K_WIDTH_TX;
        internal Slider ACCO_TIC;
        internal TextBox ACCO_TIC_TX;
        internal RadioButton ACCO_SEP_MODE;
        internal Canvas resize_preventer_3;
        internal TextBox ACCO_SEP_TIFF;
        internal Button ACCO_SEP_TIFF_DO;
        internal RadioButton ACCO_SEP_MODE_1;
        internal TextBox ACCO_SEP_RGB_IN;
        internal Button ACCO_SEP_RGB_IN_DO;
        internal TextBox ACCO_SEP_CMYK_OUT;
        internal Button ACCO_SEP_CMYK_OUT_DO;
        internal ComboBox ACCO_SEP_ICC_RI;
        internal Button ACCO_OK;
        internal Button ID_HELP;

        private bool _contentLoaded;

        public ACC_OPT_ACT_ADV()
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
            Uri resourceLocator = new Uri("/wpf_dialogs_override;component/mf_acc_opt_act_adv.xaml", UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocator);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        internal Delegate _CreateDelegate(Type delegateType, string handler)
        {
            return Delegate.CreateDelegate(delegateType, this, handler);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    this.Wnd_SpotRename = (wpfdialogs.ACC_OPT_ACT_ADV)target;
                    return;
                case 2:
                    ((System.Windows.Controls.Grid)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.Title_MouseLeftButtonDown);
                    return;
                case 3:
                    ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.BtnClose_Click);
                    return;
                case 4:
                    this.ACCO_CAL_4WLD = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 5:
                    this.ACCO_CAL_4WLD_DO = ((System.Windows.Controls.Button)(target));
                    return;
                case 6:
                    this.ACCO_TARGET = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 7:
                    this.ACCO_MEASURE = ((System.Windows.Controls.Button)(target));
                    return;
                case 8:
                    this.ACCO_TARGET_DO = ((System.Windows.Controls.Button)(target));
                    return;
                case 9:
                    this.ACCO_IMAGE = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 10:
                    this.ACCO_IMAGE_DO = ((System.Windows.Controls.Button)(target));
                    return;
                case 11:
                    this.ACCO_TRAFO_IMAGE_1 = ((System.Windows.Controls.TextBlock)(target));
                    return;
                case 12:
                    this.ACCO_TRAFO_IMAGE = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 13:
                    this.ACCO_TRAFO_IMAGE_DO = ((System.Windows.Controls.Button)(target));
                    return;
                case 14:
                    this.ACCO_RI = ((System.Windows.Controls.ComboBox)(target));
                    return;
                case 15:
                    this.groupBox1 = ((System.Windows.Controls.GroupBox)(target));
                    return;
                case 16:
                    this.ACCO_KEEP_K = ((System.Windows.Controls.CheckBox)(target));
                    return;
                case 17:
                    this.ACCO_KEEP_K100 = ((System.Windows.Controls.CheckBox)(target));
                    return;
                case 18:
                    this.ACCO_KEEP_PRIMARIES = ((System.Windows.Controls.CheckBox)(target));
                    return;
                case 19:
                    this.ACCO_STABILIZER = ((System.Windows.Controls.CheckBox)(target));
                    return;
                case 20:
                    this.ACCO_GCR_METHOD = ((System.Windows.Controls.Slider)(target));
                    return;
                case 21:
                    this.ACCO_GCR_METHOD_TX = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 22:
                    this.ACCO_START_K = ((System.Windows.Controls.Slider)(target));
                    return;
                case 23:
                    this.ACCO_START_K_TX = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 24:
                    this.GCRM_PMW12_GCR = ((System.Windows.Controls.CheckBox)(target));
                    return;
                case 25:
                    this.ACCO_DO_K_WIDTH = ((System.Windows.Controls.CheckBox)(target));
                    return;
                case 26:
                    this.ACCO_K_WIDTH = ((System.Windows.Controls.Slider)(target));
                    return;
                case 27:
                    this.ACCO_K_WIDTH_TX = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 28:
                    this.ACCO_TIC = ((System.Windows.Controls.Slider)(target));
                    return;
                case 29:
                    this.ACCO_TIC_TX = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 30:
                    this.ACCO_SEP_MODE = ((System.Windows.Controls.RadioButton)(target));
                    return;
                case 31:
                    this.resize_preventer_3 = ((System.Windows.Controls.Canvas)(target));
                    return;
                case 32:
                    this.ACCO_SEP_TIFF = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 33:
                    this.ACCO_SEP_TIFF_DO = ((System.Windows.Controls.Button)(target));
                    return;
                case 34:
                    this.ACCO_SEP_MODE_1 = ((System.Windows.Controls.RadioButton)(target));
                    return;
                case 35:
                    this.ACCO_SEP_RGB_IN = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 36:
                    this.ACCO_SEP_RGB_IN_DO = ((System.Windows.Controls.Button)(target));
                    return;
                case 37:
                    this.ACCO_SEP_CMYK_OUT = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 38:
                    this.ACCO_SEP_CMYK_OUT_DO = ((System.Windows.Controls.Button)(target));
                    return;
                case 39:
                    this.ACCO_SEP_ICC_RI = ((System.Windows.Controls.ComboBox)(target));
                    return;
                case 40:
                    this.ACCO_OK = ((System.Windows.Controls.Button)(target));
                    return;
                case 41:
                    this.ID_HELP = ((System.Windows.Controls.Button)(target));
                    return;
            }
            this._contentLoaded = true;
        }
    }
}
