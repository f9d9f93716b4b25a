using Avalonia.Controls;
using Avalonia.Interactivity;
using JalnoRia.Windows.Models;
using JalnoRia.Windows.Services;

namespace JalnoRia.Windows;

/// <summary>
/// What the window's buttons and the app menu do: request, validate, connect, the service and app
/// updates, personal profiles and network diagnostics.
/// </summary>
public sealed partial class MainWindow : Window
{
    private bool _connectionToggleInProgress;

    /// <summary>
    /// Counts the connects and disconnects that the service has carried out, so a status poll can
    /// tell that its answer was asked for before the latest one.
    /// </summary>
    private int _connectionChanges;

    private async void RequestProfiles_Click(object? sender, RoutedEventArgs e)
    {
        RequestProfilesButton.IsEnabled = false;
        try
        {
            if (!_hasDeviceIdentity)
            {
                var values = await DialogWindow.ShowAsync(
                    this,
                    Text(TextKey.GetVpnProfiles),
                    null,
                    [(Text(TextKey.EnrollmentToken), "")],
                    Text(TextKey.Ok),
                    Text(TextKey.Cancel));
                if (values is null)
                {
                    return;
                }

                try
                {
                    await _controlPlaneClient.EnrollAsync(values[0], _shutdown.Token);
                    _hasDeviceIdentity = true;
                }
                catch (Exception exception) when (exception is ArgumentException or ControlPlaneException or HttpRequestException or TaskCanceledException)
                {
                    AppendErrorLog("ERROR: " + exception.Message);
                    return;
                }
            }

            await SyncProfilesAsync();
        }
        finally
        {
            RequestProfilesButton.IsEnabled = true;
            UpdateCorporateProfileControls();
        }
    }

    /// <summary>
    /// Takes the managed profiles only from a Ready sync whose signed policy lease holds for this
    /// device, this moment and exactly the published profile set; anything else leaves them as
    /// they are.
    /// </summary>
    private async Task SyncProfilesAsync()
    {
        try
        {
            var sync = await _controlPlaneClient.SyncAsync(_shutdown.Token);
            switch (sync.State)
            {
                case ControlPlaneConfigurationState.WaitingForApproval:
                    AppendLog(Text(TextKey.WaitingForApproval), isError: false);
                    return;
                case ControlPlaneConfigurationState.GettingConfig:
                    AppendLog(Text(TextKey.GettingConfig), isError: false);
                    return;
                case ControlPlaneConfigurationState.Disabled:
                    AppendErrorLog("ERROR: The control plane has disabled this device or user.");
                    return;
            }

            var lease = new PolicyLeaseValidator().Validate(
                sync.PolicyLease,
                _deviceInfoProvider.GetDeviceInfo().DeviceId,
                sync.Profiles,
                sync.ConfigurationVersion,
                DateTimeOffset.UtcNow);
            if (!lease.IsValid)
            {
                AppendErrorLog("ERROR: " + lease.Error);
                return;
            }

            if (ProfileReconciler.MatchesPublishedManifest(_settings, sync.Profiles, sync.ConfigurationVersion))
            {
                return;
            }

            var profiles = await _controlPlaneClient.DownloadPublishedProfilesAsync(sync, _shutdown.Token);
            var result = ProfileReconciler.Reconcile(_settings, profiles, sync.ConfigurationVersion);
            await _profileStore.SaveAsync(_settings);
            RefreshProfilesList(_settings.LastSelectedProfileId);
            AppendLog($"Profiles updated: {result.Added} added, {result.Updated} updated, {result.Removed} removed.", isError: false);
        }
        catch (Exception exception) when (exception is ControlPlaneException or HttpRequestException or TaskCanceledException)
        {
            AppendErrorLog("ERROR: " + exception.Message);
        }
    }

    private async void ValidateProfile_Click(object? sender, RoutedEventArgs e)
    {
        ValidateProfileButton.IsEnabled = false;
        try
        {
            await DownloadAndValidateSelectedProfileAsync();
        }
        finally
        {
            ValidateProfileButton.IsEnabled = true;
        }
    }

