namespace Agent.Common.Models
{
    /// <summary>
    /// Software Bridge Device Attributes
    /// </summary>
    public class SoftwareBridgeDeviceAttributes : DeviceAttributes
    {
        #region TEETH
        /// <summary>
        /// Gets or sets the teeth
        /// </summary>
        public int[] BridgeTeeth { get; set; }
        #endregion
        #region BridgeKey
        /// <summary>
        /// Gets or sets the bridge key
        /// </summary>
        public string BridgeKey { get; set; }
        #endregion
        #region PerformAutoRotate
        /// <summary>
        /// Gets or sets a value indicating whether to perform auto rotate
        /// </summary>
        public bool PerformAutoRotate { get; set; }
        #endregion
        #region Template Region
        /// <summary>
        /// Gets or sets the default template region
        /// </summary>
        public string TemplateRegion { get; set; }
        #endregion
    }
}
