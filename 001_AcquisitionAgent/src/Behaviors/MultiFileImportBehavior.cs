/*
 * Imports files the user picks as 2D images or as 3D model data. BeginAcquisition sends FileImport
 * with the ThreeDeeModel category to model import. Other FileImport requests and
 * PhosphorPlateFileImport go to image import. Both workers send Initialize and Arm, then ask
 * ShowOpenFileDialog for files on the main form's thread. For each file they send ImageReady
 * carrying its path, then the data, and pause MediumWait. A failure on one file is reported
 * through Error and the loop moves on. The dialog remembers the last folder used in
 * AgentSettings.InitialDirectory.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Acquisition_Agent.Models;
using Acquisition_Agent.Properties;
using ImageUtility;
using Agent.Common.Behaviors;
using Agent.Common.Models;
using SixLabors.ImageSharp;

namespace Acquisition_Agent.Behaviors
{
    public class MultiFileImportBehavior : AcquisitionBehavior
    {
        protected override void BeginAcquisition(AcquisitionParameters parameters)
        {
            switch (parameters.Name)
            {
                case DeviceNames.FileImport:
                    // This break leaves the switch, so model requests never reach the image import
                    // below.
                    if (parameters.Category == AgentCategory.ThreeDeeModel)
                    {
                        RunAcquisitionTask(AcquireModelImport);
                        break;
                    }
                    RunAcquisitionTask(AcquireFileImport);
                    break;
                case DeviceNames.PhosphorPlateFileImport:
                    RunAcquisitionTask(AcquireFileImport);
                    break;
                default:
                    Error($"Unknown device name: {parameters.Name} in {BehaviorName} BeginAcquisition.");
                    break;
            }
        }

        private void AcquireFileImport(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            SendAgentMessage(AgentMessageIdentifiers.Initialize);

            // Simulate arming by waiting for user to press Select Folder
            SendAgentMessage(AgentMessageIdentifiers.Arm);
            var files = ShowOpenFileDialog(parameters.Category);
            // An empty selection means the dialog was dismissed. It triggers CancelAcquisitionTask
            // before the token check that follows.
            if (files.Length == 0)
            {
                CancelAcquisitionTask();
            }

            // Handle cancellation
            cancellationToken.ThrowIfCancellationRequested();

            // Simulate Trigger
            SendAgentMessage(AgentMessageIdentifiers.Trigger);

            // Handle all selected files
            foreach (var file in files)
            {
                // TIFF is tried first, then DICOM, and any other file is decoded by ImageSharp's
                // Image.Load.
                try
                {
                    // Decode image
                    Image image;
                    if (BitmapHelper.IsTiffFile(file))
                    {
                        image = BitmapHelper.LoadTiffFromFile(file);
                    }
                    else if (BitmapHelper.IsDicomFile(file))
                    {
                        image = BitmapHelper.LoadDicomFromFile(file);
                    }
                    else
                    {
                        image = Image.Load(file);
                    }

                    // Send image ready and image data
                    var deviceAttributes = new FileImportDeviceAttributes
                                               {
                                                   ImportPath = file
                                               };
                    // ImageReady with the import path goes out before the image data.
                    SendAgentMessage(AgentMessageIdentifiers.ImageReady, deviceAttributes);
                    SendImageAndThumbnail(image, parameters.Category, parameters.Name);

                    // If we are still here, wait a while to prevent files being overwritten too fast
                    Thread.Sleep(MediumWait);

                    // If it's a single acquisition, break after the first file in the collection
                    if (parameters.IsSingleAcquisition)
                    {
                        // Only a file that was sent ends a single acquisition. If the first file
                        // fails to decode, the second is tried and the loop stops after it is
                        // sent.
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // The error is reported and the loop continues, so one bad file does not end
                    // the import.
                    Error($"An error occurred during file import of file: {file}", ex);
                }

                // Check for cancellation
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Unlike image import, Trigger is sent once per file before validation, and there is no
        /// single-acquisition break: every selected file is processed.
        /// </summary>
        private void AcquireModelImport(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            SendAgentMessage(AgentMessageIdentifiers.Initialize);

            // Simulate arming by waiting for user to press Select Folder
            SendAgentMessage(AgentMessageIdentifiers.Arm);
            var files = ShowOpenFileDialog(parameters.Category);
            if (files.Length == 0)
            {
                CancelAcquisitionTask();
            }

            // Handle incoming imports
            cancellationToken.ThrowIfCancellationRequested();

            // Handle all selected files
            foreach (var file in files)
            {
                try
                {
                    SendAgentMessage(AgentMessageIdentifiers.Trigger);

                    // Load the file data and verify it
                    var fileData = File.ReadAllBytes(file);
                    // Validation works on the file's bytes. A rejected file is reported through
                    // the catch below, and the next file is tried.
                    if (!BitmapHelper.IsModelFile(fileData))
                    {
                        throw new Exception("An invalid model file type was imported.");
                    }

                    // Send image ready and model data
                    var deviceAttributes = new FileImportDeviceAttributes
                                               {
                                                   ImportPath = file
                                               };
                    SendAgentMessage(AgentMessageIdentifiers.ImageReady, deviceAttributes);
                    // The raw bytes are sent unchanged as model data after ImageReady.
                    SendModelAndThumbnail(fileData);

                    // If we are still here, wait a while to prevent files being overwritten too fast
                    Thread.Sleep(MediumWait);
                }
                catch (Exception ex)
                {
                    Error($"An error occurred during file import of file: {file}", ex);
                }

                // Check for cancellation
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Called from the worker, this re-enters itself on the main form's thread through Invoke.
        /// On that thread InvokeRequired is false and the dialog runs, and its result or exception
        /// is passed back to the worker.
        /// </summary>
        private string[] ShowOpenFileDialog(string category)
        {
            var form = Program.MainForm;
            if (form.InvokeRequired)
            {
                return (string[])form.Invoke(new Func<string[]>(() => ShowOpenFileDialog(category)));
            }

            string filter;
            // The category picks the file filter. A category not listed throws
            // ArgumentOutOfRangeException before any dialog is shown.
            switch (category)
            {
                case AgentCategory.DigitalSensor:
                case AgentCategory.Cephalometric:
                case AgentCategory.PhosphorPlate:
                case AgentCategory.DigitalCamera:
                case AgentCategory.Panoramic:
                case AgentCategory.IntraoralCamera:
                    filter = Resources.StringImportImageFilter;
                    break;
                case AgentCategory.ThreeDeeModel:
                    filter = Resources.StringImportModelFilter;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // If the stored folder no longer exists, the dialog starts on the desktop.
            using (var ofd = new OpenFileDialog
                                 {
                                     CheckFileExists = true,
                                     CheckPathExists = true,
                                     Filter = filter,
                                     InitialDirectory = Directory.Exists(AgentSettings.InitialDirectory)
                                                            ? AgentSettings.InitialDirectory
                                                            : Environment.GetFolderPath(
                                                                Environment.SpecialFolder.Desktop),
                                     Multiselect = true,
                                     Title = Resources.StringImportFile,
                                 })
            {
                // A dismissed dialog yields an empty array, which both workers treat as a cancel.
                if (ofd.ShowDialog(form) != DialogResult.OK)
                {
                    return new string[]
                    {
                    };
                }
                // The folder of the first selected file is stored for the next dialog.
                AgentSettings.InitialDirectory = Path.GetDirectoryName(ofd.FileNames[0]);
                return ofd.FileNames;
            }
        }
    }
}
