using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace wpfdialogs
{
    public class ACC_WIZ_ACM_ICC_DEVLINK_FROM_DAT : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        internal CheckBox DEVLINKOUT_MAKE_CMYK_CMYK;
        internal CheckBox DEVLINKOUT_MAKE_RGB_CMYK;
        internal CheckBox DEVLINKOUT_MAKE_OUTPUT;
        internal GroupBox DEVLINKOUT_OUT_FILE_1;
        internal TextBox DEVLINKOUT_OUT_FILE;
        internal Button DEVLINKOUT_OUT_FILE_DO;
        internal GroupBox DEVICELINK_COUNT_FRAME;
        internal TextBox DEVICELINK_COUNT;
        internal TextBlock DEVICELINK_COUNT_CAP;
        internal TextBlock EMAIL_PROFILE_ORDER_CAP_R;

        private bool _contentLoaded;

        public ACC_WIZ_ACM_ICC_DEVLINK_FROM_DAT()
        {
            InitializeComponent();
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(((Hyperlink)sender).NavigateUri.ToString());
        }
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (this._contentLoaded)
            {
                return;
            }
            this._contentLoaded = true;
            System.Uri resourceLocator = new System.Uri("/wpf_dialogs_override;component/mf_acc_wiz_acm_icc_devlink_from_dat.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocator);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler)
        {
            return Delegate.CreateDelegate(delegateType, this, handler);
        }

        [DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    this.DEVLINKOUT_MAKE_CMYK_CMYK = ((System.Windows.Controls.CheckBox)(target));
                    return;
                case 2:
                    this.DEVLINKOUT_MAKE_RGB_CMYK = ((System.Windows.Controls.CheckBox)(target));
                    return;
                case 3:
                    this.DEVLINKOUT_MAKE_OUTPUT = ((System.Windows.Controls.CheckBox)(target));
                    return;
                case 4:
                    this.DEVLINKOUT_OUT_FILE_1 = ((System.Windows.Controls.GroupBox)(target));
                    return;
                case 5:
                    this.DEVLINKOUT_OUT_FILE = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 6:
                    this.DEVLINKOUT_OUT_FILE_DO = ((System.Windows.Controls.Button)(target));
                    return;
                case 7:
                    this.DEVICELINK_COUNT_FRAME = ((System.Windows.Controls.GroupBox)(target));
                    return;
                case 8:
                    this.DEVICELINK_COUNT = ((System.Windows.Controls.TextBox)(target));
                    return;
                case 9:
                    this.DEVICELINK_COUNT_CAP = ((System.Windows.Controls.TextBlock)(target));
                    return;
                case 10:
                    this.EMAIL_PROFILE_ORDER_CAP_R = ((System.Windows.Controls.TextBlock)(target));
                    return;
            }
            this._contentLoaded = true;
        }
    }
}
