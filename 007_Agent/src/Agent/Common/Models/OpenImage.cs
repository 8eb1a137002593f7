namespace Agent.Common.Models
{
    using Agent.Common.Behaviors;
    using System.Globalization;

    /// <summary>
    /// Open Image
    /// </summary>
    public class OpenImage
    {
        #region Name
        /// <summary>
        /// Gets or sets the name
        /// </summary>
        public string Name { get; set; }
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
        #region FirstName
        /// <summary>
        /// Gets or sets the first name.
        /// </summary>
        /// <value>
        /// The first name.
        /// </value>
        public string FirstName { get; set; }
        #endregion
        #region LastName
        /// <summary>
        /// Gets or sets the last name.
        /// </summary>
        /// <value>
        /// The last name.
        /// </value>
        public string LastName { get; set; }
        #endregion
        #region DateOfBirth
        /// <summary>
        /// Gets or sets the date of birth.
        /// </summary>
        /// <value>
        /// The date of birth.
        /// </value>
        public long? DateOfBirth { get; set; }
        #endregion
        #region Gender
        /// <summary>
        /// Gets or sets the gender.
        /// </summary>
        /// <value>
        /// The gender.
        /// </value>
        public string Gender { get; set; }
        #endregion
        #region BridgeKey
        /// <summary>
        /// Gets or sets the bridge key.
        /// </summary>
        /// <value>
        /// The bridge key.
        /// </value>
        public string BridgeKey { get; set; }
        #endregion
        #region OfflinePatientId
        /// <summary>
        /// Gets the preferred patient identifier.
        /// </summary>
        /// <value>
        /// The preferred patient identifier.
        /// </value>
        public string PreferredPatientId
        {
            // Same rule as AcquisitionParameters: the internal numeric id or the external string
            // id, chosen by AcquisitionBehavior.UseInternalPatientId.
            get
            {
                return AcquisitionBehavior.UseInternalPatientId ?
                    PatientId.ToString(CultureInfo.InvariantCulture) :
                    ExternalPatientId;
            }
        }
        #endregion
    }
}
