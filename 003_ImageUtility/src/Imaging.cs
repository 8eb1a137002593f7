/*
 * Adjusts grayscale and RGB ImageSharp images in place: rotation and flipping, lookup-table tone
 * curves (levels, contrast, gamma), a histogram median filter, a selective unsharp mask and a
 * self-guided edge-preserving filter. Tone curves build a 256-entry table once, and ApplyLUT maps
 * each pixel through it. Neighbourhood filters first pad the image by half the window side with
 * mirrored edges (GetFramedImage or BuildFramedFloatBuffer, both through MapFramedIndex). They
 * then copy pixels into flat row-major arrays, compute each window from a histogram or a
 * summed-area table, and write the result back. The Enhance methods chain the unsharp mask, the
 * median and gamma with fixed or per-level settings.
 */
using System;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System.Numerics;

namespace ImageUtility
{
    public static class Imaging
    {
        /// <summary>
        /// Level bounds also serve as the clamp limits for the byte results written back by the
        /// filters below.
        /// </summary>
        public const int MinLevel = 0;
        public const int MaxLevel = 255;
        /// <summary>
        /// Contrast amounts become a slope of ((100 + amount) / 100) squared, so -100 gives 0, 0
        /// gives 1 and 100 gives 4.
        /// </summary>
        public const int MinContrast = -100;
        public const int NeutralContrast = 0;
        public const int MaxContrast = 100;
        /// <summary>
        /// These bounds keep the table exponent 1 / amount between 0.2 and 5 inclusive.
        /// </summary>
        public const double MinGamma = 0.2;
        public const double NeutralGamma = 1.0;
        public const double MaxGamma = 5.0;
        /// <summary>
        /// Radius 15 gives half 7 and a 15 by 15 window; radius 7 gives a 7 by 7 window. Amount is
        /// divided by 10, so 20 scales the weighted detail by 2 and 10 adds it once.
        /// </summary>
        private const int EnhancementImageRadius = 15;
        private const int EnhancementImageAmount = 20;
        private const int EnhancementThumbnailRadius = 7;
        private const int EnhancementThumbnailAmount = 10;
        /// <summary>
        /// Images wider or taller than this skip the median step in the enhancement methods; radius
        /// 3 gives a 3 by 3 median.
        /// </summary>
        private const int EnhancementMedianThreshold = 1200;
        private const int EnhancementMedian = 3;
        /// <summary>
        /// The gamma table raises i / 255 to 1 / gamma, so 1.2 lifts mid-tones and 0.8 darkens
        /// them.
        /// </summary>
        private const double EnhancementPerioGamma = 1.2;
        private const double EnhancementEndoGamma = 0.8;
        /// <summary>
        /// Exclusive bounds: only window values 9 to 199 contribute to the selective mean.
        /// </summary>
        private const int UnsharpBlackThreshold = 8;
        private const int UnsharpWhiteThreshold = 200;
        /// <summary>
        /// Radii below 3 are rejected, and each radius becomes an odd window side 2 * floor(radius
        /// / 2) + 1, so radius 3 gives side 3 and radius 4 gives side 5.
        /// </summary>
        public const int MinMedianRadius = 3;
        public const int MinGuidedRadius = 3;
        public const float DefaultGuidedFilterEpsilon = 26.009998f;
        public const int MinCustomLevel = 0;
        public const int DefaultCustomLevel = 5;
        public const int MaxCustomLevel = 10;
        /// <summary>
        /// Indexed directly by custom level, so each table needs exactly MaxCustomLevel + 1
        /// entries.
        /// </summary>
        private static readonly int[] CustomEnhancementRadius = [0, 0, 5, 10, 15, 15, 20, 20, 25, 30, 40];
        private static readonly int[] CustomEnhancementAmount = [0, 0, 8, 10, 10, 25, 20, 30, 25, 25, 25];
        private static readonly int[] CustomEnhancementMedian = [7, 5, 3, 3, 3, 3, 3, 3, 3, 3, 3];

        /// <summary>
        /// Combined cases rotate first and then mirror or flip, and the order matters because a
        /// flip before a 90 degree turn gives a different result. RotateNoneFlipNone leaves the
        /// image untouched, and any value not listed throws.
        /// </summary>
        public static void RotateFlip(Image image, RotateFlipType rotateFlipType)
        {
            switch (rotateFlipType)
            {
                case RotateFlipType.Rotate90FlipNone:
                    Rotate90(image);
                    break;

                case RotateFlipType.Rotate180FlipNone:
                    Rotate180(image);
                    break;

                case RotateFlipType.Rotate270FlipNone:
                    Rotate270(image);
                    break;

                case RotateFlipType.RotateNoneFlipX:
                    Mirror(image);
                    break;

                case RotateFlipType.Rotate90FlipX:
                    Rotate90(image);
                    Mirror(image);
                    break;

                case RotateFlipType.RotateNoneFlipY:
                    Flip(image);
                    break;

                case RotateFlipType.Rotate90FlipY:
                    Rotate90(image);
                    Flip(image);
                    break;

                case RotateFlipType.RotateNoneFlipNone:
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(rotateFlipType), rotateFlipType, null);
            }
        }

