using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALNOTRA.Payload;

/// <summary>
/// A key the console input box understands.
/// </summary>
public enum ConsoleKeyKind
{
    /// <summary>One printable character.</summary>
    Char,
    Backspace,
    /// <summary>Submit the current line.</summary>
    Enter,
    /// <summary>↑ history one older.</summary>
    HistoryPrev,
    /// <summary>↓ History one newer. If you return to the bottom, the input will be empty.</summary>
    HistoryNext,
    CursorLeft,
    CursorRight,
    Home,
    End,
    Delete,
    /// <summary>Close the console.</summary>
    Escape,
    /// <summary>The console toggle key; also closes the console.</summary>
    Toggle,
    /// <summary>Tab completion: next candidate.</summary>
    Tab,
    /// <summary>Tab completion: previous candidate.</summary>
    TabPrev
}

/// <summary>
/// What the caller should do after processing a key.
/// </summary>
public enum ConsoleKeyResult
{
    /// <summary>Not handled or no change</summary>
    Ignored,
    /// <summary>Changed; needs to be re-rendered.</summary>
    Edited,
    /// <summary>Enter pressed; a non-blank line was queued for Drain.</summary>
    Submitted,
    /// <summary>Close the console.</summary>
    Close
}

/// <summary>
/// Pure model of the console input line, its history and the submitted lines waiting to run.
/// Thread-safe: all state is guarded by one lock.
/// </summary>
public sealed class ConsoleInputBuffer
{
    /// <summary>
    /// EnterLocked drops the oldest entry once the count goes past this, so the 51st distinct line
    /// evicts the first.
    /// </summary>
    public const int MaxHistory = 50;

    private const char Backtick = '`';
    private const char Tilde = '~';

    /// <summary>Prompt text drawn before the input line.</summary>
    public string Prompt { get; set; } = "> ";

    /// <summary>Tab-completion candidate source: given the command-name prefix, returns full command names.</summary>
    public Func<string, IReadOnlyList<string>>? CommandCompleter;

    private readonly object _gate = new();
    private readonly StringBuilder _text = new();
    private readonly List<string> _history = new();
    private readonly Queue<string> _pending = new();

    /// <summary>Cursor position within buf (insertion, backspace, cursor movement edit targets). 0..buf.Length.</summary>
    private int _caret;

    /// <summary>Tab completion: candidates of the current Tab series and the selected index.
    /// Any key other than Tab/TabPrev ends the series.</summary>
    private List<string>? _completeMatches;
    private int _completeIndex;
    /// <summary>History recall index; _history.Count means a new line is being edited.</summary>
    private int _historyIndex;

    public string Text { get { lock (_gate) return _text.ToString(); } }
    public int Caret { get { lock (_gate) return _caret; } }
    public int HistoryCount { get { lock (_gate) return _history.Count; } }
    public int PendingCount { get { lock (_gate) return _pending.Count; } }

    /// <summary>Text and caret index read together under the lock.</summary>
    public (string Text, int Caret) Snapshot()
    {
        lock (_gate) return (_text.ToString(), _caret);
    }

    /// <summary>
    /// Process one key against the input/history state.
    /// `ch`: the character to insert for Char.
    /// </summary>
    public ConsoleKeyResult HandleKey(ConsoleKeyKind kind, char ch = '\0')
    {
        // The whole key is handled under one lock, so Snapshot never sees text and caret from
        // different edits.
        lock (_gate)
        {
            // Any key other than Tab/TabPrev ends the current Tab series.
            if (kind != ConsoleKeyKind.Tab && kind != ConsoleKeyKind.TabPrev)
                _completeMatches = null;

            switch (kind)
            {
                case ConsoleKeyKind.Escape:
                case ConsoleKeyKind.Toggle:
                    return ConsoleKeyResult.Close;

                case ConsoleKeyKind.Char:
                    return InsertLocked(ch);

                case ConsoleKeyKind.Backspace:
                    return BackspaceLocked() ? ConsoleKeyResult.Edited : ConsoleKeyResult.Ignored;

                case ConsoleKeyKind.Enter:
                    return EnterLocked();

                case ConsoleKeyKind.HistoryPrev:
                    return RecallLocked(-1);

                case ConsoleKeyKind.HistoryNext:
                    return RecallLocked(+1);

                case ConsoleKeyKind.CursorLeft:
                    if (_caret > 0) { _caret--; return ConsoleKeyResult.Edited; }
                    return ConsoleKeyResult.Ignored;

                case ConsoleKeyKind.CursorRight:
                    if (_caret < _text.Length) { _caret++; return ConsoleKeyResult.Edited; }
                    return ConsoleKeyResult.Ignored;

                case ConsoleKeyKind.Home:
                    if (_caret != 0) { _caret = 0; return ConsoleKeyResult.Edited; }
                    return ConsoleKeyResult.Ignored;

                case ConsoleKeyKind.End:
                    if (_caret != _text.Length) { _caret = _text.Length; return ConsoleKeyResult.Edited; }
                    return ConsoleKeyResult.Ignored;

                case ConsoleKeyKind.Delete:
                    if (_caret < _text.Length)
                    {
                        // Like the other edits, this leaves history recall. A following
                        // HistoryNext is then ignored and keeps the edited text, while HistoryPrev
                        // recalls the newest entry.
                        _historyIndex = _history.Count;
                        _text.Remove(_caret, 1);
                        return ConsoleKeyResult.Edited;
                    }
                    return ConsoleKeyResult.Ignored;

                case ConsoleKeyKind.Tab:
                    return CompleteLocked(reverse: false);

                case ConsoleKeyKind.TabPrev:
                    return CompleteLocked(reverse: true);
            }
            return ConsoleKeyResult.Ignored;
        }
    }

