/*
 * Seam for running a program elevated with arguments, returning an optional integer.
 */
namespace VALNOTRA.Desktop.Diagnostics.Crash;

public interface IElevatedRunner
{
    int? Run(string fileName, string arguments);
}
