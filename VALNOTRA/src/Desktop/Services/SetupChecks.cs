using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;

namespace VALNOTRA.Desktop.Services;

// The first "why did my session not launch?" answer. Eight checks over the state a launch
// actually depends on: the .NET 10 runtime (RuntimeGate), the game executable, the native
// payload bundle, the offsets file, the optional HTML-overlay runtime, the account store,
// the team / character roster and the safety flags. Every check returns a plain-English
// status + remediation, not an exception - a check that itself faults is reported as Blocked.

/// <summary>Setup-check id values plus the checks themselves.</summary>
public sealed class SetupChecks
{
    // ---- check ids ----
    public const string Runtime      = "runtime";
    /// <summary>
    /// Each id is both the result's id and a case in Evaluate's switch. A new id needs a case there
    /// and a place in All, or Evaluate throws for it.
    /// </summary>
    public const string GameExe      = "game";
    public const string Payload      = "payload";
    public const string Offsets      = "offsets";
    public const string Accounts     = "accounts";
    public const string Team         = "team";
    public const string SafetyFlags  = "safety";
    public const string Ultralight   = "ultralight";

    /// <summary>Every check id, in the checklist's reading order.</summary>
    /// <remarks>
    /// <para>Runtime first; Ultralight is OPTIONAL (the overlay runs on its built-in renderer
    /// when it is not bundled).</para>
    /// </remarks>
    public static IReadOnlyList<string> All { get; } =
        [Runtime, GameExe, Payload, Offsets, Ultralight, Accounts, Team, SafetyFlags];

    /// <summary>Shell routes the remediation of a check points at.</summary>
    public const string RouteAccounts = "Accounts";
    /// <summary>
    /// These are bare page names, not "//" routes. Squad fixes point at the Launch tab, not the
    /// Squads tab.
    /// </summary>
    public const string RouteTeams    = "Launch";
    public const string RouteSettings = "Settings";

    // ---- constants ----

    public static readonly string OffsetsRelative = Path.Combine("Config", "eq2-offsets.json");

    /// <summary>
    /// This path is relative to PayloadDir. If neither this file nor its .enc sibling is present,
    /// the offsets check drops from Pass to Warning.
    /// </summary>
    public static readonly string AccessorSignaturesRelative = Path.Combine("Config", "accessor-signatures.json");

    /// <summary>Suffix of a file shipped protected in the payload bundle.</summary>
    public const string EncryptedSuffix            = ".enc";

    private readonly GlobalConfig _config;
    private readonly AccountStore _accounts;
    private readonly TeamStore _teams;
    private readonly PayloadFlagsService _flags;
    private readonly PayloadStagingService _staging;
    private readonly DotNetRuntimeProbe _runtime;
    /// <summary>
    /// These are seams over the file system, localisation and hashing, so the checks can run
    /// without real files. The constructor defaults the file and hash seams to disk.
    /// </summary>
    private readonly Func<string, bool> _fileExists;
    private readonly Func<string, string?> _readText;
    private readonly Func<string, string> _text;
    private readonly Func<string, string> _sha256;

    /// <summary>
    /// Looks up the localised text for key, falls back to the English text, and formats it with
    /// args.
    /// </summary>
    private string T(string key, string english, params object[] args)
        => LocFormat.Text(_text, key, english, args);

    private SetupCheckResult Res(string id, string title, SetupStatus status, string detail,
        string remediation = "", string? route = null)
        => new(id, title, status, detail, remediation, route, _text);

    public SetupChecks(GlobalConfig config, AccountStore accounts, TeamStore teams,
        PayloadFlagsService flags, PayloadStagingService staging, DotNetRuntimeProbe runtime,
        Func<string, bool>? fileExists = null, Func<string, string?>? readText = null,
        Func<string, string>? text = null, Func<string, string>? sha256 = null)
    {
        _text = text;
        _sha256 = sha256 ?? UltralightPins.Sha256File;
        _config = config;
        _accounts = accounts;
        _teams = teams;
        _flags = flags;
        _staging = staging;
        _runtime = runtime;
        _fileExists = fileExists ?? File.Exists;
        // The default reader returns null for a missing file instead of throwing, and the checks
        // read null as "absent". Other read errors still throw to the caller.
        _readText = readText ?? (static p => File.Exists(p) ? File.ReadAllText(p) : null);
    }

