using System;
using System.IO;
using System.IO.Compression;
using Agent.Common.Models;
using WebSocketSharp;

namespace Agent.Common.Behaviors
{
    /// <summary>
    /// Holds the last binary message and returns it gzip-compressed on request.
    /// </summary>
    public class UtilityBehavior : LoggedBehavior
    {
        #region Variables

        private byte[] _rawData;

        #endregion Variables

        #region Helper Methods

        /// <summary>
        /// Called when a message is received from the web client.
        /// </summary>
        /// <param name="e">The <see cref="MessageEventArgs" /> instance containing the event data.</param>
        protected override void OnMessage(MessageEventArgs e)
        {
            if (e.IsBinary)
            {
                MessageBroker.Logger.LogInfo($"{BehaviorName} Messaged: Binary data received.");

                // Only the most recent binary payload is kept; a new upload replaces the previous
                // one.
                _rawData = e.RawData;
            }
            else
            {
                // Text messages go to the base class, which parses them into agent messages.
                base.OnMessage(e);
            }
        }

        /// <summary>
        /// Called when a message is received from the web client.
        /// </summary>
        /// <param name="agentMessage">The agent message.</param>
        protected override void OnMessage(AgentMessage agentMessage)
        {
            if (agentMessage.Message == "CompressImage")
            {
                CompressImage();
            }
        }

        /// <summary>
        /// Compresses the image.
        /// </summary>
        private void CompressImage()
        {
            if (_rawData == null)
            {
                // A compress request before any binary upload throws.
                throw new Exception("Image data not available for compression!");
            }

            byte[] compressed;

            using (var input = new MemoryStream())
            {
                // The gzip stream must be disposed before reading the buffer so its final block
                // and footer are written.
                using (var gZipStream = new GZipStream(input, CompressionMode.Compress))
                {
                    gZipStream.Write(_rawData, 0, _rawData.Length);
                }

                // ToArray still works after the gzip stream has closed the memory stream.
                compressed = input.ToArray();
            }

            Send(compressed);
        }

        #endregion Helper Methods
    }
}
