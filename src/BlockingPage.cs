/*
 * Runs a Xamarin.Forms page for recording blocking, meaning where each avatar stands on a stage
 * image for each script line. One panel holds the dialog editor, quick-notation buttons and the
 * stage image; the other shows the current scene as an HTML table in a HybridWebView. Pressing a
 * row calls back through RowPressedFromHtml, which first saves pending avatar moves or a stage
 * change for the previous line with CheckToUpdateCurrentPositions. It then loads the new line's
 * dialog, positions and stage. Dialog edits are saved when the editor loses focus. Lines can be
 * split at "//" into segments that each carry their own positions. CurrentLine, CurrentRowHtmlId,
 * AvPositions and StageChanged are shared state across these steps.
 */
using Xamarin.Forms;
using System;
using System.Collections.Generic;
using System.Text;
using System.Timers;
using System.IO;

using Plugin.Messaging;

namespace Theatre
{
    /** *******************************************************************
 *  Subclassed from RightMenuWithPopupsPage to have a right menu panel for
 *  the selecion options plus a popup for a list of picker selction over
 *  the right side of the screen and a page that slides over the whole
 *  working area, used for prompt for info and for About/Upgrade info.
 *  ******************************************************************* */
    public class BlockingPage : RightMenuWithPopupsPage
    {
        AppData   Ad = AppData.Instance;

        MasterData           Md;
        ProductionData       Pd;
        Script               Sd;

        RelativeLayout       ScriptLayout;
        RelativeLayout       QuickEditLayout;
        /// <summary>
        /// FullLayout becomes the page's detail area and holds StageLayout and ScriptLayout side by
        /// side; only SetupMainScreenPosition gives them their x positions and widths.
        /// </summary>
        AbsoluteLayout       FullLayout;
        AbsoluteLayout       StageLayout;

        Label                SceneLabel;
        Label                StageLabel;
        int                  SelectedSceneNum;
        /// <summary>
        /// Items for the current picker popup; SelectStage or SelectScene refill it, and
        /// PopupIsComplete sets it to null when the popup finishes.
        /// </summary>
        List<SelectableItem> SelItems;

        /// <summary>
        /// Entries of the right menu; ShowMenuOptions rewrites the titles of the ones that were
        /// added so they match the current setting.
        /// </summary>
        SelectableItem       MenuGridLines;
        SelectableItem       MenuShowLineNums;
        SelectableItem       MenuStagePosition;
        SelectableItem       MenuShowPageNumbers;

        /// <summary>
        /// Shows the current scene's table; its script calls back "RowHtmlPressed" with a row id,
        /// and C# drives it through CallJsFunction.
        /// </summary>
        HybridWebView        ScriptHtml;
        /// <summary>
        /// Holds the dialog of the selected line or segment; a change is saved only from
        /// LineTextIsExited, when the editor loses focus.
        /// </summary>
        CustomExtendedEditor DlgLine;
        Button               CancelButton;
        Button               SplitLineBtn;
        Button               RemoveSplitBtn;
        Button               MarkSplitBtn;
        Button               PrivateBtn;

        ImageWithTouch       StageImage;
        /// <summary>
        /// Built once by InitializeAvatars; CheckForNewPositions resets every X and Y to -1 before
        /// applying a positions string, so an avatar missing from that string gets -1.
        /// </summary>
        List<Avatar>         Avatars;

        BlockingSetupOptions BlockingSetup;
        /// <summary>
        /// The whole line or segment that is selected in the table; SetupScene sets it back to
        /// null, so code that runs before a row press sees null.
        /// </summary>
        LineItem             CurrentLine = null;
        /// <summary>
        /// The dialog captured when the row was selected; CancelChanges restores it, and limited
        /// editing compares new text against it.
        /// </summary>
        string               OrigDialog = "";
        /// <summary>
        /// Set when a stage is picked from the popup; CheckToUpdateCurrentPositions reads it to
        /// store the stage on CurrentLine and then clears it.
        /// </summary>
        bool                 StageChanged = false;
        /// <summary>
        /// Becomes true on any editor text change and is reset after a row loads its text, so the
        /// unfocus handler skips lines the user did not touch.
        /// </summary>
        bool                 HasDialogBeenChanged = false;
        /// <summary>
        /// Either "r_&lt;pos&gt;" for a whole line or "r_&lt;pos&gt;.&lt;n&gt;" for a segment,
        /// where n is the one-based segment number; empty means no row is selected.
        /// </summary>
        string               CurrentRowHtmlId = "";
        HtmlBuilder          HtmBld;
        /// <summary>
        /// Refers to the same list object as Sd.lines, so changes made to its LineItems here are
        /// seen wherever that list is read; lines are indexed by their Pos.
        /// </summary>
        List<LineItem>       BlkLines;
        /// <summary>
        /// Height returned by BuildQuickEditLayout; SizeStageLayoutFromStageHeight starts from it
        /// and may shrink it to fit the stage.
        /// </summary>
        int                  QuickEditSectionHeight;
        /// <summary>
        /// The stage image height returned by StageImage.SetCurrentStage; a change in it triggers a
        /// new vertical layout of the stage panel.
        /// </summary>
        int                  CurrentStageAreaHeight;
        Label                LblDialog;
        Label                LblScrollMsg;
        Button               SelectStageBtn;
        /// <summary>
        /// Starts at -1 so the first SetupStage call never matches it and always loads an image.
        /// </summary>
        int                  CurrentStagePos = -1;
        string               CurrentStageName = "";
        bool                 ImageScalingIsSetup = false;
        private bool         MainScreenIsSized = false;
        /// <summary>
        /// Fixed at 518 (520 minus two borders) by SetupMainScreenPosition; the script panel takes
        /// the rest of the width.
        /// </summary>
        private int          StageAreaWidth = 0;
        /// <summary>
        /// Starting dialog height for every layout pass; the fitting code works on a local copy and
        /// never writes this field.
        /// </summary>
        private int          DialogHeight = 195;
        /// <summary>
        /// Entries separated by ';', each "NAME:X,Y"; for a split line the parent's Positions joins
        /// segment entries with '~', prefixed by a character offset and '^'.
        /// </summary>
        private string       AvPositions = "";
        private bool         IsReadOnly = false;
        /// <summary>
        /// Queued by SetupScene and run once by HtmlFinishedLoading, because the row to select only
        /// exists after the new HTML has loaded.
        /// </summary>
        private string       JavascriptToCallAfterLoad = "";
        /// <summary>
        /// Holds the quick-notation buttons inside a ScrollView; read-only mode disables every
        /// Button it contains.
        /// </summary>
        private RelativeLayout ButtonsLayout;
        int                  ButtonHeight = 26;

        /*==================================================
         * -- BlockingPage  (constructor)
         * -------------------------------------------------- */
        public BlockingPage()
        {
            int             border = 1;
            TargetPlatform  CurrDevice = Device.OS;

            Console.WriteLine("ZZZZZZ BlockingPage");
            Console.WriteLine("DeviceScalingFactor:" + Ad.DeviceScalingFactor);

            Title               = "Blocking";
            Md                  = Ad.Master;
            Sd                  = Ad.script;
            Pd                  = Ad.Performance;
            // Each display preference is read from stored settings and defaults to "Y" (on) when
            // it was never saved; the Toggle methods write back the same keys.
            Pd.ShowGridOnBlockingTable    = Ad.getSetting("BlockingShowGrid", "Y") == "Y";
            Pd.ShowBlockingStageOnLeft    = Ad.getSetting("BlockingStageOnLeft", "Y") == "Y";
            Pd.ShowPrivateBlockingNotes = Ad.getSetting("BlockingShowPrivateNotes", "Y") == "Y";
            Pd.ShowPageNumInId = Ad.getSetting("BlockingShowPageNumbers", "Y") == "Y";

            BlkLines            = Sd.lines;
            HtmBld              = new HtmlBuilder();

            // Order matters: AssignStagePositions reads each line's Blocking, so blocking must be
            // attached to lines before stage positions are derived.
            Sd.SetupScenes();
            Pd.AssignBlockingToLines();
            AssignStagePositions();

            // StageImage must exist before BuildScreen, because BuildStageLayout adds it to
            // StageLayout.
            StageImage = new ImageWithTouch(Ad.DeviceScalingFactor);
            StageImage.BackgroundColor = Color.FromRgb(230, 230, 230);

            BuildScreen();

            // Controls get real sizes only after the page is measured, so the final placement of
            // the panels waits for this handler.
            this.SizeChanged  += sizeChanged;
        }

