using System.Text.Json;
using GalneZo.AspNet.Services.Auth0;
using Microsoft.Extensions.Options;

namespace GalneZo.AspNet.Services.PracticeAuth;

/// <summary>
/// Configuration of the PracticeAuth section: the token endpoint and the client credentials.
/// </summary>
public class PracticeAuthOptions
{
  public string TokenUrl { get; set; } = string.Empty;

  public string ClientId { get; set; } = string.Empty;

  public string ClientSecret { get; set; } = string.Empty;
}

/// <summary>
/// Desktop client-credentials token service with in-memory caching.
/// </summary>
public class PracticeAuthTokenService : ITokenService
{
  private readonly HttpClient _httpClient;
  private readonly PracticeAuthOptions _options;
  private readonly object _lock = new object();
  private string _cachedToken = string.Empty;
  private DateTime _tokenExpiration = DateTime.MinValue;

  public PracticeAuthTokenService(HttpClient httpClient, IOptions<PracticeAuthOptions> options)
  {
    _httpClient = httpClient;
    _options = options.Value;
  }

  public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
  {
    if (string.IsNullOrWhiteSpace(_options.TokenUrl))
    {
      throw new InvalidOperationException("PracticeAuth is not configured. Set TokenUrl.");
    }

    lock (_lock)
    {
      if (!string.IsNullOrEmpty(_cachedToken) && _tokenExpiration - DateTime.UtcNow >= TimeSpan.FromMinutes(5))
      {
        return _cachedToken;
      }
    }

    FormUrlEncodedContent content = new FormUrlEncodedContent(new Dictionary<string, string>
    {
      ["grant_type"] = "client_credentials",
      ["client_id"] = _options.ClientId,
      ["client_secret"] = _options.ClientSecret,
    });
    using HttpResponseMessage response = await _httpClient.PostAsync(_options.TokenUrl, content, cancellationToken)
      .ConfigureAwait(false);
    string rawResponse = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

    if (!response.IsSuccessStatusCode)
    {
      throw new InvalidOperationException(
        $"PracticeAuth token request failed ({(int)response.StatusCode}): {rawResponse}");
    }

    Auth0TokenResponse? token = JsonSerializer.Deserialize<Auth0TokenResponse>(rawResponse);
    if (token == null || string.IsNullOrEmpty(token.AccessToken))
    {
      throw new InvalidOperationException("PracticeAuth returned an invalid token response.");
    }

    lock (_lock)
    {
      _cachedToken = token.AccessToken;
      _tokenExpiration = DateTime.UtcNow.AddSeconds(Math.Max(0, token.ExpiresIn));
      return _cachedToken;
    }
  }
}

/// <summary>
/// Fetches a first token once the application has started, so a wrong setting shows in the log early.
/// </summary>
public class TokenStartupService : BackgroundService
{
  private readonly ITokenService _tokenService;
  private readonly ILogger<TokenStartupService> _logger;

  public TokenStartupService(ITokenService tokenService, ILogger<TokenStartupService> logger)
  {
    _tokenService = tokenService;
    _logger = logger;
  }

  protected override async Task ExecuteAsync(CancellationToken stoppingToken)
  {
    try
    {
      await _tokenService.GetAccessTokenAsync(stoppingToken);
      _logger.LogInformation("Startup access token acquired.");
    }
    catch (Exception exception)
    {
      _logger.LogWarning(exception, "Startup access token could not be acquired.");
    }
  }
}

public static class PracticeAuthServiceCollectionExtensions
{
  public static IServiceCollection AddPracticeAuthTokenService(this IServiceCollection services, IConfiguration configuration)
  {
    services.Configure<PracticeAuthOptions>(configuration.GetSection("PracticeAuth"));
    services.AddHttpClient<PracticeAuthTokenService>();
    services.AddSingleton<ITokenService>(provider => provider.GetRequiredService<PracticeAuthTokenService>());
    return services;
  }
}
