using System.Diagnostics;
using VALNOTRA.Desktop.Diagnostics.Usage;
using VALNOTRA.Bradetro.Diagnostics;

namespace VALNOTRA.Desktop.Diagnostics.Crash;

/// <summary>
/// In-process crash capture for the desktop launcher. Takes an exception at the points the
/// runtime already gives it to us, reduces it to a <see cref="YsCrashRecord"/> and files it
/// through the shared rotating store.
///
/// Every hook records that it is installed (<see cref="Installed"/>), so "no records" can be
/// told apart from "no hook".
/// </summary>
public sealed class DesktopCrashCapture
{
    readonly Func<string> _dir;
    readonly Func<DateTime> _utcNow;
    readonly int _pid;
    readonly string _process;

    public DesktopCrashCapture(Func<string>? dir, string version, Func<DateTime>? utcNow = null,
        int? pid = null, string? processName = null)
    {
        // The store directory is a delegate, resolved again on every Record call, so a change to
        // it takes effect without rebuilding the capture.
        _dir = dir ?? YsCrashStore.DefaultDir;
        Version = version ?? "";
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _pid = pid ?? Environment.ProcessId;
        // SafeProcessName returns an empty string instead of throwing, so building the capture
        // never fails on the process lookup.
        _process = processName ?? SafeProcessName();
    }

    /// <summary>App version stamped on records (<see cref="YsCrashRecord.Version"/>).</summary>
    public string Version { get; }

    static DesktopCrashCapture? _installed;

    /// <summary>
    /// The instance registered by <see cref="Install"/>: a crash dir with no records next to a
    /// non-null <see cref="Installed"/> is evidence the hooks were live.
    /// </summary>
    public static DesktopCrashCapture? Installed => _installed;

    /// <summary>
    /// This is 0 until the first Install swaps it to 1, and nothing resets it, so the handlers are
    /// subscribed at most once per process.
    /// </summary>
    static int _hooked;

    /// <summary>Optional diagnostic trace (the tray passes its Tlog).</summary>
    public Action<string>? Note { get; set; }

    /// <summary>
    /// Takes an exception and files it. Never throws: a crash recorder that can crash the launcher is
    /// worse than none. Returns the written path, or null if the store is unwritable.
    /// </summary>
    public string? Record(Exception ex, string kind, string source, bool fatal)
    {
        try
        {
            var record = YsCrashRecord.FromException(ex, kind, source, Version, fatal, _utcNow(), _pid, _process, 5);
            var path = YsCrashStore.Write(_dir(), record, 50);
            // The trace callback has its own catch, so a throwing Note cannot turn a record that
            // was written into a null return.
            try
            {
                Note?.Invoke("crash record " + (path ?? "<not written>") + " kind=" + kind + " fingerprint=" + record.Fingerprint);
            }
            catch { }
            return path;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// AppDomain-level unhandled exception ("unhandled in an event handler" lands here for
    /// whatever thread ends up holding it).
    /// </summary>
    public string? OnUnhandled(object? exceptionObject, bool terminating)
    {
        // A throw object that is not an Exception is wrapped so it still produces a record, and a
        // null object is named "null".
        var ex = exceptionObject as Exception
            ?? new Exception("non-Exception throw object: " + (exceptionObject?.GetType().FullName ?? "null"));
        return Record(ex, "desktop-unhandled", "AppDomain", terminating);
    }

    /// <summary>
    /// Finalizer-thread observation of an unawaited faulted Task. Recorded, not flagged fatal:
    /// the process survives it.
    /// </summary>
    public string? OnUnobservedTask(Exception ex) =>
        Record(ex, "desktop-unobserved-task", "TaskScheduler", false);

    /// <summary>
    /// Hooks the AppDomain unhandled-exception and unobserved-task events. Safe to call more
    /// than once; only the first call wires. Returns the registered instance.
    /// </summary>
    public static DesktopCrashCapture Install(DesktopCrashCapture capture)
    {
        // Later calls return the first registered instance, or their own argument if the first
        // call has not stored it yet.
        if (Interlocked.Exchange(ref _hooked, 1) != 0)
            return _installed ?? capture;

        // The instance is registered before the wiring, so RecordUi and RecordTray work even if
        // subscribing throws below.
        _installed = capture;
        try
        {
            AppDomain.CurrentDomain.UnhandledException += (_, e) => capture.OnUnhandled(e.ExceptionObject, e.IsTerminating);
            TaskScheduler.UnobservedTaskException += (_, e) => capture.OnUnobservedTask(e.Exception);
        }
        catch { }
        return capture;
    }

    /// <summary>
    /// Single entry point for WinUI's <c>Application.UnhandledException</c>. Counts a UI error
    /// and is a no-op returning null until <see cref="Install"/> has run.
    /// </summary>
    public static string? RecordUi(Exception ex, bool handled)
    {
        // The UI error is counted even when nothing is installed and the call returns null.
        UsageCounterStore.Default.Error("ui");
        return _installed?.Record(ex, "desktop-ui-unhandled", "WinUI", !handled);
    }

    /// <summary>
    /// Entry point for the tray's UI exception funnel. Counts a UI error. Unlike the
    /// AppDomain/TPL hooks it is NOT fatal: the tray resumes its message loop.
    /// </summary>
    public static string? RecordTray(Exception ex)
    {
        UsageCounterStore.Default.Error("ui");
        return _installed?.OnTrayException(ex);
    }

    /// <summary>
    /// Tray record wrapper: delegates to <see cref="Record"/> with the non-fatal UI shape.
    /// </summary>
    public string? OnTrayException(Exception ex) =>
        Record(ex, "desktop-ui-unhandled", "WinForms-Tray", false);

    static string SafeProcessName()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            return process.ProcessName;
        }
        catch
        {
            return "";
        }
    }
}
