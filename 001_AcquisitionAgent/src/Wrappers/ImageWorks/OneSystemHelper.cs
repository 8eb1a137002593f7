using System.Diagnostics;
using System.IO;
using Agent.Common.Models;
using GalneZo.Common;

namespace Acquisition_Agent.Wrappers.ImageWorks
{
    /// <summary>
    /// File exchange with OneSystem in the folder of AgentSettings.OneRunPath (its OneRun
    /// program): the agent writes Patient.ini, OneSystem writes Initialized and Acquired marker
    /// files and the volume to Dicom\&lt;patient id&gt;.
    /// </summary>
    public static class OneSystemHelper
    {
        private static string ExchangePath => Path.GetDirectoryName(AgentSettings.OneRunPath);

        private static string PatientFile => Path.Combine(ExchangePath, "Patient.ini");

        private static string DicomPath => Path.Combine(ExchangePath, "Dicom");

        public static void DeleteFiles()
        {
            File.Delete(PatientFile);
            File.Delete(Path.Combine(ExchangePath, "Initialized"));
            File.Delete(Path.Combine(ExchangePath, "Acquired"));

            if (Directory.Exists(DicomPath))
            {
                Directory.Delete(DicomPath, true);
            }
        }

        public static void WritePatientData(AcquisitionParameters parameters)
        {
            File.WriteAllLines(PatientFile, new[]
            {
                "[Patient]",
                "PatientID=" + parameters.PreferredPatientId,
                "LastName=" + parameters.LastName,
                "FirstName=" + parameters.FirstName,
                "BirthDate=" + (parameters.DateOfBirth.HasValue ? parameters.DateOfBirth.Value.ToDateTimeFromEpochMilliseconds().ToString("yyyyMMdd") : string.Empty),
                "Sex=" + (parameters.Gender == "Female" ? "F" : parameters.Gender == "Male" ? "M" : "O")
            });
        }

        public static void StartOneSystem()
        {
            Process.Start(new ProcessStartInfo(AgentSettings.OneRunPath, "\"" + PatientFile + "\"") { UseShellExecute = false });
        }

        public static bool IsInitialized()
        {
            return File.Exists(Path.Combine(ExchangePath, "Initialized"));
        }

        public static bool IsAcquired()
        {
            return File.Exists(Path.Combine(ExchangePath, "Acquired"));
        }

        public static string[] GetDicomPaths(string patientId)
        {
            var patientPath = Path.Combine(DicomPath, patientId);

            return Directory.Exists(patientPath) ? Directory.GetFiles(patientPath, "*.dcm", SearchOption.AllDirectories) : new string[0];
        }
    }
}
