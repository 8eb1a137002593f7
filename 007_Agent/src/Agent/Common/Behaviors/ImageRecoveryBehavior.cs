/*
 * Keeps acquired images on disk so they can be offered again later, and hands volumes over to the
 * cache once they are removed here. A binary frame is held until a StoreImage message writes it
 * into RecoveryPath; for volumes, StoreImage instead moves the last processed volume file there.
 * An optional .dat INI file alongside holds the category and patient ids. RemoveImage deletes
 * those files, first moving a volume into the cache folder under its GUID. A BeginAcquisition
 * named Recovery scans RecoveryPath as an acquisition task and resends each matching file with an
 * ImageReady message.
 */
using Agent.Common.Models;
using Agent.Common.Properties;
using BitFactory.Logging;
using FellowOakDicom;
using IniParser;
using IniParser.Model;
using GalneZo.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using WebSocketSharp;

namespace Agent.Common.Behaviors
{
    public class ImageRecoveryBehavior : AcquisitionBehavior
    {
        /// <summary>
        /// Folder holding the recovery files and their .dat files. StoreImage creates it if
        /// missing, while a missing folder makes a recovery scan send nothing.
        /// </summary>
        public string RecoveryPath { get; set; }

        /// <summary>
        /// Latest binary frame received. A later frame replaces it, and StoreImage clears it after
        /// writing so the same bytes are not stored twice.
        /// </summary>
        private byte[] _rawData;

        protected override void OnMessage(MessageEventArgs e)
        {
            if (e.IsBinary)
            {
                MessageBroker.Logger.LogInfo(string.Concat(BehaviorName, " Messaged: Binary data received."));
                _rawData = e.RawData;
            }
            else
            {
                base.OnMessage(e);
            }
        }

        protected override void OnMessage(AgentMessage agentMessage)
        {
            // Base handling runs first, so SetParameters, BeginAcquisition and CancelAcquisition
            // work here too. None of the names below are base names, so each message is acted on
            // only once.
            base.OnMessage(agentMessage);

            switch (agentMessage.Message)
            {
                case "StoreImage":
                    StoreImage(MessageBroker.Deserialize<ImageRecoveryDeviceAttributes>(agentMessage.Data));
                    break;
                case "RemoveImage":
                    RemoveImage(MessageBroker.Deserialize<ImageRecoveryDeviceAttributes>(agentMessage.Data));
                    break;
            }
        }

        /// <summary>
        /// Only the device name Recovery is accepted. parameters is the last stored set, so a
        /// SetParameters message must come first.
        /// </summary>
        protected override void BeginAcquisition(AcquisitionParameters parameters)
        {
            if (parameters.Name == "Recovery")
            {
                RunAcquisitionTask(AcquireImageRecovery);
            }
            else
            {
                Error("Unknown device name: " + parameters.Name + " in " + BehaviorName + " BeginAcquisition.");
            }
        }

        private void StoreImage(ImageRecoveryDeviceAttributes imageAttributes)
        {
            if (!Directory.Exists(RecoveryPath))
            {
                MessageBroker.Logger.LogWarning("Image recovery path does not exist! Attempting to create.");
                Directory.CreateDirectory(RecoveryPath);
            }

            // File names come from AcquiredTime with any directory part stripped, e.g. abc gives
            // RecoveryPath/abc.dat plus abc with the extension mapped from ContentType.
            // ChangeExtension replaces anything after the last dot, so a name such as a.b loses
            // its .b part.
            string filename = Path.GetFileName(imageAttributes.AcquiredTime);
            string extension = imageAttributes.ContentType.FromContentTypeToExtension();

            string imagePath = Path.Combine(RecoveryPath, filename);
            string datPath = Path.ChangeExtension(imagePath, "dat");
            imagePath = Path.ChangeExtension(imagePath, extension);

            // Volumes do not arrive as a binary frame. Instead, the file that
            // SendVolumeAndThumbnail left in the temp folder is moved here, which fails if that
            // file is gone or the target already exists.
            if (imageAttributes.ContentType == "application/dicom" || imageAttributes.ContentType == "application/zip")
            {
                File.Move(Path.Combine(Path.GetTempPath(), "LastAgentVolume.dat"), imagePath);
            }
            else
            {
                // Other content types need a binary frame received before this message. Without
                // one, the exception propagates out of StoreImage.
                if (_rawData == null)
                {
                    throw new Exception("Image data not available for storage!");
                }
                File.WriteAllBytes(imagePath, _rawData);
                _rawData = null;
            }

            // The .dat file is written only when a category is given, so without one a later
            // recovery leaves the patient fields unset. PatientId is written with the invariant
            // culture and read back by ApplyDatFileAttributes as a long.
            if (!string.IsNullOrEmpty(imageAttributes.Category))
            {
                IniData data = new IniData();
                data["Info"]["Category"] = imageAttributes.Category;
                data["Info"]["ExternalPatientId"] = imageAttributes.ExternalPatientId;
                data["Info"]["PatientId"] = imageAttributes.PatientId.ToString(CultureInfo.InvariantCulture);

                FileIniDataParser datParser = new FileIniDataParser();
                datParser.WriteFile(datPath, data);
            }

            MessageBroker.Logger.LogInfo("Recovery image stored: " + imagePath);
        }

