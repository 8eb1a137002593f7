namespace ImageUtility {
    /// <summary>
    /// Various sanitization settings that can be applied.
    /// </summary>
    public sealed class SanitizeSettings {
        /// <summary>
        /// Enforces JPEG-to-JPEG conversion. This can be faster than converting JPEG-to-PNG-to-JPEG. However, it is identical to specifying
        /// IJG 90% (100% is not supported)..
        /// </summary>
        public bool ForceJpeg;

        /// <summary>
        /// Rotate, gamma and unsharp parameters only apply to photos. Set this to RotateFlipType.RotateNoneFlipNone if im not exepecting to encounter any photos.
        /// </summary>
        public RotateFlipType RotateFlipType;

        /// <summary>
        /// Apply gamma correction preventing overexposure. This only applies to photos.
        /// </summary>
        public bool ApplyGamma;

        /// <summary>
        /// Apply median blurring on the Y plane before sharpening the image.
        /// </summary>
        public bool ApplyPreMedian;

        /// <summary>
        /// Apply unsharp masking on the Y plane to sharpen the image.
        /// </summary>
        public bool ApplyUnsharpMask;

        /// <summary>
        /// Apply guided masking on the Y plane to sharpen the image.
        /// </summary>
        public bool ApplyGuidedMask;

        /// <summary>
        /// Apply median blurring on the Y plane, in order to remove artefacts added by sharpening.
        /// </summary>
        public bool ApplyPostMedian;

        /// <summary>
        /// Create a grayscale image.
        /// </summary>
        public bool CreateGrayscale = true;

        /// <summary>
        /// Set the JPEG quality for the grayscale image.
        /// </summary>
        public int GrayscaleJpegQuality = 96;

        /// <summary>
        /// Target exposure. This should be set to 100 or greater. More exposure can be set to reduce noise in a backlight compensated image.
        /// </summary>
        public int GammaAmount = 100;

        /// <summary>
        /// Radius of median pre-blur kernel.
        /// </summary>
        public int PreMedianRadius = 3;

        /// <summary>
        /// Radius of unsharp blur kernel.
        /// </summary>
        public int UnsharpMaskRadius = 15;

        /// <summary>
        /// Amount of sharpening to apply in percentages, e.g. 50% is half the way.
        /// </summary>
        public int UnsharpMaskAmount = 20;

        /// <summary>
        /// Radius of guided blur kernel.
        /// </summary>
        public int GuidedMaskRadius = 15;

        /// <summary>
        /// Amount of sharpening to apply in percentages, e.g. 50% is half the way.
        /// </summary>
        public int GuidedMaskAmount = 20;

        /// <summary>
        /// The level of blur filtering.
        /// </summary>
        public int GuidedMaskEpsilon = 26;

        /// <summary>
        /// Radius of median post-blur kernel.
        /// </summary>
        public int PostMedianRadius = 3;
    }
}
