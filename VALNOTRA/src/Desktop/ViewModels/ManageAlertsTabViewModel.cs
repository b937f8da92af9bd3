/*
 * Builds the alert-management tab: one row view model per registered alert is created once and
 * kept in _all, and Rebuild refills the Groups collection from those rows each time the filter
 * changes. Every row gets the same settings object and save callback as the tab. Reset empties the
 * settings' Alerts collection, saves, then asks every row to refresh; it does not rebuild the
 * groups. HasGroups and NoGroups are raised after each rebuild, so the list and the empty message
 * switch together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Notifications;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>
/// "Manage Alerts" tab: every alert, grouped by application, with a filter
/// and a reset to defaults.
/// </summary>
public sealed class ManageAlertsTabViewModel : ObservableBase
{
    private readonly NotificationSettings _settings;
    private readonly Action _save;
    private readonly Func<string, string>? _text;
    private readonly List<AlertRowViewModel> _all;
    private string _filter = "";

    public ManageAlertsTabViewModel(NotificationSettings settings, Action save, Func<string, string>? text = null)
    {
        _settings = settings;
        _save = save;
        _text = text;
        // Rows are created only here, so filtering just picks which of these same instances appear
        // and a row keeps its state across filter changes.
        _all = AlertRegistry.All.Select(d => new AlertRowViewModel(d, settings, save, text)).ToList();
        Groups = new ObservableCollection<AlertGroupViewModel>();
        ResetCmd = new Cmd(Reset);
        // _filter starts empty, so this first pass puts every alert into Groups.
        Rebuild();
    }

    public static ManageAlertsTabViewModel For(NotificationHub hub, Func<string, string> text) =>
        new(hub.Settings, hub.SaveSettings, text);

    /// <summary>One panel per application.</summary>
    public ObservableCollection<AlertGroupViewModel> Groups { get; }
    public Cmd ResetCmd { get; }
    public bool HasGroups => Groups.Count > 0;
    public bool NoGroups => Groups.Count == 0;

    /// <summary>Case-insensitive substring match on the alert name, its
    /// description and its app's name.</summary>
    public string Filter
    {
        get => _filter;
        // Null becomes an empty string, and Rebuild runs only when Set reports a real change, so
        // typing the same text again does not rebuild.
        set { if (Set(ref _filter, value ?? "")) Rebuild(); }
    }

    public string Intro => LocFormat.Text(_text, "Notify_Man_Intro", "Every alert the product can send, in one list. All clients on this PC share it.");
    public string FilterLabel => LocFormat.Text(_text, "Notify_Man_Filter", "Filter alerts");
    public string FilterHint => LocFormat.Text(_text, "Notify_Man_FilterHint", "Search by name or app");
    public string ResetText => LocFormat.Text(_text, "Notify_Man_Reset", "Reset to defaults");

    /// <summary>What a non-Normal priority does on each service.</summary>
    public string PriorityNote => LocFormat.Text(_text, "Notify_Man_PriorityNote",
        "Priority: normal; high (louder); urgent (Pushover repeats it until you acknowledge it, ntfy uses its top level). The chips pick the services for each alert; a service that is off is greyed out.");

    public string NoMatch => LocFormat.Text(_text, "Notify_Man_NoMatch", "No alert matches the filter.");

    private void Reset()
    {
        // Each row re-reads the shared settings in RefreshAll after this, because the groups
        // themselves are not rebuilt.
        _settings.Alerts.Clear();
        _save();
        foreach (var a in _all) a.RefreshAll();
    }

    private void Rebuild()
    {
        // Trimming means a filter of only spaces, such as "  ", becomes empty and shows every
        // alert.
        var q = _filter.Trim();
        var shown = _all
            .Where(r => q.Length == 0
                || r.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || r.Description.Contains(q, StringComparison.OrdinalIgnoreCase)
                || LocFormat.Text(_text, AlertRegistry.AppKey(r.Definition.App), AlertRegistry.AppEn(r.Definition.App))
                    .Contains(q, StringComparison.OrdinalIgnoreCase))
            .ToList();

        Groups.Clear();
        // GroupBy only yields apps that have at least one matching row, so no empty panel appears,
        // and rows keep their _all order inside each group.
        foreach (var g in shown.GroupBy(r => r.Definition.App).OrderBy(g => g.Key))
            Groups.Add(new AlertGroupViewModel(g.Key, g.ToList(), _text));
        // ObservableCollection does not announce these computed properties, so both are raised by
        // hand after the refill.
        Raise(nameof(HasGroups));
        Raise(nameof(NoGroups));
    }
}
