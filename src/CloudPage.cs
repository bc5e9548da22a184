/*
 * Shows a local timestamp beside a cloud timestamp for the script, production and master data, and
 * offers buttons that move these data sets between the device and the cloud service. The
 * constructor builds a RelativeLayout of label rows and button rows and wires each button's
 * Command to a handler. Most handlers confirm with the user, then hand the work to a new
 * CloudAccess bound to this page. The other methods call the service directly through
 * Ad.webAccess: each uses the UserID setting, adds parameters, awaits PostData, reads the "Result"
 * value and reports through alerts. Downloaded data flows through ProcessDownloadedDataFiles into
 * files under Ad.scriptBasePath, and the matching data objects are then reloaded. StatusLabel
 * names the running operation and is cleared when it ends.
 */
namespace Theatre {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;
	using Xamarin.Forms;
	using System.IO;
	using Newtonsoft.Json;


	/// <summary>
	/// The page content is assigned to DetailArea at the end of the constructor, wrapped in a
	/// ScrollView, so the fixed-position rows below it can scroll.
	/// </summary>
	public class CloudPage : RightMenuWithPopupsPage {

		/// <summary>
		/// App-wide singleton that supplies settings, paths, the web access object and the loaded
		/// data sets.
		/// </summary>
		private AppData Ad = AppData.Instance;

		/// <summary>
		/// Timestamp cells, two per data set. They start as "Checking..." and are overwritten by
		/// GetLocalTimestamps (local column) and DisplayCoudTimeStamps (cloud column).
		/// </summary>
		private Label ScriptLocalLabel;
		private Label ScriptCloudLabel;
		private Label PerfLocalLabel;
		private Label PerfCloudLabel;
		private Label MasterLocalLabel;
		private Label MasterCloudLabel;

		/// <summary>
		/// Row height for the three timestamp rows. The constructor resets it to 29 on large
		/// tablets and 50 elsewhere before any row is built; MakeLineLayout reads it, so it must be
		/// set before MakeLineLayout is called.
		/// </summary>
		private int TimestampHeight = 30;
		/// <summary>
		/// Red text naming the current operation; set before a cloud call and emptied afterwards.
		/// </summary>
		private Label StatusLabel;

		private Button BtnUploadProduction;
		private Button BtnDownloadProduction;
		private Button BtnMasterUpload;
		private Button BtnMasterDownload;
		private Button BtnPublish;
		private Button BtnSynch;
		private Button BtnCopyAllToCloud;
		private Button BtnDownloadStages;
		private RelativeLayout FullLayout;

		/// <summary>
		/// References taken from AppData in the constructor; later methods work through these
		/// cached references rather than re-reading Ad.
		/// </summary>
		private MasterData Md;
		private ProductionData Pd;
		private Script Sd;
		private RightMenuWithPopupsPage BasePage;

