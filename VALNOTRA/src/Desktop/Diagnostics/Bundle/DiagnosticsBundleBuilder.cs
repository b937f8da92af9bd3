/*
 * Builds the reviewable content of a diagnostics bundle from log files, health reports, crash
 * records, dumps, usage counts, lag recordings and user-added screenshots and text files. Prepare
 * computes one time window and one set of scrub settings, then runs each collector in turn into a
 * shared item list, a shared set of used archive entry names and a shared list of human-readable
 * notes. Raw materials are size-capped before screenshots and attachments are appended, so
 * user-added context is never dropped by that cap. The finished items and notes are handed to a
 * BundleReviewModel.
 */
using System.Text;
using VALNOTRA.Control.Health;
using VALNOTRA.Desktop.Diagnostics.Logs;
using VALNOTRA.Desktop.Diagnostics.Usage;
using VALNOTRA.Desktop.Notifications;
using VALNOTRA.Bradetro.Diagnostics;

namespace VALNOTRA.Desktop.Diagnostics.Bundle;

/// <summary>
/// Gathers the Desktop's diagnostic raw materials for the one-click bundle: logs (time/PID
/// selection, scrubbed), background health reports (schema preserved, scrubbed), crash records
/// (scrubbed JSON plus, with explicit opt-in, dumps), menu usage counts, lag recordings, and
/// user-added screenshots and attachments. Everything textual put into the bundle is scrubbed first.
/// </summary>
public sealed class DiagnosticsBundleBuilder
{
    /// <summary>Attachment file types accepted as context (all read as scrubbed text).</summary>
    public static readonly IReadOnlyList<string> AttachmentTextExtensions = [".log", ".txt", ".json", ".jsonl", ".csv"];

    /// <summary>
    /// Supplies every outside input: clock, user and account names, folder and file paths, usage
    /// data and the Desktop's own health record.
    /// </summary>
    private readonly BundleEnvironment _env;

    public DiagnosticsBundleBuilder(BundleEnvironment env) => _env = env;

