using System.Collections.ObjectModel;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Notifications;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>The Notifications tab's History page: every recent alert and where it went,
/// in one searchable, filterable list.
/// <para>The filters are in-memory over at most 500 entries, and rows are built a page
/// at a time. Opening the tab is the "seen" gesture and clears the title-bar bell.</para></summary>
public sealed class HistoryTabViewModel : ObservableBase {
    /// <summary>Search waits this long after the last typed character before the list is
    /// rebuilt: typing stays smooth over a large history and the screen
    /// reader reads one update, not one per keystroke.</summary>
    public static readonly TimeSpan DefaultSearchDebounce = TimeSpan.FromMilliseconds(450);

    private readonly NotificationHub _hub;
    private readonly Func<string, string>? _text;
    private readonly Action<Action>? _post;
    private readonly TimeSpan _searchDebounce;
    private CancellationTokenSource? _searchCts;

    /// <summary>Rows the filters produce per page; the list never builds more than was
    /// asked for (the VM builds its collections once and only fills them).</summary>
    public const int PageSize = 50;

    public HistoryTabViewModel(NotificationHub hub, Func<string, string>? text = null,
        Action<Action>? post = null, Action? openServices = null,
        TimeSpan? searchDebounce = null) {
        _hub = hub;
        _text = text;
        _post = post;
        _searchDebounce = searchDebounce ?? DefaultSearchDebounce;
        LoadMoreCmd = new Cmd(LoadMore);
        Rows = new ObservableCollection<HistoryRowViewModel>();
        ClearCmd = new Cmd(() => _hub.History.Clear());
        OpenServicesCmd = new Cmd(() => openServices?.Invoke());
        // a send appends one row per service when it lands: refresh while viewing, and
        // so the bell clears if the window is already on screen
        _hub.History.Changed += () => {
            // With a post delegate the rebuild is queued through it rather than run inside the
            // history's event.
            if (_post is null) Refresh(); else _post(Refresh);
        };
        // Fills the list and filter options before the tab is first shown.
        Refresh();
    }

    public ObservableCollection<HistoryRowViewModel> Rows { get; }

    public Cmd ClearCmd { get; }

    /// <summary>Sends the HomeTab to its Notifications section (wired by the window).</summary>
    public Cmd OpenServicesCmd { get; internal set; }

    /// <summary>Shows the next page (50 more rows). The list only grows when asked: a
    /// capped history can hold hundreds of rows, and building them all up front is what
    /// made filtering sit on a spinner and the screen reader walk the whole list.</summary>
    public Cmd LoadMoreCmd { get; }

    /// <summary>More rows match than are shown.</summary>
    public bool HasMore => _filtered.Count > Rows.Count;

    public string BackToTopText => LocFormat.Text(_text, "Notify_Hist_BackToTop", "Back to top");

    public string Search {
        get => _search;
        set {
            // Null becomes empty so Trim in Refresh is always safe. An unchanged value skips the
            // refresh entirely.
            if (!Set(ref _search, value ?? "", nameof(Search))) return;
            // A new search starts again from one page.
            _take = PageSize;
            ScheduleSearchRefresh();
        }
    }

    /// <summary>Restarts the search debounce on every keystroke.</summary>
    private void ScheduleSearchRefresh() {
        // Without a post delegate or with a zero debounce, the search rebuilds at once on the
        // caller's thread.
        if (_post is null || _searchDebounce <= TimeSpan.Zero) { Refresh(); return; }
        // Each keystroke cancels the pending wait, so only the last one within the debounce window
        // refreshes.
        _searchCts?.Cancel();
        var cts = _searchCts = new CancellationTokenSource();
        _ = DebouncedRefresh(cts.Token);
    }

