using System;
using System.Runtime.InteropServices;
using System.Text;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Acquisition_Agent.Wrappers.VistaScan
{
    using VistaScan = Acquisition_Agent.Wrappers.AirTechniques.VistaScan;

    /// <summary>
    /// Checked calls into VistaScan.dll for the ScanX routine. A negative result is an error.
    /// </summary>
    public static class VistaScanWrapper
    {
        public static void CheckVistaScanError(int result, string functionName)
        {
            if (result < 0)
                throw new Exception($"VistaScan {functionName} failed with error {result}.");
        }

        /// <summary>
        /// The status word; its Error bit makes it negative, so an error status throws.
        /// </summary>
        public static VistaScan.VistaStatus GetVistaStatus()
        {
            var status = VistaScan.Get_Status();
            CheckVistaScanError(status, "Get_Status");
            return (VistaScan.VistaStatus)status;
        }

        public static string GetScannerImageFilename()
        {
            var name = new StringBuilder(260);
            CheckVistaScanError(VistaScan.Get_ImageName(name), "Get_ImageName");
            return name.ToString();
        }

        public static VistaScan.ImageInfo GetImageInformation(string filename)
        {
            var imageInfo = new VistaScan.ImageInfo { Sizeof = Marshal.SizeOf<VistaScan.ImageInfo>() };
            CheckVistaScanError(VistaScan.Get_ImageInfo(ref imageInfo, filename), "Get_ImageInfo");
            return imageInfo;
        }

        /// <summary>
        /// Reads the stored image (16-bit words of Grauwerte significant bits) as 8-bit grey with
        /// the ScanX gamma, then deletes it from the scanner so the image count goes down.
        /// </summary>
        public static Image GetScannerImage(string filename, VistaScan.ImageInfo imageInfo)
        {
            var pixels = new byte[imageInfo.Pixel_X * imageInfo.Pixel_Y * 2];
            var buffer = Marshal.AllocHGlobal(pixels.Length);

            try
            {
                CheckVistaScanError(VistaScan.Read_DiskImage(buffer, filename), "Read_DiskImage");
                Marshal.Copy(buffer, pixels, 0, pixels.Length);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

            CheckVistaScanError(VistaScan.Delete_Image(filename), "Delete_Image");

            var imageData = new byte[imageInfo.Pixel_X * imageInfo.Pixel_Y];

            for (var i = 0; i < imageData.Length; i++)
            {
                imageData[i] = (byte)((pixels[i * 2] | pixels[i * 2 + 1] << 8) >> (imageInfo.Grauwerte - 8));
            }

            var image = Image.LoadPixelData<L8>(imageData, imageInfo.Pixel_X, imageInfo.Pixel_Y);
            ImageUtility.Imaging.Gamma(image, (double)AgentSettings.ScanXGamma / 100);
            return image;
        }

        public static void StopScanAndClose()
        {
            CheckVistaScanError(VistaScan.Deaktivate_Scanner(), "Deaktivate_Scanner");
            CheckVistaScanError(VistaScan.Close_Scanner(), "Close_Scanner");
        }
    }
}
