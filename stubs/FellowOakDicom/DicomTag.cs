// Stand-in for fo-dicom's FellowOakDicom.DicomTag: the tags the project names, each with its dictionary VR.
using System.Collections.Generic;

namespace FellowOakDicom
{
    public sealed class DicomTag
    {
        private static readonly Dictionary<uint, string> Vrs = new Dictionary<uint, string>();

        internal readonly uint Key;

        private DicomTag(ushort group, ushort element, string vr)
        {
            Key = (uint)(group << 16 | element);
            Vrs[Key] = vr;
        }

        internal static string VrOf(uint key) => Vrs.TryGetValue(key, out var vr) ? vr : "UN";

        public static readonly DicomTag PatientName = new DicomTag(0x0010, 0x0010, "PN");
        public static readonly DicomTag PatientID = new DicomTag(0x0010, 0x0020, "LO");
        public static readonly DicomTag PatientBirthDate = new DicomTag(0x0010, 0x0030, "DA");
        public static readonly DicomTag PatientSex = new DicomTag(0x0010, 0x0040, "CS");
        public static readonly DicomTag Modality = new DicomTag(0x0008, 0x0060, "CS");
        public static readonly DicomTag ManufacturerModelName = new DicomTag(0x0008, 0x1090, "LO");
        public static readonly DicomTag ImagerPixelSpacing = new DicomTag(0x0018, 0x1164, "DS");
        public static readonly DicomTag FrameContentSequence = new DicomTag(0x0020, 0x9111, "SQ");
        public static readonly DicomTag PlanePositionSequence = new DicomTag(0x0020, 0x9113, "SQ");
        public static readonly DicomTag PixelValueTransformationSequence = new DicomTag(0x0028, 0x9145, "SQ");
        public static readonly DicomTag SharedFunctionalGroupsSequence = new DicomTag(0x5200, 0x9229, "SQ");
        public static readonly DicomTag PerFrameFunctionalGroupsSequence = new DicomTag(0x5200, 0x9230, "SQ");

        internal static readonly DicomTag MediaStorageSOPClassUID = new DicomTag(0x0002, 0x0002, "UI");
        internal static readonly DicomTag MediaStorageSOPInstanceUID = new DicomTag(0x0002, 0x0003, "UI");
        internal static readonly DicomTag TransferSyntaxUID = new DicomTag(0x0002, 0x0010, "UI");
        public static readonly DicomTag SOPClassUID = new DicomTag(0x0008, 0x0016, "UI");
        public static readonly DicomTag SOPInstanceUID = new DicomTag(0x0008, 0x0018, "UI");
        internal static readonly DicomTag ReferencedSOPInstanceUID = new DicomTag(0x0008, 0x1155, "UI");
        internal static readonly DicomTag StudyInstanceUID = new DicomTag(0x0020, 0x000D, "UI");
        public static readonly DicomTag SeriesInstanceUID = new DicomTag(0x0020, 0x000E, "UI");
        public static readonly DicomTag InstanceNumber = new DicomTag(0x0020, 0x0013, "IS");
        public static readonly DicomTag ImagePositionPatient = new DicomTag(0x0020, 0x0032, "DS");
        internal static readonly DicomTag FrameOfReferenceUID = new DicomTag(0x0020, 0x0052, "UI");
        internal static readonly DicomTag StudyDate = new DicomTag(0x0008, 0x0020, "DA");
        internal static readonly DicomTag StudyTime = new DicomTag(0x0008, 0x0030, "TM");
        internal static readonly DicomTag AccessionNumber = new DicomTag(0x0008, 0x0050, "SH");
        internal static readonly DicomTag ReferringPhysicianName = new DicomTag(0x0008, 0x0090, "PN");
        internal static readonly DicomTag StudyID = new DicomTag(0x0020, 0x0010, "SH");
        internal static readonly DicomTag InstitutionName = new DicomTag(0x0008, 0x0080, "LO");
        internal static readonly DicomTag InstitutionAddress = new DicomTag(0x0008, 0x0081, "ST");
        internal static readonly DicomTag StationName = new DicomTag(0x0008, 0x1010, "SH");
        internal static readonly DicomTag PerformingPhysicianName = new DicomTag(0x0008, 0x1050, "PN");
        internal static readonly DicomTag OperatorsName = new DicomTag(0x0008, 0x1070, "PN");
        internal static readonly DicomTag OtherPatientIDs = new DicomTag(0x0010, 0x1000, "LO");
        internal static readonly DicomTag OtherPatientNames = new DicomTag(0x0010, 0x1001, "PN");
        internal static readonly DicomTag PatientAge = new DicomTag(0x0010, 0x1010, "AS");
        internal static readonly DicomTag PatientAddress = new DicomTag(0x0010, 0x1040, "LO");
        internal static readonly DicomTag PatientComments = new DicomTag(0x0010, 0x4000, "LT");
        internal static readonly DicomTag DeviceSerialNumber = new DicomTag(0x0018, 0x1000, "LO");
        public static readonly DicomTag SamplesPerPixel = new DicomTag(0x0028, 0x0002, "US");
        public static readonly DicomTag PhotometricInterpretation = new DicomTag(0x0028, 0x0004, "CS");
        internal static readonly DicomTag PlanarConfiguration = new DicomTag(0x0028, 0x0006, "US");
        public static readonly DicomTag Rows = new DicomTag(0x0028, 0x0010, "US");
        public static readonly DicomTag Columns = new DicomTag(0x0028, 0x0011, "US");
        public static readonly DicomTag PixelSpacing = new DicomTag(0x0028, 0x0030, "DS");
        public static readonly DicomTag BitsAllocated = new DicomTag(0x0028, 0x0100, "US");
        public static readonly DicomTag BitsStored = new DicomTag(0x0028, 0x0101, "US");
        public static readonly DicomTag HighBit = new DicomTag(0x0028, 0x0102, "US");
        public static readonly DicomTag PixelRepresentation = new DicomTag(0x0028, 0x0103, "US");
        internal static readonly DicomTag WindowCenter = new DicomTag(0x0028, 0x1050, "DS");
        internal static readonly DicomTag WindowWidth = new DicomTag(0x0028, 0x1051, "DS");
        internal static readonly DicomTag RescaleIntercept = new DicomTag(0x0028, 0x1052, "DS");
        internal static readonly DicomTag RescaleSlope = new DicomTag(0x0028, 0x1053, "DS");
        public static readonly DicomTag PixelData = new DicomTag(0x7FE0, 0x0010, "OW");
    }
}
