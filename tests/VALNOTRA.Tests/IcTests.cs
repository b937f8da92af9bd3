using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;
using VALNOTRA.Bradetro.Ic;
using VALNOTRA.Desktop.Ic;
using VALNOTRA.Desktop.Services;
using Xunit;

namespace VALNOTRA.Tests;

[Collection(nameof(LaunchTests))]   // the fill test sets YS_WINDOW_TABLE and starts a stand-in client: never beside a launch
public sealed class IcTests : IDisposable
{
    private static readonly string GameDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../../stubs/GameClient/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0"));
    private readonly string _root = Directory.CreateTempSubdirectory("ic-").FullName;
    public void Dispose() { try { Directory.Delete(_root, true); } catch { } }

    // Known faults: a misspelt kind and top key (warnings with suggestions), a missing name, a bad onFail,
    // an off-list game command (errors); one manual step and one zone-moving step.
    private const string Flawed = """
        { // comments and trailing commas are allowed
          "schema": "ys.instance/1", "zone": "Keep", "variants": [], "zoen": "x",
          "steps": [
            {"do": "pth", "using": "nav", "spots": [[1,2,3]]},
            {"do": "named"},
            {"do": "gameCommand", "command": "hide_illusion on"},
            {"do": "gameCommand", "command": "camp"},
            {"do": "unmapped", "kind": "jbWait", "reason": "no equivalent", "source": {"type": "jbWait", "raw": "wait by hand"}},
            {"do": "zoneOut", "op": "auto", "onFail": "Fail"},
          ],
        }
        """;

    [Fact]
    public void ParseLintAndDryRunReportKnownErrorsAndWarnings()
    {
        var f = IcParser.Parse(Flawed, "flawed");
        Assert.False(f.Validation.Ok);
        Assert.Contains(f.Validation.Errors, e => e.StartsWith("steps[1]:") && e.Contains("`name` is required"));
        Assert.Contains(f.Validation.Errors, e => e.StartsWith("steps[3]:") && e.Contains("hide_illusion on, hide_illusion off"));
        Assert.Contains(f.Validation.Errors, e => e.StartsWith("steps[5]:") && e.Contains("onFail"));
        Assert.DoesNotContain(f.Validation.Errors, e => e.StartsWith("steps[2]:"));
        Assert.Contains(f.Validation.Issues, i => i.Key == "unknownKind" && i.Suggestion == "path" && i.Severity == "warning");
        Assert.Contains(f.Validation.Issues, i => i.Key == "unknownTopKey" && i.Suggestion == "zone");
        Assert.Equal(f.Validation.Errors.Count + f.Validation.Warnings.Count, f.Validation.Issues.Count);

        var report = IcDryRun.Report(f, BradetroIcYsInstanceFormat.DefaultClassify);
        Assert.Equal(6, report.Total);
        Assert.Equal(1, report.Manual);
        Assert.Equal(1, report.Consequential);
        Assert.True(report.Refused);
        var text = report.Format();
        Assert.Contains("REFUSED", text);
        Assert.Contains("steps[4] unmapped : MANUAL - no equivalent", text);
        Assert.Equal("wait by hand", report.Rows[4].ManualText);

        var inst = BradetroIcInstanceFile.Load(Flawed, "<editor>");
        var u = Assert.Single(inst.Unmapped);
        Assert.Equal(("steps[4]", "jbWait", "wait by hand"), (u.Path, u.Kind, u.Raw));
    }

    [Fact]
    public void ValidFileHasNoFindingsAndBrokenJsonIsOneError()
    {
        var ok = IcParser.Parse("""{"schema":"ys.instance/1","zone":"Z","variants":[],"steps":[{"do":"zoneOut","op":"auto"}]}""");
        Assert.True(ok.Validation.Ok);
        Assert.Empty(ok.Validation.Warnings);
        var bad = IcParser.Parse("{\"zone\":", "b");
        Assert.Single(bad.Validation.Errors);
        Assert.Equal("invalidJson", Assert.Single(bad.Validation.Issues).Key);
    }

    private string Write(string rel, string text)
    {
        var p = Path.Combine(_root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, text);
        return p;
    }

