/*
 * Detects file formats from their leading bytes, loads TIFF and DICOM files into ImageSharp
 * images, and re-encodes images as PNG or JPEG byte arrays with embedded profiles removed and
 * resolution reset. Each sanitize method clones the input as 8-bit gray (L8) or Rgb24, clears
 * metadata, may run grayscale filters, encodes the full-size clone, then resizes that same clone
 * in place and encodes it again as a thumbnail. Because the resize overwrites the clone, the
 * full-size bytes must be produced first. The caller's image is left as it was, and the clone is
 * disposed at the end.
 */
using System;
using System.IO;
using System.Text;
using FellowOakDicom.Imaging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Metadata;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace ImageUtility
{
    public static class BitmapHelper
    {
        /// <summary>
        /// Bounding box that CalculateThumbnailSize fits thumbnails into while keeping aspect
        /// ratio.
        /// </summary>
        private static readonly Size IdealThumbnailSize = new Size(320, 240);
        /// <summary>
        /// Used only by SanitizeRecoveryBitmap; SaveImageAsJpeg applies a quality only to grayscale
        /// output.
        /// </summary>
        private const int DefaultJpegGrayQuality = 96;

        /// <summary>
        /// Recognises ASCII PLY (starts "ply"), ASCII STL (starts "solid") and binary STL, whose
        /// length must equal an 84-byte header plus 50 bytes per triangle, with the triangle count
        /// read little-endian from offset 80.
        /// </summary>
        public static bool IsModelFile(byte[] model)
        {
            if (model.Length >= 3 && model[0] == 'p' && model[1] == 'l' && model[2] == 'y') return true;
            if (model.Length >= 5 && Encoding.ASCII.GetString(model, 0, 5) == "solid") return true;
            // Example: a count of 2 at offset 80 matches only a 184-byte array (84 + 2 * 50).
            if (model.Length >= 84 && model.Length == 84 + BitConverter.ToUInt32(model, 80) * 50) return true;
            return false;
        }

        /// <summary>
        /// A DICOM file has a 128-byte preamble followed by the "DICM" marker at offsets 128–131.
        /// Any exception, such as a missing or locked file, is swallowed and gives false.
        /// </summary>
        public static bool IsDicomFile(string path)
        {
            try
            {
                var header = new byte[132];

                int bytesRead;
                using (var fs = File.OpenRead(path))
                {
                    // A single Read may return fewer bytes than requested, so the count is checked
                    // below before the marker bytes are trusted.
                    bytesRead = fs.Read(header, 0, header.Length);
                }

                if (bytesRead >= 132 &&
                    header[128] == 'D' &&
                    header[129] == 'I' &&
                    header[130] == 'C' &&
                    header[131] == 'M')
                {
                    return true;
                }
            }
            catch
            {
                // ignored
            }

            return false;
        }

        /// <summary>
        /// Matches the JPEG start-of-image marker FF D8 followed by the FF that opens the next
        /// marker.
        /// </summary>
        public static bool IsJpegFile(byte[] image)
        {
            return image.Length >= 3 && image[0] == 0xFF && image[1] == 0xD8 && image[2] == 0xFF;
        }

        /// <summary>
        /// Unlike IsDicomFile, exceptions from opening the file reach the caller. "MM" (big-endian)
        /// must be followed by 00 2A and "II" (little-endian) by 2A 00, the value 42 in each byte
        /// order.
        /// </summary>
        public static bool IsTiffFile(string filename)
        {
            var header = new byte[4];

            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                if (fs.Read(header, 0, header.Length) != 4)
                {
                    return false;
                }
            }

            if (header[0] == 0x4D && header[1] == 0x4D)
            {
                return header[2] == 0x00 && header[3] == 0x2A;
            }

            if (header[0] == 0x49 && header[1] == 0x49)
            {
                return header[2] == 0x2A && header[3] == 0x00;
            }

            return false;
        }

        /// <summary>
        /// Single-channel 16-bit TIFFs become L8 images scaled by a divisor chosen from their
        /// brightest sample; every other layout goes through LibTiff's RGBA reader into Argb32, and
        /// a failed read throws.
        /// </summary>
        public static Image LoadTiffFromFile(string filename)
        {
            Image image;

            using (var tiff = BitMiracle.LibTiff.Classic.Tiff.Open(filename, "r"))
            {
                // Load tiff dimensions and sample layout
                var imageLength = tiff.GetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGELENGTH)[0].ToInt();
                var imageWidth = tiff.GetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGEWIDTH)[0].ToInt();
                var imageSamplesPerPixel= tiff.GetField(BitMiracle.LibTiff.Classic.TiffTag.SAMPLESPERPIXEL)[0].ToShort();
                var imageBitPerSample =
                    tiff.GetField(BitMiracle.LibTiff.Classic.TiffTag.BITSPERSAMPLE)[0].ToShort();
                
                //If a 16-bit tiff, convert to 8-bit
                if (imageBitPerSample == 16 && imageSamplesPerPixel ==1)
                {
                    //Convert to 8-bit grayscale
                    var perLineBuffer = new byte[tiff.ScanlineSize()];
                    // The whole image is buffered first so the maximum sample is known before any
                    // value is scaled.
                    var data = new ushort[imageWidth * imageLength];
                    ushort maxValue = 0;
                    for (var i = 0; i < imageLength; i++)
                    {
                        tiff.ReadScanline(perLineBuffer, i);
                        for (var j = 0; j < imageWidth; j++)
                        {
                            // Each sample takes two bytes of the scanline; BitConverter reads them
                            // in the machine's byte order.
                            data[j + i * imageWidth]= BitConverter.ToUInt16(perLineBuffer, j * 2);
                            maxValue= Math.Max(data[j + i * imageWidth], maxValue);
                        }
                    }

                    //Calculate the 16 to 8 bit conversion value
                    var divisor = 1;
                    // Examples: a maximum of 200 keeps divisor 1; a maximum of 3000 gives 16, so
                    // 3000 becomes 187; a maximum of 60000 gives 256, so 60000 becomes 234.
                    if (maxValue <= 255)
                    {
                        //this is already 8 bit
                        divisor = 1;
                    }
                    else if (maxValue <= 4095)
                    {
                        //this is 12bit like from an epson v600
                        divisor = 16;
                    }
                    else
                    {
                        //this is 16bit like from an epson v850
                        divisor = 256;
                    }

                    //Load data into 8 bit
                    image = new Image<L8>(imageWidth,imageLength);

                    ((Image<L8>)image).ProcessPixelRows(accessor =>
                    {
                        for (var y = 0; y < accessor.Height; y++)
                        {
                            var pixelRow = accessor.GetRowSpan(y);
                            for (var x = 0; x < pixelRow.Length; x++)
                            {
                                // Integer division keeps results within 0–255 for each divisor
                                // choice: 255/1, 4095/16 and 65535/256 all give 255.
                                pixelRow[x].PackedValue = (byte)(data[x + y *imageWidth] /divisor);
                            }
                        }

                    });
                }
                else //If it is an RGB image, proceed as normal
                {
                    // One packed RGBA int per pixel, filled by ReadRGBAImage.
                    var raster = new int[imageLength * imageWidth];

                    if (!tiff.ReadRGBAImage(imageWidth, imageLength, raster))
                    {
                        throw new Exception("Could not read the tiff raster information.");
                    }

                    image = new Image<Argb32>(imageWidth, imageLength);

                    ((Image<Argb32>)image).ProcessPixelRows(accessor =>
                    {
                        for (var y = 0; y < accessor.Height; y++)
                        {
                            var pixelRow = accessor.GetRowSpan(y);
                            // ReadRGBAImage stores rows bottom-up, so output row y reads raster
                            // row Height-1-y; with height 100, y=0 reads raster row 99. sourceRow
                            // then advances one pixel per column.
                            var sourceRow = (accessor.Height - y - 1) * pixelRow.Length;

                            for (var x = 0; x < pixelRow.Length; x++)
                            {
                                var pixel = raster[sourceRow++];
                                ref var color = ref pixelRow[x];
                                // Convert from tiff RGB to ImageSharp ARGB
                                color.B = (byte)BitMiracle.LibTiff.Classic.Tiff.GetB(pixel);
                                color.G = (byte)BitMiracle.LibTiff.Classic.Tiff.GetG(pixel);
                                color.R = (byte)BitMiracle.LibTiff.Classic.Tiff.GetR(pixel);
                                color.A = (byte)BitMiracle.LibTiff.Classic.Tiff.GetA(pixel);
                            }
                        }
                    });
                }
            }

            return image;
        }

        /// <summary>
        /// RenderImage with no argument renders the first frame.
        /// </summary>
        public static Image LoadDicomFromFile(string filename)
        {
            var dicomImage = new DicomImage(filename);

            var image = dicomImage.RenderImage().AsSharpImage();

            return image;
        }

        /// <summary>
        /// Produces one PNG with no thumbnail.
        /// </summary>
        public static byte[] SanitizePreviewBitmap(Image image, bool createGrayscale)
        {
            using (var outputImage = createGrayscale ? (Image)image.CloneAs<L8>() : image.CloneAs<Rgb24>())
            {
                ClearImageMetadata(outputImage);

                return SaveImageAsPng(outputImage, createGrayscale);
            }
        }

        /// <summary>
        /// Returns the full-size image in element 0 and the thumbnail in element 1, both PNG or
        /// both JPEG.
        /// </summary>
        public static byte[][] SanitizeRecoveryBitmap(Image image, bool createGrayscale, bool isJpeg)
        {
            var results = new byte[2][];

            using (var clone = createGrayscale ? (Image)image.CloneAs<L8>() : image.CloneAs<Rgb24>())
            {
                ClearImageMetadata(clone);

                //Output sized image
                results[0] = isJpeg ? SaveImageAsJpeg(clone, createGrayscale, DefaultJpegGrayQuality) : SaveImageAsPng(clone, createGrayscale);

                // Mutate resizes the clone itself, which is why results[0] is encoded before this
                // line.
                clone.Mutate(x => x.Resize(CalculateThumbnailSize(image.Size(), IdealThumbnailSize)));

                // Output thumbnail
                results[1] = isJpeg ? SaveImageAsJpeg(clone, createGrayscale, DefaultJpegGrayQuality) : SaveImageAsPng(clone, createGrayscale);
            }

            return results;
        }

        /// <summary>
        /// Filters run only for grayscale output; colour images are changed only by metadata
        /// clearing. Order: rotate/flip, gamma, pre-median, then one sharpening step, then
        /// post-median. The casts to Image&lt;L8&gt; hold because the clone is L8 in this branch.
        /// </summary>
        public static byte[][] SanitizeBitmap(Image image, SanitizeSettings settings)
        {
            var results = new byte[2][];

            using (var clone = settings.CreateGrayscale ? (Image)image.CloneAs<L8>() : image.CloneAs<Rgb24>())
            {
                ClearImageMetadata(clone);

                if (settings.CreateGrayscale)
                {
                    //Apply any special filters
                    Imaging.RotateFlip(clone, settings.RotateFlipType);

                    if (settings.ApplyGamma)
                    {
                        // GammaAmount is a percentage, so 120 becomes a gamma of 1.2.
                        Imaging.Gamma((Image<L8>)clone, settings.GammaAmount / 100.0);
                    }

                    if (settings.ApplyPreMedian)
                    {
                        Imaging.Median((Image<L8>)clone, settings.PreMedianRadius);
                    }

                    // When both masks are requested, the guided mask runs and the plain unsharp
                    // mask is skipped.
                    if (settings.ApplyUnsharpMask && !settings.ApplyGuidedMask)
                    {
                        Imaging.UnsharpMask((Image<L8>)clone, settings.UnsharpMaskRadius, settings.UnsharpMaskAmount);
                    }

                    if (settings.ApplyGuidedMask)
                    {
                        Imaging.UnsharpMaskGuided((Image<L8>)clone, settings.GuidedMaskRadius, settings.GuidedMaskAmount, settings.GuidedMaskEpsilon);
                    }

                    if (settings.ApplyPostMedian)
                    {
                        // The post-median runs only if a sharpening step ran before it.
                        if (settings.ApplyUnsharpMask || settings.ApplyGuidedMask)
                        {
                            Imaging.Median((Image<L8>)clone, settings.PostMedianRadius);
                        }
                    }
                }

                //Output sized image
                results[0] = settings.CreateGrayscale && !settings.ForceJpeg ? SaveImageAsPng(clone, settings.CreateGrayscale) : SaveImageAsJpeg(clone, settings.CreateGrayscale, settings.GrayscaleJpegQuality);

                // Uses the clone's size after rotation, so a 90° or 270° turn changes which side
                // is pinned to the thumbnail box.
                var thumbnailSize = CalculateThumbnailSize(clone.Size(), IdealThumbnailSize);

                clone.Mutate(x => x.Resize(thumbnailSize));

                // Output thumbnail
                results[1] = settings.CreateGrayscale && !settings.ForceJpeg ? SaveImageAsPng(clone, settings.CreateGrayscale) : SaveImageAsJpeg(clone, settings.CreateGrayscale, settings.GrayscaleJpegQuality);
            }

            return results;
        }

        public static byte[] SaveImageAsPng(Image image, bool createGrayscale)
        {
            using (var stream = new MemoryStream())
            {
                image.SaveAsPng(
                    stream,
                    new PngEncoder {ColorType = createGrayscale ? PngColorType.Grayscale : PngColorType.Rgb});

                return stream.ToArray();
            }
        }

        /// <summary>
        /// A null quality, or any colour output, leaves the encoder's default quality in place.
        /// </summary>
        public static byte[] SaveImageAsJpeg(Image image, bool createGrayscale, int? grayscaleJpegQuality)
        {
            using (var stream = new MemoryStream())
            {
                var encoder = new JpegEncoder
                {
                    ColorType = createGrayscale ? JpegColorType.Luminance : JpegColorType.Rgb
                };

                if (createGrayscale)
                {
                    encoder.Quality = grayscaleJpegQuality;
                }

                image.SaveAsJpeg(stream, encoder);

                return stream.ToArray();
            }
        }

        /// <summary>
        /// The side with the larger ratio is pinned to the box and the other is scaled to match,
        /// truncated to int. For 1000x500 the ratios are 3.125 and 2.083, so the result is 320x160;
        /// for 600x900 they are 1.875 and 3.75, so it is 160x240. Smaller images are scaled up:
        /// 160x120 gives equal ratios of 0.5 and ends as 320x240.
        /// </summary>
        private static Size CalculateThumbnailSize(Size imageSize, Size thumbnailSize)
        {
            var width = thumbnailSize.Width;
            var height = thumbnailSize.Height;

            var sizeRatioWidth = imageSize.Width / (float) thumbnailSize.Width;
            var sizeRatioHeight = imageSize.Height / (float) thumbnailSize.Height;

            if (sizeRatioWidth > sizeRatioHeight)
            {
                height = (int) (imageSize.Height / sizeRatioWidth);
            }
            else
            {
                width = (int) (imageSize.Width / sizeRatioHeight);
            }

            return new Size(width, height);
        }

        /// <summary>
        /// Drops the EXIF, ICC, IPTC and XMP profiles and sets a fixed 96 DPI, so the encoded
        /// output carries no profile or resolution data from the source.
        /// </summary>
        private static void ClearImageMetadata(Image image)
        {
            image.Metadata.ExifProfile = null;
            image.Metadata.IccProfile = null;
            image.Metadata.IptcProfile = null;
            image.Metadata.XmpProfile = null;

            image.Metadata.HorizontalResolution = 96;
            image.Metadata.VerticalResolution = 96;
            image.Metadata.ResolutionUnits = PixelResolutionUnit.PixelsPerInch;
        }
    }
}
