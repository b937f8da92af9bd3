using Microsoft.Maui.Dispatching;
using MauiMainThread = Microsoft.Maui.ApplicationModel.MainThread;

namespace VALNOTRA.Desktop;

/// <summary>
/// The UI-thread seam for the app's code (it takes the place of MAUI's <c>MainThread</c> for every
/// VALNOTRA.Desktop namespace): on Windows it is MAUI's MainThread; elsewhere MAUI's MainThread
/// has no implementation, so the same calls go through the app's MAUI dispatcher.
/// </summary>
public static class MainThread
{
    private static IDispatcher Ui =>
        Application.Current?.Dispatcher ?? Dispatcher.GetForCurrentThread()
        ?? throw new InvalidOperationException("no UI dispatcher");

    public static bool IsMainThread => OperatingSystem.IsWindows() ? MauiMainThread.IsMainThread : !Ui.IsDispatchRequired;

    public static void BeginInvokeOnMainThread(Action action)
    {
        if (OperatingSystem.IsWindows()) MauiMainThread.BeginInvokeOnMainThread(action);
        else if (IsMainThread) action();
        else Ui.Dispatch(action);
    }

    public static Task InvokeOnMainThreadAsync(Action action) =>
        OperatingSystem.IsWindows() ? MauiMainThread.InvokeOnMainThreadAsync(action) : Ui.DispatchAsync(action);

    public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func) =>
        OperatingSystem.IsWindows() ? MauiMainThread.InvokeOnMainThreadAsync(func) : Ui.DispatchAsync(func);

    public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) =>
        OperatingSystem.IsWindows() ? MauiMainThread.InvokeOnMainThreadAsync(funcTask) : Ui.DispatchAsync(funcTask);

    public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask) =>
        OperatingSystem.IsWindows() ? MauiMainThread.InvokeOnMainThreadAsync(funcTask) : Ui.DispatchAsync(funcTask);
}
