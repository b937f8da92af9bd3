using System;
using System.Collections.Generic;
using System.Linq;
using VALNOTRA.Desktop.Services;
using VALNOTRA.RemoteLink.Protocol;

namespace VALNOTRA.Desktop.RemoteLink;

/// <summary>
/// Wires the account words this app owns into the link's outbound guard.
///
/// <para>The guard lives in <c>YS.RemoteLink.Protocol</c>, but the text it is checking for is
/// this app's data — <see cref="AccountStore"/> — so the configuration step lives here.</para>
/// </summary>
public static class RemoteLinkAccountGuard
{
    /// <summary>
    /// Account names, trimmed, leaving out any account name that is also a character's name.
    /// </summary>
    public static IReadOnlyList<string> Terms(AccountStore accounts)
    {
        // Names are compared trimmed and ignoring case, so "Ash " and "ash" count as the same
        // name.
        var chars = new HashSet<string>(
            accounts.Accounts.SelectMany(a => a.Characters).Select(c => (c.Name ?? "").Trim()),
            StringComparer.OrdinalIgnoreCase);
        // Empty and whitespace-only names are dropped, so an empty term never enters the list.
        return accounts.Accounts.Select(a => (a.AccountName ?? "").Trim())
            .Where(l => l.Length > 0 && !chars.Contains(l))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Installs the guard. If the store cannot be read at the moment a message goes out, the
    /// list last read is still enforced.
    /// </summary>
    public static void Install(AccountStore accounts)
    {
        // The closure holds this one variable, so every later check shares the last good list.
        IReadOnlyList<string> last = Array.Empty<string>();
        OutboundGuard.ForbiddenTerms = () =>
        {
            // The store is re-read on every outbound check, so account edits apply to the next
            // message without reinstalling.
            try { return last = Terms(accounts); }
            catch { return last; }
        };
    }
}