    [Fact]
    public void FileStoreListSaveDuplicateRenameImportAndRootConfinement()
    {
        Write("shipped/g/Keep.ysinstance.json", """{"schema":"ys.instance/1","zone":"Keep","variants":[],"steps":[{"do":"zoneOut","op":"auto"}],"_note":"ui"}""");
        var store = new BradetroIcFileStore(Path.Combine(_root, "shipped"), Path.Combine(_root, "user"));
        var e = Assert.Single(store.List());
        Assert.Equal(("shipped:g/Keep.ysinstance.json", "Keep", "g", true), (e.Id, e.Name, e.Group, e.Shipped));

        Assert.Null(store.Save(e.Id, "{}", out var err));
        Assert.Contains("read-only", err);
        foreach (var escape in new[] { "user:../x", "../../x", "user:/etc/x", "user:a:b" })
        {
            Assert.Null(store.Save(escape, "{}", out err));
            Assert.Equal("invalid file name", err);
        }
        Assert.Null(store.Read("user:../shipped/g/Keep.ysinstance.json"));

        var dup = store.Duplicate(e.Id, null, out err);
        Assert.Equal("user:g/Keep (copy).ysinstance.json", dup);
        Assert.Equal("user:g/Keep.ysinstance.json", store.Duplicate(e.Id, "Keep", out _));
        Assert.Equal("user:g/Keep (2).ysinstance.json", store.Duplicate(e.Id, "Keep", out _));
        var copy = JsonNode.Parse(store.Read(dup)!)!;
        Assert.Equal(e.Id, (string?)copy["provenance"]!["derivedFrom"]!["id"]);

        // The form's output lacks "_note" and "provenance": both survive the save; the schema is stamped.
        Assert.Equal(dup, store.Save(dup, """{"zone":"Keep2","variants":[],"steps":[]}""", out err));
        var saved = JsonNode.Parse(store.Read(dup)!)!.AsObject();
        Assert.Equal(("ys.instance/1", "Keep2", "ui"), ((string?)saved["schema"], (string?)saved["zone"], (string?)saved["_note"]));
        Assert.True(saved.ContainsKey("provenance"));

        Assert.Null(store.Rename(e.Id, "x", out err));
        var renamed = store.Rename(dup, "Mine", out err);
        Assert.Equal("user:g/Mine.ysinstance.json", renamed);
        Assert.Null(store.Read(dup));

        var jb = Write("outside/Tower.json", """{"zone":"Tower","steps":[{"type":"wait","ms":5},{"type":"door"}]}""");
        var imported = store.Import(jb, "jb", out err);
        Assert.Equal("user:jb/Tower.ysinstance.json", imported);
        var conv = IcParser.Parse(store.Read(imported)!);
        Assert.True(conv.Validation.Ok, string.Join("; ", conv.Validation.Errors));
        Assert.Equal(new[] { "wait", "door" }, conv.Steps.Where(s => s.Kind == IcStepKind.Unmapped).Select(s => s.Args.Get("kind")));
        var other = Write("outside/other.json", """{"schema":"ys.instance/2","zone":"Z"}""");
        Assert.Null(store.Import(other, "", out err));
        Assert.Contains("not a ys.instance/1", err);
    }

