using System.Threading.Tasks;
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Localization;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Operator flow for applying a staged update, shared by every UI entry point (the update
/// banner and the settings button), so both give the same from/to confirmation and the same
/// running-client guard.
/// </summary>
public static class UpdateApplyFlow
{
    public static async Task RunAsync(UpdateService updates, IDialogService dialogs)
    {
        LocalizationResourceManager r = LocalizationResourceManager.Current;
        UpdateApplyVerdict verdict = updates.EvaluateApply();
        // The running-client guard comes before any confirmation, so the operator is never asked
        // to approve an apply that would then be refused.
        if (!verdict.Allowed)
        {
            await dialogs.AlertAsync(r["Settings_UpdateCloseClientsTitle"], verdict.Message, AlertLevel.Warning);
            return;
        }

        // The ask and the answer are both logged, so the log shows whether an apply was offered
        // and declined or never offered.
        updates.LogApplyAsked();
        bool yes = await dialogs.ConfirmAsync(
            LocFormat.Format(r["Settings_UpdateApplyTitleQ"], updates.AvailableVersion),
            r["Settings_UpdateApplyConfirmFmt"],
            r["Settings_UpdateApplyAccept"],
            r["Common_Cancel"],
            ConfirmKind.FarReaching);
        updates.LogApplyAnswer(yes);
        // Cancelling leaves the staged update in place; nothing is undone and the banner can offer
        // it again.
        if (yes)
        {
            await updates.ApplyAndRestartAsync();
        }
    }
}
