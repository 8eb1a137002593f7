// Stand-in for the J. Morita i-Dixel COM libraries (JMPATIENTINFOLib, JMACCESSIMAGELib). It behaves
// like a running i-Dixel with its own patient list: opening a patient it does not know gives
// error 989 until the patient is created; three seconds after a patient is opened a new image is
// taken: it joins the patient's image list (FindImageInfo / TransferImageFile) and is exported to
// %TEMP%\IDixel as <uid>.ini/.bmp/.txt plus a folder of DICOM slices. IDIXEL_DEVICES=0 means
// i-Dixel is not running (every call reports error 999).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Acquisition_Agent.StandIns;
using JMACCESSIMAGELib;
using SixLabors.ImageSharp;

namespace JMPATIENTINFOLib
{
    public interface IPatientInfo
    {
        string strPatientID { get; set; }
        string strPatientInformation { get; set; }
        string strImageUID { get; set; }
        string strInformationFrom3DX { get; }
        void CreatePatient();
        void ChangePatient();
        void OpenPatient();
        void OpenPatientWithImageUID();
    }

    public class PatientInfoClass : IPatientInfo
    {
        private Timer _exposure;

        public string strPatientID { get; set; }
        public string strPatientInformation { get; set; }
        public string strImageUID { get; set; }
        public string strInformationFrom3DX { get; private set; }

        private void Result(int code, string contents = "")
        {
            if (StandIn.Devices("IDIXEL") == 0) (code, contents) = (999, "i-Dixel is not running");
            strInformationFrom3DX = $"ErrorCode={code}\nErrorTitle={(code == 0 ? "" : "i-Dixel")}\nErrorContents={contents}";
        }

        public void CreatePatient()
        {
            lock (IDixelStore.Patients) IDixelStore.Patients[strPatientID] = new List<string>();
            Result(0);
        }

        public void ChangePatient() => Result(0);

        public void OpenPatient()
        {
            bool known;
            lock (IDixelStore.Patients) known = IDixelStore.Patients.ContainsKey(strPatientID);
            Result(known ? 0 : 989, known ? "" : "Patient not found");
            if (!known || StandIn.Devices("IDIXEL") == 0) return;
            var patientId = strPatientID;
            _exposure?.Dispose();
            _exposure = new Timer(_ => IDixelStore.TakeImage(patientId), null, 3000, Timeout.Infinite);
        }

        public void OpenPatientWithImageUID()
        {
            bool known;
            lock (IDixelStore.Patients) known = IDixelStore.Patients.Values.Any(images => images.Contains(strImageUID));
            Result(known ? 0 : 991, known ? "" : "Image not found");
        }
    }
}

namespace JMACCESSIMAGELib
{
    public class ImageInfo
    {
        public string lpszUID;
        public string lpszPart;
    }

    public class ModalityInfo
    {
        public ImageInfo[] Images;

        public ImageInfo get_sImageInfo(int index) => index <= Images.Length ? Images[index - 1] : null;
    }

    public class StudyInfo
    {
        public ModalityInfo Modality;

        public ModalityInfo get_sModality(int index) => index == 1 ? Modality : null;
    }

    public class PatientCaseInfoGroup
    {
        public StudyInfo Study;

        public StudyInfo get_sStudyInfo(int index) => index == 1 ? Study : null;
    }

    public interface IAccessImage
    {
        PatientCaseInfoGroup dsptchPatientCaseInfoGroup { get; }
        int FindImageInfo(string studyId, string patientId, int modality, string workFolder);
        int TransferImageFile(string imageUid, string folder, string fileName, int format, int option);
    }

    public class AccessImageClass : IAccessImage
    {
        public PatientCaseInfoGroup dsptchPatientCaseInfoGroup { get; private set; } = new PatientCaseInfoGroup();

        public int FindImageInfo(string studyId, string patientId, int modality, string workFolder)
        {
            if (StandIn.Devices("IDIXEL") == 0) return 999;
            string[] images;
            lock (IDixelStore.Patients) images = IDixelStore.Patients.TryGetValue(patientId, out var list) ? list.ToArray() : new string[0];
            var infos = images.Select(uid => new ImageInfo { lpszUID = uid, lpszPart = "8,9" }).ToArray();
            dsptchPatientCaseInfoGroup = new PatientCaseInfoGroup { Study = new StudyInfo { Modality = new ModalityInfo { Images = infos } } };
            return 0;
        }

        public int TransferImageFile(string imageUid, string folder, string fileName, int format, int option)
        {
            lock (IDixelStore.Patients)
                if (!IDixelStore.Patients.Values.Any(images => images.Contains(imageUid))) return 991;
            using (var image = StandIn.Image8(1000, 1400)) image.SaveAsBmp(Path.Combine(folder, fileName));
            return 0;
        }
    }

    internal static class IDixelStore
    {
        public static readonly Dictionary<string, List<string>> Patients = new Dictionary<string, List<string>>();

        private static readonly string ExportFolder = Path.Combine(Path.GetTempPath(), "IDixel");

        public static void TakeImage(string patientId)
        {
            var uid = StandIn.NewUid();
            lock (Patients) Patients[patientId].Add(uid);
            if (!Directory.Exists(ExportFolder)) return;
            var name = Path.Combine(ExportFolder, uid);
            StandIn.WriteVolume(name, "CT", patientId, patientId);
            File.WriteAllText(name + ".txt", "Stand-in i-Dixel export");
            using (var image = StandIn.Image8(1000, 800)) image.SaveAsBmp(name + ".bmp");
            File.WriteAllText(name + ".ini", $"[Patient]\r\nID={patientId}\r\n[Image]\r\nUID={uid}\r\n");
        }
    }
}
