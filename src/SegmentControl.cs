using System;
using System.Collections.Generic;

using Xamarin.Forms;

namespace Theatre
{
    /// <summary>
    /// A row of buttons of equal width, of which one is selected. A tap on another segment selects
    /// it and raises SelectedSegmentChanged; setting SelectedSegment in code only changes the look.
    /// </summary>
    public class SegmentControl : ContentView
    {
        readonly Grid SegmentGrid;
        readonly List<Button> Segments = new List<Button>();
        int selectedSegment = 0;
        Color tintColor = Color.FromRgb(0, 122, 255);
        Color bgColor = Color.White;

        public event EventHandler<int> SelectedSegmentChanged;

        public SegmentControl()
        {
            SegmentGrid = new Grid
            {
                ColumnSpacing = 0,
                RowSpacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            Content = SegmentGrid;
        }

        /// <summary>
        /// Background of the selected segment, and text and border colour of the others.
        /// </summary>
        public Color TintColor
        {
            get { return tintColor; }
            set
            {
                tintColor = value;
                UpdateLook();
            }
        }

        /// <summary>
        /// Text colour of the selected segment.
        /// </summary>
        public Color BgColor
        {
            get { return bgColor; }
            set
            {
                bgColor = value;
                UpdateLook();
            }
        }

        /// <summary>
        /// 0-based index of the selected segment. A value with no segment selects none.
        /// </summary>
        public int SelectedSegment
        {
            get { return selectedSegment; }
            set
            {
                selectedSegment = value;
                UpdateLook();
            }
        }

        /// <summary>
        /// Adds a segment at the right end. Style "S" gives the small look used by narrow
        /// controls; any other style gives the normal one. The caption may hold "\n".
        /// </summary>
        public void AddSegment(string caption, string style)
        {
            bool small = (style == "S");
            int index = Segments.Count;

            Button btn = new Button
            {
                Text = caption,
                TextTransform = TextTransform.None,
                FontSize = Device.GetNamedSize(small ? NamedSize.Micro : NamedSize.Small, typeof(Button)),
                Padding = small ? new Thickness(2, 0) : new Thickness(4, 2),
                CornerRadius = 0,
                BorderWidth = 1,
                Margin = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            btn.Clicked += (sender, e) => OnSegmentTapped(index);

            SegmentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            SegmentGrid.Children.Add(btn, index, 0);
            Segments.Add(btn);
            UpdateLook();
        }

        void OnSegmentTapped(int index)
        {
            if (index == selectedSegment)
            {
                return;
            }
            SelectedSegment = index;
            SelectedSegmentChanged?.Invoke(this, index);
        }

        void UpdateLook()
        {
            for (int i = 0; i < Segments.Count; i++)
            {
                Button btn = Segments[i];
                bool selected = (i == selectedSegment);
                btn.BackgroundColor = selected ? tintColor : Color.Transparent;
                btn.TextColor = selected ? bgColor : tintColor;
                btn.BorderColor = tintColor;
                btn.FontAttributes = selected ? FontAttributes.Bold : FontAttributes.None;
            }
        }
    }
}
