using System;

namespace ImageUtility
{
    /// <summary>
    /// The values follow the order of System.Drawing's first eight RotateFlipType members, with two
    /// of its numeric aliases.
    /// </summary>
    public enum RotateFlipType
    {
        RotateNoneFlipNone,
        Rotate90FlipNone,
        Rotate180FlipNone,
        Rotate270FlipNone,
        RotateNoneFlipX,
        Rotate90FlipX,
        RotateNoneFlipY,
        Rotate90FlipY,
        Rotate180FlipX = RotateNoneFlipY,
        Rotate270FlipX = Rotate90FlipY
    }

    public static class Extensions
    {
        /// <summary>
        /// Get a user-friendly version of this enum value (to be used for display purposes)
        /// </summary>
        /// <param name="rotateFlipType">The enum value for which the display text is being retrieved</param>
        /// <returns>A user-friendly version of the enum value name</returns>
        public static string ToDisplayText(this RotateFlipType rotateFlipType)
        {
            switch (rotateFlipType)
            {
                case RotateFlipType.RotateNoneFlipNone:
                    return "No Rotation";
                case RotateFlipType.Rotate90FlipNone:
                    return "Rotate 90";
                case RotateFlipType.Rotate180FlipNone:
                    return "Rotate 180";
                case RotateFlipType.Rotate270FlipNone:
                    return "Rotate 270";
                case RotateFlipType.RotateNoneFlipX:
                    return "Mirror";
                case RotateFlipType.Rotate90FlipX:
                    return "Rotate 90 + Mirror";
                case RotateFlipType.RotateNoneFlipY:
                    return "Flip";
                case RotateFlipType.Rotate90FlipY:
                    return "Rotate 90 + Flip";
                default:
                    // Undefined numeric casts of the enum throw instead of returning text.
                    throw new ArgumentOutOfRangeException(nameof(rotateFlipType), rotateFlipType, null);
            }
        }

        public static RotateFlipType ToRotateFlipType(this string @string)
        {
            // TryParse also accepts numeric strings and ignores nothing else. Unparsable or null
            // text falls back to no rotation.
            if (!Enum.TryParse(@string, out RotateFlipType rotateFlipType))
                return RotateFlipType.RotateNoneFlipNone;

            return rotateFlipType;
        }
    }
}
