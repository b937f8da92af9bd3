using System.Globalization;
using System.Text;
using System.Text.Json;
using VALNOTRA.API.Paths;

namespace VALNOTRA.Bradetro.Ic;

/// <summary>
/// One picture of a zone, and what its pixels mean in world metres (the sidecars written by tools/Extract-ZoneMaps.ps1).
/// </summary>
public sealed class BradetroIcZoneMapLevel
{
    public string Style { get; set; }            // 'regular' (drawn by the client's cartographers) or 'heightmap'
    public string Image { get; set; }            // the filename inside zonemaps/ - coordinates cross the wire, never a path
    public int W { get; set; }                   // the picture's own pixel size - the box the coordinates below refer to
    public int H { get; set; }
    public double? HeightMin { get; set; }       // the world height of the picture's darkest pixel / brightest pixel
    public double? HeightMax { get; set; }
    public double[] X { get; set; }              // [left, right] in world metres, so the page needs no zone knowledge
    public double[] Z { get; set; }              // [top, bottom]

    /// <summary>World (x, z) to picture pixels.</summary>
    public (double px, double py) WorldToPixel(double worldX, double worldZ)
    {
        // Linear map from the world bounds to the picture box. With X = [-1000, 1000] and W =
        // 2048, world x 0 gives pixel 1024. With Z = [500, -500] and H = 1024, world z 0 gives
        // 512. Points outside the bounds land outside the picture.
        return ((worldX - X[0]) / (X[1] - X[0]) * W, (worldZ - Z[0]) / (Z[1] - Z[0]) * H);
    }
}

/// <summary>
/// All zone pictures from the extraction manifest.
///
/// The manifest is committed at Scripts/Bradetro/EQ2/UI/IC/zonemaps/zonemaps.json; the pictures sit beside it.
///
/// Keys are the EQ2 short names, almost always but not always the same as the shipped zone file's name.
/// </summary>
public sealed class BradetroIcZoneMaps
{
    /// <summary>
    /// Joined to each content root with Path.Combine.
    /// </summary>
    public const string ManifestRelative = "Scripts\\Bradetro\\EQ2\\UI\\IC\\zonemaps\\zonemaps.json";
    public const string UrlPrefix = "zonemaps/";
    public const int MaxImageBytes = 1_500_000;          // the cap on one picture file
    public const int MaxZoneBytes = 3_000_000;           // the cap on all pictures of one zone, so one answer stays a comfortable message
    private readonly Dictionary<string, List<BradetroIcZoneMapLevel>> _zones = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _answers = new(StringComparer.OrdinalIgnoreCase);   // each zone's ready tail, computed once per process

    /// <summary>The picture folder. A deploy that ships no pictures leaves it null and every image is treated as missing.</summary>
    public string ImageDir { get; set; }

    /// <summary>Where a problem with one zone's pictures goes. Null discards.</summary>
    public Action<string> Log { get; set; }

    public static BradetroIcZoneMaps Parse(string manifestJson) => Parse(manifestJson, null);

    public static BradetroIcZoneMaps Parse(string manifestJson, string imageDir)
    {
        var maps = new BradetroIcZoneMaps { ImageDir = imageDir };
        if (string.IsNullOrWhiteSpace(manifestJson)) return maps;
        try
        {
            using var doc = JsonDocument.Parse(manifestJson);
            // A manifest without a "zones" object yields an empty set, not an error.
            if (!doc.RootElement.TryGetProperty("zones", out var zones) || zones.ValueKind != JsonValueKind.Object) return maps;
            foreach (var z in zones.EnumerateObject())
            {
                var list = new List<BradetroIcZoneMapLevel>();
                if (z.Value.ValueKind != JsonValueKind.Array) continue;
                foreach (var l in z.Value.EnumerateArray())
                {
                    var level = new BradetroIcZoneMapLevel
                    {
                        Style = Str(l, "style"), Image = Str(l, "image"), W = Int(l, "w"), H = Int(l, "h"),
                        HeightMin = Dbl(l, "heightMin"), HeightMax = Dbl(l, "heightMax"), X = Pair(l, "x"), Z = Pair(l, "z"),
                    };
                    // Levels without an image, without a positive size, or with equal bounds on an
                    // axis are skipped. The bounds check also keeps WorldToPixel from dividing by
                    // zero.
                    if (string.IsNullOrEmpty(level.Image) || level.W <= 0 || level.H <= 0 || level.X == null || level.Z == null
                        || level.X[0] == level.X[1] || level.Z[0] == level.Z[1]) continue;
                    if (level.Image.IndexOfAny(new[] { '/', '\\', ':' }) >= 0) continue;   // a filename only: the page never receives a path
                    list.Add(level);
                }
                // A zone with no usable level is not added, so Levels reports it as unknown.
                if (list.Count > 0) maps._zones[z.Name] = list;
            }
        }
        catch (JsonException) { /* a mangled manifest must not stop the tab - the maps are a picture, not the work */ }
        return maps;
    }

