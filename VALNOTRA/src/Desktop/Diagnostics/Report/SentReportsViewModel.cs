/*
 * Presents the ledger's sent reports as a list of formatted rows that can be shown or hidden. The
 * view model rebuilds Rows from SentLedger.Entries on construction and whenever the ledger raises
 * Changed. It also exposes a toggle command with localized button and empty-list texts.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using Localization = VALNOTRA.Desktop.Localization;

using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Diagnostics.Report;

/// <summary>One row of the sent reports list.</summary>
public sealed class SentRow
{
    public SentRow(string time, string kind, string code, string usage = "")
    { Time = time; Kind = kind; Code = code; Usage = usage; }
    public string Time { get; }
    public string Kind { get; }
    public string Code { get; }
    /// <summary>The usage counters text that went with the report; empty if none.</summary>
    public string Usage { get; }
    public bool HasUsage => Usage.Length > 0;
    /// <summary>
    /// The display line joins time, kind and code with three spaces.
    /// </summary>
    public string Line => Time + "   " + Kind + "   " + Code;
}

/// <summary>Shows the reports recorded in the sent ledger and refreshes when it changes.</summary>
public sealed class SentReportsViewModel : ObservableBase
{
    private readonly SentLedger _ledger;
    private readonly IUiDispatcher _ui;
    private readonly System.Func<string, string> _text;
    private bool _open;

    public ObservableCollection<SentRow> Rows { get; } = new();

    public SentReportsViewModel(SentLedger ledger, IUiDispatcher ui, System.Func<string, string> text = null)
    {
        _ledger = ledger; _ui = ui; _text = text;
        ToggleCmd = new Cmd(() => IsOpen = !IsOpen);
        Refresh();
        // Changed can fire from the background report loop, which continues off the UI thread, so
        // the rebuild is posted to the UI dispatcher.
        ledger.Changed += () => _ui.Post(Refresh);
    }

    public Cmd ToggleCmd { get; }

    public bool IsOpen
    {
        get => _open;
        private set
        {
            // The dependent texts are raised only when Set reports that the value changed.
            if (Set(ref _open, value))
            {
                Raise(nameof(ToggleText));
                Raise(nameof(ShowEmpty));
            }
        }
    }

    public string ToggleText => Localization.LocFormat.Text(_text,
        IsOpen ? "Settings_SentHide" : "Settings_SentShow", IsOpen ? "Hide" : "See what was sent");

    /// <summary>
    /// The empty message shows only while the list is open and has no rows.
    /// </summary>
    public bool ShowEmpty => IsOpen && Rows.Count == 0;
    public string EmptyText => Localization.LocFormat.Text(_text, "Settings_SentNone", "Nothing has been sent yet.");

    public void Refresh()
    {
        Rows.Clear();
        foreach (var e in _ledger.Entries())
        {
            // Times are parsed as round-trip UTC and shown as local short date and time; a value
            // that does not parse is shown as stored.
            var when = DateTime.TryParse(e.TimeUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t)
                ? t.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
                : e.TimeUtc;
            // Kinds other than crash and health are shown as manual reports.
            var kind = Localization.LocFormat.Text(_text, e.Kind switch
            {
                "crash" => "Settings_SentKindCrash",
                "health" => "Settings_SentKindHealth",
                _ => "Settings_SentKindManual",
            }, e.Kind switch
            {
                "crash" => "Crash", "health" => "Health check", _ => "Manual report",
            });
            Rows.Add(new SentRow(when, kind, e.Code, e.Usage ?? ""));
        }
        // The row count may have changed, so ShowEmpty is raised again; IsOpen is left as it is.
        Raise(nameof(ShowEmpty));
    }
}
