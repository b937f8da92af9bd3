/*
 * Builds the desktop app's health checks from injected delegates and turns each source's raw
 * result into a HealthCheckResult with a status and a sentence. Checks wraps each source in a
 * deferred HealthCheck, and Run passes that list to HealthRunner along with the build strings and
 * the current time. Delegate failures are absorbed: build strings that throw become "", a throwing
 * setup source becomes a single "setup.all" check that rethrows when evaluated, and a throwing
 * log-folder source counts as no problem. HealthDetailText rewrites known English detail sentences
 * into localized text by matching them against an ordered rule table.
 */
using System.Text.RegularExpressions;
using VALNOTRA.Control.Health;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Health;

public sealed class DesktopHealth
{
    /// <summary>
    /// Setup results keep their own id, with SetupPrefix put in front, so they cannot collide with
    /// these fixed ids.
    /// </summary>
    public const string IdAddInFiles = "addin.files", IdRelay = "relay.hosting", IdSettings = "settings.readable",
                        IdLogFolder = "logs.folder", SetupPrefix = "setup.";

    private readonly Func<IReadOnlyList<SetupCheckResult>> _setup;
    private readonly Func<StalenessResult?> _stale;
    private readonly Func<bool> _relayWanted;
    private readonly Func<(bool hosting, string? error)> _relay;
    private readonly Func<string?> _settingsError;
    private readonly Func<string> _addInBuild;
    private readonly Func<string> _gameBuild;
    private readonly Func<DateTime> _now;
    private readonly Func<string, string>? _text;
    private readonly Func<LogDirChoice>? _logFolder;

    public DesktopHealth(Func<IReadOnlyList<SetupCheckResult>> setup, Func<StalenessResult?> stale,
        Func<bool> relayWanted, Func<(bool hosting, string? error)> relay, Func<string?> settingsError,
        Func<string> addInBuild, Func<string>? gameBuild = null, Func<DateTime>? now = null, Func<string, string>? text = null,
        Func<LogDirChoice>? logFolder = null)
    {
        _setup = setup;
        _stale = stale;
        _relayWanted = relayWanted;
        _relay = relay;
        _settingsError = settingsError;
        _addInBuild = addInBuild;
        // With no game build source the build is reported as "", and with no clock UTC now is
        // used.
        _gameBuild = gameBuild ?? (() => ""); _now = now ?? (() => DateTime.UtcNow);
        _text = text;
        _logFolder = logFolder;
    }

    /// <summary>
    /// Pass maps to Ok and Warning to Degraded; every other status maps to Failed. The remediation
    /// is appended only when it is non-empty and the result is not Ok. For example, Warning with
    /// Detail "x" and Remediation "y" gives "x | next: y".
    /// </summary>
    public static HealthCheckResult MapSetup(SetupCheckResult r)
    {
        var status = r.Status switch { SetupStatus.Pass => HealthStatus.Ok, SetupStatus.Warning => HealthStatus.Degraded, _ => HealthStatus.Failed };
        var sentence = r.Remediation.Length > 0 && status != HealthStatus.Ok ? r.Detail + " | next: " + r.Remediation : r.Detail;
        return new HealthCheckResult(SetupPrefix + r.Id, status, sentence, "");
    }

    public static HealthCheckResult MapStale(StalenessResult? s, string addInBuild, Func<string, string>? text = null)
    {
        // A null result means the staleness check could not run, which is reported as Degraded
        // rather than Failed.
        if (s == null)
        {
            return new HealthCheckResult(IdAddInFiles, HealthStatus.Degraded,
                LocFormat.Text(text, "Health_AddInUnchecked", "the add-in files could not be checked"), "", addInBuild);
        }
        return new HealthCheckResult(IdAddInFiles, s.IsStale ? HealthStatus.Degraded : HealthStatus.Ok, s.Reason, "", addInBuild);
    }

