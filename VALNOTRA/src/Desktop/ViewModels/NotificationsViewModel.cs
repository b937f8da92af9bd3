/*
 * Holds the three notifications panes and tracks which one is active. The For factory builds all
 * three from one hub and text lookup, and the constructor hands the Services command to the
 * History pane. Show is the only place that changes _tab: the three commands and the
 * SelectedTabIndex setter all go through it. After a change it raises every property that depends
 * on the tab.
 */
using System;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Notifications;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>
/// "Notifications" tab: three boxes-tabs, History, Services and Manage Alerts.
/// History's Open services command jumps to the Services tab.
/// </summary>
public sealed class NotificationsViewModel : ObservableBase
{
    private readonly Func<string, string>? _text;
    private NotificationsTab _tab;

    public NotificationsViewModel(ServicesTabViewModel services, HistoryTabViewModel history, ManageAlertsTabViewModel manage, Func<string, string>? text = null)
    {
        Services = services;
        History = history;
        Manage = manage;
        _text = text;
        ShowHistoryCmd = new Cmd(() => Show(NotificationsTab.History));
        ShowServicesCmd = new Cmd(() => Show(NotificationsTab.Services));
        ShowManageCmd = new Cmd(() => Show(NotificationsTab.ManageAlerts));
        // The History pane's Open services button reuses this command, so it switches tabs through
        // Show like the tab headers do.
        history.OpenServicesCmd = ShowServicesCmd;
    }

    public static NotificationsViewModel For(NotificationHub hub, Func<string, string> text, Action<string> copy, Action<Action>? post = null) =>
        new(
            ServicesTabViewModel.For(hub, text, copy),
            new HistoryTabViewModel(hub, text, post),
            ManageAlertsTabViewModel.For(hub, text),
            text);

    public ServicesTabViewModel Services { get; }
    public HistoryTabViewModel History { get; }
    public ManageAlertsTabViewModel Manage { get; }

    public Cmd ShowHistoryCmd { get; }
    public Cmd ShowServicesCmd { get; }
    public Cmd ShowManageCmd { get; }

    public NotificationsTab Tab => _tab;
    public int SelectedTabIndex
    {
        get => (int)_tab;
        // An integer from the view that names no NotificationsTab member is ignored rather than
        // cast.
        set { if (Enum.IsDefined(typeof(NotificationsTab), value)) Show((NotificationsTab)value); }
    }
    public bool IsHistory => _tab == NotificationsTab.History;
    public bool IsServices => _tab == NotificationsTab.Services;
    public bool IsManage => _tab == NotificationsTab.ManageAlerts;

    /// <summary>Box-tab labels.</summary>
    public string HistoryTabText => LocFormat.Text(_text, "Notify_Tab_History", "History");
    public string ServicesTabText => LocFormat.Text(_text, "Notify_Tab_Services", "Services");
    public string ManageTabText => LocFormat.Text(_text, "Notify_Tab_Manage", "Manage Alerts");

    /// <summary>The active pane's muted intro line.</summary>
    public string Intro => IsHistory ? History.Intro : IsManage ? Manage.Intro : Services.SharedNote;

    public void Show(NotificationsTab tab)
    {
        if (tab == NotificationsTab.History)
        {
            // History is refreshed whenever it is requested, even when it is already active,
            // because this runs before the change check below.
            try { History.Refresh(); History.OnShown(); }
            catch (Exception ex) { CmdErrors.Report("notifications history", ex); }
        }
        // Set returns false when the tab is unchanged, and then none of the dependent properties
        // are raised.
        if (!Set(ref _tab, tab, nameof(Tab))) return;
        Raise(nameof(SelectedTabIndex));
        Raise(nameof(IsHistory));
        Raise(nameof(IsServices));
        Raise(nameof(IsManage));
        // Intro picks its text from the active pane, so it must be raised with the other tab
        // flags.
        Raise(nameof(Intro));
    }
}
