// Stand-in for the partner servers: the Ascend/Quaroro/CodeExchange sign-in callbacks, the Auth0 and PracticeAuth
// client-credentials token endpoints and the ImageVerify API. Usage: PartnerServer <port> [<cert.pem> <key.pem>] (HTTPS).
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

var users = new Dictionary<string, PartnerUser>
{
    ["ann-token"] = new("4242", "http://127.0.0.1", "Videa", "{\"ApiKey\":\"ann-key\"}"),
};
var clients = new Dictionary<string, string> { ["galnezo"] = "galnezo-secret" };
var tokens = new ConcurrentDictionary<string, string>();
var analyses = new ConcurrentDictionary<string, JsonObject>();

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.ConfigureKestrel(options => options.Listen(System.Net.IPAddress.Loopback, int.Parse(args[0]), listen =>
{
    if (args.Length > 2) listen.UseHttps(X509Certificate2.CreateFromPemFile(args[1], args[2]));
}));
var app = builder.Build();

// Sign-in callbacks under any base path: the user is the one the X-CSRF-Token header names; an unknown one is not enabled.
app.MapGet("{**callback}", (HttpRequest request, string callback) =>
{
    PartnerUser user = users.GetValueOrDefault(request.Headers["X-CSRF-Token"].ToString());
    return Path.GetFileName(callback) switch
    {
        "isImagingEnabledForUser" or "canUserAddImageClaimAttachments" => Results.Text(user == null ? "false" : "true"),
        "getOrganizationIdForLoggedInUser" => Results.Text(user?.OrganizationId ?? ""),
        "getParentOriginForLoggedInUser" => Results.Text(user?.ParentOrigin ?? ""),
        "getAICredentialsForLocation" => Results.Text(user?.AIProvider == null ? ""
            : new JsonObject { ["Provider"] = user.AIProvider, ["Credentials"] = user.AICredentials }.ToJsonString()),
        _ => Results.NotFound(),
    };
});

// Client-credentials token endpoint (Auth0's /oauth/token; PracticeAuth's Domain points here too).
app.MapPost("/oauth/token", (HttpRequest request) =>
{
    IFormCollection form = request.Form;
    if (form["grant_type"] != "client_credentials" || clients.GetValueOrDefault(form["client_id"].ToString()) is not { } secret || secret != form["client_secret"])
        return Results.Json(new { error = "access_denied" }, statusCode: 401);
    string token = Guid.NewGuid().ToString("N");
    tokens[token] = form["client_id"];
    return Results.Json(new { access_token = token, expires_in = 3600, token_type = "Bearer" });
});

// ImageVerify API: submit an analysis, then fetch its result; both need a token issued above.
bool Authorized(HttpRequest request) => tokens.ContainsKey(request.Headers.Authorization.ToString().Replace("Bearer ", ""));
app.MapPost("/v2/analysis/async", async (HttpRequest request) =>
{
    if (!Authorized(request)) return Results.Unauthorized();
    if (await JsonNode.ParseAsync(request.Body) is not JsonObject analysis) return Results.BadRequest();
    string id = Guid.NewGuid().ToString("N");
    analyses[id] = analysis;
    return Results.Json(new { analysis_id = id, status = "pending" });
});
app.MapGet("/v2/analysis/{id}", (HttpRequest request, string id) =>
    !Authorized(request) ? Results.Unauthorized()
    : analyses.TryGetValue(id, out JsonObject analysis) ? Results.Json(new { analysis_id = id, status = "complete", request = analysis, findings = Array.Empty<object>() })
    : Results.NotFound(new { error = "analysis not found" }));

app.Run();

record PartnerUser(string OrganizationId, string ParentOrigin, string AIProvider, string AICredentials);
