/*
 * Log level filters; the default value zero keeps warnings and errors.
 */
namespace VALNOTRA.Desktop.Diagnostics.Logs;

public enum LogLevelFilter
{
    WarningsAndErrors = 0,
    Everything = 1,
    ErrorsOnly = 2,
}