    /// <summary>The directory holding the native payload DLL.</summary>
    public string PayloadDir => Path.GetDirectoryName(_config.NativeDllPath) ?? "";

    /// <summary>Run every check.</summary>
    /// <remarks>
    /// Order matches <see cref="All"/>: runtime first, optional Ultralight in the middle.
    /// </remarks>
    public IReadOnlyList<SetupCheckResult> EvaluateAll()
        => All.Select(Evaluate).ToList();

    /// <summary>
    /// For a known id this returns a result rather than throwing. A check that faults becomes
    /// Blocked, with the id standing in as its title.
    /// </summary>
    public SetupCheckResult Evaluate(string id)
    {
        try
        {
            return id switch
            {
                Runtime     => CheckRuntime(),
                GameExe     => CheckGame(),
                Payload     => CheckPayload(),
                Offsets     => CheckOffsets(),
                Ultralight  => CheckUltralight(),
                Accounts    => CheckAccounts(),
                Team        => CheckTeam(),
                SafetyFlags => CheckSafety(),
                _           => throw new ArgumentOutOfRangeException(nameof(id), id, "unknown setup check"),
            };
        }
        catch (ArgumentOutOfRangeException)
        {
            // An unknown id is the caller's mistake, not a failed check, so it is rethrown instead
            // of becoming a Blocked row.
            throw;
        }
        catch (Exception ex)
        {
            // A check that itself faults must not take the checklist down - it fails, on its own terms.
            return Res(id, id, SetupStatus.Blocked,
                T("Setup_CheckFailedFmt", "The check itself failed: {0}", ex.Message));
        }
    }

    // ---------------------------------------------------------------- checks

    private SetupCheckResult CheckRuntime()
    {
        var title = T("Setup_TitleRuntime", ".NET 10 x64 runtime");
        var gate = RuntimeGate.EvaluateDir(_runtime, PayloadDir, _readText, _text);
        // A faulted probe gets the generic remediation. A failing one prefers the gate's own
        // remediation and falls back to the generic text.
        if (gate.CheckFaulted)
            return Res(Runtime, title, SetupStatus.Blocked, gate.Summary,
                RuntimeGate.RemediationText(_text));
        if (!gate.Ok)
            return Res(Runtime, title, SetupStatus.Blocked, gate.Summary,
                gate.Remediation ?? RuntimeGate.RemediationText(_text));
        return Res(Runtime, title, SetupStatus.Pass, gate.Summary);
    }

    private SetupCheckResult CheckGame()
    {
        var title = T("Setup_TitleGame", "EverQuest II client");
        var gameExe = _config.GameExePath ?? "";
        var fix = T("Setup_FixGame", "Use 'Edit launch settings...' and point 'Game / loader executable' at EverQuest2.exe in your EverQuest II install folder.");

        // A whitespace-only path counts as unset.
        if (string.IsNullOrWhiteSpace(gameExe))
            return Res(GameExe, title, SetupStatus.Blocked, T("Setup_GameNone", "No game executable is configured."), fix);

        // This returns null when the path is usable, otherwise the message to show.
        var badDir = TeamLaunchValidator.GameExePreflight(gameExe, _fileExists, _text);
        if (badDir != null)
            return Res(GameExe, title, SetupStatus.Blocked, badDir, fix);

        // The file exists, so a different name only warns: it may be a renamed client, but it may
        // be a patcher.
        if (!string.Equals(Path.GetFileName(gameExe), "EverQuest2.exe", StringComparison.OrdinalIgnoreCase))
            return Res(GameExe, title, SetupStatus.Warning,
                T("Setup_GameNotEq2Fmt", "{0} exists but is not EverQuest2.exe. The launcher waits for this process's login window and injects into it, so it must be the game client itself (not a patcher).", gameExe),
                fix);
        return Res(GameExe, title, SetupStatus.Pass, gameExe);
    }

