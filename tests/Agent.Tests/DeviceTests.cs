using System;
using System.IO;
using System.Linq;
using Acquisition_Agent.Models;
using Agent.Common.Models;
using Xunit;

namespace Agent.Tests
{
    // The device behaviors with their stand-ins (stubs/Devices, stubs/native). Installed here: DEXIS Polaris (a
    // PolarisRemote.dll where the code looks, which under Mono is the folder "C:\DEXIS\" in the agent's working
    // directory), the KaVo IAM driver (registry version, NciLibraryPath) and the e2v sensor's correction file. No Fusion
    // sensor is connected.
    public class DeviceAgent : CoreAgent, IDisposable
    {
        private static readonly string Polaris = Path.Combine(AgentDirectory, @"C:\DEXIS\");
        private static readonly string[] Variables = { "MONO_REGISTRY_PATH", "FUSION_DEVICES" };
        private static string[] _environment;

        public DeviceAgent() : base(Settings())
        {
        }

        private static (string, string, string)[] Settings()
        {
            Directory.CreateDirectory(Polaris);
            File.WriteAllBytes(Path.Combine(Polaris, "PolarisRemote.dll"), new byte[0]);
            var registry = Path.Combine(Root, "device-registry");
            var iam = Directory.CreateDirectory(Path.Combine(registry, "LocalMachine/software/microsoft/windows/currentversion/app paths/iam"));
            File.WriteAllText(Path.Combine(iam.FullName, "values.xml"), "<values><value name=\"IAMVersion\" type=\"string\">5.12.0</value></values>");

            _environment = Array.ConvertAll(Variables, Environment.GetEnvironmentVariable);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
            Environment.SetEnvironmentVariable("FUSION_DEVICES", "0");
            var e2v = Directory.CreateDirectory(Path.Combine(Root, "e2v")).FullName;
            File.WriteAllBytes(Path.Combine(e2v, "412.raw"), new byte[0]);
            return new[] { ("Cone Beam", "NciLibraryPath", Path.Combine(AgentDirectory, "IAM")), ("Digital Sensor", "e2vCorrectionPath", e2v),
                ("DICOM", "CompressVolumes", "True") };
        }

        public new void Dispose()
        {
            base.Dispose();
            Directory.Delete(Polaris, true);
            for (var i = 0; i < Variables.Length; i++)
                Environment.SetEnvironmentVariable(Variables[i], _environment[i]);
        }
    }

    public class DeviceTests : IClassFixture<DeviceAgent>
    {
        private static T Acquire<T>(Client client, string name, string category)
        {
            client.Acquire(name, category);
            client.Expect("Initialized", "Armed", "Triggered");
            var attributes = client.Data<T>("ImageReady");
            Assert.True(Client.IsJpeg(client.Binary()) && Client.IsJpeg(client.Binary()));
            return attributes;
        }

        [Fact]
        public void DexisSensorAcquiresThroughPolarisWorker()
        {
            using (var client = new Client("/IntraoralSensor"))
                Assert.Equal("AN-000001", Acquire<DeviceAttributes>(client, "DexisSensors", "DigitalSensor").SerialNumber);
        }

        [Fact]
        public void E2vSensorLoadsItsCorrectionFileAndAcquires()
        {
            using (var client = new Client("/IntraoralSensor"))
                Assert.Equal("412", Acquire<DeviceAttributes>(client, "E2VIntraoral", "DigitalSensor").SerialNumber);
        }

        [Fact]
        public void SironaSensorListsItsFamilyFiltersAndAppliesTheChosenOne()
        {
            using (var client = new Client("/IntraoralSensor"))
            {
                byte[] Image()
                {
                    client.Acquire("SironaIOSS", "DigitalSensor");
                    var filters = client.Data<DeviceFilters>("DeviceFilters");
                    Assert.Equal(("General", "Restorative"), (filters.Default, filters.Filters[4]));
                    client.Expect("Initialized", "Armed", "Triggered", "ImageReady");
                    var image = client.Binary();
                    client.Binary();
                    return image;
                }

                var sharpened = Image();
                client.Send("SetDeviceFilter", new DeviceFilter { Filter = "No Filter" });
                Assert.False(sharpened.SequenceEqual(Image()));
            }
        }

        [Fact]
        public void DeviceWithoutSensorReportsItAsTheError()
        {
            using (var client = new Client("/IntraoralSensor"))
            {
                client.Acquire("GendexGxs700", "DigitalSensor");
                client.Expect("Initialized");
                Assert.Equal("No sensors are connected.", (string)client.Expect("Errored")[0]["ErrorDetail"]);
            }
        }

        [Fact]
        public void OwandyPanoramicDibIsSent()
        {
            using (var client = new Client("/DigitalPanCeph"))
                Acquire<DeviceAttributes>(client, "Owandy", "Panoramic");
        }

        [Fact]
        public void ScanXPlateIsSent()
        {
            using (var client = new Client("/PhosphorPlate"))
                Assert.Equal("SX-0041723", Acquire<DeviceAttributes>(client, "ScanX", "PhosphorPlate").SerialNumber);
        }

        [Fact]
        public void KavoConeBeamVolumeIsSentInBlocks()
        {
            using (var client = new Client("/ConeBeam"))
            {
                client.Acquire("KavoDevices", "ThreeDeeVolume");
                client.Expect("Initialized", "Armed", "Triggered", "ImageReady");
                while (client.Frames.TryTake(out var progress, 60000) && !progress.Data.Contains("\"BlockTransfer\""))
                {
                }

                Assert.Equal((byte)'P', client.Binary()[0]);
                Assert.True(Client.IsJpeg(client.Binary()));
            }
        }

        [Fact]
        public void IntraoralCameraTunesAndReportsItsButtons()
        {
            using (var client = new Client("/IntraoralCamera"))
            {
                client.Send("SetParameters", new AcquisitionParameters { Name = "DexisDexcam3", Category = "IntraoralCamera" });
                client.Send("BeginAcquisition", "USB Intraoral Camera");
                client.Send("TuneCamera");
                client.Expect("TuningComplete", "ButtonOne", "ButtonTwo");
            }
        }

        [Fact]
        public void DexcamFourAcquiresThroughDtxStudio()
        {
            using (var client = new Client("/LegacyIntraoralCamera"))
                Assert.Equal("DXC4-3310", Acquire<DeviceAttributes>(client, "DexisDexcam4", "IntraoralCamera").SerialNumber);
        }

        [Fact]
        public void TwainSourceAcquires()
        {
            using (var client = new Client("/Twain"))
                Assert.Equal("Stand-in TWAIN Scanner", Acquire<TwainDeviceAttributes>(client, "Stand-in TWAIN Scanner", "DigitalSensor").SourceName);
        }
    }
}