        /*==================================================
         * -- InitializeAvatars  (method)
         * -------------------------------------------------- */
        private void InitializeAvatars()
        {
            string[] names;

            // Guards against building the avatar list twice, which would discard positions already
            // applied to the existing Avatar objects.
            if (AvatarsAreInitialized == true)
                return;

            Avatars          = new List<Avatar>();

            AssignStagePositions();     // check this once we are in BLocking

            // Principal and ensemble names are joined into one comma list; trimming and skipping
            // empty items means trailing commas or an empty list add nothing, e.g. "Ann, Bob,"
            // gives two avatars.
            names = (Ad.Performance.PrincipalAvatars + "," + Ad.Performance.EnsembleAvatars).Split(',');

            foreach (string s1 in names)
            {
                string s2 = s1.Trim();
                if (s2 != "")
                    Avatars.Add(new Avatar(s2, -1, -1));
            }

            // Every avatar starts with coordinates -1,-1, meaning not placed, until a positions
            // string is applied.
            StageImage.SetupAvatars(Avatars, false);
            AvatarsAreInitialized = true;
        }

        /// <summary>
        /// Set only at the end of InitializeAvatars; OnAppearing also uses it so that later
        /// appearances of the page skip all its setup.
        /// </summary>
        private bool AvatarsAreInitialized = false;

        /*==================================================
         * -- OnAppearing  (method)
         * -------------------------------------------------- */
        protected async override void OnAppearing()
        {
            base.OnAppearing();

            // Only the first appearance reaches the code below; later appearances do nothing
            // beyond the base call.
            if (AvatarsAreInitialized == true)
                return;

            // The expiration check is awaited before the title is set, because the title uses
            // Pd.IsExpired.
            await Ad.CheckExpirationData(this, false);
            AdjustTitle(Ad.PageCapabilities[MenuPage.CurrentMenuOption] == "R", Pd.IsExpired);

            // A capability of "R" for the current menu option turns the page read-only: the
            // editor, the split and stage buttons, every quick-notation button and dragging on the
            // stage image are disabled.
            if (Ad.PageCapabilities[MenuPage.CurrentMenuOption] == "R")
            {
                IsReadOnly             = true;
                DlgLine.IsEnabled      = false;
                CancelButton.IsEnabled = false;
                SplitLineBtn.IsEnabled = false;
                RemoveSplitBtn.IsEnabled = false;
                MarkSplitBtn.IsEnabled = false;
                SelectStageBtn.IsEnabled = false;
                StageImage.IsReadOnly = true; 
                foreach (View v1 in ButtonsLayout.Children)
                {
                    if (v1 is Button)
                    {
                        ((Button)v1).IsEnabled = false;
                    }
                }
            }

            InitializeAvatars();

            // SetupScene clamps the stored scene position into range, so a stale value still opens
            // a valid scene.
            SetupScene(Pd.CurrentBlockingScenePos);

            CheckForDuplicateAvatars();

            // When the app-wide redisplay flag is set, the scene is built again after a 1000 ms
            // delay through Utils.TimedProcedure; the flag is cleared at once so this happens only
            // once.
            if (Ad.RedisplayHtml == true)
            {
                Utils.TimedProcedure(1000, RedisplayHtml);
                Ad.RedisplayHtml = false;
            }
        }

        private void RedisplayHtml()
        {
            // Builds the HTML of the stored scene again; used as the delayed callback from
            // OnAppearing.
            SetupScene(Pd.CurrentBlockingScenePos);
        }
        // def OnAppearing

        /*==================================================
         * -- BuildScreen  (method)
         * -------------------------------------------------- */
        private void BuildScreen()
        {
            // Cleared first because the Build methods below create new instances of these.
            StageLabel  = null;
            ScriptLayout= null;

            // The stage and script layouts must exist before BuildFullLayout adds them as
            // children; the right menu is built last.
            BuildStageLayout();

            BuildSriptLayout();

            BuildFullLayout();

            SetupPageTips("H_Blocking.htm");

            this.DetailArea = FullLayout;

            BuildRightMenu();
        }
        // def BuildScreen

        /*==================================================
         * -- SetupMainScreenPosition  (method)
         * -------------------------------------------------- */
        private void SetupMainScreenPosition(bool positionStage = true)
        {
            int border = 1;

            // The stage panel has a fixed width; e.g. with FullLayout.Width 1024 and stage on the
            // left, stage x=1 width 518 and script x=519 width 504; with stage on the right, stage
            // x=505 and script x=1 width 504.
            StageAreaWidth = 520 - (border * 2);
            if (Pd.ShowBlockingStageOnLeft)
            {
                // SizeStageLayoutFromStageHeight passes false, so only the script panel is placed
                // again and the stage panel keeps its bounds.
                if (positionStage)
                {
                    AbsoluteLayout.SetLayoutBounds(StageLayout, new Rectangle(border, border, StageAreaWidth, 1));
                }
                // A height of 1 fills the full height, because both children were added with
                // AbsoluteLayoutFlags.HeightProportional.
                AbsoluteLayout.SetLayoutBounds(ScriptLayout, new Rectangle(StageAreaWidth + border, border, (FullLayout.Width - StageAreaWidth - (border * 2)), 1));
            }
            else
            {
                if (positionStage)
                {
                    AbsoluteLayout.SetLayoutBounds(StageLayout, new Rectangle(FullLayout.Width - StageAreaWidth - border, border, StageAreaWidth, 1));
                }
                AbsoluteLayout.SetLayoutBounds(ScriptLayout, new Rectangle(border, border, (FullLayout.Width - StageAreaWidth - (border * 2)), 1));
            }
            MainScreenIsSized = true;
            
        }

        /*==================================================
         * -- BuildFullLayout  (method)
         * -------------------------------------------------- */
        private void BuildFullLayout()
        {
            FullLayout = new AbsoluteLayout { BackgroundColor = App.TextBackground };

            // Placeholder bounds only; height proportional 1 keeps full height, while x and width
            // are set later by SetupMainScreenPosition.
            FullLayout.Children.Add(StageLayout, new Rectangle(1, 1, 1, 1), AbsoluteLayoutFlags.HeightProportional);
            FullLayout.Children.Add(ScriptLayout, new Rectangle(1, 1, 1, 1), AbsoluteLayoutFlags.HeightProportional);
        }

        void BuildRightMenu()
        {
            List<SelectableItem> l1;

            Console.WriteLine("BuildRiight Menu");
            l1 = new List<SelectableItem> { };     // need to create a clean list

            MenuGridLines = new SelectableItem { Title = "Hide/Show grid lines", Id = "GL", SelPos = 0, Selected = false };
            MenuShowLineNums = new SelectableItem { Title = "Show Line numbers", Id = "LN", SelPos = 1, Selected = false };
            // Menu order is grid, stage side, private notes, and page numbers only when the script
            // has page numbers; MenuSelected dispatches by Id, not by position.
            MenuStagePosition = new SelectableItem { Title = "Stage on right/left", Id = "SP", SelPos = 2, Selected = false };

            // The "PN" entry controls private notes, and page numbers get the "SPN" entry, which is
            // added only when the script has page numbers.
            var menuPrivateNotes = new SelectableItem { Title = "Private Notes", Id = "PN", SelPos = 3, Selected = false };
            var menuShowPageNumbers = new SelectableItem { Title = "Show Page Numbers", Id = "SPN", SelPos = 4, Selected = false };
            l1.Add(MenuGridLines);
            l1.Add(MenuStagePosition);
            l1.Add(menuPrivateNotes);
            if (Sd.HasPageNumbers)
            {
                l1.Add(menuShowPageNumbers);
            }

            InitializeRightMenu(l1, 200);

            // Sets each title to the action the next tap performs, based on the settings read in
            // the constructor.
            ShowMenuOptions();
        }
        // def BuildRightMenu

        /*=================================================
         * -- MenuSelected  (method)
         *    Override to do page work for mene item selected.
         * --------------------------------------------------*/
        public override void MenuSelected(int pos, string id)
        {
            // The base handler runs first; then the item's Id picks the toggle, and unknown ids do
            // nothing here.
            base.MenuSelected(pos, id);

            Console.WriteLine(String.Format("View Menu Pos:{0} ID:{1}", pos, id));
            if (id == "GL")
            {
                ToggleGridLines();
            }
            else if (id == "SP")
            {
                ToggleStagePosition();
            }
            else if (id == "PN")
            {
                TogglePrivateNotes();
            }
            else if (id == "SPN")
            {
                TogglePageNumbers();
            }
        }
        // def MenuSelected

        private void ToggleStagePosition()
        {
            // Flips the setting, stores "Y" or "N" under the key the constructor reads, updates
            // the menu title, then places both panels again on the new side.
            Pd.ShowBlockingStageOnLeft = !Pd.ShowBlockingStageOnLeft;
            Ad.saveSetting("BlockingStageOnLeft", Pd.ShowBlockingStageOnLeft ? "Y" : "N");
            ShowMenuOptions(); 
            SetupMainScreenPosition(true);
        }
        private void TogglePrivateNotes()
        {
            // The private-notes setting also shows or hides the Private button, and the scene HTML
            // is rebuilt because the table includes the notes.
            Pd.ShowPrivateBlockingNotes = !Pd.ShowPrivateBlockingNotes;
            Ad.saveSetting("BlockingShowPrivateNotes", Pd.ShowPrivateBlockingNotes ? "Y" : "N");
            this.PrivateBtn.IsVisible = Pd.ShowPrivateBlockingNotes;
            ShowMenuOptions();
            SetupScene(Pd.CurrentBlockingScenePos);
        }

