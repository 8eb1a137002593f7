/*
 * Accepts a request whose query string carries image and thumbnail content types, a Guid and a
 * patient id, along with two form files, and saves the first file as the image and the second as
 * the thumbnail. Invoke validates its inputs in sequence and answers 400 or 403 at the first
 * failure, except that missing session values throw. GetRelativeFilePaths builds paths of the form
 * patient/Images/guid.ext and patient/Thumbnails/guid.ext, and MapPath places them under
 * DataStore.StoragePath. UseFileUpload registers the middleware in the pipeline.
 */
using System.Globalization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using GalneZo.Common;
using GalneZo.Common.DataAccess;

namespace GalneZo.AspNet.Middleware;

public class FileUploadMiddleware
{
  private readonly ILogger<FileUploadMiddleware> _logger;
  private readonly IWebHostEnvironment _webHostEnvironment;

  public FileUploadMiddleware(RequestDelegate next,
      ILogger<FileUploadMiddleware> logger,
      IWebHostEnvironment webHostEnvironment)
  {
    _logger = logger;
    _webHostEnvironment = webHostEnvironment;
  }

  /// <summary>
  /// The query-string checks and the patient ownership check all run before Request.Form is read,
  /// so a rejected request returns without its form being parsed.
  /// </summary>
  public async Task Invoke(HttpContext context, SessionVariables sessionVariables)
  {
    _logger.LogDebug("FileUpload middleware called.");

    if (string.IsNullOrEmpty(context.Request.Query["ImageContentType"]) ||
	      string.IsNullOrEmpty(context.Request.Query["ThumbContentType"]))
    {
      _logger.LogWarning("ContentTypes not passed to FileUpload middleware.");
      context.Response.StatusCode = StatusCodes.Status400BadRequest;
      return;
    }

    if (string.IsNullOrEmpty(context.Request.Query["Guid"]) ||
	      !Guid.TryParse(context.Request.Query["Guid"], out Guid guid))
    {
      _logger.LogWarning("Invalid guid passed to FileUpload middleware.");
      context.Response.StatusCode = StatusCodes.Status400BadRequest;
      return;
    }

    if (string.IsNullOrEmpty(context.Request.Query["PatientId"]) ||
	      !long.TryParse(context.Request.Query["PatientId"], out long patientId))
    {
      _logger.LogWarning("Invalid patient id passed to FileUpload middleware.");
      context.Response.StatusCode = StatusCodes.Status400BadRequest;
      return;
    }

    if (!sessionVariables.OrganizationId.HasValue ||
        !sessionVariables.OnlineUserId.HasValue)
    {
      throw new NullReferenceException();
    }

    // A patient belonging to another organization gets a 403 response, and nothing is written to
    // disk.
    if (Patient.GetOrganizationIdForPatient(patientId) != sessionVariables.OrganizationId)
    {
      _logger.LogWarning($"Session does not have permission to upload for patient. OnlineUserId: {sessionVariables.OnlineUserId} PatientId: {patientId}");
      context.Response.StatusCode = StatusCodes.Status403Forbidden;
      return;
    }

    // The request must carry exactly two files, and they are matched by position: index 0 is the
    // image and index 1 is the thumbnail.
    if (context.Request.Form.Files.Count != 2)
    {
      _logger.LogWarning("Invalid amount of files passed to FileUpload middleware.");
      context.Response.StatusCode = StatusCodes.Status400BadRequest;
      return;
    }

    // The null-forgiving operators hold here because both content types were checked for empty
    // values above.
    GetRelativeFilePaths(
      patientId,
      guid,
      context.Request.Query["ImageContentType"]!,
      context.Request.Query["ThumbContentType"]!,
      out string imagePath,
      out string thumbnailPath);

    string storagePath = DataStore.StoragePath;
    string contentRootPath = _webHostEnvironment.ContentRootPath;

    imagePath = MapPath(storagePath, contentRootPath, imagePath);
    thumbnailPath = MapPath(storagePath, contentRootPath, thumbnailPath);

    string? imageDirectory = Path.GetDirectoryName(imagePath);
    if (imageDirectory == null)
    {
      throw new NullReferenceException();
    }
    if (!Directory.Exists(imageDirectory))
    {
      Directory.CreateDirectory(imageDirectory);
    }
    // File.Create overwrites any existing file at this path. The image stream is closed before the
    // thumbnail step begins, so a failure while saving the thumbnail leaves the image on disk.
    FileStream output = File.Create(imagePath);
    try
    {
      await context.Request.Form.Files[0].CopyToAsync(output);
    }
    finally
    {
      await output.DisposeAsync();
    }

    string? thumbnailDirectory = Path.GetDirectoryName(thumbnailPath);
    if (thumbnailDirectory == null)
    {
      throw new NullReferenceException();
    }
    if (!Directory.Exists(thumbnailDirectory))
    {
      Directory.CreateDirectory(thumbnailDirectory);
    }

    output = File.Create(thumbnailPath);
    try
    {
      await context.Request.Form.Files[1].CopyToAsync(output);
    }
    finally
    {
      await output.DisposeAsync();
    }

    _logger.LogDebug("Files saved in FileUpload middleware.");
  }