    public static HealthCheckResult MapRelay(bool wanted, bool hosting, string? error, Func<string, string>? text = null)
    {
        // Relay hosting that is turned off in the settings counts as Ok; only
        // wanted-but-not-hosting is Failed. Any error text is appended after ": ".
        if (!wanted) return new HealthCheckResult(IdRelay, HealthStatus.Ok, LocFormat.Text(text, "Health_RelayOff", "relay hosting is off in the settings"));
        return hosting
            ? new HealthCheckResult(IdRelay, HealthStatus.Ok, LocFormat.Text(text, "Health_RelayOn", "hosting the relay"))
            : new HealthCheckResult(IdRelay, HealthStatus.Failed,
                LocFormat.Text(text, "Health_RelayDown", "relay hosting is on in the settings but the relay is not running") + (string.IsNullOrEmpty(error) ? "" : ": " + error));
    }

    public static HealthCheckResult MapSettings(string? error, Func<string, string>? text = null)
    {
        return string.IsNullOrEmpty(error)
            ? new HealthCheckResult(IdSettings, HealthStatus.Ok, LocFormat.Text(text, "Health_SettingsOk", "settings read"))
            : new HealthCheckResult(IdSettings, HealthStatus.Failed,
                LocFormat.Text(text, "Health_SettingsBad", "settings could not be read") + ": " + error);
    }

    public static HealthCheckResult? MapLogFolder(LogDirChoice c, Func<string, string>? text = null)
    {
        // This also returns null for a null choice, which is what SafeChoice yields when the
        // source throws.
        if (c is not { IsFallback: true }) return null;
        // Any fallback reason other than InstallFolder is described as the temporary folder.
        var sentence = c.Reason == LogDirReason.InstallFolder
            ? LocFormat.Text(text, "Health_LogFolderInstall", "the app log is in the install folder ({0}) and will be lost at the next update: {1}", c.Dir, c.Detail)
            : LocFormat.Text(text, "Health_LogFolderTemp", "the app log is in a temporary folder ({0}) because the data folder cannot be written: {1}", c.Dir, c.Detail);
        return new HealthCheckResult(IdLogFolder, HealthStatus.Degraded, sentence, "");
    }

    public IReadOnlyList<HealthCheck> Checks()
    {
        // The add-in build is read once here and shared by the add-in files check.
        var addIn = SafeStr(_addInBuild);
        var list = new List<HealthCheck>();
        IReadOnlyList<SetupCheckResult> setup;
        // Setup results are fetched now, not deferred, because the number of setup checks depends
        // on them. On failure a single "setup.all" check is added that rethrows the captured
        // exception when it is evaluated.
        try { setup = _setup(); }
        catch (Exception e) { setup = Array.Empty<SetupCheckResult>(); list.Add(new HealthCheck("setup.all", true, () => throw e)); }
        foreach (var r in setup)
        {
            var copy = r;
            list.Add(new HealthCheck(SetupPrefix + copy.Id, true, () => MapSetup(copy)));
        }
        list.Add(new HealthCheck(IdAddInFiles, true, () => MapStale(_stale(), addIn, _text)));
        list.Add(new HealthCheck(IdRelay, true, () => { var (h, err) = _relay(); return MapRelay(_relayWanted(), h, err, _text); }));
        list.Add(new HealthCheck(IdSettings, true, () => MapSettings(_settingsError(), _text)));
        // The log folder source is called once here to decide whether the check is listed, and
        // again when the check runs. The check appears only when the folder is a fallback at
        // listing time.
        if (_logFolder != null && MapLogFolder(SafeChoice(_logFolder), _text) is not null)
            list.Add(new HealthCheck(IdLogFolder, true, () => MapLogFolder(SafeChoice(_logFolder), _text)));
        return list;
    }

    /// <summary>
    /// A throwing source yields null, and MapLogFolder treats null as nothing to report.
    /// </summary>
    private static LogDirChoice SafeChoice(Func<LogDirChoice> f)
    {
        try { return f(); } catch { return null!; }
    }

    public HealthReport Run(string trigger = "on-demand") =>
        HealthRunner.Run("desktop", 0, trigger, HealthRunKind.Full, Checks(), SafeStr(_gameBuild), SafeStr(_addInBuild), _now());

