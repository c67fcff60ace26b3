using Microsoft.Data.Sqlite;

namespace Cyvevik.Agent.Shared;

/// <summary>
/// The agent's local event queue, a SQLite file at AgentPaths.QueueDb. The agent core fills it;
/// Sync takes pending events, confirms what the server accepted and requeues the rest.
/// </summary>
public sealed class EventQueue : IDisposable
{
    private readonly SqliteConnection _db;
    private readonly AgentLog _log;

    public EventQueue(AgentLog log)
    {
        _log = log;
        AgentPaths.EnsureDataDirs();
        _db = new SqliteConnection($"Data Source={AgentPaths.QueueDb}");
        _db.Open();
        // IF NOT EXISTS keeps the rows of an existing file. The primary key rejects a second
        // insert of the same event_id.
        using var create = Command("""
            CREATE TABLE IF NOT EXISTS events (
                event_id         TEXT PRIMARY KEY,
                event_type       TEXT NOT NULL,
                timestamp_utc    TEXT NOT NULL,
                payload          TEXT NOT NULL DEFAULT '{}',
                status           TEXT NOT NULL DEFAULT 'pending', -- pending | confirmed | failed
                attempts         INTEGER NOT NULL DEFAULT 0,
                confirmed_at_utc TEXT
            )
            """);
        create.ExecuteNonQuery();
    }

    public List<QueuedEvent> TakeBatch(int max)
    {
        // The timestamps are compared as text, so they must all share one format. rowid keeps
        // events with equal timestamps in insert order.
        using var cmd = Command("""
            SELECT event_id, event_type, timestamp_utc, payload FROM events
            WHERE status = 'pending' ORDER BY timestamp_utc, rowid LIMIT $max
            """, ("$max", max));
        using var r = cmd.ExecuteReader();
        var batch = new List<QueuedEvent>();
        while (r.Read()) batch.Add(new QueuedEvent(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3)));
        return batch;
    }

    public void Confirm(IEnumerable<string> eventIds)
    {
        // The "O" format of UtcNow sorts correctly as text, which the cutoff comparison in
        // PurgeConfirmed relies on.
        var now = DateTime.UtcNow.ToString("O");
        ForEach(eventIds, "UPDATE events SET status = 'confirmed', confirmed_at_utc = $now WHERE event_id = $id",
            ("$now", now));
    }

    /// <summary>
    /// Leaves the events pending; an event whose attempts reach maxAttempts is marked failed, so it
    /// is kept in the file but no longer taken.
    /// </summary>
    public void Requeue(IEnumerable<string> eventIds, bool countAttempt, int maxAttempts)
    {
        // The CASE sees attempts before this SET applies, so it adds $inc again. For example,
        // attempts 1, $inc 1 and $max 2 give 2 >= 2, so the event is failed. With countAttempt
        // false the count stays the same, but an event already at the limit is still marked
        // failed.
        ForEach(eventIds, """
            UPDATE events SET attempts = attempts + $inc,
                status = CASE WHEN attempts + $inc >= $max THEN 'failed' ELSE 'pending' END
            WHERE event_id = $id
            """, ("$inc", countAttempt ? 1 : 0), ("$max", maxAttempts));
    }

    public void PurgeConfirmed(int retentionDays)
    {
        // For example, retentionDays 7 deletes rows confirmed more than 7 days before now. Pending
        // and failed rows are never purged.
        var cutoff = DateTime.UtcNow.AddDays(-retentionDays).ToString("O");
        using var cmd = Command("DELETE FROM events WHERE status = 'confirmed' AND confirmed_at_utc < $cutoff",
            ("$cutoff", cutoff));
        var purged = cmd.ExecuteNonQuery();
        if (purged > 0) _log.Info($"OPERATION=PurgeConfirmed PURGED={purged}");
    }

    private void ForEach(IEnumerable<string> eventIds, string sql, params (string Name, object Value)[] args)
    {
        // All ids are updated in one transaction. If one update throws, the transaction is
        // disposed uncommitted and none of the updates stay. Ids with no row change nothing.
        using var tx = _db.BeginTransaction();
        using var cmd = Command(sql, args);
        cmd.Transaction = tx;
        // The command is reused for every id; only $id is reset each time.
        var id = cmd.Parameters.Add("$id", SqliteType.Text);
        foreach (var eventId in eventIds)
        {
            id.Value = eventId;
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    private SqliteCommand Command(string sql, params (string Name, object Value)[] args)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        return cmd;
    }

    public void Dispose() => _db.Dispose();
}

public sealed record QueuedEvent(string EventId, string EventType, string TimestampUtc, string Payload);
