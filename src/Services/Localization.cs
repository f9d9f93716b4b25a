/*
 * Holds the English and Russian text for every TextKey and the list of languages the UI can offer.
 * Callers pass any language string to Get. NormalizeLanguage reduces it to one of the two codes,
 * and Get picks the matching table. A key missing from the Russian table falls back to the English
 * one, so English is the table every key must appear in. Both tables are built once when the class
 * is first used and are only read afterwards.
 */
namespace JalnoRia.Windows.Services;

/// <summary>
/// Code is the value meant for NormalizeLanguage and Get; Label is the short text shown to the
/// user.
/// </summary>
public sealed record LanguageOption(string Code, string Label)
{
    /// <summary>
    /// Anything that renders the option through ToString, such as a list control with no display
    /// member set, shows the Label, e.g. "RU" instead of the record's default text.
    /// </summary>
    public override string ToString() => Label;
}

public static class Localization
{
    /// <summary>
    /// These two codes are the only values NormalizeLanguage ever returns, and Get compares against
    /// Russian to pick a table.
    /// </summary>
    public const string English = "en";
    public const string Russian = "ru";

    /// <summary>
    /// English is the base table. Get reads it both for English and as the fallback for a key
    /// missing from the Russian table. A key absent here makes the indexer in Get throw
    /// KeyNotFoundException. This happens for either language, so every TextKey the UI asks for
    /// must have an entry in this table.
    /// </summary>
    private static readonly IReadOnlyDictionary<TextKey, string> EnglishText = new Dictionary<TextKey, string>
    {
        [TextKey.Connect] = "Connect",
        [TextKey.Disconnect] = "Disconnect",
        [TextKey.Update] = "Update",
        [TextKey.Updating] = "Updating",
        [TextKey.Connection] = "Connection",
        [TextKey.Disconnected] = "Disconnected",
        [TextKey.Connected] = "Connected",
        [TextKey.Duration] = "Duration",
        [TextKey.Memory] = "Memory",
        [TextKey.Logs] = "Logs",
        [TextKey.Activity] = "Activity",
        [TextKey.Minute] = "min",
        [TextKey.WaitingForNetworkActivity] = "Waiting for network activity",
        [TextKey.Profiles] = "Profiles",
        [TextKey.NoProfileSelected] = "No profile selected",
        [TextKey.ValidateProfile] = "Validate profile",
        [TextKey.AddProfile] = "Add profile",
        [TextKey.EditProfile] = "Edit profile",
        [TextKey.DeleteProfile] = "Delete profile",
        [TextKey.InstallService] = "Install Service",
        [TextKey.UpdateService] = "Update Service",
        [TextKey.Installing] = "Installing...",
        [TextKey.ServiceUpdateInProgress] = "Service update in progress",
        [TextKey.ServiceUnavailable] = "Service unavailable",
        [TextKey.ServiceUpdateRequired] = "Service update required",
        [TextKey.ServiceApprovalRequired] = "Service approval required",
        [TextKey.OpenServiceSettings] = "Open Background Settings",
        [TextKey.ProfileInUse] = "Profile is in use",
        [TextKey.ProfileInUseMessage] = "Cannot remove a profile that is currently in use. Turn VPN off first.",
        [TextKey.AreYouSure] = "Are you sure?",
        [TextKey.Yes] = "Yes",
        [TextKey.No] = "No",
        [TextKey.AddVpnProfile] = "Add VPN profile",
        [TextKey.EditVpnProfile] = "Edit VPN profile",
        [TextKey.Save] = "Save",
        [TextKey.ProfileName] = "Profile name",
        [TextKey.RemoteConfigUrl] = "Remote config URL",
        [TextKey.Cancel] = "Cancel",
        [TextKey.InvalidHttpsProfileUrl] = "Enter a valid HTTPS profile URL.",
        [TextKey.UpdateInstalled] = "Update installed. Do not forget to turn VPN on again.",
        [TextKey.Ok] = "OK",
        [TextKey.Language] = "Language",
        [TextKey.VpnDisconnectedUnexpectedly] = "VPN disconnected unexpectedly.",
        [TextKey.DisconnectReason] = "Reason",
        [TextKey.RuleSetDownloadFailed] = "Could not download the VPN routing rule-set.",
        [TextKey.VpnProcessExited] = "The VPN process stopped unexpectedly.",
        [TextKey.StandaloneConflict] = "PIBox and JalnoRia cannot run at the same time; the corporate VPN was stopped to avoid a routing conflict.",
        [TextKey.TechnicalDetails] = "Technical details",
        [TextKey.SingBoxExitCode] = "sing-box exit code",
        [TextKey.RequestProfiles] = "Request",
        [TextKey.GetVpnProfiles] = "Please get VPN profiles",
        [TextKey.EnrollmentToken] = "Enrollment token",
        [TextKey.WaitingForApproval] = "Waiting for approval",
        [TextKey.GettingConfig] = "Getting config",
    };

