/*
 * Opens a colour image and a grayscale image in the running Photoshop held in psApp, copies the
 * grayscale pixels into a new red spot channel on the colour image, and saves the result as TIFF
 * with its extra channels. All calls are late-bound COM calls on the shared psApp, which must be
 * loaded before this runs. Each step first sets the active document, because selection, copy and
 * paste act on whichever document is active. A finally block closes both documents unsaved and
 * restores the ruler units, even after an early return.
 */
using System;
using System.IO;
using System.Windows;

namespace WpfApp
{
    public partial class Photoshop
    {
        /// <summary>
        /// Errors and rejected inputs are shown in a message box instead of being thrown, so the
        /// caller gets no success or failure signal.
        /// </summary>
        public static void AddSpotChannel(string CMYKPath, string inputPath, string outputPath, string name)
        {
            // 检查 Photoshop 是否已启动
            if (psApp == null)
            {
                MessageBox.Show("Photoshop 未加载，请先调用 LoadPS()");
                return;
            }
            // --- 初始化变量 ---
            dynamic docMain = null;  // 主图文档
            // Declared outside the try so the finally block can close whatever was opened before a
            // failure.
            dynamic docSpot = null;  // 用于承载专色灰度的文档
            // Stays null until the units are read, so the finally block restores them only after
            // they have been changed.
            dynamic oldRulerUnits = null;  // 原标尺单位（用于恢复）
            try
            {
                docMain = psApp.Open(CMYKPath);
                // 准备工作：打开主图 → 创建专色通道
                // 1、打开主图
                psApp.ActiveDocument = docMain;
                // The mode is read before any conversion: RGB is converted, CMYK is kept, and any
                // other mode ends the call.
                int mode = docMain.Mode;

                if (mode == 2)
                {
                    // RGB，先转成CMYK
                    docMain.ChangeMode(3);
                }
                else if (mode != 3)
                {
                    MessageBox.Show($"文件 {Path.GetFileName(CMYKPath)} 不是 CMYK 或 RGB 模式，跳过。");
                    return;
                }

                // 2、打开灰度图
                docSpot = psApp.Open(inputPath);// 打开灰度图
                psApp.ActiveDocument = docSpot;
                // 灰度模式
                if (docSpot.Mode != 1)
                {
                    MessageBox.Show($"文件 {Path.GetFileName(inputPath)} 必须是灰度模式，跳过。");
                    return;
                }
                // 3、灰度图大小必须要和主图一样大小(需要保存原始的图片格式)
                // 设置为像素
                oldRulerUnits = psApp.Preferences.RulerUnits;
                // With pixel units, Width and Height compare in pixels and ResizeImage takes pixel
                // values.
                psApp.Preferences.RulerUnits = 1; //设置单位为像素
                double widthMain = docMain.Width;
                double heightMain = docMain.Height;
                double width = docSpot.Width;
                double height = docSpot.Height;
                // A difference of up to one pixel is accepted. For example, a main width of 2000
                // and a gray width of 2001 give a difference of 1, so no resize happens; a gray
                // width of 2002 is resized to 2000.
                if (Math.Abs(width - widthMain) > 1 || Math.Abs(height - heightMain) > 1)
                {
                    docSpot.ResizeImage(widthMain, heightMain);
                }
                // 切换到灰度图文档
                psApp.ActiveDocument = docSpot;
                // 选择全部
                docSpot.Selection.SelectAll();
                // 复制
                docSpot.Selection.Copy();
                // 切换主图文档
                psApp.ActiveDocument = docMain;
                dynamic channels = docMain.Channels;
                // 创建 Alpha 通道
                dynamic newChannel = channels.Add();
                // 将 Alpha 模式改为专色模式
                newChannel.Kind = 4;
                newChannel.Name = name;
                // 创建红色
                dynamic red = Activator.CreateInstance(Type.GetTypeFromProgID("Photoshop.SolidColor"));
                // 模式
                red.Model = 2;
                // 赋值
                red.RGB.Red = 255;
                red.RGB.Green = 0;
                red.RGB.Blue = 0;
                newChannel.Color = red;
                // 透明度
                newChannel.Opacity = 100;
                // Making the new channel the only active channel sends the paste into it rather
                // than into the colour channels.
                docMain.ActiveChannels = new object[] { newChannel };// 激活通道
                psApp.ActiveDocument = docMain;
                docMain.Paste();// 粘贴
                                // 取消选择
                docMain.Selection.Deselect();
                // Merge errors are swallowed so that a merge problem does not stop the save.
                try
                {
                    // 合并可见图层
                    if (docMain.Layers.Count > 1)
                    {
                        docMain.MergeVisibleLayers();
                    }
                }
                catch { }
                // 导出文件
                // 设置 TIFF 导出参数
                dynamic tiffOpts = Activator.CreateInstance(Type.GetTypeFromProgID("Photoshop.TiffSaveOptions"));
                // Keeping alpha channels is what writes the spot channel into the TIFF, and
                // turning Layers off writes a flattened image.
                tiffOpts.AlphaChannels = true;   // 保留全部 Alpha 通道
                tiffOpts.Layers = false;
                // 颜色设置
                tiffOpts.EmbedColorProfile = true;
                // TIFF编码方式
                tiffOpts.ImageCompression = 1; // 不压缩
                // The result is written only to outputPath; the finally block then closes the
                // document without saving, so CMYKPath is not overwritten.
                docMain.SaveAs(outputPath, tiffOpts, true, 2);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"❌ 处理文件 {Path.GetFileName(CMYKPath)} 时出错：{ex.Message}");
            }
            finally
            {
                // ------------------------------------------------------------
                // 结束阶段（必须恢复所有状态）
                // ------------------------------------------------------------
                // ----- 关闭灰度图文档（不要保存） -----
                try
                {
                    // Each close has its own try, so a failure closing one document does not block
                    // closing the other or restoring the units.
                    if (docSpot != null)
                        docSpot.Close(2); // 2=不保存
                }
                catch { }
                try
                {
                    if (docMain != null)
                        docMain.Close(2);
                }
                catch { }
                // ----- 恢复单位 -----
                try
                {
                    if (oldRulerUnits != null)
                        psApp.Preferences.RulerUnits = oldRulerUnits;
                }
                catch { }
            }
        }
    }
}
