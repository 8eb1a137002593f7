// Stand-in for the DirectShow legacy capture dialog (live video with a capture button) of generic
// capture devices. It behaves like the dialog open on one working camera where a frame is
// captured two seconds after opening and every two seconds after that: a colour 640 x 480 frame.
// The dialog stays open until FreeDialog. CAMERA_DEVICES=0 means no camera: the dialog closes at
// once without a frame.
using System.Diagnostics;
using Acquisition_Agent.StandIns;
using SixLabors.ImageSharp;

namespace Acquisition_Agent.DirectShow
{
    public static class LegacyCaptureWrapper
    {
        private static Stopwatch _lastCapture;

        public static void ShowDialog() => _lastCapture = StandIn.Devices("CAMERA") > 0 ? Stopwatch.StartNew() : null;

        public static bool IsDialogShown() => _lastCapture != null;

        public static bool IsImageAvailable() => _lastCapture?.ElapsedMilliseconds > 2000;

        public static Image GetImage()
        {
            _lastCapture?.Restart();
            return StandIn.ColorImage(640, 480);
        }

        public static void FreeDialog() => _lastCapture = null;
    }
}
