/*
 * Arranges child controls in a padded flex layout that stacks them top to bottom and wraps into
 * further columns, giving each added view a spacing margin.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;

namespace VALNOTRA.Desktop.Controls
{
    public class ActionBar : FlexLayout
    {
        public ActionBar() : base()
        {
            Wrap = FlexWrap.Wrap;
            Direction = FlexDirection.Column;
            AlignItems = FlexAlignItems.Start;
            Padding = new Thickness(24, 12, 24, 4);
        }

        protected override void OnChildAdded(Element child)
        {
            base.OnChildAdded(child);
            if (child is View view)
            {
                // A margin set before adding is kept. Only an all-zero margin, including one set
                // to zero on purpose, gets the 8-unit right and bottom gap.
                if (view.Margin == default)
                {
                    view.Margin = new Thickness(0, 0, 8, 8);
                }
            }
        }
    }
}
