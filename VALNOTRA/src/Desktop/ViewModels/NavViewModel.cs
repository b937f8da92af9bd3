using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.RemoteLink;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>
/// One place that knows where a notice comes from and how to read it. The nav strip
/// iterates these; it never names Health or Remote itself, so a new source is a new
/// constructor call and nothing else.
/// </summary>
public sealed class NavNoticeSource : INavNoticeSource
{
    private readonly INotifyPropertyChanged? _owner;
    private readonly Func<NavNotice?> _read;
    private readonly HashSet<string> _properties;
    private bool _listening;

    /// <param name="owner">Object whose property changes mean the notice may have changed.</param>
    /// <param name="read">Builds the notice from the owner's current state; null means no notice.</param>
    /// <param name="properties">
    /// Owner property names the notice reads. An empty list listens to every change, which is
    /// what a source over several objects wants: a sibling's property changed or not, the
    /// notice reads state on that sibling and would rebuild on it anyway.
    /// </param>
    public NavNoticeSource(NavNoticeKind kind, INotifyPropertyChanged? owner, Func<NavNotice?> read, params string[] properties)
    {
        Kind = kind;
        _owner = owner;
        _read = read;
        // Names are matched ordinally, so they must match what the owner raises exactly, case
        // included. An empty array leaves the set empty, which OnOwnerChanged treats as match-all.
        _properties = new HashSet<string>(properties, StringComparer.Ordinal);
    }

    public NavNoticeKind Kind { get; }
    /// <summary>
    /// Nothing is cached: every read runs the builder against the owner's current state, so two
    /// reads can differ and each returns a new notice.
    /// </summary>
    public NavNotice? Current => _read();

    public event Action? Changed;
    public bool IsListening => _listening;

    public void Listen(bool on)
    {
        // Without an owner there is nothing to subscribe to, so such a source never raises Changed
        // and IsListening stays false. The equality check keeps a repeated Listen(true) from
        // subscribing twice, which would raise Changed twice per owner change.
        if (_owner is null || on == _listening) return;
        _listening = on;
        if (on) _owner.PropertyChanged += OnOwnerChanged;
        else _owner.PropertyChanged -= OnOwnerChanged;
    }

    private void OnOwnerChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means "this object changed".
        if (_properties.Count == 0 || string.IsNullOrEmpty(e.PropertyName) || _properties.Contains(e.PropertyName))
            Changed?.Invoke();
    }

    /// <summary>
    /// Present only while a remote session is active. The body joins BannerWho and BannerDetail
    /// with a single space, so with both empty it is one space.
    /// </summary>
    public static NavNoticeSource ForRemote(RemoteLinkViewModel remote, Func<string, string>? text = null)
        => new(NavNoticeKind.RemoteLink, remote,
            () => remote.IsRemoteActive
                ? new NavNotice(NavNoticeKind.RemoteLink, NavNoticeTone.Remote, remote.BannerHead,
                    remote.BannerWho + " " + remote.BannerDetail,
                    [new NavNoticeAction(LocFormat.Text(text, "Launch_Disconnect", "Disconnect"), remote.DisconnectCmd)])
                : null,
            "IsRemoteActive", "BannerWho", "BannerDetail");

    /// <summary>
    /// Details always comes first; the fix button is added second only when the health line carries
    /// one. A bad line reads as Alert, any other visible line as Warning.
    /// </summary>
    public static NavNoticeSource ForHealth(HealthViewModel health, Func<string, string>? text = null)
        => new(NavNoticeKind.Health, health,
            () =>
            {
                if (!health.IsLineVisible) return null;
                var actions = new List<NavNoticeAction>
                {
                    new(LocFormat.Text(text, "Health_Details", "Details"), health.DetailsCmd),
                };
                if (health.LineHasFix)
                    actions.Add(new NavNoticeAction(health.LineFixText, health.LineFixCmd));
                return new NavNotice(NavNoticeKind.Health,
                    health.LineIsBad ? NavNoticeTone.Bad : NavNoticeTone.Warn,
                    LocFormat.Text(text, "Nav_NoticeHealthHead", "Worth a look"),
                    health.LineText, actions);
            },
            "IsLineVisible", "LineText", "LineIsBad", "LineIsWarn", "LineHasFix", "LineFixText");

    /// <summary>
    /// Present only while the update can be applied; the restart action runs the command passed in
    /// here, not one taken from the update object.
    /// </summary>
    public static NavNoticeSource ForUpdate(IUpdateNotice update, ICommand apply,
        Func<string, string>? text = null)
        => new(NavNoticeKind.Update, update,
            () => update.CanApply
                ? new NavNotice(NavNoticeKind.Update, NavNoticeTone.Info,
                    LocFormat.Text(text, "Nav_NoticeUpdateHead", "Update ready"), update.StatusText,
                    [new NavNoticeAction(LocFormat.Text(text, "Settings_RestartToApplyUpdate", "Restart to apply update"), apply)])
                : null,
            "CanApply", "StatusText");
}

