/*
 * Offers a fixed list of share targets for 3D volumes and carries out a share request by handing
 * the volume files to the matching external application, or by moving them into a download folder.
 * SendDeviceList advertises the target names, and ShareImage routes each request by that same name
 * to one private routine per target. The launching routines find an executable through the local
 * machine registry or through agent settings, stage files where needed, and start the process with
 * arguments escaped by QuoteArgument. They then send ImageShared and block until the process
 * exits. Errors from the registry lookups and the process launches are rethrown wrapped in a new
 * exception that keeps the original as its inner exception.
 */
using Agent.Common.Behaviors;
using Agent.Common.Models;
using IniParser;
using IniParser.Model;
using Microsoft.Win32;
using GalneZo.Common;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace Acquisition_Agent.Behaviors
{
    public class ShareBehavior : ShareBehaviorBase
    {
        /// <summary>
        /// Advertises seven targets, all on the "/Share" endpoint and all in the "ThreeDeeVolume"
        /// category. Each Name must match a case label in ShareImage exactly, or a request for that
        /// target falls through to the unknown-device error.
        /// </summary>
        protected override void SendDeviceList()
        {
            var devices = new ShareDevice[]
            {
                 new ShareDevice { Name = "SICAT Suite", Endpoint = "/Share", Categories = new[] { "ThreeDeeVolume" } },
                 new ShareDevice { Name = "BlueSky Bio", Endpoint = "/Share", Categories = new[] { "ThreeDeeVolume" } },
                 new ShareDevice { Name = "Anatomage Invivo", Endpoint = "/Share", Categories = new[] { "ThreeDeeVolume" } },
                 new ShareDevice { Name = "QuickVision 3D", Endpoint = "/Share", Categories = new[] { "ThreeDeeVolume" } },
                 new ShareDevice { Name = "Nemotec", Endpoint = "/Share", Categories = new[] { "ThreeDeeVolume" } },
                 new ShareDevice { Name = "3DIEMME", Endpoint = "/Share", Categories = new[] { "ThreeDeeVolume" } },
                 new ShareDevice { Name = "Download", Endpoint = "/Share", Categories = new[] { "ThreeDeeVolume" } }
            };
            SendAgentMessage("ListDevices", devices);
        }

        /// <summary>
        /// Dispatches on the exact, case-sensitive device name that SendDeviceList advertised. Each
        /// target routine runs on the calling thread, and most of them return only after the
        /// launched application has closed.
        /// </summary>
        protected override void ShareImage(ShareImage shareImage)
        {
            switch (shareImage.Name)
            {
                case "SICAT Suite":
                    ShareSicatImage(shareImage);
                    break;

                case "BlueSky Bio":
                    ShareBlueskyImage(shareImage);
                    break;

                case "Anatomage Invivo":
                    ShareAnatomageImage(shareImage);
                    break;

                case "QuickVision 3D":
                    ShareQuickVision3DImage(shareImage);
                    break;

                case "Nemotec":
                    ShareNemotecImage(shareImage);
                    break;

                case "3DIEMME":
                    Share3DIEMMEImage(shareImage);
                    break;

                case "Download":
                    DownloadImage(shareImage);
                    break;

                // An unrecognised name is reported through the base class Error method rather than
                // thrown, so no target routine runs.
                default:
                    Error($"Unknown device name: {shareImage.Name} in {BehaviorName} {nameof(ShareImage)}.");
                    break;
            }
        }

        /// <summary>
        /// Wraps a value in double quotes using the Windows command-line escaping rules.
        /// Backslashes stay literal unless they come before a quote or the closing quote, where
        /// each one is doubled. For example, a\"b becomes "a\\\"b", C:\a b\ becomes "C:\a b\\", and
        /// a null value becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var builder = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in value ?? string.Empty)
            {
                // Backslashes are only counted here, because how many of them get written depends
                // on the character that follows the run.
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                // A run of n backslashes before a literal quote becomes 2n+1 backslashes, so the
                // quote stays escaped inside the argument. Before any other character, the run is
                // copied unchanged.
                if (c == '"')
                    builder.Append('\\', backslashes * 2 + 1);
                else
                    builder.Append('\\', backslashes);
                backslashes = 0;
                builder.Append(c);
            }

            // Trailing backslashes are doubled so that the closing quote added next is not read as
            // an escaped quote.
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }

        #region Sicat

        /// <summary>
        /// Reads the install directory from the InstallationPath value under the local machine
        /// registry. It opens the 64-bit registry view on a 64-bit OS and the 32-bit view
        /// otherwise, then passes only the first volume path after an -input switch.
        /// </summary>
        private void ShareSicatImage(ShareImage shareImage)
        {
            string appPath;
            try
            {
                using (var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                using (var sicatKey = localKey.OpenSubKey("SOFTWARE\\SICAT\\SICAT Suite\\Installer\\Settings"))
                {
                    // A missing key or an empty value both raise an exception, which the catch
                    // below wraps with a message about the path lookup.
                    if (sicatKey == null)
                    {
                        string message = "SICAT Setting key was not found.";
                        throw new Exception(message);
                    }
                    var installPath = (string)sicatKey.GetValue("InstallationPath", string.Empty);
                    if (string.IsNullOrEmpty(installPath))
                    {
                        string message = "SICAT InstallationPath was not retrieved.";
                        throw new Exception(message);
                    }

                    appPath = Path.Combine(installPath, "SICATSuite.exe");
                }
            }
            catch (Exception ex)
            {
                string message = "An error occurred while retrieving the SICAT Suite path.";
                throw new Exception(message, ex);
            }

            Process process = null;
            try
            {
                // A null result from Process.Start is treated as a failed launch. The exception
                // thrown for it is itself caught below and wrapped again.
                process = Process.Start(appPath, $"-input {QuoteArgument(shareImage.VolumePaths[0])}");
                if (process == null)
                {
                    var message = "SICAT process could not be started.";
                    throw new Exception(message);
                }

                // ImageShared is sent as soon as the process starts, so it reports a successful
                // launch, not that the application has finished with the volume.
                SendAgentMessage("ImageShared");

                // Blocks this call until the external application exits, and the process handle is
                // disposed only after that.
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                string message = $"An error occurred while sharing the volume";
                throw new Exception(message, ex);
            }
            finally
            {
                process?.Dispose();
            }
        }

        #endregion Sicat

        #region Bluesky

        /// <summary>
        /// Locates the launcher, makes sure the volume sits in its own subfolder of SharePath, and
        /// then starts the launcher with that folder as its only argument.
        /// </summary>
        private void ShareBlueskyImage(ShareImage shareImage)
        {
            string appPath;
            try
            {
                appPath = GetBlueSkyLauncherPath();
            }
            catch (Exception ex)
            {
                const string message = "An error occurred while retrieving the Blue Sky Launcher path.";
                throw new Exception(message, ex);
            }

            Process process = null;
            try
            {
                // The staging runs only when no VolumeDirectory was supplied. It changes the
                // caller's ShareImage in place, replacing both VolumeDirectory and VolumePaths.
                // For example, C:\tmp\P123.dcm is moved to SharePath\P123\P123.dcm.
                if (string.IsNullOrEmpty(shareImage.VolumeDirectory))
                {
                    // Blue Sky crashes if the volume is not located within a subdirectory in the Blue Sky share folder.
                    var sourceVolumePath = shareImage.VolumePaths[0];
                    // Get the patient name/uid as the subdirectory.
                    var patientFolderName = Path.GetFileNameWithoutExtension(sourceVolumePath);
                    // Create the subdirectory within the Blue Sky shared folder path.
                    shareImage.VolumeDirectory = Path.Combine(SharePath, patientFolderName);
                    _ = Directory.CreateDirectory(shareImage.VolumeDirectory);
                    // Move the volume file to that directory.
                    var destinationVolumePath = Path.Combine(shareImage.VolumeDirectory, Path.GetFileName(sourceVolumePath));
                    // Overwrite if the same name already exists within Blue Sky shared folder.
                    if (File.Exists(destinationVolumePath)) File.Delete(destinationVolumePath);
                    File.Move(sourceVolumePath, destinationVolumePath);
                    // Replace the ShareImage's VolumePath with Blue Sky's expected target.
                    shareImage.VolumePaths = new[] { destinationVolumePath };
                }
                // The launcher receives the directory, not the volume file, whether that directory
                // was supplied by the request or created above.
                process = Process.Start(appPath, QuoteArgument(shareImage.VolumeDirectory));
                if (process == null)
                {
                    var message = "Blue Sky process could not be started.";
                    throw new Exception(message);
                }

                SendAgentMessage("ImageShared");

                process.WaitForExit();
            }
            catch (Exception ex)
            {
                var message = $"An error occurred while sharing the volume";
                throw new Exception(message, ex);
            }
            finally
            {
                process?.Dispose();
            }
        }

        /// <summary>
        /// Tries four registry locations in order and returns the first launcher path that exists
        /// on disk. A missing key, an empty InstallPath or a missing file each move the search on
        /// to the next location.
        /// </summary>
        private static string GetBlueSkyLauncherPath()
        {
            // The first two entries name the executable directly. The last two resolve it relative
            // to InstallPath, so an InstallPath of C:\X\Settings gives
            // C:\X\Launcher\BlueSkyLauncher.exe once GetFullPath collapses the "..".
            var registryTargets = new[]
            {
                // BlueSky Plan 5 (64-bit registries)
                (@"SOFTWARE\Blue Sky Bio\Blue Sky Plan 5\BlueSkyLauncher", "BlueSkyLauncher.exe"),
                // BlueSky Plan 5 (32-bit registries)
                (@"SOFTWARE\Wow6432Node\Blue Sky Bio\Blue Sky Plan 5\BlueSkyLauncher", "BlueSkyLauncher.exe"),

                // BlueSky Plan 4 (64-bit registries)
                (@"SOFTWARE\Blue Sky Bio\Blue Sky Plan 4\Settings", @"..\Launcher\BlueSkyLauncher.exe"),
                // BlueSky Plan 4 (32-bit registries)
                (@"SOFTWARE\Wow6432Node\Blue Sky Bio\Blue Sky Plan 4\Settings", @"..\Launcher\BlueSkyLauncher.exe")
            };

            using (var localKey = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine,
                Environment.Is64BitOperatingSystem
                    ? RegistryView.Registry64
                    : RegistryView.Registry32))
            {
                foreach (var (registryPath, launcherExecutableName) in registryTargets)
                {
                    using (var key = localKey.OpenSubKey(registryPath))
                    {
                        if (key == null)
                            continue;

                        var installPath = (string)key.GetValue("InstallPath", string.Empty);
                        if (string.IsNullOrEmpty(installPath))
                            continue;

                        // GetFullPath normalises the ".." segment so that File.Exists checks the
                        // real launcher location.
                        var candidate = Path.GetFullPath(
                            Path.Combine(installPath, launcherExecutableName)
                        );

                        if (File.Exists(candidate))
                            return candidate;
                    }
                }
            }

            // Reached only when all four locations fail. The caller wraps this exception with its
            // own message.
            throw new Exception("Blue Sky Launcher executable was not found.");
        }
        #endregion Bluesky

        #region Anatomage

        /// <summary>
        /// Always opens the 64-bit registry view. It looks for a non-empty InstallLocation under
        /// four subkeys in order and starts the executable in that folder with the first volume
        /// path.
        /// </summary>
        private void ShareAnatomageImage(ShareImage shareImage)
        {
            string appPath;
            try
            {
                using (var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    object installLoc = null;
                    RegistryKey invivo = localKey.OpenSubKey("SOFTWARE\\Anatomage\\Invivo");
                    if (invivo != null)
                        installLoc = invivo.GetValue("InstallLocation");
                    // A later subkey is opened only while no non-empty InstallLocation has been
                    // found. Once a value is found, the following checks just re-read it from the
                    // same key.
                    if (installLoc == null || string.IsNullOrEmpty((string)installLoc))
                        invivo = localKey.OpenSubKey("SOFTWARE\\Wow6432Node\\Anatomage\\Invivo");
                    if (invivo != null)
                        installLoc = invivo.GetValue("InstallLocation");
                    if (installLoc == null || string.IsNullOrEmpty((string)installLoc))
                        invivo = localKey.OpenSubKey("SOFTWARE\\Anatomage\\InVivoDental");
                    if (invivo != null)
                        installLoc = invivo.GetValue("InstallLocation");
                    if (installLoc == null || string.IsNullOrEmpty((string)installLoc))
                        invivo = localKey.OpenSubKey("SOFTWARE\\Wow6432Node\\Anatomage\\InVivoDental");
                    if (invivo != null)
                        installLoc = invivo.GetValue("InstallLocation");

                    invivo?.Dispose();

                    // A null or empty value after all four attempts ends the lookup, and the catch
                    // below wraps the exception it throws.
                    if (installLoc == null || string.IsNullOrEmpty((string)installLoc))
                    {
                        string message = "Invivo setting key was not found.";
                        throw new Exception(message);
                    }

                    var installPath = (string)installLoc;

                    appPath = Path.Combine(installPath, "InVivoDental.exe");
                }
            }
            catch (Exception ex)
            {
                string message = "An error occurred while retrieving the Invivo path.";
                throw new Exception(message, ex);
            }

            Process process = null;
            try
            {
                process = Process.Start(appPath, QuoteArgument(shareImage.VolumePaths[0]));
                if (process == null)
                {
                    string message = "Invivo process could not be started.";
                    throw new Exception(message);
                }

                SendAgentMessage("ImageShared");

                process.WaitForExit();
            }
            catch (Exception ex)
            {
                var message = $"An error occurred while sharing the volume";
                throw new Exception(message, ex);
            }
            finally
            {
                process?.Dispose();
            }
        }

        #endregion Anatomage

        #region QuickVision 3D

        /// <summary>
        /// Takes the executable path from the default value of a file-class DefaultIcon key, then
        /// starts it with the first volume path as its argument.
        /// </summary>
        private void ShareQuickVision3DImage(ShareImage shareImage)
        {
            string appPath;
            try
            {
                using (var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                {
                    using (var defaultIconKey = localKey.OpenSubKey("SOFTWARE\\Classes\\QuickVision 3D\\DefaultIcon"))
                    {
                        if (defaultIconKey == null)
                        {
                            string message = "QuickVision 3D Setting key was not found.";
                            throw new Exception(message);
                        }

                        appPath = (string)defaultIconKey.GetValue("", string.Empty);

                        // The icon entry has the form path,index, so for example C:\App\qv.exe,0
                        // yields C:\App\qv.exe. An empty value splits to an empty string and is
                        // rejected just below.
                        appPath = appPath.Split(',')[0]; // Remove the icon index
                        if (string.IsNullOrEmpty(appPath))
                        {
                            string message = "QuickVision 3D InstallPath was not retrieved.";
                            throw new Exception(message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string message = "An error occurred while retrieving the QuickVision 3D path.";
                throw new Exception(message, ex);
            }

            Process process = null;
            try
            {
                process = Process.Start(appPath, QuoteArgument(shareImage.VolumePaths[0]));
                if (process == null)
                {
                    string message = "QuickVision 3D process could not be started.";
                    throw new Exception(message);
                }

                SendAgentMessage("ImageShared");

                process.WaitForExit();
            }
            catch (Exception ex)
            {
                var message = "An error occurred while sharing the volume";
                throw new Exception(message, ex);
            }
            finally
            {
                process?.Dispose();
            }
        }

        #endregion QuickVision 3d

        #region Nemotec

        /// <summary>
        /// Works in a fixed order: it fetches an authorisation value over HTTP, rebuilds a temp
        /// import folder, writes an import INI into the configured studio folder, and then starts
        /// the studio pointing at an import URL. The HTTP, folder and INI steps sit outside any try
        /// block, so their exceptions reach the caller unwrapped.
        /// </summary>
        private void ShareNemotecImage(ShareImage shareImage)
        {
            // Builds an HTTP Basic credential from username:password, encoded as ISO-8859-1 bytes
            // and then Base64.
            var headerValue = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(AgentSettings.NemoUsername + ":" + AgentSettings.NemoPassword));

            string authHeaderValue;
            // Authenticate and retrieve value
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", headerValue);
                client.DefaultRequestHeaders.Add("CenterID", AgentSettings.NemoCenterId);
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // The request blocks synchronously on Result. A non-success status throws through
                // EnsureSuccessStatusCode before the body is read.
                using (var response = client.GetAsync(AgentSettings.NemoAuthUrl).Result)
                {
                    response.EnsureSuccessStatusCode();
                    var json = response.Content.ReadAsStringAsync().Result;
                    // The response must be a JSON object with a string property named authHeader.
                    // GetProperty throws if that property is absent.
                    var root = JsonDocument.Parse(json).RootElement;
                    root = root.GetProperty("authHeader");
                    authHeaderValue = root.GetString();
                }
            }

            // Create directories
            var importFilesPath = Path.Combine(Path.GetTempPath(), "import_files");
            // Any import folder left from an earlier share is deleted together with its contents,
            // so only this request's files are imported.
            if (Directory.Exists(importFilesPath))
            {
                Directory.Delete(importFilesPath, true);
            }

            _ = Directory.CreateDirectory(importFilesPath);
            _ = Directory.CreateDirectory(Path.Combine(importFilesPath, "3D", "DICOM"));
            _ = Directory.CreateDirectory(Path.Combine(importFilesPath, "3D", "MESH"));
            _ = Directory.CreateDirectory(Path.Combine(importFilesPath, "IMAGES"));

            // Copy files to directories
            foreach (var volumePath in shareImage.VolumePaths)
            {
                var fileName = Path.GetFileName(volumePath);
                // Every volume is copied, not moved, into 3D\DICOM under its original file name.
                // File.Copy is called without overwrite, so two paths that share a file name make
                // the second copy throw.
                File.Copy(volumePath, Path.Combine(importFilesPath, "3D", "DICOM", fileName));
            }

            // Write INI file
            var iniFilePath = Path.Combine(AgentSettings.NemoStudioPath, "NMSTUDIO_IMPORT.INI");
            // Any existing import INI is removed first, and a fresh one is written from scratch.
            if (File.Exists(iniFilePath))
            {
                File.Delete(iniFilePath);
            }

            var data = new IniData();
            data["Patient Personal Data"]["Code"] = shareImage.PreferredPatientId;
            data["Patient Personal Data"]["FirstName"] = shareImage.FirstName;
            data["Patient Personal Data"]["LastName"] = shareImage.LastName;
            // DateOfBirth holds epoch milliseconds. It is converted by
            // ToDateTimeFromEpochMilliseconds and written as MM/dd/yyyy, and a missing date is
            // written as an empty string.
            data["Patient Personal Data"]["BirthDate"] = shareImage.DateOfBirth.HasValue ? shareImage.DateOfBirth.Value.ToDateTimeFromEpochMilliseconds().ToString("MM/dd/yyyy") : string.Empty;
            // Only the exact strings Male and Female set SexCode, to 0 and 1. Any other value
            // leaves the key out of the INI.
            switch (shareImage.Gender)
            {
                case "Male":
                    data["Patient Personal Data"]["SexCode"] = "0";
                    break;

                case "Female":
                    data["Patient Personal Data"]["SexCode"] = "1";
                    break;
            }
            data["Patient Data"]["Images_Path"] = importFilesPath;

            var fileIniDataParser = new FileIniDataParser();
            // The INI is written as UTF-8 without a byte order mark.
            fileIniDataParser.WriteFile(iniFilePath, data, new UTF8Encoding(false));

            // Launch Nemo
            var appPath = Path.Combine(AgentSettings.NemoStudioPath, "nemostudio.exe");
            // The authorisation value fetched above is embedded in the import URL, and the whole
            // URL is quoted as one argument.
            var arguments = $"-utf8 -clear-web-cache -url {QuoteArgument($"action://importpatient?auth={authHeaderValue}")}";
            Process process = null;
            try
            {
                process = Process.Start(appPath, arguments);
                if (process == null)
                {
                    var message = "NemoStudio process could not be started.";
                    throw new Exception(message);
                }

                SendAgentMessage("ImageShared");

                process.WaitForExit();
            }
            catch (Exception ex)
            {
                var message = $"An error occurred while sharing the volume";
                throw new Exception(message, ex);
            }
            finally
            {
                process?.Dispose();
            }
        }

        #endregion Nemotec

        #region 3DIEMME

        /// <summary>
        /// Uses the configured executable path when it is non-empty and otherwise a fixed install
        /// path. The volume list is passed through a text file in the temp folder, not on the
        /// command line.
        /// </summary>
        private void Share3DIEMMEImage(ShareImage shareImage)
        {
            var appPath = !string.IsNullOrEmpty(AgentSettings.RealGUIDEPath) ? AgentSettings.RealGUIDEPath : "C:\\Program Files\\RealGUIDE5\\bin\\RealGUIDE.exe";
            var fileListFile = Path.Combine(Path.GetTempPath(), "realGuideInput.txt");

            // Write the image paths to a text file, one per line
            File.WriteAllText(fileListFile, string.Join(Environment.NewLine, shareImage.VolumePaths).Replace(@"\", @"/"));

            var tempPath = Path.GetTempPath();

            Process process = null;
            try
            {
                // The arguments are the list file, the temp folder and an -orderfiles switch, in
                // that order.
                process = Process.Start(appPath, $"{QuoteArgument(fileListFile)} {QuoteArgument(tempPath)} -orderfiles");
                if (process == null)
                {
                    const string message = "3DIEMME process could not be started.";
                    throw new Exception(message);
                }

                SendAgentMessage("ImageShared");

                process.WaitForExit();
            }
            catch (Exception ex)
            {
                var message = $"An error occurred while sharing the volume";
                throw new Exception(message, ex);
            }
            finally
            {
                process?.Dispose();
            }
        }

        #endregion 3DIEMME

        #region Download

        /// <summary>
        /// Moves the volume into a download folder with no external application involved. It then
        /// tries to open that folder and reports ImageShared even if opening the folder fails.
        /// </summary>
        private void DownloadImage(ShareImage shareImage)
        {
            // Falls back to the user's Personal (Documents) folder when the configured directory
            // does not exist.
            var downloadFolder = Directory.Exists(AgentSettings.ThreeDeeVolumeDownloadDirectory)
                ? AgentSettings.ThreeDeeVolumeDownloadDirectory
                : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // Without a VolumeDirectory, only the first volume file is moved, and any file of the
            // same name in the target folder is replaced.
            if (string.IsNullOrEmpty(shareImage.VolumeDirectory))
            {
                var targetPath = Path.Combine(downloadFolder, Path.GetFileName(shareImage.VolumePaths[0]));
                if (File.Exists(targetPath))
                {
                    File.Delete(targetPath);
                }

                File.Move(shareImage.VolumePaths[0], targetPath);
            }
            else
            {
                // With a VolumeDirectory, the whole directory is moved into a subfolder named
                // after the ImagePath file name without its extension. For example, scan01.zip
                // gives downloadFolder\scan01, and any existing subfolder of that name is deleted
                // first.
                downloadFolder = Path.Combine(downloadFolder, Path.GetFileNameWithoutExtension(shareImage.ImagePath));
                if (Directory.Exists(downloadFolder))
                {
                    Directory.Delete(downloadFolder, true);
                }

                Directory.Move(shareImage.VolumeDirectory, downloadFolder);
            }

            // Open a Windows File Explorer window to the destination folder
            try
            {
                // Starting the folder path asks the shell to open it. downloadFolder now names the
                // file's folder or the moved subfolder, whichever branch ran.
                Process.Start(downloadFolder);
            }
            catch (Exception ex)
            {
                // Log the error but don't fail the sharing process
                Program.Logger.LogError($"Error launching download folder: {ex.Message}");
                // Both the message and the full exception are logged, and execution continues so
                // that ImageShared is still sent.
                Program.Logger.LogError(ex);
            }

            SendAgentMessage("ImageShared");
        }

        #endregion Download
    }
}
