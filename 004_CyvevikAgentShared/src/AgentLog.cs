/*
 * Appends timestamped, level-tagged lines to a per-name file in the logs directory, dropping lines
 * below MinLevel and masking credential-like text first. Writes are serialized by a lock and file
 * errors are swallowed. Before each append, a file over 5 MB is renamed to a single ".1" backup,
 * replacing any older backup.
 */
using System.Text;

namespace Cyvevik.Agent.Shared;

/// <summary>
/// Logger simple rotativo: append + rotación cuando supera 5 MB.
/// </summary>
public sealed class AgentLog
{
    private readonly string _file;
    private const long MaxBytes = 5 * 1024 * 1024;
    private static readonly Dictionary<string, int> Levels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["DEBUG"] = 0, ["INFO"] = 1, ["WARN"] = 2, ["ERROR"] = 3
    };
    private readonly object _gate = new();
    public string MinLevel { get; set; } = "INFO";

    public AgentLog(string name)
    {
        AgentPaths.EnsureDataDirs();
        _file = Path.Combine(AgentPaths.LogsDir, name + ".log");
    }

    public void Debug(string msg) => Write("DEBUG", msg);
    public void Info(string msg) => Write("INFO", msg);
    public void Warn(string msg) => Write("WARN", msg);
    public void Error(string msg) => Write("ERROR", msg);
    public void Error(string msg, Exception ex) => Write("ERROR", $"{msg} :: {ex.GetType().Name}: {ex.Message}");

    private void Write(string level, string msg)
    {
        // An unrecognized level or MinLevel counts as INFO. With MinLevel "WARN", Info and Debug
        // calls are discarded.
        if (!Levels.TryGetValue(level, out var lvl)) lvl = 1;
        if (!Levels.TryGetValue(MinLevel, out var minLvl)) minLvl = 1;
        if (lvl < minLvl) return;

        var line = $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ} LEVEL={level} {Sanitize(msg)}{Environment.NewLine}";
        lock (_gate)
        {
            try
            {
                RotateIfNeeded();
                File.AppendAllText(_file, line, Encoding.UTF8);
            }
            catch
            {
                // Logging es best-effort. Nunca debe tirar el agente.
            }
        }
    }

    private void RotateIfNeeded()
    {
        try
        {
            var fi = new FileInfo(_file);
            // The size is checked before appending, so the live file can pass 5 MB by one line
            // before it rotates.
            if (fi.Exists && fi.Length > MaxBytes)
            {
                var old = _file + ".1";
                if (File.Exists(old)) File.Delete(old);
                File.Move(_file, old);
            }
        }
        catch { }
    }

    private static string Sanitize(string msg)
    {
        foreach (var token in new[] { "authorization:", "bearer ", "password=", "token=", "cookie:" })
        {
            var i = msg.IndexOf(token, StringComparison.OrdinalIgnoreCase);
            // Everything after the first match is dropped, not only the secret, so "x token=abc y"
            // becomes "x token=[REDACTADO]".
            if (i >= 0) msg = msg[..i] + token + "[REDACTADO]";
        }
        return msg;
    }
}
