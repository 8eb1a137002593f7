namespace Agent.Common.Models
{
    /// <summary>
    /// Device Attributes
    /// </summary>
    public class DeviceAttributes
    {
        #region Serial Number
        /// <summary>
        /// Gets or sets the serial number
        /// </summary>
        public string SerialNumber { get; set; }
        #endregion
        #region PixelSpacing
        /// <summary>
        /// Gets or sets the pixel spacing
        /// </summary>
        public double PixelSpacing { get; set; }
        #endregion
    }
}
