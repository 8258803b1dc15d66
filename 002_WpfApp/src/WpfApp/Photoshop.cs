/*
 * Binds a shared automation object for the image editor and keeps it in the static psApp, so other
 * code can call it late-bound. LoadPS(string) checks the executable path and tries to attach to an
 * instance that is already running. If none is found, it starts the program hidden and polls until
 * the program registers, then falls back to plain COM creation. The parameterless LoadPS acts only
 * when nothing is bound yet, and creates an instance after the user confirms a file dialog. Both
 * overloads finish by setting Visible to false and report failures in a message box instead of
 * throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Threading;
using Microsoft.Win32;

namespace WpfApp
{
    public partial class Photoshop
    {
        /// <summary>
        /// Shared by both overloads; null means no editor is bound, which lets the parameterless
        /// overload skip its dialog.
        /// </summary>
        public static dynamic psApp;

        /// <summary>
        /// The nCmdShow value that ShowWindow uses to hide a window.
        /// </summary>
        private const int SW_HIDE = 0;

        /// <summary>
        /// Returns an HRESULT, where 0 means a running object registered under this CLSID was
        /// found.
        /// </summary>
        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetActiveObject(ref Guid rclsid, IntPtr reserved, [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// 通过 COM 自动化启动或绑定 Photoshop。如果有正在运行的实例将被复用，否则自动启动 Photoshop.exe（隐藏窗口）。
        /// </summary>
        public static void LoadPS(string psPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(psPath) || !File.Exists(psPath))
                {
                    MessageBox.Show("指定的 Photoshop 路径无效。");
                    return;
                }

                // 获取 COM 类型
                Type? psType = Type.GetTypeFromProgID("Photoshop.Application");
                if (psType == null)
                {
                    MessageBox.Show("未找到 Photoshop COM 接口，请确认该版本支持。");
                    return;
                }

                // A running instance registers itself under the CLSID that the ProgID lookup
                // returns.
                Guid clsid = psType.GUID;
                if (GetActiveObject(ref clsid, IntPtr.Zero, out object? runningApp) == 0 && runningApp != null)
                {
                    // 已有正在运行的实例
                    psApp = runningApp;
                }
                else
                {
                    // 未发现实例，启动一个隐藏窗口的 Photoshop
                    using Process proc = Process.Start(new ProcessStartInfo(psPath)
                    {
                        Arguments = "-NoSplash",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    })!;

                    // Waits until the new process is ready for input, so its main window handle is
                    // more likely to exist before hiding it.
                    proc.WaitForInputIdle();

                    IntPtr mainWindowHandle = proc.MainWindowHandle;
                    // A zero handle means no main window exists yet, so the hide step is skipped.
                    if (mainWindowHandle != IntPtr.Zero)
                    {
                        ShowWindow(mainWindowHandle, SW_HIDE);
                    }

                    // 最多等待 30 秒获取 COM 实例
                    for (int i = 0; i < 30; i++)
                    {
                        // A freshly started process may register late, so the lookup is retried
                        // with a one-second pause between attempts.
                        if (GetActiveObject(ref clsid, IntPtr.Zero, out runningApp) == 0 && runningApp != null)
                        {
                            psApp = runningApp;
                            break;
                        }
                        Thread.Sleep(1000);
                    }

                    if (psApp == null)
                    {
                        // 回退方式：尝试 CreateInstance
                        psApp = Activator.CreateInstance(psType);
                    }
                }

                // This late-bound property set also hides an instance that was reused rather than
                // started here.
                psApp.Visible = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载 Photoshop 失败：" + ex.Message);
            }
        }
        public static void LoadPS()
        {
            if (psApp != null) return;

            OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = "Photoshop Executable|photoshop.exe",
                Title = "Select Photoshop Path"
            };

            // Cancelling the dialog returns with psApp still null.
            if (dialog.ShowDialog() != true) return;

            try
            {
                Type? psType = Type.GetTypeFromProgID("Photoshop.Application");
                if (psType == null) return;

                psApp = Activator.CreateInstance(psType);

                psApp.Visible = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading Photoshop: " + ex.Message);
                // Clearing psApp makes the next call show the dialog again.
                psApp = null;
            }
        }
    }
}
