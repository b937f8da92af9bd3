using System.Runtime.InteropServices;
using Microsoft.Maui.ApplicationModel;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Command-line entry: hands a command (or a "show" request) to an already running instance
/// over the pipe, writes its reply to the console and an optional result file, and serves such
/// requests once this instance's services exist.
/// </summary>
public static class CliHost
{
    private static CliCommand? _pending;

    /// <summary>AttachConsole asks the parent process's console (PowerShell, cmd, a CI step) to
    /// become ours. Without it, a WinExe writes nothing.</summary>
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int pid);

    private static string AppVersion { get; } = System.Reflection.Assembly.GetEntryAssembly()
        ?.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
        .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()
        ?.InformationalVersion ?? "0";

    /// <summary>This install's folder, as its pipe name carries it.</summary>
    private static string FolderKey => SingleInstance.FolderKey(
        DesktopDataPaths.FromEnvironment().DataDirOverride,
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

    /// <summary>Parse + (for a command) try the live instance BEFORE the window exists.</summary>
    public static void Bootstrap(string[] args)
    {
        try
        {
            // The first argument is skipped, as it is taken to be the executable path.
            var tail = args.Skip(1).ToArray();
            var cmd = CliCommand.Parse(tail, out var cmdError);

            var data = DesktopDataPaths.FromEnvironment();
            var plan = SingleInstance.Plan(
                cmd is not null,
                args.Skip(1).ToArray(),
                data.DataDirOverride,
                data.SweepDir,
                Environment.GetEnvironmentVariable("YS_DESKTOP_ALLOW_SECOND"));

            if (plan == StartPlan.CliCommand)
            {
                if (cmdError is not null) // unknown macro etc. — fail loudly, run nothing
                {
                    // The parse error is written to the console and result file before exiting
                    // with code 2, which sets it apart from a failed command (1).
                    Emit(cmdError, cmd!.ResultFile);
                    Environment.Exit(2);
                }

                // 800 ms to connect, then up to 1,200,000 ms (20 minutes) for the running instance
                // to finish the command.
                var handedOff = RunOffUiThread(() => CliPipe.TrySendAsync(cmd!, null, 800, 1200000));
                if (handedOff is not null)
                {
                    Emit(handedOff, cmd!.ResultFile);
                    // Exit code 0 only when the reply starts with "ok:"; any other reply gives 1.
                    Environment.Exit(handedOff.StartsWith("ok:", StringComparison.Ordinal) ? 0 : 1);
                }
                // No running instance took the command, so this start runs it itself once Start
                // has the services.
                _pending = cmd;
                return;
            }

            if (plan != StartPlan.AskRunningApp) return;

            var folderKey = FolderKey;
            var version = AppVersion;
            var result = RunOffUiThread(() =>
                CliPipe.TrySendAsync(new CliCommand(CliVerb.Show,
                    SingleInstance.BuildRequest(version, folderKey), null), null, 300, 5000));
            var outcome = SingleInstance.Decide(result, version);
            if (outcome.LogLine is not null)
            {
                try { DesktopLog.Default.Info("app", outcome.LogLine); } catch { /* log not ready */ }
            }
            // Deferred to the running instance: this start ends here.
            if (outcome.Defer) Environment.Exit(0);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // OutOfMemoryException is not caught; any other failure is logged and the start goes
            // on normally.
            try { DesktopLog.Default.Warn("launch", $"command line: {e.Message}"); }
            catch { /* the log itself may not be up yet */ }
        }
    }

    /// <summary>Serve pipe requests once the services exist, and run a command this start
    /// kept for itself.</summary>
    public static void Start(IServiceProvider services)
    {
        try
        {
            var ops = services.GetService(typeof(SquadOps)) as SquadOps;
            if (ops == null) return;

            Task<OpResult> Handle(CliCommand c)
            {
                // ShowInstance is deliberately NOT marshalled to the main thread.
                if (c.Verb == CliVerb.Show) return ShowForSecondStartAsync(c);
                // Other commands run on the main thread because they may touch the UI.
                return MainThread.InvokeOnMainThreadAsync(() => ops.ExecuteAsync(c));
            }

            // The server runs with no cancellation for the whole process lifetime.
            _ = Task.Run(() => CliPipe.Serve(Handle, CancellationToken.None, null));

            if (_pending is { } p)
            {
                // Cleared before running so the kept command runs at most once even if Start is
                // called again.
                _pending = null;
                _ = Task.Run(async () =>
                {
                    // Gives the UI time to come up.
                    await Task.Delay(4000);
                    Emit(CliCommand.Format(await Handle(p)), p.ResultFile);
                });
            }
        }
        catch (Exception e)
        {
            try { DesktopLog.Default.Warn("launch", $"command line server: {e.Message}"); }
            catch { /* the log itself may not be up yet */ }
        }
    }

    /// <summary>Run async work off the UI thread and block for the result. MUST NOT be called
    /// from a thread the continuation needs: it would stall until its own timeout. Bootstrap runs
    /// on the MAIN thread before the window exists, which is the only reason blocking it is fine.</summary>
    private static T RunOffUiThread<T>(Func<Task<T>> work) =>
        Task.Run(work).GetAwaiter().GetResult();

    /// <summary>The running instance was asked to show. Must not marshal — it may already BE the
    /// main thread, which is currently blocked waiting on this reply.</summary>
    private static async Task<OpResult> ShowForSecondStartAsync(CliCommand c)
    {
        // A start from ANOTHER install gets refused.
        var refusal = SingleInstance.Check(c.Arg, AppVersion, FolderKey);
        if (refusal is not null) return new OpResult(false, refusal);

        return await TrayService.ShowMainWindowAsync(TimeSpan.FromSeconds(2)) ? new OpResult(true, "shown") : new OpResult(false, "busy");
    }

    private static void Emit(string text, string? file)
    {
        if (!string.IsNullOrWhiteSpace(file))
        {
            try
            {
                // Creates the result file's folder so a path into a new folder still works.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
                File.WriteAllText(file, text + Environment.NewLine);
            }
            catch { /* best effort: stdout below is the other channel */ }
        }

        try
        {
            // -1 attaches to the parent process's console; if a console is already attached the
            // call just fails and writing still goes on.
            if (OperatingSystem.IsWindows()) AttachConsole(-1);
            Console.Out.WriteLine(text);
            Console.Out.Flush();
        }
        catch { /* no console */ }
    }
}
