/*
 * Shows a searchable, grouped list of contacts next to a detail pane that switches between a
 * read-only display and an edit form, and writes edits back to the shared master data. The
 * constructor builds both layouts. On a large tablet they sit side by side; on smaller devices
 * only the list is placed, and the detail pane is pushed as its own page when a contact is picked
 * or added. The text of BtnEditDone, "Edit" or "Done", serves as the mode flag: SetButtonViews
 * reads it to choose which pane and buttons are visible, and the selection, Cancel and page-close
 * handlers branch on it. SettingUpData suppresses change tracking while fields are filled from
 * CurrContact, so only later text changes enable saving.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Theatre;

namespace Theatre
{
    /// <summary>
    /// Page for browsing and editing contacts. DetailArea, AdjustTitle and SetupPageTips are used
    /// here without being declared, so they come from RightMenuWithPopupsPage.
    /// </summary>
    public class ContactsPage : RightMenuWithPopupsPage
    {
        AppData Ad = AppData.Instance;
        MasterData Md;

        ListView ContactList;
        /// <summary>
        /// Taken from Md.Contacts in the constructor. SaveChangedData appends new contacts to this
        /// list, and RefreshContactList filters it.
        /// </summary>
        List<ContactInfo> Contacts;
        /// <summary>
        /// Always stored upper-cased, to match the upper-cased names in RefreshContactList. When it
        /// is empty, Contains("") is true for every name, so the whole list is shown.
        /// </summary>
        String SearchText = "";

        RelativeLayout FullLayout;
        RelativeLayout ListLayout;
        RelativeLayout DetailLayout;
        ScrollView DisplayLayout;
        ScrollView EditLayout;

        SearchBar SrchBox;

        Label LabelName;
        Label LabelCell;
        Label LabelPhone;
        Label LabelEmail;
        Label LabelMyLinesAcct;
        Label LabelAddress;
        Label LabelBio;
        Label LabelMiscInfo;

        Entry EditFirstName;
        Entry EditLastName;
        Entry EditCell;
        Entry EditPhone;
        Entry EditEmail;
        Entry EditMylinesAccount;
        Entry EditAddress1;
        Entry EditAddress2;
        Entry EditCity;
        Entry EditState;
        Entry EditZip;
        Editor EditorBio;
        Editor EditorMiscInfo;

        Button BtnAdd;
        Button BtnCancel;
        Button BtnEditDone;
        Image BtnCommEmail;
        Image BtnCommText;
        Image BtnCommPhone;

        /// <summary>
        /// True only while SetupCurrentContact writes into the edit controls, so the TextChanged
        /// events those writes raise are not taken as user edits.
        /// </summary>
        bool SettingUpData;
        /// <summary>
        /// Set by LineTextHasChanged and cleared at the end of SetupCurrentContact.
        /// </summary>
        bool DataChanged;

        /// <summary>
        /// Stays null until a contact is selected or Add is pressed. SetButtonViews,
        /// ShowCommButtons and the comm handlers check for null before reading it.
        /// </summary>
        ContactInfo CurrContact;

        /// <summary>
        /// When true, the Add and Edit buttons are disabled, so the page can only display contacts.
        /// </summary>
        bool IsReadOnly;

        public ContactsPage() : base()
        {
            Title = "Contacts";
            Md = Ad.Master;
            Contacts = Md.Contacts;

            int border = 2;
            // The capability string for the current menu option decides access; the exact value
            // "R" makes the page read-only.
            IsReadOnly = (Ad.PageCapabilities[MenuPage.CurrentMenuOption] == "R") ? true : false;
            AdjustTitle(IsReadOnly, false);

            FullLayout = new RelativeLayout { VerticalOptions = LayoutOptions.FillAndExpand, 
                HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = App.TextBackground };

            // BuildListLayout's selection handler uses BtnCancel and BtnEditDone, which
            // BuildDetailLayout creates. That works because the handler only runs after both
            // builders have finished.
            BuildListLayout();
            BuildDetailLayout();

            // The list takes 40% of the width on a large tablet and the full width elsewhere. Its
            // height loses the border at the top and bottom. For example, a parent 1000 wide gives
            // a list 400 wide, and a detail pane that starts at 410 and is 580 wide.
            FullLayout.Children.Add(ListLayout,
                Constraint.Constant(border),
                Constraint.Constant(border),
                Constraint.RelativeToParent((parent) => { return (Ad.DeviceLevel == DeviceType.LargeTablet) ? parent.Width * .40 : parent.Width; }),
                Constraint.RelativeToParent((parent) => { return parent.Height - border * 2; })
            );

            // On smaller devices DetailLayout is not added to FullLayout. ShowContactPage passes
            // it to EditContactPage instead.
            if (Ad.DeviceLevel == DeviceType.LargeTablet)
            {
                FullLayout.Children.Add(DetailLayout,
                    Constraint.RelativeToParent((parent) => { return parent.Width * .41; }),
                    Constraint.Constant(border),
                    Constraint.RelativeToParent((parent) => { return parent.Width * .58; }),
                    Constraint.RelativeToParent((parent) => { return parent.Height - border * 2; })
                );
            }

            SetupPageTips("H_Contacts.htm");
            DetailArea = FullLayout;

            // Runs while CurrContact is still null and the button reads "Edit". It therefore shows
            // the display pane, hides Cancel and disables Edit. ShowCommButtons then hides all
            // three comm icons.
            SetButtonViews();
            ShowCommButtons(false);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The list is rebuilt on every appearance, including the return from a pushed
            // EditContactPage.
            RefreshContactList();
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        void OnSrchTextChanged(object sender, TextChangedEventArgs args)
        {
            // A null new value is treated as an empty search, which shows every contact.
            if (args.NewTextValue == null)
            {
                SearchText = "";
            }
            else
            {
                SearchText = args.NewTextValue.ToUpper();
            }
            RefreshContactList();
        }

        private void RefreshContactList()
        {
            // Matches anywhere in "First Last", case-insensitively, and the match may span the
            // space. For example, a search for "e d" becomes "E D", which matches "JANE DOE".
            List<ContactInfo> filteredContacts = Contacts.Where(ci =>
                (ci.FirstName + " " + ci.LastName).ToUpper().Contains(SearchText)).ToList();
            // Sorts by last name only. LINQ ordering is stable, so contacts with the same last
            // name keep their order in Contacts.
            var sortedList = (from cont in filteredContacts orderby cont.LastName select cont);

            // GroupBy keeps the sorted order inside each group. Groups appear in the order their
            // first member appears in the sorted sequence.
            var lsttogrp = sortedList.GroupBy(cont => cont.NameGroup);
            var lstglist = (from cn in lsttogrp select new Grouping<string, ContactInfo>(cn.Key, cn));
            // A new collection is built and assigned on each refresh rather than changing the old
            // one in place.
            var groupedContactList = new ObservableCollection<Grouping<string, ContactInfo>>(lstglist);

            ContactList.ItemsSource = groupedContactList;
            ContactList.IsGroupingEnabled = true;

            ContactList.GroupHeaderTemplate = new DataTemplate(typeof(GroupHeaderCell));
            // The group key also supplies the short index entries used to jump between groups.
            ContactList.GroupShortNameBinding = new Binding("Key");

            ContactList.ItemTemplate = new DataTemplate(typeof(ContactCell));
        }

        private void BuildListLayout()
        {
            ListLayout = new RelativeLayout { VerticalOptions = LayoutOptions.FillAndExpand, 
                HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = App.TextBackground };

            ContactList = new ListView()
            {
                RowHeight = 40,
                BackgroundColor = App.TextBackground
            };

            // Fires when a row is selected, and with a null item when the selection is cleared.
            ContactList.ItemSelected += (sender, e) =>
            {
                if (e.SelectedItem == null)
                {
                    return;
                }
                // On a large tablet, an edit in progress (Cancel visible, button reads "Done") is
                // settled before switching contacts. If Done is enabled, the edit is saved;
                // otherwise it is cancelled. Done becomes enabled once a field changes after Edit
                // is pressed, and right after Add, because SetupCurrentContact enables it.
                if (BtnCancel.IsVisible && Ad.DeviceLevel==DeviceType.LargeTablet && (BtnEditDone.Text.ToUpper() == "DONE") )
                {
                    if (BtnEditDone.IsEnabled)
                    {
                        EditDonePressed();
                    }
                    else
                    {
                        CancelPressed();
                    }
                }
                // The as-cast gives CurrContact the selected ContactInfo, which
                // SetupCurrentContact then copies into both panes.
                CurrContact = e.SelectedItem as ContactInfo;
                Console.WriteLine("selected:" + CurrContact.LastName);
                SetupCurrentContact();
                // On smaller devices the detail page always opens in display mode. The button text
                // must be set before ShowContactPage, because that method calls SetButtonViews,
                // which reads it.
                if (Ad.DeviceLevel < DeviceType.LargeTablet)
                {
                    BtnEditDone.Text = "Edit";
                    ShowContactPage();
                }

            };

            SrchBox = new SearchBar { Placeholder = "Search", BackgroundColor = App.ClrSearchBackground };
            SrchBox.TextChanged += OnSrchTextChanged;

            BtnAdd = new Button
            {
                Text = "Add",
                Command = new Command(() => { AddPressed(); })
            };

            // A read-only page keeps the Add button visible but disabled.
            if (IsReadOnly) BtnAdd.IsEnabled = false;

            Utils.FormatButton(BtnAdd, App.ListBackground);

            // The search box stops 64 from the right edge, which leaves room for the 60-wide Add
            // button placed at that same offset.
            ListLayout.Children.Add(SrchBox,
                Constraint.Constant(2),
                Constraint.Constant(2),
                Constraint.RelativeToParent((parent) => { return parent.Width - 64; }),
                Constraint.Constant(46)
            );
            ListLayout.Children.Add(BtnAdd,
                Constraint.RelativeToParent((parent) => { return parent.Width - 64; }),
                Constraint.Constant(5),
                Constraint.Constant(60),
                Constraint.Constant(40)
            );
            // The list starts at y = 48, just below the 46-high search box placed at y = 2.
            ListLayout.Children.Add(ContactList,
                Constraint.Constant(2),
                Constraint.Constant(48),
                Constraint.RelativeToParent((parent) => { return parent.Width - 4; }),
                Constraint.RelativeToParent((parent) => { return parent.Height - 48; })
            );
        }
        private void BuildDetailLayout()
        {
            // The bold value labels start with three spaces, and SetupCurrentContact keeps that
            // indent when it fills them.
            StackLayout displayLayout = new StackLayout { Padding = new Thickness(20), BackgroundColor = App.TextBackground };

            LabelName = new Label { Text = "   Name", TextColor = App.ClrText, FontAttributes = FontAttributes.Bold };
            LabelCell = new Label { Text = "   Cell", TextColor = App.ClrText, FontAttributes = FontAttributes.Bold };
            LabelPhone = new Label { Text = "   Phone", TextColor = App.ClrText, FontAttributes = FontAttributes.Bold };
            LabelEmail = new Label { Text = "   Email", TextColor = App.ClrText, FontAttributes = FontAttributes.Bold };
            LabelMyLinesAcct = new Label { Text = "   Acct#", TextColor = App.ClrText, FontAttributes = FontAttributes.Bold };
            LabelAddress = new Label { Text = "   Address", TextColor = App.ClrText, FontAttributes = FontAttributes.Bold };
            LabelBio = new Label { Text = "   Bio", TextColor = App.ClrText, FontAttributes = FontAttributes.Bold };
            LabelMiscInfo = new Label { Text = "   Other Information", TextColor = App.ClrText, FontAttributes = FontAttributes.Bold };

            displayLayout.Children.Add(new Label { Text = "Name", TextColor = App.ClrText });
            displayLayout.Children.Add(LabelName);
            displayLayout.Children.Add(new Label { Text = "Cell Phone", TextColor = App.ClrText });
            displayLayout.Children.Add(LabelCell);
            displayLayout.Children.Add(new Label { Text = "Phone", TextColor = App.ClrText });
            displayLayout.Children.Add(LabelPhone);
            displayLayout.Children.Add(new Label { Text = "Email", TextColor = App.ClrText });
            displayLayout.Children.Add(LabelEmail);
            displayLayout.Children.Add(new Label { Text = "MyLines Account #", TextColor = App.ClrText });
            displayLayout.Children.Add(LabelMyLinesAcct);
            displayLayout.Children.Add(new Label { Text = "Address", TextColor = App.ClrText });
            displayLayout.Children.Add(LabelAddress);
            displayLayout.Children.Add(new Label { Text = "Biography", TextColor = App.ClrText });
            displayLayout.Children.Add(LabelBio);
            displayLayout.Children.Add(new Label { Text = "Other Information", TextColor = App.ClrText });
            displayLayout.Children.Add(LabelMiscInfo);

            DisplayLayout = new ScrollView { Content = displayLayout };

            StackLayout editLayout = new StackLayout { Padding = new Thickness(20) };

            EditFirstName = new Entry { WidthRequest = 70 };
            EditLastName = new Entry { WidthRequest = 100 };
            EditCell = new Entry { WidthRequest = 100, Keyboard = Keyboard.Telephone };
            EditPhone = new Entry { WidthRequest = 100, Keyboard = Keyboard.Telephone };
            EditEmail = new Entry { WidthRequest = 100, Keyboard = Keyboard.Email };
            EditMylinesAccount = new Entry { WidthRequest = 100, Keyboard = Keyboard.Numeric };
            EditAddress1 = new Entry { WidthRequest = 100 };
            EditAddress2 = new Entry { WidthRequest = 100 };
            EditCity = new Entry { WidthRequest = 100 };
            EditState = new Entry { WidthRequest = 100 };
            EditZip = new Entry { WidthRequest = 100 };

            // Every single-line entry and both editors share one handler, so any edit enables
            // Done.
            EditFirstName.TextChanged += LineTextHasChanged;
            EditLastName.TextChanged += LineTextHasChanged;
            EditCell.TextChanged += LineTextHasChanged;
            EditPhone.TextChanged += LineTextHasChanged;
            EditEmail.TextChanged += LineTextHasChanged;
            EditMylinesAccount.TextChanged += LineTextHasChanged;
            EditAddress1.TextChanged += LineTextHasChanged;
            EditAddress2.TextChanged += LineTextHasChanged;
            EditCity.TextChanged += LineTextHasChanged;
            EditState.TextChanged += LineTextHasChanged;
            EditZip.TextChanged += LineTextHasChanged;

            EditorBio = new Editor { BackgroundColor = Color.White, Text = "", 
                HeightRequest = 200, TextColor = Color.Black };
            EditorBio.TextChanged += LineTextHasChanged;

            EditorMiscInfo = new Editor { BackgroundColor = Color.White, Text = "", 
                HeightRequest = 200, TextColor = Color.Black };
            EditorMiscInfo.TextChanged += LineTextHasChanged;

            Utils.FormatEntry(EditFirstName);
            Utils.FormatEntry(EditLastName);
            Utils.FormatEntry(EditCell);
            Utils.FormatEntry(EditPhone);
            Utils.FormatEntry(EditEmail);
            Utils.FormatEntry(EditMylinesAccount);
            Utils.FormatEntry(EditAddress1);
            Utils.FormatEntry(EditAddress2);
            Utils.FormatEntry(EditCity);
            Utils.FormatEntry(EditState);
            Utils.FormatEntry(EditZip);

            Utils.FormatEditor(EditorBio);
            Utils.FormatEditor(EditorMiscInfo);

            editLayout.Children.Add(new Label { Text = "First Name", TextColor = App.ClrText });
            editLayout.Children.Add(EditFirstName);
            editLayout.Children.Add(new Label { Text = "Last Name", TextColor = App.ClrText });
            editLayout.Children.Add(EditLastName);
            editLayout.Children.Add(new Label { Text = "Cell Phone", TextColor = App.ClrText });
            editLayout.Children.Add(EditCell);
            editLayout.Children.Add(new Label { Text = "Phone", TextColor = App.ClrText });
            editLayout.Children.Add(EditPhone);
            editLayout.Children.Add(new Label { Text = "Email", TextColor = App.ClrText });
            editLayout.Children.Add(EditEmail);
            editLayout.Children.Add(new Label { Text = "MyLines Account #", TextColor = App.ClrText });
            editLayout.Children.Add(EditMylinesAccount);
            editLayout.Children.Add(new Label { Text = "Address 1", TextColor = App.ClrText });
            editLayout.Children.Add(EditAddress1);
            editLayout.Children.Add(new Label { Text = "Address 2", TextColor = App.ClrText });
            editLayout.Children.Add(EditAddress2);
            editLayout.Children.Add(new Label { Text = "City", TextColor = App.ClrText });
            editLayout.Children.Add(EditCity);
            editLayout.Children.Add(new Label { Text = "State", TextColor = App.ClrText });
            editLayout.Children.Add(EditState);
            editLayout.Children.Add(new Label { Text = "ZipCode", TextColor = App.ClrText });
            editLayout.Children.Add(EditZip);
            editLayout.Children.Add(new Label { Text = "Biography", TextColor = App.ClrText });
            editLayout.Children.Add(EditorBio);
            editLayout.Children.Add(new Label { Text = "Other Information", TextColor = App.ClrText });
            editLayout.Children.Add(EditorMiscInfo);

            EditLayout = new ScrollView { Content = editLayout };

            BtnEditDone = new Button
            {
                Text = "Edit",
                Command = new Command(() => { EditDonePressed(); })
            };
            if (IsReadOnly) BtnEditDone.IsEnabled = false;

            BtnCancel = new Button
            {
                Text = "Cancel",
                Command = new Command(() => { CancelPressed(); })
            };

            Utils.FormatButton(BtnEditDone, App.TextBackground);
            Utils.FormatButton(BtnCancel, App.TextBackground);

            // On Android only, the entries get a white background and black text, the same colors
            // the two editors are given directly.
            if (Device.OS == TargetPlatform.Android)
            {
                EditFirstName.BackgroundColor = Color.White;
                EditFirstName.TextColor = Color.Black;
                EditLastName.BackgroundColor = Color.White;
                EditLastName.TextColor = Color.Black;
                EditCell.BackgroundColor = Color.White;
                EditCell.TextColor = Color.Black;
                EditPhone.BackgroundColor = Color.White;
                EditPhone.TextColor = Color.Black;
                EditEmail.BackgroundColor = Color.White;
                EditEmail.TextColor = Color.Black;
                EditMylinesAccount.BackgroundColor = Color.White;
                EditMylinesAccount.TextColor = Color.Black;
                EditAddress1.BackgroundColor = Color.White;
                EditAddress1.TextColor = Color.Black;
                EditAddress2.BackgroundColor = Color.White;
                EditAddress2.TextColor = Color.Black;
                EditCity.BackgroundColor = Color.White;
                EditCity.TextColor = Color.Black;
                EditState.BackgroundColor = Color.White;
                EditState.TextColor = Color.Black;
                EditZip.BackgroundColor = Color.White;
                EditZip.TextColor = Color.Black;
            }

            // The comm images act as buttons through tap recognizers. Each one calls a handler
            // that checks CurrContact again before acting.
            BtnCommEmail = new Image { Source = ImageSource.FromResource("comm_envelope.png"), HeightRequest = 30 };
            BtnCommEmail.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() => { CommPressedEmail(); })
            });

            BtnCommText = new Image { Source = ImageSource.FromResource("comm_bubble.png"), HeightRequest = 30 };
            BtnCommText.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() => { CommPressedText(); })
            });

            BtnCommPhone = new Image { Source = ImageSource.FromResource("comm_phone.png"), HeightRequest = 30 };
            BtnCommPhone.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() => { CommPressedPhone(); })
            });

            DetailLayout = new RelativeLayout { VerticalOptions = LayoutOptions.FillAndExpand, 
                HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = App.TextBackground };

            // A null width lets Cancel take its natural width at the left of the top row.
            DetailLayout.Children.Add(BtnCancel,
                Constraint.Constant(10),
                Constraint.Constant(2),
                null,
                Constraint.Constant(40)
            );
            DetailLayout.Children.Add(BtnEditDone,
                Constraint.RelativeToParent((parent) => { return parent.Width - 90; }),
                Constraint.Constant(2),
                Constraint.Constant(80),
                Constraint.Constant(40)
            );
            // The comm icons sit at 1/5, 2/5 and 3/5 of the pane width. For a pane 500 wide, that
            // puts them at x = 100, 200 and 300.
            DetailLayout.Children.Add(BtnCommEmail,
                Constraint.RelativeToParent((parent) => { return parent.Width / 5.0; }),
                Constraint.Constant(8),
                null,
                null
            );
            DetailLayout.Children.Add(BtnCommText,
                Constraint.RelativeToParent((parent) => { return parent.Width / 5.0 * 2.0; }),
                Constraint.Constant(8),
                null,
                null
            );
            DetailLayout.Children.Add(BtnCommPhone,
                Constraint.RelativeToParent((parent) => { return parent.Width / 5.0 * 3.0; }),
                Constraint.Constant(8),
                null,
                null
            );

            // DisplayLayout and EditLayout fill the same area below the 40-high button row.
            // SetButtonViews makes only one of them visible at a time.
            DetailLayout.Children.Add(DisplayLayout,
                Constraint.Constant(2),
                Constraint.Constant(40),
                Constraint.RelativeToParent((parent) => { return parent.Width - 4; }),
                Constraint.RelativeToParent((parent) => { return parent.Height - 45; })
            );
            DetailLayout.Children.Add(EditLayout,
                Constraint.Constant(2),
                Constraint.Constant(40),
                Constraint.RelativeToParent((parent) => { return parent.Width - 4; }),
                Constraint.RelativeToParent((parent) => { return parent.Height - 45; })
            );           
        }

        /// <summary>
        /// Ignores changes while SettingUpData is set. Otherwise it marks the data as changed and
        /// enables Done so the edit can be saved.
        /// </summary>
        void LineTextHasChanged(object sender, TextChangedEventArgs ev)
        {
            if (!SettingUpData)
            {
                DataChanged = true;
                BtnEditDone.IsEnabled = true;
            }
        }

        /// <summary>
        /// setDisplay refreshes the read-only labels and setEdit refreshes the edit controls. At
        /// the end, change tracking is reset, Done is enabled unless the page is read-only, and the
        /// comm icons are shown to match the contact.
        /// </summary>
        private void SetupCurrentContact(bool setDisplay = true, bool setEdit=true)
        {
            // Must be set before any control text is written, and cleared only after the last
            // write, so LineTextHasChanged skips every one of these updates.
            SettingUpData = true;

            if (setDisplay)
            {
                LabelName.Text = "   " + CurrContact.FirstName + " " + CurrContact.LastName;
                LabelCell.Text = "   " + CurrContact.Cell;
                LabelPhone.Text = "   " + CurrContact.Phone;
                LabelEmail.Text = "   " + CurrContact.Email;
                LabelMyLinesAcct.Text = "   " + CurrContact.MyLinesUserId;
                // Builds three indented lines. For example, Address1 "A1", an empty Address2, City
                // "C", State "S" and Zip "Z" give "   A1", a line holding only the indent, and "
                // C, S Z".
                LabelAddress.Text = "   " + CurrContact.Address1 + "\n   " + CurrContact.Address2 + "\n   " +
                                                CurrContact.City + ", " + CurrContact.State + " " + CurrContact.Zipcode;
                LabelBio.Text = CurrContact.Bio;
                LabelMiscInfo.Text = CurrContact.MiscInfo;
            }

            if (setEdit)
            {
                EditFirstName.Text = CurrContact.FirstName;
                EditLastName.Text = CurrContact.LastName;
                EditCell.Text = CurrContact.Cell;
                EditPhone.Text = CurrContact.Phone;
                EditEmail.Text = CurrContact.Email;
                EditMylinesAccount.Text = CurrContact.MyLinesUserId;
                EditAddress1.Text = CurrContact.Address1;
                EditAddress2.Text = CurrContact.Address2;
                EditCity.Text = CurrContact.City;
                EditState.Text = CurrContact.State;
                EditZip.Text = CurrContact.Zipcode;
                EditorBio.Text = CurrContact.Bio;
                EditorMiscInfo.Text = CurrContact.MiscInfo;
            }

            SettingUpData = false;
            DataChanged = false;
            // Set after the field writes, so Done is enabled even though no user change has
            // happened. The read-only check below then overrides it.
            BtnEditDone.IsEnabled = true;
            ShowCommButtons(true);
            if (IsReadOnly) BtnEditDone.IsEnabled = false;
        }

        /// <summary>
        /// Asks the web service for a new contact id and returns it, or "" on every failure path.
        /// No internet, a Result other than "OK" and an exception each show an alert; a false
        /// PostData returns "" without an alert.
        /// </summary>
        private async Task<String> GetNewContactId()
        {
            string newContactId = "";

            try
            {
                if (Ad.InternetIsAvailable())
                {
                    WebAccess wa = Ad.webAccess;
                    // The call is set up first, then its parameters are added, then it is posted.
                    // The UserID setting is sent as both UserID and OwnerID.
                    wa.SetupNewServiceCall("GetNewContactId", this);

                    wa.AddParam("UserID", Ad.getSetting("UserID", ""));
                    wa.AddParam("OwnerID", Ad.getSetting("UserID", ""));

                    if (await wa.PostData())
                    {
                        string recError = wa.GetResultValue("Result");
                        if (recError.Equals("OK"))
                        {
                            newContactId = wa.GetResultValue("StringVal");
                        }
                        else
                        {
                            await DisplayAlert("Error", recError, "OK");
                        }
                    }
                }
                else
                {
                    await DisplayAlert("Connection problem", "Internet is not available", "OK");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Connection Error", ex.ToString(), "OK");
            }

            return newContactId;
        }

        /// <summary>
        /// Copies the edit fields into CurrContact, refreshes the display labels, and hands the
        /// contact to Md.UpdateContactInfo. The list is rebuilt only when a new contact was added
        /// or a name changed, since the name is what drives filtering and sorting.
        /// </summary>
        private async void SaveChangedData()
        {
            bool reloadList = false;

            // A null Id marks a contact created by AddPressed that is not yet in Contacts, so it
            // is appended here.
            if (CurrContact.Id == null)
            {
                reloadList = true;
                Contacts.Add(CurrContact);
            }
            // Names are compared after Trim, so whitespace-only changes do not trigger a rebuild.
            // For example, "Ann " changed to "Ann" keeps the current list.
            if ((CurrContact.FirstName.Trim() != EditFirstName.Text.Trim()) ||
                (CurrContact.LastName.Trim() != EditLastName.Text.Trim()) )
            {
                reloadList = true;
            }
            CurrContact.FirstName = EditFirstName.Text;
            CurrContact.LastName = EditLastName.Text;
            CurrContact.Cell = EditCell.Text;
            CurrContact.Phone = EditPhone.Text;
            CurrContact.Email = EditEmail.Text;
            CurrContact.MyLinesUserId = EditMylinesAccount.Text;
            CurrContact.Address1 = EditAddress1.Text;
            CurrContact.Address2 = EditAddress2.Text;
            CurrContact.City = EditCity.Text;
            CurrContact.State = EditState.Text;
            CurrContact.Zipcode = EditZip.Text;
            CurrContact.Bio = EditorBio.Text;
            CurrContact.MiscInfo = EditorMiscInfo.Text;

            // Only the display side is refreshed, because the edit fields already hold these
            // values. This also resets change tracking and updates the comm icons.
            SetupCurrentContact(true, false);

            Md.UpdateContactInfo(CurrContact);

            if (reloadList)
            {
                RefreshContactList();
            }
        }

        /// <summary>
        /// Starts a new contact in edit mode. A fresh ContactInfo is loaded into the edit fields
        /// only, so the display labels still show the previous contact until it is saved.
        /// </summary>
        private void AddPressed()
        {
            Console.WriteLine("Add  Pressed");

            // "Done" must be set before SetButtonViews so that the edit form, not the display, is
            // shown.
            BtnEditDone.Text = "Done";
            CurrContact = new ContactInfo();
            CurrContact.Id = null;
            SetupCurrentContact(false, true);

            SetButtonViews();

            if (Ad.DeviceLevel < DeviceType.LargeTablet)
            {
                BtnEditDone.Text = "Done";
                ShowContactPage();
            }

            // Called last because SetupCurrentContact has just shown the comm icons, and they must
            // stay hidden while the new contact is unsaved.
            ShowCommButtons(false);
        }

        /// <summary>
        /// Toggles the mode. "Edit" switches to "Done", hides the comm icons and waits for a
        /// change. "Done" saves, switches back to "Edit" and shows the icons. SetButtonViews then
        /// applies the new mode to the panes.
        /// </summary>
        private void EditDonePressed()
        {
            Console.WriteLine("EditDone Pressed");
            if (BtnEditDone.Text.ToUpper() == "EDIT")
            {
                BtnEditDone.Text = "Done";
                // Disabled until LineTextHasChanged sees a real change, so pressing Done without
                // edits is not possible.
                BtnEditDone.IsEnabled = false;
                ShowCommButtons(false);
            }
            else
            {
                SaveChangedData();
                BtnEditDone.Text = "Edit";
                ShowCommButtons(true);
            }
            SetButtonViews();
        }

        /// <summary>
        /// Discards typed values by reloading the edit fields from CurrContact and returns to
        /// display mode. A contact begun with Add is never appended to Contacts, because only
        /// SaveChangedData does that.
        /// </summary>
        private void CancelPressed()
        {
            Console.WriteLine("Cancel Pressed");

            BtnEditDone.Text = "Edit";
            SetupCurrentContact(false, true);
            SetButtonViews();
        }

        void SetButtonViews()
        {
            // The button text is the only mode state. "Done" means editing, so the display pane is
            // hidden.
            if (BtnEditDone.Text.ToUpper() == "DONE")
            {
                DisplayLayout.IsVisible = false;
            }
            else
            {
                DisplayLayout.IsVisible = true;
            }
            // Makes the edit form visible exactly when the display is hidden, and shows Cancel
            // only in editing mode.
            EditLayout.IsVisible = !DisplayLayout.IsVisible;
            BtnCancel.IsVisible = (BtnEditDone.Text.ToUpper() == "DONE");

            // With no contact loaded there is nothing to edit, so Done/Edit is disabled.
            if (CurrContact == null)
            {
                BtnEditDone.IsEnabled = false;
            }
        }

        /// <summary>
        /// Runs when the pushed EditContactPage closes. As with the tablet selection handler, an
        /// edit in progress is saved if Done is enabled and cancelled otherwise.
        /// </summary>
        private void EditContactPageClosed()
        {
            Console.WriteLine("EditContactPageClosed");

            if (BtnEditDone.Text.ToUpper() == "DONE")
            {
                if (BtnEditDone.IsEnabled)
                {
                    EditDonePressed();
                }
                else
                {
                    CancelPressed();
                }
            }
        }

        private void ShowContactPage()
        {
            // The page's own DetailLayout is passed to the pushed page, along with the close
            // callback that settles any pending edit.
            EditContactPage ecp = new EditContactPage(DetailLayout, new FunctionNoParameters(EditContactPageClosed));

            // Runs before the push so the detail pane shows the right mode as soon as the page
            // appears.
            SetButtonViews();
            Navigation.PushAsync(ecp);
        }

        void CommPressedEmail()
        {
            if (CurrContact == null)
            {
                DisplayAlert("Email", "No contact selected.", "OK");
                return;
            }

            // A blank address shows an alert instead of opening the mail composer.
            string sendTo = CurrContact.Email.Trim();
            if (sendTo == "")
            {
                DisplayAlert("Email", "No email address", "OK");
                return;
            }

            // The field may hold several addresses separated by '~'. For example, "a~b" becomes
            // two recipients, "a" and "b".
            string[] sendToAddrs = sendTo.Split('~');

            Messaging.SendEmail("", sendToAddrs, null, null, "", true, "", this);
        }

        void CommPressedText()
        {
            if (CurrContact == null)
            {
                DisplayAlert("Textl", "No contact selected.", "OK");
                return;
            }

            // Texting uses only the cell number. The landline in Phone is not used as a fallback
            // here.
            string phoneNumber = CurrContact.Cell.Trim();
            if (phoneNumber == "")
            {
                DisplayAlert("Text", "No cell phone", "OK");
                return;
            }

            Messaging.SendSms(phoneNumber, "", this);
        }

        void CommPressedPhone()
        {
            if (CurrContact == null)
            {
                DisplayAlert("Text", "No contact selected.", "OK");
                return;
            }

            // Calls the cell number first, and falls back to Phone only when the cell field is
            // blank after trimming.
            string phoneNumber = CurrContact.Cell.Trim();
            if (phoneNumber == "")
            {
                phoneNumber = CurrContact.Phone.Trim();
            }
            if (phoneNumber == "")
            {
                DisplayAlert("Call", "No number to call.", "OK");
                return;
            }
            // The contact's full name is passed with the number to the call.
            string displayName = CurrContact.FirstName + " " + CurrContact.LastName;

            Messaging.MakePhoneCall(phoneNumber, displayName, this);
        }

        /// <summary>
        /// Hides all three icons, then shows each one only when its handler would have a value to
        /// use. A nonblank email shows Email; a nonblank cell shows Text and Call; otherwise a
        /// nonblank landline shows Call alone.
        /// </summary>
        void ShowCommButtons(bool showValidButtons)
        {
            BtnCommText.IsVisible = false;
            BtnCommPhone.IsVisible = false;
            BtnCommEmail.IsVisible = false;

            // With no contact, the icons stay hidden whatever showValidButtons says.
            if (CurrContact == null)
            {
                return;
            }

            if (showValidButtons)
            {
                string commVal;

                commVal = CurrContact.Email.Trim();
                if (commVal != "")
                {
                    BtnCommEmail.IsVisible = true;
                }

                // Cell enables both texting and calling, matching CommPressedText and
                // CommPressedPhone.
                commVal = CurrContact.Cell.Trim();
                if (commVal != "")
                {
                    BtnCommText.IsVisible = true;
                    BtnCommPhone.IsVisible = true;
                }
                else
                {
                    commVal = CurrContact.Phone.Trim();
                    if (commVal != "")
                    {
                        BtnCommPhone.IsVisible = true;
                    }
                }
            }
        }
    }
}
