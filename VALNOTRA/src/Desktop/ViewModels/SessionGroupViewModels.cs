/*
 * View models for a sessions screen. SessionCard wraps one RosterEntry and, in Refresh, turns its
 * status and an optional fleet-client snapshot into a status chip, a detail line and health/power
 * bars. The tick state on a card is mirrored into the entry and announced through TickedChanged.
 * SessionGroupViewModel holds a group's cards, command rows and ghost rows plus the chosen send
 * target, and hands query rebuilding and shared commands to its owning SessionsViewModel. Setting
 * Client does not refresh a card, so Refresh must be called after Client or Entry.Status change.
 */
using System;
using System.Collections.ObjectModel;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Bradetro.Relay;

namespace VALNOTRA.Desktop.ViewModels;

/// One session, as its card.
public sealed class SessionCard : ObservableBase
{
    /// <summary>
    /// Takes an i18n key and an English fallback and returns the text to show; every user-facing
    /// string on the card goes through it.
    /// </summary>
    private readonly Func<string,string,string> _t;
    public RosterEntry Entry { get; }
    public Cmd? FocusCmd { get; set; }
    public Cmd? CloseCmd { get; set; }
    public Cmd? RelaunchCmd { get; set; }
    public Cmd? CommandCmd { get; set; }
    public Cmd? CombatLogCmd { get; set; }
    public Cmd? SelfTestCmd { get; set; }
    private bool _more;
    public Cmd ToggleMoreCmd { get; }
    /// <summary>
    /// MoreText depends on the same flag, so it is raised too, which flips the button label between
    /// "More" and "Less".
    /// </summary>
    public bool MoreOpen { get => _more; set { if (Set(ref _more, value)) Raise(nameof(MoreText)); } }
    public string MoreText => _more ? _t("Sessions_Less", "Less") : _t("Sessions_More", "More");
    private DashboardCard? _health;
    public DashboardCard? Health { get => _health; set => Set(ref _health, value); }

    public SessionCard(RosterEntry entry, Func<string,string,string> t)
    {
        Entry = entry; _t = t;
        // Written to the field rather than through Ticked, so building a card never fires
        // TickedChanged or writes back to the entry.
        _ticked = entry.IsSelected;
        ToggleMoreCmd = new Cmd(() => MoreOpen = !MoreOpen);
        // Computes the first status, detail and bars so a new card shows real values before any
        // later Refresh.
        Refresh(raise: false);
    }

    public int Pid => Entry.Pid;

    /// Character name when known, otherwise the session name.
    public string Name => !string.IsNullOrEmpty(Entry.Character) ? Entry.Character : Entry.SessionName;

    private bool _primary;
    public bool IsPrimary { get => _primary; private set => Set(ref _primary, value); }

    private string _status = "";
    public string StatusText { get => _status; private set => Set(ref _status, value); }

    private ChipKind _kind;
    public ChipKind StatusKind { get => _kind; private set => Set(ref _kind, value); }

    private string _detail = "";
    public string Detail { get => _detail; private set { if (Set(ref _detail, value)) Raise(nameof(HasDetail)); } }
    public bool HasDetail => _detail.Length > 0;

    private bool _hasBars;
    public bool HasBars { get => _hasBars; private set => Set(ref _hasBars, value); }
    private double _hp, _pw;
    public double HealthFraction { get => _hp; private set => Set(ref _hp, value); }
    public double PowerFraction { get => _pw; private set => Set(ref _pw, value); }
    private string _hpText = "", _pwText = "";
    public string HealthText { get => _hpText; private set => Set(ref _hpText, value); }
    public string PowerText { get => _pwText; private set => Set(ref _pwText, value); }

