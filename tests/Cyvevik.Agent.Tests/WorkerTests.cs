using Cyvevik.Agent.NetStatus;
using Cyvevik.Agent.Shared;
using Cyvevik.Agent.Sync;

namespace Cyvevik.Agent.Tests;

public sealed class WorkerTests
{
    [Fact]
    public async Task Sync_delivers_queued_events_and_keeps_them_pending_while_the_server_is_down()
    {
        using (var server = new StubServer())
        {
            TestFiles.WriteConfig(server.Url);
            TestFiles.ClearQueue();
            TestFiles.Enqueue("sync-1");
            TestFiles.Enqueue("sync-2");

            var worker = new SyncWorker();
            await worker.StartAsync(default);
            // Waiting for the later event, sync-2, leaves sync-1 to be checked afterwards.
            await TestFiles.WaitFor(() => TestFiles.QueueRow("sync-2").Status == "confirmed");
            await worker.StopAsync(default);

            Assert.Equal("confirmed", TestFiles.QueueRow("sync-1").Status);
            // Both events must go in one submit-events request.
            Assert.Contains(server.Lines, l => l.StartsWith("submit-events") && l.EndsWith("received=2 stored=2"));
        }

        TestFiles.WriteConfig(TestFiles.DeadUrl());
        TestFiles.Enqueue("sync-3");
        var offline = new SyncWorker();
        await offline.StartAsync(default);
        // One failed round against a dead URL counts one attempt. The event stays pending and is
        // not failed.
        await TestFiles.WaitFor(() => TestFiles.QueueRow("sync-3").Attempts == 1);
        await offline.StopAsync(default);

        Assert.Equal(("pending", 1L), TestFiles.QueueRow("sync-3"));
    }

    [Fact]
    public async Task NetStatus_records_Healthy_while_the_server_answers_and_Offline_while_it_does_not()
    {
        // Deleting the old state and log makes the status and log line below come from this run.
        File.Delete(AgentPaths.StateFile);
        var logFile = Path.Combine(AgentPaths.LogsDir, "netstatus.log");
        File.Delete(logFile);

        using (var server = new StubServer())
        {
            // DEBUG makes sure the NetCheck line checked below reaches the log.
            TestFiles.WriteConfig(server.Url, c => c.LogLevel = "DEBUG");
            await RunUntil("Healthy");
        }
        // The worker records its own service as running.
        Assert.Equal("running", AgentState.Load().Services["netstatus"]);
        Assert.Contains("OPERATION=NetCheck REACHABLE=True", File.ReadAllText(logFile));

        TestFiles.WriteConfig(TestFiles.DeadUrl());
        await RunUntil("Offline");
    }

    private static async Task RunUntil(string status)
    {
        var worker = new NetStatusWorker();
        await worker.StartAsync(default);
        await TestFiles.WaitFor(() => AgentState.Load().Status == status);
        await worker.StopAsync(default);
    }
}
