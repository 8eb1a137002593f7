namespace Agent.Common.Models
{
    /// <summary>
    /// Device Filter
    /// </summary>
    public class DeviceFilter
    {
        #region Filter
        /// <summary>
        /// Gets or sets the filter name
        /// </summary>
        public string Filter { get; set; }
        #endregion
    }
}
