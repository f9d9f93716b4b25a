/*
 * Headless UI tests that open the main window for a new user, drive its controls or the
 * application menu, and reopen it to check that profile selection, language and theme survive a
 * restart. Each test starts with NewUser, seeds or reads settings through the TestApp helpers, and
 * closes every window it opens. Settings are written asynchronously, so the tests poll the
 * settings file with WaitUntilAsync before reopening the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using JalnoRia.Windows;
using JalnoRia.Windows.Models;
using Xunit;
using static JalnoRia.Corp.Mac.Tests.TestApp;

namespace JalnoRia.Corp.Mac.Tests;

/// <summary>
/// Start, selection, language and theme: what the window restores from the settings file.
/// </summary>
public sealed class WindowJobTests
{
    /// <summary>
    /// Builds settings with two profiles, Home first and Travel second, and records the given id as
    /// the last selection; null records no selection.
    /// </summary>
    private static AppSettings TwoProfiles(string? selected) => new()
    {
        Profiles =
        [
            new ProfileEntry { Id = "home", Name = "Home", Url = "https://home.example/config.json" },
            new ProfileEntry { Id = "travel", Name = "Travel", Url = "https://travel.example/config.json" }
        ],
        LastSelectedProfileId = selected
    };

    [AvaloniaFact]
    public async Task Start_ShowsSavedProfilesWithTheLastSelection()
    {
        NewUser();
        await SaveSettingsAsync(TwoProfiles("travel"));

        var window = await OpenWindowAsync();
        var list = window.Get<ListBox>("ProfilesList");

        // Comparing the sequence also checks that the list keeps the order in which the settings
        // file stores the profiles.
        Assert.Equal(["Home", "Travel"], list.Items.Cast<ProfileEntry>().Select(profile => profile.Name));
        Assert.Equal("travel", (list.SelectedItem as ProfileEntry)?.Id);
        Assert.Equal("Travel", Text(window, "ActiveProfileText"));
        // A device without an identity is offered the request for corporate profiles.
        Assert.True(ButtonNamed(window, "RequestProfilesButton").IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task SelectingAProfile_IsRestoredAfterARestart()
    {
        NewUser();
        await SaveSettingsAsync(TwoProfiles("travel"));
        var window = await OpenWindowAsync();

        var list = window.Get<ListBox>("ProfilesList");
        // Index 0 is Home in the seeded order, so the selection moves from travel to home.
        list.SelectedIndex = 0;
        Assert.Equal("Home", Text(window, "ActiveProfileText"));
        // Waits until the new selection is saved, because a restart before the write lands would
        // read the old travel id.
        await WaitUntilAsync(() => LoadSettings().LastSelectedProfileId == "home");
        window.Close();

        var restarted = await OpenWindowAsync();
        Assert.Equal("home", (restarted.Get<ListBox>("ProfilesList").SelectedItem as ProfileEntry)?.Id);
        restarted.Close();
    }

    [AvaloniaFact]
    public async Task SwitchingToRussian_RetextsTheWindowAndSurvivesARestart()
    {
        NewUser();
        var window = await OpenWindowAsync();

        // Index 1 picks the second language entry, which the restart below expects to show as RU.
        window.Get<ComboBox>("LanguageSelector").SelectedIndex = 1;

        Assert.Equal("Профили", Text(window, "ProfilesTitleText"));
        Assert.Equal("Длительность", Text(window, "DurationLabelText"));
        Assert.Equal("CPU / Память", Text(window, "ResourceUsageLabelText"));
        Assert.Equal("Активность (1 мин)", Text(window, "NetworkActivityTitleText"));
        Assert.Equal("Профиль не выбран", Text(window, "ActiveProfileText"));
        Assert.Equal("Отключено", Text(window, "ConnectionStatusText"));
        Assert.Equal("Запросить", ButtonNamed(window, "RequestProfilesButton").Content);
        Assert.Equal("Язык", ToolTip.GetTip(window.Get<ComboBox>("LanguageSelector")));
        Assert.Equal("Сетевая активность", window.Get<NetworkActivityGraph>("NetworkActivityGraph").EmptyStateText);
        string[] russianButtonTexts = ["Сервис недоступен", "Подключить"];
        // The connection button's text depends on the service state, so either Russian text is
        // accepted.
        await WaitUntilAsync(() => russianButtonTexts.Contains(ButtonNamed(window, "ConnectionButton").Content));
        await WaitUntilAsync(() => LoadSettings().Language == "ru");
        window.Close();

        var restarted = await OpenWindowAsync();
        Assert.Equal("RU", restarted.Get<ComboBox>("LanguageSelector").SelectedItem?.ToString());
        Assert.Equal("Профили", Text(restarted, "ProfilesTitleText"));
        restarted.Close();
    }

    [AvaloniaFact]
    public async Task ChoosingDarkFromTheAppMenu_IsAppliedAgainAfterARestart()
    {
        NewUser();
        // The theme is set on the shared application rather than on the window, so this test
        // returns it to the system preference before it ends.
        var app = (App)Application.Current!;
        var window = await OpenWindowAsync();

        ClickAppMenuItem("Dark");
        Assert.Equal(ThemeVariant.Dark, app.RequestedThemeVariant);
        await WaitUntilAsync(() => LoadSettings().ThemePreference == App.ThemeDark);
        // The status poll colours the status itself; clearing the colour shows when it has been.
        var statusText = window.Get<TextBlock>("ConnectionStatusText");
        statusText.Foreground = null;
        await WaitUntilAsync(() => statusText.Foreground is not null);
        Assert.Same(app.FindResource(ThemeVariant.Dark, "PrimaryTextBrush"), statusText.Foreground);
        window.Close();

        // Resetting the live theme before reopening the window shows that Dark comes back from the
        // saved preference, not from the application still holding it.
        app.ApplyThemePreference(App.ThemeSystem, notify: false);
        var restarted = await OpenWindowAsync();
        Assert.Equal(ThemeVariant.Dark, app.RequestedThemeVariant);
        restarted.Close();
        // Leaves the shared application on the system theme for the tests that run after this one.
        app.ApplyThemePreference(App.ThemeSystem, notify: false);
    }

    /// <summary>
    /// Clicks an item of the application menu the way the system's menu bar does.
    /// </summary>
    internal static void ClickAppMenuItem(string header)
    {
        // Single throws when no item, or more than one, has this header, so a missing or
        // duplicated menu entry fails the test.
        var item = NativeMenu.GetMenu(Application.Current!)!.Items.OfType<NativeMenuItem>().Single(entry => entry.Header == header);
        ((INativeMenuItemExporterEventsImplBridge)item).RaiseClicked();
    }
}
