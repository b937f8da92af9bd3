namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Seam over <see cref="EverQuestInjector"/> for the launch-from-queue service: kill in
/// VALNOTRA.Desktop is done via <see cref="Diagnostics.Process"/> against a tracked pid, but
/// the launch path needs the same <c>CreateProcess</c>-then-inject flow as the CLI.
/// </summary>
public interface IGameInjector
{
    /// <summary>Start <paramref name="exePath"/> and inject the DLL at
    /// <paramref name="dllPath"/> into it. Returns success, the new pid, and any
    /// diagnostic detail. Blocks ~3 s for the inject (same settle the CLI uses).</summary>
    (bool Success, int ProcessId, string Detail) LaunchAndInject(string exePath, string dllPath);
}