    private bool _ticked;
    public bool Ticked
    {
        get => _ticked;
        set
        {
            // Set returns false when the value is unchanged, and that no-op returns before
            // touching the entry or firing TickedChanged.
            if (!Set(ref _ticked, value)) return;
            // Compared first so the entry is only written when it actually differs.
            if (Entry.IsSelected != value) Entry.IsSelected = value;
            Raise(nameof(TickVisible)); Raise(nameof(NotTicked));
            TickedChanged?.Invoke();
        }
    }
    public bool NotTicked => !_ticked;
    private bool _hover, _focus;
    public bool Hover { get => _hover; set { if (Set(ref _hover, value)) Raise(nameof(TickVisible)); } }
    public bool KeyboardFocus { get => _focus; set { if (Set(ref _focus, value)) Raise(nameof(TickVisible)); } }
    /// Shown on tick, hover OR keyboard focus.
    public bool TickVisible => _ticked || _hover || _focus;
    /// Raised when the tick changes.
    public event Action? TickedChanged;

    private byte[]? _thumb;
    public byte[]? Thumb { get => _thumb; set { if (Set(ref _thumb, value)) Raise(nameof(HasThumb)); } }
    public bool HasThumb => _thumb is { Length: > 0 };
    /// <summary>
    /// Uses Replace rather than string.Format, so a translation without {0} just leaves the name
    /// out, and stray braces cannot throw.
    /// </summary>
    public string PreviewAlt => _t("Sessions_PreviewAltFmt", "Live preview of {0}").Replace("{0}", Name);
    public string TickLabel => _t("Sessions_TickFmt", "Tick {0} for squad commands").Replace("{0}", Name);

    /// Latest fleet-client snapshot; null until one arrives.
    public FleetClientState? Client { get; set; }

    /// (i18n key, English fallback, chip kind) for a session's status.
    public static (string Key, string English, ChipKind Kind) StatusFor(SessionState state, FleetClientState? c)
    {
        // Only Populated looks at the client snapshot, and Dead is checked before InCombat: a
        // snapshot that is both dead and in combat gives "Dead" with ChipKind.Bad. InWorld maps to
        // "Loading", and any state not listed falls through to "Launching".
        switch (state)
        {
            case SessionState.Populated:
                if (c != null && c.Dead) return ("Sessions_StDead", "Dead", ChipKind.Bad);
                if (c != null && c.InCombat) return ("Sessions_StInCombat", "In combat", ChipKind.Warn);
                return ("Launch_StInWorld", "In world", ChipKind.Good);
            case SessionState.InWorld:       return ("Launch_StZoning", "Loading", ChipKind.Info);
            case SessionState.Connected:     return ("Launch_StLogin", "At login screen", ChipKind.Idle);
            case SessionState.Stale:         return ("Launch_StOld", "Old payload", ChipKind.Warn);
            case SessionState.Disconnected:  return ("Launch_StNotResponding", "Not responding", ChipKind.Bad);
            case SessionState.Dead:          return ("Launch_StGone", "Gone", ChipKind.Bad);
            default:                         return ("Launch_StLaunching", "Launching", ChipKind.Idle);
        }
    }

    /// Doing flag -> a word, or "" for anything this build does not know about.
    public static string DoingText(string? doing, Func<string, string, string> t) => doing switch
    {
        "running"      => t("Sessions_DoingRunning", "running"),
        "paused"       => t("Sessions_DoingPaused", "paused"),
        "paused:death" => t("Sessions_DoingPausedDeath", "paused, someone died"),
        "paused:manual"=> t("Sessions_DoingPausedManual", "paused, waiting for you"),
        "done"         => t("Sessions_DoingDone", "done"),
        _              => ""
    };

