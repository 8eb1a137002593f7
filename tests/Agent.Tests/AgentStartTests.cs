using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using Acquisition_Agent;
using Agent.Common;
using Agent.Common.Models;
using BitFactory.Logging;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Agent.Tests
{
    // Creates the main form as Program does and talks to its server as the browser does.
    public class AgentStartTests : IDisposable
    {
        private readonly MainForm _mainForm;
        private readonly WebSocketServer _server;

        public AgentStartTests()
        {
            Program.Logger = new CompositeLogger();
            Program.MainForm = _mainForm = new MainForm(false);
            _server = (WebSocketServer)typeof(MainForm)
                .GetField("_webSocketServer", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(_mainForm);
        }

        public void Dispose()
        {
            _server.Stop();
            _mainForm.Dispose();
        }

        [Fact]
        public void ServerListensOnEveryPath()
        {
            var paths = new[]
            {
                "/Agent", "/Bridge", "/Cache", "/DigitalPanCeph", "/FileImport", "/ImageRecovery", "/IntraoralCamera",
                "/IntraoralSensor", "/LegacyIntraoralCamera", "/MultiFileImport", "/PhosphorPlate", "/PhosphorPlateSimulation",
                "/Share", "/Simulation", "/SoftwareBridge", "/Sync", "/Twain", "/Utility", "/ConeBeam", "/Settings"
            };

            Assert.True(_server.IsListening);
            Assert.Equal(paths.OrderBy(p => p), _server.WebSocketServices.Paths.OrderBy(p => p));
        }

        [Fact]
        public void AgentSendsItsVersionAndListsDevices()
        {
            var messages = new BlockingCollection<AgentMessage>();
            using (var client = new WebSocket("ws://127.0.0.1:8844/Agent"))
            {
                client.OnMessage += (sender, e) => messages.Add(JsonConvert.DeserializeObject<AgentMessage>(e.Data));
                client.Connect();

                Assert.True(messages.TryTake(out var version, 5000));
                Assert.Equal(AgentMessage.AgentVersion, version.Message);
                Assert.Equal(AutoUpdate.CoreVersion, version.Data);

                client.Send(JsonConvert.SerializeObject(new AgentMessage { Message = AgentMessage.ListDevices }));

                Assert.True(messages.TryTake(out var list, 60000));
                Assert.Equal(AgentMessage.ListDevices, list.Message);
                var devices = JsonConvert.DeserializeObject<AgentDevice[]>(list.Data);
                Assert.Contains(devices, d => d.Name == "FileImport" && d.Endpoint == "/FileImport");
            }
        }
    }
}
