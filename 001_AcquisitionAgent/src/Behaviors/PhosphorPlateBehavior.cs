/*
 * Runs image acquisition for a set of plate-scanner devices. BeginAcquisition picks one routine
 * per device name and hands it to RunAcquisitionTask. Each routine checks the token, starts its
 * driver or helper program, and sends "Initialized" and "Armed". It then polls until cancelled or
 * until a single acquisition is done, sending "Triggered", "ImageReady" with device attributes,
 * and the image through SendImageAndThumbnail for each image. Devices differ in how images arrive:
 * driver status calls, files left by a helper process, a watched temp folder, or numbered events
 * in a status file. After cleanup, each routine ends with ThrowIfCancellationRequested, so a
 * cancelled run surfaces as an exception.
 */
using Agent.Common.Models;
using Acquisition_Agent.Models;
using Acquisition_Agent.Win32;
using Acquisition_Agent.Wrappers.AirTechniques;
using Acquisition_Agent.Wrappers.Carestream;
using Acquisition_Agent.Wrappers.DSD;
using Acquisition_Agent.Wrappers.GxPicture;
using Acquisition_Agent.Wrappers.NCI;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ImageUtility;
using Acquisition_Agent.Wrappers.VistaScan;

namespace Acquisition_Agent.Behaviors
{
    using SixLabors.ImageSharp;
    using SixLabors.ImageSharp.Processing;
    using FellowOakDicom;
    using IniParser;
    using IniParser.Model;
    using BitFactory.Logging;
    using Agent.Common;
    using VistaScan = Acquisition_Agent.Wrappers.AirTechniques.VistaScan;

