using System;
using System.Collections.Generic;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// The custom tray popup behind the custom menu contract.
///
/// Every path that picks an item is ONE method, <see cref="Click"/>.
/// Clicking a top-level submenu opens its children instead of picking it, so
/// <see cref="Selected"/> is either a leaf or <c>null</c>, never "<c>$submenu$</c>".
/// That removes the Windows menu's behavior where a click on a submenu header
/// posted exactly that sentinel.
///
/// The navigator stores INDEXES, not the entries, and a rebuild of the model
/// must wipe the state: a selection from the last frame can point at a
/// different row, or outside the list.
/// </summary>
public sealed class TrayPopupNavigator
{
    readonly IReadOnlyList<TrayEntry> _main;

    // -1 means "no row is selected", a small state that lets the first Up or
    // Down press land on a sensible end instead of an arbitrary row.
    int _mainSel = -1, _subSel = -1;

    // Index of the top-level entry whose submenu is the sub list; -1 while no
    // submenu lane is open. -1 also flows straight into Sub below as "no sub lane".
    int _subOwner = -1;

    /// <summary>
    /// Every index starts at -1, so a navigator built for a rebuilt model carries no stale
    /// selection from the previous list.
    /// </summary>
    public TrayPopupNavigator(IReadOnlyList<TrayEntry> main) => _main = main;

    /// <summary>The main lane.</summary>
    public IReadOnlyList<TrayEntry> Main => _main;

    /// <summary>Highlighted row of the main lane, -1 while none.</summary>
    public int MainSelected => _mainSel;

    /// <summary>Highlighted row of the sub lane, -1 when not in it.</summary>
    public int SubSelected => _subSel;

    /// <summary>Index of the top-level entry whose submenu is open, or -1.</summary>
    public int SubOwner => _subOwner;

    /// <summary>The open submenu's entries, or <c>null</c> while the sub lane is closed.</summary>
    public IReadOnlyList<TrayEntry>? Sub => _subOwner < 0 ? null : _main[_subOwner].Children;

    /// <summary>
    /// Disabled entries, plain items whose action is None, and kinds other than Toggle, Submenu and
    /// Item are never selectable.
    /// </summary>
    public static bool Selectable(TrayEntry e) =>
        e.Enabled && (e.Kind == TrayEntryKind.Toggle || e.Kind == TrayEntryKind.Submenu ||
                      (e.Kind == TrayEntryKind.Item && e.Action != TrayAction.None));

    static int First(IReadOnlyList<TrayEntry> l)
    {
        for (int i = 0; i < l.Count; i++) if (Selectable(l[i])) return i;
        return -1;
    }

    static int Last(IReadOnlyList<TrayEntry> l)
    {
        for (int i = l.Count - 1; i >= 0; i--) if (Selectable(l[i])) return i;
        return -1;
    }

    /// <summary>
    /// Next selectable row from <paramref name="from"/>, wrapping. A fresh lane
    /// hands Up the bottom row and Down the top one.
    /// </summary>
    static int Step(IReadOnlyList<TrayEntry> l, int from, int dir)
    {
        // A lane with nothing selectable yields -1, which Set stores as "no row highlighted".
        if (First(l) < 0) return -1;
        // A fresh lane: Up lands on the last row, Down on the first.
        if (from < 0) return dir > 0 ? First(l) : Last(l);
        int i = from;
        // At most Count steps, so the loop ends even when only the starting row is selectable;
        // that row is reached last.
        for (int k = 0; k < l.Count; k++)
        {
            // Adding Count before the modulo keeps the index non-negative: stepping up from row 0
            // of 5 gives (0 - 1 + 5) % 5 = 4.
            i = (i + dir + l.Count) % l.Count;
            if (Selectable(l[i])) return i;
        }
        return from; // nothing else selectable: stay put
    }

    /// <summary>Hover highlights; a hovered submenu header also opens the sub lane.</summary>
    public void Hover(bool inSub, int index)
    {
        if (inSub)
        {
            var s = Sub;
            if (s != null && index >= 0 && index < s.Count && Selectable(s[index])) _subSel = index;
            return;
        }
        if (index < 0 || index >= _main.Count || !Selectable(_main[index])) return;
        _mainSel = index;
        // Hovering the already-open owner must not re-open it: that would reset
        // the sub lane's selection.
        if (_main[index].Kind == TrayEntryKind.Submenu) { if (_subOwner != index) OpenSub(index, selectFirst: false); }
        else CloseSub();
    }

