/*
 * Checks API reachability every 30 seconds and records the result in the agent state. Setup
 * happens once; each pass pings, reloads the state, marks this service running and updates its
 * status. Failures other than cancellation are logged and the loop carries on.
 */
using Cyvevik.Agent.Shared;

namespace Cyvevik.Agent.NetStatus;

public sealed class NetStatusWorker : BackgroundService
{
    private readonly AgentLog _log = new("netstatus");

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _log.Info($"OPERATION=Start VERSION={AgentVersion.Current}");
        AgentPaths.EnsureDataDirs();
        var config = AgentConfig.Load();
        _log.MinLevel = config.LogLevel;
        var device = DeviceIdentity.LoadOrCreate();
        var api = new CyvevikApiClient(config, device, _log);

        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var reachable = await api.PingAsync(ct);
                    var state = AgentState.Load();
                    state.Services["netstatus"] = "running";
                    // A reachable result passes a null reason; an unreachable one passes
                    // "offline".
                    state.UpdateStatus(reachable, reachable ? null : "offline", state.Services);
                    _log.Debug($"OPERATION=NetCheck REACHABLE={reachable} STATUS={state.Status}");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log.Error("OPERATION=NetCheck", ex);
                }

                // Cancellation during this delay throws out of the loop, which skips the Stop log
                // entry; the finally block still disposes the client.
                await Task.Delay(TimeSpan.FromSeconds(30), ct);
            }
            _log.Info("OPERATION=Stop");
        }
        finally
        {
            api.Dispose();
        }
    }
}
