/*
 * Checks a signed policy lease from the control plane before its payload is used. Validate runs
 * fixed steps in order: algorithm, trusted key lookup, base64url decoding, an ECDSA P-256
 * signature check, JSON decoding, then checks against the device, approval status, time window,
 * configuration version and profile list. The first failing step decides the result, so later
 * steps never run on data that failed an earlier one. Trusted keys come from the constructor or
 * from a JSON file read once at construction, and they are shared by every Validate call on that
 * instance.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalnoRia.Windows.Models;

namespace JalnoRia.Windows.Services;

public interface IPolicyLeaseValidator
{
    PolicyLeaseValidationResult Validate(SignedPolicyLease response, IReadOnlyList<string> localIpAddresses, DateTimeOffset validatedAt);
}

/// <summary>
/// A failure has a null Payload and a message in Error. A success has the payload and an empty
/// Error.
/// </summary>
public sealed record PolicyLeaseValidationResult(
    PolicyLeaseValidationStatus Status,
    PolicyLeasePayload? Payload,
    string Error)
{
    public bool IsValid => Status == PolicyLeaseValidationStatus.Valid;
}

public sealed class PolicyLeaseValidator
{
    /// <summary>
    /// Web defaults match JSON property names to the payload's properties case-insensitively and
    /// read camelCase names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private const string ExpectedAlgorithm = "ecdsa-p256-sha256";
    /// <summary>
    /// Maps a key id to a base64 SubjectPublicKeyInfo public key; the lease's KeyId picks the
    /// entry.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _trustedKeys;

    /// <summary>
    /// A null argument loads the keys from disk here, once for the life of the instance.
    /// </summary>
    public PolicyLeaseValidator(IReadOnlyDictionary<string, string>? trustedKeys = null)
    {
        _trustedKeys = trustedKeys ?? LoadTrustedKeys();
    }

    public PolicyLeaseValidationResult Validate(
        SignedPolicyLease? lease,
        string deviceIdentifier,
        IReadOnlyCollection<ControlPlaneProfileManifest> profiles,
        long configurationVersion,
        DateTimeOffset now)
    {
        if (lease is null)
        {
            return Invalid("The control plane response did not contain a policy lease.");
        }

        if (!string.Equals(lease.Algorithm, ExpectedAlgorithm, StringComparison.OrdinalIgnoreCase))
        {
            return Invalid("The policy lease algorithm is not supported.");
        }

        // An unknown key id gets the MissingTrustedKey status instead of Invalid, so a missing key
        // is told apart from a bad lease. An empty key table from LoadTrustedKeys makes every
        // lease end here.
        if (!_trustedKeys.TryGetValue(lease.KeyId, out var publicKey))
        {
            return new PolicyLeaseValidationResult(
                PolicyLeaseValidationStatus.MissingTrustedKey,
                null,
                $"No trusted policy public key is configured for key id '{lease.KeyId}'.");
        }

        byte[] payloadBytes;
        byte[] signatureBytes;
        try
        {
            payloadBytes = Base64UrlDecode(lease.PayloadBase64Url);
            signatureBytes = Base64UrlDecode(lease.Signature);
        }
        catch (FormatException exception)
        {
            // Decoding failures are caught here before the try/finally below. By the time the
            // finally runs, both arrays are assigned.
            return Invalid("The policy lease encoding is invalid: " + exception.Message);
        }

        try
        {
            using var algorithm = ECDsa.Create();
            algorithm.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            if (!algorithm.VerifyData(
                    payloadBytes,
                    signatureBytes,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                return Invalid("The policy lease signature is invalid.");
            }

            var payload = JsonSerializer.Deserialize<PolicyLeasePayload>(payloadBytes, JsonOptions);
            if (payload is null)
            {
                return Invalid("The policy lease payload is empty.");
            }

            if (!string.Equals(payload.DeviceIdentifier, deviceIdentifier, StringComparison.Ordinal))
            {
                return Invalid("The policy lease belongs to another device.");
            }

            if (!string.Equals(payload.EffectiveStatus, "Approved", StringComparison.OrdinalIgnoreCase))
            {
                return Invalid("The policy lease does not grant approved access.");
            }

            // Allows up to five minutes of clock skew. A lease issued 4 minutes ahead of now
            // passes, and one issued 6 minutes ahead is rejected.
            if (payload.IssuedAt > now.AddMinutes(5))
            {
                return Invalid("The policy lease issue time is in the future.");
            }

            // A lease whose ValidUntil equals now already counts as expired.
            if (payload.ValidUntil <= now)
            {
                return Invalid("The policy lease has expired.");
            }

            if (payload.PolicyVersion != configurationVersion)
            {
                return Invalid("The policy lease version does not match the published configuration.");
            }

            if (!ProfilesMatch(payload.Profiles, profiles))
            {
                return Invalid("The policy lease profiles do not match the published configuration.");
            }

            return new PolicyLeaseValidationResult(PolicyLeaseValidationStatus.Valid, payload, "");
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or FormatException)
        {
            return Invalid("The policy lease could not be verified: " + exception.Message);
        }
        finally
        {
            // Runs on every return path after decoding, so the decoded payload and signature bytes
            // are wiped once the result is built.
            CryptographicOperations.ZeroMemory(payloadBytes);
            CryptographicOperations.ZeroMemory(signatureBytes);
        }
    }

    /// <summary>
    /// The two lists must have the same count. Each lease profile must then find a manifest entry
    /// with the same ProfileId, the same Revision and an ordinally equal Name.
    /// </summary>
    private static bool ProfilesMatch(
        IReadOnlyCollection<PolicyLeaseProfile> leaseProfiles,
        IReadOnlyCollection<ControlPlaneProfileManifest> profiles)
    {
        if (leaseProfiles.Count != profiles.Count)
        {
            return false;
        }

        var expected = profiles.ToDictionary(item => item.ProfileId);
        return leaseProfiles.All(item =>
            expected.TryGetValue(item.ProfileId, out var profile) &&
            profile.Revision == item.Revision &&
            string.Equals(profile.Name, item.Name, StringComparison.Ordinal));
    }

    /// <summary>
    /// A non-blank JALNORIA_POLICY_KEYS_FILE path overrides the bundled Resources file, which sits
    /// one directory above the application base. The file must hold a "keys" object of id-to-string
    /// pairs, and non-string values are skipped. A missing file, a read or parse error, or a wrong
    /// shape gives an empty table rather than an exception.
    /// </summary>
    private static IReadOnlyDictionary<string, string> LoadTrustedKeys()
    {
        var configuredPath = Environment.GetEnvironmentVariable("JALNORIA_POLICY_KEYS_FILE");
        var bundledPath = Path.GetFullPath(Path.Combine(
            AppContext.BaseDirectory,
            "..",
            "Resources",
            "policy-public-keys.json"));
        var path = !string.IsNullOrWhiteSpace(configuredPath)
            ? configuredPath
            : bundledPath;

        if (!File.Exists(path))
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        try
        {
            using var json = JsonDocument.Parse(File.ReadAllText(path));
            if (!json.RootElement.TryGetProperty("keys", out var keys) ||
                keys.ValueKind != JsonValueKind.Object)
            {
                return new Dictionary<string, string>(StringComparer.Ordinal);
            }

            return keys.EnumerateObject()
                .Where(item => item.Value.ValueKind == JsonValueKind.String)
                .ToDictionary(
                    item => item.Name,
                    item => item.Value.GetString() ?? string.Empty,
                    StringComparer.Ordinal);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Turns base64url into standard base64 and restores the stripped padding. For example, "AQ"
    /// has length 2, becomes "AQ==" and decodes to the single byte 0x01. A length that leaves
    /// remainder 1 gets no padding, so FromBase64String throws FormatException.
    /// </summary>
    private static byte[] Base64UrlDecode(string value)
    {
        var base64 = value
            .Replace('-', '+')
            .Replace('_', '/');
        var paddingLength = base64.Length % 4;
        if (paddingLength == 2)
        {
            base64 += "==";
        }
        else if (paddingLength == 3)
        {
            base64 += "=";
        }

        return Convert.FromBase64String(base64);
    }

    private static PolicyLeaseValidationResult Invalid(string error)
    {
        return new PolicyLeaseValidationResult(PolicyLeaseValidationStatus.Invalid, null, error);
    }
}