    // Tab completion of the command name (text up to the first space).
    // Repeated Tab = next candidate, TabPrev = previous. A throwing completer yields no candidates.
    private ConsoleKeyResult CompleteLocked(bool reverse)
    {
        var completer = CommandCompleter;
        if (completer == null) return ConsoleKeyResult.Ignored;

        string text = _text.ToString();
        int space = text.IndexOf(' ');
        // The command name ends at the first space. For "tp home", cutEnd is 2, and Tab with the
        // caret at 3 or later is ignored.
        int cutEnd = space < 0 ? text.Length : space;
        if (_caret > cutEnd) return ConsoleKeyResult.Ignored; // caret past the command name: nothing to complete

        // Candidates are fetched once per series and sorted case-insensitively. Later Tabs cycle
        // this snapshot even though the text now holds a pick.
        if (_completeMatches == null) // new series: snapshot from now
        {
            IReadOnlyList<string> fresh;
            try { fresh = completer(text.Substring(0, cutEnd)) ?? Array.Empty<string>(); }
            catch { fresh = Array.Empty<string>(); }
            if (fresh.Count == 0) return ConsoleKeyResult.Ignored;
            _completeMatches = new List<string>(fresh);
            _completeMatches.Sort(StringComparer.OrdinalIgnoreCase);
            // Starting a series with TabPrev selects the last candidate rather than the first.
            _completeIndex = reverse ? _completeMatches.Count - 1 : 0;
        }
        else
        {
            int total = _completeMatches.Count;
            // The outer modulo keeps the index non-negative. For example, going back from index 0
            // with 3 candidates gives (-1 % 3 + 3) % 3 = 2.
            _completeIndex = ((_completeIndex + (reverse ? -1 : 1)) % total + total) % total;
        }

        string pick = _completeMatches[_completeIndex];
        string tail = text.Substring(cutEnd); // arguments after the command name are kept
        _text.Clear();
        _text.Append(pick).Append(tail);
        // The caret lands right after the inserted name, equal to the new cutEnd, so the next Tab
        // in the series passes the caret check.
        _caret = pick.Length;
        _historyIndex = _history.Count;
        return ConsoleKeyResult.Edited;
    }

    private ConsoleKeyResult InsertLocked(char ch)
    {
        // Control characters never enter the buffer.
        if (ch < ' ' || ch == 127) return ConsoleKeyResult.Ignored;
        // The console toggle keys are reserved and never inserted.
        if (ch == Backtick || ch == Tilde) return ConsoleKeyResult.Ignored;
        // Editing ends history recall.
        _historyIndex = _history.Count;
        // Insertion happens at the caret, not at the end, and the caret moves past the new
        // character.
        _text.Insert(_caret, ch);
        _caret++;
        return ConsoleKeyResult.Edited;
    }

    private bool BackspaceLocked()
    {
        if (_caret <= 0) return false;
        _text.Remove(_caret - 1, 1);
        _caret--;
        _historyIndex = _history.Count;
        return true;
    }

    private ConsoleKeyResult EnterLocked()
    {
        string line = _text.ToString();
        // The line is cleared even when it is blank.
        _text.Clear();
        _caret = 0;

        // Blank lines are neither queued nor stored in history.
        if (!string.IsNullOrWhiteSpace(line))
        {
            // History keeps a masked copy of secret-bearing lines; the queued line runs as typed.
            string histLine = VALNOTRA.Bradetro.Pushover.PushoverCommand.MaskSecretLine(line);
            // Duplicate consecutive lines are not stacked.
            if (_history.Count == 0 || !string.Equals(_history[_history.Count - 1], histLine, StringComparison.Ordinal))
            {
                // Duplicates are compared on the masked copy, so two consecutive lines that differ
                // only in masked parts make one history entry.
                _history.Add(histLine);
                if (_history.Count > MaxHistory) _history.RemoveAt(0);
            }
            // The pending queue gets the unmasked line. Only history holds the masked form.
            _pending.Enqueue(line);
        }

        _historyIndex = _history.Count;
        return ConsoleKeyResult.Submitted;
    }

    private ConsoleKeyResult RecallLocked(int dir)
    {
        if (_history.Count == 0) return ConsoleKeyResult.Ignored;

        // The index is clamped to 0..Count. HistoryPrev at the oldest entry and HistoryNext at
        // Count both return Ignored, and stepping to Count empties the line.
        int next = _historyIndex + dir;
        if (next < 0) next = 0;
        if (next > _history.Count) next = _history.Count;
        if (next == _historyIndex) return ConsoleKeyResult.Ignored;

        _historyIndex = next;
        _text.Clear();
        if (_historyIndex < _history.Count)
            _text.Append(_history[_historyIndex]);

        _caret = _text.Length;
        return ConsoleKeyResult.Edited;
    }

    /// <summary>
    /// Hands each queued line to the sink in order. The caller passes it on to the dispatcher.
    /// </summary>
    public void Drain(Action<string> sink)
    {
        if (sink == null) return;
        while (true)
        {
            string line;
            // The lock is held only for the dequeue, so the sink runs unlocked. It can call
            // HandleKey without deadlock, and lines submitted meanwhile are drained in the same
            // call.
            lock (_gate)
            {
                if (_pending.Count == 0) break;
                line = _pending.Dequeue();
            }
            // Even if one command throws, the remaining lines are still handed on.
            try
            {
                sink(line);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Discards the input line, caret and history recall position. The history itself is kept.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            // Queued lines waiting for Drain are not discarded here.
            _text.Clear();
            _caret = 0;
            _historyIndex = _history.Count;
        }
    }

}
