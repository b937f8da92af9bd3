using System.Text.Json;
using VALNOTRA.Desktop.Localization;

namespace VALNOTRA.Desktop.Services;

/// <summary>One framework the payload needs, as its runtimeconfig names it.</summary>
public sealed record RuntimeRequirement(string Framework, Version MinVersion, string RollForward);

/// <summary>The gate's verdict. <see cref="CheckFaulted"/> means the check itself failed, so
/// <see cref="Ok"/> says nothing about the runtime.</summary>
public sealed record RuntimeGateResult(bool Ok, bool CheckFaulted, string Message, string Summary, string? Remediation);

/// <summary>
/// Before a launch: does this machine have the .NET runtime the payload was built for? The
/// requirements come from the payload's runtimeconfig beside the DLL, else .NET 10.
/// </summary>
public static class RuntimeGate
{
    public const string RuntimeConfigName = "VALNOTRA.Payload.runtimeconfig.json";

    public static IReadOnlyList<RuntimeRequirement> Default { get; } =
        [new RuntimeRequirement("Microsoft.NETCore.App", new Version(10, 0, 0), "Minor")];

    public static RuntimeGateResult Evaluate(DotNetRuntimeProbe probe, string dllPath,
        Func<string, string?>? readText, Func<string, string>? text) =>
        EvaluateDir(probe, Path.GetDirectoryName(dllPath) ?? "", readText, text);

    public static RuntimeGateResult EvaluateDir(DotNetRuntimeProbe probe, string payloadDir,
        Func<string, string?>? readText, Func<string, string>? text)
    {
        readText ??= static p => File.Exists(p) ? File.ReadAllText(p) : null;
        try
        {
            var configPath = Path.Combine(payloadDir, RuntimeConfigName);
            var config = readText(configPath);
            var requirements = config is null ? Default : Parse(config);
            var source = config is null
                ? LocFormat.Text(text, "Gate_SourceDefault", "default - no payload runtimeconfig found")
                : LocFormat.Text(text, "Gate_SourceConfigFmt", "from {0}", configPath);
            var r = probe.Probe(requirements);
            var wanted = string.Join(", ", requirements.Select(q => q.Framework + " " + q.MinVersion));
            if (r.Satisfied)
            {
                var found = string.Join(", ", requirements.Select(q => q.Framework + " " + r.Resolved[q.Framework]));
                var summary = LocFormat.Text(text, "Gate_FoundFmt", "{0} under '{1}' ({2}; hostfxr {3}).",
                    found, r.DotnetRoot!, source, r.HostFxrVersion!);
                return new RuntimeGateResult(true, false, summary, summary, null);
            }
            var message = r.DotnetRoot is null ? r.RootSource
                : !r.HostFxrFound ? LocFormat.Text(text, "Gate_NoHostFxrFmt", "no hostfxr under '{0}'", r.DotnetRoot)
                : LocFormat.Text(text, "Gate_NotFoundFmt", "{0} not found under '{1}'", wanted, r.DotnetRoot);
            return new RuntimeGateResult(false, false, message,
                LocFormat.Text(text, "Gate_MissingFmt", "Missing {0}: {1} ({2}).", wanted, message, source),
                RemediationText(text));
        }
        catch (Exception ex)
        {
            var summary = LocFormat.Text(text, "Gate_CheckFailedFmt", "The runtime check itself failed: {0}", ex.Message);
            return new RuntimeGateResult(false, true, ex.Message, summary, null);
        }
    }

    public static string RemediationText(Func<string, string>? text) =>
        LocFormat.Text(text, "Gate_RemediationFmt", "Install the .NET 10 x64 runtime from {0}, then check again.",
            DotNetRuntimeProbe.DownloadUrl);

    /// <summary>The <c>runtimeOptions</c> framework(s) and roll-forward of a runtimeconfig.</summary>
    internal static IReadOnlyList<RuntimeRequirement> Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var options = doc.RootElement.GetProperty("runtimeOptions");
        var roll = options.TryGetProperty("rollForward", out var rf) ? rf.GetString() ?? "Minor" : "Minor";
        var list = new List<RuntimeRequirement>();
        if (options.TryGetProperty("framework", out var one)) list.Add(Req(one, roll));
        if (options.TryGetProperty("frameworks", out var many))
            foreach (var f in many.EnumerateArray()) list.Add(Req(f, roll));
        return list.Count == 0 ? Default : list;
    }

    private static RuntimeRequirement Req(JsonElement f, string roll)
    {
        DotNetRuntimeProbe.TryParseVersion(f.GetProperty("version").GetString(), out var v);
        return new RuntimeRequirement(f.GetProperty("name").GetString() ?? "", v, roll);
    }
}
