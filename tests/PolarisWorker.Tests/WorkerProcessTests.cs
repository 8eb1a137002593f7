using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using PolarisWorker;
using Xunit;

namespace PolarisWorker.Tests
{
    // Drives the real worker process the way the agent's PolarisWorkerClient does: one JSON line in,
    // one POLARIS_RESP line out, against the AgentNative stand-in.
    public class WorkerProcessTests
    {
        private static Process StartWorker(int parentPid)
        {
            var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PolarisWorker.exe"), parentPid.ToString())
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            return Process.Start(info);
        }

        private static WorkerResponse Send(Process worker, string line)
        {
            worker.StandardInput.WriteLine(line);
            worker.StandardInput.Flush();
            string reply = worker.StandardOutput.ReadLine();
            Assert.StartsWith("POLARIS_RESP::", reply);
            return JsonConvert.DeserializeObject<WorkerResponse>(reply.Substring("POLARIS_RESP::".Length));
        }

        private static WorkerResponse Send(Process worker, WorkerRequest request) => Send(worker, JsonConvert.SerializeObject(request));

        [Fact]
        public void AcquiresAnImageThroughTheRequestLoop()
        {
            Process worker = StartWorker(Process.GetCurrentProcess().Id);
            Assert.Equal(0, Send(worker, new WorkerRequest { Command = "Initialize" }).ReturnCode);
            Assert.Equal(1, Send(worker, new WorkerRequest { Command = "GetDeviceCount" }).Count);
            Assert.Equal(0, Send(worker, new WorkerRequest { Command = "Arm" }).ReturnCode);
            Assert.True(Send(worker, new WorkerRequest { Command = "IsArmed" }).BoolResult);
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (!Send(worker, new WorkerRequest { Command = "IsImageReady" }).BoolResult)
            {
                Assert.True(DateTime.UtcNow < deadline, "the image never became ready");
                System.Threading.Thread.Sleep(100);
            }
            Assert.Equal("AN-000001", Send(worker, new WorkerRequest { Command = "GetSensorSerial" }).Serial);
            Assert.Equal(19500, Send(worker, new WorkerRequest { Command = "GetPixelSpacing" }).PixelSpacing);
            WorkerResponse size = Send(worker, new WorkerRequest { Command = "GetImageSize", BinningMode = 1 });
            WorkerResponse image = Send(worker, new WorkerRequest { Command = "GetImage", Width = size.Width, Height = size.Height, BinningMode = 1 });
            Assert.Equal(size.Width * size.Height * 2, Convert.FromBase64String(image.ImageBase64).Length);
            Assert.True(Send(worker, new WorkerRequest { Command = "Shutdown" }).ShuttingDown);
            Assert.True(worker.WaitForExit(10000));
        }

        [Fact]
        public void ABadLineGivesAnErrorAndTheWorkerEndsWithItsParent()
        {
            Process parent = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
            Process worker = StartWorker(parent.Id);
            WorkerResponse bad = Send(worker, "not json");
            Assert.False(bad.Ok);
            Assert.False(Send(worker, new WorkerRequest { Command = "Unknown" }).Ok);
            Assert.True(Send(worker, new WorkerRequest { Command = "Initialize" }).Ok);
            parent.Kill();
            Assert.True(worker.WaitForExit(10000), "the worker outlived its parent");
        }

        [Fact]
        public void AWorkerWhoseParentIsAlreadyGoneEnds()
        {
            Process parent = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
            parent.WaitForExit();
            // The exit raced the worker's start, so several are started.
            Process[] workers = new[] { 1, 2, 3, 4, 5 }.Select(i => StartWorker(parent.Id)).ToArray();
            Assert.All(workers, worker => Assert.True(worker.WaitForExit(10000), "the worker outlived its gone parent"));
        }
    }
}
