using System;
using System.Threading.Tasks;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Process-wide record of why the app is closing. Volatile reads and writes let any thread read it
/// without a lock.
/// </summary>
public static class AppCloseState
{
    /// <summary>How long a SessionEnding mark stays valid before it is read as a user close again.</summary>
    public static readonly TimeSpan SessionEndingWindow = TimeSpan.FromSeconds(60);

    private static int _reason = (int)CloseReason.UserClose;
    private static long _markedAtTicks;

    public static CloseReason Reason => ReasonAt(DateTimeOffset.UtcNow);

    public static CloseReason ReasonAt(DateTimeOffset now)
    {
        // The reason is read before the timestamp, the reverse of the write order in Mark, so a
        // reader that sees a new reason also sees its new time.
        var r = (CloseReason)System.Threading.Volatile.Read(ref _reason);
        // A stale session-ending mark falls back to a user close.
        if (r == CloseReason.SessionEnding
            && now.UtcTicks - System.Threading.Volatile.Read(ref _markedAtTicks) > SessionEndingWindow.Ticks)
            return CloseReason.UserClose;
        return r;
    }

    /// <summary>
    /// UserClose is the default and is never stamped. The time is written before the reason so the
    /// reason is never paired with a stale time.
    /// </summary>
    public static void Mark(CloseReason reason, DateTimeOffset? at = null)
    {
        if (reason == CloseReason.UserClose) return;
        System.Threading.Volatile.Write(ref _markedAtTicks, (at ?? DateTimeOffset.UtcNow).UtcTicks);
        System.Threading.Volatile.Write(ref _reason, (int)reason);
    }

    /// <summary>
    /// Only the reason is restored; the old timestamp is left as it is and is ignored.
    /// </summary>
    public static void Reset() => System.Threading.Volatile.Write(ref _reason, (int)CloseReason.UserClose);

    /// <summary>Raised by <see cref="MarkThenRun"/> after the reason is marked and before the restart
    /// action runs. Subscribers run in subscription order and one that throws does not stop the others.</summary>
    public static event Action? PrepareForExit;

    /// <summary>Raised by <see cref="MarkThenRun"/> when the restart action throws, after the mark
    /// has been reset.</summary>
    public static event Action? ExitCancelled;

    /// <summary>Mark reason, run <see cref="PrepareForExit"/>, run <paramref name="restart"/>.
    /// When <paramref name="restart"/> throws, the mark is reset, <see cref="ExitCancelled"/>
    /// fires and the exception is rethrown.</summary>
    public static void MarkThenRun(CloseReason reason, Action restart)
    {
        // Marking first lets PrepareForExit handlers see the new reason.
        Mark(reason);
        RunHooks(PrepareForExit);
        try { restart(); }
        catch
        {
            // Reset runs before ExitCancelled so its subscribers already see a user close.
            Reset();
            RunHooks(ExitCancelled);
            throw;
        }
    }

    private static void RunHooks(Action? hooks)
    {
        if (hooks is null) return;
        foreach (var h in hooks.GetInvocationList())
        {
            try { ((Action)h)(); } catch { /* one subscriber must not stop the rest */ }
        }
    }

    /// <summary>Runs the confirmation and marks the reason only when it was confirmed.</summary>
    public static async Task<bool> ConfirmThenMarkAsync(Func<Task<bool>> confirm, CloseReason reason)
    {
        // ConfigureAwait(true) resumes on the caller's context, e.g. the UI thread.
        if (!await confirm().ConfigureAwait(true)) return false;
        Mark(reason);
        return true;
    }
}
