/*
 * Turns an ExamImage into a flat transport object. The id constructor builds an ExamImage and
 * passes it to the protected constructor, which copies the ids, sizes, display settings and
 * calibration values. It turns category, device, rotation, formats and filter into text and the
 * acquisition date into a long. The parameterless constructor leaves every property at its
 * default, and derived types can reuse the protected copy.
 */
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class ImageData
    {
        public ImageData()
        {
        }
        public ImageData(long imageId)
            : this(new ExamImage(imageId))
        {
        }
        /// <summary>
        /// Sets every property from the ExamImage except ImageSrc, ThumbnailSrc and
        /// CustomFilterLevel, which keep their defaults until a caller assigns them.
        /// </summary>
        protected ImageData(ExamImage image)
        {
            // The source's ExamImageId is exposed here under the name ImageId.
            ImageId = image.ExamImageId;
            OrganizationId = image.OrganizationId;
            OnlineUserId = image.OnlineUserId;
            PatientId = image.PatientId;
            ExamId = image.ExamId;
            // These six values become their ToString text, so the output carries strings rather
            // than the source types.
            Category = image.ImageCategory.ToString();
            AcquisitionDevice = image.AcquisitionDevice.ToString();
            Rotation = image.Rotation.ToString();
            ImageFormat = image.ImageFormat.ToString();
            ThumbnailFormat = image.ThumbnailFormat.ToString();
            Filter = image.Filter.ToString();
            // AcquisitionDate becomes the long produced by ToEpochMilliseconds.
            AcquisitionDate = image.AcquisitionDate.ToEpochMilliseconds();
            Timezone = image.Timezone;
            // ToothNumbers is assigned as is, and this constructor makes no copy of the array.
            ToothNumbers = image.ToothNumbers;
            AcquisitionDeviceAttributes = image.AcquisitionDeviceAttributes;
            ImagePath = image.ImagePath;
            ImageWidth = image.ImageWidth;
            ImageHeight = image.ImageHeight;
            ImageHash = image.ImageHash;
            ThumbnailPath = image.ThumbnailPath;
            ThumbnailWidth = image.ThumbnailWidth;
            ThumbnailHeight = image.ThumbnailHeight;
            TemplateIndex = image.TemplateIndex;
            IsGrayscale = image.IsGrayscale;
            IsFlipped = image.IsFlipped;
            IsMirrored = image.IsMirrored;
            AdditionalRotation = image.AdditionalRotation;
            IsInverted = image.IsInverted;
            Gamma = image.Gamma;
            Contrast = image.Contrast;
            BlackLevel = image.BlackLevel;
            WhiteLevel = image.WhiteLevel;
            // Annotations, CalibrationLine and Measurements pass through as strings exactly as the
            // source holds them.
            Annotations = image.Annotations;
            CalibrationLine = image.CalibrationLine;
            // CalibrationValue and CalibratedPixelSize stay nullable, so a null on the source
            // stays null rather than becoming zero.
            CalibrationValue = image.CalibrationValue;
            CalibratedPixelSize = image.CalibratedPixelSize;
            Measurements = image.Measurements;
            IsHidden = image.IsHidden;
            IsDeleted = image.IsDeleted;
        }

        public long ImageId { get; set; }
        public int OrganizationId { get; set; }
        public long OnlineUserId { get; set; }
        public long PatientId { get; set; }
        public long ExamId { get; set; }
        public string Category { get; set; }
        public string AcquisitionDevice { get; set; }
        public string Rotation { get; set; }
        public string ImageFormat { get; set; }
        public string ThumbnailFormat { get; set; }
        public string Filter { get; set; }
        public long AcquisitionDate { get; set; }
        public string Timezone { get; set; }
        public int[] ToothNumbers { get; set; }
        public string AcquisitionDeviceAttributes { get; set; }
        public string ImagePath { get; set; }
        public int ImageWidth { get; set; }
        public int ImageHeight { get; set; }
        public string ImageHash { get; set; }
        public string ThumbnailPath { get; set; }
        public int ThumbnailWidth { get; set; }
        public int ThumbnailHeight { get; set; }
        public int? TemplateIndex { get; set; }
        public bool IsGrayscale { get; set; }
        public bool IsFlipped { get; set; }
        public bool IsMirrored { get; set; }
        public short AdditionalRotation { get; set; }
        public bool IsInverted { get; set; }
        public double Gamma { get; set; }
        public int Contrast { get; set; }
        public short BlackLevel { get; set; }
        public short WhiteLevel { get; set; }
        public string Annotations { get; set; }
        public string CalibrationLine { get; set; }
        public double? CalibrationValue { get; set; }
        public double? CalibratedPixelSize { get; set; }
        public string Measurements { get; set; }
        public bool IsHidden { get; set; }
        public bool IsDeleted { get; set; }
        /// <summary>
        /// ImageSrc and ThumbnailSrc are separate from ImagePath and ThumbnailPath and start null.
        /// </summary>
        public string ImageSrc { get; set; }
        public string ThumbnailSrc { get; set; }
        public int? CustomFilterLevel { get; set; }
    }
}
