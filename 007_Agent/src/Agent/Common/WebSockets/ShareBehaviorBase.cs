using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Agent.Common.Models;
using FellowOakDicom;
using GalneZo.Common;
using Serilog;
using WebSocketSharp;
using WebSocketSharp.Server;

//
// Agent
// ShareBehaviorBase.cs
//

namespace Agent.Common.WebSockets
{
    /// <summary>
    /// Defines a shared behavior
    /// </summary>
    public abstract class ShareBehaviorBase : WebSocketBehavior
    {
        /// <summary>
        /// Gets or sets the share path where data sharing will take place
        /// </summary>
        public static string SharePath { get; set; }

        /// <summary>
        /// The handler function for receiving an Agent Message
        /// </summary>
        /// <param name="agentMessage">The deserialized incoming message</param>
        /// <returns>An awaitable task</returns>
        protected override async Task OnMessage(AgentMessage agentMessage)
        {
            switch (agentMessage.Message)
            {
                case "ListDevices":
                    await SendDeviceList();
                    break;
                case "ShareImage":
                    await PrepareAndShareImage(MessageBroker.Deserialize<ShareImage>(agentMessage.Data));
                    break;
                default:
                    await base.OnMessage(agentMessage);
                    break;
            }
        }

        protected abstract Task SendDeviceList();

        protected abstract Task ShareImage(ShareImage shareImage);

        private async Task PrepareAndShareImage(ShareImage shareImage)
        {
            if (!Directory.Exists(SharePath))
            {
                Log.Warning("Share path does not exist! Attempting to create.");
                Directory.CreateDirectory(SharePath);
            }

            try
            {
                RetrieveVolume(shareImage);
                RehydrateVolume(shareImage);
                await ShareImage(shareImage);
            }
            finally
            {
                //Cleanup
                foreach (var volumePath in shareImage.VolumePaths)
                {
                    if (File.Exists(volumePath))
                        File.Delete(volumePath);
                }

                if (Directory.Exists(shareImage.VolumeDirectory))
                    Directory.Delete(shareImage.VolumeDirectory, true);
            }
        }

        private void RetrieveVolume(ShareImage shareImage)
        {
            shareImage.VolumeDirectory = string.Empty;
            shareImage.VolumePaths = new string[] { };
            var imageName = Path.GetFileName(shareImage.ImagePath);
            var volumePath = Path.Combine(SharePath, imageName);
            try
            {
                var cachedVolumePath = Path.Combine(CacheBehavior.CachePath, imageName);
                if (File.Exists(cachedVolumePath))
                {
                    File.Copy(cachedVolumePath, volumePath, true);
                    Log.Information("Volume copied from agent cache: " + cachedVolumePath);
                }
                else if (LocalVolumeResolver.TryResolve(shareImage.ImagePath, out var localVolumePath))
                {
                    File.Copy(localVolumePath, volumePath, true);
                    Log.Information("Volume copied from local storage: " + localVolumePath);
                }
                else if (!string.IsNullOrEmpty(shareImage.URL) && !LocalVolumeResolver.IsImageAshxUrl(shareImage.URL))
                {
                    using (var webClient = new System.Net.WebClient())
                    {
                        var volumeData = webClient.DownloadData(shareImage.URL);
                        File.WriteAllBytes(volumePath, volumeData);
                    }
                    Log.Information($"Volume downloaded from URL: {shareImage.URL}");
                }
                else
                {
                    throw new FileNotFoundException("Volume was not found in agent cache or local storage, and Image.ashx cannot be downloaded without a browser session.", shareImage.ImagePath);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("An error occurred while retrieving the volume", ex);
            }

            if(Path.GetExtension(volumePath) == ".dcm")
            {
                shareImage.VolumeDirectory = string.Empty;
                shareImage.VolumePaths = new string[] { volumePath };
            }
            else
            {
                var volumeDirectoryPath = Path.Combine(SharePath, Path.GetFileNameWithoutExtension(shareImage.ImagePath) ?? throw new InvalidOperationException("Shared ImagePath Invalid!")); //CBCT.zip -> CBCT
                shareImage.VolumeDirectory = volumeDirectoryPath;
                shareImage.VolumePaths = new string[] { volumePath };
                try
                {
                    using (var archive = ZipFile.OpenRead(volumePath))
                    {
                        ExtractVolumeArchive(archive, volumeDirectoryPath);
                    }

                    //Delete original file
                    File.Delete(volumePath);
                }
                catch (Exception ex)
                {
                    throw new Exception("An error occurred while unzipping the volume", ex);
                }
                shareImage.VolumePaths = Directory.GetFiles(volumeDirectoryPath, "*.dcm", SearchOption.TopDirectoryOnly);
            }
            
        }

        private static void ExtractVolumeArchive(ZipArchive archive, string destinationDirectory)
        {
            var destinationRoot = Path.GetFullPath(destinationDirectory);
            if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                destinationRoot += Path.DirectorySeparatorChar;
            Directory.CreateDirectory(destinationRoot);

            foreach (var entry in archive.Entries)
            {
                var entryPath = Path.GetFullPath(Path.Combine(destinationRoot, entry.FullName));
                if (!entryPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Zip entry would be extracted outside of the volume directory: " + entry.FullName);

                if (entry.Name.Length == 0)
                {
                    Directory.CreateDirectory(entryPath);
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(entryPath));
                entry.ExtractToFile(entryPath, false);
            }
        }

        private void RehydrateVolume(ShareImage shareImage)
        {
            try
            {
                //Rehydrate Dicom Slices
                foreach (var volumePath in shareImage.VolumePaths)
                {
                    var dicomFile = DicomFile.Open(volumePath, FileReadOption.ReadAll);
                    dicomFile.Dataset.AddOrUpdate(DicomTag.PatientID, new[] { shareImage.PreferredPatientId });
                    dicomFile.Dataset.AddOrUpdate(DicomTag.PatientName, new[] { $"{shareImage.LastName}^{shareImage.FirstName}" });
                    if (shareImage.DateOfBirth != null)
                        dicomFile.Dataset.AddOrUpdate(DicomTag.PatientBirthDate,
                            new[] { shareImage.DateOfBirth.Value.ToDateTimeFromEpochMilliseconds() });
                    dicomFile.Dataset.AddOrUpdate(DicomTag.PatientSex, new[] { shareImage.PatientSex });
                    dicomFile.Save(volumePath);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("An error occurred while re-hydrating patient information!", ex);
            }
        }

    }
}
