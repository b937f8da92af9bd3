/*
 * Builds a horizontal tab bar from a comma-separated list of localization keys. Setting TabKeys
 * rebuilds every button and underline, while SelectedIndex only repaints them; clicks set it, and
 * two-way binding carries it back. The _tabs list keeps the tab order, and Neighbour searches it
 * so a button can find the tab before or after it. Colours come from application resources with
 * hard-coded fallbacks.
 */
using VALNOTRA.Desktop.Localization;

namespace VALNOTRA.Desktop.Controls;

/// <summary>顶栏条带上的一枚标签。</summary>
public sealed class TabButton : Button
{
    public TabButton(TabStrip owner)
    {
        Owner = owner;
        BackgroundColor = Colors.Transparent;
        BorderWidth = 0;
        CornerRadius = 0;
        Padding = new Thickness(16, 0);
        HeightRequest = 32;
        MinimumHeightRequest = 32;
        FontSize = 14;
    }

    public TabStrip Owner { get; }

    /// <summary>这一枚自己往哪边数 <paramref name="step"/> 枚。在尽头返回 null，不绕回去。</summary>
    public TabButton? Neighbour(int step) => Owner.Neighbour(this, step);
}

/// <summary>带标签的横向条。<see cref="SelectedIndex"/> 是一枚双向绑定属性；
/// 选中态靠「字重 + 底部一道线」体现，不靠按钮的被选反白。</summary>
public sealed class TabStrip : ContentView
{
    public static readonly BindableProperty TabKeysProperty = BindableProperty.Create(
        nameof(TabKeys), typeof(string), typeof(TabStrip), "",
        propertyChanged: (b, _, _) => ((TabStrip)b).Rebuild());

    public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(
        nameof(SelectedIndex), typeof(int), typeof(TabStrip), 0, BindingMode.TwoWay,
        propertyChanged: (b, _, _) => ((TabStrip)b).Restyle());

    private readonly HorizontalStackLayout _row = new() { Spacing = 4 };
    /// <summary>
    /// Kept in step with _row's children, so entry i holds the button and underline of tab i; Paint
    /// and Neighbour look tabs up by that position.
    /// </summary>
    private readonly List<(TabButton Button, BoxView Line)> _tabs = [];

    public TabStrip()
    {
        var rule = new BoxView
        {
            HeightRequest = 1,
            VerticalOptions = LayoutOptions.End,
            HorizontalOptions = LayoutOptions.Fill,
            Color = ColorOf("TkLine", Colors.DimGray),
        };
        // The rule and the row share one Grid cell, so the 1-unit rule sits at the bottom, behind
        // each tab's own 2-unit line.
        Content = new Grid { Children = { rule, _row } };
        SemanticProperties.SetDescription(this, "Tabs");
    }

    /// <summary>逗号分隔的本地化资源键，每个键对应一枚标签的标题。</summary>
    public string TabKeys
    {
        get => (string)GetValue(TabKeysProperty);
        set => SetValue(TabKeysProperty, value);
    }

    public int SelectedIndex
    {
        get => (int)GetValue(SelectedIndexProperty);
        set => SetValue(SelectedIndexProperty, value);
    }

    internal TabButton? Neighbour(TabButton from, int step)
    {
        // A button not in the list gives FindIndex -1, so a step of 1 lands on index 0. From the
        // third of four tabs, step 1 returns the fourth and step 2 returns null.
        int i = _tabs.FindIndex(t => ReferenceEquals(t.Button, from)) + step;
        return i < 0 || i >= _tabs.Count ? null : _tabs[i].Button;
    }

    private void Rebuild()
    {
        _row.Children.Clear();
        _tabs.Clear();

        // Blank and empty entries are dropped after trimming, so "Home, ,Logs" gives two tabs.
        string[] keys = (TabKeys ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (int i = 0; i < keys.Length; i++)
        {
            // The for-loop variable is shared across iterations, so this copy gives each click and
            // hover handler its own tab position.
            int index = i;
            var button = new TabButton(this);
            // A path of "[key]" goes through the localization manager's indexer, so titles follow
            // the current language.
            button.SetBinding(Button.TextProperty, new Binding(
                "[" + keys[i] + "]", source: LocalizationResourceManager.Current));
            button.Clicked += (_, _) => SelectedIndex = index;

            var line = new BoxView
            {
                HeightRequest = 2,
                VerticalOptions = LayoutOptions.End,
                Color = Colors.Transparent,
                InputTransparent = true,
            };

            // 整块标签区都响应悬停，不只文字那一窄条。
            var hit = new Grid { Children = { button, line } };
            var hover = new PointerGestureRecognizer();
            hover.PointerEntered += (_, _) => Paint(index, hovering: true);
            hover.PointerExited += (_, _) => Paint(index, hovering: false);
            hit.GestureRecognizers.Add(hover);

            _row.Children.Add(hit);
            _tabs.Add((button, line));
        }
        // SelectedIndex is not clamped here; if it points past the new last tab, no tab is drawn
        // as selected.
        Restyle();
    }

    /// <summary>没有 CSS 伪类，悬停态用代码显式着色。</summary>
    private void Restyle()
    {
        for (int i = 0; i < _tabs.Count; i++)
            Paint(i, hovering: false);
    }

    private void Paint(int i, bool hovering)
    {
        // Hover handlers pass the index they were created with, so this check keeps an
        // out-of-range index from reaching the list.
        if (i < 0 || i >= _tabs.Count) return;
        var (button, line) = _tabs[i];
        bool sel = i == SelectedIndex;

        // 选中页除了换色，还靠字重区分。
        button.FontAttributes = sel ? FontAttributes.Bold : FontAttributes.None;
        // Selected text is always white, whatever the hover state; only unselected tabs change
        // colour on hover.
        button.TextColor = sel ? Colors.White
            : hovering ? ColorOf("TkText", Colors.White)
            : ColorOf("TkTextDim", Colors.LightGray);
        line.Color = sel ? ColorOf("TkAccent", Colors.MediumPurple)
            : hovering ? ColorOf("TkTabHoverLine", Colors.DimGray)
            : Colors.Transparent;

        // 「当前」这层状态交给读屏念出来。选中时绑资源串，
        // 没选中时把绑定摘掉——空串绑定还是绑定，读屏照样会报一个空位。
        if (sel)
            button.SetBinding(SemanticProperties.HintProperty,
                new Binding("[A11y_CurrentSection]", source: LocalizationResourceManager.Current));
        else
            button.RemoveBinding(SemanticProperties.HintProperty);
    }

    /// <summary>从应用资源取一枚颜色，取不到就用 <paramref name="fallback"/>。</summary>
    internal static Color ColorOf(string key, Color fallback)
        => Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c
            ? c : fallback;
}
