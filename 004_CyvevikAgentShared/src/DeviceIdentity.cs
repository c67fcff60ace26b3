using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyvevik.Agent.Shared;

/// <summary>
/// Identidad local del dispositivo para registro automático.
/// - device_uuid: UUID estable guardado en disco (identifica al endpoint único aunque cambie el hostname).
/// - device_id: se rellena tras el primer registro.
/// - user_id: se rellena en el primer login observado.
/// - hostname: se realinea en cada arranque con el nombre real del equipo.
/// </summary>
public sealed class DeviceIdentity
{
    /// <summary>
    /// Static lock: it serializes load and save only within this process.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    [JsonPropertyName("device_uuid")]
    public string DeviceUuid { get; set; } = "";

    [JsonPropertyName("hostname")]
    public string Hostname { get; set; } = "";

    [JsonPropertyName("device_id")]
    public long? DeviceId { get; set; }

    [JsonPropertyName("user_id")]
    public long? UserId { get; set; }

    [JsonPropertyName("created_at_utc")]
    public string CreatedAtUtc { get; set; } = "";

    [JsonPropertyName("agent_version")]
    public string AgentVersionValue { get; set; } = "";

    /// <summary>
    /// Loads the identity, creating it when the file is missing, malformed or has a blank UUID,
    /// and rewrites it when the version or hostname changed.
    /// </summary>
    public static DeviceIdentity LoadOrCreate()
    {
        lock (Gate)
        {
            DeviceIdentity? id = null;
            try
            {
                if (File.Exists(AgentPaths.DeviceFile))
                    id = JsonSerializer.Deserialize<DeviceIdentity>(File.ReadAllText(AgentPaths.DeviceFile));
            }
            catch (JsonException) { }

            var currentHost = GetRealHostname();

            // A malformed file counts as missing, so the device gets a new UUID and loses any
            // stored device_id and user_id. A file that cannot be read (locked) throws instead.
            if (id is null || string.IsNullOrWhiteSpace(id.DeviceUuid))
            {
                id = new DeviceIdentity
                {
                    DeviceUuid = Guid.NewGuid().ToString(),
                    Hostname = currentHost,
                    CreatedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    AgentVersionValue = AgentVersion.Current,
                };
                // The new identity is persisted at once so the UUID stays stable across restarts.
                id.SaveUnlocked();
            }
            else if (id.AgentVersionValue != AgentVersion.Current
                     || !string.Equals(id.Hostname, currentHost, StringComparison.OrdinalIgnoreCase))
            {
                // Actualizar metadata sin tocar device_id ni user_id.
                id.AgentVersionValue = AgentVersion.Current;
                // Hostname is compared case-insensitively, so a change in case alone does not
                // trigger a save.
                id.Hostname = currentHost;
                id.SaveUnlocked();
            }
            return id;
        }
    }

    public void Save()
    {
        lock (Gate)
        {
            SaveUnlocked();
        }
    }

    /// <summary>
    /// Obtiene el nombre real del equipo; si falla, usa Environment.MachineName.
    /// </summary>
    public static string GetRealHostname()
    {
        try
        {
            var n = System.Net.Dns.GetHostName();
            if (!string.IsNullOrWhiteSpace(n)) return n.Trim();
        }
        catch { /* fallback abajo */ }
        // Also used when DNS returns a blank name.
        return Environment.MachineName;
    }

    /// <summary>
    /// Caller must hold Gate. The temp-file-then-move step avoids leaving a truncated device.json.
    /// </summary>
    private void SaveUnlocked()
    {
        AgentPaths.EnsureDataDirs();
        var tmp = AgentPaths.DeviceFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOpts));
        File.Move(tmp, AgentPaths.DeviceFile, overwrite: true);
    }
}
