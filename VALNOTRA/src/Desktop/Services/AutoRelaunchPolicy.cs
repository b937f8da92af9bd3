using VALNOTRA.Desktop.Models;

namespace VALNOTRA.Desktop.Services;

/// <summary>What the auto-relaunch asks for, and what it did, for the alert toast to say.</summary>
public sealed record RelaunchRequest(string Account, string Character, string? Server);
public sealed record RelaunchResult(bool Ok, string Message);

/// <summary>
/// Decides whether a LOST client may be re-spawned automatically: it was on, it was a player client,
/// the character is found UNDER A SAVED ACCOUNT, it is not already running, and we have not
/// tried this character too many times recently.
///
/// Automatic relaunch DOES NOT ASK the player, and the account is the thing it must get right, so it
/// fails CLOSED: a character that is not under any saved account is never relaunched.
/// </summary>
public sealed class AutoRelaunchPolicy
{
    /// <summary>
    /// Attempts are keyed by character name, ignoring case, to match the lookup below. They live as
    /// long as this policy instance and are never pruned by name.
    /// </summary>
    private readonly Dictionary<string, List<DateTime>> _attempts = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    public RelaunchDecision Decide(
        SessionHealthEvent ev,
        AlertSettings settings,
        AccountStore accounts,
        Func<string, bool> isCharacterRunning,
        DateTime nowUtc,
        System.Func<string, string>? text = null)
    {
        if (!settings.AutoRelaunchEnabled) return new(false, Localization.LocFormat.Text(text, "Relaunch_AutoOff", "auto-relaunch is off"));
        if (ev.Kind != SessionHealthKind.Lost)
            return new(false, Localization.LocFormat.Text(text, "Relaunch_NotRelaunchableFmt", "{0} is not relaunchable", SessionHealthEvent.KindText(text, ev.Kind)));

        var ch = ev.SessionName;
        // Names of the form "pid" plus digits, such as "pid4312", mean no character was logged in.
        // "pid" on its own is not excluded.
        if (string.IsNullOrWhiteSpace(ch) || (ch.StartsWith("pid", StringComparison.Ordinal) && ch.Length > 3 && ch[3..].All(char.IsDigit)))
            return new(false, Localization.LocFormat.Text(text, "Relaunch_NoCharacter", "session had no logged-in character"));

        // The first saved account with a matching name wins. A missing server on either side
        // matches any server.
        Account? account = null;
        foreach (var a in accounts.Accounts)
            if (a.Characters.FirstOrDefault(x =>
                    string.Equals(x.Name, ch, StringComparison.OrdinalIgnoreCase)
                    && (string.IsNullOrEmpty(ev.Server) || string.IsNullOrEmpty(x.Server)
                        || string.Equals(x.Server, ev.Server, StringComparison.OrdinalIgnoreCase))) is not null)
            { account = a; break; }
        if (account is null)
            return new(false, Localization.LocFormat.Text(text, "Relaunch_NotInAccountFmt", "'{0}' is not under any saved character", ch));

        // This check comes before the attempt is recorded, so a skipped relaunch never counts
        // toward the cap.
        if (isCharacterRunning(ch))
            return new(false, Localization.LocFormat.Text(text, "Relaunch_AlreadyRunningFmt", "'{0}' is already running", ch));

        lock (_gate)
        {
            // The window is at least one minute. With 15, an attempt exactly 15 minutes old is
            // already dropped, because the test is >=.
            var window = TimeSpan.FromMinutes(Math.Max(1, settings.RelaunchWindowMinutes));
            if (!_attempts.TryGetValue(ch, out var hits)) _attempts[ch] = hits = new List<DateTime>();
            hits.RemoveAll(t => nowUtc - t >= window);
            // With a cap of 3, the fourth attempt inside the window is refused. A cap of 0 or
            // below refuses every relaunch. Refusals are not recorded, so the block lifts as old
            // attempts age out.
            if (hits.Count >= Math.Max(0, settings.MaxRelaunchAttempts))
                return new(false, Localization.LocFormat.Text(text, "Relaunch_GivingUpFmt", "'{0}' hit {1} relaunch attempts in {2} min - giving up", ch, hits.Count, settings.RelaunchWindowMinutes));
            // The attempt is recorded when it is approved, before the relaunch runs, so a failed
            // relaunch still counts.
            hits.Add(nowUtc);
        }

        return new(true, Localization.LocFormat.Text(text, "Relaunch_LostSession", "lost session"), new RelaunchRequest(account.Name, ch, ev.Server));
    }
}

public sealed record RelaunchDecision(bool Relaunch, string Reason, RelaunchRequest? Request = null);
