using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Read-only build identity + on-disk layout for the About page.
///  ▸ Version = AssemblyInformationalVersion (CI-stamped; plain version on plain builds)
///  ▸ Runtime / OS / arch = RuntimeInformation
///  ▸ Paths = the resolved app, data, user data and log folders
/// </summary>
public sealed record AboutInfo(string Version, string Commit, string Runtime, string OperatingSystem,
    string Architecture, string AppDirectory, string DataDirectory, string UserDataDirectory,
    string LogDirectory)
{
    /// <summary>Release notes ship next to the exe as <c>RELEASE-NOTES.md</c>, starting with a
    /// <c># {Version} - {date}</c> header line, so About can show the running build's own
    /// notes.</summary>
    public const string ReleaseNotesFileName = "RELEASE-NOTES.md";

    /// <summary>True when the app runs OUT of a local build, not an update-managed install.
    /// The discriminator is Velopack's own marker: <c>Update.exe</c> sits in the PARENT folder
    /// of the app folder, so its absence means the exe lives wherever it was dropped.</summary>
    public bool IsLocalBuild { get; init; }

    public const int ShortCommitLength = 8;

    /// <summary>The version as shown to the user.</summary>
    public string UserVersion => Version;

    /// <summary>Local build ⇔ no <c>Update.exe</c> in the app folder's parent (or the layout
    /// can't be read).</summary>
    public static bool DetectLocalBuild(string appDirectory)
    {
        try
        {
            // The trailing separator is trimmed first; otherwise GetDirectoryName of "C:\app\"
            // returns "C:\app" itself instead of its parent.
            var parent = Path.GetDirectoryName(Path.GetFullPath(appDirectory).TrimEnd('\\', '/'));
            return parent is null || !File.Exists(Path.Combine(parent, "Update.exe"));
        }
        catch
        {
            // Any failure to resolve the layout counts as a local build rather than an
            // update-managed install.
            return true; // unreadable layout ⇒ treated as a local build
        }
    }

    /// <summary>Release notes for the running build ("" = the bundled file is missing or
    /// doesn't match the running build) — an About panel must never show notes that aren't
    /// THIS version's.</summary>
    public string ReleaseNotes { get; init; } = "";

    public bool HasReleaseNotes => ReleaseNotes.Length > 0;

    public bool HasCommit => Commit.Length > 0;

    /// <summary>The first 8 hex of the stamped commit; "" when nothing is stamped.</summary>
    public string CommitShort => Commit.Length <= ShortCommitLength ? Commit
        : Commit[..ShortCommitLength];

    /// <summary>"1.4.0 (2926aa1c)" — the version line wears its build stamp; falls back to
    /// the plain version when no commit was baked into the assembly.</summary>
    public string DisplayVersion => HasCommit ? $"{Version} ({CommitShort})" : Version;

    /// <summary>CI stamps AssemblyInformationalVersion as <c>{version}+{sha}</c>; a plain build
    /// has no '+'. When the assembly carries no informational version at all, the default is
    /// "0.0.0".</summary>
    public static (string Version, string Commit) ParseInformationalVersion(string? informational)
    {
        var info = informational?.Trim() ?? "";
        // Null, empty or whitespace-only input yields ("0.0.0", "").
        if (info.Length == 0) return ("0.0.0", "");
        var plus = info.IndexOf('+');
        if (plus < 0) return (info, "");

        var version = info[..plus].Trim();
        // A stamp like "+abc1234" with nothing before the '+' still gets "0.0.0" as its version.
        if (version.Length == 0) version = "0.0.0";
        var tail = info[(plus + 1)..].Trim();
        // The build tail may hold several dot-separated tokens; the first hex token of 7 to 64
        // characters wins, so "1.4.0+ci.2926aa1c9" gives commit "2926aa1c9".
        foreach (var token in tail.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (IsHexSha(token)) return (version, token.ToLowerInvariant());
        }

        return (version, "");
    }

    private static bool IsHexSha(string s)
    {
        // Seven is the shortest commit abbreviation accepted and 64 the longest full hash; short
        // numeric tokens such as a build number are skipped.
        if (s.Length is < 7 or > 64) return false;
        foreach (var c in s)
        {
            if (!Uri.IsHexDigit(c)) return false;
        }
        return true;
    }

    /// <summary>Release-notes file contents when it matches <paramref name="version"/>, else "".</summary>
    public static string ReadReleaseNotes(string appDirectory, string version)
    {
        try
        {
            var file = Path.Combine(appDirectory, ReleaseNotesFileName);
            if (!File.Exists(file)) return "";
            var text = File.ReadAllText(file).Trim();
            // Only the first line is read as the header, so an empty file gives an empty header
            // and returns "".
            var header = text.Split('\n', 2)[0].Trim();            // "# 1.4.0 - 2026-05-04"
            if (!header.StartsWith("# ", StringComparison.Ordinal)) return "";
            // The version is the first word after "# ", so "# 1.4.0 - 2026-05-04" gives "1.4.0",
            // which must equal the parsed version exactly, ordinally.
            var headerVersion = header[2..].Trim().Split(' ', 2)[0];
            return headerVersion == version ? text : "";
        }
        catch
        {
            // Any read failure counts as no notes, so About still opens.
            return "";
        }
    }

    /// <summary>Build the snapshot from the entry assembly + resolved folders. Best-effort
    /// values only — About must open even if a directory has vanished.</summary>
    public static AboutInfo FromAssembly(Assembly assembly, string appDirectory,
        string dataDirectory, string userDataDirectory, string logDirectory)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? assembly.GetName().Version?.ToString();
        var (version, commit) = ParseInformationalVersion(informational);

        return new AboutInfo(
            Version: version,
            Commit: commit,
            Runtime: RuntimeInformation.FrameworkDescription,
            OperatingSystem: RuntimeInformation.OSDescription,
            Architecture: RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(),
            AppDirectory: appDirectory,
            DataDirectory: dataDirectory,
            UserDataDirectory: userDataDirectory,
            LogDirectory: logDirectory)
        {
            ReleaseNotes = ReadReleaseNotes(appDirectory, version),
            IsLocalBuild = DetectLocalBuild(appDirectory)
        };
    }

    public static bool IsOpenableFolder(string dir)
    {
        // A missing, blank or inaccessible path counts as not openable instead of throwing.
        try { return !string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir); }
        catch { return false; }
    }

    /// <summary>
    /// Hands an existing folder to <paramref name="launch"/>. Returns false (and launches
    /// nothing) when the folder is empty, absent or unreadable, so the caller can report it.
    /// </summary>
    public static bool TryOpenFolder(string dir, Action<string> launch)
    {
        ArgumentNullException.ThrowIfNull(launch);
        if (!IsOpenableFolder(dir)) return false;
        launch(dir);
        return true;
    }

    /// <summary>Plain-text block for the "Copy debug info" button — exactly what a bug
    /// report needs, nothing personal beyond the local paths.</summary>
    public string ToReport()
    {
        var sb = new StringBuilder();
        sb.Append("GarteTro Desktop ").AppendLine(Version);
        sb.Append("Commit: ").AppendLine(HasCommit ? Commit : "(not stamped)");
        sb.Append("Runtime: ").AppendLine(Runtime);
        sb.Append("OS: ").AppendLine(OperatingSystem);
        sb.Append("Architecture: ").AppendLine(Architecture);
        sb.Append("App folder: ").AppendLine(AppDirectory);
        sb.Append("Data folder: ").AppendLine(DataDirectory);
        sb.Append("User data folder: ").AppendLine(UserDataDirectory);
        // The last line has no trailing newline, so a copied report ends cleanly.
        sb.Append("Logs folder: ").Append(LogDirectory);
        return sb.ToString();
    }
}
