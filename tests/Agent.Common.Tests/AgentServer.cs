using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Agent.Common;
using Agent.Common.Behaviors;
using Agent.Common.Models;
using BitFactory.Logging;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using ImageUtility;
using Newtonsoft.Json;
using SixLabors.ImageSharp;
using WebSocketSharp.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Agent.Common.Tests
{
    // Hosts the behaviors the way the agent's MainForm does, on a free loopback port.
    public static class AgentServer
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "AgentCommonTests-" + Guid.NewGuid().ToString("N"));
        public static readonly int Port;

        static AgentServer()
        {
            Directory.CreateDirectory(Root);
            MessageBroker.Logger = new CompositeLogger(Path.Combine(Root, "agent.log")) { SeverityThreshold = LogSeverity.Debug };
            new DicomSetupBuilder().RegisterServices(s => s.AddFellowOakDicom().AddImageManager<ImageSharpImageManager>()).Build();
            AcquisitionBehavior.OversizeImageLimit = AcquisitionBehavior.OversizeModelLimit = AcquisitionBehavior.OversizeVolumeLimit = 20;
            AcquisitionBehavior.SanitizeImageHandler = (image, category, device) =>
                BitmapHelper.SanitizeBitmap(Image.Load(image), new SanitizeSettings { CreateGrayscale = AgentCategory.IsGrayscale(category) });
            CacheBehavior.CachePath = Path.Combine(Root, "Cache");
            Directory.CreateDirectory(CacheBehavior.CachePath);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var server = new WebSocketServer(IPAddress.Loopback, Port, false);
            server.AddWebSocketService<UtilityBehavior>("/Utility", be => be.BehaviorName = "UtilityBehavior");
            server.AddWebSocketService<CacheBehavior>("/Cache", be => be.BehaviorName = "CacheBehavior");
            server.AddWebSocketService<ImageRecoveryBehavior>("/ImageRecovery", be =>
            {
                be.BehaviorName = "ImageRecoveryBehavior";
                be.RecoveryPath = Path.Combine(Root, "Recovery");
            });
            server.AddWebSocketService<SettingsBehavior>("/Settings", be => be.BehaviorName = "SettingsBehavior");
            server.AddWebSocketService<VolumeBehavior>("/Volume", be => be.BehaviorName = "VolumeBehavior");
            server.AddWebSocketService<TestShareBehavior>("/Share", be =>
            {
                be.BehaviorName = "ShareBehavior";
                be.SharePath = Path.Combine(Root, "Share");
            });
            server.Start();
        }

        // Writes a DICOM file with DCMTK's dump2dcm from a dcmdump-style text.
        public static string Dump2Dcm(string dump, string options = "")
        {
            var dumpPath = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".dump");
            File.WriteAllText(dumpPath, dump);
            Run("dump2dcm", $"{options} \"{dumpPath}\" \"{Path.ChangeExtension(dumpPath, ".dcm")}\"");
            return Path.ChangeExtension(dumpPath, ".dcm");
        }

        public static string Run(string exe, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, output);
                return output;
            }
        }

        public const string PatientDump = @"
(0008,0016) UI =CTImageStorage
(0008,0018) UI [1.2.826.0.1.3680043.2.1125.1.1]
(0008,0060) CS [CT]
(0009,0010) LO [PRIVATE]
(0010,0010) PN [Doe^John]
(0010,0020) LO [P123]
(0010,0030) DA [19800101]
(0010,0040) CS [M]
(0020,000d) UI [1.2.826.0.1.3680043.2.1125.1.2]
(0020,000e) UI [1.2.826.0.1.3680043.2.1125.1.3]
(0028,0002) US 1
(0028,0004) CS [MONOCHROME2]
(0028,0010) US 2
(0028,0011) US 3
(0028,0100) US 16
(0028,0101) US 12
(0028,0102) US 11
(0028,0103) US 0
(5200,9230) SQ (Sequence)
  (fffe,e000) na (Item)
    (0020,9111) SQ (Sequence)
      (fffe,e000) na (Item)
        (0020,9157) UL 1
      (fffe,e00d) na (ItemDelimitationItem)
    (fffe,e0dd) na (SequenceDelimitationItem)
    (0020,9113) SQ (Sequence)
    (fffe,e0dd) na (SequenceDelimitationItem)
  (fffe,e00d) na (ItemDelimitationItem)
(fffe,e0dd) na (SequenceDelimitationItem)
(7fe0,0010) OW 0000\0100\0200\0300\0400\0fff
";
    }

    public sealed partial class AgentClient
    {
        public AgentClient(string path) : this(AgentServer.Port, path, 15000)
        {
        }
    }

    // A device behavior whose acquisition delivers the given DICOM files as a volume.
    public class VolumeBehavior : AcquisitionBehavior
    {
        public static string[] Paths;

        protected override void BeginAcquisition(AcquisitionParameters parameters)
        {
            RunAcquisitionTask((p, token) => SendVolumeAndThumbnail(Paths));
        }
    }

    // The agent's share target: keeps a copy of each rehydrated volume file.
    public class TestShareBehavior : ShareBehaviorBase
    {
        public static readonly string Shared = Path.Combine(AgentServer.Root, "Shared");

        protected override void SendDeviceList()
        {
        }

        protected override void ShareImage(ShareImage shareImage)
        {
            Directory.CreateDirectory(Shared);
            foreach (var path in shareImage.VolumePaths)
                File.Copy(path, Path.Combine(Shared, Path.GetFileName(path)), true);
            SendAgentMessage("ImageShared");
        }
    }
}
