/*
 * Holds the app's shared state: settings, device values, the current script with its master and
 * production data, color schemes and menu page capabilities, reached through the static Instance.
 * initData must run first: it creates the settings dictionary and page capabilities, asks the
 * platform for device settings, reads the key:value settings file and the color schemes, then
 * creates the Master, Script and Production objects and, if allowed, loads the last script.
 * Settings live in memory and saveSetting writes them back to the text file. Loading a script sets
 * the title, loads owner and production data and sets the editing level from the id's prefix.
 * CheckExpirationData later refreshes subscription data from the cloud and demotes page
 * capabilities when the production has expired.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Runtime.Serialization.Json;
using System.IO;
using Android.App;   // for this Application
using Newtonsoft.Json;
using Android.OS;

namespace Theatre
{
    public class AppData
    {
        public string AppBuildNo = "";
        public bool IsStagePro;
        public bool IsMyLines;
        public ViewPage viewPage;
        public EditScriptPage EditScript;
        public RecordScriptPage RecordScript;
        public NavigationPage NavViewScript;
        public MenuPage MainMenu;
        public int ScenePosToEdit;
        public int RecordScriptMode;
        public bool ViewedScriptHasReloaded = true;
        public int RecordLineFontSize = 18;
        public int EditLineFontSize = 18;
        /// <summary>
        /// Replaced in initData by the "ShowHintCounter" setting; it falls back to 5 when that
        /// setting does not parse.
        /// </summary>
        public int NumTimesToHintRemind = 5;
        /// <summary>
        /// Stays -1 until SetDeviceIndependentResolution accepts a non-zero size.
        /// </summary>
        public int ResMinBoth = -1;
        public int ResMinBothDevInd = -1;
        public double DeviceScalingFactor = 1;
        /// <summary>
        /// Stays -1 until device settings are read; initData turns it into DeviceLevel, and -1
        /// gives Phone.
        /// </summary>
        public int LandscapeWidth = -1;
        public int DeviceLevel = DeviceType.LargeTablet;
        public string SampleScriptName = "";
        public string SampleScriptId = "";
        public string SampleOwnerId = "";
        /// <summary>
        /// Set to "Full" or "Limited" by GetLicensorInformation each time a script loads.
        /// </summary>
        public string EditingLevel = "Full";
        /// <summary>
        /// Three states: '?' means not yet checked, 'Y' means demo, 'N' means purchased.
        /// FullFeatureScript fills it in on first use.
        /// </summary>
        public char IsDemoMode = '?';
        public int ScreenWidthForTwoLineSelect = 700;
        /// <summary>
        /// Holds the three-character prefix of a three-part script id, or "" when the id has no
        /// such prefix.
        /// </summary>
        private string LicensorId = "";

        private static readonly AppData _instance = new AppData();
        public Dictionary<string, string> settings;
        /// <summary>
        /// Maps a menu key to "W" or "R". It starts with every key at "W", and expiry demotes some
        /// of them to "R".
        /// </summary>
        public Dictionary<string, string> PageCapabilities;
        public string scriptID;
        public string scriptTitle;
        public string scriptBasePath;
        public string fullScriptPath;
        public string serviceBaseURL;
        public string AudioBasePath;
        public string appSettingsPath;
        public string ColorSchemesPath;
        public WebAccess webAccess;
        public Script script;
        public ProductionData Performance;
        public MasterData Master;
        public string MasterUserId;
        public HtmlBuilder Hb;
        public bool IsProduction;

        public string appID;
        public string deviceType;
        public string appVersion;
        public string osVersion;
        public string deviceName;
        public string appType;

        public EditVoicePage EditSingleVoice;
        public ScriptVoicesEdit VoicesEditInstance;
        public bool ShowFirstTimeScreen;
        public CastPage CastEditPage;

        public int ResX;
        public int ResY;
        public int ResXDevInd;
        public int ResYDevInd;
        public bool IsSubscriptionExpired;

        public bool CheckForExpiration;
        public bool RedisplayHtml;
        public AppColors Colors;
        public List<AppColors> ColorSchemes;

        public bool LoadScriptUponStart;

        public AppData()
        {
        }

		/// <summary>
		/// Returns true for StagePro or the sample script. Otherwise the purchase check runs once,
		/// its result is cached in IsDemoMode, and false comes back only in demo mode.
		/// </summary>
		public bool FullFeatureScript()
		{
            if (IsStagePro)
                return (true);  // always full features for stage pro

            bool result = true;

            if (SampleScriptId == scriptID)
                return (true);

            // After the first check IsDemoMode is 'Y' or 'N', so later calls skip the purchase
            // query.
            if (IsDemoMode == '?') // need to check
            {
                bool success = InAppPurchasing.IsPurchased();
                IsDemoMode = success ? 'N' : 'Y';
            }

			if (IsDemoMode == 'Y')   
				result = false;

			return (result);
		}

		/// <summary>
		/// Both flags end up false if type matches neither style. Call this before initData,
		/// because initData picks appType from IsMyLines.
		/// </summary>
		public void SetAppType(int type)
		{
			IsMyLines = (type == AppStyleType.MyLines);
			IsStagePro = (type == AppStyleType.StagePro);
			SampleScriptName = "The Importance of Being Earnest";
			SampleScriptId = "SAMP_EARNEST";
            SampleOwnerId = "100001";
		}

		public void SaveLastScreen(string lastMenu)
		{
			saveSetting("LastScreen", lastMenu);
		}

		/// <summary>
		/// Adds a light grey line one unit high across the full parent width at the top of the
		/// layout.
		/// </summary>
		public void AddGroupSeperater(RelativeLayout grp)
		{
			BoxView sep = new BoxView
			{
				Color = Color.FromRgb(225, 225, 225),
			};

			grp.Children.Add(sep,
							Constraint.Constant(0),
							Constraint.Constant(0),
							Constraint.RelativeToParent((parent) => { return parent.Width; }),
							Constraint.Constant(1));
		}

        /// <summary>
        /// Places the button in cell (xPos, yPos) of a numBtnsWide by numRows grid. The constraints
        /// are re-evaluated whenever the parent resizes.
        /// </summary>
        public void AddButtonBarItem(RelativeLayout tBar, Button btn, int xPos, int yPos, int numBtnsWide, int numRows, bool changeColors = true)
		{
			if (Device.RuntimePlatform == Device.iOS)
			{
				if (changeColors)
				{
					btn.BackgroundColor = App.MenuText;
					btn.TextColor = App.TextBackground;
				}
				// Cells touch exactly here. With parent width 600, 3 wide and xPos 2, the button
				// gets x 400 and width 200.
				tBar.Children.Add(btn,
								Constraint.RelativeToParent((parent) => { return (double)xPos * parent.Width / (double)numBtnsWide; }),
								Constraint.RelativeToParent((parent) => { return parent.Height / (double)numRows * yPos; }),
								Constraint.RelativeToParent((parent) => { return parent.Width / (double)numBtnsWide; }),
								Constraint.RelativeToParent((parent) => { return parent.Height / (double)numRows; })
								);
				return;
			}
			if (changeColors)
			{
				Utils.FormatButton(btn, App.TextBackground);
			}
			// Other platforms inset each cell. With width 600, 3 wide and xPos 2, x is 402 and
			// width 196. With height 100, 2 rows and yPos 1, y is 50+2-1=51 and height 47.
			tBar.Children.Add(btn,
							Constraint.RelativeToParent((parent) => { return (double)xPos * parent.Width / (double)numBtnsWide+2; }),
							Constraint.RelativeToParent((parent) => { return parent.Height / (double)numRows * yPos+2-yPos; }),
							Constraint.RelativeToParent((parent) => { return parent.Width / (double)numBtnsWide-4; }),
							Constraint.RelativeToParent((parent) => { return parent.Height / (double)numRows-3; })
							);
		}

		/// <summary>
		/// Copies every *.sdb in the legacy databases folder into
		/// scriptBasePath/&lt;name&gt;/Script.sdb. Nothing happens if that folder is missing.
		/// </summary>
		public void ConvertLegacyAndroidFileStructure(ContentPage cp)
		{
			// Android previously used the database folder - theater.data.db folder names
			//  now uses Files folder where each script is a folder with a known name and 
			//  a Script.sdb as a constant.  No need to check iOS (which is new) or
			//  subsequent installs. 

			string path;

			if (Device.OS == TargetPlatform.Android)
			{
				path = scriptBasePath;
				// Every "/files" in the base path becomes "/databases", so a path ending
				// ".../files" points at ".../databases".
				path = scriptBasePath.Replace("/files", "/databases");
			}
			else
				path = scriptBasePath + "/databases";

			if (Directory.Exists(path))
			{
				string[] scriptsToConvert = Directory.GetFiles(path, "*.sdb");
				foreach (string scriptPath in scriptsToConvert)
					MoveAndroidScript(scriptPath);
			}
		}

		/// <summary>
		/// For example, ".../databases/ABC.sdb" becomes scriptBasePath/ABC/Script.sdb. The source
		/// file is copied and left in place.
		/// </summary>
		private void MoveAndroidScript(string scriptPath)
		{
			string fileName =  System.IO.Path.GetFileNameWithoutExtension(scriptPath);
			string scriptFolder = scriptBasePath + "/" + fileName;
			string newPath = scriptFolder + "/Script.sdb";
			if (File.Exists(newPath))    // don't copy if it has already been converted
				return;
			Directory.CreateDirectory(scriptFolder);
			System.IO.File.Copy(scriptPath, newPath, true);
		}

		/// <summary>
		/// Asks the platform IHostReachable service, registered with DependencyService, whether the
		/// host can be reached.
		/// </summary>
		public bool InternetIsAvailable()   // mostly used for controlling calls to the bo
		{
			var reachability = DependencyService.Get<IHostReachable>();
			return (reachability.IsHostReachable());
		}

		public StackLayout GetHorizontalCenteredStack()
		{
			StackLayout stk = new StackLayout
			{
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				Orientation = StackOrientation.Vertical
			};
			return (stk);
		}

		/// <summary>
		/// Pads the id to six digits, so id 42 on iOS gives
		/// AudioBasePath/&lt;scriptID&gt;/000042.m4a and elsewhere .3gp. Ids above 999999 simply
		/// get more digits.
		/// </summary>
		public string RecordedFileName(int id)
		{
			string recPath = AudioBasePath;
			string fileName = string.Format("{0:000000}", id);
			if (Device.OS == TargetPlatform.iOS)
			{
				fileName += ".m4a";
			}
			else
			{
				fileName += ".3gp";
			}
			recPath = recPath + "/" + scriptID + "/" + fileName;
			return (recPath);
		}

		/// <summary>
		/// Clears the dictionary and rebuilds it from the file, so settings must already exist,
		/// which initData ensures. If the file is missing the dictionary stays empty.
		/// </summary>
		public void loadSettings()
		{
            LoadScriptUponStart = DeviceAppSettings.LoadScriptUponStart;
            
            settings.Clear();

			if (System.IO.File.Exists(appSettingsPath))
			{
				string lines="";
				int numLines = 0;
				string line;
				char[] sep = { ':' };
				using (var file = File.OpenText(appSettingsPath))
				{
					while (!file.EndOfStream)
					{
						numLines++;
						line = file.ReadLine();
						if(line.Trim()!="")
						{
							// Splits at the first colon only, so "Key:a:b" gives key "Key" and
							// value "a:b". Lines with no colon are skipped, and a repeated key
							// keeps its last value.
							var parts = line.Split(sep, 2);
							if (parts.Length >= 2)
							{
								settings[parts[0]] = parts[1];
							}
							lines += "  - " + line + "\n";
						}
					}
				}
			}
		}

		/// <summary>
		/// Rewrites the whole file as key:value lines joined by newlines. For the values to read
		/// back the same, keys must not contain ':' and values must not contain line breaks.
		/// </summary>
		private void saveSettings()
		{
			string saveS = "";
			foreach (KeyValuePair<string, string> entry in settings)
			{
				if (saveS != "")
					saveS += "\n";
				saveS += entry.Key + ":" + entry.Value;
			}

			using (StreamWriter sw = File.CreateText(appSettingsPath))
			{
				sw.Write(saveS);
			}
		}

        /// <summary>
        /// Sets every role to language EN-US with pitch pos/10 (0, 0.1, 0.2, ...). It flags the
        /// local settings as changed and then saves them.
        /// </summary>
        public void testFunction()
        {
            script.LocalSettingsHaveChanged = true;

            for (int pos=0; pos<script.roles.Count; pos++)
            {
                script.roles[pos].VoiceLanguage = "EN-US";
                script.roles[pos].VoicePitch = (float)pos/10.0f;
            }

            script.SaveLocalSettings();
        }

		/// <summary>
		/// With saveNow false only the dictionary changes. The value reaches the file on the next
		/// saveSettings, which any later saveSetting with saveNow true triggers.
		/// </summary>
		public void saveSetting(string key, string val, bool saveNow=true)
		{
			settings[key] = val;
			if(saveNow)
				saveSettings();
		}

		/// <summary>
		/// A key stored with an empty value returns "" rather than defaultVal.
		/// </summary>
		public string getSetting(string key, string defaultVal="")
		{
			string result;

			if (settings.ContainsKey(key))
				result = settings[key];
			else
				result = defaultVal;
			return (result);
		}

		/// <summary>
		/// The steps depend on order. settings must exist before loadSettings, the color schemes
		/// must be read before the saved scheme is chosen, and AppID must be ensured before
		/// webAccess.Init.
		/// </summary>
		public void initData()
		{
			Colors = new AppColors();
			Colors.InitColors();
			Colors.SchemeName = "Default";
			ColorSchemes = new List<AppColors>();
			ColorSchemes.Add(Colors);
			scriptID = "";
			scriptTitle = "";

			// Selects appType code "001" when IsMyLines is set and "002" otherwise.
			appType = IsMyLines ? "001" : "002";

            serviceBaseURL = "http://www.script-service.example/ML_Service.svc/";
            settings = new Dictionary<string, string>();
            SetupPageCapabilities();

            // LandscapeWidth, appSettingsPath and the version fields are used only after this
            // platform call.
            IHelpers device = DependencyService.Get<IHelpers>();
			device.GetDeviceSettings();

			Console.WriteLine("\nAppVersion:  " + appVersion + "\nosVersion: " + osVersion + "\nDeviceName: " + deviceName +
							  "\nScalingFactor:" + DeviceScalingFactor + "\nLandscapeWidth: " + LandscapeWidth);
			Console.WriteLine("--------------");
			Console.WriteLine("Screen Size:   ( {0}, {1} )", ResX, ResY);
			Console.WriteLine("----------------");
			Console.WriteLine("\n\n  {0}\n", scriptBasePath);

			// The name is derived by swapping the file name, so appSettingsPath is expected to end
			// in AppSettings.txt.
			ColorSchemesPath = appSettingsPath.Replace("AppSettings.txt", "ColorSchemes.txt");
			ReadColorSchemes();

			// For example, a landscape width of 1024 gives LargeTablet, 800 gives Tablet, and 640
			// gives Phone.
			if (LandscapeWidth >= 950)
				DeviceLevel = DeviceType.LargeTablet;  // iPad Pro
			else if (LandscapeWidth >= 735)
				DeviceLevel = DeviceType.Tablet;  // iPad full size mini
			else
				DeviceLevel = DeviceType.Phone;

			loadSettings();
			// This needs both the loaded "ColorScheme" setting and the schemes read above.
			ChangeToSavedColorScheme();

			InAppPurchasing.Initialize();

			scriptID = getSetting("CurrentScriptID", "");

			// When loading on start is turned off, the saved id is ignored and no script loads
			// below.
			if(!LoadScriptUponStart)
				scriptID = "";

			Master = new MasterData("");
			script = new Script();
			Performance = new ProductionData();
			MasterUserId = getSetting("UserID", "");

			string numTimes = getSetting("ShowHintCounter", "5");
			// TryParse sets the out field to 0 on failure, so the default is put back explicitly.
			// For example, "abc" gives 5.
			if (!int.TryParse(numTimes, out NumTimesToHintRemind))
				NumTimesToHintRemind = 5;

			numTimes = getSetting("FontSizeEditLine", "18");
			if (!int.TryParse(numTimes, out EditLineFontSize))
				EditLineFontSize = 18;
			numTimes = getSetting("FontSizeRecordLine", "18");
			if (!int.TryParse(numTimes, out RecordLineFontSize))
				RecordLineFontSize = 18;

			scriptTitle = scriptID;

			// On a first run this creates and saves the AppID, so AppID is read only afterwards.
			checkForNewInstallation();
			appID = getSetting("AppID", "");
			MoveMasterToFolderIfNeeded();

			Hb = new HtmlBuilder();
			webAccess = new WebAccess();
			webAccess.Init(appID, deviceType, appVersion, osVersion, deviceName, appType, serviceBaseURL);

			// A stored LocalServiceUrl overrides the default base URL after Init.
			string url = getSetting("LocalServiceUrl", "");
			if(url != "")
			{ 
				webAccess.ChangeBaseURL(url);
			}
			// loadScript loads the master data of the script's owner. Without a script, the master
			// of the current user is loaded instead.
			if (scriptID != "")
			{
				LoadScript(scriptID, scriptID);
			}

			if (scriptID == "")
				Master.LoadMasterData(getSetting("UserID", ""));

		}

		/// <summary>
		/// Adds 17 menu keys, all at "W". Add throws on a duplicate key, so this relies on a fresh
		/// dictionary.
		/// </summary>
		private void SetupPageCapabilities()
		{
            PageCapabilities = new Dictionary<string, string>();
            PageCapabilities.Add("mnuCastCrew", "W");
            PageCapabilities.Add("mnuAvatars", "W");
            PageCapabilities.Add("mnuBlocking", "W");
            PageCapabilities.Add("mnuToDo", "W");
            PageCapabilities.Add("mnuMeetings", "W");
            PageCapabilities.Add("mnuRehearsalNotes", "W");
            PageCapabilities.Add("mnuCues", "W");
            PageCapabilities.Add("mnuReports", "W");
            PageCapabilities.Add("mnuCalendar", "W");
            PageCapabilities.Add("mnuProps", "W");
            PageCapabilities.Add("mnuCommunicate", "W");
            PageCapabilities.Add("mnuProdTasks", "W");
            PageCapabilities.Add("mnuContacts", "W");
            PageCapabilities.Add("mnuPropList", "W");
            PageCapabilities.Add("mnuAnnounce", "W");
            PageCapabilities.Add("mnuScriptInfo", "W");
            PageCapabilities.Add("mnuEditScript", "W");
        }

        /// <summary>
        /// Only the first call with a non-zero size takes effect. For example, 570 x 1008 stores
        /// ResMinBothDevInd 570, and later calls return at once.
        /// </summary>
        public void SetDeviceIndependentResolution(int width, int height)
		{
			// This is tricky because of Galaxy S6
			//  The resolution is 1440 wide and 581 high BUT, it seems deviceIndependentPixels
			//  only reports some fraction of this.  I don't know why.
			// Feb 13, 2018: The S6 reports being 570,1008 now instead of 570*2.2,1008*2.2
			//  Devices have to report in device independent pixels which can make these things confusing.

			if (ResMinBothDevInd > 0)  // only allow this to be set once
				return;

			// Zero sizes are ignored and do not latch, so a later valid call can still set the
			// values.
			if (width == 0 || height == 0)
				return;

			ResXDevInd = width;
			ResYDevInd = height;
			ResMinBothDevInd = width < height ? width : height;

			ResX = width;    // don't know if I need these
			ResY = height;
			ResMinBoth = ResMinBothDevInd;
		}
		/// <summary>
		/// Wraps UserID in commas so only whole ids match. For example, "100" becomes ",100," and
		/// does not match inside ",100006,".
		/// </summary>
		public bool IsDeveloper()
		{
			bool result = false;
			string uid = getSetting("UserID", "").Trim();
			if (uid != "")
			{
				uid = "," + uid + ",";

				result = ",100006,100368,100018,103708,106136,100001,100002,100003,100004,100005,100016,333333,".Contains(uid);
			}

			return (result);
		}

		public static AppData Instance
		{
			get
			{
				return _instance;
			}
		}

		/// <summary>
		/// An empty AppID marks a first run. This saves the id, installs the demo script, copies
		/// legacy Android scripts and raises ShowFirstTimeScreen.
		/// </summary>
		private void checkForNewInstallation()
		{
			string getID = getSetting("AppID", "");
			if (getID != "")
				return;
			getID = GetAppID();
			saveSetting("AppID", getID);
			SetupDemoScript();
			if (Device.OS == TargetPlatform.Android)
				ConvertLegacyAndroidFileStructure(null);

			ShowFirstTimeScreen = true;
		}

		/// <summary>
		/// Loads the script named by scriptID. script, Master, Performance and MainMenu must all be
		/// set, including when initData loads a script at start.
		/// </summary>
		public void loadScript()
		{
			fullScriptPath = scriptBasePath + "/" + scriptID + "/Script.sdb";
			Utils.Log("ad1: Load " + fullScriptPath);
			script.LoadScript(fullScriptPath);
			IsProduction = false;
			ViewedScriptHasReloaded = true;

			// A failed load clears the id, so "" is saved as CurrentScriptID and the next start
			// opens no script.
			if (!script.ScriptLoaded)
			{
				scriptID = "";
				scriptTitle = "";
			}
			else if (script.ScriptName == "")
			{
				scriptTitle = scriptID;
			}
			else
			{
				scriptTitle = script.ScriptName;
			}
			// The sample script always belongs to the sample owner, whatever its file says.
			if (scriptID == SampleScriptId)
			{
				script.OwnerId = SampleOwnerId;
			}

			saveSetting("CurrentScriptID", scriptID);

			if (script.ScriptLoaded)   // this should remove excess cast members left after a short cut was used or I messed up.
			{
				if (Master.OwnerID != script.OwnerId)
				{
					Utils.Log("ad2: LoadMaster for " + script.OwnerId);
					Master.LoadMasterData(script.OwnerId);
				}
				Utils.Log("ad3: LoadProduction ");
				Performance.LoadProduction();
				// The script counts as a production only when its production data has cast
				// members.
				if (Performance.Cast.Count > 0)
				{
					IsProduction = true;
				}
				MainMenu.SetMyLinesMenuItems(IsProduction);
			}

			GetLicensorInformation();

			Console.WriteLine("Owner: {0}  User:{1}", script.OwnerId,getSetting("UserID", ""));
			// Learn-script items are visible only when the script's owner is the current user.
			MainMenu.SetLearnScriptVisibility(script.OwnerId == getSetting("UserID", ""));
		}

		/// <summary>
		/// Derives the licensor from the script id. For example, "123-AB-9" gives "123" and Limited
		/// with expiry checks, while "000-AB-9" or "MYPLAY" gives Full with no checks.
		/// </summary>
		private void GetLicensorInformation()
		{
			// Script items added by schools, movie villages, etc do so using there own
			// id as the first part of the script id.
			// These need to be determined and limited or unlimited code supplied
			// All others are complete.
			// Assuming they are both complete isn't correct though because
			//  some content may be added by the publisher after the purchase 
			//  but during the licensed period. e.g. Rent

			LicensorId = "";
			string[] parts = scriptID.Split('-');
			if (parts.Length == 3 && parts[0].Length == 3)
				LicensorId = parts[0];

			if ("000,333".Contains(LicensorId) || LicensorId=="")
			{
				EditingLevel = "Full";   // let direct purchases get full
				CheckForExpiration = false;
			}
			else
			{
				EditingLevel = "Limited";
				CheckForExpiration = true;  // looking for expiration
			}
		}

		/// <summary>
		/// scriptTitle is a fallback only, because loadScript replaces it with the loaded script's
		/// name or id.
		/// </summary>
		public void LoadScript(string id, string title)
		{
			scriptID = id;
			scriptTitle = title;
			loadScript();
		}

		/// <summary>
		/// The parameters shadow the fields of the same names. This creates the folder and
		/// database, loads the script, seeds an empty script with one "Introduction" scene line,
		/// then refreshes the local script list.
		/// </summary>
		public void SetupNewScript(string scriptID, string scriptTitle = "")
		{
			if (scriptTitle == "")
				scriptTitle = scriptID;

			fullScriptPath = scriptBasePath + "/" + scriptID;
			if (!Directory.Exists(fullScriptPath))
				Directory.CreateDirectory(fullScriptPath);
			fullScriptPath += "/Script.sdb";

			script.CreateNewScript(fullScriptPath, scriptTitle);
			LoadScript(scriptID, scriptTitle);
			if (script.lines.Count == 0)
			{
				LineItem addNew = new LineItem
				{
					Id = -1,
					LineType = "S",
					Character = "ACT_SCENE",
					SequenceNum = 1000,
					Line = "Introduction"
				};
				script.lines.Add(addNew);
				script.SaveLineData(addNew);
			}
			GetLocalScriptsAndTitles();
		}

		/// <summary>
		/// Saves as "LocalScripts" a JSON array of "id~~~title" entries, one for each subfolder
		/// holding Script.sdb, such as ["ABC~~~My Play"]. A missing title falls back to the folder
		/// name.
		/// </summary>
		public void GetLocalScriptsAndTitles()
		{
			string getScriptsFolder = scriptBasePath;

			List<string> result = new List<string>();
			List<string> folderList = new List<string>(Directory.EnumerateDirectories(getScriptsFolder));
			string scriptPath;
			string scriptID;
			string title;

			foreach (string folder in folderList)
			{
				scriptPath = folder + "/Script.sdb";
				// Folders ending in "__", such as __Masters__, get a substitute path, so they are
				// not listed as scripts unless that path exists.
				if (folder.EndsWith("__"))
					scriptPath = "~~.~~~";
				if (System.IO.File.Exists(scriptPath))
				{
					scriptID = Path.GetFileName(folder);
					title = script.GetScriptTitle(scriptPath);
					if (title == "")
						title = scriptID;
					result.Add(scriptID + "~~~" + title);
				}
			}
			string jsonified = JsonConvert.SerializeObject(result);
			saveSetting("LocalScripts", jsonified);
		}

		/// <summary>
		/// Deletes and rebuilds the sample folder from embedded resources. MyLines gets only the
		/// script. Otherwise the act images, the production database and the master file 100001.sdb
		/// (matching SampleOwnerId) are copied too.
		/// </summary>
		public void SetupDemoScript()
		{
			string demoFolder;
			string dest;
			string msg = "";

			try
			{

				demoFolder = Path.Combine(scriptBasePath, SampleScriptId);
				if (Directory.Exists(demoFolder))
					Directory.Delete(demoFolder, true);
				Directory.CreateDirectory(demoFolder);
				IHelpers ih = DependencyService.Get<IHelpers>();

				if (IsMyLines)
				{
					dest = Path.Combine(demoFolder, "Script.sdb");
					CopyFileFromAppInstall("Sample_ML_Script.sdb", dest);
				}
				else
				{
					dest = Path.Combine(demoFolder, "Script.sdb");
					CopyFileFromAppInstall("Sample_SP_Script.sdb", dest);
					dest = Path.Combine(demoFolder, "Act_1.Png");
					CopyFileFromAppInstall("Sample_SP_Act_1.Png", dest);
					dest = Path.Combine(demoFolder, "Act_2.Png");
					CopyFileFromAppInstall("Sample_SP_Act_2.Png", dest);
					dest = Path.Combine(demoFolder, "Act_3.Png");
					CopyFileFromAppInstall("Sample_SP_Act_3.Png", dest);
					dest = Path.Combine(demoFolder, "Act_3.Png");
					CopyFileFromAppInstall("Sample_SP_Act_3.Png", dest);
					dest = Path.Combine(demoFolder, "Production.sdb");
					CopyFileFromAppInstall("Sample_SP_Production.sdb", dest);
					demoFolder = Path.Combine(scriptBasePath, "__Masters__");
					if (!Directory.Exists(demoFolder))
						Directory.CreateDirectory(demoFolder);
					dest = Path.Combine(demoFolder, "100001.sdb");
					CopyFileFromAppInstall("Sample_SP_Master.sdb", dest);
				}

			}
			catch (Exception e)
			{
				// Errors are shown with code "AD001" and are not rethrown, so setup continues with
				// whatever was copied.
				Utils.DisplayException(e,"AD001",msg);
			}
		}

		/// <summary>
		/// Reads the embedded manifest resource with exactly this name and writes it to destFile.
		/// File.Create overwrites any existing file.
		/// </summary>
		private void CopyFileFromAppInstall(string sourceAppFile, string destFile)
		{
			Stream input;

			var assembly = System.Reflection.Assembly.GetExecutingAssembly();

            input=  assembly.GetManifestResourceStream(sourceAppFile);

            Stream output = File.Create(destFile);
			input.CopyTo(output);
			output.Close();
		}

		/// <summary>
		/// Ensures __Masters__ exists, then copies a legacy Master.sdb to
		/// __Masters__/&lt;UserID&gt;.sdb once. For example, UserID 42 gives 42.sdb. The legacy
		/// file is left in place.
		/// </summary>
		public void MoveMasterToFolderIfNeeded()
		{
			// __Masters__ is a special folder to hide the master script files from Android
			//  The oddity of the character don't work well with XML for some reason.
			//  Main scripts have no extension and code helpers don't work.

			string folder = Path.Combine(scriptBasePath, "__Masters__");
			if (!Directory.Exists(folder))
				Directory.CreateDirectory(folder);

			string userId = getSetting("UserID", "");
			if (userId == "")
				return;

			string oldMasterPath = Path.Combine(scriptBasePath, "Master.sdb");
			if (!File.Exists(oldMasterPath))
				return;

			string newMasterPath = Path.Combine(folder, userId + ".sdb");
			if (!File.Exists(newMasterPath))
				File.Copy(oldMasterPath, newMasterPath);
		}

		/// <summary>
		/// Deletes subfolders of scriptBasePath recursively. Folders starting with "." are always
		/// kept, __Masters__ goes only when removeMasters is set, and files in the base folder are
		/// untouched.
		/// </summary>
		public void RemoveFolders(bool removeScripts, bool removeMasters)
		{
			string getScriptsFolder = scriptBasePath;

			List<string> folderList = new List<string>(Directory.EnumerateDirectories(getScriptsFolder));
			string folderName;

			foreach (string folder in folderList)
			{
				folderName = Path.GetFileName(folder);
				if (folderName == "__Masters__")
				{
					if (removeMasters)
						Directory.Delete(folder, true);
				}
				else if (folderName.StartsWith("."))  // ignore hidden folders
				{
				}
				else if (removeScripts)  // all other folders
					Directory.Delete(folder, true);
			}
		}

		private string GetAppID()
		{
			return (GetDeviceId());
		}

		/// <summary>
		/// Uses the Android build serial when it is usable. An empty or "unknown" serial falls back
		/// to the stored AppID, and if none is stored a new GUID is created and saved.
		/// </summary>
		public string GetDeviceId()
		{
			string result = null;

			result = Android.OS.Build.Serial;

			if (result == "" || result == "unknown")
			{
				result = getSetting("AppID", "");
				if (result == "")
				{
					result = Guid.NewGuid().ToString();
					saveSetting("AppID", result);
				}
				else
					Console.WriteLine("DeviceAppID retrieved from database: {0}", result);
			}
			else
				Console.WriteLine("DeviceAppID retrieved from Android device: {0}", result);

			return (result);
		}

		/// <summary>
		/// Clears the stored AppID only when the serial is unusable, so the next GetDeviceId
		/// creates a fresh GUID.
		/// </summary>
		public void RemoveDeviceId()
		{
			// once this is gone we will use a GUID saved in the database
			string result = null;

			result = Android.OS.Build.Serial;

			if (result == "" || result == "unknown")
			{
				result = getSetting("AppID", "");
				if (result != "")
					saveSetting("AppID", "");
			}
		}

		/// <summary>
		/// Only ids with a three-character prefix and a dash, other than "000-", are checked. A web
		/// check runs only if the settings or the production database were last checked a day or
		/// more ago. Every path returns true; problems show up as alerts, IsExpired and capability
		/// changes.
		/// </summary>
		public async System.Threading.Tasks.Task<bool> CheckExpirationData(RightMenuWithPopupsPage page, bool ignoreLastCheck = false)
		{
			if (scriptID.Length < 4)
				return (true);
			string prefix = scriptID.Substring(0, 4);
			if (prefix == "000-" || prefix.Length < 4 || prefix[3] != '-')
				return (true);

			string LastCloudCheck = getSetting("LastCloudCheck", "2000-01-01");

			if(ignoreLastCheck)
				LastCloudCheck = "2000-01-01";

			DateTime lastCheck;

			if (!DateTime.TryParse(LastCloudCheck, out lastCheck))
				lastCheck = new DateTime(2000, 01, 01);

			int daysSinceLastCheck = Utils.DaysBetween(lastCheck, DateTime.Today);

			int daysSinceLastCheckProductionDB = 0;
			if (scriptID != "")
			{
				Performance.OpenDb();
				string prodLastCheck = Performance.GetDataBaseSetting("LastExpirationCheck", "2000-01-01");
				Performance.CloseDb();
				if (!DateTime.TryParse(prodLastCheck, out lastCheck))
					lastCheck = new DateTime(2000, 01, 01);
				daysSinceLastCheckProductionDB = Utils.DaysBetween(lastCheck, DateTime.Today);
			}
			// don't check web without a cool off period.

			if (daysSinceLastCheck < 1 && daysSinceLastCheckProductionDB < 1)
				return (true);

			// r = false means something happened, turn off production
			List<string> vals = new List<string>();
			CloudAccess cloud = new CloudAccess(page);
			// vals is filled with "key:value" strings; entries that do not split into exactly two
			// parts are ignored below.
			string msg = await cloud.GetExpirationInformation(vals, false);
			bool r = true;
			if (msg == "OK")  // most common - get account information and process the results
			{
				bool prodFlag = false;
				string newProdSub = "";
				string newProdEx = "";
				foreach(var val in vals)
				{
					var parts = val.Split(':');
					if (parts.Length != 2)
						continue;
					if ( parts[0] == "StageProExpirationDate")
					{
						// The expiration is cached without writing. The LastCloudCheck save on the
						// next line writes both to the file.
						saveSetting("SubscriptionExpiration", parts[1], false);   // change in cache, but no save just yet
						saveSetting("LastCloudCheck", Utils.DateStamp());        // format needs to be yyyy-mm-dd to sort properly for nag process
					}
					else if (parts[0] == "ProductionSubscription")
					{
						prodFlag = true;
						newProdSub = parts[1];
					}
					else if (parts[0] == "ProductionExpirationDate")
					{
						prodFlag = true;
						newProdEx = parts[1];
					}
				}
				// Production values are compared and stored in one transaction. A changed
				// subscription or expiration resets every menu to "W" before the expiry is
				// re-evaluated.
				if (prodFlag)
				{
					bool update = false;
					Performance.OpenDb();
					Performance.BeginTransaction();
					if (Performance.ProductionSubscription != newProdSub)
					{
						Performance.ProductionSubscription = newProdSub;
						Performance.SetDataBaseSetting("Subscription", newProdSub);
						update = true;
					}
					if (Performance.ProductionExpiration != newProdEx)
					{
						Performance.ProductionExpiration = newProdEx;
						Performance.SetDataBaseSetting("Expiration", newProdEx);
						update = true;
					}
					Performance.LastExpireCheck = Utils.DateStamp();
					Performance.SetDataBaseSetting("LastExpirationCheck", Performance.LastExpireCheck);
					Performance.CommitTransaction();
					Performance.CloseDb();


					if (update)
						SetAllPageCapabilities("W");
					 
					Performance.CheckProductionExpiration();
				}
			}
			else if (msg == "NoConnection")
			{
				// ignore when we can't connect to the internet
				if (daysSinceLastCheck >= 4)   // but if over 4 days, display message
				{
					r = false;
					await page.DisplayAlert("Connection", "You must be connected to the internet to validate production.", "OK");
					Performance.IsExpired = true;  // remove production from the open menu
				}
			}
			else
			{// just assume something happened
				r = false;
				await page.DisplayAlert("Connection", msg, "OK");
				// turn off locking - it will check again next time an item is pressed in menu
			}

			// An expired production demotes the editing menus to read-only.
			if (Performance.IsExpired)
				SetExpiredPageCapabilities();

			return (true);
		}

		/// <summary>
		/// Only "W" is demoted to "R". Missing keys and other values are left alone.
		/// </summary>
		private void DemoteToReadCapability(string item)
		{
			if (PageCapabilities.ContainsKey(item))
			{
				string cap = PageCapabilities[item];
				if (cap == "W")
					PageCapabilities[item] = "R";
			}
		}

		/// <summary>
		/// Demotes five editing menus; the others keep their current capability.
		/// </summary>
		public void SetExpiredPageCapabilities()
		{
			DemoteToReadCapability("mnuAvatars");
			DemoteToReadCapability("mnuBlocking");
			DemoteToReadCapability("mnuRehearsalNotes");
			DemoteToReadCapability("mnuCues");
			DemoteToReadCapability("mnuEditScript");
		}
		/// <summary>
		/// The indexer adds keys that are missing, so this also works on a dictionary that lacks
		/// some entries.
		/// </summary>
		public void SetAllPageCapabilities(string cap)
		{
			PageCapabilities["mnuCastCrew"] = cap;
			PageCapabilities["mnuAvatars"] = cap;
			PageCapabilities["mnuBlocking"] = cap;
			PageCapabilities["mnuToDo"] = cap;
			PageCapabilities["mnuMeetings"] = cap;
			PageCapabilities["mnuRehearsalNotes"] = cap;
			PageCapabilities["mnuCues"] = cap;
			PageCapabilities["mnuReports"] = cap;
			PageCapabilities["mnuCalendar"] = cap;
			PageCapabilities["mnuProps"] = cap;
			PageCapabilities["mnuCommunicate"] = cap;
			PageCapabilities["mnuProdTasks"] = cap;
			PageCapabilities["mnuContacts"] = cap;
			PageCapabilities["mnuPropList"] = cap;
			PageCapabilities["mnuAnnounce"] = cap;
			PageCapabilities["mnuScriptInfo"] = cap;
			PageCapabilities["mnuEditScript"] = cap;
		}

		/// <summary>
		/// Skips the sample script and an empty id. The title passed here is replaced by
		/// loadScript.
		/// </summary>
		public void ReloadScriptOnPurchase()
		{
			if (scriptID != "" && scriptID != SampleScriptId)  // don't ever reload demo script
			{
				LoadScript(scriptID, scriptID);
			}
		}

		/// <summary>
		/// MainMenu must be set, because the menu option is selected again after the reload.
		/// </summary>
		public void ReloadScriptAfterPurchase(string menuOption)
		{
			LoadScript(scriptID, scriptTitle);
			MainMenu.Selected(menuOption);
		}

		/// <summary>
		/// Writes one line per scheme, such as "Dark=TextBackground:0,0,0;NavTint:...". Only five
		/// colors are saved, so when a scheme is read back the other colors take InitColors
		/// defaults. The JSON is only logged.
		/// </summary>
		public void SaveColorSchemes()
		{
			string jsonified = JsonConvert.SerializeObject(ColorSchemes);
			Console.WriteLine("\n" + jsonified);

			string s = "";
			foreach(AppColors clr in ColorSchemes)
			{
				s += clr.SchemeName + "=TextBackground:" + ColorAsString(clr.TextBackground) +
					 ";NavTint:" + ColorAsString(clr.NavTint) +
					 ";MenuText:" + ColorAsString(clr.MenuText) +
					 ";NavBarText:" + ColorAsString(clr.NavBarText) +
					 ";MenuBackground:" + ColorAsString(clr.MenuBackground) +
					 "\n";
			}
			Console.WriteLine("\n" + s);
			System.IO.File.WriteAllText(ColorSchemesPath, s);
		}

		private string ColorAsString(Color clr)
		{
			// Scales each 0–1 channel to 0–255 and truncates it, so 0.5 becomes 127.
			string s = String.Format("{0},{1},{2}", (int)(clr.R * 255), (int)(clr.G * 255), (int)(clr.B * 255));
			return (s);
		}

		/// <summary>
		/// Appends a scheme for each line with exactly one '=' except "Default", so each call adds
		/// to the existing list. Unknown color names and malformed entries are skipped.
		/// </summary>
		public void ReadColorSchemes()
		{
			if (!System.IO.File.Exists(ColorSchemesPath))
			{
				return;
			}


			string[] lines = System.IO.File.ReadAllLines(ColorSchemesPath);
			string[] parts;
			foreach (string line in lines)
			{
				Console.WriteLine("\n[ {0} ]", line);
				parts = line.Split('=');
				if (parts.Length != 2 || parts[0] == "Default")
					continue;

				AppColors newClr = new AppColors();
				newClr.InitColors();
				newClr.SchemeName = parts[0];
				// Reassigning lines does not disturb the outer loop, because foreach kept the
				// original array when it started.
				lines = parts[1].Split(';');
				foreach (string colorDesc in lines)
				{
					var parts2 = colorDesc.Split(':');
					if (parts2.Length != 2)
						continue;
					string colorName = parts2[0].Trim();
					var parts3 = parts2[1].Split(',');
					if (parts3.Length != 3)
						continue;
					// IntVal turns blank or non-numeric parts into 0.
					Color colorValue = Color.FromRgb(IntVal(parts3[0]), IntVal(parts3[1]), IntVal(parts3[2]));
					Console.WriteLine("\n color: [{0}]  [{1}]", colorName, colorValue);
					switch (colorName)
					{
						case "TextBackground":
							newClr.TextBackground = colorValue;
							break;
						case "NavTint":
							newClr.NavTint = colorValue;
							break;
						case "MenuText":
							newClr.MenuText = colorValue;
							break;
						case "NavBarText":
							newClr.NavBarText = colorValue;
							break;
						case "MenuBackground":
							newClr.MenuBackground = colorValue;
							break;
						case "GroupBackground":
							newClr.GroupBackground = colorValue;
							break;
						case "ButtonText":
							newClr.ButtonText = colorValue;
							break;
						case "SegmentSelectBackground":
							newClr.SegmentSelectBackground = colorValue;
							break;
						case "SegmentSelectText":
							newClr.SegmentSelectText = colorValue;
							break;
						case "SliderBackground":
							newClr.SliderBackground = colorValue;
							break;
						case "SliderThumb":
							newClr.SliderThumb = colorValue;
							break;
						case "DlgBackground":
							newClr.DlgBackground = colorValue;
							break;
						case "DlgText":
							newClr.DlgText = colorValue;
							break;
						case "DlgSeparator":
							newClr.DlgSeparator = colorValue;
							break;
						case "ListGroupHeaderBackground":
							newClr.ListGroupHeaderBackground = colorValue;
							break;
						case "ListGroupHeaderText":
							newClr.ListGroupHeaderText = colorValue;
							break;
						case "GroupHeaderBackground":
							newClr.GroupHeaderBackground = colorValue;
							break;
						case "GroupHeaderText":
							newClr.GroupHeaderText = colorValue;
							break;
						case "VisibleListSeparator":
							newClr.VisibleListSeparator = colorValue;
							break;
						case "SearchBackground":
							newClr.SearchBackground = colorValue;
							break;
						case "SliderLeftBar":
							newClr.SliderLeftBar = colorValue;
							break;
						case "SliderRightBar":
							newClr.SliderRightBar = colorValue;
							break;
						case "Text":
							newClr.Text = colorValue;
							break;
					}
				}
				ColorSchemes.Add(newClr);
			}
		}

		/// <summary>
		/// Picks the first scheme whose name matches. An unknown or empty name keeps the current
		/// colors.
		/// </summary>
		private void ChangeToSavedColorScheme()
		{
			string schemeName = getSetting("ColorScheme", "");
			Console.WriteLine("color Scheme: {0}", schemeName);
			if (schemeName != "")
			{
				AppColors clr = ColorSchemes.Find(x => x.SchemeName == schemeName);
				if (clr != null)
					Colors = clr;
			}
		}

		/// <summary>
		/// Trims, then parses. For example, " 12 " gives 12, while "" or "x" gives 0.
		/// </summary>
		private int IntVal(string s)
		{
			int result = 0;
			s = s.Trim();
			if (s == "")
				s = "0";
			if (!int.TryParse(s, out result))
				result = 0;
			return (result);
		}
	}
}
