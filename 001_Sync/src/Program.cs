/*
 * Hosts the sync worker as a Windows service named CyvevikSync.
 */
using Cyvevik.Agent.Sync;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = "CyvevikSync");
builder.Services.AddHostedService<SyncWorker>();
var host = builder.Build();
host.Run();
