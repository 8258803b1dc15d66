/*
 * Sends a picture to a remote image service and returns its answer as a bitmap. Each call encodes
 * the input as Base64 PNG and posts it as a form field through one shared HttpClient. The reply
 * must be JSON with a "status" field: when it reads "ok", the "base64" field is decoded into a
 * frozen image; any other status returns null.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;

namespace PrintVision
{
    public static class AiHttpClient
    {
        /// <summary>
        /// One static client serves every call, and the relative paths below resolve against its
        /// base address.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("PRINTVISION_IMAGE_SERVICE") ?? "http://imageservice.example") };


        /// <summary>
        /// 调用 /remove_bg 方法，去除图片背景。
        /// </summary>
        public static async Task<BitmapImage?> RemoveBackgroundAsync(BitmapSource input, string modelKey = "isnet-general-use", CancellationToken cancellationToken = default)
        {
            string base64 = ImageConverter.ImageSourceToBase64(input);

            var content = new FormUrlEncodedContent(new[] {
        new KeyValuePair<string, string>("model_key", modelKey),
        new KeyValuePair<string, string>("img_base64", base64)
    });

            // Any HTTP status is read as text. A body that is not JSON, or lacks "status", throws
            // from parsing or GetProperty rather than returning null.
            var response = await client.PostAsync("/remove_bg", content, cancellationToken);
            var responseString = await response.Content.ReadAsStringAsync(cancellationToken);

            var json = JsonDocument.Parse(responseString);
            if (json.RootElement.GetProperty("status").GetString() == "ok")
            {
                string resultBase64 = json.RootElement.GetProperty("base64").GetString()!;
                return ImageConverter.Base64ToImage(resultBase64);
            }
            return null;
        }


        /// <summary>
        /// 调用 /enhance 方法，对图像进行增强处理。
        /// </summary>
        public static async Task<BitmapImage?> EnhanceAsync(BitmapSource input, CancellationToken cancellationToken = default)
        {
            string base64 = ImageConverter.ImageSourceToBase64(input);

            var content = new FormUrlEncodedContent(new[]
{
    new KeyValuePair<string, string>("img_base64", base64)
});

            // Same request and reply handling as RemoveBackgroundAsync, without a model field.
            var response = await client.PostAsync("/enhance", content, cancellationToken);
            var responseString = await response.Content.ReadAsStringAsync(cancellationToken);

            var json = JsonDocument.Parse(responseString);
            if (json.RootElement.GetProperty("status").GetString() == "ok")
            {
                string resultBase64 = json.RootElement.GetProperty("base64").GetString()!;
                return ImageConverter.Base64ToImage(resultBase64);
            }
            return null;
        }
    }
}
