namespace Agent.Common.Models
{
    /// <summary>
    /// Enable Value
    /// </summary>
    public class EnableValue
    {
        #region Enable
        /// <summary>
        /// Gets or sets a value indicating whether enabled
        /// </summary>
        public bool Enable { get; set; }
        #endregion
    }
}
