// Stand-in for fo-dicom's DICOM stream reader: parses Part 10 files in implicit or explicit VR little endian, with
// sequences and items of defined or undefined length; encapsulated (compressed) pixel data is kept as undecoded bytes.
using System;
using System.IO;
using System.Text;

namespace FellowOakDicom.IO
{
    public static class DicomReader
    {
        internal const uint Undefined = 0xFFFFFFFF;
        internal const uint Item = 0xFFFEE000, ItemDelimitation = 0xFFFEE00D, SequenceDelimitation = 0xFFFEE0DD;

        internal static bool IsLongVR(string vr) => "OB OD OF OL OV OW SQ SV UC UN UR UT UV".Contains(vr);

        internal static DicomFile Read(byte[] bytes, int largeObjectSize)
        {
            if (bytes.Length < 132 || Encoding.ASCII.GetString(bytes, 128, 4) != "DICM")
                throw new InvalidDataException("Not a DICOM Part 10 file: no DICM prefix");

            var file = new DicomFile();
            var position = 132;
            ReadDataset(bytes, ref position, bytes.Length, false, file.FileMetaInfo, int.MaxValue, true);
            var syntax = file.FileMetaInfo.GetSingleValueOrDefault(DicomTag.TransferSyntaxUID, "");
            if (syntax == "1.2.840.10008.1.2.2" || syntax == "1.2.840.10008.1.2.1.99")
                throw new NotSupportedException("Transfer syntax not supported: " + syntax);
            ReadDataset(bytes, ref position, bytes.Length, file.IsImplicitVR, file.Dataset, largeObjectSize, false);
            return file;
        }

        private static uint Tag(byte[] b, int p) => (uint)(BitConverter.ToUInt16(b, p) << 16 | BitConverter.ToUInt16(b, p + 2));

        private static void ReadDataset(byte[] b, ref int p, int end, bool implicitVR, DicomDataset dataset, int largeObjectSize, bool metaOnly)
        {
            while (p + 8 <= end)
            {
                var tag = Tag(b, p);
                if (tag == ItemDelimitation)
                {
                    p += 8;
                    return;
                }
                if (metaOnly && tag >> 16 != 0x0002)
                    return;

                string vr;
                uint length;
                if (implicitVR)
                {
                    vr = DicomTag.VrOf(tag);
                    length = BitConverter.ToUInt32(b, p + 4);
                    p += 8;
                }
                else
                {
                    vr = Encoding.ASCII.GetString(b, p + 4, 2);
                    var isLong = IsLongVR(vr);
                    length = isLong ? BitConverter.ToUInt32(b, p + 8) : BitConverter.ToUInt16(b, p + 6);
                    p += isLong ? 12 : 8;
                }

                if (vr == "SQ" || (length == Undefined && tag != DicomTag.PixelData.Key)
                    || (vr == "UN" && length >= 8 && Tag(b, p) == Item))
                {
                    dataset.Items[tag] = ReadSequence(b, ref p, length == Undefined ? end : p + (int)length, implicitVR, largeObjectSize);
                    continue;
                }

                var start = p;
                var encapsulated = length == Undefined;
                if (encapsulated)
                {
                    while (Tag(b, p) != SequenceDelimitation)
                        p += 8 + (int)BitConverter.ToUInt32(b, p + 4);
                    length = (uint)(p - start);
                    p += 8;
                }
                else
                {
                    p += (int)length;
                }

                if (length <= largeObjectSize)
                {
                    var data = new byte[length];
                    Buffer.BlockCopy(b, start, data, 0, data.Length);
                    dataset.Items[tag] = new DicomElement { VR = vr, Data = data, Encapsulated = encapsulated };
                }
            }
        }

        private static DicomSequence ReadSequence(byte[] b, ref int p, int end, bool implicitVR, int largeObjectSize)
        {
            var sequence = new DicomSequence();
            while (p + 8 <= end)
            {
                var tag = Tag(b, p);
                var length = BitConverter.ToUInt32(b, p + 4);
                p += 8;
                if (tag == SequenceDelimitation)
                    break;
                if (tag != Item)
                    throw new InvalidDataException($"Expected a sequence item at offset {p - 8}");

                var item = new DicomDataset();
                ReadDataset(b, ref p, length == Undefined ? end : p + (int)length, implicitVR, item, largeObjectSize, false);
                sequence.Items.Add(item);
            }
            return sequence;
        }
    }
}
