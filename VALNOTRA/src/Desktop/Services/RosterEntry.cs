using System.ComponentModel;
using System.Runtime.CompilerServices;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// One roster row per client process. Every setter raises its own change notification, and a setter
/// that feeds a derived property (Marker, Label) raises that one too, only when the value actually
/// changed.
/// </summary>
public sealed class RosterEntry : INotifyPropertyChanged
{
    private readonly System.Func<string, string>? _text;
    private nint _hwnd;
    private bool _selected;
    private string _title = "";
    private string _server = "";
    private string _character = "";
    private string _account = "";

    public RosterEntry(int pid, System.Func<string, string>? text = null) { Pid = pid; Status = new SessionStatus(pid); _text = text; }

    public int Pid { get; }
    public SessionStatus Status { get; }
    public nint Hwnd { get => _hwnd; internal set => Set(ref _hwnd, value); }
    public string WindowTitle { get => _title; internal set { if (Set(ref _title, value)) OnChanged(nameof(Marker)); } }
    public string Server { get => _server; internal set { if (Set(ref _server, value)) OnChanged(nameof(Label)); } }
    public string Character { get => _character; internal set { if (Set(ref _character, value)) OnChanged(nameof(Label)); } }
    public string Account { get => _account; internal set => Set(ref _account, value); }
    public bool IsSelected { get => _selected; set => Set(ref _selected, value); }

    /// <summary>The "[VALNOTRA-N …]" part of the title - row proof of which window it is.</summary>
    public string Marker
    {
        get
        {
            // Ordinal search. With no marker the result is empty, and with no closing bracket it
            // runs to the end of the title. For example, "x [VALNOTRA-2 a] y" yields "[VALNOTRA-2
            // a]".
            int a = _title.IndexOf("[VALNOTRA", System.StringComparison.Ordinal);
            if (a < 0) return "";
            int j = _title.IndexOf(']', a);
            return j < 0 ? _title[a..] : _title[a..(j + 1)];
        }
    }

    /// <summary>Scriptable name - the character, or "pid" plus the process id when none is known.</summary>
    public string SessionName => !string.IsNullOrEmpty(Character) ? Character : $"pid{Pid}";
    /// <summary>
    /// A character with no server reads "Ann @ ?". Without a character the localized not-logged-in
    /// text shows the pid.
    /// </summary>
    public string Label => !string.IsNullOrEmpty(Character)
        ? Character + " @ " + (string.IsNullOrEmpty(Server) ? "?" : Server)
        : LocFormat.Text(_text, "Roster_NotLoggedInFmt", "[{0}] (not logged in)", Pid);

    /// <summary>Localized current phase; English fallback matches PhaseFor.</summary>
    public string Phase => PhaseText(Status.State, _text);
    /// <summary>Stable phase identifier for sort/group; locale-independent (binding, not UI string).</summary>
    public string PhaseId => PhaseFor(Status.State);

    /// <summary>
    /// Status is not observed itself, so this and the phase properties refresh only when
    /// RaiseStatusDerived is called.
    /// </summary>
    public bool IsStale => Status.State is SessionState.Disconnected or SessionState.Stale or SessionState.Dead;

    public static string PhaseFor(SessionState s) => s switch
    {
        SessionState.Unknown => "Starting", SessionState.Dead => "Gone",
        SessionState.Disconnected => "Not responding", SessionState.Stale => "Old payload",
        SessionState.Connected => "Login", SessionState.InWorld => "Zoning",
        SessionState.Populated => "In world", _ => "?",
    };

    /// <summary>Translation key for a state. Null only for an impossible state (Unknown is handled).</summary>
    public static string? PhaseKeyFor(SessionState s) => s switch
    {
        SessionState.Unknown => "Phase_Starting", SessionState.Dead => "Phase_Gone",
        SessionState.Disconnected => "Phase_NotResponding", SessionState.Stale => "Phase_OldPayload",
        SessionState.Connected => "Phase_Login", SessionState.InWorld => "Phase_Zoning",
        SessionState.Populated => "Phase_InWorld", _ => null,
    };

    /// <summary>Localized row phase. Falls back to the English text for missing strings,
    /// so a broken or absent resources file never shows a raw key.</summary>
    public static string PhaseText(SessionState s, System.Func<string, string>? text)
    {
        // A null key means an unlisted state, which shows the English "?" without a lookup.
        string? key = PhaseKeyFor(s);
        return key == null ? PhaseFor(s) : LocFormat.Text(text, key, PhaseFor(s));
    }

    /// <summary>Raises change notifications for the properties derived from <see cref="Status"/>.</summary>
    internal void RaiseStatusDerived() { OnChanged(nameof(Phase)); OnChanged(nameof(PhaseId)); OnChanged(nameof(IsStale)); }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
    /// <summary>
    /// Returns false on an equal value, so nothing is raised and callers skip their dependent
    /// notifications.
    /// </summary>
    private bool Set<T>(ref T f, T v, [CallerMemberName] string? n = null)
    {
        if (EqualityComparer<T>.Default.Equals(f, v)) return false;
        f = v;
        OnChanged(n);
        return true;
    }
}
