namespace GalneZo.Common.Models
{
    /// <summary>
    /// Application and session data returned to the pages when page data is set.
    /// </summary>
    public class AppData
    {
        public string Version { get; set; }
        public string Udi { get; set; }
        public string BuildDate { get; set; }
        public string BuildTime { get; set; }
        public string CountryCode { get; set; }
        public string ToothNotation { get; set; }
        public string Brand { get; set; }
        public int OrganizationId { get; set; }
        public long LocationId { get; set; }
        public long OnlineUserId { get; set; }
        public long? PatientId { get; set; }
    }
}