		public CloudPage () {
			BasePage = this;

			Md = Ad.Master;
			Sd = Ad.script;
			Pd = Ad.Performance;

			// Must run before the MakeLineLayout calls below, because those calls size the
			// timestamp cells from this value.
			TimestampHeight = (Ad.DeviceLevel == DeviceType.LargeTablet) ? 29 : 50;

			System.Console.WriteLine("Base: \n" + Ad.scriptBasePath);
			System.Console.WriteLine("PurchasedScriptPage  constructor");
			this.Title = "Cloud Checking";


			ScriptLocalLabel = new Label () { Text = "Checking...", TextColor = App.MenuBackGround };
			ScriptCloudLabel = new Label () { Text = "Checking...", TextColor = App.MenuBackGround };

			PerfLocalLabel = new Label () { Text = "Checking...", TextColor = App.MenuBackGround };
			PerfCloudLabel = new Label () { Text = "Checking...", TextColor = App.MenuBackGround };

			MasterLocalLabel = new Label () { Text = "Checking...", TextColor = App.MenuBackGround };
			MasterCloudLabel = new Label () { Text = "Checking...", TextColor = App.MenuBackGround };


			Label localLabel = new Label () { Text = "Local", TextColor = App.MenuBackGround };
			Label cloudLabel = new Label () { Text = "Cloud", TextColor = App.MenuBackGround };
			Label scriptLabel = new Label () { Text = "Script", TextColor = App.MenuBackGround };
			Label performanceLabel = new Label () { Text = "Production", TextColor = App.MenuBackGround };
			Label masterLabel = new Label () { Text = "Master ", TextColor = App.MenuBackGround };

			FullLayout  = new RelativeLayout {
				VerticalOptions = LayoutOptions.FillAndExpand, 
				HorizontalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = App.MenuText,
			};

			// Index 0 is the column header row; indexes 1 to 3 are the script, production and
			// master rows.
			RelativeLayout[] lineArray = new RelativeLayout[4];

			// The header row has no row-name column, so col1 is null and MakeLineLayout adds only
			// the two column titles.
			lineArray[0] = MakeLineLayout(null, localLabel, cloudLabel);
			lineArray[1] = MakeLineLayout(scriptLabel, ScriptLocalLabel, ScriptCloudLabel);
			lineArray[2] = MakeLineLayout(performanceLabel, PerfLocalLabel, PerfCloudLabel);
			lineArray[3] = MakeLineLayout(masterLabel, MasterLocalLabel, MasterCloudLabel);

			// The header is pinned at y=3 with a fixed height of 29, whatever the device type.
			FullLayout.Children.Add(lineArray[0], Constraint.Constant(0), Constraint.Constant(3), Constraint.RelativeToParent((parent) => {
				return parent.Width;
					}), Constraint.Constant(29));

			// Data rows are stacked at TimestampHeight*(i-1)+33. With 50 they sit at 33, 83 and
			// 133; with 29 they sit at 33, 62 and 91, just under the header that ends at 32.
			for (int i=1 ; i<=3 ; i++) {
				FullLayout.Children.Add(lineArray[i], Constraint.Constant(0), Constraint.Constant((TimestampHeight * (i - 1))+33), Constraint.RelativeToParent((parent) => {
					return parent.Width;
						}), Constraint.Constant(TimestampHeight));
			}


			// Shows "N/A" until the first operation writes a status.
			StatusLabel = new Label {
				Text = "N/A",
				TextColor = Color.Red,
			};

			Image btnDownload = new Image {
				Source = "Download.png",
			};

			Image btnUpload = new Image {
				Source = "Upload.png",
			};


			// Each Command calls its handler without awaiting it; the handlers are async void and
			// run their own confirmation dialogs.
			BtnUploadProduction = new Button {
				Text = "Upload Production",
				Command = new Command (() => { UploadProduction(); }),
			};


			BtnDownloadProduction = new Button {
				Text = "Download Production",
				Command = new Command (() => { DownloadProduction(); }),
			};

			BtnMasterDownload = new Button {
				Text = "Download Contacts",
				Command = new Command (() => { DownloadContacts(); }),
			};


			BtnMasterUpload = new Button {
				Text = "Upload Contacts",
				Command = new Command (() => { UploadMaster(); }),
			};


			BtnPublish = new Button {
				Text = "Update Actor Scripts",
				Command = new Command (() => { PublishScript(); }),
			};

			BtnDownloadStages = new Button {
				Text = "Download Stages",
				Command = new Command (() => { DownloadStages(); }),
			};


			BtnSynch = new Button {
				Text = "Merge Local Changes",
				Command = new Command (() => { SynchronizeLocalAndCloud(); }),
			};


			BtnCopyAllToCloud = new Button {
				Text = "Copy All To Cloud",
				Command = new Command (() => { CopyAllFilesToCloud(); }),
			};

			// The two images are each a quarter of the width wide, starting at width/8 and
			// 5*width/8, so they sit centred over the left and right halves. They move down 20
			// when DeviceLevel is below LargeTablet in the enum order; a null height keeps each
			// image's natural size.
			FullLayout.Children.Add(btnDownload, Constraint.RelativeToParent((parent) => {
				return (parent.Width / 8);
			}), Constraint.Constant(140+(Ad.DeviceLevel<DeviceType.LargeTablet ? 20 : 0)), Constraint.RelativeToParent((parent) => {
				return (parent.Width / 4);
			}), null);

			FullLayout.Children.Add(btnUpload, Constraint.RelativeToParent((parent) => {
				return (parent.Width / 8)*5;
			}), Constraint.Constant(140+(Ad.DeviceLevel<DeviceType.LargeTablet ? 20 : 0)), Constraint.RelativeToParent((parent) => {
				return (parent.Width / 4);
			}), null);


			// The buttons form two columns: the left at x=5, the right at width/2+5, each
			// width/2.2 wide and 30 high. Rows are 40 apart starting at y=250; downloads go on the
			// left, and uploads, publish and merge on the right.
			FullLayout.Children.Add(BtnDownloadProduction, Constraint.Constant(5), Constraint.Constant(250), Constraint.RelativeToParent((parent) => {
				return parent.Width / 2.2;
					}), Constraint.Constant(30));

			FullLayout.Children.Add(BtnUploadProduction, Constraint.RelativeToParent((parent) => {
				return (parent.Width / 2) + 5;
					}), Constraint.Constant(250), Constraint.RelativeToParent((parent) => {
						return parent.Width / 2.2;
					}), Constraint.Constant(30));

			FullLayout.Children.Add(BtnMasterDownload, Constraint.Constant(5), Constraint.Constant(290), Constraint.RelativeToParent((parent) => {
				return parent.Width / 2.2;
					}), Constraint.Constant(30));

			FullLayout.Children.Add(BtnMasterUpload, Constraint.RelativeToParent((parent) => {
				return (parent.Width / 2) + 5;
					}), Constraint.Constant(290), Constraint.RelativeToParent((parent) => {
						return parent.Width / 2.2;
					}), Constraint.Constant(30));


			FullLayout.Children.Add(BtnPublish, Constraint.RelativeToParent((parent) => {
				return (parent.Width / 2) + 5;
					}), Constraint.Constant(330), Constraint.RelativeToParent((parent) => {
						return parent.Width / 2.2;
					}), Constraint.Constant(30));

			FullLayout.Children.Add(BtnDownloadStages, Constraint.Constant(5), Constraint.Constant(330), Constraint.RelativeToParent((parent) => {
				return parent.Width / 2.2;
					}), Constraint.Constant(30));

			FullLayout.Children.Add(BtnSynch, Constraint.RelativeToParent((parent) => {
				return (parent.Width / 2) + 5;
					}), Constraint.Constant(370), Constraint.RelativeToParent((parent) => {
						return parent.Width / 2.2;
					}), Constraint.Constant(30));


			FullLayout.Children.Add(BtnCopyAllToCloud, Constraint.RelativeToParent((parent) => {
				return (parent.Width / 2) + 5;
					}), Constraint.Constant(410), Constraint.RelativeToParent((parent) => {
						return parent.Width / 2.2;
					}), Constraint.Constant(30));


			// The status line sits at y=230, just above the first button row at 250.
			FullLayout.Children.Add(StatusLabel, Constraint.Constant(15), Constraint.Constant(230), Constraint.RelativeToParent((parent) => {
				return parent.Width;
					}), Constraint.Constant(20));

			// Only logs the orientation; the layout adapts through its parent-relative
			// constraints.
			this.SizeChanged += sizeChanged;

			// Sets the page content as a ScrollView holding FullLayout.
			DetailArea = new ScrollView () { Content = FullLayout};
		}


