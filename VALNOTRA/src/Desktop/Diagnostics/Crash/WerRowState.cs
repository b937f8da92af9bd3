/*
 * States a WER row can show: Hidden, Off, On or Declined.
 */
namespace VALNOTRA.Desktop.Diagnostics.Crash;

public enum WerRowState
{
    Hidden = 0,
    Off = 1,
    On = 2,
    Declined = 3,
}