        public static void Rotate90(Image image)
        {
            image.Mutate(static x => x.Rotate(RotateMode.Rotate90));
        }

        public static void Rotate180(Image image)
        {
            image.Mutate(static x => x.Rotate(RotateMode.Rotate180));
        }

        public static void Rotate270(Image image)
        {
            image.Mutate(static x => x.Rotate(RotateMode.Rotate270));
        }

        public static void Rotate(Image image, float degrees)
        {
            image.Mutate(x => x.Rotate(degrees));
        }

        public static void Mirror(Image image)
        {
            image.Mutate(static x => x.Flip(FlipMode.Horizontal));
        }

        public static void Flip(Image image)
        {
            image.Mutate(static x => x.Flip(FlipMode.Vertical));
        }

        public static void Invert(Image image)
        {
            image.Mutate(static x => x.Invert());
        }

        /// <summary>
        /// Only grayscale images are accepted; values at or below blackLevel become 0 and values at
        /// or above whiteLevel become 255.
        /// </summary>
        public static void Level(Image<L8> image, int blackLevel, int whiteLevel)
        {
            var lut = CalculateLevelLookupTable(blackLevel, whiteLevel);
            ApplyLUT(image, lut);
        }

        /// <summary>
        /// Between the two levels the mapping is linear and rounded to nearest with ties to even.
        /// For black 50 and white 150 the range is 100, so 100 maps to Math.Round(127.5) = 128 and
        /// 75 maps to Math.Round(63.75) = 64.
        /// </summary>
        private static byte[] CalculateLevelLookupTable(int blackLevel, int whiteLevel)
        {
            if (blackLevel < MinLevel || blackLevel > MaxLevel)
            {
                throw new ArgumentOutOfRangeException($"Black level must be between {MinLevel} and {MaxLevel}");
            }

            if (whiteLevel < MinLevel || whiteLevel > MaxLevel)
            {
                throw new ArgumentOutOfRangeException($"White level must be between {MinLevel} and {MaxLevel}");
            }

            // Equal levels are rejected here, which also keeps range above zero for the division
            // below.
            if (whiteLevel <= blackLevel)
            {
                throw new ArgumentException("White level must be greater than black level.");
            }

            var range = whiteLevel - blackLevel;

            var lut = new byte[256];
            for (var i = 0; i < 256; i++)
            {
                if (i <= blackLevel)
                {
                    lut[i] = MinLevel;
                }
                else if (i >= whiteLevel)
                {
                    lut[i] = MaxLevel;
                }
                else
                {
                    lut[i] = (byte) Math.Round(255.0 * (i - blackLevel) / range);
                }
            }

            return lut;
        }

        /// <summary>
        /// Only Rgb24 and L8 are handled, and for Rgb24 the same table is applied to each channel
        /// separately. Any other pixel format throws after the table has been built.
        /// </summary>
        public static void Contrast(Image image, int amount)
        {
            var lut = CalculateContrastLookupTable(amount);

            switch (image)
            {
                case Image<Rgb24> rgbImage:
                    ApplyLUT(rgbImage, lut);
                    break;

                case Image<L8> grayImage:
                    ApplyLUT(grayImage, lut);
                    break;

                default:
                    throw new Exception("Cannot apply contrast to unsupported pixel type image!");
            }
        }

        private static byte[] CalculateContrastLookupTable(int amount)
        {
            if (amount < MinContrast || amount > MaxContrast)
            {
                throw new ArgumentOutOfRangeException($"Contrast amount must be between {MinContrast} and {MaxContrast}");
            }

            // Values are stretched around the mid-point 0.5 on a 0..1 scale. With amount 50 the
            // factor is 1.5 squared = 2.25, so 100 becomes (100 / 255 - 0.5) * 2.25 + 0.5 =
            // 0.2574; times 255 that is 65.6, rounded to 66. Amount 0 leaves each value unchanged,
            // and -100 maps every entry to Math.Round(127.5) = 128.
            var factor = (100.0 + amount) / 100.0;
            factor *= factor;

            var lut = new byte[256];
            for (var i = 0; i < 256; i++)
            {
                var tmp = i / 255.0;
                tmp -= 0.5;
                tmp *= factor;
                tmp += 0.5;

                tmp = Math.Round(tmp * 255.0);

                // A slope above 1 pushes values outside 0..255, so the result is clamped before
                // the byte cast.
                lut[i] = (byte) Math.Max(MinLevel, Math.Min(MaxLevel, tmp));
            }

            return lut;
        }

        /// <summary>
        /// Same pixel-format handling as Contrast: Rgb24 per channel, L8 directly, anything else
        /// throws.
        /// </summary>
        public static void Gamma(Image image, double amount)
        {
            var lut = CalculateGammaLookupTable(amount);

            switch (image)
            {
                case Image<Rgb24> rgbImage:
                    ApplyLUT(rgbImage, lut);
                    break;

                case Image<L8> grayImage:
                    ApplyLUT(grayImage, lut);
                    break;

                default:
                    throw new Exception("Cannot apply gamma to unsupported pixel type image!");
            }
        }