		/// <summary>
		/// Writes "Portrait" or "Landscape" to the console, as decided by Utils.IsPortrait.
		/// </summary>
		private void sizeChanged(object sender, EventArgs ev) {
			if (Utils.IsPortrait (this)) {
				System.Console.WriteLine ("Portrait");
			} else {
				System.Console.WriteLine ("Landscape");
			}
		}




		/// <summary>
		/// Builds one row of three equal columns at x=5, width/3 and 2*width/3, each width/3-4
		/// wide. With a width of 300 the columns start at 5, 100 and 200 and are each 96 wide. The
		/// first column is 20 high; the other two use TimestampHeight.
		/// </summary>
		private RelativeLayout MakeLineLayout(Label col1, Label col2, Label col3, int yPos = 3) {
			RelativeLayout lineLayout;

			lineLayout = new RelativeLayout {
				VerticalOptions = LayoutOptions.FillAndExpand, 
				HorizontalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = App.MenuText,
			};
			// A null first label is skipped, which is how the header row gets an empty leading
			// column.
			if(col1!=null)
				lineLayout.Children.Add(col1, Constraint.Constant (5), Constraint.Constant (1), Constraint.RelativeToParent ((parent) => {return parent.Width/3-4;}),Constraint.Constant(20));
			lineLayout.Children.Add(col2, Constraint.RelativeToParent((parent)=>parent.Width/3), Constraint.Constant(1), Constraint.RelativeToParent ((parent) => {return parent.Width/3-4;}),Constraint.Constant(TimestampHeight));
			lineLayout.Children.Add(col3, Constraint.RelativeToParent((parent)=>{return parent.Width/3*2;}), Constraint.Constant(1), Constraint.RelativeToParent ((parent) => {return parent.Width/3-4;}),Constraint.Constant(TimestampHeight));
			return lineLayout;
		}


		//=========================================================
		private void GetLocalTimestamps() {

			string ts;

			// Fills the local column from each data set's own getter, shown as "N/A" when the
			// getter returns an empty string; production uses GetDataBaseChangeTime.
			ts = Sd.GetDatabaseTimeStamp ();
			ScriptLocalLabel.Text = (ts == "") ? "N/A" : ts;

			ts = Pd.GetDataBaseChangeTime ();
			PerfLocalLabel.Text = (ts == "") ? "N/A" : ts;

			ts = Md.GetDatabaseTimeStamp ();
			MasterLocalLabel.Text = (ts == "") ? "N/A" : ts;
				
		}
		//=========================================================
		private async void GetCloudTimeStamps() {
			// Fetches the three cloud timestamps with a GetCloudDates call and passes them to
			// DisplayCoudTimeStamps.
			System.Console.WriteLine ("GetCloudTimeStamps");

			// Without a registered UserID, the user is offered registration: Yes opens the
			// mnuWebSetup menu entry. Either way the method returns before any network access.
			if (Ad.getSetting ("UserID", "").Equals ("")) {
				bool ans = await this.DisplayAlert ("Cloud Error", "You must register on web to access cloud data. Register now?", "Yes", "No");
				if (ans) {
					Ad.MainMenu.Selected ("mnuWebSetup");
				}
				return;
			}

			try {
				if (Ad.InternetIsAvailable () == true) {
					StatusLabel.Text = "Retrieve Cloud Dates";
					WebAccess wa = Ad.webAccess;
					// Starts a GetCloudDates call on the shared WebAccess; the parameters added
					// next belong to this call.
					wa.SetupNewServiceCall ("GetCloudDates", this);

					wa.AddParam ("UserID", Ad.getSetting ("UserID", ""));
					wa.AddParam ("ScriptID", Ad.scriptID);

					// The activity indicator brackets PostData, and the catch block also hides it
					// when posting throws.
					this.ShowActivity (true);
					bool posted = await wa.PostData ();
					this.ShowActivity (false);
					if (posted == true) {
						// On "OK", StringVal holds semicolon-separated Key=date entries. Any other
						// Result text is shown as the alert message; when PostData returns false,
						// nothing is shown.
						string res = wa.GetResultValue ("Result");
						if (res == "OK") {
							string times = wa.GetResultValue ("StringVal");
							DisplayCoudTimeStamps (times);
						} else {
							await this.DisplayAlert ("Cloud Access Problem", res, "OK");
						}
					}
				} else {
					await this.DisplayAlert ("Cloud Download", "Internet is not available", "OK");
				}
			}
			catch(Exception ex) {
				this.ShowActivity (false);
				await this.DisplayAlert ("Connection Error", ex.ToString (), "OK");
			}
			// Reached on every path past the UserID check, including after an exception, so the
			// status never stays stale.
			StatusLabel.Text = "";
		}

