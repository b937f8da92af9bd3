using System.Globalization;
using System.Text.Json;
using System.Threading.Channels;
using VALNOTRA.Bradetro.Ic;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Ic;

/// <summary>
/// The native side of the Instance Controller page. The page posts JSON messages
/// (<c>{"op":"open","id":…}</c>, put, validate, save, fill, zonemap, list, import, export, report);
/// they are taken in order off the UI thread, run against the IC editor back end, and answered
/// through <see cref="Push"/> as one page script call each:
/// <c>window.__ysIcHost.receive("&lt;kind&gt;", &lt;answer&gt;);</c> with the answer the editor host
/// or the library keeps (doc, validation, fill, zonemap, library) or a small result (saved,
/// imported, exported, report, put, error).
/// </summary>
public sealed class IcDesktopBridge
{
    private readonly Channel<string> _inbox = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });

    public IcDesktopBridge(BradetroIcFileStore store, BradetroIcZoneMaps zoneMaps, string reportsDir)
    {
        Store = store;
        Library = new BradetroIcLibrary(store);
        Host = new BradetroIcEditorHost(store, BradetroIcYsInstanceFormat.DefaultClassify) { ZoneMaps = zoneMaps, Locate = _ => LocateFirstInWorld() };
        // A report is opened on the page: its text is pushed back.
        Reports = new IcRunReportRequest(reportsDir, paths =>
        {
            Send("report", new { name = Path.GetFileName(paths[0]), ok = true, text = File.ReadAllText(paths[0]) });
            return Task.CompletedTask;
        });
        _ = Task.Run(PumpAsync);
    }

    /// <summary>The payload's shipped IC files and the user's own, the payload's zone maps, the user's run reports.</summary>
    public static IcDesktopBridge ForPayload(string payloadDir)
    {
        var manifest = Path.Combine(payloadDir, BradetroIcZoneMaps.ManifestRelative.Replace('\\', Path.DirectorySeparatorChar));
        var maps = File.Exists(manifest)
            ? BradetroIcZoneMaps.Parse(File.ReadAllText(manifest), Path.GetDirectoryName(manifest))
            : BradetroIcZoneMaps.ForRuntime();
        maps.Log = m => DesktopLog.Default.Info("ic", m);
        return new IcDesktopBridge(new BradetroIcFileStore(IcDesktopPaths.ShippedInstancesDir(payloadDir), IcDesktopPaths.UserInstancesDir()),
            maps, IcRunReportRequest.Dir());
    }

    /// <summary>The first running client in world, asked over its control pipe for its position and zone; none is not found.</summary>
    private static (bool, float, float, float, string) LocateFirstInWorld()
    {
        var control = DesktopPlatform.Processes().ListEverQuest2().Select(p => ControlClientAdapter.ForPid(p.Pid))
            .FirstOrDefault(c => SessionStateClassifier.Classify(true, c.Status()) is SessionState.InWorld or SessionState.Populated);
        var r = control?.Send(new VALNOTRA.Control.ControlRequest("EVAL", "${Me.X} ${Me.Y} ${Me.Z} ${Zone.Name}"));
        var f = r is { Ok: true } ? (r.Field(0) ?? "").Split(' ', 4) : [];
        bool F(int i, out float v) => float.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        return f.Length == 4 && F(0, out var x) && F(1, out var y) && F(2, out var z) ? (true, x, y, z, f[3]) : (false, 0f, 0f, 0f, null!);
    }

    public BradetroIcFileStore Store { get; }
    public BradetroIcLibrary Library { get; }
    public BradetroIcEditorHost Host { get; }
    public IcRunReportRequest Reports { get; }

    /// <summary>The open and save dialogs for import and export; without them both answer cancelled.</summary>
    public IIcFileDialogs? Dialogs { get; set; }

    /// <summary>A script for the page, raised off the UI thread.</summary>
    public event Action<string>? Push;

    /// <summary>Queues one page message; the caller (the UI thread) does not wait for it.</summary>
    public void Enqueue(string message) => _inbox.Writer.TryWrite(message ?? "");

    private async Task PumpAsync()
    {
        await foreach (var message in _inbox.Reader.ReadAllAsync())
        {
            try { await HandleAsync(message); }
            catch (Exception ex) { Send("error", new { error = ex.Message }); }
        }
    }

    private async Task HandleAsync(string message)
    {
        using var doc = JsonDocument.Parse(message);
        var m = doc.RootElement;
        string S(string name) => m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        var op = S("op");
        switch (op)
        {
            case "open":
                if (Host.Open(S("id"))) Raw("doc", Host.DocJson);
                else Send("doc", new { id = S("id"), ok = false, error = "not found" });
                break;
            case "put":
                var seq = m.TryGetProperty("seq", out var n) && n.TryGetInt32(out var i) ? i : 0;
                // Only a refused chunk is answered; the page validates or saves when all are sent.
                if (!Host.Put(S("sid"), seq, S("data"))) Send("put", new { sid = S("sid"), seq, ok = false });
                break;
            case "validate":
                Host.Validate(S("sid"));
                Raw("validation", Host.ValidationJson);
                break;
            case "save":
                var saved = Host.Save(S("id"), S("sid"), out var error);
                Raw("validation", Host.ValidationJson);
                Send("saved", new { id = saved ?? S("id"), ok = saved != null, error });
                if (saved != null) Refresh();
                break;
            case "fill":
                Host.Fill(S("kind"));
                Raw("fill", Host.FillJson);
                break;
            case "zonemap":
                Host.ZoneMap(S("zone"));
                Raw("zonemap", Host.ZoneMapJson);
                break;
            case "list":
                Library.MarkDirty();
                Library.EnsureFresh();
                Raw("library", Library.Json);
                break;
            case "import":
                var from = Dialogs is null ? "" : await Dialogs.PickImportAsync();
                if (string.IsNullOrEmpty(from)) { Send("imported", new { ok = false, cancelled = true }); break; }
                var id = Store.Import(from, S("group"), out error);
                Send("imported", new { id, ok = id != null, error });
                if (id != null) Refresh();
                break;
            case "export":
                var entry = Store.Find(S("id"));
                var to = Dialogs is null || entry is null ? "" : await Dialogs.PickExportAsync(entry.Name + BradetroIcFileStore.Suffix);
                if (string.IsNullOrEmpty(to)) { Send("exported", new { id = S("id"), ok = false, cancelled = entry != null, error = entry is null ? "file not found" : null }); break; }
                var ok = Store.Export(S("id"), to, out error);
                Send("exported", new { id = S("id"), ok, path = to, error });
                break;
            case "report":
                if (!Reports.Handle(S("name"))) Send("report", new { name = S("name"), ok = false });
                break;
            default:
                Send("error", new { op, error = "unknown message" });
                break;
        }
    }

    /// <summary>After a write the library is rebuilt, and pushed when the page could see a change.</summary>
    private void Refresh()
    {
        Library.MarkDirty();
        if (Library.EnsureFresh()) Raw("library", Library.Json);
    }

    private void Send(string kind, object answer) => Raw(kind, JsonSerializer.Serialize(answer));

    private void Raw(string kind, string json) =>
        Push?.Invoke("window.__ysIcHost.receive(" + JsonSerializer.Serialize(kind) + ", " + json + ");");
}
