/*
 * Records for a signed policy lease: a payload giving device, effective status, issue and expiry
 * times, policy version and profile list, alongside its base64url text, key id, algorithm and
 * signature.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalnoRia.Windows.Models;

public sealed record PolicyLeaseProfile(Guid ProfileId, string Name, long Revision);

public sealed record PolicyLeasePayload(
    string DeviceIdentifier,
    string EffectiveStatus,
    DateTimeOffset IssuedAt,
    DateTimeOffset ValidUntil,
    long PolicyVersion,
    IReadOnlyList<PolicyLeaseProfile> Profiles);

public sealed record SignedPolicyLease(
    PolicyLeasePayload Payload,
    string PayloadBase64Url,
    string KeyId,
    string Algorithm,
    string Signature,
    string? DevelopmentPublicKeySpki = null);
