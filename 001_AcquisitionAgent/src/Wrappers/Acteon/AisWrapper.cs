using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Acquisition_Agent.Wrappers.Acteon
{
    /// <summary>
    /// Bridge to Acteon AIS. Its registry key gives InstallPath (AIS.exe) and DataPath, where each
    /// patient has a folder holding one folder of DICOM files per 3D image, named by image id.
    /// </summary>
    public static class AisWrapper
    {
        private const string AisKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Acteon\AIS";

        private static string AisExecutable => Path.Combine((string)Registry.GetValue(AisKey, "InstallPath", null) ?? string.Empty, "AIS.exe");

        private static string DataPath => (string)Registry.GetValue(AisKey, "DataPath", null);

        /// <summary>
        /// The file version of AIS.exe, or null when AIS is not installed.
        /// </summary>
        public static Version CheckAisSoftwareVersion()
        {
            if (!File.Exists(AisExecutable))
            {
                return null;
            }

            var info = FileVersionInfo.GetVersionInfo(AisExecutable);
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }

        /// <summary>
        /// Starts AIS on the patient and returns the ids of the 3D images the patient had before.
        /// </summary>
        public static string[] StartAndSendPatient(string patientId, string lastName, string firstName)
        {
            var existingIds = GetThreeDeeVolumeImageIds(patientId).ToArray();

            Program.Logger.LogDebug($"Starting AIS for patient {patientId}.");
            Process.Start(new ProcessStartInfo(AisExecutable, $"-patientid \"{patientId}\" -lastname \"{lastName}\" -firstname \"{firstName}\"") { UseShellExecute = false });

            return existingIds;
        }

        public static IEnumerable<string> GetThreeDeeVolumeImageIds(string patientId)
        {
            var patientPath = Path.Combine(DataPath, patientId);

            if (!Directory.Exists(patientPath))
            {
                return new string[0];
            }

            return Directory.GetDirectories(patientPath)
                .Where(folder => Directory.GetFiles(folder, "*.dcm").Length > 0)
                .Select(Path.GetFileName);
        }

        public static string GetDicomFolder(string imageId)
        {
            return Directory.GetDirectories(DataPath, imageId, SearchOption.AllDirectories).First();
        }
    }
}
