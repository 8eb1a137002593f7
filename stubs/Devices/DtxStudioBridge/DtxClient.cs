// Stand-in for the DTX Studio device service client (DEXIS Platinum sensors and the DEXcam 4 /
// CariVu cameras reached through the local DTX Studio service). It behaves like a running service
// with one device of the reserved type: no image is pending, an acquisition reports armed, then
// exposed after two seconds and delivers the image (8-bit gradient for a sensor, colour frame for
// a camera); without single acquisition it keeps delivering one every three seconds until
// cancelled. DTX_DEVICES=0 means the service is not available.
using System;
using System.Threading;
using System.Threading.Tasks;
using Acquisition_Agent.StandIns;
using SixLabors.ImageSharp;

namespace Acquisition_Agent.Wrappers.DtxStudioBridge
{
    public class DtxClient
    {
        public class Device
        {
            public string serialNumber { get; set; }
        }

        public class PixelSpacing
        {
            public double row { get; set; }
            public double column { get; set; }
        }

        public class ImageInfo
        {
            public PixelSpacing imagerPixelSpacing { get; set; }
        }

        private string _deviceType;

        public static bool IsServiceAvailable() => StandIn.Devices("DTX") > 0;

        public static double GetPixelSize(ImageInfo image) => image.imagerPixelSpacing.column;

        public Task Connect() => IsServiceAvailable() ? Task.CompletedTask : Task.FromException(new Exception("Could not connect to the DTX Studio service."));

        /// <summary>Reserves the device; the stand-in never holds an image from an earlier session.</summary>
        public Task Reserve(string deviceType, bool single, Action<Device, ImageInfo, Image> pendingImage)
        {
            _deviceType = deviceType;
            return Task.CompletedTask;
        }

        public Task Acquire(bool single, CancellationToken cancellationToken, Action<string> deviceState, Action<Device, ImageInfo, Image> image) =>
            Task.Run(async () =>
            {
                var camera = _deviceType == "IOCAMERA";
                do
                {
                    deviceState("armed.notification");
                    await Task.Delay(camera ? 1000 : 2000, cancellationToken);
                    deviceState("exposed.notification");
                    image(new Device { serialNumber = camera ? "DXC4-3310" : "PLT-88217" },
                        new ImageInfo { imagerPixelSpacing = new PixelSpacing { row = camera ? 0 : 19.5, column = camera ? 0 : 19.5 } },
                        camera ? StandIn.ColorImage(1280, 960) : StandIn.Image8(1000, 1400));
                    if (!single) await Task.Delay(3000, cancellationToken);
                } while (!single);
            }, cancellationToken);

        public Task Release()
        {
            _deviceType = null;
            return Task.CompletedTask;
        }
    }
}
