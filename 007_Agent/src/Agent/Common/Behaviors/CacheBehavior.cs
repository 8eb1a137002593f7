/*
 * Serves files from a cache folder on request. A RequestCachedImage message names a file, which is
 * sent in blocks followed by a placeholder thumbnail frame, and is deleted afterwards when the
 * cache is temporary. If the file is missing, a CachedImageUnavailable message is sent instead.
 */
using BitFactory.Logging;
using System.IO;
using Agent.Common.Models;

namespace Agent.Common.Behaviors
{
    public class CacheBehavior : LoggedBehavior
    {
        public static string CachePath { get; set; }
        public static bool IsTemporaryCache { get; set; }

        protected override void OnMessage(AgentMessage agentMessage)
        {
            if (agentMessage.Message == "RequestCachedImage")
            {
                RequestCachedImage(agentMessage.Data);
            }
        }

        private void RequestCachedImage(string imagePath)
        {
            // Only the file name part of the request is used; for example, a request for a/b/x.zip
            // reads CachePath/x.zip.
            string filePath = Path.Combine(CachePath, Path.GetFileName(imagePath));
            if (File.Exists(filePath))
            {
                SendInBlocks(filePath, AcquisitionBehavior.OversizeVolumeLimit);
                SendEmptyThumbnail();
                MessageBroker.Logger.LogInfo("Cached image sent: " + filePath);

                // A temporary cache entry is deleted right after sending, so a second request for
                // it reports it as unavailable.
                if (IsTemporaryCache)
                {
                    File.Delete(filePath);
                    MessageBroker.Logger.LogInfo("Temporarily cached image removed: " + filePath);
                }
            }
            else
            {
                SendAgentMessage("CachedImageUnavailable");
                MessageBroker.Logger.LogInfo("Cached image not available: " + filePath);
            }
        }

        /// <summary>
        /// Sends a fixed 132-byte frame, with only the first three bytes set and the rest zero, in
        /// the thumbnail position after the image blocks.
        /// </summary>
        private void SendEmptyThumbnail()
        {
            // CT dummy jpg
            byte[] image = new byte[132];
            image[0] = 255;
            image[1] = 216;
            image[2] = 255;
            Send(image);
        }

    }
}
