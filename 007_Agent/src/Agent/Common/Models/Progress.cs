namespace Agent.Common.Models
{
    /// <summary>
    /// Progress
    /// </summary>
    public class Progress
    {
        #region Current
        /// <summary>
        /// Gets or sets the current
        /// </summary>
        public int Current { get; set; }
        #endregion
        #region Total
        /// <summary>
        /// Gets or sets the total
        /// </summary>
        public int Total { get; set; }
        #endregion
    }
}
