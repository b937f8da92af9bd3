using System.Text.RegularExpressions;
using VALNOTRA.Desktop.Localization;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Manages the injected payload's flag files in the payload folder: reports
/// which known flags are set, toggles a known flag by creating/deleting its
/// file, and reports flag files present that the Desktop does not recognize.
///
/// Flags are read at payload start, so a change takes effect on the NEXT
/// launch - unless the flag is re-polled at runtime (<c>AppliesLive</c>).
/// </summary>
public sealed class PayloadFlagsService
{
    /// <summary>
    /// These strings are both the untranslated category text and the values CategoryText switches
    /// on. The catalog rows use the same constants, so changing one changes both.
    /// </summary>
    public const string CategoryStartup = "Startup mode";
    public const string CategoryOverlay = "Overlay";
    public const string CategoryInput = "Input";
    public const string CategoryExperiments = "Experiments";
    public const string CategorySafety = "Safety & automation";

    // The payload re-polls this flag at runtime.
    private const string WorldGateKillSwitch = "no-world-gate.flag";

    // Cached so the folder is not enumerated on every call.
    private readonly object _unknownGate = new();
    /// <summary>
    /// Holds the folder path, the folder's last write time when it was enumerated, and the filtered
    /// names. Creating or deleting a file in the folder updates that time, which invalidates the
    /// entry.
    /// </summary>
    private (string Dir, DateTime Stamp, IReadOnlyList<string> Items)? _unknownCache;

    /// <summary>
    /// Every flag the Desktop catalogs. Any flag file in the payload folder
    /// that is NOT in this list shows up in UnknownFlags instead.
    /// </summary>
    public static IReadOnlyList<FlagInfo> Known { get; } =
    [
        // ----- Startup mode ------------------------------------------------
        new("reader-only.flag", "Reader-only",
            "Skips ALL DirectX/overlay/input/API init and brings up only the EQ2 memory reader + " +
            "verification watcher. The control server does NOT start, so the dashboard shows this " +
            "session Disconnected and control commands fail.",
            Category: CategoryStartup, Hazard: FlagHazard.DisconnectsSession),
        new("hook-only.flag", "Hook-only",
            "Installs the DirectX hook but attaches no overlay/input/EQ2 (detour/trampoline " +
            "stability test). The control server does NOT start - the dashboard shows this " +
            "session Disconnected and control commands fail.",
            Category: CategoryStartup, Hazard: FlagHazard.DisconnectsSession),
        new("no-extras.flag", "No extras (crash bisect)",
            "Skips this session's extra subsystems (command pump / chat tailer / control server / " +
            "binds) to bisect a crash. The control server does NOT start - the dashboard shows " +
            "this session Disconnected and commands fail.",
            Category: CategoryStartup, Hazard: FlagHazard.DisconnectsSession),

        // ----- Overlay -----------------------------------------------------
        new("no-html-overlay.flag", "No HTML overlay",
            "Opts OUT of the Ultralight HTML overlay (the default) and uses the stable D3D " +
            "primitive renderer/HUD instead. The in-client Huàn panels are unavailable while set.",
            Category: CategoryOverlay, EnvVar: "YS_ULTRALIGHT_PATH=0"),
        new("eager-html-overlay.flag", "Eager HTML overlay load",
            "Loads the HTML overlay at world entry instead of on first show (restores the ~12s " +
            "world-entry stall; for before/after measurements).",
            Category: CategoryOverlay, EnvVar: "YS_EAGER_HTML_OVERLAY=1"),
        new("hold-overlay.flag", "Hold overlay drawing",
            "Suppresses all overlay drawing until the first in-world frame (two consecutive " +
            "in-world polls). Experiment.",
            Category: CategoryOverlay, EnvVar: "YS_HOLD_OVERLAY=1"),

        // ----- Input -------------------------------------------------------
        new("input-test.flag", "In-process input test",
            "Runs the in-process input self-test once a character is in-world (diagnostic only).",
            Category: CategoryInput),
        new("mb3-diag.flag", "Background-input diagnostics",
            "Enables the MB3 background-input counters / virtual-key / hold-manager read " +
            "diagnostics (shown by `MB3 status`).",
            Category: CategoryInput, EnvVar: "YS_MB3_DIAG=1"),
        new("mb3-mgrhold.flag", "Background-input hold-manager feed",
            "Enables the MB3 hold-manager (+0x64) feed experiment for background movement. " +
            "Experiment; leave off unless testing.",
            Category: CategoryInput, EnvVar: "YS_MB3_MGRHOLD=1"),

        // ----- Experiments -------------------------------------------------
        new("reader-gate.flag", "Reader gate",
            "Every memory read returns its sentinel until a readiness probe (scene + loading flag + " +
            "character) passes twice. Experiment.",
            Category: CategoryExperiments, EnvVar: "YS_READER_GATE=1"),
        new("defer-hook.flag", "Defer DirectX hook",
            "Brings up only the reader at boot and installs the DirectX hook once in-world. In-process " +
            "auto-LOGIN CANNOT work with this set (its pump runs on the hook) - log in by hand. " +
            "Experiment.",
            Category: CategoryExperiments, Hazard: FlagHazard.Risky, EnvVar: "YS_DEFER_HOOK=1"),
        new("disable-pack.flag", "Disable assembly pack",
            "Skips the packed-assembly resolver; the payload loads loose DLLs from the bundle folder " +
            "only. A bundle that relies on the pack will fail to load.",
            Category: CategoryExperiments, Hazard: FlagHazard.Risky, EnvVar: "YS_NO_PACK=1",
            LocationUnverified: true),

        // ----- Safety & automation -----------------------------------------
        new("autoload.flag", "Run autoload.iss at world entry",
            "Runs the bundle's autoload.iss automatically when the character enters the world. OFF " +
            "by default by policy: nothing that performs game actions starts on its own. Only set " +
            "this if you trust that script.",
            Category: CategorySafety, Hazard: FlagHazard.Risky, EnvVar: "YS_AUTOLOAD=1"),
        new("no-world-gate.flag", "Disable the world-action gate",
            "Kill switch: scripts and game actions run even while zoning / not in world. Re-polled " +
            "by RUNNING sessions within seconds (no relaunch).",
            Category: CategorySafety, Hazard: FlagHazard.Risky, AppliesLive: true),
    ];

