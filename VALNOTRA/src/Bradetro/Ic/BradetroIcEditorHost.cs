using System.Text;
using System.Text.Json;

namespace VALNOTRA.Bradetro.Ic;

/// <summary>
/// The compiler page's server side, unit-testable without the app: the open document for the Docs view, the notes
/// upload, the validation verdict, and the last discovery answer.
///
/// Open() sends the file's normalized text for the view; saving validates the uploaded text and writes it back.
/// </summary>
public sealed class BradetroIcEditorHost
{
    /// <summary>
    /// Caps the decoded text. Its base64 is capped at 4,000,000 * 4 / 3 = 5,333,333 characters
    /// (integer division).
    /// </summary>
    public const int MaxChars = 4_000_000;                 // the cap on one uploaded text
    private readonly BradetroIcFileStore _store;
    private readonly Func<IcStep, IcStepSupport> _classify;
    private readonly Dictionary<string, StringBuilder> _parts = new(StringComparer.Ordinal);   // upload chunks by sid, capped
    private string _doc = "{\"id\":\"\",\"seq\":0}";
    private string _validation = "{\"sid\":\"\"}";
    private string _fill = "{\"seq\":0}";
    private int _fillSeq, _docSeq;
    public Func<string, (bool found, float x, float y, float z, string zone)> Locate { get; set; }   // injected: the runner on the game computer, a fake in tests

    // The zone pictures: after a request the full answer is served for ZoneMapFullMs, then only a small stub that says
    // it was sent, so the pictures do not travel with every poll.
    public BradetroIcZoneMaps ZoneMaps { get; set; }
    public long ZoneMapFullMs { get; set; } = 8000;
    public Func<long> Clock { get; set; } = () => Environment.TickCount64;
    /// <summary>
    /// Full answer until ZoneMapFullMs after the last request, then the stub. With a request at
    /// tick 100000 and 8000 ms, the full answer is served through tick 108000 (strict &gt;).
    /// </summary>
    public string ZoneMapJson => Clock() > _zoneMapFullUntil ? _zoneMapStub : _zoneMap;
    public bool ZoneMap(string zoneShortName)
    {
        // With no maps set, an empty set answers every zone with ok:false.
        var maps = ZoneMaps ?? new BradetroIcZoneMaps();
        // The stub shares this seq, so the page can tell it is the same answer it already
        // received.
        _zoneMap = maps.Json(++_zoneMapSeq, zoneShortName);
        _zoneMapStub = "{\"seq\":" + _zoneMapSeq.ToString() + ",\"zone\":" + JsonSerializer.Serialize(zoneShortName ?? "") + ",\"sent\":true}";
        _zoneMapFullUntil = Clock() + ZoneMapFullMs;
        // True means the zone is known. The pictures may still have been refused for size or a
        // missing file.
        return maps.Levels(zoneShortName).Count > 0;
    }
    private string _zoneMap = "{\"seq\":0}";
    private string _zoneMapStub = "{\"seq\":0}";
    private int _zoneMapSeq;
    private long _zoneMapFullUntil;

    public BradetroIcEditorHost(BradetroIcFileStore store, Func<IcStep, IcStepSupport> classify = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _classify = classify;
    }

    public string DocJson => _doc;
    public string ValidationJson => _validation;
    public string FillJson => _fill;

    /// <summary>Read a shipped or user file and hold its text for the next document poll. Returns whether it was found.</summary>
    public bool Open(string id)
    {
        var text = _store.Read(id);
        var entry = _store.Find(id);
        if (text == null || entry == null) return false;
        // If normalizing throws, the text is sent exactly as read.
        try { text = BradetroIcFileStore.NormalizeJson(text); } catch { /* left as authored */ }
        // seq rises on every open, so reopening the same id still reads as a new document.
        _doc = JsonSerializer.Serialize(new
        {
            seq = ++_docSeq, id, name = entry.Name, group = entry.Group, shipped = entry.Shipped, text,
        });
        return true;
    }

    /// <summary>Hold one chunk of an upload. A fresh sid (seq 0) starts a new accumulation, so a reload can retry.</summary>
    public bool Put(string sid, int seq, string b64)
    {
        if (string.IsNullOrEmpty(sid)) return false;
        StringBuilder b;
        // Only seq 0 is special: it or an unknown sid starts a fresh buffer, and later chunks are
        // appended in arrival order. At most 8 sids are held; a ninth evicts another sid, never
        // the one being written.
        if (seq == 0 || !_parts.TryGetValue(sid, out b)) { b = new StringBuilder(); _parts[sid] = b; if (_parts.Count > 8) _parts.Remove(_parts.Keys.First(k => k != sid)); }
        // Going over the cap drops everything held for this sid.
        if (b.Length + (b64?.Length ?? 0) > MaxChars * 4 / 3) { _parts.Remove(sid); return false; }   // base64 of an already-capped text
        b.Append(b64);
        return true;
    }

