namespace Agent.Common.Models
{
    /// <summary>
    /// Agent Device
    /// </summary>
    public class AgentDevice
    {
        #region Name
        /// <summary>
        /// Gets or sets the name
        /// </summary>
        public string Name { get; set; }
        #endregion
        #region Endpoint
        /// <summary>
        /// Gets or sets the endpoint
        /// </summary>
        public string Endpoint { get; set; }
        #endregion
        #region Categories
        /// <summary>
        /// Gets or sets the categories
        /// </summary>
        public string[] Categories { get; set; }
        #endregion
        #region ModelSnapshotOption
        /// <summary>
        /// Gets or sets the model snapshot option.
        /// </summary>
        /// <value>
        /// The model snapshot option.
        /// </value>
        public bool ModelSnapshotOption { get; set; }
        #endregion
        #region VolumeSnapshotOption
        /// <summary>
        /// Gets or sets the volume snapshot option.
        /// </summary>
        /// <value>
        /// The volume snapshot option.
        /// </value>
        public bool VolumeSnapshotOption { get; set; }
        #endregion
        #region IsDexisDevice
        /// <summary>
        /// Gets or sets a value indicating whether this is a DEXIS device.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is DEXIS device; otherwise, <c>false</c>.
        /// </value>
        public bool IsDexisDevice { get; set; }
        #endregion
        #region IsCarestreamDevice
        /// <summary>
        /// Gets or sets a value indicating whether this is a CareStream device.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is a CareStream device; otherwise, <c>false</c>.
        /// </value>
        public bool IsCarestreamDevice { get; set; }
        #endregion
    }
}
