namespace VALNOTRA.Bradetro.Ic;

/// <summary>IC run reports: files the payload writes into the reports folder, opened by name.</summary>
public static class BradetroIcRunReport
{
    /// <summary>A bare file name: no folder part, no "..", no characters a file name cannot hold.</summary>
    public static bool IsSafeName(string name)
        => !string.IsNullOrWhiteSpace(name) && name != "." && !name.Contains("..", StringComparison.Ordinal)
           && name.IndexOfAny(['/', '\\', ':']) < 0 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
           && name == name.Trim();
}
