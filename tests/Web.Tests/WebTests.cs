using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Web.Tests;

public class LocalModeTests(LocalServer server) : IClassFixture<LocalServer>
{
    [Theory]
    [InlineData("/healthz")]
    [InlineData("/healthz/database")]
    [InlineData("/healthz/version")]
    [InlineData("/healthz/storage")]
    public async Task HealthChecksAreHealthy(string path)
    {
        using HttpClient client = server.NewClient();
        HttpResponseMessage response = await client.GetAsync(path);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Healthy", await response.Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData("wrong"), InlineData("GalneZo")] // the default is refused once LoginPassword is set
    public async Task WrongPasswordShowsTheError(string password)
    {
        using HttpClient client = server.NewClient();
        string token = await WebServer.GetTokenAsync(client, "/Login");
        HttpResponseMessage response = await client.PostAsync("/Login", new FormUrlEncodedContent(
            new Dictionary<string, string> { ["Password"] = password, ["__RequestVerificationToken"] = token }));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Invalid credentials.", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task RightPasswordSignsInAndLogoutSignsOut()
    {
        using HttpClient client = server.NewClient();
        Assert.StartsWith("/Login", (await client.GetAsync("/Acquire")).Headers.Location!.PathAndQuery);
        string token = await WebServer.GetTokenAsync(client, "/Login");
        HttpResponseMessage login = await client.PostAsync("/Login?ReturnUrl=%2FAcquire", new FormUrlEncodedContent(
            new Dictionary<string, string> { ["Password"] = "practice-secret", ["__RequestVerificationToken"] = token }));
        Assert.Equal("/Acquire", login.Headers.Location!.OriginalString);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Acquire")).StatusCode);

        Assert.Equal("/Login", (await client.GetAsync("/Logout")).Headers.Location!.OriginalString);
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/Acquire")).StatusCode);
    }
}

public class AnonymousModeTests(AnonymousServer server) : IClassFixture<AnonymousServer>
{
    [Theory]
    [InlineData("/", "/Default")]
    [InlineData("/Logout", "/Login")]
    [InlineData("/AscendAuth"), InlineData("/CodeExchange"), InlineData("/Error"), InlineData("/PmsHost"), InlineData("/QuaroroAuth")]
    public async Task PagesThatActOnGetOpenWithoutLogin(string page, string redirect = null)
    {
        using HttpClient client = server.NewClient();
        HttpResponseMessage response = await client.GetAsync(page);
        Assert.Equal(redirect == null ? HttpStatusCode.OK : HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal(redirect, response.Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task SetPageDataThenGetPageDataReturnTheSession()
    {
        using HttpClient client = server.NewClient();
        string id = Random.Shared.Next(1_000_000, int.MaxValue).ToString();
        string token = await WebServer.GetTokenAsync(client, "/Acquire");
        client.DefaultRequestHeaders.Add("RequestVerificationToken", token);

        JsonElement app = await (await client.PostAsJsonAsync("/Acquire?handler=SetPageData", new
        {
            Param0 = new { OrganizationId = id, Alias = "org", Name = "Practice" },
            Param1 = new { LocationId = id, Alias = "main", Name = "Main Office", Timezone = "UTC" },
            Param2 = new { OnlineUserId = id, Email = "ann@example.com", FirstName = "Ann", LastName = "Lee", Username = "ann" },
            Param3 = new { PatientId = id, FirstName = "Pat", LastName = "Smith", Gender = "F", DateOfBirth = 0 },
        })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal((id, id, id, id), (app.GetProperty("OrganizationId").ToString(), app.GetProperty("LocationId").ToString(),
            app.GetProperty("OnlineUserId").ToString(), app.GetProperty("PatientId").ToString()));

        JsonElement page = await (await client.PostAsJsonAsync("/Default?handler=GetPageData", new { Param0 = id }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(("Smith", id), (page.GetProperty("Patient").GetProperty("LastName").GetString(), page.GetProperty("Patient").GetProperty("OrganizationId").GetString()));
        Assert.All(new[] { "Organization", "Location", "OnlineUser" }, key => Assert.Equal(JsonValueKind.Object, page.GetProperty(key).ValueKind));
    }

    [Fact]
    public async Task CapturedImageIsUploadedStoredAndServed()
    {
        using HttpClient client = server.NewClient();
        string id = Random.Shared.Next(1_000_000, int.MaxValue).ToString();
        client.DefaultRequestHeaders.Add("RequestVerificationToken", await WebServer.GetTokenAsync(client, "/Acquire"));
        async Task<JsonElement> Post(string handler, object body) =>
            await (await client.PostAsJsonAsync("/Acquire?handler=" + handler, body)).Content.ReadFromJsonAsync<JsonElement>();

        await Post("SetPageData", new
        {
            Param0 = new { OrganizationId = id, Alias = "org", Name = "Practice" },
            Param1 = new { LocationId = id, Alias = "main", Name = "Main Office", Timezone = "UTC" },
            Param2 = new { OnlineUserId = id, Email = "ann@example.com", FirstName = "Ann", LastName = "Lee", Username = "ann" },
            Param3 = new { PatientId = id, FirstName = "Pat", LastName = "Smith", Gender = "F", DateOfBirth = 0 },
        });
        JsonElement provider = await Post("UpdateProvider", new { ProviderId = id, OrganizationId = id, FirstName = "Dee", LastName = "Doc", ShortName = "DD", Title = "Dr", IsHidden = false });
        JsonElement exam = await Post("AddExamToDatabase", new { Param0 = provider, Param1 = "IntraoralXray", Param2 = "D0210", Param4 = "FmxEighteen", Param5 = "FMX", Param7 = long.Parse(id) });
        JsonElement upload = await Post("GetFileUploadParameters", new { Param0 = "image/png", Param1 = "image/jpeg", Param2 = long.Parse(id) });
        var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(new byte[] { 1, 2, 3 }), "image", "image.png" },
            { new ByteArrayContent(new byte[] { 4 }), "thumbnail", "thumbnail.jpg" },
        };
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/" + upload.GetProperty("Urls")[0].GetString(), form)).StatusCode);
        string guid = upload.GetProperty("Guid").GetString();
        Assert.True(File.Exists(Path.Combine(server.StoragePath, id, "Images", guid + ".png")));

        JsonElement image = await Post("AddSingleImageToDatabase", new
        {
            Param0 = guid, Param1 = "image/png", Param2 = "image/jpeg", Param3 = exam, Param4 = "DigitalSensor", Param5 = "Simulation", Param6 = "None",
            Param7 = "None", Param9 = new[] { 3 }, Param10 = "{}", Param11 = 64, Param12 = 48, Param13 = "hash", Param14 = 8, Param15 = 6, Param16 = true, Param17 = long.Parse(id),
        });
        JsonElement src = await Post("GetExamImageSrc", image);
        Assert.Equal(new byte[] { 1, 2, 3 }, await client.GetByteArrayAsync("/" + src.GetString()));
    }
}
