/*
 * Loads and saves application settings as indented JSON in the data directory, and merges a
 * bundled profile list into them on load. LoadAsync creates the directory, reads any existing
 * file, imports bundled profiles and saves only when the import added something. Saves are
 * serialized by a static gate shared by every ProfileStore instance.
 */
using System.Text.Json;
using JalnoRia.Windows.Models;

namespace JalnoRia.Windows.Services;

public sealed class ProfileStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public async Task<AppSettings> LoadAsync()
    {
        Directory.CreateDirectory(AppPaths.DataDirectory);

        // A missing file or a file holding JSON null gives fresh settings; malformed JSON throws
        // from ReadAsync and is not caught here.
        var settings = File.Exists(AppPaths.ProfilesPath)
            ? await ReadAsync(AppPaths.ProfilesPath) ?? new AppSettings()
            : new AppSettings();

        if (await ImportBundledProfilesAsync(settings))
        {
            await SaveAsync(settings);
        }

        return settings;
    }

    /// <summary>
    /// Callers save without waiting for each other, so saves take turns: two at once would collide
    /// on the open file and one change would be lost.
    /// </summary>
    private static readonly SemaphoreSlim SaveGate = new(1, 1);

    public async Task SaveAsync(AppSettings settings)
    {
        await SaveGate.WaitAsync();
        try
        {
            Directory.CreateDirectory(AppPaths.DataDirectory);
            // File.Create replaces any existing content of the file.
            await using var stream = File.Create(AppPaths.ProfilesPath);
            await JsonSerializer.SerializeAsync(stream, settings, JsonOptions);
        }
        finally
        {
            // Releasing in finally keeps a failed write from blocking every later save.
            SaveGate.Release();
        }
    }

    private static async Task<AppSettings?> ReadAsync(string path)
    {
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<AppSettings>(stream, JsonOptions);
    }

    private static async Task<bool> ImportBundledProfilesAsync(AppSettings settings)
    {
        if (!File.Exists(AppPaths.BundledProfilesPath))
        {
            return false;
        }

        List<ProfileEntry>? bundled;
        try
        {
            await using var stream = File.OpenRead(AppPaths.BundledProfilesPath);
            bundled = await JsonSerializer.DeserializeAsync<List<ProfileEntry>>(stream, JsonOptions);
        }
        catch (JsonException)
        {
            // A malformed bundled file is skipped so loading still succeeds; file access errors
            // still propagate.
            return false;
        }

        if (bundled is null || bundled.Count == 0)
        {
            return false;
        }

        var wasEmpty = settings.Profiles.Count == 0;
        var changed = false;
        foreach (var profile in bundled)
        {
            // Only absolute https URLs not already present are imported, compared
            // case-insensitively. Imported profiles join settings.Profiles at once, so a repeat
            // later in the bundle is skipped too.
            if (string.IsNullOrWhiteSpace(profile.Url) ||
                !Uri.TryCreate(profile.Url, UriKind.Absolute, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttps ||
                settings.Profiles.Any(existing => string.Equals(existing.Url, profile.Url, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // A blank Id gets a new Guid in 32-digit form and a blank Name falls back to the URL
            // host. Cached config is cleared so a bundled entry never brings its own cache.
            profile.Id = string.IsNullOrWhiteSpace(profile.Id) ? Guid.NewGuid().ToString("N") : profile.Id;
            profile.Name = string.IsNullOrWhiteSpace(profile.Name) ? uri.Host : profile.Name;
            profile.CachedConfigJson = null;
            profile.CachedConfigValidatedAt = null;
            settings.Profiles.Add(profile);
            changed = true;
        }

        // Selection is set only when the list was empty before import and nothing was selected, so
        // index 0 is the first imported profile.
        if (changed && wasEmpty && string.IsNullOrWhiteSpace(settings.LastSelectedProfileId))
        {
            var first = settings.Profiles[0];
            settings.LastSelectedProfileId = first.Id;
            settings.LastSelectedUrl = first.Url;
        }

        return changed;
    }
}