		//==================================================
		private string ExtractTimestamp(string val) {
			string time = "";
			// Keeps the text after the first '=', so "Master=<date>" yields "<date>". With no '=',
			// IndexOf returns -1 and the whole string is parsed.
			time = val.Substring (val.IndexOf ('=') + 1);
			DateTime dt;
			// TryParse uses the current culture. A parsed value is rewritten as MM/dd/yyyy @
			// HH:mm:ss; anything else becomes "Bad Date".
			if (DateTime.TryParse (time, out dt)) {
				time = dt.ToString ("MM/dd/yyyy @ HH:mm:ss");
			} else {
				time = "Bad Date";
			}
			return time;
		}


		/// <summary>
		/// Fills the cloud column from the StringVal text of GetCloudDates.
		/// </summary>
		private void DisplayCoudTimeStamps(string times) {
			if (times != "") {
				times = times + ";";
			}
			// Three filler entries are appended so that indexes 0 to 2 always exist. If the
			// service sends two entries, the script label receives the first filler entry. Empty
			// input gets no leading ';', so the fillers alone fill all three cells.
			times = times + "Err1=N/A-1;Err1=N/A-2;Err1=N/A-3";

			string[] timeArray = times.Split (';');
			System.Console.WriteLine ("Items: " + timeArray.Count().ToString() + " - " + times);
			string time;

			// Entries are used by position (master, production, script); the key before '=' is
			// ignored.
			time = ExtractTimestamp (timeArray[0]);
			MasterCloudLabel.Text = time;

			time = ExtractTimestamp (timeArray[1]);
			PerfCloudLabel.Text = time;

			time = ExtractTimestamp (timeArray [2]);
			ScriptCloudLabel.Text = time;

		}

