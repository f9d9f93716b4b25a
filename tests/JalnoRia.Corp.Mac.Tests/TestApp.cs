using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using JalnoRia.Windows;
using JalnoRia.Windows.Models;
using JalnoRia.Windows.Services;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(JalnoRia.Corp.Mac.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// One dispatcher for all tests, as the app has one: a save that a closed window left running still
// finishes and frees ProfileStore's save gate for the next test.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace JalnoRia.Corp.Mac.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static string RepositoryRoot { get; } = FindRepositoryRoot();

    private static MainWindow? s_lastWindow;

    /// <summary>
    /// Points the app's data directory at a new empty folder, as on a machine that never ran it.
    /// </summary>
    public static void NewUser() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("jalnoria-user-").FullName);

    public static Task SaveSettingsAsync(AppSettings settings) => new ProfileStore().SaveAsync(settings);

    /// <summary>
    /// Read off the UI thread, so a wait on the UI thread cannot block the read's own continuation;
    /// a read that meets the window's half-written file is tried again.
    /// </summary>
    public static AppSettings LoadSettings()
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return Task.Run(() => new ProfileStore().LoadAsync()).GetAwaiter().GetResult();
            }
            catch (System.Text.Json.JsonException) when (attempt < 20)
            {
                Thread.Sleep(25);
            }
        }
    }

    /// <summary>
    /// Opens the window as the app does and waits until its start-up has logged the version.
    /// </summary>
    public static async Task<MainWindow> OpenWindowAsync()
    {
        var window = new MainWindow();
        s_lastWindow = window;
        window.Show();
        await WaitUntilAsync(() => Logs(window).Any(line => line.Contains("JalnoRia corp ")));
        return window;
    }

    public static IReadOnlyList<string> Logs(Window window) =>
        window.Get<StackPanel>("LogPanel").Children.OfType<TextBlock>().Select(line => line.Text ?? "").ToList();

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static Button ButtonNamed(Window window, string name) => window.Get<Button>(name);

    public static string Text(Window window, string name) => window.Get<TextBlock>(name).Text ?? "";

    /// <summary>
    /// The one dialog open over the window, once it is shown.
    /// </summary>
    public static async Task<Window> DialogAsync(Window owner)
    {
        await WaitUntilAsync(() => owner.OwnedWindows.Count == 1);
        return owner.OwnedWindows[0];
    }

    public static IReadOnlyList<T> Descendants<T>(Window window) where T : Control =>
        window.GetLogicalDescendants().OfType<T>().ToList();

    public static Button DialogButton(Window dialog, string content) =>
        Descendants<Button>(dialog).Single(button => Equals(button.Content, content));

    public static async Task WaitUntilAsync(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("The window did not reach the expected state in time. Its log:\n"
                    + string.Join('\n', s_lastWindow is null ? [] : Logs(s_lastWindow)));
            }
            await Task.Delay(50);
        }
    }

    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "JalnoRia.slnx")))
        {
            directory = directory.Parent;
        }
        return directory?.FullName ?? throw new InvalidOperationException("JalnoRia.slnx not found above the test binaries.");
    }
}

/// <summary>
/// Starts the control-plane stand-in on a free loopback port for the whole test run and points the
/// app's settings at it and at the service-manager helper stand-in; stops both at the end.
/// </summary>
public sealed class StandIns : IDisposable
{
    public const string EnrollmentToken = "test-enrollment-token";
    private readonly Process _controlPlane;
    private readonly List<string> _console = [];
    private readonly string _state = Directory.CreateTempSubdirectory("jalnoria-stand-ins-").FullName;

    public StandIns()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        ControlPlaneUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();

        var keysFile = Path.Combine(_state, "policy-public-keys.json");
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { StubPath("ControlPlane"), "--urls", ControlPlaneUrl, "--token", EnrollmentToken },
            Environment = { ["JALNORIA_POLICY_KEYS_FILE"] = keysFile },
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        _controlPlane = Process.Start(start)!;
        _controlPlane.OutputDataReceived += (_, line) => { lock (_console) if (line.Data is not null) _console.Add(line.Data); };
        _controlPlane.ErrorDataReceived += (_, line) => { lock (_console) if (line.Data is not null) _console.Add(line.Data); };
        _controlPlane.BeginOutputReadLine();
        _controlPlane.BeginErrorReadLine();
        using var client = new HttpClient();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!File.Exists(keysFile) || !Answers(client, ControlPlaneUrl + "rule-sets/corp-domains.json"))
        {
            if (DateTime.UtcNow > deadline || _controlPlane.HasExited)
            {
                throw new InvalidOperationException("The control-plane stand-in did not start: " + string.Join('\n', Console));
            }
            Thread.Sleep(100);
        }

        Environment.SetEnvironmentVariable("JALNORIA_CONTROL_PLANE_URL", ControlPlaneUrl);
        Environment.SetEnvironmentVariable("JALNORIA_POLICY_KEYS_FILE", keysFile);
        Environment.SetEnvironmentVariable("JALNORIA_SERVICE_HELPER", Path.Combine(TestApp.RepositoryRoot, "stubs", "service-helper"));
        Environment.SetEnvironmentVariable("JALNORIA_SERVICE_HELPER_STATE", _state);
    }

    public string ControlPlaneUrl { get; }

    public IReadOnlyList<string> Console
    {
        get { lock (_console) return _console.ToList(); }
    }

    /// <summary>
    /// The administrator's approval of this machine's device, as an operator would give it.
    /// </summary>
    public async Task ApproveThisDeviceAsync()
    {
        using var client = new HttpClient();
        var deviceId = new DeviceInfoProvider().GetDeviceInfo().DeviceId;
        using var response = await client.PostAsync($"{ControlPlaneUrl}admin/devices/{deviceId}/approve", null);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Stops the tunnel-service stand-in that the helper started, as if it had never been installed.
    /// </summary>
    public void UninstallTunnelService()
    {
        var pidFile = Path.Combine(_state, "tunnel.pid");
        if (File.Exists(pidFile) && int.TryParse(File.ReadAllText(pidFile), out var pid))
        {
            try
            {
                using var tunnel = Process.GetProcessById(pid);
                tunnel.Kill(entireProcessTree: true);
                tunnel.WaitForExit(10_000);
            }
            catch (ArgumentException)
            {
            }
            File.Delete(pidFile);
        }
    }

    public void Dispose()
    {
        UninstallTunnelService();
        _controlPlane.Kill(entireProcessTree: true);
        _controlPlane.WaitForExit(10_000);
        _controlPlane.Dispose();
    }

    private static string StubPath(string name)
    {
        var output = Path.Combine(TestApp.RepositoryRoot, "stubs", name, "bin");
        return Directory.GetFiles(output, name + ".dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .First();
    }

    private static bool Answers(HttpClient client, string url)
    {
        try
        {
            using var response = client.GetAsync(url).GetAwaiter().GetResult();
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }
}

[CollectionDefinition(Name)]
public sealed class StandInsCollection : ICollectionFixture<StandIns>
{
    public const string Name = "stand-ins";
}
