using Agent.Common;
using Agent.Common.Models;
using ImageUtility;
using SixLabors.ImageSharp;

namespace Acquisition_Agent.Behaviors
{
    /// <summary>
    /// The agent's acquisition base: images are sanitized with the device's JPEG and filter
    /// settings from the INI before the base class sends them.
    /// </summary>
    public abstract class AcquisitionBehavior : Agent.Common.Behaviors.AcquisitionBehavior
    {
        /// <summary>
        /// Fits SanitizeImageDelegate: returns the sanitized image and its thumbnail.
        /// </summary>
        public static byte[][] SanitizeImage(byte[] image, string category, string deviceName)
        {
            using (var loadedImage = Image.Load(image))
            {
                return BitmapHelper.SanitizeBitmap(loadedImage, GetSanitizeSettings(category, deviceName));
            }
        }

        protected void SendImageAndThumbnail(Image image, string category, string deviceName)
        {
            var images = BitmapHelper.SanitizeBitmap(image, GetSanitizeSettings(category, deviceName));
            SendImageAndThumbnail(images[0], images[1]);
        }

        protected void SendPreviewImage(Image image, string category)
        {
            SendPreviewImage(BitmapHelper.SanitizePreviewBitmap(image, AgentCategory.IsGrayscale(category)));
        }

        /// <summary>
        /// Grayscale categories get the device's filters; the device's JPEG setting chooses JPEG
        /// (at GrayscaleJpegQuality) over PNG. Colour images are always sent as JPEG.
        /// </summary>
        private static SanitizeSettings GetSanitizeSettings(string category, string deviceName)
        {
            var filterSettings = SettingsUtility.ReadFilterSettings(AgentSettings.IniData, deviceName);

            return new SanitizeSettings
            {
                CreateGrayscale = AgentCategory.IsGrayscale(category),
                ForceJpeg = SettingsUtility.ReadJpegSetting(AgentSettings.IniData, deviceName),
                GrayscaleJpegQuality = AgentSettings.GrayscaleJpegQuality,
                RotateFlipType = filterSettings.RotateFlipType.ToRotateFlipType(),
                ApplyGamma = filterSettings.ApplyGamma,
                GammaAmount = filterSettings.GammaAmount,
                ApplyPreMedian = filterSettings.ApplyPreMedian,
                PreMedianRadius = filterSettings.PreMedianRadius,
                ApplyUnsharpMask = filterSettings.ApplyUnsharpMask,
                UnsharpMaskRadius = filterSettings.UnsharpMaskRadius,
                UnsharpMaskAmount = filterSettings.UnsharpMaskAmount,
                ApplyGuidedMask = filterSettings.ApplyGuidedMask,
                GuidedMaskRadius = filterSettings.GuidedMaskRadius,
                GuidedMaskAmount = filterSettings.GuidedMaskAmount,
                GuidedMaskEpsilon = filterSettings.GuidedMaskEpsilon,
                ApplyPostMedian = filterSettings.ApplyPostMedian,
                PostMedianRadius = filterSettings.PostMedianRadius
            };
        }
    }
}
