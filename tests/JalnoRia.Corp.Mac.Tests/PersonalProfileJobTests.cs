using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using JalnoRia.Windows;
using JalnoRia.Windows.Models;
using Xunit;
using static JalnoRia.Corp.Mac.Tests.TestApp;

namespace JalnoRia.Corp.Mac.Tests;

/// <summary>
/// The personal-profile buttons, hidden in the corporate build but still working, and the network
/// diagnostics opened from the app menu.
/// </summary>
[Collection(StandInsCollection.Name)]
public sealed class PersonalProfileJobTests(StandIns standIns)
{
    private static async Task<MainWindow> OpenWithPersonalProfilesAsync(string selected)
    {
        NewUser();
        await SaveSettingsAsync(new AppSettings
        {
            Profiles =
            [
                new ProfileEntry { Id = "home", Name = "Home", Url = "https://home.example/config.json" },
                new ProfileEntry { Id = "lab", Name = "Lab", Url = "https://lab.example/config.json", CachedConfigJson = "{}" },
                new ProfileEntry { Id = "travel", Name = "Travel", Url = "https://travel.example/config.json" }
            ],
            LastSelectedProfileId = selected
        });
        return await OpenWindowAsync();
    }

    private static ProfileEntry? Selected(Window window) => window.Get<ListBox>("ProfilesList").SelectedItem as ProfileEntry;

    [AvaloniaFact]
    public async Task AddingAProfile_RefusesANonHttpsUrlThenAddsAndSelectsIt()
    {
        var window = await OpenWithPersonalProfilesAsync("home");
        Assert.False(ButtonNamed(window, "AddProfileButton").IsVisible);

        Click(ButtonNamed(window, "AddProfileButton"));
        var dialog = await DialogAsync(window);
        Assert.Equal("Add VPN profile", dialog.Title);
        var fields = Descendants<TextBox>(dialog);
        fields[0].Text = "Office";
        fields[1].Text = "ftp://x";
        Click(DialogButton(dialog, "Save"));
        Assert.Contains(Descendants<TextBlock>(dialog), line => line.IsVisible && line.Text == "Enter a valid HTTPS profile URL.");
        Assert.Single(window.OwnedWindows);

        fields[1].Text = "https://office.example/config.json";
        Click(DialogButton(dialog, "Save"));
        await WaitUntilAsync(() => Selected(window)?.Name == "Office");

        Assert.Equal(4, window.Get<ListBox>("ProfilesList").ItemCount);
        Assert.Equal(("https://office.example/config.json", false), (Selected(window)!.Url, Selected(window)!.IsManaged));
        Assert.Equal(Selected(window)!.Id, LoadSettings().LastSelectedProfileId);
        window.Close();
    }

    [AvaloniaFact]
    public async Task EditingAProfile_RenamesItAndANewUrlDropsItsCachedConfig()
    {
        var window = await OpenWithPersonalProfilesAsync("lab");

        Click(ButtonNamed(window, "EditProfileButton"));
        var dialog = await DialogAsync(window);
        Assert.Equal("Edit VPN profile", dialog.Title);
        var fields = Descendants<TextBox>(dialog);
        Assert.Equal(("Lab", "https://lab.example/config.json"), (fields[0].Text, fields[1].Text));
        fields[0].Text = "Lab 2";
        fields[1].Text = "https://lab2.example/config.json";
        Click(DialogButton(dialog, "Save"));
        await WaitUntilAsync(() => Text(window, "ActiveProfileText") == "Lab 2");

        var saved = LoadSettings().Profiles.Single(profile => profile.Id == "lab");
        Assert.Equal(("Lab 2", "https://lab2.example/config.json", (string?)null), (saved.Name, saved.Url, saved.CachedConfigJson));
        window.Close();
    }

    [AvaloniaFact]
    public async Task DeletingAProfile_AsksThenSelectsTheOneThatTookItsPlace()
    {
        var window = await OpenWithPersonalProfilesAsync("lab");

        Click(ButtonNamed(window, "DeleteProfileButton"));
        var question = await DialogAsync(window);
        Assert.Contains(Descendants<TextBlock>(question), line => line.Text == "Are you sure?");
        Click(DialogButton(question, "Yes"));
        await WaitUntilAsync(() => Selected(window)?.Id == "travel");

        Assert.Equal(["home", "travel"], LoadSettings().Profiles.Select(profile => profile.Id));
        window.Close();
    }

    [AvaloniaFact]
    public async Task DeletingTheConnectedProfile_OnlySaysItIsInUse()
    {
        await ServiceJobTests.InstallServiceAsync();
        var window = await ServiceJobTests.OpenWithValidatedProfileAsync(standIns.ControlPlaneUrl);
        Click(ButtonNamed(window, "ConnectionButton"));
        // Connected for a second, as a person would see it before reaching for Delete; the poll
        // can show the service running a moment before the connect call itself has returned.
        await WaitUntilAsync(() => Text(window, "DurationText") != "00:00:00");

        Click(ButtonNamed(window, "DeleteProfileButton"));
        var message = await DialogAsync(window);
        Assert.Equal("Profile is in use", message.Title);
        Click(DialogButton(message, "OK"));
        await WaitUntilAsync(() => window.OwnedWindows.Count == 0);

        Assert.Single(LoadSettings().Profiles);
        Click(ButtonNamed(window, "ConnectionButton"));
        await WaitUntilAsync(() => Text(window, "ConnectionStatusText") == "Disconnected");
        window.Close();
    }

    [AvaloniaFact]
    public async Task NetworkDiagnostics_OpensOverTheWindowAndRunsToTheEnd()
    {
        NewUser();
        var window = await OpenWindowAsync();
        // The headless test app has no desktop lifetime for the menu handler to find the main window
        // in, so the window's own entry point is called; the menu item is checked to be there.
        Assert.Contains(NativeMenu.GetMenu(Application.Current!)!.Items.OfType<NativeMenuItem>(), item => item.Header == "Network Diagnostics…");
        window.ShowNetworkDiagnostics();

        var diagnostics = await DialogAsync(window);
        await WaitUntilAsync(() => Descendants<TextBlock>(diagnostics).Any(line => line.Text?.StartsWith("Collection finished.") == true), seconds: 120);
        var report = Descendants<TextBox>(diagnostics).Single().Text!;
        Assert.Contains("Selected profile: skipped (no eligible HTTPS profile selected)", report);
        Assert.Contains("System proxy flags: probe unavailable", report);
        Assert.Contains("Control Plane origin (unauthenticated reachability) / .NET HTTP 1.1 / UseProxy=False: HTTP 404", report);
        Assert.True(DialogButton(diagnostics, "Save report…").IsEnabled);
        diagnostics.Close();
        window.Close();
    }

}
