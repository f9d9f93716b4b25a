/*
 * Downloads a remote configuration as text through one HTTP client that uses the system proxy and
 * a 20-second timeout.
 */
namespace JalnoRia.Windows.Services;

public sealed class RemoteConfigClient
{
    private readonly HttpClient _httpClient;

    public async Task<string> DownloadAsync(string url, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(url, cancellationToken);
        // Non-success statuses throw here, so callers never receive an error body as content.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellationToken);
    }

    public RemoteConfigClient() => _httpClient = new HttpClient(new HttpClientHandler { UseProxy = true }) { Timeout = TimeSpan.FromSeconds(20) };
}
