namespace VALNOTRA.Bradetro.Ic;

/// <summary>purpose: names of IC run reports (files under the desktop's IcReports folder).</summary>
public static class BradetroIcRunReport
{
    /// <summary>purpose: true for a bare file name that stays inside the reports folder.</summary>
    public static bool IsSafeName(string name)
    {
        return name.Length > 0 && name != "." && name != ".."
            && name.IndexOfAny(new[] { '/', '\\', ':' }) < 0
            && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }
}