    private async void ToggleButton_Click(object? sender, RoutedEventArgs e)
    {
        // The status poll may enable the button again while a call runs, so the flag is what
        // turns a second click away.
        if (_connectionToggleInProgress)
        {
            return;
        }

        _connectionToggleInProgress = true;
        ConnectionButton.IsEnabled = false;
        try
        {
            if (_isConnectedUi)
            {
                await DisconnectAsync();
                return;
            }

            var selected = ProfilesList.SelectedItem as ProfileEntry;
            var configJson = await GetOrValidateSelectedProfileConfigAsync();
            if (selected is null || configJson is null)
            {
                return;
            }

            await _serviceClient.StartAsync(configJson, _shutdown.Token);
            _connectionChanges++;
            _connectedProfileId = selected.Id;
            await BeginConnectionSessionAsync(selected, DateTimeOffset.UtcNow);
            SetConnected();
        }
        catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException or TaskCanceledException or IOException)
        {
            AppendErrorLog("ERROR: " + exception.Message);
        }
        finally
        {
            _connectionToggleInProgress = false;
            ConnectionButton.IsEnabled = true;
        }
    }

    private async Task DisconnectAsync()
    {
        var finalStatus = await _serviceClient.StopAsync(_shutdown.Token);
        _connectionChanges++;
        await CompleteActiveConnectionSessionAsync(finalStatus);
        _connectedProfileId = null;
        SetDisconnected(resetStats: true);
    }

    private async void InstallServiceButton_Click(object? sender, RoutedEventArgs e)
    {
        InstallServiceButton.IsEnabled = false;
        try
        {
            if (await TryGetServiceRegistrationStatusAsync() == ServiceRegistrationStatus.RequiresApproval)
            {
                await _serviceInstaller.OpenSettingsAsync(_shutdown.Token);
                return;
            }

            _serviceInstallInProgress = true;
            await RefreshServiceStatusAsync();
            await _serviceInstaller.InstallAsync(_shutdown.Token);
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or OperationCanceledException)
        {
            AppendErrorLog("ERROR: " + exception.Message);
        }
        finally
        {
            _serviceInstallInProgress = false;
            await RefreshServiceStatusAsync();
        }
    }

    private async void AppUpdateButton_Click(object? sender, RoutedEventArgs e)
    {
        AppUpdateButton.Content = Text(TextKey.Updating);
        AppUpdateButton.IsEnabled = false;
        try
        {
            if (_isConnectedUi)
            {
                await DisconnectAsync();
            }

            _serviceInstallInProgress = true;
            await RefreshServiceStatusAsync();
            await _serviceInstaller.UpdateAsync(_shutdown.Token);
            _serviceInstallInProgress = false;
            await DialogWindow.ShowAsync(this, Text(TextKey.Update), Text(TextKey.UpdateInstalled), [], Text(TextKey.Ok));
        }
        catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException or System.ComponentModel.Win32Exception or OperationCanceledException)
        {
            AppendErrorLog("ERROR: " + exception.Message);
        }
        finally
        {
            _serviceInstallInProgress = false;
            AppUpdateButton.Content = Text(TextKey.Update);
            AppUpdateButton.IsEnabled = true;
            await RefreshServiceStatusAsync();
        }
    }

    private async void AddProfile_Click(object? sender, RoutedEventArgs e)
    {
        var values = await ShowProfileDialogAsync(Text(TextKey.AddVpnProfile), "", "");
        if (values is null)
        {
            return;
        }

        var profile = new ProfileEntry { Name = values[0].Trim(), Url = values[1].Trim() };
        _settings.Profiles.Add(profile);
        await SaveAndRefreshProfilesAsync(profile.Id);
    }

    private async void UpdateProfile_Click(object? sender, RoutedEventArgs e)
    {
        if (ProfilesList.SelectedItem is not ProfileEntry { IsManaged: false } selected)
        {
            return;
        }

        var values = await ShowProfileDialogAsync(Text(TextKey.EditVpnProfile), selected.Name, selected.Url);
        if (values is null)
        {
            return;
        }

        var url = values[1].Trim();
        if (!string.Equals(url, selected.Url, StringComparison.Ordinal))
        {
            selected.CachedConfigJson = null;
            selected.CachedConfigValidatedAt = null;
        }

        selected.Name = values[0].Trim();
        selected.Url = url;
        await SaveAndRefreshProfilesAsync(selected.Id);
    }

    private async void RemoveProfile_Click(object? sender, RoutedEventArgs e)
    {
        if (ProfilesList.SelectedItem is not ProfileEntry { IsManaged: false } selected)
        {
            return;
        }

        if (selected.Id == _connectedProfileId)
        {
            await DialogWindow.ShowAsync(this, Text(TextKey.ProfileInUse), Text(TextKey.ProfileInUseMessage), [], Text(TextKey.Ok));
            return;
        }

        if (await DialogWindow.ShowAsync(this, Text(TextKey.DeleteProfile), Text(TextKey.AreYouSure), [], Text(TextKey.Yes), Text(TextKey.No)) is null)
        {
            return;
        }

        var nextProfileId = GetNextProfileIdAfterDelete(selected.Id, _settings.Profiles.IndexOf(selected));
        _settings.Profiles.Remove(selected);
        await SaveAndRefreshProfilesAsync(nextProfileId ?? "");
    }

    /// <summary>
    /// Only an absolute https URL is accepted; anything else keeps the dialog open with the reason.
    /// </summary>
    private Task<string[]?> ShowProfileDialogAsync(string title, string name, string url) =>
        DialogWindow.ShowAsync(
            this,
            title,
            null,
            [(Text(TextKey.ProfileName), name), (Text(TextKey.RemoteConfigUrl), url)],
            Text(TextKey.Save),
            Text(TextKey.Cancel),
            values => Uri.TryCreate(values[1].Trim(), UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
                ? null
                : Text(TextKey.InvalidHttpsProfileUrl));

    /// <summary>
    /// Opened from the app menu over this window, for the profile selected at that moment.
    /// </summary>
    internal void ShowNetworkDiagnostics()
    {
        var profileUrl = (ProfilesList.SelectedItem as ProfileEntry)?.Url;
        NetworkDiagnosticsWindow.Create(
            profileUrl,
            _remoteConfigClient.DownloadAsync!,
            ControlPlaneClient.ResolveBaseAddress(),
            _shutdown.Token).Show(this);
    }
}
