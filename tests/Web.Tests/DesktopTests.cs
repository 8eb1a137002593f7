using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Npgsql;
using Xunit;

namespace Web.Tests;

// Starts the built GalneZo.Core in Desktop mode on PostgreSQL: the common Imaging.ini under CommonApplicationData (/usr/share),
// ApplicationData under a temp XDG_CONFIG_HOME, an openssl-made AcquisitionAgent.pfx, PracticeAuth on the HTTPS PartnerServer stand-in,
// and a listening "DTXIC Client Pipe" that takes the Started message.
public sealed class DesktopServer : IDisposable
{
    public const string BaseUrl = "https://127.0.0.1:8855";
    static readonly string IniFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pelnero Imaging Center");
    static readonly string LogAggregationFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MELVINIX_LogAggregation");
    static readonly string Project = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../004_GalneZoCore"));
    static readonly string Bin = Path.Combine(Project, "bin", Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))), "net10.0");
    static readonly NpgsqlConnectionStringBuilder Db = new(WebServer.ConnectionString);
    readonly string _temp = Directory.CreateTempSubdirectory("galnezo-desktop-").FullName;
    readonly bool _hadIniFolder = Directory.Exists(IniFolder), _hadLogAggregation = Directory.Exists(LogAggregationFolder);
    readonly string _oldIni = File.Exists(Path.Combine(IniFolder, "Imaging.ini")) ? File.ReadAllText(Path.Combine(IniFolder, "Imaging.ini")) : null;
    readonly TestCertificate _certificate = new();
    readonly StandIn _partner;
    readonly NamedPipeServerStream _clientPipe;
    public readonly Process Process;
    public readonly Task<string> Started;
    public readonly ConcurrentQueue<string> Output = new();

    public DesktopServer()
    {
        Directory.CreateDirectory(IniFolder);
        Directory.CreateDirectory(Path.Combine(_temp, "storage"));
        File.WriteAllText(Path.Combine(IniFolder, "Imaging.ini"), $"""
            [General]
            Timezone=UTC
            SmartImageSerialNumber=12345
            [DataStore]
            DataProvider=Postgresql
            DataSource={Db.Host}
            Port={Db.Port}
            Catalog={Db.Database}
            StoragePath={Path.Combine(_temp, "storage")}
            [Videa]
            VideaOrganizationId=vorg
            VideaLocationId=vloc
            VideaLocationSecret=vsecret
            """);

        OfflineServer.EnsureCertificate();

        _clientPipe = new NamedPipeServerStream("DTXIC Client Pipe", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        Started = Task.Run(async () =>
        {
            await _clientPipe.WaitForConnectionAsync();
            return await new StreamReader(_clientPipe).ReadToEndAsync();
        });

        _partner = StandIn.Partner(_certificate);
        Process = Start("--PracticeAuth:Domain", "127.0.0.1:" + _partner.Port, "--ImageVerify:BaseUrl", _partner.Url);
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
        string output = string.Join("\n", Output);
        Dispose();
        throw new TimeoutException("The desktop server did not start:\n" + output);
    }

    // Starts GalneZo.Core with appsettings.Desktop.json; the INI's empty DPAPI login makes Npgsql take PGUSER.
    public Process Start(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Project, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in new[] { Path.Combine(Bin, "GalneZo.Core.dll"), "--environment", "Desktop", "--contentRoot", Project }.Concat(args))
            start.ArgumentList.Add(arg);
        start.Environment["XDG_CONFIG_HOME"] = _temp;
        start.Environment["PGUSER"] = Db.Username;
        start.Environment["PGTZ"] = "UTC";
        start.Environment["SSL_CERT_FILE"] = _certificate.CertFile;
        var process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => Output.Enqueue(e.Data);
        process.ErrorDataReceived += (_, e) => Output.Enqueue(e.Data);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    public bool Logged(string text)
    {
        for (int i = 0; i < 60 && !Output.Any(line => line?.Contains(text) == true); i++) Thread.Sleep(500);
        return Output.Any(line => line?.Contains(text) == true);
    }

    public static HttpClient NewClient() => new(new HttpClientHandler
    {
        AllowAutoRedirect = false, CookieContainer = new CookieContainer(),
        ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
    }) { BaseAddress = new Uri(BaseUrl) };

    public static void Sql(string sql)
    {
        using var connection = new NpgsqlConnection(WebServer.ConnectionString);
        connection.Open();
        new NpgsqlCommand(sql, connection).ExecuteNonQuery();
    }

    public void Dispose()
    {
        if (!Process.HasExited) Process.Kill(true);
        Process.WaitForExit();
        _partner.Dispose();
        _certificate.Dispose();
        _clientPipe.Dispose();
        if (_oldIni != null) File.WriteAllText(Path.Combine(IniFolder, "Imaging.ini"), _oldIni);
        else if (_hadIniFolder) File.Delete(Path.Combine(IniFolder, "Imaging.ini"));
        else Directory.Delete(IniFolder, true);
        if (!_hadLogAggregation && Directory.Exists(LogAggregationFolder)) Directory.Delete(LogAggregationFolder, true);
        Directory.Delete(_temp, true);
    }
}

