/*
 * Names five service registration statuses, from NotRegistered through Unknown.
 */
namespace JalnoRia.Windows.Services;

public enum ServiceRegistrationStatus
{
    NotRegistered,
    Enabled,
    RequiresApproval,
    NotFound,
    Unknown
}
