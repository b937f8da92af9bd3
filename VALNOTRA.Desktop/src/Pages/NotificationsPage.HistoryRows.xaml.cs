/*
 * Builds the item template for the recent history list, where each history entry's view model is
 * shown as its own HistoryRowView. The template's factory creates a new row and binds each of its
 * bindable properties by name to the matching view-model member, so the row reads the entry it is
 * given as its binding context.
 */
using VALNOTRA.Desktop.Controls;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class NotificationsPage : ContentPage
{
    // ── Recent history row: status, time, source, content, priority, routes and send-again ──
    private static DataTemplate CreateHistoryRowTemplate()
    {
        // The factory runs once for each row the list creates, so no view is shared between
        // entries.
        return new DataTemplate(() =>
        {
            var row = new HistoryRowView();
            // nameof keeps these string paths checked at compile time against the view-model
            // member names.
            row.SetBinding(HistoryRowView.IsFailedProperty, nameof(HistoryRowViewModel.IsFailed));
            row.SetBinding(HistoryRowView.TimeTextProperty, nameof(HistoryRowViewModel.TimeText));
            row.SetBinding(HistoryRowView.AppAndCharacterTextProperty, nameof(HistoryRowViewModel.AppAndCharacter));
            row.SetBinding(HistoryRowView.TitleTextProperty, nameof(HistoryRowViewModel.Title));
            row.SetBinding(HistoryRowView.BodyTextProperty, nameof(HistoryRowViewModel.Body));
            row.SetBinding(HistoryRowView.SuppressedTextProperty, nameof(HistoryRowViewModel.SuppressedText));
            row.SetBinding(HistoryRowView.HasSuppressedProperty, nameof(HistoryRowViewModel.HasSuppressed));
            row.SetBinding(HistoryRowView.PriorityTextProperty, nameof(HistoryRowViewModel.PriorityText));
            row.SetBinding(HistoryRowView.IsUrgentProperty, nameof(HistoryRowViewModel.IsUrgent));
            // This view-model member has a different name from the view property it feeds.
            row.SetBinding(HistoryRowView.DeliveryRoutesProperty, nameof(HistoryRowViewModel.Delivery));
            row.SetBinding(HistoryRowView.SendAgainTextProperty, nameof(HistoryRowViewModel.SendAgainText));
            row.SetBinding(HistoryRowView.SendAgainCommandProperty, nameof(HistoryRowViewModel.SendAgainCmd));
            row.SetBinding(HistoryRowView.CanSendAgainProperty, nameof(HistoryRowViewModel.CanSendAgain));
            row.SetBinding(HistoryRowView.SendAgainLabelTextProperty, nameof(HistoryRowViewModel.SendAgainLabel));
            return row;
        });
    }
}
