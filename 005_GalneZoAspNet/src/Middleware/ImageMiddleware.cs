/*
 * Streams a stored exam image file to the caller, but only when the image belongs to the session's
 * organization. It answers 400 for a bad Id, 403 for another organization's image, 304 when the
 * client's copy is current and 404 when the file is missing. It ends the pipeline, since the next
 * delegate is never stored or called.
 */
using System.Globalization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using GalneZo.Common;
using GalneZo.Common.DataAccess;

namespace GalneZo.AspNet.Middleware;

public class ImageMiddleware
{
  private readonly ILogger<ImageMiddleware> _logger;
  private readonly IWebHostEnvironment _webHostEnvironment;

  public ImageMiddleware(RequestDelegate next,
    ILogger<ImageMiddleware> logger,
    IWebHostEnvironment webHostEnvironment)
  {
    _logger = logger;
    _webHostEnvironment = webHostEnvironment;
  }

  public async Task Invoke(HttpContext context, SessionVariables sessionVariables)
  {
    _logger.LogDebug("Image middleware called.");

    // The Id must be present in the query string and must parse as a long.
    if (string.IsNullOrEmpty(context.Request.Query["Id"]) ||
        !long.TryParse(context.Request.Query["Id"], out long id))
    {
      _logger.LogWarning("Invalid Id passed to Image middleware.");
      context.Response.StatusCode = StatusCodes.Status400BadRequest;
      return;
    }

    // A session with no organization or user id is thrown as an error rather than answered with a
    // status code.
    if (!sessionVariables.OrganizationId.HasValue ||
        !sessionVariables.OnlineUserId.HasValue)
    {
      throw new NullReferenceException();
    }

    int organizationId = ExamImage.GetOrganizationIdForExamImage(id);

    if (organizationId != sessionVariables.OrganizationId)
    {
      _logger.LogWarning($"Session does not have permission to view exam image. OnlineUserId: {sessionVariables.OnlineUserId} ExamImageId: {id}");
      context.Response.StatusCode = StatusCodes.Status403Forbidden;
      return;
    }

    var image = new ExamImage(id);

    // Ticks below a whole second are dropped because the "R" Last-Modified format keeps only
    // seconds. For example, 10:15:30.750 becomes 10:15:30, so a client that echoes that header
    // value gets a 304.
    DateTime modified = image.AcquisitionDate.AddTicks(-(image.AcquisitionDate.Ticks % TimeSpan.TicksPerSecond));

    if (context.Request.Headers.TryGetValue("If-Modified-Since", out var strDateTime)
        && DateTime.TryParse(strDateTime, out DateTime dateTime))
    {
      if (modified <= dateTime)
      {
        context.Response.StatusCode = StatusCodes.Status304NotModified;
        return;
      }
    }

    // These headers are set before the file-existence check, so a 404 response still carries them.
    context.Response.Headers.Append("Cache-Control", "private,max-age=900");
    context.Response.Headers.Append("Last-Modified", modified.ToString("R", CultureInfo.InvariantCulture));
    context.Response.ContentType = image.ImageFormat.FromFormatToContentType();

    switch (image.ImageFormat)
    {
      case Format.Wsq:
      case Format.Fingerprint500:
        // For these two formats the client is told the body is gzip-encoded. The bytes read below
        // are written out as-is.
        context.Response.Headers.Append("Content-Encoding", "gzip");
        break;
    }
    
    string storagePath = DataStore.StoragePath;
    string contentRootPath = _webHostEnvironment.ContentRootPath;

    string path = FileUploadMiddleware.MapPath(storagePath, contentRootPath, image.ImagePath);

    if (!File.Exists(path))
    {
      context.Response.StatusCode = StatusCodes.Status404NotFound;
      return;
    }

    // The whole file is read into memory before any of it is written to the response.
    byte[] data = await File.ReadAllBytesAsync(path);

    await context.Response.Body.WriteAsync(data);

    _logger.LogDebug("Bitmap streamed from Image middleware.");
  }
}

public static class ImageExtensions
{
  public static IApplicationBuilder UseImage(this IApplicationBuilder builder)
  {
    return builder.UseMiddleware<ImageMiddleware>();
  }
}
