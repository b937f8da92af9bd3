using Xunit;
using System.Collections.Concurrent;
using VALNOTRA.API;
using VALNOTRA.Bradetro;
using VALNOTRA.Bradetro.Encounter;
using VALNOTRA.Bradetro.Ic;
using VALNOTRA.Bradetro.Relay;
using VALNOTRA.Payload;

namespace VALNOTRA.Tests;

public class HuanicTests
{
    // Records each executed step; a step with "fail": "true" fails; the condition "never" never holds.
    private sealed class FakeSink : IIcSink
    {
        public readonly ConcurrentQueue<string> Ran = new();
        public Func<IcStep, bool> Hold = _ => false;
        public IcStepSupport Classify(IcStep step) => IcStepSupport.Yes();
        public bool WaitCancelled => false;
        public bool? Test(string kind, string body, IcStepContext ctx) => kind == "expr" ? body == "always" : null;
        public IcStepOutcome Execute(IcStep step, IcStepContext ctx)
        {
            Ran.Enqueue(step.StepId + ctx.Expand("{{it.x}}").Replace("{{it.x}}", ""));
            while (Hold(step) && !ctx.Stop()) Thread.Sleep(5);
            return step.Args.Get("fail") == "true" ? IcStepOutcome.Fail("told to fail") : IcStepOutcome.Done;
        }
    }

    private static IcZoneFile Zone(string steps, string extra = "") => IcParser.Parse(
        "{\"zone\":\"Test Keep\",\"variants\":[]," + extra + "\"enter\":[{\"do\":\"announce\",\"message\":\"in\",\"stepId\":\"e\"}]," +
        "\"steps\":[" + steps + "],\"exit\":[{\"do\":\"zoneOut\",\"op\":\"none\",\"stepId\":\"x\"}]}", "test.json");

    private static (IcRunResult, string[]) Run(string steps, FakeSink sink = null)
    {
        sink ??= new FakeSink();
        var result = new IcEngine(Zone(steps), sink).Run();
        return (result, sink.Ran.ToArray());
    }

    [Fact]
    public void Engine_walks_enter_steps_exit_in_order_with_repeat_and_forEach()
    {
        var (r, ran) = Run(
            "{\"do\":\"announce\",\"message\":\"a\",\"stepId\":\"s1\"}," +
            "{\"repeat\":{\"times\":3},\"stepId\":\"loop\",\"steps\":[{\"do\":\"announce\",\"message\":\"r\",\"stepId\":\"r\"}]}," +
            "{\"forEach\":{\"spots\":[[1,0,0],[2,0,0]],\"as\":\"it\"},\"steps\":[{\"do\":\"announce\",\"message\":\"f\",\"stepId\":\"f\"}]}," +
            "{\"do\":\"announce\",\"message\":\"skip\",\"stepId\":\"no\",\"when\":\"never\"}");
        Assert.Equal(IcRunState.Completed, r.State);
        Assert.Equal(new[] { "e", "s1", "r", "r", "r", "f1", "f2", "x" }, ran);
        Assert.Equal(1, r.StepsSkipped);
    }

    [Fact]
    public void Wait_timeout_follows_onTimeout_and_onFail_chooses_proceed_or_fail()
    {
        var (proceed, ran) = Run("{\"wait\":\"never\",\"limitMs\":100,\"onTimeout\":\"proceed\"},{\"do\":\"announce\",\"message\":\"b\",\"stepId\":\"after\"}");
        Assert.Equal(IcRunState.Completed, proceed.State);
        Assert.Contains("after", ran);

        var (timedOut, ran2) = Run("{\"wait\":\"never\",\"limitMs\":100,\"onTimeout\":\"fail\"},{\"do\":\"announce\",\"message\":\"b\",\"stepId\":\"after\"}");
        Assert.Equal(IcRunState.Failed, timedOut.State);
        Assert.Contains("timed out", timedOut.LastMessage);
        Assert.DoesNotContain("after", ran2);

        var (carried, ran3) = Run("{\"do\":\"announce\",\"message\":\"m\",\"fail\":\"true\",\"onFail\":\"proceed\",\"stepId\":\"bad\"},{\"do\":\"announce\",\"message\":\"b\",\"stepId\":\"after\"}");
        Assert.Equal(IcRunState.Completed, carried.State);
        Assert.Contains("after", ran3);

        var (failed, ran4) = Run("{\"do\":\"announce\",\"message\":\"m\",\"fail\":\"true\",\"stepId\":\"bad\"},{\"do\":\"announce\",\"message\":\"b\",\"stepId\":\"after\"}");
        Assert.Equal(IcRunState.Failed, failed.State);
        Assert.DoesNotContain("after", ran4);
        Assert.DoesNotContain("x", ran4);
    }

    [Fact]
    public void Stop_ends_the_run_at_the_step_it_is_in()
    {
        var sink = new FakeSink { Hold = s => s.StepId == "long" };
        var engine = new IcEngine(Zone("{\"do\":\"announce\",\"message\":\"l\",\"stepId\":\"long\"},{\"do\":\"announce\",\"message\":\"n\",\"stepId\":\"next\"}"), sink);
        var run = Task.Run(engine.Run);
        Assert.True(SpinWait.SpinUntil(() => engine.CurrentStep == "long", 5000));
        engine.Stop();
        Assert.True(run.Wait(5000));
        Assert.Equal(IcRunState.Stopped, run.Result.State);
        Assert.DoesNotContain("next", sink.Ran);
    }

