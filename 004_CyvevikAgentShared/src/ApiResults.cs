using System.Text.Json.Serialization;

namespace Cyvevik.Agent.Shared;

// Server answers, read by CyvevikApiClient with its snake_case options.

public sealed class AutoRegisterResult
{
    /// <summary>
    /// The explicit names take precedence over the client's naming policy, so renaming a property
    /// does not change the field it reads.
    /// </summary>
    [JsonPropertyName("id")]
    public long Id { get; set; }

    /// <summary>
    /// Nullable, so an answer without user_id gives null rather than 0.
    /// </summary>
    [JsonPropertyName("user_id")]
    public long? UserId { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }
}

public sealed class HeartbeatResult
{
    [JsonPropertyName("device_id")]
    public long? DeviceId { get; set; }

    [JsonPropertyName("user_id")]
    public long? UserId { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("action")]
    public string? Action { get; set; }
}

public sealed class SubmitEventsResult
{
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>
    /// A missing field reads as 0.
    /// </summary>
    [JsonPropertyName("events_stored")]
    public int EventsStored { get; set; }
}

public sealed class SubmitHwMetricsResult
{
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("metrics_stored")]
    public int MetricsStored { get; set; }
}
