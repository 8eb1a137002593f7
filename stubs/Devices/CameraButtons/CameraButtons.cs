// Stand-ins for the hardware capture buttons of intraoral cameras: the DirectShow still pin of
// generic cameras (it works once FilterInstaller.exe -i has registered the still-pin filter) and
// the HID buttons of the DEXIS Dexcam 3, Sopro/Acteon and Digital Doc Iris cameras. Each behaves
// like a camera whose user presses button one three seconds after the interface is opened and
// button two three seconds after that. CAMERA_DEVICES=0 means no camera: no button is pressed.
using System;
using System.IO;
using System.Threading;
using Acquisition_Agent.StandIns;
using Agent.Common;

namespace Acquisition_Agent.CameraButtons
{
    public abstract class CameraButtonStandIn : ICameraButton
    {
        private Timer _presses;

        public event EventHandler ButtonOne;

        public event EventHandler ButtonTwo;

        protected virtual bool Available => StandIn.Devices("CAMERA") > 0;

        public void Initialize(string captureDevice)
        {
            if (!Available) return;
            var press = 0;
            _presses = new Timer(_ =>
            {
                var button = press++ == 0 ? ButtonOne : ButtonTwo;
                if (press == 2) Close();
                button?.Invoke(this, EventArgs.Empty);
            }, null, 3000, 3000);
        }

        public void Close() => _presses?.Dispose();
    }

    public class StillPin : CameraButtonStandIn
    {
        protected override bool Available => base.Available && File.Exists(Path.Combine(System.Windows.Forms.Application.StartupPath, "StillPinFilter.installed"));
    }

    public class Dexcam : CameraButtonStandIn
    {
    }

    public class Sopro : CameraButtonStandIn
    {
    }

    public class DigiDoc : CameraButtonStandIn
    {
    }
}
