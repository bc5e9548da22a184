/*
 * Shows a month as 42 day buttons, each with a note label under it, and lets the user step months
 * and pick a day. The constructor builds every control once, then calls SetEvents, which filters
 * the events and calls ShowMonth. ShowMonth is the only method that fills the cells: it writes
 * each cell's date into CellDates and sets its look from Events, MonthShown and SelectedDate.
 * Arrow and day taps all redraw through ShowMonth, and a day tap then runs the action given to
 * SetSelectedAction, if any.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Xamarin.Forms;

namespace Theatre
{
    /// <summary>
    /// A month grid of 6 weeks with previous/next buttons. Each day is a Button whose Text is the
    /// day number and whose ClassId is the date as "yyyy-MM-dd"; days with events get a coloured
    /// background and a note line below. A tap calls the selected action with that date.
    /// sizeLabel "Day" (phones) gives the compact look with a dot as the note; any other value
    /// gives the full look with the event texts as the note.
    /// </summary>
    public class FullCalendar : ContentView
    {
        /// <summary>
        /// A day with events takes this colour whether or not it lies in the shown month.
        /// </summary>
        static readonly Color EventDayColor = Color.FromRgb(255, 224, 150);
        static readonly Color DayColor = Color.White;
        static readonly Color OtherMonthColor = Color.FromRgb(235, 235, 235);

        readonly bool Compact;
        readonly Label MonthLabel;
        readonly Button[] DayButtons = new Button[42];
        readonly Label[] DayNotes = new Label[42];
        /// <summary>
        /// Date of each cell, written by ShowMonth and read by OnDayTapped, so a tap always yields
        /// the date last drawn in that cell.
        /// </summary>
        readonly DateTime[] CellDates = new DateTime[42];
        List<CalendarEvent> Events = new List<CalendarEvent>();
        Action<DateTime> SelectedAction;
        /// <summary>
        /// Always the first of a month; ShowMonth normalises whatever date it is given.
        /// </summary>
        DateTime MonthShown = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        DateTime SelectedDate = DateTime.Today;

        public FullCalendar(string sizeLabel, List<CalendarEvent> events)
        {
            Compact = (sizeLabel == "Day");
            Grid grid = new Grid { RowSpacing = 1, ColumnSpacing = 1, BackgroundColor = Color.LightGray };
            for (int c = 0; c < 7; c++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            }
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int w = 0; w < 6; w++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                // Each week takes a stretching row for the buttons and a fixed row for the notes:
                // 10 units compact, 36 full.
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(Compact ? 10 : 36) });
            }

            Button prev = new Button { Text = "<", AutomationId = "FullCalendarPrev" };
            prev.Clicked += (sender, e) => ShowMonth(MonthShown.AddMonths(-1));
            Button next = new Button { Text = ">", AutomationId = "FullCalendarNext" };
            next.Clicked += (sender, e) => ShowMonth(MonthShown.AddMonths(1));
            MonthLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = Compact ? 16 : 20,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                BackgroundColor = DayColor
            };
            grid.Children.Add(prev, 0, 0);
            grid.Children.Add(MonthLabel, 1, 6, 0, 1);
            grid.Children.Add(next, 6, 0);

            DateTimeFormatInfo dtf = CultureInfo.CurrentCulture.DateTimeFormat;
            string[] dayNames = Compact ? dtf.ShortestDayNames : dtf.AbbreviatedDayNames;
            for (int c = 0; c < 7; c++)
            {
                // Day-name arrays start at Sunday, so the culture's first weekday shifts the
                // header. With Monday (1) first, column 0 reads index 1 and column 6 reads (1 + 6)
                // % 7 = 0, Sunday.
                int dow = ((int)dtf.FirstDayOfWeek + c) % 7;
                grid.Children.Add(new Label
                {
                    Text = dayNames[dow],
                    FontSize = 12,
                    HorizontalTextAlignment = TextAlignment.Center,
                    BackgroundColor = DayColor
                }, c, 1);
            }

            for (int i = 0; i < 42; i++)
            {
                // A copy per iteration: a for loop's variable is shared by every lambda, so
                // without it each cell would report 42.
                int cell = i;
                DayButtons[i] = new Button { Padding = 0, CornerRadius = 0, FontSize = Compact ? 14 : 16 };
                DayButtons[i].Clicked += (sender, e) => OnDayTapped(cell);
                DayNotes[i] = new Label
                {
                    FontSize = Compact ? 8 : 10,
                    MaxLines = Compact ? 1 : 3,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = Color.Black
                };
                // The note label answers taps the same way, so a tap anywhere in the cell selects
                // the day.
                TapGestureRecognizer tap = new TapGestureRecognizer();
                tap.Tapped += (sender, e) => OnDayTapped(cell);
                DayNotes[i].GestureRecognizers.Add(tap);
                // Cell i goes to column i % 7 and row 2 + (i / 7) * 2, with its note one row
                // lower; cell 15 lands in column 1, row 6, note row 7.
                grid.Children.Add(DayButtons[i], i % 7, 2 + (i / 7) * 2);
                grid.Children.Add(DayNotes[i], i % 7, 3 + (i / 7) * 2);
            }

            Content = grid;
            SetEvents(events);
        }

        public void SetSelectedAction(Action<DateTime> action)
        {
            SelectedAction = action;
        }

        /// <summary>
        /// Replaces the events and refreshes the marks. Deleted events are left out.
        /// </summary>
        public void SetEvents(List<CalendarEvent> events)
        {
            Events = (events ?? new List<CalendarEvent>())
                .Where(evt => evt != null && evt.Deleted != "Y" && !string.IsNullOrEmpty(evt.EvtDate))
                .ToList();
            // Redraws the month already shown rather than moving to the selected day.
            ShowMonth(MonthShown);
        }

        void OnDayTapped(int cell)
        {
            SelectedDate = CellDates[cell];
            // Tapping a greyed day of a neighbouring month switches the grid to that month before
            // the action runs.
            ShowMonth(SelectedDate);
            SelectedAction?.Invoke(SelectedDate);
        }

        void ShowMonth(DateTime date)
        {
            MonthShown = new DateTime(date.Year, date.Month, 1);
            MonthLabel.Text = MonthShown.ToString("MMMM yyyy");
            // Days to step back from the 1st to the first column; adding 7 keeps the difference
            // non-negative. With Monday (1) first and a month starting on Sunday (0), offset is (0
            // - 1 + 7) % 7 = 6. At most 6 plus 31 days is 37, so 42 cells always hold the whole
            // month.
            int offset = ((int)MonthShown.DayOfWeek - (int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek + 7) % 7;
            DateTime first = MonthShown.AddDays(-offset);

            for (int i = 0; i < 42; i++)
            {
                DateTime day = first.AddDays(i);
                CellDates[i] = day;
                // Same text match as the page uses for its event list.
                string key = day.ToString("MM/dd/yyyy");
                // An event belongs to a day when its EvtDate text begins with that day's
                // month/day/year text, so a time written after the date still matches.
                List<CalendarEvent> dayEvents = Events.Where(evt => evt.EvtDate.StartsWith(key)).ToList();
                bool inMonth = (day.Month == MonthShown.Month);

                Button btn = DayButtons[i];
                btn.Text = day.Day.ToString();
                btn.ClassId = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                btn.BackgroundColor = dayEvents.Count > 0 ? EventDayColor : (inMonth ? DayColor : OtherMonthColor);
                // Today's red overrides the grey of days outside the month.
                btn.TextColor = (day == DateTime.Today) ? Color.Red : (inMonth ? Color.Black : Color.Gray);
                btn.FontAttributes = dayEvents.Count > 0 ? FontAttributes.Bold : FontAttributes.None;
                btn.BorderColor = Color.Black;
                // Cells hold midnight dates, so comparing with SelectedDate.Date outlines only the
                // selected day.
                btn.BorderWidth = (day == SelectedDate.Date) ? 2 : 0;

                DayNotes[i].BackgroundColor = btn.BackgroundColor;
                if (dayEvents.Count == 0)
                {
                    DayNotes[i].Text = "";
                }
                else
                {
                    // Full notes list one event text per line, cut to three lines by MaxLines.
                    DayNotes[i].Text = Compact ? "\u25CF" : string.Join("\n", dayEvents.Select(evt => evt.EvtText));
                }
            }
        }
    }
}
