/*
 * Finds bright four-cornered regions in a picture, pastes a resized copy of a second picture into
 * each, and saves the result. The test image is thresholded to black and white, and its outer
 * contours are simplified to polygons. Every quadrilateral whose bounding box exceeds 20 pixels
 * each way receives the wallpaper stretched to that box.
 */
using OpenCvSharp;
using OpenCvSharp.Extensions;

namespace PrintVision
{
    public class ImageEmbedder
    {
        public static void EmbedWallpaper(string testPath, string wallpaperPath, string outputPath)
        {
            Mat testImage = Cv2.ImRead(testPath);
            Mat wallpaper = Cv2.ImRead(wallpaperPath);

            Mat gray = new();
            Cv2.CvtColor(testImage, gray, ColorConversionCodes.BGR2GRAY);

            Mat binary = new();
            // Pixels brighter than 200 become 255 and all others 0, so only near-white areas form
            // contours.
            Cv2.Threshold(gray, binary, 200, 255, ThresholdTypes.Binary);

            Cv2.FindContours(binary, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

            foreach (var contour in contours)
            {
                // The tolerance is 2% of the closed perimeter, 8 pixels for a 400-pixel outline,
                // which lets slightly uneven edges collapse to four corners.
                var approx = Cv2.ApproxPolyDP(contour, Cv2.ArcLength(contour, true) * 0.02, true);
                if (approx.Length == 4)
                {
                    var rect = Cv2.BoundingRect(contour);
                    if (rect.Width > 20 && rect.Height > 20)
                    {
                        using Mat resized = new();
                        Cv2.Resize(wallpaper, resized, new OpenCvSharp.Size(rect.Width, rect.Height));
                        // The Mat built from rect shares testImage's pixels, so the copy writes
                        // into testImage itself. It fills the whole axis-aligned box, including
                        // corners outside a tilted quadrilateral.
                        using (var region = new Mat(testImage, rect))
                            resized.CopyTo(region);
                    }
                }
            }

            Cv2.ImWrite(outputPath, testImage);

            testImage.Dispose();
            wallpaper.Dispose();
            gray.Dispose();
            binary.Dispose();
        }


    }
}
