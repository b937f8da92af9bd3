/*
 * Builds in code the button used as a slot chip's item template. Each chip shows its item's
 * Number, has a translated accessibility hint, sends its item's Slot to the enclosing
 * LayoutsViewModel's SelectSlotCmd, and takes accent colours while the item's IsSelected is true.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Xaml;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class LayoutsPage : ContentPage
{
	private sealed partial class hq
	{
		internal object LoadDataTemplate()
		{
			Button button = new Button();

			TranslateExtension hint = new TranslateExtension { Key = "Lay2_Slots" };
			button.SetBinding(SemanticProperties.HintProperty, ((IMarkupExtension<BindingBase>)hint).ProvideValue(null));
			button.SetBinding(Button.TextProperty, new Binding("Number"));
			button.SetDynamicResource(VisualElement.StyleProperty, "BtnSecondary");
			button.WidthRequest = 44;
			button.HeightRequest = 44;
			button.Padding = new Thickness(0);
			button.Margin = new Thickness(0, 0, 6, 6);

			// The command lives on the page's view model rather than on the item, so this binding
			// searches ancestors for the first binding context of type LayoutsViewModel, while the
			// parameter still binds to the item.
			RelativeBindingSource viewModelSource = new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(LayoutsViewModel));
			button.SetBinding(Button.CommandProperty, new Binding("SelectSlotCmd", source: viewModelSource));
			button.SetBinding(Button.CommandParameterProperty, new Binding("Slot"));

			// These setters apply only while IsSelected matches; once it stops matching, the
			// BtnSecondary style's colours return.
			DataTrigger selectedTrigger = new DataTrigger(typeof(Button))
			{
				Binding = new Binding("IsSelected"),
				Value = "True"
			};
			selectedTrigger.Setters.Add(new Setter
			{
				Property = VisualElement.BackgroundColorProperty,
				Value = new DynamicResource("TkAccent")
			});
			selectedTrigger.Setters.Add(new Setter
			{
				Property = Button.TextColorProperty,
				Value = new DynamicResource("TkGround")
			});
			button.Triggers.Add(selectedTrigger);

			return button;
		}
	}
}
