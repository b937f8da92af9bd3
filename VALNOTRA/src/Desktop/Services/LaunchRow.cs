using VALNOTRA.Desktop.Localization;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VALNOTRA.Desktop.Services;

/// <summary>One member's live progress row in a launch: who, the stage it has reached and the last
/// word about it. Written only on the UI thread (the coordinator posts every change).</summary>
public sealed class LaunchRow : INotifyPropertyChanged
{
    private LaunchStage _stage;
    private string _message = "";
    private int _pid;
    private string _zone = "";
    private int _level;
    private int _elapsedSec;
    private bool _isSlow;

    public int Index { get; init; }
    public string Account { get; init; } = "";
    public string Character { get; init; } = "";
    public string Server { get; init; } = "";
    /// <summary>Operator-message lookup for <see cref="StageText"/>; null = English.</summary>
    public Func<string, string>? Text { get; init; }

    public LaunchStage Stage
    {
        get => _stage;
        set { if (Set(ref _stage, value)) OnDerived(nameof(StageText)); }
    }
    public string Message { get => _message; set => Set(ref _message, value ?? ""); }
    public int Pid { get => _pid; set => Set(ref _pid, value); }
    public string Zone { get => _zone; set => Set(ref _zone, value ?? ""); }
    public int Level { get => _level; set => Set(ref _level, value); }
    public int ElapsedSec { get => _elapsedSec; set => Set(ref _elapsedSec, value); }
    public bool IsSlow { get => _isSlow; set => Set(ref _isSlow, value); }

    /// <summary>The stage in the operator's language ("Launch_Stage_&lt;Stage&gt;").</summary>
    public string StageText => LocFormat.Text(Text, "Launch_Stage_" + _stage, _stage switch
    {
        LaunchStage.Pending => "pending",
        LaunchStage.Skipped => "skipped",
        LaunchStage.Launching => "launching",
        LaunchStage.Injected => "injected",
        LaunchStage.AtLogin => "at login",
        LaunchStage.LoggingIn => "logging in",
        LaunchStage.WaitingInWorld => "entering world",
        LaunchStage.InWorld => "in world",
        LaunchStage.Failed => "failed",
        LaunchStage.Cancelled => "cancelled",
        _ => _stage.ToString(),
    });

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnDerived(string name) => PropertyChanged?.Invoke(this, new(name));
    private bool Set<T>(ref T f, T v, [CallerMemberName] string? n = null)
    {
        if (EqualityComparer<T>.Default.Equals(f, v)) return false;
        f = v;
        PropertyChanged?.Invoke(this, new(n));
        return true;
    }
}
