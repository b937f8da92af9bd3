/*
 * Builds the layouts page in code: a list of layouts sits on the left and an editor sits on the
 * right. Every control binds by path to the page's BindingContext, a LayoutsViewModel. View-model
 * flags show or hide the empty note, the editor and the pick prompt. The "id" query parameter
 * either opens a new draft or selects a row. Texts come from translation bindings and styles come
 * from application resources.
 */
using System.Diagnostics.CodeAnalysis;
using VALNOTRA.Desktop.Controls;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Layouts;

namespace VALNOTRA.Desktop.Pages;

[QueryProperty(nameof(Id), "id")]
public partial class LayoutsPage : ContentPage
{
    public LayoutsPage() => InitializeComponent();

    public string? Id
    {
        set
        {
            // "new" starts a draft. Any other non-empty value selects the row with that Name, and
            // SelectedRow becomes null if none matches. A null or empty value changes nothing.
            if (value == "new")
                ViewModel.NewDraftCmd.Execute(null);
            else if (!string.IsNullOrEmpty(value))
                ViewModel.SelectedRow = ViewModel.LayoutRows.FirstOrDefault(r => r.Name == value);
        }
    }

    /// <summary>
    /// The cast throws unless BindingContext is a LayoutsViewModel. The Id setter and OnAppearing
    /// both depend on it.
    /// </summary>
    LayoutsViewModel ViewModel => (LayoutsViewModel)BindingContext;

