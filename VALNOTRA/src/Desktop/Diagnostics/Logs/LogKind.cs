/*
 * Source kinds of log files; the report preview reads Payload client logs.
 */
namespace VALNOTRA.Desktop.Diagnostics.Logs;

public enum LogKind
{
    Desktop = 0,
    Payload = 1,
    Echo = 2,
    Runtime = 3,
    Ultralight = 4,
    Breadcrumb = 5,
}
