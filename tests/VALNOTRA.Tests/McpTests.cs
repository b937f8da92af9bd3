using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using VALNOTRA.Control;
using VALNOTRA.Mcp;
using Xunit;

namespace VALNOTRA.Tests;

/// <summary>ys-mcp's tools through ToolCatalog and a real MCP session, against a stand-in game's control pipe
/// (a ControlServer in this process) and a stand-in window list.</summary>
public sealed class McpTests : IDisposable
{
    private sealed class Windows(List<GameWindow> list) : IGameWindowSource
    {
        public IReadOnlyList<GameWindow> List() => list;
    }

    private readonly string _dir = Directory.CreateTempSubdirectory("ys-mcp-test").FullName;
    private readonly int _pid = Random.Shared.Next(4_000_000, 5_000_000);
    private readonly List<string> _seen = new();
    private readonly ControlServer _game;
    private readonly QaSessionStore _store;
    private readonly List<GameWindow> _windows = new();
    private DateTimeOffset _now = DateTimeOffset.UtcNow;

    public McpTests()
    {
        _game = new ControlServer(ControlPipe.ForPid(_pid), r =>
        {
            lock (_seen) _seen.Add(r.Opcode + " " + string.Join("|", r.Args));
            return r.Opcode switch
            {
                "STATUS" => ControlResponse.Okay("schema=2", "name=Ann", "zone=Qeynos Harbor", "vitals=unknown", "health=90", "level=50"),
                "EXEC" or "EVAL" or "PRESS" => ControlResponse.Okay(r.Args),
                "MB3" => ControlResponse.Okay("armed=1", "keyguard=1"),
                _ => ControlResponse.Fail("unknown opcode"),
            };
        });
        _game.Start();
        _windows.Add(new GameWindow(_pid, "EverQuest II [YS:Ann/Antonia]", 77, _now.AddMinutes(-5)));
        _store = new QaSessionStore(Path.Combine(_dir, "qa")) { Clock = () => _now };
    }

    public void Dispose()
    {
        _game.Dispose();
        try { Directory.Delete(_dir, true); } catch { }
    }

    private async Task<McpClient> Connect(CallerInfo caller, IToolPolicy? policy = null)
    {
        policy ??= new InternalToolPolicy(caller);
        var dir = new ClientDirectory(new Windows(_windows), new SessionClients(_store));
        var transport = new PipeControlTransport();
        var gate = new ToolGate(policy, CallerInfo.LocalStdio, NullLogger.Instance);
        var tools = ToolCatalog.Build(new YsMcpTools(dir, transport, new LogLocator(() => _dir), null!), gate, policy, caller,
            new GameTools(dir, transport, new LogLocator(() => _dir), null!), new QaTools(QaConfig.FromEnvironment(), _store, dir),
            new UiTools(dir, transport), new MouseTools(dir, transport), new DesktopTools(_store, new DesktopAutomationUnavailable()));
        return await Session(tools);
    }

    internal static async Task<McpClient> Session(IReadOnlyList<ModelContextProtocol.Server.McpServerTool> tools)
    {
        var toServer = new AnonymousPipeServerStream(PipeDirection.Out);
        var fromClient = new AnonymousPipeClientStream(PipeDirection.In, toServer.ClientSafePipeHandle);
        var toClient = new AnonymousPipeServerStream(PipeDirection.Out);
        var fromServer = new AnonymousPipeClientStream(PipeDirection.In, toClient.ClientSafePipeHandle);
        var server = ModelContextProtocol.Server.McpServer.Create(new ModelContextProtocol.Server.StreamServerTransport(fromClient, toClient),
            McpServerWiring.Options(tools));
        _ = server.RunAsync();
        return await McpClient.CreateAsync(new StreamClientTransport(toServer, fromServer));
    }