    private SetupCheckResult CheckPayload()
    {
        var title = T("Setup_TitlePayload", "GarteTro payload");
        var dll = _config.NativeDllPath ?? "";
        var fix = T("Setup_FixPayload", "The payload ships in the 'Payload' folder beside GarteTro. Reinstall (or repair) GarteTro, or use 'Edit launch settings...' to point 'Native payload DLL' at an existing bundle's YS.Native.dll.");

        // A missing DLL blocks before the bundle manifest is read, because nothing beside it can
        // help.
        if (string.IsNullOrWhiteSpace(dll) || !_fileExists(dll))
            return Res(Payload, title, SetupStatus.Blocked, T("Setup_PayloadDllMissingFmt", "Native payload DLL not found: {0}", dll), fix);

        var dllDetail = TeamLaunchValidator.PayloadPreflight(dll, _fileExists, _text);
        if (dllDetail != null)
            return Res(Payload, title, SetupStatus.Blocked, dllDetail, fix);

        var bundle = _staging.ReadBundleInfo(PayloadDir);
        // The DLL exists, so a bundle without a manifest is still usable and only warns.
        if (!bundle.Found)
            return Res(Payload, title, SetupStatus.Warning,
                T("Setup_PayloadNoManifestFmt", "Bundle at '{0}' has no {1} manifest, so its build cannot be identified.", PayloadDir, "BUNDLE.txt"),
                T("Setup_PayloadUsable", "Usable as-is. If launches fail, reinstall GarteTro to get a complete, identified bundle (developers: Settings > Re-stage payload)."),
                route: SetupChecks.RouteSettings);
        if (!bundle.Native)
            return Res(Payload, title, SetupStatus.Warning,
                T("Setup_PayloadNoNativeFmt", "The bundle manifest says it was staged WITHOUT the native host (config {0}, {1} files).", bundle.Config, bundle.FileCount),
                fix,
                route: SetupChecks.RouteSettings);

        // StagedUtc is stored in UTC and shown in local time.
        return Res(Payload, title, SetupStatus.Pass,
            T("Setup_PayloadOkFmt", "{0} - {1} bundle, {2} files, staged {3:yyyy-MM-dd HH:mm:ss}.",
                PayloadDir, bundle.Config, bundle.FileCount, bundle.StagedUtc.ToLocalTime()));
    }

