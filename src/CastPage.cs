/*
 * Lets the user view and edit a production's cast and crew: a sorted list of members, buttons to
 * add and remove members, and popups to choose each member's contact and roles. CastList is the
 * production's own Cast list, so every edit changes production data directly. Edited members get
 * DataChanged set, and CheckToUpdateSDB saves the cast when a member is removed or the page
 * disappears. The name popup is built once in the constructor and reused for assigning one contact
 * to a role or for picking several contacts to add. Role and contact choices go through inherited
 * popups and come back in PopupIsComplete, keyed by PopupId, using the CastMemberToProcess and
 * CurrentEditedCastCell fields set before the popup opened.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Theatre
{
    /// <summary>
    /// Page class whose popups and list refreshes share the private fields below, so each popup
    /// entry point sets the fields its result handler will read.
    /// </summary>
    public class CastPage : RightMenuWithPopupsPage
    {
        //-------------------------------------------------------------------------
        public static CastPage CurrentInstance = null;

        #region private variables
        /// <summary>
        /// Shared application data that supplies the production, the script, page capabilities and
        /// the master contact list.
        /// </summary>
        AppData ad = AppData.Instance;
        /// <summary>
        /// Master contact list; its ContactId values are strings, while CastMember.ContactId is an
        /// int, so lookups convert between them.
        /// </summary>
        List<ContactInfo> Contacts = AppData.Instance.Master.Contacts;
        /// <summary>
        /// Name popup mode: "S" assigns one contact to CastMemberToProcess and closes on tap; any
        /// other value (AddCast passes "M") toggles multiple selections for adding.
        /// </summary>
        string NamePopupMode = "";

        /// <summary>
        /// Production whose Cast list is edited and saved.
        /// </summary>
        ProductionData pd;
        Script sd;

        ListView CastInfoList;
        RelativeLayout ToolBar;
        /// <summary>
        /// Same list object as pd.Cast; adding, removing or changing members here changes what
        /// SaveCastToFile sees.
        /// </summary>
        List<CastMember> CastList;
        /// <summary>
        /// Items for the contact selection popup; built by ChangeContactNameForMember and cleared
        /// after any popup closes with Ok.
        /// </summary>
        List<SelectableItem> SelItems = null;

        /// <summary>
        /// Member that an open popup acts on; it is set before each popup opens and read when the
        /// result is processed.
        /// </summary>
        CastMember CastMemberToProcess = null;
        /// <summary>
        /// Member highlighted in the main list; RemoveCast acts on it, and it is reset whenever the
        /// list source is replaced.
        /// </summary>
        CastMember SelectedCastMember = null;

        bool IsReadOnly;

        //----------------------
        // Select Cast Name
        static public RelativeLayout SelectNamePopup = null;

        SearchBar SrchName;
        ListView NameListView;
        static public RelativeLayout SelectRolesPopup = null;
        ListView RoleListView;
        Label NameSelectForRole;
        Label NameSelectForRoleHeader;
        /// <summary>
        /// Gates OnSrchNameChanged so clearing the search text while preparing the popup does not
        /// trigger a refresh on stale data.
        /// </summary>
        bool PopupVisible = false;
        Button BtnOk;
        Button BtnCancel;
        /// <summary>
        /// Contact found by the latest GetContactName call, or null; AssignCastNames reads it right
        /// after that call to build a sort key.
        /// </summary>
        ContactInfo LastContactNameComputed = null;
        /// <summary>
        /// Cell whose roles column is updated once the role popup or crew title prompt completes.
        /// </summary>
        CastCell CurrentEditedCastCell = null;

        /// <summary>
        /// Name label of the cell being edited in single-select mode; it receives the chosen
        /// contact's display title.
        /// </summary>
        Label LabelSelectName = null;
        Label LabelSelectRole = null;

        /// <summary>
        /// Every contact as a selectable item, led by the "-1" unassigned entry; built once in the
        /// constructor.
        /// </summary>
        List<SelectableItem> ContactNamesAll = null;
        /// <summary>
        /// Subset of ContactNamesAll offered in the current name popup, rebuilt by
        /// CreateUnassignedContactList for each opening.
        /// </summary>
        List<SelectableItem> ContactNamesUnassigned = null;
        /// <summary>
        /// Role items in display order, with heading rows between character types; rebuilt only in
        /// the constructor.
        /// </summary>
        List<SelectableItem> RoleNames = null;

        #endregion
        //-------------------------------------------------------------------------
        #region Constructors
        public CastPage() : base()
        {
            // Static handle to the most recently constructed page.
            CurrentInstance = this;

            this.Title = "Cast + Crew";

            pd = ad.Performance;
            sd = ad.script;

            // Read-only access is decided per menu option; a capability of "R" disables the add
            // and remove buttons below.
            IsReadOnly = (ad.PageCapabilities[MenuPage.CurrentMenuOption] == "R");

            // Keeps a reference to the production's list rather than a copy.
            CastList = pd.Cast;

            StackLayout Header = GetListHeader();

            Button BtnAddCast = new Button()
            {
                IsEnabled = true,
                BackgroundColor = App.TextBackground,
                WidthRequest = 60,
                Text = "Add Members",
                Command = new Command(() =>
                {
                    System.Console.WriteLine("Roles Button");
                    AddCast();
                })
            };
            Button BtnRemoveCast = new Button()
            {
                IsEnabled = true,
                WidthRequest = 60,
                Text = "Remove",
                Command = new Command(() =>
                {
                    System.Console.WriteLine("AddLines Button");
                    RemoveCast();
                })
            };
            Button BtnContactInfo = new Button()
            {
                IsEnabled = true,
                Text = "Contact Info",
                Command = new Command(() =>
                {
                    ContactInfo();
                })
            };

            Utils.FormatButton(BtnAddCast, App.TextBackground);
            Utils.FormatButton(BtnRemoveCast, App.TextBackground);
            Utils.FormatButton(BtnContactInfo, App.TextBackground);

            if (IsReadOnly)
            {
                BtnRemoveCast.IsEnabled = false;
                BtnAddCast.IsEnabled = false;
            }

            ToolBar = new RelativeLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.TextBackground,
                HeightRequest = 40
            };
            ToolBar.HeightRequest = 30;
            ad.AddButtonBarItem(ToolBar, BtnAddCast, 0, 0, 2, 1);
            ad.AddButtonBarItem(ToolBar, BtnRemoveCast, 1, 0, 2, 1);

            CastInfoList = new ListView()
            {
                RowHeight = (Device.OS == TargetPlatform.Android) ? 40 : 50,
                BackgroundColor = App.ListBackground
            };
            CastInfoList.HasUnevenRows = true;
            CastInfoList.ItemSelected += OnSelectedChange;

            RelativeLayout DetailArea = new RelativeLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.TextBackground
            };

            int toolBarHeight;

            if (Device.OS == TargetPlatform.Android) {
                toolBarHeight = 40;
            } else {
                toolBarHeight = 40;
            }

            // Layout in DetailArea: a 30-unit header at the top, the member list from y=30 to just
            // above the toolbar, and the toolbar filling the bottom toolBarHeight units, so the
            // list height is the parent height minus 70.
            DetailArea.Children.Add(Header,
                Constraint.Constant(0),
                Constraint.Constant(0),
                Constraint.RelativeToParent((parent) => { return parent.Width; }),
                Constraint.Constant(30));

            DetailArea.Children.Add(CastInfoList,
                Constraint.Constant(0),
                Constraint.Constant(30),
                Constraint.RelativeToParent((parent) => { return parent.Width; }),
                Constraint.RelativeToParent((parent) => { return parent.Height - toolBarHeight - 30; }));

            DetailArea.Children.Add(ToolBar,
               Constraint.Constant(0),
               Constraint.RelativeToParent((parent) => { return parent.Height - toolBarHeight; }),
               Constraint.RelativeToParent((parent) => { return parent.Width; }),
               Constraint.RelativeToParent((parent) => { return toolBarHeight; }));

            // Order matters here: the contact and role item lists must exist before the popups
            // that display them, and CreateNamePopup must run before SelectNameForRole uses
            // SrchName, NameListView and the labels.
            SetupPageTips("H_CastCrew.htm");
            SetupContactNames();
            SetupRoleNames();
            CreateNamePopup();
            CreateRolePopup();

            this.DetailArea = DetailArea;
        }
        #endregion

        //-------------------------------------------------------------------------
        #region page setup
        #region List header
        private StackLayout GetListHeader()
        {
            // Registers this page on the shared AppData as CastEditPage.
            ad.CastEditPage = this;

            Label LblName = new Label()
            {
                WidthRequest = 200,
                TextColor = Color.Black,
                Text = "Name (tap to change)"
            };
            Label LblRole = new Label()
            {
                WidthRequest = 160,
                TextColor = Color.Black,
                Text = "Role (tap to change)"
            };
            Label LblSpacer = new Label()
            {
                WidthRequest = 40,
                TextColor = Color.Black,
                Text = " "
            };
            Label LblCast = new Label()
            {
                WidthRequest = 80,
                TextColor = Color.Black,
                Text = "Cast"
            };
            Label LblCrew = new Label()
            {
                WidthRequest = 80,
                TextColor = Color.Black,
                Text = "Crew"
            };
            Label LblSignIn = new Label()
            {
                WidthRequest = 80,
                TextColor = Color.Black,
                Text = "Sign In"
            };

            // Header columns use fixed widths (200, 160, 40, 80, 80, 80) that line up with the
            // column titles shown above the member rows.
            StackLayout Header = new StackLayout()
            {
                Padding = 5,
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = App.TextBackground
            };
            Header.Children.Add(LblName);
            Header.Children.Add(LblRole);
            Header.Children.Add(LblSpacer);
            Header.Children.Add(LblCast);
            Header.Children.Add(LblCrew);
            Header.Children.Add(LblSignIn);

            return Header;
        }
        #endregion
        #region Role names
        /// <summary>
        /// Builds RoleNames from the script's roles, sorted by character type and then by name,
        /// inserting a row before each new type.
        /// </summary>
        private void SetupRoleNames()
        {
            RoleNames = new List<SelectableItem>();
            SelectableItem rs;
            // Sorting by type first groups roles so a heading is inserted once per type; roles
            // with an empty type come first and, matching the initial lastCharType of "", get no
            // heading.
            List<Role> RolesSorted = sd.roles.OrderBy(ri => ri.CharType).ThenBy(ri => ri.name).ToList();

            string lastCharType = "";

            foreach (Role ri in RolesSorted)
            {
                // A new type starts here; for "E" and "G" the inserted row is a non-selectable
                // heading with an empty Id, and for any other type a default SelectableItem is
                // added.
                if (lastCharType != ri.CharType)
                {
                    rs = new SelectableItem();

                    if (ri.CharType == "E")
                    {
                        rs.Title = " –––––– Ensemble ––––––";
                        rs.CanSelect = false;
                        rs.Id = "";
                    }
                    else if (ri.CharType == "G")
                    {
                        rs.Title = " –––––– Group ––––––";
                        rs.CanSelect = false;
                        rs.Id = "";
                    }
                    RoleNames.Add(rs);
                }

                // Role rows use the role name as both title and Id, so selected roles are later
                // recorded by name.
                rs = new SelectableItem();
                rs.Title = ri.name;
                rs.Id = ri.name;
                RoleNames.Add(rs);
                lastCharType = ri.CharType;
            }
        }
        #endregion
        #region Contact names
        /// <summary>
        /// Builds ContactNamesAll: an "Unassigned" entry with Id "-1", then every contact sorted by
        /// last name and first name.
        /// </summary>
        private void SetupContactNames()
        {
            ContactNamesAll = new List<SelectableItem>();

            // Add first an '----' blank item. In case you want to remove a name from a part.
            SelectableItem si = new SelectableItem()
            {
                Title = FormatContactName(null, -1),
                Id = "-1"
            };
            ContactNamesAll.Add(si);

            // Sorting here fixes the order of every later name popup, because
            // ContactNamesUnassigned is filtered from this list without reordering.
            List<ContactInfo> CiSortedContacts = Contacts.OrderBy(ci => ci.LastName).ThenBy(ci => ci.FirstName).ToList();

            foreach (ContactInfo ci in CiSortedContacts)
            {
                int iContId;

                // A non-numeric ContactId is titled as unassigned but keeps its original Id, and
                // CreateUnassignedContactList later drops it because that Id does not parse.
                if (!int.TryParse(ci.ContactId, out iContId))
                {
                    iContId = -1;
                }

                si = new SelectableItem()
                {
                    Title = FormatContactName(ci, iContId),
                    Id = ci.ContactId
                };
                ContactNamesAll.Add(si);
            }

            System.Console.WriteLine("Popup count: {0}", ContactNamesAll.Count);
        }
        #endregion
        #endregion
        #region Access from cell rows
        /// <summary>
        /// Called from a cast row to edit roles; crew members get a free-text title prompt, while
        /// cast members get the role list, with PopupIsComplete handling either result by its
        /// PopupId.
        /// </summary>
        public void SelectRoleForName(CastMember cm, Label nameLabel, CastCell castCell)
        {
            CurrentEditedCastCell = castCell;
            LabelSelectRole = nameLabel;
            // Marks the member's current roles in RoleNames before the list opens; cm.Role must
            // not be null.
            SetSelectedInitialRoles(cm);

            CastMemberToProcess = cm;

            if (cm.IsCrewMember)
            {
                PromptForText("ENTER_CREW_ROLE", cm.Role, "Enter crew title", 1, 133);
                return;
            }

            SelectFromList("SELECT_ROLES", "   Select Roles", RoleNames, true, 320);
        }

        /// <summary>
        /// Opens the shared name popup. In mode "S" it assigns one contact to cm's role; otherwise
        /// it lets the user pick several unassigned contacts to add as new members.
        /// </summary>
        public void SelectNameForRole(CastMember cm, Label nameLabel, string popupType)
        {
            // Clearing the search text raises TextChanged; with PopupVisible false,
            // OnSrchNameChanged ignores it until the list is rebuilt below.
            PopupVisible = false;
            SrchName.Text = "";
            // The bottom buttons are removed before being re-added so repeated openings do not
            // place them twice; removing a child that is not present does nothing.
            SelectNamePopup.Children.Remove(BtnCancel);
            SelectNamePopup.Children.Remove(BtnOk);
            NamePopupMode = popupType;

            // Only single-select mode records the target member and label, because the tap handler
            // writes the chosen contact to them.
            if (popupType == "S")
            {
                CastMemberToProcess = cm;
                LabelSelectName = nameLabel;
                NameSelectForRole.Text = cm.Role;
                NameSelectForRoleHeader.Text = "Select name for role:";
            }
            else
            {
                NameSelectForRole.Text = "";
                NameSelectForRoleHeader.Text = "Select names to add.";
            }

            // Builds the offered names before RefreshContactList binds them; in "S" mode cm's
            // current contact and the unassigned entry stay in the list.
            CreateUnassignedContactList(cm);
            RefreshContactList("");

            // Single-select needs only Cancel because a tap closes the popup, while multi-select
            // needs OK to commit the toggled names.
            if (popupType == "S")
            {
                SetupBottomButtons(SelectNamePopup, 180, BtnCancel, null);
            }else{
                SetupBottomButtons(SelectNamePopup, 180, BtnOk, BtnCancel);
            }

            int popupWidth = 300;
            int popupHeight = 520;

            // Popup height grows with the number of names: for example, 5 names with a 40-unit row
            // height give 88 + 200 + ButtonBarHeight.
            ListPopupBestHeight = 88 + (ContactNamesUnassigned.Count * NameListView.RowHeight) + ButtonBarHeight;
            popupHeight = ListPopupBestHeight;
            MakeGenericPopup("SEL_NAME_POPUP", SelectNamePopup, popupWidth, -40);
            PopupVisible = true;
        }
        #region Adding cast
        /// <summary>
        /// Starts adding members by opening the name popup in multi-select mode with no target
        /// member.
        /// </summary>
        private void AddCast()
        {
            CreateUnassignedContactList(null);
            SelectNameForRole(null, null, "M");
        }

        /// <summary>
        /// Copies the contacts not yet linked to any member in CastList into new items, so toggling
        /// Selected does not change ContactNamesAll. Ids that do not parse as int are skipped.
        /// </summary>
        private void CreateUnassignedContactList(CastMember includedMember)
        {
            int iContId;

            ContactNamesUnassigned = new List<SelectableItem>();

            foreach (SelectableItem si in ContactNamesAll)
            {
                string contid = si.Id;

                if (int.TryParse(contid, out iContId))
                {
                    bool IncludeMember = false;

                    if (includedMember != null)
                    {
                        if (includedMember.ContactId == iContId)
                        {
                            IncludeMember = true;
                        }
                    }
                    // The "-1" entry is never looked up, so it passes this filter and is then
                    // handled by the check below.
                    CastMember foundCM = (iContId < 0) ? null : CastList.Find(x => x.ContactId == iContId);

                    // Example: with ids "-1", "5" and "7", and 5 already cast, passing null keeps
                    // only "7". Passing the member holding 5 keeps "-1", "5" and "7", so the
                    // current choice and the unassigned entry can be picked.
                    if (foundCM == null || IncludeMember)
                    {
                        SelectableItem newSi = new SelectableItem()
                        {
                            Title = si.Title,
                            Id = si.Id
                        };
                        IncludeMember = true;
                        // In add mode the unassigned entry is left out, because adding a member
                        // with no contact is not offered.
                        if (includedMember == null && newSi.Id == "-1")
                        {
                            IncludeMember = false;
                        }
                        if (IncludeMember)
                        {
                            ContactNamesUnassigned.Add(newSi);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the reusable name popup once: header labels, a search bar, the name list, and OK
        /// and Cancel buttons that SelectNameForRole attaches for each mode.
        /// </summary>
        private void CreateNamePopup()  // Also called select contact
        {
            SelectNamePopup = new RelativeLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.TextBackground
            };

            SrchName = new SearchBar()
            {
                Placeholder = "Search",
                BackgroundColor = App.ClrSearchBackground
            };
            SrchName.TextChanged += OnSrchNameChanged;

            NameListView = new ListView()
            {
                RowHeight = 40,
                BackgroundColor = App.ClrDlgBackground
            };
            NameListView.SeparatorVisibility = SeparatorVisibility.None;

            NameListView.ItemTemplate = new DataTemplate(typeof(PopupSelectTextCell));
            // A tap either assigns the contact at once (mode "S") or toggles the item for a later
            // OK.
            NameListView.ItemSelected += (sender, e) =>
            {
                SelectableItem si;
                // Clearing SelectedItem inside this handler raises ItemSelected again with null,
                // which this guard ignores.
                if (e.SelectedItem == null)
                {
                    return;
                }
                si = (SelectableItem)e.SelectedItem;

                System.Console.WriteLine("Selected: {0} - {1}", si.Id, si.Title);

                // In "S" mode with no target label, the tap is ignored and the popup stays open.
                if (NamePopupMode == "S")
                {
                    if (LabelSelectName != null)
                    {
                        int iContact = -1;

                        LabelSelectName.Text = si.Title;
                        ((ListView)sender).SelectedItem = null;
                        CastMemberToProcess.DataChanged = true;
                        // The "-1" item, or any non-numeric Id, stores -1, which displays as
                        // unassigned.
                        if (!int.TryParse(si.Id, out iContact))
                        {
                            iContact = -1;
                        }
                        CastMemberToProcess.ContactId = iContact;
                        CloseGenericPopup(false);
                        PopupVisible = false;
                        return;
                    }
                }
                else
                {
                    // Toggling works on the same objects as ContactNamesUnassigned, because
                    // filtering keeps item references, so choices survive a change of the search
                    // text.
                    si.Selected = !si.Selected;
                    ((ListView)sender).SelectedItem = null;
                }
            };

            NameSelectForRoleHeader = new Label()
            {
                Text = "Select name for role:",
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            NameSelectForRole = new Label()
            {
                Text = "--- Role Name ---",
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            SelectNamePopup.Children.Add(NameSelectForRoleHeader,
                Constraint.Constant(0),
                Constraint.Constant(8),
                Constraint.RelativeToParent((parent) => { return parent.Width; }),
                Constraint.Constant(30));

            SelectNamePopup.Children.Add(NameSelectForRole,
                Constraint.Constant(0),
                Constraint.Constant(30),
                Constraint.RelativeToParent((parent) => { return parent.Width; }),
                Constraint.Constant(30));

            SelectNamePopup.Children.Add(SrchName,
                Constraint.Constant(0),
               Constraint.Constant(55),
               Constraint.RelativeToParent((parent) => { return parent.Width; }),
               Constraint.Constant(40));

            // The name list starts at y=100, below the header, role label and search bar, and
            // leaves 40 units at the bottom for the buttons.
            SelectNamePopup.Children.Add(NameListView,
               Constraint.Constant(2),
               Constraint.Constant(100),
               Constraint.RelativeToParent((parent) => { return parent.Width - 4; }),
               Constraint.RelativeToParent((parent) => { return parent.Height - 140; }));

            BtnCancel = new Button
            {
                Text = "Cancel",
                Command = new Command(() =>
                {
                    CloseGenericPopup(false);
                    PopupVisible = false;
                })
            };

            // OK commits the toggled names before closing, and is only attached in multi-select
            // mode.
            BtnOk = new Button
            {
                Text = "OK",
                Command = new Command(() =>
                {
                    ProcessSelectedMembersToAdd();
                    CloseGenericPopup(false);
                    PopupVisible = false;
                })
            };
        }

        /// <summary>
        /// Adds one new cast member for each selected item in ContactNamesUnassigned, including
        /// items hidden by the current search filter.
        /// </summary>
        void ProcessSelectedMembersToAdd()
        {
            CastMember cm;
            int iContId;
            int numAdded = 0;

            foreach (SelectableItem si in ContactNamesUnassigned)
            {
                if (si.Selected)
                {
                    System.Console.WriteLine("Add {0}  {1}", si.Id, si.Title);
                    string contId = si.Id;
                    // New members are flagged DataChanged so the next CheckToUpdateSDB saves them,
                    // and they start as signed-in cast with the role "???".
                    if (int.TryParse(contId, out iContId))
                    {
                        cm = new CastMember();
                        cm.DataChanged = true;
                        cm.ContactId = iContId;
                        cm.IsSignIn = true;
                        cm.IsCastMember = true;
                        cm.IsCrewMember = false;
                        cm.Role = "???";
                        cm.MemberName = si.Title + " test";
                        numAdded++;
                        CastList.Add(cm);
                    }
                }
            }
            // AssignCastNames overwrites MemberName and sets SortName for every member, including
            // the new ones, before the list is rebound.
            if (numAdded > 0)
            {
                AssignCastNames();
                SetCastListSource();
            }
        }

        /// <summary>
        /// Filters the name list as the user types, passing the text in upper case; a null new
        /// value is treated as empty.
        /// </summary>
        void OnSrchNameChanged(object sender, TextChangedEventArgs args)
        {
            string s = "";

            if (!PopupVisible)
            {
                return;
            }

            if (args.NewTextValue != null)
            {
                s = args.NewTextValue.ToUpper();
            }
            RefreshContactList(s);
        }

        /// <summary>
        /// Binds the name list to ContactNamesUnassigned, or to the items whose title contains
        /// srchVal, compared case-insensitively.
        /// </summary>
        void RefreshContactList(string srchVal)
        {
            System.Console.WriteLine("RefreshContactList: [{0}]", srchVal);

            List<SelectableItem> iSrch = null;

            List<SelectableItem> idlist = ContactNamesUnassigned;

            // Empty search binds the list itself, so no copy is made.
            if (srchVal == "")
            {
                iSrch = idlist;
            }
            else
            {
                iSrch = idlist.Where(cn => cn.Title.ToUpper().Contains(srchVal.ToUpper())).ToList();
            }
            // In single-select mode the member's current contact is shown selected; an unassigned
            // member's -1 matches the "-1" item.
            if (NamePopupMode == "S")
            {
                foreach (SelectableItem si in iSrch)
                {
                    si.Selected = (si.Id == CastMemberToProcess.ContactId.ToString());
                }
            }
            // The item template is reassigned each time the items source is replaced.
            NameListView.ItemsSource = iSrch;
            NameListView.ItemTemplate = new DataTemplate(typeof(PopupSelectTextCell));
        }
        #endregion
        #region Role list selection
        void CreateRolePopup()
        {
        }
        #endregion
        #endregion
        //-------------------------------------------------------------------------
        #region private procedures
        #region List management

        #region Release/Create cast
        async void RemoveCast()
        {
            System.Console.WriteLine("Remove Cast");
            // Removal needs a row selected in the main list; SetCastListSource clears that
            // selection after every rebind.
            if (SelectedCastMember == null)
            {
                DisplayAlert("Remove Cast/Crew", "No Cast/Crew selected!", "OK");
                return;
            }

            // Nothing changes unless the user confirms.
            bool action = await DisplayAlert("Reset", "Are you sure you want to remove the selected Cast/Crew?", "Yes", "No");
            if (action == true)
            {
                // The save only happens if some member has DataChanged set, so it is set together
                // with IsDeleted here.
                SelectedCastMember.IsDeleted = true;
                SelectedCastMember.DataChanged = true;
                // The save runs while the deleted member is still in pd.Cast, which is the same
                // list as CastList, and only then is it removed from the list.
                CheckToUpdateSDB();
                CastList.Remove(SelectedCastMember);
                SetCastListSource();
            }
        }

        void ContactInfo()
        {
            DisplayAlert("Contact Info", "Not yet implemented", "OK");
            System.Console.WriteLine("Info Cast");
        }

        /// <summary>
        /// Seeds an empty cast with one member per script role that has an empty character type,
        /// followed by Director and Stage Manager crew entries.
        /// </summary>
        void InitializeCast()
        {
            CastList.Clear();

            CastMember cm;

            // Roles typed "E" or "G" get no member here.
            foreach (Role role in sd.roles)
            {
                if (role.CharType == "")
                {
                    cm = new CastMember();
                    cm.Role = role.name;
                    CastList.Add(cm);
                }
            }
            // The two crew entries are always added, even when the script has no roles.
            cm = new CastMember();
            cm.IsCastMember = false;
            cm.IsCrewMember = true;
            cm.Role = "Director";
            CastList.Add(cm);

            cm = new CastMember();
            cm.IsCastMember = false;
            cm.IsCrewMember = true;
            cm.Role = "Stage Manager";
            CastList.Add(cm);
        }

        /// <summary>
        /// Sets each member's display name from its contact and a sort key: "zzz" for unassigned
        /// members, otherwise "Last, First" for a contact that was found.
        /// </summary>
        void AssignCastNames()
        {
            foreach (CastMember cm in CastList)
            {
                cm.MemberName = GetContactName(cm.ContactId);
                // A negative ContactId means unassigned; "zzz" keeps these members at the end of
                // the ordering used by SetCastListSource.
                if (cm.ContactId < 0)
                {
                    cm.SortName = "zzz";
                }
                else
                {
                    cm.SortName = cm.MemberName;
                    // GetContactName has just set LastContactNameComputed; when the contact is
                    // missing it stays null and the sort key falls back to "Unknown Contact::
                    // <id>". Example: LastName "Lee " and FirstName "Ann" give "Lee, Ann".
                    if (LastContactNameComputed != null)
                    {
                        cm.SortName = LastContactNameComputed.LastName.Trim() + ", " + LastContactNameComputed.FirstName;
                    }
                }
            }
        }
        #endregion
        #endregion
        #region Standard page procedures
        /// <summary>
        /// Each time the page appears, it seeds a default cast if the list is empty, recomputes
        /// names and rebinds the list.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Seeding only happens for an empty list, so existing members, including ones marked
            // deleted, are kept.
            if (CastList.Count == 0)
            {
                InitializeCast();
            }
            AssignCastNames();

            CastInfoList.ItemTemplate = new DataTemplate(typeof(CastCell));

            SetCastListSource();

            AdjustTitle(IsReadOnly,false);
        }

        /// <summary>
        /// Rebinds the main list to a new list of members that are not deleted, sorted by SortName.
        /// </summary>
        private void SetCastListSource()
        {
            List<CastMember> Sorted = CastList.OrderBy(ci => ci.SortName).Where(ci => (ci.IsDeleted == false)).ToList();

            CastInfoList.ItemsSource = Sorted;
            // Replacing ItemsSource drops the old row selection, so the tracked selection is reset
            // to match.
            SelectedCastMember = null;
        }

        /// <summary>
        /// Saves the cast only when at least one member in pd.Cast has DataChanged set; otherwise
        /// it does nothing.
        /// </summary>
        private void CheckToUpdateSDB()
        {
            bool dataChanged = false;
            foreach (CastMember cm in pd.Cast)
            {
                if (cm.DataChanged)
                {
                    dataChanged = true;
                    break;
                }
            }
            if (dataChanged)
            {
                pd.SaveCastToFile();
            }
        }

        /// <summary>
        /// Pending edits are saved when the user leaves the page.
        /// </summary>
        protected override void OnDisappearing()
        {
            CheckToUpdateSDB();
            base.OnDisappearing();
        }
        #endregion
        #endregion
        //-------------------------------------------------------------------------
        #region tappable events
        void OnSelectedChange(Object sender, SelectedItemChangedEventArgs e)
        {
            // Any other item type, or a cleared selection, sets SelectedCastMember to null.
            var ci = e.SelectedItem as CastMember;
            SelectedCastMember = ci;
        }

        #endregion
        #region Handle popup results
        /// <summary>
        /// Applies the result of whichever popup just closed, identified by PopupId; results not
        /// closed with Ok, and unknown ids, are ignored.
        /// </summary>
        public override void PopupIsComplete()
        {
            if (PopupCloseType == PopupResult.Ok)
            {
                switch (PopupId)
                {
                    // These ids match those passed to PromptForText, SelectFromList and
                    // SelectFromList in SelectRoleForName and ChangeContactNameForMember.
                    case "ENTER_CREW_ROLE":
                        ProcessCrewRole();
                        break;
                    case "SELECT_ROLES":
                        ProcessSelectedRoles();
                        break;
                    case "SEL_CONTACT":
                        // pop up selected result
                        string contactSelect = PopupSelId;
                        // A non-numeric id becomes -1, which displays as unassigned. The contacts
                        // offered in ChangeContactNameForMember exclude only empty ids.
                        int iContactSel;
                        if (!int.TryParse(contactSelect, out iContactSel))
                        {
                            iContactSel = -1;
                        }
                        CastMemberToProcess.ContactId = iContactSel;
                        CastMemberToProcess.DataChanged = true;
                        break;
                }
                // The contact items are discarded after any Ok result; ChangeContactNameForMember
                // rebuilds them on its next call.
                SelItems = null;
            }
        }

        /// <summary>
        /// Marks the RoleNames items that appear in the member's role string. Example: "Alice; Bob
        /// " becomes ALICE and BOB, matched case-insensitively against each item's Id.
        /// </summary>
        private void SetSelectedInitialRoles(CastMember cm)
        {
            // ProcessSelectedRoles joins roles with "; ", so splitting on ';' and trimming
            // reverses that format.
            string[] roles = cm.Role.ToUpper().Split(';');

            for (int i=0; i<roles.Length; i++)
            {
                roles[i] = roles[i].Trim();
            }

            foreach (SelectableItem si in RoleNames)
            {
                si.Selected = false;
                // Heading rows are always cleared and never matched.
                if (si.CanSelect)
                {
                    string RoleNameUpper = si.Id.ToUpper();

                    if (roles.Contains(RoleNameUpper))
                    {
                        si.Selected = true;
                    }
                }
            }
        }

        /// <summary>
        /// Applies the typed crew title to the edited cell, trimmed, and only when it differs from
        /// the current role.
        /// </summary>
        private void ProcessCrewRole()
        {
            if (CastMemberToProcess == null)
            {
                return;
            }

            string newRoleVal = PopupSelText.Trim();

            if (newRoleVal != CastMemberToProcess.Role)
            {
                CurrentEditedCastCell.UpdateRolesColumn(newRoleVal, false);
            }
        }

        /// <summary>
        /// Joins the selected role names in RoleNames order with "; " (for example "Alice; Bob")
        /// and writes them to the edited cell, even if none are selected.
        /// </summary>
        private void ProcessSelectedRoles()
        {
            string rolesSelected = "";

            foreach (SelectableItem si in RoleNames)
            {
                if (si.Selected)
                {
                    System.Console.WriteLine(" --- Selected: [{0}]", si.Id);
                    if (rolesSelected != "")
                    {
                        rolesSelected += "; ";
                    }
                    rolesSelected += si.Id;
                }
            }
            // An empty selection writes an empty string to the roles column.
            CurrentEditedCastCell.UpdateRolesColumn(rolesSelected, false);
        }


        #endregion
        #region helper procedures
        /// <summary>
        /// Returns a display name for a contact id and records the matching contact in
        /// LastContactNameComputed, or null when the id is negative or not found.
        /// </summary>
        private string GetContactName(int contactId)
        {
            LastContactNameComputed = null;

            if (contactId < 0)
            {
                return FormatContactName(null, contactId);
            }

            // The lookup compares strings, so a contact stored as "07" does not match the id 7.
            ContactInfo ci = Contacts.Find(x => x.ContactId == contactId.ToString());

            LastContactNameComputed = ci;
            return FormatContactName(ci, contactId);
        }

        /// <summary>
        /// Formats a contact for display: a negative id gives "•• Unassigned ••", a missing contact
        /// gives "Unknown Contact:: 12" for id 12, and otherwise "First Last".
        /// </summary>
        private string FormatContactName(ContactInfo ci, int contactId)
        {
            if (contactId < 0)
            {
                return "•• Unassigned ••";
            }
            string cniString;

            if (ci == null)
            {
                cniString = "Unknown Contact:: " + contactId.ToString();
            }
            else
            {
                cniString = ci.FirstName + " " + ci.LastName;
            }
            return cniString;
        }
        #endregion
        #region Contact/character changes
        /// <summary>
        /// Opens a single-choice list of all contacts with a non-empty id, titled "Last, First" and
        /// sorted by last name then first name; PopupIsComplete stores the chosen id on ci under
        /// "SEL_CONTACT".
        /// </summary>
        public void ChangeContactNameForMember(CastMember ci)
        {
            CastMemberToProcess = ci;
            SelItems = new List <SelectableItem>();
            SelectableItem si;
            int seqNo = 0;

            // Unlike the name popup, this list is built from the master contacts each time and
            // does not leave out contacts already in the cast.
            System.Collections.Generic.List<ContactInfo> contSorted = ad.Master.Contacts.OrderBy(cst => cst.LastName)
                .ThenBy(cst => cst.FirstName)
                .Where(cst => (cst.ContactId != ""))
                .ToList();
            foreach (ContactInfo cst in contSorted)
            {
                si = new SelectableItem()
                {
                    Title = cst.LastName + ", " + cst.FirstName,
                    Id = cst.ContactId,
                    SelPos = seqNo
                };
                seqNo++;
                SelItems.Add(si);
            }
            // SelPos records each item's position in this sorted order.
            SelectFromList("SEL_CONTACT", "   Select Individual", SelItems, false, 320);
        }
        #endregion

    }
}
