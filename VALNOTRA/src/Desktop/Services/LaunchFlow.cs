using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.MultiBox.Windows;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// The one launch queue every page shares, over <see cref="TeamLaunchCoordinator"/>: launches run one
/// at a time in the order asked, off the UI thread, with the current launch settings; the progress
/// rows, status line, cancel and the activity lines are what the pages bind to.
/// </summary>
public sealed class LaunchFlow : INotifyPropertyChanged
{
    private readonly TeamLaunchCoordinator _coordinator;
    private readonly AccountStore _accounts;
    private readonly GlobalConfig _config;
    private readonly IGameProcessControl _procs;
    private readonly IWindowMover _mover;
    private readonly TeamStore? _teams;
    private readonly IUiDispatcher _ui;
    private readonly IToastNotifier? _toast;
    private readonly Func<string, string>? _text;
    private readonly SemaphoreSlim _queue = new(1, 1);
    private CancellationTokenSource? _cts;
    private int _pending;
    private string _status = "";

    public LaunchFlow(TeamLaunchCoordinator coordinator, AccountStore accounts, GlobalConfig config, IGameProcessControl procs,
        IWindowMover mover, TeamStore? teams = null, IUiDispatcher? ui = null, IToastNotifier? toast = null, Func<string, string>? text = null)
    {
        _coordinator = coordinator; _accounts = accounts; _config = config; _procs = procs; _mover = mover;
        _teams = teams; _ui = ui ?? InlineUiDispatcher.Instance; _toast = toast; _text = text;
        CancelCmd = new Cmd(Cancel, () => CanCancel);
    }

    public ObservableCollection<LaunchRow> Rows => _coordinator.Rows;
    public bool IsBusy => Volatile.Read(ref _pending) > 0;
    public bool CanCancel => _cts is { IsCancellationRequested: false };
    public string Status => _status;
    public Cmd CancelCmd { get; }

    /// <summary>Pause between two members' starts; the squad file's timing wins when it sets one.</summary>
    public int InterLaunchDelayMs { get; set; } = 3000;
    /// <summary>In-world budget per launch; the squad file's timing wins when it sets one.</summary>
    public int InWorldTimeoutSec { get; set; } = 180;
    /// <summary>How long a started client may take to show its window for the layout.</summary>
    public int WindowWaitMs { get; set; } = 15_000;

    /// <summary>A line for the activity feed (bad = shown as a problem). Raised on the caller's thread.</summary>
    public event Action<string, bool>? Activity;
    /// <summary>A squad launch that ended with every member in world, and how long it took.</summary>
    public event Action<string, TimeSpan>? TeamLaunched;
    public event PropertyChangedEventHandler? PropertyChanged;

    public void ReportActivity(string line, bool bad) => Activity?.Invoke(line, bad);

    /// <summary>A finished action worth a toast: the toast, then its lines into the feed.</summary>
    public void ReportSuccess(string title, string toast, IReadOnlyList<string> lines)
    {
        try { _toast?.Show(title, toast, AlertLevel.Success); } catch { }
        foreach (var l in lines) ReportActivity(l, false);
    }

    public List<TeamLaunchIssue> CheckLaunchGates(IReadOnlyList<TeamLaunchItem> plan) => _coordinator.CheckLaunchGates(plan, _config.NativeDllPath);
    public List<TeamLaunchIssue> CheckLaunchFiles() => _coordinator.CheckLaunchFiles(_config.GameExePath, _config.NativeDllPath);

    public Task<TeamLaunchReport> LaunchTeamAsync(Team team) => RunAsync(team, null);

    /// <summary>A one-member team for a single character: its report speaks of the character.</summary>
    public Task<TeamLaunchReport> LaunchCharacterAsync(Team team) => RunAsync(team, team.Members.FirstOrDefault()?.CharacterName ?? team.Name);

    private async Task<TeamLaunchReport> RunAsync(Team team, string? single)
    {
        Interlocked.Increment(ref _pending);
        Changed(nameof(IsBusy));
        await _queue.WaitAsync().ConfigureAwait(false);
        var cts = new CancellationTokenSource();
        try
        {
            _cts = cts;
            Changed(nameof(CanCancel));
            SetStatus(LocFormat.Text(_text, "Launch_StatusRunningFmt", "Launching {0}...", single ?? team.Name));
            var plan = TeamLauncher.BuildPlan(team, _accounts);
            var (x, y, w, h) = ScreenCatalog.WorkAreaFor(ScreenCatalog.Screens(), 0);
            var timing = _teams?.Timing ?? new TeamLaunchTiming();
            var s = new TeamLaunchSettings
            {
                ExePath = _config.GameExePath, DllPath = _config.NativeDllPath,
                ScreenWidth = w, ScreenHeight = h, OffsetX = x, OffsetY = y, ApplyLayout = team.ArrangeOnLaunch,
                InterLaunchDelayMs = timing.InterLaunchDelayMs ?? InterLaunchDelayMs,
                InWorldTimeoutSec = timing.InWorldTimeoutSec ?? InWorldTimeoutSec,
            };
            var sw = Stopwatch.StartNew();
            var report = await _coordinator.RunAsync(team, plan, s, _mover, ResolveWindow, l => ReportActivity(l, false), cts.Token, single)
                .ConfigureAwait(false);
            var summary = report.SummaryText(_text);
            SetStatus(summary);
            ReportActivity(summary, !report.AllOk);
            if (report.AllOk && single is null) TeamLaunched?.Invoke(team.Name, sw.Elapsed);
            return report;
        }
        finally
        {
            _cts = null;
            cts.Dispose();
            _queue.Release();
            Interlocked.Decrement(ref _pending);
            Changed(nameof(CanCancel));
            Changed(nameof(IsBusy));
        }
    }

    private void Cancel()
    {
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
        SetStatus(LocFormat.Text(_text, "Launch_StatusCancelling", "Cancelling..."));
        Changed(nameof(CanCancel));
    }

    /// <summary>The started client's window, once the OS lists it; zero when it never shows.</summary>
    private nint ResolveWindow(TeamMemberLaunchResult r)
    {
        var sw = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                var hwnd = _procs.ListEverQuest2().FirstOrDefault(p => p.Pid == r.Pid)?.Hwnd ?? 0;
                if (hwnd != 0) return hwnd;
            }
            catch { }
            if (sw.ElapsedMilliseconds >= WindowWaitMs) return 0;
            Thread.Sleep(250);
        }
    }

    private void SetStatus(string s) { _status = s; Changed(nameof(Status)); }

    private void Changed(string name) => _ui.Post(() =>
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        if (name == nameof(CanCancel)) CancelCmd.RaiseCanExecuteChanged();
    });
}