        private void ToggleGridLines()
        {
            // Grid lines are part of the generated table HTML, so the whole scene is rebuilt to
            // show or hide them.
            Pd.ShowGridOnBlockingTable = !Pd.ShowGridOnBlockingTable;
            Ad.saveSetting("BlockingShowGrid", Pd.ShowGridOnBlockingTable ? "Y" : "N");
            ShowMenuOptions();
            SetupScene(Pd.CurrentBlockingScenePos);
        }

        private void TogglePageNumbers()
        {
            // Page numbers appear inside the row text, so the scene HTML is rebuilt after the
            // setting flips.
            Pd.ShowPageNumInId = !Pd.ShowPageNumInId;
            Ad.saveSetting("BlockingShowPageNumbers", Pd.ShowPageNumInId ? "Y" : "N");
            ShowMenuOptions();
            SetupScene(Pd.CurrentBlockingScenePos);
        }

        void ShowMenuOptions()
        {
            // Titles name the opposite of the current state: with the grid shown the entry reads
            // "Hide Grid Lines", and with it hidden "Show Grid Lines".
            SetRightMenuTitle("GL", Pd.ShowGridOnBlockingTable ? "Hide Grid Lines"  : "Show Grid Lines");
            SetRightMenuTitle("SP", Pd.ShowBlockingStageOnLeft ? "Stage on right" : "Stage on left");
            SetRightMenuTitle("PN", Pd.ShowPrivateBlockingNotes ? "Hide Private Notes" : "Show Private Notes");
            // The "SPN" entry exists only when the script has page numbers, so its title is set
            // only then.
            if (Sd.HasPageNumbers)
            {
                SetRightMenuTitle("SPN", Pd.ShowPageNumInId ? "Hide Page Numbers" : "Show Page Numbers");
            }
        }

        /*==================================================
         * -- sizeChanged  (method)
         * -------------------------------------------------- */
        void sizeChanged(object sender, EventArgs ev)
        {
            // Image scaling is set up once, on the first size event, when the page has been
            // measured.
            if (ImageScalingIsSetup == false)
            {
                StageImage.SetImageScaling(Ad.DeviceScalingFactor);
                ImageScalingIsSetup = true;
            }

            // Layout runs again only when the orientation differs from the one last sized for, so
            // resizes within the same orientation are ignored.
            if (this.WindowSizedForOrientation == GetCurrentOrientation())
                return;

            this.WindowSizedForOrientation = GetCurrentOrientation();

            Console.WriteLine("ZZZZZZ sizeChanged ({0}, {1}) ", StageLayout.Width, StageLayout.Height);
            // The first sizing places both panels; with the stage on the right they are always
            // placed again, because the stage's x depends on the page width.
            if (MainScreenIsSized == false || Pd.ShowBlockingStageOnLeft == false)
                SetupMainScreenPosition(true);

            SizeStageLayoutFromStageHeight();
        }
        // def sizeChanged

        private void QuickEditPressed(object sender, EventArgs e)
        {
            // CommandParameter carries the notation's InsertText, assigned when the button was
            // created in BuildQuickEditLayout.
            string insertTxt = (string)((Button)sender).CommandParameter;

            InsertTextInDialog(insertTxt, true);
        }
        private void InsertTextInDialog(string insertTxt, bool setFocus)
        {
            DlgLine.CursorPos = -1;
            int curPos = DlgLine.WorkAroundCursorPos;
            string s1 = DlgLine.Text;
            // The text is inserted at the editor's cursor; e.g. "Hello" with cursor 2 and insert
            // "//" gives "He//llo", and the cursor is then set to 4.
            s1 = s1.Insert(curPos, insertTxt);
            DlgLine.Text = s1;

            // Called directly so the change counts as an edit: Cancel is enabled and the unfocus
            // handler will save the text.
            LineTextHasChanged(null, null);
            // MarkSplitLine passes false, so the marker is inserted without moving focus or the
            // cursor.
            if (setFocus == true)
            {
                DlgLine.CursorPos = curPos + insertTxt.Length;
                DlgLine.Focus();
            }
        }

        // !!!!!!!!!!!!!!!!!!!!! Stage Layout !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!
        /*==================================================
         * -- BuildStageLayout  (method)
         * -------------------------------------------------- */
        private void BuildStageLayout()
        {
            int         border = 0;
            int         lineSpacing;

            // Built first because its height feeds the later vertical layout, and QuickEditLayout
            // must exist before it is added below.
            QuickEditSectionHeight = BuildQuickEditLayout();

            lineSpacing = 0;
            StageLayout = new AbsoluteLayout { BackgroundColor = App.TextBackground};
            /*
            * put it all together  (d=dialog line, k=quick keys, s=stage, [*]=main stage control, l=label
            * 
            * ------------------------D
            * Notations:               L
            * K K K K K K K K          S
            * k k k k k k k k k        l
            * -----------------------  L
            *     Select Area          S
            *        Or                l
            *        Or                l
            *     Select Stage         S 
            *                          
            * ======================== *
            *  
            */
            LblDialog = new Label { Text = "Dialog", TextColor = Color.Black, VerticalOptions=LayoutOptions.Center };
            DlgLine = new CustomExtendedEditor { BackgroundColor = Color.White, Text = "", HeightRequest = 200, TextColor = Color.Black };
            Utils.FormatEditor(DlgLine);
            DlgLine.Text = "";
            DlgLine.FontSize = 20;
            DlgLine.FontFamily = "Helvetica";
            // Edits only set flags on each change; the line is saved when the editor loses focus.
            DlgLine.TextChanged += LineTextHasChanged;
            DlgLine.Unfocused += LineTextIsExited;
            DlgLine.IsEnabled = true;

            CancelButton = new Button { IsEnabled = true, Text = "Cancel Changes", Command = new Command(() => { CancelChanges(); }) };
            Utils.FormatButton(CancelButton, App.TextBackground);

            SelectStageBtn = new Button { IsEnabled = true, Text = "Select Stage", Command = new Command(() => { SelectStage(); }) };
            Utils.FormatButton(SelectStageBtn, App.TextBackground);

            MarkSplitBtn = new Button { IsEnabled = true, Text = "Mark Split", Command = new Command(() => { MarkSplitLine(); }) };
            Utils.FormatButton(MarkSplitBtn, App.TextBackground);

            SplitLineBtn = new Button { IsEnabled = true, Text = "Split Line", Command = new Command(() => { CheckToSplitLine(); }) };
            Utils.FormatButton(SplitLineBtn, App.TextBackground);

            RemoveSplitBtn = new Button { IsEnabled = true, Text = "Remove Split", Command = new Command(() => { CheckToRemoveSplitLine(); }) };
            // Hidden until a segment after the first is selected, because removing a split merges
            // a segment into the one before it.
            RemoveSplitBtn.IsVisible = false;
            Utils.FormatButton(RemoveSplitBtn, App.TextBackground);

            StageLabel = new Label { WidthRequest = 200, Text = "Stage N/A", TextColor = Color.Black, FontAttributes = FontAttributes.Bold, VerticalOptions=LayoutOptions.Center };

            // Children are added without bounds; SizeStageLayoutFromStageHeight gives each one its
            // position once sizes are known.
            StageLayout.Children.Add(LblDialog);
            StageLayout.Children.Add(CancelButton);
            StageLayout.Children.Add(MarkSplitBtn);
            StageLayout.Children.Add(SplitLineBtn);
            StageLayout.Children.Add(RemoveSplitBtn);
            StageLayout.Children.Add(DlgLine);
            StageLayout.Children.Add(QuickEditLayout);
            StageLayout.Children.Add(SelectStageBtn);
            StageLayout.Children.Add(StageLabel);
            StageLayout.Children.Add(StageImage);
        }
        // def BuildStageLayout

