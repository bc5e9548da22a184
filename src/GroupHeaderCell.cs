/*
 * A 45-unit-high, bold heading row for a grouped list that shows the group's Key on a horizontal
 * panel.
 */
using Xamarin.Forms;

namespace Theatre
{
    class GroupHeaderCell : ViewCell
    {
        StackLayout RowPanel;
        public GroupHeaderCell()
        {
            Height = 45;
            Label line1 = new Label { TextColor = App.ClrListGroupText, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
            // Binds to a property named Key on the cell's binding context.
            line1.SetBinding(Label.TextProperty, "Key");

            RowPanel = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, HeightRequest = 45, BackgroundColor = App.GroupHeadingBackground, Padding = 5, VerticalOptions = LayoutOptions.Start, Orientation = StackOrientation.Horizontal};
            RowPanel.Children.Add(line1);
            View = RowPanel;
        }
    }
}
