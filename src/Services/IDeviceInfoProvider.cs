/*
 * Declares a synchronous, non-cancellable source of a single DeviceInfo value.
 */
namespace JalnoRia.Windows.Services;

public interface IDeviceInfoProvider
{
    DeviceInfo GetDeviceInfo();
}
