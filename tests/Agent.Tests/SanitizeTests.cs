using System.Linq;
using Acquisition_Agent;
using Agent.Common;
using IniParser.Model;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using AcquisitionBehavior = Acquisition_Agent.Behaviors.AcquisitionBehavior;

namespace Agent.Tests
{
    // The agent's sanitize handler, which every acquisition sends its images through.
    public class SanitizeTests
    {
        private static byte[] Png(int width, int height)
        {
            using (var image = new Image<L8>(width, height, new L8(100)))
            using (var stream = new System.IO.MemoryStream())
            {
                image.SaveAsPng(stream);
                return stream.ToArray();
            }
        }

        [Fact]
        public void GrayscaleImageIsJpegUnlessTheDeviceTurnsItOff()
        {
            AgentSettings.IniData = new IniData();
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, AcquisitionBehavior.SanitizeImage(Png(40, 20), "DigitalSensor", "TestSensor")[0].Take(2));

            SettingsUtility.WriteJpegSetting(AgentSettings.IniData, "TestSensor", false);
            using (var image = Image.Load(AcquisitionBehavior.SanitizeImage(Png(40, 20), "DigitalSensor", "TestSensor")[0], out var format))
                Assert.Equal("PNG", format.Name);
        }

        [Fact]
        public void DeviceRotationIsAppliedToImageAndThumbnail()
        {
            AgentSettings.IniData = new IniData();
            SettingsUtility.WriteFilterSettings(AgentSettings.IniData, "TestSensor", new FilterSettings { RotateFlipType = "Rotate90FlipNone" });

            var result = AcquisitionBehavior.SanitizeImage(Png(400, 200), "DigitalSensor", "TestSensor");

            using (var image = Image.Load(result[0]))
                Assert.Equal((200, 400), (image.Width, image.Height));
            using (var thumbnail = Image.Load(result[1]))
                Assert.True(thumbnail.Height > thumbnail.Width);
        }
    }
}
