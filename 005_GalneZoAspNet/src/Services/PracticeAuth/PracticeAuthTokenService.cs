using GalneZo.AspNet.Services.Auth0;

namespace GalneZo.AspNet.Services.PracticeAuth;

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
    services.Configure<Auth0Options>(configuration.GetSection("PracticeAuth"));
    services.AddHttpClient<Auth0TokenService>();
    services.AddSingleton<ITokenService>(provider => provider.GetRequiredService<Auth0TokenService>());
    return services;
  }
}