[Collection(OfflineServer.Collection)]
public class DesktopModeTests(DesktopServer server) : IClassFixture<DesktopServer>
{
    [Fact]
    public async Task StartedMessageReachesTheClientPipe() =>
        Assert.Equal("DTXIC_Started", await server.Started.WaitAsync(TimeSpan.FromSeconds(30)));

    [Fact]
    public void BothStartupDiagnosticsSucceed()
    {
        Assert.True(server.Logged("Desktop startup database diagnostic succeeded. Database revision:"));
        Assert.True(server.Logged("Desktop startup file share diagnostic succeeded."));
    }

    [Fact]
    public void PracticeAuthTokenIsFetchedAtStartup() => Assert.True(server.Logged("Startup access token acquired."));

    static async Task<Func<string, object, Task<JsonElement>>> Session(HttpClient client)
    {
        client.DefaultRequestHeaders.Add("RequestVerificationToken", await WebServer.GetTokenAsync(client, "/DesktopPatient"));
        return async (handler, body) =>
        {
            HttpResponseMessage response = await client.PostAsJsonAsync("/" + handler, body);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.Headers.ContentLength == 0 ? default : await response.Content.ReadFromJsonAsync<JsonElement>();
        };
    }

    static object PageData(string id, string patient) => new
    {
        Param0 = new { OrganizationId = "org-" + id, Alias = "org", Name = "Practice" },
        Param1 = new { LocationId = "loc-" + id, Alias = "main", Name = "Main Office", Timezone = "UTC" },
        Param2 = new { OnlineUserId = "user-" + id, Email = "ann@example.com", FirstName = "Ann", LastName = "Lee", Username = "ann" },
        Param3 = new { PatientId = patient, FirstName = "Pat", LastName = "Smith", Gender = "F", DateOfBirth = 0 },
    };

    [Fact]
    public async Task SetPageDataMapsExternalIdsThenFindsThem()
    {
        using HttpClient client = DesktopServer.NewClient();
        var post = await Session(client);
        string id = Guid.NewGuid().ToString("N");

        JsonElement first = await post("DesktopPatient?handler=SetPageData", PageData(id, "pat-" + id));
        JsonElement second = await post("DesktopPatient?handler=SetPageData", PageData(id, "pat-" + id));
        Assert.Equal(first.ToString(), second.ToString());
        Assert.Equal(first.GetProperty("PatientId").GetInt64(), (await post("DesktopPatient?handler=GetInternalPatientId", "pat-" + id)).GetInt64());

        await post("Acquire?handler=UpdateProvider", new { ProviderId = "prov-" + id, FirstName = "Dee", LastName = "Doc", ShortName = "DD", Title = "Dr", IsHidden = false });
        JsonElement patient = await post("Desktop?handler=GetPatientData", "pat-" + id);
        Assert.Equal(("pat-" + id, "prov-" + id), (patient.GetProperty("PatientId").GetString(), patient.GetProperty("PrimaryProviderId").GetString()));
    }

