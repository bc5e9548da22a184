/*
 * Lets the user view and edit seven lists of master preferences, one per tab, and write each
 * change straight back to the master data. Picking a tab loads that list from MasterData into the
 * working list Preferences, sets the column headers and binds the ListView. Choosing a row sets
 * SelectedPref, which decides which buttons are enabled. Add, Edit, Remove and the move buttons
 * change Preferences, rebuild each item's SettingValue string and then pass the list, or for cue
 * buttons the single edited item, to SaveMasterPreferences. The rule they all depend on is that an
 * item's Sequence equals its index in Preferences.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;
using Plugin.Settings;
using Plugin.Settings.Abstractions;


namespace Theatre
{
    public class MasterPrefPage : RightMenuWithPopupsPage
    {
        /// <summary>
        /// Shared application data; the master record is read from it once, in the constructor.
        /// </summary>
        AppData Ad = AppData.Instance;
        /// <summary>
        /// Source of every list shown and the target of every save; SaveMasterPreferences is called
        /// on it after each add, edit, remove or move.
        /// </summary>
        MasterData Md;

        AbsoluteLayout FullLayout;
        List<PrefItem> Preferences;    // working copy of preferences to edit
        /// <summary>
        /// The item that Edit, Remove and the move buttons act on. The ListView selection sets it,
        /// and AddPreference replaces it with a new item that is not yet in Preferences.
        /// </summary>
        PrefItem SelectedPref;

        /// <summary>
        /// Static, so the last selected tab position and its two-letter code stay readable outside
        /// this instance. The code ("MT", "PT", "PH", "BE", "QN", "CT" or "CB") drives every
        /// per-tab switch below.
        /// </summary>
        static public int CurrentTabPos = 0;
        static public string CurrentTabCode = "";

        /// <summary>
        /// Setting type passed to new items and to the save for every tab except cue buttons, where
        /// each of the three items carries its own type.
        /// </summary>
        string CurrentSettingType = "";

        SegmentControl TabsSegment = null;

        ListView PrefList;

        Button BtnAdd, BtnRemove, BtnEdit, BtnMoveUp, BtnMoveDown;

        RelativeLayout PopupEdit;
        StackLayout Header;
        Label HeaderCol1, HeaderCol2, HeaderCol3;
        Entry EditVal1, EditVal2, EditVal3;
        Label LabelVal1, LabelVal2, LabelVal3;
        Label LabelTitle;



        /// <summary>
        /// BuildFullLayout must run before SetupTabData, because SetupTabData writes to the header
        /// labels, the ListView and the buttons it creates. BuildPopupEditor only builds the popup
        /// content; it is shown later by EditPreference.
        /// </summary>
        public MasterPrefPage()
        {
            Title = "Customize Options";
            Md = Ad.Master;

            Preferences = new List<PrefItem>();

            BuildFullLayout();
            SetupPageTips("H_CustomizedOptions.htm");
            DetailArea = FullLayout;

            BuildPopupEditor();

            // Nothing is placed on screen until the first size change, because every position is
            // computed from FullLayout's measured width and height.
            SizeChanged += sizeChanged;

            SetupTabData(0);
        }

        void BuildFullLayout()
        {
            BuildHeaderLayout();

            FullLayout = new AbsoluteLayout()
            {
                BackgroundColor = App.TextBackground
            };

            TabsSegment = new SegmentControl();
            TabsSegment.TintColor = App.ClrSegmentSelBackground;
            TabsSegment.BgColor = App.ClrSegmentSelText;
            // Segment indexes 0 to 6 match the cases in SetupTabData, so adding or reordering a
            // segment means changing that switch to match.
            TabsSegment.AddSegment("Meeting\nTopics", "");
            TabsSegment.AddSegment("Prop\nTypes", "");
            TabsSegment.AddSegment("Prop\nLocations", "");
            TabsSegment.AddSegment("Blocking", "");
            TabsSegment.AddSegment("Reh.\nNotes", "");
            TabsSegment.AddSegment("Cue\nTypes", "");
            TabsSegment.AddSegment("Cue\nButtons", "");
            TabsSegment.SelectedSegment = 0;
            TabsSegment.SelectedSegmentChanged += OnTabsChanged;

            // Each button only calls a method. Whether it is enabled is decided later by
            // SetAvailableButtons, not by the true values set here.
            BtnAdd = new Button()
            {
                IsEnabled = true,
                Text = "Add",
                Command = new Command(() =>
                {
                    AddPreference();
                }),
            };

            BtnRemove = new Button()
            {
                IsEnabled = true,
                Text = "Remove",
                Command = new Command(() =>
                {
                    RemovePreference();
                }),
            };

            BtnEdit = new Button()
            {
                IsEnabled = true,
                Text = "Edit",
                Command = new Command(() =>
                {
                    EditPreference("Edit Item");
                }),
            };

            BtnMoveUp = new Button()
            {
                IsEnabled = true,
                Text = "Move Up",
                Command = new Command(() =>
                {
                    MovePreference("UP");
                }),
            };

            BtnMoveDown = new Button()
            {
                IsEnabled = true,
                Text = "Move Down",
                Command = new Command(() =>
                {
                    MovePreference("DOWN");
                }),
            };

            PrefList = new ListView()
            {
                RowHeight = 60,
                BackgroundColor = App.ListBackground,
                SeparatorColor = App.ClrVisibleListSeparator
            };

            // The only place a ListView selection reaches SelectedPref, so setting
            // PrefList.SelectedItem in code also updates the selection and the enabled buttons
            // through this handler.
            PrefList.ItemSelected += (sender, e) =>
            {
                Console.WriteLine("ItemSelected");
                SelectedPref = (PrefItem) e.SelectedItem;
                SetAvailableButtons();
            };


            Utils.FormatButton(BtnAdd, App.TextBackground);
            Utils.FormatButton(BtnRemove, App.TextBackground);
            Utils.FormatButton(BtnEdit, App.TextBackground);
            Utils.FormatButton(BtnMoveUp, App.TextBackground);
            Utils.FormatButton(BtnMoveDown, App.TextBackground);

            FullLayout.Children.Add(TabsSegment);
            FullLayout.Children.Add(BtnAdd);
            FullLayout.Children.Add(BtnRemove);
            FullLayout.Children.Add(BtnEdit);
            FullLayout.Children.Add(BtnMoveUp);
            FullLayout.Children.Add(BtnMoveDown);
            FullLayout.Children.Add(PrefList);
            FullLayout.Children.Add(Header);
        }

        /// <summary>
        /// Builds the three column titles shown above the list. Their text, width and visibility
        /// are reset for each tab by SetupTabData, so the initial texts only last until the first
        /// tab loads.
        /// </summary>
        void BuildHeaderLayout()
        {
            HeaderCol1 = new Label()
            {
                TextColor = App.ClrGroupHeaderText,
                FontSize = 18,
                WidthRequest = 140,
                FontAttributes = FontAttributes.Bold,
                Text = "Column 1"
            };

            HeaderCol2 = new Label()
            {
                TextColor = App.ClrGroupHeaderText,
                VerticalOptions = LayoutOptions.StartAndExpand,
                FontSize = 18,
                WidthRequest = 140,
                FontAttributes = FontAttributes.Bold,
                Text = "Column 1"
            };

            HeaderCol3 = new Label()
            {
                TextColor = App.ClrGroupHeaderText,
                FontSize = 18,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Text = "Column 3"
            };

            Header = new StackLayout()
            {
                Padding = 5,
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = App.GroupHeadingBackground
            };

            Header.Children.Add(HeaderCol1);
            Header.Children.Add(HeaderCol2);
            Header.Children.Add(HeaderCol3);
        }


        /// <summary>
        /// Splits the layout width into count equal slots and puts the button in slot pos, 26 high
        /// and 3 above the bottom edge. Example: width 500 and count 5 give slots 100 wide, so pos
        /// 3 starts at x 300.
        /// </summary>
        void SetupButtonItem(Button btn, int pos, int count)
        {
            int height = 26;
            AbsoluteLayout.SetLayoutBounds(btn, new Rectangle((FullLayout.Width/count)*pos, FullLayout.Height - height - 3, FullLayout.Width / count, height));
        }


        void sizeChanged(object sender, EventArgs ev)
        {
            double width = FullLayout.Width;
            double height = FullLayout.Height;
            Console.WriteLine("Size: ( {0}, {1} )", FullLayout.Width, FullLayout.Height );

            // Fixed heights stack the page: tabs from 0 to 80, header from 75 to 131, then the
            // list. The list's height leaves 140 plus 26 for the bottom button row. Example:
            // height 600 gives a list 434 high that ends at 565, and the buttons sit at 571.
            AbsoluteLayout.SetLayoutBounds(TabsSegment, new Rectangle(0, 0, width, 80));

            SetupButtonItem(BtnAdd, 0, 5);
            SetupButtonItem(BtnRemove, 1, 5);
            SetupButtonItem(BtnEdit, 2, 5);
            SetupButtonItem(BtnMoveUp, 3, 5);
            SetupButtonItem(BtnMoveDown, 4, 5);

            AbsoluteLayout.SetLayoutBounds(Header, new Rectangle(4, 75, width - 8, 56));
            AbsoluteLayout.SetLayoutBounds(PrefList, new Rectangle(4, 131, width-8, height-140-26));

        }

        void OnTabsChanged(object sender, int SegmentIndex)
        {
            Console.WriteLine("Seg:" + SegmentIndex);
            SetupTabData(SegmentIndex);
        }

        /// <summary>
        /// Reloads Preferences from MasterData for the chosen tab and drops any selection, so an
        /// item selected on one tab never carries over to another. Every header is reset first, so
        /// each case only needs to set the columns it uses.
        /// </summary>
        void SetupTabData(int segIndex)
        {
            CurrentTabPos = segIndex;
            SelectedPref = null;
                CurrentSettingType = "";

            Preferences.Clear();
            HeaderCol1.Text = "";
            HeaderCol2.Text = "";
            HeaderCol3.Text = "";
            HeaderCol1.WidthRequest = 300;
            HeaderCol2.WidthRequest = 300;
            HeaderCol2.IsVisible = false;
            HeaderCol3.IsVisible = false;
 
           // In every case Val1 holds the main value and Val2 the second field when the tab has
           // one. Cue buttons are the exception: Val1 is the fixed button name, Val2 the label and
           // Val3 the inserted text.
           switch (CurrentTabPos) {
                case 0:
                    CurrentSettingType = "Meeting";
                    CurrentTabCode = "MT";
                    HeaderCol1.Text = "Meeting Topic";
                    foreach ( MeetingNoteType mnt in Md.MeetingCategories)
                    {
                        Preferences.Add(new PrefItem ( CurrentSettingType, mnt.NoteType, "", "", Preferences.Count ));
                    }
                    break;


                case 1:
                    CurrentSettingType = "PropType";
                    CurrentTabCode = "PT";
                    HeaderCol1.Text = "Prop Type";
                    foreach (string prop in Md.PropTypes)
                    {
                        Preferences.Add(new PrefItem(CurrentSettingType, prop, "", "", 0));
                    }
                    break;

                case 2:
                    CurrentSettingType = "PropHome";
                    CurrentTabCode = "PH";
                    HeaderCol1.Text = "Location at start of show";
                    foreach (string loc in Md.PropHomes)
                    {
                        Preferences.Add(new PrefItem(CurrentSettingType, loc, "", "", 0));
                    }
                    break;

                case 3:
                    CurrentSettingType = "BlockingEdit";
                    CurrentTabCode = "BE";
                    HeaderCol1.Text = "Button Name";
                    HeaderCol2.Text = "Text to insert";
                    HeaderCol2.IsVisible = true;
                    HeaderCol1.WidthRequest = 140;
                    foreach (QuickEditNotation item in Md.QuickNotations)
                    {
                        Preferences.Add(new PrefItem(CurrentSettingType, item.ButtonLabel, item.InsertText, "", Preferences.Count));
                    }
                    break;


                case 4:
                    CurrentSettingType = "QNotes";
                    CurrentTabCode = "QN";
                    HeaderCol1.Text = "Button Name";
                    HeaderCol2.Text = "Text of Rehearsal Note";
                    HeaderCol2.IsVisible = true;
                    HeaderCol1.WidthRequest = 140;
                    foreach (RehearsalQuickNote item in Md.QuickNotes)
                    {
                        Preferences.Add(new PrefItem(CurrentSettingType, item.Name, item.Note, "", 0));
                    }
                    break;


                case 5:
                    CurrentSettingType = "CueType";
                    CurrentTabCode = "CT";
                    HeaderCol1.Text = "Cue Code";
                    HeaderCol2.Text = "Name of Cue/Button";
                    HeaderCol2.IsVisible = true;
                    HeaderCol1.WidthRequest = 140;
                    foreach (CueType item in Md.CueTypes)
                    {
                        Preferences.Add(new PrefItem(CurrentSettingType, item.Code, item.Description, "", 0));
                    }
                    break;

                case 6:
                    CurrentSettingType = "CueButton";
                    CurrentTabCode = "CB";
                    HeaderCol1.Text = "Button Type";
                    HeaderCol2.Text = "Button Label\n  (Blank to remove)";
                    HeaderCol3.Text = "Text Inserted";
                    HeaderCol2.IsVisible = true;
                    HeaderCol3.IsVisible = true;
                    HeaderCol1.WidthRequest = 140;
                    HeaderCol2.WidthRequest = 160;
                    // Each of the three cue button items has its own SettingType, which
                    // SavePreferencesToDatabase uses to store only that one setting.
                    Preferences.Add(new PrefItem("CueWarn", "Warning", Md.CueActionButtonWarn, Md.CueActionInsertWarn, 0));
                    Preferences.Add(new PrefItem("CueStandBy", "Stand By", Md.CueActionButtonStandBy, Md.CueActionInsertStandBy, 0));
                    Preferences.Add(new PrefItem("CueGo", "Go", Md.CueActionButtonGo, Md.CueActionInsertGo, 0));
                    break;

            }
            // Sets Sequence to the list index for every item, whatever value the constructor
            // received above. Add, remove and move all rely on Sequence and index being equal.
            int i = 0;
            foreach (PrefItem pref in Preferences)
            {
                pref.Sequence = i;
                i++;
            }

            // Preferences is the same list object as before, so ItemsSource is cleared first to
            // make the ListView load the new contents.
            PrefList.ItemsSource = null;
            PrefList.ItemsSource = Preferences;
            PrefList.ItemTemplate = new DataTemplate(typeof(PrefItemCell));

            SetAvailableButtons();
        }

        /// <summary>
        /// Builds one shared editor for every tab: a title plus three label/entry pairs, stacked at
        /// fixed offsets. Each step down is the row height plus a gap: 30+2 for the title, 20+2 for
        /// a label and 40+6 for an entry. EditPreference hides the rows a tab does not use.
        /// </summary>
        void BuildPopupEditor()
        {
            EditVal1 = new Entry();
            EditVal2 = new Entry();
            EditVal3 = new Entry();

            LabelVal1 = new Label()
            {
                Text = "Label 1"
            };

            LabelVal2 = new Label()
            {
                Text = "Label 2"
            };

            LabelVal3 = new Label()
            {
                Text = "Label 3"
            };

            LabelTitle = new Label()
            {
                Text = "Title",
                FontSize = 18,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center
            };

            Utils.FormatEntry(EditVal1, "");
            Utils.FormatEntry(EditVal2, "");
            Utils.FormatEntry(EditVal3, "");

            // OK only closes the popup after validation passes, inside SavePopupData. Cancel
            // closes it at once, so a new item created by AddPreference is dropped without
            // reaching Preferences.
            Button BtnOk = new Button()
            {
                Text = "OK",
                Command = new Command(() =>
                {
                    Console.WriteLine("Save Note");
                    SavePopupData();
                })
            };

            Button BtnCancel = new Button()
            {
                Text = "Cancel",
                Command = new Command(() =>
                {
                    CloseGenericPopup(false);
                })
            };


            PopupEdit = new RelativeLayout()
            {
                BackgroundColor = App.TextBackground,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };


            int yPos = 4;
            PopupEdit.Children.Add(LabelTitle,
                Constraint.Constant(4),
                Constraint.Constant(yPos),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width - 8;
                }),
                Constraint.Constant(30));

            yPos += 32;
            PopupEdit.Children.Add(LabelVal1,
                Constraint.Constant(4),
                Constraint.Constant(yPos),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width - 8;
                }),
                Constraint.Constant(20));

            yPos += 22;
            PopupEdit.Children.Add(EditVal1,
                Constraint.Constant(8),
                Constraint.Constant(yPos),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width - 16;
                }),
                Constraint.Constant(40));

            yPos += 46;
            PopupEdit.Children.Add(LabelVal2,
                Constraint.Constant(4),
                Constraint.Constant(yPos),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width - 8;
                }),
                Constraint.Constant(20));

            yPos += 22;
            PopupEdit.Children.Add(EditVal2,
                Constraint.Constant(8),
                Constraint.Constant(yPos),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width - 16;
                }),
                Constraint.Constant(40));

            yPos += 46;
            PopupEdit.Children.Add(LabelVal3,
                Constraint.Constant(4),
                Constraint.Constant(yPos),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width - 8;
                }),
                Constraint.Constant(20));

            yPos += 22;
            PopupEdit.Children.Add(EditVal3,
                Constraint.Constant(8),
                Constraint.Constant(yPos),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width - 16;
                }),
                Constraint.Constant(40));

            yPos += 46;
            SetupBottomButtons(PopupEdit, 600, BtnOk, BtnCancel);
        }

        void SetAvailableButtons()
        {
            // Only Add starts enabled. Every other action needs a selected row, so with no
            // selection, or with an unknown tab code, only Add is offered.
            bool add = true;
            bool rem = false;
            bool edit = false;
            bool up = false;
            bool down = false;

            // Only meeting topics and blocking buttons can be reordered, because only their stored
            // values carry a position. Cue buttons are a fixed set of three, so they can be edited
            // but not added or removed.
            switch (CurrentTabCode)
            {
                case "MT":
                case "BE":
                    if (SelectedPref != null)
                    {
                        rem = true;
                        edit = true;
                        up = true;
                        down = true;
                    }
                    break;

                case "PT":
                case "PH":
                case "QN":
                case "CT":
                    if (SelectedPref != null)
                    {
                        rem = true;
                        edit = true;
                    }
                    break;

                case "CB":
                    add = false;
                    if (SelectedPref != null)
                    {
                        edit = true;
                    }
                    break;
            }

            BtnAdd.IsEnabled = add;
            BtnRemove.IsEnabled = rem;
            BtnEdit.IsEnabled = edit;
            BtnMoveUp.IsEnabled = up;
            BtnMoveDown.IsEnabled = down;
        }

        /// <summary>
        /// The new item is not added to Preferences here. SavePopupData adds it only after
        /// validation, using the NewItem flag to tell an add from an edit.
        /// </summary>
        void AddPreference()
        {
            SelectedPref = new PrefItem(CurrentSettingType, "", "", "", 0);
            SelectedPref.NewItem = true;
            EditPreference("Add Item");
        }

        /// <summary>
        /// Tabs after position 2 (blocking, rehearsal notes, cue types and cue buttons) show a
        /// second field, and the popup grows by 68 for that row, from 150 to 218. show3 is never
        /// set to true here, so the third row stays hidden.
        /// </summary>
        void EditPreference(string title = "Edit Item")
        {
            Console.WriteLine("Edit");

            LabelTitle.Text = title;
            bool more = false;

            bool show3 = false;
            int height = 150;
            if (CurrentTabPos > 2)
            {
                more = true;
                height += 68;
            }
            LabelVal2.IsVisible = more;
            EditVal2.IsVisible = more;
            LabelVal3.IsVisible = show3;
            EditVal3.IsVisible = show3;
            // SetPopupData must run after the title is set, because for cue buttons it replaces
            // the title with one built from the button name.
            SetPopupData();
            MakeGenericPopup("EDIT_PREF", PopupEdit, 420, height, 80);
            EditVal1.Focus();
        }

        /// <summary>
        /// Fills the entries from SelectedPref and sets the field labels for the current tab. For
        /// cue buttons the fields are shifted: entry 1 edits Val2 and entry 2 edits Val3, while
        /// Val1 stays fixed and only appears in the title.
        /// </summary>
        void SetPopupData()
        {
            EditVal1.Text = SelectedPref.Val1;
            EditVal2.Text = SelectedPref.Val2;
            EditVal3.Text = SelectedPref.Val3;

            switch (CurrentTabCode)
            {
                case "MT":
                    LabelVal1.Text = "Meeting Topic";
                    break;

                case "PT":
                    LabelVal1.Text = "Prop Type";
                    break;

                case "PH":
                    LabelVal1.Text = "Prop Location";
                    break;

                case "BE":
                    LabelVal1.Text = "Button Name";
                    LabelVal2.Text = "Text to Insert";
                    break;

                case "QN":
                    LabelVal1.Text = "Button Name";
                    LabelVal2.Text = "Text of Rehearsal Note";
                    break;

                case "CT":
                    LabelVal1.Text = "Cue Code";
                    LabelVal2.Text = "Name of Cue/Button";
                    break;

                case "CB":
                    LabelTitle.Text = "Edit " + SelectedPref.Val1 + " Cue";
                    LabelVal1.Text = "Label on button  (blank to remove)";
                    LabelVal2.Text = "Text to Insert";
                    EditVal1.Text = SelectedPref.Val2;
                    EditVal2.Text = SelectedPref.Val3;
                    break;

            }
        }

        /// <summary>
        /// Shows an alert and focuses the first failing field, then returns false, so at most one
        /// error is reported per press of OK. The first field is required on every tab except cue
        /// buttons. The second is required whenever it is shown, except on the cue button tab when
        /// the label is blank, since a blank label removes the button.
        /// </summary>
        bool ValidPopupData()
        {
            bool ok = true;
            string val;
            string errMsg = "";
            if (CurrentTabCode != "CB")
            {
                val = EditVal1.Text.Trim();
                if (val == "")
                {
                    errMsg = "Value is required for " + LabelVal1.Text;
                    ok = false;
                    DisplayAlert("Data Error", errMsg, "OK");
                    EditVal1.Focus();
                }
            }

            if (ok && EditVal2.IsVisible)
            {
                bool reqdVal2 = true;
                if (CurrentTabCode == "CB" && EditVal1.Text.Trim() == "")
                {
                    reqdVal2 = false;
                }

                val = EditVal2.Text.Trim();
                if (val == "" && reqdVal2)
                {
                    errMsg = "Value is required for " + LabelVal2.Text;
                    ok = false;
                    DisplayAlert("Data Error", errMsg, "OK");
                    EditVal2.Focus();
                }
            }

            return ok;
        }

        /// <summary>
        /// Copies the entries back using the same field mapping as SetPopupData. The untrimmed text
        /// is stored, because trimming is only used for validation.
        /// </summary>
        void SavePopupData()
        {
            if (!ValidPopupData())
                return;

            CloseGenericPopup(false);

            if (CurrentTabCode == "CB")
            {
                SelectedPref.Val2 = EditVal1.Text;
                SelectedPref.Val3 = EditVal2.Text;
            } else {
                SelectedPref.Val1 = EditVal1.Text;
                SelectedPref.Val2 = EditVal2.Text;
            }
            // A new item is appended with Sequence equal to the old count, which keeps Sequence
            // equal to its index.
            if (SelectedPref.NewItem)
            {
                SelectedPref.NewItem = false;
                SelectedPref.Sequence = Preferences.Count;
                Preferences.Add(SelectedPref);
            }

            // Setting values are rebuilt before the save, because the save writes each item's
            // SettingValue string.
            SetupComputedSettingValues();
            SavePreferencesToDatabase();
            // The selection is restored by Sequence after rebinding, which works because Sequence
            // equals the list index.
            int seq = SelectedPref.Sequence;
            PrefList.ItemsSource = null;
            PrefList.ItemsSource = Preferences;
            PrefList.SelectedItem = null;
            if (seq < Preferences.Count)
            {
                PrefList.SelectedItem = Preferences[seq];
            }
            SetAvailableButtons();
            Console.WriteLine("Count: " + Preferences.Count);
        }

        /// <summary>
        /// Chooses, per tab, how many fields go into each SettingValue and whether the item's
        /// position is added. Cue buttons only rebuild the edited item, as label and inserted text
        /// joined by a colon.
        /// </summary>
        void SetupComputedSettingValues() {
            switch (CurrentTabCode)
            {
                case "MT":
                    ComputeSettingValues(1, true);
                    break;

                case "PT":
                case "PH":
                    ComputeSettingValues(1, false);
                    break;

                case "BE":
                    ComputeSettingValues(2, true);
                    break;

                case "QN":
                case "CT":
                    ComputeSettingValues(2, false);
                    break;

                case "CB":
                    SelectedPref.SettingValue = SelectedPref.Val2 + ":" + SelectedPref.Val3;
                    break;
            }
        }

        /// <summary>
        /// Joins Val1, then Val2 and Val3 up to parmCount, with colons, and adds a 1-based position
        /// when sequence is true. The position comes from list order, not from Sequence, so the
        /// list must already be in order. Example: a blocking item "Cross"/"X" in second place
        /// gives "Cross:X:2".
        /// </summary>
        void ComputeSettingValues(int parmCount, bool sequence)
        {
            string tempVal = "";
            int i = 0;
            foreach (PrefItem pref in Preferences)
            {
                i++;
                tempVal = pref.Val1;
                if (parmCount > 1)
                {
                    tempVal += ":" + pref.Val2;
                }
                if (parmCount > 2)
                {
                    tempVal += ":" + pref.Val3;
                }

                if (sequence)
                {
                    tempVal += ":" + i;
                }
                pref.SettingValue = tempVal;
            }
        }

        /// <summary>
        /// For cue buttons only the edited item is passed, under its own type such as "CueWarn".
        /// Every other tab passes the whole list under the tab's setting type.
        /// </summary>
        void SavePreferencesToDatabase()
        {
            List<PrefItem> parmPreferences;
            string forcedSettingType = "";
            if (CurrentTabCode == "CB")
            {
                forcedSettingType = SelectedPref.SettingType;
                parmPreferences = new List<PrefItem>();
                parmPreferences.Add(SelectedPref);
            } else
            {
                parmPreferences = Preferences;
                forcedSettingType = CurrentSettingType;
            }

            Md.SaveMasterPreferences(parmPreferences, forcedSettingType, "");
        }
        /// <summary>
        /// The Remove button is only enabled with a selected row, so SelectedPref is expected to be
        /// set when this runs.
        /// </summary>
        async void RemovePreference()
        {
            Console.WriteLine("Remove");

            var answer = await DisplayAlert("Delete Event", "Are you sure you want to delete this item: " + SelectedPref.Val1 + "?", "Yes", "No");
            if (answer)
            {
                // After a removal the remaining items are renumbered and re-stored, so positions
                // close the gap and Sequence stays equal to list index.
                Preferences.Remove(SelectedPref);
                for (int i = 0; i < Preferences.Count; i++)
                {
                    Preferences[i].Sequence = i;
                }
                SetupComputedSettingValues();
                SavePreferencesToDatabase();
                PrefList.ItemsSource = null;
                PrefList.ItemsSource = Preferences;
                PrefList.SelectedItem = null;
            }
        }

        /// <summary>
        /// Swaps Sequence values with the neighbour in the chosen direction and then re-sorts the
        /// list. Example: moving up from 2 gives the item at index 1 the value 2 and the selected
        /// item 1. The first item cannot move up and the last cannot move down; both cases return
        /// before anything changes.
        /// </summary>
        void MovePreference(string direction)
        {
            int seq = SelectedPref.Sequence;
            if (direction == "UP")
            {
                if (seq == 0)
                    return;

                Preferences[seq - 1].Sequence = seq;
                SelectedPref.Sequence = seq - 1;
                seq--;
            }
            else
            {
                if (seq >= Preferences.Count - 1)
                    return;

                Preferences[seq + 1].Sequence = seq;
                SelectedPref.Sequence = seq + 1;
                seq++;
            }

            // OrderBy returns a new list, so Preferences now points at a different object and the
            // ListView has to be bound to it again below.
            Preferences = Preferences.OrderBy(pi => pi.Sequence).ToList<PrefItem>();
            // Setting values are rebuilt after sorting, so the positions added for meeting topics
            // and blocking buttons follow the new order.
            SetupComputedSettingValues();

            SavePreferencesToDatabase();

            PrefList.ItemsSource = null;
            PrefList.ItemsSource = Preferences;
            PrefList.SelectedItem = null;
            // Reselects the moved item at its new index. Through the ItemSelected handler this
            // also sets SelectedPref and the buttons again, so repeated moves keep acting on the
            // same item.
            if (seq < Preferences.Count)
            {
                PrefList.SelectedItem = Preferences[seq];
            }
            Console.WriteLine ("Move: " + direction);
        }
    }
}
