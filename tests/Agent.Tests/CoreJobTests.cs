using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Acquisition_Agent;
using Acquisition_Agent.Models;
using Agent.Common;
using Agent.Common.Models;
using BitFactory.Logging;
using GalneZo.Common;
using GalneZo.Common.DataAccess;
using IniParser;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;
using WebSocketSharp;
using Xunit;
using AcquisitionBehavior = Acquisition_Agent.Behaviors.AcquisitionBehavior;
using Label = System.Windows.Forms.Label;
using Format = GalneZo.Common.DataAccess.Format;

namespace Agent.Tests
{
    // The agent's core jobs as the web page drives them. The agent reads its INI once at start, so each fixture writes
    // its settings, starts the agent and puts the INI back.
    public class CoreAgent : IDisposable
    {
        public static readonly string AgentDirectory = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../../../001_AcquisitionAgent/bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name,
            new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Name));
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "agent-core-tests");
        public static readonly string Files = Path.Combine(Root, "files");
        private readonly AgentProcess _agent;

        public CoreAgent() : this(("Debug", "RandomizeSimulationImages", "False"), ("DICOM", "CompressVolumes", "True"))
        {
        }

        protected CoreAgent(params (string Section, string Key, string Value)[] settings)
        {
            Directory.CreateDirectory(Files);
            // The agent takes the offline content root only when the folder is there at its start.
            Directory.CreateDirectory(Path.Combine(Root, "offline"));
            var images = Path.Combine(AgentDirectory, "SimulationImages");
            File.Copy(Path.Combine(images, "FMX_01.png"), Path.Combine(Files, "a.png"), true);
            File.Copy(Path.Combine(images, "MODEL_01.ply"), Path.Combine(Files, "m.ply"), true);
            File.Copy(Path.Combine(images, "VOLUME_01.dcm"), Path.Combine(Files, "v.dcm"), true);
            File.Copy(Path.Combine(images, "VOLUME_01.dcm"), Path.Combine(Files, "w.dcm"), true);
            File.WriteAllText(Path.Combine(Files, "s.stl"), "solid t\nendsolid t\n");
            using (var image = Image.Load(Path.Combine(Files, "a.png")))
            {
                image.SaveAsJpeg(Path.Combine(Files, "b.jpg"));
                image.SaveAsTiff(Path.Combine(Files, "c.tif"));
            }

            var ini = Path.Combine(AgentDirectory, "Acquisition Agent.ini");
            var original = File.Exists(ini) ? File.ReadAllBytes(ini) : null;
            var parser = new FileIniDataParser();
            var data = original == null ? new IniParser.Model.IniData() : parser.ReadFile(ini);
            foreach (var (section, key, value) in settings.Concat(new[] { ("File Import", "InitialDirectory", Files),
                ("Debug", "OfflineContentRootPath", Path.Combine(Root, "offline")), ("Debug", "RetainLastVolume", "True"),
                ("Cone Beam", "ThreeDeeVolumeDownloadDirectory", Path.Combine(Root, "download")), ("Software Bridge", "RealGUIDEPath", "/bin/true") }))
                data[section][key] = value;
            parser.WriteFile(ini, data);
            try
            {
                _agent = new AgentProcess();
            }
            finally
            {
                if (original == null)
                    File.Delete(ini);
                else
                    File.WriteAllBytes(ini, original);
            }
        }

        public void Dispose() => _agent.Dispose();

        // Answers the open-file dialog under Xvfb: types into its file-name box (names in quotes pick several).
        public static void Choose(string text)
        {
            foreach (var arguments in new[] { "search --sync --name \"^Import File$\" mousemove --window %1 20 20 sleep 0.5 " +
                $"type --delay 5 \"{text.Replace("\"", "\\\"")}\"", "key Return" })
                using (var xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardError = true }))
                {
                    xdotool.StandardError.ReadToEndAsync();
                    Assert.True(xdotool.WaitForExit(30000), "no open-file dialog");
                }
        }
    }

    public sealed class Client : IDisposable
    {
        private readonly WebSocket _socket;
        public readonly BlockingCollection<MessageEventArgs> Frames = new BlockingCollection<MessageEventArgs>();

        public Client(string path, string scheme = "ws")
        {
            _socket = new WebSocket(scheme + "://127.0.0.1:8844" + path);
            if (scheme == "wss")
                _socket.SslConfiguration.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            _socket.OnMessage += (sender, e) => Frames.Add(e);
            _socket.Connect();
        }

        public void Send(string message, object data = null) => _socket.Send(JsonConvert.SerializeObject(
            new AgentMessage { Message = message, Data = data == null ? null : data as string ?? JsonConvert.SerializeObject(data) }));

        public void Send(byte[] data) => _socket.Send(data);

        public JObject[] Expect(params string[] messages) => messages.Select(message =>
        {
            Assert.True(Frames.TryTake(out var e, 60000), "no " + message);
            Assert.True(e.IsText, $"binary instead of {message}");
            var json = JObject.Parse(e.Data);
            Assert.True(message == (string)json["Message"], $"{json} instead of {message}");
            return json;
        }).ToArray();

        public T Data<T>(string message) => JsonConvert.DeserializeObject<T>((string)Expect(message)[0]["Data"]);

        public byte[] Binary()
        {
            Assert.True(Frames.TryTake(out var e, 60000), "no binary frame");
            Assert.True(e.IsBinary, e.Data);
            return e.RawData;
        }

        public void Acquire(string name, string category, params int[] teeth) => Acquire(new { Name = name, Category = category,
            IsSingleAcquisition = true, ToothNumbers = teeth, ExternalPatientId = "P1", PatientId = 7, Gender = "Female" });

        public void Acquire(object parameters)
        {
            Send("SetParameters", parameters);
            Send("BeginAcquisition");
        }

        public static bool IsJpeg(byte[] bytes) => bytes[0] == 0xFF && bytes[1] == 0xD8;

        public void Dispose() => _socket.Close();
    }

    public class CoreJobTests : IClassFixture<CoreAgent>
    {
        private static readonly string Files = CoreAgent.Files;

        private static void ExpectImage(Client client, string category, params int[] teeth)
        {
            var attributes = client.Data<SimulationDeviceAttributes>("ImageReady");
            Assert.Equal(category, attributes.Category);
            Assert.Subset(attributes.ToothNumbers.ToHashSet(), teeth.ToHashSet());
            Assert.True(Client.IsJpeg(client.Binary()) && Client.IsJpeg(client.Binary()));
        }

        [Fact]
        public void SimulationSendsEveryCategoryOfItsCatalogue()
        {
            foreach (var (category, teeth) in new[] { ("DigitalSensor", new[] { 16 }), ("Panoramic", new int[0]), ("Cephalometric", new int[0]),
                ("PhosphorPlate", new int[0]), ("DigitalSensor", new[] { 11, 12, 13, 14, 15, 16, 17, 18, 21, 22 }), ("ThreeDeeVolume", new int[0]) })
                using (var client = new Client("/Simulation"))
                {
                    client.Acquire("Simulation", category, teeth);
                    client.Expect("Initialized", "Armed");
                    client.Send("TriggerSimulation");
                    client.Expect("Triggered");
                    ExpectImage(client, category, teeth);
                }

            using (var client = new Client("/Simulation"))
            {
                client.Acquire("Simulation", "ThreeDeeModel");
                client.Expect("Initialized", "Armed", "Triggered", "ImageReady");
                Assert.Equal("ply", Encoding.ASCII.GetString(client.Binary(), 0, 3));
                Assert.True(Client.IsJpeg(client.Binary()));

                client.Acquire("Sensor9", "DigitalSensor");
                Assert.Equal("Unknown device name: Sensor9 in SimulationBehavior BeginAcquisition.", (string)client.Expect("Errored")[0]["ErrorMessage"]);
            }
        }

        [Fact]
        public void SimulationTakesUpdatedTeethAndCancels()
        {
            using (var client = new Client("/Simulation"))
            {
                client.Acquire("Simulation", "DigitalSensor");
                client.Expect("Initialized", "Armed");
                client.Send("SetUpdatedToothNumbers", new[] { 36, 37 });
                client.Send("TriggerSimulation");
                client.Expect("Triggered");
                ExpectImage(client, "DigitalSensor", 36, 37);

                client.Send("BeginAcquisition");
                client.Expect("Initialized", "Armed");
                client.Send("CancelAcquisition");
                Thread.Sleep(600);
                client.Send("TriggerSimulation");
                Assert.False(client.Frames.TryTake(out _, 2000));
            }
        }

        [Fact]
        public void PhosphorPlateSimulationScansAPlate()
        {
            using (var client = new Client("/PhosphorPlateSimulation"))
            {
                client.Acquire("PhosphorPlateSimulation", "PhosphorPlate", 16, 17, 18);
                client.Expect("Initialized", "Armed", "Triggered");
                ExpectImage(client, "PhosphorPlate", 16, 17, 18);

                client.Send("SetParameters", "null");
                Assert.Equal("Errored", (string)client.Expect("Errored")[0]["Message"]);
            }
        }

        [Fact]
        public void FileImportReadsImagesAndModelsAndRefusesTheWrongKind()
        {
            using (var client = new Client("/FileImport"))
            {
                foreach (var file in new[] { "a.png", "b.jpg", "c.tif", "v.dcm" })
                {
                    client.Acquire("FileImport", "DigitalSensor");
                    client.Expect("Initialized", "Armed");
                    CoreAgent.Choose(Path.Combine(Files, file));
                    client.Expect("Triggered");
                    Assert.Equal(Path.Combine(Files, file), client.Data<FileImportDeviceAttributes>("ImageReady").ImportPath);
                    Assert.True(Client.IsJpeg(client.Binary()) && Client.IsJpeg(client.Binary()));
                }

                foreach (var (file, magic) in new[] { ("m.ply", "ply"), ("s.stl", "sol") })
                {
                    client.Acquire("FileImport", "ThreeDeeModel");
                    client.Expect("Initialized", "Armed");
                    CoreAgent.Choose(Path.Combine(Files, file));
                    client.Expect("Triggered", "ImageReady");
                    Assert.Equal(magic, Encoding.ASCII.GetString(client.Binary(), 0, 3));
                    Assert.True(Client.IsJpeg(client.Binary()));
                }

                foreach (var (file, category) in new[] { ("m.ply", "DigitalSensor"), ("a.png", "ThreeDeeModel") })
                {
                    client.Acquire("FileImport", category);
                    client.Expect("Initialized", "Armed");
                    CoreAgent.Choose(Path.Combine(Files, file));
                    client.Expect("Triggered");
                    Assert.Equal("An error occurred during file import of file: " + Path.Combine(Files, file),
                        (string)client.Expect("Errored")[0]["ErrorDetail"]);
                }
            }
        }

        [Fact]
        public void MultiFileImportSendsEachFileAndReportsTheBadOne()
        {
            using (var client = new Client("/MultiFileImport"))
            {
                client.Acquire(new { Name = "PhosphorPlateFileImport", Category = "PhosphorPlate", IsSingleAcquisition = false, ToothNumbers = new int[0] });
                client.Expect("Initialized", "Armed");
                CoreAgent.Choose("\"a.png\" \"b.jpg\" \"c.tif\" \"v.dcm\" \"m.ply\"");
                client.Expect("Triggered");
                foreach (var file in new[] { "a.png", "b.jpg", "c.tif", "v.dcm" })
                {
                    Assert.Equal(Path.Combine(Files, file), client.Data<FileImportDeviceAttributes>("ImageReady").ImportPath);
                    Assert.True(Client.IsJpeg(client.Binary()) && Client.IsJpeg(client.Binary()));
                }
                Assert.Equal("An error occurred during file import of file: " + Path.Combine(Files, "m.ply"), (string)client.Expect("Errored")[0]["ErrorMessage"]);

                client.Acquire(new { Name = "FileImport", Category = "ThreeDeeModel", ToothNumbers = new int[0] });
                client.Expect("Initialized", "Armed");
                CoreAgent.Choose("\"m.ply\" \"s.stl\"");
                foreach (var magic in new[] { "ply", "sol" })
                {
                    client.Expect("Triggered", "ImageReady");
                    Assert.Equal(magic, Encoding.ASCII.GetString(client.Binary(), 0, 3));
                    Assert.True(Client.IsJpeg(client.Binary()));
                }
            }
        }

        [Fact]
        public void VolumeImportCompressesAnonymizesCombinesAndRetains()
        {
            using (var client = new Client("/FileImport"))
            {
                client.Acquire("FileImport", "ThreeDeeVolume");
                client.Expect("Initialized", "Armed");
                CoreAgent.Choose("\"v.dcm\" \"w.dcm\"");
                client.Expect("Triggered");
                Assert.Equal(Files, client.Data<FileImportDeviceAttributes>("ImageReady").ImportPath);
                client.Expect("Compressing", "Compressing", "Anonymizing", "Anonymizing", "Combining", "Combining");
                Assert.Equal(1, client.Data<int>("BlockTransfer"));
                using (var zip = new ZipArchive(new MemoryStream(client.Binary())))
                    foreach (var entry in zip.Entries)
                    {
                        var path = Path.Combine(CoreAgent.Root, entry.Name);
                        entry.ExtractToFile(path, true);
                        Assert.Contains("1.2.840.10008.1.2.4.70", File.ReadAllText(path));
                        Assert.Equal("", FellowOakDicom.DicomFile.Open(path).Dataset.GetString(FellowOakDicom.DicomTag.PatientID));
                    }
                Assert.Equal(2, Directory.GetFiles(Path.Combine(Path.GetTempPath(), "AgentRetainedVolume")).Length);
                Assert.True(Client.IsJpeg(client.Binary()));

                client.Acquire("FileImport", "ThreeDeeVolume");
                client.Expect("Initialized", "Armed");
                CoreAgent.Choose(Path.Combine(Files, "a.png"));
                client.Expect("Triggered");
                Assert.Equal("No valid volume files were selected.", (string)client.Expect("Errored")[0]["ErrorDetail"]);
            }
        }

        [Fact]
        public void ImageRecoveryStoresResendsAndRemovesImages()
        {
            var patient = Guid.NewGuid().ToString("N");
            var times = new[] { patient + "1", patient + "2" };
            using (var client = new Client("/ImageRecovery"))
            {
                client.Send("StoreImage", new { AcquiredTime = times[0], ContentType = "image/png" });
                Assert.Equal("Image data not available for storage!", (string)client.Expect("Errored")[0]["ErrorDetail"]);

                for (var i = 0; i < 2; i++)
                {
                    client.Send(File.ReadAllBytes(Path.Combine(Files, "a.png")));
                    client.Send("StoreImage", new { AcquiredTime = times[i], ContentType = "image/png", Category = "DigitalSensor", ExternalPatientId = patient + i, PatientId = i });
                }
                client.Acquire(new { Name = "Recovery", Category = "DigitalSensor", ToothNumbers = new int[0], ExternalPatientId = patient + 1, RecoverThisPatientOnly = true });
                var recovered = client.Data<ImageRecoveryDeviceAttributes>("ImageReady");
                Assert.Equal((times[1], true, 1L), (recovered.AcquiredTime, recovered.IsRecovery, recovered.PatientId));
                Assert.True(Client.IsJpeg(client.Binary()) && Client.IsJpeg(client.Binary()));
                Assert.False(client.Frames.TryTake(out _, 1000));

                foreach (var time in times)
                    client.Send("RemoveImage", new { AcquiredTime = time, ContentType = "image/png" });
                client.Send("BeginAcquisition");
                Assert.False(client.Frames.TryTake(out _, 2000));

                client.Acquire(new { Name = "Sensor", Category = "DigitalSensor", ToothNumbers = new int[0] });
                Assert.Equal("Unknown device name: Sensor in ImageRecoveryBehavior BeginAcquisition.", (string)client.Expect("Errored")[0]["ErrorMessage"]);
            }
        }

        [Fact]
        public void RecoveredVolumeMovesToTheCacheAndIsServedOnce()
        {
            var guid = Guid.NewGuid().ToString("N");
            using (var import = new Client("/FileImport"))
            {
                import.Acquire("FileImport", "ThreeDeeVolume");
                import.Expect("Initialized", "Armed");
                CoreAgent.Choose(Path.Combine(Files, "v.dcm"));
                import.Expect("Triggered", "ImageReady", "Compressing", "Anonymizing", "BlockTransfer");
                var volume = import.Binary();

                using (var client = new Client("/ImageRecovery"))
                {
                    client.Send("StoreImage", new { AcquiredTime = guid, ContentType = "application/dicom", Category = "ThreeDeeVolume", ExternalPatientId = guid });
                    client.Acquire(new { Name = "Recovery", Category = "ThreeDeeVolume", ToothNumbers = new int[0], ExternalPatientId = guid, RecoverThisPatientOnly = true });
                    client.Expect("ImageReady", "BlockTransfer");
                    Assert.Equal(volume, client.Binary());
                    Assert.True(Client.IsJpeg(client.Binary()));
                    client.Send("RemoveImage", new { AcquiredTime = guid, ContentType = "application/dicom", GUID = guid });
                }

                using (var cache = new Client("/Cache"))
                {
                    cache.Send("RequestCachedImage", "1/2/" + guid + ".dcm");
                    cache.Expect("BlockTransfer");
                    Assert.Equal(volume, cache.Binary());
                    Assert.Equal(132, cache.Binary().Length);
                    cache.Send("RequestCachedImage", "1/2/" + guid + ".dcm");
                    cache.Expect("CachedImageUnavailable");
                }
            }
        }

        [Fact]
        public void UtilityCompressesTheImageItWasSent()
        {
            using (var client = new Client("/Utility"))
            {
                client.Send("CompressImage");
                Assert.Equal("Image data not available for compression!", (string)client.Expect("Errored")[0]["ErrorDetail"]);

                var image = File.ReadAllBytes(Path.Combine(Files, "a.png"));
                client.Send(image);
                client.Send("CompressImage");
                using (var gzip = new GZipStream(new MemoryStream(client.Binary()), CompressionMode.Decompress))
                using (var result = new MemoryStream())
                {
                    gzip.CopyTo(result);
                    Assert.Equal(image, result.ToArray());
                }
            }
        }

        [Fact]
        public void SettingsSavesAndReturnsWorkstationSettings()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Acquisition Agent", "WorkstationSettings.json");
            var original = File.Exists(path) ? File.ReadAllText(path) : null;
            try
            {
                using (var client = new Client("/Settings"))
                {
                    var settings = "{\"Sensor\":\"" + Guid.NewGuid() + "\"}";
                    client.Send("SaveWorkstationSettings", settings);
                    client.Send("GetWorkstationSettings");
                    Assert.Equal(settings, (string)client.Expect("WorkstationSettingsRetrieved")[0]["Data"]);

                    client.Send("SaveWorkstationSettings", "{Sensor");
                    Assert.Equal("Cannot save invalid JSON to workstation settings", (string)client.Expect("Errored")[0]["ErrorMessage"]);
                }
            }
            finally
            {
                if (original == null)
                    File.Delete(path);
                else
                    File.WriteAllText(path, original);
            }
        }

        [Fact]
        public void ShareDownloadsACachedVolumeRetaggedForThePatient()
        {
            var cache = Path.Combine(CoreAgent.AgentDirectory, "Cache");
            var download = Path.Combine(CoreAgent.Root, "download");
            Directory.CreateDirectory(cache);
            Directory.CreateDirectory(download);
            var name = Guid.NewGuid().ToString("N");
            // VOLUME_01 with 40 frames, so its pixel data is larger than fo-dicom's 64 KB "large value".
            var volume = File.ReadAllBytes(Path.Combine(Files, "v.dcm"));
            Encoding.ASCII.GetBytes("40").CopyTo(volume, 650);
            BitConverter.GetBytes(40 * 32 * 32 * 2).CopyTo(volume, 780);
            File.WriteAllBytes(Path.Combine(cache, name + ".dcm"), volume.Concat(new byte[39 * 32 * 32 * 2]).ToArray());
            using (var zip = ZipFile.Open(Path.Combine(cache, name + ".zip"), ZipArchiveMode.Create))
                foreach (var entry in new[] { "v.dcm", "w.dcm", "notes.txt" })
                    zip.CreateEntryFromFile(Path.Combine(Files, "v.dcm"), entry);

            using (var client = new Client("/Share"))
            {
                client.Send("ListDevices");
                Assert.Contains("Download", client.Data<ShareDevice[]>("ListDevices").Select(device => device.Name));

                var patient = new { ExternalPatientId = "EXT9", FirstName = "Ada", LastName = "Lovelace", DateOfBirth = 327110400000L, Gender = "Female", Name = "Download" };
                client.Send("ShareImage", new { patient.ExternalPatientId, patient.FirstName, patient.LastName, patient.DateOfBirth, patient.Gender, patient.Name, ImagePath = "1/2/" + name + ".dcm" });
                client.Expect("ImageShared");
                var dataset = FellowOakDicom.DicomFile.Open(Path.Combine(download, name + ".dcm")).Dataset;
                Assert.Equal(("EXT9", "Lovelace^Ada", "19800514", "F"), (dataset.GetString(FellowOakDicom.DicomTag.PatientID),
                    dataset.GetString(FellowOakDicom.DicomTag.PatientName), dataset.GetString(FellowOakDicom.DicomTag.PatientBirthDate), dataset.GetString(FellowOakDicom.DicomTag.PatientSex)));
                Assert.True(new FileInfo(Path.Combine(download, name + ".dcm")).Length > 40 * 32 * 32 * 2);

                client.Send("ShareImage", new { patient.ExternalPatientId, patient.Name, ImagePath = "1/2/" + name + ".zip" });
                client.Expect("ImageShared");
                Assert.True(File.Exists(Path.Combine(download, name, "v.dcm")));

                client.Send("ShareImage", new { patient.ExternalPatientId, patient.Name, ImagePath = "1/2/missing.dcm" });
                Assert.Equal("An error occurred while retrieving the volume", (string)client.Expect("Errored")[0]["ErrorDetail"]);

                // 3DIEMME gets the list of volume files; /bin/true stands for the viewer.
                client.Send("ShareImage", new { patient.ExternalPatientId, Name = "3DIEMME", ImagePath = "1/2/" + name + ".dcm" });
                client.Expect("ImageShared");
                Assert.Equal(Path.Combine(CoreAgent.AgentDirectory, "Share", name + ".dcm"), File.ReadAllText(Path.Combine(Path.GetTempPath(), "realGuideInput.txt")));
                // The archive's other files are cleaned up with its folder, so it shares again.
                for (var pass = 0; pass < 2; pass++)
                {
                    client.Send("ShareImage", new { patient.ExternalPatientId, Name = "3DIEMME", ImagePath = "1/2/" + name + ".zip" });
                    client.Expect("ImageShared");
                }
                Assert.Equal(new[] { "v.dcm", "w.dcm" }, File.ReadAllLines(Path.Combine(Path.GetTempPath(), "realGuideInput.txt")).Select(Path.GetFileName).OrderBy(file => file));
            }
            File.Delete(Path.Combine(cache, name + ".dcm"));
            File.Delete(Path.Combine(cache, name + ".zip"));
        }

        [Fact]
        public void SyncListsSendsAndRemovesOfflineExams()
        {
            var content = Path.Combine(CoreAgent.Root, "offline");
            var sync = Path.Combine(content, "App_Data");
            if (Directory.Exists(sync))
                Directory.Delete(sync, true);
            Directory.CreateDirectory(Path.Combine(sync, "1"));
            var scripts = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../004_GalneZoCore/App_Data");
            DataStore.SetConnectionString("Data Source=" + Path.Combine(sync, "GalneZo.vdb6") + ";Pooling=true;Open Mode=SingleProcessReadWrite", DataProvider.VistaDB);
            DataStore.CreateVistaDbDatabase(DataStore.GetVistaDbDatabasePath());
            foreach (var script in new[] { "CreateTables.sql", "CreateTables.VistaDB.sql", "CreateIdentities.VistaDB.sql", "InsertData.sql", "InsertOfflineData.VistaDB.sql" })
                Assert.Empty(DataStore.RunSqlScript(Path.Combine(scripts, script)));
            long patientId = Patient.AddPatient(0, "Ada", null, "Lovelace", null, null, null, "F", null);
            var exams = new[] { "FMX", "BWX" }.Select(name => Exam.AddExam(0, 0, 0, 0, patientId, ExamCategory.IntraoralXray, "D0210", null, Template.FmxEighteen, name, null, "UTC")).ToArray();
            var acquired = new DateTime(2001, 2, 3, 4, 5, 6, DateTimeKind.Utc);
            foreach (var (exam, file, seconds) in new[] { (exams[0], "a", 0), (exams[0], "b", 1), (exams[1], "c", 2) })
            {
                ExamImage.AddSingleExamImage(0, 0, 0, patientId, exam, ImageCategory.DigitalSensor, AcquisitionDevice.Simulation, Rotation.None, Format.Png, Format.Jpeg,
                    Filter.None, acquired.AddSeconds(seconds), "UTC", new[] { 3 }, "{}", "1/" + file + ".png", 640, 480, "hash", "1/" + file + "_t.jpg", 64, 48, true);
                File.Copy(Path.Combine(Files, "a.png"), Path.Combine(sync, "1", file + ".png"));
                if (file != "c")
                    File.Copy(Path.Combine(Files, "b.jpg"), Path.Combine(sync, "1", file + "_t.jpg"));
            }
            // Two models of another patient captured in the same millisecond.
            long scanPatientId = Patient.AddPatient(0, "Bo", null, "Scan", null, null, null, "M", null);
            long scan = Exam.AddExam(0, 0, 0, 0, scanPatientId, ExamCategory.ThreeDeeModel, "D0470", null, Template.None, "Scan", null, "UTC");
            foreach (var file in new[] { "m", "n" })
            {
                ExamImage.AddSingleExamImage(0, 0, 0, scanPatientId, scan, ImageCategory.ThreeDeeModel, AcquisitionDevice.Simulation, Rotation.None, Format.Stl, Format.Jpeg,
                    Filter.None, acquired.AddSeconds(3), "UTC", new int[0], "{}", "1/" + file + ".stl", 0, 0, "hash", "1/" + file + "_t.jpg", 64, 48, true);
                var model = Encoding.ASCII.GetBytes("solid " + file);
                using (var gzip = new GZipStream(File.Create(Path.Combine(sync, "1", file + ".stl")), CompressionMode.Compress))
                    gzip.Write(model, 0, model.Length);
            }
            DataStore.ClearConnectionPools();
            var recoveredModel = Path.Combine(CoreAgent.AgentDirectory, "Recovery", acquired.AddSeconds(3).ToEpochMilliseconds() + ".stl");
            File.Delete(recoveredModel);
            var recovered = new[] { 0, 1 }.Select(seconds => Path.Combine(CoreAgent.AgentDirectory, "Recovery", acquired.AddSeconds(seconds).ToEpochMilliseconds() + ".png")).ToArray();
            Array.ForEach(recovered, File.Delete);

            using (var client = new Client("/Sync"))
            {
                client.Send("OfflineInfo", new OfflineInfo { CountryCode = "DE", ToothNotation = "FDI", Timezone = "UTC" });
                client.Send("CheckForOfflineExams");
                client.Expect("OfflineExamsAreAvailable");
                // The second model keeps its file and row rather than overwrite the first's recovery copy.
                client.Send("HideProcedure", scan);
                Assert.Equal("FDI", JsonConvert.DeserializeObject<OfflineInfo>(File.ReadAllText(Path.Combine(content, "offline.json"))).ToothNotation);

                client.Send("ListOfflinePatients");
                var patient = client.Data<OfflinePatient[]>("ListOfflinePatients").Single();
                Assert.Equal((patientId, "Lovelace", 0L, 3), (patient.PatientId, patient.LastName, patient.DateOfBirth, patient.OfflineImageCount));
                client.Send("ListOfflineExams", patient);
                Assert.Equal(new[] { ("FMX", 2), ("BWX", 1) }, client.Data<OfflineExam[]>("ListOfflineExams").Select(exam => (exam.Name, exam.OfflineImageCount)));

                foreach (var (exam, count) in new[] { (exams[0], 2), (exams[1], 0) })
                {
                    client.Send("ListOfflineImages", new OfflineExam { ExamId = exam });
                    for (var i = 0; i < count; i++)
                    {
                        Assert.StartsWith("1/", client.Data<OfflineImage>("ImageReady").ImagePath);
                        Assert.Equal(File.ReadAllBytes(Path.Combine(Files, "a.png")), client.Binary());
                        Assert.True(Client.IsJpeg(client.Binary()));
                    }
                    client.Expect("AcquisitionComplete");
                }

                client.Send("HideProcedure", exams[0]);
                client.Send("ListOfflinePatients");
                Assert.Equal(1, client.Data<OfflinePatient[]>("ListOfflinePatients").Single().OfflineImageCount);
                Assert.True(recovered.All(File.Exists));
                var keptModel = new[] { "m", "n" }.Single(file => File.Exists(Path.Combine(sync, "1", file + ".stl")));
                Assert.Equal("solid " + (keptModel == "m" ? "n" : "m"), File.ReadAllText(recoveredModel));
                Assert.False(File.Exists(Path.Combine(sync, "1", "a.png")));

                client.Send("ProcedureSynced", exams[1]);
                client.Send("ListOfflinePatients");
                Assert.Empty(client.Data<OfflinePatient[]>("ListOfflinePatients"));
            }
            Array.ForEach(recovered.Append(recoveredModel).ToArray(), File.Delete);
        }

        [Fact]
        public void AgentIgnoresAnUpdateUrlWithABadSignature()
        {
            using (var client = new Client("/Agent"))
            {
                client.Expect("AgentVersion");
                var url = Convert.ToBase64String(Encoding.UTF8.GetBytes("http://127.0.0.1:1"));
                client.Send("UpdateUrl", new AutoUpdateUrl { BaseUrl = url, Signature = Convert.ToBase64String(new byte[256]) });
                client.Send("UpdateUrl", "null");
                client.Send("ListDevices");
                client.Expect("ListDevices");

                client.Send("UpdateUrl", new AutoUpdateUrl { BaseUrl = url, Signature = "not base64" });
                Assert.Equal("An error has occurred during an OnMessage event.", (string)client.Expect("Errored")[0]["ErrorMessage"]);
            }
        }

        [Fact]
        public void UpdateChecksCompareTheVersionFileWithTheAgent()
        {
            MessageBroker.Logger = MessageBroker.Logger ?? new CompositeLogger();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8871/");
            listener.Start();
            try
            {
                foreach (var (minimum, current, older, updateFound) in new[] { ("1.0", "99.0", false, true), ("99.0", "99.0", true, true), ("1.0", "1.0", false, false) })
                {
                    void Serve() => listener.BeginGetContext(result =>
                    {
                        var context = listener.EndGetContext(result);
                        var body = Encoding.UTF8.GetBytes($"[Version]\nMinimum = {minimum}\nCurrent = {current}\n");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }, null);
                    Serve();
                    Assert.Equal(older, AutoUpdate.PerformMinimumAutoUpdateCheck("http://127.0.0.1:8871"));
                    Serve();
                    Assert.Equal(updateFound, AutoUpdate.PerformCurrentAutoUpdateCheck("http://127.0.0.1:8871"));
                }
            }
            finally
            {
                listener.Stop();
            }
        }

    }

    // The update dialog reads its text through the settings, which the agent writes back at exit and reads at its next start.
    public class AutoUpdateSettingsTests
    {
        [Fact]
        public void UpdateDialogShowsItsTextAndTheSettingsSurviveARestart()
        {
            AgentSettings.IniData = new IniParser.Model.IniData();
            AgentSettings.AutoUpdateUrl = "http://127.0.0.1:8871";
            using (var dialog = new AutoUpdateDialog())
                Assert.Contains("Acquisition Agent.\n\nDo you want", dialog.Controls.OfType<Label>().Single().Text);
            try
            {
                AgentSettings.SaveIni();
                AgentSettings.LoadIni();
                Assert.Equal("http://127.0.0.1:8871", AgentSettings.AutoUpdateUrl);
            }
            finally
            {
                File.Delete(AgentSettings.GlobalSettingsPath);
            }
        }
    }

    // /Simulation as RandomizedSimulationBehavior (RandomizeSimulationImages) and volumes decompressed (CompressVolumes off).
    public class RandomizedAgent : CoreAgent
    {
        public RandomizedAgent() : base(("Debug", "RandomizeSimulationImages", "True"), ("DICOM", "CompressVolumes", "False"))
        {
        }
    }

    public class CoreJobSettingTests : IClassFixture<RandomizedAgent>
    {
        [Fact]
        public void RandomizedSimulationAltersTheSampleImage()
        {
            AgentSettings.IniData = new IniParser.Model.IniData();
            var sample = AcquisitionBehavior.SanitizeImage(File.ReadAllBytes(Path.Combine(CoreAgent.AgentDirectory, "SimulationImages", "FMX_01.png")), "DigitalSensor", "Simulation");
            using (var client = new Client("/Simulation"))
            {
                client.Acquire("Simulation", "DigitalSensor", 16);
                client.Expect("Initialized", "Armed");
                client.Send("TriggerSimulation");
                client.Expect("Triggered");
                Assert.Equal(new[] { 16, 17, 18 }, client.Data<SimulationDeviceAttributes>("ImageReady").ToothNumbers);
                Assert.NotEqual(sample[0], client.Binary());
                Assert.True(Client.IsJpeg(client.Binary()));

                client.Acquire("Simulation", "ThreeDeeModel");
                client.Expect("Initialized", "Armed");
                client.Send("TriggerSimulation");
                client.Expect("Triggered", "ImageReady");
                Assert.Equal(File.ReadAllBytes(Path.Combine(CoreAgent.Files, "m.ply")), client.Binary());
                Assert.True(Client.IsJpeg(client.Binary()));
            }
        }

        [Fact]
        public void VolumeIsDecompressedWhenCompressionIsOff()
        {
            using (var client = new Client("/FileImport"))
            {
                client.Acquire("FileImport", "ThreeDeeVolume");
                client.Expect("Initialized", "Armed");
                CoreAgent.Choose(Path.Combine(CoreAgent.Files, "v.dcm"));
                client.Expect("Triggered", "ImageReady", "Compressing", "Anonymizing", "BlockTransfer");
                var volume = Encoding.ASCII.GetString(client.Binary());
                Assert.Contains("1.2.840.10008.1.2.1", volume);
                Assert.DoesNotContain("1.2.840.10008.1.2.4.70", volume);
            }
        }
    }

    public class CoreJobSecureTests
    {
        [Fact]
        public void AgentServesWssWithItsCertificate()
        {
            var pfx = Path.Combine(CoreAgent.AgentDirectory, "AcquisitionAgent.pfx");
            var key = Path.Combine(Path.GetTempPath(), "agent-core-key.pem");
            foreach (var arguments in new[] { $"req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost -keyout \"{key}\" -out \"{key}.crt\"",
                $"pkcs12 -export -inkey \"{key}\" -in \"{key}.crt\" -passout pass:PFX_PASSWORD_PLACEHOLDER -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out \"{pfx}\"" })
                using (var openssl = Process.Start(new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardError = true }))
                {
                    openssl.StandardError.ReadToEnd();
                    openssl.WaitForExit();
                }

            AgentProcess agent;
            try
            {
                agent = new AgentProcess();
            }
            finally
            {
                File.Delete(pfx);
            }

            using (agent)
            {
                using (var client = new Client("/Agent", "wss"))
                    Assert.Equal("4.0.0.0", (string)client.Expect("AgentVersion")[0]["Data"]);
                using (var plain = new Client("/Agent"))
                    Assert.False(plain.Frames.TryTake(out _, 2000));
            }
        }
    }
}
