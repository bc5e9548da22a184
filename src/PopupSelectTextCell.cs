/*
 * A popup list row that shows a check mark column followed by a title that is cut off at its end
 * when too long. The visibility of the check mark and the title text are bound to the item's
 * Selected and Title properties. OnBindingContextChanged also copies both directly whenever a new
 * item arrives.
 */
using System;
using System.Runtime.Serialization.Json;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Theatre
{
	internal class PopupSelectTextCell : ViewCell
	{
		Label name;
		Label CheckChar; 
		Image CheckmarkImage;
		StackLayout layout;
		StackLayout checkHolder;

		public PopupSelectTextCell ()
		{
			name = new Label { YAlign = TextAlignment.End, 
				HorizontalOptions = LayoutOptions.StartAndExpand,
				TextColor = App.ClrDlgText, 
				LineBreakMode = LineBreakMode.TailTruncation, 
				Font = Font.OfSize("Helvetica",14)};
			name.SetBinding (Label.TextProperty, "Title");

			CheckmarkImage = new Image { WidthRequest = 12,HeightRequest = 12,
				Source = ImageSource.FromResource ("check.png")} ;
			CheckChar = new Label { Text = "√", TextColor = App.ClrDlgText,
				FontAttributes = FontAttributes.Bold,
				YAlign = TextAlignment.End, HorizontalOptions = LayoutOptions.StartAndExpand };
			CheckmarkImage.HorizontalOptions = LayoutOptions.EndAndExpand;
			CheckmarkImage.SetBinding (Image.IsVisibleProperty, "Selected", BindingMode.TwoWay);
			// Binding visibility to Selected makes the check appear or vanish when the item raises
			// its Selected change, without rebinding the cell.
			CheckChar.SetBinding (Label.IsVisibleProperty, "Selected", BindingMode.TwoWay);

			// The holder requests a 12-unit width, so titles start near the same position whether
			// or not the check is shown.
			checkHolder = new StackLayout {
				BackgroundColor = App.ClrDlgBackground,
				Orientation = StackOrientation.Horizontal,
				Padding = new Thickness (0, 0, 0, 0),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				WidthRequest = 12,
				Children =
				{
					CheckChar,
				}
			};

			layout = new StackLayout
			{
				BackgroundColor = App.ClrDlgBackground,
				Orientation = StackOrientation.Horizontal,
				Padding = new Thickness (10, 10, 10, 10),
				HorizontalOptions = LayoutOptions.StartAndExpand,
				Children =
				{
					checkHolder,
					name,
				}
			};
			View = layout;
		}

		protected override void OnBindingContextChanged ()
		{
			// The base implementation runs before the values are copied by hand below.
			base.OnBindingContextChanged ();
			SelectableItem selectable = (SelectableItem)this.BindingContext;
			System.Console.WriteLine ("Trace-OnBindingContextChanged A");
			// A null context, as when a cell is cleared, keeps the previous title and check state.
			if (selectable == null) {
				return;
			}
			System.Console.WriteLine ("   OnBindingContextChanged B: [{0}]",selectable);
			name.Text = selectable.Title;
			// Copying Selected here sets the check state right away for the new item.
			CheckmarkImage.IsVisible = selectable.Selected;
			CheckChar.IsVisible = selectable.Selected;
		}

	}
}