        private static byte[] CalculateGammaLookupTable(double amount)
        {
            if (amount < MinGamma || amount > MaxGamma)
            {
                throw new ArgumentOutOfRangeException($"Gamma amount must be between {MinGamma} and {MaxGamma}");
            }

            var lut = new byte[256];

            for (var i = 0; i < 256; i++)
            {
                // Adding 0.5 before the int cast rounds half up. With amount 2, the value 64 maps
                // to 255 * sqrt(64 / 255) + 0.5 = 128.25, giving 128. Entries 0 and 255 stay fixed
                // for any allowed amount.
                lut[i] = (byte) Math.Min(MaxLevel, (int) (MaxLevel * Math.Pow(i / 255.0, 1.0 / amount) + 0.5));
            }

            return lut;
        }

        /// <summary>
        /// The median comes from a side by side window using a per-row sliding histogram, so moving
        /// one pixel right updates 2 * side bins instead of re-sorting the window.
        /// </summary>
        public static void Median(Image<L8> image, int radius)
        {
            if (radius < MinMedianRadius)
            {
                throw new ArgumentOutOfRangeException($"Radius must be greater than or equal to {MinMedianRadius}");
            }

            var half = (int) Math.Floor(radius / 2.0);
            // Mirroring needs the border to be narrower than the image; otherwise MapFramedIndex
            // would return an index outside the image.
            if (half >= image.Width || half >= image.Height)
            {
                throw new ArgumentOutOfRangeException();
            }

            var side = (half * 2) + 1;
            // Zero-based rank of the middle value: side 3 gives 9 values and index 4.
            var medianIndex = (int)Math.Floor(side * side / 2.0);

            var width = image.Width;
            var height = image.Height;
            byte[] src;
            byte[] dest;
            int frameWidth;

            // The framed copy is padded by half on every side, so each window lies inside src, and
            // output row imageY reads framed rows imageY through imageY + side - 1.
            using var framedImage = GetFramedImage(image, half);
            frameWidth = framedImage.Width;
            src = new byte[frameWidth * framedImage.Height];
            dest = new byte[width * height];

            CopyImageToBytes(framedImage, src);

            // Each row reads only src and writes its own width-long slice of dest. localInit gives
            // each worker its own 256-bin histogram, reused across the rows that worker handles
            // and cleared by MedianRow.
            Parallel.For(0, height,
                localInit: () => new int[256],
                body: (imageY, _, hist) =>
                {
                    MedianRow(src, dest, imageY, width, frameWidth, side, medianIndex, hist);
                    return hist;
                },
                localFinally: _ => { }); // no per-thread cleanup needed

            // Results are collected in a separate dest array, so no window reads an already
            // filtered value.
            CopyBytesToImage(dest, image);
        }

        /// <summary>
        /// Produces one output row. Invariant: hist counts the window's values, sum is the number
        /// of those values below median, and median is the smallest value whose cumulative count
        /// exceeds medianIndex.
        /// </summary>
        private static void MedianRow(
            byte[] src, byte[] dest,
            int imageY, int width, int frameWidth,
            int side, int medianIndex,
            int[] hist)
        {
            Array.Clear(hist, 0, hist.Length);

            // The first window starts at framed column 0, which is centred on image column 0
            // because of the border.
            for (var y = imageY; y < imageY + side; y++)
            {
                var row = y * frameWidth;
                for (var x = 0; x < side; x++)
                {
                    hist[src[row + x]]++;
                }
            }

            // For window values 1,2,2,3,5,5,5,7,9 and medianIndex 4, the scan stops at 5 with sum
            // 4, since 4 + hist[5] = 7 exceeds 4; 5 is the value at sorted index 4.
            var median = 0;
            var sum = 0;
            while (sum + hist[median] <= medianIndex)
            {
                sum += hist[median];
                median++;
            }

            var imagePos = imageY * width;
            dest[imagePos] = (byte) median;
            // Sliding one column right removes framed column x - 1 and adds column x - 1 + side,
            // adjusting sum only for values below the current median.
            for (var x = 1; x < width; x++)
            {
                var removePos = x - 1;
                var addPos = removePos + side;
                for (var y = imageY; y < imageY + side; y++)
                {
                    var row = y * frameWidth;
                    var toRemove = src[row + removePos];
                    var toAdd = src[row + addPos];

                    hist[toRemove]--;
                    hist[toAdd]++;

                    if (toRemove < median)
                    {
                        sum--;
                    }

                    if (toAdd < median)
                    {
                        sum++;
                    }
                }

                // Restore the invariant: step down while too many values lie below median, then
                // step up while the cumulative count through median still does not exceed
                // medianIndex.
                while (sum > medianIndex)
                {
                    median--;
                    sum -= hist[median];
                }

                while (sum + hist[median] <= medianIndex)
                {
                    sum += hist[median];
                    median++;
                }

                dest[imagePos + x] = (byte) median;
            }
        }