/// <summary>
/// Owns what is sitting in the left nav and the click-to-expand overflow. The view is only
/// the template that draws it; the count, <c>+N more</c>, <c>Show fewer</c> and the header
/// are here, so none of them are view code that has to be hand-held to stay right.
///
/// Collapsed shows the first two notices in their fixed order; expanded shows all of them
/// and the footer says how to fold back.
/// </summary>
public sealed class NavViewModel : ObservableBase
{
    /// <summary>How many notices the collapsed nav shows. Expanded shows them all.</summary>
    public const int CollapsedCount = 2;

    private readonly IReadOnlyList<INavNoticeSource> _sources;
    private readonly INavLinkState? _link;
    private readonly IUiDispatcher _ui;
    private readonly Func<string, string>? _text;
    private bool _expanded;
    private bool _listening;
    private readonly HashSet<NavNoticeKind> _present = new();
    private List<NavNotice> _all = new();

    /// <summary>
    /// The notices the nav is showing right now, in slot order. The view binds <see cref="NavNotice.Actions"/>.
    /// </summary>
    public ObservableCollection<NavNotice> Shown { get; } = new();

    public IReadOnlyList<NavFooterRow> FooterRows { get; } =
        [NavFooterRow.LinkState, NavFooterRow.Bell];

    /// <param name="openLink">What clicking the connection row does. Null until the shell has
    /// somewhere to send it (first run there is no connection to settings to open).</param>
    public NavViewModel(IEnumerable<INavNoticeSource> sources, INavLinkState? link = null,
        ICommand? openLink = null, IUiDispatcher? ui = null, Func<string, string>? text = null)
    {
        // Slot order is NavNoticeKind order, not the order the sources were passed. OrderBy is
        // stable, so sources of the same kind keep their given order. The collapsed two are
        // therefore the two lowest kinds currently showing.
        _sources = sources.OrderBy(s => s.Kind).ToList();
        _link = link;
        _ui = ui ?? InlineUiDispatcher.Instance;
        _text = text;
        // A no-op command keeps the connection row bindable before the shell supplies one.
        OpenLinkCmd = openLink ?? new Cmd(() => { });
        MoreCmd = new Cmd(() => IsExpanded = true);
        FewerCmd = new Cmd(() => IsExpanded = false);
        // Paints before Start and seeds the present kinds, so nothing that exists at construction
        // is later reported as having appeared.
        Refresh();
    }

    /// <summary>
    /// Every per-instance string goes through here because two navs can be open at once (the login
    /// screen is a second shell instance): with the global <see cref="LocalizationService"/> as
    /// the only provider, both navs would translate through whichever instance loaded last.
    /// </summary>
    private string T(string key, string english, params object[] args)
        => LocFormat.Text(_text, key, english, args);

    /// <summary>All of them, in slot order, whether or not they fit in the collapsed two.</summary>
    public IReadOnlyList<NavNotice> All => _all;
    public int Count => _all.Count;
    public bool HasNotices => _all.Count > 0;

    public string NoticesLabel => T("Nav_Notices", "Notices");

    public bool IsExpanded
    {
        get => _expanded;
        set
        {
            // Set returns false for an unchanged value, so setting the same state again does not
            // recompute.
            if (!Set(ref _expanded, value)) return;
            // What "collapsed/expanded" shows depends on this too, not just on what the
            // sources say, so this is the one place that moves both at once.
            Refresh();
        }
    }

    /// <summary>
    /// True only while collapsed with more than the nav holds: there is no point folding out to
    /// what is already there, and the header would carry no information either way.
    /// </summary>
    public bool HasMore => !_expanded && _all.Count > CollapsedCount;
    /// <summary>
    /// Clamped at zero: 5 notices give 3, and 1 notice gives 0 rather than -1.
    /// </summary>
    public int MoreCount => Math.Max(0, _all.Count - CollapsedCount);
    public string MoreText => T("Nav_NoticesMoreFmt", "+ {0} more", MoreCount);
    public bool CanShowFewer => _expanded && _all.Count > CollapsedCount;
    public string ShowFewerText => T("Nav_NoticesShowFewer", "Show fewer");

    public Cmd MoreCmd { get; }
    public Cmd FewerCmd { get; }

