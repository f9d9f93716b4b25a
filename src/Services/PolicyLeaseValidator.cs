using System.Security.Cryptography;
using JalnoRia.Windows.Models;

namespace JalnoRia.Windows.Services;

public interface IPolicyLeaseValidator
{
    PolicyLeaseValidationResult Validate(PolicyLeaseResponse response, IReadOnlyList<string> localIpAddresses, DateTimeOffset validatedAt);
}

public sealed record PolicyLeaseValidationResult(
    PolicyLeaseValidationStatus Status,
    PolicyLeasePayload? Payload,
    string Error)
{
    /// <summary>
    /// Depends only on Status. Payload and Error are not consulted.
    /// </summary>
    public bool IsValid => Status == PolicyLeaseValidationStatus.Valid;
}