        /// <summary>
        /// The unsharp mask always runs. The 3 by 3 median runs only when both sides are at most
        /// EnhancementMedianThreshold.
        /// </summary>
        public static void EnhanceEntireImage(Image<L8> image, bool isThumbnail)
        {
            if (isThumbnail)
            {
                UnsharpMask(image, EnhancementThumbnailRadius, EnhancementThumbnailAmount);
            }
            else
            {
                UnsharpMask(image, EnhancementImageRadius, EnhancementImageAmount);
            }

            if (image.Width <= EnhancementMedianThreshold && image.Height <= EnhancementMedianThreshold)
            {
                Median(image, EnhancementMedian);
            }
        }

        /// <summary>
        /// Same steps as EnhanceEntireImage, followed by gamma 1.2, which lifts mid-tones.
        /// </summary>
        public static void EnhanceForPerio(Image<L8> image, bool isThumbnail)
        {
            if (isThumbnail)
            {
                UnsharpMask(image, EnhancementThumbnailRadius, EnhancementThumbnailAmount);
            }
            else
            {
                UnsharpMask(image, EnhancementImageRadius, EnhancementImageAmount);
            }

            if (image.Width <= EnhancementMedianThreshold && image.Height <= EnhancementMedianThreshold)
            {
                Median(image, EnhancementMedian);
            }

            Gamma(image, EnhancementPerioGamma);
        }

        /// <summary>
        /// Same steps as EnhanceEntireImage, followed by gamma 0.8, which darkens mid-tones.
        /// </summary>
        public static void EnhanceForEndo(Image<L8> image, bool isThumbnail)
        {
            if (isThumbnail)
            {
                UnsharpMask(image, EnhancementThumbnailRadius, EnhancementThumbnailAmount);
            }
            else
            {
                UnsharpMask(image, EnhancementImageRadius, EnhancementImageAmount);
            }

            if (image.Width <= EnhancementMedianThreshold && image.Height <= EnhancementMedianThreshold)
            {
                Median(image, EnhancementMedian);
            }

            Gamma(image, EnhancementEndoGamma);
        }

        /// <summary>
        /// Levels 0 and 1 have amount 0, so only the median runs, with the larger windows 7 and 5.
        /// These two levels also ignore the size threshold, so they filter even large images. For
        /// thumbnails the radius and amount are halved with integer division, the radius no lower
        /// than MinMedianRadius; for example level 3 gives radius 5 and amount 5.
        /// </summary>
        public static void EnhanceCustom(Image<L8> image, int customLevel, bool isThumbnail)
        {
            if (customLevel < MinCustomLevel || customLevel > MaxCustomLevel)
            {
                throw new ArgumentOutOfRangeException($"Custom level must be between {MinCustomLevel} and {MaxCustomLevel}");
            }

            var radius = CustomEnhancementRadius[customLevel];
            var amount = CustomEnhancementAmount[customLevel];

            if (isThumbnail)
            {
                radius = Math.Max(radius / 2, MinMedianRadius);
                amount /= 2;
            }

            // At full size, levels 0 and 1 hold radius 0, which SelectiveMeanImage would reject,
            // so skipping a zero amount also avoids that throw.
            if (amount > 0)
            {
                UnsharpMask(image, radius, amount);
            }

            if (customLevel > 1 && (image.Width > EnhancementMedianThreshold || image.Height > EnhancementMedianThreshold))
            {
                return;
            }

            Median(image, CustomEnhancementMedian[customLevel]);
        }

        /// <summary>
        /// Sharpens by adding back the difference between each pixel and the mean of its mid-tone
        /// neighbours, weighted by how many such neighbours the window holds. The clone is
        /// overwritten with that mean, and the returned counts line up with the pixels in row-major
        /// order.
        /// </summary>
        public static void UnsharpMask(Image<L8> image, int radius, int amount)
        {
            using var averagedImage = image.CloneAs<L8>();
            var divisors = SelectiveMeanImage(averagedImage, radius, UnsharpBlackThreshold, UnsharpWhiteThreshold);
            var divisorIndex = 0;

            var half = (int)Math.Floor(radius / 2.0);
            var side = (half * 2) + 1;
            var sideSquared = side * side;

            image.ProcessPixelRows(averagedImage, (imageAccessor, averagedAccessor) =>
            {
                for (var y = 0; y < imageAccessor.Height; y++)
                {
                    var imageRow = imageAccessor.GetRowSpan(y);
                    var averagedRow = averagedAccessor.GetRowSpan(y);

                    for (var x = 0; x < imageRow.Length; x++)
                    {
                        // A window with no value strictly between 8 and 200 has no mean, so the
                        // pixel keeps its value. The threshold only picks which window values
                        // enter the mean; the pixel itself is sharpened whatever its own value.
                        var divisor = divisors[divisorIndex++];
                        if (divisor == 0)
                        {
                            continue;
                        }

                        ref var pixel = ref imageRow[x];
                        ref var averagedRef = ref averagedRow[x];
                        // With radius 15 (225 cells), a full count of 225, pixel 120, mean 100 and
                        // amount 20, the result is 20 * 1 * 2 + 120 = 160. With only 45 counted
                        // cells the weight is 0.2 and the result is 128.
                        var detail = (pixel.PackedValue - averagedRef.PackedValue) * (divisor / (float)sideSquared);
                        detail *= amount / 10.0f;
                        detail += pixel.PackedValue;

                        pixel.PackedValue = (byte)Math.Max(MinLevel, Math.Min(MaxLevel, detail));
                    }
                }
            });
        }

