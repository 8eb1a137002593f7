// Stand-in for the DirectShow video capture graph the agent builds for intraoral cameras: the
// capture device list and the filter, capture pin and crossbar property pages (the camera has
// nothing to tune, so each page closes at once). It behaves like one connected camera named in
// CAMERA_NAME (default "USB Intraoral Camera"); CAMERA_DEVICES=0 lists no capture device.
using System;
using System.Linq;
using Acquisition_Agent.StandIns;

namespace Acquisition_Agent.DirectShow
{
    public class VideoCaptureControl
    {
        private string _device;

        public static string CameraName => Environment.GetEnvironmentVariable("CAMERA_NAME") ?? "USB Intraoral Camera";

        public bool AddToROT { get; set; }

        public static string[] GetCaptureDeviceNames() => Enumerable.Repeat(CameraName, Math.Min(1, StandIn.Devices("CAMERA"))).ToArray();

        public void InitializeCaptureFilters(string device)
        {
            if (!GetCaptureDeviceNames().Contains(device)) throw new Exception($"Capture device not found: {device}");
            _device = device;
        }

        public void ShowVideoCaptureFilterPropertyPages(IntPtr owner, string caption) => Show(caption, "capture filter");

        public void ShowCapturePinPropertyPages(IntPtr owner, string caption) => Show(caption, "capture pin");

        public void ShowCrossbarPropertyPages(IntPtr owner, string caption) => Show(caption, "crossbar");

        private void Show(string caption, string page)
        {
            if (_device == null) throw new InvalidOperationException("The capture filters are not initialized.");
            Program.Logger.LogInfo($"{caption}: {_device} {page} properties shown.");
        }

        public void FreeCaptureFilters() => _device = null;
    }
}
