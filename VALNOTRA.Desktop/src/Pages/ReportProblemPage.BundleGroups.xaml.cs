/*
 * Drives a page where the user builds a diagnostic report: they pick which bundle groups to
 * include, choose a time range, type a ticket reference, and open group files or a ticket portal.
 * The constructor connects the text boxes and each group's events to ScheduleRedaction and
 * OpenGroupAsync. It also stores the newest page in a static field, so the static Refresh and
 * OpenGroup helpers can reach it from elsewhere. Ticket text is copied into BundleSync.Active, and
 * that value later decides whether the headline group opens a file or the portal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using VALNOTRA.Desktop.Diagnostics.ActionHistory;
using VALNOTRA.Desktop.Diagnostics.Bundle;
using VALNOTRA.Desktop.Diagnostics.Triage;

namespace VALNOTRA.Desktop.Pages;

public partial class ReportProblemPage : ContentPage
{
    /// <summary>
    /// Holds the most recently constructed page. The static helpers below forward to it and do
    /// nothing while it is null.
    /// </summary>
    private static ReportProblemPage? _current;

    // ── Observable child collections (bound via x:Reference) ──────────────
    public IList<ReportGroup> DescGroups { get; } = [BundleGroups.Of("headline", includeByDefault: true, "Headline", "i1", "i3", "i4", "i5", "i6")];
    /// <summary>
    /// These three hold the lists returned by BundleGroups.Groups when the page is built;
    /// RebuildAll clears and refills those same lists.
    /// </summary>
    public IList<ReportGroup> SystemGroups { get; } = BundleGroups.Groups("sys");
    public IList<ReportGroup> AppGroups { get; } = BundleGroups.Groups("app");
    public IList<ReportGroup> DiagGroups { get; } = BundleGroups.Groups("diag");
    public IList<MessageAction> ActionMenu { get; } = MessageCatalog.Actions;
    /// <summary>
    /// Built once per page. Each row's checkbox is bound two-way to Included, so ticking a row
    /// writes straight back to its group.
    /// </summary>
    public DataTemplate GroupRowTemplate { get; } = CreateGroupRowTemplate();

    public ReportProblemPage()
    {
        InitializeComponent();
        _current = this;

        ProblemText.TextChanged   += (_, _) => ScheduleRedaction();
        ExtraText.TextChanged     += (_, _) => ScheduleRedaction();
        // Stores the trimmed ticket before scheduling redaction, so the redaction pass and
        // OpenGroupAsync both see the new value. A null Text stores null, and blank text stores an
        // empty string.
        TicketText.TextChanged    += (_, _) => { BundleSync.Active = TicketText.Text?.Trim(); ScheduleRedaction(); };

        // Wire row checkboxes + open buttons inside each group.
        foreach (var col in new[] { DescGroups, SystemGroups, AppGroups, DiagGroups })
            foreach (var g in col)
            {
                g.PreviewChanged += (_, _) => ScheduleRedaction();
                // The returned task is discarded, so OpenGroupAsync reports its own failures
                // through toasts.
                g.OpenRequested  += (_, id) => _ = OpenGroupAsync(id);
            }

        // Populate action log so "Copy report" can compose message + snapshot.
        if (ExportFlow.Store is null)
            ExportFlow.Initialize(ExportFlow.ResolveStorePath());
        // Runs after InitializeComponent, because it writes to the date pickers and preset buttons
        // created there.
        ApplyMockDefaults();

        // Not awaited. EnsureExportShortcutsAsync catches its own exceptions, so a failure cannot
        // escape the constructor.
        _ = EnsureExportShortcutsAsync();
        AppActions.Record("open-report-problem", "Pages/ReportProblemPage.xaml.cs");
    }

    // ── Group row layout ──────────────────────────────────────────────────

    private static DataTemplate CreateGroupRowTemplate() => new(() =>
    {
        // The outer lambda runs once for each row. Bindings resolve by property name against that
        // row's ReportGroup, and the checkbox's screen-reader description follows the group's
        // Label.
        var check = new CheckBox();
        check.SetBinding(CheckBox.IsCheckedProperty, nameof(ReportGroup.Included), BindingMode.TwoWay);
        check.SetBinding(SemanticProperties.DescriptionProperty, nameof(ReportGroup.Label));

        var label = new Label { VerticalOptions = LayoutOptions.Center };
        label.SetBinding(Label.TextProperty, nameof(ReportGroup.Label));

        var size = new Label { VerticalOptions = LayoutOptions.Center, Opacity = 0.7 };
        size.SetBinding(Label.TextProperty, nameof(ReportGroup.SizeText));

        return new HorizontalStackLayout { Spacing = 8, Children = { check, label, size } };
    });

    private async Task EnsureExportShortcutsAsync()
    {
        try
        {
            await ExportShortcuts.EnsureInstalledAsync();
            // Called only after a successful install, so the store's listeners refresh once the
            // shortcuts exist. A failure is captured without showing a toast.
            ExportFlow.Store?.NotifyChanged();
        }
        catch (Exception ex)
        {
            Diagnostic.Capture(ex, component: nameof(ReportProblemPage));
        }
    }

    private void ApplyMockDefaults()
    {
        DescGroups[0].Included = true;
        foreach (var id in new[] { "i3", "i4", "i5", "i6" })
            BundleGroups.Of(id).Included = false;
        // Sets a provisional range from midnight today minus 24 hours to 23:59:59 today. The Today
        // preset below immediately moves the start forward to midnight today.
        DateFromPicker.Date = DateTime.Today.AddHours(-24);
        DateToPicker.Date   = DateTime.Today.AddDays(1).AddSeconds(-1);
        ApplyRangePreset("Today");
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // BundleSync.Active is the input source for bundle sections and stays
        // valid while the user is in the app. Clearing it on every page hide
        // (e.g. switching back to Home) wipes their typed ticket text.
    }

    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);
        AppActions.Navigation.Record(nameof(ReportProblemPage));
    }

    protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        base.OnNavigatedFrom(args);
        // Logs the destination type name, or "?" when the navigation has no destination type.
        AppActions.Navigation.Record(nameof(ReportProblemPage), "->" + (args.DestinationPageType?.Name ?? "?"));
    }

    protected override bool OnBackButtonPressed()
    {
        AppActions.Navigation.Record(nameof(ReportProblemPage), "back");
        return base.OnBackButtonPressed();
    }

    /// <summary>
    /// These three entry points do nothing before any page exists, and they discard the async work
    /// they start.
    /// </summary>
    public static void RefreshTickerData() => _current?.RebuildAll();
    public static void RefreshRedaction() => _ = _current?.UpdateRedactionAsync();
    public static void OpenGroup(string id) => _ = _current?.OpenGroupAsync(id);

    // ── Portal ticket input ───────────────────────────────────────────────

    private async void OnOpenTicketSearchClicked(object? s, EventArgs a)
    {
        // Trims before escaping, so when both fields are empty the lone newline disappears and the
        // URL is opened without a query.
        var hint = Uri.EscapeDataString($"{ProblemText.Text}\n{ExtraText.Text}".Trim());
        const string url = "https://tickets.example/support-ticket/#/TicketList";
        try { await Launcher.OpenAsync(new Uri(hint.Length > 0 ? $"{url}?q={hint}" : url)); }
        catch (Exception ex)
        {
            Diagnostic.Capture(ex, component: nameof(ReportProblemPage));
            AppToast.Show(nameof(ReportProblemPage), "Unable to open portal.");
        }
    }

    // ── Range presets ─────────────────────────────────────────────────────

    private void OnPreset15MClicked(object? s, EventArgs a) { SetRange(DateTime.Now.AddMinutes(-15), DateTime.Now, "Last 15m"); }
    /// <summary>
    /// These handlers set the range and refresh redaction through SetRange. They never change the
    /// border highlights; only ApplyRangePreset does that.
    /// </summary>
    private void OnPreset1HClicked (object? s, EventArgs a) { SetRange(DateTime.Now.AddHours(-1),  DateTime.Now, "Last 1h"); }
    private void OnPreset24HClicked(object? s, EventArgs a) { SetRange(DateTime.Now.AddHours(-24), DateTime.Now, "Last 24h"); }
    private void OnPresetTodayClicked(object? s, EventArgs a) { ApplyRangePreset("Today"); }
    private void OnPresetTodayAmClicked(object? s, EventArgs a)
    {
        // Refreshes explicitly because the Today AM path sets the pickers directly rather than
        // going through SetRange.
        ApplyRangePreset("Today AM");
        RefreshRedaction();
    }

    /// <summary>
    /// Each case clears the other buttons' borders and highlights its own. "Today AM" has no
    /// button, so all four borders are cleared. An unknown preset string changes nothing, and the
    /// timed cases reuse the click handlers, so they also refresh redaction.
    /// </summary>
    private void ApplyRangePreset(string preset)
    {
        switch (preset)
        {
            case "Today":
                Preset24H.BorderColor = Colors.Transparent;
                Preset1H.BorderColor = Colors.Transparent;
                Preset15M.BorderColor = Colors.Transparent;
                PresetToday.BorderColor = HighlightColor();
                SetRangeToToday();
                break;
            case "24h":
                PresetToday.BorderColor = Colors.Transparent;
                Preset1H.BorderColor = Colors.Transparent;
                Preset15M.BorderColor = Colors.Transparent;
                Preset24H.BorderColor = HighlightColor();
                OnPreset24HClicked(null, EventArgs.Empty);
                break;
            case "1h":
                PresetToday.BorderColor = Colors.Transparent;
                Preset24H.BorderColor = Colors.Transparent;
                Preset15M.BorderColor = Colors.Transparent;
                Preset1H.BorderColor = HighlightColor();
                OnPreset1HClicked(null, EventArgs.Empty);
                break;
            case "15m":
                PresetToday.BorderColor = Colors.Transparent;
                Preset24H.BorderColor = Colors.Transparent;
                Preset1H.BorderColor = Colors.Transparent;
                Preset15M.BorderColor = HighlightColor();
                OnPreset15MClicked(null, EventArgs.Empty);
                break;
            case "Today AM":
                PresetToday.BorderColor = Colors.Transparent;
                Preset24H.BorderColor = Colors.Transparent;
                Preset1H.BorderColor = Colors.Transparent;
                Preset15M.BorderColor = Colors.Transparent;
                SetRangeToTodayToCurrent();
                break;
        }
    }

    private void SetRangeToToday()
    {
        DateFromPicker.Date = DateTime.Today;
        // One second before the next midnight, which is 23:59:59 today.
        DateToPicker.Date = DateTime.Today.AddDays(1).AddSeconds(-1);
    }

    private void SetRangeToTodayToCurrent()
    {
        DateFromPicker.Date = DateTime.Today.Date;
        DateToPicker.Date = DateTime.Now;
    }

    private void SetRange(DateTime from, DateTime to, string matchingPreset)
    {
        DateFromPicker.Date = from;
        DateToPicker.Date   = to;
        RefreshRedaction();
    }

    /// <summary>
    /// Uses the lighter blue in the dark theme. A null Application.Current falls through to the
    /// light-theme color.
    /// </summary>
    private Color HighlightColor() => Application.Current?.RequestedTheme == AppTheme.Dark
        ? Color.FromArgb("#41A5FB")
        : Color.FromArgb("#0078D4");

    // ── Group rebuild ───────────────────────────────────────────────────────

    private void RebuildAll()
    {
        // A fresh headline group can come back with includeByDefault set, so the user's current
        // choice is saved and restored.
        var inc = DescGroups[0].Included;
        DescGroups.Clear();
        DescGroups.Add(BundleGroups.Of("headline", includeByDefault: true, "Headline", "i1", "i3", "i4", "i5", "i6"));
        DescGroups[0].Included = inc;

        // Copies each result with ToList before any Clear. If Groups returns the same list
        // instance these properties hold, clearing first would also empty the source being copied
        // from.
        var sys = BundleGroups.Groups("sys").ToList();
        var app = BundleGroups.Groups("app").ToList();
        var diag = BundleGroups.Groups("diag").ToList();
        SystemGroups.Clear();
        AppGroups.Clear();
        DiagGroups.Clear();
        foreach (var g in sys) SystemGroups.Add(g);
        foreach (var g in app) AppGroups.Add(g);
        foreach (var g in diag) DiagGroups.Add(g);
    }

    // ── Asset opening ─────────────────────────────────────────────────────

    private async Task OpenGroupAsync(string id)
    {
        // When a ticket has been typed, the headline opens that ticket in the portal instead of a
        // bundle file.
        if (id == "headline" && !string.IsNullOrWhiteSpace(BundleSync.Active))
        {
            await OpenPortalTicketAsync();
            return;
        }

        // A missing file produces a toast and returns, and no open is attempted.
        if (!BundleGroups.Exists(id))
        {
            AppToast.Show("Bundle", "File not found.");
            return;
        }
        try
        {
            // .zip / .log / .txt all open in the system viewer.
            await Executable.OpenAsync(BundleGroups.Path(id));
        }
        catch (Exception ex)
        {
            Diagnostic.Capture(ex, component: nameof(ReportProblemPage));
            AppToast.Show("Bundle", "Cannot open this file.");
        }
    }

    private async Task OpenPortalTicketAsync()
    {
        var url = ResolvePortalTicketUrl();
        try   { await Launcher.OpenAsync(new Uri(url)); }
        catch (Exception ex)
        {
            Diagnostic.Capture(ex, component: nameof(ReportProblemPage));
            AppToast.Show(nameof(ReportProblemPage), "Unable to open the ticket portal.");
        }
    }

    private string ResolvePortalTicketUrl()
    {
        var ticket = BundleSync.Active?.Trim();
        const string basePublic = "https://tickets.example/support-ticket/#/TicketList";
        // A blank or missing ticket opens the plain ticket list without a query string.
        if (string.IsNullOrWhiteSpace(ticket)) return basePublic;

        var qs = $"?q={Uri.EscapeDataString(ticket)}";
        // The same escaped query is appended in both cases. Only the base address changes,
        // depending on whether the ticket came from a customer session.
        return wasCustomerSession ? $"https://portal.example/#/TicketList{qs}" : $"{basePublic}{qs}";
    }

    /// <summary>
    /// Re-evaluated on every read from the current BundleSync.Active, so it follows later edits to
    /// the ticket box.
    /// </summary>
    private bool wasCustomerSession => BundleSync.WasCustomerSession(BundleSync.Active);
}
