using System.Text.Json;

namespace VALNOTRA.Bradetro.Ic;

/// <summary>The manager's catalog: one consistent snapshot of the library with per-file content facts.</summary>
public sealed class BradetroIcLibrary
{
    private readonly BradetroIcFileStore _store;
    private readonly IBradetroIcFormat _format;
    private readonly Dictionary<string, Info> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    /// <summary>
    /// Starts true so the first EnsureFresh builds a catalog instead of returning early.
    /// </summary>
    private volatile bool _dirty = true;
    /// <summary>
    /// Valid empty catalog until the first build. A first build over an empty folder writes exactly
    /// this text, so that EnsureFresh returns false.
    /// </summary>
    private string _json = "{\"files\":[]}";

    public BradetroIcLibrary(BradetroIcFileStore store, IBradetroIcFormat format = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // Without an injected format, files are summarized by the instance format.
        _format = format ?? new BradetroIcYsInstanceFormat(null);
    }

    public BradetroIcFileStore Store => _store;

    /// <summary>The last built catalog JSON.</summary>
    public string Json { get { lock (_gate) return _json; } }

    /// <summary>Something changed the library (a save, a deletion, a shipped-content swap). The next snapshot will check disk.</summary>
    public void MarkDirty() => _dirty = true;

    /// <summary>
    /// Bring the catalog up to date IF something changed since the last build. Returns whether the published catalog
    /// changed - the manager broadcasts only then (a poll that changed nothing sends nothing).
    /// </summary>
    public bool EnsureFresh()
    {
        if (!_dirty) return false;
        // Cleared before the listing, so a MarkDirty that arrives during the build sets it again
        // and the next tick rebuilds.
        _dirty = false;
        IReadOnlyList<BradetroIcFileEntry> list;
        try { list = _store.List(); }
        catch { _dirty = true; return false; }                     // the folder vanished; keep the old catalog, try again next tick

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var buffer = new MemoryStream();
        string built;
        using (var w = new Utf8JsonWriter(buffer))
        {
            w.WriteStartObject();
            w.WriteStartArray("files");
            foreach (var e in list)
            {
                // Every listed path is recorded so its cache entry survives the pruning below.
                seen.Add(e.Path);
                var info = Get(e);
                w.WriteStartObject();
                w.WriteString("id", e.Id);
                w.WriteString("name", e.Name);
                w.WriteString("group", e.Group);
                w.WriteBoolean("shipped", e.Shipped);
                w.WriteNumber("bytes", e.Bytes);
                w.WriteString("zone", info.Zone ?? "");
                w.WriteNumber("exec", info.Exec);                  // will actually run
                w.WriteNumber("total", info.Total);
                w.WriteNumber("unmapped", info.Unmapped);          // steps the author wrote that nothing can run
                w.WriteNumber("manual", info.Manual);
                w.WriteNumber("consequential", info.Consequential);
                w.WriteNumber("errors", info.Errors);
                w.WriteNumber("warnings", info.Warnings);
                if (info.FirstProblem != null) w.WriteString("problem", info.FirstProblem);
                w.WriteString("title", info.Title ?? "");
                w.WriteString("difficulty", info.Difficulty ?? "");
                w.WriteString("expansion", info.Expansion ?? "");
                w.WriteStartObject("prov");
                w.WriteString("family", info.Prov.Family ?? "");
                w.WriteString("source", info.Prov.SourceFile ?? "");
                w.WriteString("author", info.Prov.Author ?? "");
                w.WriteString("version", info.Prov.Version ?? "");
                w.WriteString("from", info.Prov.DerivedFrom ?? "");
                w.WriteEndObject();
                w.WriteStartObject("unmappedKinds");
                foreach (var kv in info.UnmappedKinds) w.WriteNumber(kv.Key, kv.Value);
                w.WriteEndObject();
                w.WriteStartArray("steps");
                foreach (var (id, kind, path, note) in info.Outline)
                {
                    w.WriteStartObject();
                    w.WriteString("id", id);
                    w.WriteString("kind", kind);
                    w.WriteString("path", path ?? "");
                    if (!string.IsNullOrEmpty(note)) w.WriteString("note", note);   // Kind plus Note is how the page says a step is on hold
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            w.WriteEndArray();                                     // files
            w.WriteEndObject();
        }
        // The text is built outside the lock. Only the compare-and-swap of the published catalog
        // holds it.
        built = System.Text.Encoding.UTF8.GetString(buffer.ToArray());
        // Forget facts for files no longer listed, so the cache only ever holds current paths.
        foreach (var stale in _cache.Keys.Where(k => !seen.Contains(k)).ToList()) _cache.Remove(stale);
        lock (_gate)
        {
            if (string.Equals(built, _json, StringComparison.Ordinal)) return false;   // nothing the page can see changed
            _json = built;
            return true;
        }
    }

    private Info Get(BradetroIcFileEntry e)
    {
        // A hit needs both the timestamp and the size to match. A change to either re-reads and
        // re-summarizes the file.
        if (_cache.TryGetValue(e.Path, out var hit) && hit.Mtime == e.ModifiedUtc && hit.Bytes == e.Bytes) return hit;
        var fresh = new Info { Mtime = e.ModifiedUtc, Bytes = e.Bytes };
        try
        {
            var s = _format.Summarize(File.ReadAllText(e.Path), e.Path);
            fresh.Exec = s.Executable;
            fresh.Total = s.Total;
            fresh.Zone = s.Zone;
            fresh.Errors = s.Errors;
            fresh.Warnings = s.Warnings;
            fresh.FirstProblem = s.Problem;
            fresh.Outline = s.Outline;
            fresh.Prov = s.Provenance ?? new BradetroIcProvenance();
            fresh.Unmapped = s.Unmapped;
            fresh.Manual = s.Manual;
            fresh.Consequential = s.Consequential;
            fresh.UnmappedKinds = s.UnmappedKinds;
            fresh.Title = s.Title;
            fresh.Difficulty = s.Difficulty;
            fresh.Expansion = s.Expansion;
        }
        catch (Exception ex) { fresh.Errors = 1; fresh.FirstProblem = ex.Message; }
        _cache[e.Path] = fresh;
        return fresh;
    }

    /// <summary>Cached facts about one file; recomputed only when it changes on disk.</summary>
    private sealed class Info
    {
        public DateTime Mtime;
        public long Bytes;
        public int Exec, Total, Errors, Warnings, Unmapped;
        public int Manual, Consequential;
        public string Zone, FirstProblem;
        public string Title, Difficulty, Expansion;   // the file's own words about itself; null/empty when it states none
        public List<(string, string, string, string)> Outline = new();   // the step outline (id, kind, path, note) for the page's counter line and tree
        public BradetroIcProvenance Prov = new();
        public SortedDictionary<string, int> UnmappedKinds = new(StringComparer.Ordinal);
    }
}
