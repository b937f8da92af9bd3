/*
 * Builds the notification page's manage-alerts and services tabs in code, with text, state and
 * commands supplied through data bindings. The manage-alerts tab binds to a filter, a reset
 * command and a list of alert groups. The services tab stacks three service cards, and each card
 * rebinds its own BindingContext to a property path such as "Services.Ntfy". Its inner controls
 * then bind to names taken from ServiceCardViewModel. Only the Ntfy card gets the QR and copy-link
 * section, which reaches its data through the card's Tab property.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using VALNOTRA.Desktop.ViewModels;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Pages;

public partial class NotificationsPage : ContentPage
{
    // Manage-alerts tab, bound to a ManageAlertsTabViewModel.
    View BuildManageAlertsTab()
    {
        var filter = new Entry();
        filter.SetBinding(Entry.TextProperty, nameof(ManageAlertsTabViewModel.Filter));
        filter.SetBinding(Entry.PlaceholderProperty, nameof(ManageAlertsTabViewModel.FilterHint));

        var filterLabel = new Label();
        filterLabel.SetBinding(Label.TextProperty, nameof(ManageAlertsTabViewModel.FilterLabel));

        var reset = new Button();
        reset.SetBinding(Button.TextProperty, nameof(ManageAlertsTabViewModel.ResetText));
        reset.SetBinding(Button.CommandProperty, nameof(ManageAlertsTabViewModel.ResetCmd));

        var priorityNote = new Label();
        priorityNote.SetBinding(Label.TextProperty, nameof(ManageAlertsTabViewModel.PriorityNote));

        var noMatch = new Label();
        noMatch.SetBinding(Label.TextProperty, nameof(ManageAlertsTabViewModel.NoMatch));
        // This label stays in the layout and is shown only while NoGroups is true, so it never
        // changes the order of the other children.
        noMatch.SetBinding(VisualElement.IsVisibleProperty, nameof(ManageAlertsTabViewModel.NoGroups));

        var groups = new CollectionView();
        groups.SetBinding(ItemsView.ItemsSourceProperty, nameof(ManageAlertsTabViewModel.Groups));
        // Each item in Groups is rendered by the group template, which is created once each time
        // this tab is built.
        groups.ItemTemplate = CreateAlertGroupTemplate();

        return new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                new HorizontalStackLayout { Spacing = 8, Children = { filterLabel, filter, reset } },
                priorityNote,
                noMatch,
                groups,
            },
        };
    }

    // Services tab, bound to the NotificationsViewModel.
    View BuildServicesTab()
    {
        var layout = new VerticalStackLayout { Spacing = 12 };
        // The tab is always built and is hidden while IsServices is false.
        layout.SetBinding(VisualElement.IsVisibleProperty, nameof(NotificationsViewModel.IsServices));
        layout.Children.Add(BuildServiceCard("Services.Pushover", withLink: false));
        // withLink is true only here, so this is the single card that includes the link section.
        layout.Children.Add(BuildServiceCard("Services.Ntfy", withLink: true));
        layout.Children.Add(BuildServiceCard("Services.Discord", withLink: false));
        return layout;
    }

    /// <summary>
    /// path is resolved against the page-level context, so "Services.Pushover" selects the Pushover
    /// property of Services. Every binding inside the card then uses that object as its source.
    /// </summary>
    static View BuildServiceCard(string path, bool withLink)
    {
        var name = new Label { FontAttributes = FontAttributes.Bold };
        name.SetBinding(Label.TextProperty, nameof(ServiceCardViewModel.Name));

        var enabled = new Switch();
        enabled.SetBinding(Switch.IsToggledProperty, nameof(ServiceCardViewModel.Enabled));

        var switchLabel = new Label();
        switchLabel.SetBinding(Label.TextProperty, nameof(ServiceCardViewModel.SwitchLabel));

        var note = new Label();
        note.SetBinding(Label.TextProperty, nameof(ServiceCardViewModel.Note));

        var fields = new VerticalStackLayout { Spacing = 4 };
        // Field rows come from the Fields collection through BindableLayout, each built by the card
        // field template.
        fields.SetBinding(BindableLayout.ItemsSourceProperty, nameof(ServiceCardViewModel.Fields));
        // BindableLayout creates one row per item in Fields and rebuilds the rows when the
        // collection raises change notifications.
        BindableLayout.SetItemTemplate(fields, CardFieldTemplate());

        var body = new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                new HorizontalStackLayout { Spacing = 8, Children = { name, enabled, switchLabel } },
                note,
                fields,
            },
        };

        // The order of Children is the order on screen, so the link section comes after the fields
        // and before the extra note.
        if (withLink)
            body.Children.Add(BuildLinkSection());

        var extraNote = new Label();
        extraNote.SetBinding(Label.TextProperty, nameof(ServiceCardViewModel.ExtraNote));
        extraNote.SetBinding(VisualElement.IsVisibleProperty, nameof(ServiceCardViewModel.HasExtraNote));
        body.Children.Add(extraNote);

        var sendTest = new Button();
        sendTest.SetBinding(Button.TextProperty, nameof(ServiceCardViewModel.SendTestText));
        sendTest.SetBinding(Button.CommandProperty, nameof(ServiceCardViewModel.SendTestCmd));

        var last = new Label();
        last.SetBinding(Label.TextProperty, nameof(ServiceCardViewModel.LastText));
        // The text turns green while LastOk is true and red while LastFailed is true. When neither
        // is true, the label keeps its default color.
        last.Triggers.Add(new DataTrigger(typeof(Label))
        {
            Binding = new Binding(nameof(ServiceCardViewModel.LastOk)),
            Value = true,
            Setters = { new Setter { Property = Label.TextColorProperty, Value = Colors.Green } },
        });
        last.Triggers.Add(new DataTrigger(typeof(Label))
        {
            Binding = new Binding(nameof(ServiceCardViewModel.LastFailed)),
            Value = true,
            Setters = { new Setter { Property = Label.TextColorProperty, Value = Colors.Red } },
        });

        body.Children.Add(new HorizontalStackLayout { Spacing = 8, Children = { sendTest, last } });

        var card = new Border { Padding = 12, Content = body };
        // A binding on BindingContextProperty is evaluated against the parent's inherited context
        // rather than the card's own. The card's children then inherit the resolved service
        // object.
        card.SetBinding(BindableObject.BindingContextProperty, path);
        return card;
    }

    // QR code and copy-link row of a card, bound through the card's Tab.
    static View BuildLinkSection()
    {
        var qr = new Image { WidthRequest = 160, HeightRequest = 160 };
        // These paths start with "Tab." because the section inherits the card's context, so the
        // link data sits one level below the service object.
        qr.SetBinding(SemanticProperties.DescriptionProperty, "Tab.QrAlt");
        // The converter turns the bound QrPng bytes into an image source, shown at a fixed size of
        // 160 by 160.
        qr.SetBinding(Image.SourceProperty, new Binding("Tab.QrPng", converter: new BytesToImageConverter()));

        var qrHint = new Label();
        qrHint.SetBinding(Label.TextProperty, "Tab.QrHint");

        var copyLink = new Button();
        copyLink.SetBinding(Button.TextProperty, "Tab.CopyLinkText");
        copyLink.SetBinding(Button.CommandProperty, "Tab.CopyLinkCmd");

        var copyStatus = new Label();
        copyStatus.SetBinding(Label.TextProperty, "Tab.CopyStatus");

        var section = new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                qr,
                qrHint,
                new HorizontalStackLayout { Spacing = 8, Children = { copyLink, copyStatus } },
            },
        };
        // The whole section, including the QR image and copy button, is hidden while HasLink is
        // false.
        section.SetBinding(VisualElement.IsVisibleProperty, "Tab.HasLink");
        return section;
    }
}
