// Stand-in for the Progeny (Midmark) ClearVision sensor SDK and its wrapper. It behaves like one
// working sensor: after SelectDevice it is detecting the sensor, once capture is sent it is ready
// for exposure for a second, then exposed, processing, and the 8-bit 1000 x 1400 gradient image is
// ready. PROGENY_DEVICES=0 makes SelectDevice report NO_DEVICES_ARE_PRESENT.
using System.Diagnostics;
using Acquisition_Agent.StandIns;
using Progeny.SDK;
using Progeny.SDK.Filters;
using SixLabors.ImageSharp;

namespace Progeny.SDK
{
    public enum ProgenyLibraryErrorCode { SUCCESS, NO_DEVICES_ARE_PRESENT, COMMUNICATION_ERROR, DEVICE_NOT_SELECTED }
}

namespace Progeny.SDK.Filters
{
    public enum DeviceStatusType
    {
        DETECTING_SENSOR, READY_FOR_EXPOSURE, XRAY_DETECTED, ACQUIRING, READING_SENSOR, PROCESSING_IMAGE,
        LICENSE_MISSING_OR_BAD, CORRECTION_FILES_MISSING
    }
}

namespace Acquisition_Agent.Wrappers.Progeny
{
    public class ClearVisionWrapper
    {
        private bool _selected;
        private Stopwatch _capture;

        public string SerialNumber => "CV2-118620";

        public bool IsImageReady => _capture?.ElapsedMilliseconds > 3000;

        public Image Image => IsImageReady ? StandIn.Image8(1000, 1400) : null;

        public ProgenyLibraryErrorCode SelectDevice()
        {
            _selected = StandIn.Devices("PROGENY") > 0;
            return _selected ? ProgenyLibraryErrorCode.SUCCESS : ProgenyLibraryErrorCode.NO_DEVICES_ARE_PRESENT;
        }

        public DeviceStatusType GetStatus()
        {
            var ms = _capture?.ElapsedMilliseconds ?? -1;
            return ms < 0 ? DeviceStatusType.DETECTING_SENSOR
                : ms < 1000 ? DeviceStatusType.READY_FOR_EXPOSURE
                : ms < 2000 ? DeviceStatusType.XRAY_DETECTED
                : DeviceStatusType.PROCESSING_IMAGE;
        }

        public ProgenyLibraryErrorCode SendCapture()
        {
            if (!_selected) return ProgenyLibraryErrorCode.DEVICE_NOT_SELECTED;
            _capture = Stopwatch.StartNew();
            return ProgenyLibraryErrorCode.SUCCESS;
        }

        public ProgenyLibraryErrorCode SendCancelCapture()
        {
            _capture = null;
            return ProgenyLibraryErrorCode.SUCCESS;
        }

        public void CurrentDeviceClose() => _selected = false;
    }
}
