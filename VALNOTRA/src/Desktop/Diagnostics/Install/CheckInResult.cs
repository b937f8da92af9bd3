/*
 * Outcomes of a check-in: disabled, already done today, sent, failed or error.
 */
namespace VALNOTRA.Desktop.Diagnostics.Install;

public enum CheckInResult
{
    Disabled = 0,
    AlreadyToday = 1,
    Sent = 2,
    Failed = 3,
    Error = 4,
}
