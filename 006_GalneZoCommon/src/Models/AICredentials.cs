namespace GalneZo.Common.Models
{
    /// <summary>
    /// AI provider name and its credentials, as sent by the sign-in services and to the pages.
    /// </summary>
    public class AICredentials
    {
        public string Provider { get; set; }
        public string Credentials { get; set; }
    }
}
