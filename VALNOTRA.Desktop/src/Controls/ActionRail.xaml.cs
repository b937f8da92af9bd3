using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Graphics;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Controls;

// The desktop application bar.
//
// Brand mark at the top-left, group headings over the page links, and the
// notices under the links with the Show more / Show fewer links under them.
// Every nav row is 32px high.
//
// Selection is visual: the current row gets the accent text, a bold label and a
// left marker. {Current} is TwoWay so a page that navigates on its own can keep
// it in step.
//
// Notices come from NavViewModel, which is bound to the notices host only.
// The nav rows are built in code and use the rail's own resources (GroupLabel,
// TkAccent, TkNavOffText, TkNavOnFill).
//
// The notices host is a child of the same VerticalStackLayout as the nav stack.
public partial class ActionRail : ContentView
{
	public static readonly BindableProperty CurrentProperty = BindableProperty.Create(
		nameof(Current), typeof(string), typeof(ActionRail), "",
		BindingMode.TwoWay, propertyChanged: (b, _, _) => ((ActionRail)b).ShowCurrent());

	public string Current
	{
		get => (string)GetValue(CurrentProperty);
		set => SetValue(CurrentProperty, value);
	}

	// (heading key, label key, route). A null heading continues the group above.
	private static readonly (string? Heading, string Label, string Route)[] Nav =
	{
		("Nav_Run", "AppShell_Launch", "Launch"),
		(null, "AppShell_ControlCenter", "ControlCenter"),

		("Nav_TeamSetup", "AppShell_Squads", "Squads"),
		(null, "AppShell_Accounts", "Accounts"),
		(null, "AppShell_Layouts", "Layouts"),
		(null, "AppShell_Linking", "Linking"),

		("Nav_Tools", "AppShell_InstanceController", "InstanceController"),
		(null, "AppShell_Notifications", "Notifications"),
		(null, "AppShell_Logs", "Logs"),

		(null, "AppShell_Settings", "Settings"),
	};

	private NavViewModel? _vm;
	private bool _listening;
	// the nav buttons by route: one place that knows which button is which.
	private readonly List<(string Route, Grid Row, BoxView Accent, NavButton Button)> _rows = new();

	public ActionRail()
	{
		InitializeComponent();
		BuildNav();

		Loaded   += (_, _) => Listen(true);
		Unloaded += (_, _) => Listen(false);
	}

	protected override void OnHandlerChanged()
	{
		base.OnHandlerChanged();
		// The view model is resolved once, on the first handler that has one; later handler
		// changes keep the same instance and bindings.
		if (_vm != null || Handler is null) return;

		_vm = Handler.MauiContext?.Services.GetService<NavViewModel>();
		if (_vm == null) return;

		NoticesHost.BindingContext = _vm;
		// Loaded may already have fired before the handler existed, and that Listen call returned
		// early with no view model, so start listening here instead.
		if (IsLoaded) Listen(true);
	}

	// Keyed on IsLoaded rather than OnAppearing/OnDisappearing.
	private void Listen(bool on)
	{
		// Guards against double subscription: Loaded and OnHandlerChanged can both ask to listen,
		// and Start/Stop must pair up.
		if (_vm == null || on == _listening) return;
		_listening = on;

		var lrm = LocalizationResourceManager.Current;
		if (on)
		{
			_vm.NoticeAppeared += OnNoticeAppeared;
			lrm.PropertyChanged += OnLanguageChanged;
			_vm.Start();
		}
		else
		{
			_vm.NoticeAppeared -= OnNoticeAppeared;
			lrm.PropertyChanged -= OnLanguageChanged;
			_vm.Stop();
		}
	}

	// a fresh permanent notice is read out once for screen-reader users.
	private void OnNoticeAppeared(NavNotice n)
	{
		// Only permanent notices are announced; other kinds appear silently.
		if (n.Kind == NavNoticeKind.RemoteLink) Services.KeyboardAccess.Announce(n.Spoken);
	}

	// the notices are built from resource text when they run, so they have to be
	// rebuilt when the language changes - otherwise they keep the old language.
	private void OnLanguageChanged(object? sender, PropertyChangedEventArgs e)
		=> MainThread.BeginInvokeOnMainThread(() => _vm?.Refresh());

