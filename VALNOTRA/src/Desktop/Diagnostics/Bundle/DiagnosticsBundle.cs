using System.Collections.Generic;
using System.IO;
using System.Linq;
using VALNOTRA.Control.Health;
using VALNOTRA.Desktop.Diagnostics.Usage;

namespace VALNOTRA.Desktop.Diagnostics.Bundle;

/// <summary>One collected item, with its redaction report attached.</summary>
public sealed class BundleItem
{
    /// <summary>Path inside the zip, forward slashes.</summary>
    public string EntryName { get; init; } = "";
    /// <summary>
    /// Only Included can change after construction; every other member here is init-only.
    /// </summary>
    public string SourcePath { get; init; } = "";
    public BundleItemKind Kind { get; init; }
    public long Size { get; init; }
    public DateTime LastWriteUtc { get; init; }

    /// <summary>Owning pid when the file's name identifies one.</summary>
    public int? Pid { get; init; }

    /// <summary>Text payload, already scrubbed in memory; null for binary payloads.</summary>
    internal string? ScrubbedText { get; init; }

    /// <summary>Non-text payload for carried raw artifacts.</summary>
    internal byte[]? RawBytes { get; init; }

    /// <summary>The scrub, observable: how many of each redaction fired in THIS artifact.</summary>
    public ScrubCounts Scrubbed { get; init; } = new();

    /// <summary>Non-null when the artifact was trimmed to fit the cap (absence of evidence stays marked).</summary>
    public string? TrimNote { get; init; }

    /// <summary>Unchecked drops this file from the archive at pack time.</summary>
    public bool Included { get; set; } = true;

    /// <summary>Text exactly as it will be written into the bundle. Dump entries have no text.</summary>
    public string? Text => ScrubbedText;
}

/// <summary>
/// One user screenshot, stored as a PNG file in the bundle.
/// </summary>
public sealed record ScreenshotInput(string Name, byte[] Png);

/// <summary>Where the bundle's artifacts live on this machine and what identifies it.</summary>
public sealed class BundleEnvironment
{
    /// <summary>
    /// WithCharacters copies each property by hand. A property added here but not there resets to
    /// its default in the copy, and the lists are shared, not copied.
    /// </summary>
    public string? UserLogDir { get; init; }
    public string? DesktopLogPath { get; init; }
    /// <summary>
    /// List properties default to empty arrays, so an unset list enumerates as empty.
    /// </summary>
    public IReadOnlyList<string> DumpDirs { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> CrashDirs { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> LagRecordingFiles { get; init; } = Array.Empty<string>();
    public HealthReport? DesktopHealth { get; init; }
    /// <summary>
    /// String fields default to empty; only the two paths and UserName can be null.
    /// </summary>
    public string AppVersion { get; init; } = "";
    public string PayloadSha { get; init; } = "";
    public string OsSummary { get; init; } = "";
    public string GpuSummary { get; init; } = "";
    public string? UserName { get; init; }
    public IReadOnlyList<string> KnownAccounts { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> KnownCharacters { get; init; } = Array.Empty<string>();
    /// <summary>
    /// The clock can be injected; the default reads DateTime.UtcNow on each call.
    /// </summary>
    public Func<DateTime> UtcNow { get; init; } = () => DateTime.UtcNow;
    public UsageCounterStore? Usage { get; init; }
    public string InstallId { get; init; } = "";
    public string Mg { get; init; } = "";
    public string Hw { get; init; } = "";

    /// <summary>A copy of this environment with <paramref name="characters"/> as the known character names.</summary>
    public BundleEnvironment WithCharacters(IReadOnlyList<string> characters) => new()
    {
        UserLogDir = UserLogDir,
        DesktopLogPath = DesktopLogPath,
        DumpDirs = DumpDirs,
        CrashDirs = CrashDirs,
        LagRecordingFiles = LagRecordingFiles,
        DesktopHealth = DesktopHealth,
        AppVersion = AppVersion,
        PayloadSha = PayloadSha,
        OsSummary = OsSummary,
        GpuSummary = GpuSummary,
        UserName = UserName,
        KnownAccounts = KnownAccounts,
        KnownCharacters = characters,
        UtcNow = UtcNow,
        Usage = Usage,
        InstallId = InstallId,
        Mg = Mg,
        Hw = Hw,
    };
}

/// <summary>Inputs for a bundle build.</summary>
public sealed class BundleOptions
{
    /// <summary>
    /// Additional user-supplied files to carry, in order. Unreadable paths are skipped; the
    /// bundle still builds.
    /// </summary>
    public IReadOnlyList<string> Attachments { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Per-file cap for attachments, so a huge file cannot turn into a huge bundle.
    /// </summary>
    public long AttachmentCapBytes { get; init; } = 5L * 1024 * 1024;

    /// <summary>
    /// Pids to collect for. An empty/null list means no pid filter.
    /// </summary>
    public IReadOnlyList<int>? Pids { get; init; }

    /// <summary>
    /// Per-pid window in minutes.
    /// </summary>
    public int DefaultPidWindowMinutes { get; init; } = 240;

    /// <summary>0 disables the blanket window (whole-log mode); only sensible with a pid filter.</summary>
    public int? LastMinutes { get; init; }

    /// <summary>Blanket total size cap for the bundle.</summary>
    public long SizeCapBytes { get; init; } = 25L * 1024 * 1024;

    /// <summary>
    /// Include crash dumps. Off unless requested.
    /// </summary>
    public bool IncludeDumps { get; init; }

    /// <summary>
    /// These bools default to false, so each one is opt-in like IncludeDumps.
    /// </summary>
    public bool IncludeLagRecording { get; init; }
    public bool IncludeChat { get; init; }
    public bool IncludeCharacterNames { get; init; }

    /// <summary>
    /// Summarize this machine's usage counters into an included text entry. Off unless
    /// requested.
    /// </summary>
    public bool IncludeUsage { get; init; }

    /// <summary>User screenshots to embed as PNG entries.</summary>
    public IReadOnlyList<ScreenshotInput> Screenshots { get; init; } = Array.Empty<ScreenshotInput>();

    /// <summary>
    /// The user's own description of the problem, e.g. the steps to reproduce it.
    /// </summary>
    public string Description { get; init; } = "";
}
