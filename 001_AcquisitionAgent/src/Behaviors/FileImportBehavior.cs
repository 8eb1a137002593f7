/*
 * Lets a user pick an image, a 3D model or a set of volume files from disk, then sends the content
 * to the agent's client as an acquisition. BeginAcquisition checks the device name and picks one
 * of three acquire routines by category. Each routine runs through RunAcquisitionTask with a
 * cancellation token. Each one sends Initialized and Armed, then shows an open-file dialog on the
 * main form's thread, then sends Triggered. It then validates or loads the selection, sends
 * ImageReady with the import path, and sends the content with a thumbnail. Both dialogs share
 * AgentSettings.InitialDirectory, so each import opens in the folder used by the previous one.
 */
namespace Acquisition_Agent.Behaviors;

using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Agent.Common;
using Agent.Common.Models;
using ImageUtility;
using Models;
using SixLabors.ImageSharp;

/// <summary>
///   Provides agent functionality for file import acquisition of image data by users.
/// </summary>
public class FileImportBehavior : AcquisitionBehavior
{
    /// <inheritdoc />
    protected override void BeginAcquisition(AcquisitionParameters parameters)
    {
        // Only the device name FileImport is served; any other name reports an error and no task
        // is started.
        if (parameters.Name != "FileImport")
        {
            Error($"Unknown device name: {parameters.Name} in {BehaviorName} BeginAcquisition.", null);
            return;
        }

        // ThreeDeeModel and ThreeDeeVolume each have their own routine; every other category goes
        // to the single-image routine, whose dialog accepts only the categories it lists.
        switch (parameters.Category)
        {
            case "ThreeDeeModel":
                RunAcquisitionTask(AcquireModelImport);
                break;
            case "ThreeDeeVolume":
                RunAcquisitionTask(AcquireVolumeImport);
                break;
            default:
                RunAcquisitionTask(AcquireFileImport);
                break;
        }
    }

    private void AcquireModelImport(AcquisitionParameters parameters, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        SendAgentMessage("Initialized");
        SendAgentMessage("Armed");

        // An empty name means the dialog was closed without OK; the acquisition task is cancelled,
        // and then the token is checked again.
        var filename = ShowOpenFileDialog(parameters.Category);
        if (string.IsNullOrEmpty(filename))
        {
            CancelAcquisitionTask();
        }

        cancellationToken.ThrowIfCancellationRequested();

        SendAgentMessage("Triggered");

        var attributes = new FileImportDeviceAttributes
        {
            ImportPath = filename
        };

        try
        {
            // The whole file is read once, so the model-type check and the send use the same
            // bytes.
            var buffer = File.ReadAllBytes(filename);
            if (!BitmapHelper.IsModelFile(buffer))
            {
                throw new Exception("An invalid model file type was imported.");
            }

            SendAgentMessage("ImageReady", attributes);

            SendModelAndThumbnail(buffer);
        }
        catch (Exception ex)
        {
            // Read, validation and send failures are all rethrown with the file name, and the
            // original is kept as the inner exception.
            throw new Exception($"An error occurred during file import of file: {filename}", ex);
        }
    }

    private void AcquireVolumeImport(AcquisitionParameters parameters, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        SendAgentMessage("Initialized");
        SendAgentMessage("Armed");

        // The parameterless overload allows multiple selection, so a volume can be made of several
        // files.
        var filenames = ShowOpenFileDialog();
        if (filenames.Length == 0)
        {
            CancelAcquisitionTask();
        }

        cancellationToken.ThrowIfCancellationRequested();

        SendAgentMessage("Triggered");

        // With IgnoreInvalidDicomHeader set, every selected file is kept; otherwise only files
        // that pass the DICOM check remain, and if none pass, the import fails before ImageReady
        // is sent.
        var importFiles = AgentSettings.IgnoreInvalidDicomHeader
            ? filenames.ToArray()
            : filenames.Where(BitmapHelper.IsDicomFile).ToArray();
        if (importFiles.Length == 0)
        {
            throw new Exception("No valid volume files were selected.");
        }

        // One file is reported by its own path and several by the folder of the first; for
        // example, two slices picked in folder Scan report the path of Scan.
        var attributes = new FileImportDeviceAttributes
        {
            ImportPath = importFiles.Length == 1
                ? importFiles[0]
                : Path.GetDirectoryName(importFiles[0])
        };

        try
        {
            SendAgentMessage("ImageReady", attributes);

            SendVolumeAndThumbnail(importFiles);
        }
        catch (Exception ex)
        {
            throw new Exception("An error occurred during file import of volume.", ex);
        }
    }

