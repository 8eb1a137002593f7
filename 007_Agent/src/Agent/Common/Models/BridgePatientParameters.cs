namespace Agent.Common.Models
{
    /// <summary>
    /// Bridge Patient Parameters
    /// </summary>
    public class BridgePatientParameters
    {
        #region Bridge
        /// <summary>
        /// Gets or sets the name of the bridge
        /// </summary>
        public string Bridge { get; set; }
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
    }
}
