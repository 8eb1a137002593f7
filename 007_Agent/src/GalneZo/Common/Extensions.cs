using System;
using System.Data;
using System.Globalization;
using System.Linq;

namespace GalneZo.Common
{
    using DataAccess;

    /// <summary>
    /// Various extension methods that help keep code more expressive / readable
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Determine if two values are within a certain tolerance from each other
        /// Normally used to compare floats/doubles
        /// </summary>
        /// <param name="double1"></param>
        /// <param name="double2"></param>
        /// <param name="precision"></param>
        public static bool AlmostEquals(this double double1, double double2, double precision)
        {
            // The bound is inclusive, so a difference exactly equal to precision counts as equal;
            // a negative precision makes every comparison false.
            return (Math.Abs(double1 - double2) <= precision);
        }

        /// <summary>
        /// Create an epoch (milliseconds) representation of a DateTime to preserve usage with CE web app
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static long ToEpochMilliseconds(this DateTime dateTime)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The epoch is UTC but the input's Kind is not checked, so a Local or Unspecified
            // value is measured as if it were UTC; call ForceUtc first if the Kind may vary. The
            // cast truncates toward zero, so 1.9 ms becomes 1 and dates before 1970 give negative
            // values.
            return (long)dateTime.Subtract(epoch).TotalMilliseconds;
        }

        /// <summary>
        /// Create an epoch (milliseconds) representation of a DateTime? to preserve usage with CE web app
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static long? ToEpochMilliseconds(this DateTime? dateTime)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Null passes through as null; otherwise this matches the non-nullable overload,
            // including truncation and ignoring Kind.
            return dateTime == null ? (long?)null : (long)dateTime.Value.Subtract(epoch).TotalMilliseconds;
        }

        /// <summary>
        /// Create a DateTime from an epoch (milliseconds) to preserve formation from CE web app
        /// </summary>
        /// <param name="milliseconds"></param>
        /// <returns></returns>
        public static DateTime ToDateTimeFromEpochMilliseconds(this long milliseconds)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The result is always Kind Utc. For example, 86400000 gives 1970-01-02 00:00 UTC.
            // AddMilliseconds throws if the result falls outside the DateTime range.
            return epoch.AddMilliseconds(milliseconds);
        }

        /// <summary>
        /// Create a DateTime? from an epoch (milliseconds) to preserve formation from CE web app
        /// </summary>
        /// <param name="milliseconds"></param>
        /// <returns></returns>
        public static DateTime? ToDateTimeFromEpochMilliseconds(this long? milliseconds)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Null maps to null, so a missing timestamp stays missing instead of becoming the
            // epoch.
            return milliseconds == null ? (DateTime?)null : epoch.AddMilliseconds(milliseconds.Value);
        }

        /// <summary>
        /// Ensure that a DateTime is Utc based
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static DateTime ForceUtc(this DateTime dateTime)
        {
            // Unspecified is relabelled as UTC without shifting the clock value, while Local is
            // converted and so its clock value moves by the machine's offset.
            return dateTime.Kind switch
            {
                DateTimeKind.Unspecified => DateTime.SpecifyKind(dateTime, DateTimeKind.Utc),
                DateTimeKind.Local => dateTime.ToUniversalTime(),
                _ => dateTime
            };
        }

        /// <summary>
        /// Convert a content type into an equivalent format
        /// </summary>
        /// <param name="contentType"></param>
        public static Format FromContentTypeToFormat(this string contentType)
        {
            // Matching is exact and case-sensitive, so "image/PNG" or a value with parameters such
            // as "; charset" throws. STL is carried as "application/sla", and the same string is
            // used in all the mappings below.
            return contentType switch
            {
                "image/png" => Format.Png,
                "image/jpeg" => Format.Jpeg,
                "application/ply" => Format.Ply,
                "application/sla" => Format.Stl,
                "application/dicom" => Format.Dcm,
                "application/zip" => Format.Zip,
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        /// <summary>
        /// Convert a content type into an equivalent file extension
        /// </summary>
        /// <param name="contentType"></param>
        public static string FromContentTypeToExtension(this string contentType)
        {
            // The extensions carry a leading dot, and JPEG maps to ".jpg" only. These pairs must
            // stay in step with FromExtensionToContentType so that a round trip returns the same
            // value.
            return contentType switch
            {
                "image/png" => ".png",
                "image/jpeg" => ".jpg",
                "application/ply" => ".ply",
                "application/sla" => ".stl",
                "application/dicom" => ".dcm",
                "application/zip" => ".zip",
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        /// <summary>
        /// Convert a format into an equivalent content type
        /// </summary>
        /// <param name="format"></param>
        public static string FromFormatToContentType(this Format format)
        {
            return format switch
            {
                Format.Png => "image/png",
                Format.Jpeg => "image/jpeg",
                Format.Ply => "application/ply",
                Format.Stl => "application/sla",
                Format.Dcm => "application/dicom",
                Format.Zip => "application/zip",
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        /// <summary>
        /// Convert a format into an equivalent content type
        /// </summary>
        /// <param name="format"></param>
        public static string FromFormatToContentType(this string format)
        {
            // The names must match the Format member names exactly, case included, such as "Png";
            // anything else throws.
            return format switch
            {
                "Png" => "image/png",
                "Jpeg" => "image/jpeg",
                "Ply" => "application/ply",
                "Stl" => "application/sla",
                "Dcm" => "application/dicom",
                "Zip" => "application/zip",
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        /// <summary>
        /// Convert a file extension into an equivalent content type
        /// </summary>
        /// <param name="extension"></param>
        public static string FromExtensionToContentType(this string extension)
        {
            // Only lower-case extensions with a leading dot match, so ".JPG" or ".jpeg" throws.
            return extension switch
            {
                ".png" => "image/png",
                ".jpg" => "image/jpeg",
                ".ply" => "application/ply",
                ".stl" => "application/sla",
                ".dcm" => "application/dicom",
                ".zip" => "application/zip",
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        /// <summary>
        /// Convert int array string into an inted array
        /// </summary>
        /// <param name="arrayString">Comma delimited int array converted into a string</param>
        public static int[] FromStringToIntArray(this string arrayString)
        {
            // Null or empty input gives an empty array instead of throwing.
            if (string.IsNullOrEmpty(arrayString))
            {
                return Array.Empty<int>();
            }
            // Empty entries are dropped, so "1,,2" gives [1,2]. Whitespace is not trimmed, but
            // int.Parse accepts leading and trailing spaces. A non-numeric entry or one outside
            // the int range throws.
            string[] parts = arrayString.Split(new []{','}, StringSplitOptions.RemoveEmptyEntries);
            int[] values = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                values[i] = int.Parse(parts[i], CultureInfo.InvariantCulture);
            }
            return values;
        }

        /// <summary>
        /// Convert an int array into a comma delimited string
        /// </summary>
        /// <param name="intArray"></param>
        public static string FromIntArrayToString(this int[] intArray)
        {
            // Null input throws here. An empty array gives an empty string, which
            // FromStringToIntArray turns back into an empty array.
            string[] array = new string[intArray.Length];
            for (int i = 0; i < intArray.Length; i++)
            {
                array[i] = intArray[i].ToString(CultureInfo.InvariantCulture);
            }
            return string.Join(",", array);
        }

        /// <summary>
        /// Gets the column's data with a guaranteed type
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dataRow">The source DataRow</param>
        /// <param name="columnName">The name of the column you wish to get the data from</param>
        /// <returns></returns>
        public static T GetColumnData<T>(this DataRow dataRow, string columnName)
        {
            // The cast unboxes directly, so T must be the column's exact stored type. DBNull, or
            // int versus long, throws InvalidCastException.
            return (T)dataRow[columnName];
        }

        /// <summary>
        /// Gets the column's data with a guaranteed type and a specific value if the db value is null 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dataRow">The source DataRow</param>
        /// <param name="columnName">The name of the column you wish to get the data from</param>
        /// <param name="valueIfDbNull">The value you wish to use if the db value is null</param>
        /// <returns></returns>
        public static T GetColumnData<T>(this DataRow dataRow, string columnName, T valueIfDbNull)
        {
            // Only DBNull is replaced by the fallback; a non-null value of a different type still
            // fails the cast.
            return dataRow[columnName] == DBNull.Value ? valueIfDbNull : (T)dataRow[columnName];
        }
    }
}
