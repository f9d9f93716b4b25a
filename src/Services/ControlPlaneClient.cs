/*
 * Talks to a remote control plane for this device: it enrolls the device with an enrollment token,
 * fetches sync state, downloads published profiles and reports when connection sessions start and
 * end. Each network call reads device info, loads or creates the device's key identity from the
 * store, and builds its request through CreateSignedRequest. That method hashes the body and signs
 * a canonical string, then copies the signed values into headers. Responses pass through
 * EnsureSuccessAsync, which turns failures into ControlPlaneException, and ReadRequiredAsync,
 * which rejects a null JSON body. The base address comes from an environment variable when it
 * passes the scheme check, else a built-in default.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using JalnoRia.Windows.Models;

namespace JalnoRia.Windows.Services;

/// <summary>
/// Dispose disposes the HttpClient whether it was created here or passed in, so a caller that
/// passes a client gives up its lifetime.
/// </summary>
public sealed class ControlPlaneClient : IDisposable
{
    public static readonly Uri DefaultBaseAddress = new("https://control-plane.example/");
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reads, so the anonymous payload member
    /// DeviceId is sent as deviceId.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly IDeviceIdentityStore _identityStore;
    private readonly IDeviceInfoProvider _deviceInfoProvider;

    public ControlPlaneClient(
        HttpClient? httpClient = null,
        IDeviceIdentityStore? identityStore = null,
        IDeviceInfoProvider? deviceInfoProvider = null)
    {
        // The default client bypasses any system proxy, and SendAsync fails once a request runs
        // past 20 seconds.
        _httpClient = httpClient ?? new HttpClient(new HttpClientHandler { UseProxy = false })
        {
            BaseAddress = ResolveBaseAddress(),
            Timeout = TimeSpan.FromSeconds(20)
        };
        // An injected client without a BaseAddress gets the resolved one, since the relative
        // request paths below cannot be sent without it.
        _httpClient.BaseAddress ??= ResolveBaseAddress();
        _identityStore = identityStore ?? new DeviceIdentityStore();
        _deviceInfoProvider = deviceInfoProvider ?? new DeviceInfoProvider();
    }

    public async Task<EnrollmentResponse> EnrollAsync(string enrollmentToken, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(enrollmentToken))
        {
            throw new ArgumentException("Enrollment token is required.", nameof(enrollmentToken));
        }

        var info = _deviceInfoProvider.GetDeviceInfo();
        // The identity is disposed when the method returns; its identifier, key id and SPKI public
        // key go into the payload.
        using var identity = await _identityStore.LoadOrCreateAsync(info.DeviceId, cancellationToken);
        var payload = new
        {
            DeviceId = identity.DeviceIdentifier,
            KeyId = identity.KeyId,
            PublicKeySpkiBase64 = identity.PublicKeySpkiBase64,
            HostName = info.HostName,
            Platform = OperatingSystem.IsMacOS() ? "macOS" : "Windows",
            OperatingSystem = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            DeviceArchitecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
            ClientVersion = GetClientVersion(),
            Inventory = new
            {
                InventoryVersion = 1,
                info.UserName,
                Adapters = info.NetworkAdapters,
                info.LocalIpAddresses
            }
        };

        using var request = CreateSignedRequest(HttpMethod.Post, "api/client/v1/enrollments", payload, identity);
        // The Authorization header is added after signing and is not part of the canonical string,
        // so the signature does not cover the token.
        request.Headers.TryAddWithoutValidation("Authorization", $"Enrollment {enrollmentToken.Trim()}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadRequiredAsync<EnrollmentResponse>(response, cancellationToken);
    }

    /// <summary>
    /// Makes no network call; the answer comes only from the identity store, keyed by the
    /// provider's device id.
    /// </summary>
    public Task<bool> HasDeviceIdentityAsync(CancellationToken cancellationToken)
    {
        var info = _deviceInfoProvider.GetDeviceInfo();
        return _identityStore.ExistsAsync(info.DeviceId, cancellationToken);
    }

    public async Task<ControlPlaneSyncResponse> SyncAsync(CancellationToken cancellationToken)
    {
        var info = _deviceInfoProvider.GetDeviceInfo();
        using var identity = await _identityStore.LoadOrCreateAsync(info.DeviceId, cancellationToken);
        using var request = CreateSignedRequest(HttpMethod.Get, "api/client/v1/sync", payload: null, identity);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // A 403 is read as a sync response rather than thrown. A literal null body still raises
        // ControlPlaneException, and malformed JSON raises the serializer's exception.
        if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            var blocked = await ReadRequiredAsync<ControlPlaneSyncResponse>(response, cancellationToken);
            // When DeviceStatus is "waitingforapproval" in any letter case, ConfigurationState
            // becomes "WaitingForApproval"; otherwise the server value stays. A null profile list
            // becomes empty so callers can iterate it.
            return blocked with
            {
                ConfigurationState = string.Equals(blocked.DeviceStatus, "WaitingForApproval", StringComparison.OrdinalIgnoreCase)
                    ? "WaitingForApproval"
                    : blocked.ConfigurationState,
                Profiles = blocked.Profiles ?? Array.Empty<ControlPlaneProfileManifest>()
            };
        }

        // Every other non-success status throws here before the body is parsed.
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadRequiredAsync<ControlPlaneSyncResponse>(response, cancellationToken);
    }

    public async Task<IReadOnlyList<ControlPlaneProfile>> DownloadPublishedProfilesAsync(
        ControlPlaneSyncResponse sync,
        CancellationToken cancellationToken)
    {
        // Anything but Ready yields an empty list without a request.
        if (sync.State != ControlPlaneConfigurationState.Ready)
        {
            return Array.Empty<ControlPlaneProfile>();
        }

        var profiles = new List<ControlPlaneProfile>(sync.Profiles.Count);
        // Profiles are fetched one after another in manifest order, and any failure throws,
        // discarding the profiles already downloaded.
        foreach (var manifest in sync.Profiles)
        {
            // Each iteration reloads device info and the identity, and each request gets its own
            // timestamp and nonce.
            var info = _deviceInfoProvider.GetDeviceInfo();
            using var identity = await _identityStore.LoadOrCreateAsync(info.DeviceId, cancellationToken);
            using var request = CreateSignedRequest(
                HttpMethod.Get,
                $"api/client/v1/profiles/{manifest.ProfileId:D}",
                payload: null,
                identity);
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, cancellationToken);
            profiles.Add(await ReadRequiredAsync<ControlPlaneProfile>(response, cancellationToken));
        }

        return profiles;
    }

    public async Task StartConnectionSessionAsync(
        Guid sessionId,
        Guid profileId,
        DateTimeOffset startedAt,
        CancellationToken cancellationToken)
    {
        var info = _deviceInfoProvider.GetDeviceInfo();
        using var identity = await _identityStore.LoadOrCreateAsync(info.DeviceId, cancellationToken);
        var payload = new { SessionId = sessionId, ProfileId = profileId, StartedAt = startedAt };
        using var request = CreateSignedRequest(HttpMethod.Post, "api/client/v1/connection-sessions", payload, identity);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // No response body is read; only the status is checked.
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task DisconnectConnectionSessionAsync(
        Guid sessionId,
        DateTimeOffset endedAt,
        long downloadedBytes,
        long uploadedBytes,
        CancellationToken cancellationToken)
    {
        var info = _deviceInfoProvider.GetDeviceInfo();
        using var identity = await _identityStore.LoadOrCreateAsync(info.DeviceId, cancellationToken);
        var payload = new
        {
            EndedAt = endedAt,
            DownloadedBytes = Math.Max(0, downloadedBytes),
            UploadedBytes = Math.Max(0, uploadedBytes)
        };
        using var request = CreateSignedRequest(
            HttpMethod.Post,
            $"api/client/v1/connection-sessions/{sessionId:D}/disconnect",
            payload,
            identity);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    internal static HttpRequestMessage CreateSignedRequest(
        HttpMethod method,
        string relativePath,
        object? payload,
        DeviceIdentity identity)
    {
        // With no payload the body is empty, and its SHA-256 is still hashed and sent, so a GET
        // carries the hash of zero bytes.
        var body = payload is null ? Array.Empty<byte>() : JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
        // All leading slashes collapse into one, so "//api/x" and "api/x" both sign as "/api/x".
        var path = "/" + relativePath.TrimStart('/');
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // 16 random bytes give 24 Base64 characters with "==" padding, trimmed to 22.
        var nonce = Base64UrlEncode(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        // A 32-byte SHA-256 digest encodes to 43 characters after its single "=" is trimmed.
        var contentHash = Base64UrlEncode(System.Security.Cryptography.SHA256.HashData(body));
        // Eight fields are joined by line feeds with no trailing newline. The method is
        // upper-cased, so any change to field order, case or separator changes the signed bytes.
        var canonical = string.Join(
            '\n',
            "VALLALIO1",
            method.Method.ToUpperInvariant(),
            path,
            identity.DeviceIdentifier,
            identity.KeyId.ToString(),
            timestamp.ToString(CultureInfo.InvariantCulture),
            nonce,
            contentHash);
        var signature = identity.Sign(Encoding.UTF8.GetBytes(canonical));

        // The URI stays relative and is resolved against the client's BaseAddress at send time.
        var request = new HttpRequestMessage(method, relativePath);
        if (payload is not null)
        {
            // The exact bytes that were hashed are sent, so the content hash header matches the
            // body.
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }

        // TryAddWithoutValidation skips header format checks. Each value equals the one placed in
        // the canonical string.
        request.Headers.TryAddWithoutValidation("X-VALLALIO-Device-Id", identity.DeviceIdentifier);
        request.Headers.TryAddWithoutValidation("X-VALLALIO-Key-Id", identity.KeyId.ToString());
        request.Headers.TryAddWithoutValidation("X-VALLALIO-Timestamp", timestamp.ToString(CultureInfo.InvariantCulture));
        request.Headers.TryAddWithoutValidation("X-VALLALIO-Nonce", nonce);
        request.Headers.TryAddWithoutValidation("X-VALLALIO-Content-SHA256", contentHash);
        request.Headers.TryAddWithoutValidation("X-VALLALIO-Signature", Base64UrlEncode(signature));
        return request;
    }

    private static async Task<T> ReadRequiredAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // ReadFromJsonAsync yields null only for a literal JSON null; an empty or malformed body
        // throws from the serializer instead.
        var value = await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken);
        return value ?? throw new ControlPlaneException("Control plane returned an empty response.", response.StatusCode);
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // For a 404 with {"title":"Not found"} the message becomes "Control plane request failed
        // (404): Not found".
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        var detail = ExtractProblemDetail(body);
        // Long details, such as an HTML error page, are cut to their first 500 characters.
        if (detail.Length > 500)
        {
            detail = detail[..500];
        }

        throw new ControlPlaneException(
            $"Control plane request failed ({(int)response.StatusCode}): {detail}",
            response.StatusCode);
    }

    private static string ExtractProblemDetail(string responseBody)
    {
        // A blank body gets a fixed message instead of an empty detail.
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            return "The control plane rejected the request.";
        }

        try
        {
            using var document = JsonDocument.Parse(responseBody);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                // Properties are tried in this order, and the first non-blank string wins, so
                // "detail" beats "title".
                foreach (var propertyName in new[] { "detail", "error", "title" })
                {
                    if (document.RootElement.TryGetProperty(propertyName, out var propertyValue)
                        && propertyValue.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(propertyValue.GetString()))
                    {
                        return propertyValue.GetString()!;
                    }
                }
            }
        }
        catch (JsonException)
        {
        }

        // Also reached for JSON that is not an object or has none of the three properties.
        return responseBody;
    }

    internal static Uri ResolveBaseAddress()
    {
        var value = Environment.GetEnvironmentVariable("JALNORIA_CONTROL_PLANE_URL");
        // Because && binds tighter than ||, this rejects an unparsable or unset value, or any
        // scheme other than HTTPS unless it is plain HTTP on a loopback host.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
                && !(uri.IsLoopback && uri.Scheme == Uri.UriSchemeHttp))
        {
            return DefaultBaseAddress;
        }

        // A trailing slash is added so a base ending in /cp resolves "api/x" under /cp/ instead of
        // replacing cp.
        return uri.AbsoluteUri.EndsWith('/') ? uri : new Uri(uri.AbsoluteUri + "/");
    }

    private static string GetClientVersion()
        => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";

    /// <summary>
    /// Produces the URL-safe Base64 alphabet without padding.
    /// </summary>
    private static string Base64UrlEncode(ReadOnlySpan<byte> bytes)
        => Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    public void Dispose() => _httpClient.Dispose();
}

/// <summary>
/// Carries the HTTP status of the failed or empty response alongside the message.
/// </summary>
public sealed class ControlPlaneException : Exception
{
    public ControlPlaneException(string message, System.Net.HttpStatusCode statusCode)
        : base(message)
    {
        StatusCode = statusCode;
    }

    public System.Net.HttpStatusCode StatusCode { get; }
}
