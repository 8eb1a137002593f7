// Stand-in for the J. Morita Dixel driver ActiveX control (AxDIXELDLib.AxDixeld). It behaves like
// a working pan/ceph unit: once woken (Dormant(false)) it raises ImageExist two seconds later on
// the UI thread, StoreImage writes the 8-bit 2400 x 1200 gradient as a BMP, and DixelDialog does
// nothing visible. Calls return 0 (DxD_OK) on success. MORITA_DEVICES=0 makes OpenDriver return 1
// (DxD_Error).
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Acquisition_Agent.StandIns;
using SixLabors.ImageSharp;

namespace AxDIXELDLib
{
    public class _DDixeldEvents_ImageExistEvent
    {
        public string hostName;

        public _DDixeldEvents_ImageExistEvent(string hostName) => this.hostName = hostName;
    }

    public delegate void _DDixeldEvents_ImageExistEventHandler(object sender, _DDixeldEvents_ImageExistEvent e);

    public class AxDixeld : Control, ISupportInitialize
    {
        private Timer _exposure;
        private bool _open, _imageTaken;

        public event _DDixeldEvents_ImageExistEventHandler ImageExist;

        public AxHost.State OcxState { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public int OpenDriver(int mode, string workPath)
        {
            if (StandIn.Devices("MORITA") == 0) return 1;
            _open = true;
            return 0;
        }

        public int Dormant(bool dormant)
        {
            if (!_open) return 4;
            _exposure?.Dispose();
            if (dormant) return 0;
            _exposure = new Timer { Interval = 2000 };
            _exposure.Tick += (sender, e) =>
            {
                _exposure.Stop();
                _imageTaken = true;
                ImageExist?.Invoke(this, new _DDixeldEvents_ImageExistEvent(Environment.MachineName));
            };
            _exposure.Start();
            return 0;
        }

        public void DixelDialog()
        {
        }

        public int StoreImage(string path)
        {
            if (!_imageTaken) return 7;
            using (var image = StandIn.Image8(2400, 1200)) image.SaveAsBmp(path);
            return 0;
        }

        public int DiscardImage()
        {
            _imageTaken = false;
            return 0;
        }

        public int GetPixelSize() => 100;

        public int CloseDriver()
        {
            _exposure?.Dispose();
            _open = false;
            return 0;
        }
    }
}