    /// <summary>The list follows the store on every appearance (a settings import reloads it).</summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        ViewModel.Activate();
    }

    GraphicsView Diagram;

    /// <summary>
    /// MemberNotNull lets the constructor, which only calls this method, leave Diagram non-null.
    /// </summary>
    [MemberNotNull(nameof(Diagram))]
    void InitializeComponent()
    {
        Shell.SetNavBarIsVisible(this, false);
        SetBinding(TitleProperty, Translate("Layouts_Layouts"));
        Resources.Add("ThumbConv", new LayoutThumbConverter());

        var newButton = CommandButton("Lay2_New", "BtnPrimary", "NewDraftCmd", default);
        newButton.VerticalOptions = LayoutOptions.End;
        Grid.SetColumn(newButton, 1);

        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 12,
            Margin = new Thickness(0, 0, 24, 0),
            Children =
            {
                new VerticalStackLayout
                {
                    Spacing = 4,
                    Children = { TextLabel("Layouts_Layouts", "PageTitle"), TextLabel("Lay2_Intro", "PageIntro") },
                },
                newButton,
            },
        };

        var noLayouts = TextLabel("Lay2_NoLayouts", "RowDetail");
        noLayouts.SetBinding(VisualElement.IsVisibleProperty, "HasNoLayouts");

        var layoutList = new CollectionView
        {
            SelectionMode = SelectionMode.Single,
            ItemTemplate = CreateLayoutRowTemplate(),
        };
        layoutList.SetBinding(ItemsView.ItemsSourceProperty, "LayoutRows");
        layoutList.SetBinding(SelectableItemsView.SelectedItemProperty, "SelectedRow");

        var listColumn = new VerticalStackLayout
        {
            Spacing = 0,
            Children = { noLayouts, layoutList, new BoxView { Style = StyleOf("Hairline") } },
        };

        var divider = new BoxView { Style = StyleOf("HairlineVertical") };
        Grid.SetColumn(divider, 1);

        var nameEntry = new Entry { FontSize = 17, FontAttributes = FontAttributes.Bold, HeightRequest = 32 };
        nameEntry.SetBinding(SemanticProperties.DescriptionProperty, Translate("Lay2_LayoutName"));
        nameEntry.SetBinding(Entry.TextProperty, "EditName");

        var screens = new FlexLayout { Wrap = FlexWrap.Wrap, Direction = FlexDirection.Row };
        screens.SetBinding(BindableLayout.ItemsSourceProperty, "ScreenOptions");
        BindableLayout.SetItemTemplate(screens, CreateScreenButtonTemplate());

        Diagram = new GraphicsView { HeightRequest = 300, WidthRequest = 560, HorizontalOptions = LayoutOptions.Start };
        Diagram.SetBinding(SemanticProperties.DescriptionProperty, Translate("Lay2_DiagramAccessible"));

        var slots = new FlexLayout { Wrap = FlexWrap.Wrap, Direction = FlexDirection.Row };
        slots.SetBinding(BindableLayout.ItemsSourceProperty, "SlotChips");
        BindableLayout.SetItemTemplate(slots, new DataTemplate(new hq().LoadDataTemplate));

        var slotFields = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 10,
            Children =
            {
                SlotField(0, "Lay2_X", "SlotXText"),
                SlotField(1, "Lay2_Y", "SlotYText"),
                SlotField(2, "Lay2_W", "SlotWText"),
                SlotField(3, "Lay2_H", "SlotHText"),
            },
        };
        slotFields.SetBinding(VisualElement.IsVisibleProperty, "IsSlotSelected");

        var slotCountLabel = TextLabel("Lay2_SlotCount", "FieldLabel");
        slotCountLabel.VerticalOptions = LayoutOptions.Center;
        slotCountLabel.Margin = new Thickness(0, 0, 8, 8);

        var slotCountEntry = new Entry
        {
            Keyboard = Keyboard.Numeric,
            WidthRequest = 64,
            HeightRequest = 32,
            Margin = new Thickness(0, 0, 12, 8),
        };
        slotCountEntry.SetBinding(SemanticProperties.DescriptionProperty, Translate("Lay2_SlotCount"));
        slotCountEntry.SetBinding(Entry.TextProperty, "PresetSlotsText");

        var presetMargin = new Thickness(0, 0, 8, 8);
        var presets = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            Direction = FlexDirection.Row,
            AlignItems = FlexAlignItems.Center,
            Children =
            {
                slotCountLabel,
                slotCountEntry,
                CommandButton("Lay2_PresetPrimaryLarge", "TextLink", "PrimaryLargeCmd", presetMargin),
                CommandButton("Lay2_PresetGrid", "TextLink", "GridCmd", presetMargin),
                CommandButton("Lay2_PresetTwoScreens", "TextLink", "TwoScreensCmd", presetMargin),
            },
        };

        var usedBy = new Label { Style = StyleOf("RowDetail") };
        usedBy.SetBinding(Label.TextProperty, "UsedBy");

        var swapLabel = TextLabel("Lay2_Swap", "FieldLabel");
        swapLabel.VerticalOptions = LayoutOptions.Center;

        var swapSwitch = new Switch { VerticalOptions = LayoutOptions.Center };
        swapSwitch.SetBinding(SemanticProperties.DescriptionProperty, Translate("Lay2_Swap"));
        swapSwitch.SetBinding(Switch.IsToggledProperty, "SwapIntoSlot1");
        Grid.SetColumn(swapSwitch, 1);

        var swapRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 12,
            MinimumHeightRequest = 44,
            Children = { swapLabel, swapSwitch },
        };

        var actionMargin = new Thickness(8, 0, 0, 8);
        var actions = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            Direction = FlexDirection.Row,
            JustifyContent = FlexJustify.End,
            Children =
            {
                CommandButton("Lay2_Delete", "BtnDestructive", "DeleteCmd", actionMargin),
                CommandButton("Lay2_Apply", "BtnSecondary", "ApplyRunningCmd", actionMargin),
                CommandButton("Lay2_Save", "BtnPrimary", "SaveCmd", actionMargin),
            },
        };

        var unsaved = TextLabel("Lay2_Unsaved", "WarningText");
        unsaved.SetBinding(VisualElement.IsVisibleProperty, "IsDirty");

        var status = new Label { Style = StyleOf("Hint") };
        status.SetBinding(Label.TextProperty, "Status");

        var editor = new VerticalStackLayout
        {
            Spacing = 14,
            Children =
            {
                TextLabel("Lay2_LayoutName", "GroupLabel"),
                nameEntry,
                TextLabel("Lay2_Screen", "GroupLabel"),
                screens,
                Diagram,
                TextLabel("Lay2_Slots", "GroupLabel"),
                slots,
                slotFields,
                new BoxView { Style = StyleOf("Hairline") },
                TextLabel("Lay2_PresetHint", "SectionHint"),
                presets,
                usedBy,
                new BoxView { Style = StyleOf("Hairline") },
                swapRow,
                actions,
                unsaved,
                status,
            },
        };
        editor.SetBinding(VisualElement.IsVisibleProperty, "IsLayoutSelected");
        Grid.SetColumn(editor, 2);

        var pickOne = TextLabel("Lay2_PickOne", "RowDetail");
        pickOne.VerticalOptions = LayoutOptions.Start;
        pickOne.SetBinding(VisualElement.IsVisibleProperty, "IsLayoutNotSelected");
        Grid.SetColumn(pickOne, 2);

        var body = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(2, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(5, GridUnitType.Star)),
            },
            ColumnSpacing = 24,
            Children = { listColumn, divider, editor, pickOne },
        };

        var page = new VerticalStackLayout
        {
            Padding = new Thickness(32, 28, 36, 32),
            Spacing = 18,
            Children = { header, body },
        };

        Content = new Grid { Children = { new ScrollView { Content = page } } };
    }

    static BindingBase Translate(string key) =>
        new TranslateExtension { Key = key }.ProvideValue(null!);

    /// <summary>
    /// The ResourceDictionary indexer throws if the key is not in the application's resources.
    /// </summary>
    static Style StyleOf(string key) => (Style)Application.Current!.Resources[key];

    static Label TextLabel(string key, string style)
    {
        var label = new Label();
        label.SetBinding(Label.TextProperty, Translate(key));
        label.Style = StyleOf(style);
        return label;
    }

    static Button CommandButton(string key, string style, string command, Thickness margin)
    {
        var button = new Button();
        button.SetBinding(Button.TextProperty, Translate(key));
        button.Style = StyleOf(style);
        button.SetBinding(Button.CommandProperty, command);
        button.Margin = margin;
        return button;
    }

    /// <summary>
    /// The column (0 to 3) places the field in one of the four star columns of slotFields. The key
    /// supplies both the label text and the entry's accessible description.
    /// </summary>
    static VerticalStackLayout SlotField(int column, string key, string path)
    {
        var entry = new Entry { Keyboard = Keyboard.Numeric, HeightRequest = 32 };
        entry.SetBinding(SemanticProperties.DescriptionProperty, Translate(key));
        entry.SetBinding(Entry.TextProperty, path);

        var field = new VerticalStackLayout { Children = { TextLabel(key, "GroupLabel"), entry } };
        Grid.SetColumn(field, column);
        return field;
    }
}
