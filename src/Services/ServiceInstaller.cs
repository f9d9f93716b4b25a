using System.Diagnostics;

namespace JalnoRia.Windows.Services;

/// <summary>
/// Reaches the system's service manager through its helper command, named by the
/// JALNORIA_SERVICE_HELPER setting. The helper takes one verb: status prints a
/// ServiceRegistrationStatus name, install registers or updates the background service, update
/// installs the app update with its service, and open-settings shows the system's approval
/// settings. A non-zero exit is an error carrying the helper's own message.
/// </summary>
public sealed class ServiceInstaller
{
    public async Task<ServiceRegistrationStatus> GetRegistrationStatusAsync(CancellationToken cancellationToken)
    {
        var output = (await RunHelperAsync("status", cancellationToken)).Trim();
        return Enum.GetValues<ServiceRegistrationStatus>().FirstOrDefault(
            status => string.Equals(status.ToString(), output, StringComparison.OrdinalIgnoreCase),
            ServiceRegistrationStatus.Unknown);
    }

    public Task InstallAsync(CancellationToken cancellationToken) => RunHelperAsync("install", cancellationToken);

    public Task UpdateAsync(CancellationToken cancellationToken) => RunHelperAsync("update", cancellationToken);

    public Task OpenSettingsAsync(CancellationToken cancellationToken) => RunHelperAsync("open-settings", cancellationToken);

    private static async Task<string> RunHelperAsync(string verb, CancellationToken cancellationToken)
    {
        var helper = Environment.GetEnvironmentVariable("JALNORIA_SERVICE_HELPER");
        if (string.IsNullOrWhiteSpace(helper))
        {
            throw new InvalidOperationException("The service manager helper is not configured (JALNORIA_SERVICE_HELPER).");
        }

        using var process = Process.Start(new ProcessStartInfo(helper, verb)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        }) ?? throw new InvalidOperationException($"The service manager helper could not be started: {helper}");
        // Both streams are drained together so a full error pipe cannot stall the helper.
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        if (process.ExitCode != 0)
        {
            var detail = (await error).Trim();
            throw new InvalidOperationException(detail.Length > 0
                ? detail
                : $"The service manager helper failed to {verb} (exit code {process.ExitCode}).");
        }

        return await output;
    }
}
