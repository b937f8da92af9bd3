using Microsoft.Win32;

namespace VALNOTRA.Desktop.Services;

/// <summary>What is installed under a dotnet root.</summary>
public sealed record RuntimeProbeResult(
    /// <summary>The resolved dotnet root folder; null if none was found.</summary>
    string? DotnetRoot,
    /// <summary>Which source the root came from
    /// (<c>DOTNET_ROOT_X64</c>/<c>DOTNET_ROOT</c>/<c>registry</c>/<c>default</c>), and what was wrong with
    /// the env var if one was set.</summary>
    string RootSource,
    /// <summary>The highest version directory under <c>host/fxr</c> that has the host resolver (<see cref="DotNetRuntimeProbe.HostFxrName"/>).</summary>
    string? HostFxrVersion,
    /// <summary>The runtime requirements probed.</summary>
    IReadOnlyList<RuntimeRequirement> Requirements,
    /// <summary><see cref="RuntimeRequirement.Framework"/> -> the chosen satisfying version directory ("8.0.11"),
    /// or null if none qualified.</summary>
    IReadOnlyDictionary<string, string?> Resolved,
    /// <summary><see cref="RuntimeRequirement.Framework"/> -> every parseable version directory found (sorted
    /// ascending), for the diagnostics panel.</summary>
    IReadOnlyDictionary<string, IReadOnlyList<string>> Installed)
{
    /// <summary>Whether any version of hostfxr was found (regardless of which frameworks were satisfied).</summary>
    public bool HostFxrFound => HostFxrVersion is not null;
    /// <summary>Whether a root was found, hostfxr exists, and every requirement resolved to a version.</summary>
    public bool Satisfied => DotnetRoot is not null && HostFxrFound && Requirements.All(r => Resolved.GetValueOrDefault(r.Framework) is not null);
}

/// <summary>A non-UI probe of the installed .NET runtimes. All filesystem/env access is behind
/// <see cref="Seams"/> so the resolution rules can be unit-tested with an in-memory store.</summary>
public sealed class DotNetRuntimeProbe
{
    /// <summary>Every operating-system interaction the probe makes — a constructor-injected seam.</summary>
    public sealed record Seams(
        /// <summary>Reads an environment variable; null if unset.</summary>
        Func<string, string?> GetEnv,
        /// <summary>The registry <c>InstallLocation</c> value under
        /// <c>SOFTWARE\dotnet\Setup\InstalledVersions\x64</c>; null if missing.</summary>
        Func<string?> RegisteredX64InstallLocation,
        /// <summary>The default x64 <c>Program Files</c> folder (via <c>ProgramW6432</c> when set).</summary>
        Func<string> ProgramFiles64,
        Func<string, bool> DirectoryExists,
        Func<string, bool> FileExists,
        /// <summary>Names (not paths) of the direct subdirectories of a folder.</summary>
        Func<string, IEnumerable<string>> ChildDirectoryNames);
    /// <summary>The live probe: real env vars, the registry, <see cref="Directory"/>/<see cref="File"/>. Off
    /// Windows the dotnet host's own places stand for the registry and Program Files: the
    /// <c>/etc/dotnet/install_location</c> file and <c>/usr/share</c> (<c>/usr/local/share</c> on macOS).</summary>
    public static DotNetRuntimeProbe System { get; } = new(new Seams(
        GetEnv: Environment.GetEnvironmentVariable,
        RegisteredX64InstallLocation: OperatingSystem.IsWindows() ? ReadRegisteredX64InstallLocation : ReadInstallLocationFile,
        ProgramFiles64: static () => !OperatingSystem.IsWindows() ? (OperatingSystem.IsMacOS() ? "/usr/local/share" : "/usr/share")
            : Environment.GetEnvironmentVariable("ProgramW6432") is { Length: > 0 } v ? v
            : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        DirectoryExists: Directory.Exists,
        FileExists: File.Exists,
        ChildDirectoryNames: static dir => !Directory.Exists(dir)
            ? []
            : Directory.EnumerateDirectories(dir).Select(Path.GetFileName).Where(n => n is not null)!));

