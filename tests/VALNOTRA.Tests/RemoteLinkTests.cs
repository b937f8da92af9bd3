using Microsoft.AspNetCore.Builder;
using VALNOTRA.Desktop.RemoteLink;
using VALNOTRA.Desktop.Services;
using VALNOTRA.RemoteLink.Protocol;
using VALNOTRA.Stubs.RelayServer;
using Xunit;

namespace VALNOTRA.Tests;

/// <summary>A controlled computer (service) and a controller, talking through the loopback relay stand-in.</summary>
public sealed class RemoteLinkTests : IAsyncLifetime
{
    readonly string _dir = Directory.CreateTempSubdirectory("rl-").FullName;
    WebApplication _relay = null!;
    DesktopLogger Log => new(Path.Combine(_dir, "desktop.log"));

    public async Task InitializeAsync() { _relay = Relay.Build([]); await _relay.StartAsync(); }

    public async Task DisposeAsync()
    {
        await _relay.StopAsync();
        Directory.Delete(_dir, true);
    }

    sealed class Actions : IRemoteLinkActions
    {
        public readonly List<string> Launched = [];
        public RemoteRosterData GetRoster() => new(["Aria", "Bo"], [("Duo", (IReadOnlyList<string>)["Aria", "Bo"])]);
        public Task<RemoteActionResult> LaunchCharacterAsync(string c) { Launched.Add(c); return Task.FromResult(RemoteActionResult.Done("launch started")); }
        public Task<RemoteActionResult> LaunchSquadAsync(string s) => Task.FromResult(RemoteActionResult.Fail("unknown squad"));
        public RemoteActionResult CloseSession(string? s) => RemoteActionResult.Fail("no such session");
        public RemoteActionResult CloseAll() => RemoteActionResult.Done("closed 0");
        public RemoteActionResult Bradetro(bool start, BradetroMode mode, string? session) => RemoteActionResult.Fail("no running client");
        public RemoteActionResult Squad(SquadVerb verb, string? destination) => RemoteActionResult.Fail("no running client");
        public IReadOnlyList<(string Name, byte[] Bytes)> Thumbnails() => [];
    }

    sealed record Side(RemoteLinkService Service, RemoteLinkController Controller, Actions Actions,
        RemoteTrustStore ServiceTrust, RemoteTrustStore ControllerTrust, LinkIdentity ServiceId, LinkIdentity ControllerId)
    {
        public int Prompts;
    }

    Side Make(bool allow, bool trust)
    {
        var url = Relay.WsUrl(_relay);
        RemoteLinkSettings den = new() { ComputerName = "Den PC", RelayUrl = url }, hall = new() { ComputerName = "Hall PC", RelayUrl = url };
        var (svcTrust, ctlTrust) = (new RemoteTrustStore(den), new RemoteTrustStore(hall));
        var (svcId, ctlId) = (LinkIdentity.Create(), LinkIdentity.Create());
        var actions = new Actions();
        var side = new Side(new RemoteLinkService(() => den, actions, Log, trust: svcTrust, identity: () => svcId),
            new RemoteLinkController(() => hall, Log, ctlTrust, () => ctlId), actions, svcTrust, ctlTrust, svcId, ctlId);
        side.Service.AskApproval = (who, ct) => { side.Prompts++; who.Trust = trust; return Task.FromResult(allow); };
        return side;
    }

    async Task<Side> PairAsync(bool trust = false)
    {
        var s = Make(allow: true, trust);
        Assert.Null(await s.Service.StartCodeAsync());
        Assert.Null(await s.Controller.ConnectAsync(s.Service.Code!));
        await Until(() => s.Service.State == RemoteLinkState.Connected && s.Controller.Characters.Count == 2);
        return s;
    }

    static async Task Until(Func<bool> cond)
    {
        for (var i = 0; i < 300 && !cond(); i++) await Task.Delay(50);
        Assert.True(cond());
    }