        /// <summary>
        /// Paths are rebuilt exactly as in StoreImage, so the same AcquiredTime and ContentType
        /// must be passed to find the files.
        /// </summary>
        private void RemoveImage(ImageRecoveryDeviceAttributes imageAttributes)
        {
            string filename = Path.GetFileName(imageAttributes.AcquiredTime);
            string extension = imageAttributes.ContentType.FromContentTypeToExtension();

            string imagePath = Path.Combine(RecoveryPath, filename);
            string datPath = Path.ChangeExtension(imagePath, "dat");
            imagePath = Path.ChangeExtension(imagePath, extension);

            if (!File.Exists(imagePath))
            {
                MessageBroker.Logger.LogWarning("Recovery image does not exist: " + imagePath);
                return;
            }

            try
            {
                // Volumes are handed to the cache instead of discarded. Other types are only
                // deleted in the finally block.
                if (imageAttributes.ContentType == "application/dicom" || imageAttributes.ContentType == "application/zip")
                {
                    // A missing cache folder is created only for a temporary cache. Otherwise, or
                    // if creating it fails, the method returns and the finally block still deletes
                    // the recovery files, so the volume is not kept.
                    string cachePath = CacheBehavior.CachePath;
                    if (!Directory.Exists(cachePath))
                    {
                        // Create the cache directory if we're using a temporary one
                        if (CacheBehavior.IsTemporaryCache)
                        {
                            MessageBroker.Logger.LogWarning("Temporary cache path does not exist! Attempting to create.");
                            try
                            {
                                Directory.CreateDirectory(cachePath);
                            }
                            catch (Exception ex)
                            {
                                MessageBroker.Logger.LogWarning("Temporary cache path could not be created! " + cachePath + " " + ex.Message);
                                MessageBroker.Logger.LogInfo("Recovery image removed: " + imagePath);
                                return;
                            }
                        }
                        else
                        {
                            MessageBroker.Logger.LogWarning("Cache path could not be accessed! " + cachePath);
                            MessageBroker.Logger.LogInfo("Recovery image removed: " + imagePath);
                            return;
                        }
                    }
                    // The target is CachePath plus the GUID's file name with the recovery file's
                    // extension, e.g. GUID x and file abc.zip give CachePath/x.zip, the name
                    // CacheBehavior.RequestCachedImage serves.
                    string cloudPath = Path.Combine(cachePath, Path.GetFileName(imageAttributes.GUID));
                    cloudPath = Path.ChangeExtension(cloudPath, Path.GetExtension(imagePath));

                    // File.Move fails if the target exists; the finally block still deletes the
                    // recovery image and .dat file before that exception propagates.
                    File.Move(imagePath, cloudPath);
                    MessageBroker.Logger.LogInfo("Recovery image moved: " + imagePath);
                }
                else
                {
                    MessageBroker.Logger.LogInfo("Recovery image removed: " + imagePath);
                }
            }
            finally
            {
                // Don't let one failure prevent us from trying the other
                try
                {
                    // After a successful move the image is already gone, and File.Delete does not
                    // throw for a missing file.
                    File.Delete(imagePath);
                }
                catch (Exception ex)
                {
                    MessageBroker.Logger.LogWarning("Failed to delete recovery image: " + imagePath + " " + ex.Message);
                }
                try
                {
                    File.Delete(datPath);
                }
                catch (Exception ex)
                {
                    MessageBroker.Logger.LogWarning("Failed to delete recovery dat file: " + datPath + " " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs on the acquisition task with the token from RunAcquisitionTask. The category picks
        /// the extensions scanned: model or volume files only when IsImageAcquisition is false, and
        /// png and jpg otherwise.
        /// </summary>
        private void AcquireImageRecovery(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            List<string> imageFiles = new List<string>();

            if (!Directory.Exists(RecoveryPath))
            {
                MessageBroker.Logger.LogWarning("Image recovery path does not exist! No images to recover.");
                return;
            }

            if (parameters.Category == "ThreeDeeModel" && !parameters.IsImageAcquisition)
            {
                imageFiles.AddRange(Directory.GetFiles(RecoveryPath, "*.ply", SearchOption.TopDirectoryOnly));
                imageFiles.AddRange(Directory.GetFiles(RecoveryPath, "*.stl", SearchOption.TopDirectoryOnly));
            }
            else if (parameters.Category == "ThreeDeeVolume" && !parameters.IsImageAcquisition)
            {
                imageFiles.AddRange(Directory.GetFiles(RecoveryPath, "*.dcm", SearchOption.TopDirectoryOnly));
                imageFiles.AddRange(Directory.GetFiles(RecoveryPath, "*.zip", SearchOption.TopDirectoryOnly));
            }
            else
            {
                imageFiles.AddRange(Directory.GetFiles(RecoveryPath, "*.png", SearchOption.TopDirectoryOnly));
                imageFiles.AddRange(Directory.GetFiles(RecoveryPath, "*.jpg", SearchOption.TopDirectoryOnly));
            }

            // Sorting makes files go out in path order rather than in the order the directory
            // listing returned them, with the two extensions interleaved by name.
            imageFiles.Sort();
            MessageBroker.Logger.LogInfo(string.Format("Sending recovery information for {0} images.", imageFiles.Count));

            foreach (string imagePath in imageFiles)
            {
                // The token is checked before each file, so a cancel stops between files. This
                // check is outside the try, so the OperationCanceledException reaches
                // RunAcquisitionTask unwrapped.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    string contentType = Path.GetExtension(imagePath).FromExtensionToContentType();
                    ImageRecoveryDeviceAttributes deviceAttributes = new ImageRecoveryDeviceAttributes
                    {
                        AcquiredTime = Path.GetFileNameWithoutExtension(imagePath),
                        ContentType = contentType,
                        IsRecovery = true
                    };

                    // Fills the category and patient ids from the .dat file when it exists and
                    // matches the requested category. Otherwise ExternalPatientId keeps its
                    // default, which then decides whether the patient-only filter below matches.
                    ApplyDatFileAttributes(imagePath, parameters.Category, deviceAttributes);

                    // recover the image if we are recovering all images or if the patient id matches
                    if (!parameters.RecoverThisPatientOnly ||
                        deviceAttributes.ExternalPatientId == parameters.ExternalPatientId)
                    {
                        // Each branch sends ImageReady with the attributes before the data frames.
                        // Models go through the model size check; volumes are streamed from disk
                        // with the volume thumbnail; raster images pass through
                        // SanitizeImageHandler, whose first two results become the image and the
                        // thumbnail.
                        if (contentType == "application/ply" || contentType == "application/sla")
                        {
                            var imageData = File.ReadAllBytes(imagePath);
                            SendAgentMessage("ImageReady", deviceAttributes);
                            SendModelAndThumbnail(imageData);
                        }
                        else if (contentType == "application/dicom" || contentType == "application/zip")
                        {
                            SendAgentMessage("ImageReady", deviceAttributes);
                            SendInBlocks(imagePath, OversizeVolumeLimit);
                            SendResourceThumbnail(Resources.VOLUME);
                        }
                        else
                        {
                            var image = File.ReadAllBytes(imagePath);
                            byte[][] images = SanitizeImageHandler(image, parameters.Category, parameters.Name);
                            SendAgentMessage("ImageReady", deviceAttributes);
                            SendImageAndThumbnail(images[0], images[1]);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure on any one file ends the whole scan. The wrapped exception carries
                    // the path and is logged by the error branch in RunAcquisitionTask.
                    throw new Exception("An error occurred loading recovery image: " + imagePath, ex);
                }
            }
        }

        /// <summary>
        /// Leaves the attributes unchanged when there is no .dat file or its category differs from
        /// the requested one. PatientId is parsed before any assignment, so a missing or
        /// non-numeric value logs a warning and sets none of the three fields.
        /// </summary>
        private void ApplyDatFileAttributes(string imagePath, string category, ImageRecoveryDeviceAttributes deviceAttributes)
        {
            string datPath = Path.ChangeExtension(imagePath, "dat");
            if (!File.Exists(datPath))
            {
                return;
            }

            try
            {
                FileIniDataParser datParser = new FileIniDataParser();
                IniData data = datParser.ReadFile(datPath);
                string datCategory = data["Info"]["Category"];
                if (category != datCategory)
                {
                    return;
                }
                long datPatientId = long.Parse(data["Info"]["PatientId"]);

                deviceAttributes.Category = datCategory;
                deviceAttributes.ExternalPatientId = data["Info"]["ExternalPatientId"];
                deviceAttributes.PatientId = datPatientId;
            }
            catch (Exception ex)
            {
                MessageBroker.Logger.LogWarning(string.Format("An error occurred reading recovery dat file, ignoring: {0} {1}", datPath, ex));
            }
        }
    }
}
