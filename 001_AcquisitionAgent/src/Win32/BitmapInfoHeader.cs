using System;
using System.Runtime.InteropServices;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Acquisition_Agent.Win32
{
    /// <summary>
    /// The BITMAPINFOHEADER at the start of a packed DIB.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfoHeader
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;

        /// <summary>
        /// Reads an uncompressed packed DIB (header, colour table, rows padded to 4 bytes). 8-bit
        /// images go through their colour table, 16-bit images are read as grayscale.
        /// </summary>
        public static Image DibToImage(IntPtr dib)
        {
            var header = Marshal.PtrToStructure<BitmapInfoHeader>(dib);
            int width = header.biWidth;
            int height = Math.Abs(header.biHeight);
            int bytesPerPixel = header.biBitCount / 8;
            int stride = (width * header.biBitCount + 31) / 32 * 4;
            int colors = header.biBitCount <= 8 ? (int)(header.biClrUsed != 0 ? header.biClrUsed : 1u << header.biBitCount) : 0;

            var palette = new byte[colors * 4];
            Marshal.Copy(dib + (int)header.biSize, palette, 0, palette.Length);

            // The rows are packed without padding and, for 8-bit, expanded to RGB.
            var pixelSize = header.biBitCount == 8 ? 3 : bytesPerPixel;
            var row = new byte[stride];
            var pixels = new byte[width * height * pixelSize];
            var bits = dib + (int)header.biSize + palette.Length;
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(bits + y * stride, row, 0, stride);
                if (header.biBitCount != 8)
                {
                    Buffer.BlockCopy(row, 0, pixels, y * width * pixelSize, width * pixelSize);
                    continue;
                }

                for (int x = 0; x < width; x++)
                {
                    int i = (y * width + x) * 3, c = row[x] * 4;
                    pixels[i] = palette[c + 2];
                    pixels[i + 1] = palette[c + 1];
                    pixels[i + 2] = palette[c];
                }
            }

            Image image;
            switch (header.biBitCount)
            {
                case 8:
                    image = Image.LoadPixelData<Rgb24>(pixels, width, height);
                    break;
                case 16:
                    image = Image.LoadPixelData<L16>(pixels, width, height);
                    break;
                case 24:
                    image = Image.LoadPixelData<Bgr24>(pixels, width, height);
                    break;
                case 32:
                    image = Image.LoadPixelData<Bgra32>(pixels, width, height);
                    break;
                default:
                    throw new NotSupportedException($"A DIB with {header.biBitCount} bits per pixel is not supported.");
            }

            // A positive height means the rows are stored bottom-up.
            if (header.biHeight > 0)
                image.Mutate(x => x.Flip(FlipMode.Vertical));

            return image;
        }
    }
}
