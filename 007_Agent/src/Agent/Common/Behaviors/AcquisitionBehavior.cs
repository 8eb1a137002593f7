/*
 * Acquires images, 3D models or DICOM volumes and pushes them to the connected browser over the
 * WebSocket. Text messages first store parameters and then start the derived class's
 * BeginAcquisition, which hands its work to RunAcquisitionTask. A later cancel message, or the
 * socket closing, cancels that task through the shared token source. The send helpers check the
 * size limits held in static settings and the socket state before each binary frame, and the
 * image, model and volume helpers send a thumbnail frame after the payload. Volumes pass through
 * an external DICOM tool, anonymisation and optional zipping into a fixed temp file, and are then
 * sent in blocks.
 */
using Agent.Common.Models;
using Agent.Common.Properties;
using BitFactory.Logging;
using FellowOakDicom;
using FellowOakDicom.IO;
using FellowOakDicom.IO.Writer;
using IniParser.Model;
using GalneZo.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WebSocketSharp;

namespace Agent.Common.Behaviors
{
    public abstract class AcquisitionBehavior : LoggedBehavior
    {
        /// <summary>
        /// The recovery path sends element 0 of the returned array as the image and element 1 as
        /// its thumbnail. The static handler must be assigned before raster images are recovered,
        /// because it is called directly.
        /// </summary>
        public delegate byte[][] SanitizeImageDelegate(byte[] image, string category, string deviceName);

        public static SanitizeImageDelegate SanitizeImageHandler;

        /// <summary>
        /// ProcessCloseWait bounds, in milliseconds, the wait after a timed-out DICOM tool is
        /// killed. The other waits are protected values for derived behaviours.
        /// </summary>
        protected const int TimeoutWait = 15000;
        protected const int ProcessCloseWait = 5000;
        protected const int ExtraLongWait = 1000;
        protected const int LongWait = 250;
        protected const int MediumWait = 100;
        protected const int ShortWait = 25;

        /// <summary>
        /// Only a valid SetParameters message sets this, and BeginAcquisition and
        /// RunAcquisitionTask read it. It stays null until the first valid SetParameters and keeps
        /// its last value across acquisitions.
        /// </summary>
        private AcquisitionParameters _parameters;
        /// <summary>
        /// Non-null only while a task started by RunAcquisitionTask is running, which is how
        /// CancelAcquisitionTask tells whether there is anything to cancel.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// OversizeImageLimit and OversizeModelLimit are megabyte caps: a payload is rejected when
        /// its length exceeds the limit times 1024 times 1024, so a limit of 0 rejects any
        /// non-empty payload. OversizeVolumeLimit is passed to SendInBlocks and is also read by
        /// CacheBehavior.
        /// </summary>
        public static int OversizeImageLimit { get; set; }
        public static int OversizeModelLimit { get; set; }
        public static int OversizeVolumeLimit { get; set; }
        public static IniData IniData { get; set; }
        public static string DCMTKPath { get; set; }
        /// <summary>
        /// Chooses the external tool each volume slice is run through: the compressing tool when
        /// true, the decompressing one when false.
        /// </summary>
        public static bool CompressVolumes { get; set; }
        /// <summary>
        /// When true, the untouched input files are copied into a temp folder before processing.
        /// That folder is deleted again at the start of the next volume send.
        /// </summary>
        public static bool RetainLastVolume { get; set; }
        public static bool UseInternalPatientId { get; set; }

        protected abstract void BeginAcquisition(AcquisitionParameters parameters);

        /// <summary>
        /// Cancels any running acquisition after the base close handling, so the task does not keep
        /// working for a disconnected browser.
        /// </summary>
        protected override void OnClose(CloseEventArgs e)
        {
            base.OnClose(e);
            CancelAcquisitionTask();
        }

        /// <summary>
        /// SetParameters must arrive before BeginAcquisition, because BeginAcquisition receives
        /// whatever _parameters holds at that moment, which is null if no valid parameters were
        /// ever set. Other message names are ignored here.
        /// </summary>
        protected override void OnMessage(AgentMessage agentMessage)
        {
            switch (agentMessage.Message)
            {
                case "SetParameters":
                    SetParameters(MessageBroker.Deserialize<AcquisitionParameters>(agentMessage.Data));
                    break;
                case "BeginAcquisition":
                    BeginAcquisition(_parameters);
                    break;
                case "CancelAcquisition":
                    CancelAcquisitionTask();
                    break;
            }
        }

