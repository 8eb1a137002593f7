/*
 * Connects the agent to a set of external imaging programs. An OpenImage message or a
 * BeginAcquisition call is routed by its Name string to one handler per program. Most acquire
 * handlers follow the same steps: push the patient into the external program, record what already
 * exists for that patient, send Initialized and Armed, then poll or watch until new images,
 * volumes or models appear. For each new item they send Triggered, then ImageReady with a
 * SoftwareBridgeDeviceAttributes record, then the content through SendImageAndThumbnail,
 * SendVolumeAndThumbnail or SendModelAndThumbnail. Every acquire handler receives the shared
 * CancellationToken and checks it between waits, and IsSingleAcquisition makes the handlers stop
 * after the first delivered item. Several Open handlers read openImage.BridgeKey in the same form
 * the acquire side stores it, such as an image ID, a file name, a case key or a viewer URL.
 */
using Acquisition_Agent.Models;
using GalneZo.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Acquisition_Agent.Wrappers.Acteon;
using Acquisition_Agent.Wrappers.Carestream;
using Acquisition_Agent.Wrappers.DexisSoftware;
using Acquisition_Agent.Wrappers.DSCore;
using Acquisition_Agent.Wrappers.DexisIsScanFlow;
using Acquisition_Agent.Wrappers.IDixel;
using Acquisition_Agent.Wrappers.ImageWorks;
using Acquisition_Agent.Wrappers.ITero;
using Acquisition_Agent.Wrappers.Medit;
using Acquisition_Agent.Wrappers.OppWebAPI;
using static Acquisition_Agent.Wrappers.OppWebAPI.OPPWebAPIContracts;
using Acquisition_Agent.Wrappers.Planmeca;
using Acquisition_Agent.Wrappers.Shadewave;
using Acquisition_Agent.Wrappers.Sidexis;
using Acquisition_Agent.Wrappers.Vatech;
using Acquisition_Agent.Wrappers.ThreeShape;
using Acquisition_Agent.Wrappers.Shining3D;
using Acquisition_Agent.Wrappers.VixWin;
using Agent.Common;
using Agent.Common.Behaviors;
using Agent.Common.Models;
using AgentMessages = Agent.Common.Models.AgentMessage;
using BitMiracle.LibTiff.Classic;
using SharpCompress.Archives;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using BitFactory.Logging;
using System.Text.Json;
using FellowOakDicom;
using File = System.IO.File;

namespace Acquisition_Agent.Behaviors
{
    /// <summary>
    /// Adds only the bridge handlers to AcquisitionBehavior. SendAgentMessage, RunAcquisitionTask,
    /// CancelAcquisitionTask, Error, the Send*AndThumbnail helpers and the
    /// ShortWait/MediumWait/LongWait/ExtraLongWait constants are not declared here and come from
    /// the base type.
    /// </summary>
    public class SoftwareBridgeBehavior : AcquisitionBehavior
    {
        /// <summary>
        /// The base class handles every message first. Only OpenImage gets extra handling here: its
        /// payload is deserialized into the OpenImage model and dispatched by name, and any other
        /// message type gets just the base behavior.
        /// </summary>
        protected override void OnMessage(AgentMessage agentMessage)
        {
            base.OnMessage(agentMessage);

            if (agentMessage.Message == AgentMessages.OpenImage)
            {
                OpenImage(MessageBroker.Deserialize<Agent.Common.Models.OpenImage>(agentMessage.Data));
            }
        }

        /// <summary>
        /// Matches parameters.Name exactly and case-sensitively, then passes the method group to
        /// RunAcquisitionTask. Every Acquire handler has the signature (AcquisitionParameters,
        /// CancellationToken), so all of them fit the same call. An unrecognised name is reported
        /// through Error, and no task is started for it.
        /// </summary>
        protected override void BeginAcquisition(AcquisitionParameters parameters)
        {
            switch (parameters.Name)
            {
                case "RomexisSoftware":
                    RunAcquisitionTask(AcquireRomexisSoftware);
                    break;
                case "DexisSoftware":
                    RunAcquisitionTask(AcquireDexisSoftware);
                    break;
                case "SidexisSoftware":
                    RunAcquisitionTask(AcquireSidexisSoftware);
                    break;
                case "DtxStudioSoftware":
                    RunAcquisitionTask(AcquireDtxStudioSoftware);
                    break;
                case "JMoritaSoftware":
                    RunAcquisitionTask(AcquireJMoritaSoftware);
                    break;
                case "CarestreamSoftware":
                    RunAcquisitionTask(AcquireCarestreamSoftware);
                    break;
                case "ShadewaveSoftware":
                    RunAcquisitionTask(AcquireShadewaveSoftware);
                    break;
                case "iTeroSoftware":
                    RunAcquisitionTask(AcquireITeroSoftware);
                    break;
                case "VatechSoftware":
                    RunAcquisitionTask(AcquireVatechSoftware);
                    break;
                // ImageWorksSoftware is the one name that can be acquired but has no case in
                // OpenImage, so an open request for it reaches the default Error branch there.
                case "ImageWorksSoftware":
                    RunAcquisitionTask(AcquireImageWorksSoftware);
                    break;
                case "VixWinSoftware":
                    RunAcquisitionTask(AcquireVixWinSoftware);
                    break;
                case "ActeonAisSoftware":
                    RunAcquisitionTask(AcquireActeonAisSoftware);
                    break;
                case "PrexionSoftware":
                    RunAcquisitionTask(AcquirePrexionSoftware);
                    break;
                case "DSCoreSoftware":
                    RunAcquisitionTask(AcquireDSCoreSoftware);
                    break;
                case "MeditSoftware":
                    RunAcquisitionTask(AcquireMeditSoftware);
                    break;
                case "ThreeShapeSoftware":
                    RunAcquisitionTask(AcquireThreeShapeSoftware);
                    break;
                case "Shining3DSoftware":
                    RunAcquisitionTask(AcquireShining3DSoftware);
                    break;
                case "DexisIsScanFlowSoftware":
                    RunAcquisitionTask(AcquireDexisIsScanFlowSoftware);
                    break;
                default:
                    Error($"Unknown device name: {parameters.Name} in {BehaviorName} BeginAcquisition.");
                    break;
            }
        }

        /// <summary>
        /// Uses the same name table as BeginAcquisition, but calls the Open handlers directly on
        /// the calling thread rather than through RunAcquisitionTask. Most handlers end by sending
        /// ImageOpened.
        /// </summary>
        private void OpenImage(Agent.Common.Models.OpenImage openImage)
        {
            switch (openImage.Name)
            {
                case "RomexisSoftware":
                    OpenRomexisImage(openImage);
                    break;
                case "DexisSoftware":
                    OpenDexisImage(openImage);
                    break;
                case "SidexisSoftware":
                    OpenSidexisImage(openImage);
                    break;
                case "DtxStudioSoftware":
                    OpenDtxStudioImage(openImage);
                    break;
                case "JMoritaSoftware":
                    OpenJMoritaImage(openImage);
                    break;
                case "CarestreamSoftware":
                    OpenCarestreamImage(openImage);
                    break;
                case "ShadewaveSoftware":
                    OpenShadewaveImage(openImage);
                    break;
                case "iTeroSoftware":
                    OpenITeroImage(openImage);
                    break;
                case "VatechSoftware":
                    OpenVatechImage(openImage);
                    break;
                case "VixWinSoftware":
                    OpenVixWinImage(openImage);
                    break;
                case "PrexionSoftware":
                    OpenPrexionImage(openImage);
                    break;
                case "DSCoreSoftware":
                    OpenDSCoreImage(openImage);
                    break;
                case "ActeonAisSoftware":
                    OpenActeonAisImage(openImage);
                    break;
                case "MeditSoftware":
                    OpenMeditImage(openImage);
                    break;
                case "ThreeShapeSoftware":
                    OpenThreeShapeImage(openImage);
                    break;
                case "Shining3DSoftware":
                    OpenShining3DImage(openImage);
                    break;
                case "DexisIsScanFlowSoftware":
                    OpenDexisIsScanFlowImage(openImage);
                    break;
                default:
                    Error($"Unknown device name: {openImage.Name} in {BehaviorName} OpenImage.");
                    break;
            }
        }

