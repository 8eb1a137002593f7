/*
 * Serves exam image thumbnails as a terminal middleware. It validates the numeric Id query value
 * and checks that the image belongs to the session's organization. It answers conditional requests
 * with 304, and otherwise streams the thumbnail file from disk. The 400, 403 and 404 outcomes end
 * the request without a body. UseThumbnail registers the middleware, and the session variables are
 * injected into Invoke for each request.
 */
using System;
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GalneZo.Common;
using File = System.IO.File;
using GalneZo.Common.DataAccess;

namespace GalneZo.AspNet.Middleware
{
    public class ThumbnailMiddleware
    {
        private readonly ILogger<ThumbnailMiddleware> _logger;
        private readonly IWebHostEnvironment _webHostEnvironment;

        /// <summary>
        /// The next delegate is accepted but not stored, so no request that reaches this middleware
        /// is passed further down the pipeline.
        /// </summary>
        public ThumbnailMiddleware(RequestDelegate next, ILogger<ThumbnailMiddleware> logger,
            IWebHostEnvironment webHostEnvironment)
        {
            _logger = logger;
            _webHostEnvironment = webHostEnvironment;
        }

        public async Task Invoke(HttpContext context, SessionVariables sessionVariables)
        {
            _logger.LogDebug("Thumbnail middleware called.");

            // A missing, empty or non-numeric Id gives 400; for example, Id=abc and Id= both do.
            if (string.IsNullOrEmpty(context.Request.Query["Id"]) ||
                !long.TryParse(context.Request.Query["Id"], out long thumbnailId))
            {
                _logger.LogWarning("Invalid Id passed to Thumbnail middleware.");
                context.Response.StatusCode = 400;
                return;
            }

            if (!sessionVariables.OrganizationId.HasValue || !sessionVariables.OnlineUserId.HasValue)
                throw new NullReferenceException();

            // The image's organization must equal the session's, otherwise the response is 403 and
            // the image is never loaded.
            if (ExamImage.GetOrganizationIdForExamImage(thumbnailId) != sessionVariables.OrganizationId)
            {
                _logger.LogWarning($"Session does not have permission to view exam image. OnlineUserId: {sessionVariables.OnlineUserId} ExamImageId: {thumbnailId}");
                context.Response.StatusCode = 403;
                return;
            }

            // The acquisition date becomes Last-Modified, so 10:15:30.750 is cut to 10:15:30; left
            // whole, it would always compare newer than the echoed header.
            ExamImage examImage = new(thumbnailId);

            // We strip the fraction of a second because this is not sent back in the request headers
            DateTime lastModified = examImage.AcquisitionDate.AddTicks(-(examImage.AcquisitionDate.Ticks % TimeSpan.TicksPerSecond));

            // Test to see if the browser already has the image cached
            if (context.Request.Headers.TryGetValue("If-Modified-Since", out var headerValue) &&
                DateTime.TryParse(headerValue, out DateTime ifModifiedSince) &&
                lastModified <= ifModifiedSince)
            {
                // The browser's copy is at least as new, so 304 goes out with no body; an
                // unparseable header falls through to a full response.
                context.Response.StatusCode = 304;
                return;
            }

            // Headers must be set before the body is written; private keeps the response out of
            // shared caches, and max-age lets the browser reuse it for 900 seconds.
            context.Response.Headers.Append("Cache-Control", "private,max-age=900");
            context.Response.Headers.Append("Last-Modified", lastModified.ToString("R", CultureInfo.InvariantCulture));


            context.Response.ContentType = examImage.ThumbnailFormat.FromFormatToContentType();

            string storagePath = DataStore.StoragePath;
            string contentRootPath = _webHostEnvironment.ContentRootPath;
            string path = FileUploadMiddleware.MapPath(storagePath, contentRootPath, examImage.ThumbnailPath);

            if (!File.Exists(path))
            {
                context.Response.StatusCode = 404;
                return;
            }

            byte[] fileContent = await File.ReadAllBytesAsync(path);

            await context.Response.Body.WriteAsync(fileContent);

            _logger.LogDebug("Bitmap streamed from Thumbnail middleware.");
        }
    }

    public static class ThumbnailExtensions
    {
        /// <summary>
        /// UseMiddleware builds one instance for the app, so per-request SessionVariables come
        /// through Invoke's parameters and not the constructor.
        /// </summary>
        public static IApplicationBuilder UseThumbnail(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<ThumbnailMiddleware>();
        }
    }
}