    /// <summary>The app's maps: the committed manifest and the pictures beside it. Missing or unreadable data pictures nothing, never an error.</summary>
    public static BradetroIcZoneMaps ForRuntime()
    {
        try
        {
            foreach (var content in YsPaths.ContentRoots)
            {
                var manifest = Path.Combine(content, ManifestRelative.Replace('\\', Path.DirectorySeparatorChar));
                // The first content root holding the manifest wins. Its folder becomes the picture
                // folder.
                if (File.Exists(manifest)) return Parse(File.ReadAllText(manifest, Encoding.UTF8), Path.GetDirectoryName(manifest));
            }
        }
        catch (Exception) { /* the maps are a picture, never the work */ }
        return new BradetroIcZoneMaps();
    }

    public int ZoneCount => _zones.Count;

    public IReadOnlyList<BradetroIcZoneMapLevel> Levels(string zoneShortName)
    {
        // Lookup trims the name and ignores case. A blank name gives an empty list.
        return string.IsNullOrWhiteSpace(zoneShortName) || !_zones.TryGetValue(zoneShortName.Trim(), out var l)
            ? Array.Empty<BradetroIcZoneMapLevel>() : l;
    }

    /// <summary>
    /// The document the ic-zonemap poll answers with: a complete answer says ok:true and carries every level's picture;
    /// anything missing, unreadable or too big says ok:false with a reason the page puts on the plot.
    /// </summary>
    public string Json(int seq, string zoneShortName)
    {
        var inv = CultureInfo.InvariantCulture;
        var head = "{\"seq\":" + seq.ToString(inv) + ",\"zone\":" + JsonSerializer.Serialize(zoneShortName ?? "");
        var key = (zoneShortName ?? "").Trim();
        string tail;
        // The build runs under the lock, so concurrent first requests for a zone encode its
        // pictures once.
        lock (_answers)
        {
            // The pictures of a zone are fixed for the process lifetime, so the decode-and-encode runs once per zone,
            // not once per question. The per-request part is just the seq. An unknown zone is not cached.
            if (!_answers.TryGetValue(key, out tail))
            {
                tail = BuildTail(key);
                // Refusals for a known zone, such as over the cap or a missing file, are cached as
                // well. They stay until the process restarts.
                if (Levels(key).Count > 0) _answers[key] = tail;
            }
        }
        return head + tail;
    }

