using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace VALNOTRA.Desktop.Diagnostics.Crash;

/// <summary>
/// Holds on to client processes while they run, so their exit code and start time can still be read
/// after they are gone. Start times are FILETIME UTC ticks.
/// </summary>
public interface IProcessExitProbe
{
    void Track(int pid);
    long? StartTime(int pid);
    uint? TryGetExitCode(int pid);
    void Release(int pid);
}

public static class ProcessExitProbe
{
    /// <summary>The probe for this OS.</summary>
    public static IProcessExitProbe Create() =>
        OperatingSystem.IsWindows() ? new WindowsProcessExitProbe() : new LinuxProcessExitProbe();
}

/// <summary>Win32: a query handle per pid keeps the process object (and its exit code) alive.</summary>
public sealed class WindowsProcessExitProbe : IProcessExitProbe, IDisposable
{
    const uint QueryLimitedInformation = 0x1000, Synchronize = 0x00100000, StillActive = 259;
    readonly Dictionary<int, IntPtr> _handles = new();

    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetExitCodeProcess(IntPtr h, out uint code);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetProcessTimes(IntPtr h, out long creation, out long exit, out long kernel, out long user);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);

    public void Track(int pid)
    {
        lock (_handles)
        {
            if (_handles.ContainsKey(pid)) return;
            var h = OpenProcess(QueryLimitedInformation | Synchronize, false, pid);
            if (h != IntPtr.Zero) _handles[pid] = h;
        }
    }

    IntPtr Handle(int pid) { lock (_handles) return _handles.TryGetValue(pid, out var h) ? h : IntPtr.Zero; }

    public long? StartTime(int pid)
    {
        var h = Handle(pid);
        return h != IntPtr.Zero && GetProcessTimes(h, out var creation, out _, out _, out _) ? creation : null;
    }

    public uint? TryGetExitCode(int pid)
    {
        var h = Handle(pid);
        return h != IntPtr.Zero && GetExitCodeProcess(h, out var code) && code != StillActive ? code : null;
    }

    public void Release(int pid)
    {
        lock (_handles)
            if (_handles.Remove(pid, out var h)) CloseHandle(h);
    }

    public void Dispose()
    {
        lock (_handles)
        {
            foreach (var h in _handles.Values) CloseHandle(h);
            _handles.Clear();
        }
    }
}

/// <summary>
/// Linux: the start time comes from /proc/&lt;pid&gt;/stat (boot time + start ticks); the exit code is
/// only known for this process's own children (the runtime reaps them), else null.
/// </summary>
public sealed class LinuxProcessExitProbe : IProcessExitProbe, IDisposable
{
    const long UnixEpochFileTime = 116444736000000000L;
    readonly Dictionary<int, (Process? Process, long? Start)> _tracked = new();

    public void Track(int pid)
    {
        lock (_tracked)
        {
            if (_tracked.ContainsKey(pid)) return;
            Process? p = null;
            try { p = Process.GetProcessById(pid); } catch { }
            _tracked[pid] = (p, ProcStart(pid));
        }
    }

    public long? StartTime(int pid)
    {
        lock (_tracked) return _tracked.TryGetValue(pid, out var t) ? t.Start : ProcStart(pid);
    }

    public uint? TryGetExitCode(int pid)
    {
        Process? p;
        lock (_tracked) p = _tracked.TryGetValue(pid, out var t) ? t.Process : null;
        try { return p is { HasExited: true } ? unchecked((uint)p.ExitCode) : null; }
        catch { return null; }
    }

    public void Release(int pid)
    {
        lock (_tracked)
            if (_tracked.Remove(pid, out var t)) t.Process?.Dispose();
    }

    public void Dispose()
    {
        lock (_tracked)
        {
            foreach (var t in _tracked.Values) t.Process?.Dispose();
            _tracked.Clear();
        }
    }

    /// <summary>Field 22 of /proc/&lt;pid&gt;/stat (clock ticks after boot, 100 a second) plus btime of /proc/stat.</summary>
    static long? ProcStart(int pid)
    {
        try
        {
            var stat = File.ReadAllText($"/proc/{pid}/stat");
            var fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
            var ticks = long.Parse(fields[19], CultureInfo.InvariantCulture);
            var btime = File.ReadLines("/proc/stat").First(l => l.StartsWith("btime ", StringComparison.Ordinal));
            var boot = long.Parse(btime[6..].Trim(), CultureInfo.InvariantCulture);
            return UnixEpochFileTime + boot * 10_000_000L + ticks * 100_000L;
        }
        catch { return null; }
    }
}
