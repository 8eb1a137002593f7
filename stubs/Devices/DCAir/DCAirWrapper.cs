// Stand-in for the CEFLA DC-Air (Athlos) wireless sensor library and its wrapper. It behaves like
// one working, undocked sensor: ready half a second after OpenDevice, exposed two seconds later,
// then a small preview followed by the full 8-bit 1000 x 1400 gradient image. DCAIR_DEVICES=0
// leaves the device without a sensor, so it never becomes ready.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Acquisition_Agent.StandIns;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

namespace Acquisition_Agent.Wrappers.DCAir
{
    public static class DCAirWrapper
    {
        public enum athlos_DeviceState { ATHLOS_DEV_NO_SENSOR, ATHLOS_DEV_SENSOR_DOCKED, ATHLOS_DEV_SENSOR_READY }

        public struct athlos_DeviceStatus
        {
            public athlos_DeviceState state;
            public int last_image_id;
            public IntPtr sensor_serial_number;
        }

        private static readonly IntPtr Serial = Marshal.StringToHGlobalAnsi("ATH-0001734");
        private static Stopwatch _opened;
        private static bool _previewSent;

        public static void InitializeLibrary() => _opened = null;

        public static void OpenDevice()
        {
            _opened = Stopwatch.StartNew();
            _previewSent = false;
        }

        public static athlos_DeviceStatus GetDeviceStatus()
        {
            var ms = _opened?.ElapsedMilliseconds ?? 0;
            var ready = _opened != null && StandIn.Devices("DCAIR") > 0 && ms > 500;
            return new athlos_DeviceStatus
            {
                state = ready ? athlos_DeviceState.ATHLOS_DEV_SENSOR_READY : athlos_DeviceState.ATHLOS_DEV_NO_SENSOR,
                last_image_id = ready && ms > 2500 ? 1 : -1,
                sensor_serial_number = Serial
            };
        }

        /// <summary>A docked sensor would hand over its last image; the stand-in holds none.</summary>
        public static bool DownloadImage() => false;

        public static Image GetImage(bool preview, out bool isPreview)
        {
            isPreview = preview && !_previewSent;
            if (GetDeviceStatus().last_image_id == -1) return null;
            if (!isPreview) return StandIn.Image8(1000, 1400);
            _previewSent = true;
            var image = StandIn.Image8(1000, 1400);
            image.Mutate(x => x.Resize(250, 350));
            return image;
        }

        public static void CloseDeviceAndFreeLibrary() => _opened = null;
    }
}