    public BundleReviewModel Prepare(BundleOptions options)
    {
        var now = _env.UtcNow();
        // A null, zero or negative LastMinutes gives no time window, so file age does not filter
        // anything.
        var since = options.LastMinutes is > 0 ? now.AddMinutes(-options.LastMinutes.Value) : (DateTime?)null;

        var scrubOpts = new ScrubOptions
        {
            UserName = _env.UserName,
            KnownAccounts = _env.KnownAccounts,
            KnownCharacters = options.IncludeCharacterNames ? [] : _env.KnownCharacters,
            KnownSecrets = SafeSecrets(),
            IncludeChat = options.IncludeChat,
        };

        var notes = new List<string>();
        var all = new List<BundleItem>();
        // Archive entry names already taken, compared case-insensitively; Unique adds to this set,
        // so every collector must share it.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null set means no PIDs were chosen; an empty selection is treated the same way.
        var pids = options.Pids is { Count: > 0 } ? options.Pids.ToHashSet() : null;
        // Window for choosing PIDs and health reports: LastMinutes when given, otherwise
        // DefaultPidWindowMinutes but never under one minute (a default of 0 gives 1).
        var pidCutoff = now.AddMinutes(-(since is null ? Math.Max(1, options.DefaultPidWindowMinutes) : options.LastMinutes!.Value));

        // --- logs: selected log files (all rotations) ---------------------------
        foreach (var (path, pid) in LogCandidates(pids, pidCutoff))
        {
            var info = new FileInfo(path);
            // Files not written since the cutoff cannot hold lines inside the window, so they are
            // skipped unread.
            if (since is { } cutoffUtc && info.LastWriteTimeUtc < cutoffUtc)
            {
                continue;
            }
            string raw;
            // A read failure only adds a note; the remaining files are still collected.
            try { raw = ReadAllShared(path); }
            catch (Exception ex) { notes.Add($"skipped {info.Name}: {ex.GetType().Name}"); continue; }

            if (since is { } cut)
            {
                // Log timestamps are compared in local time, so the UTC cutoff is converted first.
                raw = FilterSince(raw, TimeZoneInfo.ConvertTimeFromUtc(cut, TimeZoneInfo.Local), cut);
            }
            // A file whose lines all fall before the cutoff is left out with a note rather than
            // added empty.
            if (string.IsNullOrWhiteSpace(raw))
            {
                notes.Add($"left out {info.Name}: nothing in the window");
                continue;
            }
            var counts = new ScrubCounts();
            // The scrubber fills counts with what it replaced, and that record travels with the
            // item.
            var scrubbed = BundleScrubber.Scrub(raw, scrubOpts, counts);
            all.Add(new BundleItem
            {
                EntryName = Unique($"logs/{info.Name}", used),
                SourcePath = path, Kind = BundleItemKind.Log, Pid = pid,
                Size = Encoding.UTF8.GetByteCount(scrubbed), LastWriteUtc = info.LastWriteTimeUtc,
                ScrubbedText = scrubbed, Scrubbed = counts,
            });
        }

        // --- health: own Desktop record + background reports --------------------
        AddHealth(all, used, pids, since ?? pidCutoff, scrubOpts, notes);

        // --- usage counts ---------------------------------------------------------
        if (options.IncludeUsage && _env.Usage is { IsEmpty: false } usage)
        {
            // Stamped with the current time, so under the size cap this item counts as newest and
            // is among the last dropped.
            var json = usage.ToJson();
            all.Add(new BundleItem
            {
                EntryName = Unique("usage.json", used), SourcePath = "",
                Kind = BundleItemKind.Usage, Size = Encoding.UTF8.GetByteCount(json),
                LastWriteUtc = now, ScrubbedText = json,
            });
        }

        // --- dumps (opt-in): dump folders + crash folders ------------------------
        if (options.IncludeDumps)
        {
            // Dump files come from both the dump folders here and the crash folders below, and
            // both add entries under "dumps/".
            foreach (var dir in _env.DumpDirs)
            {
                foreach (var file in SafeFiles(dir, "*.dmp"))
                {
                    var info = new FileInfo(file);
                    if (since is { } cutoffUtc0 && info.LastWriteTimeUtc < cutoffUtc0) continue;
                    // Empty dump files are skipped.
                    if (info.Length == 0) continue;
                    all.Add(new BundleItem
                    {
                        EntryName = Unique($"dumps/{info.Name}", used), SourcePath = file,
                        Kind = BundleItemKind.Dump, Size = info.Length, LastWriteUtc = info.LastWriteTimeUtc,
                    });
                }
            }
            // The note is added only when neither folder list has any entries.
            if (_env.DumpDirs.Count == 0 && _env.CrashDirs.Count == 0)
            {
                notes.Add("dumps requested but no dump folder is configured");
            }
        }

        // --- crash records (chosen PIDs or this Desktop's own) + dumps in the crash folders ----
        foreach (var crashDir in _env.CrashDirs)
        {
            // crash-*.json only.
            foreach (var file in SafeFiles(crashDir, "crash-*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                // Crash records are gathered whether or not dumps are requested; files are visited
                // in name order.
                var info = new FileInfo(file);
                if (since is { } cutoffUtc && info.LastWriteTimeUtc < cutoffUtc) continue;
                string raw;
                try { raw = ReadAllShared(file); }
                catch (Exception ex) { notes.Add($"skipped {info.Name}: {ex.GetType().Name}"); continue; }

                // The PID comes from the file name; a name without one gives null, which never
                // matches a chosen PID.
                var pid = YsCrashStore.TryGetPid(info.Name);
                // With no PID selection, every record inside the window is kept.
                if (pids is not null && !(pid is { } p && pids.Contains(p)))
                {
                    // Not one of the chosen PIDs: keep it only if it is ours (a Desktop-kind record).
                    if (!IsDesktopRecord(raw)) continue;
                }
                var counts = new ScrubCounts();
                // Scrubbed through the parsed JSON tree, so the record remains valid JSON.
                var scrubbed = ScrubJson(raw, scrubOpts, counts);
                all.Add(new BundleItem
                {
                    EntryName = Unique($"crashes/{info.Name}", used), SourcePath = file,
                    Kind = BundleItemKind.CrashRecord, Pid = pid, Size = Encoding.UTF8.GetByteCount(scrubbed),
                    LastWriteUtc = info.LastWriteTimeUtc, ScrubbedText = scrubbed, Scrubbed = counts,
                });
            }
            // Crash-folder dumps follow the same age and empty-file rules as the dump-folder ones.
            if (options.IncludeDumps)
            {
                foreach (var file in SafeFiles(crashDir, "*.dmp"))
                {
                    var info = new FileInfo(file);
                    if (since is { } cutoffUtc && info.LastWriteTimeUtc < cutoffUtc) continue;
                    if (info.Length == 0) continue;
                    all.Add(new BundleItem
                    {
                        EntryName = Unique($"dumps/{info.Name}", used), SourcePath = file,
                        Kind = BundleItemKind.Dump, Size = info.Length, LastWriteUtc = info.LastWriteTimeUtc,
                    });
                }
            }
        }

        // --- lag recordings (explicit opt-in) --------------------------------------
        if (options.IncludeLagRecording)
        {
            foreach (var file in _env.LagRecordingFiles)
            {
                // Listed recordings may no longer exist; those are passed over silently.
                if (!File.Exists(file)) continue;
                var info = new FileInfo(file);
                if (since is { } cutoffUtc && info.LastWriteTimeUtc < cutoffUtc) continue;
                // Same extension set as AttachmentTextExtensions; text recordings are scrubbed,
                // while others are stored as raw files with no ScrubbedText.
                var isText = info.Extension.ToLowerInvariant() is ".log" or ".txt" or ".json" or ".csv" or ".jsonl";
                if (isText)
                {
                    var counts = new ScrubCounts();
                    var scrubbed = BundleScrubber.Scrub(ReadAllShared(file), scrubOpts, counts);
                    all.Add(new BundleItem
                    {
                        EntryName = Unique($"lag/{info.Name}", used), SourcePath = file,
                        Kind = BundleItemKind.LagRecording, Size = Encoding.UTF8.GetByteCount(scrubbed),
                        LastWriteUtc = info.LastWriteTimeUtc, ScrubbedText = scrubbed, Scrubbed = counts,
                    });
                }
                else
                {
                    // Without ScrubbedText, ApplyCap treats this item as binary and drops it
                    // rather than trimming it.
                    all.Add(new BundleItem
                    {
                        EntryName = Unique($"lag/{info.Name}", used), SourcePath = file,
                        Kind = BundleItemKind.LagRecording, Size = info.Length,
                        LastWriteUtc = info.LastWriteTimeUtc,
                    });
                }
            }
        }

        // --- cap: raw materials only, drop oldest first -------------------------
        all = ApplyCap(all, options.SizeCapBytes, notes);

        // --- optional user-added context, added after the cap: screenshots then attachments --------
        AddScreenshots(all, used, options);
        // Attachments are added after screenshots; both reserve names in the same set.
        AddAttachments(all, used, options, scrubOpts, notes);
        // The notes list carries every skip, omission and trim message raised above.
        return new BundleReviewModel(_env, options, all, notes);
    }

    /// <summary>User-added screenshots (PNG bytes in memory).</summary>
    private static void AddScreenshots(List<BundleItem> items, HashSet<string> used, BundleOptions options)
    {
        foreach (var s in options.Screenshots ?? [])
        {
            // Empty images are skipped.
            if (s.Png.Length == 0) continue;
            // The user may rename for readability; sanitize what becomes an archive entry.
            var safe = new string((s.Name ?? "screenshot").Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '-').ToArray()).Trim('-');
            // Every character of a name is replaced when none is a letter, digit, dash or
            // underscore (for example "!!!" becomes "---", which trims to empty), so a fixed name
            // is used instead.
            if (safe.Length == 0) safe = "screenshot";
            items.Add(new BundleItem
            {
                EntryName = Unique($"screenshots/{safe}.png", used), SourcePath = "",
                Kind = BundleItemKind.Screenshot, Size = s.Png.Length, LastWriteUtc = DateTime.UtcNow,
                RawBytes = s.Png,
            });
        }
    }

