using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace VALNOTRA.Desktop.Diagnostics.Bundle;

/// <summary>
/// Factory for real BundleEnvironments from raw inputs (appVersion, payloadDll, userLogDir, knownAccounts).
/// Uses the given appVersion as is, SHA-256 of the payloadDll file bytes as payloadSha ("(not found)" when the file is missing,
/// "(unreadable)" on I/O error — never throws), and OsSummary/GpuSummary via safe-try helpers (never throws) as injectable delegates.
/// Also wires CrashDirs to YsCrashStore.DefaultDir().
/// </summary>
public static class BundleEnvironmentFactory
{
    public static BundleEnvironment Create(
        string appVersion, string payloadDll, string userLogDir, string desktopLogPath,
        IReadOnlyList<string> knownAccounts, Func<string>? gpuSummary = null, Func<string>? osSummary = null,
        string installId = "", string mg = "", string hw = "")
    {
        // Reading UserName can throw; a failure becomes "" and, like a blank name, is stored as
        // null.
        string? user; try { user = Environment.UserName; } catch { user = ""; }
        // A null osSummary or gpuSummary falls back to the built-in helper, and both pass through
        // Safe, so a throwing delegate yields "".
        return new BundleEnvironment
        {
            UserLogDir = userLogDir,
            DesktopLogPath = desktopLogPath,
            AppVersion = appVersion,
            PayloadSha = PayloadSha(payloadDll),
            OsSummary = Safe(osSummary ?? OsSummary),
            GpuSummary = Safe(gpuSummary ?? GpuSummary),
            UserName = string.IsNullOrWhiteSpace(user) ? null : user,
            KnownAccounts = knownAccounts,
            // Install id, crash directories and usage counts.
            InstallId = installId ?? "",
            Mg = mg ?? "",
            Hw = hw ?? "",
            CrashDirs = [VALNOTRA.Bradetro.Diagnostics.YsCrashStore.DefaultDir()],
            Usage = VALNOTRA.Desktop.Diagnostics.Usage.UsageCounterStore.Default,
        };
    }

    /// <summary>Evaluate a display-helper delegate and swallow exceptions (doesn't propagate to constructor/UI).</summary>
    private static string Safe(Func<string> f)
    { try { return f(); } catch { return ""; } }

    /// <summary>SHA-256 hex (lowercase) of the payloadDll bytes. Missing → "(not found)", I/O error → "(unreadable)". Never throws.</summary>
    public static string PayloadSha(string dll)
    {
        // Any exception here, including access denied, becomes "(unreadable)".
        try
        {
            // A blank path or missing file returns "(not found)" without opening anything.
            if (string.IsNullOrWhiteSpace(dll) || !File.Exists(dll)) return "(not found)";
            // ReadWrite sharing lets the hash run while another process has the file open for
            // writing.
            using var fs = new System.IO.FileStream(dll, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            // The 32-byte digest becomes 64 lowercase hex characters.
            return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        }
        catch { return "(unreadable)"; }
    }

    /// <summary>OS description + architecture single-line summary.</summary>
    public static string OsSummary() => $"{RuntimeInformation.OSDescription} {RuntimeInformation.OSArchitecture}".Trim();

    /// <summary>Easy-to-identify GPU model list (HKLM\SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11cd-be10-08002be10318}\NNNN\DriverDesc) semicolon separated. Only under HKLM. Returns "" if unreadable.</summary>
    public static string GpuSummary()
    {
        var names = new List<string>();
        try
        {
            using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11cd-be10-08002be10318}");
            if (root is not null) foreach (var sub in root.GetSubKeyNames())
            {
                // Only device instance subkeys are named with exactly four digits, e.g. "0000";
                // all other names are skipped.
                if (sub.Length != 4 || !sub.All(char.IsDigit)) continue;
                using var el = root.OpenSubKey(sub);
                if (el?.GetValue("DriverDesc") is not string d || d.Length == 0) continue;
                // Identical descriptions from several instances are listed once.
                if (!names.Contains(d)) names.Add(d);
            }
        }
        catch { }
        // No readable entries gives "".
        return string.Join("; ", names);
    }
}
