namespace VALNOTRA.Desktop.Services;

/// <summary>Runs marshalled actions inline on the calling thread. Use when the caller is already on the thread
/// it considers "UI". Not thread-safe and deliberately not a real dispatcher.</summary>
public sealed class InlineUiDispatcher : IUiDispatcher
{
    /// <summary>The shared instance.</summary>
    public static readonly InlineUiDispatcher Instance = new();
    /// <summary>
    /// Runs synchronously before returning. Exceptions from the action propagate to the caller, and
    /// nested Post calls run recursively.
    /// </summary>
    public void Post(Action action) => action();
}

/// <summary>A known character: its name, the server it belongs to, and whether it is named.</summary>
public sealed record KnownCharacter(string Name, string Server, bool Named);
