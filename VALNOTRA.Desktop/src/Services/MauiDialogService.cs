using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Pages;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// <see cref="IDialogService"/> over MAUI modal pages: alerts and confirmations use
/// <see cref="ConfirmModalPage"/>, forms use <see cref="FormModalPage"/>. Alerts and
/// confirmations run through <see cref="Questions"/>, so at most one of them is on screen.
/// </summary>
public sealed class MauiDialogService : IDialogService
{
    static string Loc(string key, string english) =>
        LocFormat.Text(k => LocalizationResourceManager.Current[k], key, english);

    // The contract defaults the button labels to the literal strings "OK"/"Cancel".
    // Map exactly those untranslated defaults to localized strings; any other label is
    // passed through unchanged.
    static string Accept(string s) => s == "OK" ? Loc("Common_OK", "OK") : s;
    static string Cancel(string s) => s == "Cancel" ? Loc("Common_Cancel", "Cancel") : s;

    public Task AlertAsync(string title, string message, AlertLevel level = AlertLevel.Info)
    {
        // The glyph is prefixed to the title. AlertLevel.None adds nothing.
        string glyph = level switch
        {
            AlertLevel.Success => "✔ ",
            AlertLevel.Warning => "⚠ ",
            AlertLevel.Error => "✖ ",
            _ => ""
        };
        return ShowAsync(null, new ConfirmDialogModel(glyph + title, message, Loc("Common_Close", "Close"),
            "", ConfirmKind.Normal, null, true));
    }

    public Task<bool> ConfirmAsync(string title, string message, string accept = "OK", string cancel = "Cancel") =>
        ConfirmAsync(title, message, accept, cancel, ConfirmKind.Normal);

    public async Task<bool> ConfirmAsync(string title, string message,
        string accept, string cancel, ConfirmKind kind)
    {
        var result = await ShowAsync(null, new ConfirmDialogModel(
            title, message, Accept(accept), Cancel(cancel), kind));
        // Only index 0 is acceptance. Any other index, including -1 when no page can host the
        // dialog, returns false.
        return result == 0;
    }

    /// <summary>
    /// Shows a confirm dialog over <paramref name="host"/> (or the current page when null) and
    /// returns the chosen button index, or -1 when there is no page to host it.
    /// Wrapped in <see cref="Questions"/> so at most one dialog is ever on screen and questions
    /// can never overlap or close each other.
    /// </summary>
    public static Task<int> ShowAsync(Page host, ConfirmDialogModel model) =>
        Questions.RunAsync(() => MainThread.InvokeOnMainThreadAsync(async () =>
        {
            // The host is resolved when this dialog's turn in the queue comes, not when ShowAsync
            // was called.
            var page = host ?? Host;
            if (page == null)
                return -1;
            var modal = new ConfirmModalPage(model);
            await page.Navigation.PushModalAsync(modal, animated: false);
            // The queue slot stays held until Choice completes, so the next question waits until
            // this one is answered.
            return await modal.Choice;
        }));

    /// <summary>
    /// Static, so every instance and static caller such as PreLaunchGate shares the one queue.
    /// </summary>
    static readonly DialogQueue Questions = new DialogQueue();

    /// <summary>
    /// Forms bypass Questions, so a form can appear alongside a queued question. The result is null
    /// when there is no host page.
    /// </summary>
    public Task<FormResult> ShowFormAsync(FormRequest request) =>
        MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var host = Host;
            if (host == null)
                return null;
            var modal = new FormModalPage(request);
            await host.Navigation.PushModalAsync(modal);
            return await modal.Result;
        });

    // The page to host a dialog: Shell.Current is right on desktop and usually on mobile, but
    // mid-navigation (or with no Shell yet) it can be null while a window exists - falling
    // back to the app window keeps the modal usable instead of a headless no-op.
    static Page Host => Shell.Current
        ?? Application.Current?.Windows.FirstOrDefault()?.Page;
}