    /// "Level 30 Mystic, Serpent Shoals" — or "Instance run: running". "" when there is nothing to say.
    public static string DetailLine(string? cls, int level, string? zone, string? doing, Func<string, string, string> t)
    {
        // Trims and upper-cases only the first letter, so " mystic " becomes "Mystic"; null or
        // whitespace becomes "".
        cls = string.IsNullOrWhiteSpace(cls) ? "" : char.ToUpperInvariant(cls.Trim()[0]) + cls.Trim()[1..];
        zone = zone?.Trim() ?? "";
        // Level 30 with "Mystic" gives "Level 30 Mystic"; level 30 with no class gives "Level 30";
        // level 0 gives just the class, possibly "".
        var head = level > 0 && cls.Length > 0
            ? t("Sessions_LevelClassFmt", "Level {0} {1}").Replace("{0}", level.ToString()).Replace("{1}", cls)
            : level > 0 ? t("Sessions_LevelFmt", "Level {0}").Replace("{0}", level.ToString()) : cls;
        // Zone is joined only when both parts exist, otherwise whichever part is non-empty is
        // used, giving "Level 30 Mystic, Serpent Shoals".
        var line = head.Length > 0 && zone.Length > 0 ? t("Sessions_JoinFmt", "{0}, {1}").Replace("{0}", head).Replace("{1}", zone)
                 : head.Length > 0 ? head : zone;
        // An unknown or null doing flag yields "", so nothing is appended; "paused" gives "Level
        // 30 Mystic, Serpent Shoals. Instance run: paused".
        var run = DoingText(doing, t);
        if (run.Length > 0)
        {
            var part = t("Sessions_InstanceRunFmt", "Instance run: {0}").Replace("{0}", run);
            line = line.Length > 0 ? t("Sessions_SentenceJoinFmt", "{0}. {1}").Replace("{0}", line).Replace("{1}", part) : part;
        }
        return line;
    }

    public void Refresh(bool raise = true)
    {
        var s = Entry.Status;
        // A stale snapshot is treated as absent, so status, detail and bars fall back to the
        // roster status.
        var c = Client != null && !Client.Stale ? Client : null;

        var (key, eng, kind) = StatusFor(s.State, c);
        StatusText = _t(key, eng);
        StatusKind = kind;

        bool inWorld = s.InWorld;
        // Class comes only from the client; level prefers the client's when above zero, else the
        // roster's; zone prefers the client's unless blank. Outside the world the detail is empty.
        Detail = inWorld ? DetailLine(c?.Class ?? "", c is { Level: > 0 } ? c.Level : s.Level,
            string.IsNullOrWhiteSpace(c?.Zone) ? s.Zone : c!.Zone, c?.Doing ?? "", _t) : "";

        // Fleet client vitals first, when present.
        if (inWorld && c != null && c.HealthPercent >= 0)
        {
            // A client health percentage of zero or more means its vitals are present. 75 gives
            // fraction 0.75 and "75%"; a negative power percentage gives an empty power bar with
            // no text. The return skips the roster fallback below.
            HasBars = true;
            HealthFraction = c.HealthPercent / 100.0;
            HealthText = $"{c.HealthPercent}%";
            PowerFraction = c.PowerPercent >= 0 ? c.PowerPercent / 100.0 : 0;
            PowerText = c.PowerPercent >= 0 ? $"{c.PowerPercent}%" : "";
            return;
        }
        // Unknown vitals still show bars but with "..." as text; known vitals need MaxHealth above
        // zero, and the power bar needs MaxPower above zero. Math.Round rounds halves to even, so
        // 62.5 shows as "62%".
        bool unknown = s.Populated && s.VitalsUnknown;
        bool known = s.Populated && s.MaxHealth > 0 && !s.VitalsUnknown;
        HasBars = known || unknown;
        HealthFraction = known ? s.HealthPercent / 100.0 : 0;
        PowerFraction = known && s.MaxPower > 0 ? s.PowerPercent / 100.0 : 0;
        HealthText = known ? $"{Math.Round(s.HealthPercent)}%" : unknown ? "..." : "";
        PowerText = (known && s.MaxPower > 0) ? $"{Math.Round(s.PowerPercent)}%" : unknown ? "..." : "";
    }

    public void SetPrimary(bool v) => IsPrimary = v;
    /// <summary>
    /// The key follows Name, so it changes once a character name becomes known, and two cards with
    /// the same name share a key.
    /// </summary>
    public string Key => Name;
}

/// A character from an earlier session, kept here so it can be launched again on its own.
public sealed class GhostRow
{
    /// <summary>
    /// Only LaunchCmd can be set after construction; name, account and status text are fixed.
    /// </summary>
    public GhostRow(string name, string account, string status) { Name = name; Account = account; StatusText = status; }
    public string Name { get; }
    public string Account { get; }
    public string StatusText { get; }
    public Cmd? LaunchCmd { get; set; }
}

