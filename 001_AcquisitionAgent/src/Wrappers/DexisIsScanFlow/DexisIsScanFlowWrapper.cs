/*
 * Drives an external intraoral scanning application through XML command files and collects the
 * mesh files it exports. BuildStudyInstanceUid picks a study id, and BuildScanXml or
 * BuildViewFileXml builds the request. LaunchWithXml closes any running instance, writes the XML
 * to a temporary file and starts the command-line launcher. It then waits for the application's
 * visible window and keeps pulling it to the foreground. After scanning, FindExportFolder looks
 * for an export folder or zip that matches the scan date and patient name and was created after a
 * given time, extracting zips under the temp output root. No state is kept in memory; everything
 * is found again on disk, in the registry or in the process list.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Agent.Common;
using Agent.Common.Models;
using Microsoft.Win32;
using Newtonsoft.Json;
using GalneZo.Common;

namespace Acquisition_Agent.Wrappers.DexisIsScanFlow
{
    public static class DexisIsScanFlowWrapper
    {
        /// <summary>
        /// Root under the user temp folder. BuildStudyInstanceUid probes it for existing study
        /// folders, and TryExtractExportZip repeats the same path literally and adds an Export
        /// subfolder, so the two must change together.
        /// </summary>
        public static string GetOutputRoot()
        {
            return Path.Combine(Path.GetTempPath(), "Acquisition Agent", "DexisISScanFlow");
        }

        /// <summary>
        /// Returns "{patientId}-{yyyyMMdd}-{n}", where n is the first value from 1 with no folder
        /// of that name under the output root. For example, if "P7-{date}-1" exists and
        /// "P7-{date}-2" does not, the result ends in "-2". Nothing is created here, so two calls
        /// made before the caller creates the folder return the same id.
        /// </summary>
        public static string BuildStudyInstanceUid(string patientId, DateTime date)
        {
            string outputRoot = GetOutputRoot();
            string dateStr    = date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

            int sequence = 1;
            while (Directory.Exists(Path.Combine(outputRoot, $"{patientId}-{dateStr}-{sequence}")))
            {
                sequence++;
            }

            return $"{patientId}-{dateStr}-{sequence}";
        }

        /// <summary>
        /// Emits four parameter groups in a fixed order: calling_application (output directory),
        /// application_setting (tooth notation read from offline.json on every call),
        /// patient_demographics and study_information.
        /// </summary>
        public static string BuildScanXml(
            string patientId,
            string lastName,
            string firstName,
            long? dateOfBirthEpochMs,
            string gender,
            string outputDir,
            string studyInstanceUid)
        {
            // Five caret-separated name components: family, given, then three empty ones, giving
            // "Last^First^^^". Null names become empty components.
            string patientName = $"{lastName}^{firstName}^^^";
            string birthDate   = FormatDobIso(dateOfBirthEpochMs);
            string mappedGender = MapGender(gender);

            XElement patientDemographics = new XElement("parameters",
                new XAttribute("group", "patient_demographics"),
                new XElement("parameter",
                    new XAttribute("key",   "patient_id"),
                    new XAttribute("value", patientId)),
                new XElement("parameter",
                    new XAttribute("key",   "patient_name"),
                    new XAttribute("value", patientName)));

            // FormatDobIso returns an empty string when there is no date of birth, so the
            // birth_date parameter is left out entirely. Gender is always written and falls back
            // to "U".
            if (birthDate.Length > 0)
            {
                patientDemographics.Add(new XElement("parameter",
                    new XAttribute("key",   "birth_date"),
                    new XAttribute("value", birthDate)));
            }

            patientDemographics.Add(new XElement("parameter",
                new XAttribute("key",   "gender"),
                new XAttribute("value", mappedGender)));

            XDocument doc = new XDocument(
                new XDeclaration("1.0", "utf-8", null),
                new XElement("scanflow",
                    new XAttribute("document_version", "1.0"),
                    new XElement("parameters",
                        new XAttribute("group", "calling_application"),
                        new XElement("parameter",
                            new XAttribute("key",   "output_directory"),
                            new XAttribute("value", outputDir))),
                    new XElement("parameters",
                        new XAttribute("group", "application_setting"),
                        new XElement("parameter",
                            new XAttribute("key",   "dental_notation_system"),
                            new XAttribute("value", GetDentalNotationSystem()))),
                    patientDemographics,
                    new XElement("parameters",
                        new XAttribute("group", "study_information"),
                        new XElement("parameter",
                            new XAttribute("key",   "study_instance_uid"),
                            new XAttribute("value", studyInstanceUid)))));

            // XDocument.ToString() leaves out the declaration, so it is added manually. The
            // "utf-8" it declares matches the BOM-less UTF-8 encoding LaunchWithXml uses to write
            // the file.
            return doc.Declaration + Environment.NewLine + doc.ToString();
        }

        /// <summary>
        /// Builds a command document that opens an existing study instead of scanning. It carries
        /// command=ViewFile, the same patient id and name format and the study uid, but no output
        /// directory, birth date or gender.
        /// </summary>
        public static string BuildViewFileXml(
            string patientId,
            string lastName,
            string firstName,
            string studyInstanceUid)
        {
            string patientName = $"{lastName}^{firstName}^^^";

            XDocument doc = new XDocument(
                new XDeclaration("1.0", "utf-8", null),
                new XElement("scanflow",
                    new XAttribute("document_version", "1.0"),
                    new XElement("parameters",
                        new XAttribute("group", "application_setting"),
                        new XElement("parameter",
                            new XAttribute("key",   "command"),
                            new XAttribute("value", "ViewFile"))),
                    new XElement("parameters",
                        new XAttribute("group", "patient_demographics"),
                        new XElement("parameter",
                            new XAttribute("key",   "patient_id"),
                            new XAttribute("value", patientId)),
                        new XElement("parameter",
                            new XAttribute("key",   "patient_name"),
                            new XAttribute("value", patientName))),
                    new XElement("parameters",
                        new XAttribute("group", "study_information"),
                        new XElement("parameter",
                            new XAttribute("key",   "study_instance_uid"),
                            new XAttribute("value", studyInstanceUid)))));

            return doc.Declaration + Environment.NewLine + doc.ToString();
        }

        /// <summary>
        /// Resolves the launcher path first, so a missing install throws FileNotFoundException
        /// before a running instance is closed. Closing the old instance before the launch is what
        /// lets the window search return the new process, because that search accepts any visible
        /// instance.
        /// </summary>
        public static Process LaunchWithXml(string xmlContent)
        {
            string exePath = GetExePath();
            CloseScanFlow();

            // A GUID in "N" format (32 hex digits, no hyphens) gives each launch its own request
            // file.
            string xmlFilePath = Path.Combine(Path.GetTempPath(), $"scanflow_{Guid.NewGuid():N}.xml");
            try
            {
                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(xmlFilePath, xmlContent, new UTF8Encoding(false));

                var psi = new ProcessStartInfo(exePath, $"-i \"{xmlFilePath}\"")
                {
                    UseShellExecute = false
                };

                Program.Logger.LogInfo($"DexisIsScanFlow: launching {exePath} -i \"{xmlFilePath}\"");
                // The launcher is a different executable from the windowed application. Its
                // Process is disposed straight away. The returned Process comes from the window
                // search and is null if no window appears within 15 seconds.
                Process launchedProcess = Process.Start(psi);
                if (launchedProcess == null)
                {
                    throw new Exception("DexisIsScanFlow: Process.Start returned null for scanflow_cmdline.exe.");
                }

                launchedProcess.Dispose();

                return WaitForScanFlowWindow();
            }
            finally
            {
                // The request file is deleted only after the window wait and the foreground settle
                // return, so it stays on disk up to about 20 seconds for the launcher to read. It
                // is also removed when any earlier step throws.
                TryDeleteFile(xmlFilePath);
            }
        }

        /// <summary>
        /// First requests a normal close through the main window and allows 5000 ms to exit, then
        /// kills the process. Failures are logged and not rethrown. Only an instance with a visible
        /// main window is found, so a windowless instance is left running.
        /// </summary>
        public static void CloseScanFlow()
        {
            if (!TryFindRunningScanFlowProcess(out Process scanFlowProcess))
            {
                Program.Logger.LogInfo("DexisIsScanFlow: CloseScanFlow found no running ScanFlow process.");
                return;
            }

            Program.Logger.LogInfo($"DexisIsScanFlow: closing running ScanFlow process (PID {scanFlowProcess.Id}).");

            try
            {
                scanFlowProcess.CloseMainWindow();
                if (!scanFlowProcess.WaitForExit(5000))
                {
                    Program.Logger.LogWarning("DexisIsScanFlow: ScanFlow did not exit gracefully. Killing process.");
                    scanFlowProcess.Kill();
                }

                Program.Logger.LogInfo("DexisIsScanFlow: ScanFlow process closed.");
            }
            catch (Exception ex)
            {
                Program.Logger.LogWarning($"DexisIsScanFlow: error closing ScanFlow process: {ex.Message}");
            }
            finally
            {
                scanFlowProcess.Dispose();
            }
        }

        private static Process WaitForScanFlowWindow()
        {
            // Checks every 250 ms for up to 15000 ms, which is at most 60 checks. The first check
            // runs immediately because the sleep follows it.
            const int pollIntervalMs = 250;
            const int timeoutMs      = 15000;

            Program.Logger.LogInfo("DexisIsScanFlow: waiting for ScanFlow window to appear.");

            for (int elapsed = 0; elapsed < timeoutMs; elapsed += pollIntervalMs)
            {
                if (TryFindRunningScanFlowProcess(out Process scanFlowProcess))
                {
                    // The handle is taken again here rather than reused from the search; it can be
                    // zero if the window closed between the two calls.
                    bool visible = TryGetVisibleMainWindowHandle(scanFlowProcess, out IntPtr initialHandle);
                    Program.Logger.LogInfo($"DexisIsScanFlow: found ScanFlow process (PID {scanFlowProcess.Id}). Window handle: {initialHandle} Visible: {visible}");

                    // Grants the found process permission to set the foreground window, then
                    // brings its current main window forward.
                    Win32.User32.AllowSetForegroundWindow(scanFlowProcess.Id);
                    Win32.User32.SetForegroundWindowEx(initialHandle);
                    // Blocks another 5000 ms even after the window is found, so the caller gets
                    // the process only after the settle period. The caller owns the returned
                    // Process and must dispose it.
                    KeepScanFlowInForeground(scanFlowProcess, initialHandle, 5000);
                    return scanFlowProcess;
                }

                System.Threading.Thread.Sleep(pollIntervalMs);
            }

            Program.Logger.LogWarning("DexisIsScanFlow: timed out waiting for the ScanFlow window to appear.");
            return null;
        }

        // For a few seconds, brings ScanFlow's main window to the foreground again
        // whenever its visible main window handle changes.
        private static void KeepScanFlowInForeground(Process scanFlowProcess, IntPtr initialWindowHandle, int settleMs)
        {
            // With settleMs 5000 and a 250 ms interval, the loop runs 20 times and sleeps before
            // each check. Invisible or zero handles are skipped without updating lastSeenHandle,
            // and only a new visible handle triggers another foreground call.
            IntPtr lastSeenHandle = initialWindowHandle;
            const int intervalMs  = 250;

            for (int elapsed = 0; elapsed < settleMs; elapsed += intervalMs)
            {
                System.Threading.Thread.Sleep(intervalMs);
                if (!TryGetVisibleMainWindowHandle(scanFlowProcess, out IntPtr currentHandle)) continue;
                if (currentHandle == IntPtr.Zero)                                               continue;
                if (currentHandle == lastSeenHandle)                                            continue;

                Win32.User32.SetForegroundWindowEx(currentHandle);
                lastSeenHandle = currentHandle;
            }
        }

        /// <summary>
        /// Matches on the executable's file name taken from its full image path, compared
        /// case-insensitively, and requires a visible main window. The first match in enumeration
        /// order wins. Errors while inspecting a process, for example one that has exited, are
        /// logged and that process is skipped.
        /// </summary>
        private static bool TryFindRunningScanFlowProcess(out Process scanFlowProcess)
        {
            scanFlowProcess = null;

            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    string processImagePath = Win32.Kernel32.GetProcessImagePath(process.Id);
                    if (string.IsNullOrEmpty(processImagePath))                            continue;
                    if (!string.Equals(Path.GetFileName(processImagePath), "scanflow.exe", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!TryGetVisibleMainWindowHandle(process, out _))                    continue;

                    scanFlowProcess = process;
                    return true;
                }
                catch (Exception ex)
                {
                    Program.Logger.LogWarning($"DexisIsScanFlow: error inspecting process (PID {process.Id}): {ex.Message}");
                }
                finally
                {
                    // scanFlowProcess stays null until a match, so every process that was looked
                    // at and rejected is disposed. The matched one is handed to the caller
                    // undisposed.
                    if (scanFlowProcess == null)
                    {
                        process.Dispose();
                    }
                }
            }

            return false;
        }

        private static bool TryGetVisibleMainWindowHandle(Process process, out IntPtr windowHandle)
        {
            windowHandle = IntPtr.Zero;

            try
            {
                // Process caches MainWindowHandle. Without Refresh, the polling loops would keep
                // seeing the value from their first read.
                process.Refresh();
                windowHandle = process.MainWindowHandle;
                return windowHandle != IntPtr.Zero && Win32.User32.IsWindowVisible(windowHandle);
            }
            catch (Exception)
            {
                // Any failure, such as a process that exited, counts as "no visible window" rather
                // than an error.
                return false;
            }
        }

        /// <summary>
        /// Array order sets search order: STL zips are tried before PLY zips.
        /// </summary>
        private static readonly string[] ExportZipSuffixes = { "_stl.zip", "_ply.zip" };

        /// <summary>
        /// Without a target directory, it searches the "DEXIS IS ScanFlow\Standalone" folder under
        /// the user profile. A missing base directory or no match returns null. Matching folders
        /// take precedence over zips, and a candidate must be created strictly later than
        /// createdAfterUtc.
        /// </summary>
        public static string FindExportFolder(
            string targetDirectory,
            DateTime scanDate,
            string firstName,
            string lastName,
            DateTime createdAfterUtc)
        {
            string baseDir = string.IsNullOrWhiteSpace(targetDirectory)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "DEXIS IS ScanFlow", "Standalone")
                : targetDirectory;

            if (!Directory.Exists(baseDir)) return null;

            string dateStr     = scanDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            string nameComponent = $" - {firstName} {lastName}";

            // A folder matches when its name starts with "{yyyyMMdd} - " and ends with " -
            // {firstName} {lastName}", compared case-insensitively. The first match in the order
            // returned by the directory listing is used.
            foreach (string dir in Directory.GetDirectories(baseDir, $"{dateStr} - *"))
            {
                if (!Path.GetFileName(dir).EndsWith(nameComponent, StringComparison.OrdinalIgnoreCase)) continue;
                if (Directory.GetCreationTimeUtc(dir) <= createdAfterUtc)                               continue;
                return dir;
            }

            // Fall back to flat zip export: yyyymmdd - {name}_{guid}_stl.zip / _ply.zip
            foreach (string suffix in ExportZipSuffixes)
            {
                foreach (string zipPath in Directory.GetFiles(baseDir, $"{dateStr} - *{suffix}"))
                {
                    string fileName   = Path.GetFileName(zipPath);
                    // The zip's name minus its suffix must itself end with " - {firstName}
                    // {lastName}". That same name is the subfolder TryResolveExtractedMeshFolder
                    // looks for first.
                    string folderName = fileName.Substring(0, fileName.Length - suffix.Length);
                    if (!folderName.EndsWith(nameComponent, StringComparison.OrdinalIgnoreCase)) continue;
                    if (File.GetCreationTimeUtc(zipPath) <= createdAfterUtc)                     continue;

                    // A zip that is locked, fails to extract or holds no mesh files yields false,
                    // and the search moves on to the next candidate. A locked zip can match again
                    // on a later call.
                    if (TryExtractExportZip(zipPath, folderName, out string resolvedFromZip))
                    {
                        return resolvedFromZip;
                    }
                }
            }

            return null;
        }

        private static bool TryExtractExportZip(string zipPath, string folderName, out string resolvedFolder)
        {
            resolvedFolder = null;

            // The extraction folder is keyed by the zip name without ".zip", so repeated calls for
            // the same zip reuse an earlier extraction.
            string extractRoot = Path.Combine(
                Path.GetTempPath(),
                "Acquisition Agent",
                "DexisISScanFlow",
                "Export",
                Path.GetFileNameWithoutExtension(zipPath));

            try
            {
                // When Utility.IsFileLocked reports the zip as locked, it returns false without
                // extracting, leaving the caller to try again.
                if (Agent.Common.Utility.IsFileLocked(zipPath))
                {
                    Program.Logger.LogInfo($"DexisIsScanFlow: export zip {zipPath} is still being written. Waiting.");
                    return false;
                }

                if (Directory.Exists(extractRoot))
                {
                    if (TryResolveExtractedMeshFolder(extractRoot, folderName, out resolvedFolder))
                    {
                        return true;
                    }

                    // An earlier extraction with no mesh files is removed first, because
                    // ExtractToDirectory without overwrite throws when a target file already
                    // exists.
                    TryDeleteDirectory(extractRoot);
                }

                Program.Logger.LogInfo($"DexisIsScanFlow: extracting export zip {zipPath} to {extractRoot}.");
                ZipFile.ExtractToDirectory(zipPath, extractRoot);

                if (TryResolveExtractedMeshFolder(extractRoot, folderName, out resolvedFolder))
                {
                    return true;
                }

                TryDeleteDirectory(extractRoot);
                resolvedFolder = null;
                return false;
            }
            catch (Exception ex)
            {
                Program.Logger.LogWarning($"DexisIsScanFlow: error extracting export zip {zipPath}: {ex.Message}");
                // Partial output from a failed extraction is removed so the next attempt starts
                // from an empty folder.
                TryDeleteDirectory(extractRoot);
                resolvedFolder = null;
                return false;
            }
        }

        /// <summary>
        /// Looks first for a subfolder named after the zip, then falls back to the extraction root
        /// itself. It checks only the top level of each, not deeper folders.
        /// </summary>
        private static bool TryResolveExtractedMeshFolder(string extractRoot, string folderName, out string resolvedFolder)
        {
            resolvedFolder = null;

            string expectedFolder = Path.Combine(extractRoot, folderName);
            if (Directory.Exists(expectedFolder) && HasMeshFiles(expectedFolder))
            {
                resolvedFolder = expectedFolder;
                return true;
            }

            if (HasMeshFiles(extractRoot))
            {
                resolvedFolder = extractRoot;
                return true;
            }

            return false;
        }

        private static bool HasMeshFiles(string folderPath)
        {
            // Compares the extension case-insensitively. Only files directly in the folder are
            // checked.
            return Directory.GetFiles(folderPath, "*.*").Any(f =>
                f.EndsWith(".stl", StringComparison.OrdinalIgnoreCase) ||
                f.EndsWith(".ply", StringComparison.OrdinalIgnoreCase));
        }

        private static void TryDeleteFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception ex)
            {
                Program.Logger.LogWarning($"DexisIsScanFlow: could not delete temp file {filePath}: {ex.Message}");
            }
        }

        private static void TryDeleteDirectory(string directoryPath)
        {
            try
            {
                if (Directory.Exists(directoryPath))
                {
                    Directory.Delete(directoryPath, true);
                }
            }
            catch (Exception ex)
            {
                Program.Logger.LogWarning($"DexisIsScanFlow: could not delete directory {directoryPath}: {ex.Message}");
            }
        }

        private static string GetExePath()
        {
            string appDataPath = GetApplicationDataPath();
            if (!string.IsNullOrWhiteSpace(appDataPath))
            {
                // The launcher path is fixed relative to the registry value, in its normal_bin
                // subfolder.
                string exePath = Path.Combine(appDataPath, "normal_bin\\scanflow_cmdline.exe");
                if (File.Exists(exePath)) return exePath;
            }

            // Thrown both when the registry value is missing and when it points to a folder
            // without the launcher. The message names the registry key in either case.
            throw new FileNotFoundException($"scanflow_cmdline.exe not found. Registry key HKLM\\SOFTWARE\\DEXIS IS\\ScanFlow\\ApplicationDataPath is missing or invalid.");
        }

        private static string GetApplicationDataPath()
        {
            // The 64-bit registry view is checked before the 32-bit one, and the first non-blank
            // string value wins. A value stored under a non-string type is treated as missing.
            RegistryView[] registryViews = { RegistryView.Registry64, RegistryView.Registry32 };
            foreach (RegistryView view in registryViews)
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\DEXIS IS\ScanFlow"))
                {
                    if (key == null) continue;

                    string value = key.GetValue("ApplicationDataPath") as string;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }

            return null;
        }

        // offline.json carries the office-wide ToothNotation setting; ScanFlow reads
        // "dental_notation_system" from the scanflow XML, so it is set from there.
        private static string GetDentalNotationSystem()
        {
            // Only a ToothNotation equal to "FDI" (any case) gives FDI. A missing file, unreadable
            // JSON, a null result or any other value falls through to "Universal". Read and parse
            // errors are logged, never thrown.
            try
            {
                string offlineInfoPath = Path.Combine(AgentSettings.GetOfflineLayout().ContentRoot, "offline.json");
                if (File.Exists(offlineInfoPath))
                {
                    string json = File.ReadAllText(offlineInfoPath, Encoding.UTF8);
                    OfflineInfo info = JsonConvert.DeserializeObject<OfflineInfo>(json);
                    if (string.Equals(info?.ToothNotation, "FDI", StringComparison.OrdinalIgnoreCase))
                    {
                        return "FDI";
                    }
                }
            }
            catch (Exception ex)
            {
                Program.Logger.LogWarning($"DexisIsScanFlow: could not read tooth notation from offline.json: {ex.Message}");
            }

            return "Universal";
        }

        /// <summary>
        /// Maps a file name to a region by prefix, case-insensitively, and returns null when no
        /// prefix matches. A null fileName throws.
        /// </summary>
        public static string GetTemplateRegion(string fileName)
        {
            if (fileName.StartsWith("Maxillary",   StringComparison.OrdinalIgnoreCase)) return "Upper";
            if (fileName.StartsWith("Mandibular",  StringComparison.OrdinalIgnoreCase)) return "Lower";
            if (fileName.StartsWith("Normal Bite", StringComparison.OrdinalIgnoreCase)) return "Bite";
            return null;
        }

        /// <summary>
        /// Matches "Pre Scan" anywhere in the name, ignoring case.
        /// </summary>
        public static bool IsPreScanFile(string fileName)
        {
            return fileName.IndexOf("Pre Scan", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Exact, case-insensitive matches only. Null, empty or unrecognised values all map to "U".
        /// </summary>
        private static string MapGender(string gender)
        {
            if (string.Equals(gender, "Male",   StringComparison.OrdinalIgnoreCase)) return "M";
            if (string.Equals(gender, "Female", StringComparison.OrdinalIgnoreCase)) return "F";
            if (string.Equals(gender, "Other",  StringComparison.OrdinalIgnoreCase)) return "O";
            return "U";
        }

        // birth_date is written as an ISO-8601 date (YYYY-MM-DD) from the epoch-ms DOB,
        // independent of the OS locale.
        private static string FormatDobIso(long? epochMs)
        {
            // An empty result is the signal BuildScanXml uses to leave out birth_date.
            if (!epochMs.HasValue) return string.Empty;

            DateTime dt = epochMs.Value.ToDateTimeFromEpochMilliseconds();
            return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
