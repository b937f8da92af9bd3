// Stand-ins off Windows for the OS around the game clients, over the stand-in window table
// (stubs/WindowTable, written by stubs/GameClient): the EverQuest2 process list and kill
// (EnumWindows/titles + TerminateProcess), CreateProcess + DLL inject (starts stubs/GameClient with
// the payload folder; the login goes over the control pipe as on Windows), window moves, styles,
// the foreground window and focus (SetWindowPos/SetWindowLong/GetForegroundWindow/SetForegroundWindow),
// and the tray toast (a log line).
using System.Diagnostics;
using System.Text.Json;
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Detection;
using VALNOTRA.MultiBox.Windows;
using VALNOTRA.Stubs;

namespace VALNOTRA.Desktop.Services;

/// <summary>The table's windows whose process still runs.</summary>
public static class StandInWindowRows
{
    public static IReadOnlyList<WindowRow> List()
    {
        var rows = new List<WindowRow>();
        if (!Directory.Exists(WindowTable.Dir)) return rows;
        foreach (var f in Directory.GetFiles(WindowTable.Dir, "*.json"))
        {
            try
            {
                var r = JsonSerializer.Deserialize<WindowRow>(File.ReadAllText(f));
                if (r != null && Alive(r.Pid)) rows.Add(r);
            }
            catch (Exception ex) when (ex is IOException or JsonException) { /* being replaced */ }
        }
        return rows.OrderBy(r => r.Pid).ToList();
    }

    public static WindowRow? Find(nint hwnd) => List().FirstOrDefault(r => r.Hwnd == hwnd);

    internal static bool Alive(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return false; }
    }
}

public sealed class StandInGameProcessControl : IGameProcessControl
{
    public IReadOnlyList<GameProcess> ListEverQuest2() =>
        StandInWindowRows.List().Select(r => new GameProcess(r.Pid, r.Title, (nint)r.Hwnd)).ToList();

    public void Kill(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            p.Kill(entireProcessTree: true);
            p.WaitForExit(5000);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
        WindowTable.Remove(pid);
    }
}

/// <summary>Starts the stand-in game client for the member the launcher names
/// (<see cref="LiveTeamMemberLauncher.CharacterEnv"/>) with the payload folder of <c>dllPath</c>, and
/// returns once its window is listed.</summary>
public sealed class StandInGameInjector : IGameInjector
{
    public int WindowWaitMs { get; init; } = 15_000;

    public (bool Success, int ProcessId, string Detail) LaunchAndInject(string exePath, string dllPath)
    {
        string character = Environment.GetEnvironmentVariable(LiveTeamMemberLauncher.CharacterEnv) ?? "";
        string server = Environment.GetEnvironmentVariable(LiveTeamMemberLauncher.ServerEnv) ?? "";
        var psi = exePath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            ? new ProcessStartInfo("dotnet") { ArgumentList = { exePath } }
            : new ProcessStartInfo(exePath);
        foreach (var a in new[] { character.Length > 0 ? character : "Unknown", server.Length > 0 ? server : "Unknown", "--payload", Path.GetDirectoryName(Path.GetFullPath(dllPath)) ?? "" })
            psi.ArgumentList.Add(a);
        psi.UseShellExecute = false;
        psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        psi.WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(exePath)) ?? "";
        Process p;
        try { p = Process.Start(psi) ?? throw new InvalidOperationException("no process"); }
        catch (Exception ex) { return (false, 0, ex.Message); }
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < WindowWaitMs)
        {
            if (p.HasExited) return (false, p.Id, "game client exited with code " + p.ExitCode);
            if (File.Exists(Path.Combine(WindowTable.Dir, p.Id + ".json"))) return (true, p.Id, "stand-in game client started");
            Thread.Sleep(100);
        }
        return (true, p.Id, "stand-in game client started; window not listed yet");
    }
}

/// <summary>Window moves, styles, foreground and focus over the table (foreground file per its notes).</summary>
public sealed class StandInWindows : IWindowMover, IWindowStyler, IForegroundSource, IWindowFocuser
{
    private static string ForegroundFile => Path.Combine(WindowTable.Dir, "foreground");

    public bool Move(nint hwnd, int x, int y, int width, int height)
    {
        var r = StandInWindowRows.Find(hwnd);
        if (r is null) return false;
        WindowTable.Put(r with { X = x, Y = y, Width = width, Height = height });
        return true;
    }

    public bool ApplyStyle(nint hwnd, LayoutWindowStyle style, WindowBounds bounds) => StandInWindowRows.Find(hwnd) is not null;

    public bool BringToTop(nint hwnd) => StandInWindowRows.Find(hwnd) is not null;

    public nint Foreground()
    {
        try { return long.TryParse(File.ReadAllText(ForegroundFile).Trim(), out var h) ? (nint)h : 0; }
        catch (IOException) { return 0; }
    }

    public bool Focus(nint hwnd)
    {
        if (StandInWindowRows.Find(hwnd) is null) return false;
        File.WriteAllText(ForegroundFile, ((long)hwnd).ToString(System.Globalization.CultureInfo.InvariantCulture));
        return true;
    }
}

public sealed class LogToastNotifier : IToastNotifier
{
    public void Show(string title, string message, AlertLevel level) => DesktopLog.Default.Info("toast", $"[{level}] {title}: {message}");
}
