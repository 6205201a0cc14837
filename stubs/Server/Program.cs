// Stand-in for the management server, which commands the client machines and is not rebuilt here. It serves the
// endpoints the desktop program calls, reading its answers from the data folder on every request (policy.json,
// update.json and files/, pending/<kind> holding an event id that is handed out once, uninstall-password.txt) and
// appending what clients post to received.log there. It is also the licence server, so it always refuses:
// registration fails with a message and every heartbeat reports the subscription expired.
// Usage: ManagementServer PORT [DATA_FOLDER]   (bound to 127.0.0.1; the data folder defaults to the current one)
using System.Text.Json.Nodes;

string data = Path.GetFullPath(args.Length > 1 ? args[1] : ".");
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
var app = builder.Build();
app.Urls.Add($"http://127.0.0.1:{args[0]}");
int nextEventId = 1000;
object gate = new();

string DataFile(string name) => Path.Combine(data, name);

async Task<string> Receive(HttpRequest request)
{
    string body = request.HasFormContentType
        ? string.Join("&", (await request.ReadFormAsync()).Select(f => $"{f.Key}={f.Value}"))
        : await new StreamReader(request.Body).ReadToEndAsync();
    lock (gate)
        File.AppendAllText(DataFile("received.log"), $"{DateTime.Now:O} {request.Method} {request.Path}{request.QueryString} {body}\n");
    return body;
}

JsonNode ReadJson(string name) => File.Exists(DataFile(name)) ? JsonNode.Parse(File.ReadAllText(DataFile(name))) : null;

app.MapPost("/api/client/register", async (HttpRequest r) =>
{
    await Receive(r);
    return Results.Json(new { success = false, message = "Activation refused: this licence key is not valid for this device." });
});

app.MapPost("/api/client/heartbeat", async (HttpRequest r) =>
{
    await Receive(r);
    return Results.Json(new { success = true, subscriptionExpired = true });
});

app.MapGet("/api/clientpolicy/get", () =>
{
    var policy = ReadJson("policy.json");
    return policy == null ? Results.Json(new { success = false, message = "No policy assigned" }) : Results.Json(new { success = true, policy });
});

app.MapGet("/api/checkupdate", () => Results.Json(ReadJson("update.json") ?? new JsonObject { ["update"] = false }));

app.MapGet("/files/{name}", (string name) =>
    File.Exists(DataFile(Path.Combine("files", name))) ? Results.File(DataFile(Path.Combine("files", name)), "application/zip") : Results.NotFound());

foreach (var path in new[] { "/api/updateclientversion", "/api/client/save-scan", "/api/client/event/update", "/api/client/uninstall" })
    app.MapPost(path, async (HttpRequest r) => { await Receive(r); return Results.Json(new { success = true }); });

app.MapPost("/api/client/event/create", async (HttpRequest r) =>
{
    await Receive(r);
    return Results.Json(new { success = true, eventId = Interlocked.Increment(ref nextEventId) });
});

app.MapGet("/api/client/{kind}/next", (string kind) =>
{
    string pending = DataFile(Path.Combine("pending", kind));
    lock (gate)
    {
        if (!File.Exists(pending)) return Results.Json(new { found = false });
        int eventId = int.TryParse(File.ReadAllText(pending).Trim(), out int id) ? id : 0;
        File.Delete(pending);
        return Results.Json(new { found = true, eventId });
    }
});

app.MapPost("/api/client/verify-uninstall", async (HttpRequest r) =>
{
    var form = await r.ReadFormAsync();
    await Receive(r);
    string password = File.Exists(DataFile("uninstall-password.txt")) ? File.ReadAllText(DataFile("uninstall-password.txt")).Trim() : null;
    return Results.Json(new { success = password != null && form["password"] == password });
});

// The security report, computed from the scans received so far (both save-scan shapes the program posts).
app.MapGet("/api/client/report", () =>
{
    var scans = !File.Exists(DataFile("received.log")) ? new List<JsonNode>() : File.ReadLines(DataFile("received.log"))
        .Where(l => l.Contains(" POST /api/client/save-scan "))
        .Select(l => JsonNode.Parse(l.Substring(l.IndexOf(" {") + 1))).ToList();
    int Files(JsonNode s) => (int?)(s["FilesScanned"] ?? s["totalItems"]) ?? 0;
    int Threats(JsonNode s) => (int?)(s["ThreatsFound"] ?? s["issuesFound"]) ?? 0;
    int Quarantined(JsonNode s) => ((s["DetailedThreats"] ?? s["scanResults"])?.AsArray() ?? new JsonArray())
        .Count(t => (string)(t["ActionTaken"] ?? t["action"]) == "Quarantined");
    string Day(JsonNode s) => DateTime.Parse((string)(s["StartedAt"] ?? s["scanTime"])).ToString("yyyy-MM-dd");
    return Results.Json(new
    {
        totalThreats = scans.Sum(Threats),
        totalFiles = scans.Sum(Files),
        totalQuarantined = scans.Sum(Quarantined),
        history = scans.GroupBy(Day).OrderBy(g => g.Key).Select(g => new
        {
            date = g.Key,
            threats = g.Sum(Threats),
            scanned = g.Sum(Files),
            quarantined = g.Sum(Quarantined)
        })
    });
});

app.Run();
