/*
 * A locally stored profile with its config URL, optional managed identity and revision, and an
 * optional cached config with its validation time.
 */
using System.Text.Json.Serialization;

namespace JalnoRia.Windows.Models;

public sealed class ProfileEntry
{
    /// <summary>
    /// A new entry gets a random id of 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public bool IsManaged { get; set; }
    public string? ManagedProfileId { get; set; }
    public long? ManagedRevision { get; set; }
    public string? CachedConfigJson { get; set; }
    public DateTimeOffset? CachedConfigValidatedAt { get; set; }

    /// <summary>
    /// Falls back to the URL when the name is blank or whitespace.
    /// </summary>
    public override string ToString() =>
        string.IsNullOrWhiteSpace(Name) ? Url : Name;
}