        /// <summary>
        /// Like UnsharpMask, but the reference is the guided-filtered copy and the detail is not
        /// weighted. Amount 10 gives 2 * pixel - filtered, clamped to 0..255.
        /// </summary>
        public static void UnsharpMaskGuided(Image<L8> image, int radius, int amount, float eps)
        {
            using var filteredImage = image.CloneAs<L8>();
            GuidedFilter(filteredImage, radius, eps);

            image.ProcessPixelRows(filteredImage, (imageAccessor, filteredAccessor) =>
            {
                for (var y = 0; y < imageAccessor.Height; y++)
                {
                    var imageRow = imageAccessor.GetRowSpan(y);
                    var filteredRow = filteredAccessor.GetRowSpan(y);

                    for (var x = 0; x < imageRow.Length; x++)
                    {
                        ref var pixel = ref imageRow[x];
                        ref var filteredRef = ref filteredRow[x];
                        float detail = pixel.PackedValue - filteredRef.PackedValue;
                        detail *= amount / 10.0f;
                        detail += pixel.PackedValue;

                        pixel.PackedValue = (byte)Math.Max(MinLevel, Math.Min(MaxLevel, detail));
                    }
                }
            });
        }

        /// <summary>
        /// Edge-preserving smoothing with the image as its own guide. Each window fits output = a *
        /// I + b, where a = var / (var + eps) nears 1 at strong edges and 0 in flat areas, and a
        /// and b are then averaged over the same window. For var 100 and eps 100, a = 0.5 and b =
        /// mean / 2, pulling the pixel halfway toward its local mean.
        /// </summary>
        public static void GuidedFilter(Image<L8> image, int radius, float eps)
        {
            if (radius < MinGuidedRadius)
            {
                throw new ArgumentOutOfRangeException($"Radius must be greater than or equal to {MinGuidedRadius}");
            }

            // A positive eps keeps var + eps above zero for a flat window whose variance is 0.
            if (eps <= 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(eps), "Regularization must be greater than zero.");
            }

            var width = image.Width;
            var height = image.Height;
            var n = width * height;

            var half = (int)Math.Floor(radius / 2.0);
            if (half >= width || half >= height)
            {
                throw new ArgumentOutOfRangeException();
            }

            var side = (half * 2) + 1;

            // Guidance image is the image itself.
            var frameWidth = width + (half * 2);
            var frameHeight = height + (half * 2);

            var guidance = new float[n];
            CopyImageToFloat(image, guidance);
            var framedI = BuildFramedFloatBuffer(guidance, null, width, height, half);
            BuildFloatIntegralAndSquared(framedI, frameWidth, frameHeight, out var satI, out var satII);

            float[] meanI = null;
            float[] meanII = null;
            // The two box means are independent, so compute them in parallel.
            Parallel.Invoke(
                () => { meanI = ApplyBoxFilterFromIntegral(satI, frameWidth, width, height, side); },
                () => { meanII = ApplyBoxFilterFromIntegral(satII, frameWidth, width, height, side); }
            );

            var a = new float[n];
            var b = new float[n];
            Parallel.For(0, n, (i) =>
            {
                // Variance is the mean of squares minus the squared mean. b = mean * (1 - a), so a
                // flat window (var 0, a 0) outputs its mean.
                var varI = meanII[i] - (meanI[i] * meanI[i]);
                a[i] = varI / (varI + eps);
                b[i] = meanI[i] - (a[i] * meanI[i]);
            });

            float[] meanA = null;
            float[] meanB = null;
            // BoxFilter frames and integrates a and b again with the same mirrored border and
            // window side as the first stage; the image argument only supplies width and height.
            Parallel.Invoke(
                () => { meanA = BoxFilter(image, a, radius); },
                () => { meanB = BoxFilter(image, b, radius); }
            );

            Parallel.For(0, n, (i) =>
            {
                // The guidance buffer is overwritten in place, and each iteration reads and writes
                // only its own entry, so parallel iterations do not touch each other's data.
                var newVal = (meanA[i] * guidance[i]) + meanB[i];
                guidance[i] = Math.Max(0f, Math.Min(255f, newVal));
            });

