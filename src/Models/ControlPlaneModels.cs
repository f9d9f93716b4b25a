using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalnoRia.Windows.Models;

public sealed record ControlPlaneSyncResponse(
    string DeviceStatus,
    string UserStatus,
    string ConfigurationState,
    bool ConfigurationReady,
    long ConfigurationVersion,
    IReadOnlyList<ControlPlaneProfileManifest> Profiles,
    SignedPolicyLease? PolicyLease = null)
{
    /// <summary>
    /// Derived from the status strings, so it is never read from or written to JSON.
    /// </summary>
    [JsonIgnore]
    public ControlPlaneConfigurationState State
    {
        get
        {
            // Disabled on either the device or the user wins over everything, even a pending
            // approval. Comparisons ignore case.
            if (string.Equals(DeviceStatus, "Disabled", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(UserStatus, "Disabled", StringComparison.OrdinalIgnoreCase))
            {
                return ControlPlaneConfigurationState.Disabled;
            }

            if (string.Equals(DeviceStatus, "WaitingForApproval", StringComparison.OrdinalIgnoreCase))
            {
                return ControlPlaneConfigurationState.WaitingForApproval;
            }

            // Ready needs both the state string and the flag. "Ready" with false, or true with
            // another state, reports GettingConfig.
            return string.Equals(ConfigurationState, "Ready", StringComparison.OrdinalIgnoreCase) && ConfigurationReady
                ? ControlPlaneConfigurationState.Ready
                : ControlPlaneConfigurationState.GettingConfig;
        }
    }
}

public sealed record ProfileReconciliationResult(
    int Added,
    int Updated,
    int Removed,
    bool Changed);

/// <summary>
/// One entry of the published profile list in a sync response; the policy lease signs the same
/// id, name and revision.
/// </summary>
public sealed record ControlPlaneProfileManifest(Guid ProfileId, string Name, long Revision);

/// <summary>
/// A published profile with the address of its sing-box config.
/// </summary>
public sealed record ControlPlaneProfile(Guid ProfileId, string Name, long Revision, string SourceUrl);

public sealed record EnrollmentResponse(string DeviceStatus);
