/*
 * Runs a background loop that loads config and device identity, then repeatedly takes a batch from
 * the local event queue, adds each event's id, type and timestamp to its JSON payload, and submits
 * the batch to the API. Batches the server does not reject are confirmed. A rejected batch or a
 * null result requeues the batch and counts as a failure, and so does any exception. After each
 * pass the loop purges confirmed events older than seven days, then sleeps for a delay that grows
 * with consecutive failures.
 */
using Cyvevik.Agent.Shared;

namespace Cyvevik.Agent.Sync;

/// <summary>
/// Drains the local <see cref="EventQueue"/> to the server with exponential backoff
/// on failures, and purges confirmed events older than seven days.
/// </summary>
public sealed class SyncWorker : BackgroundService
{
    private readonly AgentLog _log = new("sync");

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _log.Info($"OPERATION=Start VERSION={AgentVersion.Current}");
        AgentPaths.EnsureDataDirs();
        var config = AgentConfig.Load();
        _log.MinLevel = config.LogLevel;
        var device = DeviceIdentity.LoadOrCreate();
        using var api = new CyvevikApiClient(config, device, _log);
        using var queue = new EventQueue(_log);

        var consecutiveFailures = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var batch = queue.TakeBatch(config.BatchSize);
                if (batch.Count > 0)
                {
                    var events = batch.Select(e =>
                    {
                        var dict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object?>>(e.Payload)
                                   ?? new Dictionary<string, object?>();
                        // These keys are set after deserialization, so they overwrite any keys of
                        // the same name in the stored payload.
                        dict["event_id"] = e.EventId;
                        dict["event_type"] = e.EventType;
                        dict["timestamp_utc"] = e.TimestampUtc;
                        return dict;
                    }).ToList();

                    var result = await api.SubmitEventsAsync(events, ct);
                    if (result is not null && result.Status != "rejected")
                    {
                        // Anything not rejected is confirmed and deleted.
                        queue.Confirm(batch.Select(e => e.EventId));
                        consecutiveFailures = 0;
                    }
                    else
                    {
                        // Not accepted -> stay on the PC and back off.
                        queue.Requeue(batch.Select(e => e.EventId), true, 50);
                        consecutiveFailures++;
                    }
                }
                else
                {
                    // An empty queue resets the failure count, so idle polling uses the base
                    // interval.
                    consecutiveFailures = 0;
                }

                queue.PurgeConfirmed(retentionDays: 7);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.Error("OPERATION=SyncLoop", ex);
                // Exceptions other than cancellation are logged and counted like a rejected batch,
                // which lengthens the next delay.
                consecutiveFailures++;
            }

            // With BatchIntervalSeconds 10 and 3 failures the delay is 10*8=80s. With 6 failures
            // the exponent stops at 5, giving 320s, which is capped to 300s.
            var delay = Math.Min(
                config.BatchIntervalSeconds * Math.Pow(2, Math.Min(consecutiveFailures, 5)), 300);
            await Task.Delay(TimeSpan.FromSeconds(delay), ct);
        }

        _log.Info("OPERATION=Stop");
    }
}
