/*
 * Builds the tray popup's entries as plain TrayEntry data from a TrayMenuState snapshot, and
 * supplies the wording and dialog kind for confirming Quit. Every visible string goes through
 * LocFormat.Text with a key and an English fallback, so calling without a text function yields
 * English. Build returns a fixed order: the status row, Open, the squad and character launch
 * submenus, Sessions, Remote link, Report a problem, two toggles and Quit, with separators between
 * the groups. SquadRows and CharacterRows fill the two submenus, and both are disabled while a
 * launch is busy. QuitPrompt and QuitKind take the same closesClients flag, so the dialog's text
 * and its kind stay consistent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Localization;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// The tray popup, fully modelled and Avalonia-free. Entries are data; hit-testing and what a
/// click does are decisions here. The window only measures, draws and reports which slot was pressed.
/// </summary>
public static class TrayMenuModel
{
    /// <summary>
    /// Localized when <paramref name="text"/> is supplied; otherwise returns the English baselines.
    /// </summary>
    public static IReadOnlyList<TrayEntry> Build(TrayMenuState s, Func<string, string>? text = null) => new List<TrayEntry>
    {
        new(TrayEntryKind.Status, TrayAction.None, StatusLine(s.RunningClients, text),
            s.RemoteOn ? LocFormat.Text(text, "Tray_StatusRemoteOn", "Remote on") : LocFormat.Text(text, "Tray_StatusRemoteOff", "Remote off"),
            false, false, false, s.RunningClients > 0),
        Sep(),
        new(TrayEntryKind.Item, TrayAction.Open, LocFormat.Text(text, "Tray_Open", "Open GarteTro")),
        new(TrayEntryKind.Submenu, TrayAction.None, LocFormat.Text(text, "Tray_LaunchSquad", "Launch a squad"), Enabled: !s.LaunchBusy,
            Children: SquadRows(s.Squads, (k, en, a) => LocFormat.Text(text, k, en, a))),
        new(TrayEntryKind.Submenu, TrayAction.None, LocFormat.Text(text, "Tray_LaunchCharacter", "Launch a character"), Enabled: !s.LaunchBusy,
            Children: CharacterRows(s.Characters, (k, en, a) => LocFormat.Text(text, k, en, a))),
        new(TrayEntryKind.Item, TrayAction.Sessions, LocFormat.Text(text, "Tray_Sessions", "Sessions")),
        Sep(),
        new(TrayEntryKind.Item, TrayAction.RemoteLink, LocFormat.Text(text, "Tray_RemoteLink", "Remote link"),
            s.RemoteOn ? LocFormat.Text(text, "Tray_RemoteOn", "On") : LocFormat.Text(text, "Tray_RemoteOff", "Off"), true, false, false, s.RemoteOn),
        new(TrayEntryKind.Item, TrayAction.ReportProblem, LocFormat.Text(text, "Tray_ReportProblem", "Report a problem")),
        Sep(),
        new(TrayEntryKind.Toggle, TrayAction.ToggleToasts, LocFormat.Text(text, "Tray_ToastAlerts", "Toast alerts"), Checked: s.ToastsEnabled),
        new(TrayEntryKind.Toggle, TrayAction.ToggleAutoRelaunch, LocFormat.Text(text, "Tray_AutoRelaunch", "Auto-relaunch lost sessions"), Checked: s.AutoRelaunchEnabled),
        Sep(),
        new(TrayEntryKind.Item, TrayAction.Quit, LocFormat.Text(text, "Tray_Quit", "Quit GarteTro"), Danger: true),
    };

    /// <summary>Status-row copy.</summary>
    public static string StatusLine(int running, Func<string, string>? text = null) =>
        running > 0
            ? (running == 1 ? LocFormat.Text(text, "Tray_StatusOne", "1 client running") : LocFormat.Text(text, "Tray_StatusFmt", "{0} clients running", running))
            : LocFormat.Text(text, "Tray_StatusNone", "No clients running");

    /// <summary>Whether choosing Quit asks first: only while clients are running.</summary>
    public static bool QuitAsks(int runningClients) => runningClients > 0;

    /// <summary>
    /// The quit confirmation text; its wording depends on whether running clients close too.
    /// </summary>
    public static (string Title, string Message, string Accept, string Cancel) QuitPrompt(int running, bool closesClients, Func<string, string>? text = null)
        => closesClients
            ? (LocFormat.Text(text, "Tray_QuitClosesTitle", "Quit GarteTro and close its clients?"),
               running == 1
                   ? LocFormat.Text(text, "Tray_QuitClosesOne", "1 game client is running. Quitting also closes it (Settings: Close game clients when this app closes).")
                   : LocFormat.Text(text, "Tray_QuitClosesFmt", "{0} game clients are running. Quitting also closes them (Settings: Close game clients when this app closes).", running),
               LocFormat.Text(text, "Tray_QuitClosesAccept", "Quit and close clients"), LocFormat.Text(text, "Common_Cancel", "Cancel"))
            : (LocFormat.Text(text, "Tray_QuitTitle", "Quit GarteTro?"),
               running == 1
                   ? LocFormat.Text(text, "Tray_QuitLeavesOne", "1 game client is running. Quitting GarteTro leaves it running; the app picks it up again next time.")
                   : LocFormat.Text(text, "Tray_QuitLeavesFmt", "{0} game clients are running. Quitting GarteTro leaves them running; the app picks them up again next time.", running),
               LocFormat.Text(text, "Tray_QuitAccept", "Quit"), LocFormat.Text(text, "Common_Cancel", "Cancel"));

    /// <summary>
    /// Maps the closesClients flag that QuitPrompt also takes to a dialog kind: FarReaching when
    /// quitting also closes the running clients, Normal otherwise.
    /// </summary>
    public static ConfirmKind QuitKind(bool closesClients) => closesClients ? ConfirmKind.FarReaching : ConfirmKind.Normal;

    /// <summary>
    /// Separators carry no action and empty text. TrayPopupLayout gives them their own shorter
    /// height, 9 pixels against 40 for an ordinary row.
    /// </summary>
    private static TrayEntry Sep() => new(TrayEntryKind.Separator, TrayAction.None, "", "");

    /// <summary>
    /// With no squads the submenu still gets one disabled placeholder row, so it never opens empty.
    /// Otherwise each squad name serves as both the label and the Arg handed to LaunchSquad. The t
    /// function takes a key, an English fallback and format arguments, and an empty array means
    /// there are no arguments.
    /// </summary>
    private static IReadOnlyList<TrayEntry> SquadRows(IReadOnlyList<string> squads, Func<string, string, object[], string> t)
        => squads.Count == 0
            ? new[] { new TrayEntry(TrayEntryKind.Item, TrayAction.None, t("Tray_NoSquads", "No saved squads", Array.Empty<object>()), Enabled: false) }
            : squads.Select(n => new TrayEntry(TrayEntryKind.Item, TrayAction.LaunchSquad, n, Arg: n)).ToList();

    private static IReadOnlyList<TrayEntry> CharacterRows(IReadOnlyList<TrayCharacter> chars, Func<string, string, object[], string> t)
    {
        // This is the same disabled placeholder row that SquadRows uses when nothing is saved.
        if (chars.Count == 0) return new[] { new TrayEntry(TrayEntryKind.Item, TrayAction.None, t("Tray_NoCharacters", "No saved characters", Array.Empty<object>()), Enabled: false) };
        // Collects the character names that occur more than once, ignoring case. For example,
        // "Ava" on account a1 and "ava" on account a2 both count toward the key "Ava". The set
        // also compares case-insensitively, so a lookup with either spelling finds it.
        var dup = chars.GroupBy(c => c.Character, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A duplicated name gets its account appended through "{0} ({1})", which gives "Ava (a1)"
        // and "ava (a2)", so the two rows can be told apart. A unique name shows on its own. Arg
        // always carries the account and Arg2 the character, whatever the label says, so the
        // launch target never depends on the displayed text.
        return chars.Select(c => new TrayEntry(TrayEntryKind.Item, TrayAction.LaunchCharacter,
            dup.Contains(c.Character) ? t("Tray_CharacterWithLoginFmt", "{0} ({1})", new object[] { c.Character, c.Account }) : c.Character, Arg: c.Account, Arg2: c.Character)).ToList();
    }
}
