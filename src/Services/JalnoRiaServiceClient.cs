/*
 * Sends start, stop and status requests to a local HTTP service at a fixed loopback base address
 * and turns each JSON reply into a ServiceStatus. Start and stop pass the reply through
 * EnsureSuccessAsync, which turns a non-success status into an InvalidOperationException carrying
 * the code and body text. Status relies on GetFromJsonAsync to throw on failure instead. A null
 * JSON body yields a default ServiceStatus rather than null.
 */
using System.Net.Http.Json;
using JalnoRia.Windows.Models;

namespace JalnoRia.Windows.Services;

public sealed class JalnoRiaServiceClient
{
    /// <summary>
    /// The trailing slash on the base address makes relative paths such as "start" resolve beneath
    /// it rather than replace its last segment.
    /// </summary>
    private readonly HttpClient _httpClient = new()
    {
        BaseAddress = new Uri("http://127.0.0.1:18083/jalnoria-corp/"),
        Timeout = TimeSpan.FromSeconds(10)
    };

    public async Task<ServiceStatus> StartAsync(string configJson, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            "start",
            new ServiceStartRequest { ConfigJson = configJson },
            cancellationToken);

        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ServiceStatus>(cancellationToken)
               ?? new ServiceStatus();
    }

    public async Task<ServiceStatus> StopAsync(CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsync("stop", null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ServiceStatus>(cancellationToken)
               ?? new ServiceStatus();
    }

    public async Task<ServiceStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        return await _httpClient.GetFromJsonAsync<ServiceStatus>("status", cancellationToken)
               ?? new ServiceStatus();
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var detail = await response.Content.ReadAsStringAsync(cancellationToken);
        // A 500 reply with an empty body gives "Service returned 500 Internal Server Error."; any
        // body text replaces the reason phrase.
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(detail)
            ? $"Service returned {(int)response.StatusCode} {response.ReasonPhrase}."
            : $"Service returned {(int)response.StatusCode}: {detail}");
    }
}
