namespace Agent.Common.WebSockets
{
    using Agent.Common.Models;
    using Serilog;
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Threading.Tasks;

    /// <summary>
    /// Utility Behavior
    /// </summary>
    public class UtilityBehavior : WebSocketBehavior
    {
        #region Behavior Construction
        /// <summary>
        /// Initializes a new instance of the <see cref="UtilityBehavior"/> class.
        /// </summary>
        public UtilityBehavior()
        {
        }
        #endregion
        /// <summary>
        /// Holds the last binary frame until a CompressImage request arrives; a later frame
        /// replaces it.
        /// </summary>
        private byte[] _rawData;
        #region Behavior Methods
        /// <summary>
        /// On Message Binary
        /// </summary>
        /// <param name="data">Raw Data</param>
        /// <returns>Task</returns>
        protected override Task OnMessage(byte[] data)
        {
            // A second binary frame before compression overwrites the first one; this only logs a
            // warning and keeps the newer data.
            if (_rawData != null)
            {
                Log.Warning("Utility raw data was set before existing raw data was cleared!");
            }
            _rawData = data;
            return Task.CompletedTask;
        }
        /// <summary>
        /// Override the base method to handle CompressImage.
        /// </summary>
        /// <param name="agentMessage">Agent Message</param>
        /// <returns>Task</returns>
        protected override async Task OnMessage(AgentMessage agentMessage)
        {
            // Only CompressImage is handled here; every other message falls through to the base
            // handler so shared behavior still runs.
            if (agentMessage.Message == AgentMessage.CompressImage)
            {
                await CompressImage();
            }
            else
            {
                await base.OnMessage(agentMessage);
            }
        }

        /// <summary>
        /// Compress the raw image data and send it.
        /// </summary>
        /// <returns>Task</returns>
        private async Task CompressImage()
        {
            // CompressImage needs a binary frame received first; without one the request throws
            // instead of sending an empty result.
            if (_rawData == null)
            {
                throw new Exception("Image data not available for compression!");
            }
            byte[] compressedData;
            using (MemoryStream uncompressedStream = new MemoryStream())
            {
                // The gzip stream must be disposed before reading the buffer, because disposing
                // flushes the final block and footer.
                using (GZipStream compressedStream = new GZipStream(uncompressedStream, CompressionMode.Compress))
                {
                    compressedStream.Write(_rawData, 0, _rawData.Length);
                }
                // ToArray still works after the inner stream is closed by the gzip stream, so the
                // bytes are read here after the inner using block.
                compressedData = uncompressedStream.ToArray();
            }
            await SendMessage(compressedData);
        }
        #endregion
    }
}