  /// <summary>
  /// Keys these paths by organization id rather than patient id, and always joins them with '/'
  /// regardless of the host OS, unlike GetRelativeFilePaths.
  /// </summary>
  public static void GetRelativeCloudPaths(
    int organizationId,
    Guid g,
    string imageContentType,
    string thumbnailContentType,
    out string imagePath,
    out string thumbnailPath)
  {
    string id = organizationId.ToString(CultureInfo.InvariantCulture);

    string imageExtension = imageContentType.FromContentTypeToExtension();
    string thumbnailExtension = thumbnailContentType.FromContentTypeToExtension();

    imagePath = $"{id}/Images/{g}{imageExtension}";
    thumbnailPath = $"{id}/Thumbnails/{g}{thumbnailExtension}";
  }

  /// <summary>
  /// Path.Combine uses the OS separator. On Linux, patient 42 gives "42/Images/{guid}{ext}", where
  /// ext comes from FromContentTypeToExtension.
  /// </summary>
  public static void GetRelativeFilePaths(
    long patientId,
    Guid g,
    string imageContentType,
    string thumbnailContentType,
    out string imagePath,
    out string thumbnailPath)
  {
    string id = patientId.ToString(CultureInfo.InvariantCulture);

    string imageExtension = imageContentType.FromContentTypeToExtension();
    string thumbnailExtension = thumbnailContentType.FromContentTypeToExtension();

    imagePath = Path.Combine(id, "Images", g + imageExtension);
    thumbnailPath = Path.Combine(id, "Thumbnails", g + thumbnailExtension);
  }

  /// <summary>
  /// Example: with storagePath "/data/store" missing on disk and contentRootPath "/app", the result
  /// is "/app/data/store/42/Images/x.png". If "/data/store" does exist, the result is
  /// "/data/store/42/Images/x.png". The two parts are concatenated without adding a separator,
  /// which works because the content-root branch only runs when the storage path starts with "/".
  /// </summary>
  public static string MapPath(string storagePath, string contentRootPath, string path)
  {
    string relativePath = storagePath
      .Replace('/', Path.DirectorySeparatorChar) + 
      Path.DirectorySeparatorChar + 
      path;
    
    return storagePath.StartsWith("/") && !Directory.Exists(storagePath)
      ? contentRootPath + relativePath
      : relativePath;
	}
}

/* Indented to be used with https://github.com/blueimp/jQuery-File-Upload/wiki/AWS-Cloud-Storage */
public static class FileUploadExtensions
{
  /// <summary>
  /// Because the constructor takes a RequestDelegate, UseMiddleware can build this middleware and
  /// supply the next delegate along with the logger and host environment from dependency injection.
  /// </summary>
  public static IApplicationBuilder UseFileUpload(this IApplicationBuilder builder)
  {
    return builder.UseMiddleware<FileUploadMiddleware>();
  }
}
