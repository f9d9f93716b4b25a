using JalnoRia.Windows.Models;

namespace JalnoRia.Windows.Services;

/// <summary>
/// Maps the service's disconnect reason to the kind the user is told about. The service names the
/// kind in any letter case; anything else counts as the process having exited.
/// </summary>
public static class VpnDisconnectReasonClassifier
{
    public static VpnDisconnectReasonKind Classify(ServiceStatus status) =>
        Enum.GetValues<VpnDisconnectReasonKind>().FirstOrDefault(
            kind => string.Equals(kind.ToString(), status.LastDisconnectReason, StringComparison.OrdinalIgnoreCase),
            VpnDisconnectReasonKind.ProcessExited);
}
