namespace Agent.Common.Models
{
    /// <summary>
    /// Image Recovery Device Attributes
    /// </summary>
    public class ImageRecoveryDeviceAttributes : DeviceAttributes
    {
        #region GUID
        /// <summary>
        /// Gets or sets the GUID
        /// </summary>
        public string GUID { get; set; }
        #endregion
        #region Acquired Time
        /// <summary>
        /// Gets or sets the acquired time
        /// </summary>
        public string AcquiredTime { get; set; }
        #endregion
        #region Content Type
        /// <summary>
        /// Gets or sets the content type
        /// </summary>
        public string ContentType { get; set; }
        #endregion
        #region IsRecovery
        /// <summary>
        /// Gets or sets a value indicating whether this is a recovery
        /// </summary>
        public bool IsRecovery { get; set; }
        #endregion
        #region Category
        /// <summary>
        /// Gets or sets the category
        /// </summary>
        public string Category { get; set; }
        #endregion
        #region ExternalPatientId
        /// <summary>
        /// Gets or sets the external patient Id.
        /// </summary>
        /// <value>
        /// The external patient Id.
        /// </value>
        public string ExternalPatientId { get; set; }
        #endregion
        #region PatientId
        /// <summary>
        /// Gets or sets the patient identifier.
        /// </summary>
        /// <value>
        /// The patient identifier.
        /// </value>
        public long PatientId { get; set; }
        #endregion
    }

}
