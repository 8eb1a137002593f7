// Stand-in for fo-dicom's FellowOakDicom.DicomAnonymizer: a subset of the DICOM Basic Application Level
// Confidentiality Profile (blank, remove, replace UIDs consistently; private tags removed), applied in sequences too.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace FellowOakDicom
{
    public class DicomAnonymizer
    {
        private static readonly HashSet<uint> Blanked = Keys(DicomTag.PatientName, DicomTag.PatientID, DicomTag.PatientBirthDate,
            DicomTag.PatientSex, DicomTag.StudyDate, DicomTag.StudyTime, DicomTag.AccessionNumber, DicomTag.ReferringPhysicianName,
            DicomTag.StudyID);

        private static readonly HashSet<uint> Removed = Keys(DicomTag.InstitutionName, DicomTag.InstitutionAddress,
            DicomTag.StationName, DicomTag.PerformingPhysicianName, DicomTag.OperatorsName, DicomTag.OtherPatientIDs,
            DicomTag.OtherPatientNames, DicomTag.PatientAge, DicomTag.PatientAddress, DicomTag.PatientComments,
            DicomTag.DeviceSerialNumber);

        private static readonly HashSet<uint> ReplacedUids = Keys(DicomTag.SOPInstanceUID, DicomTag.ReferencedSOPInstanceUID,
            DicomTag.StudyInstanceUID, DicomTag.SeriesInstanceUID, DicomTag.FrameOfReferenceUID);

        private readonly Dictionary<string, string> _uids = new Dictionary<string, string>();

        private static HashSet<uint> Keys(params DicomTag[] tags) => new HashSet<uint>(tags.Select(tag => tag.Key));

        public void AnonymizeInPlace(DicomFile file)
        {
            Anonymize(file.Dataset);
        }

        private void Anonymize(DicomDataset dataset)
        {
            foreach (var key in dataset.Items.Keys.ToList())
            {
                var item = dataset.Items[key];
                if ((key >> 16 & 1) == 1 || Removed.Contains(key))
                    dataset.Items.Remove(key);
                else if (item is DicomSequence sequence)
                    foreach (var child in sequence.Items)
                        Anonymize(child);
                else if (Blanked.Contains(key))
                    ((DicomElement)item).Data = new byte[0];
                else if (ReplacedUids.Contains(key))
                {
                    var uid = DicomDataset.Text.GetString(((DicomElement)item).Data).TrimEnd(' ', '\0');
                    if (!_uids.TryGetValue(uid, out var replacement))
                        _uids[uid] = replacement = "2.25." + new BigInteger(Guid.NewGuid().ToByteArray().Concat(new byte[1]).ToArray());
                    dataset.SetText(key, replacement);
                }
            }
        }
    }
}