		//===================================================
		private async void PublishToCast(bool toCast, bool toCrew) {
			//publish to cast members
			System.Console.WriteLine ("PublishToCast");

			// Uploads Script.sdb, Production.sdb and the stage images, listing which cast or crew
			// users get a copy. Once the service answers "OK", it emails those users.
			AppData ad = AppData.Instance;
			if (ad.getSetting ("UserID", "").Equals ("")) {
				bool ans = await this.DisplayAlert ("Error", "You must register on web to Upload Data. Register now?", "Yes", "No");
				if (ans) {
					ad.MainMenu.Selected ("mnuWebSetup");
				}
				return;
			}

			MasterData md = ad.Master;
			List<ContactInfo> contactList = md.Contacts;
			List<CastMember> castCrewList = ad.Performance.Cast;

			string userList = "";
			string emailList = "";
			bool uploaded = false;

			// The script version is reset through SetScriptVersion before Script.sdb is read from
			// disk below.
			ad.script.SetScriptVersion ("");

			// A member is included when toCast is set and it is a cast member, or toCrew is set
			// and it is a crew member; with both flags false, no one is selected.
			foreach (CastMember cm in castCrewList) {
				if ((toCast && cm.IsCastMember) || (toCrew && cm.IsCrewMember)) {
					// Only the first contact whose Id string equals ContactId.ToString() is used;
					// a member with no matching contact is skipped.
					List<ContactInfo> rows = contactList.Where (x => x.Id == cm.ContactId.ToString ()).ToList (); 
					if (rows.Count () > 0) {
						ContactInfo info = rows [0];
						string id = info.MyLinesUserId;
						// Contacts whose MyLinesUserId is "" or "0" are skipped entirely, email
						// included. For ids "12", "0" and "7", userList becomes "12,7".
						if ( id != "" && id != "0") {
							if (userList != "") {
								userList += ",";
							}
							userList += info.MyLinesUserId;
							// An email is added only for a contact already added to userList, and
							// only when it is non-blank after trimming.
							if (info.Email.Trim () != "") {
								if (emailList != "") {
									emailList += ",";
								}
								emailList += (info.Email.Trim ());
							}
						}
					}
				}
			}
			System.Console.WriteLine ("IDs: "+userList);
			System.Console.WriteLine ("emails: "+emailList);
			try {
				if (ad.InternetIsAvailable () == true) {
					this.ShowActivity (true);
					WebAccess wa = ad.webAccess;
					wa.SetupNewServiceCall ("UploadPerformanceData", this);
					wa.AddParam ("UserID", ad.getSetting ("UserID", ""));
					wa.AddParam ("ScriptID", ad.scriptID);
					wa.AddParam ("UsersToCopy", userList);


					// All per-script files live in scriptBasePath/scriptID.
					string stageFolder = ad.scriptBasePath + "/" + ad.scriptID;
					string scriptFile = ad.scriptBasePath + "/" + ad.scriptID + "/Script.sdb";
					string productionFile = ad.scriptBasePath + "/" + ad.scriptID + "/Production.sdb";

					string scriptContents = WebAccess.GetFileAsEncodedString (scriptFile);
					string productionContents = WebAccess.GetFileAsEncodedString (productionFile);

					wa.AddParam ("ScriptSDB", scriptContents);
					wa.AddParam ("PerformanceSDB", productionContents);
						
					//get all files in stage folder that end in .Png
					var stageFileNames = Directory.EnumerateFiles (stageFolder).Where (path => path.EndsWith (".Png")).Select (path => path.Substring (path.LastIndexOf ("/") + 1));

					// Only files whose path ends in ".Png", with that exact casing, are sent. Each
					// is stored under the name after the last "/" with its encoded contents. The
					// list goes out as a JSON array of SupportFileInfo, the type
					// ProcessDownloadedStageFiles deserializes on download.
					List <SupportFileInfo> farray = new List<SupportFileInfo>();
					foreach (string name in stageFileNames) {
						System.Console.WriteLine ("stage: " + name);
						string pathAndName = stageFolder + "/" + name;
						SupportFileInfo fi = new SupportFileInfo ();
						fi.FileName = name;
						fi.FileContents = WebAccess.GetFileAsEncodedString (pathAndName);
						farray.Add (fi);
					}
					string pdata = JsonConvert.SerializeObject(farray.ToArray());
					wa.AddParam ("SupportFiles", pdata);

					bool posted = await wa.PostData ();
					// The status is cleared right after posting, but the activity indicator stays
					// on until the end of the method.
					StatusLabel.Text = "";
					if (posted == true) {
						string res = wa.GetResultValue ("Result");
						if (res == "OK") {
							// Set only on a Result of "OK"; it decides whether the notification
							// email goes out.
							uploaded = true;
							await this.DisplayAlert ("Upload", "Script successfully uploaded", "OK");
						} else {
							this.DisplayAlert ("Upload problems", res, "OK");
						}
					}
				} else {
					await this.DisplayAlert ("Upload problem", "Internet is not available", "OK");
				}
			}
			catch(Exception ex) {
				this.ShowActivity (false);
				await this.DisplayAlert ("Connection Error", ex.ToString (), "OK");
			}

			//send emails
			if (uploaded && emailList != "") {
				// One message is sent to all collected addresses at once.
				string[] toList = emailList.Split (',');
				Messaging.SendEmail ("Updated Script", toList, null, null, "The Script has been updated.  Please download the new version.", false, "", this);
			}

			// Hides the activity indicator on every path past the UserID check, whether the upload
			// succeeded, failed or threw.
			this.ShowActivity (false);
		}

		/// <summary>
		/// Passes false for both groups, so UsersToCopy is empty, no emails are sent, and only the
		/// files are uploaded.
		/// </summary>
		private void UploadToCloud() {
			StatusLabel.Text = "Upload Production To Cloud";
			PublishToCast (false, false);
		}


		/// <summary>
		/// Publishes to both cast and crew members.
		/// </summary>
		private void PublishScript() {
			StatusLabel.Text = "Publish Script To Actors";
			PublishToCast (true, true);
		}



