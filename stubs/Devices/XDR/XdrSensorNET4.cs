// Stand-in for the XDR sensor .NET SDK (XdrSensorNET4). It behaves like one working sensor:
// ActivateSensors reports RUNNING and ARMED, an exposure two seconds later (EXPOSING_ON), then the
// raw 16-bit 1000 x 1500 gradient image with serial and pixel size. ShowSettingsDialog shows a
// plain message. XDR_DEVICES=0 reports NO_SENSORS_CONNECTED, 2 MULTIPLE_SENSERS_CONNECTED.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Acquisition_Agent.StandIns;

namespace XdrSensorNET4
{
    public enum EventType
    {
        RUNNING, READ_FILE_STARTED, READ_FILE_FINISHED, CONNECTING, DISCONNECTING, WARMUP, COOLING, ARMED,
        EXPOSING_ON, EXPOSING_OFF, ARMED_UNEXPOSED, LICENSE_ERROR, SENSOR_NOT_CALIBRATED, HARDWARE_ERROR,
        POINT_CORRECTION_ERROR, MEMORY_ERROR, REF_FILE_NOT_FOUND, EDGE_DEFECTIVE, TILES_DEFFECTIVE, WATER_DETECTED,
        CALIBRATION_FAILED, GENERAL_ERROR, MULTIPLE_SENSERS_CONNECTED, INVALID_SENSOR_TYPE, LOW_BATTERY_POWER,
        POVERING_OFF, BATTERY_CHARGING, BATTERY_POWER, NO_SENSORS_CONNECTED
    }

    public class XdrStatusEventArgs : EventArgs
    {
        public EventType evType;
        public string EventText;
    }

    public class XdrRawImageEventArgs : EventArgs
    {
        public ushort[] Data;
        public int Xdim;
        public int Ydim;
        public string SerialNumber;
        public double PixelSizeMicrons;
    }

    public class XdrSensor : IDisposable
    {
        private Timer _timer;

        public event EventHandler<XdrStatusEventArgs> OnNewStatusEvent;

        public event EventHandler<XdrRawImageEventArgs> OnNewRawImageEvent;

        public XdrSensor(IntPtr windowHandle)
        {
        }

        public void ActivateSensors()
        {
            var devices = StandIn.Devices("XDR");
            Status(devices == 0 ? EventType.NO_SENSORS_CONNECTED : devices > 1 ? EventType.MULTIPLE_SENSERS_CONNECTED : EventType.RUNNING);
            if (devices != 1) return;
            Status(EventType.ARMED);
            _timer = new Timer(_ =>
            {
                Status(EventType.EXPOSING_ON);
                const int width = 1000, height = 1500;
                var data = new ushort[width * height];
                Buffer.BlockCopy(StandIn.Gradient16(width, height), 0, data, 0, data.Length * 2);
                OnNewRawImageEvent?.Invoke(this, new XdrRawImageEventArgs { Data = data, Xdim = width, Ydim = height, SerialNumber = "XDR-55012", PixelSizeMicrons = 19 });
            }, null, 2000, Timeout.Infinite);
        }

        public void DeactivateSensors() => _timer?.Dispose();

        public void ShowSettingsDialog() => System.Windows.Forms.MessageBox.Show("XDR sensor settings: one sensor connected.", "XDR");

        public void Dispose() => DeactivateSensors();

        private void Status(EventType type) => OnNewStatusEvent?.Invoke(this, new XdrStatusEventArgs { evType = type, EventText = type.ToString() });
    }

    /// <summary>Turns raw samples into an 8-bit bitmap (high byte of each sample) in native memory.</summary>
    public class XdrAnalysis
    {
        private static IntPtr _bitmap;
        private readonly ushort[] _data;

        public XdrAnalysis(ushort[] data, int ydim, int xdim)
        {
            _data = data;
            Height = ydim;
            Width = xdim;
        }

        public int Width { get; }

        public int Height { get; }

        /// <summary>The buffer stays valid until the next call.</summary>
        public IntPtr CreateBitmap()
        {
            var pixels = new byte[Width * Height];
            for (var i = 0; i < pixels.Length; i++) pixels[i] = (byte)(_data[i] >> 8);
            if (_bitmap != IntPtr.Zero) Marshal.FreeHGlobal(_bitmap);
            _bitmap = Marshal.AllocHGlobal(pixels.Length);
            Marshal.Copy(pixels, 0, _bitmap, pixels.Length);
            return _bitmap;
        }
    }
}
