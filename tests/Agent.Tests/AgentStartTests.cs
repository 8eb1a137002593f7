using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Agent.Common.Models;
using Newtonsoft.Json;
using WebSocketSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Agent.Tests
{
    // Starts "Acquisition Agent.exe" from its build output (needs an X display) and talks to it as
    // the browser does.
    public sealed class AgentProcess : IDisposable
    {
        private readonly Process _process;

        public AgentProcess()
        {
            var testDirectory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            var agentDirectory = Path.GetFullPath(Path.Combine(testDirectory.FullName, "../../../../../001_AcquisitionAgent/bin",
                testDirectory.Parent.Name, testDirectory.Name));
            _process = Process.Start(new ProcessStartInfo(Path.Combine(agentDirectory, "Acquisition Agent.exe"))
            {
                UseShellExecute = false,
                WorkingDirectory = agentDirectory
            });

            for (var wait = 0; wait < 120 && !Listening(); wait++)
                Thread.Sleep(500);
        }

        private static bool Listening()
        {
            try
            {
                using (new TcpClient("127.0.0.1", 8844))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit(10000);
        }
    }

    public class AgentStartTests : IClassFixture<AgentProcess>
    {
        private static readonly string[] Paths =
        {
            "/Agent", "/Bridge", "/Cache", "/DigitalPanCeph", "/FileImport", "/ImageRecovery", "/IntraoralCamera",
            "/IntraoralSensor", "/LegacyIntraoralCamera", "/MultiFileImport", "/PhosphorPlate", "/PhosphorPlateSimulation",
            "/Share", "/Simulation", "/SoftwareBridge", "/Sync", "/Twain", "/Utility", "/ConeBeam", "/Settings"
        };

        [Fact]
        public void ServerAcceptsEveryPathAndNoOther()
        {
            foreach (var path in Paths)
            {
                using (var client = new WebSocket("ws://127.0.0.1:8844" + path))
                {
                    client.Connect();
                    Assert.True(client.ReadyState == WebSocketState.Open, path);
                }
            }

            using (var client = new WebSocket("ws://127.0.0.1:8844/Unknown"))
            {
                client.Connect();
                Assert.NotEqual(WebSocketState.Open, client.ReadyState);
            }
        }

        [Fact]
        public void AgentSendsItsVersionAndListsDevices()
        {
            var messages = new BlockingCollection<AgentMessage>();
            using (var client = new WebSocket("ws://127.0.0.1:8844/Agent"))
            {
                client.OnMessage += (sender, e) => messages.Add(JsonConvert.DeserializeObject<AgentMessage>(e.Data));
                client.Connect();

                Assert.True(messages.TryTake(out var version, 10000));
                Assert.Equal(AgentMessage.AgentVersion, version.Message);

                client.Send(JsonConvert.SerializeObject(new AgentMessage { Message = AgentMessage.ListDevices }));

                Assert.True(messages.TryTake(out var list, 60000));
                Assert.Equal(AgentMessage.ListDevices, list.Message);
                var devices = JsonConvert.DeserializeObject<AgentDevice[]>(list.Data);
                Assert.Contains(devices, d => d.Name == "FileImport" && d.Endpoint == "/FileImport");
                Assert.Contains(devices, d => d.Endpoint == "/Twain");
            }
        }
    }
}
