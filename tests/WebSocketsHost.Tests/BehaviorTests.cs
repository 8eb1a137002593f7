using System;
using System.IO;
using System.Linq;
using System.Text;
using Agent.Common;
using Agent.Common.Models;
using Agent.Common.WebSockets;
using GalneZo.Common;
using GalneZo.Common.DataAccess;
using Newtonsoft.Json;
using Xunit;

namespace WebSocketsHost.Tests
{
    public class BehaviorTests
    {
        private static readonly string SimulationImages = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SimulationImages");

        [Fact]
        public void UtilityReturnsTheFrameGzipped()
        {
            var data = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("radiograph ", 500)));
            using (var client = new AgentClient("/Utility"))
            {
                client.Send(data);
                client.Send("CompressImage");
                Assert.Equal(data, Utility.DecompressBytes(client.ReceiveBinary()));
            }
        }

        [Fact]
        public void CacheSendsACachedFileAndReportsAMissingOne()
        {
            var bytes = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(Path.Combine(Host.Root, "Cache", "volume.zip"), bytes);
            using (var client = new AgentClient("/Cache"))
            {
                client.Send("RequestCachedImage", "Images/volume.zip");
                Assert.Equal("1", client.ReceiveMessage("BlockTransfer"));
                Assert.Equal(bytes, client.ReceiveBinary());
                Assert.Equal(132, client.ReceiveBinary().Length);
                client.Send("RequestCachedImage", "missing.zip");
                client.ReceiveMessage("CachedImageUnavailable");
            }
        }

        [Fact]
        public void ImageRecoveryStoresRecoversAndRemovesAnImage()
        {
            var attributes = new ImageRecoveryDeviceAttributes { AcquiredTime = "1700000000000", ContentType = "image/png", Category = "DigitalSensor", ExternalPatientId = "E1", PatientId = 7 };
            using (var client = new AgentClient("/ImageRecovery"))
            {
                client.Send(File.ReadAllBytes(Path.Combine(SimulationImages, "FMX_01.png")));
                client.Send("StoreImage", attributes);
                client.Send("SetParameters", new { Name = "Recovery", Category = "DigitalSensor", ToothNumbers = new int[0], RecoverThisPatientOnly = true, ExternalPatientId = "E1" });
                client.Send("BeginAcquisition");
                var recovered = JsonConvert.DeserializeObject<ImageRecoveryDeviceAttributes>(client.ReceiveMessage("ImageReady"));
                Assert.Equal((7L, true), (recovered.PatientId, recovered.IsRecovery));
                Assert.Equal("PNG", Encoding.ASCII.GetString(client.ReceiveBinary(), 1, 3));
                client.ReceiveBinary();
                client.ReceiveMessage("AcquisitionComplete");
                client.Send("RemoveImage", attributes);
            }
            Assert.Empty(Directory.GetFiles(ImageRecoveryBehavior.RecoveryPath));
        }

        [Fact]
        public void SimulationAcquiresASensorImage()
        {
            using (var client = new AgentClient("/Simulation"))
            {
                client.Send("SetParameters", new { Name = "Simulation", Category = "DigitalSensor", ToothNumbers = new[] { 16 }, IsSingleAcquisition = true });
                client.Send("BeginAcquisition");
                client.ReceiveMessage("Initialized");
                client.ReceiveMessage("Armed");
                client.Send("TriggerSimulation");
                client.ReceiveMessage("Triggered");
                Assert.Contains("[16,17,18]", client.ReceiveMessage("ImageReady"));
                Assert.Equal("PNG", Encoding.ASCII.GetString(client.ReceiveBinary(), 1, 3));
                client.ReceiveBinary();
                client.ReceiveMessage("AcquisitionComplete");

                // A colour category (a volume's picture, off Windows) is sanitized in colour, always as JPEG.
                client.Send("SetParameters", new { Name = "Simulation", Category = "ThreeDeeVolume", ToothNumbers = new int[0], IsSingleAcquisition = true });
                client.Send("BeginAcquisition");
                client.ReceiveMessage("Initialized");
                client.ReceiveMessage("Armed");
                client.Send("TriggerSimulation");
                client.ReceiveMessage("Triggered");
                client.ReceiveMessage("ImageReady");
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, client.ReceiveBinary().Take(2));
            }
        }

        [Fact]
        public void SetParametersWithoutDataIsAnsweredWithAnError()
        {
            using (var client = new AgentClient("/Simulation"))
            {
                client.Send("SetParameters");
                Assert.Equal("SetParameters was sent without parameters data!", client.ReceiveMessage<AgentErrorMessage>("Errored").ErrorMessage);
            }
        }

        [Fact]
        public void SimulationAcquisitionIsCancelledWhileWaitingForTheTrigger()
        {
            using (var client = new AgentClient("/Simulation"))
            {
                client.Send("SetParameters", new { Name = "Simulation", Category = "DigitalSensor", ToothNumbers = new int[0], IsSingleAcquisition = true });
                client.Send("BeginAcquisition");
                client.ReceiveMessage("Initialized");
                client.ReceiveMessage("Armed");
                client.Send("CancelAcquisition");
                client.ReceiveMessage("AcquisitionCancelled");
            }
        }

        [Fact]
        public void PhosphorPlateSimulationScansOnePlate()
        {
            using (var client = new AgentClient("/PhosphorPlateSimulation"))
            {
                client.Send("SetParameters", new { Name = "PhosphorPlateSimulation", Category = "PhosphorPlate", ToothNumbers = new[] { 36 }, IsSingleAcquisition = true });
                client.Send("BeginAcquisition");
                client.ReceiveMessage("Initialized");
                client.ReceiveMessage("Armed");
                client.ReceiveMessage("Triggered");
                Assert.Contains("[36,37,38]", client.ReceiveMessage("ImageReady"));
                Assert.Equal("PNG", Encoding.ASCII.GetString(client.ReceiveBinary(), 1, 3));
                client.ReceiveBinary();
                client.ReceiveMessage("AcquisitionComplete");
            }
        }

        [Fact]
        public void SyncFindsAndListsOfflinePatients()
        {
            // The offline database the way the web server creates it: the file, then the shipped scripts.
            string path = Path.Combine(SyncBehavior.SyncPath, "GalneZo.vdb6");
            DataStore.SetConnectionString("Data Source=" + path + ";Pooling=true;Open Mode=SingleProcessReadWrite", DataProvider.VistaDB);
            DataStore.CreateVistaDbDatabase(path);
            foreach (string name in new[] { "CreateTables.sql", "CreateTables.VistaDB.sql", "CreateIdentities.VistaDB.sql", "InsertData.sql", "InsertOfflineData.VistaDB.sql" })
                Assert.Empty(DataStore.RunSqlScript(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", name)));
            long patientId = Patient.AddPatient(0, "Ada", null, "Lovelace", null, null, null, "F", null);
            Exam.AddExam(0, 0, 0, 0, patientId, ExamCategory.IntraoralXray, "D0210", null, Template.FmxEighteen, "FMX", null, "UTC");
            DataStore.ClearConnectionPools();

            using (var client = new AgentClient("/Sync"))
            {
                client.Send("CheckForOfflineExams");
                client.ReceiveMessage("OfflineExamsAreAvailable");
                client.Send("ListOfflinePatients");
                var patient = JsonConvert.DeserializeObject<OfflinePatient[]>(client.ReceiveMessage("ListOfflinePatients")).Single();
                Assert.Equal((patientId, "Lovelace", 0L), (patient.PatientId, patient.LastName, patient.DateOfBirth));
            }
        }

        [Fact]
        public void ShareHandsTheRetaggedVolumeToTheTargetFolder()
        {
            File.Copy(Path.Combine(SimulationImages, "VOLUME_01.dcm"), Path.Combine(CacheBehavior.CachePath, "shared.dcm"), true);
            using (var client = new AgentClient("/Share"))
            {
                client.Send("ListDevices");
                Assert.Equal("Folder", JsonConvert.DeserializeObject<ShareDevice[]>(client.ReceiveMessage("ListDevices")).Single().Name);
                client.Send("ShareImage", new { Name = "Folder", ImagePath = "1/2/shared.dcm", ExternalPatientId = "X9", FirstName = "Ann", LastName = "Lee", Gender = "Female" });
                client.ReceiveMessage("ImageShared");
            }
            var dataset = FellowOakDicom.DicomFile.Open(Path.Combine(ShareBehavior.TargetPath, "shared.dcm")).Dataset;
            Assert.Equal(("X9", "Lee^Ann"), (dataset.GetString(FellowOakDicom.DicomTag.PatientID), dataset.GetString(FellowOakDicom.DicomTag.PatientName)));
        }
    }
}
