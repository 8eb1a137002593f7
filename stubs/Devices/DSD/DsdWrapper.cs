// Stand-in for the Instrumentarium/Soredex DSD scanner library (Digora Optime, Express, Origo
// plate scanners and the OP30 pan unit) and its wrapper. It behaves like one working scanner:
// calls return 1 for success, an image is ready two seconds after Initialize (and two seconds
// after each plate), an 8-bit gradient sized for the module. ShowConfiguration shows
// a plain message. DSD_DEVICES=0 makes OpenScanner fail (returns 0).
using System.Diagnostics;
using System.Windows.Forms;
using Acquisition_Agent.StandIns;
using Agent.Common.Models;
using SixLabors.ImageSharp;

namespace Acquisition_Agent.Wrappers.DSD
{
    public class DsdWrapper
    {
        public enum MODULE_ID { TWAIN_Dsd_Pano = 9 }

        private int _module = -1;
        private Stopwatch _next;

        public void CreateDsd() => _module = -1;

        public int OpenScanner(int module)
        {
            if (StandIn.Devices("DSD") == 0) return 0;
            _module = module;
            return 1;
        }

        public void ShowConfiguration() => MessageBox.Show($"DSD scanner module {_module}: ready.", "DSD");

        public int Initialize(int module)
        {
            if (module != _module) return 0;
            _next = Stopwatch.StartNew();
            return 1;
        }

        public bool IsImageReady() => _next?.ElapsedMilliseconds > 2000;

        public DeviceAttributes GetDeviceAttributes() => new DeviceAttributes { SerialNumber = $"DSD{_module}-2241", PixelSpacing = _module == (int)MODULE_ID.TWAIN_Dsd_Pano ? 100 : 30 };

        public Image GetImage()
        {
            var pano = _module == (int)MODULE_ID.TWAIN_Dsd_Pano;
            _next = pano ? null : Stopwatch.StartNew();
            return pano ? StandIn.Image8(2400, 1200) : StandIn.Image8(1000, 1400);
        }

        public void CloseScanner() => _next = null;

        public void FreeDsd() => _module = -1;
    }
}
