using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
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
        // Reading from disk proves the ids were saved, not only returned.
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

        // This returns null on the 404, but the client registers the device along the way.
        Assert.Null(await api.HeartbeatAsync(ServiceStatusProbe.BuildHeartbeatServices(AgentState.Load())));
        Assert.Contains(server.Lines, l => l.StartsWith($"auto-register device={device.DeviceUuid}"));
        Assert.True(DeviceIdentity.LoadOrCreate().DeviceId > 0);

        var result = await api.HeartbeatAsync(ServiceStatusProbe.BuildHeartbeatServices(AgentState.Load()));
        // The client updated the same DeviceIdentity object it was given.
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
        // A new device has no id yet, so the client must not connect at all. Pending() stays false
        // only if no connection was made.
        Assert.False(listener.Pending());
        listener.Stop();

        using var api = Client(device);
        // The stub never issued this id, so it answers 404. The client must register again and
        // replace the id.
        device.DeviceId = 999_999;
        Assert.Null(await api.SubmitHwMetricsAsync(metrics));
        Assert.NotEqual(999_999, device.DeviceId);

        Assert.Equal(1, (await api.SubmitHwMetricsAsync(metrics))?.MetricsStored);
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public async Task Auto_tls_mode_accepts_a_self_signed_certificate_but_not_an_expired_one(bool expired, bool accepted)
    {
        using var key = RSA.Create(2048);
        var now = DateTimeOffset.UtcNow;
        // The certificate is valid from two days ago until either yesterday (expired) or tomorrow.
        using var cert = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(now.AddDays(-2), expired ? now.AddDays(-1) : now.AddDays(1));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var serve = Task.Run(async () =>
        {
            using var tcp = await listener.AcceptTcpClientAsync();
            using var tls = new SslStream(tcp.GetStream());
            // A client that rejects the certificate breaks off the handshake. That arrives here as
            // IOException or AuthenticationException, and swallowing it lets await serve finish.
            try
            {
                await tls.AuthenticateAsServerAsync(cert);
                // One read of the ping request is enough before answering with an empty 200 and
                // closing.
                await tls.ReadAsync(new byte[4096]);
                await tls.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
            }
            catch (Exception e) when (e is IOException or AuthenticationException) { }
        });
        using var api = Client(TestFiles.NewDevice(), $"https://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");

        Assert.Equal(accepted, await api.PingAsync());
        await serve;
        listener.Stop();
    }
}
