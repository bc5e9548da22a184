/*
 * Builds the application's root page: a master-detail shell with a MenuPage as its side menu and a
 * NavigationPage as its detail, chosen from stored settings. The constructor records the app type
 * and name in static fields. GetMainPage then configures the shared AppData singleton, picks the
 * first page and replays the last menu selection. The static color properties read the current
 * AppData color set on every call. ResetMasterColors reapplies the navigation colors to the detail
 * bar.
 */
using Xamarin.Forms;

namespace Theatre
{
    public class App : Application
    {
        /// <summary>
        /// Set by the constructor and read by GetMainPage and OnStart; OnStart compares it with
        /// AppStyleType values.
        /// </summary>
        public static int AppType;
        public static string AppName;
        /// <summary>
        /// Kept static so ResetMasterColors can reach the shell; it is assigned only inside
        /// GetMainPage, so that method must have run first.
        /// </summary>
        private static MasterDetailPage MainMasterPage;

        /// <summary>
        /// Indexed by AppType: 0 gives "None", 1 "MyLines" and 2 "StagePro"; any other value throws
        /// when the constructor indexes the list.
        /// </summary>
        private System.Collections.Generic.List<string> AppTypeNames = new System.Collections.Generic.List<string>() { "None", "MyLines", "StagePro" };

        public App(int appType)
        {
            Syncfusion.Licensing.SyncfusionLicenseProvider.RegisterLicense("YOUR-SYNCFUSION-LICENSE-KEY");
            // AppType must be stored before GetMainPage runs, because that method passes it to
            // AppData.SetAppType.
            AppType = appType;
            AppName = AppTypeNames[AppType];
            MainPage = GetMainPage();            
        }

        public static void ResetMasterColors()
        {
            // Only a NavigationPage detail has a bar to recolor; any other detail page is left as
            // it is.
            if (MainMasterPage.Detail is NavigationPage)
            {
                (MainMasterPage.Detail as NavigationPage).BarBackgroundColor = NavTint;
                (MainMasterPage.Detail as NavigationPage).BarTextColor = NavBarTextColor;
            }
        }


        public static Page GetMainPage()
        {
            AppData ad = AppData.Instance;
            ad.SetAppType(AppType);
            System.Console.WriteLine("target Idiom: " + Xamarin.Forms.Device.Idiom.ToString());

            MainMasterPage = new MasterDetailPage();
            // Swiping to open the menu is off on iOS and on for every other platform.
            if (Device.OS == TargetPlatform.iOS)
            {
                MainMasterPage.IsGestureEnabled = false;
            }
            else
            {
                MainMasterPage.IsGestureEnabled = true;

            }
            MainMasterPage.Master = new MenuPage(MainMasterPage);
            // Popover makes the menu overlay the detail page instead of sitting beside it.
            MainMasterPage.MasterBehavior = MasterBehavior.Popover;

            NavigationPage np = null;
            // First-run users start on the about page; otherwise the script picker opens only when
            // no script is selected.
            if (ad.ShowFirstTimeScreen)
            {
                np = new NavigationPage(new AboutPage()) { };
            }
            else
            {
                if (ad.scriptID == "")
                {
                    np = new NavigationPage(new SelectScriptPage(false)) { };
                }
                string userid = ad.getSetting("UserID", "");
            }
            // The last visited menu entry is read now and trimmed, so stray whitespace cannot
            // defeat the comparisons below.
            string lastScreen = ad.getSetting("LastScreen", "").Trim();

            // if empty, use about page
            if (np == null)
            {
                // Reached when a script is already selected on a later run, so the about page
                // becomes the fallback detail under any restored screen.
                np = new NavigationPage(new AboutPage()) { };
            }

            // The colors are read from AppData only at this point; later palette changes reach
            // this bar only through ResetMasterColors.
            np.BarBackgroundColor = NavTint;
            np.BarTextColor = NavBarTextColor;

            MainMasterPage.Detail = np;

            // The first-time menu entry is never restored, so a restart does not reopen that
            // screen.
            if (lastScreen == "mnuFirstTime")
            {
                lastScreen = "";
            }

            // A stored entry is replayed by calling Selected on AppData's MainMenu with its name,
            // after Detail already holds the fallback page.
            if (lastScreen != "")
            {
                // this allows us to jump directly to the main html page of display options
                if (Device.OS == TargetPlatform.Android && ",mnuView,mnuBlocking,mnuCues,".Contains(lastScreen))
                {
                    // Example: on Android with lastScreen "mnuCues", RedisplayHtml is set before
                    // the menu selection runs; on other platforms the flag is left unchanged.
                    ad.RedisplayHtml = true;
                }

                ad.MainMenu.Selected(lastScreen);
            }
            return MainMasterPage;
        }

