using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Agent.Common.Behaviors;
using Agent.Common.Models;
using GalneZo.Common;
using GalneZo.Common.DataAccess;
using Serilog;
using WebSocketSharp;
using WebSocketSharp.Server;

//
// Agent
// SyncBehavior.cs
//

namespace Agent.Common.WebSockets
{
    /// <summary>
    /// A behavior to handle offline sync
    /// </summary>
    public class SyncBehavior : WebSocketBehavior
    {
        #region Properties

        /// <summary>
        /// Gets or sets the share path where data syncing will take place
        /// </summary>
        public static string SyncPath { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// The handler function for receiving an Agent Message
        /// </summary>
        /// <param name="agentMessage">The deserialized incoming message</param>
        /// <returns>An awaitable task</returns>
        protected override async Task OnMessage(AgentMessage agentMessage)
        {
            switch (agentMessage.Message)
            {
                case "OfflineInfo":
                    StoreOfflineInfo(MessageBroker.Deserialize<OfflineInfo>(agentMessage.Data));
                    break;
                case "CheckForOfflineExams":
                    await PerformOfflineExamCheck();
                    break;
                case "ListOfflinePatients":
                    await SendOfflinePatients();
                    break;
                case "ListOfflineExams":
                    await SendOfflineExams(MessageBroker.Deserialize<OfflinePatient>(agentMessage.Data));
                    break;
                case "ListOfflineImages":
                    await SendOfflineImages(MessageBroker.Deserialize<OfflineExam>(agentMessage.Data));
                    break;
                case "ProcedureSynced":
                   HideOfflineExam(MessageBroker.Deserialize<long>(agentMessage.Data), false);
                    break;
                case "HideProcedure":
                    HideOfflineExam(MessageBroker.Deserialize<long>(agentMessage.Data), true);
                    break;
                default:
                    await base.OnMessage(agentMessage);
                    break;
            }
        }

        /// <summary>
        ///     Called when the WebSocket connection used in the current session has been closed.
        /// </summary>
        /// <returns>A task</returns>
        protected override Task OnClose()
        {
            DataStore.ClearConnectionPools();
            return base.OnClose();
        }

        private void StoreOfflineInfo(OfflineInfo offlineInfo)
        {
            var infoPath = Path.Combine(Directory.GetParent(SyncPath).FullName, "offline.json");
            var storedInfoJson = "";
            var storedInfo = new OfflineInfo();

            try
            {
                storedInfoJson = File.ReadAllText(infoPath);
                storedInfo = MessageBroker.Deserialize<OfflineInfo>(storedInfoJson);
            }
            catch (Exception ex)
            {

                Log.Warning($"Error deserializing the offline info: {ex.Message}");
            }

            if (offlineInfo.CountryCode != storedInfo.CountryCode ||
                offlineInfo.ToothNotation != storedInfo.ToothNotation ||
                offlineInfo.Timezone != storedInfo.Timezone)
            {
                try
                {
                    storedInfoJson = MessageBroker.Serialize(offlineInfo);
                    File.WriteAllText(infoPath, storedInfoJson, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    Log.Warning($"Error writing offline info: {ex.Message}");
                }

            }
        }

        private async Task PerformOfflineExamCheck()
        {
            var dbPath = Path.Combine(SyncPath, "GalneZo.vdb6");
            if (File.Exists(dbPath))
            {
                DataStore.SetConnectionString($"Data Source={dbPath};Pooling=true;Open Mode=SingleProcessReadWrite",
                    DataProvider.VistaDB);

                if (Exam.DoExamsExist())
                {
                    await SendAgentMessage("OfflineExamsAreAvailable");
                }
                
            }
            else
            {
                Log.Error("Sync database path isn't configured!");
            }
        }

        private async Task SendOfflinePatients()
        {
            var patientRows = Exam.GetPatientsWithExams().ToArray();
            var patients = new OfflinePatient[patientRows.Length];
            for (var i = 0; i < patients.Length; i++)
            {
                patients[i] = new OfflinePatient
                {
                    PatientId = (long)patientRows[i]["PatientID"],
                    FirstName = (string)patientRows[i]["FirstName"],
                    LastName = (string)patientRows[i]["LastName"],
                };
                var dob = patientRows[i].GetColumnData<DateTime?>("DateOfBirth", null);
                if (dob.HasValue)
                    patients[i].DateOfBirth = DateTime.SpecifyKind(dob.Value, DateTimeKind.Utc).ToEpochMilliseconds();
            }

            foreach (var patient in patients)
            {
                patient.OfflineImageCount = ExamImage.GetImagesCountByPatientId(patient.PatientId);
            }

            await SendAgentMessage("ListOfflinePatients", patients);
        }

        private async Task SendOfflineExams(OfflinePatient patient)
        {
            var examIds = Exam.GetExamsByPatientId(patient.PatientId).ToArray();
            var exams = new OfflineExam[examIds.Length];
            for (var i = 0; i < examIds.Length; i++)
            {
                var exam = new Exam(examIds[i]);
                exams[i] = new OfflineExam
                {
                    ExamId = exam.ExamId,
                    Category = exam.ExamCategory.ToString(),
                    ProcedureCode = exam.ProcedureCode,
                    Template = exam.Template.ToString(),
                    Name = exam.Name,
                    ExamDate = exam.ExamDate.ToEpochMilliseconds(),
                    OfflineImageCount = ExamImage.GetNonDeletedExamImageCountForExam(exam.ExamId)
                };
            }
            await SendAgentMessage("ListOfflineExams", exams);
        }

        private async Task SendOfflineImages(OfflineExam exam)
        {
            var offlineImages = GetOfflineImages(exam.ExamId);
            foreach (var offlineImage in offlineImages)
            {
                try
                {
                    var imagePath = SyncPath + Path.DirectorySeparatorChar + offlineImage.ImagePath;
                    var thumbnailPath = SyncPath + Path.DirectorySeparatorChar + offlineImage.ThumbnailPath;

                    if (offlineImage.ImageFormat == "Dcm" || offlineImage.ImageFormat == "Zip")
                    {
                        var thumbnailBytes = File.ReadAllBytes(thumbnailPath);

                        await SendAgentMessage("ImageReady", offlineImage);
                        await SendFileInBlocks(imagePath, AcquisitionBehavior.OversizeVolumeLimit);
                        await SendMessage(thumbnailBytes);
                    }
                    else
                    {
                        var imageBytes = File.ReadAllBytes(imagePath);
                        if (offlineImage.ImageFormat == "Ply" || offlineImage.ImageFormat == "Stl")
                        {
                            imageBytes = Utility.DecompressBytes(imageBytes);
                        }
                        var thumbnailBytes = File.ReadAllBytes(thumbnailPath);

                        await SendAgentMessage("ImageReady", offlineImage);
                        await SendMessage(imageBytes);
                        await SendMessage(thumbnailBytes);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "An error occurred loading sync image: {ImageId}", offlineImage.ImageId);
                }
            }

            await SendAgentMessage("AcquisitionComplete");
        }

        private void HideOfflineExam(long examId, bool moveToRecovery)
        {
            var patientId = Exam.GetPatientIdForExam(examId);

            HideOfflineExamImages(examId, moveToRecovery);
            Exam.DeleteExam(examId);

            // Only Hide Patient if no images exist for that patient
            if (ExamImage.GetImagesCountByPatientId(patientId) != 0)
            {
                return;
            }

            // No images exist, hide remaining exams record from the patient
            var patientExams = Exam.GetExamsByPatientId(patientId).ToArray();
            foreach (var patientExam in patientExams)
            {
                HideOfflineExamImages(patientExam, false);
                Exam.DeleteExam(patientExam);
            }
            Audit.DeleteAuditsForPatient(patientId);
            Patient.DeletePatient(patientId);
        }

        private void HideOfflineExamImages(long examId, bool moveToRecovery)
        {
            var examImagesIds = ExamImage.GetExamImagesByExamId(examId).ToArray();
            foreach (var examImageId in examImagesIds)
            {
                try
                {
                    var examImage = new ExamImage(examImageId);
                    var imagePath = SyncPath + Path.DirectorySeparatorChar + examImage.ImagePath;
                    var thumbnailPath = SyncPath + Path.DirectorySeparatorChar + examImage.ThumbnailPath;

                    if (moveToRecovery)
                    {
                        CopyOfflineImageToRecovery(examImage.AcquisitionDate.ToEpochMilliseconds(), examImage.ImageFormat.ToString(), imagePath);
                    }

                    File.Delete(imagePath);
                    File.Delete(thumbnailPath);

                    if (ExamImageCustomFilterLevel.DoesExamImageCustomFilterLevelExist(examImageId,
                        out var examImageCustomFilterLevelId))
                    {
                        ExamImageCustomFilterLevel.DeleteExamImageCustomFilterLevel(examImageCustomFilterLevelId);
                    }

                    foreach (var examVolumeWorkupId in VolumeWorkup.GetVolumeWorkupsByExamImageId(examImageId))
                    {
                        VolumeWorkup.DeleteVolumeWorkup(examVolumeWorkupId);
                    }

                    ExamImage.DeleteExamImage(examImageId);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "An error occurred removing image: {0}", examImageId);
                }
            }
        }

        private void CopyOfflineImageToRecovery(long acquisitionDate, string imageFormat, string imagePath)
        {
            if (!Directory.Exists(ImageRecoveryBehavior.RecoveryPath))
            {
                MessageBroker.Logger.LogWarning("Image recovery path does not exist! Attempting to create.");
                Directory.CreateDirectory(ImageRecoveryBehavior.RecoveryPath);
            }

            var dateName = acquisitionDate.ToString(CultureInfo.InvariantCulture);
            var destinationPath = Path.Combine(ImageRecoveryBehavior.RecoveryPath, dateName);
            switch (imageFormat)
            {
                case "Png":
                    destinationPath = Path.ChangeExtension(destinationPath, "png");
                    break;
                case "Jpeg":
                    destinationPath = Path.ChangeExtension(destinationPath, "jpg");
                    break;
                case "Ply":
                    destinationPath = Path.ChangeExtension(destinationPath, "ply");
                    break;
                case "Stl":
                    destinationPath = Path.ChangeExtension(destinationPath, "stl");
                    break;
                case "Dcm":
                    destinationPath = Path.ChangeExtension(destinationPath, "dcm");
                    break;
                case "Zip":
                    destinationPath = Path.ChangeExtension(destinationPath, "zip");
                    break;
                default:
                    throw new Exception("Invalid format passed.");
            }

            if (imageFormat == "Ply" || imageFormat == "Stl")
            {
                var compressedBytes = File.ReadAllBytes(imagePath);
                var decompressedBytes = Utility.DecompressBytes(compressedBytes);
                // Like File.Copy below, an existing recovery file with the same name throws.
                using (var stream = new FileStream(destinationPath, FileMode.CreateNew))
                {
                    stream.Write(decompressedBytes, 0, decompressedBytes.Length);
                }
            }
            else
            {
                File.Copy(imagePath, destinationPath);
            }

            Log.Information("Recovery image copied: " + destinationPath);
        }

        private OfflineImage[] GetOfflineImages(long examId)
        {
            var examImageIds = ExamImage.GetExamImagesByExamId(examId).ToArray();
            var offlineImages = new OfflineImage[examImageIds.Length];
            for (var i = 0; i < examImageIds.Length; i++)
            {
                var examImage = new ExamImage(examImageIds[i]);
                offlineImages[i] = new OfflineImage
                {
                    ImageId = examImage.ExamImageId,
                    Category = examImage.ImageCategory.ToString(),
                    AcquisitionDevice = examImage.AcquisitionDevice.ToString(),
                    Rotation = examImage.Rotation.ToString(),
                    ImageFormat = examImage.ImageFormat.ToString(),
                    ThumbnailFormat = examImage.ThumbnailFormat.ToString(),
                    Filter = examImage.Filter.ToString(),
                    AcquisitionDate = examImage.AcquisitionDate.ToEpochMilliseconds(),
                    ToothNumbers = examImage.ToothNumbers,
                    AcquisitionDeviceAttributes = examImage.AcquisitionDeviceAttributes,
                    ImagePath = examImage.ImagePath,
                    ThumbnailPath = examImage.ThumbnailPath,
                    TemplateIndex = examImage.TemplateIndex,
                    IsGrayscale = examImage.IsGrayscale,
                    IsFlipped = examImage.IsFlipped,
                    IsMirrored = examImage.IsMirrored,
                    AdditionalRotation = examImage.AdditionalRotation,
                    IsInverted = examImage.IsInverted,
                    Gamma = examImage.Gamma,
                    Contrast = examImage.Contrast,
                    BlackLevel = examImage.BlackLevel,
                    WhiteLevel = examImage.WhiteLevel,
                    Annotations = examImage.Annotations,
                    CalibrationLine = examImage.CalibrationLine,
                    CalibrationValue = examImage.CalibrationValue,
                    CalibratedPixelSize = examImage.CalibratedPixelSize,
                    Measurements = examImage.Measurements,
                    IsHidden = examImage.IsHidden,
                    IsDeleted = examImage.IsDeleted
                };
                if (ExamImageCustomFilterLevel.DoesExamImageCustomFilterLevelExist(examImageIds[i],
                    out var examImageCustomFilterLevelId))
                {
                    var examImageCustomFilterLevel =
                        new ExamImageCustomFilterLevel(examImageCustomFilterLevelId);
                    offlineImages[i].CustomFilterLevel = examImageCustomFilterLevel.FilterLevel;
                }
            }

            return offlineImages;
        }
        #endregion
    }
}
