/*
 * Persists the agent's health summary to the state file. Load falls back to defaults on any
 * failure, and Save silently ignores errors while replacing the file through a temporary copy.
 * UpdateStatus derives Status from the server and service inputs and saves immediately.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyvevik.Agent.Shared;

public sealed class AgentState
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = "Offline"; // Healthy | Degraded | Offline | Blocked

    [JsonPropertyName("services")]
    public Dictionary<string, string> Services { get; set; } = new();

    [JsonPropertyName("last_heartbeat_utc")]
    public string? LastHeartbeatUtc { get; set; }

    [JsonPropertyName("last_submit_utc")]
    public string? LastSubmitUtc { get; set; }

    [JsonPropertyName("blocked_reason")]
    public string? BlockedReason { get; set; }

    [JsonPropertyName("user_watchers")]
    public Dictionary<string, string> UserWatchers { get; set; } = new();

    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };

    public static AgentState Load()
    {
        try
        {
            if (File.Exists(AgentPaths.StateFile))
                return JsonSerializer.Deserialize<AgentState>(File.ReadAllText(AgentPaths.StateFile)) ?? new AgentState();
        }
        catch { }
        return new AgentState();
    }

    public void Save()
    {
        try
        {
            AgentPaths.EnsureDataDirs();
            var tmp = AgentPaths.StateFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Opts));
            File.Move(tmp, AgentPaths.StateFile, overwrite: true);
        }
        catch { }
    }

    public void UpdateStatus(bool serverReachable, string serverAction, Dictionary<string, string> svcStatus)
    {
        // A stop or blocked action wins even when the server is unreachable. BlockedReason is left
        // as is when later calls move Status elsewhere.
        if (serverAction == "stop" || serverAction == "blocked")
        {
            Status = "Blocked";
            BlockedReason = serverAction;
        }
        else if (!serverReachable)
        {
            Status = "Offline";
        }
        else
        {
            // An empty service map counts as all running and gives Healthy, while a null map gives
            // Degraded.
            var allUp = svcStatus != null && svcStatus.Values.All(v => v == "running");
            Status = allUp ? "Healthy" : "Degraded";
        }
        Save();
    }
}
