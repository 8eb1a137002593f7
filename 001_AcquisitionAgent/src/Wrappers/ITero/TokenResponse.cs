/*
 * OAuth token response whose snake_case property names match the standard token fields; expires_in
 * is in seconds.
 */
namespace Acquisition_Agent.Wrappers.ITero;

public class TokenResponse
{
    public string? access_token { get; set; }
    public string? refresh_token { get; set; }
    public string? scope { get; set; }
    public string? id_token { get; set; }
    public string? token_type { get; set; }
    public int expires_in { get; set; }
}