    private string Take(string sid)
    {
        if (!_parts.TryGetValue(sid, out var b)) return null;
        // The joined chunks are decoded as one string, so chunks may split anywhere. Bad base64
        // returns null, just like a missing sid.
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(b.ToString())); }
        catch (FormatException) { return null; }
    }

    /// <summary>Read an uploaded text; once it decodes, its chunks are dropped.</summary>
    public string TakeUpload(string sid)
    {
        if (string.IsNullOrEmpty(sid)) return null;
        var text = Take(sid);
        // Chunks are dropped only after a successful decode. A bad upload stays held until seq 0
        // replaces it or eviction removes it.
        if (text != null) _parts.Remove(sid);
        return text;
    }

    /// <summary>Parse and judge an uploaded text without saving. Returns whether it was OK.</summary>
    public bool Validate(string sid)
    {
        // Take rather than TakeUpload, so the chunks stay for a following Save.
        var text = Take(sid);
        if (text == null)
        {
            _validation = JsonSerializer.Serialize(new { sid, ok = false, errors = new[] { "upload incomplete" }, warnings = Array.Empty<string>(), steps = Array.Empty<object>(), unmapped = Array.Empty<object>() });
            return false;
        }
        var inst = BradetroIcInstanceFile.Load(text, "<editor>");
        var steps = new List<object>();
        if (_classify != null && inst.Ok)
        {
            foreach (var row in IcDryRun.Report(inst.File, _classify, runJsonChaining: true).Rows)
            {
                var un = inst.Unmapped.FirstOrDefault(u => u.Path == row.Path);
                // A dry-run row whose path is also unmapped is reported as manual and not
                // executable. Otherwise suppressedFail marks a step that cannot run but whose
                // effective onFail is "fail".
                if (un != null) steps.Add(new { path = row.Path, kind = row.Kind, executable = false, caveat = $"manual step - {un.Kind}: {un.Reason}", suppressedFail = false, manual = true });
                else steps.Add(new { path = row.Path, kind = row.Kind, executable = row.Support.Executable,
                    caveat = row.Support.Executable ? row.Support.Caveat : row.Support.Reason,
                    suppressedFail = !row.Support.Executable && string.Equals(row.EffectiveOnFail, "fail", StringComparison.OrdinalIgnoreCase) });
            }
        }
        var unmapped = inst.Unmapped.Select(u => new { path = u.Path, kind = u.Kind, reason = u.Reason, raw = u.Raw }).ToList();
        var issues = inst.Issues.Select(i => new { path = i.Path, type = i.Arg, severity = i.Severity, message = i.Message, suggestion = i.Suggestion, key = i.Key, args = i.Args, kind = i.Kind }).ToList();
        _validation = JsonSerializer.Serialize(new { sid, ok = inst.Ok, errors = inst.Errors, warnings = inst.Warnings, issues, unmapped, steps });
        return inst.Ok;
    }

    /// <summary>Save the uploaded text over a user file (gated on validation passing). Returns the new path, or null with the reason.</summary>
    public string Save(string id, string sid, out string error)
    {
        error = null;
        var text = Take(sid);
        if (text == null) { error = "upload incomplete"; return null; }
        // Save runs Validate again, which also replaces ValidationJson with this upload's verdict.
        if (!Validate(sid)) { error = "not saved: the file has errors"; return null; }
        var path = _store.Save(id, text, out error);
        // Chunks are kept when the store refuses, so the same sid can be saved again.
        if (path != null) _parts.Remove(sid);
        return path;
    }

    /// <summary>Ask the game computer for a position (and, for a zone line, its name). Returns whether it was found; the page reads FillJson.</summary>
    public bool Fill(string kind)
    {
        var (found, x, y, z, zoneName) = (false, 0f, 0f, 0f, (string)null);
        // A null Locate or one that throws both read as not found.
        try { (found, x, y, z, zoneName) = Locate?.Invoke(kind) ?? (false, 0f, 0f, 0f, (string)null); }
        catch { /* a failing lookup reads as not found */ }
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Coordinates use the invariant culture and at most six decimals, so 12.5f is written as
        // 12.5.
        _fill = found
            ? "{\"seq\":" + (++_fillSeq) + ",\"kind\":\"" + kind + "\",\"ok\":true,\"x\":" + x.ToString("0.######", inv) + ",\"y\":" + y.ToString("0.######", inv) + ",\"z\":" + z.ToString("0.######", inv) + ",\"name\":" + System.Text.Json.JsonSerializer.Serialize(zoneName ?? "") + "}"
            : "{\"seq\":" + (++_fillSeq) + ",\"kind\":\"" + kind + "\",\"ok\":false}";
        return found;
    }
}
