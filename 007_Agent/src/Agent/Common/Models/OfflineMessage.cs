namespace Agent.Common.Models
{
    /// <summary>
    /// Offline Exam
    /// </summary>
    public class OfflineExam
    {
        #region ExamId
        /// <summary>
        /// Gets or sets the exam identifier
        /// </summary>
        public long ExamId { get; set; }
        #endregion
        #region Category
        /// <summary>
        /// Gets or sets the category
        /// </summary>
        public string Category { get; set; }
        #endregion
        #region Procedure Code
        /// <summary>
        /// Gets or sets the procedure code
        /// </summary>
        public string ProcedureCode { get; set; }
        #endregion
        #region Template
        /// <summary>
        /// Gets or sets the template
        /// </summary>
        public string Template { get; set; }
        #endregion
        #region Name
        /// <summary>
        /// Gets or sets the name
        /// </summary>
        public string Name { get; set; }
        #endregion
        #region Exam Date
        /// <summary>
        /// Gets or sets the exam date
        /// </summary>
        public long ExamDate { get; set; }
        #endregion
        #region Image Count
        /// <summary>
        /// Gets or sets the number of offline images
        /// </summary>
        public int OfflineImageCount { get; set; }
        #endregion
    }

    /// <summary>
    /// Offline Image
    /// </summary>
    public class OfflineImage
    {
        #region ImageId
        /// <summary>
        /// Gets or sets the image identifier
        /// </summary>
        public long ImageId { get; set; }
        #endregion
        #region Category
        /// <summary>
        /// Gets or sets the category
        /// </summary>
        public string Category { get; set; }
        #endregion
        #region AcquisitionDevice
        /// <summary>
        /// Gets or sets the acquisition device
        /// </summary>
        public string AcquisitionDevice { get; set; }
        #endregion
        #region Rotation
        /// <summary>
        /// Gets or sets the rotation
        /// </summary>
        public string Rotation { get; set; }
        #endregion

        #region ImageFormat
        /// <summary>
        /// Gets or sets the format
        /// </summary>
        public string ImageFormat { get; set; }
        #endregion
        #region ThumbnailFormat
        /// <summary>
        /// Gets or sets the thumbnail format
        /// </summary>
        public string ThumbnailFormat { get; set; }
        #endregion
        #region Filter
        /// <summary>
        /// Gets or sets the filter
        /// </summary>
        public string Filter { get; set; }
        #endregion
        #region AcquisitionDate
        /// <summary>
        /// Gets or sets the acquisition date
        /// </summary>
        public long AcquisitionDate { get; set; }
        #endregion

        #region Tooth Numbers
        /// <summary>
        /// Gets or sets the tooth numbers
        /// </summary>
        public int[] ToothNumbers { get; set; }
        #endregion
        #region Acquisition Device Attributes
        /// <summary>
        /// Gets or sets the device attributes
        /// </summary>
        public string AcquisitionDeviceAttributes { get; set; }
        #endregion
        #region Image Path
        /// <summary>
        /// Gets or sets the image path
        /// </summary>
        public string ImagePath { get; set; }
        #endregion
        #region Thumbnail Path
        /// <summary>
        /// Gets or sets the thumbnail path
        /// </summary>
        public string ThumbnailPath { get; set; }
        #endregion
        #region Template Index
        /// <summary>
        /// Gets or sets the template index
        /// </summary>
        public int? TemplateIndex { get; set; }
        #endregion
        #region IsGrayscale
        /// <summary>
        /// Gets or sets the grayscale flag
        /// </summary>
        public bool IsGrayscale { get; set; }
        #endregion

        #region IsFlipped
        /// <summary>
        /// Gets or sets the flipped flag
        /// </summary>
        public bool IsFlipped { get; set; }
        #endregion
        #region IsMirrored
        /// <summary>
        /// Gets or sets the mirrored flag
        /// </summary>
        public bool IsMirrored { get; set; }
        #endregion
        #region AdditionalRotation
        /// <summary>
        /// Gets or sets the additional rotation
        /// </summary>
        public short AdditionalRotation { get; set; }
        #endregion
        #region IsInverted
        /// <summary>
        /// Gets or sets the inverted flag
        /// </summary>
        public bool IsInverted { get; set; }
        #endregion

        #region Gamma
        /// <summary>
        /// Gets or sets the gamma
        /// </summary>
        public double Gamma { get; set; }
        #endregion
        #region Contrast
        /// <summary>
        /// Gets or sets the contrast
        /// </summary>
        public int Contrast { get; set; }
        #endregion
        #region Black Level
        /// <summary>
        /// Gets or sets the black level
        /// </summary>
        public short BlackLevel { get; set; }
        #endregion
        #region White Level
        /// <summary>
        /// Gets or sets the white level
        /// </summary>
        public short WhiteLevel { get; set; }
        #endregion

        #region Annotations
        /// <summary>
        /// Gets or sets the annotations
        /// </summary>
        public string Annotations { get; set; }
        #endregion
        #region CalibrationData
        /// <summary>
        /// Gets or sets the calibration
        /// </summary>
        public string CalibrationLine { get; set; }
        #endregion
        #region CalibrationValue
        /// <summary>
        /// Gets or sets the calibration value
        /// </summary>
        public double? CalibrationValue { get; set; }
        #endregion
        #region CalibratedPixelSize
        /// <summary>
        /// Gets or sets the calibrated pixel size
        /// </summary>
        public double? CalibratedPixelSize { get; set; }
        #endregion
        #region Measurements
        /// <summary>
        /// Gets or sets the measurements
        /// </summary>
        public string Measurements { get; set; }
        #endregion

        #region IsHidden
        /// <summary>
        /// Gets or sets a value indicating whether this instance is hidden
        /// </summary>
        public bool IsHidden { get; set; }
        #endregion
        #region IsDeleted
        /// <summary>
        /// Gets or sets a value indicating whether this instance is deleted
        /// </summary>
        public bool IsDeleted { get; set; }
        #endregion
        #region Custom Filter Level
        /// <summary>
        /// Gets or sets the custom filter level
        /// </summary>
        public int? CustomFilterLevel { get; set; }
        #endregion
        #region Workups
        /// <summary>
        /// Gets or sets the workups.
        /// </summary>
        /// <value>
        /// The workups.
        /// </value>
        public OfflineWorkup[] Workups { get; set; }
        #endregion
    }

    /// <summary>
    /// Offline Workup
    /// </summary>
    public class OfflineWorkup
    {
        #region Name
        /// <summary>
        /// Gets or sets the name of the workup
        /// </summary>
        /// <value>
        /// The name of the workup
        /// </value>
        public string Name { get; set; }
        #endregion
        #region Workup
        /// <summary>
        /// Gets or sets the workup data
        /// </summary>
        /// <value>
        /// The workup data
        /// </value>
        public string Workup { get; set; }
        #endregion
    }

    /// <summary>
    /// Offline Information
    /// </summary>
    public class OfflineInfo
    {
        #region CountryCode
        /// <summary>
        /// Gets or sets the country code
        /// </summary>
        public string CountryCode { get; set; }
        #endregion
        #region ToothNotation
        /// <summary>
        /// Gets or sets the tooth notation
        /// </summary>
        public string ToothNotation { get; set; }
        #endregion
        #region Timezone
        /// <summary>
        /// Gets or sets the timezone
        /// </summary>
        public string Timezone { get; set; }
        #endregion
    }

    /// <summary>
    /// Offline Patient
    /// </summary>
    public class OfflinePatient
    {
        #region PatientId
        /// <summary>
        /// Gets or sets the patient identifier
        /// </summary>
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
        /// Gets or sets the date of birth
        /// </summary>
        public long DateOfBirth { get; set; }
        #endregion
        #region Image Count
        /// <summary>
        /// Gets or sets the offline image count
        /// </summary>
        public int OfflineImageCount { get; set; }
        #endregion
    }
}
