/*
 * Converts tooth identifiers between FDI two-digit numbers, Universal numbers and letters, and
 * Palmer strings, and derives image laterality and a bounding box from sets of FDI teeth. The FDI
 * arrays are ordered so that an index plus one is a Universal number, which lets UniversalToFdi
 * index straight in and FdiToUniversal search by position. The two dictionaries are keyed by FDI
 * number and supply display strings. The laterality and coordinate helpers read the FDI tens digit
 * as the quadrant and the ones digit as the position counted from the midline.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace GalneZo.Common
{
    public static class ToothUtility
    {
        /// <summary>
        /// Ordered as Universal 1 to 32, so index i holds the FDI number for Universal i + 1; index
        /// 0 is 18, Universal 1.
        /// </summary>
        public static readonly int[] FdiPermanents = {18, 17, 16, 15, 14, 13, 12, 11, 21, 22, 23, 24, 25, 26, 27, 28, 38, 37, 36, 35, 34, 33, 32, 31, 41, 42, 43, 44, 45, 46, 47, 48};
        /// <summary>
        /// Ordered as the Universal letters A to T, so index 0 is 55 (A); the single-argument
        /// UniversalToFdi reaches it for Universal values 33 to 52.
        /// </summary>
        public static readonly int[] FdiPrimaries = {55, 54, 53, 52, 51, 61, 62, 63, 64, 65, 75, 74, 73, 72, 71, 81, 82, 83, 84, 85};
        /// <summary>
        /// A 32-slot layout where primary teeth fill the slots of the permanent teeth at the same
        /// place, while slots without a primary counterpart keep permanent molars; index 3 holds 55
        /// where FdiPermanents has 15.
        /// </summary>
        public static readonly int[] FdiPrimariesPadded = {18, 17, 16, 55, 54, 53, 52, 51, 61, 62, 63, 64, 65, 26, 27, 28, 38, 37, 36, 75, 74, 73, 72, 71, 81, 82, 83, 84, 85, 46, 47, 48};
        /// <summary>
        /// Keyed by FDI number, giving the Universal number or letter; GetToothString throws for
        /// any FDI number not listed.
        /// </summary>
        public static readonly Dictionary<int, string> UsaToothStrings = new Dictionary<int, string>
        {
            // https://en.wikipedia.org/wiki/Universal_numbering_system
            // both jaws, ADA #1-32
            { 18, "1" }, { 17, "2" }, { 16, "3" }, { 15, "4" }, { 14, "5" }, { 13, "6" }, { 12, "7" }, { 11, "8" },
            { 21, "9" }, { 22, "10" }, { 23, "11" }, { 24, "12" }, { 25, "13" }, { 26, "14" }, { 27, "15" }, { 28, "16" },
            { 38, "17" }, { 37, "18" }, { 36, "19" }, { 35, "20" }, { 34, "21" }, { 33, "22" }, { 32, "23" }, { 31, "24" },
            { 41, "25" }, { 42, "26" }, { 43, "27" }, { 44, "28" }, { 45, "29" }, { 46, "30" }, { 47, "31" }, { 48, "32" },

            // https://www.stomatologyupdates.com/pediatric-dentistry/primary-teeth-universal-numbering-system/
            // both jaws primary teeth, ADA #A-T
            { 55, "A" }, { 54, "B" }, { 53, "C" }, { 52, "D" }, { 51, "E" },
            { 61, "F" }, { 62, "G" }, { 63, "H" }, { 64, "I" }, { 65, "J" },
            { 75, "K" }, { 74, "L" }, { 73, "M" }, { 72, "N" }, { 71, "O" },
            { 81, "P" }, { 82, "Q" }, { 83, "R" }, { 84, "S" }, { 85, "T" },
        };

        /// <summary>
        /// Keyed by FDI number like UsaToothStrings, giving a jaw and side prefix followed by a
        /// digit for permanent teeth or a letter for primary teeth.
        /// </summary>
        public static readonly Dictionary<int, string> PalmerToothStrings = new Dictionary<int, string>
        {
            // both jaws, ADA #1-32
            { 18, "UR8" }, { 17, "UR7" }, { 16, "UR6" }, { 15, "UR5" }, { 14, "UR4" }, { 13, "UR3" }, { 12, "UR2" }, { 11, "UR1" },
            { 21, "UL1" }, { 22, "UL2" }, { 23, "UL3" }, { 24, "UL4" }, { 25, "UL5" }, { 26, "UL6" }, { 27, "UL7" }, { 28, "UL8" },
            { 38, "LL8" }, { 37, "LL7" }, { 36, "LL6" }, { 35, "LL5" }, { 34, "LL4" }, { 33, "LL3" }, { 32, "LL2" }, { 31, "LL1" },
            { 41, "LR1" }, { 42, "LR2" }, { 43, "LR3" }, { 44, "LR4" }, { 45, "LR5" }, { 46, "LR6" }, { 47, "LR7" }, { 48, "LR8" },

            // both jaws primary teeth, ADA #A-T
            { 55, "URE" }, { 54, "URD" }, { 53, "URC" }, { 52, "URB" }, { 51, "URA" },
            { 61, "ULA" }, { 62, "ULB" }, { 63, "ULC" }, { 64, "ULD" }, { 65, "ULE" },
            { 75, "LLE" }, { 74, "LLD" }, { 73, "LLC" }, { 72, "LLB" }, { 71, "LLA" },
            { 81, "LRA" }, { 82, "LRB" }, { 83, "LRC" }, { 84, "LRD" }, { 85, "LRE" },
        };

        /// <summary>
        /// universal must be 1 to 32 in both cases, or the array index throws
        /// IndexOutOfRangeException; example: 4 gives 15 when permanent and 55 when not.
        /// </summary>
        public static int UniversalToFdi(int universal, bool permanent)
        {
            return !permanent
                ? FdiPrimariesPadded[universal - 1]
                : FdiPermanents[universal - 1];
        }

        /// <summary>
        /// Works on one 1 to 52 range: 1 to 32 are permanent teeth and 33 to 52 index FdiPrimaries,
        /// so 33 gives 55 and 52 gives 85.
        /// </summary>
        public static int UniversalToFdi(int universal)
        {
            return universal > 32 ? FdiPrimaries[universal - 33] : FdiPermanents[universal - 1];
        }

        /// <summary>
        /// FDI numbers below 50 are searched among permanents, others in the padded layout, so 16
        /// gives 3 and 55 gives 4; a number not found returns -1.
        /// </summary>
        public static int FdiToUniversal(int fdi)
        {
            int universal = Array.IndexOf(fdi < 50 ? FdiPermanents : FdiPrimariesPadded, fdi);
            if (universal != -1)
            {
                universal += 1;
            }
            return universal;
        }

        public static int UsaToFdi(string toothString)
        {
            // A linear search by value; with no match FirstOrDefault yields the default pair, key
            // 0 with a null value.
            var result = UsaToothStrings.FirstOrDefault(entry => entry.Value == toothString);
            // Matching the default pair is how a missing string is detected, e.g. "A" returns 55
            // while "Z" throws.
            if (result.Equals(default(KeyValuePair<int, string>)))
            {
                throw new ArgumentOutOfRangeException();
            }
            return result.Key;
        }

        public enum ToothNotation { FDI, Universal, Palmer }

        /// <summary>
        /// FDI formats any integer; Universal and Palmer throw KeyNotFoundException for an FDI
        /// number missing from their dictionary.
        /// </summary>
        public static string GetToothString(int fdi, ToothNotation toothNotation)
        {
            return toothNotation switch
            {
                ToothNotation.FDI => fdi.ToString(CultureInfo.InvariantCulture),
                ToothNotation.Universal => UsaToothStrings[fdi],
                ToothNotation.Palmer => PalmerToothStrings[fdi],
                _ => throw new ArgumentOutOfRangeException(nameof(toothNotation), toothNotation, null)
            };
        }

        /// <summary>
        /// Accepts only the exact, case-sensitive codes below; "fdi" or an empty string throws.
        /// </summary>
        public static string GetToothString(int fdi, string toothNotation)
        {
            switch (toothNotation)
            {
                case "FDI": return GetToothString(fdi, ToothNotation.FDI);
                case "UNI": return GetToothString(fdi, ToothNotation.Universal);
                case "PAL": return GetToothString(fdi, ToothNotation.Palmer);
                default: throw new Exception("Invalid tooth notation: " + toothNotation);
            }
        }
        /// <summary>
        /// Keeps order and duplicates and drops anything not a listed FDI tooth; a null array
        /// throws ArgumentNullException from Where.
        /// </summary>
        public static int[] SanitizeToothNumbers(int[] toothNumbers)
        {
            return toothNumbers
                .Where(n => FdiPermanents.Contains(n) || FdiPrimaries.Contains(n))
                .ToArray();
        }

        /// <summary>
        /// Uses the tens digit as the quadrant: 36 has digit 3 and gives "L", 14 gives "R", and 91
        /// gives an empty string.
        /// </summary>
        public static string FdiToothLaterality(int fdi)
        {
            switch (fdi / 10)
            {
                case 1:
                case 4:
                case 5:
                case 8:
                    return "R";

                case 2:
                case 3:
                case 6:
                case 7:
                    return "L";
            }

            return string.Empty;
        }

        public static string ImageLateralityFromFdiTeeth(int[] toothNumbers)
        {
            // A null array counts as no teeth, so the result is an empty string.
            int[] validTeethNumbers = SanitizeToothNumbers(toothNumbers ?? Array.Empty<int>());
            if (validTeethNumbers.Length == 0)
            {
                return string.Empty;
            }

            bool hasRight = false;
            bool hasLeft = false;
            foreach (int value in validTeethNumbers)
            {
                switch (FdiToothLaterality(value))
                {
                    case "R":
                        hasRight = true;
                        break;
                    case "L":
                        hasLeft = true;
                        break;
                    default:
                        return string.Empty;
                }
            }

            // Example: {11, 21} gives "B", {14, 45} gives "R".
            if (hasRight && hasLeft) return "B";
            if (hasRight) return "R";
            if (hasLeft) return "L";
            return string.Empty;
        }

        /// <summary>
        /// Parses a comma-separated list; NumberStyles.Integer allows spaces around entries, so
        /// "11, 21" gives "B", while any entry that is not an integer makes the whole result empty.
        /// </summary>
        public static string ImageLateralityFromToothNumbersString(string toothNumbers)
        {
            if (string.IsNullOrWhiteSpace(toothNumbers))
            {
                return string.Empty;
            }

            string[] stringValues = toothNumbers.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            int[] fdiTeeth = new int[stringValues.Length];
            for (int i = 0; i < stringValues.Length; i++)
            {
                if (!int.TryParse(stringValues[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out fdiTeeth[i]))
                {
                    return string.Empty;
                }
            }

            return ImageLateralityFromFdiTeeth(fdiTeeth);
        }

        /// <summary>
        /// Finds the teeth at the top-left and bottom-right of the grid from FdiToCoordinate. Teeth
        /// with no coordinate are skipped, and an empty array leaves all four outputs null;
        /// toothNumbers must not be null.
        /// </summary>
        public static void TeethToCoordinates(int[] toothNumbers, out Point? topLeftCoordinate, out Point? bottomRightCoordinate, out int? topLeftTooth, out int? bottomRightTooth)
        {
            topLeftCoordinate = null;
            bottomRightCoordinate = null;
            topLeftTooth = null;
            bottomRightTooth = null;

            foreach (int tooth in toothNumbers)
            {
                // Convert to a coordinate
                var coordinate = FdiToCoordinate(tooth);
                if (coordinate != null)
                {
                    // Is this top-left?
                    if (topLeftCoordinate == null || coordinate.Value.X <= topLeftCoordinate.Value.X && coordinate.Value.Y <= topLeftCoordinate.Value.Y)
                    {
                        topLeftCoordinate = coordinate.Value;
                        topLeftTooth = tooth;
                    }

                    // Is this bottom-right?
                    if (bottomRightCoordinate != null)
                    {
                        if (coordinate.Value.X < bottomRightCoordinate.Value.X)
                            continue;
                        if (coordinate.Value.Y < bottomRightCoordinate.Value.Y)
                            continue;
                    }
                    bottomRightCoordinate = coordinate.Value;
                    bottomRightTooth = tooth;
                }
            }
        }

        /// <summary>
        /// X is the ones digit, negative for quadrants 1, 4, 5 and 8 and positive for 2, 3, 6 and
        /// 7; Y is -1 for quadrants 1, 2, 5 and 6 and 1 for 3, 4, 7 and 8, so 23 maps to (3,-1).
        /// </summary>
        private static Point? FdiToCoordinate(int tooth)
        {
            int sextant = tooth / 10;
            int position = tooth % 10;
            // A ones digit of 0 or 9 has no position, so 10 or 19 give null.
            if (position < 1 || position > 8)
                return null;

            switch (sextant)
            {
                case 1:
                case 5:
                    return new Point(-position, -1);
                case 2:
                case 6:
                    return new Point(position, -1);
                case 3:
                case 7:
                    return new Point(position, 1);
                case 4:
                case 8:
                    return new Point(-position, 1);
                default:
                    return null;
            }
        }
    }
}