        /// <summary>
        /// Contains two separate flows. For every category except ThreeDeeVolume, file system
        /// watchers pick up TIFF or PNG exports while the external program is open. For
        /// ThreeDeeVolume, the method waits for the program to exit and then compares the patient's
        /// volume folder with a snapshot taken before launch.
        /// </summary>
        private void AcquireDexisSoftware(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (parameters.Category != "ThreeDeeVolume")
            {
                // The TIFF and PNG Changed handlers run on thread-pool threads and share
                // importedFiles and acquireTime. This lock makes them run one at a time, so a file
                // that raises several LastWrite events is never imported twice at once.
                var locker = new object();
                // Any file whose creation time is earlier than this moment is ignored. Exports
                // that already existed when acquisition began are therefore never sent, even if
                // the external program writes to them again.
                DateTime acquireTime = DateTime.Now;
                var importedFiles = new List<string>();
                // The result selects the TIFF filter extension and decides whether the PNG watcher
                // is set up at all.
                var useDexisNine = DexisSoftwareWrapper.IsDexisNine();
                // The TIFF handler compares the image's patient tag against this translated ID,
                // ignoring case and accepting it as a substring.
                var dexisPatientId = DexisSoftwareWrapper.GetDexisPatientId(parameters.PreferredPatientId);
                // process may be null. It is only used after the watch loop, to ask the window to
                // close if the program is still running.
                Process process = DexisSoftwareWrapper.OpenDexis(parameters.PreferredPatientId, parameters.LastName, parameters.FirstName, parameters.DateOfBirth, parameters.Gender, cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();

                SendAgentMessage(AgentMessages.Initialized);
                SendAgentMessage(AgentMessages.Armed);

                using (FileSystemWatcher tiffWatcher = new FileSystemWatcher())
                {
                    using (FileSystemWatcher pngWatcher = new FileSystemWatcher())
                    {
                        tiffWatcher.Filter = useDexisNine ? "*.tif" : "*.tiff";
                        tiffWatcher.IncludeSubdirectories = true;
                        // Only LastWrite changes raise Changed, so the handler runs again on each
                        // write. A file that fails a check is not added to importedFiles and is
                        // examined again on its next write.
                        tiffWatcher.NotifyFilter = NotifyFilters.LastWrite;
                        tiffWatcher.Path = AgentSettings.DexisImagesPath;
                        tiffWatcher.Changed += delegate (object sender, FileSystemEventArgs e)
                        {
                            var fileName = string.Empty;

                            lock (locker)
                            {
                                try
                                {
                                    // Because IncludeSubdirectories is set, e.Name is relative to
                                    // the watched root and can include a sub-folder. Combining it
                                    // with the root gives the full path.
                                    fileName = Path.Combine(AgentSettings.DexisImagesPath, e.Name);
                                    
                                    if (!importedFiles.Contains(fileName) && File.Exists(fileName))
                                    {
                                        // Holds the lock, and so blocks the PNG handler as well,
                                        // until the writer releases the file or the token is
                                        // cancelled. The next line turns cancellation into an
                                        // exception, which the catch below logs as a warning.
                                        while (!cancellationToken.IsCancellationRequested && Utility.IsFileLocked(fileName))
                                        {
                                            Thread.Sleep(ShortWait);
                                        }

                                        cancellationToken.ThrowIfCancellationRequested();

                                        // Returns before importedFiles is updated, so a
                                        // pre-existing file is rejected again here each time it
                                        // changes.
                                        if (File.GetCreationTime(fileName) < acquireTime)
                                        {
                                            return;
                                        }

                                        var toothMask = 0;

                                        // Tags are read before any pixels are decoded. A file that
                                        // Tiff.Open cannot parse comes back as null and is skipped
                                        // without a message.
                                        using (var tiff = Tiff.Open(fileName, "r"))
                                        {
                                            if (tiff == null)
                                            {
                                                return;
                                            }

                                            // The tag must come back as exactly two FieldValue
                                            // entries. The second is read as text and must contain
                                            // dexisPatientId, ignoring case, or the file is
                                            // skipped as belonging to another patient.
                                            var patientIdField = tiff.GetField((TiffTag)1797);
                                            if(patientIdField == null || patientIdField.Length != 2 || !patientIdField[1].ToString().ToLower().Contains(dexisPatientId.ToLower()))
                                            {
                                                return;
                                            }

                                            // Only DigitalSensor images need the tooth tag. Its
                                            // second entry must exist with a non-zero first
                                            // integer, and its first four bytes become toothMask,
                                            // which GetToothNumbers converts for BridgeTeeth.
                                            // Other categories keep toothMask at 0.
                                            if (parameters.Category == "DigitalSensor")
                                            {
                                                var toothField = tiff.GetField((TiffTag)1810);
                                                if (toothField == null || toothField.Length != 2 || toothField[1].ToIntArray()[0] == 0)
                                                {
                                                    return;
                                                }
                                                toothMask = BitConverter.ToInt32(toothField[1].ToByteArray(), 0);
                                            }
                                        }

                                        // Triggered is sent only after every tag check has passed,
                                        // so older files, files of other patients and unreadable
                                        // files produce no message.
                                        SendAgentMessage(AgentMessages.Triggered);

                                        var image = Image.Load(fileName);

                                        if (parameters.Category == "DigitalSensor")
                                        {
                                            // Sensor images from either watcher are rotated 270
                                            // degrees before sending, and PerformAutoRotate is
                                            // still set to true in the attributes.
                                            image.Mutate(x => x.Rotate(RotateMode.Rotate270));
                                        }

                                        // BridgeKey is a constant here and BridgeFilename carries
                                        // the file name without its extension. OpenDexisImage
                                        // reads neither value and reopens by patient only.
                                        var data = new DexisSoftwareDeviceAttributes
                                        {
                                            BridgeKey = "DEXIS",
                                            BridgeFilename = Path.GetFileNameWithoutExtension(fileName),
                                            BridgeTeeth = DexisSoftwareWrapper.GetToothNumbers(toothMask),
                                            PerformAutoRotate = true
                                        };

                                        SendAgentMessage(AgentMessages.ImageReady, data);
                                        SendImageAndThumbnail(image, parameters.Category, parameters.Name);
                                        // The file is recorded only after the image has been sent.
                                        // If loading or sending throws, it stays out of
                                        // importedFiles, and a later Changed event tries it again.
                                        importedFiles.Add(fileName);
                                    }
                                }
                                catch (Exception exception)
                                {
                                    // Every failure is logged and swallowed here, including an
                                    // OperationCanceledException thrown inside the lock, so a bad
                                    // file never ends the watcher or the wait loop below.
                                    Program.Logger.LogWarning($"An error occurred during software bridge import of file: {fileName} Message: {exception.Message}");
                                }
                            }
                        };

                        tiffWatcher.EnableRaisingEvents = true;

                        // A second, non-recursive watcher on a fixed folder under
                        // CommonApplicationData picks up PNG captures. It is enabled only when
                        // useDexisNine is false and the folder already exists.
                        var pngWatcherPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Danaher_Dental", "DexCaptureImages");

                        if (!useDexisNine && Directory.Exists(pngWatcherPath))
                        {
                            pngWatcher.Filter = "*.png";
                            pngWatcher.IncludeSubdirectories = false;
                            pngWatcher.NotifyFilter = NotifyFilters.LastWrite;
                            pngWatcher.Path = pngWatcherPath;
                            // Follows the same steps as the TIFF handler without the tag reads.
                            // Any PNG written after acquireTime is sent, and its attributes set
                            // only BridgeFilename and PerformAutoRotate.
                            pngWatcher.Changed += delegate (object sender, FileSystemEventArgs e)
                            {
                                var fileName = string.Empty;

                                lock (locker)
                                {
                                    try
                                    {
                                        fileName = Path.Combine(pngWatcherPath, e.Name);

                                        if (!importedFiles.Contains(fileName) && File.Exists(fileName))
                                        {
                                            while (!cancellationToken.IsCancellationRequested && Utility.IsFileLocked(fileName))
                                            {
                                                Thread.Sleep(ShortWait);
                                            }

                                            cancellationToken.ThrowIfCancellationRequested();

                                            if (File.GetCreationTime(fileName) < acquireTime)
                                            {
                                                return;
                                            }

                                            SendAgentMessage(AgentMessages.Triggered);

                                            var image = Image.Load(fileName);

                                            if (parameters.Category == "DigitalSensor")
                                            {
                                                image.Mutate(x => x.Rotate(RotateMode.Rotate270));
                                            }

                                            var data = new DexisSoftwareDeviceAttributes
                                            {
                                                BridgeFilename = Path.GetFileNameWithoutExtension(fileName),
                                                PerformAutoRotate = true
                                            };

                                            SendAgentMessage(AgentMessages.ImageReady, data);
                                            SendImageAndThumbnail(image, parameters.Category, parameters.Name);
                                            importedFiles.Add(fileName);
                                        }
                                    }
                                    catch (Exception exception)
                                    {
                                        Program.Logger.LogWarning($"An error occurred during software bridge import of file: {fileName} Message: {exception.Message}");
                                    }
                                }
                            };

                            pngWatcher.EnableRaisingEvents = true;
                        }

                        // The watchers do all the importing. This thread only sleeps until
                        // cancellation, or in single mode until importedFiles holds at least one
                        // entry.
                        while (!cancellationToken.IsCancellationRequested)
                        {
                            Thread.Sleep(MediumWait);

                            if (parameters.IsSingleAcquisition && importedFiles.Count > 0)
                            {
                                break;
                            }
                        }
                    }
                }

                // Leaving the using blocks has already disposed both watchers, so no new events
                // arrive. The external window is then asked to close if the program is still
                // running.
                if (process != null && !process.HasExited)
                {
                    process.CloseMainWindow();
                }

                // A cancelled run ends with OperationCanceledException, while a single-acquisition
                // run that imported a file returns normally.
                cancellationToken.ThrowIfCancellationRequested();
            }
            else
            {
                // In the volume flow, every sub-folder and .dcm file below the patient path is
                // recorded before launch. Anything found afterwards that is not in these arrays
                // counts as new.
                var clientPatId = DexisSoftwareWrapper.GetDexisPatientId(parameters.PreferredPatientId);

                // With DexisSearchPatFolder set, the search is limited to a sub-folder of
                // DexisVolumesPath named by the translated ID. Otherwise the whole root is
                // scanned, and only the DICOM PatientID check below filters by patient.
                var patientVolumesPath = AgentSettings.DexisSearchPatFolder ? Path.Combine(AgentSettings.DexisVolumesPath, clientPatId) : AgentSettings.DexisVolumesPath;

                var existingLeafFolders = Array.Empty<string>();
                var existingDcmFiles = Array.Empty<string>();

                if(Directory.Exists(patientVolumesPath))
                {
                    existingLeafFolders = Directory.GetDirectories(patientVolumesPath, "*", SearchOption.AllDirectories);
                    existingDcmFiles = Directory.GetFiles(patientVolumesPath, "*.dcm", SearchOption.AllDirectories);
                }

                Process process = DexisSoftwareWrapper.OpenDexis(parameters.PreferredPatientId, parameters.LastName, parameters.FirstName, parameters.DateOfBirth, parameters.Gender, cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();

                SendAgentMessage(AgentMessages.Initialized);
                SendAgentMessage(AgentMessages.Armed);

                // Nothing is read until the launched program exits or the token is cancelled.
                // Refresh is called on each pass before HasExited is checked again.
                while (!cancellationToken.IsCancellationRequested && !process.HasExited)
                {
                    Thread.Sleep(MediumWait);
                    process.Refresh();
                }

                cancellationToken.ThrowIfCancellationRequested();

                // If no patient folder exists after the program closes, nothing was exported.
                // CancelAcquisitionTask is called, then the token is checked, and the method
                // leaves with OperationCanceledException once the token is cancelled.
                if (!Directory.Exists(patientVolumesPath))
                {
                    CancelAcquisitionTask();
                    cancellationToken.ThrowIfCancellationRequested();
                }

                // The first pass handles folder volumes. AllDirectories lists every nested folder,
                // not just leaves, but a folder is only used when it holds at least two .dcm files
                // directly.
                var leafFolders = Directory.GetDirectories(patientVolumesPath, "*", SearchOption.AllDirectories);
                var sentSingleAcquisitionImage = false;

                var sentFiles = new List<string>();

                foreach (var leafFolder in leafFolders)
                {
                    if (existingLeafFolders.Contains(leafFolder))
                    {
                        continue;
                    }

                    var filesInFolder = Directory.GetFiles(leafFolder, "*.dcm", SearchOption.TopDirectoryOnly);
                    // Folders with zero or one top-level .dcm are skipped here. A single file is
                    // left for the file pass below.
                    if (filesInFolder.Length <= 1)
                    {
                        continue;
                    }

                    // Wait until files are done writing.
                    foreach (var fileInFolder in filesInFolder)
                    {
                        // Every slice of the folder must be unlocked before any of them is opened.
                        // Cancellation during this wait is turned into an exception just after the
                        // loop.
                        while (!cancellationToken.IsCancellationRequested && Utility.IsFileLocked(fileInFolder))
                        {
                            Thread.Sleep(ShortWait);
                        }
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    string? firstFileModality;
                    // Only the first file's Modality decides. The whole folder is sent when it is
                    // "CT" in any case, and skipped when it differs or is missing. An unreadable
                    // first file throws out of the method.
                    FellowOakDicom.DicomFile.Open(filesInFolder[0]).Dataset.TryGetString(DicomTag.Modality, out firstFileModality);

                    if (firstFileModality == null || !firstFileModality.Equals("CT", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Ownership is checked on the first file only, against both the client ID and
                    // the translated ID. A folder that fails is logged and skipped.
                    if (!IsDexisVolumeOwnedByPatient(filesInFolder[0], parameters.PreferredPatientId, clientPatId))
                    {
                        Program.Logger.LogWarning($"DCM {leafFolder} is not owned by patient with id {parameters.PreferredPatientId}");
                        continue;
                    }

                    try
                    {
                        SendAgentMessage(AgentMessages.Triggered);

                        // BridgeKey is the folder's own name, which is the last path segment. For
                        // example, a folder ending in \VOL01 gives "VOL01".
                        var data = new SoftwareBridgeDeviceAttributes
                        {
                            BridgeTeeth = Array.Empty<int>(),
                            BridgeKey = leafFolder.Split(Path.DirectorySeparatorChar).Last(),
                            PerformAutoRotate = false
                        };

                        SendAgentMessage(AgentMessages.ImageReady, data);

                        // A false return from SendVolumeAndThumbnail becomes
                        // VolumeDeliveryReportedException, which the next catch rethrows
                        // unchanged. Every other failure is wrapped together with the folder path,
                        // and either way the acquisition ends.
                        if (!SendVolumeAndThumbnail(filesInFolder))
                        {
                            throw new VolumeDeliveryReportedException();
                        }

                        sentSingleAcquisitionImage = true;
                        sentFiles.AddRange(filesInFolder);
                    }
                    catch (VolumeDeliveryReportedException)
                    {
                        throw;
                    }
                    catch (Exception exception)
                    {
                        throw new Exception($"An error occurred during software bridge import of folder: {leafFolder}", exception);
                    }

                    // In single mode the method returns after the first delivered folder, and the
                    // file pass below never runs.
                    if (sentSingleAcquisitionImage && parameters.IsSingleAcquisition)
                    {
                        return;
                    }
                }

                // The second pass handles single .dcm files. A file is skipped if it existed
                // before launch, was already sent inside a folder, or sits in a folder with more
                // than one .dcm, because that folder belongs to the pass above.
                var allFiles = Directory.GetFiles(patientVolumesPath, "*.dcm", SearchOption.AllDirectories);

                foreach (var file in allFiles)
                {
                    if(existingDcmFiles.Contains(file) || sentFiles.Contains(file))
                    {
                        continue;
                    }

                    var parentPath = Path.GetDirectoryName(file);

                    if(!string.IsNullOrEmpty(parentPath) && Directory.GetFiles(parentPath, "*.dcm", SearchOption.TopDirectoryOnly).Length > 1)
                    {
                        continue;
                    }
                
                    // In this block, failures during validation are logged and the file is
                    // skipped. OperationCanceledException is caught first and rethrown, so
                    // cancellation is never reduced to a warning.
                    try
                    {
                        while (!cancellationToken.IsCancellationRequested && Utility.IsFileLocked(file))
                        {
                            Thread.Sleep(ShortWait);
                        }

                        cancellationToken.ThrowIfCancellationRequested();

                        var isCtFile = false;
                        try
                        {
                            string? modality;
                            // TryGetString runs before Equals, so Equals is reached only when the
                            // tag was read. A file that fo-dicom cannot open lands in the inner
                            // catch and leaves isCtFile false.
                            isCtFile = FellowOakDicom.DicomFile.Open(file).Dataset.TryGetString(DicomTag.Modality, out modality) && modality.Equals("CT", StringComparison.OrdinalIgnoreCase);
                        }
                        catch
                        {
                            Program.Logger.LogWarning($"Invalid CT file in DEXIS software bridge: {file}");
                        }

                        if (!isCtFile)
                        {
                            continue;
                        }

                        if (!IsDexisVolumeOwnedByPatient(file, parameters.PreferredPatientId, clientPatId))
                        {
                            Program.Logger.LogWarning($"DCM File is not owned by patient with id {parameters.PreferredPatientId}: {file}");
                            continue;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception exception)
                    {
                        Program.Logger.LogWarning($"An error occurred during software bridge import of file: {file} Message: {exception.Message}");
                        continue;
                    }

                    // Delivery errors stop the whole acquisition, unlike the validation errors
                    // above, which only skip a file.
                    try
                    {
                        SendAgentMessage(AgentMessages.Triggered);

                        var data = new SoftwareBridgeDeviceAttributes
                        {
                            BridgeTeeth = Array.Empty<int>(),
                            BridgeKey = Path.GetFileName(file),
                            PerformAutoRotate = false
                        };

                        SendAgentMessage(AgentMessages.ImageReady, data);

                        if (!SendVolumeAndThumbnail(new string[] { file }))
                        {
                            throw new VolumeDeliveryReportedException();
                        }

                        sentSingleAcquisitionImage = true;
                        sentFiles.Add(file);
                    }
                    catch (VolumeDeliveryReportedException)
                    {
                        throw;
                    }
                    catch (Exception exception)
                    {
                        throw new Exception($"An error occurred during software bridge import of file: {file}", exception);
                    }

                    if (sentSingleAcquisitionImage && parameters.IsSingleAcquisition)
                    {
                        return;
                    }
                }

                // Reaching this point with nothing sent means no new CT data for this patient was
                // found. The run then ends cancelled, just as it does when the folder is missing.
                if (!sentSingleAcquisitionImage)
                {
                    CancelAcquisitionTask();
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
        }

        /// <summary>
        /// Reads DICOM PatientID from a DEXIS export file and confirms it matches the shared device acquisition patient.
        /// Compares against both the client's patient ID and the DEXIS-translated ID used in the output folder.
        /// </summary>
        private static bool IsDexisVolumeOwnedByPatient(string dcmPath, string preferredPatientId, string dexisPatientId)
        {
            string? filePatientId;
            // A missing or empty PatientID counts as not owned, and a match with either ID,
            // ignoring case, counts as owned. Open is not guarded here, so an unreadable file
            // throws to the caller.
            if (!FellowOakDicom.DicomFile.Open(dcmPath).Dataset.TryGetString(DicomTag.PatientID, out filePatientId))
            {
                return false;
            }

            if (string.IsNullOrEmpty(filePatientId))
            {
                return false;
            }

            return filePatientId.Equals(preferredPatientId, StringComparison.OrdinalIgnoreCase)
                || filePatientId.Equals(dexisPatientId, StringComparison.OrdinalIgnoreCase);
        }

        private void OpenDexisImage(Agent.Common.Models.OpenImage openImage)
        {
            // BridgeKey is not used, so the program is reopened only for the patient.
            // CancellationToken.None means this launch cannot be cancelled.
            DexisSoftwareWrapper.OpenDexis(openImage.PreferredPatientId, openImage.LastName, openImage.FirstName, openImage.DateOfBirth, openImage.Gender, CancellationToken.None);
            SendAgentMessage(AgentMessages.ImageOpened);
        }

        /// <summary>
        /// Works through the Slida helper. Three patient and request records are written, the
        /// program is activated, and the agent mailbox is then polled for transfers whose CardId
        /// matches the card derived from this patient's ID.
        /// </summary>
        private void AcquireSidexisSoftware(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Checked before any Slida call, because every Write call needs the birth date as a
            // DateTime.
            if (parameters.DateOfBirth == null)
            {
                throw new Exception("SIDEXIS requires a patient date of birth!");
            }

            var cardId = Slida.PatientIdToCardId(parameters.PreferredPatientId);
            var dateOfBirth = ((long)parameters.DateOfBirth.Value).ToDateTimeFromEpochMilliseconds();

            Slida.WriteN(parameters.LastName, parameters.FirstName, dateOfBirth, cardId);
            Slida.WriteX(parameters.LastName, parameters.FirstName, dateOfBirth, cardId, parameters.Category, parameters.ToothNumbers);
            // The last argument here is "0". OpenSidexisImage passes the stored BridgeKey in the
            // same position.
            Slida.WriteA(parameters.LastName, parameters.FirstName, dateOfBirth, cardId, "0");
            Slida.ActivateSidexis();

            cancellationToken.ThrowIfCancellationRequested();

            SendAgentMessage(AgentMessages.Initialized);
            SendAgentMessage(AgentMessages.Armed);

            var sentSingleAcquisitionImage = false;

            while (!cancellationToken.IsCancellationRequested)
            {
                Thread.Sleep(MediumWait);

                // Every transfer returned by a poll is examined. Transfers for another card are
                // skipped and left untouched, while matching ones have their file or folder
                // deleted after a successful send.
                var imageTransfers = Slida.ReadMailbox();

                foreach (var imageTransfer in imageTransfers)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    if (imageTransfer.CardId != cardId)
                    {
                        continue;
                    }

                    SendAgentMessage(AgentMessages.Triggered);

                    var imagePath = Path.Combine(AgentSettings.AgentMailboxPath, imageTransfer.ImageFile);
                    var isDirectory = Directory.Exists(imagePath);
                    // A folder, or a file whose extension is exactly ".dcm", is treated as DICOM.
                    // Any other file is loaded as a 2D image.
                    var isDicom = isDirectory || Path.GetExtension(imagePath) == ".dcm";

                    // DICOM is accepted only for a ThreeDeeVolume acquisition that is not an image
                    // acquisition. In any other case a DICOM transfer throws, and the acquisition
                    // ends.
                    var supportsThreeDeeVolume = parameters.Category == "ThreeDeeVolume" && !parameters.IsImageAcquisition;

                    try
                    {
                        var data = new SoftwareBridgeDeviceAttributes { BridgeTeeth = new int[0], BridgeKey = imageTransfer.ImageNumber, PerformAutoRotate = false };

                        // If the first two characters of ImageType parse as an integer, that
                        // number becomes the single tooth. For example, "18xx" gives tooth 18,
                        // while "AB" or a one-character value leaves BridgeTeeth empty.
                        if (!string.IsNullOrEmpty(imageTransfer.ImageType) && imageTransfer.ImageType.Length >= 2 && int.TryParse(imageTransfer.ImageType.Substring(0, 2), out var tooth))
                        {
                            data.BridgeTeeth = new[] { tooth };
                        }

                        if (isDicom)
                        {
                            if (!supportsThreeDeeVolume)
                            {
                                throw new Exception("Encountered DICOM file from SIDEXIS while DICOM support is not enabled.");
                            }

                            // A folder transfer sends all of its top-level .dcm files as one
                            // volume, and a single file is sent on its own.
                            var dicomFiles = isDirectory ?
                                Directory.GetFiles(imagePath, "*.dcm", SearchOption.TopDirectoryOnly) :
                                new string[] { imagePath };

                            SendAgentMessage(AgentMessages.ImageReady, data);
                            SendVolumeAndThumbnail(dicomFiles);
                        }
                        else
                        {
                            var image = Image.Load(imagePath);

                            SendAgentMessage(AgentMessages.ImageReady, data);
                            SendImageAndThumbnail(image, parameters.Category, parameters.Name);
                        }

                        // The transferred content is deleted only after the send succeeds. A
                        // failure throws before this point, so the content stays in the mailbox.
                        if (isDirectory)
                        {
                            Directory.Delete(imagePath, true);
                        }
                        else
                        {
                            File.Delete(imagePath);
                        }
                    }
                    catch (Exception exception)
                    {
                        throw new Exception($"An error occurred during software bridge import of file: {imagePath}", exception);
                    }

                    // The flag is set after the first matching transfer. It ends the loop over
                    // this poll's transfers, and the check after it ends the polling loop.
                    if (parameters.IsSingleAcquisition)
                    {
                        sentSingleAcquisitionImage = true;
                        break;
                    }
                }

                if (parameters.IsSingleAcquisition && sentSingleAcquisitionImage)
                {
                    break;
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
        }

        private void OpenSidexisImage(Agent.Common.Models.OpenImage openImage)
        {
            // Writes the patient record and an open request carrying the stored BridgeKey, then
            // activates the program. Unlike acquisition, no request record is written here.
            var cardId = Slida.PatientIdToCardId(openImage.PreferredPatientId);

            Slida.WriteN(openImage.LastName, openImage.FirstName, ((long)openImage.DateOfBirth).ToDateTimeFromEpochMilliseconds(), cardId);
            Slida.WriteA(openImage.LastName, openImage.FirstName, ((long)openImage.DateOfBirth).ToDateTimeFromEpochMilliseconds(), cardId, openImage.BridgeKey);
            Slida.ActivateSidexis();

            SendAgentMessage(AgentMessages.ImageOpened);
        }

        /// <summary>
        /// Drives the PmBridge library in this order: select the patient or create it, record the
        /// IDs of images already present, switch to the module for the category, then poll the
        /// patient and export each new image through the library into a temp file.
        /// </summary>
        private void AcquireRomexisSoftware(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            PmBridge.DxStart();
            var imageCount = new PmBridge.ImageCount();
            // The birth date is formatted as yyyyMMdd, or left empty when no birth date is given.
            var birthDate = parameters.DateOfBirth == null ? string.Empty : ((long)parameters.DateOfBirth).ToDateTimeFromEpochMilliseconds().ToString("yyyyMMdd");

            // Initialize patient.
            var patientId = parameters.PreferredPatientId;
            var returnCode = PmBridge.DxSelectPatient_Ext(patientId, ref imageCount);

            // A return code of 3 from the select call leads to an insert. Any other code is
            // checked first, and then the stored demographics are overwritten by an update.
            if (returnCode == 3)
            {
                // IDs and the birth date go to the library as ASCII bytes, so any non-ASCII
                // character in them is sent as '?'.
                returnCode = PmBridge.DxInsertPatientW(Encoding.ASCII.GetBytes(patientId), parameters.LastName!, parameters.FirstName!, Encoding.ASCII.GetBytes(birthDate), string.Empty);
                PmBridge.CheckPmBridgeReturn("DxInsertPatientW", returnCode);
            }
            else
            {
                PmBridge.CheckPmBridgeReturn("DxSelectPatient_Ext", returnCode);
                returnCode = PmBridge.DxUpdatePatientW(Encoding.ASCII.GetBytes(patientId), parameters.LastName!, parameters.FirstName!, Encoding.ASCII.GetBytes(birthDate), string.Empty);
                PmBridge.CheckPmBridgeReturn("DxUpdatePatientW", returnCode);
            }

            // Get total list of images in patient.
            var imageList = new List<int>();

            // imageCount was filled by the select call. Element 10 of each 20-int info block
            // serves as the image ID everywhere in this method.
            for (short i = 0; i < imageCount.nImageCount; i++)
            {
                var imageInfo = new int[20];
                var imageExtraInfo = new short[33];
                returnCode = PmBridge.DxInquireImage(i, ref imageInfo[0], ref imageExtraInfo[0]);
                PmBridge.CheckPmBridgeReturn("DxInquireImage", returnCode);
                imageList.Add(imageInfo[10]);
            }

            // Set window placement to acquisition window.
            returnCode = PmBridge.DxSetWindowPlacement(1);
            PmBridge.CheckPmBridgeReturn("DxSetWindowPlacement", returnCode);

            // Select acquisition module.
            short module = 1;

            // Picks the module number from the category. Categories not listed here keep module 1.
            switch (parameters.Category)
            {
                case "DigitalSensor":
                case "Panoramic":
                case "Cephalometric":
                case "IntraoralCamera":
                    module = 4;
                    break;
                case "ThreeDeeModel":
                    module = 7;
                    break;
                case "ThreeDeeVolume":
                    module = 5;
                    break;
            }

            returnCode = PmBridge.DxSelectRmxModule(module);
            PmBridge.CheckPmBridgeReturn("DxSelectRmxModule", returnCode);

            SendAgentMessage(AgentMessages.Initialized);
            SendAgentMessage(AgentMessages.Armed);

            var sentSingleAcquisitionImage = false;

            while (!cancellationToken.IsCancellationRequested)
            {
                Thread.Sleep(MediumWait);

                // Selecting the patient again refreshes imageCount. Code 1 ends the run through
                // CancelAcquisitionTask, code 9 skips this poll, and every other code is checked
                // before use.
                returnCode = PmBridge.DxSelectPatient_Ext(patientId, ref imageCount);

                if (returnCode == 1)
                {
                    CancelAcquisitionTask();
                    break;
                }

                if (returnCode == 9)
                {
                    continue;
                }

                PmBridge.CheckPmBridgeReturn("DxSelectPatient_Ext", returnCode);

                // An unchanged count means no new image this poll. Otherwise the ID check below
                // decides which images are new.
                if (imageList.Count == imageCount.nImageCount)
                {
                    continue;
                }

                for (short i = 0; i < imageCount.nImageCount; i++)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    var imageInfo = new int[20];
                    var imageExtraInfo = new short[33];
                    returnCode = PmBridge.DxInquireImage(i, ref imageInfo[0], ref imageExtraInfo[0]);
                    PmBridge.CheckPmBridgeReturn("DxInquireImage", returnCode);

                    var imageId = imageInfo[10];

                    if (imageList.Contains(imageId))
                    {
                        continue;
                    }

                    // The ID is recorded before the type test, so images of type 9 or 12 are
                    // ignored once and never inspected again.
                    imageList.Add(imageId);

                    if (imageInfo[1] == 9 || imageInfo[1] == 12)
                    {
                        continue;
                    }

                    SendAgentMessage(AgentMessages.Triggered);

                    // Set the file extension for the temp file according
                    // to the bridge device type.
                    var bridgeFile = Path.Combine(Path.GetTempPath(), $"Romexis_{imageId}.bmp");
                    // Decides the export. 3D images (type 8 or 11) are fetched as STL only for a
                    // ThreeDeeModel non-image acquisition, and volumes (type 7) as DICOM only for
                    // a ThreeDeeVolume non-image acquisition. Other 3D cases get the overview
                    // bitmap, and the remaining types get the full image as BMP.
                    var threeDeeImage = imageInfo[1] == 8 || imageInfo[1] == 11;
                    var threeDeeModel = parameters.Category == "ThreeDeeModel" && !parameters.IsImageAcquisition;
                    var threeDeeVolume = imageInfo[1] == 7;
                    var dicomVolume = parameters.Category == "ThreeDeeVolume" && !parameters.IsImageAcquisition;
                    var pullTimeout = DateTime.Now;

                    // Because && binds tighter than ||, this condition reads as (3D image without
                    // a model request) or (volume without a DICOM request).
                    if (threeDeeImage && !threeDeeModel || threeDeeVolume && !dicomVolume)
                    {
                        returnCode = 14;

                        // While the call returns 14, it is retried every LongWait until another
                        // code arrives or 60 seconds have passed since pullTimeout. The last code
                        // is then checked, so a 14 that outlasts the timeout reaches
                        // CheckPmBridgeReturn.
                        while (returnCode == 14 && DateTime.Now - pullTimeout < TimeSpan.FromSeconds(60))
                        {
                            Thread.Sleep(LongWait);
                            returnCode = PmBridge.DxGetOverviewImageByID(imageId, 2, Encoding.ASCII.GetBytes(bridgeFile));
                        }

                        PmBridge.CheckPmBridgeReturn("DxGetOverviewImageByID", returnCode);
                    }
                    else
                    {
                        if (threeDeeImage && threeDeeModel)
                        {
                            // Only the temp path's extension changes. For example, a name ending
                            // _42.bmp becomes _42.stl, and the same path is then passed to
                            // DxGetImageByID.
                            bridgeFile = Path.ChangeExtension(bridgeFile, "stl");
                        }
                        else if (threeDeeVolume && dicomVolume)
                        {
                            bridgeFile = Path.ChangeExtension(bridgeFile, "dcm");
                        }

                        returnCode = 14;

                        while (returnCode == 14 && DateTime.Now - pullTimeout < TimeSpan.FromSeconds(60))
                        {
                            Thread.Sleep(LongWait);
                            returnCode = PmBridge.DxGetImageByID(imageId, 1, 1, 2, Encoding.ASCII.GetBytes(bridgeFile));
                        }

                        PmBridge.CheckPmBridgeReturn("DxGetImageByID", returnCode);
                    }

                    try
                    {
                        // BridgeKey is the numeric image ID in invariant form. OpenRomexisImage
                        // parses it back into an int for DxOpenImage.
                        var data = new SoftwareBridgeDeviceAttributes
                        {
                            BridgeTeeth = PmBridge.DxToothMaskToToothNumbers(imageExtraInfo),
                            BridgeKey = imageId.ToString(CultureInfo.InvariantCulture),
                            PerformAutoRotate = false
                        };

                        if (threeDeeImage && threeDeeModel)
                        {
                            // Model bytes are read into memory before the temp file is deleted.
                            // The volume branch sends from the file path and deletes the file only
                            // afterwards.
                            var model = File.ReadAllBytes(bridgeFile);

                            File.Delete(bridgeFile);
                            SendAgentMessage(AgentMessages.ImageReady, data);
                            SendModelAndThumbnail(model);
                        }
                        else if (threeDeeVolume && dicomVolume)
                        {
                            SendAgentMessage(AgentMessages.ImageReady, data);
                            SendVolumeAndThumbnail(new string[] { bridgeFile });
                            File.Delete(bridgeFile);
                        }
                        else
                        {
                            var image = Image.Load(bridgeFile);

                            File.Delete(bridgeFile);

                            SendAgentMessage(AgentMessages.ImageReady, data);
                            SendImageAndThumbnail(image, parameters.Category, parameters.Name);
                        }
                    }
                    catch (Exception exception)
                    {
                        throw new Exception($"An error occurred during software bridge import of file: {bridgeFile}", exception);
                    }

                    // In single mode, the first exported image ends both the image loop and,
                    // through the check after it, the polling loop.
                    if (parameters.IsSingleAcquisition)
                    {
                        sentSingleAcquisitionImage = true;
                        break;
                    }
                }

                if (parameters.IsSingleAcquisition && sentSingleAcquisitionImage)
                {
                    break;
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
        }

        private void OpenRomexisImage(Agent.Common.Models.OpenImage openImage)
        {
            PmBridge.DxStart();
            var imageCount = new PmBridge.ImageCount();
            var returnCode = PmBridge.DxSelectPatient_Ext(openImage.PreferredPatientId, ref imageCount);
            PmBridge.CheckPmBridgeReturn("DxSelectPatient_Ext", returnCode);

            returnCode = PmBridge.DxSetWindowPlacement(1);
            PmBridge.CheckPmBridgeReturn("DxSetWindowPlacement", returnCode);

            // int.Parse throws on a BridgeKey that is not an integer, so nothing is opened and
            // ImageOpened is not sent.
            returnCode = PmBridge.DxOpenImage(-1, int.Parse(openImage.BridgeKey));
            PmBridge.CheckPmBridgeReturn("DxOpenImage", returnCode);

            SendAgentMessage(AgentMessages.ImageOpened);
        }

        /// <summary>
        /// Uses OPPWebAPIClient to update the patient, then records the existing 2D image IDs, plus
        /// volume or surface IDs for the 3D categories. It then starts acquisition and polls each
        /// list, downloading the preview or image of every entry whose ID is new.
        /// </summary>
        private void AcquireDtxStudioSoftware(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            try
            {
                using (var dtx = new OPPWebAPIClient())
                {
                    // Wait(cancellationToken) throws OperationCanceledException on cancellation,
                    // while a faulted task, like a faulted .Result, surfaces as
                    // AggregateException, which the outer catch unwraps. The using block disposes
                    // the client on every path out.
                    dtx.Connect().Wait(cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();

                    var patientId = parameters.PreferredPatientId;
                    var patient = new DTXPatient
                    {
                        id = patientId,
                        birthdate = parameters.DateOfBirth == null ? string.Empty : ((long)parameters.DateOfBirth).ToDateTimeFromEpochMilliseconds().ToString("yyyy-MM-dd"),
                        firstName = parameters.FirstName!,
                        lastName = parameters.LastName!,
                        gender = parameters.Gender!
                    };

                    dtx.UpdatePatient(patient, true).Wait(cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();

                    var imagesResponse = dtx.RequestImages(patientId, cancellationToken).Result;
                    cancellationToken.ThrowIfCancellationRequested();

                    var existingImages = imagesResponse.images.Select(image => image.id).ToList();
                    var existingVolumes = new List<string>();
                    var existing3dSurfaces = new List<string>();

                    var isFetchingVolumes = false;
                    var isFetching3dSurfaces = false;

                    // Volume and surface polling are optional. If the first list request fails,
                    // the error is logged and that kind is never polled, so the run carries on
                    // with 2D images only.
                    if (parameters.Category == "ThreeDeeVolume")
                    {
                        try
                        {
                            isFetchingVolumes = true;

                            var volumeResponse = dtx.RequestCTData(patientId, cancellationToken).Result;
                            cancellationToken.ThrowIfCancellationRequested();

                            existingVolumes = volumeResponse.scans.Select(scan => scan.id).ToList();
                        }
                        catch (Exception exception)
                        {
                            Program.Logger.LogWarning($"Error retrieving DTX Studio CT Data: {exception.Message}");
                            Program.Logger.LogWarning(exception);
                            isFetchingVolumes = false;
                        }
                    }

                    if (parameters.Category == "ThreeDeeModel")
                    {
                        try
                        {
                            isFetching3dSurfaces = true;

                            var surfacesResponse = dtx.RequestThreeDeeSurfaces(patientId, cancellationToken).Result;
                            cancellationToken.ThrowIfCancellationRequested();

                            existing3dSurfaces = surfacesResponse.scans.Select(scan => scan.id).ToList();
                        }
                        catch (Exception exception)
                        {
                            Program.Logger.LogWarning($"Error retrieving DTX Studio 3D Surfaces: {exception.Message}");
                            Program.Logger.LogWarning(exception);
                            isFetching3dSurfaces = false;
                        }
                    }

                    dtx.Acquire(patientId).Wait(cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();

                    SendAgentMessage(AgentMessages.Initialized);
                    SendAgentMessage(AgentMessages.Armed);

                    var sentSingleAcquisitionImage = false;

                    while (!cancellationToken.IsCancellationRequested)
                    {
                        Thread.Sleep(MediumWait);

                        // Each poll requests the full lists again. An entry is new when its ID is
                        // not yet recorded and its URL parses as an absolute URI. An entry without
                        // a usable URL is not recorded and is checked again on later polls.
                        if (isFetchingVolumes)
                        {
                            var volumeResponse = dtx.RequestCTData(patientId, cancellationToken).Result;
                            cancellationToken.ThrowIfCancellationRequested();

                            foreach (var volume in volumeResponse.scans)
                            {
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    break;
                                }

                                var id = volume.id;

                                if (!existingVolumes.Contains(id) && Uri.TryCreate(volume.previewURL, UriKind.Absolute, out var result))
                                {
                                    existingVolumes.Add(id);

                                    SendAgentMessage(AgentMessages.Triggered);

                                    var image = dtx.GetImage(volume.previewURL, cancellationToken).Result;
                                    // Volume and surface previews are sent as 2D images with an
                                    // empty BridgeKey. Only 2D images carry a key that
                                    // OpenDtxStudioImage can use.
                                    var data = new SoftwareBridgeDeviceAttributes { BridgeTeeth = volume.toothNumbers, BridgeKey = string.Empty, PerformAutoRotate = false };
                                    SendAgentMessage(AgentMessages.ImageReady, data);

                                    SendImageAndThumbnail(image, parameters.Category, parameters.Name);

                                    if (parameters.IsSingleAcquisition)
                                    {
                                        sentSingleAcquisitionImage = true;
                                        break;
                                    }
                                }
                            }
                        }

                        if (isFetching3dSurfaces)
                        {
                            var surfacesResponse = dtx.RequestThreeDeeSurfaces(patientId, cancellationToken).Result;
                            cancellationToken.ThrowIfCancellationRequested();

                            foreach (var volume in surfacesResponse.scans)
                            {
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    break;
                                }

                                var id = volume.id;

                                if (!existing3dSurfaces.Contains(id) && Uri.TryCreate(volume.previewURL, UriKind.Absolute, out var result))
                                {
                                    existing3dSurfaces.Add(id);

                                    SendAgentMessage(AgentMessages.Triggered);

                                    var image = dtx.GetImage(volume.previewURL, cancellationToken).Result;
                                    var data = new SoftwareBridgeDeviceAttributes { BridgeTeeth = volume.toothNumbers, BridgeKey = string.Empty, PerformAutoRotate = false };
                                    SendAgentMessage(AgentMessages.ImageReady, data);

                                    SendImageAndThumbnail(image, parameters.Category, parameters.Name);

                                    if (parameters.IsSingleAcquisition)
                                    {
                                        sentSingleAcquisitionImage = true;
                                        break;
                                    }
                                }
                            }
                        }

                        imagesResponse = dtx.RequestImages(patientId, cancellationToken).Result;
                        cancellationToken.ThrowIfCancellationRequested();

                        foreach (var image2d in imagesResponse.images)
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                break;
                            }

                            var id = image2d.id;

                            if (!existingImages.Contains(id) && Uri.TryCreate(image2d.URL, UriKind.Absolute, out var result))
                            {
                                existingImages.Add(id);

                                SendAgentMessage(AgentMessages.Triggered);

                                var image = dtx.GetImage(image2d.URL, cancellationToken).Result;
                                // BridgeKey is the image ID, which OpenDtxStudioImage passes to
                                // ViewImage.
                                var data = new SoftwareBridgeDeviceAttributes { BridgeTeeth = image2d.toothNumbers, BridgeKey = id.ToString(CultureInfo.InvariantCulture), PerformAutoRotate = false };
                                SendAgentMessage(AgentMessages.ImageReady, data);

                                SendImageAndThumbnail(image, parameters.Category, parameters.Name);

                                if (parameters.IsSingleAcquisition)
                                {
                                    sentSingleAcquisitionImage = true;
                                    break;
                                }
                            }
                        }

                        if (parameters.IsSingleAcquisition && sentSingleAcquisitionImage)
                        {
                            break;
                        }
                    }
                }
            }
            catch (AggregateException exception)
            {
                // The blocking .Result and .Wait calls wrap failures in AggregateException. The
                // innermost exception is rethrown unless it is a cancellation, which falls through
                // to the token check below.
                var baseException = exception.GetBaseException();

                if (!(baseException is OperationCanceledException))
                {
                    throw baseException;
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
        }

        private void OpenDtxStudioImage(Agent.Common.Models.OpenImage openImage)
        {
			// With a BridgeKey the stored image is shown directly. Without one, only the patient
			// record is pushed. These Wait calls take no token, so they block until the client
			// finishes.
			using (var dtx = new OPPWebAPIClient())
            {
				dtx.Connect().Wait();

				if (!string.IsNullOrEmpty(openImage.BridgeKey))
                {
					dtx.ViewImage(openImage.PreferredPatientId, openImage.BridgeKey).Wait();
				}
                else
                {
					var patientId = openImage.PreferredPatientId;
					var patient = new DTXPatient
					{
						id = patientId,
						birthdate = openImage.DateOfBirth == null ? string.Empty : ((long)openImage.DateOfBirth).ToDateTimeFromEpochMilliseconds().ToString("yyyyMMdd"),
						firstName = openImage.FirstName!,
						lastName = openImage.LastName!,
						gender = openImage.Gender!
					};

					dtx.UpdatePatient(patient, false).Wait();
				}
			}

            SendAgentMessage(AgentMessages.ImageOpened);
        }

        /// <summary>
        /// The exchange folder is deleted and recreated before the patient is opened, so every file
        /// found there later was written during this run. ThreeDeeVolume polls that folder for .ini
        /// and .bmp pairs, and other categories poll the wrapper's image list for the patient.
        /// </summary>
        private void AcquireJMoritaSoftware(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (Directory.Exists(IDixelWrapper.ImageFolderPath))
            {
                Directory.Delete(IDixelWrapper.ImageFolderPath, true);
            }

            Directory.CreateDirectory(IDixelWrapper.ImageFolderPath);
            IDixelWrapper.OpenOrCreateDixelPatient(parameters);

            var sentSingleAcquisitionImage = false;

            if (parameters.Category == "ThreeDeeVolume")
            {
                cancellationToken.ThrowIfCancellationRequested();

                SendAgentMessage(AgentMessages.Initialized);
                SendAgentMessage(AgentMessages.Armed);

                while (!cancellationToken.IsCancellationRequested)
                {
                    // An .ini file counts only once a .bmp with the same base name exists. The
                    // .txt with that name is deleted together with it after sending.
                    var iDixelIniFiles = Directory.GetFiles(IDixelWrapper.ImageFolderPath, "*.ini", SearchOption.TopDirectoryOnly);

                    foreach (var iDixelIniFile in iDixelIniFiles)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        var imageFile = Path.ChangeExtension(iDixelIniFile, ".bmp");
                        var textFile = Path.ChangeExtension(iDixelIniFile, ".txt");
                        var iDixelFolders = Directory.GetDirectories(IDixelWrapper.ImageFolderPath);

                        if (File.Exists(imageFile))
                        {
                            var parser = new IniParser.FileIniDataParser();
                            Thread.Sleep(LongWait); // Short delay to prevent possibly parsing file while it is still being written to
                            IniParser.Model.IniData iDixelData;

                            try
                            {
                                // An .ini that fails to parse is skipped without being deleted, so
                                // it is tried again on the next pass.
                                iDixelData = parser.ReadFile(iDixelIniFile);
                            }
                            catch (Exception)
                            {
                                Program.Logger.LogWarning($"Couldn't parse IDixel data. {iDixelIniFile}");
                                continue;
                            }

                            // The ID is compared exactly, with case, against the trimmed patient
                            // ID. A capture for another patient throws and ends the acquisition
                            // instead of being skipped.
                            if (iDixelData["Patient"]["ID"] != IDixelWrapper.TrimPatientID(parameters.PreferredPatientId))
                            {
                                throw new Exception("IDixel image captured was not for the selected patient!");
                            }

                            // Within ThreeDeeVolume, an image acquisition sends the bitmap, while
                            // a volume acquisition sends every file of the first sub-folder as
                            // DICOM slices.
                            if (parameters.IsImageAcquisition)
                            {
                                SendAgentMessage(AgentMessages.Triggered);

                                var data = new SoftwareBridgeDeviceAttributes
                                {
                                    BridgeKey = iDixelData["Image"]["UID"],
                                    PerformAutoRotate = false
                                };

                                var image = Image.Load(imageFile);

                                SendAgentMessage(AgentMessages.ImageReady, data);
                                SendImageAndThumbnail(image, parameters.Category, parameters.Name);
                            }
                            else
                            {
                                // No sub-folder yet means no slices have arrived. The .ini is left
                                // in place for the next pass.
                                if (iDixelFolders.Length == 0)
                                {
                                    continue;
                                }

                                SendAgentMessage(AgentMessages.Triggered);

                                // JMorita can be finished exporting but we still have more DICOM slices to process, so we need to wait until we haven't
                                // found a slice in a bit.
                                var timeoutDate = DateTime.Now;
                                var files = Directory.GetFiles(iDixelFolders[0]);

                                // The 2-second window restarts each time the file count grows. For
                                // example, counts of 10, then 40, then 40 end the wait about 2
                                // seconds after the rise to 40.
                                while (DateTime.Now - timeoutDate < TimeSpan.FromSeconds(2))
                                {
                                    Thread.Sleep(LongWait);

                                    var currentCount = files.Length;
                                    files = Directory.GetFiles(iDixelFolders[0]);

                                    if (files.Length > currentCount)
                                    {
                                        timeoutDate = DateTime.Now;
                                    }
                                }

                                var data = new SoftwareBridgeDeviceAttributes
                                {
                                    BridgeKey = iDixelData["Image"]["UID"],
                                    PerformAutoRotate = false
                                };

                                SendAgentMessage(AgentMessages.ImageReady, data);
                                SendVolumeAndThumbnail(files);
                            }

                            // The exchange files and the sub-folders listed above are removed
                            // after sending, so the next pass sees only new exports.
                            File.Delete(iDixelIniFile);
                            File.Delete(imageFile);
                            File.Delete(textFile);

                            foreach (var folder in iDixelFolders)
                            {
                                Directory.Delete(folder, true);
                            }

                            if (parameters.IsSingleAcquisition)
                            {
                                sentSingleAcquisitionImage = true;
                                break;
                            }
                        }
                    }

                    if (parameters.IsSingleAcquisition && sentSingleAcquisitionImage)
                    {
                        break;
                    }

                    Thread.Sleep(MediumWait);
                }
            }
            else
            {
                // In the non-volume flow, the list taken now is the baseline, and images are
                // matched by ImageId.
                var existingIDixelImages = new List<IDixelWrapper.IDixelImage>(IDixelWrapper.RetrieveImageInfo(parameters.PreferredPatientId));

                cancellationToken.ThrowIfCancellationRequested();

                SendAgentMessage(AgentMessages.Initialized);
                SendAgentMessage(AgentMessages.Armed);

                while (!cancellationToken.IsCancellationRequested)
                {
                    Thread.Sleep(MediumWait);

                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    var iDixelImages = IDixelWrapper.RetrieveImageInfo(parameters.PreferredPatientId);

                    // Only a change in count triggers a search. Any ImageId not yet in the
                    // baseline is added to it and then sent.
                    if (existingIDixelImages.Count != iDixelImages.Length)
                    {
                        foreach (var iDixelImage in iDixelImages)
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                break;
                            }

                            if (!existingIDixelImages.Any(i => i.ImageId == iDixelImage.ImageId))
                            {
                                existingIDixelImages.Add(iDixelImage);
                                SendAgentMessage(AgentMessages.Triggered);

                                // The diagnostic image is fetched from the wrapper by ID, and
                                // ImageId becomes the BridgeKey.
                                var image = IDixelWrapper.RetrieveDiagnostic(iDixelImage.ImageId);

                                var data = new SoftwareBridgeDeviceAttributes
                                {
                                    BridgeTeeth = iDixelImage.ToothNumbers,
                                    BridgeKey = iDixelImage.ImageId,
                                    PerformAutoRotate = false
                                };

                                SendAgentMessage(AgentMessages.ImageReady, data);
                                SendImageAndThumbnail(image, parameters.Category, parameters.Name);

                                if (parameters.IsSingleAcquisition)
                                {
                                    sentSingleAcquisitionImage = true;
                                    break;
                                }
                            }
                        }

                        if (parameters.IsSingleAcquisition && sentSingleAcquisitionImage)
                        {
                            break;
                        }
                    }
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
        }

        private void OpenJMoritaImage(Agent.Common.Models.OpenImage openImage)
        {
            IDixelWrapper.OpenIDixelImage(openImage);

            SendAgentMessage(AgentMessages.ImageOpened);
        }

        /// <summary>
        /// Works on the patient directory. The library is initialised and the program stopped, the
        /// directory is created if needed, and its files and VOL_/TASK_ folders are recorded. The
        /// program is then started with the patient, and only after it stops running is the
        /// directory polled for new entries.
        /// </summary>
        private void AcquireCarestreamSoftware(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!CarestreamWrapper.Initialize())
            {
                throw new Exception("Carestream library could not be initialized!");
            }

            // The program is stopped first. StartAndSendPatient below starts it again with this
            // patient.
            CarestreamWrapper.Stop();

            var patientDirectory = CarestreamWrapper.GetPatientDirectory(parameters.PreferredPatientId!, parameters.LastName!);

            if (!Directory.Exists(patientDirectory))
            {
                try
                {
                    Directory.CreateDirectory(patientDirectory);
                }
                catch (Exception exception)
                {
                    throw new Exception($"Could not create patient directory at: {patientDirectory}. Message: {exception.Message}");
                }
            }

            // This snapshot of top-level files and VOL_/TASK_ folders, taken before the program
            // starts, is what later polls compare against.
            var imagesFound = new List<string>(Directory.GetFiles(patientDirectory, "*.*", SearchOption.TopDirectoryOnly));
            var foldersFound = new List<string>(Directory.GetDirectories(patientDirectory, "VOL_*", SearchOption.TopDirectoryOnly));
            foldersFound.AddRange(Directory.GetDirectories(patientDirectory, "TASK_*", SearchOption.TopDirectoryOnly));

            SendAgentMessage(AgentMessages.Initialized);

            CarestreamWrapper.StartAndSendPatient(parameters.PreferredPatientId!, parameters.FirstName!, parameters.LastName!, parameters.DateOfBirth, parameters.Gender);
            CarestreamWrapper.Acquire(parameters.Category!);

            SendAgentMessage(AgentMessages.Armed);

            // Blocks while the library reports the program as running, checking the token every
            // LongWait. Cancellation stops the program. Only after this loop are new files looked
            // for.
            while (CarestreamWrapper.GetRunningState())
            {
                Thread.Sleep(LongWait);

                if (cancellationToken.IsCancellationRequested)
                {
                    CarestreamWrapper.Stop();
                    break;
                }
            }

            var sentSingleAcquisitionImage = false;

            while (!cancellationToken.IsCancellationRequested)
            {
                Thread.Sleep(MediumWait);

                // Volumes come from two sources. New VOL_* or TASK_* folders send all their
                // top-level .dcm files as one volume keyed by the folder name. New top-level .dcm
                // files are sent alone when their Modality is exactly "CT".
                if (parameters.Category == "ThreeDeeVolume")
                {
                    var folders = new List<string>(Directory.GetDirectories(patientDirectory, "VOL_*", SearchOption.TopDirectoryOnly));
                    folders.AddRange(Directory.GetDirectories(patientDirectory, "TASK_*", SearchOption.TopDirectoryOnly));

                    foreach (var folder in folders)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        if (foldersFound.Contains(folder))
                        {
                            continue;
                        }

                        foldersFound.Add(folder);

                        SendAgentMessage(AgentMessages.Triggered);

                        var dicomFiles = Directory.GetFiles(folder, "*.dcm", SearchOption.TopDirectoryOnly);

                        try
                        {
                            var data = new SoftwareBridgeDeviceAttributes { BridgeTeeth = new int[0], BridgeKey = folder.Split(Path.DirectorySeparatorChar).Last(), PerformAutoRotate = false };
                            SendAgentMessage(AgentMessages.ImageReady, data);
                            SendVolumeAndThumbnail(dicomFiles);
                        }
                        catch (Exception exception)
                        {
                            throw new Exception($"An error occurred during software bridge import of folder: {folder}", exception);
                        }

                        if (parameters.IsSingleAcquisition)
                        {
                            sentSingleAcquisitionImage = true;
                            break;
                        }
                    }

                    var files = Directory.GetFiles(patientDirectory, "*.dcm", SearchOption.TopDirectoryOnly);

                    foreach (var file in files)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        if (imagesFound.Contains(file))
                        {
                            continue;
                        }

                        // A file is recorded before the modality check, so a rejected file is
                        // never reopened on later polls.
                        imagesFound.Add(file);

                        var isCtFile = false;
                        
                        try
                        {
                            // GetString throws when the tag is missing. The catch logs a warning
                            // and leaves isCtFile false.
                            isCtFile = FellowOakDicom.DicomFile.Open(file).Dataset.GetString(DicomTag.Modality) == "CT";
                        }
                        catch
                        {
                            Program.Logger.LogWarning($"Invalid CT file in Carestream software bridge: {file}");
                        }

                        if (!isCtFile)
                        {
                            continue;
                        }

                        try
                        {
                            var data = new SoftwareBridgeDeviceAttributes { BridgeTeeth = new int[0], BridgeKey = Path.GetFileName(file), PerformAutoRotate = false };
                            SendAgentMessage(AgentMessages.ImageReady, data);
                            SendVolumeAndThumbnail(new string[] { file });
                        }
                        catch (Exception exception)
                        {
                            throw new Exception($"An error occurred during software bridge import of file: {file}", exception);
                        }

                        if (parameters.IsSingleAcquisition)
                        {
                            sentSingleAcquisitionImage = true;
                            break;
                        }
                    }
                }
                else
                {
                    var files = Directory.GetFiles(patientDirectory, "*.*", SearchOption.TopDirectoryOnly);

                    foreach (var file in files)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        if (imagesFound.Contains(file))
                        {
                            continue;
                        }

                        imagesFound.Add(file);

                        var imageInfo = new CarestreamWrapper.ImageInfo();

                        // RALoadImage fills imageInfo. Files it cannot load, and IMAGE_FMS images,
                        // are skipped but stay recorded in imagesFound.
                        if (!CarestreamWrapper.RALoadImage(file, ref imageInfo) || imageInfo.eImageType == CarestreamWrapper.E_IMAGE_TYPE.IMAGE_FMS)
                        {
                            continue;
                        }

                        SendAgentMessage(AgentMessages.Triggered);

                        try
                        {
                            var data = new SoftwareBridgeDeviceAttributes { BridgeTeeth = CarestreamWrapper.TeethNumberToArray(imageInfo.wcTeethNumber), BridgeKey = Path.GetFileName(file), PerformAutoRotate = false };

                            // The full-size subfile is requested from the library and converted
                            // through DibToImage before sending. The file name becomes the
                            // BridgeKey.
                            var dibImage = CarestreamWrapper.RAConvertToHGlobal(file, CarestreamWrapper.E_SUBFILETYPE.SUBFILE_FULL);
                            var image = Win32.BitmapInfoHeader.DibToImage(dibImage);

                            SendAgentMessage(AgentMessages.ImageReady, data);
                            SendImageAndThumbnail(image, parameters.Category, parameters.Name);
                        }
                        catch (Exception exception)
                        {
                            throw new Exception($"An error occurred during software bridge import of file: {file}", exception);
                        }

                        if (parameters.IsSingleAcquisition)
                        {
                            sentSingleAcquisitionImage = true;
                            break;
                        }
                    }
                }

                if (parameters.IsSingleAcquisition && sentSingleAcquisitionImage)
                {
                    break;
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
        }

        private void OpenCarestreamImage(Agent.Common.Models.OpenImage openImage)
        {
            if (!CarestreamWrapper.Initialize())
            {
                throw new Exception("Carestream library could not be initialized!");
            }

            // BridgeKey is the file name stored at acquisition, joined to the patient directory.
            // The program is restarted with the patient before the file is opened.
            var imageFile = Path.Combine(CarestreamWrapper.GetPatientDirectory(openImage.PreferredPatientId, openImage.LastName), openImage.BridgeKey);

            CarestreamWrapper.Stop();
            CarestreamWrapper.StartAndSendPatient(openImage.PreferredPatientId, openImage.FirstName, openImage.LastName, openImage.DateOfBirth, openImage.Gender);
            CarestreamWrapper.OpenFile(imageFile);

            SendAgentMessage(AgentMessages.ImageOpened);
        }

        /// <summary>
        /// Creates a web session for the patient and opens its URL in a browser. It then asks for
        /// the session's images until the error code is no longer "1", and downloads and sends each
        /// returned image.
        /// </summary>
        private void AcquireShadewaveSoftware(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var response = ShadewaveWrapper.CreateSession(parameters.PreferredPatientId, parameters.FirstName, parameters.LastName, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // Error code "1" from session creation aborts the acquisition.
            if (response.ErrorCode == "1")
            {
                throw new Exception("Shadewave software creating session failed");
            }

            // The browser is started by executable name with the session URL, and the process
            // object is not kept.
            Process.Start("chrome.exe", response.Data.Url);

            SendAgentMessage(AgentMessages.Initialized);
            SendAgentMessage(AgentMessages.Armed);

            Wrappers.Shadewave.ShadewaveContracts.GetImagesResponse responseForToken;

            // GetImages is called repeatedly, with no sleep between attempts, while it returns "1"
            // and the token is not cancelled.
            do
            {
                responseForToken = ShadewaveWrapper.GetImages(response.Data.Token, cancellationToken);
            }
            while (!cancellationToken.IsCancellationRequested && responseForToken.ErrorCode == "1");

            // For error code "3", CancelAcquisitionTask is called, and the token check below
            // leaves with OperationCanceledException once the token is cancelled.
            if (responseForToken.ErrorCode == "3")
            {
                CancelAcquisitionTask();
            }

            cancellationToken.ThrowIfCancellationRequested();

            for (short i = 0; i < responseForToken.Data.ImageList.Length; i++)
            {
                var imageUrl = responseForToken.Data.ImageList[i].Url;
                // Index 4 after splitting on '/' is the second path segment, because "scheme:" and
                // the empty text between the two slashes take indexes 0 and 1, and the host takes
                // index 2. OpenShadewaveImage rebuilds the case URL from this key.
                var imageKey = responseForToken.Data.ImageList[i].CaseUrl.Split('/')[4];

                var data = new SoftwareBridgeDeviceAttributes { BridgeTeeth = new int[0], BridgeKey = imageKey, PerformAutoRotate = false };

                byte[] imageData;

                using (var client = new WebClient())
                {
                    imageData = client.DownloadData(imageUrl);
                }

                var image = Image.Load(imageData);

                SendAgentMessage(AgentMessages.ImageReady, data);
                SendImageAndThumbnail(image, parameters.Category, parameters.Name);

                if (parameters.IsSingleAcquisition)
                {
                    break;
                }

                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        private void OpenShadewaveImage(Agent.Common.Models.OpenImage openImage)
        {
            // Joins the configured base URL, "/case/" and the stored key, then opens the result in
            // the browser.
            var caseUrl = AgentSettings.ShadewaveURL + "/case/" + openImage.BridgeKey;
            Process.Start("chrome.exe", caseUrl);

            SendAgentMessage(AgentMessages.ImageOpened);
        }
        /// <summary>
        /// Creates the patient and starts the bridge program, then polls the helper's image list.
        /// The first successful list is the baseline, and later lists whose length differs are
        /// searched for file names not yet in it.
        /// </summary>
        private void AcquireVatechSoftware(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            EzBridgeHelper.CreatePatient(parameters, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // Start EZTake-2DX
            EzBridgeHelper.StartEzBridge(parameters.PreferredPatientId, cancellationToken);
            
            // Stays null until the first successful TryGetImages. That first result only fills the
            // baseline and sends nothing.
            List<EzBridgeImageResult>? existingImages = null;

            SendAgentMessage(AgentMessages.Initialized);
            SendAgentMessage(AgentMessages.Armed);
            
            var sentSingleAcquisitionImage = false;

            while (!cancellationToken.IsCancellationRequested)
            {
                Thread.Sleep(MediumWait);

                // Continuously poll throughout the workflow
                if (EzBridgeHelper.TryGetImages(parameters.PreferredPatientId, cancellationToken, out var currentImages))
                {
                    if (existingImages == null)
                    {
                        existingImages = new List<EzBridgeImageResult>(currentImages);
                    }
                    else if (currentImages.Length != existingImages.Count)
                    {
                        foreach (var ezBridgeImage in currentImages)
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                break;
                            }

                            if (!existingImages.Any(i => i.ImgFileName == ezBridgeImage.ImgFileName))
                            {
                                if (ezBridgeImage.Modality == "Impression" || ezBridgeImage.Modality == "IOScanner" || ezBridgeImage.Modality == "ThreeDObject")
                                {
                                    // Impression and iOScanner modalities are sometimes images associated with 3D Scans. We already handle grabbing the model from the 3D Scan, so ignore them.
                                    continue;
                                }

                                // A file name without an extension is treated as a volume folder.
                                // A name ending in .dcm, in any case, is treated as DICOM.
                                var isVolume = string.IsNullOrEmpty(Path.GetExtension(ezBridgeImage.ImgFileName));
                                var isDICOM = Path.GetExtension(ezBridgeImage.ImgFileName).ToLower() == ".dcm";
                                string filename;

                                try
                                {
                                    // A ThreeDeeVolume image acquisition needs only a picture, so
                                    // only the thumbnail is downloaded. Every other case downloads
                                    // the full item, and a volume in a non-volume category throws.
                                    if ((isDICOM || isVolume) && parameters.Category == "ThreeDeeVolume" && parameters.IsImageAcquisition)
                                    {
                                        filename = EzBridgeHelper.DownloadThumbnail(ezBridgeImage.ImgFileName).ThmFileName;
                                    }
                                    else
                                    {
                                        if (isVolume && parameters.Category != "ThreeDeeVolume")
                                        { 
                                            throw new Exception("Volume was detected for non-volume acquisition!");
                                        }
                                        
                                        filename = EzBridgeHelper.DownloadImage(ezBridgeImage.ImgFileName).ImgFileName;
                                    }
                                }
                                catch (Exception exception)
                                {
                                    // If the exception is one of the following images are still being written to folder so try again later
                                    // -200200 => Dicom DLL is still using temp folder and can't be modified
                                    // -1002 => Image is still saving
                                    if (exception.Message.Contains("Value: -200200") || exception.Message.Contains("Value: -1002"))
                                    {
                                        continue;
                                    }

                                    throw;
                                }

                                // An image is recorded only after its download succeeds. A
                                // download deferred by the codes above keeps the list lengths
                                // different and is retried on the next poll.
                                existingImages.Add(ezBridgeImage);
                                SendAgentMessage(AgentMessages.Triggered);

                                try
                                {
                                    var data = new SoftwareBridgeDeviceAttributes
                                    {
                                        BridgeTeeth = EzBridgeHelper.EzAcqModeToToothNumbers(ezBridgeImage.AcqMode, parameters.DateOfBirth),
                                        BridgeKey = ezBridgeImage.ImgFileName,
                                        PerformAutoRotate = false
                                    };

                                    SendAgentMessage(AgentMessages.ImageReady, data);

                                    // For volume acquisitions, a folder download sends its
                                    // top-level .dcm files and then deletes the folder, while a
                                    // single file is sent and then deleted. Other acquisitions
                                    // load DICOM through BitmapHelper and any other format through
                                    // ImageSharp, then send a 2D image.
                                    if (parameters.Category == "ThreeDeeVolume" && !parameters.IsImageAcquisition)
                                    {
                                        if (isVolume)
                                        {
                                            SendVolumeAndThumbnail(Directory.GetFiles(filename, "*.dcm", SearchOption.TopDirectoryOnly));
                                            Directory.Delete(filename, true);
                                        }
                                        else
                                        {
                                            SendVolumeAndThumbnail(new string[] { filename });
                                            File.Delete(filename);
                                        }
                                    }
                                    else
                                    {
                                        var image = isDICOM ? ImageUtility.BitmapHelper.LoadDicomFromFile(filename) : Image.Load(filename);

                                        File.Delete(filename);

                                        SendImageAndThumbnail(image, parameters.Category, parameters.Name);
                                    }
                                }
                                catch (Exception exception)
                                {
                                    throw new Exception($"An error occurred during software bridge import of file: {filename}", exception);
                                }

                                if (parameters.IsSingleAcquisition)
                                {
                                    sentSingleAcquisitionImage = true;
                                    break;
                                }
                            }
                        }

                        if (parameters.IsSingleAcquisition && sentSingleAcquisitionImage)
                        {
                            break;
                        }
                    }
                }
            }
        }

        private void OpenVatechImage(Agent.Common.Models.OpenImage openImage)
        {
            // Starts the bridge with the patient and the stored file name, using an overload that
            // takes no token.
            EzBridgeHelper.StartEzBridge(openImage.PreferredPatientId, openImage.BridgeKey);
            SendAgentMessage(AgentMessages.ImageOpened);
        }

        /// <summary>
        /// Creates a scan request through ITeroWrapper and waits for a completed order for this
        /// patient that was not in today's baseline. It then downloads the order's archive into a
        /// per-patient temp folder, unpacks it and sends models (.ply/.stl) or captures
        /// (.jpg/.jpeg/.png). If cancellation ends the run after the request was created, the
        /// finally block deletes the request.
        /// </summary>
        private void AcquireITeroSoftware(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var cacheDirectory = Path.Combine(Path.GetTempPath(), "iTeroCache", parameters.PreferredPatientId);

            if (Directory.Exists(cacheDirectory))
            {
                Directory.Delete(cacheDirectory, true);
            }

            // Deleted and recreated so that files from an earlier run for the same patient are not
            // sent again.
            Directory.CreateDirectory(cacheDirectory);

            var iTero = new ITeroWrapper();
            string? rxId = null;
            var acquisitionSucceeded = false;
            // rxId and acquisitionSucceeded are declared outside the try so the finally block can
            // tell whether a request exists and whether the run completed.
            try
            {
            SendAgentMessage(AgentMessages.Initialized);

            // Scope baseline and completion detection to today's calendar date only
            var scanDay = DateTime.Today;

            // Snapshot RxIds that already exist today (e.g. from a previous scan in the same session)
            var baselineRxIds = iTero.GetPracticeOrderRxIdBaselineForDate(scanDay, cancellationToken).Result;
            Program.Logger.LogInfo($"iTero: baseline snapshot for {scanDay:yyyy-MM-dd} has {baselineRxIds.Count} existing RxId(s) before this scan.");

            var scanRequest = new ScanRequest
            {
                CompanyId = AgentSettings.iTeroAccountId,
                DoctorId = AgentSettings.iTeroDoctorId,
                LicenseNumber = string.Empty, // Blank license number will choose First License for this doctor in Event Center
                PatientFirstName = parameters.FirstName!,
                PatientLastName = parameters.LastName!,
                PatientChartNumber = parameters.PreferredPatientId,
            };

            // Any value other than exactly "Male", including null, is sent as "Female".
            scanRequest.Gender = parameters.Gender == "Male" ? "Male" : "Female";
            scanRequest.DateOfBirth = parameters.DateOfBirth == null ? string.Empty : ((long)parameters.DateOfBirth).ToDateTimeFromEpochMilliseconds().ToString("yyyy-MM-dd");

            rxId = iTero.ScanRequest(scanRequest, cancellationToken).Result;

            if (string.IsNullOrEmpty(rxId))
            {
                throw new Exception("Failed to load Rx ID for patient: " + parameters.PreferredPatientId);
            }

            SendAgentMessage(AgentMessages.Armed);

            Program.Logger.LogInfo($"iTero Scan request created. RxId: {rxId}");

            // Identify the Practice Order created by this workflow
            PracticeOrder? practiceOrder = null;

            // Polls every 30 seconds. Task.Delay with the token throws on cancellation, and the
            // finally block then sees a cancelled token with the run not marked as succeeded.
            while (practiceOrder == null)
            {
                Task.Delay(TimeSpan.FromSeconds(30), cancellationToken).GetAwaiter().GetResult();
                cancellationToken.ThrowIfCancellationRequested();
                practiceOrder = iTero.TryFindCompletedNewPracticeOrder(baselineRxIds, parameters.PreferredPatientId, scanDay, cancellationToken).Result;
            }

            byte[] data = new byte[0];

            // An empty download means the content is not ready yet, so it is retried every
            // LongWait milliseconds. For ThreeDeeModel the model file URL is used, otherwise the
            // screen capture URL.
            while (data.Length == 0)
            {
                Task.Delay(TimeSpan.FromMilliseconds(LongWait), cancellationToken).GetAwaiter().GetResult();
                cancellationToken.ThrowIfCancellationRequested();
                var isModel = parameters.Category == "ThreeDeeModel";
                var contentUrl = isModel ? practiceOrder.IdeFileUrl : practiceOrder.ScreenCaptureFileUrl;
                data = iTero.DownloadScan(contentUrl, cancellationToken, isModel).Result;
            }

            SendAgentMessage(AgentMessages.Triggered);

            var filePath = Path.Combine(cacheDirectory, $"{practiceOrder.OrderId}.zip");

            File.WriteAllBytes(filePath, data);
            // ExtractToDirectory throws when an extracted file already exists. Starting from an
            // emptied cache folder prevents that.
            ZipFile.ExtractToDirectory(filePath, cacheDirectory);

            var isThreeDee = parameters.Category == "ThreeDeeModel" && !parameters.IsImageAcquisition;
            Dictionary<string, string>? boundModelRegionByFile = null;

            if (isThreeDee)
            {
                // Maps extracted file names to template regions. A model missing from the map is
                // sent without a TemplateRegion.
                boundModelRegionByFile = ITeroExportHelper.GetFileNameToTemplateRegionMap(cacheDirectory);
            }

            var filter = isThreeDee ? new[] { ".ply", ".stl" } : new[] { ".jpg", ".jpeg", ".png" };

            var content = Directory.GetFiles(cacheDirectory).Where(p => filter.Contains(Path.GetExtension(p).ToLower())).ToArray();

            foreach (var i in content)
            {
                // BridgeKey is the order's viewer URL, which OpenITeroImage opens in the browser.
                var options = new SoftwareBridgeDeviceAttributes { BridgeTeeth = [], BridgeKey = practiceOrder.ViewerUrl, PerformAutoRotate = false };

                if (isThreeDee)
                {
                    var fileName = Path.GetFileName(i);

                    if (boundModelRegionByFile != null && boundModelRegionByFile.TryGetValue(fileName, out var templateRegion))
                    {
                        options.TemplateRegion = templateRegion;
                    }

                    var model = File.ReadAllBytes(i);

                    SendAgentMessage(AgentMessages.ImageReady, options);
                    SendModelAndThumbnail(model);
                }
                else
                {
                    var image = Image.Load(i);

                    SendAgentMessage(AgentMessages.ImageReady, options);
                    SendImageAndThumbnail(image, parameters.Category, parameters.Name);
                }

                if (parameters.IsSingleAcquisition)
                {
                    break;
                }
            }

            // Reached only on success. After a failure the cache folder stays on disk until the
            // next run for this patient deletes it at start.
            if (Directory.Exists(cacheDirectory))
            {
                Directory.Delete(cacheDirectory, true);
            }

            acquisitionSucceeded = true;
            }
            finally
            {
                if (!acquisitionSucceeded && cancellationToken.IsCancellationRequested && !string.IsNullOrWhiteSpace(rxId))
                {
                    // CancellationToken.None lets the delete run even though the acquisition token
                    // is cancelled, and the call blocks until it completes.
                    iTero.DeleteScanRequestAsync(rxId, CancellationToken.None).GetAwaiter().GetResult();
                }
            }
        }

        private void OpenITeroImage(Agent.Common.Models.OpenImage openImage)
        {
            Process.Start("chrome.exe", openImage.BridgeKey);
            SendAgentMessage(AgentMessages.ImageOpened);
        }

        /// <summary>
        /// Clears the helper's exchange data, writes the patient and starts the program.
        /// Initialized and Armed are sent only once the helper reports it is initialised. The
        /// method then waits for an acquisition and sends all DICOM paths for the patient as one
        /// volume, ending after that one volume whatever IsSingleAcquisition says.
        /// </summary>
        private void AcquireImageWorksSoftware(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Clean existing data out first just in case to be certain nothing in there is weird
            OneSystemHelper.DeleteFiles();
            OneSystemHelper.WritePatientData(parameters);
            OneSystemHelper.StartOneSystem();

            // Wait for OneSystem to Initialize
            while (!cancellationToken.IsCancellationRequested)
            {
                Thread.Sleep(ShortWait);

                if (OneSystemHelper.IsInitialized())
                {
                    SendAgentMessage(AgentMessages.Initialized);
                    SendAgentMessage(AgentMessages.Armed);
                    break;
                }
            }

            cancellationToken.ThrowIfCancellationRequested();

            while (!cancellationToken.IsCancellationRequested)
            {
                Thread.Sleep(MediumWait);

                if (OneSystemHelper.IsAcquired())
                {
                    SendAgentMessage(AgentMessages.Triggered);

                    var dicomPaths = OneSystemHelper.GetDicomPaths(parameters.PreferredPatientId!);

                    // An acquisition reported without any DICOM paths throws rather than waiting
                    // longer.
                    if (dicomPaths.Length == 0)
                    {
                        throw new Exception("No dicom volumes acquired.");
                    }

                    try
                    {
                        var data = new SoftwareBridgeDeviceAttributes { PerformAutoRotate = false };
                        SendAgentMessage(AgentMessages.ImageReady, data);
                        SendVolumeAndThumbnail(dicomPaths);
                    }
                    catch (Exception exception)
                    {
                        // The error message names the folder of the first DICOM path.
                        var folder = Path.GetDirectoryName(dicomPaths[0]);
                        throw new Exception($"An error occurred during software bridge import of file: {folder}", exception);
                    }

                    break;
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Takes the same snapshot-then-compare approach as the volume flow in
        /// AcquireDexisSoftware. Folders and .dcm files under the patient path are recorded before
        /// launch, and the program runs until it exits. New folders containing .dcm files are then
        /// sent as volumes, followed by new .dcm files sent one at a time.
        /// </summary>
        private void AcquireVixWinSoftware(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var volumeFoldersFound = new List<string>();
            var imagesFound = new List<string>();

            // With VixWinSearchPatFolder set, the search is limited to a sub-folder of
            // VixWinVolumesPath named by the patient ID. Otherwise the whole root is searched.
            var patientVolumesPath = AgentSettings.VixWinSearchPatFolder ? Path.Combine(AgentSettings.VixWinVolumesPath, parameters.PreferredPatientId) : AgentSettings.VixWinVolumesPath;

            if (Directory.Exists(patientVolumesPath))
            {
                volumeFoldersFound = new List<string>(Directory.GetDirectories(patientVolumesPath, "*", SearchOption.AllDirectories));
                imagesFound = new List<string>(Directory.GetFiles(patientVolumesPath, "*.dcm", SearchOption.AllDirectories));
            }

            var process = VixWinWrapper.StartVixWin(parameters.PreferredPatientId, parameters.LastName, parameters.FirstName, true);

            if (process == null)
            {
                throw new Exception("Unable to start VixWin!");
            }

            SendAgentMessage(AgentMessages.Initialized);
            SendAgentMessage(AgentMessages.Armed);

            while (!process.HasExited && !cancellationToken.IsCancellationRequested)
            {
                Thread.Sleep(LongWait);
                process.Refresh();
            }

            cancellationToken.ThrowIfCancellationRequested();

            if (!Directory.Exists(patientVolumesPath))
            {
                throw new Exception("Configured volume path was not found after acquisition!");
            }

            var sentImageFromVolumeDicomAcquire = false;
            var volumeFolders = new List<string>(Directory.GetDirectories(patientVolumesPath, "*", SearchOption.AllDirectories));

            foreach (var volumeFolder in volumeFolders)
            {
                if (volumeFoldersFound.Contains(volumeFolder))
                {
                    continue;
                }

                volumeFoldersFound.Add(volumeFolder);

                var files = Directory.GetFiles(volumeFolder, "*.dcm", SearchOption.TopDirectoryOnly);

                // Folders with no top-level .dcm are recorded but skipped.
                if (files.Length == 0)
                {
                    continue;
                }

                // Ownership passes when the part of the path below VixWinVolumesPath has the
                // patient ID as a whole segment. For example, a folder at root\123\vol1 passes for
                // patient 123 without any DICOM read. Otherwise IsVolumeOwnedByPatient must accept
                // the first file.
                if (!volumeFolder.Substring(AgentSettings.VixWinVolumesPath.Length).Split(Path.DirectorySeparatorChar).Contains(parameters.PreferredPatientId)
                    && !IsVolumeOwnedByPatient(files[0], parameters.PreferredPatientId))
                {
                    Program.Logger.LogWarning($"DCM {volumeFolder} is not owned by patient with id ${parameters.PatientId}");
                    continue;
                }

                try
                {
                    SendAgentMessage(AgentMessages.Triggered);

                    var data = new SoftwareBridgeDeviceAttributes
                    {
                        BridgeTeeth = [],
                        BridgeKey = volumeFolder.Split(Path.DirectorySeparatorChar).Last(),
                        PerformAutoRotate = false
                    };

                    SendAgentMessage(AgentMessages.ImageReady, data);
                    SendVolumeAndThumbnail(files);
                    sentImageFromVolumeDicomAcquire = true;                    
                }
                catch (Exception exception)
                {
                    throw new Exception($"An error occurred during software bridge import of folder: {volumeFolder}", exception);
                }

                if (parameters.IsSingleAcquisition)
                {
                    return;
                }
            }

            var dcmFiles = Directory.GetFiles(patientVolumesPath, "*.dcm", SearchOption.AllDirectories);

            foreach (var file in dcmFiles)
            {
                if (imagesFound.Contains(file))
                {
                    continue;
                }

                imagesFound.Add(file);

                try
                {
                    // Every file is recorded before the ownership check, so a rejected file is
                    // logged only once.
                    if (!IsVolumeOwnedByPatient(file, parameters.PreferredPatientId))
                    {
                        Program.Logger.LogWarning($"DCM File is not owned by patient with id ${parameters.PatientId}: {file}");
                        continue;
                    }

                    SendAgentMessage(AgentMessages.Triggered);

                    var data = new SoftwareBridgeDeviceAttributes
                    {
                        BridgeTeeth = [],
                        BridgeKey = Path.GetFileName(file),
                        PerformAutoRotate = false
                    };

                    SendAgentMessage(AgentMessages.ImageReady, data);
                    SendVolumeAndThumbnail(new string[] { file });
                    sentImageFromVolumeDicomAcquire = true;
                }
                catch (Exception exception)
                {
                    throw new Exception($"An error occurred during software bridge import of file: {file}", exception);
                }

                if (parameters.IsSingleAcquisition)
                {
                    return;
                }
            }

            // When nothing is sent, the run fails with an exception instead of ending cancelled as
            // the DexisSoftware volume flow does.
            if (!sentImageFromVolumeDicomAcquire)
            {
                throw new Exception("No new volumes found in VixWin Volume directory!");
            }
        }

        private void OpenVixWinImage(Agent.Common.Models.OpenImage openImage)
        {
            // The last argument is false here and true when acquiring.
            VixWinWrapper.StartVixWin(openImage.PreferredPatientId, openImage.LastName, openImage.FirstName, false);
            SendAgentMessage(AgentMessages.ImageOpened);
        }

        /// <summary>
        /// Requires version 1.4 or later. The volume IDs returned when the patient is sent form the
        /// baseline, and the first ID that appears after it is resolved to a DICOM folder and sent.
        /// The method ends after that one volume.
        /// </summary>
        void AcquireActeonAisSoftware(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var aisVersion = AisWrapper.CheckAisSoftwareVersion();

            if (!(aisVersion >= new Version("1.4")))
            {
                throw new Exception("The version of the AIS software is not supported.");
            }

            var idsInPatientBeforeVolume = AisWrapper.StartAndSendPatient(parameters.PreferredPatientId, parameters.LastName, parameters.FirstName);

            SendAgentMessage(AgentMessages.Initialized);
            SendAgentMessage(AgentMessages.Armed);

            cancellationToken.ThrowIfCancellationRequested();

            while (!cancellationToken.IsCancellationRequested)
            {
                Thread.Sleep(ExtraLongWait);
                // Except removes every ID present before the patient was sent, so folders[0] is
                // the first new ID in the order the wrapper returns them.
                var folders = AisWrapper.GetThreeDeeVolumeImageIds(parameters.PreferredPatientId).Except(idsInPatientBeforeVolume).ToArray();

                if (folders.Length != 0)
                {
                    SendAgentMessage(AgentMessages.Triggered);

                    var folder = AisWrapper.GetDicomFolder(folders[0]);

                    try
                    {
                        var files = Directory.GetFiles(folder, "*.dcm", SearchOption.TopDirectoryOnly);
                        // Only BridgeKey is set. OpenActeonAisImage does not read it and reopens
                        // by patient only.
                        var data = new SoftwareBridgeDeviceAttributes { BridgeKey = "AIS" };

                        SendAgentMessage(AgentMessages.ImageReady, data);
                        SendVolumeAndThumbnail(files);
                    }
                    catch (Exception exception)
                    {
                        throw new Exception($"An error occurred during software bridge import of files: {folder}", exception);
                    }

                    break;
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
        }

        void OpenActeonAisImage(Agent.Common.Models.OpenImage openImage)
        {
            var aisVersion = AisWrapper.CheckAisSoftwareVersion();

            if (!(aisVersion >= new Version("1.4")))
            {
                throw new Exception("The version of the AIS software is not supported.");
            }

            AisWrapper.StartAndSendPatient(openImage.PreferredPatientId, openImage.LastName, openImage.FirstName);
            SendAgentMessage(AgentMessages.ImageOpened);
        }

        /// <summary>
        /// Writes a request file into a shared folder, launches the viewer for the patient and
        /// waits for it to exit. It then sends the newest JPEG from the patient's thumbnail folder,
        /// provided it differs from the newest JPEG that existed before launch.
        /// </summary>
        private void AcquirePrexionSoftware(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var applicationPath = Path.Combine(AgentSettings.PreXionApplicationPath, "PreXion3DViewer.exe");
            var folderPath = Path.Combine(AgentSettings.PreXionOutputJPEGDirectory, parameters.PreferredPatientId, "Thumbnail");
            // Any gender string containing "f" once lower-cased maps to F, and everything else to
            // M. For example, "Female" gives F and "Male" gives M.
            var gender = parameters.Gender.ToLower().Contains("f") ? "F" : "M";
            // The request file is named from the local time down to the millisecond, so each run
            // writes a separate file.
            var requestFilePath = Path.Combine(AgentSettings.PreXionSharedFolder, $"{DateTime.Now:yyyyMMddHHmmssfff}.req");
            // DateOfBirth is inserted as its raw value. The other handlers convert it from epoch
            // milliseconds first.
            var requestText = $"{parameters.PreferredPatientId}, {parameters.FirstName}, {parameters.LastName}, {gender}, {parameters.DateOfBirth}, \'Ascend Imaging\'";

            if (File.Exists(requestFilePath))
            {
                File.Delete(requestFilePath);
            }

            using (var fileStream = File.Create(requestFilePath))
            {
                var bytesArray = new UTF8Encoding(true).GetBytes(requestText);
                fileStream.Write(bytesArray, 0, bytesArray.Length);
            }

            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            var folder = new DirectoryInfo(folderPath);
            // Only the newest file by CreationTime is kept for comparison after the viewer exits.
            var imagesBefore = folder.GetFiles("*.jpeg").OrderByDescending(p => p.CreationTime).ToArray();

            var process = Process.Start(new ProcessStartInfo(applicationPath)
            {
                Arguments = $"-l shared -p shared -OneInstance -pid {parameters.PreferredPatientId}",
                UseShellExecute = false
            });

            SendAgentMessage(AgentMessages.Initialized);
            SendAgentMessage(AgentMessages.Armed);

            while (!process.HasExited && !cancellationToken.IsCancellationRequested)
            {
                Thread.Sleep(LongWait);
                process.Refresh();
            }

            cancellationToken.ThrowIfCancellationRequested();

            var imagesAfter = folder.GetFiles("*.jpeg").OrderByDescending(p => p.CreationTime).ToArray();

            // No image is taken when the folder has no JPEG after exit, or when the newest JPEG is
            // the same file as before launch. In that case CancelAcquisitionTask is called, and
            // the following token check leaves the method.
            if (imagesAfter.Length == 0 || (imagesBefore.Length > 0 && imagesAfter[0].FullName == imagesBefore[0].FullName))
            {
                CancelAcquisitionTask();
            }

            cancellationToken.ThrowIfCancellationRequested();

            SendAgentMessage(AgentMessages.Triggered);
            var data = new SoftwareBridgeDeviceAttributes { PerformAutoRotate = false };

            Image image = Image.Load(imagesAfter[0].FullName);

            SendAgentMessage(AgentMessages.ImageReady, data);
            SendImageAndThumbnail(image, parameters.Category, parameters.Name);
        }

        private void OpenPrexionImage(Agent.Common.Models.OpenImage openImage)
        {
            // Uses the same executable and arguments as acquisition, but writes no request file
            // and does not wait for the viewer.
            _ = Process.Start(new ProcessStartInfo(Path.Combine(AgentSettings.PreXionApplicationPath, "PreXion3DViewer.exe"))
            {
                Arguments = $"-l shared -p shared -OneInstance -pid {openImage.PreferredPatientId}",
                UseShellExecute = false
            });

            SendAgentMessage(AgentMessages.ImageOpened);
        }

        /// <summary>
        /// Uses DSCoreWrapper to find the patient by ID or create it, and lists the patient's
        /// digital impressions as the baseline. It optionally opens the web app, then every 2
        /// seconds compares the impression count. For a new impression that has models, it
        /// downloads an STL or PLY archive, unpacks it and sends each model.
        /// </summary>
        private void AcquireDSCoreSoftware(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var cacheDirectory = Path.Combine(Path.GetTempPath(), "DSCoreCache", parameters.PreferredPatientId);

            if (Directory.Exists(cacheDirectory))
            {
                Directory.Delete(cacheDirectory, true);
            }

            Directory.CreateDirectory(cacheDirectory);

            var dsCore = new DSCoreWrapper();

            SendAgentMessage(AgentMessages.Initialized);
            // First query patients with the entered Patient ID, then if no patient exists create it.
            var searchResponse = dsCore.SearchPatients(parameters.PreferredPatientId, cancellationToken).Result;
            string patientId;

            // Zero matches creates the patient. One match must agree on last name, first given
            // name and, when a birth date is given, the birth date as yyyy-MM-dd. More than one
            // match throws.
            if (searchResponse.total == 0)
            {
                var response = dsCore.CreatePatient(parameters, cancellationToken).Result;
                patientId = response.id;
            }
            else if (searchResponse.total == 1)
            {
                var resource = searchResponse.entry[0].resource;

                if (resource.name[0].family != parameters.LastName
                    || resource.name[0].given[0] != parameters.FirstName
                    || parameters.DateOfBirth.HasValue && resource.birthDate != parameters.DateOfBirth.Value.ToDateTimeFromEpochMilliseconds().ToString("yyyy-MM-dd"))
                {
                    throw new Exception("DS Core patient with same ID exists but demographic information does not match!");
                }

                patientId = resource.id;
            }
            else
            {
                throw new Exception("Multiple DS Core patients with ID found!");
            }

            var existing = dsCore.ListDigitalImpressions(patientId, cancellationToken).Result;

            if (AgentSettings.LaunchDSCore)
            {
                Process.Start("chrome.exe", AgentSettings.DSCoreAppURL);
            }

            SendAgentMessage(AgentMessages.Armed);

            while (!cancellationToken.IsCancellationRequested)
            {
                var dateTime = DateTime.UtcNow;

                // Sleeps in LongWait steps for up to 2 seconds, so cancellation is noticed within
                // one step.
                while (!cancellationToken.IsCancellationRequested && DateTime.UtcNow - dateTime < TimeSpan.FromSeconds(2))
                {
                    Thread.Sleep(LongWait);
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                DSCoreWrapper.DigitalImpression? digitalImpression = null;
                var latest = dsCore.ListDigitalImpressions(patientId, cancellationToken).Result;

                // Only a growing totalSize is examined. The new impression is the first whose name
                // is absent from the previous list, or simply the first entry when the previous
                // list was null. The baseline then moves to latest, so each impression is handled
                // once.
                if (latest.totalSize > existing.totalSize)
                {
                    // Compare the list of impressions found at start with the current one
                    // to find the impression created by the scan.
                    digitalImpression = existing.digitalImpressions == null ?
                        latest.digitalImpressions[0] :
                        latest.digitalImpressions.First(ci => existing.digitalImpressions.All(di => di.name != ci.name));

                    existing = latest;
                }

                // The baseline has already moved, so an impression with no models at this point is
                // not looked at again.
                if (digitalImpression != null && digitalImpression.models != null)
                {
                    SendAgentMessage(AgentMessages.Triggered);
                    string? fileType = null;

                    // STL is chosen when both STL and PLY are offered.
                    if (digitalImpression.supportedFileTypes.Contains("STL"))
                    {
                        fileType = "STL";
                    }
                    else if (digitalImpression.supportedFileTypes.Contains("PLY"))
                    {
                        fileType = "PLY";
                    }

                    if (string.IsNullOrEmpty(fileType))
                    {
                        Program.Logger.LogError($"Digital impression does not support usable file type: {digitalImpression.contentUri}");
                        continue;
                    }

                    var data = dsCore.GetDigitalImpressionContent(digitalImpression.contentUri, fileType, cancellationToken).Result;
                    // The archive is named after the impression's creation time in ticks, so
                    // different impressions get different archive names in the cache.
                    var filePath = Path.Combine(cacheDirectory, $"{digitalImpression.createTime.Ticks}.zip");

                    File.WriteAllBytes(filePath, data);
                    ZipFile.ExtractToDirectory(filePath, cacheDirectory);

                    var filter = new[] { ".ply", ".stl" };

                    var content = Directory.GetFiles(cacheDirectory).Where(p => filter.Contains(Path.GetExtension(p).ToLower())).ToArray();

                    if (content.Length == 0)
                    {
                        Program.Logger.LogError($"No model files were downloaded: {digitalImpression.contentUri}");
                        continue;
                    }

                    var options = new SoftwareBridgeDeviceAttributes { BridgeTeeth = [], PerformAutoRotate = false };
                    var sentSingleAcquisitionImage = false;

                    foreach (var i in content)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        var model = File.ReadAllBytes(i);
                        // The region is taken from the file path: a path containing "UpperJaw"
                        // becomes Upper, and every other model Lower.
                        options.TemplateRegion = i.Contains("UpperJaw") ? "Upper" : "Lower";

                        SendAgentMessage(AgentMessages.ImageReady, options);
                        SendModelAndThumbnail(model);

                        if (parameters.IsSingleAcquisition)
                        {
                            sentSingleAcquisitionImage = true;
                            break;
                        }

                        Thread.Sleep(LongWait);
                    }

                    if (parameters.IsSingleAcquisition && sentSingleAcquisitionImage)
                    {
                        break;
                    }
                }
            }

            // The cache folder is removed once polling ends, and at start on the next run for this
            // patient.
            if (Directory.Exists(cacheDirectory))
            {
                Directory.Delete(cacheDirectory, true);
            }
        }

        private void OpenDSCoreImage(Agent.Common.Models.OpenImage openImage)
        {
            Process.Start("chrome.exe", AgentSettings.DSCoreAppURL);

            SendAgentMessage(AgentMessages.ImageOpened);
        }

        /// <summary>
        /// Checks authorisation, then records every case UUID of the patient in the user's group,
        /// page by page. It then launches the link app and waits for a case UUID not in that list.
        /// That case is polled for new SCAN_DATA files, whose archives are downloaded and unpacked,
        /// and every item except group-info files is sent as a model.
        /// </summary>
        private void AcquireMeditSoftware(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var cacheDirectory = Path.Combine(Path.GetTempPath(), "MeditCache", parameters.PreferredPatientId);

            if (Directory.Exists(cacheDirectory))
            {
                Directory.Delete(cacheDirectory, true);
            }

            Directory.CreateDirectory(cacheDirectory);

            if (!MeditWrapper.IsAuthorized(cancellationToken).Result)
            {
                throw new Exception("Medit user is not authenticated!");
            }

            var userResponse = MeditWrapper.GetUser(cancellationToken).Result;
            var existing = new List<string>();
            var pageIndex = 0;
            var pageEnd = false;

            // Pages are read until a response reports last, and a null page also ends paging. In
            // both cases pageIndex ends one past the last page requested.
            while (!pageEnd)
            {
                var caseResponse = MeditWrapper.GetCases(userResponse.group.uuid, parameters.PreferredPatientId, pageIndex, cancellationToken).Result;

                if (caseResponse == null)
                {
                    pageIndex++;
                    pageEnd = true;
                    continue;
                }

                foreach (var content in caseResponse.content)
                {
                    existing.Add(content.uuid);
                }

                pageIndex++;
                pageEnd = caseResponse.last;
            }

            cancellationToken.ThrowIfCancellationRequested();

            SendAgentMessage(AgentMessages.Initialized);

            MeditWrapper.LaunchMeditLink(parameters.PreferredPatientId, parameters.FirstName, parameters.LastName, parameters.DateOfBirth, parameters.Gender);
            SendAgentMessage(AgentMessages.Armed);

            cancellationToken.ThrowIfCancellationRequested();

            var caseId = string.Empty;

            while (!cancellationToken.IsCancellationRequested)
            {
                Thread.Sleep(TimeSpan.FromSeconds(2));
                cancellationToken.ThrowIfCancellationRequested();
                // Each poll restarts paging from the page before pageIndex, never below 0. For
                // example, after three baseline pages (0 to 2), pageIndex is 3 and the first poll
                // reads page 2 again.
                pageIndex = Math.Max(0, pageIndex - 1);
                pageEnd = false;

                while (!pageEnd)
                {
                    var caseResponse = MeditWrapper.GetCases(userResponse.group.uuid, parameters.PreferredPatientId, pageIndex, cancellationToken).Result;

                    if (caseResponse == null)
                    {
                        pageIndex++;
                        pageEnd = true;
                        continue;
                    }

                    foreach (var content in caseResponse.content)
                    {
                        if (existing.Contains(content.uuid))
                        {
                            continue;
                        }

                        // The first UUID not in the baseline becomes the case to follow, and no
                        // other new case is considered.
                        caseId = content.uuid;
                        break;
                    }

                    if (!string.IsNullOrEmpty(caseId))
                    {
                        break;
                    }

                    pageIndex++;
                    pageEnd = caseResponse.last;
                }

                if (!string.IsNullOrEmpty(caseId))
                {
                    break;
                }
            }

            var sentSingleAcquisitionImage = false;
            var existingFiles = new List<string>();

            while (!cancellationToken.IsCancellationRequested)
            {
                Thread.Sleep(ExtraLongWait);
                cancellationToken.ThrowIfCancellationRequested();

                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // A null case, or a case without files, simply waits for the next poll.
                var caseResponse = MeditWrapper.GetCase(userResponse.group.uuid, caseId, cancellationToken).Result;

                if (caseResponse?.files != null)
                {
                    foreach (var file in caseResponse.files)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Only SCAN_DATA files are used, and each file UUID only once.
                        if (file.fileType != "SCAN_DATA" || existingFiles.Contains(file.uuid))
                        {
                            continue;
                        }

                        var fileResponse = MeditWrapper.GetFile(userResponse.group.uuid, file.uuid, cancellationToken).Result;
                        byte[] fileData;

                        using (var client = new WebClient())
                        {
                            fileData = client.DownloadData(fileResponse.url);
                        }

                        var downloadedFile = Path.Combine(cacheDirectory, fileResponse.downloadFileName);
                        File.WriteAllBytes(downloadedFile, fileData);

                        using (var archive = SharpCompress.Archives.ArchiveFactory.OpenArchive(downloadedFile))
                        {
                            foreach (var entry in archive.Entries)
                            {
                                if (!entry.IsDirectory)
                                {
                                    entry.WriteToDirectory(cacheDirectory, new SharpCompress.Common.ExtractionOptions(true, true));
                                }
                            }
                        }

                        existingFiles.Add(file.uuid);

                        // Items listed in the file response are read from the cache by name after
                        // extraction. Any name containing "meditGroupInfo" is skipped.
                        foreach (var item in fileResponse.items)
                        {
                            if (item.name.Contains("meditGroupInfo"))
                            {
                                Program.Logger.LogDebug($"Skipped medit group info file: {item.name}");
                                continue;
                            }

                            SendAgentMessage(AgentMessages.Triggered);

                            var model = File.ReadAllBytes(Path.Combine(cacheDirectory, item.name));
                            var options = new SoftwareBridgeDeviceAttributes { BridgeTeeth = [], BridgeKey = item.name, PerformAutoRotate = false };
                            SendAgentMessage(AgentMessages.ImageReady, options);
                            SendModelAndThumbnail(model);
                            // Set for every sent item. The checks below then stop the file loop
                            // and the polling loop in single mode.
                            sentSingleAcquisitionImage = true;

                            if (parameters.IsSingleAcquisition)
                            {
                                break;
                            }
                        }

                        if (parameters.IsSingleAcquisition && sentSingleAcquisitionImage)
                        {
                            break;
                        }
                    }

                    if (parameters.IsSingleAcquisition && sentSingleAcquisitionImage)
                    {
                        break;
                    }
                }
            }

            if (Directory.Exists(cacheDirectory))
            {
                Directory.Delete(cacheDirectory, true);
            }
        }

        private void OpenMeditImage(Agent.Common.Models.OpenImage openImage)
        {
            MeditWrapper.LaunchMeditLink(openImage.PreferredPatientId, openImage.FirstName, openImage.LastName, openImage.DateOfBirth, openImage.Gender);
            SendAgentMessage(AgentMessages.ImageOpened);
        }

        /// <summary>
        /// Checks authorisation, initialises the workflow and takes the patient's media list as the
        /// baseline. It then polls that list and sends every sub-file of each new SurfaceScan entry
        /// as a model.
        /// </summary>
        private void AcquireThreeShapeSoftware(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!ThreeShapeWrapper.IsAuthorized(cancellationToken).Result)
            {
                throw new Exception("3Shape Unite user is not authenticated!");
            }

            ThreeShapeWrapper.InitializeWorkflow(parameters, cancellationToken).Wait();
            var mediaFilesFound = ThreeShapeWrapper.GetPatientMedia(parameters.PreferredPatientId, cancellationToken).Result;

            cancellationToken.ThrowIfCancellationRequested();

            SendAgentMessage(AgentMessages.Initialized);
            SendAgentMessage(AgentMessages.Armed);

            var sentSingleAcquisitionModel = false;

            while (!cancellationToken.IsCancellationRequested)
            {
                Thread.Sleep(ExtraLongWait);

                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                var updatedMediaFiles = ThreeShapeWrapper.GetPatientMedia(parameters.PreferredPatientId, cancellationToken).Result;

                foreach (var mediaFile in updatedMediaFiles)
                {
                    // An entry counts as new when its ID is missing from the previous list.
                    // Entries of any other mediaType are ignored.
                    if (mediaFile.mediaType != "SurfaceScan" || mediaFilesFound.Find(existingFile => existingFile.id == mediaFile.id) != null)
                    {
                        continue;
                    }

                    foreach (var subMediaFile in mediaFile.mediaFiles)
                    {
                        SendAgentMessage(AgentMessages.Triggered);

                        var model = ThreeShapeWrapper.GetDownloadData(mediaFile.id, subMediaFile.id, cancellationToken).Result;
                        var options = new SoftwareBridgeDeviceAttributes { BridgeTeeth = [], PerformAutoRotate = false };
                        SendAgentMessage(AgentMessages.ImageReady, options);
                        SendModelAndThumbnail(model);
                        sentSingleAcquisitionModel = true;

                        if (parameters.IsSingleAcquisition)
                        {
                            break;
                        }
                    }

                    if (parameters.IsSingleAcquisition && sentSingleAcquisitionModel)
                    {
                        break;
                    }
                }

                // The baseline is replaced by the full latest list after every poll, so entries
                // seen this time are never handled again.
                mediaFilesFound = updatedMediaFiles;
            }
        }

        private void OpenThreeShapeImage(Agent.Common.Models.OpenImage openImage)
        {
            SendAgentMessage(AgentMessages.ImageOpened);
        }

        /// <summary>
        /// Writes an order XML into a folder named by date and time and launches the scanner
        /// program with it. It waits until a .hasscan file appears next to the XML or the process
        /// exits, then sends every .stl in the order folder. The finally block exits the
        /// application on every path out.
        /// </summary>
        private void AcquireShining3DSoftware(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The key has the form yyyy-MM-dd_HHmmss. The folder is cleared first so stale files
            // are never sent.
            var orderKey = $"{DateTime.Today:yyyy-MM-dd}_{DateTime.Now:HHmmss}";
            var orderFolder = Shining3DWrapper.GetOrderFolderPath(orderKey);

            if (Directory.Exists(orderFolder))
            {
                Directory.Delete(orderFolder, true);
            }

            Directory.CreateDirectory(orderFolder);

            var orderXmlPath = Path.Combine(orderFolder, orderKey + ".xml");
            Shining3DWrapper.CreateOrderXml(orderXmlPath, orderKey, parameters);

            Process? orderProcess = Shining3DWrapper.LaunchIntraoralScan(orderXmlPath);

            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                SendAgentMessage(AgentMessages.Initialized);
                SendAgentMessage(AgentMessages.Armed);

                var sentImage = false;
                var hasScanPath = Path.ChangeExtension(orderXmlPath, ".hasscan");

                while (!cancellationToken.IsCancellationRequested)
                {
                    Thread.Sleep(ExtraLongWait);

                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    if (File.Exists(hasScanPath))
                    {
                        Program.Logger.LogDebug($"Shining3D scan completed: {hasScanPath}");
                        break;
                    }

                    if (orderProcess != null && orderProcess.HasExited)
                    {
                        Program.Logger.LogDebug("IntraoralScan process exited.");
                        break;
                    }
                }

                // Cancellation returns normally instead of throwing, unlike most handlers here.
                // The finally block still exits the application.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                foreach (var file in Directory.GetFiles(orderFolder, "*.stl"))
                {
                    SendAgentMessage(AgentMessages.Triggered);

                    var model = File.ReadAllBytes(file);
                    // BridgeKey is the full STL path, which OpenShining3DImage opens in the viewer
                    // if the file still exists.
                    var options = new SoftwareBridgeDeviceAttributes { BridgeKey = file, PerformAutoRotate = false };
                    SendAgentMessage(AgentMessages.ImageReady, options);
                    SendModelAndThumbnail(model);
                    sentImage = true;

                    if (parameters.IsSingleAcquisition)
                    {
                        break;
                    }
                }

                Program.Logger.LogDebug($"Shining3D acquisition completed. Images acquired: {sentImage}");
            }
            finally
            {
                Shining3DWrapper.ExitApplication();
            }
        }

        private void OpenShining3DImage(Agent.Common.Models.OpenImage openImage)
        {
            var filePath = openImage.BridgeKey;

            // A missing or blank path is logged as a warning, and ImageOpened is still sent, so
            // the caller gets the same reply either way.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                Program.Logger.LogWarning($"Shining3D STL file not found: {filePath}");
                SendAgentMessage(AgentMessages.ImageOpened);
                return;
            }

            // The path is wrapped in quotes so that a path containing spaces reaches the viewer as
            // a single argument.
            _ = Process.Start(Shining3DWrapper.GetViewerPath(), "\"" + filePath + "\"");

            SendAgentMessage(AgentMessages.ImageOpened);
        }

        /// <summary>
        /// Builds a study UID from the patient and the date, and writes a scan XML pointing at an
        /// output folder named by that UID. After launching the scanner it waits for an export
        /// folder for the patient's name, then sends each new .stl or .ply mesh until
        /// treatment.data appears in the output folder. The scanner is closed at most once, through
        /// CloseScanFlowOnce.
        /// </summary>
        private void AcquireDexisIsScanFlowSoftware(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var patientId = parameters.PreferredPatientId;
            var studyGuid = DexisIsScanFlowWrapper.BuildStudyInstanceUid(patientId, DateTime.Today);
            var outputRoot = DexisIsScanFlowWrapper.GetOutputRoot();
            var outputDir = Path.Combine(outputRoot, studyGuid);

            Directory.CreateDirectory(outputRoot);

            var scanXmlPath = DexisIsScanFlowWrapper.BuildScanXml(patientId, parameters.LastName!, parameters.FirstName!, parameters.DateOfBirth, parameters.Gender, outputDir, studyGuid);

            var launchTime = DateTime.UtcNow;
            var scanFlowProcess = DexisIsScanFlowWrapper.LaunchWithXml(scanXmlPath);

            if (scanFlowProcess == null)
            {
                throw new Exception("DexisIsScanFlow: ScanFlow did not launch or its window did not appear within the timeout.");
            }

            // Only the process handle is released. The program keeps running and is closed later
            // through CloseScanFlow.
            scanFlowProcess.Dispose();

            var sentMeshFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var uploadedFileCount = 0;
            var scanFlowClosed = false;

            // The flag stops the close from running twice when StopAcquisition has already closed
            // the scanner and the finally block runs as well.
            void CloseScanFlowOnce()
            {
                if (scanFlowClosed)
                {
                    return;
                }

                scanFlowClosed = true;
                DexisIsScanFlowWrapper.CloseScanFlow();
            }

            // On cancellation the scanner is closed first. The method then throws only if nothing
            // was sent; with at least one file sent it continues and returns normally.
            void StopAcquisition()
            {
                Program.Logger.LogInfo($"DexisIsScanFlow: Stop Scanning pressed. Closing ScanFlow. Files sent: {uploadedFileCount}");

                CloseScanFlowOnce();

                if (uploadedFileCount == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                SendAgentMessage(AgentMessages.Initialized);
                SendAgentMessage(AgentMessages.Armed);

                Program.Logger.LogInfo($"DexisIsScanFlow: waiting for export folder in {AgentSettings.DexisIsScanFlowTargetDirectory}");

                string? exportFolder = null;

                while (!cancellationToken.IsCancellationRequested && exportFolder == null)
                {
                    // The search uses the target directory, today's date, the first and last name
                    // and the UTC launch time, and repeats every ExtraLongWait until a folder is
                    // returned.
                    exportFolder = DexisIsScanFlowWrapper.FindExportFolder(AgentSettings.DexisIsScanFlowTargetDirectory, DateTime.Today, parameters.FirstName!, parameters.LastName!, launchTime);

                    if (exportFolder == null)
                    {
                        Thread.Sleep(ExtraLongWait);
                    }
                }

                // Cancellation before an export folder is found leaves uploadedFileCount at 0, so
                // StopAcquisition throws.
                if (cancellationToken.IsCancellationRequested)
                {
                    StopAcquisition();
                }
                
                Program.Logger.LogInfo($"DexisIsScanFlow: export folder found: {exportFolder}");

                var treatmentDataPath = Path.Combine(outputDir, "treatment.data");

                while (!cancellationToken.IsCancellationRequested && !File.Exists(treatmentDataPath))
                {
                    Thread.Sleep(MediumWait);

                    // exportFolder cannot be null here. The wait above ends either with a folder
                    // found or with a cancelled token, and cancellation has already thrown at that
                    // point.
                    var meshFiles = Directory.GetFiles(exportFolder!, "*.*").Where(f => f.EndsWith(".stl", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".ply", StringComparison.OrdinalIgnoreCase)).ToArray();

                    foreach (var meshFile in meshFiles)
                    {
                        if (sentMeshFiles.Contains(meshFile))
                        {
                            continue;
                        }

                        // A locked file is skipped without being recorded, so it is picked up on a
                        // later poll once writing ends.
                        if (Utility.IsFileLocked(meshFile))
                        {
                            continue;
                        }

                        var fileName = Path.GetFileName(meshFile);

                        // Pre-scan files are recorded as seen but are never sent or counted.
                        if (DexisIsScanFlowWrapper.IsPreScanFile(fileName))
                        {
                            Program.Logger.LogInfo($"DexisIsScanFlow: skipping pre-scan file {fileName}");
                            sentMeshFiles.Add(meshFile);
                            continue;
                        }

                        sentMeshFiles.Add(meshFile);
                        uploadedFileCount++;
                        Program.Logger.LogInfo($"DexisIsScanFlow: sending mesh file {fileName}");

                        SendAgentMessage(AgentMessages.Triggered);

                        var model = File.ReadAllBytes(meshFile);
                        // BridgeKey is the study UID, which OpenDexisIsScanFlowImage uses to build
                        // its view XML. The region comes from the file name.
                        var options = new SoftwareBridgeDeviceAttributes
                        {
                            BridgeKey = studyGuid,
                            PerformAutoRotate = false,
                            TemplateRegion = DexisIsScanFlowWrapper.GetTemplateRegion(fileName)
                        };

                        SendAgentMessage(AgentMessages.ImageReady, options);
                        SendModelAndThumbnail(model);

                        if (parameters.IsSingleAcquisition)
                        {
                            break;
                        }
                    }

                    // In single mode, the first counted mesh ends the poll loop. Otherwise the
                    // loop runs until treatment.data exists or the token is cancelled.
                    if (parameters.IsSingleAcquisition && uploadedFileCount > 0)
                    {
                        break;
                    }
                }

                // Stop-button cancellation (treatment.data not written) - close after sending files.
                if (cancellationToken.IsCancellationRequested)
                {
                    StopAcquisition();
                }

                Program.Logger.LogInfo($"DexisIsScanFlow: acquisition completed. Files sent: {uploadedFileCount}");
            }
            finally
            {
                CloseScanFlowOnce();
            }
        }

        private void OpenDexisIsScanFlowImage(Agent.Common.Models.OpenImage openImage)
        {
            // BridgeKey must hold the study UID stored at acquisition. Without one, only a warning
            // is logged and ImageOpened is still sent. If the launch fails, Error is reported and
            // ImageOpened is not sent.
            var studyInstanceUid = openImage.BridgeKey;

            if (string.IsNullOrWhiteSpace(studyInstanceUid))
            {
                Program.Logger.LogWarning("DexisIsScanFlow: BridgeKey (studyInstanceUid) is missing for Open-In-App.");
                SendAgentMessage(AgentMessages.ImageOpened);
                return;
            }

            var xmlPath = DexisIsScanFlowWrapper.BuildViewFileXml(openImage.PreferredPatientId, openImage.LastName, openImage.FirstName, studyInstanceUid);
            var scanFlowProcess = DexisIsScanFlowWrapper.LaunchWithXml(xmlPath);
            
            if (scanFlowProcess == null)
            {
                Error("DexisIsScanFlow: ScanFlow did not launch or its window did not appear for Open-In-App.");
                return;
            }

            scanFlowProcess.Dispose();
            SendAgentMessage(AgentMessages.ImageOpened);
        }
    }
}
