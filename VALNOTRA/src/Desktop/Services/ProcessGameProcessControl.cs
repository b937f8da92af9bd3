using System.Diagnostics;
using VALNOTRA.Detection;

namespace VALNOTRA.Desktop.Services;

/// <summary>The live <see cref="IGameProcessControl"/>: the EverQuest2 processes with their main window
/// title and handle (Windows fills both), killed through <see cref="Process.Kill(bool)"/>.</summary>
public sealed class ProcessGameProcessControl : IGameProcessControl
{
    public const string ProcessName = "EverQuest2";

    public IReadOnlyList<GameProcess> ListEverQuest2()
    {
        var list = new List<GameProcess>();
        foreach (var p in Process.GetProcessesByName(ProcessName))
        {
            using (p)
            {
                try { list.Add(new GameProcess(p.Id, p.MainWindowTitle ?? "", p.MainWindowHandle)); }
                catch (InvalidOperationException) { /* exited while listed */ }
            }
        }
        return list;
    }

    public void Kill(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            p.Kill(entireProcessTree: true);
            p.WaitForExit(5000);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }
}

/// <summary>Resource samples of a client process (portable: CPU time and working set).</summary>
public sealed class SystemProcessMetrics : IProcessMetrics
{
    public static SystemProcessMetrics Instance { get; } = new();

    public ProcessSample? Sample(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            if (p.HasExited) return null;
            return new ProcessSample(DateTime.UtcNow, p.TotalProcessorTime, p.WorkingSet64);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { return null; }
    }

    /// <summary>CPU use between two samples as a share of the whole machine (0-100); null without two
    /// samples in time order. A core count of 0 or less means this machine's.</summary>
    public static double? CpuPercent(ProcessSample? previous, ProcessSample? current, int estimatedCoreCount)
    {
        if (previous is null || current is null) return null;
        var wall = (current.SampledUtc - previous.SampledUtc).TotalMilliseconds;
        if (wall <= 0) return null;
        int cores = estimatedCoreCount > 0 ? estimatedCoreCount : Environment.ProcessorCount;
        var cpu = (current.TotalProcessorTime - previous.TotalProcessorTime).TotalMilliseconds;
        return Math.Clamp(cpu / wall * 100.0 / Math.Max(1, cores), 0, 100);
    }
}

/// <summary>Announces a squad's primary character to the linked clients through the squad relay
/// (the relay's directory tells every client who leads). The same squad, primary and members are not
/// announced twice in a row.</summary>
public sealed class PrimaryAnnouncementService : IPrimaryAnnouncer
{
    private readonly SquadRelayManager _relay;
    private string? _last;

    public PrimaryAnnouncementService(SquadRelayManager relay) => _relay = relay;

    public void AnnouncePrimary(string squadName, string primaryCharacter, IReadOnlyList<string> memberCharacters)
    {
        var members = memberCharacters.Where(m => !string.IsNullOrWhiteSpace(m)).ToList();
        // A primary that is not among the members does not count; the first member leads then.
        var primary = members.FirstOrDefault(m => string.Equals(m, primaryCharacter, StringComparison.OrdinalIgnoreCase)) ?? members.FirstOrDefault();
        if (primary is null) return;
        var key = squadName + "\n" + primary + "\n" + string.Join("\n", members);
        if (string.Equals(key, _last, StringComparison.OrdinalIgnoreCase)) return;
        _last = key;
        _relay.SetPrimaryCharacter(primary);
    }
}