    private void AcquireFileImport(AcquisitionParameters parameters, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        SendAgentMessage("Initialized");
        SendAgentMessage("Armed");

        var filename = ShowOpenFileDialog(parameters.Category);
        if (string.IsNullOrEmpty(filename))
        {
            CancelAcquisitionTask();
        }

        cancellationToken.ThrowIfCancellationRequested();

        SendAgentMessage("Triggered");

        var attributes = new FileImportDeviceAttributes
        {
            ImportPath = filename
        };

        try
        {
            Image image;
            // TIFF is tested before DICOM; anything else goes to ImageSharp's general loader,
            // which throws on formats it cannot decode and ends in the wrapped exception below.
            if (BitmapHelper.IsTiffFile(filename))
            {
                image = BitmapHelper.LoadTiffFromFile(filename);
            }
            else if (BitmapHelper.IsDicomFile(filename))
            {
                image = BitmapHelper.LoadDicomFromFile(filename);
            }
            else
            {
                image = Image.Load(filename);
            }

            SendAgentMessage("ImageReady", attributes);

            SendImageAndThumbnail(image, parameters.Category, parameters.Name);
        }
        catch (Exception ex)
        {
            throw new Exception($"An error occurred during file import of file: {filename}", ex);
        }
    }

    private string ShowOpenFileDialog(string category)
    {
        // The dialog must run on the UI thread, so a call from the acquisition task re-invokes
        // this method on the main form and passes back its result.
        if (Program.MainForm.InvokeRequired)
        {
            return (string)Program.MainForm.Invoke(new Func<string, string>(ShowOpenFileDialog),
                category);
        }

        string filter;
        // Only the listed image categories and ThreeDeeModel have a filter; any other category,
        // ThreeDeeVolume included, throws here.
        switch (category)
        {
            case "DigitalSensor":
            case "Cephalometric":
            case "PhosphorPlate":
            case "DigitalCamera":
            case "Panoramic":
            case "IntraoralCamera":
                filter = Properties.Resources.StringImportImageFilter;
                break;
            case "ThreeDeeModel":
                filter = Properties.Resources.StringImportModelFilter;
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        using var dlg = new OpenFileDialog();
        dlg.CheckFileExists = true;
        dlg.CheckPathExists = true;
        dlg.Filter = filter;
        dlg.InitialDirectory = Directory.Exists(AgentSettings.InitialDirectory)
            ? AgentSettings.InitialDirectory
            : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        dlg.Multiselect = false;
        dlg.Title = Properties.Resources.StringImportFile;

        // Cancel or close returns an empty string, which the callers treat as the user backing
        // out.
        if (dlg.ShowDialog(Program.MainForm) != DialogResult.OK)
        {
            return string.Empty;
        }

        // The chosen folder is stored so the next dialog opens there; if that folder no longer
        // exists, the dialog falls back to the desktop.
        AgentSettings.InitialDirectory = Path.GetDirectoryName(dlg.FileName);
        return dlg.FileName;
    }

    private string[] ShowOpenFileDialog()
    {
        if (Program.MainForm.InvokeRequired)
        {
            return (string[])Program.MainForm.Invoke(new Func<string[]>(ShowOpenFileDialog));
        }

        using var dlg = new OpenFileDialog();
        dlg.CheckFileExists = true;
        dlg.CheckPathExists = true;
        dlg.Filter = Properties.Resources.StringImportVolumeFilter;
        dlg.InitialDirectory = Directory.Exists(AgentSettings.InitialDirectory)
            ? AgentSettings.InitialDirectory
            : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        dlg.Multiselect = true;
        dlg.Title = Properties.Resources.StringImportFile;

        if (dlg.ShowDialog(Program.MainForm) != DialogResult.OK)
        {
            // An empty array rather than null, so the caller's Length test works.
            return [];
        }

        // All files in one selection share a folder, so the first file's folder is remembered.
        AgentSettings.InitialDirectory = Path.GetDirectoryName(dlg.FileNames[0]);
        return dlg.FileNames;
    }
}
