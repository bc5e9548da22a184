/*
 * Holds one named colour scheme as a set of Xamarin.Forms colours, one property per kind of screen
 * element. InitColors writes a fixed light scheme into every colour property and leaves SchemeName
 * as it is. Calling it after a scheme has been applied overwrites those colours, and until it runs
 * each colour holds the struct's default value.
 */
using Xamarin.Forms;

namespace Theatre
{
    /// <summary>
    /// One colour scheme of the app. InitColors gives the default scheme; saved schemes change some
    /// of its colours.
    /// </summary>
    public class AppColors
    {
        /// <summary>
        /// Not set by InitColors; an instance has no name until a caller gives one.
        /// </summary>
        public string SchemeName { get; set; }

        public Color TextBackground { get; set; }
        public Color Text { get; set; }
        public Color NavTint { get; set; }
        public Color NavBarText { get; set; }
        public Color MenuText { get; set; }
        public Color MenuBackground { get; set; }
        public Color GroupBackground { get; set; }
        public Color ButtonText { get; set; }
        public Color SegmentSelectBackground { get; set; }
        public Color SegmentSelectText { get; set; }
        public Color SliderBackground { get; set; }
        public Color SliderThumb { get; set; }
        public Color SliderLeftBar { get; set; }
        public Color SliderRightBar { get; set; }
        public Color DlgBackground { get; set; }
        public Color DlgText { get; set; }
        public Color DlgSeparator { get; set; }
        public Color ListGroupHeaderBackground { get; set; }
        public Color ListGroupHeaderText { get; set; }
        public Color GroupHeaderBackground { get; set; }
        public Color GroupHeaderText { get; set; }
        public Color VisibleListSeparator { get; set; }
        public Color SearchBackground { get; set; }

        public void InitColors()
        {
            TextBackground = Color.White;
            Text = Color.Black;
            NavTint = Color.FromRgb(40, 60, 110);
            NavBarText = Color.White;
            MenuText = Color.White;
            MenuBackground = Color.FromRgb(50, 50, 60);
            // (235, 235, 240) is shared by GroupBackground, SliderBackground and SearchBackground.
            GroupBackground = Color.FromRgb(235, 235, 240);
            // The accent (0, 90, 200) is repeated in ButtonText, SegmentSelectBackground,
            // SliderThumb and SliderLeftBar, so changing the accent means changing all four.
            ButtonText = Color.FromRgb(0, 90, 200);
            SegmentSelectBackground = Color.FromRgb(0, 90, 200);
            SegmentSelectText = Color.White;
            SliderBackground = Color.FromRgb(235, 235, 240);
            SliderThumb = Color.FromRgb(0, 90, 200);
            SliderLeftBar = Color.FromRgb(0, 90, 200);
            // (190, 190, 200) is shared by SliderRightBar, DlgSeparator and VisibleListSeparator.
            SliderRightBar = Color.FromRgb(190, 190, 200);
            DlgBackground = Color.White;
            DlgText = Color.Black;
            DlgSeparator = Color.FromRgb(190, 190, 200);
            // Both header backgrounds use (220, 220, 230) with black text.
            ListGroupHeaderBackground = Color.FromRgb(220, 220, 230);
            ListGroupHeaderText = Color.Black;
            GroupHeaderBackground = Color.FromRgb(220, 220, 230);
            GroupHeaderText = Color.Black;
            VisibleListSeparator = Color.FromRgb(190, 190, 200);
            SearchBackground = Color.FromRgb(235, 235, 240);
        }
    }
}
