using System.IO.Compression;
using System.Text.Json;
using VALNOTRA.Bradetro.Diagnostics;
using VALNOTRA.Desktop.Diagnostics.Bundle;
using VALNOTRA.Desktop.Diagnostics.Crash;
using VALNOTRA.Desktop.Diagnostics.Install;
using VALNOTRA.Desktop.Diagnostics.Logs;
using VALNOTRA.Desktop.Diagnostics.Report;
using VALNOTRA.Desktop.Notifications;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Stubs.ReportServer;
using Xunit;

namespace VALNOTRA.Tests;

public sealed class DiagnosticsTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("diag-").FullName;

    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    static string Zip(string path, int junkBytes = 0)
    {
        using (var z = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var s = z.CreateEntry("a.txt", CompressionLevel.NoCompression).Open())
            s.Write(junkBytes > 0 ? System.Security.Cryptography.RandomNumberGenerator.GetBytes(junkBytes) : "hello"u8.ToArray());
        return path;
    }

    [Fact]
    public async Task Report_send_reaches_the_stand_in_then_413_and_429()
    {
        var store = Path.Combine(_dir, "server");
        await using var app = await ReportStandIn.StartAsync(new() { StoreDir = store, MaxBundleBytes = 4096, ReportsPerMinute = 2 });
        var baseUrl = ReportStandIn.Address(app);
        var ledger = new SentLedger(Path.Combine(_dir, "sent.json"));
        var sender = new HttpReportSender(new HttpClient(), () => baseUrl, () => new ReportContext("1.2.3", "a1", "g1", "en", "id-1"),
            () => new ScrubOptions { UserName = "alice" }, ledger);

        var ok = await sender.SendAsync(Zip(Path.Combine(_dir, "r.zip")), "Crash on load\nC:\\Users\\alice\\x", CancellationToken.None);
        Assert.True(ok.Ok, ok.Message);
        Assert.Equal(ok.ReportCode, Assert.Single(ledger.Entries()).Code);
        var meta = File.ReadAllText(Path.Combine(store, "reports", ok.ReportCode!, "meta.json"));
        using (var doc = JsonDocument.Parse(meta))
        {
            Assert.Equal("manual", doc.RootElement.GetProperty("kind").GetString());
            Assert.Equal("Crash on load", doc.RootElement.GetProperty("title").GetString());
            Assert.Equal("id-1", doc.RootElement.GetProperty("installId").GetString());
            Assert.DoesNotContain("alice", doc.RootElement.GetProperty("note").GetString());
        }

        var big = await sender.UploadAsync(Zip(Path.Combine(_dir, "big.zip"), 8192), new Dictionary<string, object> { ["kind"] = "manual" }, CancellationToken.None);
        Assert.Equal(("Report_ErrTooLarge", "HTTP 413 too-large"), (big.ErrorKey, big.Detail));
        var limited = await sender.SendAsync(Path.Combine(_dir, "r.zip"), "again", CancellationToken.None);
        Assert.Equal("Report_ErrLimit", limited.ErrorKey);
        Assert.Single(ledger.Entries());
        // Every failure the sender names reads as words on the report page, not as "an unexpected problem".
        foreach (var key in new[] { "Report_ErrNetwork", "Report_ErrLimit", "Report_ErrOff", "Report_ErrTooLarge", "Report_ErrOther" })
            Assert.NotEqual(key, VALNOTRA.Desktop.Localization.LocalizationResourceManager.Current[key]);
    }

    [Fact]
    public async Task Check_in_posts_once_a_utc_day()
    {
        var store = Path.Combine(_dir, "server");
        await using var app = await ReportStandIn.StartAsync(new() { StoreDir = store });
        var now = new DateTime(2026, 3, 14, 23, 0, 0, DateTimeKind.Utc);
        var ids = new InstallIdentityStore(Path.Combine(_dir, "install.json"));
        var machine = new MachineFacts("guid-raw", "uuid-raw", "linux", 0, "x64", false);
        var client = new InstallCheckInClient(new HttpClient(), () => true, () => ReportStandIn.Address(app),
            () => new InstallIdentity(ids, machine, new AppFacts("1.0.0", "beta", "en-US", "portable"), () => now));

        Assert.Equal(CheckInResult.Sent, await client.CheckInOnceAsync(CancellationToken.None));
        Assert.Equal(CheckInResult.AlreadyToday, await client.CheckInOnceAsync(CancellationToken.None));
        now = now.AddHours(2);
        Assert.Equal(CheckInResult.Sent, await client.CheckInOnceAsync(CancellationToken.None));

        var lines = File.ReadAllLines(Path.Combine(store, "checkins.jsonl"));
        Assert.Equal(2, lines.Length);
        using var first = JsonDocument.Parse(lines[0]);
        using var second = JsonDocument.Parse(lines[1]);
        Assert.True(first.RootElement.GetProperty("idNew").GetBoolean());
        Assert.False(second.RootElement.GetProperty("idNew").GetBoolean());
        Assert.Equal(first.RootElement.GetProperty("installId").GetString(), second.RootElement.GetProperty("installId").GetString());
        Assert.Equal(MachineHash.MgHash("guid-raw"), first.RootElement.GetProperty("mg").GetString());
        Assert.DoesNotContain("guid-raw", lines[0]);
    }

    [Fact]
    public void Bundle_builds_scrubs_and_saves_a_zip_with_manifest()
    {
        var user = Path.Combine(_dir, "logs");
        var crashes = Path.Combine(user, "crashes");
        Directory.CreateDirectory(user);
        var desktopLog = Path.Combine(_dir, "desktop.log");
        File.WriteAllText(desktopLog, "2026-03-14 10:00:00.000 INFO  [app] home C:\\Users\\alice\\AppData token tok-SECRET-1234\n");
        File.WriteAllText(Path.Combine(user, "VALNOTRA.Payload.42.log"), "2026-03-14 10:00:01 login as alice with tok-SECRET-1234\n");
        var rec = YsCrashRecord.FromException(new InvalidOperationException("boom tok-SECRET-1234"), "desktop-unhandled", "AppDomain", "1.0", true, DateTime.UtcNow, 42, "app", 5);
        Assert.NotNull(YsCrashStore.Write(crashes, rec));
        var before = NotificationHub.CurrentSecrets;
        NotificationHub.CurrentSecrets = () => ["tok-SECRET-1234"];
        try
        {
            var env = new BundleEnvironment { UserLogDir = user, DesktopLogPath = desktopLog, CrashDirs = [crashes], UserName = "alice", AppVersion = "1.0" };
            var model = new DiagnosticsBundleBuilder(env).Prepare(new BundleOptions { Description = "steps" });
            Assert.Contains(model.Items, i => i.Kind == BundleItemKind.CrashRecord && i.Pid == 42);
            Assert.Contains(model.Items, i => i.Kind == BundleItemKind.Log && i.Pid == 42);
            var zipPath = Path.Combine(_dir, "out", "bundle.zip");
            model.SaveTo(zipPath);

            Assert.False(File.Exists(zipPath + ".tmp"));
            using var zip = ZipFile.OpenRead(zipPath);
            using var manifest = JsonDocument.Parse(new StreamReader(zip.GetEntry("manifest.json")!.Open()).ReadToEnd());
            Assert.Equal("steps", manifest.RootElement.GetProperty("description").GetString());
            Assert.Equal(model.Items.Count(i => i.Included), manifest.RootElement.GetProperty("entries").GetArrayLength());
            Assert.True(manifest.RootElement.GetProperty("scrub").EnumerateObject().Any());
            foreach (var e in zip.Entries.Where(e => e.Name != "manifest.json"))
            {
                var text = new StreamReader(e.Open()).ReadToEnd();
                Assert.DoesNotContain("tok-SECRET-1234", text);
                Assert.DoesNotContain("alice", text);
            }
        }
        finally { NotificationHub.CurrentSecrets = before; }
    }

    [Fact]
    public async Task Auto_report_sends_a_fingerprint_once_a_day_and_skips_old_and_payload_records()
    {
        var store = Path.Combine(_dir, "server");
        await using var app = await ReportStandIn.StartAsync(new() { StoreDir = store });
        var crashes = Path.Combine(_dir, "crashes");
        var now = new DateTime(2026, 3, 14, 12, 0, 0, DateTimeKind.Utc);
        YsCrashRecord Rec(string kind, DateTime at, string fp = "fp-1") => new()
        {
            Kind = kind, ExceptionType = "System.InvalidOperationException", Fingerprint = fp, Version = "1.0",
            TimeUtc = at.ToString("o"), Frames = ["A.B"],
        };
        YsCrashStore.Write(crashes, Rec("desktop-unhandled", now.AddHours(-1)));
        YsCrashStore.Write(crashes, Rec("desktop-unhandled", now.AddMinutes(-30)));
        YsCrashStore.Write(crashes, Rec("payload-caught", now.AddMinutes(-20), "fp-2"));
        YsCrashStore.Write(crashes, Rec("desktop-unhandled", now.AddHours(-30), "fp-3"));
        var ledger = new SentLedger(Path.Combine(_dir, "sent.json"));
        var sender = new HttpReportSender(new HttpClient(), () => ReportStandIn.Address(app), () => new ReportContext("1.0", "", "", "en"),
            () => new ScrubOptions(), ledger, () => now);
        var auto = new AutoReportService(() => true, () => crashes, () => new BundleEnvironment { AppVersion = "1.0", UtcNow = () => now },
            sender, ledger, () => now, tempDir: Path.Combine(_dir, "tmp"));

        Assert.Equal(1, await auto.ScanOnceAsync(CancellationToken.None));
        Assert.Equal(0, await auto.ScanOnceAsync(CancellationToken.None));
        now = now.AddHours(20);   // next UTC day
        YsCrashStore.Write(crashes, Rec("desktop-unhandled", now.AddMinutes(-5)));
        Assert.Equal(1, await auto.ScanOnceAsync(CancellationToken.None));

        var reports = Directory.GetDirectories(Path.Combine(store, "reports"));
        Assert.Equal(2, reports.Length);
        using var meta = JsonDocument.Parse(File.ReadAllText(Path.Combine(reports[0], "meta.json")));
        Assert.Equal(("crash", "fp-1"), (meta.RootElement.GetProperty("kind").GetString(), meta.RootElement.GetProperty("fingerprint").GetString()));
        Assert.All(ledger.Entries(), e => Assert.True(e.Auto));
    }

    sealed class FakeProbe(uint? code) : IProcessExitProbe
    {
        public void Track(int pid) { }
        public long? StartTime(int pid) => 1000;
        public uint? TryGetExitCode(int pid) => code;
        public void Release(int pid) { }
    }

    [Fact]
    public void Client_exit_records_only_unexpected_abnormal_codes()
    {
        var crashes = Path.Combine(_dir, "logs", "crashes");
        File.WriteAllLines(Path.Combine(_dir, "VALNOTRA.Payload.7.log"), ["x", "System.IO.IOException: pipe"]);
        ClientExitRecorder Rec(uint? code) => new(new FakeProbe(code), () => crashes, _dir, "1.0");

        Assert.Null(Rec(1).OnLost(7, "Ayla"));
        Assert.Null(Rec(null).OnLost(7, "Ayla"));
        ExpectedClientExits.Mark(7, 1000, ExpectedClientExits.DirFor(crashes));
        Assert.Null(Rec(ClientExitRecorder.ForcedExitCode).OnLost(7, "Ayla"));
        var path = Rec(0xC0000005).OnLost(7, "Ayla");

        Assert.Equal(7, YsCrashStore.TryGetPid(path!));
        var rec = YsCrashStore.Deserialize(File.ReadAllText(path!))!;
        Assert.Equal(("client-exit", "0xC0000005", "access violation"), (rec.Kind, rec.ExitCode, rec.ExitCodeName));
        Assert.Equal(["System.IO.IOException"], rec.Frames);
        Assert.Equal(YsCrashFingerprint.Compute("client-exit:0xC0000005", rec.Frames, "1.0"), rec.Fingerprint);
        Assert.Single(Directory.GetFiles(crashes, "crash-*.json"));
    }

    [Fact]
    public void Log_lines_parse_to_level_area_and_continuations()
    {
        var t = new DateTime(2026, 3, 14, 23, 10, 0);
        var d = LogLineParser.Parse(LogKind.Desktop, "2026-03-14 23:10:27.248 WARN  [launch] slow start", t);
        Assert.Equal((LogLevel.Warn, "launch", "slow start", true), (d.Level, d.Area, d.Message, d.Stamped));
        var p = LogLineParser.Parse(LogKind.Payload, "2026-03-14 23:10:28 [ERROR] pipe broke", t);
        Assert.Equal((LogLevel.Error, "pipe broke"), (p.Level, p.Message));
        Assert.Equal(LogLevel.Info, LogLineParser.Parse(LogKind.Echo, "2026-03-14 23:10:28 [ERROR] said in chat", t).Level);
        Assert.False(LogLineParser.Parse(LogKind.Desktop, "   at Foo.Bar()", t).Stamped);
        var late = LogLineParser.Parse(LogKind.Desktop, "[23:58:00] [Tracker] x", new DateTime(2026, 3, 15, 0, 5, 0));
        Assert.Equal(new DateTime(2026, 3, 14, 23, 58, 0), late.Time);
        Assert.Equal(LogLevel.Error, LogLineParser.InferLevel("WARN NullReferenceException"));
        Assert.Equal(LogLevel.Warn, LogLineParser.Parse(LogKind.Desktop, "[23:10:27] [WARNING] disk low", t).Level);
    }

    [Fact]
    public void Log_store_merges_sources_and_query_filters_them()
    {
        var desktop = Path.Combine(_dir, "desk", "desktop.log");
        Directory.CreateDirectory(Path.GetDirectoryName(desktop)!);
        File.WriteAllLines(desktop, [
            "2026-03-14 10:00:00.000 INFO  [app] started",
            "2026-03-14 10:00:01.000 ERROR [launch] failed to start",
            "   at X.Y()",
        ]);
        var user = Path.Combine(_dir, "user");
        Directory.CreateDirectory(user);
        var payload = Path.Combine(user, "VALNOTRA.Payload.42.log");
        File.WriteAllLines(payload, [
            "2026-03-14 10:00:02 [WARNING] offsets drifted",
            "2026-03-14 10:00:03 hello",
        ], new System.Text.UTF8Encoding(true));
        File.WriteAllText(Path.Combine(user, "notes.txt"), "ignored");

        var store = new LogStore(user, desktop);
        store.Reload(new DateTime(2000, 1, 1));
        var all = store.Snapshot();
        Assert.Equal(new[] { 42 }, store.Pids());
        Assert.True(store.HasApp());
        Assert.Equal(4, all.Count);
        Assert.Contains("at X.Y()", all.Single(e => e.Area == "launch").Message);

        var since = new DateTime(2026, 3, 14, 9, 0, 0);
        var warnAndUp = LogQuery.Apply(all, new LogFilter(null!, LogLevelFilter.WarningsAndErrors, since, ""), 10, out var total);
        Assert.Equal(2, total);
        Assert.Equal("offsets drifted", warnAndUp[0].Message);   // newest first
        Assert.Single(LogQuery.Apply(all, new LogFilter(LogSources.PidId(42), LogLevelFilter.Everything, since, "HELLO"), 10, out _));
        Assert.Single(LogQuery.Apply(all, new LogFilter(null!, LogLevelFilter.ErrorsOnly, since, ""), 10, out _));
        Assert.Empty(LogQuery.Apply(all, new LogFilter(null!, LogLevelFilter.Everything, new DateTime(2026, 3, 15), ""), 10, out _));
        Assert.Equal(new LogCounts(1, 1), LogQuery.Count(all, since));

        // A line appended after a file that starts with a byte order mark is read from where the
        // first read ended.
        File.AppendAllText(payload, "2026-03-14 10:00:04 bye\n");
        Assert.True(store.Refresh());
        Assert.Equal(["offsets drifted", "hello", "bye"], store.Snapshot().Where(e => e.FilePath == payload).Select(e => e.Message));
    }
}
