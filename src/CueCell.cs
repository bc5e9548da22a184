/*
 * A list row that shows a TechCue's line id and details in two side-by-side text boxes and writes
 * user edits straight back to the bound cue. When the binding context changes, the boxes are
 * filled while LoadingData is raised, so the TextChanged handlers skip those updates. After that,
 * each user edit updates the cue and sends a "CueChange" message from the current CuesPage
 * instance. If CuesPage.IsReadOnly is set when the cell is built, both boxes are disabled.
 */
using Xamarin.Forms;

namespace Theatre
{
    class CueCell : ViewCell
    {
        RelativeLayout RowPanel;
        Label NoteLabel;
        Entry EditLineId;
        Entry EditDetails;
        /// <summary>
        /// Raised only while OnBindingContextChanged copies cue values into the boxes, so that
        /// copying does not count as an edit.
        /// </summary>
        bool LoadingData = false;
        /// <summary>
        /// Stays null until a non-null binding context arrives; both handlers do nothing while it
        /// is null.
        /// </summary>
        TechCue RowCue = null;

        public CueCell()
        {
            NoteLabel = new Label { TextColor = Color.Black, FontAttributes = FontAttributes.Bold};
            EditLineId = new Entry { WidthRequest = 70};
            EditDetails = new Entry { WidthRequest = 170 };
            EditLineId.TextChanged += CueIdHasChanged;
            EditDetails.TextChanged += CueDetailHasChanged;
            Utils.FormatEntry(EditLineId, "");
            Utils.FormatEntry(EditDetails, "");
            // The flag is read only once, here; a cell built earlier keeps its enabled state if
            // the flag changes later.
            if (CuesPage.IsReadOnly)
            {
                EditLineId.IsEnabled = false;
                EditDetails.IsEnabled = false;
            }
            // calc height of "edit boxes"
            int h = Device.RuntimePlatform == "iOS" ? 35 : 45;
            RowPanel = new RelativeLayout { VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = App.TextBackground};
            // The id box sits at x=3, y=2 with width 127, so it ends at 130 and leaves a 3-unit
            // gap before the details box.
            RowPanel.Children.Add(EditLineId, Constraint.Constant(3), Constraint.Constant(2), Constraint.Constant(127), Constraint.Constant(h));
            // The details box starts at x=133 and is parent width minus 135 wide; for example, a
            // 400-wide row gives 265, leaving 2 units on the right.
            RowPanel.Children.Add(EditDetails, Constraint.Constant(133), Constraint.Constant(2), Constraint.RelativeToParent((parent) => { return parent.Width - 135; }), Constraint.Constant(h));
            View = RowPanel;
        }

        void CueDetailHasChanged(object sender, TextChangedEventArgs e)
        {
            if (LoadingData)
                return;
            if (RowCue != null)
            {
                RowCue.Details = EditDetails.Text;
                MessagingCenter.Send<CuesPage>(CuesPage.CurrentInstance, "CueChange");
            } 
        }

        void CueIdHasChanged(object sender, TextChangedEventArgs e)
        {
            if (LoadingData)
                return;
            if (RowCue != null)
            {
                RowCue.CueLineId = EditLineId.Text;
                MessagingCenter.Send<CuesPage>(CuesPage.CurrentInstance, "CueChange");
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            LoadingData = true;
            // A null context leaves RowCue and the boxes holding the previous cue's values.
            TechCue cue = (TechCue)BindingContext;
            if (cue != null)
            {
                RowCue = cue;
                NoteLabel.Text = cue.Details;
                EditLineId.Text = cue.CueLineId;
                EditDetails.Text = cue.Details;
            }
            // Cleared only after all three assignments, so the TextChanged events they raise are
            // ignored.
            LoadingData = false;
        }
    }
}
