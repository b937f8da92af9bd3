using System.Collections.Concurrent;
using VALNOTRA.Bradetro.Relay;
using Xunit;

namespace VALNOTRA.Tests;

public sealed class RelayTests
{
    private static bool Eventually(Func<bool> ok, int seconds = 15)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!ok()) { if (DateTime.UtcNow > until) return false; Thread.Sleep(20); }
        return true;
    }

    [Fact]
    public void HostWithTwoClientsOverPipesRelaysRosterPrimaryAndPause()
    {
        var pipe = "ysr" + Guid.NewGuid().ToString("N")[..8];
        using var host = new SquadRelayHost(pipe, 24);
        var crumbs = new ConcurrentQueue<string>();
        host.Breadcrumb = crumbs.Enqueue;
        var hostPause = new ConcurrentQueue<bool>();
        host.PauseChanged = hostPause.Enqueue;
        Assert.True(host.Start(), host.LastError + " " + string.Join(" | ", crumbs));
        Assert.True(host.IsHosting);

        RelayBus busA = new(), busB = new();
        using var a = RelayService.CreateClient(busA, pipe);
        using var b = RelayService.CreateClient(busB, pipe);
        a.Start(); b.Start();
        Assert.True(host.WaitForClients(2, TimeSpan.FromSeconds(15)));
        Assert.True(a.WaitForConnected(TimeSpan.FromSeconds(15)) && b.WaitForConnected(TimeSpan.FromSeconds(15)));

        var atB = new ConcurrentQueue<RelayMessage>();
        using var s1 = busB.Subscribe("chat", atB.Enqueue);
        using var s2 = busB.Subscribe(FleetPrimaryChannel.Topic, atB.Enqueue);
        busA.Publish("chat", "hello");
        Assert.True(Eventually(() => atB.Any(m => m.Payload == "hello")));

        busA.Publish(FleetPrimaryChannel.ReportTopic, FleetClientReport.Encode("s1", "Alice", null, "", "",
            new FleetVitals { Zone = "Keep", HealthPercent = 80 }));
        Assert.True(Eventually(() => host.ConnectedClients.Any(c => c.Session == "s1")));
        var alice = host.ConnectedClients.Single();
        Assert.Equal(("Alice", "Keep", 80, false), (alice.Character, alice.Zone, alice.HealthPercent, alice.Stale));

        host.SetPrimaryCharacter(" Alice ");
        Assert.True(Eventually(() => atB.Any(m => m.Payload == "P|Alice")));

        using var pauseB = new BroadcastPauseClient(busB);
        pauseB.Start();
        Assert.True(pauseB.RequestToggle());
        Assert.True(Eventually(() => hostPause.Contains(true) && pauseB.Paused));
        host.SetBroadcastPaused(false);
        Assert.True(Eventually(() => !pauseB.Paused));
        Assert.Equal(0, host.DroppedCount);
    }

    [Fact]
    public void HostStartFailsWithReasonWhenThePipeCannotListen()
    {
        // One listener per pipe name: a second host on a name already served has no instance to listen on.
        var pipe = "ysr" + Guid.NewGuid().ToString("N")[..8];
        using var first = new NamedPipeRelayHost(pipe, 1);
        first.Start();
        Assert.True(first.WaitForListening(TimeSpan.FromSeconds(5)));
        using var second = new SquadRelayHost(pipe, 1);
        Assert.False(second.Start());
        Assert.Contains(pipe, second.LastError);
        Assert.False(second.IsHosting);
        Assert.Equal(0, second.ClientCount);
    }
}
