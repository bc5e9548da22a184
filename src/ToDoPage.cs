using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;
using System.Windows.Input;
using Xamarin.Forms.PlatformConfiguration;

namespace Theatre
{
    /// <summary>
    /// The Production To Do List/Menu Item
    /// </summary>
    public class ToDoPage : RightMenuWithPopupsPage
    {
        /// <summary>
        /// Shared AppData instance that supplies master data, production data, page capabilities
        /// and device metrics to this page.
        /// </summary>
        readonly AppData Ad = AppData.Instance;
        /// <summary>
        /// Md and Pd are set in the constructor before any view is built, because BuildCrewView
        /// reads both.
        /// </summary>
        MasterData Md;
        ProductionData Pd;

        RelativeLayout FullLayout;
        RelativeLayout DetailLayout;
        RelativeLayout FooterLayout;

        /// <summary>
        /// Its selected index picks the completion filter in RefreshTodoView: 0 is Open, 1 is
        /// Complete and 2 is All.
        /// </summary>
        SegmentControl FilterSegment;

        /// <summary>
        /// Row last selected in the list. Every refresh clears it, so Edit and Delete need a fresh
        /// selection afterwards.
        /// </summary>
        ToDoItem CurrentToDo;
        /// <summary>
        /// Item loaded into the popup by EditToDo. SaveToDoToDatebase writes the popup's values
        /// into this same object.
        /// </summary>
        ToDoItem EditingToDoItem;

        /// <summary>
        /// Mirrors FilterSegment's index. Being static, it is shared by every instance of the page,
        /// while RefreshTodoView reads the segment directly.
        /// </summary>
        public static int CurFilterType = 0;

        // Footer Buttons
        Button BtnAdd;
        Button BtnDelete;
        Button BtnEdit;
        Button BtnResponsibleFIlter;

        /// <summary>
        /// Choices for the owner filter popup. FilterResponsible rebuilds it, and it is set to null
        /// after a popup closes with OK.
        /// </summary>
        List<SelectableItem> SelItems;

        /// <summary>
        /// Crew choices for the edit popup, built once. Each entry's Selected flag carries the
        /// assignment from SetupPopupData through to SaveToDoToDatebase.
        /// </summary>
        List<SelectableItem> CrewItems;

        // Edit To Do Items
        RelativeLayout EditToDoView;
        Editor NoteEditorView;
        DatePicker DueDatePicker;
        ListView CrewView;

        CheckBox CbxComplete;
        CheckBox CbxDueDate;

        ListView ToDoItemsView;
        /// <summary>
        /// Owner filter. "All" shows every item; any other value keeps only items whose
        /// ResponsibleName equals it exactly.
        /// </summary>
        string ResponsibleName = "All";

        bool IsReadOnly = false;     // If true then actions are disabled or non updating

        /// <summary>
        /// Margin used by the constraints below. With 1, the list and footer are inset by 1 unit on
        /// each side.
        /// </summary>
        int TestBorder = 1;


        /// <summary>
        /// Initializes a new instance of the <see cref="ToDoPage" /> class.
        /// </summary>
        public ToDoPage()
        {
            // On Load the Title at top middle is page title

            this.Title = "To Do List";

            Md = Ad.Master;
            Pd = Ad.Performance;

            // The capability string for the menu option that opened this page decides read-only
            // mode. It must be set before BuildFooterLayout, which disables buttons based on it.
            IsReadOnly = Ad.PageCapabilities[MenuPage.CurrentMenuOption] == "R";

            // Adds the (Limited Access) to the heading of Right menu page
            AdjustTitle(IsReadOnly, false);

            // To Do List Items Table
            ToDoItemsView = new ListView()
            {
                RowHeight = 30,
                BackgroundColor = App.ListBackground,
                SeparatorColor = App.ClrVisibleListSeparator,
            };

            // Selecting a row only records it; the footer buttons act on it.
            ToDoItemsView.ItemSelected += (sender, e) =>
            {
                System.Console.WriteLine("Item Selected");

                CurrentToDo = e.SelectedItem as ToDoItem;
            };

            // Must run after Md and Pd are set, since its crew list is built from Pd.Cast and
            // Md.Contacts.
            BuildEditToDoView();

            // The To Do Detail View
            BuildDetailLayout();

            // The Button Toolbar
            BuildFooterLayout();

            //  The layout of the list and the button toolbar
            //  on the To Do Main Page
            FullLayout = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.TextBackground
            };