    // A missing offsets file blocks; a present one without accessor signatures only warns.
    private SetupCheckResult CheckOffsets()
    {
        var title = T("Setup_TitleOffsets", "Game memory offsets");
        // For example, PayloadDir "C:\M\Payload" gives "C:\M\Payload\Config\eq2-offsets.json".
        var path = Path.Combine(PayloadDir, OffsetsRelative);
        var fix = T("Setup_FixOffsets", "The offsets ship inside the payload bundle (Config\\eq2-offsets.json). Reinstall (or repair) GarteTro (developers: Settings > Re-stage payload - a DLL-only copy drops this file and breaks login).");

        string? text;
        try
        {
            // Read errors become Blocked here. A null result only means the plain file is absent
            // and is handled below.
            text = _readText(path);
        }
        catch (Exception ex)
        {
            return Res(Offsets, title, SetupStatus.Blocked, T("Setup_OffsetsCannotReadFmt", "Cannot read {0}: {1}", path, ex.Message), fix, route: SetupChecks.RouteSettings);
        }

        // This is worked out before branching because both the protected and the plain path grade
        // on it.
        var sigFile = Path.Combine(PayloadDir, AccessorSignaturesRelative);
        // The file on disk, or its protected (.enc) sibling - both count.
        var sigPresent = _readText(sigFile) != null || _fileExists(sigFile + EncryptedSuffix);

        // The plain file is absent. The .enc sibling decides between Blocked and a protected copy.
        if (text == null)
        {
            // A protected (.enc) copy counts as present: the native payload reads it at load.
            if (!_fileExists(path + EncryptedSuffix))
                return Res(Offsets, title, SetupStatus.Blocked,
                    T("Setup_OffsetsMissingFmt", "Missing: {0}", path), fix, route: SetupChecks.RouteSettings);
            var enc = T("Setup_OffsetsProtectedFmt", "{0} (shipped protected; the payload reads it when it loads).", path + EncryptedSuffix);
            if (!sigPresent)
                return Res(Offsets, title, SetupStatus.Warning,
                    enc + " " + T("Setup_OffsetsNoSigs", "accessor-signatures.json is missing, so offsets cannot self-heal after a game patch."), fix, route: SetupChecks.RouteSettings);
            return Res(Offsets, title, SetupStatus.Pass,
                enc + " " + T("Setup_OffsetsSelfHeal", "After a game patch the payload re-derives drifted offsets from the client at inject (self-heal)."));
        }

        string build;
        string version;
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // Valid JSON is not enough. The root must be an object holding an object named
            // "patterns", otherwise the check blocks.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("patterns", out var pats) || pats.ValueKind != JsonValueKind.Object)
                return Res(Offsets, title, SetupStatus.Blocked, T("Setup_OffsetsNoPatternsFmt", "{0} has no \"patterns\" section - not an offsets file.", path), fix, route: SetupChecks.RouteSettings);
            // A missing or non-string build reads "unknown". A missing version stays empty and is
            // left out of the detail.
            build = root.TryGetProperty("validatedAgainstBuild", out var b) && b.ValueKind == JsonValueKind.String ? b.GetString()! : T("Setup_OffsetsUnknownBuild", "unknown");
            version = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        }
        catch (JsonException ex)
        {
            return Res(Offsets, title, SetupStatus.Blocked, T("Setup_OffsetsBadJsonFmt", "{0} is not valid JSON: {1}", path, ex.Message), fix, route: SetupChecks.RouteSettings);
        }

