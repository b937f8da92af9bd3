using System.Collections.ObjectModel;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>A squad / exact-link group: its sessions plus any configured members that aren't running, each
/// with a select/deselect-all shortcut. The summary text is rendered with a given <paramref name="text"/>
/// resolver, so it localizes with the app and follows a language switch (the bound props are refreshed
/// via <see cref="RefreshSummary"/>).</summary>
public sealed class SquadGroup : ObservableCollection<RosterEntry>
{
    private readonly Func<string, string>? _text;

    public SquadGroup(string name, IEnumerable<RosterEntry> entries, IReadOnlyList<string>? missing = null,
                      string? key = null, Func<string, string>? text = null) : base(entries)
    {
        _text = text;
        Name = name;
        Key = key ?? name;                 // stable across language switches (the display Name is translated)
        Missing = missing ?? Array.Empty<string>();
        // These iterate the group's entries when executed, not at construction, so entries added
        // later are included.
        SelectCmd   = new Cmd(() => { foreach (var e in this) e.IsSelected = true;  });
        DeselectCmd = new Cmd(() => { foreach (var e in this) e.IsSelected = false; });
    }

    public string Name { get; }
    /// <summary>The locale-independent identity (group name / link-group id / "all") — stable across language
    /// switches, unlike the display <see cref="Name"/>.</summary>
    public string Key { get; }
    public IReadOnlyList<string> Missing { get; }
    public bool HasMissing => Missing.Count > 0;
    /// <summary>"Not running: A, B" — the configured members that have no session, localized.</summary>
    public string MissingText => Missing.Count > 0 ? SquadText.NotRunningList(_text!, Missing) : "";
    /// <summary>
    /// These counts are recomputed by a full scan on every read and raise no change notification of
    /// their own. Bindings only see new values when RefreshSummary is called.
    /// </summary>
    public int InWorldCount => this.Count(e => e.Status.InWorld);
    public int ProblemCount => this.Count(e => e.IsStale);   // cached-but-not-responding
    public int SelectedCount => this.Count(e => e.IsSelected);
    /// <summary>"12 sessions - 9 in world - 2 problems - 1 selected - 1 not running", localized.</summary>
    public string Summary
    {
        get
        {
            // Sessions and in-world are always shown, even at 0. The other parts appear only when
            // nonzero. Example: 12 sessions, 9 in world, no problems, 1 selected and nothing
            // missing gives "12 sessions - 9 in world - 1 selected".
            var parts = new List<string> { SquadText.Sessions(_text!, Count), SquadText.InWorld(_text!, InWorldCount) };
            if (ProblemCount > 0) parts.Add(SquadText.Problems(_text!, ProblemCount));
            if (SelectedCount > 0) parts.Add(SquadText.Selected(_text!, SelectedCount));
            if (Missing.Count > 0) parts.Add(SquadText.NotRunningCount(_text!, Missing.Count));
            return string.Join(" - ", parts);
        }
    }
    public Cmd SelectCmd { get; }
    public Cmd DeselectCmd { get; }

    /// <summary>Re-announce the bound, resolver-rendered text — called when the language changes.</summary>
    public void RefreshSummary()
    {
        // MissingText is raised along with Summary because it is also rendered through the
        // resolver.
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Summary)));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(MissingText)));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(SelectedCount)));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(InWorldCount)));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(ProblemCount)));
    }
}

/// <summary>Builds the squad / fleet summary strings from a translation resolver. The English passed is the
/// fallback if the resolver has nothing.</summary>
public static class SquadText
{
    /// <summary>
    /// The resolver looks up these exact strings, so renaming one loses its existing translations.
    /// </summary>
    public const string SessionsOneFmtKey = "Fleet_SessionsOneFmt";
    public const string SessionsFmtKey = "Fleet_SessionsFmt";
    public const string InWorldFmtKey = "Fleet_InWorldFmt";
    public const string LoadingFmtKey = "Fleet_LoadingFmt";
    public const string ProblemsOneFmtKey = "Fleet_ProblemsOneFmt";
    public const string ProblemsFmtKey = "Fleet_ProblemsFmt";
    public const string SelectedFmtKey = "Fleet_SelectedFmt";
    public const string NotRunningCountFmtKey = "Fleet_NotRunningCountFmt";
    public const string NotRunningListFmtKey = "Fleet_NotRunningListFmt";
    public const string NoLinkGroupKey = "Fleet_NoLinkGroup";
    public const string NoTeamKey = "Fleet_NoTeam";
    public const string NoServerKey = "Fleet_NoServer";
    public const string NoAccountKey = "Fleet_NoAccount";
    public const string AllSessionsKey = "ControlCenter_TargetAll";

    private static string T(Func<string, string> text, string key, string english, params object[] args)
        => VALNOTRA.Desktop.Localization.LocFormat.Text(text, key, english, args);

    /// <summary>
    /// The singular form is used only for exactly 1. A count of 0 takes the plural, as in "0
    /// sessions".
    /// </summary>
    public static string Sessions(Func<string, string> text, int n)
        => n == 1 ? T(text, SessionsOneFmtKey, "{0} session", n)
                  : T(text, SessionsFmtKey, "{0} sessions", n);
    public static string InWorld(Func<string, string> text, int n) => T(text, InWorldFmtKey, "{0} in world", n);
    public static string Loading(Func<string, string> text, int n) => T(text, LoadingFmtKey, "{0} loading", n);
    public static string Problems(Func<string, string> text, int n)
        => n == 1 ? T(text, ProblemsOneFmtKey, "{0} problem", n)
                  : T(text, ProblemsFmtKey, "{0} problems", n);
    /// <summary>
    /// There is no singular variant, so 1 renders with the same format as any other count.
    /// </summary>
    public static string Selected(Func<string, string> text, int n)
        => T(text, SelectedFmtKey, "{0} selected", n);
    public static string NotRunningCount(Func<string, string> text, int n)
        => T(text, NotRunningCountFmtKey, "{0} not running", n);
    /// <summary>Joins a list of not-running names — "Not running: Ada, Bea".</summary>
    public static string NotRunningList(Func<string, string> text, IEnumerable<string> names)
        => T(text, NotRunningListFmtKey, "Not running: {0}", string.Join(", ", names));
    /// <summary>
    /// Only the exact English sentinel for the matching grouping is translated. The == comparison
    /// is ordinal and case-sensitive. Any other key, or a sentinel under the wrong grouping,
    /// returns null, so real group names pass through untouched.
    /// </summary>
    public static string? SentinelDisplay(Func<string, string> text, SquadGrouping g, string key)
        => g switch
        {
            SquadGrouping.LinkGroup when key == "(not in a squad)"
                => T(text, NoLinkGroupKey, "(not in a squad)"),
            SquadGrouping.Team when key == "(no squad)"
                => T(text, NoTeamKey, "(no squad)"),
            SquadGrouping.Server when key == "(unknown server)"
                => T(text, NoServerKey, "(unknown server)"),
            SquadGrouping.Account when key == "(unknown character)"
                => T(text, NoAccountKey, "(unknown character)"),
            SquadGrouping.None when key == "All sessions"
                => T(text, AllSessionsKey, "All sessions"),
            _ => null,
        };
}