    /// <summary>The host resolver's file name under <c>host/fxr/&lt;version&gt;</c> on this system.</summary>
    public static readonly string HostFxrName = OperatingSystem.IsWindows() ? "hostfxr.dll"
        : OperatingSystem.IsMacOS() ? "libhostfxr.dylib" : "libhostfxr.so";

    /// <summary>The official download page for the runtime bundle.</summary>
    public const string DownloadUrl = "https://dotnet.microsoft.com/download/dotnet/10.0";

    readonly Seams _os;
    /// <summary>Creates a probe over the given seams.</summary>
    public DotNetRuntimeProbe(Seams os) => _os = os;

    /// <summary>Probes the runtime store for the given requirements. Never throws — failures land in
    /// <see cref="RuntimeProbeResult.RootSource"/> / <see cref="RuntimeProbeResult.Satisfied"/>.</summary>
    public RuntimeProbeResult Probe(IReadOnlyList<RuntimeRequirement> requirements)
    {
        (string? root, string source) = ResolveRoot();
        var resolved = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        var installed = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        string? hostfxr = null;
        if (root is not null)
        {
            // Versions are ordered by parsed value, not by name, so "10.0.0" ranks above "9.0.0".
            // Folders without a hostfxr are skipped, so an empty version folder never counts
            // as found.
            hostfxr = SafeChildren(Path.Combine(root, "host", "fxr"))
                .Where(v => TryParseVersion(v, out _) && _os.FileExists(Path.Combine(root, "host", "fxr", v, HostFxrName)))
                .OrderByDescending(v => ParseOrZero(v))
                .FirstOrDefault();
            // Framework keys ignore case, so a repeated requirement overwrites the earlier entry
            // and the last one wins.
            foreach (RuntimeRequirement req in requirements)
            {
                // Sorted ascending only for the diagnostics list. Pick does its own ordering and
                // does not depend on this.
                List<string> versions = [.. SafeChildren(Path.Combine(root, "shared", req.Framework))
                    .Where(v => TryParseVersion(v, out _))
                    .OrderBy(v => ParseOrZero(v))];
                installed[req.Framework] = versions;
                resolved[req.Framework] = Pick(req, versions);
            }
        }
        else
        {
            // Every requirement still gets an entry, so lookups by framework always find a key. An
            // empty list and a null version mean nothing was found.
            foreach (RuntimeRequirement req in requirements)
            {
                installed[req.Framework] = Array.Empty<string>();
                resolved[req.Framework] = null;
            }
        }
        return new RuntimeProbeResult(root, source, hostfxr, requirements, resolved, installed);
    }

    /// <summary>Fallback order: <c>DOTNET_ROOT_X64</c> (this build is x64) -> <c>DOTNET_ROOT</c> -> the registered x64
    /// <c>InstallLocation</c> -> <c>%ProgramW6432%</c>'s <c>dotnet</c> folder.</summary>
    internal (string? Root, string Source) ResolveRoot()
    {
        // The first variable set wins, even when its folder is missing. In that case the probe
        // reports the bad path and does not fall back to the registry or the default folder.
        foreach (string var in new[] { "DOTNET_ROOT_X64", "DOTNET_ROOT" })
        {
            // Surrounding spaces and trailing backslashes are stripped, so "C:\dotnet\" and
            // "C:\dotnet" resolve the same. A whitespace-only value counts as unset.
            string? v = _os.GetEnv(var)?.Trim().TrimEnd('\\');
            if (string.IsNullOrWhiteSpace(v))
                continue;
            return _os.DirectoryExists(v) ? (v, var) : (null, $"{var} points at a missing folder '{v}'");
        }
        string? reg = null;
        // Registry failures are swallowed so Probe never throws; a failed read falls through to
        // the Program Files default.
        try
        {
            reg = _os.RegisteredX64InstallLocation()?.Trim().TrimEnd('\\');
        }
        catch
        {
            /* ignored */
        }
        if (!string.IsNullOrWhiteSpace(reg) && _os.DirectoryExists(reg))
            return (reg, "registry");
        string fallback = Path.Combine(_os.ProgramFiles64(), "dotnet");
        return _os.DirectoryExists(fallback)
            ? (fallback, "default")
            : (null, $"no .NET install found (no DOTNET_ROOT, no registered x64 install, no {fallback})");
    }

