using System.Threading;

namespace VALNOTRA.Payload;

/// <summary>
/// Phases of deferred hook installation (Boot → PhaseA → GateOpen → PhaseB) and the bounded capture attempts.
/// </summary>
public sealed class DeferredHookState
{
    public const int MaxCaptureAttempts = 3;

    public enum Phase
    {
        Boot = 0,
        PhaseA = 1,
        GateOpen = 2,
        PhaseB = 3,
    }

    private int _phase;
    private int _captureAttempt;
    private readonly ManualResetEventSlim _gateOpened = new(false);

    public Phase Current => (Phase)Volatile.Read(ref _phase);

    public int CaptureAttempts => Volatile.Read(ref _captureAttempt);

    public bool IsGateOpen => _gateOpened.IsSet;

    /// <summary>Moves to the next phase only along the legal order; false otherwise.</summary>
    public bool TryAdvanceTo(Phase next)
    {
        int current;
        // Compare-exchange loop: when two threads advance from the same phase, one wins. The other
        // rereads, finds the step no longer legal, and returns false.
        do
        {
            current = Volatile.Read(ref _phase);
            if (!IsLegalNext((Phase)current, next))
                return false;
        }
        while (Interlocked.CompareExchange(ref _phase, (int)next, current) != current);
        return true;
    }

    /// <summary>
    /// Only single forward steps are legal. Phases are never skipped or reversed, and PhaseB is
    /// terminal.
    /// </summary>
    private static bool IsLegalNext(Phase current, Phase next) =>
        (current == Phase.Boot && next == Phase.PhaseA)
        || (current == Phase.PhaseA && next == Phase.GateOpen)
        || (current == Phase.GateOpen && next == Phase.PhaseB);

    public void SignalGateOpen()
    {
        // The advance result is ignored, so the gate event is set and waiters are released even
        // when the phase could not move to GateOpen.
        TryAdvanceTo(Phase.GateOpen);
        _gateOpened.Set();
    }

    public bool WaitForGateOpen(int timeoutMs) => _gateOpened.Wait(timeoutMs);

    /// <summary>Returns the 1-based attempt number, or 0 once MaxCaptureAttempts is used up.</summary>
    public int BeginCaptureAttempt()
    {
        int attempt;
        do
        {
            attempt = Volatile.Read(ref _captureAttempt);
            // The counter never passes MaxCaptureAttempts. A fourth call returns 0 and leaves it
            // at 3.
            if (attempt >= MaxCaptureAttempts)
                return 0;
        }
        while (Interlocked.CompareExchange(ref _captureAttempt, attempt + 1, attempt) != attempt);
        return attempt + 1;
    }
}
