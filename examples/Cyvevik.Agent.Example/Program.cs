// Example: the shared library's calls as the agent's programs make them. Saves the server URL
// given as its argument to config.json, then registers the device, sends a heartbeat and one
// hardware metrics record, printing what each returned.
// Usage: dotnet run --project examples/Cyvevik.Agent.Example -- http://127.0.0.1:5080
using Cyvevik.Agent.Shared;

var config = AgentConfig.Load();
if (args.Length > 0) config.ServerUrl = args[0];
config.Save();

var device = DeviceIdentity.LoadOrCreate();
using var api = new CyvevikApiClient(config, device, new AgentLog("example"));

var registered = await api.AutoRegisterAsync();
Console.WriteLine($"AutoRegister: id={registered?.Id} user_id={registered?.UserId} status={registered?.Status}");

var heartbeat = await api.HeartbeatAsync(ServiceStatusProbe.BuildHeartbeatServices(AgentState.Load()));
Console.WriteLine($"Heartbeat: status={heartbeat?.Status} device_id={heartbeat?.DeviceId}");

var metrics = await api.SubmitHwMetricsAsync(
[
    new() { ["cpu_percent"] = 12.5, ["ram_percent"] = 40.0, ["timestamp_utc"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") },
]);
Console.WriteLine($"SubmitHwMetrics: status={metrics?.Status} metrics_stored={metrics?.MetricsStored}");
