using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using VALNOTRA.API.Paths;

namespace VALNOTRA.Bradetro.Ic;

//
//   Bradetro Instance Composer:
//   the filesystem half of the template manager. Two roots: the SHIPPED root is the
//   app-bundled <YsAppRoot>/data/templates/instances folder (read-only), the USER root
//   is the roaming <YsPaths.UserDataDir>/Instances folder (read/write). Every request
//   path is confined to its root.
//
//   PreserveUnknown is the save-safety contract: IcParser (the runtime parser) drops
//   any key/action it does not know, so round-tripping a composite file through it
//   would silently delete the newer designer's data. Save takes the form's output and
//   carries over from the on-disk file what the form does not know.
//
public sealed class BradetroIcFileStore
{
    public const string ShippedPrefix = "shipped:", UserPrefix = "user:", Suffix = ".ysinstance.json";

    public BradetroIcFileStore(string shippedRoot, string userRoot, string pattern = null)
    {
        Pattern = pattern ?? "*" + Suffix;
        ShippedRoot = shippedRoot;
        // Only the user root is required. A null shipped root lists nothing, and Under resolves
        // nothing against it.
        UserRoot = userRoot ?? throw new ArgumentNullException(nameof(userRoot));
    }

    public string Pattern { get; }
    public string ShippedRoot { get; }
    public string UserRoot { get; }

    // ---- the live roots --------------------------------------
    public static BradetroIcFileStore ForRuntime() =>
        new(YsInstanceLibrary.DefaultRoot(), Path.Combine(YsPaths.UserDataDir, "Instances"));

    /// <summary>
    /// One lock per store instance covers listing, reads and every write. It does nothing against
    /// other processes or other instances on the same roots.
    /// </summary>
    private object _gate = new object();

    public IReadOnlyList<BradetroIcFileEntry> List()
    {
        lock (_gate)
        {
            List<BradetroIcFileEntry> into = new();
            Scan(ShippedRoot, true, into);
            Scan(UserRoot, false, into);
            // groups, then names; on a tie the shipped file comes first
            return into
                .OrderBy(e => e.Group, StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.Shipped ? 0 : 1)
                .ToList();
        }
    }

    // Enumerate while another thread deletes is an InvalidOperationException; one such file
    // must not drop the whole listing, let alone kill the app.
    private void Scan(string root, bool shipped, List<BradetroIcFileEntry> into)
    {
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return;
        IEnumerable<string> files;
        try
        {
            // ToList forces the whole enumeration inside the try, so an error raised while walking
            // the tree is caught here and not in the loop.
            files = Directory.EnumerateFiles(root, Pattern, SearchOption.AllDirectories).ToList();
        }
        catch
        {
            return;
        }
        foreach (string path in files)
            try
            {
                string rel = Path.GetRelativePath(root, path).Replace('\\', '/');
                FileInfo fi = new(path);
                int slash = rel.LastIndexOf('/');
                into.Add(new BradetroIcFileEntry
                {
                    Id = (shipped ? ShippedPrefix : UserPrefix) + rel,
                    Name = BaseName(rel),
                    Group = slash < 0 ? "" : rel[..slash],
                    Shipped = shipped,
                    Path = path,
                    Bytes = fi.Length,
                    ModifiedUtc = fi.LastWriteTimeUtc
                });
            }
            catch
            {
            } // one unreadable file does not drop the listing
    }