            //----- layout the To Do Page
            FullLayout.Children.Add(ToDoItemsView,            // The Complete List View
                Constraint.Constant(TestBorder),          // Add in Left Margin to the List Item Frame
                Constraint.Constant(2),                   // Makes button top align with frame border
                Constraint.RelativeToParent(parent => { return parent.Width - (TestBorder * 2); }),
                Constraint.RelativeToParent(parent => { return parent.Height - 100; }));

            // The footer takes the bottom 93 units. For example, with a parent height of 700 the
            // list spans y 2 to 602 and the footer starts at 608.
            FullLayout.Children.Add(FooterLayout,
                Constraint.Constant(TestBorder),
                Constraint.RelativeToParent(parent => { return parent.Height - 90 - (TestBorder * 2); }),
                Constraint.RelativeToParent(parent => { return parent.Width - (TestBorder * 2); }),
                Constraint.Constant(90 + (TestBorder * 3)));

            SetupPageTips("H_ToDoList.htm");

            // Hands the finished layout to the base page as its content area.
            DetailArea = FullLayout;
        }


        // Must open on page load
        protected override void OnAppearing()
        {
            base.OnAppearing();

            RefreshTodoView();
        }


        /// <summary>
        /// Builds the popup's single-choice list of assignees: one entry per cast member that has a
        /// contact record, plus an Unassigned entry, sorted by title.
        /// </summary>
        void BuildCrewView()
        {
            // List of people working on the current production.
            CrewItems = new List<SelectableItem>();

            foreach (CastMember cm in Pd.Cast)
            {

                // Contacts are keyed by a string id, so the cast member's id is converted before
                // matching. Cast members without a matching contact are left out.
                ContactInfo ci = Md.Contacts.Find(x => x.ContactId == cm.ContactId.ToString());

                if (ci == null) continue;

                string name = ci.FirstName + " " + ci.LastName;

                SelectableItem sItem = new SelectableItem
                {
                    Title = name,
                    Id = cm.ContactId.ToString(),
                    SelPos = 0
                };

                CrewItems.Add(sItem);
            }
            // Add one for unassigned       
            SelectableItem sItem2 = new SelectableItem
            {
                Title = " Unassigned",
                Id = "",
                SelPos = 0
            };

            // The empty Id means choosing this entry saves the item with no ResponsibleId. It also
            // means a new item's empty ResponsibleId selects this entry in SetupPopupData.
            CrewItems.Add(sItem2);

            CrewView = new ListView()
            {
                RowHeight = 40,
                BackgroundColor = App.ClrDlgBackground,
                SeparatorVisibility = SeparatorVisibility.None
            };

            CrewView.ItemTemplate = new DataTemplate(typeof(PopupSelectTextCell));

            // Works as a radio group: every other entry is cleared and the tapped one toggles, so
            // tapping the chosen person again leaves nobody selected.
            CrewView.ItemSelected += (sender, e) =>
            {
                // Setting SelectedItem to null in ItemTapped raises this event again with a null
                // item, which is ignored here.
                if (e.SelectedItem == null) { return; }

                SelectableItem si = e.SelectedItem as SelectableItem;

                // Make sure its only radio button selectable
                foreach (SelectableItem csi in CrewItems)
                {
                    if (csi != si)
                    {
                        csi.Selected = false;
                    }
                }

                si.Selected = !si.Selected;


            };

            // Clearing the ListView's own selection lets the same row raise ItemSelected again on
            // a later tap.
            CrewView.ItemTapped += (sender, e) =>
            {
                ((ListView)sender).SelectedItem = null;
            };



            // Sorting happens after both kinds of entry are added, so Unassigned is placed by its
            // title among the names.
            CrewItems = CrewItems.Select(sItem => sItem).OrderBy(x => x.Title).ToList<SelectableItem>();
            CrewView.ItemsSource = CrewItems;


        }

