namespace Agent.Common.Models
{
    using Agent.Common.Behaviors;
    using System.Globalization;

    /// <summary>
    /// Acquisition Parameters
    /// </summary>
    public class AcquisitionParameters
    {
        #region Name
        /// <summary>
        /// Gets or sets the name of exam
        /// </summary>
        public string Name { get; set; }
        #endregion
        #region Category
        /// <summary>
        /// Gets or sets the name of category
        /// </summary>
        public string Category { get; set; }
        #endregion
        #region IsSingleAcquisition
        /// <summary>
        /// Gets or sets the value indicating whether this is a single image acquisition
        /// </summary>
        public bool IsSingleAcquisition { get; set; }
        #endregion
        #region IsImageAcquisition
        /// <summary>
        /// Gets or sets the value indicating whether this is an image acquisition
        /// </summary>
        public bool IsImageAcquisition { get; set; }
        #endregion
        #region ToothNumbers
        /// <summary>
        /// Gets or sets the tooth numbers.
        /// </summary>
        /// <value>
        /// The tooth numbers.
        /// </value>
        public int[] ToothNumbers { get; set; }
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
        #region OfflinePatientId
        /// <summary>
        /// Gets the preferred patient identifier.
        /// </summary>
        /// <value>
        /// The preferred patient identifier.
        /// </value>
        public string PreferredPatientId
        {
            // The agent-wide switch on AcquisitionBehavior picks which identifier is used. The
            // internal id is formatted in the invariant culture, so it reads the same on every
            // workstation locale.
            get
            {
                return AcquisitionBehavior.UseInternalPatientId ?
                    PatientId.ToString(CultureInfo.InvariantCulture) :
                    ExternalPatientId;
            }
        }
        #endregion
        #region IsUpdateParametersRequest
        /// <summary>
        /// Gets or sets a value indicating whether to just refresh the selected tooth numbers
        /// </summary>
        public bool RecoverThisPatientOnly { get; set; }
        #endregion
    }
}
