namespace GalneZo.AspNet.Services.ImageVerify;

/// <summary>
/// Settings of the ImageVerify (or ImageReview) configuration section.
/// </summary>
public class ImageVerifyApiOptions
{
  public string BaseUrl { get; set; } = string.Empty;

  public string XTenantId { get; set; } = string.Empty;

  /// <summary>The ImageVerify section, or the ImageReview section when there is none.</summary>
  public static IConfigurationSection GetSection(IConfiguration configuration) =>
    configuration.GetSection("ImageVerify").Exists() ? configuration.GetSection("ImageVerify") : configuration.GetSection("ImageReview");
}