		/// <summary>
		/// Sends local production and contact changes to the MergeDeviceToCloud service, then
		/// applies any files it returns.
		/// </summary>
		private async void SynchronizeLocalAndCloud() {

			string avatars = "";
			string rehearsals = "";
			string cast = "";
			string notes = "";
			string todos = "";
			string contacts = "";

			//avatarInfo, cast, rehearsalTimes, rehearsalNotes, toDo
			List<string> tableNames = Pd.GetChangedTables ();
			// Table names are compared upper-cased. Only AVATARS, CASTCREW and REHEARSALS produce
			// a payload; other names are ignored, and tables not reported as changed are sent as
			// empty strings.
			foreach (string tn in tableNames) {
				switch (tn.ToUpper()) {
				case "AVATARS":
					avatars = Pd.GetAvatarsJson ();
					break;
				case "CASTCREW":
					cast = JsonConvert.SerializeObject (Pd.Cast);
					break;
				case "REHEARSALS":
					rehearsals = JsonConvert.SerializeObject (Pd.Rehearsals);
					break;
				}
			}
			System.Console.WriteLine ("Avatars:\n" + avatars);
			System.Console.WriteLine ("Cast:\n" + cast);
			System.Console.WriteLine ("Rehearsals:\n" + rehearsals);

			// Notes, to-do items and contacts whose Posted flag is "N" are always serialized, so
			// with none pending the service receives "[]".
			RehearsalNote[] nelements = Pd.RehearsalNotes.Where (rn => rn.Posted == "N").ToArray ();
			notes = JsonConvert.SerializeObject (nelements);

			ToDoItem[] telements = Pd.ToDoItems.Where (td => td.Posted == "N").ToArray ();
			todos = JsonConvert.SerializeObject (telements);

			ContactInfo[] celements = Md.Contacts.Where (ci => ci.Posted == "N").ToArray ();
			contacts = JsonConvert.SerializeObject (celements);

			System.Console.WriteLine ("Contacts:\n" + contacts);


			try {
				if (Ad.InternetIsAvailable () == true) {
					StatusLabel.Text = "Sync Data";
					WebAccess wa = Ad.webAccess;
					wa.SetupNewServiceCall ("MergeDeviceToCloud", this);

					// The same UserID is sent as both requester and owner.
					wa.AddParam ("UserID", Ad.getSetting ("UserID", ""));      //requestor
					wa.AddParam ("ScriptID", Ad.scriptID);
					wa.AddParam ("OwnerID", Ad.getSetting ("UserID", ""));

					wa.AddParam ("Avatars", avatars);
					wa.AddParam ("CastCrew", cast);
					wa.AddParam ("Rehearsals", rehearsals);
					wa.AddParam ("RehearsalNotes", notes);
					wa.AddParam ("ToDo", todos);
					wa.AddParam ("Contacts", contacts);
					// Script and stage data are never sent from here.
					wa.AddParam ("Script", "");
					wa.AddParam ("Stages", "");

					System.Console.WriteLine ("Contacts:\n" + contacts);
					this.ShowActivity (true);
					bool posted = await wa.PostData ();
					this.ShowActivity (false);
					if (posted == true) {
						string res = wa.GetResultValue ("Result");
						if (res == "OK") {
							// The message from StringVal is shown after ProcessDownloadedDataFiles
							// has written and reloaded any returned files.
							string msg = wa.GetResultValue ("StringVal");
							ProcessDownloadedDataFiles (wa);
							await this.DisplayAlert ("Cloud", msg, "OK");
						} else {
							await this.DisplayAlert ("Cloud Access Problem", res, "OK");
						}
					}
				} else {
					await this.DisplayAlert ("Cloud Download", "Internet is not available", "OK");
				}
			}
			catch(Exception ex) {
				this.ShowActivity (false);
				await this.DisplayAlert ("Connection Error", ex.ToString (), "OK");
			}
			StatusLabel.Text = "";


		}


		/// <summary>
		/// Requests the selected data sets from DownloadMyLinesData and installs the returned
		/// files.
		/// </summary>
		private async void DxownloadFromCloud (bool master, bool bProduction, bool bScript, bool bPersScriptSettings, bool bStages, string prompt, string statusMsg) {
			System.Console.WriteLine ("DxownloadFromCloud");
			if (Ad.getSetting ("UserID", "").Equals ("")) {
				bool ans = await this.DisplayAlert ("Cloud Error", "You must register on web to access cloud data. Register now?", "Yes", "No");
				if (ans) {
					Ad.MainMenu.Selected ("mnuWebSetup");
				}
				return;
			}


			// An empty prompt skips confirmation; answering No returns before any network access.
			if (prompt != "") {
				if (await this.DisplayAlert ("Cloud Access", prompt, "Yes", "No") == false) {
					return;
				}
			}
			try {
				if (Ad.InternetIsAvailable () == true) {
					StatusLabel.Text = statusMsg;
					WebAccess wa = Ad.webAccess;
					wa.SetupNewServiceCall ("DownloadMyLinesData", this);
					wa.AddParam ("UserID", Ad.getSetting ("UserID", ""));
					wa.AddParam ("ScriptID", Ad.scriptID);

					// Each boolean becomes a "Y" or "N" flag telling the service which files to
					// return.
					wa.AddParam ("GetMaster", (master == true) ? "Y" : "N");
					wa.AddParam ("GetProduction", (bProduction == true) ? "Y" : "N");
					wa.AddParam ("GetScript", (bScript == true) ? "Y" : "N");
					wa.AddParam ("GetScriptPersonal", (bPersScriptSettings == true) ? "Y" : "N");
					wa.AddParam ("GetStages", (bStages == true) ? "Y" : "N");


					this.ShowActivity (true);
					bool posted = await wa.PostData ();
					this.ShowActivity (false);
					if (posted == true) {
						string res = wa.GetResultValue ("Result");
						if (res == "OK") {
							ProcessDownloadedDataFiles (wa);
							await this.DisplayAlert ("Cloud", "Files successfully downloaded", "OK");
						} else {
							await this.DisplayAlert ("Cloud Access Problem", res, "OK");
						}
					}
				} else {
					await this.DisplayAlert ("Cloud Download", "Internet is not available", "OK");
				}
			}
			catch(Exception ex) {
				this.ShowActivity (false);
				await this.DisplayAlert ("Connection Error", ex.ToString (), "OK");
			}
			StatusLabel.Text = "";
		}



