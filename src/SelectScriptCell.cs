/*
 * Displays one available script as a list row showing its name and, when useful, its ID. The row
 * is laid out horizontally unless the selecting page is narrower than AppData's two-line
 * threshold, in which case the name and ID are stacked. AvailScriptInfo is the row data that
 * SelectScriptPage produces.
 */
using System;
using Xamarin.Forms;

namespace Theatre
{
    class SelectScriptCell : ViewCell
    {
        Label nameLabel;
        Label idLabel;
        StackLayout layout;

        public SelectScriptCell()
        {
            nameLabel = new Label
                {
                    VerticalOptions = LayoutOptions.Center,
                    TextColor = Color.Black,
                    HorizontalOptions = LayoutOptions.Fill,
                    LineBreakMode = LineBreakMode.TailTruncation,
                };

            idLabel = new Label
                {
                    VerticalOptions = LayoutOptions.Center,
                    TextColor = Color.Black,
                    HorizontalOptions = LayoutOptions.EndAndExpand ,
                    LineBreakMode = LineBreakMode.TailTruncation,
                };
            idLabel.FontSize = 12;

            nameLabel.SetBinding(Label.TextProperty, "Name");

            layout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Padding = new Thickness(10, 10, 10, 10),
                    Children = {nameLabel, idLabel }
                };
            // Reads the width from SelectScriptPage.CurrentSelect during construction, so that
            // page must exist first, and a later width change only takes effect when the rows are
            // rebuilt.
            if (SelectScriptPage.CurrentSelect.ScreenWidth < AppData.Instance.ScreenWidthForTwoLineSelect)
            {
                idLabel.HorizontalOptions = LayoutOptions.Fill;
                layout.Orientation = StackOrientation.Vertical; ;
            }

            View = layout;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (BindingContext != null)
            {
                var info = (AvailScriptInfo)BindingContext;
                nameLabel.Text = info.Name;
                // The ID is hidden when it repeats the name or is the sample script's ID; for
                // example, Name "Hamlet" with ID " Hamlet" shows no ID once both are trimmed.
                if (info.Name.Trim() == info.ID.Trim() || info.ID.Trim() == AppData.Instance.SampleScriptId)
                {
                    idLabel.Text = "";
                }
                else
                {
                    idLabel.Text = "   ID: " + info.ID;
                }

            }
        }
    }

    public class AvailScriptInfo
    {
        public string ID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Set only by SelectScriptPage.LoadScriptFolders, which keeps only the folders that
        /// contain Script.sdb.
        /// </summary>
        public bool ContainsScript { get; set; }
    }
}
