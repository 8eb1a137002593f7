// Example host for Agent.Common's System.Net.WebSockets behaviors: a TCP listener on 127.0.0.1, one behavior per path.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Agent.Common;
using Agent.Common.Models;
using Agent.Common.WebSockets;
using BitFactory.Logging;
using ImageUtility;
using Serilog;
using SixLabors.ImageSharp;

namespace WebSocketsHost
{
    public static class Program
    {
        // Usage: WebSocketsHost.exe [port=8845] [base folder=<temp>/WebSocketsHost] [share target folder=<base folder>/Shared]
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8845;
            string baseDirectory = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "WebSocketsHost");
            Configure(baseDirectory);
            if (args.Length > 2)
            {
                ShareBehavior.TargetPath = args[2];
            }

            var stop = new CancellationTokenSource();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Cancel(); };
            Task running = Run(port, stop.Token);
            Console.WriteLine($"Listening on ws://127.0.0.1:{port}/ with folders under {baseDirectory}. Ctrl+C stops.");
            running.Wait();
        }

        // Sets the statics the behaviors read.
        public static void Configure(string baseDirectory)
        {
            foreach (string folder in new[] { "Cache", "Recovery", "Share", "Sync" })
            {
                Directory.CreateDirectory(Path.Combine(baseDirectory, folder));
            }

            Log.Logger = new LoggerConfiguration().WriteTo.File(Path.Combine(baseDirectory, "host.log")).CreateLogger();
            MessageBroker.Logger = new CompositeLogger(Path.Combine(baseDirectory, "agent.log"));
            AcquisitionBehaviorBase.OversizeImageLimit = 25;
            AcquisitionBehaviorBase.OversizeModelLimit = 100;
            AcquisitionBehaviorBase.OversizeVolumeLimit = Agent.Common.Behaviors.AcquisitionBehavior.OversizeVolumeLimit = 1000;
            AcquisitionBehaviorBase.SanitizeImageHandler = (image, category, deviceName) =>
            {
                using (Image loaded = Image.Load(image))
                {
                    return BitmapHelper.SanitizeBitmap(loaded, new SanitizeSettings { CreateGrayscale = AgentCategory.IsGrayscale(category) });
                }
            };
            CacheBehavior.CachePath = Path.Combine(baseDirectory, "Cache");
            ImageRecoveryBehavior.RecoveryPath = Path.Combine(baseDirectory, "Recovery");
            ShareBehaviorBase.SharePath = Path.Combine(baseDirectory, "Share");
            ShareBehavior.TargetPath = Path.Combine(baseDirectory, "Shared");
            SyncBehavior.SyncPath = Path.Combine(baseDirectory, "Sync");
            PatientBase.UseInternalPatientId = false;
            SimulationImage.InitializeSimulationImages(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SimulationImages"));
        }

        public static async Task Run(int port, CancellationToken stop)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            using (stop.Register(listener.Stop))
            {
                while (!stop.IsCancellationRequested)
                {
                    TcpClient client;
                    try
                    {
                        client = await listener.AcceptTcpClientAsync();
                    }
                    catch (Exception) when (stop.IsCancellationRequested)
                    {
                        break;
                    }
                    _ = Serve(client, stop);
                }
            }
        }

        private static WebSocketBehavior Create(string path)
        {
            switch (path)
            {
                case "/Cache": return new CacheBehavior();
                case "/ImageRecovery": return new ImageRecoveryBehavior();
                case "/Simulation": return new SimulationBehavior();
                case "/PhosphorPlateSimulation": return new PhosphorPlateSimulationBehavior();
                case "/Sync": return new SyncBehavior();
                case "/Utility": return new UtilityBehavior();
                case "/Share": return new ShareBehavior();
                default: return null;
            }
        }

        // Mono's HttpListener accepts no websockets, so the upgrade (RFC 6455 section 4.2) is answered here.
        private static async Task Serve(TcpClient client, CancellationToken stop)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                string[] request = await ReadHeader(stream);
                string key = request.FirstOrDefault(line => line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))?.Substring(18).Trim();
                WebSocketBehavior behavior = key == null ? null : Create(request[0].Split(' ').ElementAtOrDefault(1));
                if (behavior == null)
                {
                    await Write(stream, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    return;
                }

                string accept;
                using (SHA1 sha1 = SHA1.Create())
                {
                    accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                }
                await Write(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");

                using (WebSocket webSocket = WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30)))
                {
                    behavior.WebSocket = webSocket;
                    behavior.EndPoint = client.Client.RemoteEndPoint.ToString();
                    behavior.BehaviorName = behavior.GetType().Name;
                    behavior.RequestAborted = stop;
                    try
                    {
                        await behavior.BeginReceiving();
                    }
                    catch (Exception exception)
                    {
                        Log.Warning(exception, behavior.EndPoint + ":" + behavior.BehaviorName + " ended.");
                    }

                    // Dispose joins the behavior's scheduler thread, which may be the one running this continuation.
                    await Task.Run(behavior.Dispose);
                }
            }
        }

        private static async Task<string[]> ReadHeader(Stream stream)
        {
            var header = new StringBuilder();
            var one = new byte[1];
            while (!header.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one, 0, 1) == 1)
            {
                header.Append((char)one[0]);
            }
            return header.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static Task Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            return stream.WriteAsync(bytes, 0, bytes.Length);
        }
    }

    // The plainest share target: "Folder" hands the re-tagged volume files to the share target folder.
    public class ShareBehavior : ShareBehaviorBase
    {
        public static string TargetPath { get; set; }

        protected override Task SendDeviceList()
        {
            return SendAgentMessage("ListDevices", new[] { new ShareDevice { Name = "Folder", Endpoint = "/Share", Categories = new[] { AgentCategory.ThreeDeeVolume } } });
        }

        protected override async Task ShareImage(Agent.Common.WebSockets.ShareImage shareImage)
        {
            if (shareImage.Name != "Folder")
            {
                await SendError("Unknown device name: " + shareImage.Name + " in " + BehaviorName + " ShareImage.");
                return;
            }

            Directory.CreateDirectory(TargetPath);
            foreach (string volumePath in shareImage.VolumePaths)
            {
                File.Copy(volumePath, Path.Combine(TargetPath, Path.GetFileName(volumePath)), true);
            }
            await SendAgentMessage("ImageShared");
        }
    }
}
