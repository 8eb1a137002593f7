namespace Agent.Common.WebSockets
{
    using System.Text;

    /// <summary>
    /// Web Socket Message
    /// </summary>
    public class WebSocketMessage
    {
        #region Construction
        /// <summary>
        /// Initializes a new instance of the <see cref="WebSocketMessage" /> class.
        /// </summary>
        /// <param name="data">Data</param>
        /// <param name="isBinary">Is Binary</param>
        public WebSocketMessage(byte[] data, bool isBinary)
        {
            // Data is kept as received even for text messages; Text is decoded once here as UTF-8
            // and is null for binary frames.
            Data = data;
            IsBinary = isBinary;
            Text = isBinary
                ? null
                : Encoding.UTF8.GetString(data);
        }
        #endregion
        #region Data
        /// <summary>
        /// Gets the data.
        /// </summary>
        /// <value>
        /// The data.
        /// </value>
        public byte[] Data { get; }
        #endregion
        #region IsBinary
        /// <summary>
        /// Gets a value indicating whether this instance is binary.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is binary; otherwise, <c>false</c>.
        /// </value>
        public bool IsBinary { get; }
        #endregion
        #region Text
        /// <summary>
        /// Gets the text.
        /// </summary>
        /// <value>
        /// The text.
        /// </value>
        public string Text { get; }
        #endregion
    }
}
