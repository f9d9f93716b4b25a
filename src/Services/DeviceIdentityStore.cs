using System.Security.Cryptography;
using System.Text.Json;

namespace JalnoRia.Windows.Services;

/// <summary>
/// Keeps one private key and key id per device identifier in the app's data directory. The key
/// file is created readable and writable by the user alone, and once written it is never replaced,
/// so the control plane keeps seeing the key it enrolled.
/// </summary>
public sealed class DeviceIdentityStore : IDeviceIdentityStore
{
    public Task<bool> ExistsAsync(string deviceIdentifier, CancellationToken cancellationToken) =>
        Task.FromResult(File.Exists(KeyPath(deviceIdentifier)));

    public async Task<DeviceIdentity> LoadOrCreateAsync(string deviceIdentifier, CancellationToken cancellationToken)
    {
        var path = KeyPath(deviceIdentifier);
        var key = ECDsa.Create();
        try
        {
            if (File.Exists(path))
            {
                var stored = JsonSerializer.Deserialize<StoredDeviceKey>(await File.ReadAllBytesAsync(path, cancellationToken))
                    ?? throw new InvalidDataException("The device key file is empty.");
                key.ImportPkcs8PrivateKey(Convert.FromBase64String(stored.PrivateKeyPkcs8Base64), out _);
                return new DeviceIdentity(deviceIdentifier, stored.KeyId, key);
            }

            key.GenerateKey(ECCurve.NamedCurves.nistP256);
            var created = new StoredDeviceKey(Guid.NewGuid(), Convert.ToBase64String(key.ExportPkcs8PrivateKey()));
            Directory.CreateDirectory(AppPaths.DataDirectory);
            // CreateNew fails rather than overwrite a key that appeared meanwhile.
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows())
            {
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            }

            await using (var stream = new FileStream(path, options))
            {
                await JsonSerializer.SerializeAsync(stream, created, cancellationToken: cancellationToken);
            }

            return new DeviceIdentity(deviceIdentifier, created.KeyId, key);
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    private static string KeyPath(string deviceIdentifier) =>
        Path.Combine(AppPaths.DataDirectory, $"{deviceIdentifier}.key.json");

    private sealed record StoredDeviceKey(Guid KeyId, string PrivateKeyPkcs8Base64);
}