    /// <summary>The single activation path.</summary>
    public TrayNavResult Click(bool inSub, int index)
    {
        var list = inSub ? Sub : _main;
        if (list == null || index < 0 || index >= list.Count || !Selectable(list[index]))
            return new TrayNavResult(TrayNavKind.None, null);
        if (inSub) _subSel = index; else _mainSel = index;
        return Choose(list[index], inSub);
    }

    TrayNavResult Choose(TrayEntry e, bool inSub)
    {
        // Opening a submenu is not an action on it.
        if (e.Kind == TrayEntryKind.Submenu)
        {
            // Click has just set _mainSel to this row, and for Enter it is the current row, so
            // _mainSel names the header being opened.
            OpenSub(_mainSel, selectFirst: true);
            return new TrayNavResult(TrayNavKind.Handled, null);
        }
        return new TrayNavResult(TrayNavKind.Invoke, e);
    }

    void OpenSub(int owner, bool selectFirst)
    {
        var kids = _main[owner].Children;
        // A header with no children opens nothing and leaves the current sub state as it was.
        if (kids == null) return;
        _subOwner = owner;
        // With -1 the sub lane is open but inactive; Key only routes arrows into it once a row
        // there is highlighted.
        _subSel = selectFirst ? First(kids) : -1;
    }

    void CloseSub()
    {
        _subOwner = -1;
        _subSel = -1;
    }

    public TrayNavResult Key(TrayKey key)
    {
        // A submenu opened by hover leaves _subSel at -1, so arrows keep moving the main lane
        // until Right or a click enters the sub lane.
        bool sub = _subOwner >= 0 && _subSel >= 0;
        var list = sub ? Sub : _main;
        int cur = sub ? _subSel : _mainSel;

        switch (key)
        {
            case TrayKey.Down: Set(sub, Step(list, cur, +1)); return new TrayNavResult(TrayNavKind.Handled, null);
            case TrayKey.Up: Set(sub, Step(list, cur, -1)); return new TrayNavResult(TrayNavKind.Handled, null);
            case TrayKey.Home: Set(sub, First(list)); return new TrayNavResult(TrayNavKind.Handled, null);
            case TrayKey.End: Set(sub, Last(list)); return new TrayNavResult(TrayNavKind.Handled, null);

            case TrayKey.Right:
                // Arrow-right on a submenu header opens its children and enters them.
                if (!sub && _mainSel >= 0 && _main[_mainSel].Kind == TrayEntryKind.Submenu && Selectable(_main[_mainSel]))
                {
                    OpenSub(_mainSel, selectFirst: true);
                    return new TrayNavResult(TrayNavKind.Handled, null);
                }
                return new TrayNavResult(TrayNavKind.None, null);

            case TrayKey.Left:
                if (_subOwner >= 0)
                {
                    // The highlight returns to the header that owned the closed submenu.
                    _mainSel = _subOwner; // return to the anchor, like the desktop menu
                    CloseSub();
                    return new TrayNavResult(TrayNavKind.Handled, null);
                }
                return new TrayNavResult(TrayNavKind.None, null);

            case TrayKey.Escape:
                // Leave the submenu first; a second Escape closes the popup.
                if (_subOwner >= 0)
                {
                    _mainSel = _subOwner;
                    CloseSub();
                    return new TrayNavResult(TrayNavKind.Handled, null);
                }
                return new TrayNavResult(TrayNavKind.Close, null);

            case TrayKey.Enter:
                // cur can be -1 on a fresh lane, so Enter checks bounds and selectability again
                // before choosing.
                if (cur >= 0 && cur < list.Count && Selectable(list[cur])) return Choose(list[cur], sub);
                return new TrayNavResult(TrayNavKind.None, null);
        }
        return new TrayNavResult(TrayNavKind.None, null);
    }

    void Set(bool inSub, int value) { if (inSub) _subSel = value; else _mainSel = value; }
}