		/// <summary>
		/// Each result value holds one encoded file; an empty value means that file was not
		/// returned and is skipped.
		/// </summary>
		private void ProcessDownloadedDataFiles(WebAccess wa) {
			string fileContents;
			bool newScriptInfo = false;

			fileContents = wa.GetResultValue ("MasterFile");
			if (fileContents != "") {
				// Master.sdb lives directly under scriptBasePath, not in the script folder, and is
				// reloaded at once using the current OwnerID.
				string destFile = Ad.scriptBasePath + "/Master.sdb";
				WebAccess.SaveEncodedStringToFile (fileContents, destFile);
				Ad.Master.LoadMasterData (Ad.Master.OwnerID);
			}

			// The script, personal settings, production and stage files go to the
			// scriptBasePath/scriptID folder.
			string stagePath = Ad.scriptBasePath + "/" + Ad.scriptID;

			fileContents = wa.GetResultValue ("ScriptPersonalFile");
			if (fileContents != "") {
				string destFile = stagePath + "/ScriptData.txt";
				WebAccess.SaveEncodedStringToFile (fileContents, destFile);
				newScriptInfo = true;
			}

			fileContents = wa.GetResultValue ("ScriptFile");
			if (fileContents != "") {
				string destFile = stagePath + "/Script.sdb";
				WebAccess.SaveEncodedStringToFile (fileContents, destFile);
				newScriptInfo = true;
			}

			fileContents = wa.GetResultValue ("ProductionFile");
			if (fileContents != "") {
				string destFile = stagePath + "/Production.sdb";
				WebAccess.SaveEncodedStringToFile (fileContents, destFile);
				// Production is reloaded right after its file is written.
				Pd.LoadProduction ();
			}

			string allFiles = wa.GetResultValue ("StageFiles");
			// Any stage file written counts as new script information.
			int count = ProcessDownloadedStageFiles (allFiles, stagePath);
			if (count > 0) {
				newScriptInfo = true;
			}

			// The script reload is deferred, so ScriptData.txt, Script.sdb and stage images
			// together cause a single Ad.loadScript call.
			if (newScriptInfo) {
				System.Console.WriteLine ("Cloud: Reload Script");
				Ad.loadScript ();
			}

		}


		/// <summary>
		/// Writes each stage file from the StageFiles JSON into stagePath and returns how many
		/// entries were processed; empty input returns 0.
		/// </summary>
		private int ProcessDownloadedStageFiles(string stageRawData, string stagePath) {
			if (stageRawData == "") {
				return 0;
			}
			int returnCount = 0;
			byte[] fileContents;
			List<SupportFileInfo> sfi = null;

			// Expects a JSON list of SupportFileInfo whose FileContents is Base64, matching what
			// PublishToCast uploads.
			sfi = JsonConvert.DeserializeObject<List<SupportFileInfo>>(stageRawData);
			System.Console.WriteLine ("   Support Count:" + (sfi.Count ()).ToString ());
			foreach (SupportFileInfo fi in sfi) {
				System.Console.WriteLine ("  File:" + fi.FileName);
				fileContents = System.Convert.FromBase64String (fi.FileContents);
				CreateLocalFile (fileContents, stagePath, fi.FileName);
				// The count rises for every entry handed to CreateLocalFile, including ones it
				// skips as outside the folder.
				returnCount++;
			}


			return returnCount;
		}


		/// <summary>
		/// Writes bytes to filePath/fileName, creating the folder if needed.
		/// </summary>
		private async Task CreateLocalFile(byte[] bytes, string filePath, string fileName) {
			// Path.Combine returns fileName alone when it is rooted, so that case is also handled
			// by the check below.
			string finalName = Path.Combine (filePath, fileName);

			// Names that resolve outside filePath, such as "../x.Png", are logged and not written.
			if (!IsInsideFolder (filePath, finalName)) {
				System.Console.WriteLine ("  Skipped file:" + fileName);
				return;
			}

			if (!Directory.Exists (filePath))
				Directory.CreateDirectory (filePath);

			// File.Create replaces any existing file of the same name.
			using (var os = File.Create (finalName)) {
				os.Write (bytes, 0, bytes.Length);
			}
		}