    [Fact]
    public async Task Code_pairing_with_approval_carries_a_launch_command_to_the_actions()
    {
        Assert.Equal((true, true), await new RelayReachability(() => Relay.WsUrl(_relay)).ProbeOnceAsync(default));
        var s = await PairAsync();
        Assert.Equal((RemoteControllerState.Connected, "Den PC", 1), (s.Controller.State, s.Controller.PeerName, s.Prompts));

        var r = await s.Controller.SendAsync(id => CommandValidator.LaunchCharacter(id, "Aria"));
        Assert.Equal((true, "launch started"), (r!.Ok, r.Message));
        Assert.Equal(["Aria"], s.Actions.Launched);

        await s.Controller.DisconnectAsync();
        await Until(() => s.Service.State == RemoteLinkState.Idle);
    }

    [Fact]
    public async Task Denied_approval_and_wrong_code_are_refused()
    {
        var s = Make(allow: false, trust: false);
        Assert.Null(await s.Service.StartCodeAsync());
        Assert.Equal("RemoteLink_ErrDenied", await s.Controller.ConnectAsync(s.Service.Code!));
        Assert.Equal(RemoteControllerState.Idle, s.Controller.State);
        await Until(() => s.Service.State == RemoteLinkState.Idle);

        // A used (or never issued) code is the relay's refusal, mapped to its key.
        Assert.Equal("RemoteLink_ErrWrongCode", await s.Controller.ConnectAsync("ZZZZ2222"));
        Assert.Equal("RemoteLink_ErrNotACode", await s.Controller.ConnectAsync("abc"));
    }

    [Fact]
    public async Task Bundle_request_is_split_and_reassembled_against_its_hash()
    {
        var s = await PairAsync();
        var bytes = new byte[Limits.BundleChunkBytes * 2 + 123];
        Random.Shared.NextBytes(bytes);
        s.Service.AskBundle = (peer, ct) => Task.FromResult<byte[]?>(bytes);

        Assert.True(await s.Controller.RequestBundleAsync());
        await Until(() => s.Controller.Bundle.State is BundleState.Received or BundleState.Failed);
        var b = s.Controller.Bundle;
        try
        {
            Assert.Equal((BundleState.Received, bytes.Length, ""), (b.State, b.Size, b.FailReason));
            Assert.Equal(BundleTransfer.Hash(bytes), BundleTransfer.Hash(File.ReadAllBytes(b.SavedPath)));
        }
        finally { File.Delete(b.SavedPath); }
        await s.Controller.DisconnectAsync();
    }

    [Fact]
    public async Task Trust_offer_accepted_then_trusted_reconnect_needs_no_prompt()
    {
        var s = await PairAsync(trust: true);
        await Until(() => s.ServiceTrust.HasControllers && s.ControllerTrust.Find(s.ServiceId.Fingerprint, TrustedComputer.Controls) is not null);
        Assert.Equal(s.ControllerId.PublicKey, s.ServiceTrust.ControllerKeyFor(s.ControllerId.Fingerprint));

        s.Service.StartPresence();
        await s.Controller.DisconnectAsync();
        await Until(() => s.Service.State == RemoteLinkState.Idle && s.Service.IsReachable);

        Assert.Null(await s.Controller.ConnectTrustedAsync(s.ServiceId.Fingerprint));
        await Until(() => s.Service.State == RemoteLinkState.Connected);
        Assert.Equal((1, s.ControllerId.Fingerprint, s.ServiceId.Fingerprint), (s.Prompts, s.Service.PeerFingerprint, s.Controller.PeerFingerprint));
        var r = await s.Controller.SendAsync(id => CommandValidator.LaunchCharacter(id, "Bo"));
        Assert.True(r!.Ok);

        // Forgetting its last controller takes the controlled side off the relay: no trusted connect.
        await s.Controller.DisconnectAsync();
        s.ServiceTrust.Remove(s.ControllerId.Fingerprint, TrustedComputer.ControlledBy);
        await Until(() => s.Service.State == RemoteLinkState.Idle && !s.Service.IsReachable);
        Assert.Equal("RemoteLink_ErrPeerOffline", await s.Controller.ConnectTrustedAsync(s.ServiceId.Fingerprint));
        await s.Service.StopPresenceAsync();
    }
}
