using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Windows: starts the game from its own folder, waits for its main window, then loads the payload DLL
/// into it (LoadLibraryW on a remote thread) and settles ~3 s for the payload to boot.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class EverQuestInjector : IGameInjector
{
    private const uint ProcessAll = 0x001F0FFF, MemCommitReserve = 0x3000, MemRelease = 0x8000, PageReadWrite = 0x04;

    public int WindowWaitMs { get; init; } = 60_000;
    public int SettleMs { get; init; } = 3_000;

    public (bool Success, int ProcessId, string Detail) LaunchAndInject(string exePath, string dllPath)
    {
        Process p;
        try
        {
            p = Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exePath) ?? "" })
                ?? throw new InvalidOperationException("the game did not start");
        }
        catch (Exception ex) { return (false, 0, "start failed: " + ex.Message); }
        using (p)
        {
            var sw = Stopwatch.StartNew();
            while (!p.HasExited && p.MainWindowHandle == 0 && sw.ElapsedMilliseconds < WindowWaitMs) { Thread.Sleep(250); p.Refresh(); }
            if (p.HasExited) return (false, p.Id, "the game exited before its window opened");
            var error = Inject(p.Id, Path.GetFullPath(dllPath));
            if (error != null) return (false, p.Id, error);
            Thread.Sleep(SettleMs);
            return (true, p.Id, "injected");
        }
    }

    private static string? Inject(int pid, string dll)
    {
        nint proc = OpenProcess(ProcessAll, false, pid);
        if (proc == 0) return "OpenProcess failed: " + Marshal.GetLastWin32Error();
        nint mem = 0;
        try
        {
            var bytes = Encoding.Unicode.GetBytes(dll + "\0");
            mem = VirtualAllocEx(proc, 0, (nuint)bytes.Length, MemCommitReserve, PageReadWrite);
            if (mem == 0 || !WriteProcessMemory(proc, mem, bytes, (nuint)bytes.Length, out _)) return "writing the DLL path failed: " + Marshal.GetLastWin32Error();
            nint load = GetProcAddress(GetModuleHandleW("kernel32.dll"), "LoadLibraryW");
            nint thread = CreateRemoteThread(proc, 0, 0, load, mem, 0, out _);
            if (thread == 0) return "CreateRemoteThread failed: " + Marshal.GetLastWin32Error();
            WaitForSingleObject(thread, 30_000);
            GetExitCodeThread(thread, out uint module);
            CloseHandle(thread);
            return module == 0 ? "LoadLibraryW returned null in the game (missing dependency or runtime?)" : null;
        }
        finally
        {
            if (mem != 0) VirtualFreeEx(proc, mem, 0, MemRelease);
            CloseHandle(proc);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint VirtualAllocEx(nint proc, nint addr, nuint size, uint type, uint protect);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool VirtualFreeEx(nint proc, nint addr, nuint size, uint type);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool WriteProcessMemory(nint proc, nint addr, byte[] buffer, nuint size, out nuint written);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandleW(string name);
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)] private static extern nint GetProcAddress(nint module, string name);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint CreateRemoteThread(nint proc, nint attrs, nuint stack, nint start, nint param, uint flags, out uint id);
    [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(nint handle, uint ms);
    [DllImport("kernel32.dll")] private static extern bool GetExitCodeThread(nint thread, out uint code);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
}

/// <summary>Windows: restores a minimised window and brings it to the foreground.</summary>
[SupportedOSPlatform("windows")]
public sealed class NativeWindowFocuser : IWindowFocuser
{
    public bool Focus(nint hwnd)
    {
        if (hwnd == 0 || !IsWindow(hwnd)) return false;
        if (IsIconic(hwnd)) ShowWindow(hwnd, 9 /* SW_RESTORE */);
        return SetForegroundWindow(hwnd);
    }

    [DllImport("user32.dll")] private static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int cmd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
}