    /// <summary>
    /// The Russian entries are looked up with TryGetValue, so a key left out here is not an error.
    /// The English text shows in its place, and the UI can then mix the two languages on one
    /// screen.
    /// </summary>
    private static readonly IReadOnlyDictionary<TextKey, string> RussianText = new Dictionary<TextKey, string>
    {
        [TextKey.Connect] = "Подключить",
        [TextKey.Disconnect] = "Отключить",
        [TextKey.Update] = "Обновить",
        [TextKey.Updating] = "Обновление",
        [TextKey.Connection] = "Подключение",
        [TextKey.Disconnected] = "Отключено",
        [TextKey.Connected] = "Подключено",
        [TextKey.Duration] = "Длительность",
        [TextKey.Memory] = "Память",
        [TextKey.Logs] = "Лог",
        [TextKey.Activity] = "Активность",
        [TextKey.Minute] = "мин",
        [TextKey.WaitingForNetworkActivity] = "Сетевая активность",
        [TextKey.Profiles] = "Профили",
        [TextKey.NoProfileSelected] = "Профиль не выбран",
        [TextKey.ValidateProfile] = "Проверить профиль",
        [TextKey.AddProfile] = "Добавить профиль",
        [TextKey.EditProfile] = "Редактировать профиль",
        [TextKey.DeleteProfile] = "Удалить профиль",
        [TextKey.InstallService] = "Установить сервис",
        [TextKey.UpdateService] = "Обновить сервис",
        [TextKey.Installing] = "Установка...",
        [TextKey.ServiceUpdateInProgress] = "Обновление сервиса",
        [TextKey.ServiceUnavailable] = "Сервис недоступен",
        [TextKey.ServiceUpdateRequired] = "Требуется обновление сервиса",
        [TextKey.ServiceApprovalRequired] = "Требуется разрешение сервиса",
        [TextKey.OpenServiceSettings] = "Открыть фоновые объекты",
        [TextKey.ProfileInUse] = "Профиль используется",
        [TextKey.ProfileInUseMessage] = "Нельзя удалить профиль, который используется подключённым VPN. Сначала отключите VPN.",
        [TextKey.AreYouSure] = "Вы уверены?",
        [TextKey.Yes] = "Да",
        [TextKey.No] = "Нет",
        [TextKey.AddVpnProfile] = "Добавить VPN-профиль",
        [TextKey.EditVpnProfile] = "Редактировать VPN-профиль",
        [TextKey.Save] = "Сохранить",
        [TextKey.ProfileName] = "Название профиля",
        [TextKey.RemoteConfigUrl] = "URL удалённой конфигурации",
        [TextKey.Cancel] = "Отмена",
        [TextKey.InvalidHttpsProfileUrl] = "Введите корректный HTTPS URL профиля.",
        [TextKey.UpdateInstalled] = "Обновление установлено. Не забудьте снова включить VPN.",
        [TextKey.Ok] = "OK",
        [TextKey.Language] = "Язык",
        [TextKey.VpnDisconnectedUnexpectedly] = "VPN неожиданно отключён.",
        [TextKey.DisconnectReason] = "Причина",
        [TextKey.RuleSetDownloadFailed] = "Не удалось скачать ruleset для маршрутизации VPN.",
        [TextKey.VpnProcessExited] = "Процесс VPN неожиданно завершился.",
        [TextKey.StandaloneConflict] = "PIBox и JalnoRia нельзя использовать одновременно; корпоративный VPN остановлен во избежание конфликта маршрутов.",
        [TextKey.TechnicalDetails] = "Технические детали",
        [TextKey.SingBoxExitCode] = "Код завершения sing-box",
        [TextKey.RequestProfiles] = "Запросить",
        [TextKey.GetVpnProfiles] = "Пожалуйста, получите VPN-профили",
        [TextKey.EnrollmentToken] = "Токен регистрации",
        [TextKey.WaitingForApproval] = "Ожидание подтверждения",
        [TextKey.GettingConfig] = "Получение конфигурации",
    };

    /// <summary>
    /// The order here is the order in which the options are listed; English comes first and Russian
    /// second.
    /// </summary>
    public static IReadOnlyList<LanguageOption> SupportedLanguages { get; } =
    [
        new LanguageOption(English, "EN"),
        new LanguageOption(Russian, "RU"),
    ];

    /// <summary>
    /// Only a case-insensitive match of "ru" gives Russian, e.g. "RU" becomes "ru". Null, an empty
    /// string, "en", "de" or a regional form such as "ru-RU" all become "en".
    /// </summary>
    public static string NormalizeLanguage(string? language)
    {
        return string.Equals(language, Russian, StringComparison.OrdinalIgnoreCase)
            ? Russian
            : English;
    }

    /// <summary>
    /// Normalizes the language, picks that table and looks the key up. For example, a key missing
    /// from RussianText with language "ru" returns the English string for that key.
    /// </summary>
    public static string Get(TextKey key, string? language)
    {
        var normalized = NormalizeLanguage(language);
        var dictionary = normalized == Russian ? RussianText : EnglishText;
        // TryGetValue on the chosen table first; the English indexer is reached only on a miss and
        // throws if English lacks the key too.
        return dictionary.TryGetValue(key, out var value) ? value : EnglishText[key];
    }
}
