using System;
using System.Collections.Generic;
using System.Linq;

namespace VALNOTRA.Desktop.ReleaseNotes
{
    // One search match = the item it comes from and the ranges of the query inside
    // the item's text. Ranges decide whether an item qualifies and can be used to
    // paint the highlight afterwards.
    public sealed record ReleaseNoteMatch(
        ReleaseNoteItem Item,
        IReadOnlyList<(int Start, int Length)> Ranges);

    /// <summary>
    /// A group of a build's notes that holds at least one match.
    /// </summary>
    public sealed record ReleaseNoteSearchGroup(
        string Title,
        IReadOnlyList<ReleaseNoteMatch> Items);

    /// <summary>
    /// One build's hits for the current query. <c>MatchCount</c> is the sum across
    /// <c>Groups</c>.
    /// </summary>
    public sealed record ReleaseNoteSearchSection(
        string Version,
        IReadOnlyList<ReleaseNoteSearchGroup> Groups,
        int MatchCount);

    /// <summary>
    /// Result of a search run. <c>Sections</c> lists every searched build, with a
    /// zero <c>MatchCount</c> where nothing matched. <c>TotalMatches</c> is the
    /// all-build total; <c>BuildsWithMatches</c> counts builds with at least one hit.
    /// </summary>
    public sealed record ReleaseNoteSearchResult(
        string Query,
        IReadOnlyList<ReleaseNoteSearchSection> Sections,
        int TotalMatches)
    {
        public int BuildsWithMatches { get { return Sections.Count(s => s.MatchCount > 0); } }

        public int CountFor(string version)
        {
            foreach (var s in Sections)
                if (s.Version == version) return s.MatchCount;
            return 0;
        }
    }

    /// <summary>Pure query logic, no UI.</summary>
    public static class ReleaseNotesSearch
    {
        // An empty query matches every item.
        public static ReleaseNoteSearchResult Run(IReadOnlyList<ReleaseNoteSection> sections, string query)
        {
            // Trimming makes a whitespace-only query behave like an empty one, which matches every
            // item. Query holds the trimmed text.
            string q = (query ?? "").Trim();
            var perVersion = new List<ReleaseNoteSearchSection>();
            int total = 0;
            foreach (var s in sections)
            {
                var groups = new List<ReleaseNoteSearchGroup>();
                int sectionTotal = 0;
                foreach (var g in s.Groups)
                {
                    var hits = new List<ReleaseNoteMatch>();
                    foreach (var i in g.Items)
                    {
                        var r = Find(i.Text, q);
                        // With an empty query, each item is kept with no ranges to highlight.
                        if (q.Length == 0 || r.Count > 0)
                            hits.Add(new ReleaseNoteMatch(i, r));
                    }
                    if (hits.Count > 0)
                    {
                        groups.Add(new ReleaseNoteSearchGroup(g.Title, hits));
                        // This counts items, not ranges: an item that contains the query twice
                        // adds one.
                        sectionTotal += hits.Count;
                    }
                }
                total += sectionTotal;
                // Sections are added even when they have no hits, so every searched build is
                // listed.
                perVersion.Add(new ReleaseNoteSearchSection(s.Version, groups, sectionTotal));
            }
            return new ReleaseNoteSearchResult(q, perVersion, total);
        }

        public static IReadOnlyList<(int Start, int Length)> Find(string text, string q)
        {
            var ranges = new List<(int, int)>();
            if (q.Length == 0) return ranges;
            // OrdinalIgnoreCase folds case per character, with no culture rules.
            int at = text.IndexOf(q, StringComparison.OrdinalIgnoreCase);
            while (at >= 0)
            {
                ranges.Add((at, q.Length));
                // The next search starts after the match, so ranges never overlap: "aa" in "aaaa"
                // gives (0,2) and (2,2).
                at = text.IndexOf(q, at + q.Length, StringComparison.OrdinalIgnoreCase);
            }
            return ranges;
        }
    }
}
