using System.Runtime.InteropServices;

namespace Cyvevik.Agent.Shared;

/// <summary>
/// Maps Windows service state to "running", "stopped", "not_installed" or "unknown" for heartbeats,
/// and never throws.
/// </summary>
public static class ServiceStatusProbe
{
    private const int SC_MANAGER_CONNECT = 0x0001;
    private const int SERVICE_QUERY_STATUS = 0x0004;
    private const int SERVICE_RUNNING = 4;
    private const int SERVICE_START_PENDING = 2;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenSCManagerW(string? machineName, string? databaseName, int access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenServiceW(nint scManager, string serviceName, int access);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(nint service, out SERVICE_STATUS status);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint handle);

    private struct SERVICE_STATUS
    {
        public int dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode;
        public int dwServiceSpecificExitCode, dwCheckPoint, dwWaitHint;
    }

    public static string Query(string serviceName)
    {
        if (!OperatingSystem.IsWindows()) return "unknown";

        nint scManager = IntPtr.Zero;
        nint service = IntPtr.Zero;
        try
        {
            // Only connect rights on the manager and query rights on the service are requested;
            // nothing is started or changed.
            scManager = OpenSCManagerW(null, null, SC_MANAGER_CONNECT);
            if (scManager == IntPtr.Zero) return "unknown";

            service = OpenServiceW(scManager, serviceName, SERVICE_QUERY_STATUS);
            // Any OpenServiceW failure, access denied included, is reported as "not_installed".
            if (service == IntPtr.Zero) return "not_installed";

            if (!QueryServiceStatus(service, out var status)) return "unknown";

            // Start-pending counts as running. Stop-pending, paused and every other state count as
            // stopped.
            return (status.dwCurrentState == SERVICE_RUNNING
                || status.dwCurrentState == SERVICE_START_PENDING) ? "running" : "stopped";
        }
        catch { return "unknown"; }
        finally
        {
            // Handles are released in the finally, so early returns do not leak them.
            if (service != IntPtr.Zero) CloseServiceHandle(service);
            if (scManager != IntPtr.Zero) CloseServiceHandle(scManager);
        }
    }

    /// <summary>
    /// With a null state every watcher reports "no_session".
    /// </summary>
    public static Dictionary<string, string> BuildHeartbeatServices(AgentState? state = null)
    {
        var result = new Dictionary<string, string>
        {
            ["agent"]      = Query("CyvevikAgentCore"),
            ["sync"]       = Query("CyvevikSync"),
            ["netstatus"]  = Query("CyvevikNetStatus"),
            ["hwmonitor"]  = Query("CyvevikHwMonitor")
        };

        // Cada watcher reporta el estado publicado por la sesión de usuario
        // (p. ej. "disabled" si el usuario lo apagó). Sin estado fresco se
        // reporta "no_session": el módulo corre pero no hay nada que reportar.
        var watchers = new[] { "afk", "input", "window" };
        // El user_winform publica watchers con watcher_status_at_utc. Lo que importa
        // para decidir si "hay sesión activa" es que el timestamp _updated_utc esté
        // fresco (< 3 minutos). Si el tick está vencido, el user_winform cayó sin
        // enviar disabled (crash, kill, etc.) y lo publicaríamos stale. Marcamos no_session.
        bool userStateFresh = false;
        if (state is not null
            && state.UserWatchers.Count > 0
            && state.UserWatchers.TryGetValue("_updated_utc", out var updatedIso)
            && DateTime.TryParse(updatedIso, null,
                System.Globalization.DateTimeStyles.AdjustToUniversal |
                System.Globalization.DateTimeStyles.AssumeUniversal, out var updatedAt))
        {
            // A timestamp without an offset is read as UTC. Example: updated 2 minutes ago is
            // fresh, 3 minutes or more is stale. A future timestamp gives a negative span and
            // counts as fresh.
            userStateFresh = (DateTime.UtcNow - updatedAt) < TimeSpan.FromMinutes(3);
        }

        foreach (var w in watchers)
        {
            // A blank value for a watcher also falls back to "no_session".
            if (userStateFresh && state!.UserWatchers.TryGetValue(w, out var st)
                && !string.IsNullOrWhiteSpace(st))
                result[w] = st;
            else
                result[w] = "no_session";
        }
        return result;
    }
}
