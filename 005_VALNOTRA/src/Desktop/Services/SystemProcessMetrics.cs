using System.Diagnostics;

namespace VALNOTRA.Desktop.Services;

/// <summary>Reads a client process's CPU time and working set from the OS.</summary>
public sealed class SystemProcessMetrics : IProcessMetrics
{
    public static SystemProcessMetrics Instance { get; } = new();

    public ProcessSample? Sample(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return new ProcessSample(DateTime.UtcNow, p.TotalProcessorTime, p.WorkingSet64);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>CPU use between two samples as a share of the whole machine (0-100); null until there are
    /// two samples a moment apart. A core count of 0 or less uses the machine's.</summary>
    public static double? CpuPercent(ProcessSample? prev, ProcessSample? now, int estimatedCoreCount)
    {
        if (prev is null || now is null) return null;
        var wall = (now.SampledUtc - prev.SampledUtc).TotalSeconds;
        if (wall <= 0) return null;
        var cores = estimatedCoreCount > 0 ? estimatedCoreCount : Environment.ProcessorCount;
        var cpu = (now.TotalProcessorTime - prev.TotalProcessorTime).TotalSeconds;
        return Math.Clamp(cpu / (wall * cores) * 100, 0, 100);
    }
}
