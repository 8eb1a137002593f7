// Stand-in for the Fusion sensor library (DEXIS / Gendex GXS-700 sensors) and its wrapper. It
// behaves like one working sensor: armed it is ready at once, an exposure is detected after two
// seconds and the image is ready half a second later, an 8-bit 1300 x 1706 gradient. Calls
// return 0 for success and a negative code for failure. FUSION_DEVICES=0 enumerates no sensor,
// FUSION_DEVICES=2 several.
using System;
using System.Diagnostics;
using Acquisition_Agent.StandIns;

namespace Acquisition_Agent.Wrappers.Fusion
{
    public static class FusionLib
    {
        public static void CheckFusionReturn(string function, int result)
        {
            if (result != 0)
                throw new Exception($"{function} returned {result}.");
        }
    }

    public class FusionWrapper
    {
        public class SensorIdentity
        {
            public string SerialNumber;
        }

        public class SensorInfo
        {
            public SensorIdentity Sensor;
            public int BinningMode;
            public double PixelSpacingX;
        }

        private bool _initialized;
        private Stopwatch _armed;

        public int SensorCount { get; private set; }

        public byte[] Image { get; private set; }

        public uint Width { get; private set; }

        public uint Height { get; private set; }

        public SensorInfo FusionSensorInfo { get; private set; }

        public bool XrayReady => _armed != null;

        public bool XrayDetected => _armed?.ElapsedMilliseconds > 2000;

        public bool ImageReady => _armed?.ElapsedMilliseconds > 2500;

        public bool HardwareError => false;

        public int Initialize()
        {
            _initialized = true;
            return 0;
        }

        public int Enumerate()
        {
            if (!_initialized) return -1;
            SensorCount = StandIn.Devices("FUSION");
            return 0;
        }

        public int Arm()
        {
            if (SensorCount != 1) return -2;
            _armed = Stopwatch.StartNew();
            return 0;
        }

        public int Disarm()
        {
            _armed = null;
            return 0;
        }

        public int GetImageSize()
        {
            if (!ImageReady) return -3;
            Width = 1300;
            Height = 1706;
            return 0;
        }

        public int GetImage()
        {
            if (Width == 0) return -3;
            Image = StandIn.Gradient8((int)Width, (int)Height);
            return 0;
        }

        public int GetSensorInfo()
        {
            FusionSensorInfo = new SensorInfo { Sensor = new SensorIdentity { SerialNumber = "FS2-20417" }, BinningMode = 0, PixelSpacingX = 19.5 };
            return 0;
        }

        public void Free() => _initialized = false;
    }
}
