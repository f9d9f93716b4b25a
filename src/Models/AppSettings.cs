namespace JalnoRia.Windows.Models;

/// <summary>
/// Everything the app keeps between runs. ProfileStore writes it as one JSON file, so a property
/// added here is saved and restored without further code.
/// </summary>
public sealed class AppSettings
{
    public List<ProfileEntry> Profiles { get; set; } = [];
    public string? LastSelectedProfileId { get; set; }
    public string? LastSelectedUrl { get; set; }

    /// <summary>
    /// The published configuration version the managed profiles were last reconciled against; 0
    /// before the first reconcile, so any published version counts as new.
    /// </summary>
    public long ControlPlaneConfigurationVersion { get; set; }

    /// <summary>
    /// Sessions whose start or disconnect the control plane has not yet accepted. They survive a
    /// restart so telemetry is resent rather than lost.
    /// </summary>
    public List<ConnectionSessionTelemetry> ConnectionSessions { get; set; } = [];

    /// <summary>
    /// Null until the user picks one; Localization then falls back to English and the theme to the
    /// system setting.
    /// </summary>
    public string? Language { get; set; }
    public string? ThemePreference { get; set; }
}

/// <summary>
/// One VPN connection of a managed profile as reported to the control plane. The byte counts stay
/// null while the session is open; the disconnect is sent only once they are set.
/// </summary>
public sealed class ConnectionSessionTelemetry
{
    public Guid Id { get; set; }
    public Guid ProfileId { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public long? DownloadedBytes { get; set; }
    public long? UploadedBytes { get; set; }
    public bool StartReported { get; set; }
}
