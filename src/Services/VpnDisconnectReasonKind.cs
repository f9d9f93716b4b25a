/*
 * Names three kinds of reason that can accompany a VPN disconnect.
 */
namespace JalnoRia.Windows.Services;

public enum VpnDisconnectReasonKind
{
    ProcessExited,
    RuleSetDownloadFailed,
    StandaloneConflict
}
