/*
 * Renders a view model's release-note search result as a popup: a scrolling body with one section
 * per version that has matches, and a side list of builds whose buttons scroll the body to a
 * section. The view model's PropertyChanged drives redraws: a new Result rebuilds the body and
 * list, and a CurrentBuild change rebuilds only the list. _sections maps each rendered version to
 * its view, so list clicks can find their scroll target. The constructor subscribes and renders
 * once; disappearing unsubscribes and cancels the view model's pending work.
 */
using System.ComponentModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.ReleaseNotes;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Pages;

public partial class ReleaseNotesPage : ContentPage
{
    /// <summary>
    /// Fixed sizes in device-independent units for the popup box, the build list column, the three
    /// font sizes and the bullet column.
    /// </summary>
    internal static class Layout
    {
        public const double Width = 760, Height = 560, ListWidth = 170;
        public const double SectionTitleSize = 18, GroupTitleSize = 13, BodySize = 14;
        public const double BulletColumn = 16;
    }

    private readonly ReleaseNotesViewModel _vm;
    /// <summary>
    /// Refilled on every Render and holds only sections with at least one match, so JumpTo ignores
    /// any version missing from it.
    /// </summary>
    private readonly Dictionary<string, View> _sections = new();

    public ReleaseNotesPage(ReleaseNotesViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;

        Box.WidthRequest = Layout.Width;
        Box.HeightRequest = Layout.Height;
        ListScroller.WidthRequest = Layout.ListWidth;
        // Escape goes through the same ClosePopup path as the close button.
        KeyboardAccess.CloseOnEscape(this, () => ClosePopup());
        _vm.PropertyChanged += OnVmChanged;
        // The first render runs here because no change event has fired yet.
        Render();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Focus is dispatched to run later on the UI thread rather than inside OnAppearing itself.
        Dispatcher.Dispatch(() => SearchBox.Focus());
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Unsubscribing stops this page from redrawing once it is leaving.
        _vm.PropertyChanged -= OnVmChanged;
        _vm.CancelPending();
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A CurrentBuild change only moves the list highlight, so only the list is rebuilt; any
        // other property name is ignored.
        if (e.PropertyName == nameof(ReleaseNotesViewModel.Result)) Render();
        else if (e.PropertyName == nameof(ReleaseNotesViewModel.CurrentBuild)) RenderList();
    }

    private async Task ClosePopup()
    {
        // Any exception from popping is caught and not passed on, so a close from Escape or the
        // button does not surface an error.
        try { await Navigation.PopModalAsync(); } catch { }
    }

    private async void OnCloseClicked(object? sender, EventArgs e) => await ClosePopup();

    // ---------- Rendering ----------

    private static T? Res<T>(string key) where T : class
        => Application.Current?.Resources.TryGetValue(key, out var v) == true ? v as T : null;

    /// <summary>
    /// Yields the resource only when it exists and is a Color; a missing "TkAccent", for example,
    /// gives the violet fallback.
    /// </summary>
    private static Color Col(string key, Color fallback)
        => Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c
            ? c : fallback;

    private void Render()
    {
        var result = _vm.Result;
        // When nothing matches, the scroller is hidden but the body and list are still rebuilt
        // below.
        Scroller.IsVisible = !_vm.NoMatch;

        _sections.Clear();
        Body.Children.Clear();
        foreach (var section in result.Sections)
        {
            // A section with no matches is not rendered at all, so a search for an
            // entry body cannot leave an empty heading behind.
            if (section.MatchCount == 0) continue;
            var view = BuildSection(section);
            _sections[section.Version] = view;
            Body.Children.Add(view);
        }
        RenderList();
        // Jumps back to the top without animation; the task is not awaited.
        _ = Scroller.ScrollToAsync(0, 0, false);
    }

    private void RenderList()
    {
        BuildList.Children.Clear();
        foreach (var row in _vm.Builds) BuildList.Children.Add(BuildRow(row));
    }

    private View BuildRow(ReleaseNotesBuildRow row)
    {
        var accent = Col("TkAccent", Colors.Violet);
        // Columns are a 2-unit accent stripe, the version button and an auto-sized status label;
        // builds with no matches are dimmed to 0.55 and their button is disabled.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(2)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 4,
            Opacity = row.HasMatches ? 1.0 : 0.55,
            BackgroundColor = row.IsCurrent ? accent.WithAlpha(0.12f) : Colors.Transparent
        };
        grid.Add(new BoxView { WidthRequest = 2, Color = row.IsCurrent ? accent : Colors.Transparent }, 0, 0);

