using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Web.Tests;

// Starts the built GalneZo.Core with appsettings.ImagingPostgres.json on a free loopback port.
public abstract class WebServer : IDisposable
{
    private readonly Process _process;
    public readonly string BaseUrl;
    public static readonly string ConnectionString = Environment.GetEnvironmentVariable("GALNEZO_PG")
        ?? "Host=127.0.0.1;Port=55432;Database=galnezo;Username=galnezo;Timezone=UTC";
    public readonly string StoragePath = Path.Combine(Path.GetTempPath(), "galnezo-web-" + Guid.NewGuid().ToString("N"));

    protected WebServer(string authorizeMode, IDictionary<string, string> environment = null, params string[] settings)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Directory.CreateDirectory(StoragePath);

        string testBin = AppContext.BaseDirectory.TrimEnd('/');
        string project = Path.GetFullPath(Path.Combine(testBin, "../../../../../004_GalneZoCore"));
        string configuration = Path.GetFileName(Path.GetDirectoryName(testBin));
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = project, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in new[] { Path.Combine(project, "bin", configuration, "net10.0", "GalneZo.Core.dll"),
                     "--environment", "ImagingPostgres", "--contentRoot", project, "--urls", BaseUrl,
                     "--AuthorizeMode", authorizeMode, "--ConnectionString", ConnectionString, "--StoragePath", StoragePath }.Concat(settings))
            start.ArgumentList.Add(arg);
        foreach (var variable in environment ?? new Dictionary<string, string>())
            start.Environment[variable.Key] = variable.Value;
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        using HttpClient client = NewClient();
        for (int i = 0; i < 120; i++)
        {
            try
            {
                if (client.GetAsync("/healthz").Result.IsSuccessStatusCode) return;
            }
            catch (AggregateException) { }
            Thread.Sleep(500);
        }
        throw new TimeoutException("The web server did not start.");
    }

    public HttpClient NewClient() =>
        new(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(BaseUrl) };

    // GETs a page and returns the antiforgery token its view emits.
    public static async Task<string> GetTokenAsync(HttpClient client, string page)
    {
        string html = await client.GetStringAsync(page);
        return Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
        Directory.Delete(StoragePath, true);
    }
}

public class LocalServer() : WebServer("Internal", null, "--LoginPassword", "practice-secret");

public class AnonymousServer() : WebServer("Anonymous");
