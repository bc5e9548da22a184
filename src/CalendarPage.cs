/*
 * Shows a month calendar for the current production, a list of the events on the selected date,
 * and one popup editor that is reused to add a single event, add a recurring series, or edit or
 * delete an existing event. LoadEventsToCalendar filters and sorts Md.CalendarEvents into CurEvts,
 * which feeds both the FullCalendar and the per-date list built in DateCellTapped. The popup mode
 * is told apart by PopupId ("ADD_EVT", "ADD_RECUR", "EDIT_EVT"). Saving copies the popup fields
 * into CalendarEvent objects, reloads the calendar, reselects SelectedDate and hands the changed
 * events to Md.UpdateCalendarInfo. When the page is read-only every editing control is disabled,
 * and the list-tap editor and add buttons exist only when Ad.IsStagePro is set.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Globalization;

namespace Theatre
{
    public class CalendarPage : RightMenuWithPopupsPage
    {
        /// <summary>
        /// Shared application state; supplies master data, page capabilities, device level and the
        /// current production id (scriptID).
        /// </summary>
        AppData Ad = AppData.Instance;
        MasterData Md;
        ProductionData Pd;

        /// <summary>
        /// CurEvts is a snapshot list rebuilt by LoadEventsToCalendar; changes to Md.CalendarEvents
        /// show only after RefreshCalendar.
        /// </summary>
        FullCalendar Cal;
        List<CalendarEvent> CurEvts;
        /// <summary>
        /// Reused buffer of events passed to Md.UpdateCalendarInfo after a save; it is cleared
        /// before each use.
        /// </summary>
        List<CalendarEvent> UpdatedCalEvts;

        /// <summary>
        /// CurrEvent is the row tapped in the list; CurrEditedEvent is the event that save and
        /// delete act on, and it is reset to null after a save.
        /// </summary>
        CalendarEvent CurrEvent;
        CalendarEvent CurrEditedEvent;
        /// <summary>
        /// Remembered so that SimulateSelectedDateClick can rebuild the list for the same date
        /// after any change.
        /// </summary>
        DateTime SelectedDate;

        /// <summary>
        /// Vertical nudges and widths for pickers, overwritten per platform in BuildPopupEditor
        /// before any control is placed.
        /// </summary>
        int EntryYOffset;
        int DateYOffset;
        int DateFieldWidth = 80;
        int TimeFieldWidth = 80;

        RelativeLayout PopupEdit;

        RelativeLayout DaysControl;
        AbsoluteLayout FullLayout;
        Frame DaysFrame;

		Label LblDate;
        ListView EventList;
        Button BtnAdd;
        Button BtnRecurring;

        Editor EditDescrition;
        DatePicker EditDateBegin;
        TimePicker EditTimeBegin;
        TimePicker EditTimeEnd;
        CheckBox EditSignInItem;
        CheckBox EditAllDay;
        Entry EditSignInDescription;
        Label PopupTitle;
        DatePicker EditDateEnd;
        Button EditDeleteBtn;

        CheckBox CbxMonday;
        CheckBox CbxTuesday;
        CheckBox CbxWednesday;
        CheckBox CbxThursday;
        CheckBox CbxFriday;
        CheckBox CbxSaturday;
        CheckBox CbxSunday;
        Label EditRecurTo;
        Label EditTimeTo;

        /// <summary>
        /// True when the capability for the current menu option is "R".
        /// </summary>
        bool IsReadOnly;

        public CalendarPage()
        {
            Title = "Calendar";

            IsReadOnly = Ad.PageCapabilities[MenuPage.CurrentMenuOption] == "R";
            AdjustTitle(IsReadOnly, false);

            Md = Ad.Master;
            Pd = Ad.Performance;

            UpdatedCalEvts = new List<CalendarEvent>();
            // Must run before BuildFullLayout, because the FullCalendar is constructed with
            // CurEvts and DateCellTapped reads CurEvts.Count.
            LoadEventsToCalendar();

            BuildFullLayout();
            BuildPopupEditor();
            SetupPageTips("H_Calendar.htm");

            DetailArea = FullLayout;
            // Requires LblDate and EventList from BuildFullLayout; fills the label and list for
            // today on first display.
            DateCellTapped(DateTime.Today);
        }

        /// <summary>
        /// Builds the popup once; NewPressed, RecurringPressed and EditCurrentEvent then only
        /// toggle visibility and load values into these same controls. Children are placed with
        /// constant coordinates in a RelativeLayout, advancing yPos row by row.
        /// </summary>
        void BuildPopupEditor()
        {
            PopupTitle = new Label()
            {
                Text = "Unassigned",
                FontSize = 18,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Center,
            };

            EditDescrition = new CustomExtendedEditor()
            {
                BackgroundColor = Color.White,
                FontSize = 20,
                Keyboard = Keyboard.Default,
                Text = "",
                TextColor = Color.Black
            };
            Utils.FormatEditor(EditDescrition);

            EditDateBegin = new DatePicker
            {
                Format = "MM/dd/yyyy",
                VerticalOptions = LayoutOptions.CenterAndExpand,
            };
            EditDateEnd = new DatePicker
            {
                Format = "MM/dd/yyyy",
                VerticalOptions = LayoutOptions.CenterAndExpand,
            };

            // "hh:mmt" shows a 12-hour time with the first character of the AM/PM designator; the
            // stored value is still a TimeSpan.
            EditTimeBegin = new TimePicker
            {
                Format = "hh:mmt",
                VerticalOptions = LayoutOptions.CenterAndExpand,
            };
            EditTimeEnd = new TimePicker
            {
                Format = "hh:mmt",
                VerticalOptions = LayoutOptions.CenterAndExpand,
            };
            EditAllDay = new CheckBox()
            {
                Text = "All Day",
                WidthRequest = 80,
                HorizontalOptions = LayoutOptions.Start,
            };
            // Toggling All Day hides or shows the two time pickers and the "to" label between
            // them.
            EditAllDay.SetCheckedAction(AllDayWasClicked);

            EditSignInItem = new CheckBox()
            {
                Text = " ",
                WidthRequest = 60,
                HorizontalOptions = LayoutOptions.Start,
            };
            EditSignInItem.SetCheckedAction(SignInWasClicked);

            EditSignInDescription = new Entry { WidthRequest = 120 };
            EditSignInDescription.Placeholder = "short description";
            Utils.FormatEntry(EditSignInDescription);

            var popupOKBtn = new Button()
            {
                Text = "OK",
                Command = new Command(() => SaveChanges())
            };
            var popupCancelBtn = new Button()
            {
                Text = "Cancel",
                Command = new Command(() => CancelChanges())
            };
            EditDeleteBtn = new Button()
            {
                Text = "Delete",
                Command = new Command(() => DeleteEvent())
            };
            Utils.FormatButton(popupOKBtn, App.TextBackground);
            Utils.FormatButton(popupCancelBtn, App.TextBackground);
            Utils.FormatButton(EditDeleteBtn, App.TextBackground);
            // The Cancel button stays enabled, so a read-only user can still open an event to view
            // it and then close the popup.
            if (IsReadOnly)
            {
                EditDescrition.IsEnabled = false;
                EditDateBegin.IsEnabled = false;
                EditDateEnd.IsEnabled = false;
                EditTimeBegin.IsEnabled = false;
                EditTimeEnd.IsEnabled = false;
                EditAllDay.IsEnabled = false;
                EditSignInItem.IsEnabled = false;
                EditSignInDescription.IsEnabled = false;
                popupOKBtn.IsEnabled = false;
                EditDeleteBtn.IsEnabled = false;
            }

            // Must come before DaysFrame is created below, because the frame's Content is
            // DaysControl and would otherwise be null.
            BuildSelectDaysBox();

            PopupEdit = new RelativeLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.TextBackground,
            };

            EditRecurTo = MakeLabel("to", "C");
            EditTimeTo = MakeLabel("to", "C");


            // Content width of 315; the Event editor spans Width - LblWidth = 255 units to the
            // right of its 60-unit label column.
            int Width = 280 + 35;
            int LblWidth = 60;
            int yPos = 0;
            PopupEdit.Children.Add(PopupTitle,
                                   Constraint.Constant(0),
                                   Constraint.Constant(yPos),
                                   Constraint.RelativeToParent((parent) => { return parent.Width; })
                                   );
            yPos += 25;
            PopupEdit.Children.Add(MakeLabel("Event:", "R"), Constraint.Constant(2), Constraint.Constant(yPos), Constraint.Constant(LblWidth - 5));
            PopupEdit.Children.Add(EditDescrition, Constraint.Constant(LblWidth), Constraint.Constant(yPos), Constraint.Constant(Width - LblWidth), Constraint.Constant(75));

            // Despite its name, offsetAndroid is 0 on Android and 10 on other platforms; it shifts
            // the begin-time picker and its "to" label.
            int offsetAndroid = 0;
            if (Device.OS == TargetPlatform.Android) 
            {
                EntryYOffset = -10;
                DateYOffset = -10;
                DateFieldWidth = 120;
                TimeFieldWidth = 82;
                offsetAndroid = 0;
            }
            else
            {
                EntryYOffset = -4;
                DateYOffset = -3;
				DateFieldWidth = 110;
                TimeFieldWidth = 73;
                offsetAndroid = 10;
            }



            // The step of 85 clears the 75-high description editor plus a 10-unit gap.
            yPos += 85;
            PopupEdit.Children.Add(MakeLabel("Date:", "R"), Constraint.Constant(2), Constraint.Constant(yPos), Constraint.Constant(LblWidth - 5));
            PopupEdit.Children.Add(EditDateBegin, Constraint.Constant(LblWidth), Constraint.Constant(yPos + DateYOffset), Constraint.Constant(DateFieldWidth));
			// The "to" label fills the gap between the begin date and the end date at x = LblWidth
			// + 140; its width is 140 - DateFieldWidth - 2, which is 18 on Android (120) and 28
			// elsewhere (110).
			PopupEdit.Children.Add(EditRecurTo, Constraint.Constant(LblWidth + DateFieldWidth + 1), 
                                   Constraint.Constant(yPos), 
                                   Constraint.Constant(140-DateFieldWidth-2));
			PopupEdit.Children.Add(EditDateEnd, 
                                   Constraint.Constant(LblWidth + 140), 
                                   Constraint.Constant(yPos + DateYOffset), Constraint.Constant(DateFieldWidth));


            yPos += 35;
            PopupEdit.Children.Add(MakeLabel("Time:", "R"), Constraint.Constant(2), Constraint.Constant(yPos), Constraint.Constant(LblWidth - 5));
            PopupEdit.Children.Add(EditAllDay, Constraint.Constant(LblWidth + 5), Constraint.Constant(yPos), Constraint.Constant(80));

            // The begin time sits at x = 135 on Android and 145 elsewhere. The "to" label starts
            // one unit after it (218 or 219) with width 19 or 18, so it ends at 237, just before
            // the end time at LblWidth + 178 = 238.
            PopupEdit.Children.Add(EditTimeBegin, 
                                   Constraint.Constant(LblWidth + 80 - 5 + offsetAndroid), 
                                   Constraint.Constant(yPos + DateYOffset), 
                                   Constraint.Constant(TimeFieldWidth));

            PopupEdit.Children.Add(EditTimeTo,
                Constraint.Constant(LblWidth + 80 - 5+offsetAndroid + TimeFieldWidth + 1), Constraint.Constant(yPos),
                                   Constraint.Constant(101- offsetAndroid - TimeFieldWidth));
            PopupEdit.Children.Add(EditTimeEnd, 
                                   Constraint.Constant(LblWidth + 178), 
                                   Constraint.Constant(yPos + DateYOffset), 
                                   Constraint.Constant(TimeFieldWidth));

            yPos += 35;
            PopupEdit.Children.Add(MakeLabel("Sign In:", "R"), Constraint.Constant(2), Constraint.Constant(yPos), Constraint.Constant(LblWidth));
            PopupEdit.Children.Add(EditSignInItem, Constraint.Constant(LblWidth + 5), Constraint.Constant(yPos));
            PopupEdit.Children.Add(EditSignInDescription, Constraint.Constant(LblWidth + 40), Constraint.Constant(yPos+EntryYOffset), Constraint.Constant(Width - LblWidth - 40));

            yPos += 35;
            // The lambda reads yPos when the layout runs; yPos is 215 here and not changed
            // afterwards, so the frame's height is the parent height less 255, leaving room for
            // the bottom buttons.
            DaysFrame = new Frame()
            {
                OutlineColor = Color.FromRgb(100, 100, 100),
                HasShadow = false,
                Padding = new Thickness(1, 1, 1, 1),
                Content = DaysControl,
            };
            // On Android the frame background is set to black, so the 1-unit padding shows as a
            // border.
            if (Device.OS == TargetPlatform.Android)
            {
                DaysFrame.BackgroundColor = Color.Black;
            }
            PopupEdit.Children.Add(DaysFrame, Constraint.Constant(8), Constraint.Constant(yPos),
                                Constraint.RelativeToParent(parent => { return parent.Width - 16; }),
                                Constraint.RelativeToParent(parent => { return parent.Height - yPos - 40; }));

            SetupBottomButtons(PopupEdit, 316, EditDeleteBtn, popupOKBtn, popupCancelBtn);
        }
           
        /// <summary>
        /// Builds the weekday picker for recurring events: Monday to Friday in the left column,
        /// Saturday and Sunday on the right, with four shortcut buttons that call SelectDays with a
        /// code.
        /// </summary>
        void BuildSelectDaysBox()
        {
			var btnAllDays = new Button()
			{
				Text = "All Days",
                Command = new Command(() => SelectDays ("A"))
			};

            var btnNoDays = new Button()
            {
                Text = "No Days",
                Command = new Command(() => SelectDays ("N"))
            };
			var btnWD = new Button()
			{
                Text = "Week Days",
                Command = new Command(() => SelectDays ("WD"))
			};
			var btnWE = new Button()
			{
                Text = "Weekends",
                Command = new Command(() => SelectDays ("WE"))
			};
			Utils.FormatButton(btnAllDays, App.TextBackground);
            Utils.FormatButton(btnNoDays, App.TextBackground);
            Utils.FormatButton(btnWD, App.TextBackground);
			Utils.FormatButton(btnWE, App.TextBackground);

            CbxSunday = new CheckBox() { Text = "Sunday" };
            CbxMonday = new CheckBox() { Text = "Monday" };
            CbxTuesday = new CheckBox() { Text = "Tuesday" };
            CbxWednesday = new CheckBox() { Text = "Wednesday" };
            CbxThursday = new CheckBox() { Text = "Thursday" };
            CbxFriday = new CheckBox() { Text = "Friday" };
            CbxSaturday = new CheckBox() { Text = "Saturday" };

            if (IsReadOnly)
            {
				btnNoDays.IsEnabled = false;
				btnAllDays.IsEnabled = false;
				btnWD.IsEnabled = false;
                btnWE.IsEnabled = false;
				
				CbxSunday.IsEnabled = false;
				CbxMonday.IsEnabled = false;
				CbxTuesday.IsEnabled = false;
				CbxWednesday.IsEnabled = false;
				CbxThursday.IsEnabled = false;
				CbxFriday.IsEnabled = false;
				CbxSaturday.IsEnabled = false;
            }

            DaysControl = new RelativeLayout()
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = App.TextBackground,
			};

            int yPos = 1;
            // The Week Days and Weekends buttons split the top row, each starting 28 units into
            // its half of the width.
            DaysControl.Children.Add(btnWD, Constraint.Constant(28), Constraint.Constant(yPos), null, Constraint.Constant(24));
            DaysControl.Children.Add(btnWE, Constraint.RelativeToParent((parent) => { return parent.Width / 2 + 28; }),
                                    Constraint.Constant(yPos), null, Constraint.Constant(26));

            yPos = 30;
            DaysControl.Children.Add(CbxMonday, Constraint.Constant(4), Constraint.Constant(yPos), null, null);
            DaysControl.Children.Add(CbxSaturday, Constraint.RelativeToParent((parent) => { return parent.Width / 2 + 4; }),
                                    Constraint.Constant(yPos));

            yPos += 25;
            DaysControl.Children.Add(CbxTuesday, Constraint.Constant(4), Constraint.Constant(yPos), null, null);
            DaysControl.Children.Add(CbxSunday, Constraint.RelativeToParent((parent) => { return parent.Width / 2 + 4; }),
                                    Constraint.Constant(yPos));
            

            yPos += 25;
            DaysControl.Children.Add(CbxWednesday, Constraint.Constant(4), Constraint.Constant(yPos), null, null);

            yPos += 25;
            DaysControl.Children.Add(CbxThursday, Constraint.Constant(4), Constraint.Constant(yPos), null, null);
            DaysControl.Children.Add(btnAllDays, Constraint.RelativeToParent((parent) => { return parent.Width / 2 + 28; }),
                                    Constraint.Constant(yPos), null, Constraint.Constant(26));

            yPos += 25;
            DaysControl.Children.Add(CbxFriday, Constraint.Constant(4), Constraint.Constant(yPos), null, null);
            DaysControl.Children.Add(btnNoDays, Constraint.RelativeToParent((parent) => { return parent.Width / 2 + 28; }),
                                    Constraint.Constant(yPos), null, Constraint.Constant(26));



        }

        /// <summary>
        /// "R" aligns the text to the end and "C" centers it; any other code leaves the label's
        /// default alignment.
        /// </summary>
        Label MakeLabel(string text, string align = "R")
        {
            Label lbl = new Label { Text = text };
            if (align == "R")
            {
                lbl.HorizontalTextAlignment = TextAlignment.End;
            }
            else if (align == "C")
            {
                lbl.HorizontalTextAlignment = TextAlignment.Center;
            }

            return lbl;
        }

        /// <summary>
        /// Hooked to FullLayout.SizeChanged; it is the only place that sets the bounds of the
        /// calendar, label, list and buttons, so they are re-placed on every resize or rotation.
        /// </summary>
        private new void sizeChanged(object sender, EventArgs ev)
        {
            WindowSizedForOrientation = GetCurrentOrientation();

            double AbsW = FullLayout.Width;
            double AbsH = FullLayout.Height;

            int ButtonsHeight = 25;
            bool IsLandscape = AbsW > AbsH;
            double calLeft = 0;
            double calTop = 0;
            double calWidth;
            double calHeight;
            double listLeft;
            double listTop;
            double listWidth;
            double listHeight;

            // Landscape puts the list on the right. For 1024x700: listWidth = 256, calWidth = 768,
            // calHeight = 675, list at y = 25 with height 650, so the list ends level with the
            // calendar.
            if (IsLandscape)
            {
                calHeight = AbsH - ButtonsHeight;
                listHeight = calHeight - ButtonsHeight;
                listTop = calTop;

                listWidth = AbsW * 0.25;
                // The list column never gets narrower than 200 units, even on narrow landscape
                // windows.
                if (listWidth < 200)
                {
                    listWidth = 200;
                }
                calWidth = AbsW - listWidth;
                listLeft = calLeft + calWidth;
            }
            else
            {
                // Portrait puts the list below the calendar. For 400x700: listHeight = 175,
                // calHeight = 700 - 50 - 175 = 475, so the list top is 475. The calendar is then
                // trimmed to 470 to leave a 5-unit gap, and the list runs from 500 to 675, just
                // above the button row.
                calWidth = AbsW;
                listWidth = AbsW;
                listHeight = 150 + ButtonsHeight;
                calHeight = AbsH - ButtonsHeight * 2 - listHeight;
                listLeft = calLeft;
                listTop = calTop + calHeight;
                calHeight -= 5;
            }


            AbsoluteLayout.SetLayoutBounds(Cal, new Rectangle(calLeft, calTop, calWidth, calHeight));
            AbsoluteLayout.SetLayoutBounds(LblDate, new Rectangle(listLeft, listTop, listWidth, ButtonsHeight));
            AbsoluteLayout.SetLayoutBounds(EventList, new Rectangle(listLeft, listTop + ButtonsHeight, listWidth, listHeight));
            // The two add buttons share the bottom 25-unit row, each half of the width.
            AbsoluteLayout.SetLayoutBounds(BtnAdd, new Xamarin.Forms.Rectangle(0, AbsH - ButtonsHeight, AbsW / 2, ButtonsHeight));
            AbsoluteLayout.SetLayoutBounds(BtnRecurring, new Xamarin.Forms.Rectangle(AbsW / 2, AbsH - ButtonsHeight, AbsW / 2, ButtonsHeight));

        }

        /// <summary>
        /// Creates the calendar, date label, event list and add buttons, and wires list selection
        /// and resizing; final positions come from sizeChanged.
        /// </summary>
        void BuildFullLayout()
        {
            BtnAdd = new Button
            {
                Text = "Add Event",
                Command = new Command(() => NewPressed())
            };
            BtnRecurring = new Button
            {
                Text = "Add Recurring Event",
                Command = new Command(() => RecurringPressed()),
            };
            Utils.FormatButton(BtnAdd, App.TextBackground);
            Utils.FormatButton(BtnRecurring, App.TextBackground);
            if (IsReadOnly)
            {
                BtnAdd.IsEnabled = false;
                BtnRecurring.IsEnabled = false;
            }

            // The calendar is given "Day" on phones and "Events" on other device levels.
            string sizeLabel = (Ad.DeviceLevel == DeviceType.Phone ? "Day" : "Events");
            Cal = new FullCalendar(sizeLabel, CurEvts);
            // Tapping a calendar cell calls DateCellTapped with that date.
            Cal.SetSelectedAction(DateCellTapped);

            EventList = new ListView()
			{
				BackgroundColor = App.TextBackground,
				RowHeight = 45,
			};
            if (Ad.IsStagePro)
            {
                // Clearing SelectedItem lets the same row be tapped again; the null check skips
                // the second ItemSelected that this clearing raises.
                EventList.ItemSelected += (sender, e) =>
                {
                    CurrEvent = e.SelectedItem as CalendarEvent;
                    if (CurrEvent != null)
                    {
                        EditCurrentEvent();
                    }
                    EventList.SelectedItem = null;
                };
            }

            LblDate = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 18
            };

            FullLayout = new AbsoluteLayout
            {
                BackgroundColor = App.TextBackground,
            };

            FullLayout.Children.Add(Cal);
            FullLayout.Children.Add(LblDate);
            FullLayout.Children.Add(EventList);

            // The add buttons are only added to the layout in this mode, matching the list-tap
            // editor above.
            if (Ad.IsStagePro)
            {
                FullLayout.Children.Add(BtnAdd);
                FullLayout.Children.Add(BtnRecurring);
            }

            FullLayout.SizeChanged += sizeChanged;
        }

        /// <summary>
        /// Opens the popup in "EDIT_EVT" mode. CurrEditedEvent refers to the very object held in
        /// Md.CalendarEvents, so SaveChanges edits it in place rather than adding a new one.
        /// </summary>
        void EditCurrentEvent()
        {
            System.Console.WriteLine("Begin: " + CurrEvent.BeginTime);
            ShowRecurringFields(false);

            PopupTitle.Text = "Edit Event";
            CurrEditedEvent = CurrEvent;
            SetupPopupData(CurrEvent);
            MakeGenericPopup("EDIT_EVT", PopupEdit, 320, 250, 30);
        }

        /// <summary>
        /// Loads the popup controls. A null argument fills defaults for a new event; otherwise the
        /// fields are read back from the event's stored strings.
        /// </summary>
        void SetupPopupData(CalendarEvent evt)
        {
            if (evt == null)
            {
                EditDateBegin.Date = SelectedDate;
                EditDateEnd.Date = SelectedDate;
                EditSignInItem.IsChecked = false;
                EditSignInDescription.Text = "";
                EditDescrition.Text = "";

                // Default start is the current time rounded up to the next half hour, and the end
                // is one hour later. For example, 14:10 gives 14:30–15:30, 14:45 gives 15:00–16:00
                // and 14:00 gives 14:00–15:00.
                DateTime now = DateTime.Now;
                int hsource = 0;
                int minsource = 0;
                hsource = now.Hour;
                if (now.Minute > 0)
                {
                    if (now.Minute < 30)
                    {
                        minsource = 30;
                    }
                    else if (now.Minute >= 30)
                    {
                        // Near midnight the hour is not advanced past 23: 23:40 gives a start of
                        // 23:30, and the end is clamped below as well.
                        if (hsource < 23)
                        {
                            hsource++;
                        }
                        else
                        {
                            minsource = 30;
                        }
                    }
                }
                string sFrom = string.Format("{0:00}:{1:00}", hsource,minsource);

                // When the start hour is 23, the end becomes 23:45 instead of rolling into the
                // next day. For example, 22:40 gives 23:00–23:45 and 23:10 gives 23:30–23:45.
                if (hsource == 23)
                {
                    minsource = 45;
                }
                else
                {
                    hsource++;
                }
				string sTo = string.Format("{0:00}:{1:00}", hsource, minsource);

                EditTimeBegin.Time = TimeSpan.Parse(sFrom);
                EditTimeEnd.Time = TimeSpan.Parse(sTo);
            }
            else
            {
                EditDescrition.Text = evt.EvtText;

                DateTime dt;
                // EvtDate is parsed with the invariant culture; if parsing fails, the picker keeps
                // whatever date it showed before. EditDateEnd is not set here because it is hidden
                // in edit mode.
                if (DateTime.TryParse(evt.EvtDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                {
                    EditDateBegin.Date = dt;
                }
                EditSignInItem.IsChecked = evt.IsSignin == "Y";
                EditSignInDescription.Text = evt.SignInDescription;

                TimeSpan ts;
                // A begin or end time that fails to parse leaves the picker's previous value in
                // place.
                if (TimeSpan.TryParse(evt.BeginTime, out ts))
                {
                    EditTimeBegin.Time = ts;
                }
                if (TimeSpan.TryParse(evt.EndTime, out ts))
                {
                    EditTimeEnd.Time = ts;
                }
                // An empty BeginTime is how CopyPopupDataToEvent stores an all-day event, so it
                // maps back to the All Day check box.
                EditAllDay.IsChecked = evt.BeginTime == "";
            }

            // Re-applies visibility from the check boxes just loaded, whether or not setting
            // IsChecked raised their callbacks.
            ShowShortDescription();
            ShowTimeFields();

        }
        /// <summary>
        /// ShowRecurringFields(false) makes Delete visible, so it is hidden again afterwards;
        /// reversing these two calls would show Delete for a new event.
        /// </summary>
        void NewPressed()
        {
            ShowRecurringFields(false);
            EditDeleteBtn.IsVisible = false;
            SetupPopupData(null);
            PopupTitle.Text = "Add Event";
            MakeGenericPopup("ADD_EVT", PopupEdit, 320, 250, 30);
        }

        /// <summary>
        /// The taller 420-high popup makes room for the day picker. SelectDays("N") clears every
        /// day, so the user must pick at least one before SaveChanges will accept.
        /// </summary>
        void RecurringPressed()
        {
            ShowRecurringFields(true);
            SetupPopupData(null);
            SelectDays("N");
            PopupTitle.Text = "New Recurring Event";
            MakeGenericPopup("ADD_RECUR", PopupEdit, 320, 420, 30);
        }

        /// <summary>
        /// Recurring mode shows the end date and day picker and hides Delete; single-event mode
        /// does the opposite.
        /// </summary>
        void ShowRecurringFields(bool show)
        {
            DaysFrame.IsVisible = show;
			EditRecurTo.IsVisible = show;
			EditDateEnd.IsVisible = show;
            EditDeleteBtn.IsVisible = !show;
        }

        void SignInWasClicked(bool val)
        {
            System.Console.WriteLine("SignInWasClicked");
            ShowShortDescription();
        }
        void ShowShortDescription()
        {
            EditSignInDescription.IsVisible = EditSignInItem.IsChecked ? true : false;
        }

		/// <summary>
		/// "N" clears all days, "WD" checks Monday to Friday only, "WE" checks Saturday and Sunday
		/// only, and "A" or any other code checks all seven.
		/// </summary>
		void SelectDays(string seltype)
		{
            bool works = true;
            bool off = true;

			switch (seltype)
			{
				case "N": works = false; off = false; break;
                case "WD": off = false; break;
                case "WE": works = false; break;
			}
            CbxSunday.IsChecked = off;
            CbxSaturday.IsChecked = off;

			CbxMonday.IsChecked = works;
			CbxTuesday.IsChecked = works;
			CbxWednesday.IsChecked = works;
			CbxThursday.IsChecked = works;
			CbxFriday.IsChecked = works;
		}

        void CancelChanges()
        {
            CloseGenericPopup(false);
        }

        void AllDayWasClicked(bool val)
        {
            ShowTimeFields();
        }

        /// <summary>
        /// Time pickers and their "to" label are visible only when All Day is unchecked.
        /// </summary>
        void ShowTimeFields()
        {
            bool show = (EditAllDay.IsChecked == false);

            EditTimeBegin.IsVisible = show;
            EditTimeEnd.IsVisible = show;
            EditTimeTo.IsVisible = show;
        }

        /// <summary>
        /// Validates the popup, closes it, then either builds a recurring series or saves a single
        /// event. New events are appended to Md.CalendarEvents, while edits change the existing
        /// object.
        /// </summary>
        void SaveChanges()
        {
            System.Console.WriteLine("PopupID: " + PopupId);

            // The check uses a trimmed copy, so whitespace-only text is rejected; the text saved
            // later is the editor's text as entered.
            string desc = EditDescrition.Text.Trim();
            if (desc == "")
            {
                DisplayAlert("Check Data", "Event requires a description!", "OK");
                return;
            }

            if (PopupId == "ADD_RECUR") 
            {
                if (!AtLeastOneDayIsSelected())
                {
                    DisplayAlert("Check Data", "You must check at least one day!", "OK");
                    return;
                }
            }

            // Validation failures return before this call, so the popup stays open for correction.
            CloseGenericPopup(false);

            if (PopupId == "ADD_RECUR") 
            {
                AddRecurringEvent();
                return;
            }

            if (PopupId == "ADD_EVT")
            {
                // A new event takes an id one below the smallest id Md reports, so locally created
                // ids keep counting downward.
                int minSrcId = Md.GetMinCalendarId();

                CurrEditedEvent = new CalendarEvent();
                Md.CalendarEvents.Add(CurrEditedEvent);
                CurrEditedEvent.Id = minSrcId - 1;
                CurrEditedEvent.CreatedDTime = "";
                // Tagging the event with the current production keeps it inside the
                // LoadEventsToCalendar filter.
                CurrEditedEvent.ProductionId = Ad.scriptID;
            }

            CopyPopupDataToEvent(CurrEditedEvent);

			// Set to "N" on every saved event, added or edited.
			CurrEditedEvent.Posted = "N";
			System.Console.WriteLine("Save Changes");

			// Reload first so CurEvts contains the change, then rebuild the list for the date
			// still selected.
			RefreshCalendar();

            SimulateSelectedDateClick();

            UpdatedCalEvts.Clear();
            // Only this single event is passed on for updating.
            UpdatedCalEvts.Add(CurrEditedEvent);
            Md.UpdateCalendarInfo(UpdatedCalEvts);
            CurrEditedEvent = null;


        }

        /// <summary>
        /// Creates one event per checked weekday between the begin and end dates, both included.
        /// Each event gets its own id, counting down from one below the current minimum, and the
        /// whole batch is sent in a single UpdateCalendarInfo call.
        /// </summary>
        void AddRecurringEvent()
        {
            DateTime startDate = EditDateBegin.Date;
            DateTime endDate = EditDateEnd.Date;

            UpdatedCalEvts.Clear();
            int minSrcId = Md.GetMinCalendarId() - 1;

            // Indexed by DayOfWeek, where Sunday is 0 and Saturday is 6.
            bool[] Days = new bool[7];

            Days[(int)DayOfWeek.Sunday] = CbxSunday.IsChecked;
			Days[(int)DayOfWeek.Monday] = CbxMonday.IsChecked;
            Days[(int)DayOfWeek.Tuesday] = CbxTuesday.IsChecked;
            Days[(int)DayOfWeek.Wednesday] = CbxWednesday.IsChecked;
            Days[(int)DayOfWeek.Thursday] = CbxThursday.IsChecked;
            Days[(int)DayOfWeek.Friday] = CbxFriday.IsChecked;
			Days[(int)DayOfWeek.Saturday] = CbxSaturday.IsChecked;

			// For Monday 1st through Sunday 7th with Week Days checked, five events are made, with
			// ids min-1 down to min-5. If the end date is before the begin date, the loop never
			// runs.
			for (DateTime curDate = startDate; curDate <= endDate; curDate = curDate.AddDays(1))
			{
                int dayOfWeek = (int)curDate.DayOfWeek;
                if (Days[dayOfWeek])
                {
                    System.Console.WriteLine("Add:" + curDate.ToString("d") + " DOW:" + dayOfWeek);
					CurrEditedEvent = new CalendarEvent();
					Md.CalendarEvents.Add(CurrEditedEvent);
					CurrEditedEvent.Id = minSrcId;
					CurrEditedEvent.CreatedDTime = "";
					CurrEditedEvent.ProductionId = Ad.scriptID;
					// CopyPopupDataToEvent sets the begin date; the next two lines then replace it
					// with the date of this iteration.
					CopyPopupDataToEvent(CurrEditedEvent);
					CurrEditedEvent.EvtDate = curDate.ToString("MM/dd/yyyy");
					CurrEditedEvent.EvtDateDTime = curDate;
					CurrEditedEvent.Posted = "N";

					UpdatedCalEvts.Add(CurrEditedEvent);
					minSrcId--;
                }
			}

			// Nothing is sent or refreshed when no date in the range fell on a checked day.
			if (UpdatedCalEvts.Count > 0)
			{
				Md.UpdateCalendarInfo(UpdatedCalEvts);

				RefreshCalendar();
				SimulateSelectedDateClick();
			}
            CurrEditedEvent = null;

			System.Console.WriteLine("AddRecurringEvent");

        }

        /// <summary>
        /// Writes the popup fields into the event. Times are stored as zero-padded 24-hour "HH:mm"
        /// strings, so 9:05 PM becomes "21:05". That is the form SetupPopupData parses back and the
        /// form that sorts correctly as text.
        /// </summary>
        void CopyPopupDataToEvent(CalendarEvent evt)
        {
            evt.EvtText = EditDescrition.Text;
            evt.EvtDateDTime = EditDateBegin.Date;
            evt.EvtDate = evt.EvtDateDTime.ToString("MM/dd/yyyy");
			if (EditAllDay.IsChecked)
			{
				// Empty times mark the event as all-day; both in LoadEventsToCalendar and in
				// DateCellTapped an empty BeginTime sorts before any timed event.
				evt.BeginTime = "";
				evt.EndTime = "";
			}
			else
			{
				var ts = EditTimeBegin.Time;
				evt.BeginTime = String.Format("{0:00}:{1:00}", ts.Hours, ts.Minutes);
				ts = EditTimeEnd.Time;
				evt.EndTime = String.Format("{0:00}:{1:00}", ts.Hours, ts.Minutes);
			}

			// The short description is kept only when Sign In is checked and cleared otherwise.
			if (EditSignInItem.IsChecked)
			{
				evt.IsSignin = "Y";

                evt.SignInDescription = EditSignInDescription.Text;
			}
			else
			{
				evt.IsSignin = "N";
                evt.SignInDescription = "";
			}
            System.Console.WriteLine("CopyPopupDataToEvent function");
        }

        bool AtLeastOneDayIsSelected()
        {
			return (CbxSunday.IsChecked || CbxMonday.IsChecked || CbxTuesday.IsChecked || CbxWednesday.IsChecked || CbxThursday.IsChecked || CbxFriday.IsChecked || CbxSaturday.IsChecked);
        }

        /// <summary>
        /// Asks for confirmation first; answering No leaves the popup open. Delete is only visible
        /// in edit mode, so CurrEditedEvent is the event loaded by EditCurrentEvent.
        /// </summary>
        async void DeleteEvent()
        {
			var answer = await DisplayAlert("Delete Event", "Are you sure you want to delete this event?", "Yes", "No");

			if (answer == true)
			{
    			CloseGenericPopup(false);
                // Setting Deleted to "Y" is what excludes the event from LoadEventsToCalendar.
                CurrEditedEvent.Deleted = "Y";
                Md.RemoveEvent(CurrEditedEvent);

                RefreshCalendar();
                SimulateSelectedDateClick();

			}
        }

        /// <summary>
        /// Keeps only events of the current production that are not marked deleted, ordered by the
        /// EvtDate text and then by BeginTime text.
        /// </summary>
        void LoadEventsToCalendar()
        {
            CurEvts = Md.CalendarEvents
                .Where(evt => ((evt.ProductionId == Ad.scriptID) && (evt.Deleted != "Y")))
                .OrderBy(evt => evt.EvtDate)
                .ThenBy(evt=>evt.BeginTime)
                .ToList();
        }

        void RefreshCalendar()
        {
            LoadEventsToCalendar();
            Cal.SetEvents(CurEvts);
        }

        void SimulateSelectedDateClick()
        {
            DateCellTapped(SelectedDate);
        }

        /// <summary>
        /// Shows the events of one date. Each event is matched when EvtDate starts with the
        /// "MM/dd/yyyy" form of the tapped date, so a stored date with trailing text still matches.
        /// Results are ordered by BeginTime, so all-day events come first.
        /// </summary>
        void DateCellTapped(DateTime selDate)
        {
            Console.WriteLine("Selected date {0} of {1} events:", selDate.ToString("d"), CurEvts.Count);
            string sDate = selDate.ToString("MM/dd/yyyy");
            SelectedDate = selDate;
            LblDate.Text = "Events for: " + selDate.ToString("MMMM dd, yyyy");
            System.Console.WriteLine("Date Clicked: " + sDate);

            var evts =  CurEvts
                .Where(evt => (evt.EvtDate.StartsWith(sDate)))
                .OrderBy(evt=>evt.BeginTime)
                .ToList();
			
		    EventList.ItemsSource = evts;
            // A fresh template of CalEventCell is assigned on each call, after ItemsSource is set.
            EventList.ItemTemplate = new DataTemplate(typeof(CalEventCell));
        }
    }
}
