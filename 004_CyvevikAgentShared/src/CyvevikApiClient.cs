using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyvevik.Agent.Shared;

/// <summary>
/// Wraps one HttpClient for every agent call. Network and parse failures are logged and turned into
/// null (or false for PingAsync) rather than thrown to the caller.
/// </summary>
public sealed class CyvevikApiClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly AgentConfig _config;
    private readonly DeviceIdentity _device;
    private readonly AgentLog _log;

    /// <summary>
    /// Snake case maps result properties such as EventsStored to "events_stored". The payload
    /// dictionaries already carry hand-written snake-case keys, and null properties are left out of
    /// request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Construye el HttpClient respetando la política TLS (ADR-014):
    ///   strict: validación completa.
    ///   auto (default): acepta certificados autofirmados (con aviso), rechaza
    ///     errores estructurales (hostname mismatch, fecha inválida, cadena rota).
    ///   off: sin validación (solo laboratorio).
    /// </summary>
    public CyvevikApiClient(AgentConfig config, DeviceIdentity device, AgentLog log)
    {
        _config = config;
        _device = device;
        _log = log;

        var handler = new HttpClientHandler();
        // A null TlsMode counts as "auto", and " Strict " still matches strict. Any value that is
        // neither "off" nor "strict" takes the auto branch.
        var mode = (config.TlsMode ?? "auto").Trim().ToLowerInvariant();

        // TlsVerify=false wins over whatever TlsMode says.
        if (!config.TlsVerify || mode == "off")
        {
            _log.Warn("OPERATION=TLS MODE=off RESULT=ValidationDisabled. Solo para laboratorio.");
            // Accepts every certificate, including expired ones or ones issued for another host.
            handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
        }
        else if (mode != "strict")
        {
            // auto: autofirmado OK, errores estructurales NO (ADR-014)
            bool serverIsIp = false;
            // Only the host of ServerUrl is tested. An unparsable URL leaves serverIsIp false, so
            // name mismatches stay fatal.
            try { serverIsIp = IPAddress.TryParse(new Uri(config.ServerUrl.Trim()).Host, out _); } catch { }
            // Captured by the callback and shared by all connections of this client, so the
            // self-signed warning appears once per client instance, not once per request.
            bool warned = false;

            handler.ServerCertificateCustomValidationCallback = (msg, cert, chain, errors) =>
            {
                if (errors == System.Net.Security.SslPolicyErrors.None) return true;

                var tolerable = System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors;
                // Example: a DNS host with ChainErrors|NameMismatch leaves NameMismatch after
                // masking, so it is rejected. An IP host with the same errors passes this mask.
                if (serverIsIp) tolerable |= System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch;

                // Cualquier otro error (mismatch real, fecha, cadena estructural) → rechazar.
                // Of the chain errors only an untrusted root, as a self-signed certificate gives, is tolerable.
                if ((errors & ~tolerable) != 0
                    || chain?.ChainStatus.Any(s => s.Status != System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.UntrustedRoot) == true)
                {
                    // Also reached when any chain element has a status other than UntrustedRoot. A
                    // null chain skips that test. Rejections are logged every time; only
                    // acceptance is logged once.
                    _log.Warn($"OPERATION=TLS MODE=auto RESULT=Rejected ERRORS={errors}");
                    return false;
                }

                if (!warned)
                {
                    warned = true;
                    _log.Warn($"OPERATION=TLS MODE=auto RESULT=SelfSignedAccepted ERRORS={errors} " +
                              "ADVERTENCIA: el servidor usa certificado autofirmado; " +
                              "instale un certificado válido y use tls_mode=strict en producción.");
                }
                return true;
            };
        }
        // strict: sin callback → validación por defecto de .NET.

        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        // The agent version in the User-Agent lets the server tell agent builds apart in its own
        // logs.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"CyvevikAgent/{AgentVersion.Current}");
    }

    /// <summary>
    /// Trailing slashes are removed so "api/" + "/agents/heartbeat" gives "api/agents/heartbeat",
    /// not a double slash.
    /// </summary>
    private string Url(string path) => _config.ApiBaseUrl.TrimEnd('/') + path;

    // ── Identidad: snapshot del device_id ───────────────────────
    //
    // Cada payload va identificado por el hostname de la máquina, NO por
    // un agent_id aleatorio generado al primer arranque. Si el server
    // re-asigna device_uuid (cleanup de tabla, repurposing del PC, etc.)
    // el agente sigue llegando con el mismo agent_id y el server lo
    // matchea por ese campo.
    private Dictionary<string, object?> IdentityPayload(string? windowsUsername = null) => new()
    {
        // agent_id = hostname: estable entre re-installs y sobrevive re-asignaciones
        // de device_uuid. El server hace match por este campo cuando device_uuid ya no existe.
        ["agent_id"]         = _device.Hostname,
        ["device_uuid"]      = _device.DeviceUuid,
        ["hostname"]         = _device.Hostname,
        // windows_username = usuario activo de la sesión interactiva (scanner/netstatus
        // pueden override con el username real). local_username es el mismo campo —
        // algunos flujos del server miran uno, otros el otro. Mandamos el mismo
        // valor en ambos para que el server nunca caiga en filtradores viejos.
        ["windows_username"] = windowsUsername ?? Environment.UserName,
        ["local_username"]   = windowsUsername ?? Environment.UserName,
        ["agent_version"]    = AgentVersion.Current,
        ["device_id"]        = _device.DeviceId ?? 0,
    };

    // ── AutoRegister ─────────────────────────────────────────────

    public async Task<AutoRegisterResult?> AutoRegisterAsync(CancellationToken ct = default)
    {
        var payload = IdentityPayload();
        payload["os_info"]    = GetOsInfo();
        payload["ip_address"] = GetLocalIp();

        try
        {
            var resp = await _http.PostAsJsonAsync(Url("/agents/auto-register"), payload, JsonOpts, ct);
            if (resp.IsSuccessStatusCode)
            {
                var result = await resp.Content.ReadFromJsonAsync<AutoRegisterResult>(JsonOpts, ct);
                if (result != null)
                {
                    // Ids are persisted before returning, so later heartbeats and SubmitHwMetrics
                    // use them. A JSON null body returns null without touching the saved device.
                    _device.DeviceId = result.Id;
                    _device.UserId   = result.UserId;
                    _device.Save();
                    _log.Info($"OPERATION=AutoRegister DEVICE_ID={result.Id} STATUS={result.Status}");
                }
                return result;
            }
            // Non-success status returns null with a warning only; there is no retry here.
            _log.Warn($"OPERATION=AutoRegister HTTP={resp.StatusCode}");
        }
        catch (Exception ex)
        {
            _log.Error("OPERATION=AutoRegister", ex);
        }
        return null;
    }

    // ── Heartbeat ────────────────────────────────────────────────

    public async Task<HeartbeatResult?> HeartbeatAsync(
        Dictionary<string, string>? services = null,
        CancellationToken ct = default)
    {
        // El agente NO manda status; el server lo deriva del freshness de
        // last_seen_utc vs intervalo esperado.
        var payload = IdentityPayload();
        // Sending the interval lets the server judge last_seen freshness against what this agent
        // promised.
        payload["ip_address"]                  = GetLocalIp();
        payload["heartbeat_interval_seconds"]  = _config.HeartbeatIntervalSeconds;
        // With no services given, the probe runs without AgentState, so every watcher reports
        // "no_session".
        payload["services"]                    = services ?? ServiceStatusProbe.BuildHeartbeatServices();

        try
        {
            var resp = await _http.PostAsJsonAsync(Url("/agents/heartbeat"), payload, JsonOpts, ct);
            if (resp.IsSuccessStatusCode)
            {
                var result = await resp.Content.ReadFromJsonAsync<HeartbeatResult>(JsonOpts, ct);
                if (result != null)
                {
                    // device_id/user_id pueden ser null si el server aun no tiene el device
                    // registrado (auto-create pendiente). En ese caso no los pisamos con 0,
                    // para no vaciar el device guardado. El siguiente heartbeat
                    // (despues de que el server complete el auto-create) trae los IDs reales.
                    if (result.DeviceId is > 0)
                    {
                        _device.DeviceId = result.DeviceId;
                        _device.Save();
                    }
                    if (result.UserId is > 0)
                    {
                        _device.UserId = result.UserId;
                        _device.Save();
                    }
                    _log.Debug($"OPERATION=Heartbeat STATUS={result.Status} ACTION={result.Action}");
                }
                return result;
            }
            // 404 means the server no longer knows the device, so it re-registers at once. This
            // heartbeat still returns null.
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                _log.Warn("OPERATION=Heartbeat RESULT=DeviceNotFound, re-registering");
                await AutoRegisterAsync(ct);
            }
            else
            {
                _log.Warn($"OPERATION=Heartbeat HTTP={resp.StatusCode}");
            }
        }
        catch (Exception ex)
        {
            _log.Error("OPERATION=Heartbeat", ex);
        }
        return null;
    }

    // ── SubmitEvents ─────────────────────────────────────────────

    public async Task<SubmitEventsResult?> SubmitEventsAsync(
        List<Dictionary<string, object?>> events,
        CancellationToken ct = default)
    {
        // An empty batch is answered locally with a synthetic ok result and no request.
        if (events.Count == 0) return new SubmitEventsResult { Status = "ok", EventsStored = 0 };

        var payload = IdentityPayload();
        payload["ip_address"]  = GetLocalIp();
        payload["events"]      = events;

        try
        {
            var resp = await _http.PostAsJsonAsync(Url("/agents/submit-events"), payload, JsonOpts, ct);
            if (resp.IsSuccessStatusCode)
            {
                var result = await resp.Content.ReadFromJsonAsync<SubmitEventsResult>(JsonOpts, ct);
                // The counts are only logged; a STORED lower than SENT is not treated as failure.
                _log.Info($"OPERATION=SubmitEvents SENT={events.Count} STORED={result?.EventsStored}");
                return result;
            }
            _log.Warn($"OPERATION=SubmitEvents HTTP={resp.StatusCode}");
        }
        catch (Exception ex)
        {
            _log.Error("OPERATION=SubmitEvents", ex);
        }
        // Null on any failure. The list is not modified here, so the same batch can be resent.
        return null;
    }

    // ── SubmitHwMetrics ──────────────────────────────────────────

    public async Task<SubmitHwMetricsResult?> SubmitHwMetricsAsync(
        List<Dictionary<string, object?>> metrics,
        CancellationToken ct = default)
    {
        if (metrics.Count == 0) return new SubmitHwMetricsResult { Status = "ok", MetricsStored = 0 };

        // Metrics are addressed by device id in the path, so a null or 0 id cannot send. It
        // returns null without trying to register.
        var deviceId = _device.DeviceId ?? 0;
        if (deviceId <= 0)
        {
            _log.Warn("OPERATION=SubmitHwMetrics RESULT=NoDeviceId");
            return null;
        }

        var payload = new Dictionary<string, object?>
        {
            ["metrics"] = metrics,
        };

        try
        {
            var resp = await _http.PostAsJsonAsync(Url($"/agents/{deviceId}/submit-hw-metrics"), payload, JsonOpts, ct);
            if (resp.IsSuccessStatusCode)
            {
                var result = await resp.Content.ReadFromJsonAsync<SubmitHwMetricsResult>(JsonOpts, ct);
                _log.Info($"OPERATION=SubmitHwMetrics SENT={metrics.Count} STORED={result?.MetricsStored}");
                return result;
            }
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                _log.Warn("OPERATION=SubmitHwMetrics RESULT=DeviceNotFound, re-registering");
                // Registration updates DeviceId for the next attempt; the metrics of this call are
                // not resent.
                await AutoRegisterAsync(ct);
            }
            else
            {
                _log.Warn($"OPERATION=SubmitHwMetrics HTTP={resp.StatusCode}");
            }
        }
        catch (Exception ex)
        {
            _log.Error("OPERATION=SubmitHwMetrics", ex);
        }
        return null;
    }

    // ── Health ping ──────────────────────────────────────────────

    public async Task<bool> PingAsync(CancellationToken ct = default)
    {
        try
        {
            // Health is checked at the root of ServerUrl, not under ApiBaseUrl.
            var health = _config.ServerUrl.TrimEnd('/') + "/health";
            var resp = await _http.GetAsync(health, ct);
            // Any 2xx counts as healthy. Network errors and the 30 s timeout give false through
            // the catch.
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // ── Helpers ──────────────────────────────────────────────────

    private static string GetOsInfo()
        => $"{Environment.OSVersion.VersionString} ({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})";

    private static string GetLocalIp()
    {
        try
        {
            // Pass 1: prefiere NICs físicas con default gateway y descarta
            // virtuales (Hyper-V, vEthernet, VMware, VirtualBox, TAP, WSL).
            // vEthernet (Default Switch) expone IPs privadas tipo 172.x que
            // contaminan la identidad cuando el server es externo.
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;

                var descriptionLower = ni.Description.ToLowerInvariant();
                // Matching is by substring, so any adapter whose description contains "virtual" is
                // skipped, even a physical one.
                if (descriptionLower.Contains("virtual") || descriptionLower.Contains("hyper-v") ||
                    descriptionLower.Contains("vmware") || descriptionLower.Contains("vbox") || descriptionLower.Contains("tap-") ||
                    descriptionLower.Contains("wsl") || descriptionLower.Contains("docker")) continue;
                var nameLower = ni.Name.ToLowerInvariant();
                if (nameLower.Contains("vethernet") || nameLower.Contains("wsl")) continue;

                var props = ni.GetIPProperties();
                bool hasGateway = false;
                foreach (var gw in props.GatewayAddresses)
                {
                    if (gw.Address.AddressFamily ==
                        System.Net.Sockets.AddressFamily.InterNetwork &&
                        !gw.Address.Equals(System.Net.IPAddress.Any))
                    { hasGateway = true; break; }
                }
                // Needs an IPv4 gateway other than 0.0.0.0. The first qualifying NIC in
                // enumeration order wins.
                if (!hasGateway) continue;

                foreach (var addr in props.UnicastAddresses)
                {
                    // Only IPv4 is returned; IPv6 addresses on the NIC are ignored.
                    if (addr.Address.AddressFamily ==
                        System.Net.Sockets.AddressFamily.InterNetwork &&
                        !System.Net.IPAddress.IsLoopback(addr.Address))
                        return addr.Address.ToString();
                }
            }
        }
        catch { /* fall-through */ }

        // Pass 2: udp-socket trick. Pide al OS qué IP usaría para llegar a
        // 8.8.8.8 (la ruta por defecto). No genera tráfico.
        try
        {
            using var s = new System.Net.Sockets.Socket(
                System.Net.Sockets.AddressFamily.InterNetwork,
                System.Net.Sockets.SocketType.Dgram, 0);
            s.Connect("8.8.8.8", 80);
            // After Connect, LocalEndPoint holds the source address the routing table picked for
            // that destination.
            return ((System.Net.IPEndPoint)s.LocalEndPoint!).Address.ToString();
        }
        catch { return "127.0.0.1"; }
    }

    /// <summary>
    /// HttpClient owns the handler it was built with, so this disposes the handler as well.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