    public class PhosphorPlateBehavior : AcquisitionBehavior
    {
        /// <summary>
        /// Maps the device name to one acquisition routine; several names can share a routine. An
        /// unmatched name only reports through Error and starts no task.
        /// </summary>
        protected override void BeginAcquisition(AcquisitionParameters parameters)
        {
            switch (parameters.Name)
            {
                case "ScanX":
                    {
                        RunAcquisitionTask(AcquireScanX);
                        break;
                    }
                case "CarestreamCS7600":
                    {
                        RunAcquisitionTask(AcquireCarestreamCS7600);
                        break;
                    }
                // These four names share AcquireGendex, which passes the name on to
                // SelectGxPictureDevice and handles DenoptixQst differently in two places.
                case "Gxps500":
                case "DenoptixQst":
                case "KavoSe":
                case "GxPicturePhosphorPlate":
                    {
                        RunAcquisitionTask(AcquireGendex);
                        break;
                    }
                case "SoProPsPix":
                    {
                        RunAcquisitionTask(AcquirePsPix);
                        break;
                    }
                // These three names share AcquireInstrumentarium, which does not read the name, so
                // all three run the same way.
                case "InstruOrigo":
                case "DigoraOptime":
                case "InstruExpress":
                    {
                        RunAcquisitionTask(AcquireInstrumentarium);
                        break;
                    }
                case "VistaScan":
                    { 
                        RunAcquisitionTask(AcquireVistaScan);
                        break;
                    }
                case "KavoSeOne":
                    {
                        RunAcquisitionTask(AcquireKavo);
                        break;
                    }
                default:
                    {
                        Error("Unknown device name: " + parameters.Name + " in " + BehaviorName + " BeginAcquisition.");
                        break;
                    }
            }
        }
        /// <summary>
        /// The category picks the scanner mode from AgentSettings. Any category other than the
        /// three listed throws ArgumentOutOfRangeException before the scanner is opened.
        /// </summary>
        private void AcquireScanX(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int mode;
            switch (parameters.Category)
            {
                case "PhosphorPlate":
                    mode = AgentSettings.ScanXIntraoralMode;
                    break;
                case "Panoramic":
                    mode = AgentSettings.ScanXPanoramicMode;
                    break;
                case "Cephalometric":
                    mode = AgentSettings.ScanXCephalometricMode;
                    break;
                default:
                    {
                        throw new ArgumentOutOfRangeException();
                    }
            }

            // Open, prescan mode and activation run in this order. CheckVistaScanError checks each
            // return code and gets the call name for its message.
            VistaScanWrapper.CheckVistaScanError(VistaScan.Open_Scanner(mode), "Open_Scanner");

            VistaScanWrapper.CheckVistaScanError(VistaScan.Set_Prescanmode(0), "Set_Prescanmode");

            VistaScanWrapper.CheckVistaScanError(VistaScan.Aktivate_Scanner(), "Aktivate_Scanner");

            SendAgentMessage("Initialized");
            SendAgentMessage("Armed");

            while (!cancellationToken.IsCancellationRequested)
            {
                // A nonzero NumImages bit in the status means an image is waiting. Its image
                // information is read from the filename first because GetScannerImage takes that
                // information as input.
                if ((VistaScanWrapper.GetVistaStatus() & VistaScan.VistaStatus.NumImages) != 0)
                {
                    SendAgentMessage("Triggered");
                    var filename = VistaScanWrapper.GetScannerImageFilename();
                    var imageInfo = VistaScanWrapper.GetImageInformation(filename);

                    var deviceInfo = new VistaScanDeviceAttributes()
                    {
                        ResX = imageInfo.Res_X,
                        ResY = imageInfo.Res_Y,
                        SerialNumber = imageInfo.SN
                    };

                    var image = VistaScanWrapper.GetScannerImage(filename, imageInfo);

                    SendAgentMessage("ImageReady", deviceInfo);
                    SendImageAndThumbnail(image, parameters.Category, parameters.Name);

                    // In single mode the loop ends after the first image; otherwise it keeps
                    // polling until cancelled.
                    if (parameters.IsSingleAcquisition)
                        break;
                }

                // The pause also follows a delivered image, so at most one image is handled per
                // pass.
                Thread.Sleep(MediumWait);
            }

            // Reached after a single-mode break or after cancellation, but not when a call inside
            // the loop throws.
            VistaScanWrapper.StopScanAndClose();

            // A single acquisition that ended by break returns normally here; a cancelled one
            // throws after the scanner is closed.
            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Starts an external process through RvgWrapper and waits for it to exit. It then takes
        /// the files that process reports, runs each through a second processing process, and sends
        /// the processed image.
        /// </summary>
        private void AcquireCarestreamCS7600(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            RvgWrapper.Initialize();
            Process process = RvgWrapper.AcquireCS7600(parameters);
            // The fixed five-second pause means the window-visibility check below sees the tool
            // only after five seconds.
            System.Threading.Thread.Sleep(5000);

            if (process == null)
            {
                throw new Exception("No sensors are connected.");
            }
            else
            {
                // If no visible window appears, the tool is treated as stuck. It is closed, killed
                // if it is still running after five seconds, and launched once more. If the second
                // launch finds no sensor, acquisition stops with the same error.
                if (!User32.IsWindowVisible(process.MainWindowHandle))
                {
                    if (!process.HasExited)
                    {
                        process.CloseMainWindow();
                        process.WaitForExit(ProcessCloseWait);
                        if (!process.HasExited)
                        {
                            process.Kill();
                        }
                    }
                    RvgWrapper.Initialize();
                    process = RvgWrapper.AcquireCS7600(parameters);
                    if (process == null)
                    {
                        throw new Exception("No sensors are connected.");
                    }
                }
            }

            SendAgentMessage("Initialized");
            SendAgentMessage("Armed");
            // While the tool runs, nothing is read from it; the loop only waits for it to exit or
            // for cancellation.
            while (!process.HasExited && !cancellationToken.IsCancellationRequested)
            {
                System.Threading.Thread.Sleep(MediumWait);
            }

            // On cancellation the tool is asked to close, killed if still running after
            // ProcessCloseWait, and then the cancellation is thrown.
            if (cancellationToken.IsCancellationRequested)
            {
                if (!process.HasExited)
                {
                    process.CloseMainWindow();
                    process.WaitForExit(ProcessCloseWait);
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
                cancellationToken.ThrowIfCancellationRequested();
            }


            // This is checked only after the tool exited by itself.
            if (!RvgWrapper.AcquireWasSuccessful())
            {
                throw new Exception("CS7600 Acquisition service failed. Ensure the necessary drivers are installed for this device.");
            }

            var fileNames = RvgWrapper.GetAcquiredImages();

            // With no files, the run ends through CancelAcquisitionTask. The next line throws only
            // if that call has cancelled this token.
            if (fileNames.Length == 0)
            {
                CancelAcquisitionTask();
                cancellationToken.ThrowIfCancellationRequested();
            }

            foreach (var fileName in fileNames)
            {
                SendAgentMessage("Triggered");

                DicomFile dicomFile = DicomFile.Open(fileName);
                // The first ImagerPixelSpacing value is scaled by 1000, for example 0.0254 becomes
                // 25.4. A missing tag gives 0.
                double pixelSpacing = dicomFile.Dataset.GetValueOrDefault<double>(DicomTag.ImagerPixelSpacing, 0, 0) * 1000;
                string modelName = dicomFile.Dataset.GetSingleValueOrDefault<string>(DicomTag.ManufacturerModelName, String.Empty);
                string fileDirectory = Path.GetDirectoryName(fileName);
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
                // The settings path drops the first character of the file name and prefixes
                // "Processing", in the same folder. For example, I0001.dcm gives
                // Processing0001.xml.
                string xmlPath = Path.Combine(fileDirectory, "Processing" + fileNameWithoutExtension.Substring(1) + ".xml");
                Process processingProcess;
                string processedFilePath;

                processingProcess = RvgWrapper.ProcessImage(fileName, xmlPath, modelName, out processedFilePath);

                if (processingProcess == null)
                {
                    throw new Exception("An error occurred during acquisition. Could not start RVG processing process.");
                }

                DateTime processStart = DateTime.Now;

                // Polls every MediumWait for up to TimeoutWait milliseconds. A process still
                // running after that makes the whole run throw.
                while (!processingProcess.HasExited && DateTime.Now - processStart < TimeSpan.FromMilliseconds(TimeoutWait))
                {
                    System.Threading.Thread.Sleep(MediumWait);
                }

                if (!processingProcess.HasExited)
                {
                    throw new Exception("An error occurred during acquisition. RVG processing process did not complete.");
                }

                // The processed output, not the original file, is sent, rotated 180 degrees. The
                // pixel spacing still comes from the original DICOM dataset.
                Image image = Image.Load(processedFilePath);
                image.Mutate(x => x.Rotate(RotateMode.Rotate180));

                var deviceInfo = new DeviceAttributes { PixelSpacing = pixelSpacing };
                SendAgentMessage("ImageReady", deviceInfo);
                SendImageAndThumbnail(image, parameters.Category, parameters.Name);

                // In single mode only the first reported file is processed and sent.
                if (parameters.IsSingleAcquisition)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// A new wrapper is created per run. If the device cannot be selected, the wrapper is freed
        /// before the exception so the run leaves nothing allocated.
        /// </summary>
        private void AcquireGendex(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            GxPictureWrapper gxPicture = new GxPictureWrapper();

            gxPicture.CreateGxPicture();

            if (!gxPicture.SelectGxPictureDevice(parameters.Name))
            {
                gxPicture.FreeGxPicture();
                throw new Exception("No sensors are connected.");
            }
            else
            {
                // Only DenoptixQst gets an explicit StartAcquisition call; the other names begin
                // polling straight away.
                if (parameters.Name == "DenoptixQst")
                {
                    gxPicture.StartAcquisition();
                }
            }
            SendAgentMessage("Initialized");
            SendAgentMessage("Armed");

            // DateTime.MinValue marks that no scan end has been seen yet. The first pass with
            // IsScanEnded true records the time, and the loop breaks on the first pass at least
            // five seconds later. Images that become ready in that window are still collected.
            DateTime scanEndTime = DateTime.MinValue;
            while (!cancellationToken.IsCancellationRequested)
            {
                if (gxPicture.IsImageReady())
                {
                    SendAgentMessage("Triggered");
                    var deviceAttributes = gxPicture.GetDeviceAttributes();
                    Image image = gxPicture.GetImage();
                    // Only DenoptixQst with the PhosphorPlate category is rotated 90 degrees;
                    // every other combination is sent as read.
                    if (parameters.Name == "DenoptixQst" && parameters.Category == "PhosphorPlate")
                    {
                        image.Mutate(x => x.Rotate(RotateMode.Rotate90));
                    }
                    SendAgentMessage("ImageReady", deviceAttributes);
                    SendImageAndThumbnail(image, parameters.Category, parameters.Name);


                    if (parameters.IsSingleAcquisition)
                    {
                        break;
                    }
                }

                if (gxPicture.IsScanEnded())
                {
                    if (scanEndTime == DateTime.MinValue)
                    {
                        scanEndTime = DateTime.Now;
                    }
                    if (DateTime.Now - scanEndTime >= TimeSpan.FromSeconds(5))
                    {
                        break;
                    }
                }
                Thread.Sleep(MediumWait);
            }
            // Commit and free run on every loop exit: cancellation, single-mode break or the
            // scan-end grace period.
            gxPicture.Commit();
            gxPicture.FreeGxPicture();
            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Launches MAP2W.EXE from the application folder with a temp image folder and the patient
        /// name. It then treats each .nfo file in that folder that has a same-named .bmp as a
        /// finished scan.
        /// </summary>
        private void AcquirePsPix(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {

            cancellationToken.ThrowIfCancellationRequested();

            // The folder is reused across runs and not emptied, so files already there are picked
            // up on the first pass.
            var tempPath = Path.Combine(Path.GetTempPath(), "SoProPsPix");

            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }

            // Double quotes are removed so the name cannot end the quoted /patient argument early.
            // For example, A"B Smith becomes AB Smith.
            var patientName = $"{parameters.FirstName} {parameters.LastName}".Replace("\"", string.Empty);

            var startInfo = $"/image_path \"{tempPath}\" /patient \"{patientName}\"";

            var mapProcess = System.Diagnostics.Process.Start(Path.Combine(Application.StartupPath, "MAP2W.EXE"), startInfo);

            if (mapProcess == null)
            {
                throw new Exception("No sensors are connected.");
            }

            SendAgentMessage("Initialized");
            SendAgentMessage("Armed");

            while (!cancellationToken.IsCancellationRequested)
            {
                bool scanDetected = false;
                // Only the top folder is searched, and only for .nfo files; the .bmp check below
                // decides whether each one is ready.
                var files = Directory.GetFiles(tempPath, "*.nfo", SearchOption.TopDirectoryOnly);

                foreach (var file in files)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    var bmpFilePath = Path.ChangeExtension(file, ".bmp");

                    if (File.Exists(bmpFilePath))
                    {
                        SendAgentMessage("Triggered");
                        FileIniDataParser parser = new FileIniDataParser();

                        // Waits LongWait before reading the .nfo file, after a matching .bmp has
                        // been found.
                        System.Threading.Thread.Sleep(LongWait);
                        IniData data;

                        // A file that fails to parse is only logged and skipped. It is not
                        // deleted, so it is tried again on the next pass.
                        try
                        {
                            data = parser.ReadFile(file);
                        }
                        catch (Exception)
                        {
                            Program.Logger.LogWarning($"Couldn't parse PSPIX data. {file}");
                            continue;
                        }

                        // A missing or non-numeric PixelWidth throws and ends the whole run. It is
                        // parsed with the invariant culture so a decimal point is read the same on
                        // any locale.
                        var deviceAttributes = new PsPixDeviceAttributes
                        {
                            SerialNumber = data["SENSOR"]["Serial"],
                            Size = data["SENSOR"]["Size"],
                            Resolution = data["ACQUISITION"]["Resolution"],
                            PixelSpacing = double.Parse(data["ACQUISITION"]["PixelWidth"], CultureInfo.InvariantCulture)
                        };

                        

                        // The image sent is the path under the File8 key, not the .bmp that was
                        // found. It is rotated 270 degrees.
                        var image = Image.Load(data["ACQUISITION"]["File8"]);
                        image.Mutate(x => x.Rotate(RotateMode.Rotate270));

                        SendAgentMessage("ImageReady", deviceAttributes);
                        SendImageAndThumbnail(image, parameters.Category, parameters.Name);

                        // Deleting the .nfo file keeps the same scan from being seen again. The
                        // File16 image is removed only if it exists.
                        File.Delete(file);
                        File.Delete(data["ACQUISITION"]["File8"]);

                        if (File.Exists(data["ACQUISITION"]["File16"]))
                        {
                            File.Delete(data["ACQUISITION"]["File16"]);
                        }

                        scanDetected = true;

                        if (parameters.IsSingleAcquisition)
                        {
                            break;
                        }
                    }
                }

                // The inner break only leaves the foreach, so this check is needed to leave the
                // polling loop once a single scan was sent.
                if (parameters.IsSingleAcquisition & scanDetected)
                {
                    break;
                }

                Thread.Sleep(MediumWait);
            }

            // MAP2W.EXE is started again with /close after the loop, whether it ended by
            // cancellation or by a single scan, but not when an exception escapes.
            System.Diagnostics.Process.Start(Path.Combine(Application.StartupPath, "MAP2W.EXE"),"/close");

            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Opens and initializes the scanner through DsdWrapper; each call must return 1 or the run
        /// throws. It then polls for images until cancelled or a single image is sent.
        /// </summary>
        private void AcquireInstrumentarium(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var dsdWrapper = new DsdWrapper();
            dsdWrapper.CreateDsd();

            if (dsdWrapper.OpenScanner(4) != 1)
                throw new Exception("Could not open DSD scanner.");

            if (dsdWrapper.Initialize(4) != 1)
                throw new Exception("Could not initialize DSD.");

            SendAgentMessage("Initialized");
            SendAgentMessage("Armed");

            while (!cancellationToken.IsCancellationRequested)
            {
                if (dsdWrapper.IsImageReady())
                {
                    SendAgentMessage("Triggered");
                    var deviceAttributes = dsdWrapper.GetDeviceAttributes();
                    Image image = dsdWrapper.GetImage();
                    // Every image from this routine is rotated 90 degrees before it is sent.
                    image.Mutate(x => x.Rotate(RotateMode.Rotate90));
                    SendAgentMessage("ImageReady", deviceAttributes);
                    SendImageAndThumbnail(image, parameters.Category, parameters.Name);

                    if (parameters.IsSingleAcquisition)
                        break;
                }

                Thread.Sleep(MediumWait);
            }

            // Close and free run after the loop, on both cancellation and single-mode break.
            dsdWrapper.CloseScanner();
            dsdWrapper.FreeDsd();

            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Drives a separate program entirely through files. It gets its program and job folders,
        /// starts its config tool, and waits for running.dat. It then picks a device type and
        /// device, writes a job INI, and follows numbered events in a status file for images.
        /// </summary>
        private void AcquireVistaScan(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The 1024-character buffer is filled by DDCGetDir; any nonzero return is treated as
            // failure. The buffer is cleared and reused for the second folder.
            var builder = new StringBuilder(1024);

            if (VistaEasyWrapper.DDCGetDir(16, builder, IntPtr.Zero) != 0)
                throw new Exception("Could not retrieve the VistaEasy path.");

            var programPath = builder.ToString();

            builder.Clear();

            if (VistaEasyWrapper.DDCGetDir(8, builder, IntPtr.Zero) != 0)
                throw new Exception("Could not retrieve the job path.");

            var vistaJobPath = builder.ToString();
            var vistaRunningPath = Path.Combine(vistaJobPath, "running.dat");

            var process = System.Diagnostics.Process.Start(Path.Combine(programPath, "VistaScanConfig.exe"), "/vistascaneasy");

            if (process == null)
                throw new Exception("Could not start VistaEasy. Please verify that the VistaScan drivers are installed correctly.");

            // WaitForInputIdle(100) also paces the loop. It ends when running.dat exists and is
            // not locked, or the process exits, or the token is cancelled.
            while (!process.HasExited && !cancellationToken.IsCancellationRequested)
            {
                process.WaitForInputIdle(100);

                if (File.Exists(vistaRunningPath) && !Utility.IsFileLocked(vistaRunningPath))
                    break;
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Reached when the started process exited before running.dat appeared.
            if (!File.Exists(vistaRunningPath))
                throw new Exception("VistaEasy running.dat file could not be found. Please verify that VistaEasy is running and try again.");

            var parser = new FileIniDataParser();
            // Lines the INI parser cannot read are skipped instead of failing the whole file.
            parser.Parser.Configuration.SkipInvalidLines = true;
            var runningDat = parser.ReadFile(vistaRunningPath);

            // An ActiveJob section means another job is in progress, so no new job file is
            // written.
            if (runningDat.Sections.ContainsSection("ActiveJob"))
                throw new Exception("VistaEasy currently has an active job running. Please try again after the scanner is finished.");

            var availableDevices =
                runningDat["GeneralInfo"]["AvailableDevices"].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            if (availableDevices.Length == 0)
                throw new Exception("VistaEasy reports no available devices for job.");

            var devices =
                runningDat["GeneralInfo"]["RegisteredDevices"].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            if (devices.Length == 0)
                throw new Exception("VistaEasy reports no registered devices for job.");

            string deviceType;

            // One available type is used directly. With several, the saved setting is used if
            // listed; otherwise the first is used and saved back. For example, available "A,B"
            // with setting "C" picks A and stores A.
            if (availableDevices.Length == 1)
            {
                deviceType = availableDevices[0];
            }
            else if (availableDevices.Contains(AgentSettings.VistaEasyDeviceType))
            {
                deviceType = AgentSettings.VistaEasyDeviceType;
            }
            else
            {
                deviceType = availableDevices[0];
                AgentSettings.VistaEasyDeviceType = availableDevices[0];
            }

            // Registered devices are section names in running.dat. Only those whose DeviceType
            // matches the chosen type are kept.
            devices = devices.Where(d => runningDat[d]["DeviceType"] == deviceType).ToArray();

            if (devices.Length == 0)
            {
                throw new Exception($"Selected DeviceType is {deviceType} but no registered devices exist that match this type.");
            }

            string deviceUid;

            // Uses the same rule as the device type: a single match is used, then the saved
            // setting if listed, else the first, which is written back to AgentSettings.
            if (devices.Length == 1)
            {
                deviceUid = devices[0];
            }
            else if (devices.Contains(AgentSettings.VistaEasyRegisteredDevice))
            {
                deviceUid = AgentSettings.VistaEasyRegisteredDevice;
            }
            else
            {
                deviceUid = devices[0];
                AgentSettings.VistaEasyRegisteredDevice = devices[0];
            }

            // The device's mode list file is read. The ModeFlags value of its first section
            // becomes the job's ScanTypes.
            var modeListData = parser.ReadFile(runningDat[deviceUid]["ModeListFileName"]);

            var scanMode = modeListData.Sections.First().Keys["ModeFlags"];

            var statusFilePath = Path.Combine(vistaJobPath, "AcquisitionAgentJobStatus.dat");

            // Any status file left from an earlier job is removed so its events are not read as
            // this job's. File.Delete does not throw when the file is absent.
            File.Delete(statusFilePath);

            var data = new IniData();
            data.Sections.AddSection("Parameter");
            data["Parameter"].AddKey("DeviceType", deviceType);
            data["Parameter"].AddKey("DeviceUID", deviceUid);
            data["Parameter"].AddKey("Scanmode", "-2");
            data["Parameter"].AddKey("ScanTypes", scanMode);
            data["Parameter"].AddKey("IdentifierString", "AcquisitionAgent");
            data["Parameter"].AddKey("JobName", $"Acquisition for: {parameters.LastName}, {parameters.FirstName}");
            data["Parameter"].AddKey("StatusFile", "AcquisitionAgentJobStatus.dat");
            data["Parameter"].AddKey("CreateBMP", "0");
            data["Parameter"].AddKey("CreatePNG", "1");
            data["Parameter"].AddKey("CreateXYZ", "0");
            // AutoClose is 1 only for a single acquisition.
            data["Parameter"].AddKey("AutoClose", (parameters.IsSingleAcquisition ? "1" : "0"));

            data.Sections.AddSection("AdditionalInformation");
            data["AdditionalInformation"].AddKey("PatientLastName", parameters.LastName);
            data["AdditionalInformation"].AddKey("PatientFirstName", parameters.FirstName);
            if (AgentSettings.VistaEasySendPatientId)
            {
                data["AdditionalInformation"].AddKey("PatientID", parameters.PreferredPatientId);
            }

            // An empty spacer writes entries as key=value with no spaces around the equals sign.
            data.Configuration.AssigmentSpacer = string.Empty;

            parser.WriteFile(Path.Combine(vistaJobPath, "VSJob00001.ini"), data, Encoding.Default);

            SendAgentMessage("Initialized");
            SendAgentMessage("Armed");

            cancellationToken.ThrowIfCancellationRequested();

            // Status sections are named "0", "1", and so on. Each pass re-reads the whole file but
            // looks only at the current index. It moves on only after that section has a parseable
            // EventID, so a partly written file is simply read again later.
            int eventIndex = 0;

            while (!cancellationToken.IsCancellationRequested)
            {
                Thread.Sleep(MediumWait);

                if (!File.Exists(statusFilePath))
                    continue;

                if (Utility.IsFileLocked(statusFilePath))
                    continue;

                var eventIndexString = eventIndex.ToString(CultureInfo.InvariantCulture);

                var statusData = parser.ReadFile(statusFilePath);

                int eventId;

                if (!statusData.Sections.ContainsSection(eventIndexString) ||
                    !statusData[eventIndexString].ContainsKey("EventID") ||
                    !int.TryParse(statusData[eventIndexString]["EventID"], out eventId))
                    continue;

                // For event 2, a missing ImageFilePath or a missing image or .dat file leads to
                // continue without advancing the index. The same event is retried on the next
                // pass.
                if (eventId == 2)
                {
                    if (!statusData[eventIndexString].ContainsKey("ImageFilePath"))
                        continue;

                    var imageFilePath = statusData[eventIndexString]["ImageFilePath"];
                    var metaDataFilePath = Path.ChangeExtension(imageFilePath, "dat");

                    if (!File.Exists(imageFilePath) || !File.Exists(metaDataFilePath))
                        continue;

                    var metaData = parser.ReadFile(metaDataFilePath);

                    SendAgentMessage("Triggered");

                    var deviceInfo = new DeviceAttributes();

                    // Pixelsize is divided by 1000 and, if present, multiplied by
                    // Used_projection_factor. For example, Pixelsize 40 with factor 0.9 gives 0.04
                    // × 0.9 = 0.036.
                    if (metaData["imageinfo"].ContainsKey("Pixelsize"))
                    {
                        deviceInfo.PixelSpacing = (double.Parse(metaData["imageinfo"]["Pixelsize"], CultureInfo.InvariantCulture) / 1000);

                        if (metaData["imageinfo"].ContainsKey("Used_projection_factor"))
                        {
                            deviceInfo.PixelSpacing *= double.Parse(metaData["imageinfo"]["Used_projection_factor"], CultureInfo.InvariantCulture);
                        }
                    }

                    if (metaData["imageinfo"].ContainsKey("ScannerSerial"))
                    {
                        deviceInfo.SerialNumber = metaData["imageinfo"]["ScannerSerial"];
                    }

                    var image = Image.Load(imageFilePath);

                    // VPANO images are only flipped horizontally when mirroring is on. All other
                    // types are rotated 180 degrees, with a horizontal flip added when mirroring
                    // is on.
                    if (metaData["imageinfo"]["DeviceType"] == "VPANO")
                    {
                        if (AgentSettings.VistaEasyMirror)
                        {
                            image.Mutate(x => x.Flip(FlipMode.Horizontal));
                        }
                    }
                    else
                    {
                        if (AgentSettings.VistaEasyMirror)
                        {
                            image.Mutate(x => x.RotateFlip(RotateMode.Rotate180, FlipMode.Horizontal));
                        }
                        else
                        {
                            image.Mutate(x => x.Rotate(RotateMode.Rotate180));
                        }
                    }

                    SendAgentMessage("ImageReady", deviceInfo);
                    SendImageAndThumbnail(image, parameters.Category, parameters.Name);

                    // The image, an optional .txt with the same name and the .dat metadata are
                    // removed after sending.
                    File.Delete(imageFilePath);

                    var imageTxtFilePath = Path.ChangeExtension(imageFilePath, "txt");
                    if (File.Exists(imageTxtFilePath))
                    {
                        File.Delete(imageTxtFilePath);
                    }

                    File.Delete(metaDataFilePath);
                }

                // Event ids 5 and 6 end the loop. Any other parsed event, including a handled
                // event 2, just advances to the next index.
                if (eventId == 5 || eventId == 6)
                    break;

                eventIndex++;
            }

            // After a short pause the status file is deleted, on both cancellation and a closing
            // event.
            Thread.Sleep(MediumWait);
            File.Delete(statusFilePath);

            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Recreates two empty temp folders and loads the NCI library from the configured path. It
        /// opens NCI with those folders and then sends each .tif file that appears in the image
        /// folder.
        /// </summary>
        private void AcquireKavo(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var imagePath = Path.Combine(Path.GetTempPath(), "KavoImageTemp");
            var volumePath = Path.Combine(Path.GetTempPath(), "KavoVolumeTemp");

            if (Directory.Exists(imagePath))
            {
                Directory.Delete(imagePath, true);
            }
            Directory.CreateDirectory(imagePath);

            if (Directory.Exists(volumePath))
            {
                Directory.Delete(volumePath, true);
            }
            Directory.CreateDirectory(volumePath);

            if (!NciWrapper.IsNciInstalled())
            {
                throw new Exception("IAM driver is not installed or is out of date.");
            }

            NciWrapper.LoadLibrary(AgentSettings.NciLibraryPath);

            // A result of -2 leads to one Close and a second Open. Any other nonzero result,
            // including a second -2, closes and throws with the code.
            var result = NciWrapper.Open(parameters, imagePath, volumePath);

            if (result == -2)
            {
                NciWrapper.Close();
                result = NciWrapper.Open(parameters, imagePath, volumePath);
            }

            if (result != 0)
            {
                NciWrapper.Close();
                throw new Exception($"An error occurred opening NCI! Code: {result}");
            }

            NciWrapper.Show();

            SendAgentMessage("Initialized");
            SendAgentMessage("Armed");

            while (!cancellationToken.IsCancellationRequested)
            {
                Thread.Sleep(MediumWait);

                // Takes the first file whose extension is .tif in any letter case; files still
                // locked are left for a later pass.
                var firstFile = Directory.GetFiles(imagePath).FirstOrDefault(i => Path.GetExtension(i).ToLower() == ".tif");

                if (string.IsNullOrEmpty(firstFile))
                    continue;

                if (Utility.IsFileLocked(firstFile))
                    continue;

                SendAgentMessage("Triggered");

                // BitmapHelper's TIFF check decides which loader is used.
                var image = BitmapHelper.IsTiffFile(firstFile) ? BitmapHelper.LoadTiffFromFile(firstFile) : Image.Load(firstFile);

                // No device attributes are available here, so an empty DeviceAttributes is sent.
                SendAgentMessage("ImageReady", new DeviceAttributes());
                SendImageAndThumbnail(image, parameters.Category, parameters.Name);

                // Deleting the sent file lets the next pass pick up the next .tif.
                File.Delete(firstFile);

                if (parameters.IsSingleAcquisition)
                    break;
            }

            // The library is closed and both temp folders removed after the loop, on cancellation
            // or single-mode break.
            NciWrapper.Close();

            if (Directory.Exists(imagePath))
            {
                Directory.Delete(imagePath, true);
            }

            if (Directory.Exists(volumePath))
            {
                Directory.Delete(volumePath, true);
            }

            cancellationToken.ThrowIfCancellationRequested();
        }
    }
}
