/*
 * Builds the notifications page body in code and wires it to NotificationsViewModel. The
 * constructor creates the view tree first and sets the binding context afterwards, so the bindings
 * resolve once the view model arrives. The History and Manage subtrees rebind their own context to
 * the matching child view models, so their bindings are written against those types. Tab
 * visibility follows the view model's IsServices, IsHistory and IsManage flags. Changes to
 * IsHistory or IsManage also clear the chrome's right-side extra content. The history filter
 * popover is built on first open and reused afterwards.
 */
using VALNOTRA.Desktop.Controls.Native;
using VALNOTRA.Desktop.Drawing;
using VALNOTRA.Desktop.Helpers;
using VALNOTRA.Desktop.Platform;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.ViewModels;
using VALNOTRA.Desktop.ViewModels.Alerts;
using VALNOTRA.Desktop.Views;
using Color = Microsoft.Maui.Graphics.Color;

namespace VALNOTRA.Desktop.Pages;

public partial class NotificationsPage : ContentPage
{
    /// <summary>
    /// Created on the first history filter open and kept for the page's lifetime, so each later
    /// open reuses the same pickers.
    /// </summary>
    private SliderPopover? _panel;

    /// <summary>
    /// Casts the current binding context on every access. Before the constructor assigns it, this
    /// yields null, so code that dereferences VM must not run earlier.
    /// </summary>
    private NotificationsViewModel VM => (NotificationsViewModel)BindingContext;

