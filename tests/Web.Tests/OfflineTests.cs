using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Web.Tests;

// Starts the built GalneZo.Core in Offline mode as the agent does (ASPNETCORE_ENVIRONMENT=Offline, content root = working folder),
// in a temporary copy of the output's offline files. Ports 8854/8855 and the mutex are fixed: tests using them share one collection.
public sealed class OfflineServer : IDisposable
{
    public const string Collection = "Ports 8854 and 8855";
    private static readonly string Bin = AppContext.BaseDirectory.Replace("tests/Web.Tests", "004_GalneZoCore");
    public readonly string Root;
    public readonly Process Process;
    private readonly StringBuilder _output = new();

    public OfflineServer() : this(null) { }

    internal OfflineServer(string root)
    {
        Root = root ?? Directory.CreateTempSubdirectory("galnezo-offline-").FullName;
        Directory.CreateDirectory(Path.Combine(Root, "App_Data"));
        foreach (string file in new[] { "appsettings.Offline.json", "offline.json" }.Concat(Directory.GetFiles(Path.Combine(Bin, "App_Data"), "*.sql").Select(f => "App_Data/" + Path.GetFileName(f))))
            File.Copy(Path.Combine(Bin, file), Path.Combine(Root, file), true);
        EnsureCertificate();
        Process = Start(out bool started);
        if (started) return;
        string output = Output;
        Dispose();
        throw new TimeoutException("The offline server did not start.\n" + output);
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    public string DatabasePath => Path.Combine(Root, "App_Data", "GalneZo.vdb6");

    // Starts GalneZo.Core here and waits for the line the agent waits for, or for the process to end.
    public Process Start(out bool started)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(Bin, "GalneZo.Core.dll")) { WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["ASPNETCORE_ENVIRONMENT"] = "Offline";
        start.Environment["ASPNETCORE_CONTENTROOT"] = Root;
        var ready = new TaskCompletionSource<bool>();
        Process process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) =>
        {
            lock (_output) _output.AppendLine(e.Data);
            if (e.Data == null) ready.TrySetResult(false);
            else if (e.Data.Contains("Application started.")) ready.TrySetResult(true);
        };
        process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        started = ready.Task.Wait(60_000) && ready.Task.Result;
        return process;
    }

    // The pfx the code loads beside its dll, with the password it names; generated once, never shipped.
    internal static void EnsureCertificate()
    {
        string pfx = Path.Combine(Bin, "AcquisitionAgent.pfx");
        if (File.Exists(pfx)) return;
        string dir = Directory.CreateTempSubdirectory("galnezo-pfx-").FullName;
        var openssl = new ProcessStartInfo("bash", new[] { "-c", "openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost -keyout k.pem -out c.pem 2>/dev/null" +
            " && openssl pkcs12 -export -inkey k.pem -in c.pem -passout pass:AcquisitionAgent -out a.pfx" }) { WorkingDirectory = dir };
        Process.Start(openssl)!.WaitForExit();
        try { File.Move(Path.Combine(dir, "a.pfx"), pfx); } catch (IOException) { }
        Directory.Delete(dir, true);
    }

    public HttpClient NewClient() => new(new HttpClientHandler
    {
        AllowAutoRedirect = false, CookieContainer = new CookieContainer(),
        ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
    }) { BaseAddress = new Uri("https://127.0.0.1:8855") };

    // A client with the session the Offline launcher sets up: token, Initialize, then SetPageData.
    public async Task<HttpClient> NewSessionAsync()
    {
        HttpClient client = NewClient();
        client.DefaultRequestHeaders.Add("RequestVerificationToken", await WebServer.GetTokenAsync(client, "/Offline"));
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/?handler=Initialize", null)).StatusCode);
        await Post(client, "/Offline?handler=SetPageData", new { });
        return client;
    }

    public static async Task<JsonElement> Post(HttpClient client, string url, object body) =>
        await (await client.PostAsJsonAsync(url, body)).Content.ReadFromJsonAsync<JsonElement>();

    public static async Task<long> AddPatient(HttpClient client, string first, string last) =>
        (await Post(client, "/OfflinePatient?handler=AddPatientToDatabase", new { Param0 = first, Param2 = last, Param6 = "F", Param7 = 0 })).GetInt64();

    // SIGTERM, the Linux form of the Ctrl+C the agent sends.
    public void Stop()
    {
        Process.Start("kill", "-TERM " + Process.Id)!.WaitForExit();
        Assert.True(Process.WaitForExit(30_000));
    }

    public void Dispose() => Dispose(true);

    public void Dispose(bool deleteRoot)
    {
        if (!Process.HasExited) Process.Kill(true);
        Process.WaitForExit();
        if (deleteRoot) Directory.Delete(Root, true);
    }
}