        /// <summary>
        /// Being async void, this gives callers no task to await, so all exceptions are handled
        /// here. The action runs via Task.Factory.StartNew with the stored parameters and a token
        /// from _cancellationTokenSource.
        /// </summary>
        protected async void RunAcquisitionTask(Action<AcquisitionParameters, CancellationToken> action)
        {
            // The using statement keeps its own reference to the source, so the source is still
            // disposed after the finally block sets the field to null.
            using (_cancellationTokenSource = new CancellationTokenSource())
            {
                CancellationToken token = _cancellationTokenSource.Token;
                // Because the token is passed to StartNew, a cancel before the task starts marks
                // it cancelled without running the action. Once the action is running, it must
                // check the token itself.
                Task task = Task.Factory.StartNew(() =>
                {
                    action(_parameters, token);
                }, token);

                try
                {
                    await task;
                }
                catch (Exception e)
                {
                    // The check compares exact types, so both cancellation types are listed,
                    // because TaskCanceledException derives from OperationCanceledException. Any
                    // further subclass would fall to the error branch.
                    if (e.GetType() == typeof(OperationCanceledException) || e.GetType() == typeof(TaskCanceledException))
                    {
                        Warning("Task was cancelled.");
                    }
                    else if (e is VolumeDeliveryReportedException)
                    {
                        // the specified user has already been notified that the volume retrieval was unsuccessful
                        // and should not be notified again.
                    }
                    else
                    {
                        // Any other exception from the action is logged through Error, including
                        // the wrapped per-file errors from image recovery.
                        Error("The thread refused to die and had to be terminated.", e);
                    }
                }
                finally
                {
                    // Clearing the field means CancelAcquisitionTask sees no running task, so a
                    // cancel message after this point does nothing.
                    _cancellationTokenSource = null;
                }
            }
        }

        protected void CancelAcquisitionTask()
        {
            // A null source means no acquisition is running, so a cancel message or a close at
            // that time does nothing.
            if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Cancel();
            }
        }

        protected void SendPreviewImage(byte[] image)
        {
            // Example: with OversizeImageLimit 10 the cap is 10,485,760 bytes, so a
            // 10,485,761-byte image is reported as an error and nothing is sent.
            if (image.Length > OversizeImageLimit * 1024 * 1024)
            {
                Error("Retrieved image was too large.");
                return;
            }

            // When the socket is not open, nothing is sent and the failure is only logged. The
            // image is not queued for later.
            if (ReadyState == WebSocketState.Open)
            {
                Send(image);
                return;
            }

            MessageBroker.Logger.LogError("Preview was not sent to browser because WebSocket was closed.");
        }

        /// <summary>
        /// Only the image's length is checked against the limit. When the socket is open, the image
        /// and the thumbnail go out as two consecutive binary frames, image first.
        /// </summary>
        protected void SendImageAndThumbnail(byte[] image, byte[] thumbnail)
        {
            if (image.Length > OversizeImageLimit * 1024 * 1024)
            {
                Error("Retrieved image was too large.");
                return;
            }

            if (ReadyState == WebSocketState.Open)
            {
                Send(image);
                Send(thumbnail);
            }
            else
            {
                MessageBroker.Logger.LogError("Image and thumbnail were not sent to browser because WebSocket was closed.");
            }
        }

        /// <summary>
        /// An oversized model returns before any thumbnail is sent. Otherwise the fixed model
        /// thumbnail resource is sent even when the model was skipped because the socket was
        /// closed; in that case the thumbnail send only logs as well.
        /// </summary>
        protected void SendModelAndThumbnail(byte[] model)
        {
            if (model.Length > OversizeModelLimit * 1024 * 1024)
            {
                Error("Retrieved image was too large.");
                return;
            }

            if (ReadyState == WebSocketState.Open)
            {
                Send(model);
            }
            else
            {
                MessageBroker.Logger.LogError("Model was not sent to browser because WebSocket was closed.");
            }

            SendResourceThumbnail(Resources.CADCAM);
        }

