/*
 * A menu row that shows an optional icon beside a title, both filled from the SelectableItem bound
 * to the cell.
 */
using System.Runtime.Serialization.Json;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Theatre
{
	internal class MenuSelectTextCell : ViewCell
	{
		Label name;
		StackLayout layout;
		Image icon;

		public MenuSelectTextCell ()
		{
			name = new Label { YAlign = TextAlignment.End, TextColor = App.MenuText , 
				Font = Font.OfSize("Helvetica",14)};
			icon = new Image { WidthRequest = 4,
				Source = "" } ;

			name.SetBinding (Label.TextProperty, "Title");
			layout = new StackLayout
			{
				BackgroundColor = App.MenuBackGround,
				Orientation = StackOrientation.Horizontal,
				Padding = new Thickness (3, 0, 0, 0),
				HorizontalOptions = LayoutOptions.StartAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				Children =
				{
					icon,
					name,
				}
			};
			View = layout;
		}

		protected override void OnBindingContextChanged ()
		{
			// The cast assumes the binding context is a SelectableItem. A null context leaves the
			// row as it was.
			var selectable = (SelectableItem)this.BindingContext;
			if (selectable != null){
				// The icon stays 4 units wide until the item supplies RowImg. It then widens to 20
				// and shows that image.
				if (selectable.RowImg != null){
					icon.WidthRequest = 20;
					icon.Source = selectable.RowImg;
				}
				name.Text = selectable.Title;

			}


		}

	}
}
