/*
 * Base for behaviors that hand a stored image to a destination through SharePath; subclasses
 * supply the device list and the actual ShareImage step. A ShareImage request runs three stages in
 * order. RetrieveVolume copies or downloads the volume into SharePath and unzips it when needed,
 * RehydrateVolume writes patient details into each DICOM file, and the subclass then shares the
 * result. RetrieveVolume records the staged files and the extraction folder on the ShareImage
 * object, and PrepareAndShareImage's finally block deletes them whether or not sharing succeeded.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;

using FellowOakDicom;
using FellowOakDicom.IO;

using Agent.Common.Models;


namespace Agent.Common.Behaviors
{
    using GalneZo.Common;

    public abstract class ShareBehaviorBase : LoggedBehavior
    {
        /// <summary>
        /// Working folder where volumes are staged; it is created on demand if it is missing.
        /// </summary>
        public String SharePath { get; set; }

        protected override void OnMessage(AgentMessage agentMessage)
        {
            switch (agentMessage.Message)
            {
                case "ListDevices":
                    SendDeviceList();
                    break;
                case "ShareImage":
                    // Data is parsed into a ShareImage before dispatch; other message names are
                    // ignored.
                    var shareImage = MessageBroker.Deserialize<ShareImage>(agentMessage.Data);
                    PrepareAndShareImage(shareImage);
                    break;
            }
        }

        protected abstract void SendDeviceList();
        protected abstract void ShareImage(ShareImage shareImage);

        /// <summary>
        /// The order matters: rehydration needs the staged files, and the subclass needs the
        /// rewritten ones. Exceptions are not caught here, so they propagate after cleanup has run.
        /// </summary>
        private void PrepareAndShareImage(ShareImage shareImage)
        {
            if (!Directory.Exists(SharePath))
            {
                MessageBroker.Logger.LogWarning("Share path does not exist! Attempting to create.");

                Directory.CreateDirectory(SharePath);
            }

            try
            {
                RetrieveVolume(shareImage);

                RehydrateVolume(shareImage);

                ShareImage(shareImage);
            }
            finally
            {
                foreach (var volumePath in shareImage.VolumePaths)
                {
                    if (File.Exists(volumePath))
                    {
                        File.Delete(volumePath);
                    }
                }

                if (Directory.Exists(shareImage.VolumeDirectory))
                {
                    Directory.Delete(shareImage.VolumeDirectory, true);
                }
            }
        }

        private void RetrieveVolume(ShareImage shareImage)
        {
            // Resets both fields first so that the cleanup in PrepareAndShareImage sees defined
            // values even if retrieval throws.
            shareImage.VolumeDirectory = String.Empty;
            shareImage.VolumePaths = new String[0];

            var imageFileName = Path.GetFileName(shareImage.ImagePath);
            var volumePath = Path.Combine(SharePath, imageFileName);

            try
            {
                // Sources are tried in this order: the agent cache by file name, local storage,
                // then a direct download. Image.ashx URLs are skipped because they need a browser
                // session. Each copy overwrites any file of the same name in SharePath.
                var agentCachePath = Path.Combine(CacheBehavior.CachePath, imageFileName);

                if (File.Exists(agentCachePath))
                {
                    File.Copy(agentCachePath, volumePath, true);
                    MessageBroker.Logger.LogInfo($"Volume copied from agent cache: {agentCachePath}");
                }
                else if (LocalVolumeResolver.TryResolve(shareImage.ImagePath, out var localPath))
                {
                    File.Copy(localPath, volumePath, true);
                    MessageBroker.Logger.LogInfo($"Volume copied from local storage: {localPath}");
                }
                else if (!String.IsNullOrEmpty(shareImage.URL) &&
                         !LocalVolumeResolver.IsImageAshxUrl(shareImage.URL))
                {
                    byte[] data;
                    using (var webClient = new WebClient())
                    {
                        data = webClient.DownloadData(shareImage.URL);
                    }
                    File.WriteAllBytes(volumePath, data);
                    MessageBroker.Logger.LogInfo($"Volume downloaded from URL: {shareImage.URL}");
                }
                else
                {
                    throw new FileNotFoundException(
                        "Volume was not found in agent cache or local storage, and Image.ashx cannot be downloaded without a browser session.",
                        shareImage.ImagePath);
                }
            }
            catch (Exception exception)
            {
                // Every retrieval failure, including the not-found case, is rethrown wrapped with
                // this message.
                throw new Exception("An error occurred while retrieving the volume", exception);
            }

            // The comparison is case-sensitive, so only a lowercase .dcm name is treated as a
            // single DICOM file; any other name is opened as a zip.
            if (Path.GetExtension(volumePath) == ".dcm")
            {
                shareImage.VolumeDirectory = String.Empty;
                shareImage.VolumePaths = new[] { volumePath };
            }
            else
            {
                // Example: an ImagePath of scans/abc.zip stages SharePath/abc.zip and extracts it
                // into SharePath/abc.
                var extractionPath = Path.Combine(SharePath,
                    Path.GetFileNameWithoutExtension(shareImage.ImagePath) ??
                    throw new InvalidOperationException("Shared ImagePath Invalid!"));
                shareImage.VolumeDirectory = extractionPath;
                // The zip path is recorded before extraction so the finally block still deletes it
                // if unzipping fails.
                shareImage.VolumePaths = new[] { volumePath };

                try
                {
                    using (var zipArchive = ZipFile.OpenRead(volumePath))
                    {
                        zipArchive.ExtractToDirectory(extractionPath);
                    }

                    File.Delete(volumePath);
                }
                catch (Exception exception)
                {
                    throw new Exception("An error occurred while unzipping the volume", exception);
                }

                // Only .dcm files at the top level of the extraction folder are processed; files
                // in subfolders are left out.
                shareImage.VolumePaths = Directory.GetFiles(extractionPath, "*.dcm", SearchOption.TopDirectoryOnly);
            }
        }

        private void RehydrateVolume(ShareImage shareImage)
        {
            try
            {
                foreach (var volumePath in shareImage.VolumePaths)
                {
                    // ReadAll loads the whole file into memory, which lets it be saved back over
                    // the same path below.
                    var dicomFile = DicomFile.Open(volumePath, FileReadOption.ReadAll, 0);
                    
                    dicomFile.Dataset.AddOrUpdate(DicomTag.PatientID, shareImage.PreferredPatientId);
                    // The caret separates the family and given name components in the DICOM
                    // person-name format, giving LastName^FirstName.
                    dicomFile.Dataset.AddOrUpdate(DicomTag.PatientName, shareImage.LastName + "^" + shareImage.FirstName);

                    if (shareImage.DateOfBirth != null)
                    {
                        // The birth date arrives as milliseconds since the Unix epoch and is
                        // converted to a DateTime; when it is absent, any birth date already in
                        // the file is kept.
                        dicomFile.Dataset.AddOrUpdate(DicomTag.PatientBirthDate, shareImage.DateOfBirth.Value.ToDateTimeFromEpochMilliseconds());
                    }

                    dicomFile.Dataset.AddOrUpdate(DicomTag.PatientSex, shareImage.PatientSex);
                    
                    dicomFile.Save(volumePath);
                }
            }
            catch (Exception exception)
            {
                throw new Exception("An error occurred while re-hydrating patient information!", exception);
            }
        }
    }
}
