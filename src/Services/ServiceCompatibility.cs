/*
 * Flags versions below 1.3.0 for update. For example, "1.2.9" and unparsable strings both return
 * true.
 */
namespace JalnoRia.Windows.Services;

public static class ServiceCompatibility
{
    public static readonly Version RequiredVersion = new(1, 3, 0);
    public static bool RequiresUpdate(string installedVersion) => !Version.TryParse(installedVersion, out var version) || version < RequiredVersion;
}
