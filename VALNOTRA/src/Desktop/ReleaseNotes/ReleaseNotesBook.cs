using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace VALNOTRA.Desktop.ReleaseNotes
{
    /// <summary>
    /// The release notes shipped with the app: one section per build, newest first.
    /// A section's version is the first word of the file's first heading.
    ///
    /// What comes back is what the file says, with backticks removed and nothing
    /// else touched.
    /// </summary>
    public sealed class ReleaseNotesBook
    {
        public const string FolderName = "release-notes";
        public const string SingleFileName = "RELEASE-NOTES.md";

        /// <summary>
        /// The markers must be followed by whitespace, so "#Fixes" is not a heading. Lines are
        /// trimmed before matching, so indented headings also count.
        /// </summary>
        private static readonly Regex Heading = new Regex("^#{1,6}\\s+(?<t>.*)$", RegexOptions.Compiled);
        private static readonly Regex Bullet = new Regex("^[-*+]\\s+(?<t>.*)$", RegexOptions.Compiled);

        public ReleaseNotesBook(IEnumerable<ReleaseNoteSection> sections, string installedVersion)
        {
            InstalledVersion = installedVersion ?? "";
            // One section per version, the first one seen wins.
            Sections = sections
                .GroupBy(s => s.Version)
                .Select(g => g.First())
                .OrderByDescending(s => s.Version, Comparer<string>.Create(ReleaseNotesVersion.Compare))
                .ToList();
        }

        public IReadOnlyList<ReleaseNoteSection> Sections { get; }

        public string InstalledVersion { get; }

        public bool HasNotes { get { return Sections.Count > 0; } }

        /// <summary>
        /// Parses one build's notes. Returns null when the text is empty or does not
        /// start with a heading that names the version.
        /// </summary>
        public static ReleaseNoteSection? Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            // Stripping the BOM stops it from hiding the first heading. Only trailing whitespace
            // is trimmed here. Leading spaces are kept so that a continuation line can be
            // recognised by its indent.
            string[] lines = text.TrimStart('\uFEFF')
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split('\n')
                .Select(l => l.Replace('\t', ' ').TrimEnd())
                .ToArray();

            int n = 0;
            while (n < lines.Length && lines[n].Trim().Length == 0)
                n++;
            if (n >= lines.Length)
                return null;

            Match head = Heading.Match(lines[n].Trim());
            if (!head.Success)
                return null;
            // The version is the heading's first word: "# 2.4.1 (beta)" gives "2.4.1".
            string version = head.Groups["t"].Value.Trim().Split(' ', 2)[0];
            if (version.Length == 0)
                return null;

            var groups = new List<ReleaseNoteGroup>();
            string? title = null;
            var items = new List<ReleaseNoteItem>();

            // A heading with no items still becomes a group. Nothing is added when there is
            // neither a title nor items.
            void Flush()
            {
                if (title != null || items.Count > 0)
                    groups.Add(new ReleaseNoteGroup(title, items.ToArray()));
                title = null;
                items = new List<ReleaseNoteItem>();
            }

            bool inBullet = false;
            for (n++; n < lines.Length; n++)
            {
                string raw = lines[n];
                string line = raw.Trim();
                if (line.Length == 0)
                {
                    // A blank line ends a bullet, so an indented line after it is read as a new
                    // line, not a continuation.
                    inBullet = false;
                    continue;
                }

                Match heading = Heading.Match(line);
                if (heading.Success)
                {
                    Flush();
                    title = Plain(heading.Groups["t"].Value.Trim());
                    inBullet = false;
                    continue;
                }

                Match bullet = Bullet.Match(line);
                if (bullet.Success)
                {
                    items.Add(new ReleaseNoteItem(Plain(bullet.Groups["t"].Value.Trim()), true));
                    inBullet = true;
                    continue;
                }

                // An indented line right after a bullet continues that bullet.
                if (inBullet && char.IsWhiteSpace(raw[0]) && items.Count > 0 && items[items.Count - 1].IsBullet)
                {
                    ReleaseNoteItem last = items[items.Count - 1];
                    // "- Fixed crash" followed by "  on exit" gives "Fixed crash on exit".
                    items[items.Count - 1] = last with { Text = last.Text + " " + Plain(line) };
                    continue;
                }

                inBullet = false;

                // A plain line followed by bullets, and not reading like a sentence, titles them.
                int next = n + 1;
                while (next < lines.Length && lines[next].Trim().Length == 0)
                    next++;
                // "Fixes" followed by bullets becomes the group title. "Thanks to all." stays an
                // item because it ends with a period.
                if (next < lines.Length && Bullet.IsMatch(lines[next].Trim()) && !EndsLikeSentence(line))
                {
                    Flush();
                    title = Plain(line);
                }
                else
                {
                    items.Add(new ReleaseNoteItem(Plain(line), false));
                }
            }
            Flush();

            // Lines before the first inner heading form a group whose title is null.
            return new ReleaseNoteSection(version, groups);
        }

        internal static string Plain(string t)
        {
            // Only backticks are stripped, so other markdown such as ** stays in the text.
            return t.Replace("`", "");
        }

        private static bool EndsLikeSentence(string t)
        {
            // Callers pass non-empty trimmed lines, so the last character exists.
            return ".!?".Contains(t[t.Length - 1]);
        }

        /// <summary>
        /// Reads every *.md in the release-notes folder next to the app. When none
        /// yields notes, falls back to the single file, but only if it describes the
        /// installed version. Unreadable files are skipped.
        /// </summary>
        public static ReleaseNotesBook Load(string appDirectory, string installedVersion)
        {
            var sections = new List<ReleaseNoteSection>();
            // If enumeration fails partway, the sections already read are kept.
            try
            {
                string folder = Path.Combine(appDirectory, FolderName);
                if (Directory.Exists(folder))
                {
                    // The file system decides the enumeration order, and that order decides which
                    // file wins when two share a version.
                    foreach (string file in Directory.EnumerateFiles(folder, "*.md"))
                    {
                        try
                        {
                            ReleaseNoteSection? section = Parse(File.ReadAllText(file));
                            // A file whose heading parses but which has no items is dropped.
                            if (section != null && section.ItemCount > 0)
                                sections.Add(section);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }

            if (sections.Count == 0)
            {
                try
                {
                    string single = Path.Combine(appDirectory, SingleFileName);
                    if (File.Exists(single))
                    {
                        ReleaseNoteSection? section = Parse(File.ReadAllText(single));
                        // The comparison is ordinal equality, so "2.4" does not match an installed
                        // "2.4.0".
                        if (section != null && section.Version == installedVersion && section.ItemCount > 0)
                            sections.Add(section);
                    }
                }
                catch
                {
                }
            }

            return new ReleaseNotesBook(sections, installedVersion);
        }
    }
}