    internal static async Task<(bool Error, string Text)> Call(McpClient c, string tool, object? args = null)
    {
        var a = args == null ? new Dictionary<string, object?>()
            : JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(args))!;
        var r = await c.CallToolAsync(tool, a);
        return (r.IsError == true, string.Join("\n", r.Content.OfType<TextContentBlock>().Select(t => t.Text)));
    }

    [Fact]
    public async Task Stdio_tools_list_and_status_fields_from_the_game()
    {
        await using var c = await Connect(CallerInfo.LocalStdio);
        Assert.Equal(ToolNames.All.Order(), (await c.ListToolsAsync()).Select(t => t.Name).Order());
        var (err, text) = await Call(c, "status", new { client = "ann" });
        Assert.False(err, text);
        var fields = JsonDocument.Parse(text).RootElement.GetProperty("fields");
        Assert.Equal("Qeynos Harbor", fields.GetProperty("zone").GetString());
        Assert.Equal("...", fields.GetProperty("health").GetString()); // vitals=unknown masks the vitals
        Assert.Equal("50", fields.GetProperty("level").GetString());
        Assert.Contains("\"launched_by_session\":false", (await Call(c, "list_clients")).Text);
        Assert.Contains("Qeynos Harbor", (await Call(c, "status")).Text); // no client: the one marked client
        Assert.Contains("was not launched or adopted", (await Call(c, "exec", new { command = "/who" })).Text);
        var unknown = await Call(c, "status", new { client = "Bob" });
        Assert.True(unknown.Error);
        Assert.Contains("no marked client with character Bob", unknown.Text);
    }

    [Fact]
    public async Task Exec_guard_and_ownership_before_the_pipe()
    {
        await using var c = await Connect(CallerInfo.LocalStdio);
        var camp = await Call(c, "exec", new { client = "Ann", command = "/camp", allow_unowned = true });
        Assert.True(camp.Error);
        Assert.Contains("refused: exec never sends login, quit, exit or camp", camp.Text);
        Assert.True((await Call(c, "exec", new { client = "Ann", command = "eq2ex quit" })).Error);
        var unowned = await Call(c, "exec", new { client = "Ann", command = "/who" });
        Assert.Contains("was not launched or adopted by this QA session", unowned.Text);
        lock (_seen) Assert.Empty(_seen);
        var ok = await Call(c, "exec", new { client = "Ann", command = "/who", allow_unowned = true });
        Assert.False(ok.Error, ok.Text);
        lock (_seen) Assert.Equal(["EXEC /who"], _seen);
    }

    [Fact]
    public async Task Qa_session_adopt_owns_the_client_until_close_or_expiry()
    {
        await using var c = await Connect(CallerInfo.LocalStdio);
        Assert.Contains("refused: no open QA session", (await Call(c, "adopt_client", new { client = "Ann" })).Text);
        Assert.False((await Call(c, "qa_session_open", new { note = "test", roster = new[] { "Bob" } })).Error);
        Assert.Contains("not on this QA session's roster", (await Call(c, "adopt_client", new { client = "Ann" })).Text);
        await Call(c, "qa_session_open", new { note = "test", roster = new[] { "Ann" } });
        var adopt = await Call(c, "adopt_client", new { client = "Ann" });
        Assert.Contains("\"adopted\":true", adopt.Text);
        Assert.Contains("\"adopted_by_session\":true", (await Call(c, "list_clients")).Text);
        Assert.False((await Call(c, "press_key", new { client = "Ann", key = "w" })).Error);
        lock (_seen) Assert.Contains("PRESS w|tap", _seen);

        _now = _now.AddHours(12); // the session's 12 h are over: nothing is owned any more
        Assert.Contains("was not launched or adopted", (await Call(c, "press_key", new { client = "Ann", key = "w" })).Text);
        Assert.Contains("\"open\":false", (await Call(c, "qa_session_status")).Text);

        _now = _now.AddHours(-12);
        Assert.Contains("\"open\":false", (await Call(c, "qa_session_close")).Text);
        Assert.Contains("was not launched or adopted", (await Call(c, "exec", new { client = "Ann", command = "/who" })).Text);
        await Call(c, "qa_session_open", new { note = "x" });
        Assert.Contains("this build has no launch backend", (await Call(c, "launch_character", new { name = "Ann" })).Text);
    }

    [Fact]
    public async Task Policy_refuses_another_caller()
    {
        await using var inApp = await Connect(CallerInfo.InApp, new InternalToolPolicy(CallerInfo.InApp));
        Assert.Equal(39, (await inApp.ListToolsAsync()).Count); // listed for in-app, but this gate runs for local-stdio
        var r = await Call(inApp, "list_clients");
        Assert.True(r.Error);
        Assert.Contains("tool not allowed for this caller", r.Text);
        await using var none = await Connect(CallerInfo.LocalStdio, new InternalToolPolicy(CallerInfo.InApp));
        Assert.Empty(await none.ListToolsAsync());
    }

    [Fact]
    public async Task Attach_bridge_reaches_the_in_app_host()
    {
        var pipe = "ys-mcp-test-" + Guid.NewGuid().ToString("N")[..8];
        await using var host = new InProcessMcpHost(pipeName: pipe);
        host.Start();
        using var p = Process.Start(new ProcessStartInfo("dotnet", [Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "../../../../../VALNOTRA.Mcp/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0", "ys-mcp.dll")), "--attach", "--pipe", pipe])
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
        try
        {
            string? Ask(params string[] lines)
            {
                foreach (var l in lines) p.StandardInput.WriteLine(l);
                p.StandardInput.Flush();
                var read = Task.Run(p.StandardOutput.ReadLine);
                Assert.True(read.Wait(TimeSpan.FromSeconds(60)), "no answer through the bridge");
                return read.Result;
            }
            Assert.Contains("\"ys-mcp\"", Ask("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-06-18\",\"capabilities\":{},\"clientInfo\":{\"name\":\"t\",\"version\":\"0\"}}}"));
            var list = Ask("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}", "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}");
            Assert.Equal(39, JsonDocument.Parse(list!).RootElement.GetProperty("result").GetProperty("tools").GetArrayLength());
        }
        finally { p.Kill(); }
    }
}

