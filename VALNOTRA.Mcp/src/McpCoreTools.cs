/*
 * Two immutable records report a process's id, whether it is running, its optional exit code and
 * its captured output lines.
 */
namespace VALNOTRA.Mcp;

public sealed record HarnessInfo(
    string Kind,
    int Pid,
    string Team,
    bool Running,
    int? ExitCode,
    IReadOnlyList<string> Output,
    bool Adopted = false);

/// <summary>
/// Targets and Warning default to null when the caller omits them.
/// </summary>
public sealed record QaRunResult(
    string Action,
    int? ExitCode,
    bool Running,
    int Pid,
    IReadOnlyList<string> Output,
    IReadOnlyList<int>? Targets = null,
    string? Warning = null);
