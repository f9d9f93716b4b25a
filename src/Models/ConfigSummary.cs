namespace JalnoRia.Windows.Models;

/// <summary>
/// The few facts about a sing-box config that the log shows after validation. Every field is text,
/// so a missing value can read as "unknown" instead of failing.
/// </summary>
public sealed record ConfigSummary(
    string Protocol,
    string Host,
    string Port,
    string Tls,
    string Transport,
    IReadOnlyList<string> RuleSets);