/// One squad command, and whether it is pinned.
public sealed class CommandRow : ObservableBase
{
    public CommandRow(SquadCommand cmd, string label, string hint, bool pinned)
    { Command = cmd; Label = label; Hint = hint; _pinned = pinned; }
    public SquadCommand Command { get; }
    public Cmd? SendCmd { get; set; }
    public Cmd? PinCmd { get; set; }
    /// <summary>
    /// PinLabel raises no change notification, so PinAccessible only reflects a new PinLabel when a
    /// binding next reads it.
    /// </summary>
    public string PinAccessible => PinLabel + " " + Label;
    public string PinLabel { get; set; } = "";
    public string Label { get; }
    public string Hint { get; }
    private bool _pinned;
    /// <summary>
    /// PinGlyphOn mirrors Pinned, so it is raised whenever the pin state actually changes.
    /// </summary>
    public bool Pinned { get => _pinned; set { if (Set(ref _pinned, value)) Raise(nameof(PinGlyphOn)); } }
    public bool PinGlyphOn => _pinned;
}

/// One squad (and one "Others" group): its cards, its send popup, and its commands.
public sealed class SessionGroupViewModel : ObservableBase
{
    private readonly SessionsViewModel _owner;
    public ObservableCollection<SessionCard> Cards { get; } = new();
    public ObservableCollection<CommandRow> Pinned { get; } = new();
    public ObservableCollection<CommandRow> Rows { get; } = new();

    public ObservableCollection<GhostRow> Ghosts { get; } = new();
    public bool HasGhosts => Ghosts.Count > 0;
    private string _ghostsTitle = "";
    public string GhostsTitle { get => _ghostsTitle; set => Set(ref _ghostsTitle, value); }
    public void RaiseGhosts() => Raise(nameof(HasGhosts));

    public string Title { get; set; } = "";
    private string _count = "", _query = "", _others = "", _everyone = "", _ticked = "", _pinnedCount = "";
    public string CountLine { get => _count; set => Set(ref _count, value); }
    public string PinnedCountText { get => _pinnedCount; set => Set(ref _pinnedCount, value); }
    public string OthersLabel { get => _others; set => Set(ref _others, value); }
    public string EveryoneLabel { get => _everyone; set => Set(ref _everyone, value); }
    public string TickedLabel { get => _ticked; set => Set(ref _ticked, value); }

    private SendTo _to;
    /// <summary>
    /// Each ToX flag is true for exactly one SendTo value, and all three are raised together so
    /// radio-style bindings stay consistent.
    /// </summary>
    public SendTo To { get => _to; set { if (Set(ref _to, value)) { Raise(nameof(ToOthers)); Raise(nameof(ToEveryone)); Raise(nameof(ToTicked)); } } }
    public bool ToOthers => _to == SendTo.Others;
    public bool ToEveryone => _to == SendTo.Everyone;
    public bool ToTicked => _to == SendTo.Ticked;
    public string? SquadName { get; }              // null for the "Others" group
    public bool IsSquad => SquadName != null;
    private bool _popup;
    public bool PopupOpen { get => _popup; set => Set(ref _popup, value); }
    /// <summary>
    /// Only a real change of text asks the owner to rebuild this group's rows.
    /// </summary>
    public string Query { get => _query; set { if (Set(ref _query, value)) _owner.RebuildRows(this); } }
    /// <summary>
    /// These come from the owner, so every group binds the same command instances and passes itself
    /// or a row as the parameter.
    /// </summary>
    public Cmd? CloseSquadCmd => _owner.CloseSquadCmd;
    public Cmd? SendCmd => _owner.SendCmd;
    public Cmd? PinCmd => _owner.PinCmd;

    public SessionGroupViewModel(SessionsViewModel owner, string? squad)
    {
        _owner = owner;
        SquadName = squad;
        // ToggleAllCmd opens and closes the send popup.
        ToggleAllCmd = new Cmd(() => PopupOpen = !PopupOpen);
        SendToCmd    = new Cmd(p =>
        {
            // The parameter must be a SendTo name as a string, so "Ticked" sets SendTo.Ticked;
            // non-string or unparsable parameters leave To unchanged.
            if (p is string s && Enum.TryParse<SendTo>(s, out var v)) To = v;
        });
    }
    public Cmd ToggleAllCmd { get; }
    public Cmd SendToCmd { get; }
}
