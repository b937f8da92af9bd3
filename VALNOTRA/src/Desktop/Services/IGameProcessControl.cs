using VALNOTRA.Detection;

namespace VALNOTRA.Desktop.Services;

/// Seam over the EverQuest 2 process control the gamut body's Processes section
/// drives — list the running client(s), kill one — so the process-control VM's
/// presentation is testable without a real process. <see cref="NullGameProcessControl"/>
/// is the no-op fallback used until the first injected client is the single watched one; <see cref="ProcessGameProcessControl"/>
/// is the live <see cref="System.Diagnostics.Process"/>-backed implementation.
public interface IGameProcessControl
{
    /// <summary>The running EverQuest 2 client process(es), each carrying its character
    /// name when the session arg names one.</summary>
    IReadOnlyList<GameProcess> ListEverQuest2();

    /// <summary>Kill the client with the given pid. Best-effort — a missing or
    /// already-exited process is not an error.</summary>
    void Kill(int pid);
}