    [Fact]
    public void Huanic_verbs_run_a_zone_file_and_refuse_an_unknown_one()
    {
        var dir = Directory.CreateTempSubdirectory("huanic").FullName;
        var log = new ConcurrentQueue<string>();
        var said = new ConcurrentQueue<string>();
        var sink = new LiveIcSink(null, line => { said.Enqueue(line); return true; }, log.Enqueue);
        var bradetro = new BradetroExtension(BradetroStateProviderFactory.Create(null), null, new ScriptApi());
        var host = new BradetroIcHost(bradetro, new LiveEncounterContext(), sink, log.Enqueue) { BaseDirectory = dir };
        File.WriteAllText(Path.Combine(dir, "keep.json"), "{\"zone\":\"Keep\",\"variants\":[],\"steps\":[{\"do\":\"announce\",\"message\":\"hello\"}," +
            "{\"do\":\"loot\",\"op\":\"chest\",\"onFail\":\"proceed\"}],\"exit\":[{\"do\":\"zoneOut\",\"op\":\"none\"}]}");

        Assert.Equal(1, host.Command(new[] { "huanic", "run" }));
        Assert.Contains(log, l => l.Contains("usage: huanic run"));
        Assert.Equal(1, host.Command(new[] { "huanic", "run", "missing.json" }));
        Assert.Contains(log, l => l.Contains("zone file not found: missing.json"));
        Assert.Equal(1, host.Command(new[] { "huanic", "frobnicate" }));

        Assert.Equal(0, host.Command(new[] { "huanic", "run", "keep.json" }));
        Assert.True(SpinWait.SpinUntil(() => !host.ZoneRunning && host.LastZoneResult != null, 5000));
        Assert.Equal(IcRunState.Completed, host.LastZoneResult.State);
        Assert.Equal(1, host.LastZoneResult.StepsNotImplemented);
        Assert.Contains("say hello", said);
        Assert.Equal(0, host.Command(new[] { "huanic", "status" }));
        Assert.Contains(log, l => l.Contains("zone=idle last=Completed"));

        Assert.Equal(0, host.Command(new[] { "huanic", "dryrun", "keep.json" }));
        Assert.True(SpinWait.SpinUntil(() => log.Any(l => l.Contains("2/3 executable")), 5000));
    }

    [Fact]
    public void Huanic_skip_during_a_fixed_wait_ends_that_wait_and_the_next_step_runs()
    {
        var dir = Directory.CreateTempSubdirectory("huanic").FullName;
        var log = new ConcurrentQueue<string>();
        var said = new ConcurrentQueue<string>();
        var sink = new LiveIcSink(null, line => { said.Enqueue(line); return true; }, log.Enqueue);
        var mon = new BradetroIcRunMonitor(null, log.Enqueue);
        var host = new BradetroIcHost(new BradetroExtension(BradetroStateProviderFactory.Create(null), null, new ScriptApi()), new LiveEncounterContext(), sink, log.Enqueue)
        { BaseDirectory = dir, Monitor = mon };
        host.App = new BradetroIcAppCommands(host, mon, null, log.Enqueue);
        File.WriteAllText(Path.Combine(dir, "wait.json"), "{\"zone\":\"Keep\",\"variants\":[],\"steps\":[{\"wait\":\"ms\",\"limitMs\":6000,\"onTimeout\":\"proceed\",\"stepId\":\"w\"}," +
            "{\"do\":\"announce\",\"message\":\"after\"}],\"exit\":[]}");

        Assert.Equal(0, host.Command(new[] { "huanic", "run", "wait.json" }));
        Assert.True(SpinWait.SpinUntil(() => host.ZoneCurrentStep == "w", 5000));
        var waited = System.Diagnostics.Stopwatch.StartNew();
        Assert.Equal(0, host.Command(new[] { "huanic", "skip" }));
        Assert.True(SpinWait.SpinUntil(() => !host.ZoneRunning && host.LastZoneResult != null, 10000));
        Assert.True(waited.ElapsedMilliseconds < 3000, waited.ElapsedMilliseconds + " ms");
        Assert.Contains("say after", said);
    }

    [Fact]
    public void Fleet_reporter_reports_into_the_host_roster_with_the_primary_it_was_told()
    {
        var bus = new RelayBus();
        using var directory = new FleetHostDirectory(bus, autoRepublish: false);
        using var primary = new FleetPrimary(bus);
        directory.SetPrimary("Tess");
        var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var reporter = new FleetClientReporter(bus, primary, () => "is42", () => "Bob", () => "", null,
            () => new FleetVitals { Level = 50, HealthPercent = 80, Doing = "IC Keep" }, () => now);
        Assert.False(reporter.Pump());                      // not started
        reporter.Start();
        Assert.True(reporter.Pump());
        Assert.False(reporter.Pump());                      // within the minimum gap
        var c = Assert.Single(directory.Clients());
        Assert.Equal(("is42", "Bob", "Tess", 80, "IC Keep"), (c.Session, c.Character, c.ToldPrimary, c.HealthPercent, c.Doing));
    }
}
