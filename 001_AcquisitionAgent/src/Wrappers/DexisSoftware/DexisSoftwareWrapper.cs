using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using GalneZo.Common;

namespace Acquisition_Agent.Wrappers.DexisSoftware
{
    /// <summary>
    /// Opens DEXIS (Dexis.exe in AgentSettings.DexisApplicationPath) on a patient through a
    /// patient info file passed as "@file".
    /// </summary>
    public static class DexisSoftwareWrapper
    {
        private static string DexisExecutable => Path.Combine(AgentSettings.DexisApplicationPath, "Dexis.exe");

        /// <summary>
        /// DEXIS 9 is told apart from later versions by the file version of its executable.
        /// </summary>
        public static bool IsDexisNine()
        {
            return File.Exists(DexisExecutable) && FileVersionInfo.GetVersionInfo(DexisExecutable).FileMajorPart == 9;
        }

        /// <summary>
        /// The id DEXIS files the patient under; it also names the patient's folder, so characters
        /// a file name cannot hold are dropped.
        /// </summary>
        public static string GetDexisPatientId(string patientId)
        {
            return string.Concat(patientId.Split(Path.GetInvalidFileNameChars()));
        }

        /// <summary>
        /// Starts DEXIS on the patient; the caller watches or closes the returned process.
        /// </summary>
        public static Process OpenDexis(string patientId, string lastName, string firstName, long? dateOfBirth, string gender, CancellationToken cancellationToken)
        {
            var infoFile = Path.Combine(Path.GetTempPath(), "AcquisitionAgentDexisPatient.txt");

            File.WriteAllLines(infoFile, new[]
            {
                "PN=" + GetDexisPatientId(patientId),
                "LN=" + lastName,
                "FN=" + firstName,
                "BD=" + (dateOfBirth.HasValue ? dateOfBirth.Value.ToDateTimeFromEpochMilliseconds().ToString("MM/dd/yyyy") : string.Empty),
                "SX=" + (gender == "Female" ? "F" : "M")
            });

            Program.Logger.LogDebug($"Opening DEXIS for patient {patientId}.");

            return Process.Start(new ProcessStartInfo(DexisExecutable, "\"@" + infoFile + "\"") { UseShellExecute = false });
        }

        /// <summary>
        /// The DEXIS tooth field is a bit mask: bit 0 is tooth 1 up to bit 31 for tooth 32.
        /// </summary>
        public static int[] GetToothNumbers(int toothMask)
        {
            var teeth = new List<int>();

            for (var bit = 0; bit < 32; bit++)
            {
                if ((toothMask & (1 << bit)) != 0)
                {
                    teeth.Add(bit + 1);
                }
            }

            return teeth.ToArray();
        }
    }
}
