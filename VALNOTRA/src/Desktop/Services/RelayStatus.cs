/*
 * Builds the relay's status badge text from an immutable snapshot. BadgeText picks one of four
 * forms, checked in order: hosting, not hosting with an error, not hosting, and off. Each form is
 * looked up by resource key with an English format as the fallback. DetailText adds the last
 * notice to the badge.
 */
namespace VALNOTRA.Desktop.Services;

/// <summary>Snapshot of the relay host as seen by the manager, with the localizable badge text the UI
/// shows for it.</summary>
public sealed record RelayStatus(bool Enabled, bool Hosting, string PipeName, int Clients, string? Error,
    long Dropped = 0, long Faults = 0, string? LastNotice = null)
{
    /// <summary>
    /// Resource keys passed to LocFormat.Text together with the English default format.
    /// </summary>
    public const string DroppedSuffixFmtKey = "Relay_BadgeDroppedSuffixFmt";
    public const string FaultsSuffixFmtKey = "Relay_BadgeFaultsSuffixFmt";
    public const string LastNoticeFmtKey = "Relay_LastNoticeFmt";
    public const string OffKey = "Relay_BadgeOff";
    public const string NotHostingKey = "Relay_BadgeNotHosting";
    public const string NotHostingErrorFmtKey = "Relay_BadgeNotHostingErrorFmt";
    public const string HostingOneFmtKey = "Relay_BadgeHostingOneFmt";
    public const string HostingFmtKey = "Relay_BadgeHostingFmt";

    /// <summary>English badge text.</summary>
    public string Badge => BadgeText(null);

    /// <summary>Badge text through the given localizer; null falls back to English.</summary>
    public string BadgeText(Func<string, string>? text)
    {
        if (Enabled)
        {
            if (Hosting)
            {
                // Exactly one client selects the singular form, so pipe 'X' with 1 client reads
                // "Relay: hosting 'X' - 1 client"; 0 or 2 clients use the plural form.
                var head = Clients == 1
                    ? VALNOTRA.Desktop.Localization.LocFormat.Text(text, HostingOneFmtKey, "Relay: hosting '{0}' - {1} client", PipeName, Clients)
                    : VALNOTRA.Desktop.Localization.LocFormat.Text(text, HostingFmtKey, "Relay: hosting '{0}' - {1} clients", PipeName, Clients);
                // Each suffix appears only for a positive count and starts with a space, so
                // Dropped=3 and Faults=0 appends just " [3 dropped]".
                var dropped = Dropped > 0
                    ? " " + VALNOTRA.Desktop.Localization.LocFormat.Text(text, DroppedSuffixFmtKey, "[{0} dropped]", Dropped)
                    : "";
                var faults = Faults > 0
                    ? " " + VALNOTRA.Desktop.Localization.LocFormat.Text(text, FaultsSuffixFmtKey, "[subscriber faults: {0}]", Faults)
                    : "";
                return head + dropped + faults;
            }
            // Error is shown only when the relay is enabled but not hosting; a hosting badge
            // ignores it.
            if (!string.IsNullOrEmpty(Error))
                return VALNOTRA.Desktop.Localization.LocFormat.Text(text, NotHostingErrorFmtKey, "Relay: NOT hosting ({0})", Error);
            return VALNOTRA.Desktop.Localization.LocFormat.Text(text, NotHostingKey, "Relay: NOT hosting");
        }
        // When disabled, Hosting, Error and the counts are all ignored.
        return VALNOTRA.Desktop.Localization.LocFormat.Text(text, OffKey, "Relay: off");
    }

    /// <summary>Badge text followed by the newest relay notice, when there is one.</summary>
    public string DetailText(Func<string, string>? text) =>
        BadgeText(text) + (string.IsNullOrEmpty(LastNotice)
            ? ""
            : "\n\n" + VALNOTRA.Desktop.Localization.LocFormat.Text(text, LastNoticeFmtKey, "Last relay notice: {0}", LastNotice));

    /// <summary>
    /// Healthy ignores Error, Dropped and Faults.
    /// </summary>
    public bool Healthy => Enabled && Hosting;
}
