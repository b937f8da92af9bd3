namespace VALNOTRA.Desktop.ReleaseNotes;

public sealed record ReleaseNoteItem(string Text, bool IsBullet);

public sealed record ReleaseNoteGroup(string Title, IReadOnlyList<ReleaseNoteItem> Items);

public sealed record ReleaseNoteSection(string Version, IReadOnlyList<ReleaseNoteGroup> Groups)
{
    public int ItemCount => Groups.Sum(g => g.Items.Count);
}

public static class ReleaseNotesVersion
{
    // -1 when a < b, 0 when equal, 1 when a > b.
    // Missing numbers count as 0 ("1.1" == "1.1.0"). At the same number, a "-"-suffixed version sorts
    // before the plain one ("1.1-beta.1" < "1.1"); two suffixes are compared ordinally.
    public static int Compare(string? a, string? b)
    {
        Split(a, out long[] na, out string sa);
        Split(b, out long[] nb, out string sb);
        // Parts compare as numbers, so "1.10" > "1.9".
        for (int i = 0; i < Math.Max(na.Length, nb.Length); i++)
        {
            long x = i < na.Length ? na[i] : 0, y = i < nb.Length ? nb[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        if (sa.Length == 0 && sb.Length == 0) return 0;
        if (sa.Length == 0) return 1;
        if (sb.Length == 0) return -1;
        // Suffix comparison is ordinal, so "beta.10" sorts before "beta.2".
        return string.CompareOrdinal(sa, sb);
    }

    private static void Split(string? v, out long[] nums, out string suffix)
    {
        // A "+build" suffix is stripped before splitting.
        v = (v ?? "").Trim().TrimStart('v', 'V');
        // "+" is cut before looking for "-", so "1.2+b-5" has no suffix.
        int b = v.IndexOf('+');
        if (b >= 0) v = v[..b];
        int d = v.IndexOf('-');
        // The split is at the first "-", so "1.0-rc-2" has suffix "rc-2".
        suffix = d >= 0 ? v[(d + 1)..] : "";
        string numbers = d >= 0 ? v[..d] : v;
        nums = numbers.Split('.', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => long.TryParse(p, out long n) ? n : 0)
            .ToArray();
    }
}
