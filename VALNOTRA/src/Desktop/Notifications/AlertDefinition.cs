using System.Text.Json.Serialization;

namespace VALNOTRA.Desktop.Notifications;

public sealed record AlertDefinition(
    string Id,                 // stable, e.g. "relay.token.invalid"
    AlertApp App,
    bool DefaultOn,
    AlertPriority DefaultPriority,
    bool Built,
    string Issue,              // "" once built
    string TitleEn,            // fallback when the locale table has no key yet
    string DescriptionEn)
{
    /// <summary>
    /// Locale keys derive from Id. For example, "relay.token.invalid" becomes
    /// "Notify_relay_token_invalid_Title", so renaming an Id orphans its translations.
    /// </summary>
    public string KeyStem => "Notify_" + Id.Replace('.', '_');
    public string TitleKey => KeyStem + "_Title";
    public string DescriptionKey => KeyStem + "_Desc";
}
