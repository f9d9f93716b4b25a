/*
 * Names three policy lease validation outcomes, one of them a missing trusted key.
 */
namespace JalnoRia.Windows.Services;

public enum PolicyLeaseValidationStatus
{
    Valid,
    MissingTrustedKey,
    Invalid
}
