// Stand-in for the Handy intraoral sensor library and its wrapper. It behaves like one working
// sensor that triggers two seconds after InitializeSensor and delivers an 8-bit 1000 x 1400
// gradient image. HANDY_DEVICES=0 reports no sensor, 2 several.
using System.Diagnostics;
using Acquisition_Agent.StandIns;
using SixLabors.ImageSharp;

namespace Acquisition_Agent.Wrappers.Handy
{
    public static class HandyWrapper
    {
        private static Stopwatch _initialized;

        public static int GetDeviceCount() => StandIn.Devices("HANDY");

        public static void InitializeSensor() => _initialized = Stopwatch.StartNew();

        public static bool IsTriggered() => _initialized?.ElapsedMilliseconds > 2000;

        public static Image GetImage() => StandIn.Image8(1000, 1400);

        public static string GetSerialNumber() => "HDR-30571";

        public static void CloseSensor() => _initialized = null;
    }
}
