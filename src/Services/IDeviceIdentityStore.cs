/*
 * Declares cancellable async lookup and load-or-create of a device identity by identifier.
 */
namespace JalnoRia.Windows.Services;

public interface IDeviceIdentityStore
{
    Task<bool> ExistsAsync(string deviceIdentifier, CancellationToken cancellationToken);

    Task<DeviceIdentity> LoadOrCreateAsync(
        string deviceIdentifier,
        CancellationToken cancellationToken);
}
