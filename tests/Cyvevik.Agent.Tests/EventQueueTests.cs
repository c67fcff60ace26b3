using Cyvevik.Agent.Shared;

namespace Cyvevik.Agent.Tests;

public sealed class EventQueueTests
{
    private static EventQueue Open(params (string Id, string Ts)[] events)
    {
        TestFiles.ClearQueue();
        foreach (var (id, ts) in events) TestFiles.Enqueue(id, ts);
        return new EventQueue(new AgentLog("tests"));
    }

    [Fact]
    public void TakeBatch_gives_pending_events_oldest_first_up_to_the_limit_and_skips_confirmed_ones()
    {
        // They are enqueued out of order, so the result shows ordering by timestamp rather than by
        // insert order.
        using var queue = Open(("c", "2026-01-03T00:00:00Z"), ("a", "2026-01-01T00:00:00Z"), ("b", "2026-01-02T00:00:00Z"));

        var batch = queue.TakeBatch(2);
        Assert.Equal(["a", "b"], batch.Select(e => e.EventId));
        // Record equality compares all four fields, including the type and payload that Enqueue
        // writes.
        Assert.Equal(new QueuedEvent("a", "afk_start", "2026-01-01T00:00:00Z", "{\"duration_ms\":0}"), batch[0]);

        queue.Confirm(["a"]);
        Assert.Equal("confirmed", TestFiles.QueueRow("a").Status);
        Assert.Equal(["b", "c"], queue.TakeBatch(10).Select(e => e.EventId));
    }

    [Fact]
    public void Requeue_counts_attempts_and_stops_taking_an_event_at_the_limit_without_deleting_it()
    {
        using var queue = Open(("a", "2026-01-01T00:00:00Z"));

        // An uncounted requeue leaves the count at 0.
        queue.Requeue(["a"], false, 2);
        Assert.Equal(("pending", 0L), TestFiles.QueueRow("a"));
        queue.Requeue(["a"], true, 2);
        Assert.Equal(("pending", 1L), TestFiles.QueueRow("a"));
        Assert.Single(queue.TakeBatch(10));

        // The second counted attempt reaches the limit of 2. The row turns failed but stays in the
        // file.
        queue.Requeue(["a"], true, 2);
        Assert.Empty(queue.TakeBatch(10));
        Assert.Equal(2L, TestFiles.QueueRow("a").Attempts);
    }

    [Fact]
    public void PurgeConfirmed_deletes_only_events_confirmed_longer_ago_than_the_retention()
    {
        // All three share one event time, so only the confirmation time decides the purge.
        using var queue = Open(("old", "2020-01-01T00:00:00Z"), ("new", "2020-01-01T00:00:00Z"), ("pending", "2020-01-01T00:00:00Z"));
        queue.Confirm(["old", "new"]);
        // This backdates "old" 8 days, past the 7-day retention, while "new" was confirmed just
        // now.
        TestFiles.QueueSql("UPDATE events SET confirmed_at_utc = $at WHERE event_id = 'old'",
            ("$at", DateTime.UtcNow.AddDays(-8).ToString("O")));

        queue.PurgeConfirmed(retentionDays: 7);

        // QueueRow reports a deleted row as "missing".
        Assert.Equal("missing", TestFiles.QueueRow("old").Status);
        Assert.Equal("confirmed", TestFiles.QueueRow("new").Status);
        Assert.Equal("pending", TestFiles.QueueRow("pending").Status);
    }
}
