/*
 * Kinds of bundle entries; the report preview groups Log, Dump, LagRecording, Screenshot and
 * Attachment rows.
 */
namespace VALNOTRA.Desktop.Diagnostics.Bundle;

public enum BundleItemKind
{
    Log = 0,
    Dump = 1,
    LagRecording = 2,
    Health = 3,
    CrashRecord = 4,
    Usage = 5,
    Attachment = 6,
    Screenshot = 7,
}
