using Microsoft.Extensions.DependencyInjection;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Controls;

/// <summary>
/// The rail's notification bell: its label (with the attention count) opens the recent list, which
/// offers "mark all read" and the Notifications page. Its view model comes from the app's services
/// once the view has a handler, as for <see cref="NavFooter"/>.
/// </summary>
public sealed class NotificationBell : ContentView
{
    public NotificationBell()
    {
        Style? S(string key) => Application.Current?.Resources.TryGetValue(key, out var v) == true ? v as Style : null;

        var bell = new NavButton();
        bell.SetBinding(Button.TextProperty, nameof(NotificationBellViewModel.Label));
        bell.SetBinding(Button.CommandProperty, nameof(NotificationBellViewModel.ToggleCmd));
        bell.SetBinding(SemanticProperties.DescriptionProperty, nameof(NotificationBellViewModel.Label));

        var title = new Label { Style = S("GroupLabel") };
        title.SetBinding(Label.TextProperty, nameof(NotificationBellViewModel.PopupLabel));
        var empty = new Label { Style = S("Hint") };
        empty.SetBinding(Label.TextProperty, nameof(NotificationBellViewModel.EmptyText));
        empty.SetBinding(IsVisibleProperty, nameof(NotificationBellViewModel.IsEmpty));

        var rows = new VerticalStackLayout { Spacing = 6 };
        rows.SetBinding(BindableLayout.ItemsSourceProperty, nameof(NotificationBellViewModel.Rows));
        BindableLayout.SetItemTemplate(rows, new DataTemplate(() =>
        {
            var head = new Label { Style = S("RowName") };
            head.SetBinding(Label.TextProperty, nameof(BellRowViewModel.Title));
            var time = new Label { Style = S("Hint") };
            time.SetBinding(Label.TextProperty, nameof(BellRowViewModel.Time));
            var detail = new Label { Style = S("RowDetail"), LineBreakMode = LineBreakMode.WordWrap };
            detail.SetBinding(Label.TextProperty, nameof(BellRowViewModel.Detail));
            var mark = new Label { Style = S("Hint") };
            mark.SetBinding(Label.TextProperty, nameof(BellRowViewModel.Mark));
            mark.SetBinding(IsVisibleProperty, nameof(BellRowViewModel.HasMark));
            return new VerticalStackLayout { Spacing = 2, Children = { time, head, detail, mark } };
        }));

        var markAll = new Button { Style = S("TextLink") };
        markAll.SetBinding(Button.TextProperty, nameof(NotificationBellViewModel.MarkAllReadText));
        markAll.SetBinding(Button.CommandProperty, nameof(NotificationBellViewModel.MarkAllReadCmd));
        var open = new Button { Style = S("TextLink") };
        open.SetBinding(Button.TextProperty, nameof(NotificationBellViewModel.OpenPageText));
        open.SetBinding(Button.CommandProperty, nameof(NotificationBellViewModel.OpenPageCmd));

        var list = new VerticalStackLayout { Spacing = 8, Padding = new Thickness(12, 4), Children = { title, empty, rows, markAll, open } };
        list.SetBinding(IsVisibleProperty, nameof(NotificationBellViewModel.IsOpen));

        Content = new VerticalStackLayout { Children = { bell, list } };
    }

    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
        if (BindingContext is not NotificationBellViewModel)
        {
            var vm = Handler?.MauiContext?.Services.GetService<NotificationBellViewModel>();
            if (vm is not null) BindingContext = vm;
        }
    }
}