    /// <summary>
    /// This rescans both roots on every call. Ids compare case-insensitively.
    /// </summary>
    public BradetroIcFileEntry Find(string id) => List().FirstOrDefault(e =>
        string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));

    public string Read(string id)
    {
        string path = ResolveExisting(id);
        if (path == null) return null;
        try
        {
            lock (_gate) return File.ReadAllText(path);
        }
        catch
        {
            return null;
        }
    }

    // Shipped files are read-only. Save accepts a user file only.
    public string Save(string id, string json, out string error)
    {
        error = null;
        // A shipped id is refused here with its own message, before ResolveUser can try to treat
        // it as a user path.
        if (id != null && id.StartsWith(ShippedPrefix, StringComparison.OrdinalIgnoreCase))
        {
            error = "shipped files are read-only (duplicate it first)";
            return null;
        }
        string path = ResolveUser(id, out error);
        if (path == null) return null;
        string afterSanitize;
        try
        {
            // An existing file is the merge base, so keys the form does not know survive the save.
            // A new file is only normalised. Both paths throw JsonException on a non-object root,
            // and the catch below reports it as invalid JSON.
            afterSanitize = File.Exists(path) ? PreserveUnknown(File.ReadAllText(path), json) : Normalize(json);
            JsonObject merged = JsonNode.Parse(afterSanitize) as JsonObject;
            string schema = merged?["schema"] is JsonValue sv && sv.TryGetValue<string>(out string s) ? s : null;
            if (schema != null && !string.Equals(schema, "ys.instance/1", StringComparison.Ordinal))
            {
                error = "not saved: schema is \"" + schema + "\" (only ys.instance/1 files are written)";
                return null;
            }
            if (schema == null)
            {
                // The schema key goes first so it leads the written file. It is added only when
                // missing, because any other schema was refused above.
                merged.Insert(0, "schema", "ys.instance/1");
                afterSanitize = Serialize(merged);
            }
        }
        catch (Exception e)
        {
            error = "invalid JSON: " + e.Message;
            return null;
        }
        // Nothing is written until the schema check has passed.
        if (!WriteAtomic(path, afterSanitize, out error)) return null;
        return UserId(path);
    }

    public Task<(string id, string error)> SaveAsync(string id, string json) =>
        Task.Run(() => (Save(id, json, out string e), e));

    // Duplicate: copy into the user's own folder, give it provenance so the
    // new editor knows where it came from, and never touch the source.
    public string Duplicate(string id, string newName, out string error)
    {
        error = null;
        string source = ResolveExisting(id);
        if (source == null)
        {
            error = "file not found";
            return null;
        }
        string group = GroupOf(id);
        // The copy goes into the same group folder under the user root as the source. With no name
        // given it becomes "<name> (copy)".
        string path = UniqueUserPath(group, string.IsNullOrWhiteSpace(newName) ? BaseName(source) + " (copy)" : newName, out error);
        if (path == null) return null;
        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string text = File.ReadAllText(source);
                string stamped = null;
                try
                {
                    // If the source cannot be parsed as an object, stamping fails and the file is
                    // copied byte for byte instead.
                    stamped = RecordSource(text, id, BaseName(source));
                }
                catch
                {
                }

                if (stamped != null)
                    File.WriteAllText(path, stamped, new System.Text.UTF8Encoding(false));
                else
                    File.Copy(source, path, false);
            }
        }
        catch (Exception e)
        {
            error = e.Message;
            return null;
        }
        return UserId(path);
    }

    // own files only (shipped files are duplicated before they can be edited)
    public string Rename(string id, string newName, out string error)
    {
        error = null;
        // Unlike Save, rename needs an explicit user: prefix.
        if (!IsUserId(id))
        {
            error = "only your own files can be renamed";
            return null;
        }
        string source = ResolveUser(id, out error);
        if (source == null || !File.Exists(source))
        {
            error ??= "file not found";
            return null;
        }
        // The new name stays in the same group, so renaming cannot move a file between folders.
        string target = UniqueUserPath(GroupOf(id), newName, out error);
        if (target == null) return null;

        // LayoutPath only resolves while the file exists, so the old layout path has to be taken
        // before the move.
        string oldLayout = LayoutPath(id);
        try
        {
            // File.Move does not overwrite. If a file took the target name after UniqueUserPath
            // chose it, the rename fails here instead of replacing that file.
            lock (_gate) File.Move(source, target);
        }
        catch (Exception e)
        {
            error = e.Message;
            return null;
        }

        string newId = UserId(target);
        try
        {
            string newLayout = LayoutPath(newId);
            // The layout follows only when nothing already sits at the new layout path. If this
            // step fails, the file stays renamed.
            if (oldLayout != null && newLayout != null && File.Exists(oldLayout) && !File.Exists(newLayout))
                lock (_gate) File.Move(oldLayout, newLayout);
        }
        catch
        {
        } // best effort


        return newId;
    }

    public bool Delete(string id, out string error)
    {
        error = null;
        if (!IsUserId(id))
        {
            error = "only your own files can be deleted";
            return false;
        }
        string path = ResolveUser(id, out error);
        if (path == null) return false;
        if (!File.Exists(path))
        {
            error = "file not found";
            return false;
        }
        try
        {
            // As in Rename, the layout path is computed while the file still exists.
            string layout = LayoutPath(id);
            lock (_gate)
            {
                File.Delete(path);
                if (layout != null && File.Exists(layout)) File.Delete(layout);
            }

            return true;
        }
        catch (Exception e)
        {
            error = e.Message;
            return false;
        }
    }

    public string LayoutPath(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        bool shipped = id.StartsWith(ShippedPrefix, StringComparison.OrdinalIgnoreCase);
        if (!shipped && !IsUserId(id)) return null;
        if (ResolveExisting(id) == null) return null;
        // For example, "user:a/b.ysinstance.json" gives <UserRoot>/a/b.layout.json, and
        // "shipped:a/b.ysinstance.json" gives <UserRoot>/.layouts/shipped/a/b.layout.json. Layouts
        // for shipped files live under the user root because the shipped root is read-only. Layout
        // files never match Pattern, so they are not listed.
        string stem = id[(id.IndexOf(':') + 1)..];
        if (stem.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase))
            stem = stem[..^Suffix.Length];
        else if (stem.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            stem = stem[..^5];

        return Under(UserRoot, (shipped ? ".layouts/shipped/" : "") + stem + LayoutSuffix);
    }

    public const string LayoutSuffix = ".layout.json", LayoutFolder = ".layouts";

    public string ReadLayout(string id)
    {
        string path = LayoutPath(id);
        if (path == null) return null;
        try
        {
            lock (_gate) return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch
        {
            return null;
        }
    }

    public const int MaxLayoutChars = 512 * 1024;

    public bool SaveLayout(string id, string json, out string error)
    {
        error = null;
        string path = LayoutPath(id);
        if (path == null)
        {
            error = "file not found";
            return false;
        }
        // The limit counts UTF-16 chars: 512 * 1024 = 524288.
        if (string.IsNullOrEmpty(json) || json.Length > MaxLayoutChars)
        {
            error = "layout too large or empty";
            return false;
        }
        try
        {
            using (JsonDocument j = JsonDocument.Parse(json))
            {
                if (j.RootElement.ValueKind != JsonValueKind.Object)
                {
                    error = "layout must be a JSON object";
                    return false;
                }
            }
        }
        catch (Exception e)
        {
            error = "invalid JSON: " + e.Message;
            return false;

        }
        return WriteAtomic(path, json, out error);
    }

    // ---- import / export ------------------------------------
    //
    // A file chosen outside the roots is read once and copied in; it never becomes a
    // dependency.
    //
    // Import checks the shape, not just "is this JSON": a JB project is converted, a
    // ys.instance/1 file is copied, and any other schema is refused with the reason.
    // Routed by shape, not extension.
    public string Import(string externalPath, string group, out string error)
    {
        error = null;
        try
        {
            if (string.IsNullOrWhiteSpace(externalPath) || !File.Exists(externalPath))
            {
                error = "file not found";
                return null;
            }
            string json = File.ReadAllText(externalPath);
            string name = Path.GetFileName(externalPath);
            JsonObject o = JsonNode.Parse(json, null, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true
            }) as JsonObject;
            if (o == null)
            {
                error = "not a JSON object";
                return null;
            }
            string schema = o["schema"] is JsonValue sv && sv.TryGetValue<string>(out string s) ? s : null;
            // Conversion is tried only when schema is absent. A file that has a schema and also
            // has steps goes to the schema check below.
            if (schema == null && LooksLikeJb(o))
            {
                // The date is formatted with the invariant culture, so the stamp is yyyy-MM-dd on
                // every locale.
                YsConvertResult r = YsInstanceConverter.ConvertJb(IcJbReader.Parse(json, name),
                    DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                string path = UniqueUserPath(group ?? "", BaseName(Path.GetFileName(r.OutRelPath)), out error);
                if (path == null) return null;
                return WriteAtomic(path, YsInstanceConverter.Serialize(r.Document), out error)
                    ? UserId(path) : null;
            }

            if (!string.Equals(schema, "ys.instance/1", StringComparison.Ordinal))
            {
                error = "not a ys.instance/1 instance file (schema is "
                        + (schema == null ? "missing" : "\"" + schema + "\"") + ")";
                return null;
            }
            string target = UniqueUserPath(group ?? "", BaseName(externalPath), out error);
            if (target == null) return null;
            // An accepted file is written as read, comments and formatting included, without
            // normalising.
            return WriteAtomic(target, json, out error)
                ? UserId(target) : null;
        }
        catch (Exception e)
        {
            error = e.Message;
            return null;
        }
    }

    // A JB project: a non-empty "steps" array whose first step has a string "type".
    private static bool LooksLikeJb(JsonObject o) =>
        o["steps"] is JsonArray steps
        && steps.Count > 0 && steps[0] is JsonObject first
        && first["type"] is JsonValue tv
        && tv.TryGetValue<string>(out _);

    public bool Export(string id, string destPath, out string error)
    {
        error = null;
        string source = ResolveExisting(id);
        if (source == null)
        {
            error = "file not found";
            return false;
        }
        try
        {
            if (string.IsNullOrWhiteSpace(destPath))
            {
                error = "no destination";
                return false;
            }
            string parent = Path.GetDirectoryName(Path.GetFullPath(destPath));
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
            // The destination is not confined to any root, and an existing file there is
            // overwritten.
            lock (_gate) File.Copy(source, destPath, true);
            return true;
        }
        catch (Exception e)
        {
            error = e.Message;
            return false;
        }
    }

    //
    //   Everything in the on-disk file that this version's form does not know: unknown
    //   top-level keys, the provenance/conversionNotes/travel blocks, and step keys this
    //   build has no schema entry for (those live INSIDE step objects, so they are merged
    //   per step).
    //
    //   Overlay order: the form's own output can never be undone by an older file, so
    //   only keys the form's output lacks come from the old file.
    //
    public static string PreserveUnknown(string baseJson, string editedJson)
    {
        JsonDocumentOptions opt = new()
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };
        JsonObject edited = JsonNode.Parse(editedJson, null, opt) as JsonObject
                            ?? throw new JsonException("root must be a JSON object");
        JsonObject basis = null;
        try
        {
            basis = JsonNode.Parse(baseJson, null, opt) as JsonObject;
        }
        catch
        {
        } // an unreadable base is just replaced
        if (basis != null)
        {
            // A top-level key the parser knows but the form left out counts as removed by the form
            // and is not carried over.
            MergeObject(basis, edited, true);
            // These blocks come back from the old file whether or not the parser lists them as
            // known, unless the form sent its own copy.
            foreach (string k in KeepBlocks)
                if (!edited.ContainsKey(k) && basis.TryGetPropertyValue(k, out JsonNode v))
                    edited[k] = v?.DeepClone();
        }
        return Serialize(edited);
    }

    //
    //   Stamp a copy with where it came from, so it can later be told apart from a clean
    //   duplicate.
    //
    public static string RecordSource(string json, string sourceId, string sourceName)
    {
        JsonObject o = JsonNode.Parse(json, null, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true
        }) as JsonObject ?? throw new JsonException("root must be a JSON object");
        // merge into an existing provenance block, never overwrite it
        if (o["provenance"] is not JsonObject prov)
            o["provenance"] = prov = new JsonObject();
        // Other keys of an existing provenance block are kept. derivedFrom itself is replaced, so
        // a copy of a copy records only its immediate source.
        prov["derivedFrom"] = new JsonObject
        {
            ["id"] = sourceId, ["name"] = sourceName,
            ["on"] = DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
        };
        return Serialize(o);
    }

    public static string BaseName(string path)
    {
        string s = Path.GetFileName(path ?? "");
        // "a/b.ysinstance.json" gives "b", and "c.json" gives "c".
        return s.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase) ? s[..^Suffix.Length] : Path.GetFileNameWithoutExtension(s);
    }

    // ``basis`` = the file on disk now; ``edited`` = what the form sends.
    //
    //  1. at the top level, a key the form's output lacks is carried over only when it
    //     is not one of the parser's known top keys.
    //
    //  2. the step lists are merged step by step (MergeSteps).
    //
    private static void MergeObject(JsonObject basis, JsonObject edited, bool top)
    {
        foreach (KeyValuePair<string, JsonNode> kv in basis)
        {
            if (edited.ContainsKey(kv.Key)) continue;
            bool unknown = top ? !IcParser.KnownTopKeys.Contains(kv.Key, StringComparer.OrdinalIgnoreCase)
                : !IsKnownStepKey(kv.Key);
            if (unknown) edited[kv.Key] = kv.Value?.DeepClone();
        }
        if (!top) return;
        foreach (string sl in StepLists)
            if (basis[sl] is JsonArray a && edited[sl] is JsonArray b)
                MergeSteps(a, b);
    }

    // A step key that belongs to the step schema of this build: an envelope member,
    // an arg of any registered kind, or a runtime action. Anything else, ``_`` keys by
    // definition, is unknown here.
    private static bool IsKnownStepKey(string key)
    {
        if (IcParser.KnownEnvelopeKeys.Contains(key, StringComparer.OrdinalIgnoreCase)) return true;
        // Envelope keys are checked first, so an envelope key that starts with "_" still counts as
        // known.
        if (key.StartsWith("_", StringComparison.Ordinal)) return false;
        return BradetroIcStepCatalog.Kinds.Any(k => k.Accepts(key))
               || IcParser.KnownActions.Contains(key, StringComparer.OrdinalIgnoreCase);
    }

    // Steps are matched by stepId, or by position when neither has one and the lists
    // are the same length.
    private static void MergeSteps(JsonArray basis, JsonArray edited)
    {
        for (var i = 0; i < edited.Count; i++)
        {
            if (edited[i] is not JsonObject es) continue;
            string id = es["stepId"] is JsonValue sv && sv.TryGetValue<string>(out string s) ? s : null;
            JsonObject os = null;
            if (id != null)
                os = basis.OfType<JsonObject>().FirstOrDefault(b =>
                    b["stepId"] is JsonValue bv && bv.TryGetValue<string>(out string t) && t == id);
            else if (i < basis.Count && basis.Count == edited.Count)
                os = basis[i] as JsonObject;
            if (os == null) continue;
            string doEd = es["do"] is JsonValue dv && dv.TryGetValue<string>(out string d) ? d : null;
            // A step without "do" is classed by its flow key, so wait/repeat/forEach steps can
            // still be matched as the same kind.
            doEd ??= FlowKind(es);
            string doBasis = os["do"] is JsonValue dv2 && dv2.TryGetValue<string>(out string d2) ? d2 : null;
            doBasis ??= FlowKind(os);
            // Two steps that both have no kind count as the same kind, because string.Equals
            // treats two nulls as equal.
            bool sameKind = string.Equals(doEd, doBasis, StringComparison.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, JsonNode> kv in os)
            {
                if (es.ContainsKey(kv.Key)) continue;
                // same step: keep what neither the catalogue nor the envelope knows;
                // different step: keep the ``_`` annotations only
                bool keep = sameKind
                    ? !BradetroIcStepCatalog.KnowsArg(doEd, kv.Key)
                      && !IcParser.KnownEnvelopeKeys.Contains(kv.Key, StringComparer.OrdinalIgnoreCase)
                    : kv.Key.StartsWith("_", StringComparison.Ordinal);
                if (keep) es[kv.Key] = kv.Value?.DeepClone();
            }
            // repeat/forEach body steps: merge recursively, the same per-position rules
            if (os["steps"] is JsonArray ob && es["steps"] is JsonArray eb)
                MergeSteps(ob, eb);
        }
    }

    private static string FlowKind(JsonObject s) => s.ContainsKey("wait") ? "wait"
        : s.ContainsKey("repeat") ? "repeat" : s.ContainsKey("forEach") ? "forEach" : null;

    // Whole-file sanitise, used when there is no file on disk to use as the base.
    public static string NormalizeJson(string json) => Normalize(json);

    // ---------------------------------------------------------------- internals

    // Round-trip through a reader that admits comments and trailing commas on input.
    private static string Normalize(string json)
    {
        JsonNode n = JsonNode.Parse(json, null, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true
        });
        if (n is not JsonObject) throw new JsonException("root must be a JSON object");
        return Serialize(n);
    }

    private static string Serialize(JsonNode node) => node.ToJsonString(new JsonSerializerOptions
    {
        WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    });

    // write-to-temp then move, so a crash mid-write cannot leave half a file; one writer
    // at a time so saves cannot interleave
    private bool WriteAtomic(string path, string text, out string error)
    {
        error = null;
        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The temp file sits beside the target so the final move stays on one volume. The
                // fixed ".tmp" name is shared by every writer of this path, which the lock
                // serialises within this instance.
                string temp = path + ".tmp";
                File.WriteAllText(temp, text, new System.Text.UTF8Encoding(false));
                // File.Replace needs an existing destination, so a brand-new file is moved into
                // place instead.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }

            return true;
        }
        catch (Exception e)
        {
            error = e.Message;
            return false;
        }
    }

    // ---- id/path plumbing -------------------------------------------------

    private static bool IsUserId(string id) => id != null && id.StartsWith(UserPrefix, StringComparison.OrdinalIgnoreCase);

    private static string GroupOf(string id)
    {
        // "user:a/b/c.ysinstance.json" gives "a/b", and a file at the root gives "".
        string rel = id[(id.IndexOf(':') + 1)..];
        int slash = rel.LastIndexOf('/');
        return slash < 0 ? "" : rel[..slash];
    }

    private string UserId(string fullPath) => UserPrefix + Path.GetRelativePath(UserRoot, fullPath).Replace('\\', '/');

    // An existing file named by an id, confined to its root.
    private string ResolveExisting(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        string root, rel;
        if (id.StartsWith(ShippedPrefix, StringComparison.OrdinalIgnoreCase))
        {
            root = ShippedRoot;
            rel = id[ShippedPrefix.Length..];
        }
        else if (IsUserId(id))
        {
            root = UserRoot;
            rel = id[UserPrefix.Length..];
        }
        else return null;


        string full = Under(root, rel);
        return full == null || !File.Exists(full) ? null : full;
    }

    // A path to write: the user's own folder only, always the native suffix.
    private string ResolveUser(string id, out string error)
    {
        error = null;
        // An id without the user prefix is taken as a bare relative name under the user root.
        // Rename and Delete refuse such ids before they get here.
        string rel = id == null ? null : IsUserId(id) ? id[UserPrefix.Length..] : id;
        if (string.IsNullOrWhiteSpace(rel))
        {
            error = "no file name";
            return null;
        }
        if (!rel.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase))
        {
            // "foo.json" becomes "foo.ysinstance.json", and "foo" gets the suffix appended.
            if (rel.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) rel = rel[..^5];
            rel += Suffix;
        }
        string full = Under(UserRoot, rel);
        if (full == null) error = "invalid file name";
        return full;
    }

    // null when ``rel`` is rooted, contains a colon, or escapes ``root``
    private static string Under(string root, string rel)
    {
        if (string.IsNullOrEmpty(root) || string.IsNullOrWhiteSpace(rel)) return null;
        try
        {
            // A colon is refused outright on every platform, even in a path that is not rooted.
            if (Path.IsPathRooted(rel) || rel.Contains(':')) return null;
            string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator keeps a sibling folder from passing. With root /d/Inst,
            // "../Inst2/x" resolves to /d/Inst2/x, which does not start with "/d/Inst/".
            string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full : null;
        }
        catch
        {
            return null;
        }
    }

    // A new user file that does not collide: "name.ysinstance.json", "name (2).ysinstance.json", ...
    private string UniqueUserPath(string group, string name, out string error)
    {
        error = null;
        string clean = SanitizeName(name);
        if (clean.Length == 0)
        {
            error = "empty file name";
            return null;
        }
        string g = (group ?? "").Replace('\\', '/').Trim('/');
        // n = 0 gives "name", n = 1 gives "name (2)", and the last try, n = 999, gives "name
        // (1000)".
        string Candidate(int n) => (g.Length > 0 ? g + "/" : "") + clean
                                   + (n == 0 ? "" : " (" + (n + 1) + ")") + Suffix;
        // After 1000 taken names the call gives up instead of looping.
        for (var n = 0; n < 1000; n++)
        {
            string full = Under(UserRoot, Candidate(n));
            if (full == null)
            {
                error = "invalid file name";
                return null;
            }
            if (!File.Exists(full)) return full;
        }
        error = "too many copies";
        return null;
    }

    public static string SanitizeName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        string s = name.Trim();
        if (s.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase)) s = s[..^Suffix.Length];
        else if (s.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) s = s[..^5];
        foreach (char c in Path.GetInvalidFileNameChars())
            s = s.Replace(c, ' ');
        while (s.Contains("  ")) s = s.Replace("  ", " ");
        // For example, "  Boss/Run .json" becomes "Boss Run". The text is trimmed, ".json" is
        // stripped, '/' becomes a space, and the trailing space is trimmed. Which characters get
        // replaced depends on the platform's invalid set.
        return s.Trim(' ', '.');
    }

    private static readonly string[] KeepBlocks = { "provenance", "conversionNotes", "travel" };
    private static readonly string[] StepLists = { "enter", "steps", "exit", "onWipe", "afterWipe" };
}
