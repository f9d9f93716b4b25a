/*
 * Handles the main window's side of profiles, connection sessions and service status. It downloads
 * a selected profile's config, normalizes and validates it, and caches it on the profile. It keeps
 * a local list of connection-session telemetry records that a throttled, single-entry flush
 * reports to the control plane. It also turns the background service's status into the connection
 * button, the install button and the stats text. All of these methods change the shared
 * `_settings` object and persist it through `_profileStore.SaveAsync`. Network and delay calls use
 * `_shutdown.Token`, and no retry or flush starts once shutdown is requested.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using JalnoRia.Windows.Models;
using JalnoRia.Windows.Services;

namespace JalnoRia.Windows;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns the validated config JSON for the selected profile, or null after logging why. A
    /// null result can mean no selection, a failed download or a rejected config. It can also mean
    /// an exception from normalizing, validating or saving settings.
    /// </summary>
    private async Task<string?> DownloadAndValidateSelectedProfileAsync()
    {
        var selected = ProfilesList.SelectedItem as ProfileEntry;
        if (selected is null)
        {
            AppendLog("Select a profile first.", isError: false);
            return null;
        }

        try
        {
            // A null here means the retry helper has already logged the failure, so the method
            // returns without adding another message.
            var configJson = await DownloadProfileWithRetryAsync(selected.Url);
            if (configJson is null)
            {
                return null;
            }
            // Validation runs on the normalized text, so the cached JSON is exactly what passed
            // validation. Anything handed to the normalizer's callback is dropped.
            configJson = _normalizer.Normalize(configJson, _ => { });

            var validation = _validator.Validate(configJson);
            if (!validation.IsValid)
            {
                AppendErrorLog("ERROR: Profile rejected.");
                foreach (var error in validation.Errors)
                {
                    AppendErrorLog("- " + error);
                }
                AppendLog("Please contact your administrator.", isError: false);
                return null;
            }

            // Selection and cache fields change only after validation succeeds, and all four are
            // set before the single save.
            _settings.LastSelectedProfileId = selected.Id;
            _settings.LastSelectedUrl = selected.Url;
            selected.CachedConfigJson = configJson;
            selected.CachedConfigValidatedAt = DateTimeOffset.UtcNow;
            await _profileStore.SaveAsync(_settings);

            AppendProfileSummary(selected.Name, configJson);
            AppendLog("Profile validated and ready.", isError: false);
            return configJson;
        }
        catch (Exception exception)
        {
            // The failure is reported as one attempt, because download retries log their own count
            // inside the retry helper.
            AppendValidationFailure(exception);
            return null;
        }
    }

    /// <summary>
    /// Tries the download up to three times, waiting `attempt` seconds after each transient
    /// failure. Example: a 503, a 1 s wait, a timeout, a 2 s wait, then a third failure of any
    /// kind. On the third try the filter's `attempt &lt; maxAttempts` is false, so it logs "after 3
    /// attempts" and returns null.
    /// </summary>
    private async Task<string?> DownloadProfileWithRetryAsync(string url)
    {
        const int maxAttempts = 3;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                AppendLog($"Downloading profile (attempt {attempt}/{maxAttempts}): {url}", isError: false);
                return await _remoteConfigClient.DownloadAsync(url, _shutdown.Token);
            }
            catch (Exception exception) when (IsTransientValidationException(exception) && attempt < maxAttempts)
            {
                AppendErrorLog($"ERROR: Validation attempt {attempt}/{maxAttempts} failed: {exception.Message}. Retrying...");
                // The wait sits inside a catch block, so cancellation during shutdown throws out
                // of this method. The caller's catch then logs it.
                await Task.Delay(TimeSpan.FromSeconds(attempt), _shutdown.Token);
            }
            catch (Exception exception)
            {
                AppendValidationFailure(exception, attempts: attempt);
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Decides whether a failed download is worth another attempt. Nothing is retried once shutdown
    /// has been requested. An HttpRequestException counts only with no status code (a connection
    /// failure), 429, or any code of 500 or above. So 404 is not retried and 503 is.
    /// </summary>
    private bool IsTransientValidationException(Exception exception)
    {
        if (_shutdown.IsCancellationRequested)
        {
            return false;
        }

        return exception switch
        {
            TaskCanceledException => true,
            TimeoutException => true,
            IOException => true,
            HttpRequestException httpException => httpException.StatusCode is null
                || httpException.StatusCode == HttpStatusCode.TooManyRequests
                || (int)httpException.StatusCode >= 500,
            _ => false
        };
    }

    private void AppendValidationFailure(Exception exception, int attempts = 1)
    {
        // Chooses the singular or plural word: 1 gives "attempt", 3 gives "attempts".
        AppendErrorLog($"ERROR: Validation failed after {attempts} attempt{(attempts == 1 ? "" : "s")}: {exception.Message}");
        AppendLog("Please contact your administrator.", isError: false);
    }

    /// <summary>
    /// Persists the selection by id. An id that matches no profile sets both stored fields to null
    /// and refreshes the list with nothing selected.
    /// </summary>
    private async Task SaveAndRefreshProfilesAsync(string selectedProfileId)
    {
        var selected = _settings.Profiles.FirstOrDefault(profile => profile.Id == selectedProfileId);
        _settings.LastSelectedProfileId = selected?.Id;
        _settings.LastSelectedUrl = selected?.Url;
        await _profileStore.SaveAsync(_settings);

        RefreshProfilesList(selected?.Id);
    }

    /// <summary>
    /// Rebuilds the list control from a snapshot of `_settings.Profiles`, then reselects by id. A
    /// null or unknown id leaves no selection.
    /// </summary>
    private void RefreshProfilesList(string? selectedProfileId)
    {
        try
        {
            // The flag stays raised for the whole rebuild. The finally block clears it even if an
            // update step throws.
            _profileListUpdateInProgress = true;
            var profiles = _settings.Profiles.ToList();
            var selected = profiles.FirstOrDefault(profile => profile.Id == selectedProfileId);
            // Clearing the selection and source before assigning the new snapshot makes the
            // control bind to a fresh list, rather than compare it with the old one.
            ProfilesList.SelectedItem = null;
            ProfilesList.ItemsSource = null;
            ProfilesList.ItemsSource = profiles;
            ProfilesList.SelectedItem = selected;
            UpdateSelectedProfile();
            UpdateCorporateProfileControls();
        }
        finally
        {
            _profileListUpdateInProgress = false;
        }
    }

    /// <summary>
    /// Restores session tracking when the service already reports running, which includes a null
    /// status. An open local session is mapped back to the profile whose ManagedProfileId parses to
    /// the same Guid. Otherwise a new session is opened for the selected managed profile.
    /// </summary>
    private async Task RecoverActiveConnectionSessionAsync()
    {
        var status = await TryGetServiceStatusAsync();
        if (status?.Running != true)
        {
            return;
        }

        var activeSession = _settings.ConnectionSessions.LastOrDefault(item => item.EndedAt is null);
        if (activeSession is not null)
        {
            _connectedProfileId = _settings.Profiles
                .FirstOrDefault(item => Guid.TryParse(item.ManagedProfileId, out var managedId)
                    && managedId == activeSession.ProfileId)?.Id;
            return;
        }

        var selected = ProfilesList.SelectedItem as ProfileEntry;
        if (selected is null || !Guid.TryParse(selected.ManagedProfileId, out _))
        {
            return;
        }

        _connectedProfileId = selected.Id;
        // Backdates the start by the service's uptime: 90 elapsed seconds gives a start 90 s
        // before now. Negative values are clamped to 0.
        var elapsed = Math.Max(0, status.ElapsedSeconds);
        var startedAt = DateTimeOffset.UtcNow.Subtract(TimeSpan.FromSeconds(elapsed));
        await BeginConnectionSessionAsync(selected, startedAt);
    }

    /// <summary>
    /// Opens a telemetry session only for profiles whose ManagedProfileId is a Guid. Any session
    /// still open is ended at the new start time.
    /// </summary>
    private async Task BeginConnectionSessionAsync(ProfileEntry profile, DateTimeOffset startedAt)
    {
        if (!Guid.TryParse(profile.ManagedProfileId, out var managedId))
        {
            return;
        }

        foreach (var session in _settings.ConnectionSessions.Where(item => item.EndedAt is null))
        {
            session.EndedAt = startedAt;
            // The flush skips sessions with null byte counts. Setting missing counts to 0 lets
            // these superseded sessions still be reported as disconnected.
            session.DownloadedBytes ??= 0;
            session.UploadedBytes ??= 0;
        }

        var telemetry = new ConnectionSessionTelemetry
        {
            Id = Guid.CreateVersion7(),
            ProfileId = managedId,
            StartedAt = startedAt
        };
        _settings.ConnectionSessions.Add(telemetry);
        try
        {
            // Disk and permission failures are ignored. The session stays in memory and is still
            // flushed.
            await _profileStore.SaveAsync(_settings);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        // Forced, so the 15 s throttle does not delay reporting the new session; not awaited.
        _ = FlushConnectionTelemetryAsync(force: true);
    }

    /// <summary>
    /// Closes the most recent open session with the service's final byte counts, clamped so
    /// negatives become 0, then forces a flush.
    /// </summary>
    private async Task CompleteActiveConnectionSessionAsync(ServiceStatus finalStatus)
    {
        var telemetry = _settings.ConnectionSessions.LastOrDefault(item => item.EndedAt is null);
        if (telemetry is null)
        {
            return;
        }

        var endedAt = DateTimeOffset.UtcNow;
        telemetry.EndedAt = endedAt;
        telemetry.DownloadedBytes = Math.Max(0, finalStatus.DownloadedBytes);
        telemetry.UploadedBytes = Math.Max(0, finalStatus.UploadedBytes);
        try
        {
            await _profileStore.SaveAsync(_settings);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        _ = FlushConnectionTelemetryAsync(force: true);
    }

    /// <summary>
    /// Sends pending session starts and finished sessions to the control plane. It returns without
    /// doing anything when there is no device identity, no session, or a shutdown under way.
    /// </summary>
    private async Task FlushConnectionTelemetryAsync(bool force = false)
    {
        if (!_hasDeviceIdentity || _settings.ConnectionSessions.Count == 0 || _shutdown.IsCancellationRequested)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // Unforced calls run at most once per 15 s, measured from the last flush that got past the
        // gate.
        if (!force && _lastConnectionTelemetryFlushAt is not null && now - _lastConnectionTelemetryFlushAt < TimeSpan.FromSeconds(15))
        {
            return;
        }
        // A zero timeout means a flush already running makes this call return at once instead of
        // queueing.
        if (!await _connectionTelemetryGate.WaitAsync(0))
        {
            return;
        }

        _lastConnectionTelemetryFlushAt = now;
        try
        {
            // Iterates a copy because reported sessions are removed from the live list inside the
            // loop.
            foreach (var session in _settings.ConnectionSessions.ToList())
            {
                if (!session.StartReported)
                {
                    await _controlPlaneClient.StartConnectionSessionAsync(session.Id, session.ProfileId, session.StartedAt, _shutdown.Token);
                    session.StartReported = true;
                    // Saving after each start keeps the StartReported flag if a later step fails,
                    // so the start is not sent again.
                    await _profileStore.SaveAsync(_settings);
                }

                // Open sessions, and those without final byte counts, stay local until a later
                // flush.
                if (session.EndedAt is null || session.DownloadedBytes is null || session.UploadedBytes is null)
                {
                    continue;
                }

                try
                {
                    await _controlPlaneClient.DisconnectConnectionSessionAsync(
                        session.Id,
                        session.EndedAt.Value,
                        session.DownloadedBytes.Value,
                        session.UploadedBytes.Value,
                        _shutdown.Token);
                }
                catch (ControlPlaneException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
                {
                    // A dropped start request can leave the local sequence ahead of the server.
                    // Re-open the session on the next flush, using the same client-generated id.
                    session.StartReported = false;
                    await _profileStore.SaveAsync(_settings);
                    throw;
                }
                // A session is removed only after its disconnect call succeeds.
                _settings.ConnectionSessions.Remove(session);
                await _profileStore.SaveAsync(_settings);
            }
        }
        catch (Exception)
        {
            // Telemetry is best-effort and must never affect the VPN session.
        }
        finally
        {
            _connectionTelemetryGate.Release();
        }
    }

    private void UpdateCorporateProfileControls()
    {
        // Add, edit and delete are hidden unconditionally. Requesting profiles is offered only
        // without a device identity or while the list is empty.
        AddProfileButton.IsVisible = false;
        EditProfileButton.IsVisible = false;
        DeleteProfileButton.IsVisible = false;
        RequestProfilesButton.IsVisible = !_hasDeviceIdentity || _settings.Profiles.Count == 0;
    }

    /// <summary>
    /// Picks which profile takes the deleted one's place by clamping its old index. Deleting C at
    /// index 2 from [A,B,C] leaves [A,B], clamp(2,0,1)=1, so B. Deleting A at index 0 gives B too.
    /// </summary>
    private string? GetNextProfileIdAfterDelete(string? deletedProfileId, int deletedProfileIndex)
    {
        var profiles = _settings.Profiles
            .Where(profile => !string.Equals(profile.Id, deletedProfileId, StringComparison.Ordinal))
            .ToList();
        if (profiles.Count == 0)
        {
            return null;
        }

        var nextIndex = Math.Clamp(deletedProfileIndex, 0, profiles.Count - 1);
        return profiles[nextIndex].Id;
    }

    /// <summary>
    /// Updates the label and the in-memory selection without saving it. Managed profiles cannot be
    /// edited or deleted.
    /// </summary>
    private void UpdateSelectedProfile()
    {
        if (ProfilesList.SelectedItem is ProfileEntry selected)
        {
            ActiveProfileText.Text = selected.Name;
            _settings.LastSelectedProfileId = selected.Id;
            _settings.LastSelectedUrl = selected.Url;
            EditProfileButton.IsEnabled = !selected.IsManaged;
            DeleteProfileButton.IsEnabled = !selected.IsManaged;
            return;
        }

        ActiveProfileText.Text = Text(TextKey.NoProfileSelected);
        EditProfileButton.IsEnabled = false;
        DeleteProfileButton.IsEnabled = false;
    }

    private void SetConnected(bool refreshNetworkIdentity = true)
    {
        // When called off the UI thread, it re-posts itself there with the same arguments and
        // returns.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => SetConnected(refreshNetworkIdentity));
            return;
        }

        SetConnectionButton(Text(TextKey.Disconnect), "#16A34A", "White", 22, FontWeight.SemiBold, true, true);
        SetConnectionStatus(connected: true);
        InstallServiceButton.IsVisible = false;
        SetConnectionValueBrush(ThemeBrush("ConnectedBrush", Brushes.Green));
        if (refreshNetworkIdentity)
        {
            _ = RefreshNetworkIdentityAsync();
        }

        _ = RefreshServiceStatusAsync();
    }

    private void SetDisconnected(bool refreshNetworkIdentity = true, bool resetStats = false)
    {
        // Same thread handoff as SetConnected. The stats text is cleared only on request.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => SetDisconnected(refreshNetworkIdentity, resetStats));
            return;
        }

        SetConnectionButton(Text(TextKey.Connect), "#E5E7EB", "#111827", 22, FontWeight.SemiBold, true, false);
        SetConnectionStatus(connected: false);
        SetConnectionValueBrush(ThemeBrush("PrimaryTextBrush", Brushes.Black));
        if (refreshNetworkIdentity)
        {
            _ = RefreshNetworkIdentityAsync();
        }
        if (resetStats)
        {
            ResetConnectionStats();
        }
    }

    /// <summary>
    /// Maps service state onto the UI in priority order: install in progress, unreachable service,
    /// outdated service, stopped, running. Each case sets the connection button and install button
    /// together.
    /// </summary>
    private async Task RefreshServiceStatusAsync()
    {
        _ = FlushConnectionTelemetryAsync();
        if (_serviceInstallInProgress)
        {
            SetConnectionButton(Text(TextKey.ServiceUpdateInProgress), "#E5E7EB", "#64748B", 18, FontWeight.SemiBold, false, false);
            SetConnectionStatus(connected: false);
            InstallServiceButton.IsVisible = true;
            InstallServiceButton.IsEnabled = false;
            InstallServiceButton.Content = Text(TextKey.Installing);
            return;
        }

        // A status asked for before a connect or disconnect finished may predate it; that call's
        // own refresh shows the new state, so the older answer is dropped.
        var connectionChanges = _connectionChanges;
        var status = await TryGetServiceStatusAsync();
        if (connectionChanges != _connectionChanges)
        {
            return;
        }

        if (status is null)
        {
            // An unreachable service that awaits approval points the install button at the service
            // settings instead of the installer.
            if (await TryGetServiceRegistrationStatusAsync() == ServiceRegistrationStatus.RequiresApproval)
            {
                SetConnectionButton(Text(TextKey.ServiceApprovalRequired), "#E5E7EB", "#64748B", 18, FontWeight.SemiBold, false, false);
                SetConnectionStatus(connected: false);
                InstallServiceButton.IsVisible = true;
                InstallServiceButton.IsEnabled = true;
                InstallServiceButton.Content = Text(TextKey.OpenServiceSettings);
                // Remove-then-Add leaves the class applied once, whether or not it was already
                // present.
                InstallServiceButton.Classes.Remove("attentionAction");
                InstallServiceButton.Classes.Add("attentionAction");
                return;
            }

            SetConnectionButton(Text(TextKey.ServiceUnavailable), "#E5E7EB", "#64748B", 18, FontWeight.SemiBold, false, false);
            SetConnectionStatus(connected: false);
            InstallServiceButton.IsVisible = true;
            InstallServiceButton.IsEnabled = true;
            InstallServiceButton.Content = Text(TextKey.InstallService);
            InstallServiceButton.Classes.Remove("attentionAction");
            return;
        }

        if (IsServiceUpdateRequired(status))
        {
            var text = Text(TextKey.ServiceUpdateRequired);
            SetConnectionButton(string.IsNullOrWhiteSpace(status.Version) ? text : $"{text} ({status.Version})", "#E5E7EB", "#64748B", 18, FontWeight.SemiBold, false, false);
            SetConnectionStatus(connected: false);
            InstallServiceButton.IsVisible = true;
            InstallServiceButton.IsEnabled = true;
            InstallServiceButton.Content = Text(TextKey.UpdateService);
            InstallServiceButton.Classes.Remove("attentionAction");
            InstallServiceButton.Classes.Add("attentionAction");
            return;
        }

        InstallServiceButton.IsVisible = false;
        InstallServiceButton.IsEnabled = true;
        InstallServiceButton.Content = Text(TextKey.InstallService);
        InstallServiceButton.Classes.Remove("attentionAction");
        ConnectionButton.IsEnabled = true;

        if (!status.Running)
        {
            // A stopped service logs an unexpected disconnect once and shows the disconnected
            // state without refreshing network identity. It then forgets the connected profile.
            ReportUnexpectedDisconnect(status);
            SetDisconnected(refreshNetworkIdentity: false, resetStats: false);
            _connectedProfileId = null;
            return;
        }

        SetConnectionButton(Text(TextKey.Disconnect), "#16A34A", "White", 22, FontWeight.SemiBold, true, true);
        SetConnectionStatus(connected: true);
        var elapsed = TimeSpan.FromSeconds(status.ElapsedSeconds);
        // Hours are not wrapped at 24: 90061 s gives TotalHours 25, then "01:01", shown as
        // "25:01:01".
        DurationText.Text = $@"{(int)elapsed.TotalHours:00}:{elapsed:mm\:ss}";
        NetworkUsageText.Text = FormatBytes(status.UploadedBytes) + " / " + FormatBytes(status.DownloadedBytes);
        ResourceUsageText.Text = $"{status.CpuPercent:0.0}% / {FormatBytes(status.MemoryBytes)}";
        UpdateNetworkActivity(status);
        SetConnectionValueBrush(ThemeBrush("ConnectedBrush", Brushes.Green));
    }

    private static bool IsServiceUpdateRequired(ServiceStatus status)
    {
        return ServiceCompatibility.RequiresUpdate(status.Version);
    }

    private void ReportUnexpectedDisconnect(ServiceStatus status)
    {
        // Logs only disconnects the service flags as unexpected and time-stamps. The same
        // timestamp is never reported twice.
        if (!status.LastDisconnectUnexpected || status.LastDisconnectedAt is not { } disconnectedAt || _lastReportedDisconnectAt == disconnectedAt)
        {
            return;
        }

        _lastReportedDisconnectAt = disconnectedAt;
        // Kinds without their own text fall back to the process-exited message.
        var reasonKey = VpnDisconnectReasonClassifier.Classify(status) switch
        {
            VpnDisconnectReasonKind.RuleSetDownloadFailed => TextKey.RuleSetDownloadFailed,
            VpnDisconnectReasonKind.StandaloneConflict => TextKey.StandaloneConflict,
            _ => TextKey.VpnProcessExited
        };
        AppendErrorLog(Text(TextKey.VpnDisconnectedUnexpectedly));
        AppendErrorLog($"{Text(TextKey.DisconnectReason)}: {Text(reasonKey)}");
        if (!string.IsNullOrWhiteSpace(status.LastError))
        {
            AppendErrorLog($"{Text(TextKey.TechnicalDetails)}: {status.LastError}");
        }
        if (status.LastExitCode is { } exitCode)
        {
            AppendErrorLog($"{Text(TextKey.SingBoxExitCode)}: {exitCode}.");
        }
    }

    /// <summary>
    /// Returns Unknown on any failure. An error message equal to the last one is not logged again,
    /// and a successful call clears that memory.
    /// </summary>
    private async Task<ServiceRegistrationStatus> TryGetServiceRegistrationStatusAsync()
    {
        try
        {
            var status = await _serviceInstaller.GetRegistrationStatusAsync(_shutdown.Token);
            _lastServiceRegistrationError = null;
            return status;
        }
        catch (Exception exception)
        {
            if (!string.Equals(_lastServiceRegistrationError, exception.Message, StringComparison.Ordinal))
            {
                _lastServiceRegistrationError = exception.Message;
                AppendLog("Service registration status failed: " + exception.Message, isError: false);
            }

            return ServiceRegistrationStatus.Unknown;
        }
    }

    private static string GetAppVersion()
    {
        var version = typeof(MainWindow).Assembly.GetName().Version ?? new Version(0, 0, 0);
        return $"{version.Major}.{version.Minor}.{version.Build}";
    }

    /// <summary>
    /// Any exception, cancellation included, becomes null, which RefreshServiceStatusAsync treats
    /// as service unavailable.
    /// </summary>
    private async Task<ServiceStatus?> TryGetServiceStatusAsync()
    {
        try
        {
            return await _serviceClient.GetStatusAsync(_shutdown.Token);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the cached config if it still passes validation. Otherwise it falls back to a full
    /// download and validation.
    /// </summary>
    private async Task<string?> GetOrValidateSelectedProfileConfigAsync()
    {
        var selected = ProfilesList.SelectedItem as ProfileEntry;
        if (selected is null)
        {
            AppendLog("Select a profile first.", isError: false);
            return null;
        }

        if (string.IsNullOrWhiteSpace(selected.CachedConfigJson))
        {
            AppendLog("Selected profile is not validated. Validating now.", isError: false);
            return await DownloadAndValidateSelectedProfileAsync();
        }

        if (!_validator.Validate(selected.CachedConfigJson).IsValid)
        {
            // The stale cache is cleared and saved before downloading, so a failed download cannot
            // leave it in use.
            selected.CachedConfigJson = null;
            selected.CachedConfigValidatedAt = null;
            await _profileStore.SaveAsync(_settings);

            AppendLog("Cached profile is no longer valid. Validating now.", isError: false);
            return await DownloadAndValidateSelectedProfileAsync();
        }

        // Using the cache also persists the selection, as a fresh validation does.
        _settings.LastSelectedProfileId = selected.Id;
        _settings.LastSelectedUrl = selected.Url;
        await _profileStore.SaveAsync(_settings);
        return selected.CachedConfigJson;
    }

    /// <summary>
    /// Gives every profile with a blank id a new 32-hex-digit id ("N" format). The settings are
    /// saved only if an id was added, and that save is not awaited.
    /// </summary>
    private void EnsureProfileIds()
    {
        var changed = false;
        foreach (var profile in _settings.Profiles.Where(profile => string.IsNullOrWhiteSpace(profile.Id)))
        {
            profile.Id = Guid.NewGuid().ToString("N");
            changed = true;
        }

        if (changed)
        {
            _ = _profileStore.SaveAsync(_settings);
        }
    }

    private void SetConnectionValueBrush(IBrush brush)
    {
        DurationText.Foreground = brush;
        NetworkUsageText.Foreground = brush;
        ResourceUsageText.Foreground = brush;
    }

    private void SetConnectionStatus(bool connected)
    {
        // Records what the UI currently shows, separately from the service's actual state.
        _isConnectedUi = connected;
        ConnectionStatusText.Text = connected ? Text(TextKey.Connected) : Text(TextKey.Disconnected);
        ConnectionStatusText.Foreground = connected ? ThemeBrush("ConnectedBrush", Brushes.Green) : ThemeBrush("PrimaryTextBrush", Brushes.Black);
    }

    /// <summary>
    /// Looks up the brush for the active theme variant. The fallback is used when there is no
    /// application, no resource under the key, or a resource that is not a brush.
    /// </summary>
    private IBrush ThemeBrush(string key, IBrush fallback)
    {
        var application = Avalonia.Application.Current;
        return application?.FindResource(application.ActualThemeVariant, key) as IBrush ?? fallback;
    }
}
