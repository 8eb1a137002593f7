namespace Agent.Common.Models
{
    using Agent.Common.Behaviors;
    using System.Globalization;

    /// <summary>
    /// Share Image
    /// </summary>
    public class ShareImage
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
        #region ImagePath
        /// <summary>
        /// Gets or sets the image path
        /// </summary>
        public string ImagePath { get; set; }
        #endregion
        #region URL
        /// <summary>
        /// Gets or sets the URL
        /// </summary>
        public string URL { get; set; }
        #endregion
        #region PatientSex
        /// <summary>
        /// Gets the patient sex.
        /// </summary>
        /// <value>
        /// The patient sex.
        /// </value>
        public string PatientSex
        {
            get
            {
                // The match is exact and case-sensitive; anything other than "Male" or "Female",
                // including null or "REDACTED", maps to "O".
                switch (Gender)
                {
                    case "Male": return "M";
                    case "Female": return "F";
                    default: return "O";
                }
            }
        }
        #endregion
        #region VolumeDirectory
        /// <summary>
        /// Gets or sets the volume directory.
        /// </summary>
        /// <value>
        /// The volume directory.
        /// </value>
        public string VolumeDirectory { get; set; }
        #endregion
        #region VolumePaths
        /// <summary>
        /// Gets or sets the volume paths.
        /// </summary>
        /// <value>
        /// The volume paths.
        /// </value>
        public string[] VolumePaths { get; set; }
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
            get
            {
                // Same rule as the other models: the invariant-culture internal id when
                // UseInternalPatientId is set, otherwise ExternalPatientId, which may be null.
                return AcquisitionBehavior.UseInternalPatientId ?
                    PatientId.ToString(CultureInfo.InvariantCulture) :
                    ExternalPatientId;
            }
        }
        #endregion
    }
}
