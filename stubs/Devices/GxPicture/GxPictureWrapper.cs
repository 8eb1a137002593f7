// Stand-in for the KaVo/Gendex GxPicture acquisition COM library and its wrapper, covering its
// intraoral sensors, pan/ceph units and plate scanners. It behaves like one working device of the
// selected name: an image is ready two seconds after selection (or after StartAcquisition), an
// 8-bit gradient sized for the device, and a plate scan ends three seconds later.
// GXPICTURE_DEVICES=0 makes device selection fail (no device connected).
using System.Diagnostics;
using Acquisition_Agent.Models;
using Acquisition_Agent.StandIns;
using SixLabors.ImageSharp;

namespace Acquisition_Agent.Wrappers.GxPicture
{
    public class GxPictureWrapper
    {
        private string _device;
        private Stopwatch _started;
        private bool _taken;

        public void CreateGxPicture() => _device = null;

        public bool SelectGxPictureDevice(string name)
        {
            if (StandIn.Devices("GXPICTURE") == 0) return false;
            _device = name;
            if (name != "DenoptixQst") StartAcquisition();
            return true;
        }

        public void StartAcquisition()
        {
            _started = Stopwatch.StartNew();
            _taken = false;
        }

        public bool IsImageReady() => !_taken && _started?.ElapsedMilliseconds > 2000;

        public bool IsScanEnded() => _taken && _started?.ElapsedMilliseconds > 5000;

        public GendexDeviceAttributes GetDeviceAttributes() => new GendexDeviceAttributes { SerialNumber = "GX-" + _device, PixelSpacing = 20, Resolution = 20 };

        public Image GetImage()
        {
            _taken = true;
            return _device switch
            {
                "Orthoralix" or "Gxdp300" or "Gxdp700" or "GxPicture" => StandIn.Image8(2400, 1200),
                _ => StandIn.Image8(1000, 1400)
            };
        }

        public void Commit()
        {
        }

        public void FreeGxPicture() => _started = null;
    }
}
