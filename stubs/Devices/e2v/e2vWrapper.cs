// Stand-in for the e2v (Teledyne) intraoral sensor library and its wrapper. It behaves like one
// working size-2 sensor: the search finds it, it opens, arms, and WaitForImage reports the image
// a couple of seconds after arming; the image file is raw 16-bit gradient samples. The calls
// return 1 for success and 0 for failure, the reason then being in XRay_GetLastError (-3 several
// sensors, -7 correction file unreadable, -13 no image yet). E2V_DEVICES=0 finds no sensor,
// E2V_DEVICES=2 several. The agent wants the sensor's correction file <e2vCorrectionPath>/412.raw
// (serial 00412; any readable file) unless [Digital Sensor] e2vDoNotUseCalibration=True.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Acquisition_Agent.StandIns;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Acquisition_Agent.Wrappers.e2v
{
    public static class e2vWrapper
    {
        public const int MAX_PATH = 260;

        public enum tSensorType { eDemoniac600 = 0, eDemoniac900 = 1 }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct XRay_DEVICE_INFO
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)] public string pcDevice;
            public tSensorType eSensorType;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct XRay_SENSOR_INFO
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string pcSerialNumber;
            public ushort usWidth;
            public ushort usHeight;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct XRay_PARAM_DEMONIAC_600
        {
            public int nAutoRearm, nBiningMode, nChainOffsetSelection, nGain, nIntegerMode, nIntegrationTime, nManualChainOffset, nTriggeringLevel, nTriggerMode;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct XRay_PARAM_DEMONIAC_900
        {
            public int nAutoRearm, nBiningMode, nChainOffsetSelection, nGain, nIntegerMode, nIntegrationTime, nManualChainOffset, nTriggeringLevel, nTriggerMode;
        }

        public static class NativeMethods
        {
            private const string Device = "USB#e2v#0";
            private static readonly IntPtr Handle = new IntPtr(0xE2);
            private static int _lastError;
            private static bool _binned;
            private static Stopwatch _armed;

            private static int Fail(int error) { _lastError = error; return 0; }

            private static int Width => _binned ? 650 : 1300;

            private static int Height => _binned ? 850 : 1700;

            public static int XRay_GetLastError() => _lastError;

            public static int XRay_SearchDevices(IntPtr pcDevice, ref int deviceCount, uint bufSize)
            {
                deviceCount = StandIn.Devices("E2V");
                if (deviceCount > 1) return Fail(-3);
                if (deviceCount == 1) Marshal.Copy(System.Text.Encoding.ASCII.GetBytes(Device + "\0"), 0, pcDevice, Device.Length + 1);
                return 1;
            }

            public static int XRay_OpenDevice(string device, ref IntPtr hDevice)
            {
                if (device != Device) return Fail(-2);
                hDevice = Handle;
                return 1;
            }

            public static int XRay_GetDeviceInfo(string device, ref XRay_DEVICE_INFO info)
            {
                info.pcDevice = device;
                info.eSensorType = tSensorType.eDemoniac900;
                return 1;
            }

            public static int XRay_SetParameters(IntPtr hDevice, IntPtr parameters, tSensorType sensorType)
            {
                _binned = Marshal.PtrToStructure<XRay_PARAM_DEMONIAC_900>(parameters).nBiningMode != 0;
                return 1;
            }

            public static int XRay_GetSensorInfo(IntPtr hDevice, ref XRay_SENSOR_INFO info)
            {
                info.pcSerialNumber = "00412";
                info.usWidth = (ushort)Width;
                info.usHeight = (ushort)Height;
                return 1;
            }

            public static int XRay_LoadCorrectionImageFile(IntPtr hDevice, string fileName)
            {
                try
                {
                    File.ReadAllBytes(fileName);
                    return 1;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    return Fail(-7);
                }
            }

            public static int XRay_ArmDevice(IntPtr hDevice, int mode)
            {
                _armed = Stopwatch.StartNew();
                return 1;
            }

            public static int XRay_WaitForImage(IntPtr hDevice, int timeoutMs)
            {
                if (_armed == null) return Fail(-4);
                if (_armed.ElapsedMilliseconds < 2000)
                {
                    System.Threading.Thread.Sleep(timeoutMs);
                    return Fail(-13);
                }
                return 1;
            }

            public static int XRay_DisarmDevice(IntPtr hDevice)
            {
                _armed = null;
                return 1;
            }

            public static int XRay_GetImageFileSize(IntPtr hDevice, ref int size)
            {
                size = Width * Height * 2;
                return 1;
            }

            public static int XRay_GetImageFile(IntPtr hDevice, IntPtr buffer, int size, IntPtr header, int headerSize)
            {
                if (size < Width * Height * 2) return Fail(-5);
                Marshal.Copy(StandIn.Gradient16(Width, Height), 0, buffer, Width * Height * 2);
                return 1;
            }

            public static int XRay_CloseDevice(IntPtr hDevice)
            {
                _armed = null;
                return 1;
            }
        }

        public static void ThrowSensorExceptionForRetCode(int ret, string function, IntPtr hDevice)
        {
            if (ret == 0)
                throw new Exception($"{function} failed. Error: {NativeMethods.XRay_GetLastError()}");
        }

        public static uint GetE2VSerial(string serialNumber) => uint.Parse(serialNumber, CultureInfo.InvariantCulture);

        /// <summary>The stand-in sensor has no dead area, so the whole mask is active (black).</summary>
        public static Image<L8> CreateSensorMask(tSensorType sensorType, int width, int height, bool binning) => new Image<L8>(width, height);
    }
}
