/*
 * Loads session data asynchronously before calling the rest of the pipeline, so later session
 * reads find it already loaded.
 */
namespace GalneZo.AspNet.Middleware;

public class SessionLoadMiddleware
{
  private readonly RequestDelegate _next;

  public SessionLoadMiddleware(RequestDelegate next)
  {
    _next = next;
  }

  public async Task Invoke(HttpContext context)
  {
    await context.Session.LoadAsync();
    await _next(context);
  }
}

public static class SessionLoadExtensions
{
  public static IApplicationBuilder UseSessionLoad(this IApplicationBuilder builder)
  {
    return builder.UseMiddleware<SessionLoadMiddleware>();
  }
}
