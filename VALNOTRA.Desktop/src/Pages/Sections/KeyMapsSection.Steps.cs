using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages.Sections;

public partial class KeyMapsSection
{
    private sealed class StepRowTemplate
    {
        /// <summary>Owning section, set when the item template is created.</summary>
        public KeyMapsSection? root;

        /// <summary>One keystroke of the selected key: number, key, target; up, down and remove.</summary>
        internal object LoadDataTemplate()
        {
            Style? S(string key) => Application.Current?.Resources.TryGetValue(key, out var v) == true ? v as Style : null;
            Button Act(string label, string enabled, string command)
            {
                var b = new Button { Style = S("BtnIcon") };
                b.SetBinding(Button.TextProperty, label);
                if (enabled.Length > 0) b.SetBinding(IsEnabledProperty, enabled);
                b.SetBinding(Button.CommandProperty, new Binding(command, source: root));
                b.SetBinding(Button.CommandParameterProperty, ".");
                return b;
            }

            var number = new Label { Style = S("RowDetail"), VerticalOptions = LayoutOptions.Center };
            number.SetBinding(Label.TextProperty, nameof(KeyStepRow.Number));
            var key = new Label { Style = S("RowName"), VerticalOptions = LayoutOptions.Center };
            key.SetBinding(Label.TextProperty, nameof(KeyStepRow.Key));
            var to = new Label { Style = S("RowDetail"), VerticalOptions = LayoutOptions.Center };
            to.SetBinding(Label.TextProperty, nameof(KeyStepRow.To));
            return new HorizontalStackLayout
            {
                Spacing = 8,
                Children = { number, key, to,
                    Act(nameof(KeyStepRow.UpLabel), nameof(KeyStepRow.CanUp), "BindingContext." + nameof(KeyMapsViewModel.StepUpCmd)),
                    Act(nameof(KeyStepRow.DownLabel), nameof(KeyStepRow.CanDown), "BindingContext." + nameof(KeyMapsViewModel.StepDownCmd)),
                    Act(nameof(KeyStepRow.RemoveLabel), "", "BindingContext." + nameof(KeyMapsViewModel.StepRemoveCmd)) },
            };
        }
    }
}
