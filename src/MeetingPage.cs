/*
 * Shows a production's meeting notes in a grouped list and lets the user add, edit, search and
 * email them, and create or switch meetings. MeetingPage reads meetings and notes from the shared
 * production data, filters them by the selected meeting or by all notes, then by search text, and
 * groups them by category number. MtgNoteCell renders each row and reads the static display mode
 * when it is built. Picks and edits open popups whose results come back through PopupIsComplete,
 * keyed by a popup id string. A LoadingData flag stops list refreshes while code, not the user,
 * changes the search box.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Theatre
{
    #region LISTVIEW

    // *******************************************************
    // Listview cell for a meeting note
    // *******************************************************
    class MtgNoteCell : ViewCell
    {
        /// <summary>
        /// Horizontal row that holds an optional meeting-name label followed by the note label.
        /// </summary>
        StackLayout RowPanel;
        Label Note;
        Label MeetingName;

        /// <summary>
        /// Layout is fixed at construction, so a cell only shows the meeting-name column if
        /// DisplayMode was "A" when the cell was created. RefreshNoteList installs a new template
        /// on each refresh, so later cells pick up a changed mode.
        /// </summary>
        public MtgNoteCell()
        {
            Note = new Label()
            {
                TextColor = Color.Black
            };

            RowPanel = new StackLayout()
            {
                Padding = 5,
                Orientation = StackOrientation.Horizontal,
            };

            // Add meeting name only when viewing all notes
            if (MeetingPage.DisplayMode == "A")
            {
                MeetingName = new Label()
                {
                    TextColor = Color.Red,
                    FontAttributes = FontAttributes.Bold,
                    WidthRequest = 115
                };
                RowPanel.Children.Add(MeetingName);
            }
            // The note label is added after the name label, so in all-notes mode the 115-wide
            // meeting name sits to its left.
            RowPanel.Children.Add(Note);
            View = RowPanel;
        }

        /// <summary>
        /// Fills the labels from the bound MeetingItem each time the cell is given a new item. A
        /// null context leaves the labels as they were.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            MeetingItem mi = (MeetingItem)BindingContext;

            if (mi != null)
            {
                Note.Text = mi.Note;
                if (mi.CreatedDTime == "") // This is a place holder for empty list
                {
                    // Placeholder rows built by AddMissingGroups have an empty CreatedDTime, so
                    // they are drawn in blue to set them apart from real notes.
                    Note.TextColor = Color.FromRgb(17, 129, 254);
                }

                // MeetingName is only non-null in all-notes mode.
                if (MeetingName != null)
                {
                    string name = "Mtg#:" + mi.MeetingNum.ToString();
                    ProductionData pd = AppData.Instance.Performance;
                    // Falls back to "Mtg#:" plus the number, e.g. "Mtg#:4", when no meeting in the
                    // current production has that MeetingNum.
                    MeetingEvent mtg = pd.Meetings.Find(x => x.MeetingNum == mi.MeetingNum);
                    if (mtg != null)
                    {
                        name = mtg.Name;
                    }
                    MeetingName.Text = name;
                }
            }
        }
    }
    #endregion


    /// <summary>
    /// Page for meeting notes, with a right-hand menu and generic popups from its base class.
    /// CurrentMeeting picks which notes show in meeting mode and which meeting new notes are saved
    /// under.
    /// </summary>
    public class MeetingPage : RightMenuWithPopupsPage
    {
        AppData Ad = AppData.Instance;
        MasterData Md;
        ListView NoteList;


        ProductionData Pd;

        string SearchText = "";
        /// <summary>
        /// Starts true, so RefreshNoteList does nothing until SetupCurrentMeeting runs with a
        /// meeting or the all-notes mode is entered. Code sets it around clearing SrchBox so the
        /// TextChanged handler does not refresh in between.
        /// </summary>
        bool LoadingData = true;

        RelativeLayout PgLayout;
        RelativeLayout NoteEditView;

        Label MeetingLabel;  // Drill Item 
        SearchBar SrchBox;
        Button AllNoteToggleButton;


        /// <summary>
        /// Refers to the production's own note list, so notes saved through Pd appear here on the
        /// next refresh.
        /// </summary>
        List<MeetingItem> Notes;
        MeetingItem CurrentNote;
        MeetingEvent CurrentMeeting;
        /// <summary>
        /// Static, so the mode is shared with MtgNoteCell and carries over to later instances of
        /// this page.
        /// </summary>
        public static string DisplayMode = "M";  //M - Meeting  A = All Notes

        /// <summary>
        /// Set to the newest page built, which gives static access to the live instance.
        /// </summary>
        public static MeetingPage CurrentInstance;
        List<SelectableItem> SelItems;

        // Popup items
        Label PuTitleLabel;
        Label PuCategoryLabel;
        Editor PuNoteEditor;
        /// <summary>
        /// Taken from the capability string for the current menu option: "R" disables editing
        /// controls and the New Meeting and Email menu items.
        /// </summary>
        bool IsReadOnly;

        /// <summary>
        /// Builds the controls and layout first, then selects the meeting with the highest
        /// MeetingNum and shows its notes. With no meetings, CurrentMeeting stays null and the list
        /// stays empty.
        /// </summary>
        public MeetingPage()
        {
            Title = "Meeting Notes";
            
            Pd = Ad.Performance;
            Md = Ad.Master;

            IsReadOnly = Ad.PageCapabilities[MenuPage.CurrentMenuOption] == "R";
            AdjustTitle(IsReadOnly, false);
            CurrentInstance = this;

            Notes = Pd.MeetingNotes;
            SrchBox = new SearchBar
            {
                Placeholder = "Search"
            };
            SrchBox.BackgroundColor = App.ClrSearchBackground;

            SrchBox.TextChanged += this.OnSrchTextChanged;
            MeetingLabel = new Label { Text = "  No meeting selected", TextColor = Color.Black };

            AllNoteToggleButton = new Button
            {
                Text = "Show All Notes",
                Command = new Command(() =>
                {
                    Console.WriteLine("Note Toggle pressed");
                    ToggleNoteDisplayMode();
                })
            };
            Utils.FormatButton(AllNoteToggleButton, App.TextBackground);




            NoteList = new ListView
            {
                RowHeight = 40,
                BackgroundColor = App.ListBackground
            };

            // Opening a row makes it the note being edited. Clearing the selection elsewhere
            // raises this event again with null, which also clears CurrentNote.
            NoteList.ItemSelected += (object sender, SelectedItemChangedEventArgs e) =>
            {
                Console.WriteLine("ItemSelected");
                CurrentNote = e.SelectedItem as MeetingItem;
                if (CurrentNote != null)
                {
                    ProcessCurrentNote();
                }
            };

            BuildPageLayout();
            BuildRightMenu();


            // Set current Meeting
            if (Pd.Meetings.Count > 0)
            {
                CurrentMeeting = Pd.Meetings.OrderByDescending(me => me.MeetingNum).First();
                SetupCurrentMeeting();
            }

            // When no meeting exists this returns at once, because SetupCurrentMeeting ignores a
            // null meeting.
            SetupCurrentMeeting();

            // New Note
            MessagingCenter.Subscribe<MeetingPage, int>(this, "NewNote", (sender, arg) =>
            {
                // The message carries a category group number. A number with no matching category
                // is ignored. A match starts a blank note in that category.
                MeetingNoteType mnt = Md.MeetingCategories.Find(x => x.Group == arg);
                if (mnt != null)
                {
                    CurrentNote = null;
                    Console.WriteLine("New Note pressed: " + arg.ToString() + "  :  " + mnt.NoteType);
                    ProcessCurrentNote(arg, mnt.NoteType);
                }
            });
        }

        /// <summary>
        /// Switches between notes of the current meeting and notes of all meetings, updating the
        /// button text to name the other mode.
        /// </summary>
        void ToggleNoteDisplayMode()
        {
            if (DisplayMode == "A")
            {  // Change to Mtg only mode
                DisplayMode = "M";
                AllNoteToggleButton.Text = "Show All  Notes";
                // Refreshes the list only if a meeting is selected, since SetupCurrentMeeting
                // returns early otherwise.
                SetupCurrentMeeting();
            }
            else
            {
                DisplayMode = "A";
                AllNoteToggleButton.Text = "Show Meeting Notes";
                MeetingLabel.Text = "Showing All Notes";  // View All Notes mode
                // Clearing the search box would fire OnSrchTextChanged, so LoadingData suppresses
                // that refresh and RefreshNoteList runs once afterwards.
                LoadingData = true;
                SrchBox.Text = "";
                LoadingData = false;
                RefreshNoteList();
            }
        }

        /// <summary>
        /// Shows the selected meeting's name, clears any search, and reloads the list, with the
        /// same guard against a second refresh from the search box.
        /// </summary>
        void SetupCurrentMeeting()
        {
            if (CurrentMeeting == null) return;

            LoadingData = true;

            MeetingLabel.Text = "Meeting: " + CurrentMeeting.Name;
            
            SrchBox.Text = "";
            LoadingData = false;
            RefreshNoteList();
        }

        /// <summary>
        /// Builds the note editor view only once. Later calls reuse the same controls, and
        /// ProcessCurrentNote refills them for each note.
        /// </summary>
        void BuildNoteEditLayout()
        {
            if (NoteEditView != null) return;


            PuTitleLabel = new Label
            {
                Text = "Title",
                FontSize = 20,
                TextColor = Color.FromRgb(60, 60, 60), 
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };


            PuCategoryLabel = new Label
            {
                Text = "Category",
                FontSize = 20,
                TextColor = Color.FromRgb(60, 60, 60), 
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };



            PuNoteEditor = new Editor
            {
                BackgroundColor = Color.White,
                FontSize = 20,
                Keyboard = Keyboard.Default,
                Text = "Note",
                TextColor = Color.Black
            };
            Utils.FormatEditor(PuNoteEditor);

    

            Button SelTypeButton = new Button
            {
                Text = "Select Category",
                Command = new Command(() =>
                {
                    SelectNoteType();
                })
            };

            Button CancelButton = new Button
            {
                Text = "Cancel",
                Command = new Command(() =>
                {
                    CloseGenericPopup(false);
                })
            };

            Button OkButton = new Button
            {
                Text = "OK",
                Command = new Command(() =>
                {
                    // Writes the editor text and chosen category back into the note, then sets its
                    // group from that category before saving. CurrentNote must still be set when
                    // OK is pressed.
                    CurrentNote.Note = PuNoteEditor.Text;
                    CurrentNote.Type =PuCategoryLabel.Text;
                    AssignGroupForType();
                    SaveCurrentNote();
                    // Clearing the selection lets the same row be tapped again later, since
                    // ItemSelected only fires when the selection changes.
                    NoteList.SelectedItem = null;
                    CloseGenericPopup(false);
                })
            };

            Utils.FormatButton(SelTypeButton, App.ListBackground);
            Utils.FormatButton(OkButton, App.ListBackground);
            Utils.FormatButton(CancelButton, App.ListBackground);

            // In read-only mode the popup still opens to show the note, but it cannot be edited,
            // recategorised or saved.
            if (IsReadOnly)
            {
                OkButton.IsEnabled = false;
                SelTypeButton.IsEnabled = false;
                PuNoteEditor.IsEnabled = false;
            }

            NoteEditView = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.ListBackground
            };


            // Title spans the full width at the top, and the category label and select button
            // share the next row, split at the middle.
            NoteEditView.Children.Add(PuTitleLabel,
              Constraint.Constant(0),
              Constraint.Constant(1),
              Constraint.RelativeToParent((parent) => { return parent.Width; }),
              Constraint.Constant(30));

            NoteEditView.Children.Add(PuCategoryLabel,
                Constraint.Constant(0),
                Constraint.Constant(32),
                Constraint.RelativeToParent((parent) => { return parent.Width / 2; }),
                Constraint.Constant(30));

            NoteEditView.Children.Add(SelTypeButton,
                Constraint.RelativeToParent((parent) => { return parent.Width / 2 + 3; }),
                Constraint.Constant(32),
                null,
                Constraint.Constant(30)
                );


            // Editor starts below those rows at y 68 and leaves 120 units at the bottom for the OK
            // and Cancel buttons.
            NoteEditView.Children.Add(PuNoteEditor,
                Constraint.Constant(6),
                Constraint.Constant(68),
                Constraint.RelativeToParent((parent) => { return parent.Width - 12; }),
                Constraint.RelativeToParent((parent) => { return parent.Height - 120; })
                );


            SetupBottomButtons(NoteEditView, 300, OkButton, CancelButton, null);
        }


        /// <summary>
        /// Matches the note's type text to a category ignoring case, e.g. "costume" matches
        /// "Costume", and copies that category's group number. With no match, GroupNum keeps its
        /// old value.
        /// </summary>
        void AssignGroupForType()
        {
            MeetingNoteType mnt = Md.MeetingCategories.Find(x => x.NoteType.ToUpper() == CurrentNote.Type.ToUpper());
            if (mnt != null)
            {
                CurrentNote.GroupNum = mnt.Group;
            }
        }

        /// <summary>
        /// Offers every category by name, using its list index as id and position. The chosen title
        /// comes back in PopupIsComplete under "SEL_GROUP".
        /// </summary>
        void SelectNoteType()
        {
            Console.WriteLine("Select Note Type");

            SelItems = new List<SelectableItem>();
            SelectableItem si;

            for (int ndx = 0; ndx < Md.MeetingCategories.Count; ndx++)
            {
                si = new SelectableItem()
                {
                    Title = Md.MeetingCategories[ndx].NoteType,
                    Id = ndx.ToString(),
                    SelPos = ndx
                };

                SelItems.Add(si);
            }
            SelectFromList("SEL_GROUP", "Select Category", SelItems, false, 320);
            
        }

        /// <summary>
        /// Opens the editor popup for CurrentNote. When CurrentNote is null it first creates a new
        /// note with the given group number and type. Nothing opens unless a meeting is selected,
        /// because the note is filed under CurrentMeeting when saved.
        /// </summary>
        void ProcessCurrentNote(int groupNum = 0, string groupName ="")
        {
            if (CurrentMeeting == null)
            {
                DisplayAlert("No Meeting", "No meeting is selected.", "OK");
                return;
            }

            string title = "Edit Note";

            // A selected placeholder row is not null, so it opens as "Edit Note" with its
            // placeholder text and category.
            if (CurrentNote == null)
            {
                CurrentNote = new MeetingItem
                {
                    Note = "",
                    Type = groupName,
                    GroupNum = groupNum
                };
                title = "Add Note";
            }

     
            BuildNoteEditLayout();

            PuTitleLabel.Text = title;
            PuNoteEditor.Text = CurrentNote.Note;
            PuCategoryLabel.Text = CurrentNote.Type;
            

            // The last argument is 3 on phones and 40 on other devices.
            MakeGenericPopup("EDIT_POPUP_NOTE", NoteEditView, 316, 340, Ad.DeviceLevel == DeviceType.Phone ? 3 : 40);
        }


        // Called when a generic popup is closed with Ok or Cancel
        // PopupCloseType: 0=Cancel 1=Ok   PopupSelRow  -1 if row was not selected
        public override void PopupIsComplete()
        {
            // Cancel and OK both end here. The popup id tells which picker or prompt produced the
            // result.
            bool deselect = true;

            Console.WriteLine("\nES - PopupComplete CloseType:{0} SelID:{1} Text:{2} POS:{3}  ID:{4}",
                PopupCloseType, PopupSelId, PopupSelText, PopupSelRow, PopupId);

            if (PopupCloseType == PopupResult.Cancel)  // Cancel
            {
                // Cancelling the category picker must keep the list selection, because the note
                // editor is still open. Clearing it would raise ItemSelected with null and leave
                // CurrentNote null when OK is pressed.
                if (PopupId != "SEL_GROUP") NoteList.SelectedItem = null;
                return;
            }


            switch (PopupId)
            {
                case "SEL_GROUP":
                    // Only the label changes here. The note itself takes the category when the
                    // editor's OK is pressed.
                    PuCategoryLabel.Text = PopupSelText;  
                    deselect = false;
                    break;

                case "SEL_MEETING":
                    // The id is the MeetingNum string set by SelectMeeting, e.g. "7" selects the
                    // meeting numbered 7.
                    int mtgNum = Int32.Parse(PopupSelId);
                    Console.WriteLine("SelID:" + PopupSelId);
                    CurrentMeeting = Pd.Meetings.Find(x => x.MeetingNum == mtgNum);
                    SetupCurrentMeeting();
                    break;

                case "NEW_MEETING":
                    CreateNewMeeting(PopupSelText);
                    break;
            }
            if (deselect) NoteList.SelectedItem = null;

            // Reset only on the OK path, since Cancel returns earlier.
            PopupId = "";
        }

        /// <summary>
        /// Blank or whitespace-only names are ignored.
        /// </summary>
        void CreateNewMeeting(string name)
        {
            name = name.Trim();
            if (name.Trim() == "") return;

            // The duplicate check compares trimmed names exactly, so case differences count as
            // different names.
            List<MeetingEvent> matchingMtgs = Pd.Meetings.Where(me => me.Name == name).ToList();
            if (matchingMtgs.Count > 0) 
            {
                DisplayAlert("", "Name already used for a meeting.", "OK");
                return;
            }
        
            MeetingEvent me = new MeetingEvent();
            me.Name = name;
            
            // The new meeting becomes the current one straight away, and the list switches to its
            // notes.
            Pd.AddMeetingEvent(me);

            CurrentMeeting = me;
            
            SetupCurrentMeeting();

        }

        /// <summary>
        /// Only a note with an empty CreatedDTime is assigned to the current meeting. Existing
        /// notes keep their meeting, even when edited from the all-notes view.
        /// </summary>
        void SaveCurrentNote()
        {
            if (CurrentNote.CreatedDTime == "")
            {
                CurrentNote.MeetingNum = CurrentMeeting.MeetingNum;
            }
            Pd.SaveMeetingNoteToFile(CurrentNote);
          
            RefreshNoteList();
        }


        /// <summary>
        /// Label on top, then search box and toggle button side by side, then the list filling the
        /// rest. At width 400 the search box is 230 wide and the button spans x 230 to 398.
        /// </summary>
        void BuildPageLayout()
        {
            PgLayout = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.TextBackground
            };

         
            PgLayout.Children.Add(MeetingLabel,
                Constraint.Constant(2),
                Constraint.Constant(4),
                null,
                null);

            PgLayout.Children.Add(SrchBox,
                Constraint.Constant(2),
                Constraint.Constant(30),
                Constraint.RelativeToParent((parent) => { return parent.Width - 170; }),
                Constraint.Constant(40));


            PgLayout.Children.Add(AllNoteToggleButton,
             Constraint.RelativeToParent((parent) => { return parent.Width - 170; }),
             Constraint.Constant(30),
             Constraint.Constant(168),
             Constraint.Constant(40));


            PgLayout.Children.Add(NoteList,
                Constraint.Constant(4),
                Constraint.Constant(80),
                Constraint.RelativeToParent((parent) => { return parent.Width -8; }),
                Constraint.RelativeToParent((parent) => { return parent.Height - 100; }));

            // Hands the built layout to the base page as its main content.
            DetailArea = PgLayout;

        }

        /// <summary>
        /// Adds three menu entries whose ids are handled in MenuSelected, and registers the help
        /// page for the tips option.
        /// </summary>
        void BuildRightMenu()
        {
            Console.WriteLine("BuildRiight Menu");
                List<SelectableItem> menOptions = new List<SelectableItem>();
                int menCnt = 0;
                menOptions.Add(new SelectableItem() { Title = "New Meeting", Id = "NM", SelPos = menCnt, Selected = false });
                menOptions.Add(new SelectableItem() { Title = "Select Meeting", Id = "SM", SelPos = menCnt, Selected = false });
                menOptions.Add(new SelectableItem() { Title = "Email Notes", Id = "EN", SelPos = menCnt, Selected = false });

                SetupPageTips("H_MeetingNotes.htm");
                InitializeRightMenu(menOptions, 200);

        }

        /// <summary>
        /// Handles right-menu picks by id. New Meeting and Email Notes are refused in read-only
        /// mode, while Select Meeting stays available.
        /// </summary>
        public override void MenuSelected(int pos, string id)
        {
            base.MenuSelected(pos, id);
            Console.WriteLine(String.Format("View Menu Pos:{0} ID:{1}", pos, id));

            if (id == "NM" || id == "EN")
            {
                if (IsReadOnly)
                {
                    DisplayAlert("Meetings", "You are not authorized to edit meeting notes. Contact your stage manager.", "OK");
                    return;
                }
            }

            switch (id)
            {
                case "NM":  // New Meeting
                    Console.WriteLine("New Meeting");
                    // Today's date becomes the suggested name. The typed name comes back in
                    // PopupIsComplete as "NEW_MEETING".
                    string dv = System.DateTime.Now.ToString("MM/dd/yyyy");
                    PromptForText("NEW_MEETING", dv, "Enter Meeting Name", 1, 133);
                    break;
                case "SM":  // Select Meeting
                    Console.WriteLine("Select Rehearsal");
                    SelectMeeting();
                    break;

                case "EN":  // Email Notes
                    Console.WriteLine("Email Notes");
                    EmailMeetingNotes();
                    break;

                // The tips entry is only logged here.
                case "TP":
                    Console.WriteLine("Tips");
                    break;

            }

        }


        /// <summary>
        /// Builds an HTML email of the current meeting's notes, grouped by category, and addresses
        /// it to the cast email list.
        /// </summary>
        void EmailMeetingNotes()
        {
            if (CurrentMeeting == null)
            {
                DisplayAlert("No Meeting", "No meeting is selected.", "OK");
                return;
            }

            StringBuilder sb = new StringBuilder();
            string castEmails;
            string castPhones;

            // The email addresses come back as one comma-separated string, which is split into
            // recipients below.
            Pd.GetCastEmailAndIds(false, true, false, out castEmails, out castPhones);


            sb.AppendLine("<!DOCTYPE html><html><body>");

            // On Android, categories use HTML ordered lists, with a style that aligns table cells
            // to the top. Other platforms number notes by hand with indented text and line breaks.
            if (Device.OS == TargetPlatform.Android)
            {
                sb.AppendLine("<style type='text/css'>");
                sb.AppendLine(" td {");
                sb.AppendLine("vertical-align:text-top;");
                sb.AppendLine("}");
                sb.AppendLine("</style>");
            }

            sb.AppendLine("Meeting notes for: <b>" + CurrentMeeting.Name + "</b><br><br>");
            
            // Notes are sorted by group number, then by CreatedDTime compared as text, so each
            // category's notes come out together.
            List<MeetingItem> mns = Notes.Where(mi => mi.MeetingNum == CurrentMeeting.MeetingNum) .OrderBy(mi=>mi.GroupNum).ThenBy(mi=>mi.CreatedDTime).ToList();

            string category = "";
            int noteNum= 0;

            
            foreach (MeetingItem mn in mns)
            {
                // A new heading is written whenever the type changes from the previous note. Each
                // list after the first closes the one before it.
                if (mn.Type != category)
                {
                    if (category != "")
                    {
                        sb.AppendLine("</ol>");
                    }
                    sb.AppendLine("<br><b><u>" + mn.Type.ToUpper()+ "</u></b>");
                    // Numbering restarts per category, e.g. two lighting notes and one sound note
                    // give 1., 2. under LIGHTS and 1. under SOUND.
                    noteNum = 0;
                    if (Device.OS == TargetPlatform.Android)
                    {
                        sb.AppendLine("<ol>");
                    }
                    else
                    {
                        sb.AppendLine("<br>");
                    }
                }

                noteNum++;
                if (Device.OS == TargetPlatform.Android)
                {
                    sb.AppendLine("<li>" + mn.Note  + "</li>");
                }
                else
                {
                    sb.AppendLine("&nbsp;&nbsp;&nbsp;" + noteNum.ToString()+". " + mn.Note + "<br>");
                }
               
                category = mn.Type;
            }

            if (mns.Count > 0)
            {
                sb.AppendLine("</ol>");
            }
            sb.AppendLine("</body></html>");

            String html = sb.ToString();
            
            Console.WriteLine("html:\n" + html);
            // The subject is "Meeting Notes:" plus the meeting name. The empty attachment path
            // means no attachment is sent.
            string[] toList = castEmails.Split(new Char[] { ',' });
            string attachmentPath = "";
            Messaging.SendEmail("Meeting Notes:" + CurrentMeeting.Name, toList, null, null,
                                html, true, attachmentPath, this);
          
        }

        /// <summary>
        /// Lists meetings newest first by MeetingNum, with each meeting's number as its id, for the
        /// "SEL_MEETING" picker.
        /// </summary>
        void SelectMeeting()
        {
            if (Pd.Meetings.Count == 0)
            {
                DisplayAlert("", "No meetings to select!", "OK");
                return;
            }

            SelItems = new List<SelectableItem>();
            SelectableItem si;
            List<MeetingEvent> mtgs = Pd.Meetings.OrderByDescending(me => me.MeetingNum).ToList();
            int ndx = 0;
            foreach (MeetingEvent me in mtgs)
            {

                si = new SelectableItem()
                {
                    Title = me.Name,
                    Id = me.MeetingNum.ToString(),
                    SelPos = ndx
                };

                SelItems.Add(si);
                ndx++;
            }
            SelectFromList("SEL_MEETING", "   Select Meeting", SelItems, false, 320);

        }

        /// <summary>
        /// Stores the search text in upper case, using empty for null, and reloads the list.
        /// </summary>
        void OnSrchTextChanged(object sender, TextChangedEventArgs args)
        {
            if (args.NewTextValue == null)
                SearchText = "";
            else
                SearchText = args.NewTextValue.ToUpper();
            Console.WriteLine("Search for:" + SearchText);
            RefreshNoteList();
        }

        /// <summary>
        /// Rebuilds the list from Notes on each call: filter by mode, filter by search, then group
        /// by category number. It also clears CurrentNote.
        /// </summary>
        void RefreshNoteList()
        {
            if (LoadingData) return;
            CurrentNote = null;

            // Stays -10 when no meeting is selected, so only notes with that MeetingNum or an
            // empty CreatedDTime pass the meeting filter.
            int meetingNum = -10;
            if (CurrentMeeting != null)
            {
                meetingNum = CurrentMeeting.MeetingNum;
            }

            List<MeetingItem> mns;
            if (DisplayMode == "M")
            { // Show only notes for current Meeting
                // Items with an empty CreatedDTime are kept whatever their meeting.
                mns = Notes.Where(mi => mi.MeetingNum == meetingNum || mi.CreatedDTime =="").ToList();
            }
            else
            {
                // All-notes mode drops items with an empty CreatedDTime and keeps every real note.
                mns = Notes.Where(mi => mi.CreatedDTime != "").ToList();
            }

            if (SearchText.Trim() != "")
            {
                // Case-insensitive substring match on the note text, which also drops items with
                // an empty CreatedDTime.
                mns = mns.Where(mi => mi.Note.ToUpper().Contains(SearchText.ToUpper()) && mi.CreatedDTime != "").ToList();
            }

            // Because notes are sorted before grouping, groups come out in ascending group number
            // and notes within a group by CreatedDTime text.
            IEnumerable<Grouping<int, MeetingItem>> sortedList =
                 from note in mns.OrderBy(note => note.GroupNum).ThenBy(note => note.CreatedDTime)
                 group note by note.GroupNum into noteGroup
                 select new Grouping<int, MeetingItem>(noteGroup.Key, noteGroup);

            ObservableCollection<Grouping<int, MeetingItem>> group1 = new ObservableCollection<Grouping<int, MeetingItem>>(sortedList);
            // Meeting mode then fills in every category with no notes, so all headers appear and
            // each one has a row to tap.
            if (DisplayMode == "M")
            { // When showing one mtg notes, add headers for unused groups
                AddMissingGroups(group1);
            }



            NoteList.ItemsSource = group1;
            NoteList.IsGroupingEnabled = true;
            // New templates are set on every refresh, so cells built afterwards read the current
            // DisplayMode.
            NoteList.GroupHeaderTemplate = new DataTemplate(typeof(MeetingGroupHeaderCell));
            NoteList.ItemTemplate =  new DataTemplate(typeof(MtgNoteCell));

        }

        /// <summary>
        /// Walks the categories in list order and inserts a placeholder group wherever the group at
        /// that position has a different key or is missing. It relies on the categories being in
        /// the same ascending order as the sorted groups.
        /// </summary>
        void AddMissingGroups(ObservableCollection<Grouping<int, MeetingItem>> groups)
        {
            
            Console.WriteLine("Group Count:" + groups.Count);
            for (int x = 0; x < Ad.Master.MeetingCategories.Count; x++)
            {
                MeetingNoteType mnt = Ad.Master.MeetingCategories[x];
                // With categories for groups 1, 2 and 3 and notes only in group 2, the groups
                // start as [2]. Position 0 inserts 1, giving [1,2]. Position 1 matches. Position 2
                // is past the end and inserts 3, giving [1,2,3].
                if (x > (groups.Count -1) || mnt.Group != groups[x].Key) // Group is missing
                {
                    MeetingItem mi = new MeetingItem();
                    // An empty CreatedDTime marks the placeholder, so the cell draws it in blue
                    // and saving it files it under the current meeting. Placeholders are not added
                    // to Notes.
                    mi.CreatedDTime = "";
                    mi.Type = mnt.NoteType;
                    mi.Note = "Fake Note";
                    mi.GroupNum = mnt.Group;
                    Grouping<int, MeetingItem> mg
                        = new Grouping<int, MeetingItem>(mnt.Group, mi);
                    groups.Insert(x, mg);
                }
            }
            Console.WriteLine("Group Count:" + groups.Count);
        }





    }
}
