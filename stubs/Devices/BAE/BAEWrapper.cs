// Stand-in for the BAE sensor library (CARINA, Clio Prime, GEM and Duo sensors) and its wrapper.
// It behaves like one working sensor of the named model: armed it is ready at once, detects an
// exposure after two seconds and has its 8-bit 1000 x 1400 gradient image half a second later.
// BAE_DEVICES=0 enumerates no device, 2 several.
using System.Diagnostics;
using System.Linq;
using Acquisition_Agent.StandIns;
using SixLabors.ImageSharp;

namespace Acquisition_Agent.Wrappers.BAE
{
    public class BAEWrapper
    {
        private string _model;
        private Stopwatch _armed;

        public string[] DeviceList { get; private set; } = new string[0];

        public bool XrayReady => _armed != null;

        public bool XrayDetected => _armed?.ElapsedMilliseconds > 2000;

        public bool ImageReady => _armed?.ElapsedMilliseconds > 2500;

        public bool CorrectionFilesError => false;

        public bool HardwareError => false;

        public void Initialize(string model) => _model = model;

        public void EnumerateDevices() =>
            DeviceList = Enumerable.Range(1, StandIn.Devices("BAE")).Select(i => $"{_model}-{i}").ToArray();

        public void ArmDevices(string model) => _armed = Stopwatch.StartNew();

        public void DisarmDevices() => _armed = null;

        public Image TransferImage() => StandIn.Image8(1000, 1400);

        public string GetSerialNumber() => DeviceList.FirstOrDefault() + "-0815";

        public double GetPixelSpacing() => 20;

        public void Free() => DeviceList = new string[0];
    }
}