        /// <summary>
        /// Builds the add/edit popup content once. EditToDo reuses it for every item, so
        /// SetupPopupData must reset each control before the popup is shown.
        /// </summary>
        void BuildEditToDoView()
        {
            // CREATE - add - UPDATE - edit To Do Items and Layout for popup window
            NoteEditorView = new Editor
            {
                BackgroundColor = Color.White,
                FontSize = 20,
                Keyboard = Keyboard.Default,
                Text = "",
                TextColor = Color.Black,
            };
            Utils.FormatEditor(NoteEditorView, "");

            CbxComplete = new CheckBox() { Text = " ", WidthRequest = 60, HorizontalOptions = LayoutOptions.Start };

            // Attach to check box the acton to take when checked
            CbxDueDate = new CheckBox() { Text = " ", WidthRequest = 60, HorizontalOptions = LayoutOptions.Start };
            // Shows or hides the date picker whenever the due-date box changes.
            CbxDueDate.SetCheckedAction(new FunctionOneBoolParameter(DueDateWasClicked));

            // This format affects display only. The date is stored as yyyy-MM-dd when saved.
            DueDatePicker = new DatePicker() { Format = "MM/dd/yyyy", VerticalOptions = LayoutOptions.CenterAndExpand };

            BuildCrewView();



            //  Create two buttons that will appear at the bottom of the window
            //  OK will close the window and save the To Do item

            Button BtnOkModal = new Button
            {
                Text = "OK",
                Command = new Command(() =>
                {
                    System.Console.WriteLine("Save Note");
                    // The popup closes first; then the control values are written into
                    // EditingToDoItem and saved.
                    CloseGenericPopup(false);
                    SaveToDoToDatebase();

                })
            };

            Button BtnCancelModal = new Button
            {
                // CANCEL - Nothing is saved.
                Text = "Cancel",
                Command = new Command(() =>
                {
                    // Nothing is written back, because control values are copied into
                    // EditingToDoItem only on OK.
                    CloseGenericPopup(false);
                })
            };


            EditToDoView = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.TextBackground
            };

            // Add Note's Editor View
            EditToDoView.Children.Add(NoteEditorView,
                Constraint.Constant(4),
                Constraint.Constant(4),
                Constraint.RelativeToParent(parent => { return parent.Width - 8; }),
                Constraint.Constant(80));

            // ToDo Completed
            Label CompletedLabel = new Label { Text = "Complete" };

            // Rows sit at fixed y offsets of 100, 140 and 180, with their controls in a column
            // starting at x 100.
            EditToDoView.Children.Add(CompletedLabel, Constraint.Constant(TestBorder + 4), Constraint.Constant(100), null, null);

            EditToDoView.Children.Add(CbxComplete, Constraint.Constant(100), Constraint.Constant(98), null, null);

            // ToDo Due Date
            Label DueDateLabel = new Label { Text = "Due Date" };

            // Able to specify due date on the item
            EditToDoView.Children.Add(DueDateLabel, Constraint.Constant(TestBorder + 4), Constraint.Constant(140), null, null);
            EditToDoView.Children.Add(CbxDueDate, Constraint.Constant(100), Constraint.Constant(138), null, null);
            // The picker starts at x 130, to the right of the due-date checkbox. Its y offset
            // differs by platform: 135 on iOS and 128 elsewhere.
            EditToDoView.Children.Add(DueDatePicker,
                                               Constraint.Constant(130),
                                               Constraint.Constant(Device.OS == TargetPlatform.iOS ? 135 : 128),
                                               Constraint.Constant(120), null);
  
            Label ResponsibleLabel = new Label { Text = "Assign to:" };

