using System;
using System.IO;
using System.Linq;
using BitMiracle.LibTiff.Classic;
using ImageUtility;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Agent.Common.Tests
{
    public class ImageUtilityTests
    {
        [Fact]
        public void SanitizeGrayscaleRotatesFiltersAndMakesPngs()
        {
            using (var image = new Image<L8>(400, 200))
            {
                image.ProcessPixelRows(rows =>
                {
                    for (var y = 0; y < rows.Height; y++)
                    {
                        var row = rows.GetRowSpan(y);
                        for (var x = 0; x < row.Length; x++)
                            row[x] = new L8((byte)(x * 255 / 399));
                    }
                });
                var result = BitmapHelper.SanitizeBitmap(image, new SanitizeSettings
                {
                    RotateFlipType = RotateFlipType.Rotate90FlipNone, ApplyGamma = true, ApplyPreMedian = true, ApplyUnsharpMask = true, ApplyPostMedian = true
                });

                using (var full = Image.Load<L8>(result[0], out var format))
                {
                    Assert.Equal("PNG", format.Name);
                    Assert.Equal(new Size(200, 400), full.Size());
                    Assert.True(full[100, 5].PackedValue < 20 && full[100, 394].PackedValue > 235);
                }
                using (var thumbnail = Image.Load(result[1]))
                    Assert.Equal(new Size(120, 240), thumbnail.Size());
            }
        }

        [Fact]
        public void SanitizeColourSkipsTheFiltersAndMakesJpegs()
        {
            using (var image = new Image<Rgb24>(400, 200, new Rgb24(200, 30, 30)))
            {
                var result = BitmapHelper.SanitizeBitmap(image, new SanitizeSettings { CreateGrayscale = false, RotateFlipType = RotateFlipType.Rotate90FlipNone });

                using (var full = Image.Load<Rgb24>(result[0], out var format))
                {
                    Assert.Equal("JPEG", format.Name);
                    Assert.Equal(new Size(400, 200), full.Size());
                    Assert.True(full[10, 10].R > 180 && full[10, 10].G < 50);
                }
                using (var thumbnail = Image.Load(result[1]))
                    Assert.Equal(new Size(320, 160), thumbnail.Size());
            }
        }

        [Fact]
        public unsafe void AutoExposureStretchesTheActiveAreaAndFillsTheInactiveOne()
        {
            var pixels = Enumerable.Range(0, 64 * 64).Select(i => (ushort)(1000 + i % 3000)).ToArray();
            using (var mask = new Image<L8>(64, 64))
            {
                mask[0, 0] = new L8(255);
                fixed (ushort* image = pixels)
                    Assert.True(AutoExposure.Apply((IntPtr)image, mask, 64, 64, true));
            }
            Assert.Equal(65535, pixels[0]);
            Assert.True(pixels.Skip(1).Max() > 60000);
        }

        [Fact]
        public unsafe void AutoExposureLeavesAnImageWithoutActivePixelsAlone()
        {
            var pixels = new ushort[] { 10, 20, 30, 40 };
            using (var mask = new Image<L8>(2, 2, new L8(255)))
            {
                fixed (ushort* image = pixels)
                    Assert.False(AutoExposure.Apply((IntPtr)image, mask, 2, 2));
            }
            Assert.Equal(new ushort[] { 10, 20, 30, 40 }, pixels);
        }

        [Fact]
        public void LoadTiffScales12BitGrayscaleTo8Bit()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".tif");
            using (var tiff = Tiff.Open(path, "w"))
            {
                tiff.SetField(TiffTag.IMAGEWIDTH, 4);
                tiff.SetField(TiffTag.IMAGELENGTH, 2);
                tiff.SetField(TiffTag.BITSPERSAMPLE, 16);
                tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                tiff.SetField(TiffTag.ROWSPERSTRIP, 2);
                var line = new byte[8];
                Buffer.BlockCopy(new ushort[] { 0, 1600, 3200, 4000 }, 0, line, 0, 8);
                tiff.WriteScanline(line, 0);
                tiff.WriteScanline(line, 1);
            }

            Assert.True(BitmapHelper.IsTiffFile(path));
            using (var image = (Image<L8>)BitmapHelper.LoadTiffFromFile(path))
                Assert.Equal(new byte[] { 0, 100, 200, 250 }, Enumerable.Range(0, 4).Select(x => image[x, 1].PackedValue));
        }
    }
}