            CopyFloatToImage(guidance, image);
        }

        /// <summary>
        /// Maps each pixel through the table in place; the table needs 256 entries so that any byte
        /// value can index it.
        /// </summary>
        private static void ApplyLUT(Image<L8> image, byte[] lut)
        {
            image.ProcessPixelRows(accessor =>
            {
                for (var y = 0; y < accessor.Height; y++)
                {
                    var span = accessor.GetRowSpan(y);
                    for (var x = 0; x < span.Length; x++)
                    {
                        ref var pixel = ref span[x];
                        pixel.PackedValue = lut[pixel.PackedValue];
                    }
                }
            });
        }

        private static void ApplyLUT(Image<Rgb24> image, byte[] lut)
        {
            image.ProcessPixelRows(accessor =>
            {
                for (var y = 0; y < accessor.Height; y++)
                {
                    var span = accessor.GetRowSpan(y);
                    for (var x = 0; x < span.Length; x++)
                    {
                        ref var pixel = ref span[x];
                        pixel.R = lut[pixel.R];
                        pixel.G = lut[pixel.G];
                        pixel.B = lut[pixel.B];
                    }
                }
            });
        }

        /// <summary>
        /// Replaces each pixel of image with the integer mean of the window values strictly between
        /// black and white. It returns the per-pixel count of such values in row-major order; where
        /// the count is 0, the mean written is 0.
        /// </summary>
        private static int[] SelectiveMeanImage(Image<L8> image, int radius, int black, int white)
        {
            if (radius < MinMedianRadius)
            {
                throw new ArgumentOutOfRangeException($"Radius mus be greater than or equal to {MinMedianRadius}");
            }

            var half = (int) Math.Floor(radius / 2.0);
            if (half >= image.Width || half >= image.Height)
            {
                throw new ArgumentOutOfRangeException();
            }

            var side = (half * 2) + 1;
            var imageWidth = image.Width;
            var imageHeight = image.Height;
            var mask = new int[imageWidth * imageHeight];

            // Get a copy of the image with a frame half the radius size around it, so we don't have to worry about edges.
            using var framedImage = GetFramedImage(image, half);
            var width = framedImage.Width;
            var height = framedImage.Height;

            // Extract the intensity data into a byte array, to make our integral buffer calculation faster below.
            var framedPixels = new byte[width * height];
            CopyImageToBytes(framedImage, framedPixels);

            // Create the integral buffers. They hold, for any given point in the framed image, the running totals of the
            // non-black/white pixel values and of their count. Each buffer has an extra row and column so we don't have
            // to do bounds checks on the loops below.
            var bufferWidth = width + 1;
            var bufferHeight = height + 1;
            var nonBlackWhiteAccumulator = new int[bufferWidth * bufferHeight];
            var countAccumulator = new int[bufferWidth * bufferHeight];

            // Prime the integral buffers with the running sums.
            for (var y = 0; y < height; y++)
            {
                var rowStart = y * width;
                var intRow = y * bufferWidth;
                var intNextRow = (y + 1) * bufferWidth;
                for (var x = 0; x < width; x++)
                {
                    // If the pixel is neither black nor white, count it. Otherwise count it as zero in the running total.
                    var pixel = framedPixels[rowStart + x];
                    var pixelAccum = 0;
                    var countAccum = 0;
                    if (pixel > black && pixel < white)
                    {
                        pixelAccum = pixel;
                        countAccum = 1;
                    }

                    // Summed-area recurrence: cell (x + 1, y + 1) holds the total for framed
                    // columns 0..x and rows 0..y, built from the cell above plus the cell to the
                    // left minus their shared overlap. Row 0 and column 0 are never written and
                    // stay zero.
                    nonBlackWhiteAccumulator[intNextRow + x + 1] = nonBlackWhiteAccumulator[intRow + x + 1] + nonBlackWhiteAccumulator[intNextRow + x] - nonBlackWhiteAccumulator[intRow + x] + pixelAccum;
                    countAccumulator[intNextRow + x + 1] = countAccumulator[intRow + x + 1] + countAccumulator[intNextRow + x] - countAccumulator[intRow + x] + countAccum;
                }
            }

            // Calculate the mean using the buffers.
            var averagedData = new byte[imageWidth * imageHeight];
            var maskIndex = 0;
            for (var y = 0; y < imageHeight; y++)
            {
                var intRow = y * bufferWidth;
                // Framed rows y..y + side - 1 and columns x..x + side - 1 form the window centred
                // on image pixel (x, y), so the buffer corners are at y and y + side, x and x +
                // side.
                var intNextRow = (y + side) * bufferWidth;
                var row = y * imageWidth;
                for (var x = 0; x < imageWidth; x++)
                {
                    var l = x;
                    var r = x + side;

                    // The average is the sum of the non-black/white pixel values divided by their count, within a square
                    // around the current pixel. Both are taken from the integral buffers.
                    var nonBlackWhiteSum = nonBlackWhiteAccumulator[intNextRow + r] - nonBlackWhiteAccumulator[intRow + r] - nonBlackWhiteAccumulator[intNextRow + l] + nonBlackWhiteAccumulator[intRow + l];
                    var count = countAccumulator[intNextRow + r] - countAccumulator[intRow + r] - countAccumulator[intNextRow + l] + countAccumulator[intRow + l];

                    // Save the count of averaged pixels; a count of zero marks a pixel that could not be averaged.
                    mask[maskIndex++] = count;
                    // Integer division truncates: values 100 and 101 give sum 201, count 2 and
                    // mean 100.
                    averagedData[row + x] = count == 0 ? (byte)0 : (byte)(nonBlackWhiteSum / count);
                }
            }

            // Copy the averaged data back into the image.
            CopyBytesToImage(averagedData, image);

            return mask;
        }

        /// <summary>
        /// Box mean of a single buffer; the two-buffer overload multiplies srcA and srcB
        /// elementwise first when srcB is not null.
        /// </summary>
        private static float[] BoxFilter(Image<L8> image, float[] src, int radius)
        {
            return BoxFilter(image, src, null, radius);
        }

        private static float[] BoxFilter(Image<L8> image, float[] srcA, float[] srcB, int radius)
        {
            var width = image.Width;
            var height = image.Height;

            // Same window side and border rule as GuidedFilter, so both stages of that filter use
            // matching windows.
            var half = (int)Math.Floor(radius / 2.0);
            if (half >= width || half >= height)
            {
                throw new ArgumentOutOfRangeException();
            }

            var side = (half * 2) + 1;

            var frameWidth = width + (half * 2);
            var frameHeight = height + (half * 2);

            var framed = BuildFramedFloatBuffer(srcA, srcB, width, height, half);
            var sat = BuildFloatIntegral(framed, frameWidth, frameHeight);

            // Box mean over the original width x height region.
            return ApplyBoxFilterFromIntegral(sat, frameWidth, width, height, side);
        }

        /// <summary>
        /// Double running totals keep the four-corner differences precise. A 4000 by 4000 frame of
        /// value 255 already sums to about 4.1e9, well past the 24-bit precision of float.
        /// </summary>
        private static double[] BuildFloatIntegral(float[] src, int width, int height)
        {
            var satStride = width + 1;
            var sat = new double[(height + 1) * satStride];

            for (var y = 0; y < height; y++)
            {
                var rowStart = y * width;
                var satRow = y * satStride;
                var satNextRow = (y + 1) * satStride;
                for (var x = 0; x < width; x++)
                {
                    var pixel = (double)src[rowStart + x];
                    sat[satNextRow + x + 1] = sat[satRow + x + 1] + sat[satNextRow + x] - sat[satRow + x] + pixel;
                }
            }

            return sat;
        }

        /// <summary>
        /// Builds the value and squared-value tables in one pass; squares of 255 over a 4000 by
        /// 4000 frame reach about 1.04e12.
        /// </summary>
        private static void BuildFloatIntegralAndSquared(float[] src, int width, int height, out double[] sat, out double[] satSq)
        {
            var satStride = width + 1;
            var satLen = (height + 1) * satStride;
            sat = new double[satLen];
            satSq = new double[satLen];

            for (var y = 0; y < height; y++)
            {
                var rowStart = y * width;
                var satRow = y * satStride;
                var satNextRow = (y + 1) * satStride;
                for (var x = 0; x < width; x++)
                {
                    var pixel = (double)src[rowStart + x];
                    sat[satNextRow + x + 1] = sat[satRow + x + 1] + sat[satNextRow + x] - sat[satRow + x] + pixel;
                    satSq[satNextRow + x + 1] = satSq[satRow + x + 1] + satSq[satNextRow + x] - satSq[satRow + x] + pixel * pixel;
                }
            }
        }

        /// <summary>
        /// sat must come from a frame padded by (side - 1) / 2 on each side, so the window starting
        /// at framed (x, y) is centred on image pixel (x, y). Output rows are independent and run
        /// in parallel.
        /// </summary>
        private static float[] ApplyBoxFilterFromIntegral(double[] sat, int frameWidth, int width, int height, int side)
        {
            var satStride = frameWidth + 1;
            var norm = 1.0f / (side * side);
            var dest = new float[width * height];

            Parallel.For(0, height, y =>
            {
                var satRow = y * satStride;
                var satNextRow = (y + side) * satStride;
                var row = y * width;
                for (var x = 0; x < width; x++)
                {
                    var l = x;
                    var r = x + side;
                    var sum = sat[satNextRow + r] - sat[satRow + r] - sat[satNextRow + l] + sat[satRow + l];
                    dest[row + x] = (float)sum * norm;
                }
            });

            return dest;
        }

        /// <summary>
        /// Mirrors the width by height buffer out by halfSide on each side, multiplying srcA and
        /// srcB elementwise when srcB is given. Both buffers must be row-major with width * height
        /// entries.
        /// </summary>
        private static float[] BuildFramedFloatBuffer(float[] srcA, float[] srcB, int width, int height, int halfSide)
        {
            var frameW = width + (halfSide * 2);
            var frameH = height + (halfSide * 2);
            var frame = new float[frameW * frameH];

            Parallel.For(0, frameH, frameY =>
            {
                var imageY = MapFramedIndex(frameY, height, halfSide);
                var frameRow = frameY * frameW;
                for (var frameX = 0; frameX < frameW; frameX++)
                {
                    var imageX = MapFramedIndex(frameX, width, halfSide);
                    var srcIdx = (imageY * width) + imageX;
                    frame[frameRow + frameX] = srcB == null
                        ? srcA[srcIdx]
                        : srcA[srcIdx] * srcB[srcIdx];
                }
            });

            return frame;
        }

        // Maps an index in the framed buffer to an index in the image, mirroring the image
        // at both edges without repeating the edge pixel.
        private static int MapFramedIndex(int frameIndex, int length, int halfSide)
        {
            // For length 5 and halfSide 2, frame indices 0 to 8 map to 2, 1, 0, 1, 2, 3, 4, 3, 2.
            // halfSide must be below length, or the left edge would map to length or beyond.
            if (frameIndex < halfSide)
            {
                return halfSide - frameIndex;
            }
            if (frameIndex < halfSide + length)
            {
                return frameIndex - halfSide;
            }
            return length - 1 - ((frameIndex - halfSide) - (length - 1));
        }

        /// <summary>
        /// dest must hold at least width * height bytes; pixels are written row by row, matching
        /// the row-major layout the callers index.
        /// </summary>
        private static void CopyImageToBytes(Image<L8> image, byte[] dest)
        {
            var index = 0;

            image.ProcessPixelRows(accessor =>
            {
                for (var y = 0; y < accessor.Height; y++)
                {
                    var span = accessor.GetRowSpan(y);
                    for (var x = 0; x < span.Length; x++)
                    {
                        dest[index++] = span[x].PackedValue;
                    }
                }
            });
        }

        private static void CopyBytesToImage(byte[] src, Image<L8> image)
        {
            var index = 0;

            image.ProcessPixelRows(accessor =>
            {
                for (var y = 0; y < accessor.Height; y++)
                {
                    var span = accessor.GetRowSpan(y);
                    for (var x = 0; x < span.Length; x++)
                    {
                        ref var pixel = ref span[x];
                        pixel.PackedValue = src[index++];
                    }
                }
            });
        }

        private static void CopyImageToFloat(Image<L8> image, float[] dest)
        {
            var index = 0;

            image.ProcessPixelRows(accessor =>
            {
                for (var y = 0; y < accessor.Height; y++)
                {
                    var span = accessor.GetRowSpan(y);
                    for (var x = 0; x < span.Length; x++)
                    {
                        dest[index++] = span[x].PackedValue;
                    }
                }
            });
        }

        /// <summary>
        /// Rounds to nearest with ties to even, then clamps to 0..255 before storing.
        /// </summary>
        private static void CopyFloatToImage(float[] src, Image<L8> image)
        {
            var index = 0;

            image.ProcessPixelRows(accessor =>
            {
                for (var y = 0; y < accessor.Height; y++)
                {
                    var span = accessor.GetRowSpan(y);
                    for (var x = 0; x < span.Length; x++)
                    {
                        ref var pixel = ref span[x];
                        pixel.PackedValue = (byte)Math.Max(MinLevel, Math.Min(MaxLevel, (int)Math.Round(src[index++])));
                    }
                }
            });
        }

        /// <summary>
        /// Returns a new image padded by halfSide on every side with mirrored rows and columns; the
        /// caller owns it and must dispose of it.
        /// </summary>
        private static Image<L8> GetFramedImage(Image<L8> image, int halfSide)
        {
            var width = image.Width;
            var frame = new Image<L8>(width + (halfSide * 2), image.Height + (halfSide * 2));

            // The interior of each row is copied as a whole; only the mirrored edges are mapped per pixel.

            frame.ProcessPixelRows(image, (frameAccessor, imageAccessor) =>
            {
                var frameWidth = halfSide;

                var imageRows = imageAccessor.Height;
                for (var y = 0; y < frameAccessor.Height; y++)
                {
                    var frameRow = frameAccessor.GetRowSpan(y);
                    // Border rows reuse mirrored source rows, and their left and right border
                    // pixels are mirrored too, so the corners are mirrored in both directions.
                    var imageRowIndex = MapFramedIndex(y, imageRows, halfSide);
                    var imageRow = imageAccessor.GetRowSpan(imageRowIndex);

                    // Start of row
                    for (var i = 0; i < frameWidth; i++)
                    {
                        var reflectedImageIndex = MapFramedIndex(i, width, halfSide);
                        frameRow[i] = imageRow[reflectedImageIndex];
                    }

                    // Row
                    imageRow.CopyTo(frameRow.Slice(frameWidth, width));

                    // End of row
                    for (var i = frameAccessor.Width - halfSide; i < frameAccessor.Width; i++)
                    {
                        var reflectedImageIndex = MapFramedIndex(i, width, halfSide);
                        frameRow[i] = imageRow[reflectedImageIndex];
                    }
                }
            });

            return frame;
        }
    }
}
