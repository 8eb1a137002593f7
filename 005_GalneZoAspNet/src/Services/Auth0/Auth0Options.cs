namespace GalneZo.AspNet.Services.Auth0;

/// <summary>
/// Configuration options for the client credentials flow.
/// </summary>
public class Auth0Options
{
  /// <summary>Auth0 domain or host, e.g. example.auth0.com.</summary>
  public string Domain { get; set; } = string.Empty;

  /// <summary>Auth0 application client ID.</summary>
  public string ClientId { get; set; } = string.Empty;

  /// <summary>Auth0 application client secret.</summary>
  public string ClientSecret { get; set; } = string.Empty;

  /// <summary>Auth0 API audience.</summary>
  public string Audience { get; set; } = string.Empty;

  /// <summary>
  /// All four values must be non-blank, and whitespace-only counts as missing. GetAccessTokenAsync
  /// throws InvalidOperationException while this is false.
  /// </summary>
  public bool IsValid =>
      !string.IsNullOrWhiteSpace(Domain) &&
      !string.IsNullOrWhiteSpace(ClientId) &&
      !string.IsNullOrWhiteSpace(ClientSecret) &&
      !string.IsNullOrWhiteSpace(Audience);
}