        // Long versions are cut to 40 characters plus "...". With build "B" and version "", the
        // detail reads "<path> (validated against game build B).".
        var vshort = version.Length > 40 ? version[..40] + "..." : version;
        var detail = T("Setup_OffsetsDetailFmt", "{0} (validated against game build {1}{2}).", path, build,
            vshort.Length > 0 ? ", " + vshort : "");
        // Missing accessor signatures only warn: launches still work, but the offsets cannot
        // self-heal.
        if (!sigPresent)
            return Res(Offsets, title, SetupStatus.Warning,
                detail + " " + T("Setup_OffsetsNoSigs", "accessor-signatures.json is missing, so offsets cannot self-heal after a game patch."), fix, route: SetupChecks.RouteSettings);
        return Res(Offsets, title, SetupStatus.Pass,
            detail + " " + T("Setup_OffsetsSelfHeal", "After a game patch the payload re-derives drifted offsets from the client at inject (self-heal)."));
    }

    // Warning-grade: absence is a Pass (the overlay uses its built-in D3D renderer); a bundled
    // runtime that does not match its pins warns.
    private SetupCheckResult CheckUltralight()
    {
        var title = T("Setup_TitleUltralight", "HTML overlay runtime (Ultralight)");
        // The runtime is looked for under PayloadDir\Ultralight, with its pins file beside it.
        var dir = Path.Combine(PayloadDir, "Ultralight");
        var pinsFile = Path.Combine(dir, "ultralight-pins.json");
        var fix = T("Setup_FixUltralight", "Reinstall (or repair) GarteTro to restore the pinned Ultralight runtime (developers: run build\\restore-ultralight.ps1, then Settings > Re-stage payload).");

        // Ultralight.dll alone decides whether the runtime is bundled. When it is absent the check
        // passes, since the overlay falls back to D3D.
        if (!_fileExists(Path.Combine(dir, "Ultralight.dll")))
            return Res(Ultralight, title, SetupStatus.Pass,
                T("Setup_UltralightNone", "Not bundled - the overlay uses the built-in D3D renderer."));

        var pins = UltralightPins.Parse(_readText(pinsFile));
        // A bundled runtime without readable pins cannot be verified, so it warns rather than
        // passes.
        if (pins == null)
            return Res(Ultralight, title, SetupStatus.Warning,
                T("Setup_UltralightNoPinsFmt", "{0} has no valid {1}, so the runtime cannot be verified.", dir, "ultralight-pins.json"), fix, route: SetupChecks.RouteSettings);

        // Every entry is a missing or differing file. Any entry at all makes the check warn.
        var problems = pins.Verify(dir, _fileExists, _sha256);
        if (problems.Count > 0)
            return Res(Ultralight, title, SetupStatus.Warning,
                T("Setup_UltralightMismatchFmt", "Not the pinned Ultralight {0} build (missing or different: {1}). The HTML overlay may fail and fall back to the D3D renderer.",
                    pins.Version,
                    string.Join(T("Setup_Comma", ", "), problems)),
                fix, route: SetupChecks.RouteSettings);

        return Res(Ultralight, title, SetupStatus.Pass,
            T("Setup_UltralightOkFmt", "Ultralight {0} ({1}/{2}) verified: {3} files match the pins.", pins.Version, pins.Platform, pins.Edition, pins.Files.Count));
    }

    // ---- accounts & squads ------------------------------------------

    private SetupCheckResult CheckAccounts()
    {
        var title = T("Setup_TitleAccounts", "Game characters");
        var fix = T("Setup_FixAccounts", "Open Characters and add each EverQuest II character (account name + password) with the in-game name you will play.");

        var accounts = _accounts.Accounts;
        // An empty store blocks with its own message, before completeness is tested.
        if (accounts.Count == 0)
            return Res(Accounts, title, SetupStatus.Blocked, T("Setup_NoAccounts", "No characters yet."), fix, route: SetupChecks.RouteAccounts);

        // "has credentials" means account name + password + at least one named character -
        // the smallest complete thing a squad member can launch.
        var usable = accounts
            .Where(a => a.AccountName.Length > 0 && a.Password.Length > 0 && a.Characters.Count > 0)
            .ToList();

        if (usable.Count == 0)
            return Res(Accounts, title, SetupStatus.Blocked,
                T("Setup_AccountsNoneUsableFmt", "{0} character(s), but none has an account name, a stored password AND at least one name.", accounts.Count), fix, route: SetupChecks.RouteAccounts);

        // Only usable accounts count. For example, 3 accounts of which 2 are complete, holding 2
        // and 1 characters, give "2 of 3 ... (3 names)".
        var names = usable.Sum(a => a.Characters.Count);
        // Some complete accounts are enough to launch, so the incomplete rest only warn.
        if (usable.Count < accounts.Count)
            return Res(Accounts, title, SetupStatus.Warning,
                T("Setup_AccountsSomeFmt", "{0} of {1} character(s) are complete ({2} names); the rest are missing an account name, password or name.", usable.Count, accounts.Count, names), fix, route: SetupChecks.RouteAccounts);
        return Res(Accounts, title, SetupStatus.Pass, T("Setup_AccountsOkFmt", "{0} character(s), {1} name(s).", usable.Count, names));
    }

    private SetupCheckResult CheckTeam()
    {
        var title = T("Setup_TitleTeam", "Launchable squad");
        var fix = T("Setup_FixTeam", "Open Squads, create a squad and add a member per client (character + name). One client per account name at a time.");

        var teams = _teams.Teams;
        if (teams.Count == 0)
            return Res(Team, title, SetupStatus.Blocked, T("Setup_NoTeams", "No squads yet."), fix, route: SetupChecks.RouteTeams);

        var sep = T("Common_ListSeparator", "; ");
        var problemSquads = new List<string>();
        // Squads are tried in store order. The first squad with no blocker decides Pass or
        // Warning, and later squads are not examined.
        foreach (var team in teams)
        {
            var plan = TeamLauncher.BuildPlan(team, _accounts);
            var issues = TeamLaunchValidator.Check(team, plan);
            // Only the first blocker of each squad is reported, to keep the final list short.
            var fatal = issues.FirstOrDefault(i => i.IsBlocker);
            if (fatal != null)
            {
                problemSquads.Add(T("Common_NameDetailFmt", "{0}: {1}", team.Name, fatal.Text(_text)));
                continue;
            }
            return issues.Count == 0
                ? Res(Team, title, SetupStatus.Pass, T("Setup_TeamPassFmt", "'{0}' ({1} member(s)) passes the launch validation.", team.Name, plan.Count))
                : Res(Team, title, SetupStatus.Warning,
                    T("Setup_TeamWarnFmt", "'{0}' ({1} member(s)) is launchable with warnings: {2}.", team.Name, plan.Count,
                        string.Join(sep, issues.Select(i => i.Text(_text)))),
                    fix, route: SetupChecks.RouteTeams);
        }
        // Reached only when every squad has a blocker. The detail then lists "name: reason" for
        // each squad.
        return Res(Team, title, SetupStatus.Blocked,
            T("Setup_TeamNoneFmt", "No squad passes the launch validation: {0}.", string.Join(sep, problemSquads)),
            fix, route: SetupChecks.RouteTeams);
    }

    // ---------- safety flags --------------

    private SetupCheckResult CheckSafety()
    {
        var title = T("Setup_TitleSafety", "Safety flags");
        var dir = PayloadDir;
        var sep = T("Setup_Comma", ", ");
        // Only flags in Known are seen. A flag file the service does not list is ignored.
        var set = PayloadFlagsService.Known.Where(f => _flags.IsSet(dir, f.FileName)).ToList();
        // File names are compared case-insensitively. Blocked outranks Risky, which outranks other
        // set flags.
        var breaking = set.Where(f => SetupChecks.SquadBreakingFlags.Contains(f.FileName, StringComparer.OrdinalIgnoreCase)).ToList();
        if (breaking.Count > 0)
            return Res(SafetyFlags, title, SetupStatus.Blocked,
                T("Setup_SafetyBlockedFmt", "Set and incompatible with a working fleet: {0}.", string.Join(sep, breaking.Select(f => T("Setup_FlagItemFmt", "{0} ({1})", f.NameText(_text), f.FileName)))),
                T("Setup_FixSafety", "Turn these off (below, or Settings > Payload flags > 'Reset to defaults'): they stop the control server or disable auto-login."), route: SetupChecks.RouteSettings);

        var risky = set.Where(f => f.Hazard == FlagHazard.Risky).ToList();
        if (risky.Count > 0)
            return Res(SafetyFlags, title, SetupStatus.Warning,
                T("Setup_SafetyRiskyFmt", "Non-default safety/automation flags are set: {0}.", string.Join(sep, risky.Select(f => f.NameText(_text)))),
                T("Setup_FixRisky", "Leave these off unless you know why you need them. The defaults are the safe production setup."), route: SetupChecks.RouteSettings);

        // Set flags that are neither squad-breaking nor risky count as diagnostic and still pass.
        if (set.Count > 0)
            return Res(SafetyFlags, title, SetupStatus.Pass,
                T("Setup_SafetyDiagFmt", "Only diagnostic flags are set: {0}.", string.Join(sep, set.Select(f => f.NameText(_text)))));

        return Res(SafetyFlags, title, SetupStatus.Pass, T("Setup_SafetyNone", "No flags set - production safety defaults (no auto-run scripts, world-action gate on, title marker on)."));
    }

    /// <summary>
    /// The file names (payload folder) of the flags that stop a squad working: every known flag
    /// whose Hazard is DisconnectsSession, plus <c>defer-hook.flag</c>. CheckSafety reports
    /// Blocked while any of them is set.
    /// </summary>
    public static IReadOnlyList<string> SquadBreakingFlags { get; } =
        PayloadFlagsService.Known.Where(f => f.Hazard == FlagHazard.DisconnectsSession)
            .Select(f => f.FileName)
            .Append("defer-hook.flag")
            .ToList();
}
