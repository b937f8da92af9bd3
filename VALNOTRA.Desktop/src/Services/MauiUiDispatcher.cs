using Microsoft.Maui.ApplicationModel;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// UI-thread marshalling backed by MAUI's <c>MainThread.BeginInvokeOnMainThread</c>.
/// </summary>
public sealed class MauiUiDispatcher : IUiDispatcher
{
    public static readonly MauiUiDispatcher Instance = new();

    public void Post(Action action)
    {
        // Fire-and-forget: no completion or result reaches the caller.
        MainThread.BeginInvokeOnMainThread(action);
    }
}