		/// <summary>
		/// Resolves both paths and tests whether the file lies under the folder. For folder
		/// "/data/S1" the root is "/data/S1/". "/data/S1/a.Png" passes, "/data/S1/../S2/a.Png"
		/// resolves to "/data/S2/a.Png" and fails, and the trailing separator stops
		/// "/data/S10/a.Png" from matching. The comparison is ordinal, so it is case-sensitive.
		/// </summary>
		private static bool IsInsideFolder(string folder, string fullName) {
			string root = Path.GetFullPath (folder).TrimEnd (Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return Path.GetFullPath (fullName).StartsWith (root, StringComparison.Ordinal);
		}







		/// <summary>
		/// Uploads the encoded Master.sdb from scriptBasePath through UploadMasterDatabase, sending
		/// only the UserID with it.
		/// </summary>
		private async void xUploadMaster() {
			System.Console.WriteLine ("CopyMasterToWeb");
			if (Ad.getSetting ("UserID", "").Equals ("")) {
				bool ans = await this.DisplayAlert ("Error", "You must register on web to Upload Data. Register now?", "Yes", "No");
				if (ans) {
					Ad.MainMenu.Selected ("mnuWebSetup");
				}
				return;
			}


			try {
				if (Ad.InternetIsAvailable () == true) {
					StatusLabel.Text = "Upload Master";
					WebAccess wa = Ad.webAccess;
					wa.SetupNewServiceCall ("UploadMasterDatabase", this);
					wa.AddParam ("UserID", Ad.getSetting ("UserID", ""));

					string fileContents = "";
					string masterFile = Ad.scriptBasePath + "/Master.sdb";
					fileContents = WebAccess.GetFileAsEncodedString (masterFile);
					System.Console.WriteLine ("encode Size:" + fileContents.Length.ToString());

					wa.AddParam ("MasterSDB", fileContents);

					this.ShowActivity (true);
					bool posted = await wa.PostData ();
					this.ShowActivity (false);
					if (posted == true) {
						string res = wa.GetResultValue ("Result");
						if (res == "OK") {
							await this.DisplayAlert ("Upload", "Master successfully uploaded", "OK");
						} else {
							await this.DisplayAlert ("Upload", res, "OK");
						}
					}
				} else {
					await this.DisplayAlert ("Upload problem", "Internet is not available", "OK");
				}
			}
			catch(Exception ex) {
				this.ShowActivity (false);
				await this.DisplayAlert ("Connection Error", ex.ToString (), "OK");
			}
			StatusLabel.Text = "";

		}


		//#############################################################################################
		private async void DownloadStages () {
			// From here on each handler asks for confirmation, then awaits a new CloudAccess bound
			// to this page, so StatusLabel clears only after the transfer. This one sets only the
			// fifth boolean.
			if (await this.DisplayAlert ("Cloud access", "OK to download Stages?", "Yes", "No")) {
				StatusLabel.Text = "Downloading Stages";
				CloudAccess ca = new CloudAccess (this);
				await ca.DownloadFromCloud(false, false, false, false, true, "", "", "", true);
				StatusLabel.Text = "";
			}
		}

		/// <summary>
		/// Downloads with the second and third booleans set.
		/// </summary>
		private async void DownloadProduction () {
			if (await this.DisplayAlert ("Cloud access", "OK to download Production?", "Yes", "No")) {
				StatusLabel.Text = "Downloading Production";
				CloudAccess ca = new CloudAccess (this);
				await ca.DownloadFromCloud(false, true, true, false, false, "", "", "", true);
				StatusLabel.Text = "";
			}
		}
		/// <summary>
		/// Downloads with only the first boolean set.
		/// </summary>
		private async void DownloadContacts () {
			if (await this.DisplayAlert ("Cloud access", "OK to download Contacts?", "Yes", "No")) {
				StatusLabel.Text = "Downloading Contacts";
				CloudAccess ca = new CloudAccess (this);
				await ca.DownloadFromCloud(true, false, false, false, false, "", "", "", true);
				StatusLabel.Text = "";
			}
	
		}

		private async void UploadMaster() {
			if (await this.DisplayAlert ("Cloud access", "OK to Upload Masters?", "Yes", "No")) {
				// Uses the production's OwnerID, falling back to the registered UserID when it is
				// null or empty.
				string prodOwner = Pd.OwnerID;
				if (prodOwner == null || prodOwner == "") {
					prodOwner = Ad.getSetting ("UserID", "");
				}
				StatusLabel.Text = "Upload Masters";
				CloudAccess ca = new CloudAccess (this);
				await ca.UploadToCloud (true, false, false, false, false, false, false, prodOwner, Ad.scriptID);
				StatusLabel.Text = "";
			}
		}

		private async void UploadProduction() {
			if (await this.DisplayAlert ("Cloud access", "OK to Upload Production?", "Yes", "No")) {
				string prodOwner = Pd.OwnerID;
				if (prodOwner == null || prodOwner == "") {
					prodOwner = Ad.getSetting ("UserID", "");
				}
				StatusLabel.Text = "Upload Production";
				CloudAccess ca = new CloudAccess (this);
				// Uploads with booleans two, three and five set, passing the resolved owner and
				// the current script ID.
				await ca.UploadToCloud (false, true, true, false, true, false, false, prodOwner, Ad.scriptID);
				StatusLabel.Text = "";
			}
		}

		/// <summary>
		/// Uploads with booleans six and seven set, passing an empty owner and script ID.
		/// </summary>
		private async void CopyAllFilesToCloud() {
			if (await this.DisplayAlert ("Cloud access", "OK to Upload All Files From Director's cut?", "Yes", "No")) {

				StatusLabel.Text = "Upload All Files";
				CloudAccess ca = new CloudAccess (this);
				await ca.UploadToCloud (false, false, false, false, false, true, true, "", "");
				StatusLabel.Text = "";

			}
		}

	}

}
