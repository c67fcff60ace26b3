// Stand-in for the agent server, which is not part of this repository: serves only what
// CyvevikApiClient calls, keeps everything in memory and prints one line per request.
// Start: dotnet run --project stubs/AgentServer -- --urls http://127.0.0.1:5080
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var gate = new object();
var devices = new Dictionary<string, long>(); // device_uuid -> device id
var users = new Dictionary<string, long>();   // windows_username -> user id
var events = new Dictionary<string, JsonNode?>();
var metrics = new List<JsonNode?>();

app.MapGet("/health", () => Results.Ok(new { status = "ok" }));

var agents = app.MapGroup("/api/v1/agents");

agents.MapPost("/auto-register", (JsonObject body) =>
{
    var uuid = (string?)body["device_uuid"] ?? "";
    var user = (string?)body["windows_username"] ?? "";
    lock (gate)
    {
        var known = devices.TryGetValue(uuid, out var id);
        if (!known) devices[uuid] = id = devices.Count + 1;
        if (!users.TryGetValue(user, out var userId)) users[user] = userId = users.Count + 1;
        Console.WriteLine($"auto-register device={uuid} device_id={id} user_id={userId} known={known}");
        return Results.Ok(new { id, user_id = userId, status = known ? "known" : "registered" });
    }
});

agents.MapPost("/heartbeat", (JsonObject body) =>
{
    var uuid = (string?)body["device_uuid"] ?? "";
    lock (gate)
    {
        var known = devices.TryGetValue(uuid, out var id);
        Console.WriteLine($"heartbeat device={uuid} device_id={id} known={known}");
        return known ? Results.Ok(new { status = "ok", device_id = id }) : Results.NotFound();
    }
});

agents.MapPost("/submit-events", (JsonObject body) =>
{
    var batch = body["events"]?.AsArray() ?? [];
    lock (gate)
    {
        var stored = batch.Count(e => events.TryAdd((string?)e?["event_id"] ?? "", e));
        Console.WriteLine($"submit-events device={body["device_uuid"]} received={batch.Count} stored={stored}");
        return Results.Ok(new { status = "ok", events_stored = stored });
    }
});

agents.MapPost("/{id:long}/submit-hw-metrics", (long id, JsonObject body) =>
{
    var batch = body["metrics"]?.AsArray() ?? [];
    lock (gate)
    {
        var known = devices.ContainsValue(id);
        Console.WriteLine($"submit-hw-metrics device_id={id} received={batch.Count} known={known}");
        if (!known) return Results.NotFound();
        metrics.AddRange(batch);
        return Results.Ok(new { status = "ok", metrics_stored = batch.Count });
    }
});

app.Run();
