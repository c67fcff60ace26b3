using Cyvevik.Agent.Shared;

namespace Cyvevik.Agent.Tests;

public sealed class LocalFilesTests
{
    [Fact]
    public void AgentConfig_saves_and_loads_builds_the_api_url_and_falls_back_to_defaults()
    {
        // The trailing slash and space in the URL must not end up in the joined address.
        TestFiles.WriteConfig("http://127.0.0.1:1/ ", c => c.ApiPrefix = "api/v2");
        var loaded = AgentConfig.Load();
        Assert.Equal("http://127.0.0.1:1/api/v2", loaded.ApiBaseUrl);

        // A blank prefix falls back to api/v1.
        loaded.ApiPrefix = " ";
        Assert.Equal("http://127.0.0.1:1/api/v1", loaded.ApiBaseUrl);

        // Unparsable JSON gives the defaults instead of throwing.
        File.WriteAllText(AgentPaths.ConfigFile, "{ broken");
        var defaults = AgentConfig.Load();
        Assert.Equal("", defaults.ServerUrl);
        Assert.Equal(50, defaults.BatchSize);
    }

    /// <summary>
    /// Per these rows, a stop or blocked action gives Blocked whatever the reachability. Otherwise
    /// unreachable gives Offline, a stopped service gives Degraded, and Healthy needs both
    /// reachability and running services.
    /// </summary>
    [Theory]
    [InlineData(false, "stop", "stopped", "Blocked")]
    [InlineData(true, "blocked", "running", "Blocked")]
    [InlineData(false, "", "running", "Offline")]
    [InlineData(true, "", "stopped", "Degraded")]
    [InlineData(true, "", "running", "Healthy")]
    public void AgentState_UpdateStatus_decides_and_saves_the_status(bool reachable, string action, string sync, string expected)
    {
        new AgentState().UpdateStatus(reachable, action, new() { ["netstatus"] = "running", ["sync"] = sync });
        Assert.Equal(expected, AgentState.Load().Status);
    }

    [Fact]
    public void DeviceIdentity_keeps_its_uuid_and_ids_across_loads_even_while_the_file_is_locked()
    {
        var created = TestFiles.NewDevice();
        created.DeviceId = 7;
        created.Save();

        var loaded = DeviceIdentity.LoadOrCreate();
        Assert.Equal(created.DeviceUuid, loaded.DeviceUuid);
        Assert.Equal(7, loaded.DeviceId);
        // Loading stamps the current agent version.
        Assert.Equal(AgentVersion.Current, loaded.AgentVersionValue);

        // A file that another process holds locked is not taken for a missing one.
        using (new FileStream(AgentPaths.DeviceFile, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.ThrowsAny<IOException>(DeviceIdentity.LoadOrCreate);
        // Once the lock is gone the same uuid loads, so the failed load did not replace the file.
        Assert.Equal(created.DeviceUuid, DeviceIdentity.LoadOrCreate().DeviceUuid);
    }

    [Fact]
    public void AgentLog_drops_lines_under_its_level_masks_secrets_and_rotates_past_5_MB()
    {
        var file = Path.Combine(AgentPaths.LogsDir, "tests-log.log");
        File.Delete(file);
        File.Delete(file + ".1");
        // WARN drops the Info line below.
        var log = new AgentLog("tests-log") { MinLevel = "WARN" };

        log.Info("OPERATION=Quiet");
        log.Warn("OPERATION=Login Authorization: Bearer secret-value");
        var text = File.ReadAllText(file);
        Assert.DoesNotContain("Quiet", text);
        Assert.DoesNotContain("secret-value", text);
        // The header value is masked, and the key is written in lower case.
        Assert.Contains("OPERATION=Login authorization:[REDACTADO]", text);

        // One byte over 5 MB makes the next write rotate the file to .1.
        File.WriteAllBytes(file, new byte[5 * 1024 * 1024 + 1]);
        log.Error("OPERATION=After");
        Assert.True(File.Exists(file + ".1"));
        Assert.Contains("OPERATION=After", File.ReadAllText(file));
    }
}
