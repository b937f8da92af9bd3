/*
 * Opens IC run reports by name: a requested name is checked and resolved inside one reports
 * folder, then passed to a display callback.
 */
using VALNOTRA.Bradetro.Ic;

namespace VALNOTRA.Desktop.Ic;

public sealed class IcRunReportRequest
{
    private readonly string _dir;
    private readonly Func<IReadOnlyList<string>, Task> _show;

    public IcRunReportRequest(string reportsDir, Func<IReadOnlyList<string>, Task> show)
    {
        _dir = reportsDir;
        _show = show;
    }

    public static string Dir()
    {
        return Path.Combine(IcDesktopPaths.UserDataDir(), "IcReports");
    }

    public string? Resolve(string name)
    {
        // The name must pass IsSafeName and must name an existing file; a null name is checked as
        // "".
        if (!BradetroIcRunReport.IsSafeName(name ?? "")) return null;
        var p = Path.Combine(_dir, name!);
        return File.Exists(p) ? p : null;
    }

    public bool Handle(string name)
    {
        var path = Resolve(name);
        if (path == null) return false;
        // The display task is not awaited, so a true result only means the file was found and
        // display was started.
        _ = _show(new[] { path });
        return true;
    }
}