        /*==================================================
         * -- SizeStageLayoutFromStageHeight  (method)
         * -------------------------------------------------- */
        private void SizeStageLayoutFromStageHeight()
        {
            int labelLineHeight = 25;
            int minDialogHeight = 100;

            int     border = 2;
            int     hControls;
            int     hDialog = DialogHeight;
            int     hQuickEdit = QuickEditSectionHeight;

            int     width;
            int yQuickEdit = 0;
            int yStageArea = 0;

            // Fits a vertical stack into StageLayout.Height: header row, dialog, quick edit, stage
            // header and stage image. First the dialog shrinks to no less than 100, then the
            // quick-edit area shrinks, and finally any spare height goes to the dialog.
            Console.WriteLine("ZZZZZZ SizeStageLayoutFromStageHeight ({0}, {1}) ", StageLayout.Width, StageLayout.Height);
            /*
            * put it all together
            * 
            * ------------------------D
            * Notations:               L
            * K K K K K K K K          B
            * k k k k k k k k k        L
            * -----------------------  S
            *     Select Area          S
            *        Or                l
            *        Or                l
            *     Select Stage         S 
            *                          
            * ======================== *
            */
            width = (int)StageLayout.Width - border - border;
            // Example with dialog 195, quick edit 80 and stage 300: yQuickEdit=25+195+4=224,
            // yStageArea=224+80+4=308, hControls=308+25+300+2=635.
            ComputeStageAreaPositions(out yQuickEdit, out yStageArea, out hControls, labelLineHeight, hDialog, hQuickEdit, border);
            Console.WriteLine("A Controls Height: {0}", hControls);

            // if we need overflow area, shorten the dialog and try again
            if (hControls > StageLayout.Height)
            {
                // Continuing the example with height 600: the overflow is 35, so hDialog becomes
                // 160 and hControls becomes 600, and the next two steps change nothing.
                hDialog = hDialog - (hControls - (int)StageLayout.Height);
                if (hDialog < minDialogHeight)
                    hDialog = minDialogHeight;
                ComputeStageAreaPositions(out yQuickEdit, out yStageArea, out hControls, labelLineHeight, hDialog, hQuickEdit, border);
            }
            Console.WriteLine("B Controls Height: {0}", hControls);

            // if we need overflow area, shorten the quick edit area and try again
            LblScrollMsg.IsVisible = false;
            // The dialog is already at its minimum, so the quick-edit area gives up the rest of
            // the overflow and the "Scroll for more." label is shown.
            if (hControls > StageLayout.Height)
            {
                hQuickEdit = hQuickEdit - (hControls - (int)StageLayout.Height);
                LblScrollMsg.IsVisible = true;
                // A quick-edit area shorter than 28 is dropped to 0, and the area is then hidden
                // further down.
                if (hQuickEdit < 28)
                    hQuickEdit = 0;
                ComputeStageAreaPositions(out yQuickEdit, out yStageArea, out hControls, labelLineHeight, hDialog, hQuickEdit, border);
            }

            // if we need more space, increase the dialog height
            if (hControls < StageLayout.Height)
            {
                hDialog = hDialog + (int)StageLayout.Height - hControls;
                ComputeStageAreaPositions(out yQuickEdit, out yStageArea, out hControls, labelLineHeight, hDialog, hQuickEdit, border);
            }

            // The header row sits at fixed x offsets inside the 518-wide stage panel; the Cancel
            // button starts at 40.
            AbsoluteLayout.SetLayoutBounds(LblDialog,      new Rectangle(border, border, 100, labelLineHeight));
            AbsoluteLayout.SetLayoutBounds(CancelButton,   new Rectangle(40, border, 180, labelLineHeight));
            AbsoluteLayout.SetLayoutBounds(RemoveSplitBtn, new Rectangle(220, border, 100, labelLineHeight));
            AbsoluteLayout.SetLayoutBounds(MarkSplitBtn,   new Rectangle(330, border, 100, labelLineHeight));
            AbsoluteLayout.SetLayoutBounds(SplitLineBtn,   new Rectangle(425, border, 90, labelLineHeight));
            AbsoluteLayout.SetLayoutBounds(DlgLine,        new Rectangle(border, labelLineHeight, width, hDialog));

            QuickEditLayout.IsVisible = (hQuickEdit > 0);
            AbsoluteLayout.SetLayoutBounds(QuickEditLayout,new Rectangle(border, yQuickEdit, width, hQuickEdit));

            AbsoluteLayout.SetLayoutBounds(SelectStageBtn, new Rectangle(border, yStageArea, 120, labelLineHeight));
            AbsoluteLayout.SetLayoutBounds(StageLabel,     new Rectangle(130, yStageArea, width-130, labelLineHeight));
            // The stage image takes exactly the height its image reported, so
            // CurrentStageAreaHeight sets the bottom of the whole stack.
            AbsoluteLayout.SetLayoutBounds(StageImage,     new Rectangle(border, yStageArea + labelLineHeight, width, CurrentStageAreaHeight+border));

            // Only the script panel is placed again; the stage panel's bounds are left as they
            // are.
            SetupMainScreenPosition(false);
        }
        // def SizeFromStageHeight

        /*==================================================
         * -- ComputeStageAreaPositions  (method)
         * -------------------------------------------------- */
        private void ComputeStageAreaPositions(out int yQuickEdit, out int yStageArea, out int hControls, int labelLineHeight, int hDialog, int hQuickEdit, int border)
        {
            // Each section is followed by a 4-unit gap; hControls is the total height the stack
            // needs, compared by the caller against StageLayout.Height.
            yQuickEdit = labelLineHeight + hDialog + 4;
            yStageArea = yQuickEdit + hQuickEdit + 4;
            hControls = yStageArea + labelLineHeight + CurrentStageAreaHeight + border;
        }
        // def ComputeStageAreaPositions

        // !!!!!!!!!!!!!!!!!!!!! QuickEdit Layout !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!
        /*==================================================
         * -- BuildQuickEditLayout  (method)
         * -------------------------------------------------- */
        private int BuildQuickEditLayout()
        {
            // Returns the height the notation buttons need. Buttons go three per row in a
            // scrolling area right of x=160; e.g. 7 notations give rows at 2, 28 and 54, so the
            // height is 54+26+3=83.
            int linesHeight = 0;
            int btnsPerLine = 3;

            QuickEditLayout = new RelativeLayout { VerticalOptions = LayoutOptions.FillAndExpand, 
                                                   HorizontalOptions = LayoutOptions.FillAndExpand 
                                                 };
            QuickEditLayout.BackgroundColor = App.TextBackground;

            ButtonsLayout = new RelativeLayout { VerticalOptions = LayoutOptions.FillAndExpand,
                                                 HorizontalOptions = LayoutOptions.FillAndExpand
                                               };
            ButtonsLayout.BackgroundColor = App.TextBackground;


            int colNum;
            int colStartPos = 160;
            int colEndPos = 510;
            // (510-160)/3 = 116, so the columns start at x 0, 116 and 232 inside ButtonsLayout.
            int colWidth = (colEndPos - colStartPos) / btnsPerLine;

            int rowStartPos = 2;

            Label label1 = new Label { Text = "Notations:" };
            LblScrollMsg = new Label { Text = "Scroll for more.", TextColor = Color.Red };


            // The "Notations:" label and the scroll hint sit in the left 160 units, one above the
            // other.
            QuickEditLayout.Children.Add(label1,
                                        Constraint.Constant(10),
                                        Constraint.Constant(rowStartPos +2),
                                        Constraint.RelativeToParent((parent) => { return parent.Width - 6; }),
                                        Constraint.Constant(ButtonHeight));

            QuickEditLayout.Children.Add(LblScrollMsg,
                                         Constraint.Constant(20),
                                         Constraint.Constant(ButtonHeight + rowStartPos+2),
                                         Constraint.RelativeToParent((parent) => { return parent.Width - 6; }),
                                         Constraint.Constant(ButtonHeight));

            int xPos = 0;
            Button chkBtn;
            QuickEditNotation quickNote;
            for (int i = 0; i < Md.QuickNotations.Count; i++)
            {
                colNum = i % btnsPerLine;
                Console.WriteLine("colNum: " + colNum);
                // A new row starts at every third button after the first; the last rowStartPos
                // also gives the returned height.
                if (colNum == 0 && i > 0)
                {
                    rowStartPos = rowStartPos + ButtonHeight;
                }
                quickNote = Md.QuickNotations[i];
                xPos = colWidth * colNum;

                chkBtn = new Button { IsEnabled = true, CommandParameter = quickNote.InsertText, Text = quickNote.ButtonLabel };
                chkBtn.Clicked += QuickEditPressed;
                Utils.FormatButton(chkBtn, App.TextBackground);

                ButtonsLayout.Children.Add(chkBtn,
                            Constraint.Constant(xPos),
                            Constraint.Constant(rowStartPos),
                            Constraint.RelativeToParent((parent) => { return (parent.Width - colStartPos) / btnsPerLine; }),
                            Constraint.Constant(ButtonHeight));
            }
            ScrollView scrollView = new ScrollView();
            scrollView.Content = ButtonsLayout;

            // The ScrollView fills the width right of x=160 and the full height, so when the
            // section is shrunk the buttons still scroll.
            QuickEditLayout.Children.Add(scrollView,
                                        Constraint.Constant(colStartPos),
                                        Constraint.Constant(0),
                                        Constraint.RelativeToParent((parent) => { return parent.Width - colStartPos; }),
                                        Constraint.RelativeToParent((parent) => { return parent.Height; }));

            linesHeight = rowStartPos + ButtonHeight + 3;
            // With no notations the section takes no height, which hides it during sizing.
            if (Md.QuickNotations.Count == 0)
                linesHeight = 0;

            return (linesHeight);
        }
        // def BuildQuickEditLayout

