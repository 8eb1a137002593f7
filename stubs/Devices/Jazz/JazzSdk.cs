// Stand-in for the Jazz intraoral sensor .NET SDK (JazzClientSDK_NET, JazzSDKTypes) and the
// agent's JazzWrapper over it. It behaves like the Jazz server on 127.0.0.1:27115 with one working
// sensor: armed once, it reports a trigger after two seconds and the image right after, 16-bit
// 1000 x 1500 gradient samples that the wrapper turns into 8-bit, rotated 180 degrees.
// JAZZ_DEVICES=0 reports no sensor, 2 several.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Acquisition_Agent.StandIns;
using JazzSDKTypes;

namespace JazzSDKTypes
{
    public enum JazzStatusCode { JAZZ_OK, JAZZ_NOT_INITIALIZED, JAZZ_NOT_CONNECTED, JAZZ_INVALID_HANDLE, JAZZ_NO_IMAGE, JAZZ_BUFFER_TOO_SMALL }

    public enum LogLevel { ERROR_LEVEL, WARNING_LEVEL, INFO_LEVEL, DEBUG_LEVEL }

    public enum Jazz_TriggerModes { JAZZ_DISARMED, JAZZ_ARM_ONCE }

    public enum JazzImageRotateFormat { ROTATE_0, ROTATE_90, ROTATE_180, ROTATE_270 }

    public enum Jazz_ImageProcessing { JAZZ_RAW, JAZZ_PROCESSED }

    public enum Jazz_Event { JAZZ_EVENT_TRIGGERED, JAZZ_EVENT_IMAGE_READY }

    public delegate void Jazz_EventCallback(long sensorHandle, Jazz_Event jazzEvent);

    public struct Jazz_SensorInfo
    {
        public string SerialNumber;
    }

    public struct Jazz_ImageInfo
    {
        public uint width;
        public uint height;
    }
}

namespace JazzClientSDK_NET
{
    public static class JazzHelper
    {
        public static string Jazz_GetErrorMessage(JazzStatusCode code) => code.ToString();
    }

    public static class NativeMethods
    {
        private const long Handle = 0x1A22;
        private const uint Width = 1000, Height = 1500;
        private static bool _initialized, _connected, _armed;
        private static Jazz_EventCallback _callback;
        private static Timer _exposure;

        public static JazzStatusCode Jazz_Initialize(LogLevel level)
        {
            _initialized = true;
            return JazzStatusCode.JAZZ_OK;
        }

        public static JazzStatusCode Jazz_SetGlobalEventCallback(Jazz_EventCallback callback)
        {
            _callback = callback;
            return _initialized ? JazzStatusCode.JAZZ_OK : JazzStatusCode.JAZZ_NOT_INITIALIZED;
        }

        public static JazzStatusCode Jazz_ServerConnect(string host, int port)
        {
            _connected = _initialized;
            return _connected ? JazzStatusCode.JAZZ_OK : JazzStatusCode.JAZZ_NOT_INITIALIZED;
        }

        public static JazzStatusCode Jazz_ServerDisconnect()
        {
            _connected = false;
            return JazzStatusCode.JAZZ_OK;
        }

        public static JazzStatusCode Jazz_GetNumberOfSensors(ref uint count)
        {
            count = (uint)StandIn.Devices("JAZZ");
            return _connected ? JazzStatusCode.JAZZ_OK : JazzStatusCode.JAZZ_NOT_CONNECTED;
        }

        public static JazzStatusCode Jazz_GetSensorHandleByIndex(int index, ref long sensorHandle)
        {
            sensorHandle = Handle + index;
            return JazzStatusCode.JAZZ_OK;
        }

        public static JazzStatusCode Jazz_GetSensorInfo(long sensorHandle, ref Jazz_SensorInfo info)
        {
            info.SerialNumber = "JZ" + sensorHandle;
            return JazzStatusCode.JAZZ_OK;
        }

        /// <summary>Arming starts the exposure: triggered after two seconds, image ready after 2.5.</summary>
        public static JazzStatusCode Jazz_SetTriggerMode(long sensorHandle, Jazz_TriggerModes mode)
        {
            _exposure?.Dispose();
            _armed = mode == Jazz_TriggerModes.JAZZ_ARM_ONCE;
            if (_armed)
            {
                var step = 0;
                _exposure = new Timer(_ => _callback?.Invoke(sensorHandle, step++ == 0 ? Jazz_Event.JAZZ_EVENT_TRIGGERED : Jazz_Event.JAZZ_EVENT_IMAGE_READY), null, 2000, 500);
            }
            return JazzStatusCode.JAZZ_OK;
        }

        public static JazzStatusCode Jazz_IsSensorArmed(long sensorHandle, ref bool armed)
        {
            armed = _armed;
            return _connected ? JazzStatusCode.JAZZ_OK : JazzStatusCode.JAZZ_NOT_CONNECTED;
        }

        public static JazzStatusCode Jazz_GetNextImageInfo(long sensorHandle, ref Jazz_ImageInfo info)
        {
            info.width = Width;
            info.height = Height;
            return JazzStatusCode.JAZZ_OK;
        }

        public static JazzStatusCode Jazz_GetNextImage(long sensorHandle, IntPtr buffer, ref uint bufferSize, Jazz_ImageProcessing processing)
        {
            if (bufferSize < Width * Height * 2) return JazzStatusCode.JAZZ_BUFFER_TOO_SMALL;
            Marshal.Copy(StandIn.Gradient16((int)Width, (int)Height), 0, buffer, (int)(Width * Height * 2));
            bufferSize = Width * Height * 2;
            return JazzStatusCode.JAZZ_OK;
        }

        public static JazzStatusCode Jazz_Close()
        {
            _exposure?.Dispose();
            _initialized = _connected = _armed = false;
            return JazzStatusCode.JAZZ_OK;
        }
    }
}

namespace Acquisition_Agent.Wrappers.Jazz
{
    public static class JazzWrapper
    {
        public static volatile bool IsTriggered;
        public static volatile bool IsImageReady;

        public static readonly Jazz_EventCallback MyEventDelegate = (handle, jazzEvent) =>
        {
            if (jazzEvent == Jazz_Event.JAZZ_EVENT_TRIGGERED) IsTriggered = true;
            else IsImageReady = true;
        };

        public static void ResetProperties() => IsTriggered = IsImageReady = false;

        public static Jazz_ImageProcessing SetJazzImageProcessing(long sensorHandle) => Jazz_ImageProcessing.JAZZ_PROCESSED;

        public static JazzImageRotateFormat GetJazzRotation() => JazzImageRotateFormat.ROTATE_180;

        public static int GetJazzBinning() => 0;

        /// <summary>Keeps the high byte of each 16-bit sample and turns the image 180 degrees.</summary>
        public static byte[] JazzDoImagePostProcessing(long sensorHandle, Jazz_ImageInfo info, IntPtr buffer)
        {
            var count = (int)(info.width * info.height);
            var samples = new byte[count * 2];
            Marshal.Copy(buffer, samples, 0, samples.Length);
            var image = new byte[count];
            for (var i = 0; i < count; i++) image[count - 1 - i] = samples[i * 2 + 1];
            return image;
        }
    }
}
