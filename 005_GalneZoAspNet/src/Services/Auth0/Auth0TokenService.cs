/*
 * Fetches OAuth client-credentials access tokens from the Auth0 /oauth/token endpoint and keeps
 * the latest one in memory. GetAccessTokenAsync checks the options, then returns the cached token
 * while at least five minutes of its lifetime remain, and otherwise refreshes first. The lock
 * guards the token and its expiry, but the HTTP request runs outside the lock. So callers that
 * find the cache stale at the same moment may each fetch a token, and the last write wins.
 */
using Microsoft.Extensions.Options;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.Services.Auth0;

/// <summary>
/// Maps the JSON body returned by the token endpoint; only access_token and expires_in are read.
/// </summary>
internal class Auth0TokenResponse
{
  [JsonPropertyName("access_token")]
  public string AccessToken { get; set; } = string.Empty;

  [JsonPropertyName("expires_in")]
  public int ExpiresIn { get; set; }

  [JsonPropertyName("token_type")]
  public string TokenType { get; set; } = string.Empty;
}

/// <summary>
/// Thread-safe client-credentials token service with in-memory caching.
/// </summary>
public class Auth0TokenService : ITokenService
{
  /// <summary>
  /// Shared HTTP client used by the service.
  /// </summary>
  private HttpClient _httpClient;
  private readonly Auth0Options _options;
  private readonly object _lock = new object();

  public Auth0TokenService(HttpClient httpClient, IOptions<Auth0Options> options)
  {
    _httpClient = httpClient;
    _options = options.Value;
  }

  private string _cachedToken = string.Empty;
  private DateTime _tokenExpiration = DateTime.MinValue;
  /// <summary>
  /// Tokens count as stale this long before they actually expire. For example, expires_in 3600 is
  /// reused for about 55 minutes, while expires_in of 300 or less is never reused, so every call
  /// fetches again.
  /// </summary>
  private static readonly TimeSpan TokenExpirationWindow = TimeSpan.FromMinutes(5);

  /// <summary>
  /// Returns a cached, non-expired access token or fetches a new one when needed.
  /// </summary>
  public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
  {
    if (!_options.IsValid)
    {
      throw new InvalidOperationException(
        "Auth0 is not configured correctly. Set Domain, ClientId, and ClientSecret, and Audience.");
    }

    if (_HasValidCachedToken())
    {
      return _cachedToken;
    }

    await _RefreshTokenAsync(cancellationToken).ConfigureAwait(false);
    return _cachedToken;

  }

  /// <summary>
  /// Indicates whether the cached token exists and is outside the expiration window.
  /// </summary>
  private bool _HasValidCachedToken()
  {
    lock (_lock)
    {
      // An empty token means none has been fetched yet, since the field starts empty and empty
      // tokens are rejected on refresh.
      return !string.IsNullOrEmpty(_cachedToken) &&
        _tokenExpiration - DateTime.UtcNow >=  TokenExpirationWindow;
    }
  }

  /// <summary>
  /// Requests a new client-credentials token from Auth0 and updates the cache.
  /// </summary>
  private async Task _RefreshTokenAsync(CancellationToken cancellationToken)
  {
    Uri tokenEndpoint = new Uri("https://" + _options.Domain.TrimEnd('/') + "/oauth/token");

    FormUrlEncodedContent content = new FormUrlEncodedContent(new Dictionary<string, string>
    {
        ["grant_type"] = "client_credentials",
        ["client_id"] = _options.ClientId,
        ["client_secret"] = _options.ClientSecret,
        ["audience"] = _options.Audience,
    });
    content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");

    using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, tokenEndpoint)
    {
      Content = content
    };

    using HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken)
      .ConfigureAwait(false);
    // The body is read before the status check so that the failure message can include it.
    string rawResponse = await response.Content.ReadAsStringAsync(cancellationToken)
      .ConfigureAwait(false);

    if (!response.IsSuccessStatusCode)
    {
      throw new InvalidOperationException(
        $"Auth0 token request failed ({(int)response.StatusCode}): {rawResponse}");
    }

    Auth0TokenResponse? token = JsonSerializer.Deserialize<Auth0TokenResponse>(
      rawResponse,
      new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

    if (token == null || string.IsNullOrEmpty(token.AccessToken))
    {
      throw new InvalidOperationException("Auth0 returned an invalid token response.");
    }

    lock (_lock)
    {
      _cachedToken = token.AccessToken;
      // A negative expires_in is clamped to zero. The expiry is stored in UTC to match the UTC
      // comparison in _HasValidCachedToken.
      _tokenExpiration = DateTime.UtcNow.AddSeconds(Math.Max(0, token.ExpiresIn));
    }
  }
}