        /// <summary>
        /// Returns false, after deleting its temporary files, if any slice fails in the tool or in
        /// anonymisation. Returns true once the combined file has been sent. At least one path is
        /// required, because the single-file branch reads outputPaths[0].
        /// </summary>
        protected bool SendVolumeAndThumbnail(string[] paths)
        {
            var anonymizer = new DicomAnonymizer();
            string[] outputPaths = new string[paths.Length];

            // The output has a fixed name in the temp folder, so each call replaces the previous
            // result. ImageRecoveryBehavior.StoreImage later moves this file into the recovery
            // folder.
            string outputPath = Path.Combine(Path.GetTempPath(), "LastAgentVolume.dat");
            string retainPath = Path.Combine(Path.GetTempPath(), "AgentRetainedVolume");
            if (File.Exists(outputPath))
            {
                File.Delete(outputPath);
            }
            if (Directory.Exists(retainPath))
            {
                // Don't keep volumes for too long without notifying the user
                Directory.Delete(retainPath, true);
            }

            // File.Copy does not overwrite, so two input paths with the same file name make this
            // throw before any processing. The retained copies hold the data as it was before
            // anonymisation.
            if (RetainLastVolume)
            {
                Directory.CreateDirectory(retainPath);
                foreach (string path in paths)
                {
                    string file = Path.GetFileName(path);
                    File.Copy(path, Path.Combine(retainPath, file));
                }
            }

            // Progress is reported per slice for each of the three phases; for example, the second
            // of five files reports Current 2 and Total 5.
            for (int i = 0; i < paths.Length; i++)
            {
                SendAgentMessage("Compressing", new Progress { Current = i + 1, Total = paths.Length });

                string exe = CompressVolumes ? "dcmcjpeg.exe" : "dcmdjpeg.exe";

                // Each slice gets its own new temp file as the tool's output target. Slots not yet
                // reached stay null.
                outputPaths[i] = Path.GetTempFileName();

                try
                {
                    using (Process process = new Process())
                    {
                        process.EnableRaisingEvents = true;
                        process.StartInfo = new ProcessStartInfo
                        {
                            Arguments = string.Format("\"{0}\" \"{1}\" -v", paths[i], outputPaths[i]),
                            CreateNoWindow = true,
                            FileName = Path.Combine(DCMTKPath, exe),
                            RedirectStandardOutput = true,
                            UseShellExecute = false
                        };
                        process.OutputDataReceived += (sender, e) =>
                        {
                            if (!string.IsNullOrEmpty(e.Data))
                            {
                                MessageBroker.Logger.LogInfo(e.Data);
                            }
                        };
                        process.Start();
                        process.BeginOutputReadLine();

                        // Waits at most 30 seconds. A tool still running after that is killed,
                        // given ProcessCloseWait to exit, and treated as a failure, as is any
                        // non-zero exit code.
                        process.WaitForExit(30000);
                        process.CancelOutputRead();
                        if (!process.HasExited)
                        {
                            process.Kill();
                            process.WaitForExit(ProcessCloseWait);
                            throw new Exception("DCMCJPEG process timed out!");
                        }
                        if (process.ExitCode != 0)
                        {
                            throw new Exception(string.Format("DCMCJPEG process exited: {0}", process.ExitCode));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Error($"Error compressing dicom volume!", ex);
                    DeleteTemporaryOutputPaths(outputPaths);
                    return false;
                }
            }

            for (int i = 0; i < paths.Length; i++)
            {
                SendAgentMessage("Anonymizing", new Progress { Current = i + 1, Total = paths.Length });

                try
                {
                    // Each converted slice is read fully, anonymised in memory and saved back over
                    // the same temp file.
                    var file = DicomFile.Open(outputPaths[i], FileReadOption.ReadAll);
                    anonymizer.AnonymizeInPlace(file);
                    // This runs after anonymisation, so any of these nested sequences left with no
                    // items inside the two functional group sequences is dropped before saving.
                    RemoveEmptySubSequences(file, new[]
                    {
                        DicomTag.SharedFunctionalGroupsSequence,
                        DicomTag.PerFrameFunctionalGroupsSequence
                    }, new[]
                    {
                        DicomTag.PlanePositionSequence,
                        DicomTag.FrameContentSequence,
                        DicomTag.PixelValueTransformationSequence
                    });
                    file.Save(outputPaths[i]);
                }
                catch (Exception ex)
                {
                    Error($"Error anonymizing dicom volume!", ex);
                    DeleteTemporaryOutputPaths(outputPaths);
                    return false;
                }
            }

            // Several slices become one zip at the fastest compression, with each entry named
            // after its temp file but with a .dcm extension, e.g. tmp1A2B.tmp becomes tmp1A2B.dcm.
            // A single slice is moved as it is.
            if (outputPaths.Length > 1)
            {
                using (var zip = ZipFile.Open(outputPath, ZipArchiveMode.Create))
                {
                    for (int i = 0; i < paths.Length; i++)
                    {
                        SendAgentMessage("Combining", new Progress { Current = i + 1, Total = paths.Length });

                        zip.CreateEntryFromFile(outputPaths[i], Path.ChangeExtension(Path.GetFileName(outputPaths[i]), ".dcm"), CompressionLevel.Fastest);
                    }
                }
            }
            else
            {
                File.Move(outputPaths[0], outputPath);
            }

            // In the single-slice case the first temp path no longer exists after the move, and
            // File.Delete does not throw for a missing file.
            DeleteTemporaryOutputPaths(outputPaths);

            // The volume is streamed from disk with OversizeVolumeLimit handed to SendInBlocks,
            // and the fixed volume thumbnail follows.
            SendInBlocks(outputPath, OversizeVolumeLimit);

            SendResourceThumbnail(Resources.VOLUME);
            return true;
        }

        /// <summary>
        /// Null or empty slots are skipped, because a failure partway through leaves later slots
        /// unassigned. For example, a tool failure on the second of four slices leaves the last two
        /// slots null.
        /// </summary>
        private static void DeleteTemporaryOutputPaths(string[] outputPaths)
        {
            foreach (var path in outputPaths)
            {
                if (!string.IsNullOrEmpty(path))
                    File.Delete(path);
            }
        }

        /// <summary>
        /// True only when the file has a PatientID value equal to patientId under an exact,
        /// case-sensitive comparison. A missing tag or a null patientId gives false.
        /// </summary>
        protected static bool IsVolumeOwnedByPatient(string dcmPath, string patientId)
        {
            string pid;

            var dataset = DicomFile.Open(dcmPath, FileReadOption.Default).Dataset;
            return dataset.TryGetString(DicomTag.PatientID, out pid) && pid.Equals(patientId);
        }

        /// <summary>
        /// Only items of the listed top-level sequences are searched, one level deep. A
        /// sub-sequence is removed only when it exists and has zero items, and missing tags are
        /// skipped.
        /// </summary>
        private void RemoveEmptySubSequences(DicomFile dicomFile, DicomTag[] sequences, DicomTag[] subSequences)
        {
            foreach (var tag in sequences)
            {
                if (dicomFile.Dataset.TryGetSequence(tag, out DicomSequence sequence))
                {
                    foreach (var dataset in sequence.Items)
                    {
                        foreach (var subTag in subSequences)
                        {
                            if (dataset.TryGetSequence(subTag, out DicomSequence subSequence))
                            {
                                if (subSequence.Items.Count == 0)
                                {
                                    dataset.Remove(subTag);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Used for the fixed resource thumbnails sent after models and volumes. Like the other
        /// senders, it logs instead of sending when the socket is not open.
        /// </summary>
        protected void SendResourceThumbnail(byte[] thumbnail)
        {
            if (ReadyState == WebSocketState.Open)
            {
                Send(thumbnail);
            }
            else
            {
                MessageBroker.Logger.LogError("Thumbnail was not sent to browser because WebSocket was closed.");
            }
        }

        /// <summary>
        /// A null argument is reported as an error and leaves any earlier parameters in place.
        /// </summary>
        private void SetParameters(AcquisitionParameters parameters)
        {
            if (parameters == null)
            {
                Error("An error occurred during acquisition. Parameters were not sent.");
                return;
            }

            _parameters = parameters;
        }

        /// <summary>
        /// Lets a derived action stop its task without a second log entry, because
        /// RunAcquisitionTask recognises this type with an is check and does nothing.
        /// </summary>
        protected sealed class VolumeDeliveryReportedException : Exception
        {
            public VolumeDeliveryReportedException()
            {
            }
        }
    }
}
