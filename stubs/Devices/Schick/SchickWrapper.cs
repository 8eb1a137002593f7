// Stand-in for the Schick CDR acquisition ActiveX control and its wrapper. It behaves like one
// working sensor in auto-acquire mode: armed (status 7) for a second, triggered (10), then the
// image is ready (5); the image is an 8-bit 1000 x 1400 gradient with the chosen filter (see
// StandIn.Filtered). ShowPropertiesDialog shows a plain message. SCHICK_DEVICES=0 reports status 1
// (no sensor connected).
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Acquisition_Agent.StandIns;
using Agent.Common.Models;
using SixLabors.ImageSharp;

namespace Acquisition_Agent.Wrappers.Schick
{
    public class SchickWrapper
    {
        private bool _created;
        private Stopwatch _autoAcquire;

        /// <summary>The binning option is a choice of the vendor's settings; the stand-in has none.</summary>
        public static void CheckBinningOption()
        {
        }

        public void CreateAcquireCtrl() => _created = true;

        public void ShowPropertiesDialog()
        {
            if (!_created) throw new InvalidOperationException("The acquisition control is not created.");
            MessageBox.Show("Schick sensor properties: one sensor connected.", "Schick");
        }

        public void SetAutoAcquire(bool enabled) => _autoAcquire = enabled ? Stopwatch.StartNew() : null;

        public int GetImageStatus()
        {
            if (StandIn.Devices("SCHICK") == 0) return 1;
            var ms = _autoAcquire?.ElapsedMilliseconds ?? 0;
            return ms < 1000 ? 7 : ms < 2000 ? 10 : 5;
        }

        public void AcquireImage() => _autoAcquire = null;

        public DeviceAttributes GetDeviceAttributes() => new DeviceAttributes { SerialNumber = "CDR33-70912", PixelSpacing = 19.5 };

        public Image GetImage(string filter) => StandIn.Filtered(StandIn.Image8(1000, 1400), filter);
    }
}
