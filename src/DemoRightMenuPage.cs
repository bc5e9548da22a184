/*
 * A demo page that fills a scrolling AbsoluteLayout with a grid of test buttons, each opening a
 * popup, showing an alert or calling an AppData operation. Results from popups come back through
 * PopupIsComplete, keyed by the id string given when the popup was opened. Right-menu picks come
 * back through MenuSelected, keyed by item Id. ShowMenuSettings rewrites the menu titles and two
 * button captions from shared flag fields, so it needs SetupTestButtons to have created those
 * buttons first. Buttons are repositioned when the layout size changes, but only when the
 * orientation differs from the one last laid out.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
using Xfinium.Pdf;

namespace Theatre
{
	public class DemoRightMenuPage : RightMenuWithPopupsPage
	{
        /// <summary>
        /// Shared AppData singleton, used for device id, script data and folder removal;
        /// BuildPageLayout reads the same instance through a local of the same name.
        /// </summary>
        AppData ad = AppData.Instance;      

        AbsoluteLayout FullLayout;
        Label lblResult;
        Label lblDeviceId;

        /// <summary>
        /// List order is the grid order: PositionControls places buttons left to right, then wraps
        /// to a new row.
        /// </summary>
        List<Button> TestButtons = new List<Button>();
        /// <summary>
        /// Starts the button grid below the two labels, which sit at y 5 and y 25.
        /// </summary>
        int ButtonStartYPos = 60;
        /// <summary>
        /// Kept as a field so that PopupIsComplete can read the items' Selected flags once the
        /// MULTI_SEL popup closes.
        /// </summary>
        List<SelectableItem> SelItems;

        // Test Variables
        Entry editName;
        Entry devEditDPI;

        Switch devEncryptScript;
        Switch devEncryptSettings;
        Picker devImageType;

        /// <summary>
        /// Toggled by btnOKtoLeavePage and returned by OkToLeavePage.
        /// </summary>
        bool bOkToExit = true;

        /// <summary>
        /// Orientation string from the last completed layout pass; PositionControls returns early
        /// while it still matches.
        /// </summary>
        string OrientationSizedFor = "";

        int iPressedCount = 0;
        /// <summary>
        /// Flipped by menu items M1 and M2; ShowMenuSettings turns them into menu titles.
        /// </summary>
        bool bMenu1Val = false;
        bool bMenu2Val = true;

        Button btnOKtoLeavePage;

        Button btnShowActivity;

        RelativeLayout UserPopup;

        bool bShowingActity = false;

        /// <summary>
        /// BuildPageLayout must run before SetupRightMenu, because ShowMenuSettings sets the text
        /// of btnOKtoLeavePage and btnShowActivity, which exist only after SetupTestButtons.
        /// </summary>
        public DemoRightMenuPage()
		{
            Title = "Demo UI Page";
            BuildPageLayout();

            var scroll = new ScrollView { Content = FullLayout , BackgroundColor = Color.Aqua , Padding = new Thickness(5) };
            // DisplayResolution casts DetailArea back to ScrollView, so it depends on this
            // assignment.
            DetailArea = scroll;

            SetupRightMenu();
        }

        void ShowResult(string msg)
        {
            lblResult.Text = "Result: " + msg;
        }

        void ShowDeviceId()
        {
            lblDeviceId.Text = "Device Id: [ " + ad.appID + " ]";
        }

        void BuildPageLayout()
        {
            AppData ad = AppData.Instance;

            Console.WriteLine("BPL 1");
            FullLayout = new AbsoluteLayout { BackgroundColor = Color.White };

            Console.WriteLine("BPL 2");
            FullLayout.SizeChanged += FullLayoutSizeChanged;

            Console.WriteLine("BPL 3");
            lblResult = new Label { Text = "Result: N/A", TextColor = Color.Red };
            // Replaces the placeholder text at once, so the label first shows landscape width and
            // scaling factor until the first ShowResult.
            lblResult.Text = string.Format("Landscape width:  {0}, Density: {1} " , ad.LandscapeWidth, ad.DeviceScalingFactor);

            FullLayout.Children.Add(lblResult);

            lblDeviceId = new Label { Text = "Device Id: N/A", TextColor = Color.Red };
            FullLayout.Children.Add(lblDeviceId);
            // Overwrites the placeholder with the id from AppData.
            ShowDeviceId();

            Console.WriteLine("BPL 4");
            SetupTestButtons();

            Console.WriteLine("BPL 5");
        }

        // called when layout contains its assigned size 
        void FullLayoutSizeChanged(object sender, EventArgs e)
        {
            Console.WriteLine("args: " + e.ToString());
            // Layout bounds can only be computed once FullLayout has a real width, so positioning
            // is done here and not while building the page.
            PositionControls();
        }

        void PositionControls()
        {
            Console.WriteLine("FullLayout size: ( {0}, {1} )", FullLayout.Width, FullLayout.Height);

            string or = GetCurrentOrientation();
            // A width change with no change in orientation leaves the earlier positions in place.
            if (OrientationSizedFor == or) return;

            AbsoluteLayout.SetLayoutBounds(lblResult, new Rectangle(10, 5, FullLayout.Width - 20, 50));
            AbsoluteLayout.SetLayoutBounds(lblDeviceId, new Rectangle(10, 25, FullLayout.Width - 20, 50));

            int ButtonHeight = 40;
            int ButtonWidth = 200;

            int YPos = ButtonStartYPos;
            int XPos = 0;
            // Columns per row come from integer division, e.g. width 650 / 200 gives 3. Below 200
            // it gives 0, so the wrap test fires before every button, including the first: each
            // button gets its own row, starting at y 100.
            int ButtonsOnRow = (int)(FullLayout.Width / ButtonWidth);

            for (int i = 0; i < TestButtons.Count; i++)
            {
                if (XPos >= ButtonsOnRow)
                {
                    XPos = 0;
                    YPos += ButtonHeight;
                }
                AbsoluteLayout.SetLayoutBounds(TestButtons[i], new Rectangle((XPos * ButtonWidth), YPos, ButtonWidth, ButtonHeight));
                XPos++;
            }

            // Recorded only after all bounds are set, so an early return never skips a first
            // layout for a new orientation.
            OrientationSizedFor = or;
        }

        void SetupRightMenu()
        {
            // Intial Settings
            List<SelectableItem> menu1SelItems = new List<SelectableItem>();

            menu1SelItems.Add(new SelectableItem { Title = "Menu 1 Setting", Id = "M1", SelPos = 0, Selected = false });
            menu1SelItems.Add(new SelectableItem { Title = "Menu 2 Setting", Id = "M2", SelPos = 1, Selected = false });
            menu1SelItems.Add(new SelectableItem { Title = "Menu 3 Setting", Id = "M3", SelPos = 2, Selected = false });
            // Ids M1, M2 and M3 must match the SetRightMenuTitle calls and the switch in
            // MenuSelected.
            InitializeRightMenu(menu1SelItems, 200);

            ShowMenuSettings();
        }

        void ShowMenuSettings()
        {
            // Each title offers the opposite of the current state: with bMenu1Val false the item
            // reads "Set option 1 On".
            SetRightMenuTitle("M1", "Set option 1 " + (bMenu1Val? "Off" : "On"));
            SetRightMenuTitle("M2", "Set option 2 " + (bMenu2Val ? "Off" : "On"));
            SetRightMenuTitle("M3", "Option pressed: " + iPressedCount.ToString() + " times.");
            btnOKtoLeavePage.Text = bOkToExit ? "OK to Exit Page" : "Cannot Exit Page";
            btnShowActivity.Text = bShowingActity ? "Stop Activity" : "Show Activity";
        }

        /// <summary>
        /// Folders are removed only when the user answers Yes; No leaves everything unchanged.
        /// </summary>
        async void PromptRemoveFolders(string title, string prompt, bool removeScripts, bool removeMasters)
        {
            bool ans = await DisplayAlert(title, prompt, "Yes", "No");
            if (ans)
            {
                ad.RemoveFolders(removeScripts, removeMasters);
            }
        }

        void SetupTestButtons()
        {
            TestButtons.Add(new Button { Text = "Setup Sample Data", Command = new Command(() => ad.SetupDemoScript()) });
            TestButtons.Add(new Button { Text = "Clear Script Folders", Command = new Command(() => { PromptRemoveFolders("Clear SCRIPT folders.", "Are you sure you want to clear SCRIPT folders?" , true, false );  }) }); ;
            TestButtons.Add(new Button { Text = "Clear Master Folder", Command = new Command(() => { PromptRemoveFolders("Clear MASTER folder.", "Are you sure you want to clear MASTER folder?", false , true);  }) }); ;
            TestButtons.Add(new Button { Text = "Change Service URL", Command = new Command(() => ChangeWebService()) }); ;
            TestButtons.Add(new Button { Text = "Encrypt Lines", Command = new Command(() => EncryptScriptLines()) }); ;
            TestButtons.Add(new Button { Text = "Clear Persistant Device ID", Command = new Command(() => { ad.RemoveDeviceId() ; lblDeviceId.Text = "Device Id: N/A"; }) }); ;
            TestButtons.Add(new Button { Text = "Prompt Single Line", Command = new Command(() => PromptSingleLine(false)) }); ;
            TestButtons.Add(new Button { Text = "Prompt Text Area", Command = new Command(() => PromptTextArea()) }); ;
            TestButtons.Add(new Button { Text = "Prompt Selection List", Command = new Command(() => PromptListSelection(false)) }); ;
            TestButtons.Add(new Button { Text = "Prompt Multi Selection List", Command = new Command(() => PromptListSelection(true)) }); ;
            TestButtons.Add(new Button { Text = "Prompt Line & Validate", Command = new Command(() => PromptSingleLine(true)) }); ;
            TestButtons.Add(new Button { Text = "Prompt numeric", Command = new Command(() => PromptSingleLineNumeric(true)) }); ;
            TestButtons.Add(new Button { Text = "Change Right Menu Option", Command = new Command(() => ChangeRightMenuOption()) }); ;

            TestButtons.Add(new Button { Text = "User Defined Popup", Command = new Command(() => UserDefinedPopup()) }); ;
            TestButtons.Add(new Button { Text = "Setup Bottom Buttons", Command = new Command(() => DisplayAlert("Bottom Buttons", "See implementation of 'User Defined Popup'", "OK")) }); ;
            TestButtons.Add(new Button { Text = "Show Tip", Command = new Command(() => SetupPageTips("AboutUs.html")) }); ;
            // Kept in a field so ShowMenuSettings can update its caption after each toggle.
            btnOKtoLeavePage = new Button { Text = "OK To Leave Page", Command = new Command(() =>{ bOkToExit = !bOkToExit ; ShowMenuSettings(); }) };
            TestButtons.Add(btnOKtoLeavePage); ;
            TestButtons.Add(new Button { Text = "Show Right Menu", Command = new Command(() => ShowRightMenu(true)) }); ;
            TestButtons.Add(new Button { Text = "Close Generic Popup", Command = new Command(() => DisplayAlert("Close Generic", "See 'Cancel' and 'OK' implementation in Generic Popup", "OK")) }); ;

            TestButtons.Add(new Button { Text = "Show HTML", Command = new Command(() => ShowHTML("AboutUs.html")) }); ;
            TestButtons.Add(new Button { Text = "Send PDF", Command = new Command(() => NotImplemented()) }); ;
            // The flag is flipped before ShowActivity is called, so the first press passes true
            // and the caption becomes "Stop Activity".
            btnShowActivity = new Button { Text = "Show Activity", Command = new Command(() =>{ bShowingActity = !bShowingActity ; ShowActivity(bShowingActity); ShowMenuSettings(); })};
            TestButtons.Add(btnShowActivity); ;

            TestButtons.Add(new Button { Text = "Confirm Native", Command = new Command(() => TestConfirmNative()) }); ;
            TestButtons.Add(new Button { Text = "Display Resollution", Command = new Command(() => DisplayResolution()) }); ;

            // Buttons are only added here; they get no bounds until the first size change reaches
            // PositionControls.
            for (int i = 0; i < TestButtons.Count; i++)
            {
                FullLayout.Children.Add(TestButtons[i]);
            }
        }

        async void TestConfirmNative()
        {
            bool ans = await DisplayAlert("Sample Confirm", "Are you sure you want to do this?", "Yes", "No");
        }

        void NotImplemented()
        {
            DisplayAlert("To Do", "Not Implemented", "OK");
        }

        void PromptListSelection(bool multiSelect)
        {
            SelItems = new List<SelectableItem>();
            // Builds ten items with Ids "0" to "9"; in multi-select mode the even items 0, 2, 4, 6
            // and 8 start selected.
            for (int i = 0; i < 10; i++)
            {
                SelectableItem sl = new SelectableItem{ Title = "Item " + i.ToString(), Id = i.ToString() , SelPos = i };
                if (multiSelect && (i % 2) == 0) sl.Selected = true;
                SelItems.Add(sl);
            }

            // The popup id chosen here picks the MULTI_SEL or SINGLE_SEL case in PopupIsComplete.
            SelectFromList(multiSelect ? "MULTI_SEL" : "SINGLE_SEL", "Select Item", SelItems, multiSelect, 320, !multiSelect);
        }

        void PromptSingleLineNumeric(bool v)
        {
            // Its id "EnterNumber" matches a case in PopupIsComplete; no validator is passed.
            PromptForText("EnterNumber", "123", "Enter Number", 1 , 83 , null , 'N');
        }

        void UserDefinedPopup()
        {
            BuildUserPopup();
            // "SAMPLE_USER_POPUP" selects the User Popup case in PopupIsComplete.
            MakeGenericPopup("SAMPLE_USER_POPUP", UserPopup , 170 , 160 , 12);
        }

        void BuildUserPopup()
        {
            // A new layout and Entry are built on every call, so text typed into an earlier popup
            // is not carried over.
            UserPopup = new RelativeLayout { VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.Yellow };

            editName = new Entry { };
            // Constraints give x 15, y 10, a width of the parent minus 30 (15 on each side) and a
            // height of 30.
            UserPopup.Children.Add(editName,
                Constraint.Constant(15),
                Constraint.Constant(10),
                Constraint.RelativeToParent(parent => { return parent.Width - 30; }),
                Constraint.Constant(30));

            Button btnCancel = new Button
            {
                Text = "Cancel",
                Command = new Command(() => CloseGenericPopup(false))
            };
            Button btnClear = new Button
            {
                Text = "Clear",
                Command = new Command(() => editName.Text = "")
            };
            Button btnOK = new Button
            {
                Text = "OK",
                Command = new Command(() => { CloseGenericPopup(false) ; ShowResult("OK Pressed from Popup: " + editName.Text); })
            };

            SetupBottomButtons(UserPopup,180, btnOK , btnClear , btnCancel);
        }

        void PromptTextArea()
        {
            PromptForText("EnterMultiLine", "Some info", "Enter Lines", 4, 133 , null , 'T');
        }

        /// <summary>
        /// Validator passed to PromptForText: a value that is empty after trimming shows an alert
        /// and returns false. The alert is not awaited, so false is returned at once.
        /// </summary>
        bool RequireValue(string s)
        {
            bool ans = true;
            if (s.Trim() == "")
            {
                DisplayAlert("Edit", "Value must be entered", "OK");
                ans = false;
            }
            return ans;
        }

        void ChangeWebService()
        {
            DisplayAlert("Message", "Not Implemented", "OK");
        }

        void PromptSingleLine(bool validate = false)
        {
            if (validate)
            {
                // Only the validated variant passes RequireValue; both variants use popup id
                // "EnterLine".
                PromptForText("EnterLine", "Default Line", "Enter 1 validated Line", 1, 133, new FunctionOneStringParameter(RequireValue) , 'T');
            }
            else
            {
                PromptForText("EnterLine", "Default Line", "Enter 1 Line", 1, 133, null , 'T');
            }
        }

        /// <summary>
        /// When exit is blocked the alert is not awaited; the false result is returned straight
        /// away while the alert shows.
        /// </summary>
        public override bool OkToLeavePage()
        {
            Console.WriteLine("Demo Page OkToLeavePage?");
            if(!bOkToExit)
            {
                DisplayAlert("Exit Check", "Cannot leave page", "OK");
            }
            return bOkToExit;
        }

        public override void PopupIsComplete()
        {
            Console.WriteLine("\nPopupComplete CloseType:{0} ID:{1} Text:{2}", PopupCloseType , PopupId , PopupSelText);
            // Any close reason other than PopupResult.Ok is reported as a cancel, and the switch on
            // PopupId is skipped.
            if (PopupCloseType != PopupResult.Ok) // cancelled
            {
                ShowResult("Cancel Pressed");
                return;
            }
            // A popup id that matches no case leaves the result label unchanged.
            switch (PopupId)
            {
                case "SVC_URL":
                    ShowResult("New URL: " + PopupSelText);
                    // The text is shown untrimmed but trimmed before it is passed on.
                    SetNewServiceUrl(PopupSelText.Trim());
                    break;
                case "EnterLine":
                    ShowResult("Entered Line: " + PopupSelText);
                    break;
                case "EnterMultiLine":
                    ShowResult("Entered Lines: " + PopupSelText);
                    break;
                case "EnterNumber":
                    ShowResult("Entered Number: " + PopupSelText);
                    break;
                case "SINGLE_SEL":
                    ShowResult("Single Select: " + PopupSelText);
                    break;
                case "SAMPLE_USER_POPUP":
                    ShowResult("User Popup: [" + PopupSelText + "]");
                    break;
                case "MULTI_SEL":
                    // Joins titles of selected items with ", ": if items 0, 2 and 4 are selected
                    // the result is "Item 0, Item 2, Item 4".
                    string selectedItems = "";
                    for (int i = 0; i < SelItems.Count; i++)
                    {
                        if (SelItems[i].Selected)
                        {
                            if (selectedItems != "") selectedItems += ", ";
                            selectedItems += SelItems[i].Title;
                        }
                    }
                    ShowResult("Multi Select: " + selectedItems);
                    break;
            }
        }

        private void DisplayResolution()
        {
            // Detail sizes come from the ScrollView set in the constructor, screen sizes from the
            // base page; all four are truncated to int.
            string res = string.Format("resolution: detail: W x H ( {0}, {1} )    screen: W x H ( {2}, {3} )" , 
                        (int)((DetailArea as ScrollView).Width) , (int)((DetailArea as ScrollView).Height) , (int) ScreenWidth , (int)ScreenHeight);
            ShowResult(res);

        }

        void SetNewServiceUrl(string newUrl)
        {
            DisplayAlert("Message", "Not IMplemented", "OK");
        }
      
        void ChangeRightMenuOption()
        {
            // The count lives only on this page; ShowMenuSettings puts the new value into the M3
            // title.
            iPressedCount++;
            ShowMenuSettings();
            ShowResult("Check Right menu 3 option. " + iPressedCount.ToString());
        }

		public override async void MenuSelected(int pos, string id)
		{
            // The base handler runs before this page's own handling of the id.
            base.MenuSelected(pos, id);

            Console.WriteLine(string.Format("View Menu Pos:{0} ID:{1}" , pos , id));
            switch (id)
            {
                case "M1":
                    bMenu1Val = !bMenu1Val;
                    ShowMenuSettings();
                    break;
                case "M2":
                    bMenu2Val = !bMenu2Val;
                    ShowMenuSettings();
                    break;
                case "M3":
                    // M3 only shows a message; it does not change iPressedCount, which only the
                    // Change Right Menu Option button increments.
                    await DisplayAlert("Menu", "Menu Option 3 selected", "OK");
                    break;
            }
        }

        void EncryptScriptLines()
        {
            // Acts directly on the script held by AppData; nothing on the page is refreshed
            // afterwards.
            ad.script.EncryptLines();
        }
    }
}