    [Fact]
    public async Task VideaCredentialsOfTheIniReachTheSession()
    {
        using HttpClient client = DesktopServer.NewClient();
        var post = await Session(client);
        string id = Guid.NewGuid().ToString("N");
        await post("DesktopPatient?handler=SetPageData", PageData(id, "pat-" + id));

        JsonElement credentials = await post("Acquire?handler=GetAICredentials", null);
        Assert.Equal("Videa", credentials.GetProperty("Provider").GetString());
        Assert.Contains("\"VideaLocationSecret\":\"vsecret\"", credentials.GetProperty("Credentials").GetString());
    }

    [Fact]
    public async Task DesktopPatientMovesExamsToTheMergedPatient()
    {
        using HttpClient client = DesktopServer.NewClient();
        var post = await Session(client);
        string id = Guid.NewGuid().ToString("N");
        long from = (await post("DesktopPatient?handler=SetPageData", PageData(id, "a-" + id))).GetProperty("PatientId").GetInt64();
        long into = (await post("DesktopPatient?handler=SetPageData", PageData(id, "b-" + id))).GetProperty("PatientId").GetInt64();
        JsonElement provider = await post("Acquire?handler=UpdateProvider", new { ProviderId = "prov-" + id, FirstName = "Dee", LastName = "Doc", ShortName = "DD", Title = "Dr", IsHidden = false });
        JsonElement exam = await post("Acquire?handler=AddExamToDatabase", new { Param0 = provider, Param1 = "IntraoralXray", Param2 = "D0210", Param4 = "FmxEighteen", Param5 = "FMX", Param7 = from });

        await post("DesktopPatient?handler=SetExamsPatient", new { Param0 = new[] { exam }, Param1 = into });
        JsonElement exams = await post("DesktopPatient?handler=GetPatientsExamIds", new[] { "a-" + id, "b-" + id });
        Assert.Equal($"[[],[{exam}]]", exams.ToString());
    }

    [Fact]
    public async Task ImageVerifyGoesOutWithAPracticeAuthTokenAndTheSerialAsLocation()
    {
        using HttpClient client = DesktopServer.NewClient();
        var post = await Session(client);
        JsonElement submitted = JsonDocument.Parse((await post("Acquire?handler=SubmitImageVerify", "{\"org_id\":\"x\",\"images\":[1]}")).GetString()).RootElement;
        JsonElement result = JsonDocument.Parse((await post("Acquire?handler=GetImageVerifyResult", submitted.GetProperty("analysis_id").GetString())).GetString()).RootElement;
        JsonElement request = result.GetProperty("request");
        Assert.Equal(("12345", "dentrix", false), (request.GetProperty("location_id").GetString(), request.GetProperty("source").GetString(), request.TryGetProperty("org_id", out _)));
    }

    [Fact]
    public async Task InitializeReportsTheDatabaseRevisionDifference()
    {
        using HttpClient client = DesktopServer.NewClient();
        var post = await Session(client);
        int current = (await post("Index?handler=Initialize", null)).GetInt32();
        DesktopServer.Sql("UPDATE ShardConfiguration SET ConfigurationValue = (ConfigurationValue::int - 1)::text WHERE ConfigurationName = 'DatabaseRevision'");
        try
        {
            Assert.Equal(current + 1, (await post("Index?handler=Initialize", null)).GetInt32());
            Assert.True(server.Logged("does not match the version of the configured database"));
        }
        finally
        {
            DesktopServer.Sql("UPDATE ShardConfiguration SET ConfigurationValue = (ConfigurationValue::int + 1)::text WHERE ConfigurationName = 'DatabaseRevision'");
        }
    }
}

[Collection(OfflineServer.Collection)]
public class DesktopShutdownTests(DesktopServer server) : IClassFixture<DesktopServer>
{
    [Fact]
    public void ShutdownMessageOnTheServerPipeStopsTheServer()
    {
        using (var pipe = new NamedPipeClientStream(".", "DTXIC Server Pipe", PipeDirection.Out))
        {
            pipe.Connect(10_000);
            using var writer = new StreamWriter(pipe);
            writer.Write("DTXIC_Shutdown");
        }
        Assert.True(server.Process.WaitForExit(30_000));
        Assert.True(server.Logged("Shutdown message received."));
    }
}
