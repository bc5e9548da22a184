/*
 * Defines a list row cell that shows a contact's first name with the last name beside it in bold,
 * and fills both labels from the ContactInfo bound to the cell.
 */
using Xamarin.Forms;

namespace Theatre
{
    class ContactCell : ViewCell
    {
        StackLayout RowPanel;
        Label FirstNameLabel;
        Label LastNameLabel;

        public ContactCell()
        {
            FirstNameLabel = new Label() { TextColor = Color.Black };
            LastNameLabel = new Label() { TextColor = Color.Black, FontAttributes = FontAttributes.Bold };

            // View and RowPanel refer to the same horizontal stack. The labels are kept in fields
            // so OnBindingContextChanged can update them in place.
            View = RowPanel = new StackLayout
            {
                Padding = 5,
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    FirstNameLabel, LastNameLabel
                }
            };

        }

        protected override void OnBindingContextChanged()
        {

            base.OnBindingContextChanged();

            // The cast expects a ContactInfo; when the context becomes null, the labels keep the
            // previous contact's text.
            var contact = (ContactInfo)BindingContext;
            if (contact != null)
            {
                FirstNameLabel.Text = contact.FirstName;
                LastNameLabel.Text = contact.LastName;
            }
        }
    }
}