        //  ***************************
        //  Accessors for form colors by element
        //  ***************************


        public static Color ListBackground
        {
            // ListBackground and TextBackground both return the same TextBackground color.
            get { return AppData.Instance.Colors.TextBackground; }
        }

        public static Color TextBackground
        {
            get { return AppData.Instance.Colors.TextBackground; }
        }

        public static Color MenuText
        {
            get { return AppData.Instance.Colors.MenuText; }
        }

        // alias for side menu background
        public static Color MenuBackGround
        {
            get { return AppData.Instance.Colors.MenuBackground; }
        }

        // alias for side menu background
        public static Color MainMenuBackground
        {
            get { return AppData.Instance.Colors.MenuBackground; }
        }

        public static Color NavTint
        {
            get { return AppData.Instance.Colors.NavTint; }
        }

        public static Color HeaderTint
        {
            // HeaderTint returns the same color as NavTint.
            get { return AppData.Instance.Colors.NavTint; }
        }

        public static Color NavBarTextColor
        {
            get { return AppData.Instance.Colors.NavBarText; }
        }

        public static Color ClrButtonText
        {
            get { return AppData.Instance.Colors.ButtonText; }
        }

        public static Color ClrGroupBackground
        {
            get { return AppData.Instance.Colors.GroupBackground; }
        }

        public static Color ClrSegmentSelBackground
        {
            get { return AppData.Instance.Colors.SegmentSelectBackground; }
        }

        public static Color ClrSegmentSelText
        {
            get { return AppData.Instance.Colors.SegmentSelectText; }
        }

        public static Color ClrSliderBackground
        {
            get { return AppData.Instance.Colors.SliderBackground; }
        }

        public static Color ClrSliderThumb
        {
            get { return AppData.Instance.Colors.SliderThumb; }
        }

        public static Color ClrDlgBackground
        {
            get { return AppData.Instance.Colors.DlgBackground; }
        }

        public static Color ClrDlgText
        {
            get { return AppData.Instance.Colors.DlgText; }
        }

        public static Color ClrDlgSeparator
        {
            get { return AppData.Instance.Colors.DlgSeparator; }
        }

        public static Color ClrText
        {
            get { return AppData.Instance.Colors.Text; }
        }

        public static Color ClrListGroupText
        {
            get { return AppData.Instance.Colors.ListGroupHeaderText; }
        }


        public static Color GroupHeadingBackground
        {
            get { return AppData.Instance.Colors.GroupHeaderBackground; }
        }

        public static Color ClrGroupHeaderText
        {
            get { return AppData.Instance.Colors.GroupHeaderText; }
        }

        public static Color ClrVisibleListSeparator
        {
            get { return AppData.Instance.Colors.VisibleListSeparator; }
        }

        public static Color ClrSearchBackground
        {
            get { return AppData.Instance.Colors.SearchBackground; }
        }


        public static Color ClrSliderLeftBar
        {
            get { return AppData.Instance.Colors.SliderLeftBar; }
        }

        public static Color ClrSliderRightBar
        {
            get { return AppData.Instance.Colors.SliderRightBar; }
        }


        protected override void OnStart()
        {
            // Only the Android MyLines build queries speech languages at startup; the query
            // creates the shared speech engine if it does not exist yet, and the filled list is
            // dropped when the method returns.
            if (Device.OS == TargetPlatform.Android)
            {
                // MyLines uses text to speech
                if (AppType == AppStyleType.MyLines)
                {
                    System.Collections.Generic.List<TtsLanguage> Languages = new System.Collections.Generic.List<TtsLanguage>();
                    DependencyService.Get<ITextToSpeech>().GetLanguages(Languages);
                }
            }
        }

        protected override void OnSleep()
        {
            System.Console.WriteLine("OnSleep");
        }

        protected override void OnResume()
        {
            System.Console.WriteLine("OnResume");
        }
    }
}
