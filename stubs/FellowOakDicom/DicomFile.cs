// Stand-in for fo-dicom's FellowOakDicom.DicomFile and FileReadOption: a DICOM Part 10 file (file meta group plus dataset).
using System.IO;
using System.Threading.Tasks;
using FellowOakDicom.IO;
using FellowOakDicom.IO.Writer;

namespace FellowOakDicom
{
    public enum FileReadOption
    {
        Default,
        ReadLargeOnDemand,
        SkipLargeTags,
        ReadAll
    }

    public class DicomFile
    {
        internal readonly DicomDataset FileMetaInfo = new DicomDataset();

        public DicomDataset Dataset { get; } = new DicomDataset();

        public DicomFile()
        {
        }

        /// <summary>A new file for the dataset, in explicit VR little endian.</summary>
        public DicomFile(DicomDataset dataset)
        {
            Dataset = dataset;
            FileMetaInfo.AddOrUpdate(DicomTag.TransferSyntaxUID, "1.2.840.10008.1.2.1");
        }

        internal bool IsImplicitVR => FileMetaInfo.GetSingleValueOrDefault(DicomTag.TransferSyntaxUID, "") == "1.2.840.10008.1.2";

        public static DicomFile Open(string fileName, FileReadOption readOption = FileReadOption.Default, int largeObjectSize = 0)
        {
            return DicomReader.Read(File.ReadAllBytes(fileName), readOption == FileReadOption.SkipLargeTags
                ? (largeObjectSize > 0 ? largeObjectSize : 64 * 1024)
                : int.MaxValue);
        }

        public static Task<DicomFile> OpenAsync(string fileName, FileReadOption readOption = FileReadOption.Default)
        {
            return Task.Run(() => Open(fileName, readOption));
        }

        public void Save(string fileName)
        {
            if (Dataset.TryGetString(DicomTag.SOPClassUID, out var sopClass))
                FileMetaInfo.AddOrUpdate(DicomTag.MediaStorageSOPClassUID, sopClass);
            if (Dataset.TryGetString(DicomTag.SOPInstanceUID, out var sopInstance))
                FileMetaInfo.AddOrUpdate(DicomTag.MediaStorageSOPInstanceUID, sopInstance);
            File.WriteAllBytes(fileName, DicomWriter.Write(this));
        }

        public Task SaveAsync(string fileName)
        {
            return Task.Run(() => Save(fileName));
        }
    }
}
