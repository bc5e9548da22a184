/*
 * Shows a script one group at a time in a web view and plays that group's dialog aloud, either by
 * text-to-speech or from recorded files. Shared state comes from AppData.Instance:
 * showCurrentGroup wraps the current group's html in the script's header and footer, and
 * setWebViewHtml loads it into the active view or into a new view that slides in. Taps inside the
 * html call back as role, line or note presses carrying a line index. Menu and popup choices go
 * through the base page and return through MenuSelected and PopupIsComplete, keyed by popup id,
 * with the tapped line kept in PosFromHtmlString and PosFromHtmlInt in between. Playback builds
 * LinesToPlay for the group and starts one line; the speech service's completion callback,
 * LineIsDonePlaying, advances to the next line, stops, or turns the page.
 */
using Syncfusion.SfRotator.XForms;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms.Xaml;
using System.Linq;
using System.Runtime.CompilerServices;


namespace Theatre
{
    public class ViewPage : RightMenuWithPopupsPage
    {

        /// <summary>
        /// Items for the right-hand menu. RolePressedFromHTMLMenu reuses this field for its popup,
        /// and the next BuildRightMenu call rebuilds it.
        /// </summary>
        List<SelectableItem> menuItems;
        /// <summary>
        /// Items for the open selection popup. ChangeMultipleRoles reads their Selected flags after
        /// the popup closes, so this must still be the list passed to SelectFromList when
        /// PopupIsComplete runs.
        /// </summary>
        List<SelectableItem> selItems;

        /// <summary>
        /// Indexes into scr.lines for the lines of the current group that will be played, in script
        /// order; GetLinesToPlay rebuilds it.
        /// </summary>
        List<int> LinesToPlay = new List<int>();
        /// <summary>
        /// Index into LinesToPlay of the line now playing. StopCurrentGroup sets it past the end,
        /// so a completion that arrives after a stop takes the end-of-group branch in
        /// LineIsDonePlaying instead of starting another line.
        /// </summary>
        int CurrentLinePlaying = 0;

        Script scr;
        AppData ad = AppData.Instance;
        /// <summary>
        /// The web view now shown. NewWebView is built during a redisplay and replaces it once it
        /// is visible.
        /// </summary>
        private HybridWebView ActiveWebView;
        private HybridWebView  NewWebView;

        /// <summary>
        /// The line index passed in from a tap in the html, kept as text and as a number from the
        /// tap until the popup it opened completes.
        /// </summary>
        String PosFromHtmlString = "";
        int PosFromHtmlInt = -1;

        public bool BaseScriptHasChanged = true;

        /// <summary>
        /// Index into scr.groups of the group on screen; showCurrentGroup clamps it and copies it
        /// into the settings.
        /// </summary>
        int curGroup = 0;

        int appearCnt = 0;
        VisualSettingsPage visualSettings;
        AudioSettingsPage AudioSettings;

        private RelativeLayout MainPanel;
        private RelativeLayout HtmlHolder;

        private RelativeLayout HintView;
        private Label HintLabel;
        private ScrollView hintScroller;

        private Button BtnPlayStop;
        private Button BtnPauseResume;
        private Button BtnRightMenu;
        /// <summary>
        /// Chooses how the next html is brought in: 1 replaces in place, 2 slides in from the right
        /// (set by nextGroup) and 3 from the left (set by prevGroup); setWebViewHtml resets it to
        /// 1.
        /// </summary>
        private int    CurrentHtmlMode = 1;
        /// <summary>
        /// These mode strings, not the button captions, decide what the two playback buttons do
        /// next.
        /// </summary>
        private string ModeBtnPlayStop     = "";
        private string ModeBtnPauseResume  = "";

        /// <summary>
        /// Set by PlayStopPressed, false when grouping mode is 3 and true otherwise; when true,
        /// LineIsDonePlaying may turn to the next group at the end of a group.
        /// </summary>
        private bool AutoPlayScript = false;
        /// <summary>
        /// Set by the Play/Stop button and cleared when playback starts, so it is still true after
        /// the user presses Stop; LineIsDonePlaying then does not turn the page.
        /// </summary>
        private bool PlayStopButtonPressed = false;

        private bool FirstTime = true;
        /// <summary>
        /// When false, setWebViewHtml loads into the current view; when true, it builds a new view
        /// and swaps it in. nextGroup and prevGroup clear it before they redisplay.
        /// </summary>
        private bool HtmlHasBeenShown = false;

        /// <summary>
        /// On Android, pausing only sets this flag: the current line keeps playing, and
        /// LineIsDonePlaying counts it but does not start the next one.
        /// </summary>
        private bool AndroidPausePressed = false;

        /// <summary>
        /// True when a note popup was opened by tapping a note and false when it came from the role
        /// menu; the EditNote completion regroups and scrolls only in the second case.
        /// </summary>
        private bool PopupFromNote = false;

        private ProductionData Pd;
        /// <summary>
        /// Set by CheckForStages when the production has blocking; it adds the Show Blocking choice
        /// to the role menu.
        /// </summary>
        private bool StagesAvailable = false;
        List<StageInfo> BlockingStageInfo;
        ImageWithTouch stageBlocking;
        RelativeLayout BlockingPopup;

        /// <summary>
        /// Stage image path, positions and display size chosen by ShowBlockingForLine, kept for
        /// BlockingPopupSizeChanged to draw once the popup has a size.
        /// </summary>
        private string BlockingStagePath = "";
        private string BlockingPositions = "";
        private double BlockingStageWidth = 1;
        private double BlockingStageHeight = 1;


        /// <summary>
        /// Builds the layout. The html holder fills the panel, faint arrows at mid-height on the
        /// left and right edges turn pages, and the two playback buttons share the bottom 40
        /// points. For a width of 400, Play/Stop sits at x 2 with width 198 and Pause/Resume at x
        /// 201 with width 198.
        /// </summary>
        public ViewPage()
        {
            Title = "Learn Script";
            // scr holds the same script object as ad.script, and this page registers itself on the
            // shared AppData.
            scr = ad.script;
            ad.viewPage = this;

            Pd = ad.Performance;

            MainPanel = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Gray
            };

            BtnPlayStop = new Button
            {
                Text = "Play",
                BackgroundColor = Color.White,
                Font = Font.SystemFontOfSize( NamedSize.Large),
                TextColor = App.ClrButtonText,
                BorderWidth = 1,
                IsEnabled = true,
                Opacity = 0.95,

                Command = new Command(() =>
                {
                    PlayStopButtonPressed = true;
                    PlayStopPressed(); 
                })
            };
            BtnPlayStop.BorderColor = Color.Black;
            ModeBtnPlayStop = "PLAY";

            BtnPauseResume = new Button
            {
                Text = "Pause",
                BackgroundColor = Color.White,
                Font = Font.SystemFontOfSize( NamedSize.Large),
                TextColor = App.ClrButtonText,
                BorderWidth = 1,
                IsEnabled = false,
                Opacity = 0.95,

                Command = new Command(() => { PauseResumePressed(); })
            };
            BtnPauseResume.BorderColor = Color.Black;
            ModeBtnPauseResume = "PAUSE";

            HtmlHolder = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Blue
            };

            // The first web view; setWebViewHtml later replaces it with new views that carry the
            // same callbacks.
            ActiveWebView = CreateScriptView();

            HtmlHolder.Children.Add(ActiveWebView,
                    Constraint.Constant(0),
                    Constraint.Constant(0),
                    Constraint.RelativeToParent((parent) => { return parent.Width; }),
                    Constraint.RelativeToParent((parent) => { return parent.Height; })
                );

            var leftArrow = new Image { Source = ImageSource.FromResource("page_btn_left.png"), Opacity = 0.15 };
            leftArrow.GestureRecognizers.Add(
                new TapGestureRecognizer((sender) =>
                {
                    prevGroup();
                }));

            var rightArrow = new Image { Source = ImageSource.FromResource("page_btn_right.png"), Opacity = 0.15 };
            rightArrow.GestureRecognizers.Add(
                new TapGestureRecognizer((sender) =>
                {
                    nextGroup();
                }));

            MainPanel.Children.Add(HtmlHolder,
                   Constraint.Constant(0),
                   Constraint.Constant(0),
                   Constraint.RelativeToParent((parent) => { return parent.Width; }),
                   Constraint.RelativeToParent((parent) => { return parent.Height; })
               );

            // Each arrow is 30 wide and 100 tall, with its top at half the panel height.
            MainPanel.Children.Add(leftArrow,
               Constraint.Constant(0),
               Constraint.RelativeToParent((parent) => { return parent.Height / 2; }),
               Constraint.Constant(30),
               Constraint.Constant(100)
           );

            MainPanel.Children.Add(rightArrow,
               Constraint.RelativeToParent((parent) => { return parent.Width - 30; }),
               Constraint.RelativeToParent((parent) => { return parent.Height / 2; }),
               Constraint.Constant(30),
               Constraint.Constant(100)
            );

