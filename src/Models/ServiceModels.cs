/*
 * JSON shapes for a service: a start request carrying a whole config as one JSON string, and a
 * status snapshot with running state, elapsed time, traffic and resource counters, version, recent
 * logs and details of the last disconnect. Each property has an explicit camelCase name, so the
 * wire names stay the same whatever naming policy the serializer uses.
 */
using System.Text.Json.Serialization;

namespace JalnoRia.Windows.Models;

public sealed class ServiceStartRequest
{
    /// <summary>
    /// The config travels as one escaped string, not as a nested JSON object.
    /// </summary>
    [JsonPropertyName("configJson")]
    public string ConfigJson { get; set; } = "";
}

public sealed class ServiceStatus
{
    [JsonPropertyName("running")]
    public bool Running { get; set; }

    [JsonPropertyName("elapsedSeconds")]
    public long ElapsedSeconds { get; set; }

    [JsonPropertyName("uploadedBytes")]
    public long UploadedBytes { get; set; }

    [JsonPropertyName("downloadedBytes")]
    public long DownloadedBytes { get; set; }

    [JsonPropertyName("cpuPercent")]
    public double CpuPercent { get; set; }

    [JsonPropertyName("memoryBytes")]
    public long MemoryBytes { get; set; }

    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("recentLogs")]
    public string RecentLogs { get; set; } = "";

    /// <summary>
    /// These nullable fields stay null when the JSON omits them or sends null.
    /// </summary>
    [JsonPropertyName("lastDisconnectReason")]
    public string? LastDisconnectReason { get; set; }

    [JsonPropertyName("lastDisconnectUnexpected")]
    public bool LastDisconnectUnexpected { get; set; }

    [JsonPropertyName("lastDisconnectedAt")]
    public DateTimeOffset? LastDisconnectedAt { get; set; }

    [JsonPropertyName("lastExitCode")]
    public int? LastExitCode { get; set; }

    [JsonPropertyName("lastError")]
    public string? LastError { get; set; }
}
