using System;
using System.Collections.Generic;

namespace VALNOTRA.Desktop.Diagnostics.Crash;

/// <summary>
/// The host-side decision behind <c>YS_CRASH_DUMP</c> - what the client receives.
/// Kept as its own type so that the decision can be driven by a test.
/// </summary>
/// <remarks>
/// When the dump is on the variable is set to <c>1</c>. When it is off the variable is
/// cleared rather than left alone, so that a value inherited from the host's own
/// environment does not reach the client.
/// </remarks>
public static class CrashDumpLaunchEnvironment
{
    /// <summary>The payload's own contract name; kept here so the host never restates it elsewhere.</summary>
    public const string EnvVar = "YS_CRASH_DUMP";

    /// <summary>
    /// Applies the dump choice to the environment the client is about to receive.
    /// Returns what it did, for the tray log.
    /// </summary>
    public static string Apply(IDictionary<string, string> childEnv, bool enabled)
    {
        // A null dictionary throws instead of launching without the choice applied.
        ArgumentNullException.ThrowIfNull(childEnv);
        // Off writes a null value over the entry, replacing any value the host's environment
        // supplied.
        childEnv[EnvVar] = enabled ? "1" : null;
        return enabled ? $"{EnvVar}=1 (crash dump on)" : $"{EnvVar}=<cleared> (crash dump off)";
    }
}