    /// <summary>
    /// Lets the history view model's back command take the back press first. Returning true marks
    /// the press as handled, so the page is not popped. The base behavior runs only when History or
    /// its Back.Exec is null.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        if (VM.History?.Back.Exec is not null)
        {
            VM.History.Back.Exec(null);
            return true;
        }
        return base.OnBackButtonPressed();
    }

    public NotificationsPage(NotificationsViewModel vm)
    {
        InitializeComponent();
        ServiceChips.ItemTemplate = CreateServiceChipTemplate();
        // Chip items come from the static RemoteTransportBus.ServiceChips, not from the page's
        // view model, so they do not depend on BindingContext.
        ServiceChips.ItemsSource = RemoteTransportBus.ServiceChips;
        // The body is built before BindingContext is set, and its bindings stay unresolved until
        // the assignment below supplies the view model.
        Body.Content = BuildBody();
        BindingContext = vm;

        // Must follow the BindingContext assignment, since it subscribes to VM.PropertyChanged and
        // would dereference a null VM otherwise.
        HookChromeState();
    }

    /// <summary>
    /// Assembles the intro label, the services tab, the tab picker, then the history and manage
    /// tabs. All three tab containers stay in the tree, and only their IsVisible bindings decide
    /// which one shows.
    /// </summary>
    private View BuildBody()
    {
        var intro = new Label();
        intro.SetBinding(Label.TextProperty, static (NotificationsViewModel vm) => vm.Intro);

        var toastNote = new Label();
        toastNote.SetBinding(Label.TextProperty, static (NotificationsViewModel vm) => vm.Services.ToastNote);

        var servicesTab = new VerticalStackLayout { Children = { toastNote } };
        servicesTab.SetBinding(IsVisibleProperty, static (NotificationsViewModel vm) => vm.IsServices);

        var tabs = new Picker { Items = { "History", "Services", "Manage Alerts" } };
        // The items follow NotificationsTab's order, as SelectedTabIndex is its numeric value.
        // TwoWay lets a picker choice update SelectedTabIndex, which in turn drives the
        // IsServices, IsHistory and IsManage visibility bindings.
        tabs.SetBinding(Picker.SelectedIndexProperty, static (NotificationsViewModel vm) => vm.SelectedTabIndex, BindingMode.TwoWay);

        var historyContent = BuildHistoryTab();
        // Rebinding this subtree's context to vm.History makes every HistoryTabViewModel binding
        // inside BuildHistoryTab resolve against that child. The wrapping ContentView keeps the
        // page context, so its IsVisible binding can still read IsHistory.
        historyContent.SetBinding(BindingContextProperty, static (NotificationsViewModel vm) => vm.History);

        var historyTab = new ContentView { Content = historyContent };
        historyTab.SetBinding(IsVisibleProperty, static (NotificationsViewModel vm) => vm.IsHistory);

        var manageContent = BuildManageTab();
        // Same split as the history tab: the inner view binds to vm.Manage, while the outer
        // ContentView reads IsManage from the page's view model.
        manageContent.SetBinding(BindingContextProperty, static (NotificationsViewModel vm) => vm.Manage);

        var manageTab = new ContentView { Content = manageContent };
        manageTab.SetBinding(IsVisibleProperty, static (NotificationsViewModel vm) => vm.IsManage);

        return new VerticalStackLayout
        {
            Children = { intro, servicesTab, tabs, historyTab, manageTab }
        };
    }

    /// <summary>
    /// Builds the history tab against HistoryTabViewModel: a search box, four filter pickers, a
    /// failure notice, a table of rows, an empty state and a footer. The table and the empty panel
    /// have separate visibility flags, HasRows and IsEmpty.
    /// </summary>
    private View BuildHistoryTab()
    {
        var searchLabel = new Label();
        searchLabel.SetBinding(Label.TextProperty, static (HistoryTabViewModel h) => h.SearchLabel);

        var search = new Entry();
        // TwoWay, so typing writes Search back to the view model. SearchLabel also serves as the
        // screen-reader description below.
        search.SetBinding(Entry.TextProperty, static (HistoryTabViewModel h) => h.Search, BindingMode.TwoWay);
        search.SetBinding(Entry.PlaceholderProperty, static (HistoryTabViewModel h) => h.SearchHint);
        search.SetBinding(SemanticProperties.DescriptionProperty, static (HistoryTabViewModel h) => h.SearchLabel);

        var clear = new Button();
        clear.SetBinding(Button.TextProperty, static (HistoryTabViewModel h) => h.ClearText);
        clear.SetBinding(Button.CommandProperty, static (HistoryTabViewModel h) => h.ClearCmd);

        var appLabel = new Label();
        appLabel.SetBinding(Label.TextProperty, static (HistoryTabViewModel h) => h.AppFilterLabel);

        var appPicker = new Picker();
        appPicker.SetBinding(Picker.ItemsSourceProperty, static (HistoryTabViewModel h) => h.AppOptions);
        // Each picker pairs an options list with a TwoWay selected index, so a choice writes
        // SelectedAppIndex back. The popover pickers in OnHistoryFilterClick set the same
        // property.
        appPicker.SetBinding(Picker.SelectedIndexProperty, static (HistoryTabViewModel h) => h.SelectedAppIndex, BindingMode.TwoWay);
        appPicker.SetBinding(Picker.TitleProperty, static (HistoryTabViewModel h) => h.AppFilterLabel);

        var characterLabel = new Label();
        characterLabel.SetBinding(Label.TextProperty, static (HistoryTabViewModel h) => h.CharacterFilterLabel);

        var characterPicker = new Picker();
        characterPicker.SetBinding(Picker.ItemsSourceProperty, static (HistoryTabViewModel h) => h.CharacterOptions);
        characterPicker.SetBinding(Picker.SelectedIndexProperty, static (HistoryTabViewModel h) => h.SelectedCharacterIndex, BindingMode.TwoWay);
        characterPicker.SetBinding(Picker.TitleProperty, static (HistoryTabViewModel h) => h.CharacterFilterLabel);

        var priorityLabel = new Label();
        priorityLabel.SetBinding(Label.TextProperty, static (HistoryTabViewModel h) => h.PriorityFilterLabel);

        var priorityPicker = new Picker();
        priorityPicker.SetBinding(Picker.ItemsSourceProperty, static (HistoryTabViewModel h) => h.PriorityOptions);
        priorityPicker.SetBinding(Picker.SelectedIndexProperty, static (HistoryTabViewModel h) => h.SelectedPriorityIndex, BindingMode.TwoWay);
        priorityPicker.SetBinding(Picker.TitleProperty, static (HistoryTabViewModel h) => h.PriorityFilterLabel);

        var serviceLabel = new Label();
        serviceLabel.SetBinding(Label.TextProperty, static (HistoryTabViewModel h) => h.ServiceFilterLabel);

        var servicePicker = new Picker();
        servicePicker.SetBinding(Picker.ItemsSourceProperty, static (HistoryTabViewModel h) => h.ServiceOptions);
        servicePicker.SetBinding(Picker.SelectedIndexProperty, static (HistoryTabViewModel h) => h.SelectedServiceIndex, BindingMode.TwoWay);
        servicePicker.SetBinding(Picker.TitleProperty, static (HistoryTabViewModel h) => h.ServiceFilterLabel);

        var failed = new Label();
        failed.SetBinding(Label.TextProperty, static (HistoryTabViewModel h) => h.FailedText);
        // The failure text shows only while HasFailed is true.
        failed.SetBinding(IsVisibleProperty, static (HistoryTabViewModel h) => h.HasFailed);

        var colTime = new Label();
        colTime.SetBinding(Label.TextProperty, static (HistoryTabViewModel h) => h.ColTime);
        var colApp = new Label();
        colApp.SetBinding(Label.TextProperty, static (HistoryTabViewModel h) => h.ColApp);
        var colAlert = new Label();
        colAlert.SetBinding(Label.TextProperty, static (HistoryTabViewModel h) => h.ColAlert);
        var colPriority = new Label();
        colPriority.SetBinding(Label.TextProperty, static (HistoryTabViewModel h) => h.ColPriority);
        var colDelivery = new Label();
        colDelivery.SetBinding(Label.TextProperty, static (HistoryTabViewModel h) => h.ColDelivery);

        // Five default ColumnDefinitions give equal star widths. The indices 0 to 4 in the Add
        // calls below place Time, App, Alert, Priority and Delivery in that order.
        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(),
                new ColumnDefinition(),
                new ColumnDefinition(),
                new ColumnDefinition(),
                new ColumnDefinition(),
            }
        };
        header.Add(colTime, 0);
        header.Add(colApp, 1);
        header.Add(colAlert, 2);
        header.Add(colPriority, 3);
        header.Add(colDelivery, 4);

        var rows = new CollectionView();
        rows.SetBinding(ItemsView.ItemsSourceProperty, static (HistoryTabViewModel h) => h.Rows);

        var table = new VerticalStackLayout { Children = { header, rows } };
        // The header and the rows show or hide together, driven by HasRows.
        table.SetBinding(IsVisibleProperty, static (HistoryTabViewModel h) => h.HasRows);

        var emptyTitle = new Label();
        emptyTitle.SetBinding(Label.TextProperty, static (HistoryTabViewModel h) => h.EmptyTitle);

        var emptyBody = new Label();
        emptyBody.SetBinding(Label.TextProperty, static (HistoryTabViewModel h) => h.EmptyBody);

        var openServices = new Button();
        openServices.SetBinding(Button.TextProperty, static (HistoryTabViewModel h) => h.OpenServicesText);
        openServices.SetBinding(Button.CommandProperty, static (HistoryTabViewModel h) => h.OpenServicesCmd);

        var empty = new VerticalStackLayout { Children = { emptyTitle, emptyBody, openServices } };
        // The empty state carries its own button to the services view, bound to OpenServicesCmd.
        empty.SetBinding(IsVisibleProperty, static (HistoryTabViewModel h) => h.IsEmpty);

        var footer = new Label();
        footer.SetBinding(Label.TextProperty, static (HistoryTabViewModel h) => h.Footer);

        return new VerticalStackLayout
        {
            Children =
            {
                searchLabel, search, clear,
                appLabel, appPicker,
                characterLabel, characterPicker,
                priorityLabel, priorityPicker,
                serviceLabel, servicePicker,
                failed, table, empty, footer
            }
        };
    }

    /// <summary>
    /// Builds the manage tab from a label bound to FilterLabel and a button showing Filter.
    /// Clicking the button runs OnAlertSearchPanelClick.
    /// </summary>
    private View BuildManageTab()
    {
        var filterLabel = new Label();
        filterLabel.SetBinding(Label.TextProperty, static (ManageAlertsTabViewModel m) => m.FilterLabel);

        var filter = new Button();
        filter.SetBinding(Button.TextProperty, static (ManageAlertsTabViewModel m) => m.Filter);
        filter.Clicked += OnAlertSearchPanelClick;

        return new VerticalStackLayout { Children = { filterLabel, filter } };
    }

    /// <summary>
    /// Clears Chrome.RightExtraProvider once at hook time, then again whenever IsManage or
    /// IsHistory is announced as changed. A notification for IsServices alone does not trigger it.
    /// </summary>
    private void HookChromeState()
    {
        void UpdateChromeState()
        {
            // The null check skips the assignment when nothing is set, so repeated notifications
            // leave the chrome untouched.
            if (Chrome.RightExtraProvider is not null)
            {
                Chrome.RightExtraProvider = null;
            }
        }

        VM.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(NotificationsViewModel.IsManage) or
                                  nameof(NotificationsViewModel.IsHistory))
            {
                UpdateChromeState();
            }
        };

        UpdateChromeState();
    }

    /// <summary>
    /// Opens the history filter popover, anchored on the chrome's native view. It returns early
    /// when History is null or the chrome's handler has not produced a WinUI FrameworkElement, for
    /// example before the chrome is loaded.
    /// </summary>
    private void OnHistoryFilterClick(object? sender, EventArgs e)
    {
        if (VM.History is null || Chrome.Handler?.PlatformView is not Microsoft.UI.Xaml.FrameworkElement host)
        {
            return;
        }

        // Labels, option lists and starting indices are read from VM.History only on this first
        // build, and later opens reuse them. Each setter lambda reads VM.History again when a
        // choice is made.
        if (_panel is null)
        {
            _panel = new SliderPopover();
            _panel.Init(new[]
            {
                _panel.CreatePicker(VM.History.AppFilterLabel, VM.History.AppOptions, VM.History.SelectedAppIndex, i => VM.History.SelectedAppIndex = i),
                _panel.CreatePicker(VM.History.CharacterFilterLabel, VM.History.CharacterOptions, VM.History.SelectedCharacterIndex, i => VM.History.SelectedCharacterIndex = i),
                _panel.CreatePicker(VM.History.PriorityFilterLabel, VM.History.PriorityOptions, VM.History.SelectedPriorityIndex, i => VM.History.SelectedPriorityIndex = i),
                _panel.CreatePicker(VM.History.ServiceFilterLabel, VM.History.ServiceOptions, VM.History.SelectedServiceIndex, i => VM.History.SelectedServiceIndex = i),
            });
        }
        _panel.Open(host, false);
    }

    /// <summary>
    /// Copies the manage view model's Filter text into FilterLabel, so the label above the button
    /// shows the button's text. Nothing happens when Manage is null.
    /// </summary>
    private void OnAlertSearchPanelClick(object? sender, EventArgs e)
    {
        if (VM.Manage is not null)
        {
            VM.Manage.FilterLabel = VM.Manage.Filter;
        }
    }

    /// <summary>
    /// Converts a MAUI color with channels from 0 to 1 into a System.Drawing color with channels
    /// from 0 to 255. Math.Round rounds halves to even, so a red of 0.5 gives 127.5, which becomes
    /// 128. An alpha of 1 gives 255.
    /// </summary>
    private static System.Drawing.Color ToDrawingColor(Color c) =>
        System.Drawing.Color.FromArgb(
            (int)Math.Round(c.Alpha * 255),
            (int)Math.Round(c.Red * 255),
            (int)Math.Round(c.Green * 255),
            (int)Math.Round(c.Blue * 255));
}
