using System.Diagnostics;

namespace VALNOTRA.Desktop.Diagnostics.Crash;

/// <summary>
/// Production elevation: spawns the program through the shell's "runas" verb, which pops
/// UAC, and waits for it. Isolated in its own type so the code that decides *what* to run
/// can be unit-tested with a fake runner that never touches the registry.
/// </summary>
public sealed class ShellElevatedRunner : IElevatedRunner
{
    public int? Run(string fileName, string arguments)
    {
        try
        {
            // The "runas" verb only takes effect with UseShellExecute set to true.
            var psi = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // Start can return null with no process, which reports as no exit code. WaitForExit
            // blocks the caller until the elevated program ends.
            using var p = Process.Start(psi);
            if (p == null) return null;
            p.WaitForExit();
            return p.ExitCode;
        }
        catch
        {
            return null; // declined UAC, or the shell refused
        }
    }
}
