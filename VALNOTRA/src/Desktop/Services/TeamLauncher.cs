using System;
using System.Collections.Generic;
using System.Linq;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Services;

/// <summary>Launches a squad (a <see cref="Team"/> made of an account and a character on it
/// per slot) and, afterwards, applies one shared window layout to all of its windows.</summary>
/// <remarks>
/// Member rows are resolved to accounts and characters through the given
/// <see cref="AccountStore"/>. The actual process launch stays behind
/// <see cref="ITeamMemberLauncher"/>; this class never spawns anything itself.
///
/// <para>Launch sequence:</para>
/// <list type="number">
///   <item><description>For each plan item, in order:
///     <list type="bullet">
///       <item><description>The row's account didn't resolve → recorded as a failed result
///         and skipped; the rest of the squad still launches.</description></item>
///       <item><description>Otherwise hands the item to
///         <see cref="ITeamMemberLauncher.Launch"/> (an exception becomes a failed result),
///         and waits <c>interLaunchDelayMs</c> before the next item (not after the
///         last).</description></item>
///     </list></description></item>
///   <item><description>Only if a layout is given: calls the window resolver once per
///     successfully launched member (failed ones get a zero handle), then feeds all those
///     handles to <c>VALNOTRA.Desktop.ViewModels.TeamLayoutApply.ApplyToHandles</c>.</description></item>
///   <item><description>Summarizes: "Squad 'X': launched N/M (K failed)[; layout: P
///     window(s) positioned]".</description></item>
/// </list>
/// </remarks>
public static class TeamLauncher
{
    /// <summary>Builds the per-slot launch plan for <paramref name="team"/>, in member
    /// order, resolving each row's account against <paramref name="accounts"/>. Pure.</summary>
    public static IReadOnlyList<TeamLaunchItem> BuildPlan(Team team, AccountStore accounts)
    {
        ArgumentNullException.ThrowIfNull(team);
        ArgumentNullException.ThrowIfNull(accounts);

        var members = team.Members;
        var items = new List<TeamLaunchItem>(members.Count);
        for (int i = 0; i < members.Count; i++)
        {
            TeamMember m = members[i];
            // An unknown account leaves acct null, so the character lookup, StationLogin, Server,
            // password fields and LoginCharacters all fall back to empty or false.
            Account? acct = accounts.FindAccount(m.AccountName);
            // Character names match ordinal case-insensitively, and with duplicates the first
            // listed wins. A missing character only clears CharacterKnown; the launch gates on
            // AccountResolved alone.
            Character? ch = acct?.Characters.FirstOrDefault(c =>
                string.Equals(c.Name, m.CharacterName, StringComparison.OrdinalIgnoreCase));

            // Password is copied only when the account stores no PasswordBlob; with a blob present
            // it stays empty and only PasswordBlob carries the secret.
            items.Add(new TeamLaunchItem
            {
                Index = i,
                Member = m,
                AccountLabel = m.AccountName ?? "",
                CharacterName = m.CharacterName ?? "",
                AccountResolved = acct is not null,
                CharacterKnown = ch is not null,
                StationLogin = acct?.AccountName ?? "",
                Server = ch?.Server ?? "",
                LoginCharacters = LoginCharactersOf(acct?.AccountName, accounts),
                // Carry BOTH the per-account ciphertext (so the state layer can re-encrypt
                // it) and the plaintext decrypt (so the Play button can use it).
                PasswordBlob = acct?.PasswordBlob ?? "",
                Password = string.IsNullOrEmpty(acct?.PasswordBlob) ? (acct?.Password ?? "") : "",
                PasswordDecryptFailed = acct?.PasswordDecryptFailed ?? false,
            });
        }
        return items;
    }