            MainPanel.Children.Add(BtnPlayStop,
                    Constraint.Constant(2),
                    Constraint.RelativeToParent((parent) => { return parent.Height - 40; }),
                    Constraint.RelativeToParent((parent) => { return (parent.Width / 2) - 2; }),
                    Constraint.Constant(40)
                );

            MainPanel.Children.Add(BtnPauseResume,
                    Constraint.RelativeToParent((parent) => { return (parent.Width / 2) + 1; }),
                    Constraint.RelativeToParent((parent) => { return parent.Height - 40; }),
                    Constraint.RelativeToParent((parent) => { return (parent.Width / 2) - 2; }),
                    Constraint.Constant(40)
                );

            DetailArea = MainPanel;
            BuildRightMenu();

            // Puts the buttons in the Play and disabled-Pause state and stops any audio from the
            // speech service.
            StopCurrentGroup();

            // Opening the right menu stops playback first.
            RightMenuPressedAction = RightMenuPressed;

        }

        void RightMenuPressed()
        {
            System.Console.WriteLine("ViewPage:RightMenuPressed");
            StopCurrentGroup();
        }

        /// <summary>
        /// Keeps the title of the HD menu item in step with the current HideDialog setting.
        /// </summary>
        private void ShowCurrentRedactionMenu()
        {
            if (ad.script.settings.HideDialog)
            {
                SetRightMenuTitle("HD", "Show Selected Role");
            }
            else
            {
                SetRightMenuTitle("HD", "Hide Selected Role");
            }

        }


        /// <summary>
        /// The Ids added here are the keys MenuSelected switches on. The page and song entries are
        /// added only when the script has page numbers or song bookmarks. This runs in the
        /// constructor and again on each appearance, so those checks use the current script.
        /// </summary>
        void BuildRightMenu()
        {
            System.Console.WriteLine("BuildRiight Menu");
            menuItems = new List<SelectableItem>();

            menuItems.Add(new SelectableItem { Title = "Select Bookmark", Id = "GTB", SelPos = 0, Selected = false });
            menuItems.Add(new SelectableItem { Title = "Select Line", Id = "GTL", SelPos = 0, Selected = false });
            if (scr.HasPageNumbers)
            {
                menuItems.Add(new SelectableItem { Title = "Select Page", Id = "GTP", SelPos = 0, Selected = false });
            }
            if (scr.SongBookmarks.Count > 0)
            {
                menuItems.Add(new SelectableItem { Title = "Select Song", Id = "GTS", SelPos = 0, Selected = false });
            }
            menuItems.Add(new SelectableItem { Title = "Hide/Show Selected Role", Id = "HD", SelPos = 0, Selected = false });
            menuItems.Add(new SelectableItem { Title = "Change View Settings", Id = "CVS", SelPos = 0, Selected = false });
            menuItems.Add(new SelectableItem { Title = "Change Audio Playback", Id = "CAS", SelPos = 0, Selected = false });

            menuItems.Add(new SelectableItem { Title = "View Script by:", Id = "SS", SelPos = 0, Selected = false });
            menuItems.Add(new SelectableItem { Title = "     Scene", Id = "SS-Scene", SelPos = 0, Selected = false });
            menuItems.Add(new SelectableItem { Title = "     Role", Id = "SS-Role", SelPos = 0, Selected = false });
            menuItems.Add(new SelectableItem { Title = "     Line", Id = "SS-Line", SelPos = 0, Selected = false });
            menuItems.Add(new SelectableItem { Title = "Select Role(s)", Id = "CMR", SelPos = 0, Selected = false });

            menuItems.Add(new SelectableItem { Title = "Reset to Defaults", Id = "RESET", SelPos = 0, Selected = false });
            menuItems.Add(new SelectableItem { Title = "Tips", Id = "TIP", SelPos = 0, Selected = false });

            // The toolbar button is created once and kept in LastBookmark, so repeated menu builds
            // do not add a second one.
            if (LastBookmark == null)
            {
                LastBookmark = new ToolbarItem
                {
                    Text = "LastBkMk",
                    Icon = (Device.RuntimePlatform == Device.iOS) ? "last_bookmark.png" : "last_bookmark_blk.png",
                    Command = new Command(() =>
                    {
                        System.Console.WriteLine("Last  Bookmark");
                        GoToLastBookmark();
                    })
                };
                ToolbarItems.Add(LastBookmark);
            }

            // Hands the list to the base page's right menu.
            InitializeRightMenu(menuItems, 200);
        }

        /// <summary>
        /// Some choices act at once. Others open a list or text popup whose result comes back
        /// through PopupIsComplete under the popup id given here.
        /// </summary>
        public override async void MenuSelected(int pos, string id)
        {
            base.MenuSelected(pos, id);
            System.Console.WriteLine(String.Format("View Menu Pos:{0} ID:{1}", pos, id));

            switch (id)
            {
                case "CVS":
                    System.Console.WriteLine(" menu CVS");
                    visualSettings = new VisualSettingsPage();
                    await Navigation.PushAsync(visualSettings);
                    break;

                case "CAS":
                    StopCurrentGroup();
                    System.Console.WriteLine(" menu CAS");
                    AudioSettings = new AudioSettingsPage();
                    await Navigation.PushAsync(AudioSettings);
                    // Runs when the push finishes. OnAppearing calls ShowAudioButtons again when
                    // this page comes back.
                    ShowAudioButtons();
                    break;

                case "HD":
                    System.Console.WriteLine(" menu HD");
                    // The header and footer are rebuilt before redisplay because showCurrentGroup
                    // puts them around the group html. The toggled setting is then saved.
                    ad.script.settings.HideDialog = !ad.script.settings.HideDialog;
                    ad.script.setupHeaderAndFooter();
                    showCurrentGroup();
                    scr.settings.SettingsHaveChanged = true;
                    scr.settings.SaveToFile(true);
                    // A hint alert is shown each time dialog is hidden, until the saved reminder
                    // counter reaches zero.
                    if (ad.script.settings.HideDialog && ad.NumTimesToHintRemind > 0)
                    {
                        ad.NumTimesToHintRemind--;
                        ad.saveSetting("ShowHintCounter", ad.NumTimesToHintRemind.ToString(), true);
                        await DisplayAlert("Hints", "Tap on the blank higlighted line to get a hint.", "OK");
                    }
                    ShowCurrentRedactionMenu();
                    break;

                case "SS":
                    System.Console.WriteLine(" menu SS");
                    break;

                // The three view modes set groupingMode 3, 2 or 1; the check after the switch
                // regroups and redisplays.
                case "SS-Scene":
                    System.Console.WriteLine(" menu SS-Scene");
                    scr.settings.groupingMode = 3;
                    break;

                case "SS-Role":
                    System.Console.WriteLine(" menu SS-Role");
                    scr.settings.groupingMode = 2;
                    break;

                case "SS-Line":
                    System.Console.WriteLine(" menu SS-Line");
                    scr.settings.groupingMode = 1;
                    break;

                case "RESET":
                    // On confirmation, restores the default settings and then, as elsewhere on
                    // this page, rechecks selected lines over the whole script before regrouping
                    // and redisplaying.
                    bool doReset = await DisplayAlert("Reset", "Are you sure you want to reset your preferences?", "Yes", "No");
                    System.Console.WriteLine(" reset Script Settings:" + doReset.ToString());
                    if (doReset)
                    {
                        scr.settings.SetDefaults();
                        scr.CheckForSelectedLines(0, scr.lines.Count - 1);
                        scr.setupGroups();
                        ad.script.setupHeaderAndFooter();
                        showCurrentGroup();
                        scr.settings.SaveToFile(true);
                    }
                    break;

                case "RN":
                    ShowRehearsalNotes();
                    break;

                case "CR":
                    PromptForRole(false);
                    break;

                case "CMR":
                    PromptForRole(true);
                    break;

                case "GTB":
                    System.Console.WriteLine(" menu  GTB");
                    goToBookmark();
                    break;

                case "GTL":
                    System.Console.WriteLine(" menu GTL");
                    goToLine();
                    break;

                case "GTP":
                    System.Console.WriteLine(" menu GTP");
                    goToPage();
                    break;

                case "GTS":
                    System.Console.WriteLine(" menu GTP");
                    goToSong();
                    break;

                case "TIP":
                    System.Console.WriteLine(" menu TIP");
                    ShowHTML("H_RightHandMenuTIPS.htm");
                    break;
            }

            // Matches the three sub-items but not the "SS" heading, which only logs.
            if (id.Contains("SS-"))
            {
                System.Console.WriteLine("SS- Selected");
                scr.setupGroups();
                showCurrentGroup();
                scr.settings.SaveToFile(true);
            }
        }

        void ShowRehearsalNotes()
        {
            System.Console.WriteLine("Show Rehearal Notes");
        }

        /// <summary>
        /// Registered as the web view's RoleHtmlPressed callback; arg is a line index as text.
        /// Int16.Parse keeps it within the 16-bit range. A negative index means no line, and the
        /// menu is then built as for dialog. The chosen row comes back through PopupIsComplete to
        /// HandleRolePressedFromHTMLMenu.
        /// </summary>
        async void RolePressedFromHTMLMenu(String arg)
        {
            PopupFromNote = false;
            System.Console.WriteLine("RolePressedFromHTMLMenu");
            PosFromHtmlString = arg;
            PosFromHtmlInt = Int16.Parse(arg);
            string lineType = "L";

            if (PosFromHtmlInt >= 0)
            {
                LineItem li = scr.lines[PosFromHtmlInt];
                System.Console.WriteLine("Line type:" + li.LineType);
                lineType = li.LineType;
            }

            // Line type "L" is dialog; any other type gets the directions title and only the
            // Bookmark and Edit entries.
            String title = "Edit " + ((lineType == "L") ? "Dialog" : "Directions");

            menuItems = new List<SelectableItem>();
            menuItems.Add(new SelectableItem { Title = "Bookmark", Id = "BKM", SelPos = 0, Selected = false });
            menuItems.Add(new SelectableItem { Title = title, Id = "ED", SelPos = 0, Selected = false });
            if (lineType=="L") {
                menuItems.Add(new SelectableItem { Title = "Edit/Add Note", Id = "EN", SelPos = 0, Selected = false });
                menuItems.Add(new SelectableItem { Title = "Voice Settings", Id = "VS", SelPos = 0, Selected = false });
                menuItems.Add(new SelectableItem { Title = "Record Audio", Id = "RA", SelPos = 0, Selected = false });

                menuItems.Add(new SelectableItem { Title = "Override Role Highlight", Id = "ORH", SelPos = 0, Selected = false });
                if (StagesAvailable) 
                {
                    menuItems.Add(new SelectableItem { Title = "Show Blocking", Id = "VB", SelPos = 0, Selected = false });
                }
            }

            // Reuses menuItems for this popup; the right menu is rebuilt from scratch on the next
            // appearance.
            SelectFromList("RolePressedFromHTMLMenu", "Role Options", menuItems, false, 240, true);
        }

        /// <summary>
        /// Compares against the row titles built in RolePressedFromHTMLMenu, except for ED and ORH,
        /// which are compared by Id. The ED title changes with the line type, so it cannot be
        /// compared by text. A title changed there must also be changed here.
        /// </summary>
        async void HandleRolePressedFromHTMLMenu()
        {
            if (PopupSelText == "Bookmark")
            {
                // EditBookmark reads PosFromHtmlInt, not this argument.
                EditBookmark(PosFromHtmlString);
            }

            else if (PopupSelId == "ED")
            {
                int linepos = Int32.Parse(PosFromHtmlString);
                // The edit page gets this page and the line index.
                EditLinePage edLin = new EditLinePage(linepos, false, this);
                System.Console.WriteLine("Before Edit Push");
                await Navigation.PushAsync(edLin);
                System.Console.WriteLine("After Edit Push");
            }
            else if (PopupSelText == "Edit/Add Note")
            {
                EditNote(PosFromHtmlString);
            }
            else if (PopupSelId == "ORH")
            {
                EditHighlightOverride(PosFromHtmlString);
            }
            else if (PopupSelText == "Voice Settings")
            {
                EditSelectedRole(PosFromHtmlInt);
            }
            else if (PopupSelText == "Show Blocking")
            {
                ShowBlockingForLine(PosFromHtmlInt);
            }
            else if (PopupSelText == "Record Audio")
            {
                RecordAudioLine(Int32.Parse(PosFromHtmlString));
            }
        }

        /// <summary>
        /// Opens the recording page on a one-line list, starting at index 0 of that list.
        /// </summary>
        void RecordAudioLine(int linePos)
        {
            List<LineItem> lines = new List<LineItem>();
            lines.Add(scr.lines[linePos]);
            RecordLinePage edLin = new RecordLinePage(0, lines);
            Navigation.PushAsync(edLin);
        }
        /// <summary>
        /// Finds the role of the line's first character by a case-insensitive name match. One
        /// EditVoicePage is kept on AppData: it is created on first use and pointed at the new role
        /// index after that. It is pushed on the main thread. If the line has no characters or no
        /// role matches, the alert is shown.
        /// </summary>
        async void EditSelectedRole(int linePos)
        {
            LineItem li = scr.lines[linePos];
            System.Console.WriteLine("EditRole for line: " + linePos.ToString() + " - " + li.Character);
            String roleName = "";

            if (li.Characters.Count > 0)
            {
                roleName = li.Characters[0].ToUpper();
                int ix = scr.roles.FindIndex(x => x.name.ToUpper() == roleName);
               
                if (ix >= 0)
                {
                    Role rle = scr.roles[ix];
                    if (ad.EditSingleVoice== null)
                    {
                        ad.EditSingleVoice =  new EditVoicePage(ix);
                    }
                    else
                    {
                        ad.EditSingleVoice.SetRolePos( ix);
                    }
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Navigation.PushAsync(ad.EditSingleVoice);
                    });
                }
                else
                {
                    roleName = "";
                }
            }

            if (roleName == "")
            {
                await DisplayAlert(li.Character, "Not a named role. No voice is assigned!", "OK");
            }
        }

        /// <summary>
        /// Registered as the NoteHtmlPressed callback. PopupFromNote makes the EditNote completion
        /// save the note without regrouping or scrolling.
        /// </summary>
        void NotePressedFromHTML(String arg)
        {
            System.Console.WriteLine("NotePressed:"+arg);
            PopupFromNote = true;
            PosFromHtmlString = arg;
            PosFromHtmlInt =  Int16.Parse(arg);
            EditNote(arg);
        }

        /// <summary>
        /// Registered as the LineHtmlPressed callback. Opens a hint popup that starts with the
        /// first spoken word; More adds one word per tap and All shows everything. For "To be or
        /// not", the label shows "To", then "To be", and after three More taps "To be or not", when
        /// More stops.
        /// </summary>
        void LinePressedFromHTML(String arg)
        {
            int HintWordsDisplayed = 0;
            int HintWordsAvailable;

            int pos    = Int16.Parse(arg);
            LineItem li= scr.lines[pos];
            String spokenWords = scr.ExtactSpokenWords(li.Line, out HintWordsAvailable);
            // A line with no spoken words shows the text NO_DIALOGUE rather than an empty label.
            if (spokenWords.Trim() == "")
            {
                spokenWords = "NO_DIALOGUE";
            }
            String[] HintWords = spokenWords.Split(' ');

            // Popup
            HintView = new RelativeLayout
            {
                BackgroundColor = Color.FromRgb(240, 240, 240),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions   = LayoutOptions.FillAndExpand
            };

            // Label - Content
            HintLabel = new Label
            {
                TextColor = Color.Black,
                BackgroundColor = Color.White,
                Font = Font.OfSize("Helvetica", 20)
            };

            // Scrollview containing Content
            hintScroller = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content         = HintLabel
            };

            // Buttons in bottom layer
            Button btnMore = new Button
            {
                Text = "More",
                Command = new Command(() => {
                    // HintWordsDisplayed is the local captured by all three button commands, so
                    // All and More share one count.
                    if (HintWordsDisplayed < HintWords.Length)
                    {
                        HintLabel.Text +=  " " + HintWords[HintWordsDisplayed++];
                    }
                })
            };
            Button btnDone = new Button
            {
                Text = "Done",
                Command = new Command(() => {
                    CloseGenericPopup(false);
                })
            };
            Button btnAll = new Button
            {
                Text = "All",
                Command = new Command(() => {
                    // Setting the count to the word total stops More from adding anything after
                    // All.
                    HintLabel.Text = spokenWords;
                    HintWordsDisplayed = HintWords.Length;
                })
            };

            // Split always returns at least one element, so index 0 exists even for a single word.
            HintLabel.Text = HintWords[0];
            HintWordsDisplayed = 1;

            // Add Scroll to Popup
            HintView.Children.Add(hintScroller,
                Constraint.Constant(8),
                Constraint.Constant(8),
                Constraint.RelativeToParent((parent) => { return parent.Width - 16; }),
                Constraint.Constant(200)
            );

            // Add Buttons to Popup
            SetupBottomButtons(HintView, 260, btnMore, btnDone, btnAll);

            int popHeight = 260;
            MakeGenericPopup("HINT",HintView, popHeight,popHeight,0);
        }

        /// <summary>
        /// selPos is the row chosen in EditHighlightOverride; rows 0, 1 and 2 map to "R", "C" and
        /// "" in that order, and larger rows are ignored. The script is recomputed and redisplayed
        /// only when the value actually changes.
        /// </summary>
        private void ProcessHilightOverride(int rowPos, int selPos)
        {
            System.Console.WriteLine("Override: "+rowPos+"  pos:"+selPos);
            if (selPos> 2)
            {
                return;
            }
            string[] ar = new string[] { "R", "C", "" };
            string newOverride = ar[selPos];
            LineItem li = scr.lines[rowPos];
            if (li.OverrideHilight != newOverride)
            {
                li.OverrideHilight = newOverride;
                // Overrides are applied first, then the selected lines for the whole script, then
                // the groups, so the display reflects the new highlight.
                scr.UpdateHighlightOverrides();
                scr.CheckForSelectedLines(0, scr.lines.Count - 1);
                scr.setupGroups();
                showCurrentGroup();
            }
        }

        /// <summary>
        /// Acts only when the popup closed with Ok. PopupId is the id the popup was opened with,
        /// and PopupSelText, PopupSelId and PopupSelRow hold the choice.
        /// </summary>
        public override async void PopupIsComplete()
        {
            System.Console.WriteLine("\nPopupComplete CloseType:{0} ID:{1} Text:{2}",PopupCloseType,PopupId, PopupSelText);
            if (PopupCloseType != PopupResult.Ok)
            {
                return;
            }

            switch (PopupId)
            {
                case "EditBkmk":
                    System.Console.WriteLine("EditBkmk:" + PosFromHtmlString);
                    // Stores the entered text as the bookmark of the line that opened the role
                    // menu.
                    scr.SetBookmarkForPos(PosFromHtmlInt, PopupSelText);
                    break;

                case "HILIGHT_OVERRIDE":
                    ProcessHilightOverride(PosFromHtmlInt, PopupSelRow);
                    break;

                case "EditNote":
                    scr.SetNoteForPos(PosFromHtmlInt, PopupSelText);
                    // When the note came from the role menu, regroups and redisplays, then waits
                    // 500 ms so the new html is loaded before gotoLinePos calls into its script.
                    if (!PopupFromNote) {
                        scr.setupGroups();
                        await showCurrentGroup();
                        await Sleep();
                        gotoLinePos(PosFromHtmlInt, "", false);
                    }
                    break;

            // The selection is replaced unless exactly one role is selected and it is the one
            // chosen. With [A] selected, picking A changes nothing; with [A, B] selected, picking
            // A leaves just [A]. Choosing the None row (Id ~NONE~) leaves no role selected.
            case "SEL_ROLE":
                    bool bChanged = false;
                    System.Console.WriteLine("Selected role:"+PopupSelText);
                    
                    if (scr.settings.selectedRoles.Count != 1)
                    {
                        bChanged = true;
                    }
                    else if (! scr.IsSelectedRole(PopupSelText) )
                    {
                        bChanged = true;
                    }

                    if (bChanged)
                    {
                        System.Console.WriteLine("   Change Role:"+ PopupSelText);
                        scr.settings.selectedRoles.Clear();
                        if (PopupSelId != "~NONE~")
                        {
                            scr.settings.selectedRoles.Add(PopupSelText);
                        }
                        scr.CheckForSelectedLines(0, scr.lines.Count - 1);
                        scr.setupGroups();
                        showCurrentGroup();
                        scr.settings.SaveToFile(true);
                    }
                    // The role list is dropped once it has been used.
                    selItems = null;
                    break;

                case "SEL_MULTI_ROLES":

                    ChangeMultipleRoles();
                    break;

                // PopupSelRow is the row index, and goToBookmark and goToSong add rows in list
                // order, so it indexes the same list.
                case "GOTO_BMK":
                    gotoSelectedBookmark(PopupSelRow, scr.Bookmarks);
                    break;

                case "GOTO_SONG":
                    gotoSelectedBookmark(PopupSelRow, scr.SongBookmarks);
                    break;

                // The typed text is a 1-based line number.
                case "GOTO_LINE":
                   gotoSelectedLine(PopupSelText); 
                    break;

                case "GOTO_PAGE":
                    gotoSelectedPage(PopupSelText);
                    break;

                case "RolePressedFromHTMLMenu":
                    HandleRolePressedFromHTMLMenu();
                    break;
            }
        }

        /// <summary>
        /// Empty input is ignored. Otherwise the number goes to gotoLinePos as 1-based, and the
        /// position is saved as the last one visited.
        /// </summary>
        async void gotoSelectedLine(String linePos)
        {
            if (linePos == "")
            {
                return;
            }
            int linepos = Int32.Parse(linePos);
            System.Console.WriteLine("Go to line: " + linepos.ToString());
            gotoLinePos(linepos, "", true);
        }

        /// <summary>
        /// Looks for the first line whose PageNum text equals the trimmed input. This is a string
        /// comparison, so "07" does not match "7". It passes i + 1 because gotoLinePos takes
        /// 1-based positions and subtracts one.
        /// </summary>
        async void gotoSelectedPage(String pageNum)
        {
            pageNum = pageNum.Trim();
            if (pageNum == "")
            {
                return;
            }
            System.Console.WriteLine("Go to Page: " + pageNum);
            int found = -1;
            for (int i = 0; i < scr.lines.Count; i++)
            {
                LineItem li = scr.lines[i];
                if (li.PageNum == pageNum)
                {
                    found = i;
                    gotoLinePos(i + 1, "", true);
                    return;
                }
            }

            if (found < 0)
            {
                DisplayAlert("Not Found", "Page "+pageNum + " not found!", "OK");
            }

            
        }
        /// <summary>
        /// linePos is 1-based. Values past the end are clamped to the last line: with 120 lines,
        /// 500 becomes 120 and then index 119. Zero or less becomes negative, and nothing happens.
        /// If the line's group is not on screen, it is shown and the page waits 500 ms before
        /// scrolling, so the script function exists in the new html.
        /// </summary>
        public async void gotoLinePos(int linePos, string idPrefix="", bool bSaveInSettings=false)
        {
            if (linePos >= scr.lines.Count)
            {
                linePos = scr.lines.Count;
            }
            linePos--;
            if (linePos >= 0)
            {
                // A negative group means the line belongs to no group, and the call stops there.
                int grp = scr.GetGroupPosForLine(linePos);
                if (grp < 0)
                {
                    return;
                }
                if (grp >= 0 && grp < scr.groups.Count)
                {
                    if (curGroup != grp)
                    {
                        curGroup = grp;
                        await showCurrentGroup();
                        await Sleep();
                    }
                    if (bSaveInSettings)
                    {
                        SaveLastGoToPos(linePos);
                    }
                    // The element id passed to the html is the optional prefix followed by the
                    // 0-based line index.
                    string id = idPrefix + linePos.ToString();
                    string js = "callFromAppDotNet('" + id + "')";
                    System.Console.WriteLine(" js: " + js);
                     ActiveWebView.CallJsFunction(js); 
                }
            }
        }


        /// <summary>
        /// The last bookmark chosen and its kind: "S" for the song list and "R" for the other list.
        /// </summary>
        int  LastBookmarkPosition = -1;
        String  LastBookmarkType  = "";

        ToolbarItem LastBookmark = null;

        /// <summary>
        /// LastGoToLinePos is stored 0-based; a negative value means nothing has been saved. Adding
        /// one matches gotoLinePos's 1-based input.
        /// </summary>
        void GoToLastBookmark()
        {
            if (scr.settings.LastGoToLinePos>= 0)
            {
                gotoLinePos(scr.settings.LastGoToLinePos + 1 );
            }
        }

        /// <summary>
        /// The bookmark's Pos is saved as the last position and is also used as the element id in
        /// the html. Its stored Group decides whether to redisplay before scrolling, again waiting
        /// 500 ms after a redisplay. The song list is recognised by reference comparison with
        /// scr.SongBookmarks.
        /// </summary>
        async void gotoSelectedBookmark(int bookmarkPos, List <Bookmark>  bookmarks)
        {
            if (bookmarkPos >= 0)
            {
                LastBookmarkPosition = bookmarkPos;
                LastBookmarkType = (bookmarks==scr.SongBookmarks) ? "S" : "R";
                String bkmkID = bookmarks[bookmarkPos].Pos.ToString();
                SaveLastGoToPos(bookmarks[bookmarkPos].Pos);
                int grp = bookmarks[bookmarkPos].Group;
                if (grp >= 0 && grp < scr.groups.Count)
                {
                    if (curGroup != grp)
                    {
                        curGroup = grp;
                        await showCurrentGroup();
                        await Sleep();
                    }
                    System.Console.WriteLine("  Goto bkmk: " + bkmkID);
                    string js = "callFromAppDotNet('" + bkmkID+"')";
                    System.Console.WriteLine(" js: " + js);
                    ActiveWebView.CallJsFunction(js); 
                }
            }
        }
        /// <summary>
        /// Every jump that saves its position writes the settings file straight away.
        /// </summary>
        void SaveLastGoToPos(int  linePos)
        {
            scr.settings.LastGoToLinePos = linePos;
            scr.settings.SaveToFile(true);
        }

        /// <summary>
        /// Rebuilds the selected roles from the rows ticked in selItems; the row titles are the
        /// role names. Then recomputes, redisplays and saves.
        /// </summary>
        void ChangeMultipleRoles()
        {
            scr.settings.selectedRoles.Clear();

            foreach (var rle in selItems)
            {
                if (rle.Selected)
                    scr.settings.selectedRoles.Add(rle.Title);
            }

            scr.CheckForSelectedLines(0, scr.lines.Count - 1);
            scr.setupGroups();
            showCurrentGroup();
            scr.settings.SaveToFile(true);
        }

        /// <summary>
        /// Sorts roles by CharType and then by name. When the type changes from the previous role,
        /// a row is inserted, and types E and G get a titled, non-selectable heading. Headings use
        /// up a SelPos. For example, Ann and Bob of type E followed by Cy of type G give Ensemble
        /// 0, Ann 1, Bob 2, Group 3, Cy 4. The single-choice list also starts with a None row at
        /// SelPos -1.
        /// </summary>
        void BuildRoleSelectionList(Boolean multiple)
        {
            selItems = new List<SelectableItem>();

            List<Role> RolesSorted = scr.roles.OrderBy(ri => ri.CharType ).ThenBy(ri => ri.name).ToList();
            var prevType = "";

            if (!multiple)
            {
                SelectableItem nSel = new SelectableItem() { Title = " -- None -- ", Id = "~NONE~", SelPos = -1 };
                selItems.Add(nSel);
            }

            int selPos = 0;
            foreach (var rle in RolesSorted)
            {
                if (prevType != rle.CharType)
                {
                    SelectableItem nSel = new SelectableItem();
                    if (rle.CharType == "E")
                    {
                        nSel.Title =  " –––––– Ensemble ––––––"; 
                        nSel.CanSelect = false;
                        nSel.Id = "";
                        nSel.SelPos = selPos++;
                    }
                    else if (rle.CharType == "G")
                    {
                        nSel.Title = " –––––– Group ––––––";
                        nSel.CanSelect = false;
                        nSel.Id = "";
                        nSel.SelPos = selPos++;

                    }
                    selItems.Add(nSel);
                }

                SelectableItem nSel2    = new SelectableItem();
                nSel2.Title             = rle.name;
                nSel2.Id = rle.name;
                nSel2.SelPos            = selPos;
                // Rows start ticked for roles that are already selected.
                nSel2.Selected          = scr.IsSelectedRole(nSel2.Title);
                selPos++;
                selItems.Add(nSel2);
                prevType = rle.CharType;
            }
        }

        /// <summary>
        /// Both popup ids are handled in PopupIsComplete: SEL_ROLE replaces the selection with one
        /// role, and SEL_MULTI_ROLES reads the ticks from selItems.
        /// </summary>
        void PromptForRole(Boolean multiple)
        {
            System.Console.WriteLine("Prompt for Role");
            BuildRoleSelectionList(multiple);

            if (multiple)
            {
                SelectFromList("SEL_MULTI_ROLES", "Select Roles", selItems, true, 300, true);
            }
            else
            {
                SelectFromList("SEL_ROLE", "Select Role", selItems,false, 380, true);
            }
        }

        /// <summary>
        /// Builds a flat list in script order whose Ids are role indexes, without the sorting and
        /// headings of BuildRoleSelectionList, and opens the same popup ids.
        /// </summary>
        void xPromptForRole(Boolean multiple)
        {
            System.Console.WriteLine("Prompt for Role");
            selItems = new List<SelectableItem>();

            if (!multiple)
            {
                SelectableItem nSel = new SelectableItem() { Title = " -- None -- ", Id = "~NONE~", SelPos = -1 };
                selItems.Add(nSel);
            }
            for (var i = 0; i < scr.roles.Count; i++)
            {
                SelectableItem nSel = new SelectableItem { Title = scr.roles[i].name, Id = i.ToString(), SelPos = i};
                nSel.Selected = scr.IsSelectedRole(nSel.Title);
                selItems.Add(nSel);
            }
            if (multiple)
            {
                SelectFromList("SEL_MULTI_ROLES", "Select Roles", selItems, true, 230, true);
            }
            else
            {
                SelectFromList("SEL_ROLE", "Select Role", selItems, false, 230, true);
            }
        }

        /// <summary>
        /// The line comes from PosFromHtmlInt. The prompt starts with the current bookmark and is
        /// titled by whether one exists. The result returns as EditBkmk.
        /// </summary>
        void EditBookmark(String id)
        {
           LineItem li = scr.lines[PosFromHtmlInt];
            string txt = (li.Bookmark.Trim() == "") ? "Enter Bookmark" : "Change Bookmark"; 
            PromptForText("EditBkmk", li.Bookmark.Trim(), txt, 1, 133, null, 'T');
        }

        /// <summary>
        /// Prefills the current note. The result returns as EditNote and is stored at
        /// PosFromHtmlInt, which both callers set before calling this.
        /// </summary>
        void EditNote(String id)
        {
            var linepos = Int32.Parse(id);
            LineItem li = scr.lines[linepos];
            PromptForText("EditNote", li.Note, "Enter Note", 5, 100, null, 'T');
        }

        /// <summary>
        /// The three rows are in the order ProcessHilightOverride maps back to "R", "C" and "", and
        /// the row matching the current override starts ticked.
        /// </summary>
        void EditHighlightOverride(String id)
        {
            var linepos = Int32.Parse(id);
            LineItem li = scr.lines[linepos];

            selItems = new List<SelectableItem>();
            SelectableItem nSel = new SelectableItem { Title = "This is my line (highlight)", Id = "0", SelPos =0 } ;
           nSel.Selected = (li.OverrideHilight == "R");

            selItems.Add(nSel);
            nSel = new SelectableItem { Title = "This is NOT my line (unhighlight)", Id = "1", SelPos = 1 };
            nSel.Selected = (li.OverrideHilight == "C");
            selItems.Add(nSel);

            nSel = new SelectableItem { Title = "Reset this line to default", Id = "2", SelPos = 2 };
            nSel.Selected = (li.OverrideHilight == "");
            selItems.Add(nSel);

            SelectFromList("HILIGHT_OVERRIDE", "Override Role Highlight", selItems, false, 280, true);
        }

        /// <summary>
        /// Saves the script settings each time another page covers this one or it closes.
        /// </summary>
        protected override void OnDisappearing()
        {
            scr.SaveSettings();
            base.OnDisappearing();
        }

        /// <summary>
        /// Runs on first display and each time a pushed page returns. It loads the script if it is
        /// empty, refreshes the stage data and the menu, regroups after edits, and restores the
        /// saved group. On the first display or after a reload, it jumps to the last saved
        /// position.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            Console.WriteLine("ViewPage  Appearing");
            appearCnt++;

            if (ad.script.lines.Count == 0)
            {
                ad.loadScript();
            }

            CheckForStages();
            BuildRightMenu();
            if (scr.ScriptHasBeenEdited)
            {
                scr.CheckForSelectedLines(0, scr.lines.Count - 1);
                scr.setupGroups();
                scr.ScriptHasBeenEdited = false;
            }
            curGroup = scr.settings.CurrentGroup;

            if (ad.ViewedScriptHasReloaded || FirstTime)
            {
                scr.setupGroups();
                if (scr.settings.LastGoToLinePos >= 0 )
                {
                    // -1 never equals a group index, so gotoLinePos always redisplays instead of
                    // only scrolling.
                    curGroup = -1;
                    gotoLinePos(scr.settings.LastGoToLinePos + 1);
                }
                else
                {
                    showCurrentGroup();
                }
                ad.ViewedScriptHasReloaded = false;
            }
            ShowAudioButtons();
            FirstTime = false;
            ShowCurrentRedactionMenu();
            CheckForFullAppFunctionality();

            // The redisplay is delayed by 500 ms through Utils.TimedProcedure, and the flag is
            // cleared so it runs once.
            if (ad.RedisplayHtml)
            {
                Utils.TimedProcedure( 500, RedisplayHtml);
                ad.RedisplayHtml = false;
            }

            // The flag was just set by CheckForFullAppFunctionality. On Android, the prompt is
            // queued to the main thread.
            if (InAppPurchcaseIsNeeded)
            {
                Console.WriteLine("****************************************");
                if (Device.RuntimePlatform == Device.iOS)
                {
                    PromptForInAppPurchcase();
                }
                else
                {
                    Console.WriteLine("****************************************");
                    Console.WriteLine("*******    ANDROID IN-APP CHECK  *******");
                    Console.WriteLine("*******    ANDROID IN-APP CHECK  *******");
                    Console.WriteLine("*******    ANDROID IN-APP CHECK  *******");
                    Console.WriteLine("*******    ANDROID IN-APP CHECK  *******");
                    Console.WriteLine("*******    ANDROID IN-APP CHECK  *******");
                    Console.WriteLine("*******    ANDROID IN-APP CHECK  *******");
                    Console.WriteLine("****************************************");

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        PromptForInAppPurchcase();
                    });
                }
            }

        }

        void RedisplayHtml()
        {
            System.Console.WriteLine("************   RedisplayHtml  ********");
            showCurrentGroup();
        }

        Boolean InAppPurchcaseIsNeeded = false;
        /// <summary>
        /// Clears the page flag and marks the script as prompted, so CheckForFullAppFunctionality
        /// will not ask again for this script.
        /// </summary>
        async void PromptForInAppPurchcase()
        {
            InAppPurchcaseIsNeeded = false;

            ad.script.PromptedForInAppOnce = true;
            InAppPurchasing.PromptPurchaseOptions("Edit", this, "mnuView");

        }

        /// <summary>
        /// A purchase prompt is needed only for a script that is not full-featured, has at least 50
        /// lines, is truncated for the demo and has not been prompted yet.
        /// </summary>
        async void CheckForFullAppFunctionality()
        {


            if ( (!(ad.FullFeatureScript())) && (ad.script.lines.Count >= 50))
            {
                if ((ad.script.TruncatedForDemo) && (!(ad.script.PromptedForInAppOnce))) 
                {
                    InAppPurchcaseIsNeeded = true;
                }
            }

        }


        /// <summary>
        /// Both playback buttons are hidden when the playback type is "None".
        /// </summary>
        void ShowAudioButtons()
        {
            BtnPlayStop.IsVisible  = (scr.settings.AudioPlaybackType != "None");
            BtnPauseResume.IsVisible = BtnPlayStop.IsVisible;
        }



        /// <summary>
        /// An index past the end is pulled back to the last group: with 10 groups, 12 becomes 9.
        /// The index is stored in the settings so OnAppearing can restore it. The displayed html is
        /// the script header, the group html and the footer joined together.
        /// </summary>
        public async Task showCurrentGroup()
        {
            if (curGroup >= scr.groups.Count)
            {
                curGroup = scr.groups.Count - 1;
            }
            scr.settings.CurrentGroup = curGroup;

            Group grp = scr.groups[curGroup];

            String html = scr.htmlHeader + grp.html + scr.htmlFooter;
            Console.WriteLine("html:\n" + html);
            await setWebViewHtml(html);
        }


        /// <summary>
        /// Before the first display, or after a page turn clears HtmlHasBeenShown, the html loads
        /// into the current view. Otherwise a hidden new view is added and loaded. For modes 2 and
        /// 3 it is placed one width plus 2 to the right or left, shown, and animated to x 0 over
        /// 200 ms; with a width of 360 it starts at 362 or -362. The old view is then removed.
        /// </summary>
        private async Task setWebViewHtml( String htm)
        {
            try
            {
                var ht = HtmlHolder.Bounds;

                if (HtmlHasBeenShown)
                {
                    System.Console.WriteLine("html  IS shown");
                    NewWebView = CreateScriptView();

                    NewWebView.IsVisible = false;
                    HtmlHolder.Children.Add(NewWebView,
                                    Constraint.RelativeToParent((parent) => { return 0; }),
                                    Constraint.Constant(0),
                                    Constraint.RelativeToParent((parent) => { return parent.Width; }),
                                    Constraint.RelativeToParent((parent) => { return parent.Height; })
                                );
                    // Lays out the holder so the new view has bounds before it is moved by hand.
                    HtmlHolder.ForceLayout();

                    // Content is loaded on the main thread.
                    Device.BeginInvokeOnMainThread(() => { NewWebView.LoadContent(htm); });

                    if (CurrentHtmlMode != 1)
                    {
                        if (CurrentHtmlMode == 2)
                        {
                            ht.Left = ht.Width + 2;
                        }
                        else
                        {
                            ht.Left = -ht.Width - 2;
                        }
                        NewWebView.Layout(ht);
                        NewWebView.IsVisible = true;
                        NewWebView.Layout(ht);

                        ht.Left = 0;
                        await NewWebView.LayoutTo(ht, 200, Easing.SinInOut);
                    }
                    else
                    {
                        NewWebView.IsVisible = true;
                    }
                    // The old view goes only after the new one is visible and, in modes 2 and 3,
                    // has finished sliding.
                    HtmlHolder.Children.Remove(ActiveWebView);
                    ActiveWebView = NewWebView;
                }

                else
                {
                       Device.BeginInvokeOnMainThread(() => { ActiveWebView.LoadContent(htm);} );
                }

                // Later displays replace in place unless a page turn sets the mode again.
                CurrentHtmlMode = 1;
                HtmlHasBeenShown = true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Except:" + ex.Message);
                throw ex;
            }

        }

        /// <summary>
        /// A one-line numeric prompt; the text returns as GOTO_LINE.
        /// </summary>
        void goToLine()
        {
            PromptForText("GOTO_LINE", "", "Enter Line #", 1, 133, null, 'N');
        }

        void goToPage()
        {
            PromptForText("GOTO_PAGE", "", "Enter Page #", 1, 133, null, 'N');
        }

        /// <summary>
        /// Rows follow the order of SongBookmarks, with the index as Id and SelPos, so GOTO_SONG
        /// can use the row number directly.
        /// </summary>
        void goToSong()
        {

            List<SelectableItem> items = new List<SelectableItem>();
            for (int i = 0; i < scr.SongBookmarks.Count; i++)
            {
                SelectableItem nSel = new SelectableItem { Title = scr.SongBookmarks[i].Name, Id = i.ToString(), SelPos = i };
                items.Add(nSel);
            }

            selItems = items;
            SelectFromList("GOTO_SONG", "Select Song", selItems, false, 300, true);
        }

        void goToBookmark()
        {

            List<SelectableItem> items = new List<SelectableItem>();
            for (int i = 0; i < scr.Bookmarks.Count; i++)
            {
                SelectableItem nSel = new SelectableItem { Title = scr.Bookmarks[i].Name, Id = i.ToString(), SelPos = i };
                items.Add(nSel);
            }
            selItems = items;
            SelectFromList("GOTO_BMK", "Select Bookmark", selItems, false, 300, true);
        }
        /// <summary>
        /// The 500 ms pause used after a redisplay before calling into the new html.
        /// </summary>
        private Task Sleep()
        {
            return Task.Delay(500);
        }

        /// <summary>
        /// A left swipe shows the next group and a right swipe the previous one. The three html
        /// callbacks receive the tapped line index as text. Every view made here gets the same
        /// handlers, so views swapped in by setWebViewHtml behave alike.
        /// </summary>
        HybridWebView CreateScriptView()
        {
            HybridWebView wView = new HybridWebView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            wView.LeftSwipe += (object sender, EventArgs args) =>
            {
                System.Console.WriteLine("Main Left Swipe");
                nextGroup();
            };

            wView.RightSwipe += (object sender, EventArgs args) =>
            {
                System.Console.WriteLine("Main Right Swipe");
                prevGroup();
            };

            wView.RegisterCallback("RoleHtmlPressed", RolePressedFromHTMLMenu);
            wView.RegisterCallback("LineHtmlPressed", ( t) => LinePressedFromHTML( t));
            wView.RegisterCallback("NoteHtmlPressed", (t) => NotePressedFromHTML( t));

            wView.LoadFinished += WebDataIsLoaded;
    
            return wView;
        } 

        /// <summary>
        /// Only logs that a load has finished.
        /// </summary>
        void WebDataIsLoaded(object arg1, EventArgs arg2)
        {
            System.Console.WriteLine("WebDataIsLoaded  XXX");
        }


        /// <summary>
        /// Does nothing more at the last group. When audio is on, it stops the old group. On iOS
        /// the stop takes effect at once, so PlayStopPressed starts the new group straight away. On
        /// Android the stop is queued to the main thread, and the one-shot callback starts playback
        /// after it has reset the buttons. On other platforms, playback is only stopped.
        /// </summary>
        void nextGroup()
        {
            //  if not the last group
            HtmlHasBeenShown = false;
            if (curGroup < scr.groups.Count - 1)
            {
                curGroup++;
                CurrentHtmlMode = 2;
                showCurrentGroup();

                if (scr.settings.AudioPlaybackType != "None")
                {
                    CallbackAfterMediaStop = null;
                    if (Device.OS == TargetPlatform.Android)
                    {
                        CallbackAfterMediaStop = AndroidCallAfterMediaStop;
                    }

                    StopCurrentGroup();
                    if (Device.OS == TargetPlatform.iOS)
                    {
                        PlayStopPressed();
                    }
                }
            }
        }

        /// <summary>
        /// Runs from the queued Android stop after a page turn and restarts playback on the new
        /// group.
        /// </summary>
        private void AndroidCallAfterMediaStop()
        {
            // A page turn sets this callback for the one stop that follows it.
            CallbackAfterMediaStop = null;
            // Does not continue when only the selected roles are played and cues are off.
            if (ad.script.settings.AudioPlaybackSelectedRoles && ! ad.script.settings.AudioPlaybackCues)
            {
                return;
            }
            PlayStopPressed();
        }

        /// <summary>
        /// Unlike nextGroup, going back only stops audio and never restarts it.
        /// </summary>
        void prevGroup()
        {
            HtmlHasBeenShown = false;
            if (curGroup > 0)
            {
                curGroup--;
                CurrentHtmlMode = 3;
                showCurrentGroup();

                if (scr.settings.AudioPlaybackType != "None")
                {
                    StopCurrentGroup();
                }
            }
        }

        /// <summary>
        /// Starts at the first line of the rebuilt list without touching the buttons or the
        /// completion callbacks.
        /// </summary>
        void PlayCurrentGroup()
        {
            System.Console.WriteLine("Play TTS");

            GetLinesToPlay();

            CurrentLinePlaying = 0;
            PlayCurrentLine();
        }


        /// <summary>
        /// Both branches make the same changes; Android queues them to the main thread and then
        /// runs CallbackAfterMediaStop, which is set only by nextGroup. The stop call matches the
        /// playback type: Stop for TTS and StopMP otherwise.
        /// </summary>
        void StopCurrentGroup()
        {
            if (Device.OS == TargetPlatform.Android)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    BtnPauseResume.IsEnabled = false;
                    BtnPauseResume.Text = "Pause";
                    ModeBtnPauseResume = "PAUSE";

                    BtnPlayStop.IsEnabled = true;
                    BtnPlayStop.Text = "Play";
                    ModeBtnPlayStop = "PLAY";

                    if (scr.settings.AudioPlaybackType == "TTS")
                    {
                        DependencyService.Get<ITextToSpeech>().Stop();
                    }
                    else
                    {
                        DependencyService.Get<ITextToSpeech>().StopMP();
                    }
                    // Past the end, so a late completion ends the group instead of playing another
                    // line.
                    CurrentLinePlaying = LinesToPlay.Count + 1;

                    if (CallbackAfterMediaStop != null)
                    {
                        CallbackAfterMediaStop();
                    }
                });
            }
            else
            {
                BtnPauseResume.IsEnabled = false;
                BtnPauseResume.Text = "Pause";
                ModeBtnPauseResume = "PAUSE";

                BtnPlayStop.IsEnabled = true;
                BtnPlayStop.Text = "Play";
                ModeBtnPlayStop = "PLAY";

                if (scr.settings.AudioPlaybackType == "TTS")
                {
                    DependencyService.Get<ITextToSpeech>().Stop();
                }
                else
                {
                    DependencyService.Get<ITextToSpeech>().StopMP();
                }
                CurrentLinePlaying = LinesToPlay.Count + 1;
            }
        }

        /// <summary>
        /// Toggles on ModeBtnPlayStop. Starting registers LineIsDonePlaying as the completion
        /// callback for the current playback type. If the group has no lines to play, the buttons
        /// stay in the Play state and nothing starts.
        /// </summary>
        void PlayStopPressed()
        {
            AndroidPausePressed = false;

            if (scr.settings.AudioPlaybackType == "None")
            {
                return;
            }

            if (ModeBtnPlayStop == "PLAY")
            {
                PlayStopButtonPressed = false;
                if (scr.settings.AudioPlaybackType == "TTS")
                {
                    DependencyService.Get<ITextToSpeech>().SetSpeechCompleteCallback(LineIsDonePlaying);
                }
                else
                {
                    DependencyService.Get<ITextToSpeech>().SetAudioPlayCompleteCallback(LineIsDonePlaying);
                }

                // In grouping mode 3, playback ends with the group instead of moving on.
                if (scr.settings.groupingMode == 3)
                {
                    AutoPlayScript = false;
                }
                else
                {
                    AutoPlayScript = true;
                }

                GetLinesToPlay();
                if (LinesToPlay.Count > 0)
                {
                    BtnPlayStop.Text = "Stop";
                    ModeBtnPlayStop = "STOP";

                    BtnPauseResume.Text = "Pause";
                    ModeBtnPauseResume = "PAUSE";
                    BtnPauseResume.IsEnabled = true;
                    CurrentLinePlaying = 0;
                    PlayCurrentLine();
                }

            }
            else
            {
                StopCurrentGroup();
            }
        }

        /// <summary>
        /// Swaps the button between Pause and Resume by its mode string and calls the matching
        /// action.
        /// </summary>
        void PauseResumePressed()
        {
            if (scr.settings.AudioPlaybackType == "None")
            {
                return;
            }
            if (ModeBtnPauseResume == "PAUSE")
            {
                BtnPauseResume.Text = "Resume";
                ModeBtnPauseResume = "RESUME";
                PausePlayback();
            }
            else
            {
                BtnPauseResume.Text = "Pause";
                ModeBtnPauseResume = "PAUSE";
                ResumePlayback();

            }
        }

        /// <summary>
        /// Walks the group's lines from firstPos to lastPos inclusive. A line is kept if it is
        /// dialog ("L"), is not beyond the cue limit, and is either unselected with cue playback on
        /// or selected with selected-role playback on. Recorded playback also needs the line's file
        /// to exist. With a limit of 2 cue lines, a line with 3 cues before the selected line is
        /// skipped and one with 2 is kept.
        /// </summary>
        void GetLinesToPlay()
        {
            System.Console.WriteLine("GetLinesToPlay");
            LinesToPlay.Clear();
            for (var i = scr.groups[curGroup].firstPos; i <= scr.groups[curGroup].lastPos; i++)
            {
                LineItem li = scr.lines[i];
                bool hiddenByCueSetting = false;
                if (scr.settings.LimitCueLines && li.NumCuesBeforeSelected > scr.settings.NumCueLinesToShow)
                {
                     hiddenByCueSetting = true;
                }
                if ( (li.LineType == "L") && (!hiddenByCueSetting)  )
                {
                    if ( ( (scr.settings.AudioPlaybackCues) && (!li.Selected) )
                        || ((scr.settings.AudioPlaybackSelectedRoles) && (li.Selected)) )
                    {
                        if (scr.settings.AudioPlaybackType == "TTS")
                        {
                            LinesToPlay.Add(i);
                        }
                        else
                        {
                            String fileName = ad.RecordedFileName(li.Id);
                            if (File.Exists(fileName))
                            {
                                LinesToPlay.Add(i);
                            }
                        }
                    }
                }
            }

            for (var i = 0; i < LinesToPlay.Count; i++)
            {
                System.Console.WriteLine("element:" + i.ToString() + " pos:" + LinesToPlay[i].ToString());
            }
        }

        void GroupIsDonePlaying()
        {
            System.Console.WriteLine("Group Playing is complete");
            StopCurrentGroup();
        }

        /// <summary>
        /// Judges the whole group by its first line's Selected flag.
        /// </summary>
        private bool CurrentGroupIsSelectedRole()
        {
            Group grp = scr.groups[curGroup];
            LineItem li = scr.lines[grp.firstPos];
            return li.Selected;
        }

        /// <summary>
        /// Called by the speech service when a line finishes, and by ResumePlayback. The count goes
        /// up first, so a line that ends during an Android pause is still counted. With three lines
        /// queued, the end of the third makes the count 3, and the end-of-group branch runs.
        /// </summary>
        void LineIsDonePlaying()
        {
            CurrentLinePlaying++;

            if (AndroidPausePressed)
            {
                return;
            }

            if (CurrentLinePlaying >= LinesToPlay.Count)
            {
                // A group whose first line is selected ends playback rather than turning the page.
                if (AutoPlayScript && !CurrentGroupIsSelectedRole() )
                {
                    // nextGroup itself stops this group and plays the next, so the stop below is
                    // only for the last group or after the button.
                    if (!PlayStopButtonPressed && curGroup < scr.groups.Count - 1)
                    {
                        nextGroup();
                    }
                    else
                    {
                        StopCurrentGroup();
                    }
                }
                else
                {
                    GroupIsDonePlaying();
                }
            }
            else
            {
                PlayCurrentLine();
            }
        }

        /// <summary>
        /// For TTS, the voice is that of the role whose name matches the line's first character, or
        /// role 0 if there is no match. The speed is the role's speed scaled by the setting: a role
        /// speed of 1.0 with a setting of 150 gives 1.5. Recorded playback plays the file named for
        /// the line's Id, if it exists.
        /// </summary>
        void PlayCurrentLine()
        {
            var lnPos = LinesToPlay[CurrentLinePlaying];
            var ln = scr.lines[lnPos];

            if(scr.settings.AudioPlaybackType == "TTS")
            {
                var rlePos = 0;
                if (ln.Characters.Count > 0)
                {
                    String roleName = ln.Characters[0].ToUpper();
                    rlePos = scr.roles.FindIndex(x => x.name.ToUpper() == roleName);
                    if (rlePos < 0)
                    {
                        rlePos = 0;
                    }
                }

                double speedFactor = scr.settings.AudioPlaybackSpeed / 100.0;
                int hintWords;

                String t = scr.ExtactSpokenWords(ln.Line, out hintWords);

                var r = scr.roles[rlePos];
                DependencyService.Get<ITextToSpeech>().Speak(t, r.VoiceLanguage,
                    r.VoiceSpeed * speedFactor, r.VoicePitch, r.VoiceName);

            }
            else
            {
                String fileName = ad.RecordedFileName(ln.Id);
                if (File.Exists(fileName))
                {
                    DependencyService.Get<ITextToSpeech>().SpeakMP(fileName);
                }
            }

        }

        /// <summary>
        /// On Android, only the flag is set and the current line plays to its end; other platforms
        /// pause the speech or media service.
        /// </summary>
        void PausePlayback()
        {
            if (Device.OS == TargetPlatform.Android)
            {
                AndroidPausePressed = true;
            }
            else if (scr.settings.AudioPlaybackType == "TTS")
            {
                DependencyService.Get<ITextToSpeech>().Pause();
            }
            else
            {
                DependencyService.Get<ITextToSpeech>().PauseMP();
            }
        }

        /// <summary>
        /// Undoes whichever kind of pause PausePlayback made.
        /// </summary>
        void ResumePlayback()
        {
            if (AndroidPausePressed)
            {
                AndroidPausePressed = false;
                // A line that ended during the pause is already counted, so step back one and go on
                // as its completion would have: the next line, or the end of the group.
                CurrentLinePlaying--;
                LineIsDonePlaying();
            }
            else if (scr.settings.AudioPlaybackType == "TTS")
            {
                DependencyService.Get<ITextToSpeech>().Resume();
            }
            else
            {
                DependencyService.Get<ITextToSpeech>().SpeakMP("");
            }
        }

        /// <summary>
        /// Adds one entry per stage in scr.Stages in the same order, so a line's StagePos indexes
        /// this list. A missing image gives an empty path and zero sizes. HeightFactor is height
        /// over width: 800 by 600 gives 0.75.
        /// </summary>
        private void GetStageSizingInfo()
        {
            BlockingStageInfo = new List<StageInfo>();

            IHelpers h = DependencyService.Get<IHelpers>();

            for (int i = 0; i < scr.Stages.Count; i++)
            {
                StageInfo si      = new StageInfo();
                si.FullPath = ad.scriptBasePath + "/" + ad.scriptID + "/" + scr.Stages[i];
                if (File.Exists(si.FullPath))
                {
                    var sz = h.GetImageSize(si.FullPath);
                    si.Width = sz.Width;
                    si.Height = sz.Height;
                    if (sz.Width > 0)
                    {
                        si.HeightFactor = sz.Height / sz.Width;
                    }
                }
                else
                {
                    si.FullPath = "";
                }
                BlockingStageInfo.Add(si);
            }
            System.Console.WriteLine("stages: "+BlockingStageInfo.Count);

        }

        /// <summary>
        /// Size data for one stage image, as read by GetStageSizingInfo.
        /// </summary>
        private class StageInfo
        {
            public String FullPath;
            public double Width;
            public double Height;
            public double HeightFactor;
        }

        /// <summary>
        /// One-shot action run after the queued Android stop; nextGroup sets it and
        /// AndroidCallAfterMediaStop clears it.
        /// </summary>
        FunctionNoParameters CallbackAfterMediaStop = null;

        /// <summary>
        /// Runs on every appearance. When the production has blocking, it assigns blocking and
        /// stage positions to lines and reloads the stage sizes.
        /// </summary>
        void  CheckForStages()
        {
            if (Pd.Blocking.Count > 0)
            {
                StagesAvailable = true;
                Pd.AssignBlockingToLines();
                Pd.AssignStagePositions();
                GetStageSizingInfo();
                 System.Console.WriteLine("Lines:" + scr.lines.Count);
            }
        }

        LineItem GetLastLineWithBlocking( int pos)
        {

            LineItem li = null;

            if (pos == 0)
            {
                return null;
            }
            for (int linepos = pos-1; linepos >= 0; linepos--)
            {
                li = scr.lines[linepos];
                if ((li.LineType == "S") || (li.Blocking != null))
                {
                    break;
                }
            }       
            return li;
        }

        /// <summary>
        /// Shows the stage image for the line in PosFromHtmlInt; linePos is only logged. A line
        /// with no blocking of its own uses the nearest earlier line that has some. The image is
        /// fitted inside the panel minus margins: a 400 by 700 panel gives room of 388 by 664. An
        /// 800 by 600 stage becomes 388 by 291. A 300 by 900 stage is capped at height 664 and
        /// becomes about 221 wide.
        /// </summary>
        void ShowBlockingForLine(int linePos)
        {
            LineItem li = scr.lines[PosFromHtmlInt];
            System.Console.WriteLine("Stage for  line: "+ linePos);
            if ((li.Blocking == null) && (li.LineType != "S") && (PosFromHtmlInt>0))
            {
                li = GetLastLineWithBlocking(PosFromHtmlInt);
            }

            double maxScreenX = this.MainPanel.Width - 4; 
            double maxScreenY = this.MainPanel.Height- 4; 

            // Returns with no popup when no earlier line qualifies or the line's stage index is
            // outside the stage list.
            if (li == null)
            {
                return;
            }
            StageInfo si = null;

            if (li.StagePos >= 0 && li.StagePos < BlockingStageInfo.Count)
            {
                si = BlockingStageInfo[li.StagePos];
            }

            if (si == null)
            {
                return;
            }

            double cpySw = maxScreenX - 8;
            double cpySh = maxScreenY - 24 - 8; ;

            // size for screen on device
            double deviceW = si.Width;
            double deviceH;

            if (deviceW > cpySw)
            {
               deviceW = cpySw;
            }
            deviceH = deviceW * si.HeightFactor;
            if (deviceH > cpySh)
            {
                deviceH = cpySh;
                deviceW = deviceH / si.HeightFactor;
            }
            BlockingStageWidth = deviceW;
            BlockingStageHeight = deviceH;

            // create image
            stageBlocking = new ImageWithTouch(ad.DeviceScalingFactor, false);
            stageBlocking.BackgroundColor = Color.White;

            String bPosToShow = "";

            // Whole-line blocking is used when there are no segments. Otherwise the last segment's
            // positions are used, or the one before it when the last is empty.
            if ( li.Blocking!=null)
            {
                if (li.BlockSegments == null)
                {
                    bPosToShow = li.Blocking.Positions;
                }
                else if (li.BlockSegments.Count > 0)
                {
                    bPosToShow = li.BlockSegments[li.BlockSegments.Count - 1].SegmentPositions;
                    if ((bPosToShow == "") && (li.BlockSegments.Count > 1))
                    {
                        bPosToShow = li.BlockSegments[li.BlockSegments.Count - 2].SegmentPositions;
                    }
                }
            }

            BlockingStagePath = si.FullPath;
            BlockingPositions = bPosToShow; 

            var buttonOk = new Button
            {
                Text = "OK",
                Command = new Command(() => {
                    CloseGenericPopup(false);
                })
            };

            BlockingPopup = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.TextBackground
            };
            BlockingPopup.Children.Add(stageBlocking,
                Constraint.Constant(4),
                Constraint.Constant(4),
                Constraint.Constant(BlockingStageWidth),
                Constraint.Constant(BlockingStageHeight + 4)
            );

            // Drawing waits for the popup's size change and uses the path, positions and size
            // stored above.
            BlockingPopup.SizeChanged += BlockingPopupSizeChanged;
            SetupBottomButtons(BlockingPopup,(int)BlockingStageWidth+8, buttonOk);
            // The popup is 8 wider than the stage and 46 taller, leaving room for the OK button
            // row.
            MakeGenericPopup("EDIT_PREF", BlockingPopup, (int) BlockingStageWidth + 8, (int)BlockingStageHeight + 46, 1);
        }

        /// <summary>
        /// Draws the stage and positions at the display size chosen in ShowBlockingForLine.
        /// </summary>
        void BlockingPopupSizeChanged(object sender, EventArgs ev)
        {
            stageBlocking.SetDisplayOnlyBlocking(BlockingStagePath, BlockingPositions, "A", BlockingStageWidth, BlockingStageHeight);

        }
    }
}
