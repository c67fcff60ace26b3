/*
 * Holds the agent's settings as a JSON file under the data directory, with each property's
 * initializer acting as the default when a key is missing from the file. Load returns a fresh
 * default instance whenever the file is absent, unreadable or malformed, so callers always get a
 * usable object. Save stamps the running version and replaces the file through a temporary copy.
 * ApiBaseUrl joins the server root and the prefix for request URLs.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyvevik.Agent.Shared;

public sealed class AgentConfig
{
    [JsonPropertyName("server_url")]
    public string ServerUrl { get; set; } = "";

    [JsonPropertyName("agent_version")]
    public string AgentVersionValue { get; set; } = AgentVersion.FallbackVersion;

    [JsonPropertyName("configured_at_utc")]
    public string ConfiguredAtUtc { get; set; } = "";

    [JsonPropertyName("api_prefix")]
    public string ApiPrefix { get; set; } = "/api/v1";

    [JsonPropertyName("heartbeat_interval_seconds")]
    public int HeartbeatIntervalSeconds { get; set; } = 60;

    [JsonPropertyName("batch_interval_seconds")]
    public int BatchIntervalSeconds { get; set; } = 60;

    [JsonPropertyName("batch_size")]
    public int BatchSize { get; set; } = 50;

    [JsonPropertyName("afk_timeout_seconds")]
    public int AfkTimeoutSeconds { get; set; } = 180;

    [JsonPropertyName("hw_interval_seconds")]
    public int HwIntervalSeconds { get; set; } = 180;

    [JsonPropertyName("log_level")]
    public string LogLevel { get; set; } = "INFO";

    [JsonPropertyName("tls_verify")]
    public bool TlsVerify { get; set; } = true;

    [JsonPropertyName("tls_mode")]
    public string TlsMode { get; set; } = "auto";

    /// <summary>
    /// Trims spaces and trailing slashes from the server and forces a leading slash on the prefix,
    /// so server "srv/" with prefix "api" gives "srv/api". A blank prefix yields "/api/v1".
    /// </summary>
    public string ApiBaseUrl
    {
        get
        {
            var root = (ServerUrl ?? "").Trim().TrimEnd('/');
            var prefix = string.IsNullOrWhiteSpace(ApiPrefix) ? "/api/v1" : ApiPrefix.Trim();
            if (!prefix.StartsWith('/')) prefix = "/" + prefix;
            return root + prefix;
        }
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    public static AgentConfig Load()
    {
        try
        {
            if (File.Exists(AgentPaths.ConfigFile))
            {
                var cfg = JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(AgentPaths.ConfigFile));
                if (cfg is not null) return cfg;
            }
        }
        catch { }
        return new AgentConfig();
    }

    public void Save()
    {
        AgentPaths.EnsureDataDirs();
        // Overwrites whatever version was loaded, so the file records the binary that last saved
        // it.
        AgentVersionValue = AgentVersion.Current;
        var tmp = AgentPaths.ConfigFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOpts));
        File.Move(tmp, AgentPaths.ConfigFile, overwrite: true);
    }
}