    /// <summary>User-added text files (logs and the like) as context: scrubbed, no new content.</summary>
    private static void AddAttachments(List<BundleItem> items, HashSet<string> used, BundleOptions options, ScrubOptions scrubOpts, List<string> notes)
    {
        foreach (var path in options.Attachments ?? [])
        {
            // Checks run in order: blank path, missing file, extension not in the accepted list,
            // then read failure; each except the first adds a note.
            if (string.IsNullOrWhiteSpace(path)) continue;
            var name = Path.GetFileName(path);
            if (!File.Exists(path)) { notes.Add($"left out attachment {name}: not found"); continue; }
            // The extension is lower-cased first, so ".LOG" is accepted.
            if (!AttachmentTextExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
            {
                notes.Add($"left out attachment {name}: not a text file");
                continue;
            }
            string raw;
            try { raw = ReadAllShared(path); }
            catch (Exception ex) { notes.Add($"skipped attachment {name}: {ex.GetType().Name}"); continue; }

            var counts = new ScrubCounts();
            var scrubbed = BundleScrubber.Scrub(raw, scrubOpts, counts);

            string? trimNote = null;
            var cap = options.AttachmentCapBytes;
            // A cap of 0 or less means attachments are not trimmed.
            if (cap > 0 && Encoding.UTF8.GetByteCount(scrubbed) > cap)
            {
                // Per-attachment cap: keep only the newest bytes rather than refusing the attachment.
                var utf8 = Encoding.UTF8.GetBytes(scrubbed);
                // The last cap bytes may begin partway through a multi-byte character; dropping
                // through the first newline below also removes that broken start.
                var tail = Encoding.UTF8.GetString(utf8, utf8.Length - (int)cap, (int)cap);
                var nl = tail.IndexOf('\n');
                // The cut goes only when the newline is not the final character; for example, a
                // tail of "ial\nline2\n" becomes "line2\n", but "abc\n" stays whole.
                if (nl >= 0 && nl < tail.Length - 1) tail = tail[(nl + 1)..];
                scrubbed = tail;
                trimNote = $"tail only (attachment cap)";
                // The byte count in the note is taken after the partial first line is dropped, so
                // it can be smaller than the cap.
                notes.Add($"trimmed (attachment cap): kept only the last {Encoding.UTF8.GetByteCount(tail)} bytes of {name}");
            }

            items.Add(new BundleItem
            {
                EntryName = Unique($"attachments/{name}", used), SourcePath = path,
                Kind = BundleItemKind.Attachment, Size = Encoding.UTF8.GetByteCount(scrubbed),
                LastWriteUtc = new FileInfo(path).LastWriteTimeUtc,
                ScrubbedText = scrubbed, Scrubbed = counts, TrimNote = trimNote,
            });
        }
    }

    /// <summary>
    /// Writes a single health.json item holding the Desktop's own record and the chosen background
    /// reports, or writes nothing when neither exists.
    /// </summary>
    private void AddHealth(List<BundleItem> items, HashSet<string> used, HashSet<int>? pids, DateTime windowUtc, ScrubOptions scrubOpts, List<string> notes)
    {
        var reports = new List<(HealthReport Report, string? Service, DateTime MtimeUtc)>();
        try
        {
            // A missing user log folder is passed as an empty path; any exception while reading
            // stops the collection with a note, keeping the reports already gathered.
            foreach (var r in HealthFiles.ReadAll(_env.UserLogDir ?? ""))
            {
                // Chosen PIDs select reports by their PID regardless of age; without a selection,
                // reports are kept by write time.
                if (pids is not null ? pids.Contains(r.Report.Pid) : r.WriteUtc >= windowUtc)
                {
                    reports.Add(r);
                }
            }
        }
        catch (Exception ex) { notes.Add($"health reports skipped: {ex.GetType().Name}"); }

        var desktop = _env.DesktopHealth;
        if (desktop is null && reports.Count == 0) return;

        // Schema preserved: desktop part + a map of background reports by PID, each report
        // re-serialized by its model (HealthReport.ToJson) then scrubbed.
        var sb = new StringBuilder();
        // The document is assembled by hand as {"schema": 1, "desktop": ..., "byPid": {"<pid>":
        // report, ...}}, with null for a missing Desktop record.
        sb.Append("{\n\"schema\": 1,\n\"desktop\": ").Append(desktop is null ? "null" : desktop.ToJson().Trim()).Append(",\n\"byPid\": {");
        for (var i = 0; i < reports.Count; i++)
        {
            sb.Append(i == 0 ? "\n" : ",\n").Append('"').Append(reports[i].Report.Pid).Append("\": ")
              .Append(reports[i].Report.ToJson().Trim());
        }
        // Closes byPid and the outer object; with no reports, the output is "byPid": {} and no
        // newline is inserted inside it.
        sb.Append(reports.Count == 0 ? "}\n}\n" : "\n}\n}\n");

        var counts = new ScrubCounts();
        // The assembled JSON is scrubbed as plain text, not through ScrubJson.
        var scrubbed = BundleScrubber.Scrub(sb.ToString(), scrubOpts, counts);
        // The item's date is the newest report's write time, or the current time when only the
        // Desktop record exists.
        var latest = reports.Count > 0 ? reports.Max(r => r.MtimeUtc) : _env.UtcNow();
        items.Add(new BundleItem
        {
            EntryName = Unique("health.json", used), SourcePath = "",
            Kind = BundleItemKind.Health, Size = Encoding.UTF8.GetByteCount(scrubbed),
            LastWriteUtc = latest, ScrubbedText = scrubbed, Scrubbed = counts,
        });
    }

    /// <summary>
    /// Size cap (0 = unlimited). Raw materials are dropped oldest first until the sum fits; a single
    /// over-cap text file is itself tail-trimmed, a single over-cap binary file is dropped.
    /// User-added attachments and screenshots are not counted against the cap.
    /// </summary>
    private static List<BundleItem> ApplyCap(List<BundleItem> all, long cap, List<string> notes)
    {
        // User-added context (attachments, screenshots) is exempt from the cap.
        var fixedTail = all.Where(i => i.Kind is BundleItemKind.Attachment or BundleItemKind.Screenshot).ToList();
        // Everything that is not user-added context is subject to the cap.
        var raw = all.Where(i => i.Kind is not (BundleItemKind.Attachment or BundleItemKind.Screenshot)).ToList();
        if (cap <= 0 || raw.Sum(i => i.Size) <= cap)
        {
            // When nothing needs trimming, the list is returned unchanged in its original order,
            // with no sort.
            return all;
        }
        // Sorted ascending by time, so index 0 is the oldest item.
        var oldestFirst = raw.OrderBy(i => i.LastWriteUtc).ToList();
        // Stops when one item is left even if it still exceeds the cap; for example, with a cap of
        // 100 and sizes 60 (oldest), 50 and 30, only the 60 is dropped and 80 remains.
        while (oldestFirst.Count > 1 && oldestFirst.Sum(i => i.Size) > cap)
        {
            notes.Add($"trimmed (size cap): dropped {oldestFirst[0].EntryName} ({oldestFirst[0].Size} bytes, oldest first)");
            oldestFirst.RemoveAt(0);
        }
        // Only a sole remaining item can still exceed the cap here, because the loop above removes
        // items until the total fits or one is left.
        if (oldestFirst.Count == 1 && oldestFirst[0].Size > cap)
        {
            var only = oldestFirst[0];
            if (only.ScrubbedText is not null)
            {
                // Tail-trim a single oversized text file to the cap.
                var utf8 = Encoding.UTF8.GetBytes(only.ScrubbedText);
                // Same tail-and-newline trim as attachments; the replacement item carries the
                // original scrub counts.
                var tail = Encoding.UTF8.GetString(utf8, utf8.Length - (int)cap, (int)cap);
                var nl = tail.IndexOf('\n');
                if (nl >= 0 && nl < tail.Length - 1) tail = tail[(nl + 1)..];
                notes.Add($"trimmed (size cap): kept only the last {Encoding.UTF8.GetByteCount(tail)} bytes of {only.EntryName}");
                oldestFirst[0] = new BundleItem
                {
                    EntryName = only.EntryName, SourcePath = only.SourcePath, Kind = only.Kind, LastWriteUtc = only.LastWriteUtc,
                    ScrubbedText = tail, Scrubbed = only.Scrubbed, Size = Encoding.UTF8.GetByteCount(tail), TrimNote = "tail only (size cap)",
                };
            }
            else
            {
                notes.Add($"trimmed (size cap): {only.EntryName} alone exceeds the cap and is a binary file; dropped");
                // The binary item is removed, leaving no raw materials at all.
                oldestFirst.Clear();
            }
        }
        // After trimming, items come back sorted by entry name, ignoring case.
        return oldestFirst.Concat(fixedTail).OrderBy(i => i.EntryName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static bool IsDesktopRecord(string json)
    {
        try
        {
            // A record is the Desktop's own when its Kind starts with "desktop-", compared
            // case-sensitively; a missing Kind or a parse error counts as not.
            return YsCrashStore.Deserialize(json)?.Kind?.StartsWith("desktop-", StringComparison.Ordinal) == true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Defensive secret snapshot for collection time only: a throwing or unset hook must never
    /// abort the gather — secrets simply ride along unscrubbed.
    /// </summary>
    private static IReadOnlyList<string> SafeSecrets()
    {
        try
        {
            // A null return is treated as no secrets.
            return NotificationHub.CurrentSecrets() ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Scrub a JSON document by walking the parsed tree: every string leaf goes through the same
    /// line scrubber the .log files get, and the tree is re-serialized. If parsing fails, the result
    /// degrades to textual scrubbing of the whole document.
    /// </summary>
    internal static string ScrubJson(string raw, ScrubOptions options, ScrubCounts counts)
    {
        System.Text.Json.Nodes.JsonNode? node;
        try
        {
            // Parse errors and a document that parses to null (the literal null) both fall back to
            // scrubbing the whole text.
            node = System.Text.Json.Nodes.JsonNode.Parse(raw);
        }
        catch
        {
            return BundleScrubber.Scrub(raw, options, counts);
        }
        if (node is null)
        {
            return BundleScrubber.Scrub(raw, options, counts);
        }
        node = ScrubNode(node, options, counts);
        return node?.ToJsonString(new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }) ?? "";
    }

    /// <summary>
    /// Builds a new tree rather than editing the input in place; values are deep-cloned because a
    /// JsonNode may belong to only one parent.
    /// </summary>
    private static System.Text.Json.Nodes.JsonNode? ScrubNode(System.Text.Json.Nodes.JsonNode node, ScrubOptions o, ScrubCounts c)
    {
        switch (node)
        {
            case System.Text.Json.Nodes.JsonObject obj:
            {
                var clone = new System.Text.Json.Nodes.JsonObject();
                foreach (var entry in obj)
                {
                    // A string the line scrubber removes becomes "" inside an object, so the key
                    // stays present; JSON nulls are kept as null.
                    clone[entry.Key] = entry.Value is null ? null : ScrubNode(entry.Value, o, c) ?? System.Text.Json.Nodes.JsonValue.Create("");
                }
                return clone;
            }
            case System.Text.Json.Nodes.JsonArray arr:
            {
                var clone = new System.Text.Json.Nodes.JsonArray();
                foreach (var item in arr)
                {
                    if (item is null) { clone.Add(null); continue; }
                    var ns = ScrubNode(item, o, c);
                    // Inside arrays a removed string is dropped, so the array gets shorter, but
                    // JSON nulls are still kept.
                    if (ns is not null) clone.Add(ns);
                }
                return clone;
            }
            case System.Text.Json.Nodes.JsonValue val:
            {
                if (val.TryGetValue<string>(out var s))
                {
                    // Multi-line strings go through the whole-text scrubber, which returns text;
                    // single lines use ScrubLine, which can return null to remove the value.
                    if (s.Contains('\n'))
                    {
                        return System.Text.Json.Nodes.JsonValue.Create(BundleScrubber.Scrub(s, o, c));
                    }
                    var line = BundleScrubber.ScrubLine(s, o, c);
                    return line is null ? null : System.Text.Json.Nodes.JsonValue.Create(line);
                }
                // Numbers, booleans and other non-string values are copied unchanged.
                return node.DeepClone();
            }
            default:
                return node.DeepClone();
        }
    }

    // ------------------------------------------------------------------
    // Collection helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Log files to include: every rotation of the Desktop's own behavior log plus per-PID service
    /// logs. "Desktop's own" is defined by the configured path.
    /// </summary>
    private IEnumerable<(string Path, int? Pid)> LogCandidates(HashSet<int>? pids, DateTime windowUtc)
    {
        if (!string.IsNullOrEmpty(_env.DesktopLogPath))
        {
            // Rotations sit next to the configured file and share its name with a numeric suffix.
            var dir = Path.GetDirectoryName(_env.DesktopLogPath);
            var name = Path.GetFileName(_env.DesktopLogPath);
            if (!string.IsNullOrEmpty(dir))
            {
                // The glob narrows the list and the regex keeps only an exact match: for
                // "app.log", it keeps "app.log" and "app.log.3" but not "app.log.bak".
                foreach (var file in SafeFiles(dir, name + "*")
                    .Where(f => System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(f), "^" + System.Text.RegularExpressions.Regex.Escape(name) + @"(\.\d+)?$")))
                {
                    // Desktop log lines carry no PID.
                    yield return (file, null);
                }
            }
        }

        if (string.IsNullOrEmpty(_env.UserLogDir))
        {
            yield break;
        }
        // Group per-PID service logs; with no selection, keep only PIDs active in the window.
        var byPid = new Dictionary<int, List<string>>();
        foreach (var file in SafeFiles(_env.UserLogDir, "*"))
        {
            // Files whose names yield no PID are ignored.
            var pid = BundleLogPatterns.TryGetPid(Path.GetFileName(file));
            if (pid is { } p)
            {
                if (!byPid.TryGetValue(p, out var list)) byPid[p] = list = [];
                list.Add(file);
            }
        }
        foreach (var kv in byPid.OrderBy(k => k.Key))
        {
            // Without a selection, a PID counts when any of its files was written inside the
            // window; with one, age does not matter here, though Prepare still drops individual
            // files by age when LastMinutes is set.
            var inWindow = pids is not null ? pids.Contains(kv.Key) : kv.Value.Any(f => File.GetLastWriteTimeUtc(f) >= windowUtc);
            if (inWindow)
            {
                // Output is grouped by ascending PID, with each PID's files in name order.
                foreach (var file in kv.Value.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    yield return (file, kv.Key);
                }
            }
        }
    }

    private static IEnumerable<string> SafeFiles(string dir, string pattern)
    {
        try
        {
            // A missing folder or any listing error gives no files rather than an exception.
            return Directory.Exists(dir) ? Directory.GetFiles(dir, pattern) : [];
        }
        catch
        {
            return [];
        }
    }

    private static string ReadAllShared(string path)
    {
        // Sharing read, write and delete lets files that other processes still hold open or are
        // rotating be read.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Decodes as UTF-8 unless a byte-order mark indicates another encoding.
        using var sr = new StreamReader(fs, new UTF8Encoding(false), true);
        return sr.ReadToEnd();
    }

    /// <summary>
    /// Keep only lines at/after the cutoff (stamped lines are compared with the local cutoff;
    /// continuation lines follow their owning entry's decision). Falls back to the whole text if no stamps parse.
    /// </summary>
    private static string FilterSince(string raw, DateTime cutoffLocal, DateTime cutoffUtc)
    {
        // Splitting on '\n' leaves any '\r' on each line; a line whose stamp fails to parse is
        // then treated as a continuation line.
        var lines = raw.Split('\n');
        if (!lines.Any(l => LogLineParser.TryParseStamp(l, out _, out _)))
        {
            // With no parseable stamp anywhere, the file cannot be windowed, so it is returned
            // whole.
            return raw;
        }
        var sb = new StringBuilder();
        // Starts false, so unstamped lines before the first stamp are dropped.
        var keep = false;
        for (var i = 0; i < lines.Length; i++)
        {
            if (LogLineParser.TryParseStamp(lines[i], out var stamp, out _))
            {
                // Each stamped line decides for itself and for the unstamped lines after it: with
                // stamps 10:00, 10:05 and a cutoff of 10:03, the 10:00 entry and its continuation
                // lines are dropped.
                keep = stamp >= cutoffLocal;
            }
            if (keep)
            {
                sb.Append(lines[i]);
                // A newline is added after every kept line except the file's last, so output that
                // stops at a dropped line still ends with '\n'.
                if (i < lines.Length - 1) sb.Append('\n');
            }
        }
        return sb.ToString();
    }

    private static string Unique(string name, HashSet<string> used)
    {
        var candidate = name;
        var n = 2;
        // On a collision, a number is inserted before the extension: "logs/app.log" becomes
        // "logs/app-2.log", then "logs/app-3.log"; numbers are always based on the original name.
        while (!used.Add(candidate))
        {
            var stem = Path.ChangeExtension(name, null) + "-" + (n++);
            candidate = stem + Path.GetExtension(name);
        }
        return candidate;
    }
}
