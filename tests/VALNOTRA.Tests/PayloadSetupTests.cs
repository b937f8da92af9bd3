using VALNOTRA.Desktop.Services;
using Xunit;

namespace VALNOTRA.Tests;

public sealed class PayloadSetupTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ys-setup-").FullName;
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    private static DotNetRuntimeProbe Probe(params string[] dirs)
    {
        var set = new HashSet<string>(dirs.Select(d => d.Replace('/', Path.DirectorySeparatorChar)));
        bool Dir(string p) => set.Any(d => d == p || d.StartsWith(p + Path.DirectorySeparatorChar));
        return new DotNetRuntimeProbe(new DotNetRuntimeProbe.Seams(
            GetEnv: v => v == "DOTNET_ROOT" ? "/dn" : null, RegisteredX64InstallLocation: () => null,
            ProgramFiles64: () => "/pf", DirectoryExists: Dir, FileExists: set.Contains,
            ChildDirectoryNames: p => set.Where(d => d.StartsWith(p + Path.DirectorySeparatorChar))
                .Select(d => d[(p.Length + 1)..].Split(Path.DirectorySeparatorChar)[0]).Distinct()));
    }

    [Fact]
    public void RuntimeGate_ReadsThePayloadsRuntimeconfig()
    {
        var probe = Probe("/dn/host/fxr/10.0.1/" + DotNetRuntimeProbe.HostFxrName, "/dn/shared/Microsoft.NETCore.App/10.0.2/x", "/dn/shared/Microsoft.NETCore.App/9.0.9/x");
        string? Config(string p) => p.EndsWith(RuntimeGate.RuntimeConfigName)
            ? """{"runtimeOptions":{"framework":{"name":"Microsoft.NETCore.App","version":"10.0.0"}}}""" : null;

        var ok = RuntimeGate.Evaluate(probe, Path.Combine("/p", "VALNOTRA.Native.dll"), Config, null);
        Assert.True(ok.Ok);
        Assert.Contains("Microsoft.NETCore.App 10.0.2", ok.Summary);

        var none = RuntimeGate.EvaluateDir(probe, "/p",
            _ => """{"runtimeOptions":{"framework":{"name":"Microsoft.NETCore.App","version":"11.0.0"}}}""", null);
        Assert.False(none.Ok || none.CheckFaulted);
        Assert.Equal(RuntimeGate.RemediationText(null), none.Remediation);

        var faulted = RuntimeGate.EvaluateDir(probe, "/p", _ => "{ broken", null);
        Assert.True(faulted.CheckFaulted);
        Assert.False(faulted.Ok);
        Assert.True(RuntimeGate.EvaluateDir(probe, "/p", _ => null, null).Ok);   // no runtimeconfig: .NET 10
    }

    [Fact]
    public void PayloadStaging_ReadsTheManifestAndSeesAStalePayload()
    {
        var staging = new PayloadStagingService();
        Assert.False(staging.ReadBundleInfo(_dir).Found);

        var source = Directory.CreateDirectory(Path.Combine(_dir, "build")).FullName;
        File.WriteAllLines(Path.Combine(_dir, PayloadStagingService.ManifestName),
            ["Staged=2026-02-03T04:05:06Z", "Config=Release", "Native=true", "Files=12", "Source=" + source]);
        var info = staging.ReadBundleInfo(_dir);
        Assert.Equal((true, true, "Release", 12, new DateTime(2026, 2, 3, 4, 5, 6, DateTimeKind.Utc)),
            (info.Found, info.Native, info.Config, info.FileCount, info.StagedUtc));

        var staged = Path.Combine(_dir, PayloadStagingService.PayloadDllName);
        var built = Path.Combine(source, PayloadStagingService.PayloadDllName);
        File.WriteAllText(staged, ""); File.WriteAllText(built, "");
        File.SetLastWriteTime(staged, DateTime.Now.AddHours(-1));
        Assert.True(staging.CheckStale(_dir, null).IsStale);
        File.SetLastWriteTime(staged, DateTime.Now.AddHours(1));
        Assert.False(staging.CheckStale(_dir, null).IsStale);
    }
}
