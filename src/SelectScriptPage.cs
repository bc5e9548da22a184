/*
 * Serves two modes of one page: choosing which stored script to load, and managing scripts by
 * creating, uploading and deleting them. The list comes from the "LocalScripts" setting, which
 * AppData.GetLocalScriptsAndTitles refreshes, and every reload through LoadAvailableScripts clears
 * the current selection. In select mode, tapping a row loads that script at once. In maintenance
 * mode a tap only records the selection that the toolbar actions then use. Create and Rename go
 * through the inherited PromptForText popup, whose result arrives in PopupIsComplete keyed by the
 * popup ID, and uploads and web creation may move the local script folder to an ID the server
 * returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace Theatre
{
	public class SelectScriptPage : RightMenuWithPopupsPage
    {
		AppData Ad = AppData.Instance;
        /// <summary>
        /// Set by the constructor to the newest instance; SelectScriptCell reads its ScreenWidth
        /// while building rows.
        /// </summary>
        public static SelectScriptPage CurrentSelect;

		ListView SelectScriptListView;
        ProductionData Pd;
		/// <summary>
		/// Fixed in the constructor; it decides the tips page, title, row tap behaviour, bottom
		/// download bar and toolbar buttons.
		/// </summary>
		bool MaintananceMode;
        /// <summary>
        /// Filled by tapping a row in maintenance mode and cleared by every list reload.
        /// </summary>
        string SelectedScriptName;
        string SelectedScriptID;

        int ToolbarHeight;  // if adding buttons to two levels change the toolbarHeight and bottomMenuHeight in appdata


        ActivityIndicator ActIndicator;

        Button BtnSampleScript;

		public SelectScriptPage(bool maintMode)
		{
            if (Device.OS == TargetPlatform.iOS)
            {
				ToolbarHeight = 40;
            } else {
				ToolbarHeight = 40;
            }

            CurrentSelect = this;
            Pd = Ad.Performance;
			MaintananceMode = maintMode;
			if (MaintananceMode) {
				SetupPageTips(AppData.Instance.IsMyLines ? "H_ML_ScriptMaintenance.htm" : "H_SP_ScriptMaintenance.htm");
			} else {
				SetupPageTips(AppData.Instance.IsMyLines ? "H_ML_SelectScript.htm" : "H_SP_SelectScript.htm");
            }
			Title = maintMode ? "Manage Scripts" : "Select Script";

            SelectScriptListView = new ListView { RowHeight = 40 };
            SelectScriptListView.BackgroundColor = App.TextBackground;
			SelectScriptListView.ItemTemplate = new DataTemplate(typeof(SelectScriptCell));
            SelectScriptListView.ItemSelected += (sender, e) =>
            {
                // In select mode the tapped script is loaded and the menu caption updated; then
                // the view menu opens when IsMyLines is set, and otherwise an alert confirms the
                // load.
                if (!MaintananceMode) {
					AvailScriptInfo selectedScript = (AvailScriptInfo)e.SelectedItem;
					Ad.LoadScript(selectedScript.ID, selectedScript.Name);
					Ad.MainMenu.ChangeSelectedScript(selectedScript.Name);
                    if (Ad.IsMyLines) {
						AppData.Instance.MainMenu.Selected("mnuView");
                    } else {
						DisplayAlert(selectedScript.Name, "Script Loaded", "OK");
                    }
                } else {
                    // Maintenance mode only remembers the row; nothing is loaded until a toolbar
                    // action uses it.
                    AvailScriptInfo selectedScript = (AvailScriptInfo)e.SelectedItem;
                    // save scriptID
                    SelectedScriptName = selectedScript.Name;
                    SelectedScriptID = selectedScript.ID;
                }

			};


            ActIndicator = new ActivityIndicator
            {
                IsVisible = false,
                IsRunning = false,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Scale = 2.0
            };




            RelativeLayout DetailLayout = new RelativeLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.TextBackground
            };


            // Height reserved at the bottom for the download hint and link; it stays 0 in
            // maintenance mode, so there the list reaches down to the toolbar.
            int goToDownloadScriptHeight = 0;
            if (!MaintananceMode)
            {
                goToDownloadScriptHeight = 80;  // add download script bar at bottom

                var downloadMessage = new Label()
                {
                    HorizontalTextAlignment = TextAlignment.Center,
                    LineBreakMode = LineBreakMode.MiddleTruncation,
                    Text = "Use 'Download Script' for web imported scripts",
                    VerticalOptions = LayoutOptions.StartAndExpand

                };

                // Positions are computed from the parent's height at layout time; with a parent
                // 600 high, a toolbar of 40 and this bar of 80, the hint starts at 600 - 40 - 80 +
                // 5 = 485.
                DetailLayout.Children.Add(downloadMessage,
                                Constraint.Constant(0),
                                Constraint.RelativeToParent((parent) => { return parent.Height - ToolbarHeight - goToDownloadScriptHeight + 5; }),
                                Constraint.RelativeToParent((parent) => { return parent.Width; }),
                                Constraint.Constant(80));


                var downloadScriptLink = new Button()
                {
                    Text = "Go To Download Script",
                    Command = new Command(() => {
                        Ad.MainMenu.Selected("mnuDownload");
                    }
                    ),

                };
                Utils.FormatButton(downloadScriptLink, App.TextBackground);

                // With the same numbers the link sits at 600 - 40 - 40 = 520, in the lower half of
                // the reserved bar.
                DetailLayout.Children.Add(downloadScriptLink,
                                Constraint.Constant(0),
                                Constraint.RelativeToParent((parent) => { return parent.Height - ToolbarHeight - (goToDownloadScriptHeight / 2); }),
                                Constraint.RelativeToParent((parent) => { return parent.Width; }),
                                Constraint.Constant(40));

            }

            // The list fills the page from the top down to the reserved areas: 600 - 40 - 80 = 480
            // high in select mode and 560 in maintenance mode.
            DetailLayout.Children.Add(SelectScriptListView,
								Constraint.Constant(0),
								Constraint.Constant(0),
								Constraint.RelativeToParent((parent) => { return parent.Width; }),
                                Constraint.RelativeToParent((parent) => { return parent.Height - ToolbarHeight - goToDownloadScriptHeight; }));

			if (MaintananceMode)
			{
				// The spinner is added only in maintenance mode, where uploads show it; its
				// constraints place its top-left corner at the centre of the parent.
				DetailLayout.Children.Add(ActIndicator,
									Constraint.RelativeToParent((p) => { return p.Width / 2; }),
									Constraint.RelativeToParent((p) => { return p.Height / 2; }));
			}




			// second level buttons - am appending the login/Loaded text to these buttons, so need extra height
			RelativeLayout detailToolBar = null;

			detailToolBar = GetMaintenanceToolBar();

			if (detailToolBar != null)
			{
				// The toolbar takes the last ToolbarHeight units of the page, starting at 560 for
				// a parent 600 high.
				DetailLayout.Children.Add(detailToolBar,
						Constraint.Constant(0),
						Constraint.RelativeToParent((parent) => { return parent.Height-ToolbarHeight; }),
						Constraint.RelativeToParent((parent) => { return parent.Width; }),
						Constraint.Constant(ToolbarHeight));
			}


            // Every resize rebuilds the rows and sets the row height; see sizeChanged.
            DetailLayout.SizeChanged += sizeChanged;

            DetailArea = DetailLayout;
        }


        RelativeLayout GetSelectToolBar()
        {
            RelativeLayout ButtonsLayout = null;

            return ButtonsLayout;
        }

        /// <summary>
        /// Builds the bottom button bar, whose contents depend on MaintananceMode: Create, Upload
        /// and Delete side by side in maintenance mode, and otherwise only the sample-script
        /// button, whose visibility LoadAvailableScripts sets later.
        /// </summary>
        RelativeLayout GetMaintenanceToolBar() { 
			BtnSampleScript = new Button()
			{
				Text = "Show Sample Script - " + Ad.SampleScriptName,
				IsEnabled = true,
				BackgroundColor = App.TextBackground,
				Command = new Command(() =>
				{
					ShowSampleScript();
				})
			};

			var BtnCreate = new Button()
			{
				Text = "Create",
				IsEnabled = true,
				BackgroundColor = App.TextBackground,
				Command = new Command(() =>
				{
					CreateScript();
				})
			};

			var BtnUpload = new Button()
			{
				Text = "Upload",
				IsEnabled = true,
				BackgroundColor = App.TextBackground,
				Command = new Command(() =>
				{
					UploadScript();
				})
			};

			var BtnRename = new Button()
			{
				Text = "Rename",
				IsEnabled = true,
				BackgroundColor = Color.White,
				TextColor = App.MenuBackGround,
				Command = new Command(() =>
				{
					RenameScript();
				})
			};

			var BtnDelete = new Button()
			{
				Text = "Delete",
				IsEnabled = true,
				BackgroundColor = App.TextBackground,
				Command = new Command(() =>
				{
					DeleteScript();
				})
			};

			var BdnRefresh = new Button()
			{
				Text = "Refresh",
				IsEnabled = true,
				BackgroundColor = Color.White,
				TextColor = App.MenuBackGround,
				Command = new Command(() =>
				{
					RefreshScripts();
				})
			};


			// formatting and layout
			BtnCreate.BackgroundColor = App.TextBackground;
			BtnUpload.BackgroundColor = App.TextBackground;
			BtnRename.BackgroundColor = App.TextBackground;
			BtnDelete.BackgroundColor = App.TextBackground;
			BdnRefresh.BackgroundColor = App.TextBackground;

			BtnSampleScript.BackgroundColor = App.TextBackground;

			Utils.FormatButton(BtnCreate, App.TextBackground);
			Utils.FormatButton(BtnUpload, App.TextBackground);
			Utils.FormatButton(BtnRename, App.TextBackground);
			Utils.FormatButton(BtnDelete, App.TextBackground);
			Utils.FormatButton(BdnRefresh, App.TextBackground);
			Utils.FormatButton(BtnSampleScript, App.TextBackground);

			RelativeLayout ButtonsLayout = new RelativeLayout()
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = App.TextBackground,
				HeightRequest = ToolbarHeight
			};


			// buttons for select game - start and configure
			ButtonsLayout.HeightRequest = ToolbarHeight;

			if (MaintananceMode)
			{
				Ad.AddButtonBarItem(ButtonsLayout, BtnCreate, 0, 0, 3, 1);
				Ad.AddButtonBarItem(ButtonsLayout, BtnUpload, 1, 0, 3, 1);
				Ad.AddButtonBarItem(ButtonsLayout, BtnDelete, 2, 0, 3, 1);
			}
            else
            {
                Ad.AddButtonBarItem(ButtonsLayout, BtnSampleScript, 0, 0, 1,1);
            }

            return ButtonsLayout;
        }


        /// <summary>
        /// Refreshes the LocalScripts setting from disk before reading it, so scripts added or
        /// removed elsewhere appear; the reload also clears any selection.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();


            // force refresh local scripts
            Ad.GetLocalScriptsAndTitles();

            SelectScriptListView.ItemsSource = await LoadAvailableScripts();
        }


      
        /// <summary>
        /// Assigns the template again as well, so the cells are recreated and pick up the current
        /// width.
        /// </summary>
        async private void RefreshScripts()
        {
            SelectScriptListView.ItemsSource = await LoadAvailableScripts();
            SelectScriptListView.ItemTemplate = new DataTemplate(typeof(SelectScriptCell));
        }

        private void RenameScript()
        {
            System.Console.WriteLine("RenameScript");

            if(SelectedScriptID == "")
            {
                DisplayAlert("Rename Script", "No script selected!", "OK");
            } else
            {
                // Opens the popup with ID "Rename", prefilled with the current name, and passes
                // ValidateScriptName as the check for the entered name; the move itself happens in
                // PopupIsComplete.
                PromptForText("Rename", SelectedScriptName, "Enter New Name", 1, 133, new FunctionOneStringParameter (ValidateScriptName), 'T' );
            }
        }


        private void CreateScript()
        {
            System.Console.WriteLine("CreateScript");

            // Uses the same popup as rename, but with ID "Create" and an empty starting text.
            PromptForText("Create", "", "Enter Script", 1, 133, new FunctionOneStringParameter (ValidateScriptName), 'T');
        }

		/// <summary>
		/// SetupDemoScript is followed by a fresh scan of local scripts, and the reload hides the
		/// sample button once the sample ID is listed.
		/// </summary>
		async void ShowSampleScript()
		{
            Ad.SetupDemoScript();
            // force refresh local scripts
            Ad.GetLocalScriptsAndTitles();

            SelectScriptListView.ItemsSource = await LoadAvailableScripts();
        }

        private async void DeleteScript()
        {
            Console.WriteLine("DeleteScript: \n{0}\n{1}\nCurrent:  {2}\nSelected: {3}", Ad.scriptBasePath, Ad.fullScriptPath, Ad.scriptID, SelectedScriptID);

            if (SelectedScriptID == "")
            {
                DisplayAlert("Delete Script", "No script selected!", "OK");
            }
            else
            {
                // Awaited, so nothing is deleted unless the user picks "Yes".
                bool delete = await DisplayAlert("Delete Script", "Are you sure you want to delete the selected Script?\n" + SelectedScriptName, "Yes", "No");
                if (delete)
                {

                    string fileScriptPath = Ad.scriptBasePath + "/" + SelectedScriptID;    

                    System.Console.WriteLine("Delete Script id: "+ fileScriptPath +" - "+ SelectedScriptID);

                    // Removes the whole script folder with all its files; if it held the loaded
                    // script, the current ID, title and menu caption are cleared so nothing still
                    // points at the removed folder.
                    Directory.Delete(fileScriptPath, true);
                    if(Ad.scriptID.Equals(SelectedScriptID))
                    {
                        Ad.scriptID = "";
                        Ad.scriptTitle = "";
                        Ad.MainMenu.ChangeSelectedScript("");
                    }

                    // force refresh local scripts
                    Ad.GetLocalScriptsAndTitles();

					SelectScriptListView.ItemsSource = await LoadAvailableScripts();
				}
            }

        }


        /// <summary>
        /// Returns true only for a trimmed, non-blank name that has no invalid file-name characters
        /// and whose folder does not yet exist under scriptBasePath. Each failure shows its own
        /// alert and returns false.
        /// </summary>
        private bool ValidateScriptName(string name)
        {
            name = name.Trim();
            if (name == "")
            {
                DisplayAlert("Script Name", "Name cannot be blank!", "OK");
                return false;
            }

            // The platform's invalid file-name characters plus an explicit set, so the check does
            // not depend only on the platform's list.
            List<char> invalidFileCharacters = new List<char>(Path.GetInvalidFileNameChars());
            char[] vChar = { '/', '?', '<', '>', '\\', ':', '*', '|', '"', '^' };                       // added '/', '?', '<', '>', ':', '*', '|', '"' '^'
            invalidFileCharacters.AddRange(vChar);

            int index = name.IndexOfAny(invalidFileCharacters.ToArray());
            if (index >= 0)
            {
                // The position is 1-based: for "Act:1" the colon is at index 3 and the message
                // reports position 4; note the format arguments put the character in {1} and the
                // position in {0}.
                string errStr = string.Format("Invalid chararacter '{1}' at position {0}", index + 1, name[index]);

                DisplayAlert("Script Name", errStr, "OK");
                return false;
            }

            // Checks the trimmed name as a folder name, which is exactly the folder that Rename
            // later moves the script to.
            string fileScriptPath = String.Format("{0}/{1}", Ad.scriptBasePath, name);

            if (Directory.Exists(fileScriptPath))
            {
                DisplayAlert("Script Name", "Name already exists!", "OK");
                return false;
            }
            return true;
        }

        // upload utility functions
        string GetFileAsEncodedString(string scriptID, string fileName)
        {
            // Returns "" when the file is missing, and the upload sends that empty string as the
            // parameter; otherwise the whole file is read into memory and returned as Base64.
            string encodedScript = "";
            string filePath = String.Format("{0}/{1}/{2}", Ad.scriptBasePath, scriptID, fileName);

            if (File.Exists(filePath))
            {
                // encode file as base 64
                using (FileStream fs = new FileStream(filePath, FileMode.Open))
                {
                    Byte[] data = new Byte[fs.Length];
                    fs.Read(data, 0, (int)fs.Length);

                    encodedScript = System.Convert.ToBase64String(data);
                }
            }
            return encodedScript;
        }


        /// <summary>
        /// An upload needs a stored UserID; without one the user can jump to web setup, and the
        /// method returns in either case.
        /// </summary>
        async void UploadScript()
        {
 

			if (Ad.getSetting("UserID", "").Equals(""))
            {
                bool OpenWeb = await DisplayAlert("Error", "You must register on web to Upload Script. Register now?", "Yes", "No");
                if (OpenWeb)
                {
                    Ad.MainMenu.Selected("mnuWebSetup");
                }
                return;
            }


            if (SelectedScriptID == "")
            {
                await DisplayAlert("Upload Script", "No script selected!", "OK");
                return;
            } else
            {
                // POST parameter FileSDB - Script.sdb, sent only for scripts without an owner, otherwise ""
                // POST parameter FileSupport - entire contents of ScriptData.Txt. If ScriptData.txt does not exist then send ""



				string ScriptOwner = DownloadScriptPage.GetOwnerIdFromScriptId(SelectedScriptID);

				System.Console.WriteLine("ScriptOwner: [{0}]", ScriptOwner);

                try
                {
                    // Check for Internet Access
                    if (Ad.InternetIsAvailable())
                    {
                        WebAccess wa = AppData.Instance.webAccess;
                        wa.SetupNewServiceCall("UploadScriptFile", this);                   // async service          
                        wa.AddParam("UserID", Ad.getSetting("UserID", ""));
                        wa.AddParam("ScriptID", SelectedScriptID);

                        string fileContents = "";
                        string supportContents = "";

                        if(ScriptOwner == "")
                        {
							fileContents = GetFileAsEncodedString(SelectedScriptID, "Script.sdb");
							System.Console.WriteLine("encode Size:"+fileContents.Length);
						} else {
							fileContents = "";
						}

						supportContents = GetFileAsEncodedString(SelectedScriptID, "ScriptData.txt");

						wa.AddParam("FileSDB", fileContents);
                        wa.AddParam("FileSupport", supportContents);

                        // The spinner runs only during the post; the catch block below hides it
                        // again if the post throws.
                        ActIndicator.IsVisible = true;
                        ActIndicator.IsRunning = true;
                        bool FuncResult = await wa.PostData();
                        ActIndicator.IsVisible = false;
                        ActIndicator.IsRunning = false;

                        // When PostData returns false, the user sees no message.
                        if (FuncResult)
                        {
                            // * Post returns a resultCode and resultMsg - resultMessage contains return messages
                            // * resultMessage is either error text or the ScriptID

                            string resultCode = wa.GetResultValue("Result");
                            string URLResp = wa.GetResultValue("StringVal");
                            System.Console.WriteLine("\nCloud Script ID: [{0}] -->  [{1}]", SelectedScriptID, URLResp);

                            if (resultCode == "OK")
                            {
                                    // if URLResp and this selectedScriptID are NOT the same we need to change the local files
                                if(URLResp != SelectedScriptID) {
									// The folder is renamed before the success alert, and the list
									// reload inside ChangeScriptToProductionId clears the
									// selection.
									ChangeScriptToProductionId(SelectedScriptID, URLResp);
								}

								DisplayAlert("Upload", "Script successfully uploaded", "OK");
							}
							else
							{
								// Any result other than "OK" is shown as the alert text unchanged.
								DisplayAlert("Upload", resultCode, "OK");
							}
						}
                      }
                    else
                    {
                        await DisplayAlert("Upload problem", "Internet is not available", "OK");
                    }
                }
                catch (Exception ex)
                {
                    ActIndicator.IsVisible = false;
                    ActIndicator.IsRunning = false;

                    await DisplayAlert("Connection Error", ex.ToString(), "OK");
                }
            }
        }

        /// <summary>
        /// Runs after a PromptForText popup closes; PopupId is the first argument given to
        /// PromptForText, so "Create" and "Rename" come from CreateScript and RenameScript, and any
        /// other ID is ignored.
        /// </summary>
        override async public void PopupIsComplete()
        {
            Console.WriteLine("\nPopupComplete CloseType:{0} ID:{1} Text:{2}", PopupCloseType, PopupId, PopupSelText);
            if (PopupCloseType != PopupResult.Ok)
            {
                // Not clicking OK on pop-up so just exit
				return;
			}
            switch (PopupId)
            {
                case "Create":
                    // downloadPage has the creation of local files from web
                    Console.WriteLine("Create to :"+PopupSelText);
                    string newScriptTitle = PopupSelText.Trim();

                    if (Ad.appType == "002")                        // SP implies creation of new production on web
                    {
                        // The web creation is not awaited, so this method returns before the new
                        // production exists locally.
                        CreateNewProduction(newScriptTitle);
                    }
                    else                                            // ML
                    {
                        Console.WriteLine("Create Script Button:" + newScriptTitle);

                        // Passes the title where the web path passes the server's ID, so a locally
                        // created script uses its title as its ID, and then the editor menu opens.
                        Ad.SetupNewScript(newScriptTitle, "");
                        Ad.MainMenu.ChangeSelectedScript(newScriptTitle);
                        Ad.MainMenu.Selected("mnuEditScript");
                    }

                    break;

				case "Rename":
					Console.WriteLine("Rename to :" + PopupSelText);
					string renameScriptTitle = PopupSelText.Trim();

                    string fileScriptSourcePath = String.Format("{0}/{1}", Ad.scriptBasePath, SelectedScriptID);
                    string fileScriptTargetPath = String.Format("{0}/{1}", Ad.scriptBasePath, renameScriptTitle);

                    Console.WriteLine("Src:  "+fileScriptSourcePath);
					Console.WriteLine("Targ: " + fileScriptTargetPath);

					// Moves the folder named by the selected ID to one named by the new title, so
					// after a rename the script's ID is that title; ValidateScriptName has already
					// checked that no folder with that name exists. The list is then reloaded from
					// the folders on disk rather than from the LocalScripts setting.
					Directory.Move(fileScriptSourcePath, fileScriptTargetPath);

					// force refresh of list
                    SelectScriptListView.ItemsSource = await LoadScriptFolders();

                    break;


            }



        }

        /// <summary>
        /// Asks the server to create a production named title. On "OK" the returned ID becomes the
        /// local script's ID, the local list is rescanned, the script is loaded and the editor
        /// opens. A non-OK result, missing internet and any exception each end in an alert.
        /// </summary>
        private async void CreateNewProduction(string title)
        {
            try
            {
                // Check for Internet Access
                if (Ad.InternetIsAvailable())
                {
                    WebAccess wa = AppData.Instance.webAccess;
                    wa.SetupNewServiceCall("CreateNewProduction", this);                   // async service
					wa.AddParam("UserID", Ad.getSetting("UserID", ""));
					wa.AddParam("ProductionName", title);

                    ShowActivity(true);
                    bool FuncResult = await wa.PostData();
                    ShowActivity(false);

                    if (FuncResult)
                    {
                        // * Post returns a resultCode and resultMsg - resultMessage contains return messages
                        // * resultMessage is either error text or the ScriptID

                        string resultCode = wa.GetResultValue("Result");

                        if (resultCode.Equals("OK"))
                        {
                            string newScriptsId = wa.GetResultValue("StringVal");

							System.Console.WriteLine(newScriptsId + " -> " + title);

                            Ad.SetupNewScript(newScriptsId, title);
                            Ad.GetLocalScriptsAndTitles();
                            Ad.MainMenu.ChangeSelectedScript(title);
                            Ad.LoadScript(newScriptsId, title);

                            Ad.MainMenu.Selected("mnuEditScript");

                        }
                        else
                        {
                            await DisplayAlert("Error", resultCode, "OK");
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
            // Reached on every path, including after an exception, so the activity display is
            // always turned off at the end.
            ShowActivity(false);

        }


      
        /// <summary>
        /// Clears the selection first, so after any reload the maintenance actions wait for a new
        /// tap.
        /// </summary>
        private async Task<List<AvailScriptInfo>> LoadAvailableScripts()
		{
            SelectedScriptID = "";
            SelectedScriptName = "";

			// NOTE: This version sorts the list of scripts

            bool sampleScriptExists = false;

			List<AvailScriptInfo> items = new List<AvailScriptInfo>();
            string localScripts = Ad.getSetting("LocalScripts", "");
            if (localScripts != "")
            {
                string[] delimiterBigSep = { "~~~" };
                // Each entry has the form "id~~~name", and splitting into at most two parts keeps
                // any later "~~~" inside the name: "abc~~~My Play" gives ID "abc" and Name "My
                // Play". An entry without the separator is skipped.
                List<string> scripts = JsonConvert.DeserializeObject<List<string>>(localScripts);

                foreach (string script in scripts)
                {
                    var scriptDetails = script.Split(delimiterBigSep, 2, StringSplitOptions.None);
                    if (scriptDetails.Count() > 1)
                    {
				 		AvailScriptInfo info = new AvailScriptInfo();
				        info.ID = scriptDetails[0];
						info.Name = scriptDetails[1];

						items.Add(info);

                        // check if sample script is present
                        if(info.ID == Ad.SampleScriptId){
                            sampleScriptExists = true;
                        }
                    }

                }

            }

            // The sample button is hidden while the sample script is installed and shown again
            // once it is deleted.
            BtnSampleScript.IsVisible = !sampleScriptExists;


			// Sorted by display name, not by ID.
			return items.OrderBy(scr => scr.Name).ToList();
        }



    
        // Lists the script folders on the device that contain a Script.sdb file.
private async Task<List<AvailScriptInfo>> LoadScriptFolders()
{
            SelectedScriptID = "";
            SelectedScriptName = "";

            IEnumerable<AvailScriptInfo> dirNamesEnum = default(IEnumerable<AvailScriptInfo>);
            string directoryPath = Ad.scriptBasePath;

            try
            {
                // Folders ending in ".__override__" are skipped, and for each remaining path the
                // text after the last "/" is both the ID and the Name, so names here equal folder
                // names.
                dirNamesEnum = Directory.EnumerateDirectories(directoryPath).Where(dir => !dir.EndsWith(".__override__"))
                                        .Select(dir => new AvailScriptInfo
                                        {
                                            ID = dir.Substring(dir.LastIndexOf("/") + 1),
                                            Name = dir.Substring(dir.LastIndexOf("/") + 1)
                                        });
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }


            List<AvailScriptInfo> list = dirNamesEnum.ToList();

            foreach (AvailScriptInfo dirInfo in list)
            {
                string path = directoryPath + "/" + dirInfo.ID + "/Script.sdb";
                // Only the folders holding Script.sdb pass the filter at the end.
                dirInfo.ContainsScript = File.Exists(path);

                Console.WriteLine("Exists: " + dirInfo.ContainsScript.ToString()+" - "+ dirInfo.ID);


            }

            return list.Where(dirInf => dirInf.ContainsScript == true).ToList();
        }


        /// <summary>
        /// Returns false only when the last path segment is exactly ".__override__".
        /// </summary>
        bool IsScriptDir(string Dir)
		{
            if (".__override__" == Dir.Substring(Dir.LastIndexOf("/") + 1))
            {
                return false;
            }

            return true;
		}

        /// <summary>
        /// Clears the current script first if it is the one being moved, so nothing points at the
        /// old folder.
        /// </summary>
        async private void ChangeScriptToProductionId(string origScriptId, string newScriptId)
        {
            // clear current
            Console.WriteLine("\n  ChangePropductionID: [{0}] -> [{1}]", origScriptId, newScriptId);

            if (Ad.scriptID.Equals(origScriptId))
            {
                Ad.scriptID = "";
                Ad.scriptTitle = "";
                Ad.MainMenu.ChangeSelectedScript("");
            }

            string origScriptFile = Path.Combine(Ad.scriptBasePath, origScriptId);
            string newScriptFile = Path.Combine(Ad.scriptBasePath, newScriptId);

            // move the folder - though better would be to delete it from deviece and re-download. 
            if (!Directory.Exists(newScriptFile))
            {
                // The folder moves only when no folder with the new ID already exists; otherwise
                // both are left as they are.
                Directory.Move(origScriptFile, newScriptFile);
            }

            // force refresh local scripts
            Ad.GetLocalScriptsAndTitles();

            SelectScriptListView.ItemsSource = await LoadAvailableScripts();
        }


        /// <summary>
        /// Clearing and restoring ItemsSource makes the list build its rows again, and each new
        /// SelectScriptCell checks the width in its constructor. Below ScreenWidthForTwoLineSelect,
        /// rows become 60 high to fit the stacked name and ID; otherwise they are 40.
        /// </summary>
        void sizeChanged(object sender, EventArgs ev)
        {
            Console.WriteLine("SizeChanged:  SELECT SCRIPT : {0}", ScreenWidth);

            var ls = SelectScriptListView.ItemsSource;
			SelectScriptListView.ItemsSource = null;
			SelectScriptListView.ItemsSource = ls;

            SelectScriptListView.RowHeight = ScreenWidth < Ad.ScreenWidthForTwoLineSelect ? 60 : 40;

		}

	}

}