        // !!!!!!!!!!!!!!!!!!!!! Script Layout !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!
        /*==================================================
         * -- BuildSriptLayout  (method)
         * -------------------------------------------------- */

        private void BuildSriptLayout()
        {
            ScriptLayout = new RelativeLayout { VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand };
            ScriptLayout.BackgroundColor = App.TextBackground;


            Button chkBtn = new Button { IsEnabled = true, Text = "Select Scene", Command = new Command(() => { SelectScene(); }) };
            Utils.FormatButton(chkBtn, App.TextBackground);

            SceneLabel = new Label { Text = "N/A", TextColor = Color.Black, FontAttributes = FontAttributes.Bold, VerticalOptions=LayoutOptions.Center };

            PrivateBtn = new Button { IsEnabled = true, Text = "Private", Command = new Command(() => { PrivateBtnPressed(); }) };
            Utils.FormatButton(PrivateBtn, App.TextBackground);
            PrivateBtn.IsVisible = Pd.ShowPrivateBlockingNotes;

            ScriptHtml = new HybridWebView();
            // JavaScript in the page calls "RowHtmlPressed" with the pressed row's id, which goes
            // to RowPressedFromHtml.
            ScriptHtml.RegisterCallback("RowHtmlPressed", RowPressedFromHtml);
            // When the content has loaded, any JavaScript queued by SetupScene is run.
            ScriptHtml.LoadFinished += HtmlFinishedLoading;


            // A header row holds the Select Scene button, the scene title and a 100-wide Private
            // button at the right edge; the web view fills the space below with 2 to 3 unit
            // margins.
            ScriptLayout.Children.Add(chkBtn,
                                    Constraint.Constant(0),
                                    Constraint.Constant(1),
                                    Constraint.Constant(140),
                                    Constraint.Constant(ButtonHeight));

            ScriptLayout.Children.Add(SceneLabel,
                                    Constraint.Constant(150),
                                    Constraint.Constant(1),
                                    null,
                                    Constraint.Constant(ButtonHeight));

            ScriptLayout.Children.Add(PrivateBtn,
                                    Constraint.RelativeToParent((parent) => { return parent.Width - 100; }),
                                    Constraint.Constant(1),
                                    Constraint.Constant(100),
                                    Constraint.Constant(ButtonHeight));

            ScriptLayout.Children.Add(ScriptHtml,
                                    Constraint.Constant(2),
                                    Constraint.Constant(ButtonHeight+3),
                                    Constraint.RelativeToParent((parent) => { return parent.Width - 4; }),
                                    Constraint.RelativeToParent((parent) => { return parent.Height - ButtonHeight - 6; }));
        }
        // def BuildScriptLayout

        /*==================================================
         * -- SetupStage  (method)
         * -------------------------------------------------- */
        private void SetupStage(int stagePos)
        {
            int height;

            // Negative positions, such as the -1 given to lines with no matching stage, leave the
            // current stage as it is.
            if (stagePos > Sd.Stages.Count || stagePos < 0)
                return;

            // Choosing the current stage again does not reload the image.
            if (CurrentStagePos == stagePos)
                return;

            Console.WriteLine("Change Stage");

            StageLabel.Text = Path.GetFileNameWithoutExtension(Sd.Stages[stagePos]);
            Console.WriteLine("Select Stage: " + stagePos);
            
            // The stage image file is found under the script's base path and id folder.
            string stagePath = Ad.scriptBasePath + "/" + Ad.scriptID + "/" + Sd.Stages[stagePos];
            CurrentStagePos  = stagePos;
            CurrentStageName = Sd.Stages[stagePos];
            // SetCurrentStage returns the image's display height; avatars are placed again on the
            // new image.
            height = StageImage.SetCurrentStage(stagePath);
            StageImage.SetCurrentAvatars(Avatars);
            // The stage panel is laid out again only when the image height differs from the last
            // one.
            if (CurrentStageAreaHeight != height)
            {
                CurrentStageAreaHeight = height;
                SizeStageLayoutFromStageHeight();
            }

        }
        // def SetupStage

        /*==================================================
         * -- SetNewDialogInHtml  (method)
         * -------------------------------------------------- */
        private void SetNewDialogInHtml()
        {
            string  jsFunctionCall;
            string  s1;

            Console.WriteLine("Update This Line's Dialog: " + CurrentRowHtmlId);

            s1 = DlgLine.Text;
            // Backslashes are doubled before quotes are escaped, so the backslash added before a
            // quote is not doubled; e.g. it's becomes it\'s inside the JavaScript string.
            s1 = s1.Replace("\\", "\\\\");
            s1 = s1.Replace("'", "\\'");

            // ChangeDialog, defined in GetJavascript, writes plain text into the third cell of the
            // row with this id.
            jsFunctionCall = "ChangeDialog('" + CurrentRowHtmlId + "','" + s1 + "')";
            ScriptHtml.CallJsFunction(jsFunctionCall);
        }
        // def SetNewDialogInHtml

        /*==================================================
         * -- CheckToUpdateCurrentPositions  (method)
         * -------------------------------------------------- */
        private void CheckToUpdateCurrentPositions()
        {
            // Saves pending avatar moves or a stage change for CurrentLine before the selection or
            // scene changes; the order of the steps is store, post, derive stage positions, then
            // reset the flags.
            string jsCall = "";

            // An id shorter than 3 characters ("" or "r_") means no row is selected, so nothing is
            // saved.
            if (CurrentRowHtmlId.Length < 3)
                return;

            bool        assignToSegment = false;
            bool        showBlockingOnHtml = false;

            // Positions are read from the stage only when an avatar actually moved and a line is
            // selected.
            if (StageImage.AvatarPositionsChanged() == true && CurrentLine != null)
            {
                assignToSegment = true; // assume this for now
                
                Console.WriteLine("AP before: " + AvPositions);
                AvPositions = StageImage.GetAvatarPositions();
                Console.WriteLine("AP  after: " + AvPositions);
            }
            // A new BlockingItem is added to Pd.Blocking only for whole lines; segment blocking is
            // folded into the parent line's item.
            if (StageChanged)
            {
                if (CurrentLine.Blocking == null)
                {
                    CurrentLine.Blocking = new BlockingItem();
                    CurrentLine.Blocking.LineId = CurrentLine.Id;
                    if (CurrentLine.SegNum < 0)
                        Pd.Blocking.Add(CurrentLine.Blocking);
                }
                // The stage is stored as a file name without extension; AssignStagePositions adds
                // ".PNG" again to find it.
                CurrentLine.Blocking.Stage = Path.GetFileNameWithoutExtension(CurrentStageName);
            }

            if (assignToSegment)
            {
                // A segment keeps its positions on itself; a whole line stores them in its
                // BlockingItem.
                if (CurrentLine.SegNum >= 0)
                {
                    CurrentLine.SegmentPositions = AvPositions;
                }
                else
                {
                    // A whole line's new Blocking item is added to Pd.Blocking where the line
                    // first gets positions or a stage.
                    if (CurrentLine.Blocking == null)
                    {
                        CurrentLine.Blocking = new BlockingItem();
                        Pd.Blocking.Add(CurrentLine.Blocking);
                        CurrentLine.Blocking.LineId = CurrentLine.Id;
                        showBlockingOnHtml = true;
                    }
                    CurrentLine.Blocking.Positions = AvPositions;
                }

                // The row is marked in the table as having blocking.
                jsCall = "ShowAsBlocking('" + CurrentRowHtmlId + "', true)";
                Console.WriteLine("jsCall: [" + jsCall + "]");
                if (Device.OS == TargetPlatform.iOS)
                {
                    ScriptHtml.CallJsFunction(jsCall);
                }
            }

            if (assignToSegment || StageChanged)
            {
                Console.WriteLine("Post update to SDB");

                // For a segment, the parent line's combined Positions are rebuilt from all its
                // segments, and the parent's blocking is posted.
                if (CurrentLine.SegNum >= 0)
                {
                    LineItem ln = BlkLines[CurrentLine.Pos];

                    BuildBlockingFromSegments(ln);

                    Pd.PostUpdatedBlocking(ln.Blocking);
                }
                else
                {
                    Pd.PostUpdatedBlocking(CurrentLine.Blocking);
                }
            }

            if (StageChanged)
            {
                // Stage positions are derived again so that later lines, which inherit the last
                // stage named before them, follow the change.
                AssignStagePositions();
            }

            // The flags are reset so the same changes are not posted again on the next row press.
            StageChanged = false;
            StageImage.SetAvatarsMoved(false);
            
            if (jsCall != "")
            {
                ScriptHtml.CallJsFunction(jsCall);
            }
        }
        //def CheckToUpdateCurrentPositions