    /// <summary>
    /// The catalog row for a payload flag file name, or null for a name the
    /// Desktop does not catalog.
    /// </summary>
    public static FlagInfo? Find(string fileName) =>
        Known.FirstOrDefault(f => string.Equals(f.FileName, fileName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Flag files that are the build-channel marker. That marker is a build
    /// artifact, never an operator flag, so it stays out of the unknown-flag
    /// list.
    /// </summary>
    public static readonly IReadOnlyList<string> BuildOnly = ["qa-tools.flag"];

    public bool IsSet(string payloadDir, string fileName)
    {
        try
        {
            // The empty check comes first because Path.Combine with an empty folder returns the
            // bare name, which File.Exists would resolve against the working directory. Any
            // exception reads as not set.
            return !string.IsNullOrEmpty(payloadDir)
                && File.Exists(Path.Combine(payloadDir, fileName));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Create (<paramref name="enabled"/> true) or delete (false) the flag
    /// file. The file content is irrelevant: the payload only tests for
    /// existence.
    /// </summary>
    public void SetFlag(string payloadDir, string fileName, bool enabled, Func<string, string>? text = null)
    {
        // Unlike IsSet, this throws. Messages use the localized text with an English fallback.
        if (string.IsNullOrEmpty(payloadDir))
            throw new DirectoryNotFoundException(
                LocFormat.Text(text, "Flag_NoPayloadDir", "Payload directory is not set (NativeDllPath has no folder)."));
        // Names only. A flag file is a name in the payload folder; refusing
        // anything with a path separator or a drive colon keeps the write
        // inside payloadDir.
        if (string.IsNullOrWhiteSpace(fileName)
            || fileName.IndexOfAny(new[] { '/', '\\', ':' }) >= 0
            || !fileName.EndsWith(".flag", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(
                LocFormat.Text(text, "Flag_NotFlagNameFmt", "'{0}' is not a flag file name.", fileName), nameof(fileName));
        // After the checks above, fileName is a bare name, so this path lies directly inside
        // payloadDir.
        var path = Path.Combine(payloadDir, fileName);
        // The cache is dropped even if the write below then throws, so the next listing always
        // rescans.
        ForgetUnknown();
        if (enabled)
        {
            // Does nothing when the folder already exists.
            Directory.CreateDirectory(payloadDir);
            // An existing flag file is left as it is, so enabling a flag twice does not rewrite
            // it.
            if (!File.Exists(path))
                File.WriteAllText(path, $"Diagnostic flag created by GarteTro {DateTime.Now:O}{Environment.NewLine}");
        }
        else if (File.Exists(path))
        {
            // Disabling an absent flag does nothing. A delete failure propagates to the caller.
            File.Delete(path);
        }
    }

    /// <summary>
    /// All *.flag files in the payload folder that do not match a known
    /// flag or a build marker, case-insensitively, sorted by name. Empty when
    /// the folder is missing or unreadable.
    /// </summary>
    /// <remarks>
    /// The set is a cached snapshot keyed by folder and folder write time;
    /// in-process flag writes invalidate it.
    /// </remarks>
    public IReadOnlyList<string> UnknownFlags(string? payloadDir)
    {
        try
        {
            // A missing folder returns an empty list without touching the cache.
            if (string.IsNullOrEmpty(payloadDir) || !Directory.Exists(payloadDir))
                return [];
            // The write time is read before enumerating. A file change during enumeration then
            // leaves the folder newer than the cached stamp and forces a rescan on the next call.
            var stamp = Directory.GetLastWriteTimeUtc(payloadDir);
            // The lock covers only the cache read and write. Two callers may both enumerate, and
            // the last one to store wins with an equally valid list.
            lock (_unknownGate)
                if (_unknownCache is { } c
                    && string.Equals(c.Dir, payloadDir, StringComparison.OrdinalIgnoreCase)
                    && c.Stamp == stamp)
                    return c.Items;
            // Only top-level files are listed. Names are compared with Known and BuildOnly
            // ignoring case, and sorted so the display order stays stable.
            var files = Directory.EnumerateFiles(payloadDir, "*.flag", SearchOption.TopDirectoryOnly)
                .Select(Path.GetFileName)
                .Where(n => n is not null && Find(n!) is null && !BuildOnly.Contains(n!, StringComparer.OrdinalIgnoreCase))
                .Select(n => n!)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
            lock (_unknownGate)
                _unknownCache = (payloadDir, stamp, files);
            return files;
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Called before every flag write so that a listing taken before the change is never reused.
    /// </summary>
    private void ForgetUnknown()
    {
        lock (_unknownGate) _unknownCache = null;
    }

    /// <summary>
    /// One known flag. <paramref name="AppliesLive"/> marks the flags the
    /// payload re-polls at runtime, so a toggle takes effect without a
    /// relaunch.
    /// </summary>
    public sealed record FlagInfo(
        string FileName,
        string DisplayName,
        string Description,
        string Category = "Diagnostics",
        FlagHazard Hazard = FlagHazard.None,
        string? EnvVar = null,
        bool AppliesLive = false,
        bool LocationUnverified = false)
    {
        /// <summary>The localization key stem: file stem with every
        /// non-alphanumeric character folded to _ (eager-html-overlay ->
        /// eager_html_overlay, boot.lock.flag -> boot_lock).</summary>
        public string Id => Regex.Replace(
            FileName.EndsWith(".flag", StringComparison.OrdinalIgnoreCase)
                ? FileName[..^".flag".Length] : FileName,
            "[^A-Za-z0-9]", "_");

        /// <summary>
        /// The key is "Flag_" + Id + "_Name", for example Flag_no_html_overlay_Name. DisplayName is
        /// the fallback.
        /// </summary>
        public string NameText(Func<string, string>? text) =>
            LocFormat.Text(text, "Flag_" + Id + "_Name", DisplayName);

        public string DescriptionText(Func<string, string>? text) =>
            LocFormat.Text(text, "Flag_" + Id + "_Desc", Description);

        /// <summary>
        /// A category outside the five constants, including the default "Diagnostics", is returned
        /// untranslated.
        /// </summary>
        public string CategoryText(Func<string, string>? text) => Category switch
        {
            CategoryStartup => LocFormat.Text(text, "Flag_CatStartup", Category),
            CategoryOverlay => LocFormat.Text(text, "Flag_CatOverlay", Category),
            CategoryInput => LocFormat.Text(text, "Flag_CatInput", Category),
            CategoryExperiments => LocFormat.Text(text, "Flag_CatExperiments", Category),
            CategorySafety => LocFormat.Text(text, "Flag_CatSafety", Category),
            _ => Category,
        };
    }
}