    /// <summary>Picks the satisfying version for one requirement out of the installed directory names: the
    /// highest version that <see cref="RuntimeRequirement.RollForward"/> allows at or above
    /// <see cref="RuntimeRequirement.MinVersion"/>.</summary>
    internal static string? Pick(RuntimeRequirement req, IEnumerable<string> installed)
    {
        var min = req.MinVersion;
        // With default roll-forward and min 8.0.5, installed 8.0.3, 8.0.11 and 9.0.0 yield
        // "8.0.11".
        return installed.Where(s => TryParseVersion(s, out Version? v) && RollForwardAllows(req.RollForward, min, v)).OrderByDescending(ParseOrZero).FirstOrDefault();
    }

    /// <summary>
    /// Matching ignores case, and "minor" or any unknown value falls to the same-major default.
    /// With "latestPatch" and min 8.0.5, 8.1.0 is rejected.
    /// </summary>
    static bool RollForwardAllows(string rollForward, Version min, Version v) => rollForward.ToLowerInvariant() switch
    {
        "disable" => v == min,
        "latestpatch" => v.Major == min.Major && v.Minor == min.Minor && v >= min,
        "major" or "latestmajor" => v >= min,
        // The effective default: same major, >= min.
        _ => v.Major == min.Major && v >= min,
    };

    /// <summary>Parses a version directory name, which may carry
    /// a prerelease tag (<c>10.0.9-preview.3</c>) that is ignored.
    /// 4-part directories are truncated to 3 parts.</summary>
    public static bool TryParseVersion(string? s, out Version version)
    {
        // The false path still returns a non-null 0.0, so ParseOrZero never yields null.
        version = new Version(0, 0);
        if (string.IsNullOrWhiteSpace(s))
            return false;
        // Splitting on '+' also drops build metadata, so "8.0.1+abc" parses as 8.0.1.
        if (!Version.TryParse(s.Split('-', '+')[0], out Version? v))
            return false;
        // Build is -1 for a two-part name. Without clamping, "8.0" would compare below 8.0.0, so
        // it becomes 8.0.0.
        version = new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
        return true;
    }

    /// <summary>
    /// Callers filter with TryParseVersion first, so the 0.0 fallback never affects ordering.
    /// </summary>
    static Version ParseOrZero(string s) => TryParseVersion(s, out Version? v) ? v : new Version(0, 0);

    /// <summary>Directories directly under <paramref name="dir"/>; empty if <paramref name="dir"/> doesn't exist
    /// (e.g. aspnetcore-runtime is commonly absent even on a working box).</summary>
    IEnumerable<string> SafeChildren(string dir)
    {
        try
        {
            // ToList forces enumeration inside the try, so errors raised while listing are caught
            // here, not later by the caller.
            return _os.DirectoryExists(dir) ? _os.ChildDirectoryNames(dir).ToList() : new List<string>();
        }
        catch
        {
            // An unreadable folder is treated as having no versions, the same as a missing one.
            return Array.Empty<string>();
        }
    }

    /// <summary>The dotnet host's install location file off Windows: the x64 one first, then the plain
    /// one; its first line is the root.</summary>
    static string? ReadInstallLocationFile() =>
        new[] { "/etc/dotnet/install_location_x64", "/etc/dotnet/install_location" }
            .Where(File.Exists).Select(f => File.ReadLines(f).FirstOrDefault()).FirstOrDefault();

    static string? ReadRegisteredX64InstallLocation()
    {
        using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        using RegistryKey? key = baseKey.OpenSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\x64");
        // Yields null when the key or value is missing or when the value is not a string.
        return key?.GetValue("InstallLocation") as string;
    }
}