/// <summary>The desktop's in-app host as the app builds it (its data folder is the desktop tests' temp one).</summary>
[Collection("desktop")]
public sealed class McpInAppHostTests
{
    [Fact]
    public async Task In_app_host_started_from_its_setting_answers_tools_list_over_its_pipe()
    {
        var s = new ServiceCollection();
        VALNOTRA.Desktop.MauiProgram.AddServices(s);
        s.AddLogging().AddSingleton(new VALNOTRA.Desktop.Services.AppSettings { AutomationServerEnabled = true });
        using var sp = s.BuildServiceProvider();
        var host = sp.GetRequiredService<VALNOTRA.Desktop.Services.McpHostService>();
        host.ApplyFromSettings();
        try
        {
            Assert.True(host.IsRunning);
            using var pipe = new NamedPipeClientStream(".", host.PipeName!, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(10_000);
            await using var client = await McpClient.CreateAsync(new StreamClientTransport(pipe, pipe));
            Assert.Equal(39, (await client.ListToolsAsync()).Count);
        }
        finally { host.Stop(); }
        Assert.False(host.IsRunning);
    }
}

/// <summary>desktop_status/read/click as ys-mcp wires them, on the desktop tests' one open app through the head's
/// UI Automation stand-in (the QA state goes under the desktop tests' temp data folder).</summary>
[Collection("desktop")]
public sealed class McpDesktopToolsTests(HeadlessUi fx)
{
    [Fact]
    public async Task Desktop_tools_list_read_and_click_the_shown_page()
    {
        var ui = fx.Ui;
        var shell = ui.Invoke(() => Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page as Microsoft.Maui.Controls.Shell
            ?? (Microsoft.Maui.Controls.Shell)VALNOTRA.Desktop.Head.HeadlessPlatform.Open(VALNOTRA.Desktop.MauiProgram.CreateMauiApp(), () => { }).Page!);
        VALNOTRA.Desktop.Head.HeadlessAutomation.Serve();
        await using var c = await McpTests.Session(McpServerWiring.BuildTools(CallerInfo.LocalStdio, NullLoggerFactory.Instance).Tools);
        await McpTests.Call(c, "qa_session_open", new { note = "desktop" });
        await ui.Invoke(() => shell.GoToAsync("//Launch")).WaitAsync(TimeSpan.FromSeconds(10));
        try
        {
            Assert.Contains("| Settings | ControlType.Button", (await McpTests.Call(c, "desktop_status")).Text);
            Assert.Equal((false, "{\"target\":\"Settings\",\"clicked\":true}"), await McpTests.Call(c, "desktop_click", new { target = "Settings" }));
            for (var i = 0; i < 200 && ui.Invoke(() => shell.CurrentState.Location.OriginalString) != "//Settings"; i++) await Task.Delay(25);
            Assert.Equal("//Settings", ui.Invoke(() => shell.CurrentState.Location.OriginalString));
            var status = JsonDocument.Parse((await McpTests.Call(c, "desktop_status")).Text).RootElement;
            var (version, update) = (status.GetProperty("version").GetString()!, status.GetProperty("updateState").GetString()!);
            Assert.Matches(@"^\d+\.\d+\.\d+", version);
            Assert.Contains(version, status.GetProperty("about").GetString());
            var read = await McpTests.Call(c, "desktop_read", new { target = update });
            Assert.False(read.Error, read.Text);
            Assert.Equal(update, JsonDocument.Parse(read.Text).RootElement.GetProperty("value").GetString());
            Assert.Contains("no such element", (await McpTests.Call(c, "desktop_read", new { target = "NoSuchElement" })).Text);
            Assert.Contains("could not click", (await McpTests.Call(c, "desktop_click", new { target = "NoSuchElement" })).Text);
        }
        finally { await McpTests.Call(c, "qa_session_close"); }
    }
}
