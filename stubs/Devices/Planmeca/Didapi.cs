// Stand-in for the Planmeca DIDAPI driver (intraoral ProSensor and ProMax pan/ceph sensors). It
// behaves like one working unit with three devices: index 0 the intraoral sensor, 1 the pan and
// 2 the ceph sensor. A grab turns ready and exposed a moment after init_grabbing and the image is
// a synthetic gradient. DIDAPI_DEVICES=0 reports no devices.
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Acquisition_Agent.StandIns;
using SixLabors.ImageSharp;

namespace Acquisition_Agent.Wrappers.Planmeca
{
    public static class Didapi
    {
        public enum retvals : short
        {
            DIDAPI_OK = 1,
            DIDAPI_DEVICES_FOUND = 1,
            DIDAPI_GRAB_SUCCESSFUL = 1,
            DIDAPI_DEVICES_NOT_FOUND = 2,
            DIDAPI_GET_DEVICE_STATUS_OK = 3,
            DIDAPI_NOT_INITIALIZED = 4,
            DIDAPI_TIME_OUT_ERROR = 5,
            DIDAPI_SENSOR_BEFORE_EXPOSURE = 7,
            DIDAPI_X_RAY_ACTIVE = 8,
            DIDAPI_ACQUISITION_ACTIVE = 10,
            DIDAPI_SENSOR_RESYNC = 21
        }

        public enum answ { NO = 0, YES = 1 }

        public enum img_source { NORMAL_IMAGE = 1 }

        public enum acquire { PREVIEW_IMAGE = 1 }

        public enum tiff { FORMAT_TIFF = 0x100 }

        public enum devices : short { INTRAORAL_SENSOR = 3, PROPAN_SENSOR = 4, PROCEPH_SENSOR = 5 }

        private static readonly short[] Types = { (short)devices.INTRAORAL_SENSOR, (short)devices.PROPAN_SENSOR, (short)devices.PROCEPH_SENSOR };
        private static bool _initialized;
        private static short _selected = -1;
        private static Stopwatch _grab;

        private static short Width => _selected switch { 0 => 1000, 1 => 2400, _ => 2000 };

        private static short Height => _selected switch { 0 => 1500, 1 => 1200, _ => 1700 };

        public static short DIDAPI_initialize(ref short softwareVersion)
        {
            softwareVersion = 510;
            _initialized = true;
            return (short)retvals.DIDAPI_OK;
        }

        public static short DIDAPI_inquire_devices(short index, IntPtr deviceData, ref short type, ref short p2, ref short p3, ref short p4, ref short p5)
        {
            if (!_initialized) return (short)retvals.DIDAPI_NOT_INITIALIZED;
            if (StandIn.Devices("DIDAPI") == 0 || index >= Types.Length) return (short)retvals.DIDAPI_DEVICES_NOT_FOUND;
            type = Types[index];
            p2 = p3 = p4 = p5 = 1;
            return (short)retvals.DIDAPI_DEVICES_FOUND;
        }

        public static short DIDAPI_select_device(short index)
        {
            _selected = index;
            return (short)retvals.DIDAPI_OK;
        }

        public static short DIDAPI_set_Dparam(int parameter, int value) => (short)retvals.DIDAPI_OK;

        public static short DIDAPI_patient_selected(int selected) => (short)retvals.DIDAPI_OK;

        public static short DIDAPI_init_grabbing(int mode)
        {
            if (_selected < 0) return (short)retvals.DIDAPI_NOT_INITIALIZED;
            _grab = Stopwatch.StartNew();
            return (short)retvals.DIDAPI_OK;
        }

        /// <summary>Before exposure for a second, then x-ray active, then the grab is done.</summary>
        public static short DIDAPI_get_device_status(ref short status)
        {
            if (_grab == null) return (short)retvals.DIDAPI_NOT_INITIALIZED;
            var ms = _grab.ElapsedMilliseconds;
            status = (short)(ms < 1000 ? retvals.DIDAPI_SENSOR_BEFORE_EXPOSURE : ms < 2000 ? retvals.DIDAPI_X_RAY_ACTIVE : retvals.DIDAPI_GRAB_SUCCESSFUL);
            return status;
        }

        public static short DIDAPI_finish_grabbing() => (short)retvals.DIDAPI_GRAB_SUCCESSFUL;

        /// <summary>
        /// The intraoral sensor reports width, height, 8-bit width and height, pixel size (um) and
        /// storage format; the pan/ceph sensors report origin x/y (mm), pixel spacing (um), height,
        /// width and depth.
        /// </summary>
        public static short DIDAPI_inquire_image(int image, int patient, int source, ref short p1, ref short p2, ref short p3, ref short p4, ref short p5, ref short p6)
        {
            if (_selected < 0) return (short)retvals.DIDAPI_NOT_INITIALIZED;
            if (_selected == 0) { p1 = Width; p2 = Height; p3 = Width; p4 = Height; p5 = 20; p6 = 8; }
            else { p1 = 0; p2 = 0; p3 = 100; p4 = Height; p5 = Width; p6 = 8; }
            return (short)retvals.DIDAPI_OK;
        }

        public static short DIDAPI_get_image(IntPtr buffer, int bits, int source, int x, int y, int width, int height)
        {
            Marshal.Copy(StandIn.Gradient8(width, height), 0, buffer, width * height);
            return (short)retvals.DIDAPI_OK;
        }

        public static short DIDAPI_save_image(string fileName, ref short tiffStatus, int flags)
        {
            using (var image = StandIn.Image8(Width, Height))
                image.SaveAsTiff(fileName);
            tiffStatus = 1;
            return (short)retvals.DIDAPI_OK;
        }

        public static short DIDAPI_exit()
        {
            _initialized = false;
            _selected = -1;
            _grab = null;
            return (short)retvals.DIDAPI_OK;
        }

        public static void CheckDidapiReturn(string function, int retcode)
        {
            if (retcode != (int)retvals.DIDAPI_OK)
                throw new Exception($"{function} returned {retcode}.");
        }
    }
}
