/*
 * Closes every open document in the shared psApp object without saving, pauses, quits the
 * application, and in every case releases and nulls psApp, so a second call does nothing.
 */
using System;
using WpfApp;
using System.Windows;
using MaterialDesignThemes.Wpf;
using System.Windows.Controls;
using System.Windows.Media.TextFormatting;
using Microsoft.CSharp.RuntimeBinder;



namespace WpfApp
{
    public partial class Photoshop
    {

        public static void ClosePS()//通过COM通用方法关闭PS
        {
            if (psApp != null)
            {
                try
                {
                    // === 1. 关闭所有文档，不保存 ===
                    try
                    {
                        // If reading Count throws, the closing loop is skipped and the code goes
                        // straight on to Quit.
                        int count = (int)psApp.Documents.Count;

                        // The collection is counted from 1, and the loop walks downward so closing
                        // a document never shifts the indexes still to come. For example, with 3
                        // documents it closes 3, then 2, then 1.
                        for (int i = count; i >= 1; i--)
                        {
                            // A failure on one document is swallowed so the rest are still closed.
                            try
                            {
                                dynamic doc = psApp.Documents[i];
                                doc.Close(2);  // 不保存
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(doc);
                            }
                            catch { }
                        }
                    }
                    catch { }

                    // === 2. 延迟 300ms，让 COM 资源彻底释放 ===
                    System.Threading.Thread.Sleep(300);

                    // === 3. 退出 PS ===
                    psApp.Quit();

                    // === 4. 等 PS 真正退出 ===
                    System.Threading.Thread.Sleep(500);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("关闭 Photoshop 时出错：" + ex.Message);
                }
                finally
                {
                    // === 5. 释放全局对象 ===
                    try
                    {
                        // Release errors are ignored so that psApp is still cleared afterwards.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(psApp);
                    }
                    catch { }

                    psApp = null;
                }
            }
        }
    }
}
