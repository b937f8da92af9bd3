/*
 * Records each command in the history before routing it, so the history gets it even when the send
 * throws.
 */
using System;
using System.Collections.Generic;

namespace VALNOTRA.Desktop.Services;

public sealed class CommandSendFlow
{
    private readonly SessionCommandRouter _router;
    private readonly CommandHistoryStore _history;

    public CommandSendFlow(SessionCommandRouter router, CommandHistoryStore history)
    {
        ArgumentNullException.ThrowIfNull(router);
        ArgumentNullException.ThrowIfNull(history);
        _router = router;
        _history = history;
    }

    public CommandSendResult Send(
        IReadOnlyList<RosterEntry> roster,
        CommandTarget target,
        string command,
        bool useRelay = false)
    {
        // Record skips blank text and stores a masked copy, while the router still receives the
        // command as typed.
        _history.Record(CommandHistoryStore.KindCommand, command);
        return _router.Send(roster, target, command, useRelay);
    }
}
