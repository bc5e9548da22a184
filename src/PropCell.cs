/*
 * List cell that shows one PropItem's Name in a padded horizontal row, refreshing the label
 * whenever the binding context changes.
 */
using Xamarin.Forms;


namespace Theatre
{
	class PropCell: ViewCell
	{
		private StackLayout RowPanel;
		private Label PropLabel;

		public PropCell ()
		{
			PropLabel = new Label() { TextColor = App.ClrText };

			this.RowPanel = new StackLayout {
				Padding=5,
				Orientation = StackOrientation.Horizontal,
				Children = { PropLabel }
			};
			View = this.RowPanel;
		}

		protected override void OnBindingContextChanged ()
		{
			base.OnBindingContextChanged ();

			// A context that is not a PropItem throws here; a null context keeps the previous
			// text.
			PropItem data = (PropItem)this.BindingContext;

			if (data != null) {
				PropLabel.Text = data.Name;
			}
		}

	}
}
