// Shared by the device stand-ins (not a vendor part): the "how many devices are connected" switch
// (environment variable <FAMILY>_DEVICES, default 1; 0 = none, 2 = several), synthetic gradient
// images, packed DIBs and small uncompressed DICOM files and volumes (written through the fo-dicom stand-in).
using System;
using System.IO;
using FellowOakDicom;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Acquisition_Agent.StandIns
{
    internal static class StandIn
    {
        public static int Devices(string family) =>
            int.TryParse(Environment.GetEnvironmentVariable(family + "_DEVICES"), out var n) ? n : 1;

        /// <summary>8-bit diagonal gradient with a darker disc in the middle.</summary>
        public static byte[] Gradient8(int width, int height)
        {
            var data = new byte[width * height];
            for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var dx = x - width / 2.0; var dy = y - height / 2.0;
                var value = 40 + 180 * (x + y) / (width + height);
                data[y * width + x] = (byte)(dx * dx + dy * dy < width * width / 16.0 ? value / 2 : value);
            }
            return data;
        }

        /// <summary>The same picture as 16-bit little-endian samples.</summary>
        public static byte[] Gradient16(int width, int height)
        {
            var eight = Gradient8(width, height);
            var data = new byte[eight.Length * 2];
            for (var i = 0; i < eight.Length; i++) { data[i * 2] = eight[i]; data[i * 2 + 1] = eight[i]; }
            return data;
        }

        public static Image<L8> Image8(int width, int height) => Image.LoadPixelData<L8>(Gradient8(width, height), width, height);

        /// <summary>A sensor's named image filter: "No Filter" keeps the image as taken; the others and the device default (null) sharpen it.</summary>
        public static Image<L8> Filtered(Image<L8> image, string filter)
        {
            if (filter != "No Filter") image.Mutate(x => x.GaussianSharpen(2f));
            return image;
        }

        public static Image<Rgb24> ColorImage(int width, int height)
        {
            var image = new Image<Rgb24>(width, height);
            for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                image[x, y] = new Rgb24((byte)(120 + 135 * x / width), (byte)(60 + 100 * y / height), 70);
            return image;
        }

        /// <summary>An 8-bit grey packed DIB: header, palette, bottom-up rows.</summary>
        public static byte[] Dib8(int width, int height)
        {
            var stride = (width + 3) & ~3;
            var dib = new byte[40 + 1024 + stride * height];
            var header = new BinaryWriter(new MemoryStream(dib));
            header.Write(40); header.Write(width); header.Write(height); header.Write((short)1); header.Write((short)8);
            header.Write(0); header.Write(stride * height); header.Write(0); header.Write(0); header.Write(256); header.Write(0);
            for (var i = 0; i < 256; i++) { dib[40 + i * 4] = dib[41 + i * 4] = dib[42 + i * 4] = (byte)i; }
            var pixels = Gradient8(width, height);
            for (var y = 0; y < height; y++) Buffer.BlockCopy(pixels, (height - 1 - y) * width, dib, 1064 + y * stride, width);
            return dib;
        }

        public static string NewUid() => "2.25." + BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 0);

        /// <summary>Writes a DICOM Part 10 file (explicit VR little endian) with 16-bit MONOCHROME2 pixels, through fo-dicom.</summary>
        public static void WriteDicom(string path, int width, int height, byte[] pixels16, string modality, string model,
            double spacingMm, string patientId = "", string patientName = "", string seriesUid = null, int instance = 1)
        {
            new DicomFile(new DicomDataset()
                .AddOrUpdate(DicomTag.SOPClassUID, modality == "CT" ? "1.2.840.10008.5.1.4.1.1.2" : "1.2.840.10008.5.1.4.1.1.1.3")
                .AddOrUpdate(DicomTag.SOPInstanceUID, NewUid())
                .AddOrUpdate(DicomTag.Modality, modality)
                .AddOrUpdate(DicomTag.ManufacturerModelName, model)
                .AddOrUpdate(DicomTag.PatientName, patientName)
                .AddOrUpdate(DicomTag.PatientID, patientId)
                .AddOrUpdate(DicomTag.ImagerPixelSpacing, spacingMm, spacingMm)
                .AddOrUpdate(DicomTag.SeriesInstanceUID, seriesUid ?? NewUid())
                .AddOrUpdate(DicomTag.InstanceNumber, instance)
                .AddOrUpdate(DicomTag.ImagePositionPatient, 0, 0, instance * spacingMm)
                .AddOrUpdate(DicomTag.SamplesPerPixel, (ushort)1)
                .AddOrUpdate(DicomTag.PhotometricInterpretation, "MONOCHROME2")
                .AddOrUpdate(DicomTag.Rows, (ushort)height)
                .AddOrUpdate(DicomTag.Columns, (ushort)width)
                .AddOrUpdate(DicomTag.PixelSpacing, spacingMm, spacingMm)
                .AddOrUpdate(DicomTag.BitsAllocated, (ushort)16)
                .AddOrUpdate(DicomTag.BitsStored, (ushort)16)
                .AddOrUpdate(DicomTag.HighBit, (ushort)15)
                .AddOrUpdate(DicomTag.PixelRepresentation, (ushort)0)
                .AddOrUpdate(DicomTag.PixelData, pixels16)).Save(path);
        }

        /// <summary>A small CT volume: one slice file per plane, named prefix0001.dcm ...</summary>
        public static string[] WriteVolume(string folder, string prefix, string patientId, string patientName)
        {
            Directory.CreateDirectory(folder);
            const int size = 128, slices = 32;
            var series = NewUid();
            var files = new string[slices];
            for (var i = 0; i < slices; i++)
            {
                files[i] = Path.Combine(folder, $"{prefix}{i + 1:0000}.dcm");
                WriteDicom(files[i], size, size, Gradient16(size, size), "CT", "Stand-in CBCT", 0.25, patientId, patientName, series, i + 1);
            }
            return files;
        }
    }
}
