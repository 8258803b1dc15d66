/*
 * Opens an image in the running Photoshop instance held in psApp, converting it from RGB to CMYK
 * when needed. It then adds a spot channel named "White", fills it across the whole canvas and
 * saves a TIFF. Every outcome, success or failure, is reported with a MessageBox rather than a
 * return value or exception. The finally block always closes the document and restores the
 * ruler-unit preference, so Photoshop is left as it was found.
 */
using System;
using System.IO;
using System.Windows;

namespace WpfApp
{
    public partial class Photoshop
    {
        /// <summary>
        /// Requires psApp to be loaded first; otherwise it shows a message and does nothing.
        /// </summary>
        public static void AddSpotChannel(string CMYKPath, string outputPath)
        {
            if (psApp == null)
            {
                MessageBox.Show("Photoshop 未加载，请先调用 LoadPS()");
                return;
            }

            // 在方法内部声明这些变量，以便在 finally 中使用
            dynamic doc = null;
            // Stays null until the ruler units are read, so finally restores them only if they
            // were actually captured.
            dynamic oldPrefs = null;

            try
            {
                // 1. 打开文档
                doc = psApp.Open(CMYKPath);

                // 2. 检查文档模式是否为 CMYK，若不是则跳过
                if (doc.Mode != 3) // 3 = psCMYKMode
                {
                    // RGB 模式则转换为 CMYK
                    if (doc.Mode == 2) // 2 = psRGBMode
                    {
                        // Converts the open document in place, so the later steps always see a
                        // CMYK document.
                        doc.ChangeMode(3); // 转换为 CMYK
                    }
                    else
                    {
                        MessageBox.Show($"文件 {Path.GetFileName(CMYKPath)} 不是 CMYK 或 RGB 模式，已跳过。");
                        // Returning inside try still runs finally, which closes the document
                        // without saving any output.
                        return;
                    }
                }

                // 3. 通过 ActiveDocument.Channels.Add() 新建专色通道
                dynamic spotChannel = doc.Channels.Add();
                spotChannel.Kind = 4; // 4 = psSpotColorChannel

                // 4. 设置通道属性
                spotChannel.Name = "White";

                // 5. 需指定一个白色的 SolidColor 作为专色
                Type solidColorType = Type.GetTypeFromProgID("Photoshop.SolidColor");
                // White is only the channel's display color for the spot ink.
                dynamic whiteColor = Activator.CreateInstance(solidColorType);
                whiteColor.Model = 2; // 2 = psRGBModel
                whiteColor.RGB.Red = 255;
                whiteColor.RGB.Green = 255;
                whiteColor.RGB.Blue = 255;

                // 填充用颜色
                dynamic inkColor = Activator.CreateInstance(solidColorType);
                // Black is the fill color, because in a channel black marks full ink coverage.
                inkColor.Model = 2; // 2 = psRGBModel
                inkColor.RGB.Red = 0;
                inkColor.RGB.Green = 0;
                inkColor.RGB.Blue = 0;

                spotChannel.Color = whiteColor;

                // 设置不透明度
                spotChannel.Opacity = 100;

                // 6. 将此通道设为活动通道
                doc.ActiveChannels = new object[] { spotChannel };

                // 7. 全选整张画布并填充专色通道
                //    (A) 临时将标尺单位设为像素
                oldPrefs = psApp.Preferences.RulerUnits;
                // Pixel units are set only long enough to read Width and Height as pixel counts.
                psApp.Preferences.RulerUnits = 1; // 1 = psPixels

                //    (B) 通用全选坐标
                double dx = doc.Width;
                double dy = doc.Height;
                psApp.Preferences.RulerUnits = oldPrefs;

                // Corners run from (0,0) to (dx,dy). For a 1000×800 image this gives (0,0),
                // (1000,0), (1000,800) and (0,800).
                object[] points = new object[]
                {
                    new object[] { 0, 0 },
                    new object[] { dx, 0 },
                    new object[] { dx, dy },
                    new object[] { 0, dy }
                };

                // (C) 选区 & 全选
                doc.Selection.Select(points, 1, 0, false);
                psApp.ForegroundColor = inkColor;
                // The fill lands in the spot channel because it is the only active channel.
                doc.Selection.Fill(psApp.ForegroundColor, 2, 100, false);

                // (D) 取消选区
                doc.Selection.Deselect();

                // 8. 另存为 CMYK TIFF
                dynamic tiffSaveOptions = Activator.CreateInstance(Type.GetTypeFromProgID("Photoshop.TiffSaveOptions"));
                tiffSaveOptions.AlphaChannels = true;  // 保留 Alpha 通道
                tiffSaveOptions.Layers = false;        // 不保存图层
                tiffSaveOptions.EmbedColorProfile = true;
                tiffSaveOptions.ImageCompression = 1;

                doc.SaveAs(outputPath, tiffSaveOptions, true, 2);

                MessageBox.Show($"成功生成文件：{outputPath}");
            }
            catch (Exception ex)
            {
                // Errors are shown and swallowed, so the caller cannot detect a failure.
                MessageBox.Show($"处理文件 {Path.GetFileName(CMYKPath)} 时出错：{ex.Message}");
            }
            finally
            {
                // 保证关闭文档
                try
                {
                    if (doc != null)
                    {
                        // Each cleanup step has its own empty catch, so a failed close still lets
                        // the preference restore run.
                        doc.Close(2);
                    }
                }
                catch
                {
                }

                // 保证还原偏好
                try
                {
                    if (oldPrefs != null)
                    {
                        psApp.Preferences.RulerUnits = oldPrefs;
                    }
                }
                catch
                {
                }
            }
        }
    }
}
