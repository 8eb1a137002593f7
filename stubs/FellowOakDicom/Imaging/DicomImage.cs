// Stand-in for fo-dicom's FellowOakDicom.Imaging.DicomImage: renders one frame of uncompressed MONOCHROME1/2 (8 or 16
// bits, modality rescale, window from the dataset or the frame's min/max) or 8-bit RGB pixel data to BGRA.
using System;
using System.IO;
using Microsoft.Extensions.DependencyInjection;

namespace FellowOakDicom.Imaging
{
    public class DicomImage
    {
        private readonly DicomDataset _dataset;

        public DicomImage(string fileName)
        {
            _dataset = DicomFile.Open(fileName).Dataset;
        }

        public IImage RenderImage(int frame = 0)
        {
            var manager = DicomSetupBuilder.Services?.GetService<IImageManager>()
                ?? throw new InvalidOperationException("No image manager registered: set one up with DicomSetupBuilder");
            int rows = _dataset.GetSingleValueOrDefault(DicomTag.Rows, 0), columns = _dataset.GetSingleValueOrDefault(DicomTag.Columns, 0);
            int samples = _dataset.GetSingleValueOrDefault(DicomTag.SamplesPerPixel, 1), bits = _dataset.GetSingleValueOrDefault(DicomTag.BitsAllocated, 8);
            if (!_dataset.Items.TryGetValue(DicomTag.PixelData.Key, out var item) || !(item is DicomElement pixels) || pixels.Encapsulated)
                throw new NotSupportedException("Pixel data is missing or compressed");
            if (bits != 8 && bits != 16 || samples == 3 && bits != 8)
                throw new NotSupportedException($"{samples} samples of {bits} bits are not supported");

            var count = rows * columns;
            var data = pixels.Data;
            var offset = frame * count * samples * bits / 8;
            var bgra = new byte[count * 4];
            if (offset + count * samples * bits / 8 > data.Length)
                throw new InvalidDataException($"Pixel data holds no frame {frame}");

            if (samples == 3)
            {
                var planar = _dataset.GetSingleValueOrDefault(DicomTag.PlanarConfiguration, 0) == 1;
                for (var i = 0; i < count; i++)
                    for (var c = 0; c < 3; c++)
                        bgra[i * 4 + 2 - c] = data[offset + (planar ? c * count + i : i * 3 + c)];
            }
            else
            {
                int stored = _dataset.GetSingleValueOrDefault(DicomTag.BitsStored, bits);
                var signed = _dataset.GetSingleValueOrDefault(DicomTag.PixelRepresentation, 0) == 1;
                double slope = _dataset.GetSingleValueOrDefault(DicomTag.RescaleSlope, 1.0), intercept = _dataset.GetSingleValueOrDefault(DicomTag.RescaleIntercept, 0.0);
                var values = new double[count];
                double min = double.MaxValue, max = double.MinValue;
                for (var i = 0; i < count; i++)
                {
                    var raw = (bits == 8 ? data[offset + i] : BitConverter.ToUInt16(data, offset + i * 2)) & ((1 << stored) - 1);
                    if (signed && (raw & 1 << stored - 1) != 0)
                        raw -= 1 << stored;
                    values[i] = raw * slope + intercept;
                    min = Math.Min(min, values[i]);
                    max = Math.Max(max, values[i]);
                }

                double width = _dataset.GetValueOrDefault(DicomTag.WindowWidth, 0, 0.0), center = _dataset.GetValueOrDefault(DicomTag.WindowCenter, 0, 0.0);
                if (width < 1)
                {
                    width = Math.Max(max - min, 1);
                    center = (max + min) / 2;
                }
                var inverse = _dataset.GetSingleValueOrDefault(DicomTag.PhotometricInterpretation, "") == "MONOCHROME1";
                for (var i = 0; i < count; i++)
                {
                    var y = (byte)Math.Round(255 * Math.Min(1, Math.Max(0, (values[i] - (center - 0.5)) / Math.Max(width - 1, 1) + 0.5)));
                    bgra[i * 4] = bgra[i * 4 + 1] = bgra[i * 4 + 2] = inverse ? (byte)(255 - y) : y;
                }
            }

            for (var i = 3; i < bgra.Length; i += 4)
                bgra[i] = 255;
            return manager.CreateImage(columns, rows, bgra);
        }
    }
}