        private void BuildBlockingFromSegments(LineItem ln)
        {
            // Joins the segments back into the parent: the text is concatenated and positions are
            // combined. E.g. "Hello " with A:1,2 and "there" with B:3,4 give "5^A:1,2~B:3,4",
            // where 5 is the offset of the first segment's last character.
            string  s1 = "";

            // A line with no BlockingItem is left untouched, including its Line text.
            if (ln.Blocking == null)
                return;

            Console.WriteLine("Pos before: " + ln.Blocking.Positions);

            ln.Line = "";
            for (int i=0; i<ln.BlockSegments.Count; i++)
            {
                LineItem bseg = ln.BlockSegments[i];
                ln.Line = ln.Line + bseg.Line;
                // Segments with no positions add nothing to the string, but their text is still
                // joined.
                if (bseg.SegmentPositions != "")
                {
                    if (s1 != "")
                        s1 = s1 + "~";

                    // The final segment gets no offset prefix, because it runs to the end of the
                    // line.
                    if (i < ln.BlockSegments.Count-1) // needs spec of line position
                        s1 = s1 + (ln.Line.Length - 1).ToString() + "^";

                    s1 = s1 + bseg.SegmentPositions;
                }
            }

            ln.Blocking.Positions = s1;
            Console.WriteLine("Pos after:  " + ln.Blocking.Positions);
        }
        /*==================================================
         * -- AssignStagePositions  (method)
         * -------------------------------------------------- */
        public void AssignStagePositions()
        {
            // Stages carry forward: lines take the first stage (index 0), or -1 when there are no
            // stages, until a line names a stage; every later line inherits that stage until
            // another one is named.
            int stageFoundPos = 0;
            string stagePng;

            if (Sd.Stages.Count == 0)
                stageFoundPos = -1;
            for (int i = 0;  i < BlkLines.Count; i++)
            {
                LineItem li = BlkLines[i];

                if (li.Blocking != null && li.Blocking.Stage != "")
                {
                    stagePng = li.Blocking.Stage.ToUpper() + ".PNG";
                    Console.WriteLine("Stage: " + stagePng);
                    // The match ignores case and adds ".PNG"; a name that is not found gives -1,
                    // and the following lines inherit -1 until another stage is named.
                    stageFoundPos = Sd.Stages.FindIndex(x => x.ToUpper() == stagePng);
                }

                li.StagePos = stageFoundPos;

                if (li.BlockSegments != null)
                {
                    // Segments always share their parent line's stage position.
                    foreach (LineItem li2 in li.BlockSegments)
                    {
                        li2.StagePos = stageFoundPos;
                    }
                }
            }
        }
        // def AssignStagePositions

        // get the latest positions from the secments.  If segNum < 0, check from the last segment to the first one
        // else go thro particular segment if it has positions.
        private string GetLatestPosFromSegments(LineItem ln, int segNum)
        {
            string ap = "";                                                 // AvatarPositions;
            int fromPos;

            // Example: with segNum 2 the search checks segments 2, 1 and 0; with a negative segNum
            // it starts at the last segment. It returns "" when none has positions.
            if (segNum >= 0)
                fromPos = segNum;
            else
                fromPos = ln.BlockSegments.Count - 1;

            for (int j = fromPos; j >= 0; j--)
            {
                string ap2 = ln.BlockSegments[j].SegmentPositions;
                if (ap2 != "")
                {
                    ap = ap2;
                    break;
                }
            }
            return (ap);
        }

        /*==================================================
         * -- CheckForNewPositions  (method)
         * -------------------------------------------------- */
        private void CheckForNewPositions(LineItem li)
        {
            LineItem   li2;
            bool       hitSn = false;   // hit start of scene
            string     name;
            string     ap = "";     // AvatarPositions;
            int        segNum = -1;

            // A line's own positions come first: its Blocking.Positions, or, when it has no
            // Blocking, its SegmentPositions.
            if (li.Blocking != null)
            {
                ap = li.Blocking.Positions;
            }
            else if (li.SegmentPositions != "")
            {
                ap = li.SegmentPositions;
            }

            if (ap == "")
            {
                // With nothing of its own, the search goes back from the previous line; for a
                // segment after the first it starts at its own parent line's earlier segments.
                int liPos = li.Pos-1;

                // if first segment, move to prev line
                if (li.SegNum > 0)
                {
                    liPos = liPos + 1;
                    segNum = li.SegNum - 1;
                }

                // look (upt to the start of scene) to find the last position assigned
                for (int i = liPos; i >= 0; i--)
                {
                    li2 = BlkLines[i];
                    // A scene start line ("S") is still checked, and the search stops after it, so
                    // positions never carry over from a previous scene.
                    if (li2.LineType == "S")   
                    {
                        hitSn = true;        // signifies to break
                    }

                    if (li2.BlockSegments != null)
                    {
                        string ap2 = GetLatestPosFromSegments(li2, segNum);

                        if (ap2 != "")
                        {
                            ap = ap2;
                            break;
                        }
                    }
                    else if (li2.Blocking != null)
                    {
                        ap = li2.Blocking.Positions;
                        break;
                    }

                    if (hitSn == true)
                        break;

                    segNum = -1;  // clear to get last segment
                }
            }
            // Nothing is redrawn when the positions string matches the one already shown.
            if (AvPositions == ap)
                return;

            AvPositions = ap;
            // Every avatar is reset first, so any name missing from the new string ends up with
            // -1,-1.
            foreach (Avatar av in Avatars)
            {
                av.X = -1;
                av.Y = -1;
            }

            string[] p1 = AvPositions.Split(';');
            string[] parts1;
            string[] parts2;
            string s2;
            string x, y;

            foreach (string s1 in p1)
            {
                // Padding makes every split yield enough parts; e.g. "BOB" becomes "BOB:0,0" and
                // gives 0,0, while "BOB:12,34" gives parts1[1]="12,34" and so x 12 and y 34.
                s2 = s1 + ":0,0";
                parts1 = s2.Split(':');
                name = parts1[0].ToUpper();
                s2 = parts1[1] + ",0,0";
                parts2 = s2.Split(',');
                x = parts2[0];
                y = parts2[1];

                // set the matching avatar to the position
                var avatar = Avatars.Find(item => item.Name.ToUpper() == name);
                if (avatar != null)
                {
                    avatar.X = int.Parse(x);
                    avatar.Y = int.Parse(y);
                }
            }

            StageImage.SetCurrentAvatars(Avatars);

        }
        // def CheckForNewPositions

