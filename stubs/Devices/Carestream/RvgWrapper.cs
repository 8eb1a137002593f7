// Stand-in for the Carestream RVG sensor / CS7600 plate scanner acquisition and processing tools
// and the wrapper that runs them. The tools are the stand-in program CarestreamRvg.exe beside the
// agent: acquiring, it "exposes" for two seconds, writes one DICOM image (I0001.dcm) into the
// session folder and exits 0; processing, it writes the processed 8-bit PNG.
// CARESTREAM_DEVICES=0 starts no tool (no device connected).
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Acquisition_Agent.StandIns;
using Agent.Common.Models;

namespace Acquisition_Agent.Wrappers.Carestream
{
    public static class RvgWrapper
    {
        private static readonly string SessionPath = Path.Combine(Path.GetTempPath(), "CarestreamRvg");
        private static Process _acquisition;

        private static string Tool => Path.Combine(Application.StartupPath, "CarestreamRvg.exe");

        public static void Initialize()
        {
            if (Directory.Exists(SessionPath)) Directory.Delete(SessionPath, true);
            Directory.CreateDirectory(SessionPath);
            _acquisition = null;
        }

        public static Process AcquireIO(AcquisitionParameters parameters) => Acquire("IO", parameters);

        public static Process AcquireCS7600(AcquisitionParameters parameters) => Acquire("CS7600", parameters);

        private static Process Acquire(string device, AcquisitionParameters parameters)
        {
            if (StandIn.Devices("CARESTREAM") == 0) return null;
            _acquisition = Process.Start(Tool, $"acquire {device} \"{SessionPath}\" \"{parameters.PreferredPatientId}\"");
            return _acquisition;
        }

        public static bool AcquireWasSuccessful() => _acquisition != null && _acquisition.HasExited && _acquisition.ExitCode == 0;

        public static string[] GetAcquiredImages() => Directory.GetFiles(SessionPath, "*.dcm");

        public static Process ProcessImage(string fileName, string settingsFile, string modelName, out string resultFile)
        {
            resultFile = Path.ChangeExtension(fileName, ".png");
            return Process.Start(Tool, $"process \"{fileName}\" \"{resultFile}\"");
        }
    }
}
