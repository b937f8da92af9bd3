namespace VALNOTRA.Desktop.Diagnostics.Crash;

/// <summary>
/// What the "Crash Dump Backup" row needs, with the Windows side injected
/// (<see cref="WerLocalDumps"/>) so the row can be tested without the registry or UAC.
/// <para>
/// The row reads only whether the key exists (<see cref="WerLocalDumps.IsEnabled"/>).
/// It is hidden while the main switch is off, unless the key is present; an attempt that
/// was refused while the key is still absent shows as declined.
/// </para>
/// </summary>
public sealed class WerBackupRow
{
    private readonly WerLocalDumps _wer;

    public WerBackupRow(WerLocalDumps wer = null)
    {
        _wer = wer ?? new WerLocalDumps();
    }

    /// <summary>Whether the LocalDumps key is present, as of the last refresh.</summary>
    public bool Active { get; private set; }

    public bool Failed { get; private set; }

    public WerRowState Refresh(bool mainSwitchOn)
    {
        // A present key shows On even while the main switch is off.
        Active = _wer.IsEnabled();
        if (Active) return WerRowState.On;
        if (!mainSwitchOn) return WerRowState.Hidden;
        // Failed lasts until the next TurnOn or TurnOff, so later refreshes keep showing Declined.
        return Failed ? WerRowState.Declined : WerRowState.Off;
    }

    public WerRowState TurnOn(bool mainSwitchOn)
    {
        // A failed import still counts as success if the key is present afterwards.
        Failed = !_wer.Enable() && !_wer.IsEnabled();
        return Refresh(mainSwitchOn);
    }

    public WerRowState TurnOff(bool mainSwitchOn)
    {
        // Disable only counts as failed if the key is still there afterwards.
        Failed = !_wer.Disable() && _wer.IsEnabled();
        return Refresh(mainSwitchOn);
    }
}
