using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using VALNOTRA.API.Paths;
using VALNOTRA.Control;
using VALNOTRA.DirectX;
using VALNOTRA.Input.Binding;
using VALNOTRA.Payload;
using YS.EQ2.Client;
using YS.EQ2.Data;
using YS.Overlay.Api;
using Xunit;

namespace VALNOTRA.Tests;

[Collection(nameof(LaunchTests))]   // sets YS_LOCAL_STATE_DIR, reads YS_FLEET_RELAY_PIPE: never beside a launch
public class PayloadTests
{
    private static readonly ConcurrentQueue<string> Console = new();
    private static string _login;

    // One payload per process, as in the game: booted once over a temp folder with the extension
    // staged in Extensions/, serving the control pipe of this test process.
    private static readonly Lazy<string> Pipe = new(() =>
    {
        var dir = Directory.CreateTempSubdirectory("payload").FullName;
        Environment.SetEnvironmentVariable("YS_LOCAL_STATE_DIR", Path.Combine(dir, "state"));
        Directory.CreateDirectory(Path.Combine(dir, "Extensions"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "VALNOTRA.Ext.HostProbe.dll"), Path.Combine(dir, "Extensions", "VALNOTRA.Ext.HostProbe.dll"));
        File.WriteAllText(Path.Combine(dir, "Extensions", "broken.dll"), "not an assembly");
        lock (ClientState.Gate)
        {
            ClientState.Me = new EQ2CharacterData { Name = "Ann", Level = 12, CurrentHealth = 80, MaxHealth = 100 };
            ClientState.Zone = new Zone("Qeynos Harbor", "qeynos_harbor");
        }
        ClientState.ConsoleOut = Console.Enqueue;
        ClientState.Login = (a, p) => { _login = a.ToString() + "/" + p.ToString(); return true; };
        PayloadEntry.Boot(dir);
        return ControlPipe.ForPid(Environment.ProcessId);
    });

    private sealed class Frame : IOverlayRenderer { public int ViewportWidth => 800; public int ViewportHeight => 600; }