        /*==================================================
         * -- RowPressedFromHtml  (method)
         * -------------------------------------------------- */
        private async void RowPressedFromHtml(string arg)
        {
            Console.WriteLine("Pressed  Row ID: " + arg);
            try
            {
                // Pending changes of the previous line are saved before the selection changes.
                CheckToUpdateCurrentPositions();
                StageChanged = false;

                string s1 = DlgLine.Text;

                // Ids look like "r_12" or "r_12.2"; after the dot is a one-based segment number,
                // so "r_12.2" selects BlkLines[12].BlockSegments[1].
                if (arg.Contains("r_") && arg.Length > 2)
                {
                    string arg2 = arg.Substring(2);

                    Console.WriteLine(" RPFM 1");
                    int lnPos = -1;
                    LineItem li = null;
                    if (arg2.Contains("."))
                    {
                        string[] args = arg2.Split('.');
                        lnPos = int.Parse(args[0]);
                        int segNum = int.Parse(args[1]);
                        LineItem bs = BlkLines[lnPos];
                        if (bs.BlockSegments != null && segNum <= bs.BlockSegments.Count)
                        {
                            li = bs.BlockSegments[segNum - 1];
                        }
                    }
                    else
                    {
                        lnPos = int.Parse(arg2);
                        li = BlkLines[lnPos];
                    }
                    // Pressing the selected row again does nothing, so unsaved text in the editor
                    // is kept.
                    if (CurrentLine == li)
                        return;

                    System.Console.WriteLine(" RPFM 2");
                    CurrentRowHtmlId = arg;
                    CurrentLine = li;
                    System.Console.WriteLine(" RPFM 3");
                    // OrigDialog is captured here, for Cancel and for the limited-editing
                    // comparison.
                    OrigDialog = li.Line;
                    // The editor, stage and avatar updates are queued to the main thread.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DlgLine.Text = OrigDialog;
                        DlgLine.BackgroundColor = Color.White;
                        CancelButton.IsEnabled = false;
                        // Remove Split is offered only for a segment with SegNum above 0, because
                        // it merges into the segment before it.
                        RemoveSplitBtn.IsVisible = (CurrentLine.SegNum > 0);

                        CheckForNewPositions(li);
                        SetupStage(li.StagePos);
                        // Reset after setting the editor text, so the TextChanged raised by
                        // loading the line does not count as an edit.
                        HasDialogBeenChanged = false;
                    });
                   
                }
            }
            catch (Exception ex)
            {
                // Parse or index errors from a malformed row id end up here and are written to the
                // console.
                Console.WriteLine("Error: " + ex.Message);
            }
            // ++ row id may contain a segment number.
        }
        // def RowPressedFromHtml

        private void CancelChanges()
        {
            // Restores the text captured when the row was selected; nothing is posted.
            DlgLine.Text = OrigDialog;
            CancelButton.IsEnabled = false;
        }

        /*==================================================
         * -- LineTextHasChanged  (method)
         * -------------------------------------------------- */
        private void LineTextHasChanged(object sender, TextChangedEventArgs ev)
        {
            // Any text change, typed or inserted, enables Cancel and marks the line for saving on
            // unfocus.
            this.CancelButton.IsEnabled = true;
            this.HasDialogBeenChanged = true;
        }
        // def LineTextHasChanged

        /*==================================================
         * -- LineTextIsExited  (method)
         * -------------------------------------------------- */
        private async void LineTextIsExited(object sender, FocusEventArgs ev)
        {
            // Returns at once when the text was not changed since the row loaded.
            if (this.HasDialogBeenChanged == false)
                return;

            string s1 = DlgLine.Text;
            // Trimmed comparison, so changes only in leading or trailing whitespace are not saved.
            if (s1.Trim() != CurrentLine.Line.Trim())
            {
                if (Ad.EditingLevel == "Limited")
                {
                    // Under "Limited" editing, a dialog line ("L") whose dialog differs from the
                    // original per Utils.SameDialog is shown in yellow and not saved; other
                    // changes go through and reset the colour.
                    if (CurrentLine.LineType == "L"
                    && Utils.SameDialog(s1, OrigDialog) == false)
                    {
                        DlgLine.BackgroundColor = Color.Yellow;

                        await DisplayAlert("Limited Editing", "Changes affecting dialog are not allowed in licensed script.  Modifications are not saved", "OK");
                        return;
                    }
                    else
                    {
                        DlgLine.BackgroundColor = Color.White;
                    }
                }
                CurrentLine.Line = s1;

                // A segment's text is joined into its parent line, and the parent's blocking is
                // posted.
                if (CurrentLine.SegNum >= 0)
                {
                    LineItem ln = BlkLines[CurrentLine.Pos];

                    BuildBlockingFromSegments(ln);
                    Sd.UpdateLineFromBlocking(ln);
                    Pd.PostUpdatedBlocking(ln.Blocking);
                }
                else
                {
                    // Only whole lines are trimmed; segment text keeps its spacing because
                    // segments are joined back together as they are.
                    CurrentLine.Line = CurrentLine.Line.Trim();

                    Sd.UpdateLineFromBlocking(CurrentLine);    // update line from the post, if this is part of segment, then the blocking is on the parent line
                }

                UpdateTableCellWithNewDialog();
            }
        }

        private void UpdateTableCellWithNewDialog()
        {
            string jsFunctionCall;
            string s1 = "";

            // The table cell is rebuilt from the line's formatted HTML, with private notes
            // included when that setting is on.
            s1 = HtmBld.FormatSingleLine(CurrentLine, 0, "BL", 0, 0, Pd.ShowPrivateBlockingNotes, true);
            // Only single quotes are escaped, because the HTML is passed inside a single-quoted
            // JavaScript string.
            s1 = s1.Replace("'", "\\'");
            jsFunctionCall = "ChangeColumnHtml('" + CurrentRowHtmlId + "', 2, '" + s1 + "')";
            Console.WriteLine("jsCall: [" + jsFunctionCall + "]");
            ScriptHtml.CallJsFunction(jsFunctionCall);
            
        }
        /*==================================================
         * -- SelectStage  (method)
         * -------------------------------------------------- */
        private void SelectStage()
        {
            Console.WriteLine("Select Stage");
            Console.WriteLine("1 AV--> " + AvPositions);
            Console.WriteLine("2 AV--> " + StageImage.GetAvatarPositions());
            // Each stage file becomes an item whose Id and SelPos are its index; PopupIsComplete
            // passes the chosen row to SetupStage.
            SelItems = new List<SelectableItem>() { };

            SelectableItem ai;
            for (int ps = 0; ps < Sd.Stages.Count; ps++)
            {
                ai = new SelectableItem { Title = Sd.Stages[ps], Id = ps.ToString(), SelPos = ps};
                SelItems.Add(ai);
            }
            SelectFromList("SEL_STAGE", "   Select Stage", SelItems, false, 320, true);
        }
        // def SelectStage

        private void PrivateBtnPressed()
        {
            // A private note belongs to a line id, so a line must be selected first.
            if (CurrentLine == null)
            {
                this.DisplayAlert("Private Note", "No Line Selected.", "OK");
                return;
            }
            // The prompt opens with the existing note so it can be edited.
            string note = Pd.GetPrivateScriptNote(CurrentLine.Id);
            PromptForText("PRIV_NOTE", note, "Enter Private Notes", 8, 500);
        }

        /*==================================================
         * -- SelectScene  (method)
         * -------------------------------------------------- */
        private void SelectScene()
        {
            // Each scene becomes an item indexed by its position; the chosen row goes to
            // SetupScene.
            SelItems = new List<SelectableItem>() { };

            SelectableItem ai;
            for (int ps = 0; ps < Sd.Scenes.Count; ps++)
            {
                ai = new SelectableItem { Title = Sd.Scenes[ps].Title, Id = ps.ToString(), SelPos = ps };
                ai.Selected = SelectedSceneNum == 1;
                SelItems.Add(ai);
            }
            SelectFromList("SEL_SCENE", "   Select Scene", SelItems, false, 320, true);
        }


        /*==================================================
         * -- PopupIsComplete  (method)
         * -------------------------------------------------- */
        public override void PopupIsComplete()
        {
            // Cancelled or dismissed popups change nothing.
            if (this.PopupCloseType != PopupResult.Ok)
                return;

            switch (PopupId)
            {
                case "SEL_SCENE":
                    SetupScene(this.PopupSelRow);
                    break;

                case "SEL_STAGE":
                    SetupStage(this.PopupSelRow);
                    // The stage is only marked as changed here; it is saved to CurrentLine at the
                    // next CheckToUpdateCurrentPositions, on a row press or a scene reload.
                    StageChanged = true;
                    break;

                case "PRIV_NOTE":
                    Console.WriteLine("PrivateNote:" + PopupSelText);
                    string note = Pd.GetPrivateScriptNote(CurrentLine.Id);
                    // The note is posted only when the trimmed text differs, and then the row's
                    // cell is redrawn so the note shows.
                    if (PopupSelText.Trim() != note)
                    {
                        Pd.PostUpdatedPrivateNotes(CurrentLine.Id, PopupSelText.Trim());
                        UpdateTableCellWithNewDialog();
                    }
                    break;
            }
            SelItems = null;

        }
        // def PopupIsComplete

        /*==================================================
         * -- GetJavascript  (method)
         * -------------------------------------------------- */
        private string GetJavascript()
        {
            StringBuilder   strBuilder = new StringBuilder();

            // Builds the script block for the page: the helper row-select, cell-change and grid
            // functions, plus ChangeDialog. ChangeDialog sets the text of the third cell (index 2)
            // of a row and ignores ids that are not found.
            strBuilder.AppendLine("<script language='javascript'>");
            strBuilder.AppendLine(HtmBld.JsRowSelectFunctions("BL"));
            strBuilder.AppendLine(HtmBld.JsChangeTableCellData());
            strBuilder.AppendLine(HtmBld.JsMakeGridLinesVisible());
            strBuilder.AppendLine("function ChangeDialog(id, text) {");
            strBuilder.AppendLine("  var row = document.getElementById(id);");
            strBuilder.AppendLine("  if (row) {");
            strBuilder.AppendLine("    row.cells[2].textContent = text;");
            strBuilder.AppendLine("  }");
            strBuilder.AppendLine("}");

            strBuilder.AppendLine("</script>");

            return (strBuilder.ToString());
        }

        /*==================================================
         * -- SetupScene  (method)
         * -------------------------------------------------- */
        private void SetupScene(int scenePos, string rowToSelect = "")
        {
            // Out-of-range positions are clamped to the first or last scene.
            if (scenePos < 0)
                scenePos = 0;
            if (scenePos >= Sd.Scenes.Count)
                scenePos = Sd.Scenes.Count - 1;

            // The stored scene position is written to the database only when it changes.
            if (Pd.CurrentBlockingScenePos != scenePos)
            {
                Pd.OpenDb();
                Pd.SetDataBaseSetting("BlockingScenePos", scenePos.ToString());
                Pd.CloseDb();
            }
            Scene s1 = Sd.Scenes[scenePos];
            Pd.CurrentBlockingScenePos = scenePos;

            SceneLabel.Text = s1.Title;

            StringBuilder fullHtml = new StringBuilder();
            string        s2;

            fullHtml.AppendLine("<!DOCTYPE html><html><body>");

            s2 = Ad.Hb.GetTableCssForLines(1, "BL");
            fullHtml.AppendLine(s2);
            s2 = GetJavascript();
            fullHtml.AppendLine(s2);

            fullHtml.AppendLine("<div class='GROUP'>");

            // The scene's lines from FirstPos to LastPos become the table; the grid setting is
            // passed for both grid arguments.
            s2 = Ad.Hb.GetTableHtmlForLines(s1.FirstPos, s1.LastPos, "BL", Pd.ShowGridOnBlockingTable, Pd.ShowGridOnBlockingTable, Pd.ShowPrivateBlockingNotes, Pd.ShowPageNumInId);
            fullHtml.AppendLine(s2);

            fullHtml.AppendLine("</div></body></html>");

            string sOut = fullHtml.ToString();

            // Must come before CurrentLine is cleared, so the previous line's pending moves or
            // stage change are saved.
            CheckToUpdateCurrentPositions();
            CurrentLine = null;
            Device.BeginInvokeOnMainThread(() =>
            {
                ScriptHtml.LoadContent(sOut);
            });

            DlgLine.Text = "";
            CurrentRowHtmlId = "";
            CancelButton.IsEnabled = false;

            // With no row requested, the scene's first line, "r_<FirstPos>", is selected.
            if (rowToSelect == "")
            {
                rowToSelect = "r_" + s1.FirstPos.ToString();
            }

            string jsFunctionCall = " ShowAndSelectLine('" + rowToSelect + "',true)";


            // Stored rather than called, so it runs from HtmlFinishedLoading once the new table
            // exists.
            this.JavascriptToCallAfterLoad = jsFunctionCall;
            Console.WriteLine("Line Count:" + BlkLines.Count);
        }
        private void HtmlFinishedLoading(object sender, EventArgs ev)
        {
            Console.WriteLine("HtmlContent finished loading");

            // The queued call runs once and is then cleared, so later loads with nothing queued
            // run nothing.
            if (this.JavascriptToCallAfterLoad != "")
            {
                ScriptHtml.CallJsFunction(this.JavascriptToCallAfterLoad);
            }
            this.JavascriptToCallAfterLoad = "";
        }
        // def SetupScene

        /*==================================================
         * -- CheckForDuplicateAvatars  (method)
         * -------------------------------------------------- */
        private void CheckForDuplicateAvatars()
        {
            Console.WriteLine("CheckForDuplicates");
        }
        // def CheckForDuplicateAvatars

        private void MarkSplitLine()
        {
            Console.WriteLine("Mark Split Line");
            // Inserts the "//" marker at the cursor without moving focus; CheckToSplitLine later
            // splits the line there.
            InsertTextInDialog("//",false);
        }

        /*==================================================
         * -- CheckToRemoveSplitLine  (method)
         * -------------------------------------------------- */
        async void CheckToRemoveSplitLine()
        {
            // The merge happens only after the user answers Yes.
            bool answer = await DisplayAlert("Remove Split", "Are you sure you want to combine with previous split?", "Yes", "No");
            if (answer == true)
            {
                PerformRemoveSplit();
            }
        }

        /*==================================================
         * -- CheckToSplitLine  (method)
         * -------------------------------------------------- */
        async void CheckToSplitLine()
        {
            Console.WriteLine("SplitLine check");
            string s1 = DlgLine.Text;
            // Splitting needs at least one "//" in the dialog; without it the user is told how to
            // mark a split.
            if (s1.Contains("//") == false)
            {
                await DisplayAlert("Split Line", "Enter 2 slashes // into the dialog to split line for multiple blockings on a line.", "OK");
                return;
            }

            bool answer = await DisplayAlert("Split Line", "Are you sure you want to split the line for blocking?", "Yes", "No");
            if (answer == true)
            {
                PerformLineSplit();
                Console.WriteLine("Split the line.");
            }
        }
        /*==================================================
         * -- PerformRemoveSplit  (method)
         * -------------------------------------------------- */
        private void PerformRemoveSplit()
        {
            // The parent line is looked up by the segment's Pos.
            LineItem ln = BlkLines[CurrentLine.Pos];
            LineItem ln2;
            string rowId = "";
            // Only a segment after the first can merge; index 0, or a line that is not in the list
            // (-1), leaves everything unchanged.
            int idx = ln.BlockSegments.IndexOf(CurrentLine);
            int i;
            if (idx > 0)
            {
                // After the reload the first segment of the line is selected.
                rowId = "r_" + ln.Pos.ToString() + ".1";
                ln2 = ln.BlockSegments[idx-1];
                // The text is appended to the previous segment, and the removed segment's
                // positions replace the previous segment's positions when it had any.
                ln2.Line = ln2.Line + CurrentLine.Line;
                if (CurrentLine.SegmentPositions != "")
                {
                    ln2.SegmentPositions = CurrentLine.SegmentPositions;
                }
                ln.BlockSegments.Remove(CurrentLine);

                // SegNum is renumbered 0..n-1, so row ids and RemoveSplit visibility stay in step
                // with the list.
                for (i = 0; i < ln.BlockSegments.Count; i++)
                {
                    ln.BlockSegments[i].SegNum = i;
                }

                BuildBlockingFromSegments(ln);
                Pd.PostUpdatedBlocking(ln.Blocking);
                SetupScene(Pd.CurrentBlockingScenePos, rowId);
            }
        }

        /*==================================================
         * -- PerformLineSplit  (method)
         * -------------------------------------------------- */
        private void PerformLineSplit()
        {
            string rowId = "";
            // Pieces are split at "//" with empty ones dropped; "a//b" gives two, but "abc//" or
            // "//abc" give one, so no split happens.
            string[] lines = DlgLine.Text.Split(new string[] { "//" }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 1)  //ignore split if it is end of line
                return;

            // Pending positions are saved before the segment list is restructured.
            CheckToUpdateCurrentPositions();

            LineItem ln;
            LineItem ln2 = null;
            if (CurrentLine.SegNum < 0)
            {
                ln = CurrentLine;
            }
            else
            {
                ln = BlkLines[CurrentLine.Pos];
                ln2 = CurrentLine;
                // For an existing segment, the row id is its one-based number, so the same segment
                // is selected again after the reload.
                rowId = "r_" + CurrentLine.Pos.ToString() + "." + (CurrentLine.SegNum+1).ToString();
            }

            // The parent needs a BlockingItem in Pd.Blocking, because the combined segment
            // positions are posted on it.
            if (ln.Blocking == null)
            {
                ln.Blocking = new BlockingItem();
                ln.Blocking.LineId = CurrentLine.Id;
                Pd.Blocking.Add(ln.Blocking);
            }

            // if no segments, create the first one
            if (ln.BlockSegments == null)
            {
                ln.BlockSegments = new List<LineItem>() { };
                LineItem lc = LineItem.CreateLineFromLine(ln);
                lc.SegNum = 0;
                ln.BlockSegments.Add(lc);
                ln2 = lc;
                rowId = "r_" + CurrentLine.Pos.ToString() + ".1";
            }

            int lastPos = -1;                               // assume it isthe last one
            for (int i = 0; i < lines.Length; i++)
            {
                // The first piece replaces the text of the current segment; each further piece is
                // a new segment inserted after the last one. E.g. splitting s1 of [s0,s1,s2] into
                // A, B and C gives [s0,A,B,C,s2].
                if (i > 0)   // 2nd to end of line, add line.  Prev line becomes the main one, so insert after previous execution
                {
                    LineItem newSeg = LineItem.CreateLineFromLine(ln);

                    lastPos = ln.BlockSegments.IndexOf(ln2);
                    ln.BlockSegments.Insert(lastPos + 1, newSeg);

                    ln2 = newSeg;
                }
                ln2.Line = lines[i];
            }

            // SegNum is renumbered so it matches each segment's index after the inserts.
            for (int i = 0; i < ln.BlockSegments.Count; i++)
            {
                ln.BlockSegments[i].SegNum = i;
            }

            // The parent's own segment positions are cleared; its Positions are then rebuilt from
            // the segments, posted, and the scene reloads with rowId selected.
            ln.SegmentPositions = "";
            BuildBlockingFromSegments(ln);
            Pd.PostUpdatedBlocking(ln.Blocking);
            SetupScene(Pd.CurrentBlockingScenePos, rowId);
        }
        /*
         positions are saved by row ID
         clicking on a line, looks to see if it has blocking, if not, uses the previous line position until it finds an empty one or hits sn
         rowid has segnum if on a seg, so posted update is for the parent.
         */
        // def PerformLineSplit
    }
}