    [Fact]
    public void EditorHostValidatesAndSavesAChunkedUpload()
    {
        var host = new BradetroIcEditorHost(new BradetroIcFileStore(null!, Path.Combine(_root, "user")), BradetroIcYsInstanceFormat.DefaultClassify);
        var text = """{"zone":"Z","variants":[],"steps":[{"do":"unmapped","kind":"k","reason":"r","source":{"raw":"by hand"}},{"do":"zoneOut","op":"auto"}]}""";
        var b64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));
        Assert.True(host.Put("s", 0, b64[..10]) && host.Put("s", 1, b64[10..]));
        Assert.True(host.Validate("s"));
        var v = JsonDocument.Parse(host.ValidationJson).RootElement;
        Assert.True(v.GetProperty("steps")[0].GetProperty("manual").GetBoolean());
        Assert.Equal("by hand", v.GetProperty("unmapped")[0].GetProperty("raw").GetString());
        Assert.Equal("user:new.ysinstance.json", host.Save("new", "s", out _));
        Assert.False(host.Validate("gone"));
    }

    [Fact]
    public void JbBaseFileMayNotLeaveTheRoot()
    {
        Write("secret.json", """{"steps":[]}""");
        Write("jbroot/child.json", """{"base_file":"../secret.json"}""");
        var ex = Assert.Throws<InvalidDataException>(() => IcJbReader.ReadFile(Path.Combine(_root, "jbroot"), "child.json"));
        Assert.Contains("escapes", ex.Message);
    }

    [Fact]
    public void LibrarySummarizesEachFileAndRebuildsOnlyWhenSomethingChanged()
    {
        Write("user/A.ysinstance.json", Flawed.Replace("\"zone\": \"Keep\"", "\"zone\": \"Keep\", \"name\": \"The Keep\", \"provenance\": {\"family\": \"jb\", \"derivedFrom\": {\"id\": \"shipped:K\", \"name\": \"K\"}}"));
        var lib = new BradetroIcLibrary(new BradetroIcFileStore(null!, Path.Combine(_root, "user")));
        Assert.True(lib.EnsureFresh());
        var f = JsonDocument.Parse(lib.Json).RootElement.GetProperty("files")[0];
        Assert.Equal("user:A.ysinstance.json", f.GetProperty("id").GetString());
        Assert.Equal(("Keep", "The Keep", 6, 1, 1, 1), (f.GetProperty("zone").GetString(), f.GetProperty("title").GetString(),
            f.GetProperty("total").GetInt32(), f.GetProperty("unmapped").GetInt32(), f.GetProperty("manual").GetInt32(), f.GetProperty("consequential").GetInt32()));
        Assert.True(f.GetProperty("errors").GetInt32() >= 3);
        Assert.Contains("name", f.GetProperty("problem").GetString());
        Assert.Equal(("jb", "K"), (f.GetProperty("prov").GetProperty("family").GetString(), f.GetProperty("prov").GetProperty("from").GetString()));
        Assert.Equal(1, f.GetProperty("unmappedKinds").GetProperty("jbWait").GetInt32());
        Assert.Equal(6, f.GetProperty("steps").GetArrayLength());

        Assert.False(lib.EnsureFresh());
        lib.MarkDirty();
        Assert.False(lib.EnsureFresh());                 // nothing the page sees changed
        Write("user/B.ysinstance.json", """{"zone":"B","variants":[],"steps":[{"do":"zoneOut","op":"auto"}]}""");
        lib.MarkDirty();
        Assert.True(lib.EnsureFresh());
        Assert.Equal(2, JsonDocument.Parse(lib.Json).RootElement.GetProperty("files").GetArrayLength());
    }

    [Fact]
    public void ZoneMapsFromATempManifest()
    {
        Write("maps/a.png", "\x89PNG-fake");
        var manifest = """
            {"zones":{"keep":[{"style":"regular","image":"a.png","w":2048,"h":1024,"x":[-1000,1000],"z":[500,-500]},
                              {"style":"regular","image":"../a.png","w":10,"h":10,"x":[0,1],"z":[0,1]}],
                      "flat":[{"image":"b.png","w":10,"h":10,"x":[1,1],"z":[0,1]}]}}
            """;
        var maps = BradetroIcZoneMaps.Parse(manifest, Path.Combine(_root, "maps"));
        Assert.Equal(1, maps.ZoneCount);                 // "flat" has no usable level
        var level = Assert.Single(maps.Levels("KEEP"));   // the path-like image is dropped
        Assert.Equal((1024d, 512d), level.WorldToPixel(0, 0));
        var json = JsonDocument.Parse(maps.Json(7, "keep")).RootElement;
        Assert.True(json.GetProperty("ok").GetBoolean());
        Assert.StartsWith("data:image/png;base64,", json.GetProperty("levels")[0].GetProperty("image").GetString());
        Assert.False(JsonDocument.Parse(maps.Json(8, "flat")).RootElement.GetProperty("ok").GetBoolean());
    }

    private sealed class Picks(string import) : IIcFileDialogs
    {
        public Task<string> PickImportAsync() => Task.FromResult(import);
        public Task<string> PickExportAsync(string suggestedName) => Task.FromResult("");
    }

    /// <summary>The IC page's bridge over temp roots, and its pushed answers as (kind, answer).</summary>
    private (IcDesktopBridge, Func<(string Kind, JsonElement Answer)>) Bridge()
    {
        var bridge = new IcDesktopBridge(new BradetroIcFileStore(Path.Combine(_root, "shipped"), Path.Combine(_root, "user")),
            new BradetroIcZoneMaps(), Path.Combine(_root, "reports"));
        var pushed = new BlockingCollection<string>();
        bridge.Push += pushed.Add;
        return (bridge, () =>
        {
            Assert.True(pushed.TryTake(out var js, 10_000));
            const string call = "window.__ysIcHost.receive(";
            Assert.True(js.StartsWith(call) && js.EndsWith(");"), js);
            var args = JsonDocument.Parse("[" + js[call.Length..^2] + "]").RootElement;
            return (args[0].GetString()!, args[1].Clone());
        });
    }

    private static string Upload(IcDesktopBridge bridge, string sid, string text)
    {
        var b64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));
        bridge.Enqueue(JsonSerializer.Serialize(new { op = "put", sid, seq = 0, data = b64[..8] }));
        bridge.Enqueue(JsonSerializer.Serialize(new { op = "put", sid, seq = 1, data = b64[8..] }));
        return sid;
    }

    [Fact]
    public void DesktopBridgeRunsThePagesMessagesAndPushesTheAnswers()
    {
        const string good = """{"schema":"ys.instance/1","zone":"Keep","variants":[],"steps":[{"do":"zoneOut","op":"auto"}]}""";
        Write("shipped/Keep.ysinstance.json", good);
        var (bridge, next) = Bridge();

        bridge.Enqueue("""{"op":"open","id":"shipped:Keep.ysinstance.json"}""");
        var (kind, doc) = next();
        Assert.Equal(("doc", "Keep", true), (kind, doc.GetProperty("name").GetString(), doc.GetProperty("shipped").GetBoolean()));
        Assert.Contains("\"zoneOut\"", doc.GetProperty("text").GetString());

        bridge.Enqueue(JsonSerializer.Serialize(new { op = "validate", sid = Upload(bridge, "a", good.Replace("\"op\":\"auto\"", "\"op\":\"auto\",\"onFail\":\"Fail\"")) }));
        (kind, var v) = next();
        Assert.Equal(("validation", "a", false), (kind, v.GetProperty("sid").GetString(), v.GetProperty("ok").GetBoolean()));
        Assert.Contains("onFail", v.GetProperty("errors")[0].GetString());

        bridge.Enqueue(JsonSerializer.Serialize(new { op = "validate", sid = Upload(bridge, "b", good) }));
        Assert.True(next().Answer.GetProperty("ok").GetBoolean());
        bridge.Enqueue("""{"op":"save","id":"user:Mine","sid":"b"}""");
        Assert.Equal("validation", next().Kind);
        (kind, var saved) = next();
        Assert.Equal(("saved", "user:Mine.ysinstance.json", true), (kind, saved.GetProperty("id").GetString(), saved.GetProperty("ok").GetBoolean()));
        Assert.Equal(2, next().Answer.GetProperty("files").GetArrayLength());
        Assert.True(File.Exists(Path.Combine(_root, "user", "Mine.ysinstance.json")));

        bridge.Dialogs = new Picks(Write("outside/Tower.json", """{"zone":"Tower","steps":[{"type":"wait","ms":5}]}"""));
        bridge.Enqueue("""{"op":"import","group":"jb"}""");
        (kind, var imported) = next();
        Assert.Equal(("imported", "user:jb/Tower.ysinstance.json"), (kind, imported.GetProperty("id").GetString()));
        Assert.Equal(3, next().Answer.GetProperty("files").GetArrayLength());
    }

    [Fact]
    public void DesktopBridgeAnswersRefusalsAndBadMessages()
    {
        var (bridge, next) = Bridge();
        bridge.Enqueue("""{"op":"open","id":"user:none.ysinstance.json"}""");
        Assert.False(next().Answer.GetProperty("ok").GetBoolean());
        bridge.Enqueue(JsonSerializer.Serialize(new { op = "save", id = "user:Bad", sid = Upload(bridge, "c", "{\"zone\":") }));
        Assert.False(next().Answer.GetProperty("ok").GetBoolean());
        var (kind, refused) = next();
        Assert.Equal(("saved", "not saved: the file has errors"), (kind, refused.GetProperty("error").GetString()));
        Assert.False(Directory.Exists(Path.Combine(_root, "user")));
        bridge.Enqueue("""{"op":"import"}""");
        Assert.True(next().Answer.GetProperty("cancelled").GetBoolean());
        // A report outside the reports folder is refused though the file is there; one inside is read.
        Write("secret.txt", "secret");
        Write("reports/run1.txt", "run 1: done");
        bridge.Enqueue("""{"op":"report","name":"../secret.txt"}""");
        (kind, var report) = next();
        Assert.Equal(("report", false), (kind, report.GetProperty("ok").GetBoolean()));
        bridge.Enqueue("""{"op":"report","name":"run1.txt"}""");
        (kind, report) = next();
        Assert.Equal(("report", true, "run 1: done"), (kind, report.GetProperty("ok").GetBoolean(), report.GetProperty("text").GetString()));
        bridge.Enqueue("not json");
        Assert.Equal("error", next().Kind);
        bridge.Enqueue("""{"op":"fly"}""");
        Assert.Equal("unknown message", next().Answer.GetProperty("error").GetString());
    }

    [Fact]
    public void DesktopBridgeFillsFromTheClientInWorld()
    {
        Environment.SetEnvironmentVariable("YS_WINDOW_TABLE", Path.Combine(_root, "windows"));
        var (ok, pid, detail) = new StandInGameInjector().LaunchAndInject(Path.Combine(GameDir, "GameClient"), Path.Combine(GameDir, "payload", "VALNOTRA.Payload.dll"));
        Assert.True(ok, detail);
        try
        {
            Assert.True(SpinWait.SpinUntil(() => ControlClientAdapter.ForPid(pid).Status().Ok, 30_000));
            var (bridge, next) = Bridge();
            bridge.Enqueue("""{"op":"fill","kind":"zone"}""");
            var fill = next().Answer;
            Assert.Equal((true, 100f, 0f, -200f, "Qeynos Harbor"), (fill.GetProperty("ok").GetBoolean(),
                fill.GetProperty("x").GetSingle(), fill.GetProperty("y").GetSingle(), fill.GetProperty("z").GetSingle(), fill.GetProperty("name").GetString()));
        }
        finally { new StandInGameProcessControl().Kill(pid); }
    }
}
