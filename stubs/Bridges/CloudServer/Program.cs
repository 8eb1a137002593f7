// Stand-in for the cloud services and local web services the agent's software bridges call. Sign-in pages redirect at
// once to redirect_uri?code=..&state=..; token endpoints keep the tokens they issue and the APIs take only those. A scan
// arrives two seconds after it is started: a Medit Link case post, an iTero scan request, a 3Shape workflow, opening the
// DS Core page or a Shadewave capture page, a DTX Studio acquire (an image, or a volume or surface with its preview when
// the list last asked for that patient was ctdata or 3dsurfaces).
//   /medit   Medit Link: oauth/authorize, oauth/token, v1 users/me, cases, files; download/<file>; POST _scan?code=&name=.
//   /itero   iTero: oauth2/authorize, oauth2/token, API discovery, v2 accounts, pairing, doctors, scan requests, orders.
//   /3shape  3Shape Unite sign-in (PKCE; a JWT with companyId); /v3 its API, announced over mDNS as _https._tcp (TXT type,
//            companyId) when an HTTPS port is given.
//   /dscore  DS Core (x-api-key): v1beta FHIR patients, digital impressions and their content; app = the DS Core page,
//            which scans the patient last looked up.
//   /api/session, /capture/<token>, /case/<key>: Shadewave.
//   DTX port: the DTX Studio OPP web API (connect challenge, message URL, patient, acquire, images, CT data, 3D surfaces).
// Usage: CloudServer <port> [<DTX port> [<HTTPS port> <cert.pem> <key.pem>]]
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Acquisition_Agent.StandIns;
using Makaretu.Dns;
using SixLabors.ImageSharp;

const string CompanyId = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";
const string DtxApplicationId = "YOUR_APP_ID";
int port = int.Parse(args[0]), dtxPort = args.Length > 1 ? int.Parse(args[1]) : 0, httpsPort = args.Length > 4 ? int.Parse(args[2]) : 0;

var codes = new ConcurrentDictionary<string, string>();
var accessTokens = new ConcurrentDictionary<string, bool>();
var refreshTokens = new ConcurrentDictionary<string, bool>();
var scans = new ConcurrentDictionary<string, Scan>();
var files = new ConcurrentDictionary<string, byte[]>();
var patients = new ConcurrentDictionary<string, JsonObject>();
var sessions = new ConcurrentDictionary<string, string>();
var dtxLists = new ConcurrentDictionary<string, string>();
string lastPatient = null, challenge = "", dtxToken = null;
int pairedAccount = -1, numbers = 0;

var builder = WebApplication.CreateSlimBuilder();
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, port);
    if (dtxPort > 0) kestrel.ListenLocalhost(dtxPort);
    if (httpsPort > 0) kestrel.ListenLocalhost(httpsPort, listen => listen.UseHttps(X509Certificate2.CreateFromPemFile(args[3], args[4])));
});
var app = builder.Build();
ServiceDiscovery discovery = null;
if (httpsPort > 0)
{
    var profile = new ServiceProfile("3Shape Unite", "_https._tcp", (ushort)httpsPort);
    profile.AddProperty("type", "3ShapeWebService");
    profile.AddProperty("companyId", CompanyId);
    (discovery = new ServiceDiscovery()).Advertise(profile);
}

string Base(HttpRequest request) => $"{request.Scheme}://{request.Host}";
string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
string NewToken(ConcurrentDictionary<string, bool> issued) { var token = Guid.NewGuid().ToString("N"); issued[token] = true; return token; }
IEnumerable<Scan> Ready(string vendor, string patient) => scans.Values.Where(s => s.Vendor == vendor && s.Patient == patient && s.At <= DateTime.Now).OrderBy(s => s.Number);
IResult Download(string id) => files.TryGetValue(id, out var data) ? Results.Bytes(data, "application/octet-stream") : Results.NotFound();
byte[] Stl(string name) => Encoding.ASCII.GetBytes($"solid {name}\n" + string.Concat(new[] { "0 2 1", "0 1 3", "0 3 2", "1 2 3" }.Select(face =>
    " facet normal 0 0 0\n  outer loop\n" + string.Concat(face.Split(' ').Select(i => $"   vertex {new[] { "0 0 0", "10 0 0", "0 10 0", "0 0 10" }[int.Parse(i)]}\n")) + "  endloop\n endfacet\n")) + $"endsolid {name}\n");

byte[] Encode(bool jpeg)
{
    using var image = StandIn.ColorImage(800, 600);
    using var stream = new MemoryStream();
    if (jpeg) image.SaveAsJpeg(stream); else image.SaveAsPng(stream);
    return stream.ToArray();
}

