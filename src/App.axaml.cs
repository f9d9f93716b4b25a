/*
 * An Avalonia application that loads its XAML, creates the main window under a classic desktop
 * lifetime, and handles menu clicks for minimizing, network diagnostics and theme choice. Each
 * theme click goes through ApplyThemePreference, which normalizes the string, stores it, sets the
 * requested theme variant and can raise ThemePreferenceChanged with the normalized value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using System;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;

namespace JalnoRia.Windows;

public sealed class App : Application
{
    public const string ThemeSystem = "system";
    public const string ThemeLight = "light";
    public const string ThemeDark = "dark";

    /// <summary>
    /// Always holds a normalized value; it starts as system, which maps to the default variant.
    /// </summary>
    private string _themePreference = ThemeSystem;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void MinimizeMenuItem_OnClick(object? sender, EventArgs e)
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow.WindowState = WindowState.Minimized;
        }
    }

    private void NetworkDiagnosticsMenuItem_OnClick(object? sender, EventArgs e)
    {
        // The property pattern also requires the main window to be a MainWindow; otherwise the
        // click does nothing.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: MainWindow window })
        {
            window.ShowNetworkDiagnostics();
        }
    }

    public event EventHandler<string>? ThemePreferenceChanged;

    /// <summary>
    /// Passing notify as false applies the theme without raising ThemePreferenceChanged.
    /// </summary>
    public void ApplyThemePreference(string? preference, bool notify = true)
    {
        _themePreference = NormalizeThemePreference(preference);
        RequestedThemeVariant = _themePreference switch
        {
            ThemeLight => ThemeVariant.Light,
            ThemeDark => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };

        // Subscribers get the normalized string, never the raw input.
        if (notify)
        {
            ThemePreferenceChanged?.Invoke(this, _themePreference);
        }
    }

    /// <summary>
    /// Example: " Dark " becomes "dark"; null, empty or unknown values such as "blue" become
    /// "system".
    /// </summary>
    private static string NormalizeThemePreference(string? preference)
    {
        return preference?.Trim().ToLowerInvariant() switch
        {
            ThemeLight => ThemeLight,
            ThemeDark => ThemeDark,
            _ => ThemeSystem,
        };
    }

    private void SystemThemeMenuItem_OnClick(object? sender, EventArgs e) =>
        ApplyThemePreference(ThemeSystem);

    private void LightThemeMenuItem_OnClick(object? sender, EventArgs e) =>
        ApplyThemePreference(ThemeLight);

    private void DarkThemeMenuItem_OnClick(object? sender, EventArgs e) =>
        ApplyThemePreference(ThemeDark);
}
