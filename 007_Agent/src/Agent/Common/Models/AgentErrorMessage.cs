namespace Agent.Common.Models
{
    /// <summary>
    /// Agent Error Message
    /// </summary>
    public class AgentErrorMessage
    {
        /// <summary>
        /// These texts go unchanged to the browser in ErrorMessage and may be matched there, so
        /// they are kept as fixed English strings.
        /// </summary>
        public const string NoDeviceError = "No sensors are connected."; // do not localize
        public const string MultipleDeviceError = "Multiple sensors are connected."; // do not localize
        public const string CorrectionFilesError = "Correction files are not available."; // do not localize
        public const string CalibrationFilesDownloadingError = "Calibration files are downloading."; // do not localize
        public const string AcquisitionTimeoutError = "Acquisition time out."; // do not localize
        public const string DexisLockConflictError = "Another application is using the Dexis sensor. Close DEXIS and try again."; // do not localize
        public const string OversizeImageError = "Retrieved image was too large."; // do not localize

        #region Message
        /// <summary>
        /// Gets or sets the message
        /// </summary>
        public string Message { get; set; }
        #endregion
        #region ErrorMessage
        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        /// <value>
        /// The error message.
        /// </value>
        public string ErrorMessage { get; set; }
        #endregion
        #region ErrorDetail
        /// <summary>
        /// Gets or sets the error detail.
        /// </summary>
        /// <value>
        /// The error detail.
        /// </value>
        public string ErrorDetail { get; set; }
        #endregion
    }
}
