namespace VALNOTRA.Desktop.Dialogs;

/// <summary>
/// Modal dialogs the view-models ask for. The view-models own the decision-making
/// (what happens on accept/cancel); the dialog UI only collects the answer. This keeps
/// every confirm/alert site on the SAME shared shell instead of a plain MessageBox.
/// </summary>
public interface IDialogService
{
    /// <summary>Show a notice (log action acks, etc.).</summary>
    Task AlertAsync(string title, string message, AlertLevel level = AlertLevel.Info);

    /// <summary>Modal yes/no. Returns true when the user accepted.</summary>
    Task<bool> ConfirmAsync(string title, string message, string accept = "OK", string cancel = "Cancel");

    /// <summary>
    /// A modal whose confirm button takes <paramref name="kind"/>. This is the ONE far-reach
    /// code path: the destructive layout, the cancel-focused keyboard rule, and the red
    /// frame/icon live in the shared dialog UI, so a future destructive call-site cannot
    /// forget any of the three by construction.
    /// </summary>
    Task<bool> ConfirmAsync(string title, string message, string accept, string cancel, ConfirmKind kind)
        => ConfirmAsync(title, message, accept, cancel);

    /// <summary>Modal form (e.g. squad add/edit). Returns the collected values, or null when cancelled.</summary>
    Task<FormResult?> ShowFormAsync(FormRequest request);
}

/// <summary>
/// User consent questions, owned by the platform-neutral layer on top of
/// <see cref="IDialogService"/> so the shared layouts/rules/texts hold on every shell:
/// a console shell gets the ONE shared confirmation flow for free.
/// </summary>
public static class SharedQuestions
{
    /// <summary>
    /// The discard guard on close-with-edits: FarReaching (Cancel-focused, red frame+icon).
    /// A close can never ride the business accent even for an ordinary unsaved profile,
    /// because both answers lose something ("keep editing" vs "discard my changes").
    /// </summary>
    public static Task<bool> ConfirmDiscardAsync(IDialogService dialogs,
        Func<string, string, string> t, string message)
        => dialogs.ConfirmAsync(
            t("Common_DiscardTitleQ", "Discard your changes?"), message,
            t("Common_DiscardAccept", "Discard changes"), t("Common_Cancel", "Cancel"),
            ConfirmKind.FarReaching);

    /// <summary>
    /// Deleting a saved squad: FarReaching (the Cancel action first and emphasized, the delete
    /// action rendered unfilled behind a red frame+icon shared on every shell).
    /// </summary>
    public static Task<bool> ConfirmDeleteSquadAsync(IDialogService dialogs,
        Func<string, string, string> t, string squadName)
        => dialogs.ConfirmAsync(
            VALNOTRA.Desktop.Localization.LocFormat.Format(t("Teams_DeleteTitleQ", "Delete the squad '{0}'?"), squadName),
            t("Teams_DeleteConfirmFmt", "The squad and its member list are removed."),
            t("Teams_DeleteAccept", "Delete squad"), t("Common_Cancel", "Cancel"),
            ConfirmKind.FarReaching);
}
