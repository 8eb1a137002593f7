/*
 * Holds one set of image filter options: an orientation name plus five optional filters, each with
 * an on/off flag and numeric parameters whose defaults sit in the field initializers. The Key
 * constants give string names matching each field, and SectionSuffix is "Filter"; nothing in this
 * class reads them. ToStatusString builds a one-line human-readable summary. Equals and
 * GetHashCode give value equality over every field, so two separately built instances with
 * identical settings compare equal and hash alike.
 */
using System;

namespace Agent.Common
{
    public sealed class FilterSettings
    {
        public const string SectionSuffix = "Filter";
        public const string RotateFlipTypeKey = "RotateFlipType";
        public const string GammaKey = "ApplyGamma";
        public const string GammaAmountKey = "GammaAmount";
        public const string PreMedianKey = "ApplyPreMedian";
        public const string PreMedianRadiusKey = "PreMedianRadius";
        public const string UnsharpMaskKey = "ApplyUnsharpMask";
        public const string UnsharpMaskRadiusKey = "UnsharpMaskRadius";
        public const string UnsharpMaskAmountKey = "UnsharpMaskAmount";
        public const string GuidedMaskKey = "ApplyGuidedMask";
        public const string GuidedMaskRadiusKey = "GuidedMaskRadius";
        public const string GuidedMaskAmountKey = "GuidedMaskAmount";
        public const string GuidedMaskEpsilonKey = "GuidedMaskEpsilon";
        public const string PostMedianKey = "ApplyPostMedian";
        public const string PostMedianRadiusKey = "PostMedianRadius";

        /// <summary>
        /// Stored as the name of a rotate/flip combination. Only the eight names in the
        /// ToStatusString switch produce text there; any other string is kept but adds nothing to
        /// the summary.
        /// </summary>
        public string RotateFlipType = "RotateNoneFlipNone";
        public bool ApplyGamma = false;
        public int GammaAmount = 100;
        public bool ApplyPreMedian = false;
        public int PreMedianRadius = 3;
        public bool ApplyUnsharpMask = false;
        public int UnsharpMaskRadius = 15;
        public int UnsharpMaskAmount = 20;
        public bool ApplyGuidedMask = false;
        public int GuidedMaskRadius = 7;
        public int GuidedMaskAmount = 40;
        public int GuidedMaskEpsilon = 300;
        public bool ApplyPostMedian = false;
        public int PostMedianRadius = 3;

        public string ToStatusString()
        {
            var str = string.Empty;
            // Every case appends a trailing space, and so does each filter segment. The final Trim
            // removes the last one. Example: Rotate90FlipNone with gamma on at 100 gives "Rotate
            // 90 Gamma: 100".
            switch (RotateFlipType)
            {
                case "RotateNoneFlipNone":
                    str += "No Rotation ";
                    break;
                case "Rotate90FlipNone":
                    str += "Rotate 90 ";
                    break;
                case "Rotate180FlipNone":
                    str += "Rotate 180 ";
                    break;
                case "Rotate270FlipNone":
                    str += "Rotate 270 ";
                    break;
                case "RotateNoneFlipX":
                    str += "Mirror ";
                    break;
                case "Rotate90FlipX":
                    str += "Rotate 90 + Mirror ";
                    break;
                case "RotateNoneFlipY":
                    str += "Flip ";
                    break;
                case "Rotate90FlipY":
                    str += "Rotate 90 + Flip ";
                    break;
            }

            if (ApplyGamma)
                str += $"Gamma: {GammaAmount} ";

            if (ApplyPreMedian)
                str += $"Pre Smooth: {PreMedianRadius} ";

            if (ApplyUnsharpMask)
                str += $"Sharp Classic: {UnsharpMaskRadius}, {UnsharpMaskAmount} ";

            if (ApplyGuidedMask)
                str += $"Sharp Modern: {GuidedMaskRadius}, {GuidedMaskAmount}, {GuidedMaskEpsilon} ";

            if (ApplyPostMedian)
                str += $"Post Smooth: {PostMedianRadius} ";

            // Reached only when the orientation name is unmatched and every filter is off. With
            // the default orientation, the result is "No Rotation" instead.
            if (string.IsNullOrWhiteSpace(str))
                str = "No filtering applied.";

            return str.Trim();
        }

        public override bool Equals(object obj)
        {
            if (!(obj is FilterSettings filterSettings))
                return false;

            // Parameters are compared even when their filter is off. Two settings that both
            // disable gamma but differ in GammaAmount are therefore not equal.
            return RotateFlipType == filterSettings.RotateFlipType &&
                   ApplyGamma == filterSettings.ApplyGamma &&
                   GammaAmount == filterSettings.GammaAmount &&
                   ApplyPreMedian == filterSettings.ApplyPreMedian &&
                   PreMedianRadius == filterSettings.PreMedianRadius &&
                   ApplyUnsharpMask == filterSettings.ApplyUnsharpMask &&
                   UnsharpMaskRadius == filterSettings.UnsharpMaskRadius &&
                   UnsharpMaskAmount == filterSettings.UnsharpMaskAmount &&
                   ApplyGuidedMask == filterSettings.ApplyGuidedMask &&
                   GuidedMaskRadius == filterSettings.GuidedMaskRadius &&
                   GuidedMaskAmount == filterSettings.GuidedMaskAmount &&
                   GuidedMaskEpsilon == filterSettings.GuidedMaskEpsilon &&
                   ApplyPostMedian == filterSettings.ApplyPostMedian &&
                   PostMedianRadius == filterSettings.PostMedianRadius;
        }

        public override int GetHashCode()
        {
            // Fields are hashed per filter group and then combined, covering exactly the fields
            // Equals compares, so equal objects hash alike. HashCode.Combine and string hashing
            // are seeded per process, so these values differ between runs and should not be
            // stored.
            var hash1 = RotateFlipType.GetHashCode();
            var hash2 = HashCode.Combine(ApplyGamma, GammaAmount);
            var hash3 = HashCode.Combine(ApplyPreMedian, PreMedianRadius);
            var hash4 = HashCode.Combine(ApplyUnsharpMask, UnsharpMaskRadius, UnsharpMaskAmount);
            var hash5 = HashCode.Combine(ApplyGuidedMask, GuidedMaskRadius, GuidedMaskAmount, GuidedMaskEpsilon);
            var hash6 = HashCode.Combine(ApplyPostMedian, PostMedianRadius);

            return HashCode.Combine(hash1, hash2, hash3, hash4, hash5, hash6);
        }
    }
}
