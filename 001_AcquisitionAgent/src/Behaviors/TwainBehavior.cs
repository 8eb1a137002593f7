/*
 * Runs TWAIN scanning through a separate TwainNative executable and turns its output into images
 * for the agent. To enumerate sources, it starts the executable with "Enumerate", waits for it to
 * exit, then reads one source name per line from a text file in the temp folder, falling back to
 * the tab-joined list saved in settings. To acquire, it starts the executable with a mode
 * argument, polls the temp folder for TwainNative*.dat files, converts each unlocked file from a
 * DIB into an ImageSharp image, applies the configured rotation or flip, sends it, and then
 * deletes the file. Rotation and pixel spacing come from INI sections named from the category plus
 * a fixed suffix, and a missing rotation key is written back with its default.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Acquisition_Agent.Models;
using Acquisition_Agent.Win32;
using Agent.Common;
using Agent.Common.Models;
using BitFactory.Logging;
using IniParser.Model;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

namespace Acquisition_Agent.Behaviors
{
    public class TwainBehavior : AcquisitionBehavior
    {
        /// <summary>
        /// INI section whose keys are trimmed source names and whose values are comma-separated
        /// category lists that replace the four default categories for that source.
        /// </summary>
        public const string CategorySection = "Twain Categories";

        public static IEnumerable<AgentDevice> GetTwainSources()
        {
            Program.Logger.LogInfo("Enumerating TWAIN Sources.");
            
            // The old file is deleted first so that a list left by an earlier run is not read as
            // this run's result; a failed delete is only logged, so that older file may still be
            // read.
            var twainSourceFile = Path.Combine(
                Path.GetTempPath(), "TwainSources.txt");

            try
            {
                if(File.Exists(twainSourceFile)) File.Delete(twainSourceFile);
            }
            catch (Exception ex)
            {
                Program.Logger.LogWarning("An error occurred while trying to delete the twain sources file." + 
                                          " Message: " + ex.Message);
            }
            
            Process process = Process.Start(GetTwainNativePath(), "Enumerate");
            
            if (process == null) throw new Exception("Could not start the Twain Native process.");

            // The process wait and the later file wait each use this same timeout, measured from
            // their own start, so the two waits are bounded separately.
            var timeOutDelta = DateTime.Now;
            var timeOut = TimeSpan.FromSeconds(AgentSettings.TwainEnumerationTimeout);

            do { Thread.Sleep(LongWait); } while (!process.HasExited && 
                (DateTime.Now - timeOutDelta < timeOut));

            var timeOutOccurred = false;

            // After a timeout the process is killed and the file is not read at all, so the list
            // saved in settings is used instead.
            if (!process.HasExited)
            {
                Program.Logger.LogWarning("The Twain Native process did not exit before time out. Killing TWAIN process.");
                process.Kill();
                timeOutOccurred = true;
            }

            var fileRead = false;
            var twainSources = new string[0];

            if (!timeOutOccurred)
            {
                var fileWaitDelta = DateTime.Now;

                do
                {
                    Thread.Sleep(LongWait);

                    // Only an unlocked file is read; otherwise the loop sleeps and checks again
                    // until the timeout runs out.
                    if (!Utility.IsFileLocked(twainSourceFile))
                    {
                        try
                        {
                          twainSources = File.ReadAllLines(twainSourceFile, 
                              Encoding.Default);   
                        }
                        catch (Exception ex)
                        {
                            Program.Logger.LogWarning("An error occurred while trying to read twain sources." + 
                                                      " Message: " + ex.Message);
                            // A read error ends the wait at once with fileRead still false, so the
                            // saved list is used.
                            break;
                        }

                        // The list is stored as one tab-joined string, for example ["A","B"]
                        // becomes "A\tB", and it is written only when it differs from the saved
                        // value.
                        if (string.Join("\t", twainSources) != AgentSettings.TwainLastSourceList)
                        {
                            Program.Logger.LogInfo("Saving twain source list.");
                            AgentSettings.TwainLastSourceList = string.Join("\t", twainSources);
                        }
                        
                        fileRead = true;
                    }
                } while (!fileRead && (DateTime.Now - fileWaitDelta < timeOut));
            }

            if (!fileRead)
            {
                Program.Logger.LogInfo("Could not read twain sources file. Using stored source list.");
                // RemoveEmptyEntries drops empty names, so an empty saved list yields no devices.
                twainSources = AgentSettings.TwainLastSourceList.Split(
                    new[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);
            }

            // Blank lines from the file are dropped here as well, so both paths produce only
            // non-empty names.
            twainSources = twainSources.Where(s => !string.IsNullOrEmpty(s)).ToArray();

            var agentDevices = new AgentDevice[twainSources.Length];

            for (var i = 0; i < twainSources.Length; i++)
            {
                agentDevices[i] = new AgentDevice
                {
                    Name = twainSources[i],
                    Endpoint = "/Twain",
                    Categories = new[]
                    {
                        "Panoramic", "Cephalometric", "DigitalSensor",
                        "IntraoralCamera"
                    }
                };
            
                // Check for ini categories
                var twainName = agentDevices[i].Name.Trim();

                // The lookup uses the trimmed name while Name keeps the original text; a value of
                // "Panoramic,Cephalometric" gives two categories, and spaces after commas are kept
                // in the entries.
                if(AgentSettings.IniData.Sections.ContainsSection(CategorySection) && 
                   AgentSettings.IniData[CategorySection].ContainsKey(twainName))
                      agentDevices[i].Categories =
                        AgentSettings.IniData[CategorySection][twainName].Split(
                            new[] {','}, StringSplitOptions.RemoveEmptyEntries);
            }

            return agentDevices;
        }

        protected override void BeginAcquisition(AcquisitionParameters parameters)
        {
            // Passes AcquireTwain to the base class as the work to run for this acquisition.
            base.RunAcquisitionTask(AcquireTwain);
        }

        /// <summary>
        /// Prefers the copy in the TwainNative subfolder and otherwise returns the path in the
        /// startup folder without checking that it exists.
        /// </summary>
        private static string GetTwainNativePath()
        {
           var twainNativePath = Path.Combine(
                Application.StartupPath, "TwainNative", 
                "TwainNative.exe");

            if (!File.Exists(twainNativePath))
                twainNativePath = Path.Combine(
                    Application.StartupPath, "TwainNative.exe");
            
            return twainNativePath;
        }
        
        private void AcquireTwain(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            //Clean up old dat files
            try
            {
                // Data files left from earlier runs are removed before starting, because the
                // polling loop below treats every matching file as a new image; if cleanup fails,
                // the acquisition stops.
                var oldDataFiles = Directory.GetFiles(Path.GetTempPath(), "TwainNative*.dat",
                    SearchOption.TopDirectoryOnly);

                foreach (var file in oldDataFiles)
                    File.Delete(file);
            }
            catch (Exception ex)
            {
                throw new Exception("An error occurred attempting to clean up the twain dat files. " +
                    "Please restart and try again.", ex);
            }
            
            cancellationToken.ThrowIfCancellationRequested();

            // The argument is B or N for buffered transfer, then S or M for single or multiple
            // capture, followed directly by the source name; for example, buffered single capture
            // from "Scanner X" gives "BSScanner X".
            var twainNativeArgs = (AgentSettings.TwainUseBufferedTransfer ? "B" : "N") +
                (parameters.IsSingleAcquisition ? "S" : "M") + parameters.Name;

            Program.Logger.LogInfo("Starting TwainNative with command line: " + twainNativeArgs);
            
            var process = Process.Start(GetTwainNativePath(), twainNativeArgs);
            
            if (process == null)
                throw new Exception("Could not start the Twain Native process.");
            
            // Initialized and Armed are sent as soon as the process starts, before any image
            // arrives.
            SendAgentMessage("Initialized");
            SendAgentMessage("Armed");

            var imageReady = false;
            var processExited = false;

            // Each pass sleeps and then handles the unlocked data files; the loop ends once the
            // process has exited with no data files left, or when cancellation is requested.
            do {
                Thread.Sleep(LongWait);        

                var dataFiles = Directory.GetFiles(Path.GetTempPath(), "TwainNative*.dat",
                    SearchOption.TopDirectoryOnly);

                foreach (var dataFile in dataFiles)
                {
                    // Cancellation skips the remaining files of this pass, and the loop condition
                    // then ends polling.
                    if (cancellationToken.IsCancellationRequested) break;
                    // A locked file is skipped and picked up again on a later pass.
                    if (Utility.IsFileLocked(dataFile)) continue;

                    // Triggered is sent for each file taken, before its bytes are read.
                    SendAgentMessage("Triggered");
                    
                    byte[] data;

                    try
                    {
                        data = File.ReadAllBytes(dataFile);    
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("An error occurred attempting to read the twain " +
                                                         "data file.", ex);
                    }
                    
                    // DibToImage reads from a pointer, so the bytes are copied into unmanaged
                    // memory, which the finally block releases on both success and failure.
                    var newPtr = Marshal.AllocHGlobal(data.Length);
                    
                    try
                    {
                        Marshal.Copy(data, 0, newPtr, data.Length);
                        var newBitmap = BitmapInfoHeader.DibToImage(newPtr);

                        // With buffered transfer the image is flipped vertically first, before the
                        // configured rotation or flip below.
                        if (AgentSettings.TwainUseBufferedTransfer)
                            newBitmap.Mutate(x => x.Flip(FlipMode.Vertical));
                        
                        var rotateFlip = GetRotateFlip(parameters.Category, parameters.Name);

                        Program.Logger.LogInfo(string.Format("Applying RotateFlipType: {0}", rotateFlip));

                        // Each non-default case applies its transform and then jumps to
                        // RotateNoneFlipNone, which holds the shared send and delete steps; a
                        // value matched by none of the cases throws and goes through the crash
                        // handler.
                        switch (rotateFlip)
                        {
                            case RotateFlipType.Rotate90FlipNone:
                                newBitmap.Mutate(x => x.Rotate(RotateMode.Rotate90));
                                goto case RotateFlipType.RotateNoneFlipNone;
                            case RotateFlipType.Rotate180FlipNone:
                                newBitmap.Mutate(x => x.Rotate(RotateMode.Rotate180));
                                goto case RotateFlipType.RotateNoneFlipNone;
                            case RotateFlipType.Rotate270FlipNone:
                                newBitmap.Mutate(x => x.Rotate(RotateMode.Rotate270));
                                goto case RotateFlipType.RotateNoneFlipNone;
                            case RotateFlipType.RotateNoneFlipX:
                                newBitmap.Mutate(x => x.Flip(FlipMode.Horizontal));
                                goto case RotateFlipType.RotateNoneFlipNone;
                            case RotateFlipType.Rotate90FlipX:
                                newBitmap.Mutate(x => x.RotateFlip(RotateMode.Rotate90, FlipMode.Horizontal));
                                goto case RotateFlipType.RotateNoneFlipNone;
                            case RotateFlipType.Rotate180FlipX:
                                newBitmap.Mutate(x => x.RotateFlip(RotateMode.Rotate180, FlipMode.Horizontal));
                                goto case RotateFlipType.RotateNoneFlipNone;
                            case RotateFlipType.Rotate270FlipX:
                                newBitmap.Mutate(x => x.RotateFlip(RotateMode.Rotate270, FlipMode.Horizontal));
                                goto case RotateFlipType.RotateNoneFlipNone;
                            case RotateFlipType.RotateNoneFlipNone:


                                // PixelSpacing is set only when the INI data has a value that
                                // parses; otherwise the attributes carry just the source name.
                                var attributes = new TwainDeviceAttributes { SourceName = parameters.Name };

                                if (TryGetPixelSpacing(parameters.Category, parameters.Name, out var pixelSpacing)) 
                                    attributes.PixelSpacing = pixelSpacing;

                                // ImageReady with the attributes is sent before the image and its
                                // thumbnail.
                                SendAgentMessage("ImageReady", attributes);
                                SendImageAndThumbnail(newBitmap, parameters.Category, parameters.Name);
                                imageReady = true;

                                // The data file is deleted only after the image has been sent; on
                                // failure it stays until the cleanup at the start of the next
                                // acquisition.
                                File.Delete(dataFile);
                                
                                break;
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                        
                    }
                    catch (Exception ex)
                    {
                        // Any failure in conversion, transform or sending saves the raw bytes to a
                        // timestamped file under the user's application data folder, then rethrows
                        // wrapped, which ends the acquisition.
                        var crashFileName = "Twain crash " +
                                   DateTime.Now.ToString("yyyy-MM-dd hh_mm_ss", 
                                           CultureInfo.InvariantCulture) + ".dat";
                        var crashPath = Path.Combine(
                            Application.UserAppDataPath, crashFileName);

                        Program.Logger.LogError("Twain crash detected. Outputting data to: " + crashPath);
                        Program.Logger.LogError(string.Format("Twain source: {0} Buffered: {1}", 
                            parameters.Name, AgentSettings.TwainUseBufferedTransfer));
                        
                        File.WriteAllBytes(crashPath, data);
                        
                        throw new Exception("An error occurred during twain dat conversion.", ex);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(newPtr);
                    }

                    // In single mode at most one unlocked file is handled per pass.
                    if (parameters.IsSingleAcquisition) break;
                }

                // Single mode stops polling after the first image is sent; multiple mode keeps
                // polling.
                if (parameters.IsSingleAcquisition && imageReady) break;

                dataFiles = Directory.GetFiles(
                    Path.GetTempPath(), "TwainNative*.dat", SearchOption.TopDirectoryOnly);

                // The folder is listed again after handling, so files written just before the
                // process exits are still taken on a later pass before the loop ends.
                processExited = process.HasExited && dataFiles.Length == 0;

            } while (!processExited && !cancellationToken.IsCancellationRequested);
            
            // Exit code 1 is treated as a normal end and any other code throws; a normal end with
            // no image sent cancels the acquisition.
            if (process.HasExited)
            {
                if (process.ExitCode != 1)
                    throw new Exception(string.Format("A Twain error occurred. Exit code: {0}", process.ExitCode));
                if(!imageReady)
                    CancelAcquisitionTask();
            }
            else 
            {
                // When the process is still running, for example after a single image or a
                // cancellation, its window is found by class and title and sent WM_CLOSE; if it
                // has not exited within ProcessCloseWait, it is killed.
                User32.SendMessage(User32.FindWindow("#32770","TwainNative"), User32.Messages.WM_CLOSE, 
                    IntPtr.Zero, IntPtr.Zero);
                process.WaitForExit(ProcessCloseWait);
                if (!process.HasExited)
                {
                    Program.Logger.LogWarning("Killing TWAIN process.");
                    process.Kill();
                }
            }

            // A cancellation during polling surfaces as an exception only after the process has
            // been closed.
            cancellationToken.ThrowIfCancellationRequested();
        }
        
        private RotateFlipType GetRotateFlip(string category, string name)
        {
            // The name is trimmed so that it matches the trimmed keys used in every INI lookup
            // here.
            name = name.Trim();

            var section = category + "Twain";
            var rotationSection =  category + "TwainRotation";
            
            // Migrate old rotation settings from old section to new rotation section
            if (AgentSettings.IniData.Sections.ContainsSection(section))
            {
                Program.Logger.LogInfo("Copying settings section: " + section + 
                                       " to section: " + rotationSection);
                
                if(!AgentSettings.IniData.Sections.ContainsSection(rotationSection))
                    AgentSettings.IniData.Sections.AddSection(rotationSection);
                
                // Values from the old section overwrite same-named keys in the rotation section,
                // and the old section is then removed, so this copy runs only once per category.
                foreach (var keyData in AgentSettings.IniData[section])
                {
                    if(!AgentSettings.IniData[rotationSection].ContainsKey(keyData.KeyName))
                        AgentSettings.IniData[rotationSection].AddKey(keyData.KeyName);

                    AgentSettings.IniData[rotationSection][keyData.KeyName] = 
                        AgentSettings.IniData[section][keyData.KeyName];
                }
                    
                AgentSettings.IniData.Sections.RemoveSection(section);
            }

            // The default is chosen first and replaced by a stored value when one exists; the
            // stored text must be a RotateFlipType name or number, or Enum.Parse throws, which
            // AcquireTwain's crash handler then catches.
            var rotateFlip = GetDefaultRotateFlip(rotationSection, name);
            Program.Logger.LogInfo("Reading Section: " + rotationSection + " Key: " + name + " for RotateFlipType");
            
            if (AgentSettings.IniData.Sections.ContainsSection(rotationSection) &&
                AgentSettings.IniData[rotationSection].ContainsKey(name))
            {
                rotateFlip = (RotateFlipType) Enum.Parse(typeof(RotateFlipType),
                    AgentSettings.IniData[rotationSection][name]);
            }
            else // Write rotation key and default values
            {
                // A missing key is added with the default value, so the setting appears in the INI
                // data for later editing.
                Program.Logger.LogInfo(string.Format("Writing default RotateFlipType: {0} Section: {1} Key: {2}", 
                    rotateFlip, rotationSection, name));
                
                if(!AgentSettings.IniData.Sections.ContainsSection(rotationSection))
                    AgentSettings.IniData.Sections.AddSection(rotationSection);
                
                if(!AgentSettings.IniData[rotationSection].ContainsKey(name))
                    AgentSettings.IniData[rotationSection].AddKey(name);

                AgentSettings.IniData[rotationSection][name] = rotateFlip.ToString();          
            }

            return rotateFlip;

        }

        private RotateFlipType GetDefaultRotateFlip(string section, string key)
        {
            var rotateFlipType = RotateFlipType.RotateNoneFlipNone;

            // Built-in defaults exist only for two exact source names in the DigitalSensor
            // rotation section; every other section or name gets no rotation.
            if (section == "DigitalSensorTwainRotation")
            {
                switch (key)
                {
                    case "CDR Intra-oral X-Ray Acquisition":
                        rotateFlipType = RotateFlipType.Rotate90FlipNone;
                        break;
                    case "RVG Twain":
                        rotateFlipType = RotateFlipType.Rotate180FlipNone;
                        break;
                }
            }

            return rotateFlipType;
        }

        private bool TryGetPixelSpacing(string category, string name, out double pixelSpacing)
        {
            name = name.Trim();

            var section = category + "TwainPixelSize";
            // Starts at zero so the out value is defined even when the section or key is missing
            // and false is returned.
            pixelSpacing = 0;

            if (!AgentSettings.IniData.Sections.ContainsSection(section) || 
                !AgentSettings.IniData[section].ContainsKey(name))
                return false;

            // Parses with the invariant culture, so a value such as "0.1" reads the same under a
            // locale that uses a comma as its decimal separator.
            return double.TryParse(AgentSettings.IniData[section][name],
                NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out pixelSpacing);
        }
    }
}
