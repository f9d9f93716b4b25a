/*
 * Collects a snapshot of the local machine for a DeviceInfo record: host name, OS version with
 * architecture, user name, and the names and IPv4 addresses of active network adapters.
 * GetDeviceInfo drives the flow: it filters adapters once through GetActiveInterfaces and builds
 * both the adapter list and the address list from that one result. The device id is read from a
 * file in AppPaths.DataDirectory when present and otherwise generated once and written there, so
 * later calls return the same id.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace JalnoRia.Windows.Services;

public sealed class DeviceInfoProvider : IDeviceInfoProvider
{
    public DeviceInfo GetDeviceInfo()
    {
        var hostName = Dns.GetHostName();
        var osVersion = $"{Environment.OSVersion.VersionString} ({RuntimeInformation.OSArchitecture})";
        var adapters = GetActiveInterfaces();
        // An address bound to more than one adapter appears only once in the flattened list.
        var ipAddresses = adapters
            .SelectMany(adapter => adapter.IpAddresses)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new DeviceInfo(
            GetDeviceId(hostName),
            hostName,
            osVersion,
            Environment.UserName,
            [.. adapters.Select(adapter => adapter.Name).Distinct()],
            ipAddresses);
    }

    /// <summary>
    /// Keeps adapters that are up and are neither loopback nor tunnel, reduces each to its IPv4
    /// unicast addresses without loopback ones, then drops any adapter left with no address.
    /// </summary>
    private static DeviceNetworkInterface[] GetActiveInterfaces()
    {
        return [.. NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up &&
                              adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                              adapter.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
            .Select(adapter => new DeviceNetworkInterface(
                adapter.Name,
                [.. adapter.GetIPProperties().UnicastAddresses
                    .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(address => address.Address.ToString())
                    .Where(address => !IPAddress.IsLoopback(IPAddress.Parse(address)))]))
            .Where(adapter => adapter.IpAddresses.Length > 0)];
    }

    /// <summary>
    /// A non-blank stored id wins, so the seed below is used only the first time or after the file
    /// is deleted or emptied.
    /// </summary>
    private static string GetDeviceId(string hostName)
    {
        Directory.CreateDirectory(AppPaths.DataDirectory);
        var idPath = Path.Combine(AppPaths.DataDirectory, "device.id");
        if (File.Exists(idPath))
        {
            var existing = File.ReadAllText(idPath).Trim();
            if (!string.IsNullOrWhiteSpace(existing)) return existing;
        }

        // The random GUID makes the id unrepeatable; the same host and user produce a new id if
        // the file is lost.
        var seed = $"{hostName}|{Environment.UserName}|{Environment.OSVersion.Version}|{Guid.NewGuid():N}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        // Keeps the first 16 hex characters, that is 8 of the 32 hash bytes, after a fixed prefix.
        var id = "vallalio-" + Convert.ToHexString(hash).ToLowerInvariant()[..16];
        File.WriteAllText(idPath, id);
        return id;
    }
}

public sealed record DeviceInfo(
    string DeviceId,
    string HostName,
    string OsVersion,
    string UserName,
    string[] NetworkAdapters,
    string[] LocalIpAddresses);

internal sealed record DeviceNetworkInterface(string Name, string[] IpAddresses);
