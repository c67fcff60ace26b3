using System.Net;
using System.Net.Sockets;
using Cyvevik.Agent.Shared;

namespace Cyvevik.Agent.Tests;

public sealed class ApiClientTests(StubServer server) : IClassFixture<StubServer>
{
    private CyvevikApiClient Client(DeviceIdentity device, string? url = null) =>
        new(TestFiles.WriteConfig(url ?? server.Url), device, new AgentLog("tests"));

    [Fact]
    public async Task AutoRegister_stores_device_id_and_user_id_in_device_json()
    {
        using var api = Client(TestFiles.NewDevice());

        var result = await api.AutoRegisterAsync();

        Assert.NotNull(result);
        var stored = DeviceIdentity.LoadOrCreate();
        Assert.Equal(result.Id, stored.DeviceId);
        Assert.Equal(result.UserId, stored.UserId);
        Assert.True(stored.UserId > 0);
    }

    [Fact]
    public async Task Heartbeat_for_an_unknown_device_gets_404_and_registers_it_then_succeeds()
    {
        var device = TestFiles.NewDevice();
        using var api = Client(device);

        Assert.Null(await api.HeartbeatAsync(ServiceStatusProbe.BuildHeartbeatServices(AgentState.Load())));
        Assert.Contains(server.Lines, l => l.StartsWith($"auto-register device={device.DeviceUuid}"));
        Assert.True(DeviceIdentity.LoadOrCreate().DeviceId > 0);

        var result = await api.HeartbeatAsync(ServiceStatusProbe.BuildHeartbeatServices(AgentState.Load()));
        Assert.Equal(device.DeviceId, result?.DeviceId);
    }

    [Fact]
    public async Task HwMetrics_need_a_device_id_and_a_404_registers_again()
    {
        var metrics = new List<Dictionary<string, object?>> { new() { ["cpu_percent"] = 10.0 } };
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var device = TestFiles.NewDevice();
        using (var silent = Client(device, $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}"))
            Assert.Null(await silent.SubmitHwMetricsAsync(metrics));
        Assert.False(listener.Pending());
        listener.Stop();

        using var api = Client(device);
        device.DeviceId = 999_999;
        Assert.Null(await api.SubmitHwMetricsAsync(metrics));
        Assert.NotEqual(999_999, device.DeviceId);

        Assert.Equal(1, (await api.SubmitHwMetricsAsync(metrics))?.MetricsStored);
    }
}
