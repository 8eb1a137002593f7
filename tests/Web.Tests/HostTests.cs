using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Web.Tests;

// Imaging mode against the stand-ins of its outside services.
public class HostTests
{
    private static HttpClient NewClient(WebServer server, CookieContainer cookies) =>
        new(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = cookies }) { BaseAddress = new Uri(server.BaseUrl) };

    // Takes the page's antiforgery token for the handler posts, then sets the session's organization, location, user and patient.
    private static async Task<HttpResponseMessage> SetPageDataAsync(HttpClient client, string page, string organizationId, string id)
    {
        client.DefaultRequestHeaders.Remove("RequestVerificationToken");
        client.DefaultRequestHeaders.Add("RequestVerificationToken", await WebServer.GetTokenAsync(client, page));
        return await client.PostAsJsonAsync(page + "?handler=SetPageData", new
        {
            Param0 = new { OrganizationId = organizationId, Alias = "org", Name = "Practice" },
            Param1 = new { LocationId = id, Alias = "main", Name = "Main Office", Timezone = "UTC" },
            Param2 = new { OnlineUserId = id, Email = "ann@example.com", FirstName = "Ann", LastName = "Lee", Username = "ann" },
            Param3 = new { PatientId = id, FirstName = "Pat", LastName = "Smith", Gender = "F", DateOfBirth = 0 },
        });
    }

    private static async Task<JsonElement> PostAsync(HttpClient client, string page, string handler, object body) =>
        await (await client.PostAsJsonAsync(page + "?handler=" + handler, body)).Content.ReadFromJsonAsync<JsonElement>();

    [Fact]
    public async Task S3HoldsImagesBehindPresignedUrlsAndTheKeysGoToTheKeyStore()
    {
        using var certificate = new TestCertificate();
        string data = Directory.CreateTempSubdirectory("galnezo-s3-").FullName;
        using var s3 = StandIn.S3(certificate, data);
        string prefix = "galnezo-tests/" + Guid.NewGuid().ToString("N");
        var environment = new Dictionary<string, string>(certificate.Trust) { ["AWS_ACCESS_KEY_ID"] = "S3RVER", ["AWS_SECRET_ACCESS_KEY"] = "S3RVER", ["AWS_EC2_METADATA_DISABLED"] = "true" };
        using var server = new HostServer("Anonymous", environment, "--AWS:ServiceURL", s3.Url, "--AWS:Region", "us-east-1",
            "--AWS:Bucket", "galnezo", "--AWS:PreSignedUrlExpiration", "10", "--AWS:DataProtectionKeyPrefix", "/" + prefix);
        using HttpClient client = server.NewClient(), s3Client = certificate.NewClient();
        string id = Random.Shared.Next(1_000_000, int.MaxValue).ToString();

        await SetPageDataAsync(client, "/Acquire", id, id);
        JsonElement provider = await PostAsync(client, "/Acquire", "UpdateProvider", new { ProviderId = id, OrganizationId = id, FirstName = "Dee", LastName = "Doc", ShortName = "DD", Title = "Dr", IsHidden = false });
        JsonElement exam = await PostAsync(client, "/Acquire", "AddExamToDatabase", new { Param0 = provider, Param1 = "IntraoralXray", Param2 = "D0210", Param4 = "FmxEighteen", Param5 = "FMX", Param7 = long.Parse(id) });
        JsonElement upload = await PostAsync(client, "/Acquire", "GetFileUploadParameters", new { Param0 = "image/png", Param1 = "image/jpeg", Param2 = long.Parse(id) });
        Assert.Equal("PUT", upload.GetProperty("Method").GetString());
        foreach (var (url, bytes, type) in upload.GetProperty("Urls").EnumerateArray().Zip(new[] { new byte[] { 1, 2, 3 }, [4] }, new[] { "image/png", "image/jpeg" }))
        {
            Assert.StartsWith($"{s3.Url}/galnezo/{id}/", url.GetString());
            var content = new ByteArrayContent(bytes) { Headers = { ContentType = new MediaTypeHeaderValue(type) } };
            Assert.Equal(HttpStatusCode.OK, (await s3Client.PutAsync(url.GetString(), content)).StatusCode);
        }
        await PostAsync(client, "/Acquire", "AddSingleImageToDatabase", new
        {
            Param0 = upload.GetProperty("Guid").GetString(), Param1 = "image/png", Param2 = "image/jpeg", Param3 = exam, Param4 = "DigitalSensor", Param5 = "Simulation", Param6 = "None",
            Param7 = "None", Param9 = new[] { 3 }, Param10 = "{}", Param11 = 64, Param12 = 48, Param13 = "hash", Param14 = 8, Param15 = 6, Param16 = true, Param17 = long.Parse(id),
        });

        JsonElement image = (await PostAsync(client, "/Chart", "GetExamImages", exam))[0];
        Assert.Equal(new byte[] { 1, 2, 3 }, await s3Client.GetByteArrayAsync(image.GetProperty("ImageSrc").GetString()));
        Assert.Equal(new byte[] { 4 }, await s3Client.GetByteArrayAsync(image.GetProperty("ThumbnailSrc").GetString()));
        Assert.Equal("Healthy", await client.GetStringAsync("/healthz/s3"));
        string keys = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DataProtection-SSM", "galnezo-tests");
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(keys, Path.GetFileName(prefix)), "key-*.xml"));
        Directory.Delete(keys, true);
        Directory.Delete(data, true);
    }

    [Fact]
    public async Task RedisSessionSurvivesAServerRestart()
    {
        using var redis = StandIn.Redis();
        string[] settings = ["--Redis:ConnectionString", "127.0.0.1:" + redis.Port, "--Redis:InstanceName", "galnezo-tests:"];
        var cookies = new CookieContainer();
        string id = Random.Shared.Next(1_000_000, int.MaxValue).ToString();
        using (var first = new HostServer("Anonymous", null, settings))
        using (HttpClient client = NewClient(first, cookies))
            Assert.Equal(HttpStatusCode.OK, (await SetPageDataAsync(client, "/Acquire", id, id)).StatusCode);

        using var second = new HostServer("Anonymous", null, settings);
        using HttpClient again = NewClient(second, cookies);
        again.DefaultRequestHeaders.Add("RequestVerificationToken", await WebServer.GetTokenAsync(again, "/Default"));
        JsonElement page = await PostAsync(again, "/Default", "GetPageData", new { Param0 = id });
        Assert.Equal(id, page.GetProperty("Patient").GetProperty("OrganizationId").GetString());
    }

    [Theory]
    [InlineData("Ascend", "--AscendUrl", "/AscendAuth?rciToken=")]
    [InlineData("Quaroro", "--QuaroroUrl", "/QuaroroAuth?userId=ann&rciToken=")]
    [InlineData("CodeExchange", "--CodeExchangeCallbackUrl", "/CodeExchange?userId=ann&token=")]
    public async Task PartnerSignInGivesTheImagingRoleOrganizationAndAICredentials(string mode, string urlKey, string signIn)
    {
        using var partner = StandIn.Partner();
        using var server = new HostServer(mode, null, urlKey, partner.Url + "/partner", "--EnableExternalIDs", (mode != "Ascend").ToString());
        HttpClient PartnerUser(string user)
        {
            var cookies = new CookieContainer();
            cookies.Add(new Uri(server.BaseUrl), new Cookie("JSESSIONID", user + "-session"));
            cookies.Add(new Uri(server.BaseUrl), new Cookie("UserID", user));
            return NewClient(server, cookies);
        }
        using HttpClient client = PartnerUser("ann");

        HttpResponseMessage response = await client.GetAsync(signIn + "ann-token&returnUrl=%2FChart");
        Assert.Equal("/Chart", response.Headers.Location!.OriginalString);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Chart")).StatusCode);
        Assert.StartsWith("/AccessDenied", (await client.GetAsync("/Default")).Headers.Location!.PathAndQuery);
        string id = Random.Shared.Next(1_000_000, int.MaxValue).ToString();
        Assert.Equal(HttpStatusCode.OK, (await SetPageDataAsync(client, "/Chart", "4242", id)).StatusCode);
        JsonElement credentials = await PostAsync(client, "/Chart", "GetAICredentials", new { });
        Assert.Equal(("Videa", "{\"ApiKey\":\"ann-key\"}"), (credentials.GetProperty("Provider").GetString(), credentials.GetProperty("Credentials").GetString()));
        Assert.Equal(HttpStatusCode.InternalServerError, (await SetPageDataAsync(client, "/Chart", "4343", id)).StatusCode);

        using HttpClient refused = PartnerUser("eve");
        Assert.Contains("Unable to authenticate", await refused.GetStringAsync(signIn + "eve-token&returnUrl=%2FChart"));
    }

    [Fact]
    public async Task ImageVerifyTakesAnAuth0TokenSubmitsAndFetchesTheResult()
    {
        using var certificate = new TestCertificate();
        using var partner = StandIn.Partner(certificate);
        using var server = new HostServer("Anonymous", certificate.Trust, "--EnableExternalIDs", "true", "--ImageVerify:BaseUrl", partner.Url,
            "--ImageVerify:Auth0:Domain", "127.0.0.1:" + partner.Port, "--ImageVerify:Auth0:ClientId", "galnezo",
            "--ImageVerify:Auth0:ClientSecret", "galnezo-secret", "--ImageVerify:Auth0:Audience", "image-verify");
        using HttpClient client = server.NewClient();
        string id = Guid.NewGuid().ToString("N");
        await SetPageDataAsync(client, "/Acquire", "org-" + id, id);

        JsonElement submitted = JsonDocument.Parse((await PostAsync(client, "/Acquire", "SubmitImageVerify", "{\"images\":[1]}")).GetString()).RootElement;
        JsonElement result = JsonDocument.Parse((await PostAsync(client, "/Acquire", "GetImageVerifyResult", submitted.GetProperty("analysis_id").GetString())).GetString()).RootElement;
        Assert.Equal("complete", result.GetProperty("status").GetString());
        JsonElement request = result.GetProperty("request");
        Assert.Equal(("org-" + id, id, "ascend"), (request.GetProperty("org_id").GetString(), request.GetProperty("location_id").GetString(), request.GetProperty("source").GetString()));
    }

    [Fact]
    public async Task ServerPrefixServesPagesHandlersCassetteAndRewrittenBundles()
    {
        string webRoot = Directory.CreateTempSubdirectory("galnezo-wwwroot-").FullName;
        Directory.CreateDirectory(Path.Combine(webRoot, "cassette-cache/script/Scripts"));
        Directory.CreateDirectory(Path.Combine(webRoot, "cassette-cache/stylesheet/Styles"));
        File.WriteAllText(Path.Combine(webRoot, "cassette-cache/script/Scripts/app.js"), "load('/cassette.axd/file/Scripts/lib-1a.js');");
        File.WriteAllText(Path.Combine(webRoot, "cassette-cache/stylesheet/Styles/app.css"), "a{background:url(/cassette.axd/file/Images/x-2b.png)}");
        using var server = new HostServer("Anonymous", null, "--ServerPrefix", "/imaging", "--webroot", webRoot);
        using HttpClient client = server.NewClient();

        client.DefaultRequestHeaders.Add("RequestVerificationToken", await WebServer.GetTokenAsync(client, "/imaging/Acquire"));
        Assert.Equal("None", (await PostAsync(client, "/imaging/Acquire", "GetAICredentials", new { })).GetProperty("Provider").GetString());
        Assert.Equal("/imaging/Scripts/lib.js?v=1a", (await client.GetAsync("/imaging/cassette.axd/file/Scripts/lib-1a.js")).Headers.Location!.OriginalString);
        Assert.Equal("load('/imaging/cassette.axd/file/Scripts/lib-1a.js');", await client.GetStringAsync("/imaging/cassette-cache/script/Scripts/app.js"));
        Assert.Equal("a{background:url(/imaging/cassette.axd/file/Images/x-2b.png)}", await client.GetStringAsync("/imaging/cassette-cache/stylesheet/Styles/app.css"));
        Directory.Delete(webRoot, true);
    }
}
