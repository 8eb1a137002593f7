using System.IO;
using ImageUtility;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Acquisition_Agent
{
    /// <summary>
    /// The ImageUtility filters as methods of a grayscale image, for the filters preview.
    /// </summary>
    public static class ImageExtensions
    {
        public static void RotateFlip(this Image<L8> image, RotateFlipType rotateFlipType) => Imaging.RotateFlip(image, rotateFlipType);

        public static void Gamma(this Image<L8> image, double amount) => Imaging.Gamma(image, amount);

        public static void Median(this Image<L8> image, int radius) => Imaging.Median(image, radius);

        public static void UnsharpMask(this Image<L8> image, int radius, int amount) => Imaging.UnsharpMask(image, radius, amount);

        public static void UnsharpMaskGuided(this Image<L8> image, int radius, int amount, float eps) => Imaging.UnsharpMaskGuided(image, radius, amount, eps);

        public static System.Drawing.Bitmap ToBitmap(this Image<L8> image)
        {
            using (var stream = new MemoryStream())
            {
                image.SaveAsBmp(stream);
                stream.Position = 0;

                // The copy lets the stream go; a Bitmap made from a stream needs it kept open.
                using (var bitmap = new System.Drawing.Bitmap(stream))
                {
                    return new System.Drawing.Bitmap(bitmap);
                }
            }
        }
    }
}
