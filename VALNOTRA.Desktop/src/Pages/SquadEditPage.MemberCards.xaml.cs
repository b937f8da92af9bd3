/*
 * Builds in code the card shown for each EditMember on the squad edit page, with two-way number
 * and character entries, a detail label, a primary/secondary radio pair and a remove button wired
 * to the view model.
 */
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class SquadEditPage
{
    /// <summary>
    /// 멤버 카드 템플릿 (EditMember 바인딩)
    /// </summary>
    private DataTemplate CreateMemberCardTemplate() {
        // The factory runs once per item, so each card gets its own controls.
        return new DataTemplate(() => {
            var numberEntry = new Entry { Keyboard = Keyboard.Numeric, Placeholder = "번호" };
            numberEntry.SetBinding(Entry.TextProperty, nameof(EditMember.Number), BindingMode.TwoWay);

            var characterEntry = new Entry { Placeholder = "캐릭터" };
            characterEntry.SetBinding(Entry.TextProperty, nameof(EditMember.CharacterName), BindingMode.TwoWay);

            var detailLabel = new Label();
            detailLabel.SetBinding(Label.TextProperty, nameof(EditMember.Detail));

            // A fresh group name per card keeps each radio pair exclusive within its own card
            // only.
            var groupName = Guid.NewGuid().ToString("N");

            var primaryOption = new RadioButton { Content = "주 멤버", GroupName = groupName };
            primaryOption.SetBinding(RadioButton.IsCheckedProperty, nameof(EditMember.IsPrimary), BindingMode.TwoWay);
            primaryOption.SetBinding(RadioButton.ValueProperty, ".");

            var secondaryOption = new RadioButton { Content = "보조 멤버", GroupName = groupName };
            // One-way: choosing this option unchecks the primary option through the group, and
            // that pushes false into IsPrimary.
            secondaryOption.SetBinding(RadioButton.IsCheckedProperty, nameof(EditMember.IsNotPrimary), BindingMode.OneWay);
            secondaryOption.SetBinding(RadioButton.ValueProperty, ".");

            // The command is read when the card is built, so a null ViewModel then leaves the
            // button without one.
            var removeButton = new Button { Text = "삭제", Command = ViewModel?.RemoveMemberCommand };
            // The card's own member is passed so the command knows which one to remove.
            removeButton.SetBinding(Button.CommandParameterProperty, ".");

            var cardStack = new VerticalStackLayout {
                Spacing = 8,
                Children = {
                    numberEntry,
                    characterEntry,
                    detailLabel,
                    primaryOption,
                    secondaryOption,
                    removeButton
                }
            };

            var card = new Border { Content = cardStack };
            card.StyleClass = new List<string> { "card" };
            card.SetBinding(BindableObject.BindingContextProperty, ".");
            return card;
        });
    }
}