    private static bool Echoed(string text, int ms = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < until)
        {
            if (Console.Any(l => l.Contains(text))) return true;
            Thread.Sleep(50);
        }
        return false;
    }

    [Fact]
    public void Control_pipe_answers_status_health_and_refuses_an_unknown_opcode()
    {
        var c = new ControlClient(Pipe.Value, 60000);
        var s = c.Status(5000);
        Assert.True(s.Ok, s.Error);
        Assert.Equal(new[] { "Ann", "Qeynos Harbor", "80", "100" }, s.Fields.Take(4));
        Assert.Contains("schema=1", s.Fields);
        Assert.Contains("level=12", s.Fields);

        var u = c.Send(new ControlRequest("NOPE", "x"), 5000);
        Assert.False(u.Ok);
        Assert.Contains("unknown opcode: NOPE", u.Error);

        var h = c.Send(new ControlRequest("HEALTH"), 5000);
        Assert.True(h.Ok, h.Error);
        Assert.Contains("control.pipe: listening on " + Pipe.Value, h.Field(0));
        var j = c.Send(new ControlRequest("HEALTH", "json"), 5000);
        Assert.StartsWith("{", j.Field(0));
    }

    [Fact]
    public void Binds_set_list_clear_and_refuse_bad_input()
    {
        var binds = new BindManager();
        var set = BindControlHandler.Handle(binds, new ControlRequest("SETBIND", "pause", "Shift+Ctrl+P", "bradetro pause"))!;
        Assert.True(set.Ok, set.Error);
        Assert.Equal("set", set.Field(0));
        Assert.Equal(new[] { "pause", set.Field(2), "1", "bradetro pause" }, BindControlHandler.Handle(binds, new ControlRequest("LISTBINDS"))!.Fields);

        Assert.False(BindControlHandler.Handle(binds, new ControlRequest("SETBIND", "a b", "ctrl+p", "x"))!.Ok);
        Assert.Contains("invalid key combo", BindControlHandler.Handle(binds, new ControlRequest("SETBIND", "n", "ctrl+", "x"))!.Error);
        Assert.False(BindControlHandler.Handle(binds, new ControlRequest("SETBIND", "n", "ctrl+p"))!.Ok);
        Assert.Null(BindControlHandler.Handle(binds, new ControlRequest("PING")));

        Assert.Equal(new[] { "cleared", "pause" }, BindControlHandler.Handle(binds, new ControlRequest("CLEARBIND", "pause"))!.Fields);
        Assert.Contains("not bound", BindControlHandler.Handle(binds, new ControlRequest("CLEARBIND", "pause"))!.Error);
        Assert.Empty(BindControlHandler.Handle(binds, new ControlRequest("LISTBINDS"))!.Fields);
        Assert.False(BindControlHandler.Handle(null, new ControlRequest("LISTBINDS"))!.Ok);
    }

    private static byte[] Block(string account, string password)
    {
        var ms = new MemoryStream();
        ControlSecretBlock.WritePinned(account, password, (b, n) => ms.Write(b, 0, n));
        return ms.ToArray();
    }

    [Fact]
    public void Login2_reads_a_secret_block_and_refuses_bad_lengths()
    {
        Assert.True(Login2Receiver.TryRead(new ControlSecretSource(new MemoryStream(Block("acct", "p\tw")), 1000), out var a, out var p));
        Assert.Equal("acct", a.Chars.ToString());
        Assert.Equal("p\tw", p.Chars.ToString());

        var tooLong = Block("acct", "pw");
        tooLong[4] = 0x01; tooLong[5] = 0x02; // password length 513
        Assert.False(Login2Receiver.TryRead(new ControlSecretSource(new MemoryStream(tooLong), 1000), out _, out _));
        var negative = Block("acct", "pw");
        negative[3] = 0x80;
        Assert.False(Login2Receiver.TryRead(new ControlSecretSource(new MemoryStream(negative), 1000), out _, out _));
        var shortBody = Block("acct", "pw")[..^1];
        Assert.False(Login2Receiver.TryRead(new ControlSecretSource(new MemoryStream(shortBody), 1000), out _, out _));

        // Over the payload's own pipe: LOGIN2, "ready", the block, then the game's login.
        string ready = null, reply = null;
        for (int attempt = 0; ready == null && attempt < 10; attempt++)
        {
            // A single-instance server busy with another test may drop this connection: retry.
            try
            {
                using var pipe = new NamedPipeClientStream(".", Pipe.Value, PipeDirection.InOut);
                pipe.Connect(5000);
                pipe.Write(Encoding.UTF8.GetBytes("LOGIN2\n"));
                var r = new StreamReader(pipe);
                ready = r.ReadLine();
                if (ready == null) { Thread.Sleep(200); continue; }
                pipe.Write(Block("me@x", "hunter2"));
                reply = r.ReadLine();
            }
            catch (IOException) { Thread.Sleep(200); }
        }
        Assert.Equal("OK\tready", ready);
        Assert.Equal("OK\tlogin", reply);
        Assert.Equal("me@x/hunter2", _login);
    }

    [Fact]
    public void Extension_loads_and_extping_and_yshealth_answer_at_the_console()
    {
        _ = Pipe.Value;
        Assert.Equal("hostprobe", Assert.Single(Console, l => l.StartsWith("  extension '")).Split('\'')[1]);
        Assert.True(Echoed("extension load failed for broken.dll"));

        foreach (char ch in "extping a b\r") ClientState.TypeChar(ch);
        DirectXHookManager.Instance.Present(new Frame());
        Assert.True(Echoed("[ext] extping: pong from hostprobe extension domain a b"));

        Assert.Equal(1, Runtime.Api.Commands.ExecuteCommand("yshealth"));
        Assert.True(Echoed("  OK      control.pipe"));
        Assert.Equal(-1, Runtime.Api.Commands.ExecuteCommand("nosuchverb"));

        Assert.Equal(1, Runtime.Api.Commands.ExecuteCommand("/ys control"));
        Assert.True(Echoed("control pipe: " + Pipe.Value));
        Assert.Equal(1, Runtime.Api.Commands.ExecuteCommand("/ys control health json"));
        Assert.True(Echoed("\"side\": \"payload\""));
    }

    [Fact]
    public void An_open_panel_is_fed_on_the_render_tick_and_UIJS_answers_in_its_window_and_refuses_with_none_or_automation_off()
    {
        var c = new ControlClient(Pipe.Value, 60000);
        ControlResponse Uijs(bool allowed, string window)
        {
            AutomationToolsSetting.Write(YsPaths.UserDataDir, allowed);
            return c.Send(new ControlRequest("UIJS", window, "T.frame()", "3000"), 5000);
        }
        Assert.Equal("UIJS: no UI window 'radar.html' is loaded", Uijs(true, "radar.html").Error);

        VALNOTRA.UI.UiPage.Click("radar.html", true);
        for (int i = 0; i < 16; i++) DirectXHookManager.Instance.Present(new Frame());
        Assert.True(Echoed("[renderer] page <- radarPanel({\"active\":true"));  // the payload's feed, as the renderer got it
        var read = Uijs(true, "radar.html");
        Assert.True(read.Ok, read.Error);
        Assert.Equal(AutomationToolsSetting.RefusalError, Uijs(false, "radar.html").Error);
    }

    [Fact]
    public void Control_pipe_runs_and_ends_scripts_arms_the_combat_log_and_relays()
    {
        var game = new ConcurrentQueue<string>();
        ClientState.GameCommand = line => { game.Enqueue(line); return true; };
        var c = new ControlClient(Pipe.Value, 60000);
        Assert.Equal("enabled", c.Send(new ControlRequest("ENABLE_COMBAT_LOG"), 5000).Field(0));
        Assert.Contains("eq2execute /log", game);
        Assert.Equal(new[] { "relayed", "all" }, c.Send(new ControlRequest("RELAY", "all", "say hi"), 5000).Fields);
        Assert.Contains("relay all say hi", game);
        Assert.False(c.Send(new ControlRequest("RELAY", "all"), 5000).Ok);

        var script = Path.Combine(Directory.CreateTempSubdirectory("scripts").FullName, "walk.iss");
        File.WriteAllLines(script, new[] { "; a comment", "say one $1" }.Concat(Enumerable.Repeat("say more", 200)));
        Assert.Contains("no script 'nosuch'", c.Send(new ControlRequest("RUNSCRIPT", "nosuch"), 5000).Error);
        Assert.Equal("script-scheduled", c.Send(new ControlRequest("RUNSCRIPT", script, "x"), 5000).Field(0));
        // Its lines run as console lines, one a scheduler tick, until it is ended.
        Assert.True(SpinWait.SpinUntil(() => { DirectXHookManager.Instance.Present(new Frame()); return game.Contains("say one x"); }, 10000));
        Assert.Equal(new[] { "ended", "1", script }, c.Send(new ControlRequest("ENDSCRIPT", "all"), 5000).Fields);
        Assert.Equal(new[] { "ended", "0" }, c.Send(new ControlRequest("ENDSCRIPT", "all"), 5000).Fields);
    }

    [Fact]
    public void An_IC_wipe_and_giving_up_queue_alerts_that_ALERTS_hands_out_until_acknowledged()
    {
        ClientState.GameCommand = line => { if (line == "/die") lock (ClientState.Gate) ClientState.Me.IsDead = true; return true; };
        ClientState.Revive = () => { lock (ClientState.Gate) { if (!ClientState.Me.IsDead) return false; ClientState.Me.IsDead = false; } return true; };
        var zone = Path.Combine(Directory.CreateTempSubdirectory("ic").FullName, "wipe.json");
        File.WriteAllText(zone, "{\"zone\":\"Qeynos Harbor\",\"variants\":[],\"wipeAttempts\":1,\"steps\":[{\"do\":\"raw\",\"command\":\"/die\"}," +
            "{\"do\":\"announce\",\"message\":\"up\"}]}");
        var c = new ControlClient(Pipe.Value, 60000);
        Assert.Equal(0, Runtime.Api.Commands.ExecuteCommand("huanic run " + zone));
        Assert.True(SpinWait.SpinUntil(() => c.Status(5000).Fields.Contains("alerts=2"), 10000));
        lock (ClientState.Gate) ClientState.Me.IsDead = false;

        var ids = new[] { "bradetro.instances.wipe", "bradetro.instances.gave_up" };
        Assert.Equal(ids, ClientAlertWire.Unpack(c.Send(new ControlRequest("ALERTS", "0"), 5000).Fields).Select(a => a.Id));
        Assert.Equal(ids, ClientAlertWire.Unpack(c.Send(new ControlRequest("ALERTS", "0"), 5000).Fields).Select(a => a.Id));
        Assert.Empty(c.Send(new ControlRequest("ALERTS", "1"), 5000).Fields);
        Assert.Contains("alerts=0", c.Status(5000).Fields);
    }
}
