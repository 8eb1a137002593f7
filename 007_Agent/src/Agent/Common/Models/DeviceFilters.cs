namespace Agent.Common.Models
{
    /// <summary>
    /// Device Filters
    /// </summary>
    public class DeviceFilters
    {
        #region Filters
        /// <summary>
        /// Gets or sets the filters
        /// </summary>
        public string[] Filters { get; set; }
        #endregion
        #region Default
        /// <summary>
        /// Gets or sets the default
        /// </summary>
        public string Default { get; set; }
        #endregion
    }
}
