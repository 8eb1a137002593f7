namespace Agent.Common.Models
{
    /// <summary>
    /// Auto-Update Data
    /// </summary>
    public class AutoUpdateUrl
    {
        #region BaseUrl
        /// <summary>
        /// Gets or sets the base URL
        /// </summary>
        public string BaseUrl { get; set; }
        #endregion
        #region Signature URL
        /// <summary>
        /// Gets or sets the signature URL
        /// </summary>
        public string Signature { get; set; }
        #endregion
    }
}
