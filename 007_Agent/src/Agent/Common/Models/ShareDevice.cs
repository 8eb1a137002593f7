namespace Agent.Common.Models
{
    /// <summary>
    /// Share Device
    /// </summary>
    public class ShareDevice
    {
        #region Name
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }
        #endregion
        #region Endpoint
        /// <summary>
        /// Gets or sets the endpoint.
        /// </summary>
        /// <value>
        /// The endpoint.
        /// </value>
        public string Endpoint { get; set; }
        #endregion
        #region Categories
        /// <summary>
        /// Gets or sets the categories.
        /// </summary>
        /// <value>
        /// The categories.
        /// </value>
        public string[] Categories { get; set; }
        #endregion
    }
}
