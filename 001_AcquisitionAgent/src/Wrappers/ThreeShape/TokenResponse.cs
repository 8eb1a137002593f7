/*
 * Holds the fields of an OAuth token response; expires_in and refresh_token_exp are plain
 * integers, and no unit is stated here.
 */
namespace Acquisition_Agent.Wrappers.ThreeShape
{
    public class TokenResponse
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
        public string refresh_token { get; set; }
        public int expires_in { get; set; }
        public string scope { get; set; }
        public int refresh_token_exp { get; set; }
    }
}
