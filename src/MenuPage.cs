/*
 * Builds the app's slide-out main menu and turns a tapped entry into the detail page of the
 * surrounding MasterDetailPage. Menu entries are first created into separate pools (script,
 * tablet-only, general, developer, production) whose contents depend on whether the app runs as
 * MyLines. The script and general pools are then copied into one active list that the ListView
 * shows. The constructor and public setters add or remove pool items in that active list and
 * rebind it, so BuildAllMenuCells must run before BuildMenuListView and both before any setter. A
 * selection passes through Selected, which applies leave, script, access and download checks
 * before creating the page and recording it in the static CurrentPage and CurrentMenuOption.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Theatre
{
	/// <summary>
	/// Main menu slide out page
	/// </summary>
	public class MenuPage : ContentPage
	{
		/// <summary>
		/// Host whose Detail is replaced and whose drawer is closed (IsPresented = false) after
		/// each navigation.
		/// </summary>
		Xamarin.Forms.MasterDetailPage Master;
		AppData ad;
		NavigationPage BlockingNavPage;
		NavigationPage NavPageLearnScript;
		ContentPage ContPageLearnScript;
		BlockingPage CurrentBlockingPage;

		/// <summary>
		/// Section header row of the general group; the toggle methods insert items at its index so
		/// they land at the end of the script section.
		/// </summary>
		MainMenuItem MenuGeneralHeader;
		/// <summary>
		/// Created only in the non-MyLines branch of BuildAllMenuCells and kept out of every pool,
		/// so it appears only when SetLearnScriptVisibility inserts it.
		/// </summary>
		MainMenuItem ScriptLearnMenuForStagePro;
		MainMenuItem MenuCalendar;
		/// <summary>
		/// Created only for MyLines; SetMyLinesMenuItems treats its presence in the active list as
		/// the marker for whether the production group is shown.
		/// </summary>
		MainMenuItem MenuCommunications;
		List<MainMenuItem> MenuItemsForScript;
		List<MainMenuItem> MenuItemsForGeneral;
		List<MainMenuItem> MenuItemsForDeveloper;
		List<MainMenuItem> MenuItemsForTablet;
		/// <summary>
		/// The list actually bound to the ListView; every show/hide method mutates this list, never
		/// the source pools, then calls ResetMainMenu.
		/// </summary>
		List<MainMenuItem> MenuItemsThatAreActive;
		List<MainMenuItem> MenuItemsForMyLinesProduction;

		ListView MenuOptionsList;
		Label HeaderLabel;
		Label HeaderTrademark;
		Image CompanyLogo;
		StackLayout HeaderLayout;
		Label TitleLabel;
		StackLayout TitleLayout;
		StackLayout MenuTableView;
		/// <summary>
		/// Holds the final menu id chosen by Selected, after any redirect and the access check,
		/// even when no page ends up opening.
		/// </summary>
		public static string CurrentMenuOption = "";
		/// <summary>
		/// Ids that need a loaded script; Selected tests membership with String.Contains on this
		/// whole string, so any id occurring as a substring here counts as a match.
		/// </summary>
		static string OptionsRequiringScript = "mnuCastCrew,mnuEnsemble,mnuAvatars,mnuBlocking,mnuToDo,mnuMeetings,mnuRehearsalNotes,mnuCues,mnuCallShow,mnuReports,mnuCalendar,mnuProps,mnuCommunicate,mnuCalendar,mnuProdTasks,mnuEmail,mnuPropList,mnuAnnounce,mnuScriptInfo,mnuEditScript,mnuCloud,mnuView";
		/// <summary>
		/// Page last installed as Detail; null until the first navigation, and consulted by
		/// Selected to ask the current page whether it may be left.
		/// </summary>
		static ContentPage CurrentPage = null;

		/// <summary>
		/// construct main menu page
		/// </summary>
		public MenuPage (MasterDetailPage masterDetailPage)
		{
            // Registers this instance on the shared AppData so other code can reach the menu, then
            // loads data before any script title or id is read below.
            ad = AppData.Instance;
			Master = masterDetailPage;
			Title = "XamarinForms";
			Icon = "slideout.png";
            ad.MainMenu = this;
            ad.initData(); // needs to be done to get scriptTitle set
			Console.WriteLine ("Path: " + ad.scriptBasePath);

			if (App.AppType == AppStyleType.MyLines) 
			{
				CompanyLogo = new Image { Source = ImageSource.FromResource ("MaskLogo.png") };
			}
			else 
			{
				CompanyLogo = new Image { Source = ImageSource.FromResource ("StageLogo.png") };
			}

			CompanyLogo.WidthRequest = 60;
			HeaderLabel = new Label {
				YAlign = TextAlignment.Center,
				TextColor = App.MenuText,
				Text = App.AppName,
				Font = Font.SystemFontOfSize (28)
			};
			HeaderTrademark = new Label {
				TextColor = App.MenuText,
				Text = ad.IsMyLines ? "®" : "™",
				Font = Font.SystemFontOfSize (16)
			};

			HeaderLayout = new StackLayout {
				BackgroundColor = App.MainMenuBackground,
				Padding = new Thickness(6,0,0,0),
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.StartAndExpand,
				Children =  {CompanyLogo, HeaderLabel, HeaderTrademark}
			};

			// An empty title shows a placeholder; ChangeSelectedScript applies the same rule when
			// the script changes later.
			string scriptTitle = ad.scriptTitle == "" ? "No Script Selected" : ad.scriptTitle;

			TitleLabel= new Label {
				TextColor = App.MenuText,
				Text = scriptTitle,
				HorizontalTextAlignment = TextAlignment.Center,
				Font = Font.SystemFontOfSize(20)
			};
			TitleLabel.FontAttributes = FontAttributes.Bold | FontAttributes.Italic;

			// DeviceType is compared by order, so Tablet and every larger level get the bigger
			// title font.
			if (AppData.Instance.DeviceLevel >= DeviceType.Tablet) 
			{
				TitleLabel.FontSize = 24;
			}

			TitleLayout = new StackLayout {
				BackgroundColor = App.MainMenuBackground,
				Padding = new Thickness(8,0,8,0),
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.Center,
				Children =  {TitleLabel}
			};


			// Order matters: BuildMenuListView copies MenuItemsForScript and MenuItemsForGeneral,
			// which only exist after BuildAllMenuCells.
			BuildAllMenuCells ();
			BuildMenuListView ();


			MenuTableView = new StackLayout {
				BackgroundColor = App.MainMenuBackground,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Padding = new Thickness(0,20,0,0),
				Children = 
				{ 
					HeaderLayout,
					TitleLayout, 
					MenuOptionsList
				}
			};

			// StackLayout is used to make margin on right side of tablesview
			Content = new StackLayout { 
				BackgroundColor = Color.FromRgb (240, 240, 240),
				VerticalOptions = LayoutOptions.FillAndExpand,
				Padding = new Thickness(0,0,1,0),
				Children = {MenuTableView}
			};

			// Each toggle rebinds only if it changes something. When a script is loaded, the
			// production group is re-evaluated from whether the performance has any cast, which
			// overrides the IsProduction result of the first call.
			SetMyLinesMenuItems (ad.IsProduction);
			// The learn-script entry is shown only when the loaded script's owner equals the
			// stored UserID setting.
			SetLearnScriptVisibility (ad.script.OwnerId == ad.getSetting("UserID", ""));
			RemoveNonTabletItems ();
			if (ad.scriptID!="") 
			{
				SetMyLinesMenuItems (ad.Performance.Cast.Count > 0);
			}
			SetDeveloperMenuOptions ();
		}


		/// <summary>
		/// Static access to the page most recently opened from the menu; returns null before any
		/// navigation.
		/// </summary>
		public static ContentPage GetContentPage()
		{
			return CurrentPage;
		}

		/// <summary>
		/// remove items that don't apply to phone
		/// </summary>
		private void RemoveNonTabletItems()
		{
			// MyLines and developer sessions keep the full list; for MyLines the tablet pool is
			// empty anyway.
			if (ad.IsMyLines || ad.IsDeveloper ()) 
			{
				return;
			}

			// Phones (below Tablet) lose the tablet items. These are the same instances that were
			// added to the script list, so removing them by reference works.
			if (ad.DeviceLevel < DeviceType.Tablet) 
			{
				foreach (MainMenuItem mi in MenuItemsForTablet) 
				{
					MenuItemsThatAreActive.Remove (mi);
				}
			}
			// Reached on every device level that gets past the early return, so the list is
			// rebound even when nothing was removed.
			ResetMainMenu ();
		}

		/// <summary>
		/// hide or show Developer menu options
		/// </summary>
		public void SetDeveloperMenuOptions()
		{
			bool change = false;
			bool shouldShow = ad.IsDeveloper ();
			// Whether the first developer item is in the active list stands for the whole group;
			// that index always exists because two developer items are always added.
			bool curDevShow = MenuItemsThatAreActive.Contains (MenuItemsForDeveloper [0]);
			change = curDevShow != ad.IsDeveloper ();

			if (change) 
			{
				// Developer items are appended at the very end of the active list when shown,
				// after the general section.
				foreach (MainMenuItem mi in MenuItemsForDeveloper) 
				{
					if (curDevShow) 
					{
						MenuItemsThatAreActive.Remove (mi);
					} 
					else 
					{
						MenuItemsThatAreActive.Add (mi);
					}
				}
				ResetMainMenu ();
			}
		}
		public void SetMyLinesMenuItems(bool isProduction)
		{
			if (ad.IsStagePro || MenuItemsThatAreActive == null) 
			{
				return;
			}

			// Whether Communications is in the active list decides if the production group is
			// currently shown.
			bool curShow = MenuItemsThatAreActive.Contains (MenuCommunications);

			if (curShow == isProduction)  
			{
				return;
			}

			// Inserting both items at this fixed index reverses their order. For example, with the
			// header at 5, Calendar goes to 5, then Communications to 5, leaving Communications,
			// Calendar, then the header at 7.
			int index = MenuItemsThatAreActive.IndexOf (MenuGeneralHeader);

			foreach (MainMenuItem mi in MenuItemsForMyLinesProduction) 
			{
				if (curShow) 
				{
					MenuItemsThatAreActive.Remove (mi);
				} 
				else 
				{
					MenuItemsThatAreActive.Insert (index, mi);
				}
			}

			ResetMainMenu ();
		}
		public void SetLearnScriptVisibility(bool bShow)
		{
			if (ad.IsMyLines || MenuItemsThatAreActive == null) 
			{
				return;
			}

			// Returns early when the item is already in the requested state, so repeated calls
			// with the same value leave the list untouched.
			bool curShow = MenuItemsThatAreActive.Contains (ScriptLearnMenuForStagePro);

			if (curShow == bShow) 
			{
				return;
			}

			if (bShow) 
			{
				// Places the item just before the General header, i.e. as the last entry of the
				// script section.
				int index = MenuItemsThatAreActive.IndexOf (MenuGeneralHeader);
				MenuItemsThatAreActive.Insert (index, ScriptLearnMenuForStagePro);
			} 
			else 
			{
				MenuItemsThatAreActive.Remove (ScriptLearnMenuForStagePro);
			}

			ResetMainMenu ();
		}

		/// <summary>
		/// reset menu after change to list of menu options
		/// </summary>
		private void ResetMainMenu()
		{
			// ItemSource = null needed to make menu update right away
			MenuOptionsList.ItemsSource = null;
			MenuOptionsList.ItemsSource = MenuItemsForTablet;
			// A plain List raises no change notifications, so the new contents reach the screen
			// only by reassigning ItemsSource.
			MenuOptionsList.ItemsSource = MenuItemsThatAreActive;
		}

		private void BuildMenuListView()
		{
			// A fresh list is filled from the pools so later Insert/Remove calls never alter the
			// pools themselves. Order is script items, then the General header and general items.
			MenuItemsThatAreActive = new List<MainMenuItem> ();

			foreach (MainMenuItem mi in MenuItemsForScript) 
			{
				MenuItemsThatAreActive.Add (mi);
			}

			foreach (MainMenuItem mi in MenuItemsForGeneral) 
			{
				MenuItemsThatAreActive.Add (mi);
			}

			MenuOptionsList = new ListView () { 
				RowHeight = 30,
				BackgroundColor = App.MainMenuBackground
			}; 

			if (AppData.Instance.DeviceLevel >= DeviceType.Tablet) 
			{
				MenuOptionsList.RowHeight = 36;
			}

			MenuOptionsList.SeparatorColor = App.MainMenuBackground;
			MenuOptionsList.ItemTemplate = new DataTemplate (typeof (MainMenuCell));
			MenuOptionsList.ItemSelected += new EventHandler<SelectedItemChangedEventArgs>((sender, e) => 
				{
					// Clearing the selection in the ItemTapped handler raises ItemSelected with
					// null; this return keeps that deselect from being handled as a choice.
					if (e.SelectedItem == null) 
					{
						return;
					}

					// The General header can also be tapped; its "N/A" id falls through to the
					// switch default, so no page opens, though CurrentMenuOption is still set to
					// it.
					var selected = (e.SelectedItem as MainMenuItem);
					Console.WriteLine("Selected:[" + selected.MenuId + "]");
					Selected(selected.MenuId);
				});

			
			// De-select list item after list is built to allow it to be selected again.
			MenuOptionsList.ItemTapped += new EventHandler<ItemTappedEventArgs>((sender, e) => 
				{
					((ListView)sender).SelectedItem = null;
				});

			MenuOptionsList.ItemsSource = MenuItemsThatAreActive;
		}

		/// <summary>
		/// build up list of all menu cells
		/// </summary>
		private void BuildAllMenuCells()
		{
			// Each call recreates every pool, so item instances from earlier calls are no longer
			// referenced by them.
			MenuItemsForScript = new List<MainMenuItem> ();
			MenuItemsForTablet = new List<MainMenuItem> ();
			MenuItemsForGeneral = new List<MainMenuItem> ();
			MenuItemsForDeveloper = new List<MainMenuItem> ();
			MenuItemsForMyLinesProduction = new List<MainMenuItem> ();

		
			if (ad.IsMyLines) 
			{
				// MyLines gets a short script section; its Calendar and Communications entries sit
				// in a separate production pool that is not copied into the active list at build
				// time.
				MenuItemsForScript.Add (new MainMenuItem () { MenuName="Learn Script", MenuId="mnuView"});
				MenuItemsForScript.Add (new MainMenuItem () { MenuName="Script Info", MenuId="mnuScriptInfo"});
				MenuItemsForScript.Add (new MainMenuItem () { MenuName="Edit Script", MenuId="mnuEditScript"});
				MenuItemsForScript.Add (new MainMenuItem () { MenuName="Record Script", MenuId="mnuRecordScript"});
				MenuItemsForScript.Add (new MainMenuItem () { MenuName="Role Voices", MenuId="mnuVoices"});

				MenuCalendar = new MainMenuItem () { MenuName="Calendar", MenuId="mnuCalendar"};
				MenuCommunications = new MainMenuItem () { MenuName="Communications", MenuId="mnuCommunicate"};

				MenuItemsForMyLinesProduction.Add (MenuCalendar);
				MenuItemsForMyLinesProduction.Add (MenuCommunications);
			} 
			else 
			{
				ScriptLearnMenuForStagePro = new MainMenuItem () { MenuName = "Learn Script", MenuId = "mnuView" };
				MenuItemsForScript.Add (new MainMenuItem () { MenuName="Cast + Crew", MenuId="mnuCastCrew"});
				MenuItemsForScript.Add (new MainMenuItem () { MenuName="Role/Ensemble Setup", MenuId="mnuEnsemble"});
				MenuItemsForScript.Add (new MainMenuItem () { MenuName="To Do List", MenuId="mnuToDo"});
				MenuItemsForScript.Add (new MainMenuItem () { MenuName="Meeting Notes", MenuId="mnuMeetings"});
				MenuItemsForScript.Add (new MainMenuItem () { MenuName="Calendar", MenuId="mnuCalendar"});
				MenuItemsForScript.Add (new MainMenuItem () { MenuName="Props", MenuId="mnuProps"});

				MenuItemsForTablet.Add (new MainMenuItem () { MenuName="Avatars", MenuId="mnuAvatars"});
				MenuItemsForTablet.Add (new MainMenuItem () { MenuName="Blocking", MenuId="mnuBlocking"});
				MenuItemsForTablet.Add (new MainMenuItem () { MenuName="Rehearsal Notes", MenuId="mnuRehearsalNotes"});
				MenuItemsForTablet.Add (new MainMenuItem () { MenuName="Cues", MenuId="mnuCues"});
				// Tablet items are inserted into the middle of the script section, after Props and
				// before Call Show.
				foreach (MainMenuItem mi in MenuItemsForTablet) 
				{
					MenuItemsForScript.Add (mi);
				}

				MenuItemsForScript.Add (new MainMenuItem () { MenuName="Call Show", MenuId="mnuCallShow"});
				MenuItemsForScript.Add (new MainMenuItem () { MenuName="Communications", MenuId="mnuCommunicate"});
				MenuItemsForScript.Add (new MainMenuItem () { MenuName="Reports", MenuId="mnuReports"});
				MenuItemsForScript.Add (new MainMenuItem () { MenuName="Script Info", MenuId="mnuScriptInfo"});
				MenuItemsForScript.Add (new MainMenuItem () { MenuName="Edit Script", MenuId="mnuEditScript"});
				MenuItemsForScript.Add (new MainMenuItem () { MenuName="Misc Tasks", MenuId="mnuProdTasks"});
			}

			// The "N/A" id matches no switch case; IsSectionHeader marks the row as a heading for
			// the cell template.
			MenuGeneralHeader = new MainMenuItem () { MenuName="General", MenuId="N/A",IsSectionHeader = true};
			MenuItemsForGeneral.Add (MenuGeneralHeader);
			MenuItemsForGeneral.Add (new MainMenuItem () { MenuName = "Select Script", MenuId = "mnuSelect" });
			if (ad.IsMyLines) 
			{
				MenuItemsForGeneral.Add (new MainMenuItem () { MenuName = "Download Script", MenuId = "mnuDownload" });
				MenuItemsForGeneral.Add (new MainMenuItem () { MenuName = "Manage Scripts", MenuId = "mnuScriptMaint" });
				MenuItemsForGeneral.Add (new MainMenuItem () { MenuName = "Sign In", MenuId = "mnuSignIn" });
				MenuItemsForGeneral.Add (new MainMenuItem () { MenuName="Info / Help", MenuId="mnuAbout"});
				MenuItemsForGeneral.Add (new MainMenuItem () { MenuName = "Brief Intro", MenuId = "mnuTutorial" });
			} 
			else 
			{
				MenuItemsForGeneral.Add (new MainMenuItem () { MenuName = "Contacts", MenuId = "mnuContacts" });
				MenuItemsForGeneral.Add (new MainMenuItem () { MenuName = "Download Script", MenuId = "mnuDownload" });
				MenuItemsForGeneral.Add (new MainMenuItem () { MenuName = "Manage Scripts", MenuId = "mnuScriptMaint" });
				MenuItemsForGeneral.Add (new MainMenuItem () { MenuName = "Sign In", MenuId = "mnuSignIn" });
				MenuItemsForGeneral.Add (new MainMenuItem () { MenuName = "Customize Options", MenuId = "mnuPreferences" });
				MenuItemsForGeneral.Add (new MainMenuItem () { MenuName="Info / Help", MenuId="mnuAbout"});
				MenuItemsForGeneral.Add (new MainMenuItem () { MenuName = "Brief Intro", MenuId = "mnuTutorial" });
			}

			// The first two developer entries are added unconditionally; the third depends on the
			// app style.
			MenuItemsForDeveloper.Add (new MainMenuItem () { MenuName="(dev) Test Pages", MenuId="mnuPurchased"});
			MenuItemsForDeveloper.Add (new MainMenuItem () { MenuName="(dev) Demo API Page", MenuId="mnuDemoAPI"});
			if (ad.IsMyLines) 
			{
				MenuItemsForDeveloper.Add (new MainMenuItem () { MenuName="(dev) Misc Tasks", MenuId="mnuProdTasks"});
			} 
			else 
			{
				MenuItemsForDeveloper.Add (new MainMenuItem () { MenuName="(dev) Learn Script", MenuId="mnuView"});
			}
		}

		/// <summary>
		/// celll was selected - launch the page selected
		/// </summary>
		public async void Selected(string item)
		{
			// A page of this type can veto leaving (e.g. with unsaved work); on a veto the drawer
			// just closes and the current page stays.
			if (CurrentPage is RightMenuWithPopupsPage)
			{
				var rp = (RightMenuWithPopupsPage)CurrentPage;
				if (!rp.OkToLeavePage())
				{
					Master.IsPresented = false;
					return;
				}
			}

			// The web setup id is treated as an alias for sign-in.
			if (item == "mnuWebSetup")
			{
				item = "mnuSignIn";
			}

			ContentPage Page = null;

			// Without a loaded script, any option that needs one is redirected to script
			// selection.
			if (ad.scriptID == "" && OptionsRequiringScript.Contains(item)) 
				item = "mnuSelect";


			// production purposes won't allow cast list to say people aren't synched to cloud
			if (item == "mnuCastCrew")
			{
				MasterData md = ad.Master;
				if (md.ExistsContactsWithNoId())
				{
					// Answering No cancels the navigation; Yes redirects to the production tasks
					// page instead of the cast list.
					bool ans = await DisplayAlert("Contacts problem", "Some contacts are not Synched to the Cloud. Go to Sync page?", "Yes", "No");
					if (ans)
					{
						item = "mnuProdTasks";
					}
					else
						return;
				}
			}


			// validation
			if (item == "mnuBlocking" && !AvatarsSetup())
			{
				bool ans = await DisplayAlert("Avatars", "Avatars have not been setup. Set up now?", "Yes", "No");
				if (ans)
				{
					item = "mnuAvatars";
				}
				else
					return;
			}

			// The check runs after all redirects, so it applies to the id that would actually
			// open.
			if (!AccessIsAllowed(item))
			{
				await DisplayAlert("No Access", "Access is not authorized for this option.  Contact your stage manager.", "OK");
				return;
			}

			// Kept so the id handed to SaveLastScreen is the one that passed every check.
			string lastScreen = item;
			CurrentMenuOption = item;
			Utils.Log("Menu - {0} ", item);
			switch (item)
			{
				case "mnuDemoAPI":
					Page = new DemoRightMenuPage();
					break;
				case "mnuCloud":
					Page = new CloudPage();
					break;

				case "mnuViewSettings":
					Page = new VisualSettingsPage();
					break;

				case "mnuAudioSettings":
					Page = new AudioSettingsPage();
					break;

				case "mnuProdTasks":
					Page = new ProductionTasksPage();
					break;
				case "mnuDiagnostics":
					Page = new DiagnosticsPage();
					break;

				case "mnuScriptInfo":
					Page = new ScriptInfoPage();
					break;

				case "mnuEditScript":
					Page = new EditScriptPage();
					break;

				case "mnuContacts":
					Page = new ContactsPage();
					break;

				case "mnuReports":
					Page = new ReportPage();
					break;

				case "mnuCommunicate":
					Page = new CommunicatePage();
					break;
				case "mnuCalendar":
					Page = new CalendarPage();
					break;
				case "mnuRecordScript":
					Page = new RecordScriptPage();
					break;

				case "mnuVoices":
					Page = new ScriptVoicesEdit();
					break;

				case "mnuAvatars":
					Page = new AvatarPage();
					break;

				case "mnuCues":
					Page = new CuesPage();
					break;

				case "mnuCallShow":
					Page = new CallShowPage();
					break;

				case "mnuSelect":
					Page = new SelectScriptPage(false);
					break;

				case "mnuScriptMaint":
					Page = new SelectScriptPage(true);
					break;

				case "mnuPurchased":
					Page = new PurchasedScriptPage();
					break;

				case "ZmnuWebSetup":
					Page = new WebSetupPage();
					break;

				case "mnuSignIn":
					Page = new RegisterDevicePage();
					break;

				case "mnuPreferences":
					Page = new MasterPrefPage();
					break;

				case "mnuAbout":
					Page = new AboutPage();
					break;

				case "mnuTutorial":
					Page = new FirstTimeStartPage();
					break;

				case "mnuFirstTime":  // not on menu
					Page = new FirstTimeStartPage();
					break;

				case "mnuCastCrew":
					Page = new CastPage();
					break;

				case "mnuEnsemble":
					Page = new EnsembleRolePage();
					break;

				case "mnuProps":
					Page = new PropsPage();
					break;

				case "mnuRehearsalNotes":
					Page = new NotesPage();
					break;

				case "mnuToDo":
					Page = new ToDoPage();
					break;

				case "mnuMeetings":
					Page = new MeetingPage();
					break;

				case "mnuDownload":
					// Download needs a stored UserID and an internet connection; in either failure
					// branch Page stays null, so nothing below runs.
					if (ad.getSetting("UserID", "").Equals(""))
					{
						bool ans = await DisplayAlert("Error", "You must register on web to Download Script. Register now?", "Yes", "No");
						if (ans)
						{
							// Opens sign-in through a nested, un-awaited call; this outer call
							// then ends without a page because Page is still null.
							Selected("mnuSignIn");
						}
					}
					else if (!ad.InternetIsAvailable())
					{
						await DisplayAlert("Connection problem", "Internet is not available", "OK");
					}
					else
					{
						Page = new DownloadScriptPage();
					}
					break;

				case "mnuBlocking":
					Page = new BlockingPage();
					break;

				case "mnuView":
					Page = new ViewPage();
					break;
				default:
					break;
			}

			// Only a created page changes Detail, saves the last screen or closes the drawer;
			// otherwise the menu stays open.
			if (Page != null)
			{
				NavigationPage Nav;
				if (item == "xmnuView")
				{
					Nav = NavPageLearnScript;
					Page = ContPageLearnScript;
				}
				else
				{
					// Each choice wraps the page in a new NavigationPage, so the previous detail's
					// navigation stack is replaced.
					Nav = new NavigationPage(Page);
				}
				// Updated before the swap so the next selection asks this page whether it may be
				// left.
				CurrentPage = Page;
				Nav.BarBackgroundColor = App.NavTint;
				Nav.BarTextColor = App.NavBarTextColor;
				Master.Detail = Nav;
				ad.SaveLastScreen(lastScreen);
				Master.IsPresented = false;
			}
		}

		/// <summary>
		/// Only an explicit "N" entry denies access; a missing key or any other value allows it.
		/// For example, {"mnuProps":"N"} blocks Props, while "Y" or no entry lets it through.
		/// </summary>
		private bool AccessIsAllowed(string item)
		{
			bool bReturn = true;
			if (ad.PageCapabilities.ContainsKey(item))
			{
				if (ad.PageCapabilities[item] == "N")
					bReturn = false;
			}

			return bReturn;
		}
		/// <summary>
		/// Change that current select script title in left panel
		/// </summary>
		public void ChangeSelectedScript(string scriptTitle)
		{
			// Mirrors the constructor's placeholder rule for an empty title.
			if (scriptTitle == "") 
				scriptTitle = "No Script Selected";

			TitleLabel.Text = scriptTitle;
		}

		/// <summary>
		/// reset menu colors - user changed from visual settings
		/// </summary>
		internal void ResetMenuColors()
		{
			// Reapplies the App color values to every part of the menu; the final rebind makes the
			// ListView regenerate its rows from the template.
			HeaderLabel.TextColor = App.MenuText;
			HeaderTrademark.TextColor = App.MenuText;
			HeaderLayout.BackgroundColor = App.MainMenuBackground;
			TitleLabel.TextColor = App.MenuText;
			TitleLayout.BackgroundColor = App.MainMenuBackground;
			MenuTableView.BackgroundColor = App.MainMenuBackground;
			MenuOptionsList.BackgroundColor = App.MainMenuBackground;
			MenuOptionsList.SeparatorColor = App.MainMenuBackground;
			ResetMainMenu ();
		}
		private bool AvatarsSetup()
		{
			return true;
		}
	}


	/// <summary>
	/// TableView subclass that adds nothing of its own; it is unrelated to the MenuPage field of
	/// the same name, which is a StackLayout.
	/// </summary>
	public class MenuTableView : TableView
	{
		public MenuTableView() : base()
		{
		}
	}

	/// <summary>
	/// List cell that shows one rehearsal note's text in a bold black label inside a padded
	/// horizontal row.
	/// </summary>
	internal class NoteCell : ViewCell
	{
		StackLayout RowPanel;
		Label NoteLabel;

		public NoteCell() : base()
		{
			NoteLabel = new Label
			{
				TextColor = Color.Black,
				FontAttributes = FontAttributes.Bold
			};

			RowPanel = new StackLayout
			{
				Padding = 5,
				Orientation = StackOrientation.Horizontal,
				Children = { NoteLabel }

			};

			View = RowPanel;
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();
			// The cast requires the cell to be bound to RehearsalNote items; a null context leaves
			// the label text unchanged.
			var note = (RehearsalNote)BindingContext;
			if (note != null)
			{
				NoteLabel.Text = note.Note;
			}
		}
	}

}
