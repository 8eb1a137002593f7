/*
 * Writes a health report to the HTTP response as indented UTF-8 JSON. Only the report's first
 * entry is written, as an object holding its Status and Description; any other entries are left
 * out.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalneZo.AspNet.HealthChecks
{
    /// <summary>
    /// Simple helper class that assists with constructing the HealthCheck JSON response output.
    /// </summary>
    public static class HealthCheckResponseWriter
    {
        public static Task WriteResponse(HttpContext context, HealthReport result)
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            using (var ms = new MemoryStream())
            {
                var options = new JsonWriterOptions { Indented = true };
                string response;
                using (var writer = new Utf8JsonWriter(ms, options))
                {
                    // Formatted for the REAL front end, not for general use.
                    var entry = result.Entries.FirstOrDefault().Value;
                    writer.WriteStartObject();
                    // With an empty report, FirstOrDefault yields a default entry, so Status is
                    // written as Unhealthy and Description as null.
                    writer.WriteString("Status", entry.Status.ToString());
                    writer.WriteString("Description", entry.Description);
                    writer.WriteEndObject();
                }
                // The text is read only after the writer's using block ends, because disposing the
                // writer flushes its buffered output into the stream.
                response = Encoding.UTF8.GetString(ms.ToArray());
            
                return context.Response.WriteAsync(response);
            }
        }
    }
}