    private string BuildTail(string zone)
    {
        var inv = CultureInfo.InvariantCulture;
        var levels = Levels(zone);
        if (levels.Count == 0) return ",\"ok\":false}";
        long total = 0;
        foreach (var l in levels)
        {
            // A missing file adds nothing to the total. DataUri reports it per level.
            try { total += new FileInfo(Path.Combine(ImageDir ?? "", l.Image)).Length; } catch { /* a missing file is reported per level below */ }
        }
        // Three pictures of 1,200,000 bytes are each under the per-image cap, but together they
        // make 3,600,000, so the whole zone is refused.
        if (total > MaxZoneBytes)
        {
            // the whole zone over the cap, not one image
            var why = $"the pictures of the zone are {total} bytes, over the {MaxZoneBytes} byte cap";
            Log?.Invoke($"[ic-zonemap] {zone}: the zone pictures are not sent ({why}); the Map keeps the plain plot");
            return ",\"ok\":false,\"reason\":" + JsonSerializer.Serialize(why) + "}";
        }

        // Capacity is only a starting guess; the builder grows as needed.
        var sb = new StringBuilder(levels.Count * 4 * 1024);
        sb.Append(",\"ok\":true,\"levels\":[");
        for (var i = 0; i < levels.Count; i++)
        {
            var l = levels[i];
            var uri = DataUri(zone, l, out var why);
            if (uri == null)
            {
                Log?.Invoke($"[ic-zonemap] {zone}: the zone picture '{l.Image}' is not sent ({why}); the Map keeps the plain plot");
                // One failing level refuses the whole zone. A partial list of levels is never
                // sent.
                return ",\"ok\":false,\"reason\":" + JsonSerializer.Serialize(why) + "}";
            }

            if (i > 0) sb.Append(',');
            sb.Append("{\"style\":").Append(JsonSerializer.Serialize(l.Style ?? ""))
              .Append(",\"image\":").Append(JsonSerializer.Serialize(uri))
              .Append(",\"w\":").Append(l.W.ToString(inv)).Append(",\"h\":").Append(l.H.ToString(inv))
              .Append(",\"x\":[").Append(l.X[0].ToString("0.###", inv)).Append(',').Append(l.X[1].ToString("0.###", inv)).Append("]")
              .Append(",\"z\":[").Append(l.Z[0].ToString("0.###", inv)).Append(',').Append(l.Z[1].ToString("0.###", inv)).Append("]");
            // Heights are sent only when the manifest gave them.
            if (l.HeightMin.HasValue) sb.Append(",\"hMin\":").Append(l.HeightMin.Value.ToString("0.###", inv));
            if (l.HeightMax.HasValue) sb.Append(",\"hMax\":").Append(l.HeightMax.Value.ToString("0.###", inv));
            sb.Append('}');
        }
        return sb.Append("]}").ToString();
    }

    private string DataUri(string zone, BradetroIcZoneMapLevel l, out string why)
    {
        why = null;
        try
        {
            if (string.IsNullOrEmpty(ImageDir)) { why = "no picture folder"; return null; }
            var path = Path.Combine(ImageDir, l.Image);
            var file = new FileInfo(path);
            if (!file.Exists) { why = "the picture file is missing"; return null; }
            if (file.Length > MaxImageBytes) { why = $"the picture is {file.Length} bytes, over the {MaxImageBytes} byte cap"; return null; }
            var ext = file.Extension.ToLowerInvariant();
            // The extension alone decides the type; only PNG and JPEG are sent.
            var mime = ext == ".png" ? "image/png" : ext is ".jpg" or ".jpeg" ? "image/jpeg" : null;
            if (mime == null) { why = $"the picture type '{ext}' is not sent"; return null; }
            // Base64 grows the data by 4/3, so a picture at the 1,500,000-byte cap becomes
            // 2,000,000 characters.
            return "data:" + mime + ";base64," + Convert.ToBase64String(File.ReadAllBytes(path));
        }
        catch (Exception ex)
        {
            why = $"the picture could not be read: {ex.Message}";
            return null;
        }
    }

    private static string Str(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// An absent or non-integer value reads as 0, which then fails the size check in Parse.
    /// </summary>
    private static int Int(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;
    private static double? Dbl(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    private static double[] Pair(JsonElement e, string n)
    {
        // Exactly two numbers, or the pair is null and the level is skipped.
        if (!e.TryGetProperty(n, out var v) || v.ValueKind != JsonValueKind.Array || v.GetArrayLength() != 2) return null;
        var d = new double[2];
        var i = 0;
        foreach (var x in v.EnumerateArray())
        {
            if (x.ValueKind != JsonValueKind.Number) return null;
            d[i++] = x.GetDouble();
        }
        return d;
    }
}
