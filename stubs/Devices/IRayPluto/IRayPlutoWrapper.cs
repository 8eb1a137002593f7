// Stand-in for the iRay Pluto intraoral sensor SDK and its wrapper. It behaves like one connected
// sensor: after Initialize it triggers within two seconds and the 8-bit 1000 x 1400 gradient image
// follows half a second later. IRAY_DEVICES=0 makes Initialize fail (returns 1).
using System;
using System.Threading;
using Acquisition_Agent.StandIns;
using SixLabors.ImageSharp;

namespace Acquisition_Agent.Wrappers.IRayPluto
{
    public class IRayPlutoWrapper : IDisposable
    {
        private Timer _timer;

        public bool Triggered { get; private set; }

        public Image AcquiredImage { get; private set; }

        public string ImageError { get; private set; }

        public string SerialNumber => "PLUTO0002X-1093";

        public double PixelSpacing => 20;

        public int Initialize()
        {
            if (StandIn.Devices("IRAY") == 0) return 1;
            _timer = new Timer(_ =>
            {
                if (Triggered) AcquiredImage = StandIn.Image8(1000, 1400);
                Triggered = true;
            }, null, 2000, 500);
            return 0;
        }

        public bool IsConnected() => _timer != null;

        public void Dispose()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
