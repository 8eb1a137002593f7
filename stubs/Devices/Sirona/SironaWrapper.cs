// Stand-in for the Sirona DSIO acquisition service (its SDK status types) and the wrapper around
// it. It behaves like a running service with one connected sensor of the family in SIRONA_FAMILY
// (Select, Supreme or Velocity; default Supreme): a session is disarmed (ready) for a second, then
// exposing, processing and done with one new 8-bit gradient image (with the chosen filter, see
// StandIn.Filtered) every time it is armed again.
// SIRONA_DEVICES=0 connects no sensor, 2 several; SIRONA_DEVICES=-1 means the service is down.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Acquisition_Agent.StandIns;
using DSIO.Modality.Api.Sdk.Types.V1;
using SixLabors.ImageSharp;

namespace DSIO.Modality.Api.Sdk.Types.V1
{
    public class AcquisitionStatus
    {
        public enum AcquisitionState
        {
            Disarmed, Attached, Acquiring, Exposing, Transferring, Processing, Done,
            Error, LowBattery, InsufficientStorage, NoHardware, NoSensor
        }

        public AcquisitionState State { get; set; }

        public int TotalImages { get; set; }
    }
}

namespace Acquisition_Agent.Wrappers.Sirona
{
    public class SironaWrapper
    {
        public class Device
        {
            public string DeviceId { get; set; }
            public bool HasSensor { get; set; }
        }

        public class SensorInfo
        {
            public string Family { get; set; }
        }

        public class DeviceInfo
        {
            public string SerialNumber { get; set; }
        }

        public class Session
        {
            public string SessionId { get; set; }
        }

        public class ImageInfo
        {
            public string Id { get; set; }
            public double PixelSizeX { get; set; }
            public DeviceInfo DeviceInfo { get; set; }
            public SensorInfo SensorInfo { get; set; }
        }

        private static readonly Dictionary<string, List<ImageInfo>> Sessions = new Dictionary<string, List<ImageInfo>>();
        private static readonly Dictionary<string, Stopwatch> Exposures = new Dictionary<string, Stopwatch>();

        private static string Family => Environment.GetEnvironmentVariable("SIRONA_FAMILY") ?? "Supreme";

        public bool Initialize() => StandIn.Devices("SIRONA") >= 0;

        public IEnumerable<Device> GetConnectedDevices() =>
            Enumerable.Range(1, Math.Max(0, StandIn.Devices("SIRONA"))).Select(i => new Device { DeviceId = "XIOS-" + i, HasSensor = true });

        public SensorInfo GetSensorInfo(string deviceId) => new SensorInfo { Family = Family };

        public Session StartAcquisition(string deviceId)
        {
            var session = new Session { SessionId = Guid.NewGuid().ToString("N") };
            lock (Sessions)
            {
                Sessions[session.SessionId] = new List<ImageInfo>();
                Exposures[session.SessionId] = Stopwatch.StartNew();
            }
            return session;
        }

        /// <summary>Each cycle of four seconds ends with one more image in the session.</summary>
        public AcquisitionStatus GetAcquisitionStatus(string sessionId)
        {
            lock (Sessions)
            {
                var images = Sessions[sessionId];
                var ms = Exposures[sessionId].ElapsedMilliseconds;
                if (ms >= 3000)
                {
                    images.Add(new ImageInfo
                    {
                        Id = Guid.NewGuid().ToString("N"), PixelSizeX = 0.0185,
                        DeviceInfo = new DeviceInfo { SerialNumber = "SN-4711" }, SensorInfo = new SensorInfo { Family = Family }
                    });
                    Exposures[sessionId].Restart();
                    return new AcquisitionStatus { State = AcquisitionStatus.AcquisitionState.Done, TotalImages = images.Count };
                }
                var state = ms < 1000 ? AcquisitionStatus.AcquisitionState.Disarmed
                    : ms < 2000 ? AcquisitionStatus.AcquisitionState.Exposing : AcquisitionStatus.AcquisitionState.Processing;
                return new AcquisitionStatus { State = state, TotalImages = images.Count };
            }
        }

        public IEnumerable<ImageInfo> GetAllImages(string sessionId)
        {
            lock (Sessions) return Sessions[sessionId].ToArray();
        }

        public Image GetImage(string sessionId, string imageId, string family, string filter) => StandIn.Filtered(StandIn.Image8(1000, 1400), filter);

        public void DeleteSession(string sessionId)
        {
            lock (Sessions)
            {
                Sessions.Remove(sessionId);
                Exposures.Remove(sessionId);
            }
        }
    }
}
