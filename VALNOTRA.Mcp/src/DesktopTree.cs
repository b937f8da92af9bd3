using System;
using System.Collections.Generic;
using System.Linq;

namespace VALNOTRA.Mcp;

// The target matching and tree walking the desktop reads and clicks stand on. A target matches
// by a case-sensitive AutomationId, a case-sensitive visible Name, or the control-type name
// (whole, or its last dotted segment, matched case-insensitively).

internal static class DesktopTree
{
    public const int DefaultNodeBudget = 4000;
    public const int DefaultListCap = 400;
    public const int DefaultMaxDepth = 40;
    public const int MaxAncestorClimb = 12;

    /// <summary>
    /// An empty key never matches. AutomationId is checked first, then Name, both case-sensitive;
    /// only the control type ignores case.
    /// </summary>
    public static bool Matches(IUiaNode node, string key)
    {
        if (key.Length == 0)
        {
            return false;
        }
        if (string.Equals(node.AutomationId, key, StringComparison.Ordinal))
        {
            return true;
        }
        if (string.Equals(node.Name, key, StringComparison.Ordinal))
        {
            return true;
        }
        // The "." prefix anchors the suffix to a whole dotted segment: "ControlType.Button"
        // matches "button" and "ControlType.Button" but not "ton".
        var ct = node.ControlTypeName ?? "";
        return ct.EndsWith("." + key, StringComparison.OrdinalIgnoreCase)
            || string.Equals(ct, key, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Produce the current element inventory, one line per element that answers a Name or an
    /// AutomationId, read-only, under node/list/depth budgets so a huge or oddly-shaped tree can
    /// never hang the dump. A failed children read counts as an empty list; it never throws.
    /// </summary>
    public static string Dump(
        IUiaNode root,
        int nodeBudget = DefaultNodeBudget,
        int listCap = DefaultListCap,
        int maxDepth = DefaultMaxDepth)
    {
        var sb = new System.Text.StringBuilder();
        var st = new DumpState
        {
            Budget = nodeBudget,
            ListCap = listCap,
            MaxDepth = maxDepth,
        };
        Walk(root, 0, sb, st);
        // A walk that listed nothing returns only this line, with no truncation note even if
        // budgets were hit.
        if (st.Listed == 0)
        {
            return "(no named or id'd elements on this window)";
        }
        if (st.Truncated)
        {
            sb.Append("(listing capped: increase the cap or narrow with a scoped \"parent > child\" target)\n");
        }
        return sb.ToString();
    }

    // Per row: depth-indented "<AutomationId> | <Name> | <ControlType>".
    private static void Walk(IUiaNode node, int depth, System.Text.StringBuilder sb, DumpState st)
    {
        // Visited counts every node walked, listed or not; Listed counts only emitted rows. Either
        // limit stops the walk and marks it truncated.
        if (st.Visited >= st.Budget || st.Listed >= st.ListCap)
        {
            st.Truncated = true;
            return;
        }
        st.Visited++;
        var id = node.AutomationId ?? "";
        // Line breaks are flattened so each element stays on one row.
        var displayName = Clip((node.Name ?? "").Replace('\n', ' ').Replace('\r', ' '));
        if (id.Length > 0 || displayName.Length > 0)
        {
            sb.Append(' ', depth * 2).Append(id).Append(" | ").Append(displayName).Append(" | ").Append(node.ControlTypeName);
            sb.Append('\n');
            st.Listed++;
        }
        // A node at MaxDepth is still listed, but its children are never read. Truncated is set
        // whether or not it has any.
        if (depth >= st.MaxDepth)
        {
            st.Truncated = true;
            return;
        }
        IReadOnlyList<IUiaNode> kids;
        try
        {
            kids = node.Children;
        }
        catch
        {
            return;
        }
        foreach (var child in kids)
        {
            if (st.Visited >= st.Budget || st.Listed >= st.ListCap)
            {
                st.Truncated = true;
                return;
            }
            Walk(child, depth + 1, sb, st);
        }
    }

    private static string Clip(string s)
    {
        // Example: a 75-character name becomes its first 60 characters plus "...".
        return s.Length <= 60 ? s : s[..60] + "...";
    }

    private sealed class DumpState
    {
        // Mutable accumulators threaded through the recursive walk; the node budget bounds
        // even a runaway provider tree.
        public int Budget;
        public int ListCap;
        public int MaxDepth;
        public int Visited;
        public int Listed;
        public bool Truncated;
    }

    /// <summary>
    /// Resolve "&lt;parentKey&gt; &gt; &lt;childKey&gt;": among all anchors matching the parent
    /// key, in walk order, the first one whose surroundings answer the child, climbing at most
    /// <see cref="MaxAncestorClimb"/> ancestor levels from the anchor. The anchor itself never
    /// counts as the child. When the answering container holds two or more child matches, the
    /// nearest match following the anchor in that container wins.
    /// </summary>
    public static IUiaNode? ResolveScoped(IUiaNode root, string parentKey, string childKey, int nodeBudget = DefaultNodeBudget)
    {
        // FindAll walks with a stack, so siblings come out last-first. With root children A then
        // B, anchors under B are tried before those under A.
        foreach (var anchor in FindAll(root, parentKey, nodeBudget))
        {
            anchor.TryScrollIntoView();
            IUiaNode? c = anchor;
            // climbs runs 0..MaxAncestorClimb inclusive, so the anchor and up to 12 ancestors are
            // searched, 13 containers in all. The loop also stops at a node with no parent.
            for (var climbs = 0; c != null && climbs <= MaxAncestorClimb; c = c.Parent, climbs++)
            {
                // Only the anchor node is excluded; matches inside the anchor's own subtree still
                // count.
                var childMatch = FindFirst(c, childKey, n => !ReferenceEquals(n, anchor), nodeBudget);
                if (childMatch is not null)
                {
                    // The refinement looks only at the container's direct children. If it cannot
                    // decide, the breadth-first hit stands.
                    childMatch = NearestFollowing(c, anchor, childKey, nodeBudget) ?? childMatch;
                    childMatch.TryScrollIntoView();
                    return childMatch;
                }
            }
        }
        return null;
    }

    // The next-after-anchor refinement above. Returns null when the container holds fewer than
    // two matching children (nothing to disambiguate) or the anchor cannot be located.
    private static IUiaNode? NearestFollowing(IUiaNode container, IUiaNode anchor, string childKey, int budget)
    {
        IReadOnlyList<IUiaNode> kids;
        try
        {
            kids = container.Children;
        }
        catch
        {
            return null;
        }
        // Counting stops at the second match; only "two or more" matters.
        var matches = 0;
        foreach (var c in kids)
        {
            if (FindFirst(c, childKey, n => !ReferenceEquals(n, anchor), budget) is not null)
            {
                if (++matches > 1)
                {
                    break;
                }
            }
        }
        if (matches < 2)
        {
            return null;
        }
        var anchorIdx = -1;
        for (var i = 0; i < kids.Count && anchorIdx < 0; i++)
        {
            // The anchor index is the direct child that is the anchor or holds it somewhere below.
            if (ReferenceEquals(kids[i], anchor) || Contains(kids[i], anchor, budget))
            {
                anchorIdx = i;
            }
        }
        if (anchorIdx < 0)
        {
            return null;
        }
        // A later sibling wins over a match inside the anchor's own child, even when that match
        // came first breadth-first.
        for (var i = anchorIdx + 1; i < kids.Count; i++)
        {
            // No anchor filter is needed here: children after anchorIdx cannot contain the anchor.
            var hit = FindFirst(kids[i], childKey, _ => true, budget);
            if (hit is not null)
            {
                return hit;
            }
        }
        return null;
    }

    private static bool Contains(IUiaNode root, IUiaNode target, int budget)
    {
        return ContainsWithinBudget(root, target, budget);
    }

    private static bool ContainsWithinBudget(IUiaNode root, IUiaNode target, int budget)
    {
        var seen = 0;
        var stack = new Stack<IUiaNode>();
        stack.Push(root);
        // Once the budget is spent, the result is false even if the target lies deeper.
        while (stack.Count > 0 && seen < budget)
        {
            var n = stack.Pop();
            seen++;
            if (ReferenceEquals(n, target))
            {
                return true;
            }
            try
            {
                foreach (var ch in n.Children)
                {
                    stack.Push(ch);
                }
            }
            catch
            {
                // An unreadable subtree is not a containment proof.
                continue;
            }
        }
        return false;
    }

    public static IUiaNode? Find(IUiaNode root, string key, int nodeBudget = DefaultNodeBudget)
    {
        return FindFirst(root, key, _ => true, nodeBudget);
    }

    /// <summary>
    /// Hits are collected eagerly, so later scrolling or climbing does not change which anchors are
    /// tried.
    /// </summary>
    private static IEnumerable<IUiaNode> FindAll(IUiaNode root, string key, int budget)
    {
        var hits = new List<IUiaNode>();
        var seen = 0;
        var stack = new Stack<IUiaNode>();
        stack.Push(root);
        while (stack.Count > 0 && seen < budget)
        {
            var n = stack.Pop();
            seen++;
            if (Matches(n, key))
            {
                hits.Add(n);
            }
            try
            {
                foreach (var ch in n.Children)
                {
                    stack.Push(ch);
                }
            }
            catch
            {
                // A provider that fails a children read mid-walk reads as an empty subtree here,
                // never aborting the whole scoped resolution.
                continue;
            }
        }
        return hits;
    }

    private static IUiaNode? FindFirst(IUiaNode root, string key, Func<IUiaNode, bool> accept, int budget)
    {
        var seen = 0;
        var q = new Queue<IUiaNode>();
        q.Enqueue(root);
        // Breadth-first, so the shallowest match wins, and ties go to the earlier child.
        while (q.Count > 0 && seen < budget)
        {
            var n = q.Dequeue();
            seen++;
            if (Matches(n, key) && accept(n))
            {
                return n;
            }
            try
            {
                foreach (var ch in n.Children)
                {
                    q.Enqueue(ch);
                }
            }
            catch
            {
                // Same read-through as FindAll: skip the unreadable subtree, keep resolving.
                continue;
            }
        }
        return null;
    }
}

/// <summary>
/// One parsed desktop_read/desktop_click target: "parent &gt; child" resolves the child inside
/// the named parent; anything without a separator is a plain target.
/// </summary>
internal readonly record struct DesktopTarget(bool Scoped, string? Parent, string Child)
{
    public const char Separator = '>';

    /// <summary>
    /// Splitting doubles as validation: every malformed scoped shape is refused with a precise
    /// ToolError.
    /// </summary>
    public static DesktopTarget Parse(string target)
    {
        var raw = target ?? "";
        // With no separator, the trimmed text is returned as is; an empty plain target is not
        // refused here.
        if (raw.IndexOf(Separator) < 0)
        {
            return new DesktopTarget(false, null, raw.Trim());
        }
        // "a > b > c" splits into three parts and is refused. "a >" and "> b" pass the split but
        // fail the both-sides check.
        var parts = raw.Split(Separator);
        if (parts.Length != 2)
        {
            throw new ToolError("a scoped target is exactly \"parent > child\" (one '>'): resolve the row by name, then the control inside it");
        }
        var parent = parts[0].Trim();
        var child = parts[1].Trim();
        if (parent.Length == 0 || child.Length == 0)
        {
            throw new ToolError("a scoped target needs both sides: \"parent > child\" (e.g. the character row name, then the Launch button)");
        }
        return new DesktopTarget(true, parent, child);
    }
}
