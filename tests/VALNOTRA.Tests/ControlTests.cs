using System.IO.Pipes;
using System.Text;
using VALNOTRA.Control;
using Xunit;

namespace VALNOTRA.Tests;

public class ControlTests
{
    static string NewPipe() => "ys-test." + Guid.NewGuid().ToString("N")[..12];

    static ControlServer Serve(string name, Func<ControlRequest, ControlResponse> handler, Action<ControlServer>? setup = null)
    {
        var s = new ControlServer(name, handler);
        setup?.Invoke(s);
        s.Start();
        return s;
    }

    /// <summary>Raw connection, sends text, returns the first reply line; retries a connection the
    /// single-instance server dropped while it was busy (the Linux backlog race).</summary>
    static (NamedPipeClientStream Pipe, string? First) Raw(string name, string text)
    {
        for (var i = 0; ; i++)
        {
            var p = new NamedPipeClientStream(".", name, PipeDirection.InOut);
            try
            {
                p.Connect(5000);
                Write(p, text);
                var first = ReadLine(p);
                if (first is not null || i == 20) return (p, first);
            }
            catch (IOException) when (i < 20) { }
            p.Dispose();
            Thread.Sleep(50);
        }
    }

    static string? ReadLine(Stream s)
    {
        var b = new List<byte>();
        int c;
        while ((c = s.ReadByte()) >= 0 && c != '\n') b.Add((byte)c);
        return c < 0 && b.Count == 0 ? null : Encoding.UTF8.GetString(b.ToArray());
    }

    static void Write(Stream s, string text) { var b = Encoding.UTF8.GetBytes(text); s.Write(b, 0, b.Length); s.Flush(); }

    [Fact]
    public void Protocol_escapes_tabs_newlines_and_backslashes()
    {
        var line = ControlProtocol.EncodeRequest(new ControlRequest("EXEC", "say a\tb\\n", "", "x\ny\r"));
        Assert.Equal("EXEC\tsay a\\tb\\\\n\t\tx\\ny\\r", line);
        var back = ControlProtocol.DecodeRequest(line);
        Assert.Equal(["say a\tb\\n", "", "x\ny\r"], back.Args);
        Assert.Null(back.Arg(3));
        var ok = ControlProtocol.DecodeResponse(ControlProtocol.EncodeResponse(ControlResponse.Okay("a\tb", "c")));
        Assert.Equal((true, "a\tb", "c", (string?)null), (ok.Ok, ok.Field(0), ok.Field(1), ok.Field(2)));
        var err = ControlProtocol.DecodeResponse("ERR\tno\\\\pe");
        Assert.Equal((false, "no\\pe"), (err.Ok, err.Error));
        Assert.Throws<FormatException>(() => ControlProtocol.DecodeRequest("EXEC\tbad\\q"));
        Assert.Throws<FormatException>(() => ControlProtocol.DecodeRequest("\tx"));
        Assert.Throws<FormatException>(() => ControlProtocol.DecodeResponse("MAYBE"));
    }

    [Fact]
    public void Server_answers_requests_and_turns_handler_exceptions_into_Fail()
    {
        var name = NewPipe();
        using var server = Serve(name, r => r.Opcode switch
        {
            "PING" => ControlResponse.Okay(["pong", .. r.Args]),
            _ => throw new InvalidOperationException("no such op " + r.Opcode),
        });
        var client = new ControlClient(name, 5000);
        var pong = client.Send(new ControlRequest("PING", "a\tb"), 5000);
        Assert.True(pong.Ok, pong.Error);
        Assert.Equal(["pong", "a\tb"], pong.Fields);
        var bad = client.Eval("${Me.Name}", 5000);
        Assert.Equal((false, "no such op EVAL"), (bad.Ok, bad.Error));

        // The same connection keeps serving after a failure.
        var (raw, first) = Raw(name, "BOOM\nPING\tx\n");
        using var _ = raw;
        Assert.Equal("ERR\tno such op BOOM", first);
        Assert.Equal("OK\tpong\tx", ReadLine(raw));
    }

    [Fact]
    public void Too_large_request_gets_an_error_reply_and_the_connection_ends()
    {
        var name = NewPipe();
        var calls = 0;
        using var server = Serve(name, _ => { calls++; return ControlResponse.Okay(); }, s => s.MaxRequestBytes = 64);
        var (raw, first) = Raw(name, "EXEC\t" + new string('x', 200) + "\n");
        using var _ = raw;
        Assert.Equal("ERR\t" + ControlServer.RequestTooLargeError, first);
        Assert.Null(ReadLine(raw));
        Assert.Equal(0, calls);
    }

    [Fact]
    public void Login2_hands_the_raw_stream_to_the_secret_handler_after_ready()
    {
        var name = NewPipe();
        using var server = Serve(name, _ => ControlResponse.Fail("plain handler"), s => s.SecretLoginHandler = (req, src) =>
        {
            var head = new byte[8];
            if (!src.ReadExact(head, 0, 8)) return ControlResponse.Fail("no header");
            int a = ControlSecretBlock.ReadInt32(head, 0), p = ControlSecretBlock.ReadInt32(head, 4);
            var text = new byte[2 * (a + p)];
            if (!ControlSecretBlock.ValidLengths(a, p) || !src.ReadExact(text, 0, text.Length)) return ControlResponse.Fail("short");
            var s = Encoding.Unicode.GetString(text);
            return ControlResponse.Okay(req.Arg(0) ?? "", s[..a], s[a..]);
        });
        var (raw, first) = Raw(name, "LOGIN2\tsrv\n");
        using var _ = raw;
        Assert.Equal("OK\t" + ControlSecretBlock.ReadyReply, first);
        ControlSecretBlock.WritePinned("acct", "p\tw", (b, n) => raw.Write(b, 0, n));
        Assert.Equal("OK\tsrv\tacct\tp\\tw", ReadLine(raw));
        Assert.Null(ReadLine(raw));   // LOGIN2 always ends the connection

        // Bytes sent ahead of "ready" are refused.
        var (eager, refused) = Raw(name, "LOGIN2\nsecret");
        eager.Dispose();
        Assert.Equal("ERR\t" + ControlServer.Login2EarlyBytesError, refused);
    }

    [Fact]
    public void Clients_queued_behind_a_busy_server_are_answered()
    {
        var name = NewPipe();
        using var server = Serve(name, r => { Thread.Sleep(150); return ControlResponse.Okay(r.Arg(0)!); });
        var replies = Enumerable.Range(0, 3).Select(i => Task.Run(() =>
            new ControlClient(name, 5000).Send(new ControlRequest("PING", i.ToString()), 8000))).ToArray();
        Task.WaitAll(replies);
        Assert.All(replies, t => Assert.True(t.Result.Ok, t.Result.Error));
        Assert.Equal(["0", "1", "2"], replies.Select(t => t.Result.Field(0)!));
        Assert.False(new ControlClient(NewPipe(), 1000).Status(200).Ok);
    }
}
