using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Acquisition_Agent;
using Agent.Common.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Agent.Tests
{
    // The software bridges with their stand-ins (stubs/Bridges): the programs in bridges/ beside the agent, the cloud
    // stand-in server (with the DTX Studio web API on 4435) and a Medit sign-in made through it. No vendor registry keys:
    // CS Imaging is not installed.
    public class BridgeAgent : CoreAgent, IDisposable
    {
        public static readonly string Bridges = Path.Combine(AgentDirectory, "bridges");
        private static readonly string[] Variables = { "BRIDGE_CLOUD_URL", "PATH", "MONO_REGISTRY_PATH" };
        private static string[] _environment;
        private static Process _cloud;

        public BridgeAgent() : base(Settings())
        {
        }

        private static (string, string, string)[] Settings()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var url = "http://127.0.0.1:" + port;
            _cloud = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AgentDirectory, "../../../../stubs/Bridges/CloudServer/bin", new DirectoryInfo(AgentDirectory).Parent.Name, "net10.0/CloudServer.dll")}\" {port} 4435")
                { UseShellExecute = false, RedirectStandardOutput = true });
            _cloud.StandardOutput.ReadToEndAsync();

            _environment = Array.ConvertAll(Variables, Environment.GetEnvironmentVariable);
            Environment.SetEnvironmentVariable("BRIDGE_CLOUD_URL", url);
            Environment.SetEnvironmentVariable("PATH", Bridges + Path.PathSeparator + _environment[1]);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            var images = Directory.CreateDirectory(Path.Combine(Bridges, "data", "Dexis", "Images")).FullName;
            var mailbox = Directory.CreateDirectory(Path.Combine(Bridges, "data", "SIDEXIS4")).FullName;

            string refreshToken = null;
            using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
                for (var wait = 0; refreshToken == null; wait++)
                    try
                    {
                        var code = Regex.Match(http.GetAsync($"{url}/medit/oauth/authorize?redirect_uri={url}/&state=s").Result.Headers.Location.Query, "code=([^&]*)").Groups[1].Value;
                        refreshToken = (string)JObject.Parse(http.PostAsync(url + "/medit/oauth/token", new FormUrlEncodedContent(new Dictionary<string, string>
                            { ["grant_type"] = "authorization_code", ["code"] = code })).Result.Content.ReadAsStringAsync().Result)["refresh_token"];
                    }
                    catch (AggregateException) when (wait < 60)
                    {
                        Thread.Sleep(500);
                    }

            return new[]
            {
                ("Software Bridge", "DexisApplicationPath", Bridges), ("Software Bridge", "DexisImagesPath", images),
                ("Software Bridge", "SidexisPath", Bridges), ("Software Bridge", "SlidaMailboxPath", mailbox),
                ("Software Bridge", "MeditOAuthBaseUrl", url + "/medit"), ("Software Bridge", "MeditApiBaseUrl", url + "/medit"),
                ("Software Bridge", "MeditRefreshToken", AgentSettings.ProtectString(refreshToken, DataProtectionScope.LocalMachine)),
                ("Software Bridge", "MeditRefreshTokenTimeout", DateTime.Now.AddDays(1).ToString(CultureInfo.InvariantCulture))
            };
        }

        public new void Dispose()
        {
            base.Dispose();
            _cloud.Kill();
            for (var i = 0; i < Variables.Length; i++)
                Environment.SetEnvironmentVariable(Variables[i], _environment[i]);
        }
    }

    public class BridgeTests : IClassFixture<BridgeAgent>
    {
        private static object Patient(string name, string category) => new { Name = name, Category = category, IsSingleAcquisition = true,
            ExternalPatientId = "P-1001", PatientId = 1001, FirstName = "Ann", LastName = "Lee", DateOfBirth = 315532800000, Gender = "Female" };

        private static SoftwareBridgeDeviceAttributes Acquire(Client client, string name, string category)
        {
            client.Acquire(Patient(name, category));
            client.Expect("Initialized", "Armed", "Triggered");
            return client.Data<SoftwareBridgeDeviceAttributes>("ImageReady");
        }

        [Fact]
        public void DexisOpensOnThePatientAndSendsTheImageItSaves()
        {
            using (var client = new Client("/SoftwareBridge"))
            {
                Assert.Equal(new[] { 8, 9 }, Acquire(client, "DexisSoftware", "DigitalSensor").BridgeTeeth);
                Assert.True(Client.IsJpeg(client.Binary()) && Client.IsJpeg(client.Binary()));
            }
        }

        [Fact]
        public void DtxStudioAcquiresOverItsWebApiAndOpensTheImage()
        {
            using (var client = new Client("/SoftwareBridge"))
            {
                var image = Acquire(client, "DtxStudioSoftware", "DigitalSensor");
                Assert.Equal(new[] { 11 }, image.BridgeTeeth);
                Assert.True(Client.IsJpeg(client.Binary()) && Client.IsJpeg(client.Binary()));

                client.Send("OpenImage", new { Name = "DtxStudioSoftware", ExternalPatientId = "P-1001", image.BridgeKey });
                client.Expect("ImageOpened");
            }
        }

        [Fact]
        public void DtxStudioSendsThePreviewOfTheNewVolumeOrSurface()
        {
            foreach (var category in new[] { "ThreeDeeVolume", "ThreeDeeModel" })
                using (var client = new Client("/SoftwareBridge"))
                {
                    Assert.Equal(string.Empty, Acquire(client, "DtxStudioSoftware", category).BridgeKey);
                    Assert.True(Client.IsJpeg(client.Binary()) && Client.IsJpeg(client.Binary()));
                }
        }

        [Fact]
        public void MeditSendsTheModelsOfTheCaseMeditLinkScansForTheSignedInUser()
        {
            using (var client = new Client("/SoftwareBridge"))
            {
                Assert.Equal("UpperJaw.stl", Acquire(client, "MeditSoftware", "ThreeDeeModel").BridgeKey);
                Assert.Equal("solid", Encoding.ASCII.GetString(client.Binary(), 0, 5));
                Assert.True(Client.IsJpeg(client.Binary()));
            }
        }

        [Fact]
        public void BridgePatientOpensDexisOnThePatient()
        {
            using (var client = new Client("/Bridge"))
            {
                client.Send("BridgePatient", new { Bridge = "DexisSoftware", PatientId = 1001, FirstName = "Ann", LastName = "Lee", Gender = "Female" });
                client.Expect("PatientBridged");
            }
            Assert.Contains("PN=1001", File.ReadAllLines(Path.Combine(Path.GetTempPath(), "AcquisitionAgentDexisPatient.txt")));
        }

        [Fact]
        public void BridgePatientSelectsThePatientInSidexisAndNeedsABirthDate()
        {
            var calls = Path.Combine(BridgeAgent.Bridges, "data", "SIDEXIS4", "calls.txt");
            File.Delete(calls);
            using (var client = new Client("/Bridge"))
            {
                client.Send("BridgePatient", new { Bridge = "SidexisSoftware", PatientId = 1001, FirstName = "Ann", LastName = "Lee" });
                Assert.Equal("SIDEXIS requires a patient date of birth!", (string)client.Expect("Errored")[0]["ErrorDetail"]);

                client.Send("BridgePatient", new { Bridge = "SidexisSoftware", PatientId = 1001, FirstName = "Ann", LastName = "Lee", DateOfBirth = 315532800000 });
                client.Expect("PatientBridged");
            }
            for (var wait = 0; wait < 50 && !(File.Exists(calls) && File.ReadAllText(calls).Contains(" A ")); wait++)
                Thread.Sleep(200);
            Assert.Equal(new[] { "N Lee Ann 01.01.1980 1001", "A Lee Ann 01.01.1980 1001" },
                File.ReadAllLines(calls).Select(line => line.Substring(20)).Where(record => record.Length > 1 && record[1] == ' '));
        }

        [Fact]
        public void CarestreamNotInstalledGivesItsError()
        {
            using (var client = new Client("/SoftwareBridge"))
            {
                client.Acquire(Patient("CarestreamSoftware", "DigitalSensor"));
                Assert.Equal("Carestream library could not be initialized!", (string)client.Expect("Errored")[0]["ErrorDetail"]);
            }
        }
    }
}
