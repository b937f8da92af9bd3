using Microsoft.AspNetCore.Builder;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Detection;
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

    /// <summary>Stands in for the OS process list: no game client runs.</summary>
    sealed class NoClients : IGameProcessControl
    {
        public IReadOnlyList<GameProcess> ListEverQuest2() => [];
        public void Kill(int pid) { }
    }

    sealed record Side(RemoteLinkService Service, RemoteLinkController Controller, List<Team> Launched,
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
        var accounts = new AccountStore(Path.Combine(_dir, "accounts.json"), false, new KeyFilePasswordProtector(Path.Combine(_dir, "pw.key")));
        var account = new Account { Name = "main", AccountName = "login1" };
        account.Characters.Add(new Character { Name = "Aria" });
        account.Characters.Add(new Character { Name = "Bo" });
        accounts.AddAccount(account);
        var launched = new List<Team>();
        var actions = new DesktopRemoteLinkActions(accounts, new TeamStore(Path.Combine(_dir, "teams.json"), false),
            t => { launched.Add(t); return Task.CompletedTask; }, new SessionRoster(new NoClients(), ControlClientAdapter.ForPid),
            new NoClients(), ControlClientAdapter.ForPid, new WindowCaptureService(), Log);
        var side = new Side(new RemoteLinkService(() => den, actions, Log, trust: svcTrust, identity: () => svcId),
            new RemoteLinkController(() => hall, Log, ctlTrust, () => ctlId), launched, svcTrust, ctlTrust, svcId, ctlId);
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

    static async Task<(bool, string)> SendLaunch(Side s, string character)
    {
        var r = await s.Controller.SendAsync(id => CommandValidator.LaunchCharacter(id, character));
        return (r!.Ok, r.Message);
    }

    [Fact]
    public async Task Code_pairing_with_approval_carries_a_launch_command_to_the_actions()
    {
        Assert.Equal((true, true), await new RelayReachability(() => Relay.WsUrl(_relay)).ProbeOnceAsync(default));
        // A relay that does not answer within the client's time, as HttpClient reports it, reads as unreachable.
        Assert.Equal((true, false), await new RelayReachability(() => Relay.WsUrl(_relay), (_, _) => throw new TaskCanceledException()).ProbeOnceAsync(default));
        var s = await PairAsync();
        Assert.Equal((RemoteControllerState.Connected, "Den PC", 1), (s.Controller.State, s.Controller.PeerName, s.Prompts));

        Assert.Equal((true, "launch started"), await SendLaunch(s, "Aria"));
        // A one-member squad named after the character, on its account, reaches the launch flow.
        var team = Assert.Single(s.Launched);
        Assert.Equal(("Aria", "main", "Aria"), (team.Name, team.Members[0].AccountName, team.Members[0].CharacterName));
        Assert.Equal((false, "unknown character"), await SendLaunch(s, "Nobody"));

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
        // The local report builder makes the zip the user allows to leave.
        var log = Path.Combine(_dir, "app.log");
        File.WriteAllLines(log, Enumerable.Range(0, 400).Select(i => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " INFO  [x] " + Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(60))));
        var bytes = RemoteBundleBuilder.Build(new() { DesktopLogPath = log, AppVersion = "1.0" }, 10, false, Path.Combine(_dir, "tmp")).Bytes;
        Assert.True(bytes.Length > Limits.BundleChunkBytes);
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
        await Until(() => s.Service.State == RemoteLinkState.Idle);   // its last log line lands before the folder goes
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
        Assert.Equal((true, "launch started"), await SendLaunch(s, "Bo"));

        // Forgetting its last controller takes the controlled side off the relay: no trusted connect.
        await s.Controller.DisconnectAsync();
        s.ServiceTrust.Remove(s.ControllerId.Fingerprint, TrustedComputer.ControlledBy);
        await Until(() => s.Service.State == RemoteLinkState.Idle && !s.Service.IsReachable);
        Assert.Equal("RemoteLink_ErrPeerOffline", await s.Controller.ConnectTrustedAsync(s.ServiceId.Fingerprint));
        await s.Service.StopPresenceAsync();
    }
}
