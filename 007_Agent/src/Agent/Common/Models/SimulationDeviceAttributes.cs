namespace Agent.Common.Models
{
    /// <summary>
    /// Simulation Device Attributes
    /// </summary>
    public class SimulationDeviceAttributes : DeviceAttributes
    {
        #region Gender
        /// <summary>
        /// Gets or sets the gender
        /// </summary>
        public string Gender { get; set; }
        #endregion
        #region CATEGORY
        /// <summary>
        /// Gets or sets the category
        /// </summary>
        public string Category { get; set; }
        #endregion
        #region Tooth Numbers
        /// <summary>
        /// Gets or sets the tooth numbers
        /// </summary>
        public int[] ToothNumbers { get; set; }
        #endregion
    }
}
