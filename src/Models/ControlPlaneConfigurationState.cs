/*
 * Names four control-plane configuration states, from waiting for approval to disabled.
 */
namespace JalnoRia.Windows.Models;

public enum ControlPlaneConfigurationState
{
    WaitingForApproval,
    GettingConfig,
    Ready,
    Disabled
}
