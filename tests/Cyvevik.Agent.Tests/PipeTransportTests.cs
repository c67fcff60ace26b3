using System.IO.Pipes;
using System.Text;
using Cyvevik.Agent.Shared;

namespace Cyvevik.Agent.Tests;

public sealed class PipeTransportTests
{
    /// <summary>
    /// Each row without device_uuid, watcher_type or timestamp_utc, or that is not JSON, must give
    /// null.
    /// </summary>
    [Theory]
    [InlineData("""{"device_uuid":"u","watcher_type":"afk","timestamp_utc":"t"}""", true)]
    [InlineData("""{"watcher_type":"afk","timestamp_utc":"t"}""", false)]
    [InlineData("""{"device_uuid":"u","timestamp_utc":"t"}""", false)]
    [InlineData("""{"device_uuid":"u","watcher_type":"afk"}""", false)]
    [InlineData("not json", false)]
    public async Task PipeTransport_reads_a_message_only_with_its_identity_fields(string message, bool accepted)
    {
        // A plain byte-mode pipe stands in here for CreateServer, whose ACLs are Windows-only.
        var name = "cyvevik-tests-" + Guid.NewGuid().ToString("N");
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Both sides connect together; awaiting WaitForConnectionAsync alone would block, because
        // the client has not connected yet.
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync());
        await client.WriteAsync(Encoding.UTF8.GetBytes(message));

        // JsonDocument is disposable, so it is released after the check.
        using var doc = await PipeTransport.ReadMessageAsync(server);

        Assert.Equal(accepted, doc is not null);
        if (accepted) Assert.Equal("afk", doc!.RootElement.GetProperty("watcher_type").GetString());
    }
}
