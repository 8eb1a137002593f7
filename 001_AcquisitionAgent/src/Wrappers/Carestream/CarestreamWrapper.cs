using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using GalneZo.Common;
using Microsoft.Win32;

namespace Acquisition_Agent.Wrappers.Carestream
{
    /// <summary>
    /// Bridge to CS Imaging (CSImaging.exe in the folder its registry key names). Patients live in
    /// folders under AgentSettings.CarestreamPatientsPath; their image files are read with the
    /// RAImage library.
    /// </summary>
    public static class CarestreamWrapper
    {
        private const string RaLibrary = "RAImage.dll";

        private static string _executable;

        private static Process _process;

        public enum E_IMAGE_TYPE
        {
            IMAGE_FMS = 1
        }

        public enum E_SUBFILETYPE
        {
            SUBFILE_FULL = 0
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ImageInfo
        {
            public E_IMAGE_TYPE eImageType;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string wcTeethNumber;
        }

        /// <summary>
        /// Reads the image's information; false when the file is not an image the library knows.
        /// </summary>
        [DllImport(RaLibrary, CharSet = CharSet.Unicode)]
        public static extern bool RALoadImage(string fileName, ref ImageInfo imageInfo);

        /// <summary>
        /// Returns the image as a packed DIB in global memory.
        /// </summary>
        [DllImport(RaLibrary, CharSet = CharSet.Unicode)]
        public static extern IntPtr RAConvertToHGlobal(string fileName, E_SUBFILETYPE subFileType);

        /// <summary>
        /// Finds CS Imaging; false when it is not installed.
        /// </summary>
        public static bool Initialize()
        {
            var installPath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Carestream\CS Imaging", "InstallPath", null);
            _executable = installPath == null ? null : Path.Combine(installPath, "CSImaging.exe");
            return _executable != null && File.Exists(_executable);
        }

        /// <summary>
        /// Closes the CS Imaging the agent started, so the next start opens the new patient.
        /// </summary>
        public static void Stop()
        {
            if (_process == null || _process.HasExited)
                return;

            if (!_process.CloseMainWindow() || !_process.WaitForExit(5000))
                _process.Kill();
        }

        public static string GetPatientDirectory(string patientId, string lastName)
        {
            return Path.Combine(AgentSettings.CarestreamPatientsPath, string.Concat((lastName + "_" + patientId).Split(Path.GetInvalidFileNameChars())));
        }

        public static void StartAndSendPatient(string patientId, string firstName, string lastName, long? dateOfBirth, string gender)
        {
            var birthDate = dateOfBirth.HasValue ? dateOfBirth.Value.ToDateTimeFromEpochMilliseconds().ToString("yyyyMMdd") : string.Empty;

            Program.Logger.LogDebug($"Starting CS Imaging for patient {patientId}.");
            _process = Start($"-P\"{GetPatientDirectory(patientId, lastName)}\" -I\"{patientId}\" -N\"{lastName}\" -F\"{firstName}\" -B{birthDate} -S{(gender == "Female" ? "F" : "M")}");
        }

        /// <summary>
        /// Hands the acquisition category to the running CS Imaging.
        /// </summary>
        public static void Acquire(string category)
        {
            Start("-A" + category);
        }

        public static void OpenFile(string fileName)
        {
            Start($"-O\"{fileName}\"");
        }

        public static bool GetRunningState()
        {
            return _process != null && !_process.HasExited;
        }

        private static Process Start(string arguments)
        {
            return Process.Start(new ProcessStartInfo(_executable, arguments) { UseShellExecute = false });
        }

        /// <summary>
        /// Tooth numbers as listed in the image information, e.g. "11,12 13" gives 11, 12, 13.
        /// </summary>
        public static int[] TeethNumberToArray(string teethNumber)
        {
            return Regex.Matches(teethNumber, @"\d+").Cast<Match>().Select(match => int.Parse(match.Value)).ToArray();
        }
    }
}
