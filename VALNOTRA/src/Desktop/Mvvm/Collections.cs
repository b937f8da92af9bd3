using System.ComponentModel;
using System.Windows.Input;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Mvvm;

/// <summary>Keeps an observable collection's items, changed or not, without discarding the ones that are unchanged.</summary>
public static class CollectionSync
{
    /// <summary>
    /// Matches rows with the type's default equality.
    /// </summary>
    public static bool Reconcile<T>(IList<T> target, IReadOnlyList<T> fresh)
        => Reconcile(target, fresh, EqualityComparer<T>.Default.Equals);

    /// <summary>
    /// Mutates <paramref name="target"/> to equal <paramref name="fresh"/> while keeping the objects of unchanged rows -
    /// the grid's selection, scroll and edit state all live on those objects, so discarding and recreating them (what
    /// `Clear()`+`Add` does) throws the user's place away on every refresh.
    ///
    /// Returns whether anything changed. Matching head and tail are stripped first; within the changed middle, rows
    /// present in both are replaced in place, surplus rows are removed and missing rows are inserted.
    /// </summary>
    public static bool Reconcile<T>(IList<T> target, IReadOnlyList<T> fresh, Func<T, T, bool> same)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(fresh);
        ArgumentNullException.ThrowIfNull(same);

        int pre = 0;
        while (pre < target.Count && pre < fresh.Count && same(target[pre], fresh[pre])) pre++;
        // Identical lists mutate nothing and return false, so no change notifications fire.
        if (pre == target.Count && pre == fresh.Count) return false;

        int post = 0;
        while (post < target.Count - pre && post < fresh.Count - pre && same(target[target.Count - 1 - post], fresh[fresh.Count - 1 - post])) post++;

        // The changed window, [start, end) in target coordinates: `pre` stripped from the front, `post` from the back.
        int start = pre, end = target.Count - post, want = fresh.Count - post;

        // Overlap: replaced in place.
        int i = start;
        // A row judged equal by same keeps its old object even if fresh holds a different
        // instance.
        for (; i < end && i < want; i++)
            if (!same(target[i], fresh[i])) target[i] = fresh[i];

        // Shrink from the back, so each RemoveAt index stays valid as rows go.
        for (int j = end - 1; j >= i; j--) target.RemoveAt(j);
        // Rows go in ascending order at their final index, because everything before j already
        // equals fresh.
        for (int j = i; j < want; j++) target.Insert(j, fresh[j]);
        return true;
    }
}

/// <summary>Lightweight INotifyPropertyChanged base.</summary>
public abstract class ObservableBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // When the value is equal, the field is not assigned, no event fires and the method
        // returns false.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
}

public static class CmdErrors
{
    /// <summary>The single place a background-task fault becomes user-visible. Optional - a headless run assigns nothing,
    /// and a test that needed it to be real would be testing a UI, not this wiring.</summary>
    public static Action<Exception>? Notify { get; set; }

    /// <summary>An exception escaping a command into the dispatcher would crash the application. Log it with its area,
    /// then hand it to <see cref="Notify"/>.</summary>
    public static void Report(string area, Exception ex)
    {
        try { Log.Error(area, $"unhandled exception in {area}", ex); } catch { /* logging must never itself throw into the dispatcher */ }
        try { Notify?.Invoke(ex); } catch { /* same: the notifier is UI and may itself not be up yet */ }
    }

    /// <summary>Log a repeating background fault once per DISTINCT cause, so a fatal loop cannot fill the log with
    /// identical lines while a genuinely new failure still lands.</summary>
    public static void LogOnce(string area, Exception ex)
    {
        bool fresh;
        // The key includes the message, so messages that vary (ids, counts) log once per text.
        // Seen is never cleared and grows with each distinct cause for the life of the process.
        lock (Gate) fresh = Seen.Add($"{area}|{ex.GetType().Name}|{ex.Message}");
        if (!fresh) return;
        try { Log.Error(area, $"background fault (logged once)", ex); } catch { /* logging must never throw into a background task */ }
    }

    private static readonly object Gate = new();
    private static readonly HashSet<string> Seen = new();

    // Defaults to the shared logger; tests may replace it.
    public static VALNOTRA.Desktop.Services.DesktopLogger Log { get; set; } = VALNOTRA.Desktop.Services.DesktopLog.Default;
}

/// <summary>Suppresses overlapped execution if the UI somehow invokes Execute while a task is running.</summary>
public sealed class Cmd : ICommand
{
    private readonly Func<object?, Task> _run;
    private readonly Func<object?, bool>? _can;
    private bool _running;

    /// <summary>
    /// The parameterless overloads ignore the command parameter.
    /// </summary>
    public Cmd(Action run, Func<bool>? can = null) : this(_ => { run(); return Task.CompletedTask; }, can is null ? null : _ => can()) { }
    public Cmd(Func<Task> run, Func<bool>? can = null) : this(_ => run(), can is null ? null : _ => can()) { }
    public Cmd(Action<object?> run, Func<object?, bool>? can = null) : this(p => { run(p); return Task.CompletedTask; }, can) { }
    public Cmd(Func<object?, Task> run, Func<object?, bool>? can = null) { _run = run; _can = can; }

    public event EventHandler? CanExecuteChanged;
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// CanExecute is false while a run is in progress, so bound controls disable for the whole
    /// await.
    /// </summary>
    public bool CanExecute(object? parameter) => !_running && (_can?.Invoke(parameter) ?? true);

    // Async void is only the ICommand entry point; the body is Task-returning and called directly by tests.
    public async void Execute(object? parameter) => await ExecuteAsync(parameter);

    public async Task ExecuteAsync(object? parameter = null)
    {
        if (!CanExecute(parameter)) return;
        _running = true; RaiseCanExecuteChanged();
        // Faults are reported, not rethrown, so the async void Execute never throws into the
        // dispatcher.
        try { await _run(parameter); } catch (Exception ex) { CmdErrors.Report("command", ex); }
        finally { _running = false; RaiseCanExecuteChanged(); }
    }
}
