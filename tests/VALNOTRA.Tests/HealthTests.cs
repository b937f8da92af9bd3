using VALNOTRA.Control.Health;
using Xunit;

namespace VALNOTRA.Tests;

public class HealthTests
{
    [Fact]
    public void Run_writes_a_report_that_reads_back()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ys-health-" + Guid.NewGuid().ToString("N"));
        try
        {
            var now = new DateTime(2025, 3, 1, 8, 0, 0, DateTimeKind.Utc);
            var checks = new[]
            {
                new HealthCheck("a.ok", true, () => new HealthCheckResult("", HealthStatus.Healed, "fixed \"x\"",
                    healed: [new HealedChange("opt", "1", "2")])),
                new HealthCheck("b.throws", true, () => throw new IOException("disk gone")),
                new HealthCheck("c.full", false, () => new HealthCheckResult("c.full", HealthStatus.Ok, "")),
            };
            var report = HealthRunner.Run(HealthSide.Payload, 4120, HealthTrigger.Startup, HealthRunKind.Cheap, checks, "b1", null!, now);
            Assert.Equal(["a.ok", "b.throws"], report.Checks.Select(c => c.Id));   // cheap run skips c.full
            Assert.Equal("the check itself failed: IOException: disk gone", report.Checks[1].Detail);
            Assert.Equal(HealthStatus.Failed, report.Overall);
            Assert.Equal(default, report.LastFullUtc);

            Assert.True(HealthFiles.TryWrite(dir, report));
            File.WriteAllText(Path.Combine(dir, "health.99.json"), "{ not json");
            var back = HealthFiles.TryReadPid(dir, 4120)!;
            Assert.Equal(HealthSummary.Format(report), HealthSummary.Format(back));
            Assert.Equal(("b1", "fixed \"x\"", "2"), (back.GameBuild, back.Checks[0].Detail, back.Checks[0].Healed[0].NewValue));
            Assert.Equal([4120], HealthFiles.ReadAll(dir).Select(r => r.Report.Pid));
            Assert.Null(HealthFiles.TryReadPid(dir, 99));

            // A later full run stamps LastFullUtc; the schedule then waits a day.
            var full = HealthRunner.Run(HealthSide.Payload, 4120, HealthTrigger.Daily, HealthRunKind.Full, checks, "b1", "", now, back);
            Assert.Equal((3, now), (full.Checks.Count, full.LastFullUtc));
            Assert.Equal(HealthRunKind.Cheap, HealthSchedule.AtStart(full, "B1", out _));
            Assert.Equal(HealthRunKind.Full, HealthSchedule.AtStart(full, "b2", out var trig));
            Assert.Equal(HealthTrigger.BuildChanged, trig);
            Assert.Equal(HealthRunKind.None, HealthSchedule.OnTick(now, now.AddHours(24).AddMinutes(-1)));
        }
        finally { try { Directory.Delete(dir, true); } catch { } }
    }
}