    private async Task DebouncedRefresh(CancellationToken ct) {
        // After ConfigureAwait(false) this runs off the UI thread, which is why the rebuild goes
        // through _post.
        try { await Task.Delay(_searchDebounce, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        // The delay may have ended just as a newer keystroke cancelled it. Checking before and
        // again inside the posted action keeps a stale search from rebuilding the list.
        if (ct.IsCancellationRequested) return;
        // _post is non-null here, because this method is only started when a post delegate exists.
        _post!(() => { if (!ct.IsCancellationRequested) Refresh(); });
    }

    /// <summary>Fetches the next page, keeping whatever the list held. Called only from
    /// a button press: <see cref="Refresh"/> (which keeps the full page) runs when new
    /// alerts land, and must never load rows the user did not ask for.</summary>
    public void LoadMore() {
        // No-op when every match is already shown.
        if (!HasMore) return;
        int have = Rows.Count;
        // Example: 50 rows shown with _take 50 gives _take 100, and up to 50 more rows are
        // appended. The Max keeps a larger earlier request, so the page never shrinks below what
        // was already asked for.
        _take = Math.Max(_take, have) + PageSize;
        foreach (var e in _filtered.Skip(have).Take(_take - have))
            Rows.Add(new HistoryRowViewModel(e, _text, SendAgain));
        Raise(nameof(HasMore));
        Raise(nameof(HasRows));
    }

    public IReadOnlyList<string> AppOptions => new[] { AllApps }
        .Concat(Enum.GetValues<AlertApp>().Select(AppName)).ToList();

    /// <summary>Characters are only known once alerts from them exist.</summary>
    public IReadOnlyList<string> CharacterOptions => new[] { AllCharacters }.Concat(_chars).ToList();

    public IReadOnlyList<string> PriorityOptions =>
        new[] {
            Any,
            HistoryRowViewModel.PriorityName(_text, AlertPriority.Urgent),
            HistoryRowViewModel.PriorityName(_text, AlertPriority.High),
            HistoryRowViewModel.PriorityName(_text, AlertPriority.Normal)
        };

    public IReadOnlyList<string> ServiceOptions => new[] { Any, "Pushover", "ntfy", "Discord" };

    public int SelectedAppIndex {
        get => _appIx;
        // A negative index, as from a combo box with no selection, means no filter.
        set { if (Set(ref _appIx, value < 0 ? 0 : value)) { _take = PageSize; Refresh(); } }
    }
    public int SelectedCharacterIndex {
        get => _charIx;
        set { if (Set(ref _charIx, value < 0 ? 0 : value)) { _take = PageSize; Refresh(); } }
    }
    public int SelectedPriorityIndex {
        get => _priIx;
        set { if (Set(ref _priIx, value < 0 ? 0 : value)) { _take = PageSize; Refresh(); } }
    }
    public int SelectedServiceIndex {
        get => _svcIx;
        set { if (Set(ref _svcIx, value < 0 ? 0 : value)) { _take = PageSize; Refresh(); } }
    }

    public string AppFilterLabel => LocFormat.Text(_text, "Notify_Hist_FilterApp", "App");
    public string CharacterFilterLabel => LocFormat.Text(_text, "Notify_Hist_FilterCharacter", "Character");
    public string PriorityFilterLabel => LocFormat.Text(_text, "Notify_Hist_ColPriority", "Priority");
    public string ServiceFilterLabel => LocFormat.Text(_text, "Notify_Hist_FilterService", "Service");
    private int _appIx, _charIx, _priIx, _svcIx;

    private string AllApps => LocFormat.Text(_text, "Notify_Hist_AllApps", "All apps");
    private string AllCharacters => LocFormat.Text(_text, "Notify_Hist_AllCharacters", "All characters");
    private string Any => LocFormat.Text(_text, "Notify_Hist_Any", "Any");

    private string AppName(AlertApp a) => LocFormat.Text(_text, AlertRegistry.AppKey(a), AlertRegistry.AppEn(a));

    /// <summary>True while the history holds no entries at all.</summary>
    public bool IsEmpty => _hub.History.Entries.Count == 0;

    /// <summary>True while at least one page of rows is on screen. The empty-state card and
    /// the rows hold opposite values, so the whole-window reader does not speak both at once.</summary>
    public bool HasRows => Rows.Count > 0;

    /// <summary>True while any history entry carries a failed delivery.</summary>
    public bool HasFailed => FailedCount > 0;

    /// <summary>How many entries carry a failed delivery.</summary>
    public int FailedCount { get; private set; }

    public string FailedText => LocFormat.Text(_text, "Notify_Hist_FailedCount",
        "{0} with a failed delivery.", FailedCount);

    public string Intro => LocFormat.Text(_text, "Notify_Hist_Intro",
        "Alerts from every client on this PC, and where each one went. Opening this tab clears the bell.");
    public string ClearText => LocFormat.Text(_text, "Notify_Hist_Clear", "Clear history");
    public string SearchLabel => LocFormat.Text(_text, "Notify_Hist_Search", "Search");
    public string SearchHint => LocFormat.Text(_text, "Notify_Hist_SearchHint",
        "Title, text or character");

    /// <summary>Column header texts, in the card's one-line reading order
    /// (app · alert · priority · delivery · time), like the services tab.</summary>
    public string ColTime => LocFormat.Text(_text, "Notify_Hist_ColTime", "Time");
    public string ColApp => LocFormat.Text(_text, "Notify_Hist_ColApp", "App, character");
    public string ColAlert => LocFormat.Text(_text, "Notify_Hist_ColAlert", "Alert");
    public string ColPriority => LocFormat.Text(_text, "Notify_Hist_ColPriority", "Priority");
    public string ColDelivery => LocFormat.Text(_text, "Notify_Hist_ColDelivery", "Delivery");
    public string SendAgainText => LocFormat.Text(_text, "Notify_Hist_SendAgain", "Send again");
    public string Footer => LocFormat.Text(_text, "Notify_Hist_Footer",
        "Kept 30 days, newest 500. Keys, tokens, the webhook address and the ntfy topic are never " +
        "stored in the history. Suppressed alerts say why nothing arrived.");
    public string EmptyTitle => LocFormat.Text(_text, "Notify_Hist_EmptyTitle", "No notifications yet");
    public string EmptyBody => LocFormat.Text(_text, "Notify_Hist_EmptyBody",
        "Alerts from your clients show up here with where each one went. Set up a service, then press Send test.");
    public string OpenServicesText => LocFormat.Text(_text, "Notify_Hist_OpenServices", "Open Services");

    /// <summary>Called when the tab becomes visible: looking is the "seen" gesture.</summary>
    public void OnShown() => _hub.History.MarkAllRead();

    public void Refresh() {
        string q = _search.Trim();
        var all = _hub.History.Entries;
        // keep the rebuilt option list valid for the value the filter refers to
        string? picked = _charIx > 0 && _charIx <= _chars.Count ? _chars[_charIx - 1] : null;
        // Empty character names are left out. Duplicates differing only in case collapse to one
        // entry.
        var chars = all.Select(e => e.Character).Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
        // Options are replaced and raised only when the list really changes, so a new alert from a
        // known character does not reset the combo box.
        if (!chars.SequenceEqual(_chars)) {
            _chars = chars;
            // FindIndex gives -1 when the picked character has left the history, so the +1 falls
            // back to 0, "All characters". Otherwise the filter keeps the same character at its
            // new position.
            _charIx = picked is null ? 0 : chars.FindIndex(c => string.Equals(c, picked, StringComparison.OrdinalIgnoreCase)) + 1;
            Raise(nameof(CharacterOptions));
            Raise(nameof(SelectedCharacterIndex));
        }

        _filtered = all.Where(e => Matches(e, q) && PassesFilters(e)).ToList();
        // only build what the page asks for: the collection keeps its exact size (the
        // window reads ItemCount once per repaint; 500 builders each is what stalled it)
        var page = _filtered.Take(Math.Max(_take, PageSize))
            .Select(e => new HistoryRowViewModel(e, _text, SendAgain)).ToList();
        // The page is built first and then swapped in. Refresh keeps _take, so after Load more a
        // new alert still shows the same number of rows.
        Rows.Clear();
        foreach (var r in page) Rows.Add(r);
        // Counts the whole history, not the filtered view, so the failure note does not change
        // with the filters.
        FailedCount = all.Count(e => e.AnyFailed);
        Raise(nameof(HasMore)); Raise(nameof(IsEmpty)); Raise(nameof(HasRows)); Raise(nameof(FailedCount)); Raise(nameof(HasFailed)); Raise(nameof(FailedText));
    }

    private string _search = "";
    /// <summary>Distinct characters in the history, in the character filter's order.</summary>
    private List<string> _chars = new();
    /// <summary>Entries the current filters accept, newest first.</summary>
    private List<NotificationHistoryEntry> _filtered = new();
    /// <summary>Rows the current page asks for.</summary>
    private int _take = PageSize;

    private bool PassesFilters(NotificationHistoryEntry e) {
        // Index n maps to the enum value n-1. This matches AppOptions only while the enum's values
        // run 0, 1, 2… in declaration order.
        if (_appIx > 0 && e.App != (AlertApp)(_appIx - 1)) return false;
        // The bounds check skips a stale index instead of throwing while the character list is
        // being replaced.
        if (_charIx > 0 && _charIx <= _chars.Count &&
            !string.Equals(e.Character, _chars[_charIx - 1], StringComparison.OrdinalIgnoreCase)) return false;
        // Index order must match PriorityOptions: 1 Urgent, 2 High, 3 Normal. This is the reverse
        // of the alert rows' selector.
        if (_priIx > 0 && e.Priority != (_priIx == 1 ? AlertPriority.Urgent
            : _priIx == 2 ? AlertPriority.High : AlertPriority.Normal)) return false;
        if (_svcIx > 0) {
            // Must follow ServiceOptions: 1 Pushover, 2 ntfy, 3 Discord.
            var sv = _svcIx == 1 ? NotifyService.Pushover : _svcIx == 2 ? NotifyService.Ntfy : NotifyService.Discord;
            if (!e.Results.Any(r => r.Service == sv)) return false;
        }
        return true;
    }

    private bool Matches(NotificationHistoryEntry e, string q) {
        if (q.Length == 0) return true;
        bool Has(string? s) => (s ?? "").Contains(q, StringComparison.OrdinalIgnoreCase);
        // The localized app name is searched too, so typing the name the user sees finds that
        // client's alerts.
        return Has(e.Title) || Has(e.Body) || Has(e.Character) || Has(e.AlertId) ||
               Has(LocFormat.Text(_text, AlertRegistry.AppKey(e.App), AlertRegistry.AppEn(e.App)));
    }

    private async Task SendAgain(string entryId) => await _hub.SendAgainAsync(entryId).ConfigureAwait(false);
}

/// <summary>One alert the user can switch off: built-in or registered by a third-party
/// client. The row colour is never the only signal: the switch says
/// On/Off, and the priority choice says what happens to it.</summary>
public sealed class AlertRowViewModel : ObservableBase {
    private readonly NotificationSettings _settings;
    private readonly Action _save;
    private readonly Func<string, string>? _text;

    internal AlertRowViewModel(AlertDefinition d, NotificationSettings s, Action save,
        Func<string, string>? text) {
        Definition = d;
        _settings = s;
        _save = save;
        _text = text;
        Name = LocFormat.Text(text, d.TitleKey, d.TitleEn);
        Description = LocFormat.Text(text, d.DescriptionKey, d.DescriptionEn);
        // Built alerts get an empty tag, which hides it via HasTag. An unbuilt alert names its
        // issue only when one is given.
        Tag = d.Built ? "" : d.Issue.Length > 0
            ? LocFormat.Text(text, "Notify_Man_NotBuiltIssue", "not built yet, {0}", d.Issue)
            : LocFormat.Text(text, "Notify_Man_NotBuilt", "not built yet");
        PriorityLabel = LocFormat.Text(text, "Notify_Man_PriorityFor", "Priority for {0}", Name);
        ServicesLabel = LocFormat.Text(text, "Notify_Man_ServicesFor", "Services for {0}", Name);
        SetNormalCmd = new Cmd(() => SetPriority(AlertPriority.Normal));
        SetHighCmd = new Cmd(() => SetPriority(AlertPriority.High));
        SetUrgentCmd = new Cmd(() => SetPriority(AlertPriority.Urgent));
        // One chip per service, created with the row and kept for its lifetime.
        Chips = AlertBroadcaster.Services.Select(sv => new ServiceChipViewModel(this, sv, text)).ToList();
    }

    public AlertDefinition Definition { get; }

    // built once: the window reads these for every visible row on every repaint
    public string Name { get; }
    public string Description { get; }
    public string Tag { get; }
    public bool HasTag => Tag.Length > 0;

    /// <summary>The combo box label text, named after the alert so a screen reader says
    /// "Priority for Finished research, combo box 1 of 3".</summary>
    public string PriorityLabel { get; }
    public string ServicesLabel { get; }
    public string NormalText => HistoryRowViewModel.PriorityName(_text, AlertPriority.Normal);
    public string HighText => HistoryRowViewModel.PriorityName(_text, AlertPriority.High);
    public string UrgentText => HistoryRowViewModel.PriorityName(_text, AlertPriority.Urgent);

    /// <summary>Radio commands for keyboard selection; the combo box stays
    /// bound for the mouse, and both write the same preference.</summary>
    public Cmd SetNormalCmd { get; }
    /// <summary>Sets the effective priority to High and saves.</summary>
    public Cmd SetHighCmd { get; }
    /// <summary>Sets the effective priority to Urgent and saves.</summary>
    public Cmd SetUrgentCmd { get; }

    /// <summary>The per-service chips, in <see cref="AlertBroadcaster.Services"/> order. Created
    /// with the row: a chip stays a stop while its service is off, so the sound scheme still
    /// has the context to make a disabled control audible.</summary>
    public IReadOnlyList<ServiceChipViewModel> Chips { get; }

    public bool On {
        get => _settings.Effective(Definition).On;
        set {
            // A no-op set neither saves nor notifies the group.
            if (value == On) return;
            // Storing null when the value equals the definition's default keeps only real
            // overrides, so the alert follows its default again.
            Edit(p => p.On = value == Definition.DefaultOn ? null : value);
            Raise(nameof(On));
            // Lets the group header recompute AllOn.
            Changed?.Invoke();
        }
    }

    public AlertPriority Priority => _settings.Effective(Definition).Priority;

    /// <summary>The priority selector, in the order the problem ranks: normal first, then high, then urgent.</summary>
    public IReadOnlyList<string> PriorityOptions => new[] { NormalText, HighText, UrgentText };

    public int SelectedPriorityIndex {
        // Normal 0, High 1, Urgent 2, the order of PriorityOptions.
        get => Priority switch { AlertPriority.High => 1, AlertPriority.Urgent => 2, _ => 0 };
        set {
            // Out-of-range indexes, such as -1 from a cleared combo box, are ignored.
            if (value < 0 || value > 2) return;
            SetPriority(value switch { 2 => AlertPriority.Urgent, 1 => AlertPriority.High, _ => AlertPriority.Normal });
        }
    }

    public bool IsNormal => Priority == AlertPriority.Normal;
    public bool IsHigh => Priority == AlertPriority.High;
    public bool IsUrgent => Priority == AlertPriority.Urgent;

    private void SetPriority(AlertPriority p) {
        if (p == Priority) return;
        // Same rule as On: choosing the default priority clears the override.
        Edit(x => x.Priority = p == Definition.DefaultPriority ? null : p);
        Raise(nameof(IsNormal)); Raise(nameof(IsHigh)); Raise(nameof(IsUrgent)); Raise(nameof(SelectedPriorityIndex));
    }

    internal bool IsSelected(NotifyService sv) {
        var eff = _settings.Effective(Definition).Services;
        // A null service list means every service is selected.
        return eff is null || eff.Contains(sv);
    }

    internal void ToggleService(NotifyService sv) {
        // Built in AlertBroadcaster.Services order, so the stored list keeps that order.
        var cur = AlertBroadcaster.Services.Where(IsSelected).ToList();
        if (cur.Contains(sv)) { if (cur.Count == 1) return; cur.Remove(sv); }   // keep at least one
        else cur.Add(sv);
        // Selecting every service stores null, the same as no override.
        Edit(p => p.Services = cur.Count == AlertBroadcaster.Services.Length ? null : cur);
        foreach (var c in Chips) c.Refresh();
    }

    internal bool ServiceIsOn(NotifyService sv) => _settings.IsEnabled(sv);

    private void Edit(Action<AlertPreference> change) {
        // The preference entry is created only on the first edit.
        if (!_settings.Alerts.TryGetValue(Definition.Id, out var pref)) _settings.Alerts[Definition.Id] = pref = new AlertPreference();
        change(pref);
        // An entry with no overrides left is removed, so the settings hold only alerts that differ
        // from their defaults.
        if (pref.On is null && pref.Priority is null && pref.Services is null) _settings.Alerts.Remove(Definition.Id);
        // Every edit saves immediately.
        _save();
    }

    internal void RefreshAll() {
        Raise(nameof(On));
        Raise(nameof(IsNormal)); Raise(nameof(IsHigh)); Raise(nameof(IsUrgent));
        foreach (var c in Chips) c.Refresh();
        Changed?.Invoke();
    }

    internal Action? Changed;
}

/// <summary>One service chip on an alert row. It always stays a stop, also while
/// its service is switched off; its accessible name then says the service is off.</summary>
public sealed class ServiceChipViewModel : ObservableBase {
    private readonly AlertRowViewModel _row;
    private readonly Func<string, string>? _text;

    internal ServiceChipViewModel(AlertRowViewModel row, NotifyService service, Func<string, string>? text) {
        _row = row;
        Service = service;
        _text = text;
        Label = service switch {
            NotifyService.Pushover => "Pushover",
            NotifyService.Ntfy => "ntfy",
            _ => "Discord" };
        ToggleCmd = new Cmd(() => _row.ToggleService(Service));
    }

    public NotifyService Service { get; }
    public string Label { get; }
    public Cmd ToggleCmd { get; }

    /// <summary>Raw: "alert additionally goes via this service", same as the switch.</summary>
    public bool Selected => _row.IsSelected(Service);

    /// <summary>True while the service itself is switched on.</summary>
    public bool ServiceOn => _row.ServiceIsOn(Service);

    /// <summary>True while the service is switched off. The chip itself stays reachable,
    /// so the unavailable state is spoken in the <see cref="A11y"/> text rather than
    /// through IsEnabled.</summary>
    public bool Dimmed => !ServiceOn;

    /// <summary>The accessibility name: the service's label, plus a note while the
    /// service is off.</summary>
    public string A11y => Dimmed
        ? LocFormat.Text(_text, "Notify_Man_ServiceOff", "{0} (service is off)", Label)
        : Label;

    internal void Refresh() {
        Raise(nameof(Selected)); Raise(nameof(ServiceOn)); Raise(nameof(Dimmed)); Raise(nameof(A11y));
    }
}

/// <summary>Alerts grouped by the client that raises them.</summary>
public sealed class AlertGroupViewModel : ObservableBase {
    internal AlertGroupViewModel(AlertApp app, List<AlertRowViewModel> rows,
        Func<string, string>? text) {
        App = app;
        Rows = rows;
        Name = LocFormat.Text(text, AlertRegistry.AppKey(app), AlertRegistry.AppEn(app));
        CountText = LocFormat.Text(text, "Notify_Man_Count", "{0} alerts", rows.Count);
        SwitchLabel = LocFormat.Text(text, "Notify_Man_GroupSwitch", "All {0} alerts", Name);
        // Any row's change re-raises AllOn, including changes made through RefreshAll.
        foreach (var r in rows) r.Changed += () => Raise(nameof(AllOn));
    }

    public AlertApp App { get; }
    // built once: the window reads both for every visible group on every repaint
    public string Name { get; }
    public string CountText { get; }

    /// <summary>The header switch's accessible name, naming the client it switches,
    /// so the whole list reads as grouped and labelled once a group
    /// is folded and its switch is the only control left visible.</summary>
    public string SwitchLabel { get; }

    /// <summary>The alerts, in the definitions' own order.</summary>
    public IReadOnlyList<AlertRowViewModel> Rows { get; }

    /// <summary>The header switch reflects the whole group; switching it sets them all, one by one.</summary>
    public bool AllOn {
        // An empty group reads as all on.
        get => Rows.All(r => r.On);
        set {
            // Each row saves and raises Changed on its own, so switching a group of n alerts saves
            // n times.
            foreach (var r in Rows) r.On = value;
            Raise(nameof(AllOn));
        }
    }
}
