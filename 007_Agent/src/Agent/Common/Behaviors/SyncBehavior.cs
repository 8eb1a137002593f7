/*
 * Answers web-client messages that work against an offline sync database and its image files under
 * SyncPath. Only CheckForOfflineExams points the shared DataStore at that database file, and
 * OnClose clears DataStore connection pools. Clients browse the data in three steps: patients,
 * then a patient's exams, then an exam's images. Each image is sent as an ImageReady JSON message,
 * then the image bytes, then the thumbnail bytes, with AcquisitionComplete after the last image.
 * Exams can also be removed together with their image files, dependent rows and, once the patient
 * has no images left, the patient; before the files are deleted, a copy can be kept in
 * RecoveryPath.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Agent.Common.Models;
using GalneZo.Common;
using GalneZo.Common.DataAccess;
using WebSocketSharp;

namespace Agent.Common.Behaviors
{
    /// <summary>
    /// SyncPath is the folder that holds the database file and the roots of the images' relative
    /// paths; RecoveryPath receives copies of hidden images. Both must be set before messages
    /// arrive, because every handler builds paths from them.
    /// </summary>
    public class SyncBehavior : LoggedBehavior
    {
        #region Variables

        /// <summary>
        /// The sync path.
        /// </summary>
        public string SyncPath { get; set; }

        /// <summary>
        /// The recovery path.
        /// </summary>
        public string RecoveryPath { get; set; }

        #endregion Variables

        #region Helper Methods

        /// <summary>
        /// Called when a message is received from the web client.
        /// </summary>
        /// <param name="agentMessage">The agent message.</param>
        protected override void OnMessage(AgentMessage agentMessage)
        {
            // Each case deserializes Data into the type its handler expects; any message name not
            // listed here is ignored without a reply.
            switch (agentMessage.Message)
            {
                case "OfflineInfo":
                    StoreOfflineInfo(MessageBroker.Deserialize<OfflineInfo>(agentMessage.Data));
                    break;
                case "CheckForOfflineExams":
                    PerformOfflineExamCheck();
                    break;
                case "ListOfflinePatients":
                    SendOfflinePatients();
                    break;
                case "ListOfflineExams":
                    SendOfflineExams(MessageBroker.Deserialize<OfflinePatient>(agentMessage.Data));
                    break;
                case "ListOfflineImages":
                    SendOfflineImages(MessageBroker.Deserialize<OfflineExam>(agentMessage.Data));
                    break;
                case "ProcedureSynced":
                    // ProcedureSynced and HideProcedure both delete the exam; only HideProcedure
                    // passes true, so only it copies the image files into RecoveryPath first.
                    HideOfflineExam(MessageBroker.Deserialize<long>(agentMessage.Data), false);
                    break;
                case "HideProcedure":
                    HideOfflineExam(MessageBroker.Deserialize<long>(agentMessage.Data), true);
                    break;
            }
        }

        /// <summary>
        /// Called when the websocket is closing.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClose(CloseEventArgs e)
        {
            // The offline connection string turns pooling on, so clearing the pools here releases
            // pooled connections before the socket finishes closing.
            DataStore.ClearConnectionPools();

            base.OnClose(e);
        }

        private void StoreOfflineInfo(OfflineInfo offlineInfo)
        {
            // offline.json sits beside the sync folder, not inside it: with SyncPath C:\Sync\Data
            // the file is C:\Sync\offline.json. A trailing separator makes GetParent return the
            // folder itself.
            string offlineInfoPath = Path.Combine(Directory.GetParent(SyncPath).FullName, "offline.json");
            string offlineInfoJson;

            // This default instance is kept when the file is missing or unreadable, so any
            // incoming value that differs from the defaults triggers a write.
            var oldOfflineInfo = new OfflineInfo();

            try
            {
                offlineInfoJson = File.ReadAllText(offlineInfoPath);
                oldOfflineInfo = MessageBroker.Deserialize<OfflineInfo>(offlineInfoJson);
            }
            catch (Exception ex)
            {
                // A missing file on first use lands here; the failure is only logged, and the
                // comparison below then runs against the defaults.
                MessageBroker.Logger.LogWarning("Error deserializing the offline info: " + ex.Message);
            }

            // If there's a change write it out
            if ((offlineInfo.CountryCode != oldOfflineInfo.CountryCode) ||
                (offlineInfo.ToothNotation != oldOfflineInfo.ToothNotation) ||
                (offlineInfo.Timezone != oldOfflineInfo.Timezone))
            {
                // Only CountryCode, ToothNotation and Timezone are compared, so a change that
                // touches only other fields is never written. A write failure is logged and not
                // rethrown.
                try
                {
                    offlineInfoJson = MessageBroker.Serialize(offlineInfo);
                    File.WriteAllText(offlineInfoPath, offlineInfoJson, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    MessageBroker.Logger.LogWarning("Error writing offline info: " + ex.Message);
                }
            }
        }

        private void PerformOfflineExamCheck()
        {
            // The database file name is fixed; only its folder comes from SyncPath.
            string offlineDatabase = Path.Combine(SyncPath, "GalneZo.vdb6");

            if (File.Exists(offlineDatabase))
            {
                // The connection string opens the database with pooling in single-process
                // read-write mode through the VistaDB provider.
                DataStore.SetConnectionString(
                    "Data Source=" + offlineDatabase + ";Pooling=true;Open Mode=SingleProcessReadWrite",
                    DataProvider.VistaDB);

                // The client gets a reply only when exams exist; an empty database produces no
                // message at all.
                if (Exam.DoExamsExist())
                {
                    this.SendAgentMessage("OfflineExamsAreAvailable");
                }
            }
            else
            {
                // A missing database file is only logged; the client receives no reply.
                MessageBroker.Logger.LogError("Sync database path isn't configured!");
            }
        }

        private void SendOfflinePatients()
        {
            // The rows are materialized so that their count can size the result array; ids and
            // names are cast straight from the row columns.
            var dataRows = Exam.GetPatientsWithExams().ToArray();
            var offlinePatients = new OfflinePatient[dataRows.Length];

            for (int i = 0; i < offlinePatients.Length; i++)
            {
                offlinePatients[i] = new OfflinePatient()
                {
                    PatientId = (long)dataRows[i]["PatientID"],
                    FirstName = (string)dataRows[i]["FirstName"],
                    LastName = (string)dataRows[i]["LastName"]
                };

                // A patient without a birth date keeps 0.
                var dateOfBirth = dataRows[i].GetColumnData<DateTime?>("DateOfBirth", null);
                if (dateOfBirth.HasValue)
                {
                    // SpecifyKind relabels the stored value as UTC without changing its ticks, so
                    // the epoch conversion treats the stored date as UTC and not as local time.
                    offlinePatients[i].DateOfBirth =
                        DateTime.SpecifyKind(dateOfBirth.Value, DateTimeKind.Utc).ToEpochMilliseconds();
                }
            }

            // This second pass runs one image-count query per patient after every patient is
            // built.
            foreach (var offlinePatient in offlinePatients)
            {
                // Calculate the image counts for each patient
                offlinePatient.OfflineImageCount =
                    ExamImage.GetImagesCountByPatientId(offlinePatient.PatientId);
            }

            // When no patients are found, an empty array is sent.
            SendAgentMessage("ListOfflinePatients", offlinePatients);
        }

        private void SendOfflineExams(OfflinePatient patient)
        {
            // Each id is loaded as a full Exam below, so there is one load per exam.
            var examIds = Exam.GetExamsByPatientId(patient.PatientId).ToArray();
            var offlineExams = new OfflineExam[examIds.Length];

            for (int i = 0; i < examIds.Length; i++)
            {
                var exam = new Exam(examIds[i]);

                // The image count here excludes deleted images, while the patient list counts
                // through GetImagesCountByPatientId.
                offlineExams[i] = new OfflineExam()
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

            SendAgentMessage("ListOfflineExams", offlineExams);
        }

        private void SendOfflineImages(OfflineExam exam)
        {
            // Metadata, custom filter levels and workups are gathered for all images before any
            // data is sent.
            var images = GetOfflineImages(exam.ExamId);

            foreach (var image in images)
            {
                try
                {
                    // Load the files
                    string imageFile = SyncPath + Path.DirectorySeparatorChar + image.ImagePath;
                    // Stored paths are relative and are joined to SyncPath with a single
                    // separator.
                    string thumbFile = SyncPath + Path.DirectorySeparatorChar + image.ThumbnailPath;

                    // Dcm and Zip files are streamed in blocks capped by
                    // AcquisitionBehavior.OversizeVolumeLimit instead of being loaded whole. The
                    // thumbnail is read first, so a missing thumbnail aborts this image before
                    // ImageReady goes out.
                    if ((image.ImageFormat == Format.Dcm.ToString()) || (image.ImageFormat == Format.Zip.ToString()))
                    {
                        var thumb = File.ReadAllBytes(thumbFile);

                        // Send the image info to the client
                        SendAgentMessage("ImageReady", image);

                        // Chunk it in case it's a 3D Volume
                        SendInBlocks(imageFile, AcquisitionBehavior.OversizeVolumeLimit);

                        // Send the image thumbnail
                        Send(thumb);
                    }
                    else
                    {
                        // Other formats are read fully into memory; Ply and Stl bytes go through
                        // Utility.DecompressBytes before they are sent.
                        var img = File.ReadAllBytes(imageFile);

                        if ((image.ImageFormat == Format.Ply.ToString()) || (image.ImageFormat == Format.Stl.ToString()))
                        {
                            img = Utility.DecompressBytes(img);
                        }

                        // Both files are read before anything is sent, so a missing file skips
                        // this image without a partial send.
                        var thumb = File.ReadAllBytes(thumbFile);

                        // Send the image info to the client
                        SendAgentMessage("ImageReady", image);

                        // Send the image itself
                        Send(img);

                        // Send the image thumbnail
                        Send(thumb);
                    }
                }
                catch (Exception e)
                {
                    // A failure is logged with the image id, and the loop moves on to the next
                    // image.
                    MessageBroker.Logger.LogError(
                        $"An error occurred loading sync image: {image.ImageId}", e);
                }
            }

            // Sent once after the loop, even when the exam has no images or some images failed.
            SendAgentMessage("AcquisitionComplete");
        }

        private void HideOfflineExam(long examId, bool moveToRecovery)
        {
            // The patient id is read first, while the exam row still exists.
            long patientId = Exam.GetPatientIdForExam(examId);

            // Images, their files and dependent rows go before the exam row itself.
            HideOfflineExamImages(examId, moveToRecovery);

            // Delete the selected exam
            Exam.DeleteExam(examId);

            // If there is nothing left in the patient do a complete delete
            long imageCount = ExamImage.GetImagesCountByPatientId(patientId);

            // If the count is 0 it means the patient can be deleted
            if (imageCount == 0)
            {
                // When the patient has no images left, the remaining exams are cleared the same
                // way but never copied to recovery. Audits and then the patient row are deleted
                // afterwards.
                var patientExamIds = Exam.GetExamsByPatientId(patientId).ToArray();

                // Remove the remaining exams
                foreach (var patientExamId in patientExamIds)
                {
                    HideOfflineExamImages(patientExamId, false);
                    Exam.DeleteExam(patientExamId);
                }

                // Delete the patient audits
                Audit.DeleteAuditsForPatient(patientId);

                // Delete the patient
                Patient.DeletePatient(patientId);
            }
        }

        /// <summary>
        /// Each image has its own try block. A failure leaves the rest of that image's steps
        /// undone, is logged, and the loop continues.
        /// </summary>
        private void HideOfflineExamImages(long examId, bool moveToRecovery)
        {
            var examImageIds = ExamImage.GetExamImagesByExamId(examId).ToArray();

            foreach (var examImageId in examImageIds)
            {
                try
                {
                    var examImage = new ExamImage(examImageId);

                    string imageFile = SyncPath + Path.DirectorySeparatorChar + examImage.ImagePath;
                    string thumbFile = SyncPath + Path.DirectorySeparatorChar + examImage.ThumbnailPath;

                    // If this image is supposed to be hidden and it hasn't been synced we
                    // need to make a copy before deleting it.
                    if (moveToRecovery)
                    {
                        // The copy runs before the delete. If it throws, for example because a
                        // recovery file already exists, this image's files and rows are kept.
                        CopyOfflineImageToRecovery(examImage.AcquisitionDate.ToEpochMilliseconds(),
                            examImage.ImageFormat.ToString(), imageFile);
                    }

                    // Delete the corresponding image file
                    File.Delete(imageFile);

                    // Delete thumbnail
                    File.Delete(thumbFile);

                    // The filter level and volume workups that depend on the image are deleted
                    // before the image row.
                    if (ExamImageCustomFilterLevel.DoesExamImageCustomFilterLevelExist(examImageId,
                        out long examImageCustomFilterLevelId))
                    {
                        // Delete custom filter level
                        ExamImageCustomFilterLevel.DeleteExamImageCustomFilterLevel(examImageCustomFilterLevelId);
                    }

                    // Delete and volume workups
                    var volumeWorkupIds = VolumeWorkup.GetVolumeWorkupsByExamImageId(examImageId);

                    foreach (var volumeWorkupId in volumeWorkupIds)
                    {
                        VolumeWorkup.DeleteVolumeWorkup(volumeWorkupId);
                    }

                    // Delete the image from the database
                    ExamImage.DeleteExamImage(examImageId);
                }
                catch (Exception e)
                {
                    MessageBroker.Logger.LogError($"An error occurred removing image: {examImageId}", e);
                }
            }
        }

        private void CopyOfflineImageToRecovery(long acquisitionDate, string imageFormat, string imagePath)
        {
            // A missing recovery folder is created here instead of failing.
            if (!Directory.Exists(RecoveryPath))
            {
                MessageBroker.Logger.LogWarning("Image recovery path does not exist! Attempting to create.");

                Directory.CreateDirectory(RecoveryPath);
            }

            // The file name is the acquisition time in epoch milliseconds, formatted with the
            // invariant culture so it has no group separators: 1700000000000 becomes
            // 1700000000000.png for a Png image.
            string filename = acquisitionDate.ToString(CultureInfo.InvariantCulture);
            string recoveryPath = Path.Combine(RecoveryPath, filename);

            // Add the proper extension
            switch (imageFormat)
            {
                case nameof(Format.Png):
                    // The name has no extension yet, so ChangeExtension appends one.
                    recoveryPath = Path.ChangeExtension(recoveryPath, "png");
                    break;
                case nameof(Format.Jpeg):
                    recoveryPath = Path.ChangeExtension(recoveryPath, "jpg");
                    break;
                case nameof(Format.Ply):
                    recoveryPath = Path.ChangeExtension(recoveryPath, "ply");
                    break;
                case nameof(Format.Stl):
                    recoveryPath = Path.ChangeExtension(recoveryPath, "stl");
                    break;
                case nameof(Format.Dcm):
                    recoveryPath = Path.ChangeExtension(recoveryPath, "dcm");
                    break;
                case nameof(Format.Zip):
                    recoveryPath = Path.ChangeExtension(recoveryPath, "zip");
                    break;
                default:
                    // Formats with no case here, such as Wsq and Fingerprint500, throw;
                    // HideOfflineExamImages catches the exception and keeps that image.
                    throw new Exception("Invalid format passed.");
            }

            // Copy the image
            if ((imageFormat == nameof(Format.Ply)) || (imageFormat == nameof(Format.Stl)))
            {
                // Ply and Stl bytes go through Utility.DecompressBytes before they are written to
                // the recovery file.
                var bytes = File.ReadAllBytes(imagePath);
                bytes = Utility.DecompressBytes(bytes);

                // Like File.Copy below, an existing recovery file with the same name throws.
                using (var stream = new FileStream(recoveryPath, FileMode.CreateNew))
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            else
            {
                // File.Copy without overwrite throws when a file with that name exists, which
                // happens when two images share an acquisition millisecond.
                File.Copy(imagePath, recoveryPath);
            }

            MessageBroker.Logger.LogInfo("Recovery image copied: " + recoveryPath);
        }

        private OfflineImage[] GetOfflineImages(long examId)
        {
            // For each image this costs one ExamImage load plus filter-level and workup queries.
            var imageIds = ExamImage.GetExamImagesByExamId(examId).ToArray();
            var offlineImages = new OfflineImage[imageIds.Length];

            for (int i = 0; i < imageIds.Length; i++)
            {
                var examImage = new ExamImage(imageIds[i]);

                offlineImages[i] = new OfflineImage()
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

                // Capture any custom filter levels
                if (ExamImageCustomFilterLevel.DoesExamImageCustomFilterLevelExist(imageIds[i],
                   out long examImageCustomFilterLevelId))
                {
                    // CustomFilterLevel is set only when a filter-level row exists for the image.
                    var examImageCustomFilterLevel = new ExamImageCustomFilterLevel(examImageCustomFilterLevelId);

                    offlineImages[i].CustomFilterLevel = examImageCustomFilterLevel.FilterLevel;
                }

                // Capture and volume workups
                var volumeWorkupIds = VolumeWorkup.GetVolumeWorkupsByExamImageId(imageIds[i]).ToArray();

                // Workups is assigned only when at least one workup exists.
                if (volumeWorkupIds.Length > 0)
                {
                    offlineImages[i].Workups = new OfflineWorkup[volumeWorkupIds.Length];

                    for (int j = 0; j < volumeWorkupIds.Length; j++)
                    {
                        var volumeWorkup = new VolumeWorkup(volumeWorkupIds[j]);

                        // Only each workup's Name and Workup are copied.
                        offlineImages[i].Workups[j] = new OfflineWorkup()
                        {
                            Name = volumeWorkup.Name,
                            Workup = volumeWorkup.Workup
                        };
                    }

                    // Put the "Default" workup at the front of the list.
                    Array.Sort(offlineImages[i].Workups,
                        (a, b) => a.Name == "Default" ? -1 : b.Name == "Default" ? 1 : 0);
                }
            }

            // An exam with no images yields an empty array.
            return offlineImages;
        }

        #endregion Helper Methods
    }
}
