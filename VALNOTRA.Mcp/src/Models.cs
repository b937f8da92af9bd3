namespace VALNOTRA.Mcp;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>Outcome of <c>wait_until</c>: a condition held, or the deadline passed.</summary>
public sealed record WaitResult(
    int Pid,
    string Character,
    string Condition,
    bool Matched,
    long ElapsedMs,
    string Detail);

/// <summary>One chat line: the client's clock stamp plus the message with its markup flattened
/// (<see cref="ChatLog.Parse"/>).</summary>
public sealed record ChatLine(long Time, string Text);

/// <summary>The newest lines of the client's log, oldest first.</summary>
public sealed record ChatTailResult(int Pid, string Character, string Path, IReadOnlyList<ChatLine> Lines);

/// <summary>
/// The host-coupled window facts: the operating system's foreground window and a process's
/// executable path.
/// </summary>
public sealed class SystemWindowFacts : IWindowFacts
{
    /// <summary>
    /// This is the narrowest access right that still lets the image name be read, so the lookup can
    /// work where fuller access would be refused.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint h);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(nint h, uint flags, StringBuilder name, ref uint size);

    /// <inheritdoc />
    public nint ForegroundWindow()
    {
        return GetForegroundWindow();
    }

    /// <summary>Full path of the process's executable, or null when it cannot be queried.</summary>
    public string? ImagePath(int pid)
    {
        var handle = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        // A zero handle means the process has exited or access was refused; callers get null, not
        // an exception.
        if (handle == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            var name = new StringBuilder(1024);
            // The size is in and out: the buffer capacity in characters goes in, and the written
            // length comes back. A path longer than 1024 characters makes the call fail, which
            // yields null.
            var size = (uint)name.Capacity;
            return QueryFullProcessImageName(handle, 0, name, ref size) ? name.ToString(0, (int)size) : null;
        }
        finally
        {
            // The handle is released on every path, including a failed query.
            CloseHandle(handle);
        }
    }
}