    /// <summary>
    /// Both a null result and an exception become "".
    /// </summary>
    private static string SafeStr(Func<string> f)
    {
        try { return f() ?? ""; } catch { return ""; }
    }

    public static IReadOnlyList<HealthReport> ReadClientReports(string? userLogDir)
    {
        // A null or empty folder gives an empty list. Otherwise every report that
        // HealthFiles.ReadAll finds is returned, keeping only its Report part.
        return string.IsNullOrEmpty(userLogDir)
            ? new List<HealthReport>()
            : HealthFiles.ReadAll(userLogDir).Select(t => t.Report).ToList();
    }
}

public static class HealthDetailText
{
    private static Regex R(string p) => new(p, RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The input is trimmed and then tested against Rules in order, and the first match wins. When
    /// nothing matches, the original untrimmed sentence is returned, or "" for null. For example,
    /// "3 match, 0 drift, 1 not found, 0 ambiguous of 4 (x)" is localized and gets " (x)" appended
    /// untranslated.
    /// </summary>
    public static string Localize(string sentence, Func<string, string> text)
    {
        var s = (sentence ?? "").Trim();
        foreach (var (rx, make) in Rules)
        {
            var m = rx.Match(s);
            if (m.Success) return make(m, text);
        }
        return sentence ?? "";
    }

    /// <summary>
    /// Any state other than "lost" or "removed" is shown as healthy; the rule patterns only capture
    /// these three words.
    /// </summary>
    private static string Device(string state, Func<string, string> t) => state switch
    {
        "lost" => LocFormat.Text(t, "Health_DDeviceLost", "lost"),
        "removed" => LocFormat.Text(t, "Health_DDeviceRemoved", "removed"),
        _ => LocFormat.Text(t, "Health_DDeviceHealthy", "healthy"),
    };

    /// <summary>
    /// Captured groups are inserted verbatim; only the fixed wording around them is localized.
    /// </summary>
    private static readonly (Regex rx, Func<Match, Func<string, string>, string> make)[] Rules =
    {
        (R(@"^offset build check OK: live client build (.+?) == validatedAgainstBuild (.+)$"),
            (m, t) => LocFormat.Text(t, "Health_DBuildOk", "offsets match build {0}", m.Groups[1].Value)),
        (R(@"^the offset build check did not run$"), (m, t) => LocFormat.Text(t, "Health_DBuildNoRun", "the offset build check did not run")),
        (R(@"^(\d+) match, (\d+) drift, (\d+) not found, (\d+) ambiguous of (\d+)(.*)$"),
            (m, t) => LocFormat.Text(t, "Health_DCountsFmt", "{0} match, {1} drift, {2} not found, {3} ambiguous of {4}",
                m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value, m.Groups[5].Value) + m.Groups[6].Value),
        (R(@"^no sweep needed$"), (m, t) => LocFormat.Text(t, "Health_DNoSweep", "no sweep needed")),
        (R(@"^eq2-offsets\.json and accessor-signatures\.json present \((.+)\)$"),
            (m, t) => LocFormat.Text(t, "Health_DConfigPresentFmt", "eq2-offsets.json and accessor-signatures.json present ({0})", m.Groups[1].Value)),
        (R(@"^missing: (.+)$"), (m, t) => LocFormat.Text(t, "Health_DMissingFmt", "missing: {0}", m.Groups[1].Value)),
        (R(@"^listening on (.+)$"), (m, t) => LocFormat.Text(t, "Health_DPipeOnFmt", "listening on {0}", m.Groups[1].Value)),
        (R(@"^the control server is not running$"), (m, t) => LocFormat.Text(t, "Health_DPipeOff", "the control server is not running")),
        (R(@"^no DirectX hook installed; device (healthy|lost|removed)$"),
            (m, t) => LocFormat.Text(t, "Health_DDxNoneFmt", "no DirectX hook installed; device {0}", Device(m.Groups[1].Value, t))),
        (R(@"^hooks: (.+); device (healthy|lost|removed)$"),
            (m, t) => LocFormat.Text(t, "Health_DDxHooksFmt", "hooks: {0}; device {1}", m.Groups[1].Value, Device(m.Groups[2].Value, t))),
    };
}