byte[] Zip(params (string Name, byte[] Data)[] entries)
{
    using var stream = new MemoryStream();
    using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        foreach (var (name, data) in entries)
            using (var entry = zip.CreateEntry(name).Open())
                entry.Write(data);
    return stream.ToArray();
}

byte[] Jaws(string prefix, params (string, byte[])[] more) => Zip(new[] { ($"{prefix}UpperJaw.stl", Stl("UpperJaw")), ($"{prefix}LowerJaw.stl", Stl("LowerJaw")) }.Concat(more).ToArray());

Scan Take(string vendor, string patient, byte[] content)
{
    var scan = new Scan(vendor, patient, Guid.NewGuid().ToString(), DateTime.Now.AddSeconds(2), Interlocked.Increment(ref numbers));
    files[scan.Id] = content;
    return scans[scan.Id] = scan;
}

object Grant(bool jwt, string scope = "")
{
    var access = jwt ? string.Join(".", new[] { "{\"alg\":\"HS256\",\"typ\":\"JWT\"}",
        $"{{\"sub\":\"stand-in\",\"companyId\":\"{CompanyId}\",\"exp\":{DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds()}}}" }
        .Select(part => Base64Url(Encoding.UTF8.GetBytes(part))).Append(Base64Url(RandomNumberGenerator.GetBytes(32)))) : Guid.NewGuid().ToString("N");
    accessTokens[access] = true;
    return new { access_token = access, token_type = "Bearer", refresh_token = NewToken(refreshTokens), expires_in = 3600, refresh_token_exp = 2592000, scope };
}

IResult Authorize(HttpRequest request)
{
    var code = Guid.NewGuid().ToString();
    codes[code] = request.Query["code_challenge"].ToString();
    string redirect = request.Query["redirect_uri"], state = request.Query["state"];
    return Results.Redirect($"{redirect}{(redirect.Contains('?') ? '&' : '?')}code={code}" + (string.IsNullOrEmpty(state) ? "" : "&state=" + Uri.EscapeDataString(state)));
}

async Task<IResult> Token(HttpRequest request, bool jwt)
{
    var form = await request.ReadFormAsync();
    var granted = form["grant_type"] == "refresh_token" ? refreshTokens.ContainsKey(form["refresh_token"].ToString())
        : codes.TryRemove(form["code"].ToString(), out var codeChallenge)
          && (codeChallenge == "" || codeChallenge == Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))));
    return granted ? Results.Json(Grant(jwt, form["scope"])) : Results.Json(new { error = "invalid_grant" }, statusCode: 400);
}

async ValueTask<object> Bearer(EndpointFilterInvocationContext context, EndpointFilterDelegate next) =>
    accessTokens.ContainsKey(context.HttpContext.Request.Headers.Authorization.ToString().Replace("Bearer ", "")) ? await next(context) : Results.Unauthorized();

// Medit Link.
app.MapGet("/medit/oauth/authorize", Authorize);
app.MapPost("/medit/oauth/token", (HttpRequest request) => Token(request, false));
var medit = app.MapGroup("/medit/v1").AddEndpointFilter(Bearer);
medit.MapGet("/users/me", () => new { name = "Stand-in user", email = "user@127.0.0.1", group = new { uuid = "group-1", name = "Stand-in clinic" } });
medit.MapGet("/groups/{group}/cases", (string patientCode, int page) => Ready("medit", patientCode).ToList() is { Count: > 0 } found
    ? Results.Json(new { page, totalElements = found.Count, content = found.Skip(page * 20).Take(20).Select(s => new { uuid = s.Id, patient = new { code = s.Patient } }), first = page == 0, last = found.Count <= (page + 1) * 20 })
    : Results.NotFound());
medit.MapGet("/groups/{group}/cases/{id}", (string id) => scans.TryGetValue(id, out var s)
    ? Results.Json(new { uuid = id, patient = new { code = s.Patient }, files = new[] { new { uuid = id, name = "scan.zip", fileType = "SCAN_DATA" } } })
    : Results.NotFound());
medit.MapGet("/groups/{group}/files/{id}", (HttpRequest request, string id) => files.TryGetValue(id, out var zip)
    ? Results.Json(new { uuid = id, url = $"{Base(request)}/medit/download/{id}", downloadFileName = id + ".zip", items = new ZipArchive(new MemoryStream(zip)).Entries.Select(e => new { name = e.FullName }) })
    : Results.NotFound());
app.MapGet("/medit/download/{id}", Download);
app.MapPost("/medit/_scan", (string code) => Take("medit", code, Jaws("", ("meditGroupInfo.json", Encoding.ASCII.GetBytes("{}")))).Id);

// iTero.
app.MapGet("/itero/oauth2/authorize", Authorize);
app.MapPost("/itero/oauth2/token", (HttpRequest request) => Token(request, false));
app.MapGet("/itero/api/third-party/v2/api-discovery-by-name-and-version", (HttpRequest request) =>
    new { APIs = new[] { new { Domain = Base(request), Path = "itero/v2" } } }).AddEndpointFilter(Bearer);
