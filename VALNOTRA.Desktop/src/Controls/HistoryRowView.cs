using System.Windows.Input;

namespace VALNOTRA.Desktop.Controls;

/// <summary>
/// One row of the notification history: failed mark, time, app and character, title, body,
/// suppressed note, priority, the routes it went out on, and "send again".
/// </summary>
public sealed class HistoryRowView : ContentView
{
    public static readonly BindableProperty IsFailedProperty = BindableProperty.Create(nameof(IsFailed), typeof(bool), typeof(HistoryRowView), false);
    public static readonly BindableProperty TimeTextProperty = BindableProperty.Create(nameof(TimeText), typeof(string), typeof(HistoryRowView), "");
    public static readonly BindableProperty AppAndCharacterTextProperty = BindableProperty.Create(nameof(AppAndCharacterText), typeof(string), typeof(HistoryRowView), "");
    public static readonly BindableProperty TitleTextProperty = BindableProperty.Create(nameof(TitleText), typeof(string), typeof(HistoryRowView), "");
    public static readonly BindableProperty BodyTextProperty = BindableProperty.Create(nameof(BodyText), typeof(string), typeof(HistoryRowView), "");
    public static readonly BindableProperty SuppressedTextProperty = BindableProperty.Create(nameof(SuppressedText), typeof(string), typeof(HistoryRowView), "");
    public static readonly BindableProperty HasSuppressedProperty = BindableProperty.Create(nameof(HasSuppressed), typeof(bool), typeof(HistoryRowView), false);
    public static readonly BindableProperty PriorityTextProperty = BindableProperty.Create(nameof(PriorityText), typeof(string), typeof(HistoryRowView), "");
    public static readonly BindableProperty IsUrgentProperty = BindableProperty.Create(nameof(IsUrgent), typeof(bool), typeof(HistoryRowView), false);
    public static readonly BindableProperty DeliveryRoutesProperty = BindableProperty.Create(nameof(DeliveryRoutes), typeof(IReadOnlyList<string>), typeof(HistoryRowView), null);
    public static readonly BindableProperty SendAgainTextProperty = BindableProperty.Create(nameof(SendAgainText), typeof(string), typeof(HistoryRowView), "");
    public static readonly BindableProperty SendAgainCommandProperty = BindableProperty.Create(nameof(SendAgainCommand), typeof(ICommand), typeof(HistoryRowView), null);
    public static readonly BindableProperty CanSendAgainProperty = BindableProperty.Create(nameof(CanSendAgain), typeof(bool), typeof(HistoryRowView), false);
    public static readonly BindableProperty SendAgainLabelTextProperty = BindableProperty.Create(nameof(SendAgainLabelText), typeof(string), typeof(HistoryRowView), "");

    public bool IsFailed { get => (bool)GetValue(IsFailedProperty); set => SetValue(IsFailedProperty, value); }
    public string TimeText { get => (string)GetValue(TimeTextProperty); set => SetValue(TimeTextProperty, value); }
    public string AppAndCharacterText { get => (string)GetValue(AppAndCharacterTextProperty); set => SetValue(AppAndCharacterTextProperty, value); }
    public string TitleText { get => (string)GetValue(TitleTextProperty); set => SetValue(TitleTextProperty, value); }
    public string BodyText { get => (string)GetValue(BodyTextProperty); set => SetValue(BodyTextProperty, value); }
    public string SuppressedText { get => (string)GetValue(SuppressedTextProperty); set => SetValue(SuppressedTextProperty, value); }
    public bool HasSuppressed { get => (bool)GetValue(HasSuppressedProperty); set => SetValue(HasSuppressedProperty, value); }
    public string PriorityText { get => (string)GetValue(PriorityTextProperty); set => SetValue(PriorityTextProperty, value); }
    public bool IsUrgent { get => (bool)GetValue(IsUrgentProperty); set => SetValue(IsUrgentProperty, value); }
    public IReadOnlyList<string>? DeliveryRoutes { get => (IReadOnlyList<string>?)GetValue(DeliveryRoutesProperty); set => SetValue(DeliveryRoutesProperty, value); }
    public string SendAgainText { get => (string)GetValue(SendAgainTextProperty); set => SetValue(SendAgainTextProperty, value); }
    public ICommand? SendAgainCommand { get => (ICommand?)GetValue(SendAgainCommandProperty); set => SetValue(SendAgainCommandProperty, value); }
    public bool CanSendAgain { get => (bool)GetValue(CanSendAgainProperty); set => SetValue(CanSendAgainProperty, value); }
    public string SendAgainLabelText { get => (string)GetValue(SendAgainLabelTextProperty); set => SetValue(SendAgainLabelTextProperty, value); }

    public HistoryRowView()
    {
        Style? S(string key) => Application.Current?.Resources.TryGetValue(key, out var v) == true ? v as Style : null;
        Label Bound(string style, BindableProperty from)
        {
            var l = new Label { Style = S(style), LineBreakMode = LineBreakMode.WordWrap };
            l.SetBinding(Label.TextProperty, new Binding(from.PropertyName, source: this));
            return l;
        }

        var failed = new Label { Text = "✖", TextColor = Colors.IndianRed, VerticalOptions = LayoutOptions.Start };
        failed.SetBinding(IsVisibleProperty, new Binding(nameof(IsFailed), source: this));
        var suppressed = Bound("Hint", SuppressedTextProperty);
        suppressed.SetBinding(IsVisibleProperty, new Binding(nameof(HasSuppressed), source: this));
        var priority = Bound("RowStatus", PriorityTextProperty);
        priority.SetBinding(Label.FontAttributesProperty, new Binding(nameof(IsUrgent), source: this,
            converter: new FuncConverter<bool, FontAttributes>(u => u ? FontAttributes.Bold : FontAttributes.None)));
        var routes = new Label { Style = S("Hint") };
        routes.SetBinding(Label.TextProperty, new Binding(nameof(DeliveryRoutes), source: this,
            converter: new FuncConverter<IReadOnlyList<string>?, string>(r => r is null ? "" : string.Join("  ·  ", r))));
        var sendAgain = new Button { Style = S("TextLink"), HorizontalOptions = LayoutOptions.Start };
        sendAgain.SetBinding(Button.TextProperty, new Binding(nameof(SendAgainText), source: this));
        sendAgain.SetBinding(Button.CommandProperty, new Binding(nameof(SendAgainCommand), source: this));
        sendAgain.SetBinding(IsVisibleProperty, new Binding(nameof(CanSendAgain), source: this));
        sendAgain.SetBinding(SemanticProperties.DescriptionProperty, new Binding(nameof(SendAgainLabelText), source: this));

        var text = new VerticalStackLayout
        {
            Spacing = 2,
            Children = { Bound("Hint", TimeTextProperty), Bound("RowDetail", AppAndCharacterTextProperty), Bound("RowName", TitleTextProperty),
                Bound("RowDetail", BodyTextProperty), suppressed, priority, routes, sendAgain },
        };
        var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 8, Padding = new Thickness(0, 6) };
        grid.Add(failed, 0);
        grid.Add(text, 1);
        Content = new VerticalStackLayout { Children = { new BoxView { Style = S("Hairline") }, grid } };
    }

    private sealed class FuncConverter<TIn, TOut>(Func<TIn, TOut> f) : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => f(value is TIn v ? v : default!);
        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }
}
