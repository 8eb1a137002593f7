using System;
using System.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace ImageUtility
{
    /// <summary>
    /// Automatic exposure calculator
    /// Provides methods to apply exposure adjustments
    /// Based on an Adaptive Equalization algorithm published in the August 2014 Chinese Optics Letters
    /// </summary>
    public static class AutoExposure
    {
        /// <summary>
        /// Intensities, histogram indexes and lookup table indexes all live in 0..65535, so every
        /// ushort pixel value is a valid index.
        /// </summary>
        private const int MaxPixelIntensity = 65535; // maximum intensity for unsigned 16bit integer (2^16-1)
        private const int NumPixelIntensities = 65536; // number of pixel intensities (possible values) for unsigned 16bit integer (2^16)
        /// <summary>
        /// Mask pixels equal to 255 are excluded from analysis and adjustment; any other value
        /// counts as active anatomy.
        /// </summary>
        private const int MaskInactiveValue = 255; // inactive area in image mask
        private const double EqPercent = 0.005; // original image percentile threshold for EQ value
        private const double AnatomySearchWindowDivisor = 32.0; // window for searching anatomy in histogram is EQ value divided by this number
        private const double AdjustmentOffsetPercent = 1.0 / 3.0; // offset is this percentage of distance between anatomy center and reference
        /// <summary>
        /// 49151.25 is 0.75 * 65535, the level the anatomy center is pushed toward.
        /// </summary>
        private const double AdjustmentBaseIntensity = 49151.25; // baseline intensity is this threshold (3/4 of 2^16)
        private const double AdjustmentPercent = 0.25; // adjustment values are this percentage of their parts summed

        /// <summary>
        /// Calculates the exposure adjustment for a given image and applies it
        /// </summary>
        /// <param name="image">The image for which exposure should be adusted</param>
        /// <param name="mask">Mask distinguishing between active and inactive image area</param>
        /// <param name="width">Width of the iamge in pixels</param>
        /// <param name="height">Height of the image in pixels</param>
        /// <param name="fillInactiveArea">Whether to set inactive area of the image to white</param>
        /// <returns>True if exposure adjustment could be applied, false otherwise</returns>
        public static unsafe bool Apply(IntPtr image, Image<L8> mask, int width, int height, bool fillInactiveArea = false)
        {
            // The mask must have exactly width * height pixels so that mask[i] lines up with
            // image[i].
            var maskBuffer = new byte[width * height];
            mask.CopyPixelDataTo(maskBuffer);

            // The caller must own a buffer of at least width * height ushorts at this address; it
            // is modified in place.
            var imagePointer = (ushort*)image;
            return Apply(imagePointer, maskBuffer, width, height, fillInactiveArea);
        }

        private static unsafe bool Apply(ushort* image, byte[] mask, int width, int height, bool fillInactiveArea)
        {
            //Image size in pixels
            var totalPixels = width * height;

            //Initialize histogram and start EQ analysis
            var histogram = new int[NumPixelIntensities];
            // Only pixels outside the inactive mask area feed the histogram, so a border of
            // padding never shifts the EQ value.
            var activePixels = PopulateHistogram(image, mask, totalPixels, histogram);

            if (activePixels == 0)
            {
                // With no active pixels there is nothing to measure, and the image is left
                // untouched.
                return false;
            }

            var eqValue = CalculateEqValue(activePixels, histogram);

            if (eqValue == 0)
            {
                // An EQ value of 0 would make the first lookup line and the normalization divide
                // by zero, so the image is left as is.
                return false;
            }

            //Start anatomy analysis
            var anatomyBoundary = CalculateAnatomyBoundary(eqValue, histogram);

            //Create basic equalization LUT
            var lookupTable = CreateEqLookupTable(eqValue);

            // CalculateAnatomyBoundary returns eqValue unchanged when no falling edge is found,
            // which means no anatomy peak was located.
            if (anatomyBoundary != eqValue)
            {
                //Anatomy was found, update LUT
                var anatomyCenterValue = CalculateAnatomyCenterValue(anatomyBoundary, histogram);
                var adjustmentPoint = CalculateAdjustmentPoint(anatomyCenterValue, eqValue);

                // Point.Empty means the anatomy center is already at or above mid-range and needs
                // no boost.
                if (adjustmentPoint != Point.Empty)
                {
                    //Create and apply anatomy adjustment lookup table
                    var anatomyLookupTable = CreateAdjustmentLookupTable(adjustmentPoint);

                    // This composes the two tables so that each pixel takes a single lookup. Index
                    // 65535 is not remapped and keeps its EQ value of 65535.
                    for (var i = 0; i < MaxPixelIntensity; i++)
                    {
                        lookupTable[i] = anatomyLookupTable[lookupTable[i]];
                    }
                }
            }

            //Loop through and adjust pixel values
            if (fillInactiveArea)
            {
                for (var i = 0; i < totalPixels; i++)
                {
                    // Inactive pixels are forced to full white. Active pixels take the combined
                    // table.
                    image[i] = mask[i] == MaskInactiveValue ? (ushort)MaxPixelIntensity : lookupTable[image[i]];
                }
            }
            else
            {
                for (var i = 0; i < totalPixels; i++)
                {
                    // Inactive pixels keep their raw value when no fill is requested.
                    if (mask[i] != MaskInactiveValue)
                    {
                        image[i] = lookupTable[image[i]];
                    }
                }
            }

            return true;
        }

        private static unsafe int PopulateHistogram(ushort* image, byte[] mask, int totalPixels, int[] histogram)
        {
            var activePixels = 0;

            for (var i = 0; i < totalPixels; i++)
            {
                if (mask[i] == MaskInactiveValue)
                {
                    continue;
                }

                histogram[image[i]]++;
                activePixels++;
            }

            return activePixels;
        }

        private static int CalculateEqValue(int activePixels, int[] histogram)
        {
            //Calculate EQ value
            var eqValue = MaxPixelIntensity;
            // The threshold is 0.5% of active pixels. For example, 1,000,000 active pixels give a
            // threshold of 5000.
            var pixelThreshold = (int)Math.Round(activePixels * EqPercent);

            // This walks down from the brightest intensity until the threshold is reached. eqValue
            // ends at the intensity where the brightest 0.5% begins, and everything above it is
            // clipped to white.
            for (int i = 0, j = MaxPixelIntensity; j > -1 && i < pixelThreshold; j--)
            {
                i += histogram[j];
                eqValue = j;
            }

            return eqValue;
        }

        private static ushort[] CreateEqLookupTable(int eqValue)
        {
            //Calculate equalization lookup table
            var eqLookupTable = new ushort[NumPixelIntensities];

            // The first segment maps 0..eqValue onto 0..65535. The second segment flattens the
            // rest at 65535.
            var eqLowPoint = new Point(0, 0);
            var eqHighPoint = new Point(eqValue, MaxPixelIntensity);
            var maxPoint = new Point(MaxPixelIntensity, MaxPixelIntensity);

            PlotLookupLine(eqLookupTable, eqLowPoint, eqHighPoint);
            if (eqValue < MaxPixelIntensity)
            {
                PlotLookupLine(eqLookupTable, eqHighPoint, maxPoint);
            }

            return eqLookupTable;
        }

        private static int CalculateAnatomyBoundary(int eqValue, int[] histogram)
        {
            var anatomyBoundary = eqValue;
            // For example, eqValue 32000 gives a window of 1000 intensities.
            var windowSize = (int)Math.Round(eqValue / AnatomySearchWindowDivisor);
            var maxBucketCount = 0;

            // Only the upper half below eqValue is scanned for a peak in the sliding window.
            for (var i = eqValue; i >= eqValue / 2; i--)
            {
                var bucketStart = i - windowSize;

                //Sum all of the pixels over a narrow range determined by dividing the EQ value by 32
                var bucketCount = histogram.Skip(bucketStart).Take(windowSize).Sum();

                // The search records a rising maximum. It stops at the first window that falls
                // below half of that peak, and that window's start becomes the boundary.
                if (maxBucketCount < bucketCount)
                {
                    //We haven't found the sweet spot yet, ascend the window range
                    maxBucketCount = bucketCount;
                }
                else if (bucketCount * 2 < maxBucketCount)
                {
                    //We are on the descent and this bucket has dropped below half of the previous maximum bucket
                    anatomyBoundary = bucketStart;
                    break;
                }
            }

            return anatomyBoundary;
        }

        private static int CalculateAnatomyCenterValue(int anatomyBoundary, int[] histogram)
        {
            //Calculate the center of the anatomical data
            var anatomyCenterValue = 0;
            // Only intensities below the boundary count as anatomy when locating the median.
            var histogramPixelCount = histogram.Take(anatomyBoundary).Sum();

            //Divide the count in half so we can find the median (as to not skew towards one side)
            histogramPixelCount /= 2;

            // j ends at the first intensity whose cumulative count reaches half, which is the
            // median of the anatomy pixels.
            for (int i = 0, j = 0; j < anatomyBoundary && i < histogramPixelCount; j++)
            {
                i += histogram[j];
                anatomyCenterValue = j;
            }

            return anatomyCenterValue;
        }

        private static Point CalculateAdjustmentPoint(int anatomyCenterValue, int eqValue)
        {
            var adjustmentPoint = Point.Empty;

            //Normalize the center value to a full 16-bit range from our EQ value
            var eqMultiplier = MaxPixelIntensity / (double)eqValue;

            // The center is scaled into EQ-stretched space. For example, center 8000 with eqValue
            // 32000 gives 8000 * 2.048 ≈ 16384.
            anatomyCenterValue = (int)Math.Round(anatomyCenterValue * eqMultiplier);

            //If the center of our anatomy is less than the center of 16-bit intensity range, make an adjustment
            if (anatomyCenterValue < MaxPixelIntensity / 2)
            {
                //This essentially represents the offset of our final point from the anatomyCenterValue (will be a 1/3 distance offset between anatomyCenterValue and center of 16-bit range)
                var adjustmentOffset = anatomyCenterValue + (MaxPixelIntensity / 2 - anatomyCenterValue) * AdjustmentOffsetPercent;

                //The ratio of our anatomyCenterValue towards the base adjustment offset (1/3 distance from anatomyCenterValue to center of range)
                var baselineRatio = anatomyCenterValue / adjustmentOffset;

                //Apply adjustment values based upon a weighted combination of the base line value and the adjustment offset of our anatomical
                //center of gravity. The farther away we are from the center (less dense data) the more we adjust to the base line, the closer
                //we are to the center of gravity (more dense data) the more we adjust from the offset.
                adjustmentPoint.X = (int)Math.Round(AdjustmentBaseIntensity * baselineRatio + anatomyCenterValue * AdjustmentPercent);
                // With the numbers above, X ≈ 49151.25 * 0.75 + 4096 ≈ 40959 and Y ≈ 49151.25 +
                // 5461 ≈ 54612, which places the control point above the diagonal and brightens
                // the midtones.
                adjustmentPoint.Y = (int)Math.Round(AdjustmentBaseIntensity + adjustmentOffset * AdjustmentPercent);
            }

            return adjustmentPoint;
        }

        private static ushort[] CreateAdjustmentLookupTable(Point adjustmentPoint)
        {
            //Calculate the anatomy emphasis lookup if needed
            var anatomyLookupTable = new ushort[NumPixelIntensities];

            var startPoint = new Point(0, 0);

            //We apply a further adjustment to anything over a quarter of the base value up until the end, to prevent clipping
            var curveHighPoint = new Point(adjustmentPoint.X - adjustmentPoint.X / 4, adjustmentPoint.Y - adjustmentPoint.Y / 4);
            var maxPoint = new Point(MaxPixelIntensity, MaxPixelIntensity);

            //Two part bezier curve for anatomy adjustment
            PlotLookupLine(anatomyLookupTable, startPoint, curveHighPoint);
            // The curve begins where the line ends, so the table is filled over the whole 0..65535
            // range without gaps.
            PlotLookupCurve(anatomyLookupTable, curveHighPoint, adjustmentPoint, maxPoint);

            return anatomyLookupTable;
        }

        private static void PlotLookupLine(ushort[] lookupTable, Point startPoint, Point endPoint)
        {
            //Point plotter for simple linear equalization
            var slope = (double)(endPoint.Y - startPoint.Y) / (endPoint.X - startPoint.X);

            // Both endpoints are written inclusively, so adjacent segments overwrite their shared
            // x with the same value.
            for (var x = startPoint.X; x <= endPoint.X; x++)
            {
                lookupTable[x] = (ushort)Math.Round(slope * (x - startPoint.X) + startPoint.Y);
            }
        }

        private static void PlotLookupCurve(ushort[] lookupTable, Point startPoint, Point controlPoint, Point endPoint)
        {
            //Calculate slopes of the tangent points
            var firstTangentSlope = (double)(controlPoint.Y - startPoint.Y) / (controlPoint.X - startPoint.X);
            var lastTangentSlope = (double)(endPoint.Y - controlPoint.Y) / (endPoint.X - controlPoint.X);

            // A quadratic in x can only be plotted directly when the first tangent is no steeper
            // than the last. Otherwise the curve is built with the axes swapped and then inverted.
            if (Math.Abs(firstTangentSlope) <= Math.Abs(lastTangentSlope))
            {
                //Plot a bezier per the slope
                var step = endPoint.X - startPoint.X;
                var controlPointAdjust = endPoint.Y - startPoint.Y - step * firstTangentSlope;
                var endPointAdjust = step * firstTangentSlope;

                for (var i = 0; i <= step; i++)
                {
                    var t = (double)i / step;
                    lookupTable[startPoint.X + i] = (ushort)Math.Round(controlPointAdjust * Math.Pow(t, 2) + endPointAdjust * t + startPoint.Y);
                }
            }
            else
            {
                var brokenDownCurve = new ushort[NumPixelIntensities];
                // X and Y are swapped so the inverse curve is single valued. The same branch
                // condition then holds, because the slopes become reciprocals.
                PlotLookupCurve(brokenDownCurve, new Point(startPoint.Y, startPoint.X), new Point(controlPoint.Y, controlPoint.X), new Point(endPoint.Y, endPoint.X));

                //Iterative point by point approximation since we have a multi-valued function (yikes)
                var prevValue = brokenDownCurve[startPoint.Y];
                var prevIndex = startPoint.Y;

                for (var i = startPoint.Y + 1; i <= endPoint.Y; i++)
                {
                    var currentValue = brokenDownCurve[i];

                    // Each step of the inverted curve is drawn as a short line in the original
                    // orientation. Steps where the value is equal add nothing.
                    if (prevValue < currentValue)
                    {
                        PlotLookupLine(lookupTable, new Point(prevValue, prevIndex), new Point(currentValue, i));
                    }
                    else if (prevValue > currentValue)
                    {
                        PlotLookupLine(lookupTable, new Point(currentValue, i), new Point(prevValue, prevIndex));
                    }

                    prevValue = currentValue;
                    prevIndex = i;
                }
            }
        }
    }
}