        var number = new Button
        {
            Text = row.Version,
            HorizontalOptions = LayoutOptions.Start,
            Padding = new Thickness(6, 0),
            AutomationId = "ReleaseNotesBuild_" + row.Version,
            IsEnabled = row.HasMatches
        };
        if (Res<Style>("TextLink") is { } link) number.Style = link;
        if (row.IsCurrent)
        {
            number.TextColor = accent;
            number.FontAttributes = FontAttributes.Bold;
        }
        SemanticProperties.SetDescription(number, row.Version);
        // The handler captures this local copy of the version string.
        var version = row.Version;
        number.Clicked += async (_, _) => await JumpTo(version);
        grid.Add(number, 1, 0);

        var status = row.IsInstalled ? row.InstalledLabel : "";
        // Joins the installed label and the count with a space: with hypothetical values
        // "Installed" and "3" the text is "Installed 3"; if both are empty, no label is added.
        if (row.CountText.Length > 0) status = status.Length > 0 ? status + " " + row.CountText : row.CountText;
        if (status.Length > 0)
        {
            grid.Add(new Label
            {
                Text = status,
                FontSize = 12,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 0, 8, 0),
                TextColor = Col(row.IsInstalled ? "TkAccent" : "TkTextDim", Colors.Gray)
            }, 2, 0);
        }
        return grid;
    }

    private View BuildSection(ReleaseNoteSearchSection s)
    {
        var box = new VerticalStackLayout { Spacing = 6, AutomationId = "ReleaseNotesSection_" + s.Version };
        box.Add(new Label
        {
            Text = s.Version,
            FontSize = Layout.SectionTitleSize,
            FontAttributes = FontAttributes.Bold,
            TextColor = Col("TkText", Colors.White),
            Margin = new Thickness(0, 0, 0, 2)
        });

        foreach (var group in s.Groups)
        {
            if (!string.IsNullOrEmpty(group.Title))
            {
                box.Add(new Label
                {
                    Text = group.Title,
                    FontSize = Layout.GroupTitleSize,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Col("TkTextDim", Colors.LightGray),
                    Margin = new Thickness(0, 6, 0, 0)
                });
            }
            foreach (var m in group.Items)
                box.Add(ItemRow(m));
        }
        return box;
    }

    // Bullets are rendered with a real bullet character item-by-item.
    private View ItemRow(ReleaseNoteMatch m)
    {
        var label = Highlighted(m);
        // Non-bullet items are returned as the bare label; bullets get a fixed-width bullet column
        // beside it.
        if (!m.Item.IsBullet) return label;

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(Layout.BulletColumn)),
                new ColumnDefinition(GridLength.Star)
            }
        };
        grid.Add(new Label { Text = "•", FontSize = Layout.BodySize, TextColor = Col("TkTextDim", Colors.LightGray) }, 0, 0);
        grid.Add(label, 1, 0);
        return grid;
    }

    private Label Highlighted(ReleaseNoteMatch m)
    {
        var tc = Col("TkText", Colors.White);
        var label = new Label { FontSize = Layout.BodySize, LineBreakMode = LineBreakMode.WordWrap };
        // Without ranges the whole text is shown as one plain label.
        if (m.Ranges.Count == 0)
        {
            label.Text = m.Item.Text;
            label.TextColor = tc;
            return label;
        }

        var highlight = Col("TkAccent", Colors.Violet).WithAlpha(0.45f);
        var fs = new FormattedString();
        var pos = 0;
        // Walks the ranges in order, emitting plain spans for the gaps: for text "abcdef" and
        // ranges (1,2),(4,1) the spans are "a", bold "bc", "d", bold "e", "f". The walk relies on
        // ranges being ascending, non-overlapping and inside the text.
        foreach (var (start, length) in m.Ranges)
        {
            if (start > pos)
                fs.Spans.Add(new Span { Text = m.Item.Text.Substring(pos, start - pos), TextColor = tc });
            fs.Spans.Add(new Span
            {
                Text = m.Item.Text.Substring(start, length),
                TextColor = tc,
                BackgroundColor = highlight,
                FontAttributes = FontAttributes.Bold
            });
            pos = start + length;
        }
        if (pos < m.Item.Text.Length)
            fs.Spans.Add(new Span { Text = m.Item.Text.Substring(pos), TextColor = tc });
        label.FormattedText = fs;
        return label;
    }

    private async Task JumpTo(string version)
    {
        // Setting CurrentBuild raises the change that rebuilds the list with this build
        // highlighted; scroll failures are caught and dropped.
        if (!_sections.TryGetValue(version, out var section)) return;
        _vm.CurrentBuild = version;
        try { await Scroller.ScrollToAsync(section, ScrollToPosition.Start, true); }
        catch { }
    }
}