var itero = app.MapGroup("/itero/v2").AddEndpointFilter(Bearer);
itero.MapGet("/related-accounts", () => new { Data = new[] { new { AccountId = 7001, AccountName = "Stand-in Dental", AccountAddress = "127.0.0.1", IsPaired = pairedAccount == 7001 } }, Status = "Success" });
itero.MapPut("/pair-account", (JsonObject body) => new { Data = new { OAuthResponse = Grant(false), CompanyId = pairedAccount = (int)body["AccountId"] }, Status = "Success" });
itero.MapDelete("/unpair-account", () => pairedAccount = -1);
itero.MapGet("/practice-configuration", () => new { Data = new { Doctors = new[] { new { Id = 501, Name = "Dr. Stand-in" } } }, Status = "Success" });
itero.MapPost("/scan-request", (JsonObject body) =>
{
    var scan = Take("itero", (string)body["PatientChartNumber"], Jaws("", ("itero_export_a_v1.xml", Encoding.ASCII.GetBytes("<Export><ExportedObjects>" +
        "<Object ObjectType=\"Surface\" SubType=\"Jaw\" JawId=\"Upper\" FileName=\"UpperJaw.stl\"/><Object ObjectType=\"Surface\" SubType=\"Jaw\" JawId=\"Lower\" FileName=\"LowerJaw.stl\"/>" +
        "</ExportedObjects></Export>"))));
    files[scan.Id + "-capture"] = Zip(("capture.jpg", Encode(true)));
    return new { Data = scan.Id, Status = "Success" };
});
itero.MapDelete("/scan-request/{id}", (string id) => scans.TryRemove(id, out _) ? Results.Ok() : Results.NotFound());
itero.MapGet("/orders/practice", (HttpRequest request) => new
{
    Data = new
    {
        HasMore = false, Offset = 0, PageSize = 1024,
        Results = scans.Values.Where(s => s.Vendor == "itero" && s.At <= DateTime.Now).Select(s => new
        {
            RxId = s.Id, OrderId = s.Number, ScanningDate = s.At.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"), PatientChartNumber = s.Patient, Status = "Completed",
            ViewerUrl = $"{Base(request)}/itero/viewer/{s.Id}", IdeFileUrl = $"{Base(request)}/itero/files/{s.Id}", ScreenCaptureFileUrl = $"{Base(request)}/itero/files/{s.Id}-capture"
        })
    },
    Status = 200
});
app.MapGet("/itero/files/{id}", Download).AddEndpointFilter(Bearer);
app.MapGet("/itero/viewer/{id}", (string id) => Results.Text($"iTero viewer: order {id}"));

// 3Shape Unite.
app.MapGet("/3shape/connect/authorize", Authorize);
app.MapPost("/3shape/connect/token", (HttpRequest request) => Token(request, true));
var unite = app.MapGroup("/v3").AddEndpointFilter(Bearer);
unite.MapPost("/patients/initiate-workflow", (JsonObject body) => Take("3shape", (string)body["patient"]["integrationId"], Stl("SurfaceScan")).Id);
unite.MapGet("/patients/{id}/media", (string id) => scans.Values.Any(s => s.Vendor == "3shape" && s.Patient == id)
    ? Results.Json(new { media = Ready("3shape", id).Select(s => new { id = s.Id, mediaType = "SurfaceScan", captureDate = s.At.ToString("s"), mediaFiles = new[] { new { id = s.Id, name = "SurfaceScan.stl" } } }) })
    : Results.NotFound());
unite.MapGet("/media/{id}/download", (string fileId) => Download(fileId));

// DS Core.
var dsCore = app.MapGroup("/dscore/v1beta").AddEndpointFilter(async (context, next) =>
    context.HttpContext.Request.Headers["x-api-key"].ToString() != "" ? await next(context) : Results.Unauthorized());
