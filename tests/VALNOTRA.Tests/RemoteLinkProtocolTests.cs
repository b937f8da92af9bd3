using System.Security.Cryptography;
using System.Text;
using VALNOTRA.RemoteLink.Protocol;
using Xunit;

namespace VALNOTRA.Tests;

public class RemoteLinkProtocolTests
{
    static T RoundTrip<T>(T m) where T : LinkMessage
    {
        Assert.True(WireCodec.TryDecode(WireCodec.Encode(m), out var back, out var err), err);
        return Assert.IsType<T>(back);
    }

    [Fact]
    public void Messages_survive_encode_decode_validate()
    {
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var key = Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo());
        var fp = TrustCrypto.Fingerprint(key)!;
        var h = RoundTrip(new Hello { Role = LinkRole.Remote, DisplayName = "Den PC", Presence = fp, PublicKey = key });
        Assert.Equal((LinkRole.Remote, fp, key), (h.Role, h.Presence, h.PublicKey));

        var c = RoundTrip(CommandValidator.LaunchSquad(7, "Raid A"));
        Assert.Equal((7, CommandKind.LaunchSquad, "Raid A"), (c.Id, c.Kind, c.Args!["squad"]));

        var r = new Roster { Characters = ["Ash", "Bo"] };
        r.Squads.Add(new RosterSquad { Name = "Duo", Members = ["Ash", "Bo"] });
        Assert.Equal(["Ash", "Bo"], RoundTrip(r).Squads[0].Members);

        var jpeg = new byte[20_000]; jpeg[0] = 0xFF; jpeg[1] = 0xD8;   // over the 16 KB text cap once base64'd
        Assert.Equal(jpeg, RoundTrip(new Thumbnail { Session = "s-1", Jpeg = jpeg }).Jpeg);

        // "t" may follow the other members, enums travel as camelCase names.
        var json = "{\"id\":3,\"kind\":\"squadCommand\",\"args\":{\"verb\":\"come2Me\"},\"t\":\"command\"}";
        Assert.Contains("\"kind\":\"squadCommand\"", Encoding.UTF8.GetString(WireCodec.Encode(new Command { Kind = CommandKind.SquadCommand })));
        Assert.True(WireCodec.TryDecode(Encoding.UTF8.GetBytes(json), out var m, out _));
        Assert.True(CommandValidator.TryParseVerb(((Command)m).Args!["verb"], out var v) && v == SquadVerb.Come2Me);
    }

    [Theory]
    [InlineData("", "frame size")]
    [InlineData("{\"t\":\"teleport\"}", "malformed")]                                   // unknown t
    [InlineData("{\"t\":\"ping\",\"x\":1}", "malformed")]                               // unknown member
    [InlineData("{\"t\":\"paired\",\"roomId\":\"r\",\"peerName\":\"p\",\"peerRole\":0}", "malformed")] // integer enum
    [InlineData("{\"t\":\"hello\",\"protocolVersion\":2,\"role\":\"host\",\"displayName\":\"a\",\"code\":\"X\"}", "version")]
    [InlineData("{\"t\":\"hello\",\"protocolVersion\":1,\"role\":\"host\",\"displayName\":\"a\"}", "code")]
    [InlineData("{\"t\":\"linkIssued\",\"code\":\"abcd1234\",\"expiresInSeconds\":60}", "code")]
    [InlineData("{\"t\":\"thumbnail\",\"session\":\"s\",\"jpeg\":\"AAAAAA==\"}", "not jpeg")]
    [InlineData("{\"t\":\"command\",\"id\":1,\"kind\":\"closeAll\",\"args\":{\"squad\":\"x\"}}", "args")]
    [InlineData("{\"t\":\"command\",\"id\":1,\"kind\":\"startBradetro\",\"args\":{\"mode\":\"options\"}}", "mode")]
    [InlineData("{\"t\":\"bundleChunk\",\"id\":1,\"index\":911,\"data\":\"AA==\"}", "chunk")]
    public void Bad_frames_are_refused(string json, string error)
    {
        Assert.False(WireCodec.TryDecode(Encoding.UTF8.GetBytes(json), out var m, out var err));
        Assert.Null(m);
        Assert.Equal(error, err);
    }

    [Fact]
    public void Oversize_text_frame_is_refused_before_validation()
    {
        var big = new Denied { Reason = new string('a', 150) };
        var frame = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(WireCodec.Encode(big)).Replace("\"reason\"", new string(' ', 17_000) + "\"reason\""));
        Assert.False(WireCodec.TryDecode(frame, out _, out var err));
        Assert.Equal("frame size", err);
    }

    [Fact]
    public void FramePeek_reads_type_and_kind_without_validating()
    {
        var f = Encoding.UTF8.GetBytes("{\"args\":{\"t\":\"x\"},\"t\":\"command\",\"kind\":\"noSuchKind\",\"id\":-5}");
        Assert.True(FramePeek.TryPeek(f, out var t, out var k));
        Assert.Equal(("command", "noSuchKind"), (t, k));
        Assert.True(FramePeek.TryPeek("{\"t\":\"ping\"}"u8, out t, out k));
        Assert.Equal(("ping", null), (t, k));
        Assert.False(FramePeek.TryPeek("{\"t\":\"pi"u8, out t, out _));
        Assert.Equal("", t);
        Assert.False(FramePeek.TryPeek("[1]"u8, out _, out _));
    }

    [Fact]
    public void Bundle_splits_and_reassembles_only_when_hash_matches()
    {
        var bytes = RandomNumberGenerator.GetBytes(Limits.BundleChunkBytes * 2 + 5);
        var head = new BundleResult { Id = 4, State = BundleState.Allowed, Size = bytes.Length,
            Chunks = BundleTransfer.ChunkCount(bytes.Length), Sha256 = BundleTransfer.Hash(bytes) };
        Assert.True(WireCodec.Validate(head).Ok);
        Assert.False(WireCodec.Validate(new BundleResult { Id = 4, State = BundleState.Allowed, Size = bytes.Length, Chunks = 2, Sha256 = head.Sha256 }).Ok);
        var chunks = BundleTransfer.Split(4, bytes).ToList();
        Assert.Equal(3, chunks.Count);

        var ok = new BundleAssembler(head);
        foreach (var c in chunks.AsEnumerable().Reverse()) Assert.Null(ok.Add(RoundTrip(c)));
        Assert.Equal("duplicate part", ok.Add(chunks[0]));
        Assert.True(ok.AllReceived);
        Assert.Equal(bytes, ok.Complete(out _));

        var bad = new BundleAssembler(head);
        chunks[1].Data[0] ^= 1;
        foreach (var c in chunks) Assert.Null(bad.Add(c));
        Assert.Null(bad.Complete(out var why));
        Assert.Equal("hash mismatch", why);
        Assert.Equal("part size", new BundleAssembler(head).Add(new BundleChunk { Id = 4, Index = 2, Data = new byte[6] }));
    }

    [Fact]
    public void OutboundGuard_finds_forbidden_terms_and_command_words()
    {
        var saved = OutboundGuard.ForbiddenTerms;
        try
        {
            OutboundGuard.ForbiddenTerms = () => ["secretacct"];
            Assert.Equal("secretacct", OutboundGuard.Check("{\"name\":\"my SecretAcct pc\"}", false));
            Assert.Null(OutboundGuard.Check("Repair Shop", false));
            Assert.Equal("Repair", OutboundGuard.Check("Repair Shop", true));
            Assert.Null(OutboundGuard.Check("Den PC", true));
        }
        finally { OutboundGuard.ForbiddenTerms = saved; }
    }
}
