using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Agent.Common.Behaviors;
using Agent.Common.Models;
using ImageUtility;
using Newtonsoft.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Agent.Common.Tests
{
    public class BehaviorTests
    {
        [Fact]
        public void UtilityReturnsTheLastBinaryFrameGzipped()
        {
            var data = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("radiograph ", 500)));
            using (var client = new AgentClient("/Utility"))
            {
                client.Send(new byte[] { 1, 2, 3 });
                client.Send(data);
                client.Send("CompressImage");
                var compressed = client.ReceiveBinary();
                Assert.True(compressed.Length < data.Length);
                Assert.Equal(data, Utility.DecompressBytes(compressed));
            }
        }

        [Fact]
        public void UtilityCompressWithoutAFrameIsReportedAsAnError()
        {
            using (var client = new AgentClient("/Utility"))
            {
                client.Send("CompressImage");
                Assert.Equal("Image data not available for compression!", client.ReceiveMessage<AgentErrorMessage>("Errored").ErrorDetail);
            }
        }

        [Fact]
        public void CacheSendsBlocksAndThumbnailAndServesATemporaryEntryOnce()
        {
            var bytes = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(Path.Combine(AgentServer.Root, "Cache", "volume.zip"), bytes);
            CacheBehavior.IsTemporaryCache = true;
            try
            {
                using (var client = new AgentClient("/Cache"))
                {
                    client.Send("RequestCachedImage", "Images/volume.zip");
                    Assert.Equal("1", client.ReceiveMessage("BlockTransfer"));
                    Assert.Equal(bytes, client.ReceiveBinary());
                    var thumbnail = client.ReceiveBinary();
                    Assert.Equal(132, thumbnail.Length);
                    Assert.True(BitmapHelper.IsJpegFile(thumbnail));

                    client.Send("RequestCachedImage", "volume.zip");
                    client.ReceiveMessage("CachedImageUnavailable");
                }
            }
            finally
            {
                CacheBehavior.IsTemporaryCache = false;
            }
        }

        [Fact]
        public void ImageRecoveryStoresResendsAndRemovesAnImage()
        {
            byte[] png;
            using (var image = new Image<L8>(64, 48))
                png = BitmapHelper.SaveImageAsPng(image, true);
            var attributes = new ImageRecoveryDeviceAttributes
            {
                AcquiredTime = "20240102-101500", ContentType = "image/png", Category = AgentCategory.DigitalSensor, ExternalPatientId = "E1", PatientId = 7
            };
            var recoveryPath = Path.Combine(AgentServer.Root, "Recovery");
            using (var client = new AgentClient("/ImageRecovery"))
            {
                client.Send(png);
                client.Send("StoreImage", attributes);
                client.Send("SetParameters", new AcquisitionParameters { Name = "Recovery", Category = AgentCategory.DigitalSensor });
                client.Send("BeginAcquisition");

                var ready = JsonConvert.DeserializeObject<ImageRecoveryDeviceAttributes>(client.ReceiveMessage("ImageReady"));
                Assert.True(ready.IsRecovery);
                Assert.Equal(new object[] { "20240102-101500", "E1", 7L }, new object[] { ready.AcquiredTime, ready.ExternalPatientId, ready.PatientId });
                using (var image = Image.Load(client.ReceiveBinary()))
                    Assert.Equal(64, image.Width);
                client.ReceiveBinary();

                client.Send("RemoveImage", attributes);
                for (var i = 0; i < 50 && Directory.GetFiles(recoveryPath).Length > 0; i++)
                    Thread.Sleep(100);
                Assert.Empty(Directory.GetFiles(recoveryPath));
            }
        }

        [Fact]
        public void ImageRecoveryRejectsAnUnknownDevice()
        {
            using (var client = new AgentClient("/ImageRecovery"))
            {
                client.Send("SetParameters", new AcquisitionParameters { Name = "Sensor" });
                client.Send("BeginAcquisition");
                Assert.Equal("Unknown device name: Sensor in ImageRecoveryBehavior BeginAcquisition.",
                    client.ReceiveMessage<AgentErrorMessage>("Errored").ErrorMessage);
            }
        }

        [Fact]
        public void SettingsSavesThenReturnsWorkstationSettingsAndRejectsInvalidJson()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Acquisition Agent", "WorkstationSettings.json");
            var before = File.Exists(path) ? File.ReadAllText(path) : null;
            var createdFolder = !Directory.Exists(Path.GetDirectoryName(path));
            try
            {
                using (var client = new AgentClient("/Settings"))
                {
                    client.Send("SaveWorkstationSettings", "{\"Theme\":\"Dark\"}");
                    client.Send("GetWorkstationSettings");
                    Assert.Equal("{\"Theme\":\"Dark\"}", client.ReceiveMessage("WorkstationSettingsRetrieved"));

                    client.Send("SaveWorkstationSettings", "{Theme");
                    Assert.Equal("Cannot save invalid JSON to workstation settings", client.ReceiveMessage<AgentErrorMessage>("Errored").ErrorMessage);
                }
            }
            finally
            {
                if (before != null)
                    File.WriteAllText(path, before);
                else if (createdFolder)
                    Directory.Delete(Path.GetDirectoryName(path), true);
                else
                    File.Delete(path);
            }
        }

        [Fact]
        public void VolumeIsCompressedAnonymizedAndSentWithItsThumbnail()
        {
            var dcmtk = Path.Combine(AgentServer.Root, "DCMTK");
            Directory.CreateDirectory(dcmtk);
            AgentServer.Run("ln", $"-sf /usr/bin/dcmcjpeg \"{Path.Combine(dcmtk, "dcmcjpeg.exe")}\"");
            AcquisitionBehavior.DCMTKPath = dcmtk;
            AcquisitionBehavior.CompressVolumes = true;
            VolumeBehavior.Paths = new[] { AgentServer.Dump2Dcm(AgentServer.PatientDump) };
            var received = Path.Combine(AgentServer.Root, "received.dcm");
            using (var client = new AgentClient("/Volume"))
            {
                client.Send("SetParameters", new AcquisitionParameters { Name = "Volume", Category = AgentCategory.ThreeDeeVolume });
                client.Send("BeginAcquisition");
                client.ReceiveMessage("Compressing");
                client.ReceiveMessage("Anonymizing");
                Assert.Equal("1", client.ReceiveMessage("BlockTransfer"));
                File.WriteAllBytes(received, client.ReceiveBinary());
                Assert.True(BitmapHelper.IsJpegFile(client.ReceiveBinary()));
            }

            var dump = AgentServer.Run("dcmdump", $"\"{received}\"");
            Assert.Contains("JPEG Lossless", dump);
            Assert.Contains("(0010,0010) PN (no value available)", dump);
            Assert.Contains("FrameContentSequence", dump);
            foreach (var removed in new[] { "P123", "Doe^John", "PRIVATE", "PlanePositionSequence", "1.2.826.0.1.3680043.2.1125.1.1" })
                Assert.DoesNotContain(removed, dump);
        }

        [Fact]
        public void ShareRewritesThePatientTagsOfACachedVolume()
        {
            File.Copy(AgentServer.Dump2Dcm(AgentServer.PatientDump, "+ti -e"), Path.Combine(CacheBehavior.CachePath, "shared.dcm"), true);
            using (var client = new AgentClient("/Share"))
            {
                client.Send("ShareImage", new ShareImage
                {
                    ImagePath = "Images/shared.dcm", ExternalPatientId = "X9", FirstName = "Ann", LastName = "Lee", DateOfBirth = 86400000, Gender = "Female"
                });
                client.ReceiveMessage("ImageShared");
            }

            var dump = AgentServer.Run("dcmdump", $"\"{Path.Combine(TestShareBehavior.Shared, "shared.dcm")}\"");
            Assert.Contains("Little Endian Implicit", dump);
            foreach (var tag in new[] { "(0010,0010) PN [Lee^Ann]", "(0010,0020) LO [X9]", "(0010,0030) DA [19700102]", "(0010,0040) CS [F]", "(7fe0,0010) OW 0000\\0100" })
                Assert.Contains(tag, dump);
        }
    }
}
