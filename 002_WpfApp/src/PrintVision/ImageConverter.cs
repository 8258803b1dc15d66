/*
 * Converts WPF bitmaps to and from Base64 text, encoding them as PNG on the way out, which is the
 * form the image service calls send and receive.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace PrintVision
{
    public static class ImageConverter
    {
        public static string ImageSourceToBase64(BitmapSource image)
        {
            // A null image yields null rather than an encoded string.
            if (image == null) return null;

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));

            using (var ms = new MemoryStream())
            {
                encoder.Save(ms);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        public static BitmapImage Base64ToImage(string base64)
        {
            var bytes = Convert.FromBase64String(base64);
            using (var ms = new MemoryStream(bytes))
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the MemoryStream can be
                // disposed when the using block ends. Freezing lets the returned image be used
                // from other threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = ms;
                image.EndInit();
                image.Freeze(); // 线程安全
                return image;
            }
        }
    }
}
