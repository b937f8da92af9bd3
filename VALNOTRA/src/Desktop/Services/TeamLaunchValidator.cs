using VALNOTRA.Control.Install;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;

namespace VALNOTRA.Desktop.Services;

/// <summary>The launch checks every surface shares: the squad and its resolved plan, the layout it
/// names, and the launch files (game exe, payload bundle). Pure apart from the file probe.</summary>
public static class TeamLaunchValidator
{
    private static TeamLaunchIssue Issue(TeamLaunchIssueSeverity s, TeamLaunchIssueCode c, string english, params string[] args)
        => new(s, c, args, LocFormat.Format(english, args));

    /// <summary>Blockers first in plan order, then warnings: an empty squad, members whose account is
    /// not saved, missing login or password, one login used twice; unknown characters, missing
    /// servers, a single member and mixed servers only warn.</summary>
    public static List<TeamLaunchIssue> Check(Team team, IReadOnlyList<TeamLaunchItem> plan)
    {
        const TeamLaunchIssueSeverity B = TeamLaunchIssueSeverity.Blocker, W = TeamLaunchIssueSeverity.Warning;
        var issues = new List<TeamLaunchIssue>();
        if (plan.Count == 0)
        {
            issues.Add(Issue(B, TeamLaunchIssueCode.NoMembers, "squad '{0}' has no members", team.Name));
            return issues;
        }
        foreach (var it in plan)
        {
            if (!it.AccountResolved)
            {
                issues.Add(Issue(B, TeamLaunchIssueCode.AccountNotFound, "character '{0}' not found", it.AccountLabel));
                continue;
            }
            if (string.IsNullOrWhiteSpace(it.StationLogin))
                issues.Add(Issue(B, TeamLaunchIssueCode.NoStationLogin, "'{0}' has no account name to log in with", it.AccountLabel));
            if (it.PasswordDecryptFailed)
                issues.Add(Issue(B, TeamLaunchIssueCode.PasswordUndecryptable, "the saved password of '{0}' cannot be read by this Windows user; enter it again", it.AccountLabel));
            else if (!it.HasPassword)
                issues.Add(Issue(B, TeamLaunchIssueCode.NoPassword, "'{0}' has no saved password", it.AccountLabel));
        }
        foreach (var dup in plan.Where(i => i.AccountResolved && !string.IsNullOrWhiteSpace(i.StationLogin))
                     .GroupBy(i => i.StationLogin.Trim(), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            issues.Add(Issue(B, TeamLaunchIssueCode.DuplicateStationLogin, "account name '{0}' is used by {1} members; one client per account name at a time",
                dup.Key, dup.Count().ToString(System.Globalization.CultureInfo.InvariantCulture)));

        foreach (var it in plan.Where(i => i.AccountResolved))
        {
            if (!it.CharacterKnown)
                issues.Add(Issue(W, TeamLaunchIssueCode.CharacterNotFound, "name '{0}' not found under character '{1}'", it.CharacterName, it.AccountLabel));
            else if (string.IsNullOrWhiteSpace(it.Server))
                issues.Add(Issue(W, TeamLaunchIssueCode.NoServer, "'{0}' has no server", it.CharacterName));
        }
        if (plan.Count == 1)
            issues.Add(Issue(W, TeamLaunchIssueCode.SingleMember, "squad '{0}' has a single member", team.Name));
        var servers = plan.Select(i => i.Server.Trim()).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (servers.Count > 1)
            issues.Add(Issue(W, TeamLaunchIssueCode.MixedServers, "members are on different servers ({0})", string.Join(", ", servers)));
        return issues;
    }

    /// <summary>A warning when the squad names a layout that does not exist; null otherwise.</summary>
    public static TeamLaunchIssue? LayoutIssue(Team team, SavedLayout? layout)
        => !string.IsNullOrWhiteSpace(team.LayoutName) && layout is null
            ? Issue(TeamLaunchIssueSeverity.Warning, TeamLaunchIssueCode.LayoutNotFound, "layout '{0}' not found; windows are left where the game opens them", team.LayoutName!)
            : null;

    /// <summary>Null when the game executable exists, else the operator-facing blocker.</summary>
    public static string? GameExePreflight(string exePath, Func<string, bool>? fileExists, Func<string, string>? text)
        => !string.IsNullOrWhiteSpace(exePath) && LaunchPreflight.CheckGameExe(exePath, fileExists) == LaunchPreflightFailure.None
            ? null
            : LocFormat.Text(text, "Preflight_GameExeMissingFmt", "Game executable not found: {0}", exePath ?? "");

    /// <summary>Null when the payload DLL and its bundle (VALNOTRA.Payload.dll beside it) exist.</summary>
    public static string? PayloadPreflight(string dllPath, Func<string, bool>? fileExists, Func<string, string>? text)
    {
        if (string.IsNullOrWhiteSpace(dllPath))
            return LocFormat.Text(text, "Preflight_PayloadMissingFmt", "Payload DLL not found: {0}", "");
        return LaunchPreflight.CheckPayload(dllPath, out var dir, fileExists) switch
        {
            LaunchPreflightFailure.None => null,
            LaunchPreflightFailure.PayloadBundleIncomplete => LocFormat.Text(text, "Preflight_PayloadIncompleteFmt", "Payload bundle incomplete: VALNOTRA.Payload.dll is missing in {0}", dir),
            _ => LocFormat.Text(text, "Preflight_PayloadMissingFmt", "Payload DLL not found: {0}", dllPath),
        };
    }

    /// <summary>The first file blocker: game executable, then payload.</summary>
    public static string? Preflight(string exePath, string dllPath, Func<string, bool>? fileExists, Func<string, string>? text)
        => GameExePreflight(exePath, fileExists, text) ?? PayloadPreflight(dllPath, fileExists, text);

    /// <summary>The launch-file checks as structured blockers.</summary>
    public static List<TeamLaunchIssue> LaunchFileIssues(string exePath, string dllPath, Func<string, bool>? fileExists, Func<string, string>? text)
    {
        var issues = new List<TeamLaunchIssue>();
        if (GameExePreflight(exePath, fileExists, text) is { } g)
            issues.Add(new(TeamLaunchIssueSeverity.Blocker, TeamLaunchIssueCode.GameExeNotFound, new[] { exePath ?? "" }, g));
        if (PayloadPreflight(dllPath, fileExists, text) is { } p)
            issues.Add(new(TeamLaunchIssueSeverity.Blocker, TeamLaunchIssueCode.PayloadNotFound, new[] { dllPath ?? "" }, p));
        return issues;
    }
}