dsCore.MapGet("/fhir/Patient", (string cardIDs) =>
{
    var found = patients.Values.Where(p => p["identifier"].AsArray().Any(i => (string)i["value"] == cardIDs)).ToList();
    lastPatient = (string)found.FirstOrDefault()?["id"] ?? lastPatient;
    return new { type = "searchset", total = found.Count, entry = found.Select(p => new { resource = p }) };
});
dsCore.MapPost("/fhir/Patient", (JsonObject patient) => patients[lastPatient = (string)(patient["id"] = Guid.NewGuid().ToString("N"))] = patient);
dsCore.MapGet("/digitalImpressions", (string filter) => Ready("dscore", filter.Split('=').Last()).ToList() is var found ? new
{
    totalSize = found.Count,
    digitalImpressions = found.Select(s => new
    {
        name = "digitalImpressions/" + s.Id, contentUri = $"digitalImpressions/{s.Id}/content", supportedFileTypes = new[] { "STL", "PLY" },
        models = new[] { new { displayName = "UpperJaw", type = "UPPER_JAW" }, new { displayName = "LowerJaw", type = "LOWER_JAW" } },
        createTime = s.At.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), patient = new { id = s.Patient }
    })
} : null);
dsCore.MapGet("/digitalImpressions/{id}/content", (string id) => Download(id));
app.MapGet("/dscore/app", () => Results.Text(lastPatient == null ? "DS Core: no patient" : "DS Core: scanning " + Take("dscore", lastPatient, Jaws("")).Id));

// Shadewave.
app.MapPost("/api/session", (HttpRequest request, JsonObject body) =>
{
    var token = Guid.NewGuid().ToString("N");
    sessions[token] = (string)body["patientId"];
    return new { ErrorCode = "0", Data = new { Url = $"{Base(request)}/capture/{token}", Token = token } };
});
app.MapGet("/capture/{token}", (string token) => sessions.ContainsKey(token) ? Results.Text("Shadewave: photo " + Take("shadewave", token, Encode(true)).Id) : Results.NotFound());
app.MapGet("/api/session/images", (HttpRequest request, string token) => Results.Json(!sessions.ContainsKey(token) ? new { ErrorCode = "3" }
    : Ready("shadewave", token).ToList() is { Count: > 0 } found
        ? new { ErrorCode = "0", Data = new { ImageList = found.Select(s => new { Url = $"{Base(request)}/photo/{s.Id}", CaseUrl = $"{Base(request)}/case/{s.Id}" }) } }
        : (object)new { ErrorCode = "1" }));
app.MapGet("/photo/{id}", Download);
app.MapGet("/case/{key}", (string key) => Results.Text($"Shadewave case {key}"));

// DTX Studio OPP web API.
JsonObject Reply(JsonNode message, int code, object data = null)
{
    var reply = JsonSerializer.SerializeToNode(data ?? new { })!.AsObject();
    reply["contract"] = (string)message["contract"];
    reply["operation"] = ((string)message["operation"]).Replace("request", "response");
    reply["returnCode"] = code;
    reply["returnMessage"] = code == 0 ? "" : "Refused";
    return new JsonObject { ["header"] = new JsonObject { ["version"] = "1.0" }, ["message"] = reply };
}
app.MapPut("/connect", (HttpRequest request, JsonObject body) =>
{
    if ((string)body["message"]["operation"] == "challenge.request")
        return Reply(body["message"], 0, new { challenge = challenge = Guid.NewGuid().ToString("N") });
    var token = Convert.ToHexStringLower(MD5.HashData(Encoding.ASCII.GetBytes(DtxApplicationId + challenge)));
    var accepted = request.Headers.Authorization.ToString() == "Bearer " + token;
    if (accepted) dtxToken = token;
    return Reply(body["message"], accepted ? 0 : 1, new { messageURL = accepted ? $"{Base(request)}/message" : "" });
});
app.MapPut("/message", (HttpRequest request, JsonObject body) =>
{
    if (dtxToken == null || request.Headers.Authorization.ToString() != "Bearer " + dtxToken) return Results.Unauthorized();
    var message = body["message"];
    var patient = (string)message["patientId"] ?? (string)message["patient"]?["id"];
    return Results.Json((string)message["operation"] switch
    {
        "acquire.request" => Reply(message, Take("dtx " + dtxLists.GetValueOrDefault(patient, "images.request"), patient, Encode(false)) == null ? 1 : 0),
        "images.request" => Reply(message, 0, new { images = Ready("dtx " + (dtxLists[patient] = "images.request"), patient).Select(s => new { id = s.Id, modality = "IO", toothNumbers = new[] { 11 }, URL = $"{Base(request)}/images/{s.Id}" }) }),
        "ctdata.request" or "3dsurfaces.request" => Reply(message, 0, new { scans = Ready("dtx " + (dtxLists[patient] = (string)message["operation"]), patient)
            .Select(s => new { id = s.Id, toothNumbers = new[] { 11 }, previewURL = $"{Base(request)}/images/{s.Id}" }) }),
        "viewData.request" => Reply(message, scans.ContainsKey((string)message["dataId"]) ? 0 : 1),
        _ => Reply(message, 0)
    });
});
app.MapGet("/images/{id}", (HttpRequest request, string id) => request.Headers.Authorization.ToString() == "Bearer " + dtxToken ? Download(id) : Results.Unauthorized());

app.Run();
GC.KeepAlive(discovery);

record Scan(string Vendor, string Patient, string Id, DateTime At, int Number);
