/*
 * Polls the current session's keyboard and mouse idle time every two seconds and reports each
 * change between active and away as a JSON event over a pipe transport. Main holds the only state:
 * an away flag and the UTC time the away state was detected. That state makes each afk_start
 * followed by at most one afk_end. GetIdleMs supplies the idle reading, and SendEvent builds and
 * sends the envelope for each change, logging a pipe failure without retrying.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Cyvevik.Agent.Shared;

namespace Cyvevik.Watcher.Afk;

internal static class Program
{
    /// <summary>
    /// The layout must match the Win32 LASTINPUTINFO struct, and cbSize is filled from its
    /// marshalled size before each call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    private static readonly AgentLog Log = new("watcher-afk");

    private static async Task Main()
    {
        Log.Info("OPERATION=Start VERSION=" + AgentVersion.Current);

        var config = AgentConfig.Load();
        Log.MinLevel = config.LogLevel;
        var device = DeviceIdentity.LoadOrCreate();
        var userSid = WindowsIdentity.GetCurrent().User?.Value ?? "UNKNOWN";
        var sessionId = Process.GetCurrentProcess().SessionId;

        // Converts seconds to milliseconds, so a 300 second setting gives 300000, which is then
        // compared against the unsigned idle reading.
        var timeoutMs = config.AfkTimeoutSeconds * 1000;
        var isAfk = false;
        DateTime? afkStart = null;

        while (true)
        {
            try
            {
                var idle = GetIdleMs();

                // The flag changes before the send is awaited, so a failed or throwing send is not
                // repeated on the next poll.
                if (idle >= timeoutMs && !isAfk)
                {
                    afkStart = DateTime.UtcNow;
                    isAfk = true;
                    await SendEvent(device, userSid, sessionId, "afk_start", 0);
                }
                else if (idle < timeoutMs && isAfk)
                {
                    // The duration runs from when away was detected, not from the last input, so
                    // it excludes the timeout period itself.
                    var durationMs = afkStart.HasValue
                        ? (int)(DateTime.UtcNow - afkStart.Value).TotalMilliseconds
                        : 0;
                    isAfk = false;
                    afkStart = null;
                    await SendEvent(device, userSid, sessionId, "afk_end", durationMs);
                }
            }
            catch (Exception ex)
            {
                Log.Error("OPERATION=AfkCheck", ex);
            }

            await Task.Delay(2000);
        }
    }

    private static uint GetIdleMs()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        // A failed call reads as zero idle, so the user counts as active.
        if (!GetLastInputInfo(ref info)) return 0;
        // Unsigned subtraction survives tick wraparound: a tick of 200 and a dwTime of 4294967000
        // give 496.
        return (uint)Environment.TickCount - info.dwTime;
    }

    private static async Task SendEvent(
        DeviceIdentity device, string userSid, int sessionId,
        string eventType, int durationMs)
    {
        var envelope = new Dictionary<string, object>
        {
            ["event_id"] = Guid.NewGuid().ToString(),
            ["device_uuid"] = device.DeviceUuid,
            ["hostname"] = device.Hostname,
            ["username"] = $"{Environment.UserDomainName}\\{Environment.UserName}",
            ["user_sid"] = userSid,
            ["session_id"] = sessionId,
            ["watcher_type"] = "afk",
            ["event_type"] = eventType,
            ["timestamp_utc"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["agent_version"] = AgentVersion.Current,
            ["duration_ms"] = durationMs,
        };

        var json = JsonSerializer.Serialize(envelope);
        var sent = await PipeTransport.SendAsync(json, 5000, CancellationToken.None);
        if (!sent) Log.Warn($"OPERATION=SendEvent EVENT={eventType} RESULT=PipeFailed");
    }
}
