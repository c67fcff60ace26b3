using System.Text.Json;

namespace Cyvevik.Agent.Shared;

/// <summary>
/// Versión del binario (version.json en el directorio de instalación).
/// Fallback hardcoded para que funcione siempre aunque falte version.json.
/// </summary>
public static class AgentVersion
{
    /// <summary>
    /// Used when version.json is missing, unreadable or has no non-blank "version" string.
    /// </summary>
    public const string FallbackVersion = "3.2.40";
    private static string? _cached;

    public static string Current
    {
        get
        {
            // The fallback is cached too, so a version.json added later is read only after a
            // process restart.
            if (_cached is not null) return _cached;
            try
            {
                if (File.Exists(AgentPaths.VersionFile))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(AgentPaths.VersionFile));
                    var v = doc.RootElement.TryGetProperty("version", out var e) ? e.GetString() : null;
                    if (!string.IsNullOrWhiteSpace(v))
                    {
                        _cached = v!.Trim();
                        return _cached;
                    }
                }
            }
            catch { }
            _cached = FallbackVersion;
            return _cached;
        }
    }
}