            EditToDoView.Children.Add(ResponsibleLabel, Constraint.Constant(TestBorder + 4), Constraint.Constant(180), null, null);

            // The crew list starts at y 180 and stops 230 above the bottom. EditToDo's height
            // formula starts from the same 180.
            EditToDoView.Children.Add(CrewView,
                                      Constraint.Constant(100),
                                      Constraint.Constant(180),
                                      Constraint.RelativeToParent(parent => { return parent.Width - 110 - (TestBorder * 2); }),
                                      Constraint.RelativeToParent(parent => { return parent.Height - 230; }));  
                                    

            // Add the buttons OK, Cancel Layout to the page
            SetupBottomButtons(EditToDoView, 600, BtnOkModal, BtnCancelModal);
        }

        /// <summary>
        /// Builds a layout holding a "Done" label placed 30 units above its bottom edge, and stores
        /// it in DetailLayout.
        /// </summary>
        void BuildDetailLayout()
        {
            // Header over the Items List
            Label DoneLabel = new Label { Text = "Done" };

            DetailLayout = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.MenuText
            };

            DetailLayout.Children.Add(DoneLabel, Constraint.Constant(TestBorder), Constraint.RelativeToParent(parent => { return parent.Height - 30; }), null, null);



        }
        /// <summary>
        /// Builds the four footer buttons and the completion filter. It must run after IsReadOnly
        /// is set and before FullLayout is assembled.
        /// </summary>
        void BuildFooterLayout()
        {
            // The buttons that allow the user to add, delete, edit and filter To Do items.

            BtnAdd = new Button
            {
                IsEnabled = true,
                Text = "Add",
                Command = new Command(() => EditToDo(null))
            };

            BtnDelete = new Button
            {
                IsEnabled = true,
                Text = "Delete",
                Command = new Command(() => CheckToProcessToDo("REMOVE")),
            };

            BtnEdit = new Button
            {
                IsEnabled = true,
                Text = "Edit",
                Command = new Command(() => CheckToProcessToDo("EDIT")),
            };

            BtnResponsibleFIlter = new Button
            {
                IsEnabled = true,
                Text = "Assigned: " + ResponsibleName,
                Command = new Command(() => FilterResponsible()),
            };

            // Read-only mode disables the three buttons that change data; the owner filter stays
            // usable.
            if (IsReadOnly)
            {
                // Then limited access to page and these buttons are not allowed
                BtnDelete.IsEnabled = false;
                BtnEdit.IsEnabled = false;
                BtnAdd.IsEnabled = false;

            }



            Utils.FormatButton(BtnDelete, App.TextBackground, "");
            Utils.FormatButton(BtnAdd, App.TextBackground, "");
            Utils.FormatButton(BtnEdit, App.TextBackground, "");
            Utils.FormatButton(BtnResponsibleFIlter, App.TextBackground, "");

            FilterSegment = new SegmentControl();

            FilterSegment.TintColor = App.ClrSegmentSelBackground;
            FilterSegment.BgColor = App.ClrSegmentSelText;

            FilterSegment.AddSegment("Open", "");
            FilterSegment.AddSegment("Complete", "");
            FilterSegment.AddSegment("All", "");
            // Starting on index 0 means the first refresh shows only items not marked "Y".
            FilterSegment.SelectedSegment = 0;
            FilterSegment.SelectedSegmentChanged += OnFilterChanged;

            CurFilterType = FilterSegment.SelectedSegment;


            FooterLayout = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            // The width is split into four equal columns, with each button shifted right by 3 and
            // narrowed by 6. With a footer width of 402, each column is 100, giving buttons 94
            // wide at x 4, 103, 203 and 303.
            FooterLayout.Children.Add(BtnDelete,
                Constraint.Constant(TestBorder + 3),
                Constraint.Constant(TestBorder),
                Constraint.RelativeToParent(parent => { return ((parent.Width - (TestBorder * 2)) / 4) - 6; }),
                Constraint.Constant(45));

            FooterLayout.Children.Add(BtnAdd,
                Constraint.RelativeToParent(parent => { return ((parent.Width - (TestBorder * 2)) / 4) + 3; }),
                Constraint.Constant(TestBorder),
                Constraint.RelativeToParent(parent => { return ((parent.Width - (TestBorder * 2)) / 4) - 6; }),
                Constraint.Constant(45));

            FooterLayout.Children.Add(BtnEdit,
                Constraint.RelativeToParent(parent => { return (((parent.Width - (TestBorder * 2)) / 4) * 2) + 3; }),
                Constraint.Constant(TestBorder),
                Constraint.RelativeToParent(parent => { return ((parent.Width - (TestBorder * 2)) / 4) - 6; }),
                Constraint.Constant(45));

            FooterLayout.Children.Add(BtnResponsibleFIlter,
                Constraint.RelativeToParent(parent => { return (((parent.Width - (TestBorder * 2)) / 4) * 3) + 3; }),
                Constraint.Constant(TestBorder),
                Constraint.RelativeToParent(parent => { return ((parent.Width - (TestBorder * 2)) / 4) - 6; }),
                Constraint.Constant(45));

            // The segment sits in the footer's bottom 40 units. In the 93-unit footer it starts at
            // y 51, below the 45-unit buttons at y 1.
            FooterLayout.Children.Add(FilterSegment,
                                      Constraint.Constant(TestBorder),
                                      Constraint.RelativeToParent(parent => { return parent.Height - 40 - (TestBorder * 2); }),
                                      Constraint.RelativeToParent(parent => { return parent.Width - (TestBorder * 2); }),
                                      Constraint.Constant(40));

        }

        /// <summary>
        /// Asks for confirmation. Only on Yes does it remove the item through Pd and refresh the
        /// list; No changes nothing.
        /// </summary>
        async void RemoveToDo(ToDoItem td)
        {
            bool ok = await DisplayAlert("Remove To Do", "Are you sure you want to remove the selected To Do item?", "Yes", "No");

            if (ok == true)
            {
                Pd.RemoveToDoItemFromFile(td);
                RefreshTodoView();
            }
        }

        /// <summary>
        /// Routes the same way as CheckToProcessToDo, with different alert text: no selection shows
        /// an alert, "EDIT" opens the editor, and any other value asks to remove the item.
        /// </summary>
        void CheckToProcessNote(string processType)
        {
            if (CurrentToDo == null)
            {
                DisplayAlert("No To Do.", "No To Do Item is selected.", "OK");
                return;
            }

            if (processType == "EDIT")
            {
                EditToDo(CurrentToDo);
                return;
            }

            RemoveToDo(CurrentToDo);
        }



        async void EditToDo(ToDoItem td)
        {
            bool isAdd = false;
            // Detect if an add  operation is being requested
            if (td == null)
            {
                isAdd = true;
                td = new ToDoItem();
                td.CreatedDTime = "";

                td.ResponsibleId = "";
                td.ResponsibleName = "";
                td.Completed = "N";
                td.Posted = "N";
                td.RequiredDTime = "";

                td.Note = "";
                td.Id = -1;

            }


            // Width is 500 on devices whose ResXDevInd exceeds 500, and 300 otherwise.
            int inWidth = Ad.ResXDevInd > 500 ? 500 : 300;
            int inHeight = Ad.ResXDevInd > 500 ? (Ad.ResMinBothDevInd - 300) : 320;

            try
            {
                // Loading the controls before the popup is shown keeps a previous item's values
                // from appearing.
                SetupPopupData(td);

                // OK saves this item. The popup height is then fitted to the crew list: 180 for
                // the rows above it, plus one RowHeight of 40 per crew entry, plus the button bar.
                // For example, 6 entries give 180 + 240 + ButtonBarHeight.
                EditingToDoItem = td;

                // Dynamically determine number of popup items and correct best size
                ListPopupBestHeight = 180 + (CrewItems.Count * CrewView.RowHeight) + ButtonBarHeight;
                inHeight = ListPopupBestHeight;


                // PopupIsComplete has no case for "ADD_NOTE"; saving is done by the OK button's
                // command.
                MakeGenericPopup("ADD_NOTE", EditToDoView, inWidth,
                    -40,      // Align Left
                    Ad.DeviceLevel == DeviceType.Phone ? 3 : 40);  // Align Top - Different for Phone

            }
            catch (Exception ex)
            {
                // Any exception while loading or showing the popup is only written to the console.
                Console.WriteLine("Error: " + ex.Message);
            }

            System.Console.WriteLine("End Edit");
        }



        /// <summary>
        /// Routes the Edit and Delete buttons. With nothing selected it only shows an alert; "EDIT"
        /// opens the selected item in the popup, and any other value, such as "REMOVE", asks to
        /// delete it.
        /// </summary>
        void CheckToProcessToDo(string processType)
        {
            if (CurrentToDo == null)
            {
                DisplayAlert("No note.", "No Note is selected.", "OK");
                return;
            }

            if (processType == "EDIT")
            {
                EditToDo(CurrentToDo);
                return;
            }

            RemoveToDo(CurrentToDo);
        }

        /// <summary>
        /// Resets every popup control from the item, since the same controls serve every edit.
        /// </summary>
        void SetupPopupData(ToDoItem td)
        {
            NoteEditorView.Text = td.Note;
            // Only "Y" counts as complete; any other value leaves the box clear.
            CbxComplete.IsChecked = td.Completed == "Y" ? true : false;
            // An empty RequiredDTime means no due date: the box is cleared, the picker hidden, and
            // its date set to today, so checking the box starts from today.
            CbxDueDate.IsChecked = td.RequiredDTime != "";
            DueDatePicker.IsVisible = CbxDueDate.IsChecked;
            if(td.RequiredDTime == "")
            {
                DueDatePicker.Date = DateTime.Now; 
            }
            else
            {

                // Stored dates are read back with DateTime.Parse from the yyyy-MM-dd form that
                // SaveToDoToDatebase writes.
                DueDatePicker.Date = DateTime.Parse(td.RequiredDTime);
            }

            // Deselect all crew items
            foreach (SelectableItem ci in CrewItems)
            {
                // All entries are cleared first because their Selected flags keep their values
                // from the last popup.
                ci.Selected = false;
            }
            // Now select the one assigned
            SelectableItem selected = CrewItems.Find(x => x.Id == td.ResponsibleId);
            // A ResponsibleId that matches no crew entry leaves nobody selected; an empty one
            // selects Unassigned.
            if(selected != null)
            {
                selected.Selected = true;
            }
        }

        /// <summary>
        /// Copies the popup controls into EditingToDoItem, then saves it through Pd and refreshes
        /// the list. When editing, that is the same object taken from the list's selection.
        /// </summary>
        void SaveToDoToDatebase()
        {
            bool doDbTransactions = true;

            ToDoItem td = EditingToDoItem;

            td.Note = NoteEditorView.Text;
            td.Completed = CbxComplete.IsChecked ? "Y" : "N";
            // Cleared first, so unchecking the box removes an existing due date.
            td.RequiredDTime = "";
            if (CbxDueDate.IsChecked)
            {
                // Zero-padded year-month-day, which SetupPopupData parses back into the picker.
                td.RequiredDTime = DueDatePicker.Date.ToString("yyyy-MM-dd");
            }

            
            // The assignment is cleared and then taken from the selected crew entry. The
            // Unassigned entry's empty Id is skipped, so choosing it, or choosing nobody, saves
            // the item unassigned.
            td.ResponsibleId = "";
            td.ResponsibleName  = "";
            foreach(SelectableItem ci in CrewItems)
            {
                if(ci.Selected == true && ci.Id != "")
                {
                    td.ResponsibleId = ci.Id;
                    td.ResponsibleName = ci.Title;
                    
                }
            }
            
           // Save the To Do item to the database
            Pd.SaveToDoItemToFile(td);

            // Update the page display
            RefreshTodoView();

        }


        /// <summary>
        /// Runs when a popup closes. Only an OK close of the owner filter popup changes the list.
        /// </summary>
        public override void PopupIsComplete()
        {
            // Test for intended behavior
            if (PopupCloseType != PopupResult.Ok) { return; }

            switch (PopupId)
            {
                case ("SEL_FILTER_NAME"):

                    System.Console.WriteLine("FIlter by: " + PopupSelText);
                    // Choosing the current owner again skips the refresh.
                    if (ResponsibleName != PopupSelText)
                    {
                        ResponsibleName = PopupSelText;
                        string cap = "";
                        BtnResponsibleFIlter.Text = "";
                        // The "Assigned: " prefix is kept only for names shorter than four
                        // characters. "All" shows as "Assigned: All", while any longer name shows
                        // on its own.
                        if (ResponsibleName.Length < 4)
                        {
                            cap = "Assigned: ";
                        }

                        cap += ResponsibleName;
                        BtnResponsibleFIlter.Text = cap;
                        RefreshTodoView();
                    }

                    break;
            }

            // Runs after every OK close, whatever the popup id.
            SelItems = null;  // Free up memory
        }

        void OnFilterChanged(object sender, int SegmentIndex)
        {
            // Stores the segment index, 0, 1 or 2, and refills the list.
            CurFilterType = SegmentIndex;
            RefreshTodoView();
        }

        /// <summary>
        /// Filters the responsible.
        /// </summary>
        void FilterResponsible()
        {
            System.Console.WriteLine("FilterResponsible");

            // Currently a basic filter
            // Add list of task owners and show 
            SelItems = new List<SelectableItem>();

            // Names come from all items, not only the ones shown, and duplicates collapse. Blank
            // names are skipped below, so unassigned items appear only under All.
            List<string> tdOwners = Pd.ToDoItems.Select(td => td.ResponsibleName).Distinct().OrderBy(x => x).ToList<string>();

            System.Console.WriteLine("Cnt: " + tdOwners.Count());

            SelectableItem sItem = new SelectableItem
            {
                Title = "All",
                Id = "All",
                SelPos = 1
            };

            SelItems.Add(sItem);
            SelectableItem sItem2;


            foreach (string owner in tdOwners)
            {
                if (owner.Trim() == "")
                {
                    continue;
                }
                sItem2 = new SelectableItem
                {
                    Title = owner,
                    Id = owner,
                    SelPos = 1
                };

                SelItems.Add(sItem2);
            }


            // The result is handled in PopupIsComplete under the id "SEL_FILTER_NAME".
            SelectFromList("SEL_FILTER_NAME", "   Select Task Owner", SelItems, false,
                               320, true);

        }

        void RefreshTodoView()
        {

            // The old selection is dropped because the list contents are replaced.
            CurrentToDo = null;

            List<ToDoItem> notes = null;

            switch (FilterSegment.SelectedSegment)
            {
                case 0:
                    // Any value other than "Y", including "N" or empty, counts as open.
                    notes = Pd.ToDoItems.Where(td => td.Completed != "Y").ToList<ToDoItem>();
                    break;
                case 1:
                    notes = Pd.ToDoItems.Where(td => td.Completed == "Y").ToList<ToDoItem>();
                    break;
                case 2:
                    notes = Pd.ToDoItems;
                    break;
            }

            // Filter By Responsible Person
            if (ResponsibleName != "All")
            {
                // For example, with Complete selected and a name chosen, only completed items
                // assigned to exactly that name remain.
                notes = notes.Where(td => td.ResponsibleName == ResponsibleName).ToList<ToDoItem>();
            }



            ToDoItemsView.ItemsSource = notes;
            ToDoItemsView.ItemTemplate = new DataTemplate(typeof(ToDoCell));
        }


        /// <summary>
        /// Keeps the picker visible only while the due-date box is checked. It reads the box
        /// directly rather than the passed flag.
        /// </summary>
        void DueDateWasClicked(bool isChecked)
        {
            DueDatePicker.IsVisible = CbxDueDate.IsChecked;
        }
    }
}