	/// <summary>
	/// Returns null when there is no application, the key is missing, or the resource is not a T;
	/// callers keep the control's default then.
	/// </summary>
	private static T? Res<T>(string key) where T : class
		=> Application.Current?.Resources.TryGetValue(key, out var v) == true ? v as T : null;

	private static Color ColorOf(string key, Color fallback)
		=> Application.Current?.Resources.TryGetValue(key, out var v) == true
			? v as Color ?? fallback
			: fallback;

	private void BuildNav()
	{
		foreach (var (heading, label, route) in Nav)
		{
			if (heading != null)
			{
				// no Padding on the Label; the margin carries the 12px inset and the
				// gap before every heading but the first.
				var headingLabel = new Label
				{
					Margin = new Thickness(12, NavHost.Children.Count == 0 ? 0 : 14, 0, 4),
				};
				headingLabel.SetBinding(Label.TextProperty,
					new Binding($"[{heading}]", source: LocalizationResourceManager.Current));
				if (Res<Style>("GroupLabel") is { } groupStyle) headingLabel.Style = groupStyle;
				NavHost.Children.Add(headingLabel);
			}

			// The accent is a plain 3px BoxView on the row's left edge.
			var button = new NavButton // the shared nav button
				{ Margin = new Thickness(25, 0, 8, 0) };
			button.SetBinding(Microsoft.Maui.Controls.Button.TextProperty,
				new Binding($"[{label}]", source: LocalizationResourceManager.Current));
			// Re-selecting the current page only navigates when another page is
			// pushed on top of it.
			var target = route;
			// The command captures this row's route in a local; it compares against Current when
			// clicked, so a page that is already shown is only re-navigated to when something is
			// pushed above it (stack count over 1).
			button.Command = new Command(async () =>
			{
				if (Shell.Current is { } shell &&
					(!string.Equals(target, Current, StringComparison.Ordinal) ||
					 shell.Navigation.NavigationStack.Count > 1))
				{
					await ShellNav.GoAsync(target);
				}
			});

			var accent = new BoxView { WidthRequest = 3 };
			var row = new Grid
			{
				HeightRequest = 32,
				ColumnDefinitions = { new ColumnDefinition(3), new ColumnDefinition(GridLength.Star) },
			};

			row.Add(accent, 0, 0);
			row.Add(button, 1, 0);
			NavHost.Children.Add(row);
			_rows.Add((route, row, accent, button));
		}

		// Applies the initial selection once the rows exist; the Current property callback cannot
		// do so before _rows is filled.
		ShowCurrent();
	}

	private void ShowCurrent()
	{
		foreach (var (route, row, accent, button) in _rows)
		{
			var selected = string.Equals(route, Current, StringComparison.Ordinal);
			button.FontAttributes = selected ? FontAttributes.Bold : FontAttributes.None;
			// Colours are re-read from the application resources on every call, with fixed
			// fallbacks when a key is absent.
			button.TextColor = selected ? ColorOf("TkAccent", Colors.MediumPurple) : ColorOf("TkNavOffText", Colors.LightGray);
			// The current page carries a "current page" hint for screen readers;
			// the other rows carry none.
			if (selected)
				button.SetBinding(SemanticProperties.HintProperty,
					new Binding("[A11y_CurrentPage]", source: LocalizationResourceManager.Current));
			else
			{
				// Removing the binding alone would leave its last value in place, so the hint is
				// cleared explicitly too.
				button.RemoveBinding(SemanticProperties.HintProperty);
				SemanticProperties.SetHint(button, null);
			}

			// the strip marks the current row, and the row also gets a fill.
			accent.Color = selected ? ColorOf("TkAccent", Colors.MediumPurple) : Colors.Transparent;
			// Unselected rows reset to transparent so a previous selection's fill never lingers
			// when Current changes.
			row.BackgroundColor = selected
				? ColorOf("TkNavOnFill", Colors.Transparent)
				: Colors.Transparent;
		}
	}
}
