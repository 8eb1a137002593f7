/*
 * Property-only token payload: access and refresh tokens, token type, scope, and two integer
 * expiry values.
 */
namespace Acquisition_Agent.Wrappers.Medit
{
    public class TokenResponse
    {
        public string? access_token { get; set; }
        public string? token_type { get; set; }
        public string? refresh_token { get; set; }
        public int expires_in { get; set; }
        public string? scope { get; set; }
        public int refresh_token_exp { get; set; }
    }

}