    /// <summary>
    /// Fires for a notice of a kind that was not showing before, live updates only.
    /// The bell listens to it: an alert nobody had to wait for gets a dot until the
    /// customer has looked at it. Not for the first painting, which is the customer
    /// looking already.
    /// </summary>
    public event Action<NavNotice>? NoticeAppeared;

    // --- account row, absorbed so the shell does not carry a second bar ------------

    public bool HasLink => _link is not null;
    public string LinkText => _link?.LinkText ?? "";
    public string LinkTip => _link?.LinkTip ?? "";
    public bool LinkIsGood => _link?.LinkState == RemoteLink.LinkChipState.Ready;
    public bool LinkIsWarn => _link?.LinkState == RemoteLink.LinkChipState.LocalOnly;
    public bool LinkIsBad => _link?.LinkState == RemoteLink.LinkChipState.NotReady;
    public ICommand OpenLinkCmd { get; }

    public bool IsListening => _listening;

    public void Start()
    {
        // Start and Stop are idempotent, so a second Start does not double every subscription.
        if (_listening) return;
        _listening = true;
        foreach (var s in _sources)
        {
            // Hooked before Listen(true) so the first owner change already finds a handler on the
            // nav.
            s.Changed += OnSourceChanged;
            s.Listen(true);
        }
        if (_link is not null) _link.PropertyChanged += OnLinkChanged;
        // Initial state is painted without the "appeared" event, which means "it turned up
        // for the customer". It did not; the customer is looking at it now.
        Refresh(false);
        RaiseLink();
    }

    /// <summary>
    /// Unhooks everything Start hooked. While subscribed, the sources and the link hold a reference
    /// to this nav through their events.
    /// </summary>
    public void Stop()
    {
        if (!_listening) return;
        _listening = false;
        foreach (var s in _sources)
        {
            s.Changed -= OnSourceChanged;
            s.Listen(false);
        }
        if (_link is not null) _link.PropertyChanged -= OnLinkChanged;
    }

    /// <summary>
    /// A source can raise on whatever thread changed its owner, so the refresh is posted to the UI
    /// dispatcher. It runs as live so that new kinds fire NoticeAppeared.
    /// </summary>
    private void OnSourceChanged() => _ui.Post(() => Refresh(live: true));

    private void OnLinkChanged(object? sender, PropertyChangedEventArgs e)
        => _ui.Post(RaiseLink);

    private void RaiseLink()
    {
        foreach (var n in new[] { nameof(LinkText), nameof(LinkTip), nameof(LinkIsGood), nameof(LinkIsWarn), nameof(LinkIsBad) })
            Raise(n);
    }

    /// <summary>Recomputes the whole strip.</summary>
    public void Refresh() => Refresh(false);

    private void Refresh(bool live)
    {
        var all = new List<NavNotice>();
        foreach (var s in _sources)
        {
            var n = s.Current;
            if (n is not null) all.Add(n);
        }
        _all = all;
        // Once everything fits in the collapsed rows there is nothing left to fold back.
        if (_expanded && all.Count <= CollapsedCount)
        {
            // The field is set directly because the IsExpanded setter would call Refresh again
            // from inside this one.
            _expanded = false;
            Raise(nameof(IsExpanded));
        }
        // Expanded binds the whole list; collapsed copies the first CollapsedCount, so 4 notices
        // collapsed show slots 0 and 1.
        var shown = _expanded ? all : all.Take(CollapsedCount).ToList();
        // Reconciled, not replaced: clearing the old rows first would blank the strip for
        // the frames the new ones are being made.
        CollectionSync.Reconcile(Shown, shown, (a, b) => a.SameAs(b));

        // Appearance is tracked by kind. A notice whose text changes stays present and does not
        // fire, while a kind that goes away and comes back fires again.
        var presentKinds = new HashSet<NavNoticeKind>(all.Select(n => n.Kind));
        if (live)
        {
            foreach (var n in all)
                if (!_present.Contains(n.Kind)) NoticeAppeared?.Invoke(n);
        }
        // Updated on non-live refreshes too, so what the first painting showed is never announced
        // by a later live one.
        _present.Clear();
        _present.UnionWith(presentKinds);

        // Each of these reads _all or the text provider, so all of them are raised after every
        // recompute.
        foreach (var p in new[] { nameof(All), nameof(Count), nameof(HasNotices), nameof(HasMore),
            nameof(MoreCount), nameof(MoreText), nameof(CanShowFewer), nameof(ShowFewerText), nameof(NoticesLabel) })
            Raise(p);
        RaiseLink();
    }
}
