/*
 * A list cell shows a to-do item's note and responsible name, plus the due date on large tablets.
 * Columns are positioned as fractions of the row width. Labels are refilled whenever the binding
 * context changes, so a reused cell shows the current item.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Runtime.CompilerServices;

namespace Theatre
{
    class ToDoCell : ViewCell
    {
        RelativeLayout RowPanel;

        Label NoteLabel, AssignedLabel, DueDateLabel;
        AppData Ad = AppData.Instance;

        public ToDoCell()
        {
            NoteLabel = new Label { TextColor = Color.Black, LineBreakMode = LineBreakMode.TailTruncation };
            AssignedLabel = new Label { TextColor = Color.Black, LineBreakMode = LineBreakMode.TailTruncation };
            DueDateLabel = new Label { TextColor = Color.Black };

            RowPanel = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };

            RowPanel.Children.Add(NoteLabel, Constraint.Constant(3), Constraint.Constant(1), 
                Constraint.RelativeToParent((parent) => { return parent.Width * .6; }), null);
            // With a 500-wide row, the note spans 0–300. The assigned column starts at 303 and is
            // 95 wide on a large tablet (19%) or 195 wide otherwise (39%).
            RowPanel.Children.Add(AssignedLabel, Constraint.RelativeToParent((parent) => { return parent.Width * .6 + 3; }), 
                              Constraint.Constant(1), Constraint.RelativeToParent((parent) => { return parent.Width * (Ad.DeviceLevel == DeviceType.LargeTablet ? .19 : .39); }), null);

            // Only large tablets add the due-date column at 80% + 3, for example x = 403 for a
            // 500-wide row. Elsewhere DueDateLabel gets text but is never placed in the layout.
            if (Ad.DeviceLevel == DeviceType.LargeTablet)
            {
                RowPanel.Children.Add(DueDateLabel, Constraint.RelativeToParent((parent) => { return parent.Width * .8 + 3; }), 
                  Constraint.Constant(1), Constraint.RelativeToParent((parent) => { return parent.Width * .19; }), null);
            }

            View = RowPanel;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // A null context leaves the labels unchanged.
            var item = (ToDoItem)BindingContext;

            if (item != null)
            {
                NoteLabel.Text = item.Note;
                AssignedLabel.Text = item.ResponsibleName;
                DueDateLabel.Text = "";
                // A non-empty RequiredDTime is parsed with DateTime.Parse, which depends on the
                // current culture, and is shown as MM/dd/yyyy. An empty value leaves the label
                // blank.
                if (item.RequiredDTime != "")
                {
                    DateTime reqDTime = DateTime.Parse(item.RequiredDTime);
                    string reqDate = reqDTime.ToString("MM/dd/yyyy");
                    DueDateLabel.Text = reqDate;
                }

                // The colour is reset for every item, so a reused cell does not keep this colour
                // from a previous item.
                NoteLabel.TextColor = Color.Black;
                // Only under filter type 2 are completed items ("Y") drawn in the RGB (0,188,188)
                // colour.
                if (ToDoPage.CurFilterType == 2 && item.Completed == "Y")
                {
                    NoteLabel.TextColor = Color.FromRgb(0, 188, 188);

                 }
            }
        }
    }
}
