/*
 * Compares and merges the locally stored managed profiles with the list published by a remote
 * source. MatchesPublishedManifest only reads, and reports whether settings already agree with a
 * published manifest. Reconcile edits settings in place: it drops, updates and adds managed
 * profiles, stores the new configuration version, repairs the last selection and returns the
 * counts. Unmanaged profiles are left alone by both.
 */
using JalnoRia.Windows.Models;

namespace JalnoRia.Windows.Services;

public static class ProfileReconciler
{
    /// <summary>
    /// Counts are equal, server ids are distinct and each id finds a managed profile, so the two
    /// sets match one to one; URLs are not compared here.
    /// </summary>
    public static bool MatchesPublishedManifest(
        AppSettings settings,
        IReadOnlyCollection<ControlPlaneProfileManifest> serverProfiles,
        long configurationVersion)
    {
        if (settings.ControlPlaneConfigurationVersion != configurationVersion)
        {
            return false;
        }

        var managedProfiles = settings.Profiles.Where(item => item.IsManaged).ToList();
        if (managedProfiles.Count != serverProfiles.Count)
        {
            return false;
        }

        var managedById = new Dictionary<Guid, ProfileEntry>();
        foreach (var profile in managedProfiles)
        {
            // A managed profile whose id does not parse as a Guid, or repeats another's, fails the
            // whole check.
            if (!Guid.TryParse(profile.ManagedProfileId, out var profileId) ||
                !managedById.TryAdd(profileId, profile))
            {
                return false;
            }
        }

        var seen = new HashSet<Guid>();
        foreach (var serverProfile in serverProfiles)
        {
            if (!seen.Add(serverProfile.ProfileId) ||
                !managedById.TryGetValue(serverProfile.ProfileId, out var managed) ||
                !string.Equals(managed.Name, serverProfile.Name, StringComparison.Ordinal) ||
                managed.ManagedRevision != serverProfile.Revision)
            {
                return false;
            }
        }

        return true;
    }

    public static ProfileReconciliationResult Reconcile(
        AppSettings settings,
        IReadOnlyCollection<ControlPlaneProfile> serverProfiles,
        long configurationVersion)
    {
        // ToDictionary throws if the server list repeats an id. Keys use the hyphenated "D" form
        // and compare case-insensitively, so a stored id in upper case still matches.
        var serverById = serverProfiles.ToDictionary(
            item => item.ProfileId.ToString("D"),
            StringComparer.OrdinalIgnoreCase);
        // The list is copied so that removing entries from settings.Profiles inside the loop does
        // not break the enumeration.
        var managedProfiles = settings.Profiles.Where(item => item.IsManaged).ToList();
        var added = 0;
        var updated = 0;
        var removed = 0;

        foreach (var managed in managedProfiles)
        {
            if (managed.ManagedProfileId is null || !serverById.TryGetValue(managed.ManagedProfileId, out var server))
            {
                settings.Profiles.Remove(managed);
                removed++;
                continue;
            }

            // Any change to name, URL or revision clears the cached config, so a config fetched
            // for the old source or revision is not reused.
            if (!string.Equals(managed.Name, server.Name, StringComparison.Ordinal) ||
                !string.Equals(managed.Url, server.SourceUrl, StringComparison.Ordinal) ||
                managed.ManagedRevision != server.Revision)
            {
                managed.Name = server.Name;
                managed.Url = server.SourceUrl;
                managed.ManagedRevision = server.Revision;
                managed.CachedConfigJson = null;
                managed.CachedConfigValidatedAt = null;
                updated++;
            }

            // Matched ids leave the dictionary so only server profiles with no local counterpart
            // remain for the add loop. A second local profile with the same id then finds nothing
            // and is removed.
            serverById.Remove(managed.ManagedProfileId);
        }

        // New profiles are added in case-insensitive name order, with an Id of "corp-" plus the
        // Guid as 32 hex digits without hyphens.
        foreach (var server in serverById.Values.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
        {
            settings.Profiles.Add(new ProfileEntry
            {
                Id = $"corp-{server.ProfileId:N}",
                Name = server.Name,
                Url = server.SourceUrl,
                IsManaged = true,
                ManagedProfileId = server.ProfileId.ToString("D"),
                ManagedRevision = server.Revision
            });
            added++;
        }

        settings.ControlPlaneConfigurationVersion = configurationVersion;
        // If the selected profile was removed, selection falls back to the first remaining
        // profile, or to null when the list is empty.
        if (settings.LastSelectedProfileId is not null &&
            settings.Profiles.All(item => item.Id != settings.LastSelectedProfileId))
        {
            var fallback = settings.Profiles.FirstOrDefault();
            settings.LastSelectedProfileId = fallback?.Id;
            settings.LastSelectedUrl = fallback?.Url;
        }

        // Storing a new configuration version alone does not count as a change.
        var changed = added + updated + removed > 0;
        return new ProfileReconciliationResult(added, updated, removed, changed);
    }
}
