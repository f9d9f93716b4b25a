using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using JalnoRia.Windows;
using JalnoRia.Windows.Models;
using JalnoRia.Windows.Services;
using Xunit;
using static JalnoRia.Corp.Mac.Tests.TestApp;

namespace JalnoRia.Corp.Mac.Tests;

/// <summary>
/// Validate, connect and disconnect, the live status, installing the service and updating the app,
/// against the tunnel-service stand-in that the service-manager helper starts.
/// </summary>
[Collection(StandInsCollection.Name)]
public sealed class ServiceJobTests(StandIns standIns)
{
    internal static string OfficeConfig(string ruleSetBase) =>
        File.ReadAllText(Path.Combine(RepositoryRoot, "stubs", "ControlPlane", "data", "configs", "office-vless.json"))
            .Replace("{{base}}", ruleSetBase);

    /// <summary>
    /// A new user with one personal profile whose config was validated before, so Connect uses the
    /// cached config; its rule sets are downloaded from ruleSetBase.
    /// </summary>
    internal static async Task<MainWindow> OpenWithValidatedProfileAsync(string ruleSetBase)
    {
        var window = await OpenWithProfileAsync(new ProfileEntry
        {
            Id = "lab", Name = "Lab", Url = "https://lab.example/config.json", CachedConfigJson = OfficeConfig(ruleSetBase)
        });
        await WaitUntilAsync(() => Equals(ButtonNamed(window, "ConnectionButton").Content, "Connect"));
        return window;
    }

    /// <summary>
    /// A new user whose only profile, selected, is this one.
    /// </summary>
    private static async Task<MainWindow> OpenWithProfileAsync(ProfileEntry profile)
    {
        NewUser();
        await SaveSettingsAsync(new AppSettings { Profiles = [profile], LastSelectedProfileId = profile.Id });
        return await OpenWindowAsync();
    }

    internal static Task InstallServiceAsync() => new ServiceInstaller().InstallAsync(CancellationToken.None);

    [AvaloniaFact]
    public async Task InstallingTheService_TurnsServiceUnavailableIntoConnect()
    {
        standIns.UninstallTunnelService();
        NewUser();
        var window = await OpenWindowAsync();
        var connection = ButtonNamed(window, "ConnectionButton");
        var install = ButtonNamed(window, "InstallServiceButton");
        await WaitUntilAsync(() => Equals(connection.Content, "Service unavailable"));
        Assert.Equal("Install Service", install.Content);

        Click(install);
        await WaitUntilAsync(() => Equals(connection.Content, "Connect") && connection.IsEnabled);

        Assert.False(install.IsVisible);
        Assert.Equal(ServiceRegistrationStatus.Enabled, await new ServiceInstaller().GetRegistrationStatusAsync(CancellationToken.None));
        window.Close();
    }

