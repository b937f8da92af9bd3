/*
 * Builds a diagnostics bundle from a reviewed list of items and writes it as a zip archive with a
 * JSON manifest. It also recognises per-process log file names. A BundleReviewModel holds items
 * that a reviewer can toggle with SetIncluded. SaveTo then streams each included item into the
 * archive from one of three sources: raw bytes, already-scrubbed text, or a file on disk. It
 * records each entry's size and SHA-256 and finishes with manifest.json, which describes the
 * environment, the selection options, PID groups, exclusions and combined scrub counts.
 * BundleLogPatterns maps a file name to a log kind and PID through an ordered list of anchored,
 * case-insensitive regexes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using VALNOTRA.Desktop.Diagnostics.Logs;

namespace VALNOTRA.Desktop.Diagnostics.Bundle
{
    /// <summary>
    /// Items and Notes are fixed at construction. Afterwards only each item's Included flag and
    /// Description change, and SaveTo reads their state at the moment it is called.
    /// </summary>
    public sealed class BundleReviewModel
    {
        private readonly BundleEnvironment _env;
        private readonly BundleOptions _options;

        /// <summary>
        /// Description starts as the options' description but is stored separately, so edits made
        /// during review reach the manifest without touching the options object.
        /// </summary>
        internal BundleReviewModel(BundleEnvironment env, BundleOptions options,
            List<BundleItem> items, List<string> notes)
        {
            _env = env;
            _options = options;
            Items = items;
            Notes = notes;
            Description = options.Description;
        }

        public IReadOnlyList<BundleItem> Items { get; }
        public string Description { get; set; }
        public IReadOnlyList<string> Notes { get; }
        /// <summary>
        /// Recomputed on every read from the items' Size values, so it reflects SetIncluded changes
        /// at once; with nothing included it is 0.
        /// </summary>
        public long IncludedBytes => Items.Where(i => i.Included).Sum(i => i.Size);

        /// <summary>
        /// Compares names with ordinal string equality and updates every item that has that name;
        /// an unknown name changes nothing.
        /// </summary>
        public void SetIncluded(string entryName, bool included)
        {
            foreach (var i in Items)
                if (i.EntryName == entryName) i.Included = included;
        }

        /// <summary>
        /// Write the zip to a .tmp next to the target and only reveal the
        /// final name once the archive (and manifest) is complete, so a killed
        /// export never leaves a plausible-looking truncated bundle.
        /// </summary>
        public void SaveTo(string path)
        {
            // Resolving the full path first lets a bare file name work, because its directory is
            // then the current one, which CreateDirectory accepts as already existing.
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            string tmp = path + ".tmp";
            var entries = new List<object>();
            var scrub = new ScrubCounts();
            try
            {
                // Everything inside this block goes to the .tmp file. The zip's closing directory
                // is written only when the archive is disposed, so the move must come after both
                // using blocks end.
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
                {
                    foreach (var it in Items.Where(i => i.Included))
                    {
                        byte[] bytes;
                        string sha;
                        // Raw and file items get a manifest entry without a note and skip the
                        // scrub merge, so scrub counts come only from scrubbed-text items.
                        if (it.RawBytes != null)
                        {
                            bytes = it.RawBytes;
                            // Hashes are lowercase hex, 64 characters for SHA-256, and are taken
                            // over the uncompressed bytes rather than the compressed entry.
                            sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
                            using var s = zip.CreateEntry(it.EntryName, CompressionLevel.Optimal).Open();
                            s.Write(bytes);
                            entries.Add(new
                            {
                                path = it.EntryName,
                                kind = it.Kind.ToString(),
                                bytes = (long)bytes.Length,
                                sha256 = sha
                            });
                            continue;
                        }
                        else if (it.ScrubbedText != null)
                        {
                            // redact already produced this content; reuse it rather than
                            // re-reading (and potentially mismatching) the source file
                            bytes = new UTF8Encoding(false).GetBytes(it.ScrubbedText);
                            sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
                            using var s = zip.CreateEntry(it.EntryName, CompressionLevel.Optimal).Open();
                            s.Write(bytes);
                        }
                        else
                        {
                            // file entry is written FIRST and hashed from the same stream:
                            // the archive then always holds exactly the bytes that
                            // were hashed, with no second read to diverge from the first.
                            using (var s = zip.CreateEntry(it.EntryName, CompressionLevel.Optimal).Open())
                            using (var src = new FileStream(it.SourcePath, FileMode.Open, FileAccess.Read,
                                       FileShare.ReadWrite))
                            using (var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                            {
                                // FileShare.ReadWrite lets this copy a log that another process
                                // still holds open for writing. Written counts only the bytes
                                // actually copied, so if the file grows during the copy, the
                                // manifest size still matches what the entry holds.
                                var buf = new byte[81920];
                                int n;
                                long written = 0;
                                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                                {
                                    s.Write(buf, 0, n);
                                    h.AppendData(buf, 0, n);
                                    written += n;
                                }
                                sha = Convert.ToHexString(h.GetHashAndReset()).ToLowerInvariant();
                                bytes = Array.Empty<byte>();
                                entries.Add(new
                                {
                                    path = it.EntryName,
                                    kind = it.Kind.ToString(),
                                    bytes = written,
                                    sha256 = sha
                                });
                            }
                            continue; // entry already added above
                        }

                        // Scrub counts from every scrubbed-text item are summed into one tally,
                        // which the manifest sorts by key.
                        scrub.Merge(it.Scrubbed);
                        entries.Add(new
                        {
                            path = it.EntryName,
                            kind = it.Kind.ToString(),
                            bytes = (long)bytes.Length,
                            sha256 = sha,
                            note = it.TrimNote
                        });
                    }

                    // Built after the loop so the entries list is complete. Groups maps each PID,
                    // as a string key in ascending order, to its included entry names in ordinal
                    // order; for example, items for PID 42 named b.log and a.log give "42":
                    // ["a.log","b.log"]. Included items without a PID appear only in entries, and
                    // excluded items are listed by name alone.
                    var manifest = new
                    {
                        schemaVersion = 1,
                        createdAt = _env.UtcNow().ToString("o"),
                        appVersion = _env.AppVersion,
                        payloadSha256 = _env.PayloadSha,
                        os = _env.OsSummary,
                        gpu = _env.GpuSummary,
                        installIdHash = _env.InstallId,
                        secretBackend = _env.Mg,
                        encryptionPolicy = _env.Hw,
                        description = Description,
                        selection = new
                        {
                            pids = _options.Pids ?? Array.Empty<int>(),
                            lastMinutes = _options.LastMinutes,
                            includeDumps = _options.IncludeDumps,
                            includeLagRecording = _options.IncludeLagRecording,
                            includeChat = _options.IncludeChat,
                            includeCharacterNames = _options.IncludeCharacterNames,
                            sizeCapBytes = _options.SizeCapBytes
                        },
                        entries,
                        groups = Items.Where(i => i.Included && i.Pid.HasValue)
                            .GroupBy(i => i.Pid!.Value).OrderBy(g => g.Key)
                            .ToDictionary(g => g.Key.ToString(),
                                g => g.Select(i => i.EntryName).OrderBy(n => n, StringComparer.Ordinal).ToArray()),
                        excluded = Items.Where(i => !i.Included).Select(i => i.EntryName).ToArray(),
                        scrub = scrub.Counts.OrderBy(k => k.Key, StringComparer.Ordinal)
                            .ToDictionary(k => k.Key, k => k.Value),
                        notes = Notes
                    };
                    // Serialized as indented JSON straight into the entry stream. Pids falls back
                    // to an empty array so that field is never null.
                    using var m = zip.CreateEntry("manifest.json", CompressionLevel.Optimal).Open();
                    JsonSerializer.Serialize(m, manifest, new JsonSerializerOptions { WriteIndented = true });
                }
                // Overwrite replaces an existing bundle at the target. Reaching this line means
                // the archive has been fully written and closed.
                File.Move(tmp, path, overwrite: true);
            }
            catch
            {
                // Any failure, including one in the move, deletes the partial .tmp if possible and
                // rethrows the original exception. A failed delete is ignored so it cannot hide
                // that exception.
                try { File.Delete(tmp); } catch { }
                throw;
            }
        }
    }

    /// <summary>
    /// Log-file name patterns for the per-PID logs. Rotated names (e.g. ".log.1",
    /// ".log.2-3.old") are included too. Rotations are matched only when PID-suffixed.
    /// </summary>
    public static class BundleLogPatterns
    {
        // ".log" tail, optionally followed by rollover suffixes (".log.1", ".log.1.old", ".log.2-3.old").
        private const string Rot = @"(?:\.log(?:\.\d+(?:-\d+)?(?:\.old)?)?)";

        /// <summary>
        /// Anchors the stem plus the rotation tail to the whole name. So "runtime.42.log",
        /// "runtime.42.log.1" and "runtime.42.log.2-3.old" match, while "runtime.42.txt" and
        /// "runtime.log", which has no PID, do not. Matching ignores case under the invariant
        /// culture.
        /// </summary>
        private static Regex Make(string stem)
            => new Regex("^" + stem + Rot + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Order matters because TryGetKind takes the first match. Each stem captures the PID in a
        /// named group called pid.
        /// </summary>
        public static readonly IReadOnlyList<(Regex Rx, LogKind Kind)> Kinds =
            new[]
            {
                (Make(@"VALNOTRA\.Payload\.(?<pid>\d+)"), LogKind.Payload),
                (Make(@"VALNOTRA\.Echo\.(?<pid>\d+)"), LogKind.Echo),
                (Make(@"runtime\.(?<pid>\d+)"), LogKind.Runtime),
                (Make(@"ultralight-breadcrumb\.(?<pid>\d+)"), LogKind.Breadcrumb),
                (Make(@"ultralight\.(?<pid>\d+)"), LogKind.Ultralight),
            };

        /// <summary>
        /// Just the <see cref="Regex"/>es of <see cref="Kinds"/>.
        /// </summary>
        public static readonly IReadOnlyList<Regex> PerPid = Kinds.Select(k => k.Rx).ToArray();

        /// <returns>the PID for a per-PID log file, or null.</returns>
        public static int? TryGetPid(string fileName)
        {
            // The kind is discarded; a failed match and an unparsable PID both give null.
            if (!TryGetKind(fileName, out _, out int pid)) return null;
            return pid;
        }

        public static bool TryGetKind(string fileName, out LogKind kind, out int pid)
        {
            // the first kind that matches wins
            foreach (var (rx, k) in Kinds)
            {
                var m = rx.Match(fileName);
                // A digit run too large for int fails TryParse, so that pattern counts as no match
                // and the loop moves on to the next kind.
                if (m.Success && int.TryParse(m.Groups["pid"].Value, out pid)) { kind = k; return true; }
            }
            // On failure the out values default to Desktop and 0. Callers must check the return
            // value rather than the PID, because a file such as runtime.0.log also yields 0 with a
            // true result.
            kind = LogKind.Desktop; pid = 0; return false;
        }
    }
}
