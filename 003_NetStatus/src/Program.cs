using Cyvevik.Agent.NetStatus;

var builder = Host.CreateApplicationBuilder(args);
// Registers the Windows service host under the fixed service name "CyvevikNetStatus".
builder.Services.AddWindowsService(options => { options.ServiceName = "CyvevikNetStatus"; });
builder.Services.AddHostedService<NetStatusWorker>();
builder.Build().Run();
