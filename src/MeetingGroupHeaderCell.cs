/*
 * Renders the header row for each group of meeting items in a grouped list, showing the group's
 * type as a title next to an Add Note button. The group key captured on binding is what the button
 * sends to the meeting page through MessagingCenter, so subscribers to "NewNote" learn which group
 * to add to. The button is disabled when the current menu option's capability is "R". It is hidden
 * for uncategorized groups or when the page's display mode is "A".
 */
using System;
using Xamarin.Forms;


namespace Theatre
{
    class MeetingGroupHeaderCell : ViewCell
    {
        StackLayout RowPanel;
        Label Title;
        Button AddButton;
        /// <summary>
        /// Stays -1 until a group is bound.
        /// </summary>
        int CellGroupNum = -1;
        string CellGroupName = "";
        bool IsReadOnly;

        public MeetingGroupHeaderCell()
        {
            IsReadOnly = AppData.Instance.PageCapabilities[MenuPage.CurrentMenuOption] == "R";
            this.Height = 45;
            Title = new Label {TextColor = App.MenuText, FontSize = 20, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.CenterAndExpand };

            AddButton = new Button { Text = "   Add Note", VerticalOptions = LayoutOptions.CenterAndExpand, TextColor = App.ClrButtonText,
                                     Command = new Command(() => { AddNoteToCurrentGroup(); }) };
            if (IsReadOnly)
            {
                AddButton.IsEnabled = false;
            }

            Utils.FormatButton(AddButton, App.GroupHeadingBackground, "TC");

                RowPanel = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    HeightRequest = 45,
                    BackgroundColor = App.GroupHeadingBackground,
                    Padding = 0,
                    VerticalOptions = LayoutOptions.Start,
                    Children = {AddButton, Title},
                 Orientation=StackOrientation.Horizontal
                };

			View = RowPanel;
        }

        private void AddNoteToCurrentGroup()
        {
            System.Console.WriteLine("Add Note: " + CellGroupNum);

			// The sender is the current MeetingPage instance, so only subscribers registered for
			// MeetingPage senders with an int argument receive the key.
			MessagingCenter.Send<MeetingPage, int>(MeetingPage.CurrentInstance, "NewNote", CellGroupNum);
		}

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            var g = (Grouping<int, MeetingItem>)BindingContext;
            if (g != null)
            {
                CellGroupNum = g.Key;
                CellGroupName = g.OneItem.Type;

                // Keys above 1000 mark the uncategorized group. For example, key 1001 gets the
                // generic title, a left-aligned label and no Add Note button.
                if (g.Key > 1000)
                {
                    Title.Text = "The following items are uncategorized";
                    AddButton.IsVisible = false;
                    Title.HorizontalOptions = LayoutOptions.Start;

                }
                else
                {
                    Title.Text = g.OneItem.Type;
                }

                if (MeetingPage.DisplayMode == "A")
                {
                    AddButton.IsVisible = false;
                }
            }
        }
    }

}
