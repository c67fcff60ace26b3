using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Cyvevik.Agent.Shared;

/// <summary>
/// Agent Core's named pipe — identity + state owner.
///
/// Wire format: one JSON message per connection, written in message mode.
/// Total payload is bounded by the 64 KB pipe buffer, which is plenty for
/// `device_uuid + watcher_type + state`.
/// </summary>
public static class PipeTransport
{
    public const string PipeName = "CYVEVIK-Agent-Core";
    /// <summary>
    /// Serves as the in/out pipe buffer size and the read buffer, so SendAsync refuses anything
    /// larger before connecting.
    /// </summary>
    private const int MaxMessageBytes = 64 * 1024;

    /// <summary>
    /// Crea un NamedPipeServerStream con ACL explicito: SYSTEM y Administrators
    /// tienen acceso total (FullControl), Authenticated Users solo WriteData y
    /// atributos. Sin esto, los clientes de otra sesion pueden recibir
    /// ACCESS_DENIED por default-DACL.
    /// </summary>
    public static NamedPipeServerStream CreateServer()
    {
        var sec = new System.IO.Pipes.PipeSecurity();
        sec.AddAccessRule(new System.IO.Pipes.PipeAccessRule(
            new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
            System.IO.Pipes.PipeAccessRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow));
        sec.AddAccessRule(new System.IO.Pipes.PipeAccessRule(
            new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
            System.IO.Pipes.PipeAccessRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow));
        // Authenticated users get no ReadData, so non-admin clients can only write. SendAsync
        // opens with WriteData to match.
        sec.AddAccessRule(new System.IO.Pipes.PipeAccessRule(
            new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null),
            System.IO.Pipes.PipeAccessRights.WriteData
                | System.IO.Pipes.PipeAccessRights.WriteExtendedAttributes
                | System.IO.Pipes.PipeAccessRights.ReadAttributes
                | System.IO.Pipes.PipeAccessRights.WriteAttributes,
            System.Security.AccessControl.AccessControlType.Allow));

        // Allows as many concurrent instances as the system permits, so a new server instance can
        // listen while another handles a client.
        return NamedPipeServerStreamAcl.Create(
            PipeName,
            System.IO.Pipes.PipeDirection.InOut,
            System.IO.Pipes.NamedPipeServerStream.MaxAllowedServerInstances,
            System.IO.Pipes.PipeTransmissionMode.Message,
            System.IO.Pipes.PipeOptions.Asynchronous,
            MaxMessageBytes,
            MaxMessageBytes,
            sec);
    }

    /// <summary>
    /// Client: connect to pipe, write the message, wait for the pipe to drain, close.
    /// Returns true when the message was written, false on any error.
    /// </summary>
    public static async Task<bool> SendAsync(
        string jsonMessage,
        int timeoutMs = 5000,
        CancellationToken ct = default)
    {
        var bytes = Encoding.UTF8.GetBytes(jsonMessage);
        // The limit is in UTF-8 bytes, not characters. Example: 40,000 two-byte characters are
        // 80,000 bytes and are refused.
        if (bytes.Length > MaxMessageBytes) return false;

        try
        {
            // WriteData alone matches the rights granted to authenticated users. Asking for read
            // access would fail for them.
            using var client = new NamedPipeClientStream(
                ".", PipeName, PipeAccessRights.WriteData, PipeOptions.Asynchronous,
                System.Security.Principal.TokenImpersonationLevel.None, HandleInheritability.None);
            await client.ConnectAsync(timeoutMs, ct);

            await client.WriteAsync(bytes, ct);
            // Waits until the server has read the bytes. True means the message reached the
            // server, not that it was handled.
            client.WaitForPipeDrain();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Server-side: read one message, validate JSON shape, return the parsed
    /// document. Returns null on disconnect or malformed payload.
    ///
    /// Caller MUST dispose the returned JsonDocument when done with the data
    /// inside it. JsonDocument is the owner of the underlying byte buffer
    /// that the JsonElement instances point into — Disposing it earlier
    /// would leave those elements referencing freed memory. Callers should
    /// dispatch (extract fields into managed values) before the using block
    /// closes.
    /// </summary>
    public static async Task<JsonDocument?> ReadMessageAsync(
        NamedPipeServerStream server,
        CancellationToken ct = default)
    {
        var buf = new byte[MaxMessageBytes];
        // In message mode one read returns one whole message up to 64 KB. n == 0 means the client
        // closed without writing.
        int n = await server.ReadAsync(buf, ct);

        if (n == 0) return null;

        try
        {
            var doc = JsonDocument.Parse(buf.AsMemory(0, n));

            var root = doc.RootElement;
            // Only the presence of the three keys is checked; their types and values are not.
            if (!root.TryGetProperty("device_uuid", out _)
                || !root.TryGetProperty("watcher_type", out _)
                || !root.TryGetProperty("timestamp_utc", out _))
            {
                // Disposed here because a rejected document never reaches the caller.
                doc.Dispose();
                return null;
            }

            return doc;
        }
        catch { return null; }
    }
}
