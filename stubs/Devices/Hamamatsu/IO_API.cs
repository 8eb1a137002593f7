// Stand-in for the Hamamatsu intraoral sensor USB library (IO_API). It behaves like one working
// size-1 sensor: the simple acquisition blocks about two seconds (the exposure) and returns
// 1000 x 1506 16-bit gradient samples behind a 14-byte lead-in, 16 bytes more than the pixels.
// HAMAMATSU_DEVICES=0 makes USB_OpenDevice return INVALID_HANDLE_VALUE (no sensor).
using System;
using System.Threading;
using Acquisition_Agent.StandIns;

namespace Acquisition_Agent.Wrappers.Hamamatsu
{
    public static class IO_API
    {
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        public struct UnitIntegrationParameter
        {
            public ushort Xray_Incident_Threshold;
            public ushort Xray_Integration_End_Threshold;
            public int Integration_Time;
        }

        public struct UnitSenseInfo
        {
            public byte Sensor_Type;
            public ushort Lot_Serial_No;
        }

        public struct UnitXrayImage
        {
            public int Mode;
            public UnitIntegrationParameter IntegParam;
        }

        private const int Width = 1000, Height = 1506;
        private static volatile bool _aborted;

        public static IntPtr USB_OpenDevice(int productId) =>
            StandIn.Devices("HAMAMATSU") == 0 ? INVALID_HANDLE_VALUE : new IntPtr(productId);

        public static IntPtr USB_OpenPipe(IntPtr device) => device;

        public static int USB_CloseDevice(IntPtr device) => 0;

        public static int HPK_GetSensorInformation(IntPtr device, ref UnitIntegrationParameter parameter, out UnitSenseInfo info)
        {
            info = new UnitSenseInfo { Sensor_Type = 0x1A, Lot_Serial_No = 0x0042 };
            return 0;
        }

        public static int HPK_SimpleImageAcquisition(IntPtr device, byte[] buffer, out uint length, byte[] status)
        {
            _aborted = false;
            length = 0;
            for (var i = 0; i < 20 && !_aborted; i++) Thread.Sleep(100);
            if (_aborted) return -1;
            Array.Copy(StandIn.Gradient16(Width, Height), 0, buffer, 14, Width * Height * 2);
            length = Width * Height * 2 + 16;
            return 0;
        }

        public static int HPK_GetXrayCorrectionImage(IntPtr device, byte[] buffer, out uint length, ref UnitXrayImage image) =>
            HPK_SimpleImageAcquisition(device, buffer, out length, null);

        public static int HPK_AbortBulkPipe(IntPtr device)
        {
            _aborted = true;
            return 0;
        }

        public static int HPK_ForceTrigAndGetDummy(IntPtr device, byte[] buffer, out uint length, ref UnitXrayImage image)
        {
            length = 0;
            return 0;
        }
    }
}