    /// <summary>Every named character registered on the accounts sharing
    /// <paramref name="login"/> (trimmed, case-insensitive), each flagged when the same
    /// character name is registered under more than one login. Empty when the login is
    /// blank.</summary>
    private static IReadOnlyList<LoginCharacter> LoginCharactersOf(string? login, AccountStore accounts)
    {
        // Returning early keeps a blank login from matching accounts whose names are blank.
        if (string.IsNullOrWhiteSpace(login))
            return Array.Empty<LoginCharacter>();
        string want = login.Trim();
        // Counts, per trimmed character name, how many distinct logins hold it, ignoring case and
        // surrounding spaces: "Bob" under "alpha" and " ALPHA" counts 1, under "alpha" and "beta"
        // counts 2. An account without a name counts as the login "".
        Dictionary<string, int> loginsByName = accounts.Accounts
            .SelectMany(a => a.Characters.Where(c => !string.IsNullOrWhiteSpace(c.Name))
                .Select(c => (Name: c.Name.Trim(), Login: a.AccountName?.Trim() ?? "")))
            .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Login).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                          StringComparer.OrdinalIgnoreCase);
        // Several accounts can share one login after trimming; characters of all of them are
        // returned in store order, so the same name can appear more than once.
        return accounts.Accounts
            .Where(a => string.Equals(a.AccountName?.Trim(), want, StringComparison.OrdinalIgnoreCase))
            .SelectMany(a => a.Characters)
            .Where(c => !string.IsNullOrWhiteSpace(c.Name))
            .Select(c => new LoginCharacter(c.Name.Trim(), c.Server?.Trim() ?? "",
                loginsByName.GetValueOrDefault(c.Name.Trim()) > 1))
            .ToList();
    }

    /// <summary>Launches every resolved member of the plan, then (if
    /// <paramref name="layout"/> is non-null) resolves each launched member's real window
    /// and applies one shared layout to them all.</summary>
    /// <param name="team">The squad; its name is used in the summary and the layout apply.</param>
    /// <param name="plan">From <see cref="BuildPlan"/>; launched in order.</param>
    /// <param name="launcher">Provisions + spawns one member; see <see cref="ITeamMemberLauncher"/>.</param>
    /// <param name="mover">Moves/resizes a window; see <see cref="VALNOTRA.MultiBox.Windows.IWindowMover"/>.</param>
    /// <param name="resolveWindow">Maps a successful <see cref="TeamMemberLaunchResult"/>
    /// to its real window handle. Called once per successfully launched member, in order,
    /// only when a layout is to be applied.</param>
    /// <param name="screenWidth"/>
    /// <param name="screenHeight">The work-area size the layout is scaled against.</param>
    /// <param name="offsetX"/>
    /// <param name="offsetY">The work-area origin.</param>
    /// <param name="layout">Optional shared layout; null means launch only, no window moving.</param>
    /// <param name="styler">Optional per-window styling pass, passed through to the layout
    /// apply.</param>
    /// <param name="interLaunchDelayMs">Milliseconds to wait after each launched member
    /// except the last plan item; only used when <paramref name="sleep"/> is given.</param>
    /// <param name="sleep">Performs the inter-launch delay; null means no delay.</param>
    /// <param name="progress">Optional per-step status sink.</param>
    /// <param name="text">Optional translator (see <see cref="LocFormat"/>) the progress
    /// lines and summary are rendered through. Null keeps English.</param>
    public static TeamLaunchOutcome LaunchTeam(
        Team team,
        IReadOnlyList<TeamLaunchItem> plan,
        ITeamMemberLauncher launcher,
        VALNOTRA.MultiBox.Windows.IWindowMover mover,
        Func<TeamMemberLaunchResult, nint> resolveWindow,
        int screenWidth,
        int screenHeight,
        int offsetX = 0,
        int offsetY = 0,
        SavedLayout? layout = null,
        IWindowStyler? styler = null,
        int interLaunchDelayMs = 0,
        Action<int>? sleep = null,
        Action<string>? progress = null,
        Func<string, string>? text = null)
    {
        ArgumentNullException.ThrowIfNull(team);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(launcher);

        var results = new List<TeamMemberLaunchResult>(plan.Count);
        for (int i = 0; i < plan.Count; i++)
        {
            TeamLaunchItem item = plan[i];
            // Skipped rows still get a result, so results stay index-aligned with the plan; the
            // handle array built for the layout relies on that alignment.
            if (!item.AccountResolved)
            {
                // WarningText can return null; the stored message then falls back to "unresolved".
                Emit(Loc("Launch_TeamSkippedFmt", "[{0}/{1}] skipped - {2}", i + 1, plan.Count, item.WarningText(text)));
                results.Add(new TeamMemberLaunchResult
                {
                    Item = item,
                    Success = false,
                    Pid = 0,
                    Message = item.WarningText(text) ?? Loc("Launch_TeamUnresolved", "unresolved"),
                });
                // Skipping also skips the inter-launch delay, so no wait follows an unresolved
                // row.
                continue;
            }

            Emit(Loc("Launch_TeamLaunchingFmt", "[{0}/{1}] launching {2} / {3}…", i + 1, plan.Count, item.AccountLabel, item.CharacterName));
            TeamMemberLaunchResult result;
            try
            {
                result = launcher.Launch(item);
            }
            catch (Exception ex)
            {
                // The exception's message becomes the failure text shown in progress and in the
                // results.
                result = new TeamMemberLaunchResult { Item = item, Success = false, Pid = 0, Message = ex.Message };
            }

            results.Add(result);
            Emit(result.Success
                ? Loc("Launch_TeamLaunchedFmt", "[{0}/{1}] launched pid {2}", i + 1, plan.Count, result.Pid)
                : Loc("Launch_TeamFailedFmt", "[{0}/{1}] FAILED: {2}", i + 1, plan.Count, result.Message));

            // The last-item check uses the plan index, not the last launched member: with plan [A,
            // B, unresolved C], a wait still follows B. A failed launch is followed by the wait
            // too.
            if (interLaunchDelayMs > 0 && i < plan.Count - 1 && sleep is not null)
                sleep(interLaunchDelayMs);
        }

        IReadOnlyList<VALNOTRA.MultiBox.Windows.WindowPlacement> placements = Array.Empty<VALNOTRA.MultiBox.Windows.WindowPlacement>();
        if (layout is not null)
        {
            Emit(Loc("Launch_TeamApplyingLayout", "Applying window layout…"));
            // Failed launches get a zero handle.
            var handles = new nint[results.Count];
            // resolveWindow is called only for successes and only on this path, so it is never
            // invoked when layout is null.
            for (int i = 0; i < results.Count; i++)
            {
                handles[i] = results[i].Success ? resolveWindow(results[i]) : nint.Zero;
            }
            // The member count passed is the full plan size, not the number launched; zero handles
            // mark the slots that have no window.
            LayoutApplyResult apply = VALNOTRA.Desktop.ViewModels.TeamLayoutApply.ApplyToHandles(
                team.Name, results.Count, layout, handles, mover,
                workArea: (offsetX, offsetY, screenWidth, screenHeight), styler: styler,
                text: text);
            placements = apply.Placements;
        }

        // Skipped rows count as failed: a 4-row plan with one unresolved row and one thrown launch
        // reports "launched 2/4 (2 failed)".
        int launched = results.Count(r => r.Success);
        int failed = results.Count - launched;
        // Only placements reporting Moved count; without a layout the list is empty and the count
        // is 0.
        int positioned = placements.Count(p => p.Moved);
        // The failed part adds its own leading space while the layout part starts with "; ", so
        // the pieces join without further separators.
        string summary = Loc("Launch_TeamSummaryFmt", "Squad '{0}': launched {1}/{2}", team.Name, launched, results.Count)
            + (failed > 0 ? " " + Loc("Launch_TeamSummaryFailedFmt", "({0} failed)", failed) : "")
            + (layout is not null ? Loc("Launch_TeamSummaryLayoutFmt", "; layout: {0} window(s) positioned", positioned) : "");
        Emit(summary);

        return new TeamLaunchOutcome { Results = results, Placements = placements, Summary = summary };

        void Emit(string s) => progress?.Invoke(s);

        string Loc(string key, string english, params object[] args) =>
            LocFormat.Text(text, key, english, args);
    }
}
