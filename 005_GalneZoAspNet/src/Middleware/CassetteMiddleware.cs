/*
 * Rewrites a Cassette file URL into a redirect to the plain file, with the cache key moved into a
 * query string. The request ends here because the next delegate is never stored or called.
 */
using GalneZo.Common.DataAccess;
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace GalneZo.AspNet.Middleware;

public class CassetteMiddleware
{
  public CassetteMiddleware(RequestDelegate next)
  {
  }

  public async Task Invoke(HttpContext context)
  {
    await Task.Run(() =>
    {
      string path = context.Request.Path;

      path = path.Replace("/cassette.axd/file/", "/");

      int pathPrefixPosition = path.LastIndexOf("-", StringComparison.InvariantCulture);
      int pathExtensionPosition = path.LastIndexOf(".", StringComparison.InvariantCulture);
      // The key is the text between the last '-' and the last '.'. For example,
      // "/cassette.axd/file/js/app-ab12.js" becomes "/js/app-ab12.js", giving key "ab12" and a
      // redirect to "/js/app.js?v=ab12". If the path has no '-' or no '.', an index of -1 makes
      // Substring throw.
      string cacheKey = path.Substring(pathPrefixPosition + 1, pathExtensionPosition - pathPrefixPosition - 1);
      var filePath = path.Substring(0, pathPrefixPosition) + path.Substring(pathExtensionPosition,
                          path.Length - pathExtensionPosition);

      context.Response.Redirect($"{context.Request.PathBase}{filePath}?v={cacheKey}");
    });
  }
}

/* Intented to be used with cassette's static directory handler */
public static class CassetteExtensions
{
  public static IApplicationBuilder UseCassette(this IApplicationBuilder builder)
  {
    return builder.UseMiddleware<CassetteMiddleware>();
  }
}
