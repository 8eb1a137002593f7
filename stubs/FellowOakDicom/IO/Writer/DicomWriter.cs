// Stand-in for fo-dicom's DICOM file writer: writes the file meta group (explicit VR) and the dataset in the file's
// own little-endian transfer syntax; sequences and items are written with undefined length.
using System.IO;
using System.Text;
using static FellowOakDicom.IO.DicomReader;

namespace FellowOakDicom.IO.Writer
{
    public static class DicomWriter
    {
        internal static byte[] Write(DicomFile file)
        {
            var meta = new MemoryStream();
            WriteDataset(new BinaryWriter(meta), file.FileMetaInfo, false);

            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(new byte[128]);
            writer.Write(Encoding.ASCII.GetBytes("DICM"));
            WriteHeader(writer, 0x00020000, "UL", 4, false);
            writer.Write((uint)meta.Length);
            meta.WriteTo(stream);
            WriteDataset(writer, file.Dataset, file.IsImplicitVR);
            return stream.ToArray();
        }

        private static void WriteHeader(BinaryWriter writer, uint tag, string vr, uint length, bool implicitVR)
        {
            writer.Write((ushort)(tag >> 16));
            writer.Write((ushort)tag);
            if (!implicitVR && tag >> 16 != 0xFFFE)
            {
                writer.Write(Encoding.ASCII.GetBytes(vr));
                if (!IsLongVR(vr))
                {
                    writer.Write((ushort)length);
                    return;
                }
                writer.Write((ushort)0);
            }
            writer.Write(length);
        }

        private static void WriteDataset(BinaryWriter writer, DicomDataset dataset, bool implicitVR)
        {
            foreach (var pair in dataset.Items)
            {
                if ((pair.Key & 0xFFFF) == 0)
                    continue;

                if (pair.Value is DicomSequence sequence)
                {
                    WriteHeader(writer, pair.Key, "SQ", Undefined, implicitVR);
                    foreach (var item in sequence.Items)
                    {
                        WriteHeader(writer, Item, null, Undefined, implicitVR);
                        WriteDataset(writer, item, implicitVR);
                        WriteHeader(writer, ItemDelimitation, null, 0, implicitVR);
                    }
                    WriteHeader(writer, SequenceDelimitation, null, 0, implicitVR);
                    continue;
                }

                var element = (DicomElement)pair.Value;
                WriteHeader(writer, pair.Key, element.VR, element.Encapsulated ? Undefined : (uint)element.Data.Length, implicitVR);
                writer.Write(element.Data);
                if (element.Encapsulated)
                    WriteHeader(writer, SequenceDelimitation, null, 0, implicitVR);
            }
        }
    }
}
