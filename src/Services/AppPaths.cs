namespace JalnoRia.Windows.Services;

/// <summary>
/// Where the app reads and writes its files. The data directory is resolved on every call, so it
/// follows the user's application data folder as the system reports it at that moment, whether or
/// not that folder exists yet.
/// </summary>
public static class AppPaths
{
    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "JalnoRia corp");

    /// <summary>
    /// The settings file: profiles, selection, language, theme and pending session telemetry.
    /// </summary>
    public static string ProfilesPath => Path.Combine(DataDirectory, "profiles.json");

    /// <summary>
    /// Profiles shipped with the app, in the bundle's Resources folder beside the policy keys file
    /// that PolicyLeaseValidator reads.
    /// </summary>
    public static string BundledProfilesPath => Path.GetFullPath(Path.Combine(
        AppContext.BaseDirectory,
        "..",
        "Resources",
        "profiles.json"));
}
