/*
 * Handles the buttons of a small WPF test window. One stores the path the user picks in an
 * open-file dialog. One builds a link for a fixed executable path, copies it to the clipboard and
 * shows it. One converts between two fixed desktop paths.
 */
using BitMiracle.LibTiff.Classic;
using System.Drawing.Imaging;
using System.Windows;

using OpenCvSharp;
using System.Runtime.Intrinsics.Arm;
using PrintVision;
using System.Windows.Controls;
using System.Net.WebSockets;
using MaterialDesignThemes.Wpf;
using OpenCvSharp.Flann;
using static System.Net.Mime.MediaTypeNames;
using System.Text.Json;
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Windows.Forms;   // WinForms 的 MessageBox
using System.Text.Json.Nodes;
using Newtonsoft.Json;

namespace PrintVision
{
    /// <summary>
    /// test.xaml 的交互逻辑
    /// </summary>
    public partial class Window1 : System.Windows.Window
    {
        /// <summary>
        /// Holds the last path confirmed in the dialog; cancelling leaves the previous value in
        /// place.
        /// </summary>
        public string input = "";
        public Window1()
        {
            InitializeComponent();
        }
        #region 选择文件 - 提取文档信息
        private void button_Click(object sender, RoutedEventArgs e)
        {

            // FilterIndex is 1-based, so 1 preselects the image filter rather than all files.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择一个图像文件",
                Filter = "图像文件 (*.jpg;*.jpeg;*.png;*.xps)|*.jpg;*.jpeg;*.png;*.xps|所有文件 (*.*)|*.*",
                FilterIndex = 1
            };

            // 显示选择框
            if (dialog.ShowDialog() == true)
            {

                // ShowDialog returns a nullable bool, so comparing with true also excludes null.
                input = dialog.FileName;
            }

        }
        #endregion
        #region 仅供测试的逻辑助手
        private void button2__Click(object sender, RoutedEventArgs e)
        {




        }
        #endregion
        #region 打开器一健复制 - Generator
        private void button4__Click(object sender, RoutedEventArgs e)
        {


            string link = ExeLinkGenerator.CreateExeLink(@"C:\Users\Administrator\Documents\Source\PrintVision\PrintVision\bin\Release\net8.0-windows\PrintVision.exe");

            // Fully qualified because both System.Windows and System.Windows.Forms are imported
            // and each defines Clipboard.
            System.Windows.Clipboard.SetText(link);  // 直接复制到剪贴板

            System.Windows.Forms.MessageBox.Show("链接已复制到剪贴板：" + link);

        }
      

        #endregion
        #region 彻底测试逻辑 - 仅供 - 助手
        #region CMYK-多通道
        private void button5__Click(object sender, RoutedEventArgs e)
        {

            // Takes the source image path first and the output TIFF path second.
            PrintVision.ColorConvertLcms.ConvertImageRgbToCmyk(@"C:\Users\Administrator\Desktop\1.jpg", @"C:\Users\Administrator\Desktop\1.tif");
        }
        #endregion
        #endregion
    }
}
