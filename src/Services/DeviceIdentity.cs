using System.Security.Cryptography;

namespace JalnoRia.Windows.Services;

/// <summary>
/// The device's signing key for control-plane requests. It signs in the fixed r||s form, the same
/// ECDSA P-256 / SHA-256 form that PolicyLeaseValidator verifies, so both sides of the protocol use
/// one signature format. Disposing it releases the private key.
/// </summary>
public sealed class DeviceIdentity : IDisposable
{
    private readonly ECDsa _key;

    public DeviceIdentity(string deviceIdentifier, Guid keyId, ECDsa key)
    {
        DeviceIdentifier = deviceIdentifier;
        KeyId = keyId;
        _key = key;
    }

    public string DeviceIdentifier { get; }
    public Guid KeyId { get; }

    /// <summary>
    /// Standard base64 SubjectPublicKeyInfo, as the control plane stores it at enrollment.
    /// </summary>
    public string PublicKeySpkiBase64 => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

    public byte[] Sign(byte[] data) =>
        _key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    public void Dispose() => _key.Dispose();
}
