using GalneZo.AspNet.Services.Auth0;
using GalneZo.Common.ImageVerify;
using Microsoft.Extensions.Options;

namespace GalneZo.AspNet.Services.ImageVerify;

/// <summary>
/// Registers the ImageVerify API client and the Auth0 token service it uses.
/// </summary>
public static class ImageVerifyServiceCollectionExtensions
{
  public static IServiceCollection AddImageVerifyApiClient(this IServiceCollection services, IConfiguration configuration)
  {
    services.Configure<ImageVerifyApiOptions>(ImageVerifyApiOptions.GetSection(configuration));
    services.AddHttpClient<IImageVerifyApiClient, ImageVerifyApiClient>((httpClient, provider) =>
    {
      ImageVerifyApiOptions options = provider.GetRequiredService<IOptions<ImageVerifyApiOptions>>().Value;
      ITokenService tokenService = provider.GetRequiredService<ITokenService>();
      return new ImageVerifyApiClient(httpClient, tokenService.GetAccessTokenAsync, options.BaseUrl, options.XTenantId);
    });
    return services;
  }

  /// <summary>Auth0 settings come from the Auth0 subsection of the ImageVerify section.</summary>
  public static IServiceCollection AddAuth0TokenService(this IServiceCollection services, IConfiguration configuration)
  {
    services.Configure<Auth0Options>(ImageVerifyApiOptions.GetSection(configuration).GetSection("Auth0"));
    services.AddHttpClient<Auth0TokenService>();
    services.AddSingleton<ITokenService>(provider => provider.GetRequiredService<Auth0TokenService>());
    return services;
  }
}