    [AvaloniaFact]
    public async Task ValidatingTheSelectedProfile_LogsItsSummaryAndCachesTheNormalizedConfig()
    {
        var window = await OpenWithProfileAsync(new ProfileEntry { Id = "office", Name = "Office", Url = standIns.ControlPlaneUrl + "configs/office-vless.json" });

        Click(ButtonNamed(window, "ValidateProfileButton"));
        await WaitUntilAsync(() => Logs(window).Any(line => line.EndsWith("Profile validated and ready.")));

        Assert.Contains(Logs(window), line => line.EndsWith("Protocol: VLESS; server: vpn.corp.example:443"));
        Assert.Contains(Logs(window), line => line.EndsWith("Rule sets: corp-domains"));
        var cached = LoadSettings().Profiles.Single().CachedConfigJson!;
        Assert.Contains("\"default_domain_resolver\": \"local-dns\"", cached);
        Assert.DoesNotContain("download_detour", cached);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ValidatingAFileThatIsNoVpnConfig_RejectsItAndCachesNothing()
    {
        var window = await OpenWithProfileAsync(new ProfileEntry { Id = "wrong", Name = "Wrong", Url = standIns.ControlPlaneUrl + "rule-sets/corp-domains.json" });

        Click(ButtonNamed(window, "ValidateProfileButton"));
        await WaitUntilAsync(() => Logs(window).Any(line => line.EndsWith("ERROR: Profile rejected.")));

        Assert.Contains(Logs(window), line => line.EndsWith("- Config must contain outbounds."));
        Assert.Null(LoadSettings().Profiles.Single().CachedConfigJson);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ConnectingAndDisconnectingAManagedProfile_ReportsTheSessionToTheControlPlane()
    {
        NewUser();
        await InstallServiceAsync();
        var window = await OpenWindowAsync();
        await ControlPlaneJobTests.EnrolAndApproveAsync(window, standIns);
        Click(ButtonNamed(window, "RequestProfilesButton"));
        var list = window.Get<ListBox>("ProfilesList");
        await WaitUntilAsync(() => list.ItemCount == 2);
        list.SelectedIndex = 1;
        var connection = ButtonNamed(window, "ConnectionButton");
        await WaitUntilAsync(() => Equals(connection.Content, "Connect"));
        var consoleBefore = standIns.Console.Count;

        Click(connection);
        await WaitUntilAsync(() => Text(window, "ConnectionStatusText") == "Connected");
        Assert.Equal("Disconnect", connection.Content);
        Assert.Contains("disconnectAction", connection.Classes);
        await WaitUntilAsync(() => standIns.Console.Skip(consoleBefore).Any(line => line.Contains(" started: device ")));

        Click(connection);
        await WaitUntilAsync(() => Text(window, "ConnectionStatusText") == "Disconnected");
        await WaitUntilAsync(() => standIns.Console.Skip(consoleBefore).Any(line => line.Contains(" bytes down, ")));
        await WaitUntilAsync(() => LoadSettings().ConnectionSessions.Count == 0);
        window.Close();
    }

    [AvaloniaFact]
    public async Task WhileConnected_ThePollShowsDurationTrafficResourcesAndRates()
    {
        await InstallServiceAsync();
        var window = await OpenWithValidatedProfileAsync(standIns.ControlPlaneUrl);
        var connection = ButtonNamed(window, "ConnectionButton");

        Click(connection);
        await WaitUntilAsync(() => Text(window, "DurationText") != "00:00:00"
            && Text(window, "NetworkUsageText") != "0 B / 0 B"
            && Text(window, "ResourceUsageText") != "0.0% / 0 MB"
            && Text(window, "DownloadRateText") != "0 B/s");

        Click(connection);
        await WaitUntilAsync(() => Text(window, "DurationText") == "00:00:00" && Text(window, "DownloadRateText") == "0 B/s");
        window.Close();
    }

    [AvaloniaFact]
    public async Task ARuleSetThatCannotBeDownloaded_IsReportedAsAnUnexpectedDisconnect()
    {
        await InstallServiceAsync();
        var window = await OpenWithValidatedProfileAsync(standIns.ControlPlaneUrl + "missing/");

        Click(ButtonNamed(window, "ConnectionButton"));
        await WaitUntilAsync(() => Logs(window).Any(line => line.EndsWith("VPN disconnected unexpectedly.")));

        Assert.Contains(Logs(window), line => line.EndsWith("Reason: Could not download the VPN routing rule-set."));
        Assert.Contains(Logs(window), line => line.EndsWith("sing-box exit code: 1."));
        await WaitUntilAsync(() => Text(window, "ConnectionStatusText") == "Disconnected");
        window.Close();
    }

    [AvaloniaFact]
    public async Task AnOutdatedService_AsksForAnUpdateThatTheAppUpdateInstalls()
    {
        Environment.SetEnvironmentVariable("JALNORIA_SERVICE_VERSION", "1.2.0");
        try
        {
            await InstallServiceAsync();
        }
        finally
        {
            Environment.SetEnvironmentVariable("JALNORIA_SERVICE_VERSION", null);
        }
        NewUser();
        var window = await OpenWindowAsync();
        var connection = ButtonNamed(window, "ConnectionButton");
        var update = ButtonNamed(window, "AppUpdateButton");
        await WaitUntilAsync(() => Equals(connection.Content, "Service update required (1.2.0)"));
        Assert.Equal("Update Service", ButtonNamed(window, "InstallServiceButton").Content);

        Click(update);
        Assert.Equal(("Updating", false), (update.Content, update.IsEnabled));
        var message = await DialogAsync(window);
        Assert.Contains(Descendants<TextBlock>(message), line => line.Text == "Update installed. Do not forget to turn VPN on again.");
        Click(DialogButton(message, "OK"));

        await WaitUntilAsync(() => Equals(update.Content, "Update") && Equals(connection.Content, "Connect"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task ConnectingWithNothingSelected_AsksForAProfile()
    {
        NewUser();
        var window = await OpenWindowAsync();

        Click(ButtonNamed(window, "ConnectionButton"));

        await WaitUntilAsync(() => Logs(window).Any(line => line.EndsWith("Select a profile first.")));
        Assert.Equal("Disconnected", Text(window, "ConnectionStatusText"));
        window.Close();
    }

    [Fact]
    public void DisconnectReason_IsTheNamedKindInAnyCaseElseTheProcessExited()
    {
        VpnDisconnectReasonKind Classify(string? reason) =>
            VpnDisconnectReasonClassifier.Classify(new ServiceStatus { LastDisconnectReason = reason });

        Assert.Equal(VpnDisconnectReasonKind.RuleSetDownloadFailed, Classify("rulesetdownloadFAILED"));
        Assert.Equal(VpnDisconnectReasonKind.StandaloneConflict, Classify("StandaloneConflict"));
        Assert.Equal(VpnDisconnectReasonKind.ProcessExited, Classify("1"));
        Assert.Equal(VpnDisconnectReasonKind.ProcessExited, Classify(null));
    }

    [Fact]
    public async Task ServiceManagerHelper_StatusIsReadByNameAndAFailureCarriesItsMessage()
    {
        var helper = Environment.GetEnvironmentVariable("JALNORIA_SERVICE_HELPER");
        var script = Path.Combine(Directory.CreateTempSubdirectory("jalnoria-helper-").FullName, "helper");
        File.WriteAllText(script, "#!/bin/sh\n[ \"$1\" = status ] && { echo requiresapproval; exit 0; }\necho \"$1 was refused by the administrator\" >&2\nexit 3\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("JALNORIA_SERVICE_HELPER", script);
        try
        {
            var installer = new ServiceInstaller();
            Assert.Equal(ServiceRegistrationStatus.RequiresApproval, await installer.GetRegistrationStatusAsync(CancellationToken.None));
            var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => installer.InstallAsync(CancellationToken.None));
            Assert.Equal("install was refused by the administrator", failure.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("JALNORIA_SERVICE_HELPER", helper);
        }
    }

    [Fact]
    public void Validator_ChecksEachProtocolByItsOwnRules()
    {
        var validator = new SingBoxConfigValidator();
        var routedToProxy = OfficeConfig("https://rules.example/").Replace("\"final\": \"direct\"", "\"final\": \"proxy\"");
        Assert.Equal(["route.final must be direct."], validator.Validate(routedToProxy).Errors);
        var ruleAsPlainTag = OfficeConfig("https://rules.example/")
            .Replace("{ \"rule_set\": \"corp-domains\", \"action\": \"route\", \"outbound\": \"proxy\" }", "\"corp-domains\"");
        Assert.Equal(["At least one route rule must route a remote rule_set to an outbound."], validator.Validate(ruleAsPlainTag).Errors);

        var shadowsocks = """
            {"outbounds":[{"type":"shadowsocks","tag":"proxy","server":"ss.example","server_port":8388,"method":"rc4-md5","password":"x"}],
             "route":{"final":"missing","rules":[{"outbound":"proxy"}]}}
            """;
        Assert.Equal(
            ["Shadowsocks outbound must use a supported authenticated encryption method.", "route.final must reference an existing outbound tag."],
            validator.Validate(shadowsocks).Errors);
    }
}