[Collection(OfflineServer.Collection)]
public class OfflineModeTests(OfflineServer server) : IClassFixture<OfflineServer>
{
    [Fact]
    public async Task ListensOnLocalhostPortsWithTheCertificateAndLogsToAppData()
    {
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        Assert.Equal("https://127.0.0.1:8855/Offline", (await http.GetAsync("http://127.0.0.1:8854/Offline")).Headers.Location!.OriginalString);
        using HttpClient client = server.NewClient();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Offline")).StatusCode);
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(server.Root, "App_Data", "Logs"), "Offline Server*.txt"));
    }

    [Fact]
    public async Task LauncherFindsPatientsByNameAndQueryWithProvidersAndPageData()
    {
        using HttpClient client = await server.NewSessionAsync();
        long id = await OfflineServer.AddPatient(client, "Lena", "Quist");
        JsonElement byName = await OfflineServer.Post(client, "/Offline?handler=GetPatientsByFirstLast", new { Param0 = "Lena", Param1 = "Quist" });
        JsonElement byQuery = await OfflineServer.Post(client, "/Offline?handler=GetPatientsByQuery", "quis");
        Assert.All(new[] { byName, byQuery }, found => Assert.Equal(id.ToString(), found.EnumerateArray().Single().GetProperty("PatientId").GetString()));

        JsonElement providers = await OfflineServer.Post(client, "/Offline?handler=GetProviders", new { });
        Assert.Equal("0", providers.EnumerateArray().Single().GetProperty("ProviderId").GetString());
        JsonElement page = await OfflineServer.Post(client, "/Offline?handler=GetPageData", new { Param0 = id.ToString() });
        Assert.Equal(("Offline", "Quist", "0"), (page.GetProperty("Organization").GetProperty("Name").GetString(),
            page.GetProperty("Patient").GetProperty("LastName").GetString(), page.GetProperty("Patient").GetProperty("PrimaryProviderId").GetString()));
    }

    [Fact]
    public async Task OfflinePatientAddsAPatient()
    {
        using HttpClient client = await server.NewSessionAsync();
        long id = await OfflineServer.AddPatient(client, "Ann", "Berg");
        JsonElement patient = await OfflineServer.Post(client, "/Offline?handler=GetPatientData", id.ToString());
        Assert.Equal(("Ann", "Berg", "0"), (patient.GetProperty("FirstName").GetString(), patient.GetProperty("LastName").GetString(), patient.GetProperty("OrganizationId").GetString()));
    }

    [Fact]
    public async Task CapturedExamImageIsStoredUnderAppDataAndServed()
    {
        using HttpClient client = await server.NewSessionAsync();
        long patient = await OfflineServer.AddPatient(client, "Cy", "Dahl");
        JsonElement exam = await OfflineServer.Post(client, "/Acquire?handler=AddExamToDatabase", new { Param0 = 0, Param1 = "IntraoralXray", Param2 = "D0210", Param4 = "FmxEighteen", Param5 = "FMX", Param7 = patient });
        JsonElement upload = await OfflineServer.Post(client, "/Acquire?handler=GetFileUploadParameters", new { Param0 = "image/png", Param1 = "image/jpeg", Param2 = patient });
        var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(new byte[] { 1, 2, 3 }), "image", "image.png" },
            { new ByteArrayContent(new byte[] { 4 }), "thumbnail", "thumbnail.jpg" },
        };
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/" + upload.GetProperty("Urls")[0].GetString(), form)).StatusCode);
        string guid = upload.GetProperty("Guid").GetString();
        Assert.True(File.Exists(Path.Combine(server.Root, "App_Data", patient.ToString(), "Images", guid + ".png")));

        JsonElement image = await OfflineServer.Post(client, "/Acquire?handler=AddSingleImageToDatabase", new
        {
            Param0 = guid, Param1 = "image/png", Param2 = "image/jpeg", Param3 = exam, Param4 = "DigitalSensor", Param5 = "Simulation", Param6 = "None",
            Param7 = "None", Param9 = new[] { 3 }, Param10 = "{}", Param11 = 64, Param12 = 48, Param13 = "hash", Param14 = 8, Param15 = 6, Param16 = true, Param17 = patient,
        });
        JsonElement src = await OfflineServer.Post(client, "/Acquire?handler=GetExamImageSrc", image);
        Assert.Equal(new byte[] { 1, 2, 3 }, await client.GetByteArrayAsync("/" + src.GetString()));
    }

    [Fact]
    public async Task SecondStartIsRefusedByTheMutex()
    {
        using Process second = server.Start(out bool started);
        Assert.True(second.WaitForExit(30_000));
        Assert.False(started);
        Assert.Contains("This instance was not the application mutex owner", server.Output);
        using HttpClient client = server.NewClient();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Offline")).StatusCode);
    }
}

[Collection(OfflineServer.Collection)]
public class OfflineDatabaseLifetimeTests
{
    [Fact]
    public async Task InitializeCreatesTheDatabaseThenFindsItCurrentOnTheNextRun()
    {
        var first = new OfflineServer();
        Assert.False(File.Exists(first.DatabasePath));
        (await first.NewSessionAsync()).Dispose();
        Assert.Contains("Database does not exist", first.Output);
        first.Stop();
        first.Dispose(false);

        using var second = new OfflineServer(first.Root);
        using HttpClient client = await second.NewSessionAsync();
        Assert.Contains("Initialization complete.", second.Output);
        Assert.DoesNotContain("Database does not exist", second.Output);
        Assert.Empty(Directory.GetFiles(Path.Combine(second.Root, "App_Data"), "*.bak"));
    }

    [Fact]
    public async Task StopReleasesTheDatabaseFile()
    {
        using var server = new OfflineServer();
        (await server.NewSessionAsync()).Dispose();
        string OpenDatabase() => Directory.GetFiles($"/proc/{server.Process.Id}/fd").Select(fd => new FileInfo(fd).LinkTarget).FirstOrDefault(t => t == server.DatabasePath);
        Assert.NotNull(OpenDatabase());
        server.Stop();
        Assert.Equal(0, server.Process.ExitCode);
        Assert.Contains("Application exit.", server.Output);
        Assert.False(File.Exists(server.DatabasePath + "-journal"));
    }
}
