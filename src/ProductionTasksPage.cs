/*
 * Builds a scrollable grid of buttons for production upkeep and runs each task against shared app
 * state. The constructor places controls on a RelativeLayout by column and row through
 * AddControlToPage. Users who pass the developer check get extra rows starting at row 9. Handlers
 * reach the script and production databases, master data, the cloud and the file system through
 * the AppData singleton. Prompts and list pickers are opened with a string id, and PopupIsComplete
 * routes the result by that id. The expiration editor is a popup built once and refilled from
 * settings each time it opens.
 */
using Android.Database;
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Data.Sqlite;
using Plugin.Messaging;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xfinium.Pdf;
using Color = Xamarin.Forms.Color;
using Path = System.IO.Path;
using Environment = System.Environment;
using Java.Sql;
using System.Net.NetworkInformation;

namespace Theatre
{
    //==================================================================================================================================
    public class ProductionTasksPage : RightMenuWithPopupsPage
    {
        /// <summary>
        /// Shared application singleton: every handler reads and writes the current script,
        /// production, master data and settings through it.
        /// </summary>
        AppData Ad = AppData.Instance;
        /// <summary>
        /// Root layout for all buttons; children are positioned by AddControlToPage constraints and
        /// the whole layout is wrapped in a ScrollView.
        /// </summary>
        RelativeLayout PageLayout;
        /// <summary>
        /// Progress text for cloud operations; set before an await and cleared after it returns.
        /// </summary>
        Label StatusLabel;
        Button BtnServiceURL;
        /// <summary>
        /// Web access object taken from AppData; its base URL is shown on the service URL button
        /// and changed from the EDIT_URL prompt.
        /// </summary>
        WebAccess Wa;
        ImageWithTouch StageImage;

        /// <summary>
        /// Built lazily by BuildExpirationSettingsDialog and then reused, so the four entries below
        /// exist only after the first build.
        /// </summary>
        RelativeLayout ExpirationsPopup;
        Entry EdSubscriptionSpCheck, EdLastCloudCheck, EdScriptExpLastcheck, EdScriptExpiration;

        public ProductionTasksPage() : base()
        {
            this.Title = "Miscellaneous Tasks";

            // Wa must be set before the developer block calls SetUrlButtonText, which reads
            // Wa.CurrentBaseURL().
            Wa = Ad.webAccess;
            PageLayout = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.TextBackground
            };

            StatusLabel = new Label { Text = "", TextColor = Color.Red };

            var btnInformUpdate = new Button { Text = "Inform Updated Scripts", IsEnabled = true };
            btnInformUpdate.Command = new Command(() => { InformCastUpdatedScript(); });

            var btnSyncCloud = new Button { Text = "Sync Production with Cloud", IsEnabled = true };
            btnSyncCloud.Command = new Command(() => { SyncProductionWithCloud(); });

            Utils.FormatButton(btnInformUpdate, App.TextBackground);
            Utils.FormatButton(btnSyncCloud, App.TextBackground);

            // Row 0 holds the status label across both columns; row 1 holds two buttons, one per
            // column.
            AddControlToPage(StatusLabel, 0, 0, 2);
            AddControlToPage(btnInformUpdate, 0, 1, 2);
            AddControlToPage(btnSyncCloud, 1, 1, 2);

            Label lbl9 = new Label { Text = "    Beta Testing Tasks", TextColor = Color.Black };
            var btnUploadApp = new Button { Text = "Upload All Data to Cloud", IsEnabled = true };
            btnUploadApp.Command = new Command(() => { CopyAllDataForBetaTest(); });
            var btnDownloadStage = new Button { Text = "Download Stages", IsEnabled = true };
            btnDownloadStage.Command = new Command(() => { DownloadStages(); });
            var btnDownloadApp = new Button { Text = "Download Contacts", IsEnabled = true };
            btnDownloadApp.Command = new Command(() => { DownMasterData(); });

            Utils.FormatButton(btnUploadApp, App.TextBackground);
            Utils.FormatButton(btnDownloadStage, App.TextBackground);
            Utils.FormatButton(btnDownloadApp, App.TextBackground);

            // Developer rows start at row 9; each pair is added with next unchanged for column 0
            // and next++ for column 1, so the pair shares a row.
            int next = 9;
            // ****  Developer Tasks  ******
            if (Ad.IsDeveloper())
            {
                Label lbl1 = new Label { Text = "    Developer Tasks", TextColor = Color.Black };
                var btnClearBlocking = new Button { Text = "Clear Blocking", IsEnabled = true };
                btnClearBlocking.Command = new Command(() => { TruncateTable("Blocking"); });
                var btnClearCues = new Button { Text = "Clear Cues", IsEnabled = true };
                btnClearCues.Command = new Command(() => { TruncateTable("Cues"); });

                BtnServiceURL = new Button { Text = "Change Service URL", IsEnabled = true };
                BtnServiceURL.Command = new Command(() => { ChangeServiceURL(); });
                // The button must exist before its text can be set; it is created only here, so
                // the URL text and the EDIT_URL prompt are only reachable for developers.
                SetUrlButtonText();

                var btnDownApp = new Button { Text = "Download Master.Sdb", IsEnabled = true };
                btnDownApp.Command = new Command(() => { DownloadMasterSdb(); });

                var btnSaveProdData = new Button { Text = "Save Production To Device", IsEnabled = true };
                btnSaveProdData.Command = new Command(() => { CopyProductionToDemo(); });
                var btnRestoreProdData = new Button { Text = "Restore Production from Device", IsEnabled = true };
                btnRestoreProdData.Command = new Command(() => { CopyDemoToProduction(); });

                var btnSaveMasterData = new Button { Text = "Save Master To Device", IsEnabled = true };
                btnSaveMasterData.Command = new Command(() => { CopyMasterToDemo(); });
                var btnRestoreMasterData = new Button { Text = "Restore Master from  Device", IsEnabled = true };
                btnRestoreMasterData.Command = new Command(() => { CopyDemoToMaster(); });

                var btnExpirations = new Button { Text = "Change Expiration Settings", IsEnabled = true };
                btnExpirations.Command = new Command(() => { EditExpirationSettings(); });

                var btnDataPath = new Button { Text = "Show Data Path", IsEnabled = true };
                btnDataPath.Command = new Command(() => { ShowDataPath(); });
                var btnNotesPrivate = new Button { Text = "Private: Script --> Production", IsEnabled = true };
                btnNotesPrivate.Command = new Command(() => { CopyNotesToProduction(); });

                var btnSaveColorSchemes = new Button { Text = "Save Color Schemes", IsEnabled = true };
                btnSaveColorSchemes.Command = new Command(() => { Ad.SaveColorSchemes(); });
                var btnChangeColorSchemes = new Button { Text = "Change Color Schemes", IsEnabled = true };
                btnChangeColorSchemes.Command = new Command(() => { ChangeColorSchemes(); });
                var btnViewSettings = new Button { Text = "Learn Visual Settings", IsEnabled = true };
                btnViewSettings.Command = new Command(() => { Ad.MainMenu.Selected("mnuViewSettings"); });
                var btnAudioSettings = new Button { Text = "Learn Audio Settings", IsEnabled = true };
                btnAudioSettings.Command = new Command(() => { Ad.MainMenu.Selected("mnuAudioSettings"); });

                // The heading takes row 9 on its own, and the following pairs fill rows 10 to 17.
                AddControlToPage(lbl1, 0, next++, 2);
                AddControlToPage(btnClearBlocking, 0, next, 2);
                AddControlToPage(btnClearCues, 1, next++, 2);

                AddControlToPage(BtnServiceURL, 0, next, 2);
                AddControlToPage(btnDownApp, 1, next++, 2);

                AddControlToPage(btnSaveProdData, 0, next, 2);
                AddControlToPage(btnRestoreProdData, 1, next++, 2);

                AddControlToPage(btnSaveMasterData, 0, next, 2);
                AddControlToPage(btnRestoreMasterData, 1, next++, 2);

                AddControlToPage(btnExpirations, 0, next, 2);
                AddControlToPage(btnDataPath, 1, next++, 2);

                AddControlToPage(btnUploadApp, 0, next, 2);
                AddControlToPage(btnNotesPrivate, 1, next++, 2);

                AddControlToPage(btnSaveColorSchemes, 0, next, 2);
                AddControlToPage(btnChangeColorSchemes, 1, next++, 2);

                AddControlToPage(btnViewSettings, 0, next, 2);
                AddControlToPage(btnAudioSettings, 1, next++, 2);
            }

            // Wrapping in a ScrollView lets rows below the screen height be reached on small
            // devices.
            var scrollView = new ScrollView { Content = PageLayout, };
            SetupPageTips("H_MiscTasks.htm");
            DetailArea = scrollView;
        }
        //====================================================================================
        private void CopyNotesToProduction()
        {
            // Reads private notes from the script database, then rewrites the production's
            // PrivateScriptNotes table from them.
            Script s = AppData.Instance.script;
            s.OpenScript();

            // Uses the static connection opened by OpenScript; it is closed again before the
            // production database is opened.
            SqliteConnection conn = Script.connection;
            DisplayAlert("Misc", "CopyNotesToProduction", "OK");
            List<PrivateScriptNote> thislist = new List<PrivateScriptNote>();
            PrivateScriptNote psn = null;
            using (SqliteCommand dbcmd = conn.CreateCommand())
            {
                // SQL null notes are excluded here, and empty strings are dropped in the loop
                // below, so only text notes are copied.
                dbcmd.CommandText = "select id,PrivateNotes from lines   where PrivateNotes is not null order by id";

                SqliteDataReader reader = dbcmd.ExecuteReader();
                while (reader.Read())
                {
                    string n = reader["PrivateNotes"].ToString();
                    int id = Utils.xGetIntField(reader, "id", 0);
                    if (n != "")
                    {
                        psn = new PrivateScriptNote();
                        psn.LineId = id;
                        psn.PrivateNote = n;
                        thislist.Add(psn);
                    }
                }
            }
            // The script is closed before the production database is opened, so both files are not
            // held open at the same time.
            s.CloseScript();
            Console.WriteLine("Note Count: {0}", thislist.Count);

            // With no notes found, the existing PrivateScriptNotes rows are left untouched; the
            // table is truncated only when there is something to insert.
            if (thislist.Count > 0)
            {
                string uid = AppData.Instance.getSetting("UserID", "");
                // One timestamp and one user id are shared by every inserted row.
                string ts = Utils.TimeStamp();

                ProductionData pd = AppData.Instance.Performance;
                pd.TruncateTable("PrivateScriptNotes");
                pd.OpenDb();
                // All inserts run inside one transaction, committed once after the loop.
                pd.BeginTransaction();

                foreach (PrivateScriptNote p in thislist)
                {
                    p.CreatedDTime = ts;
                    p.CreatedById = uid;
                    p.Posted = "N";
                    p.Deleted = "N";
                    p.ChangedDTime = ts;
                    p.ChangedById = uid;
                    using (SqliteCommand cmd = pd.CreateCommand())
                    {
                        // Deleted and Posted are written as the literal 'N', and ChangedDTime and
                        // ChangedById reuse the created parameters, so only four parameters are
                        // bound.
                        cmd.CommandText = "insert into PrivateScriptNotes   " +
                                         " ( LineId, PrivateNote, CreatedDTime, CreatedById, Deleted, Posted, ChangedDTime, ChangedById )" +
                                         " values    (@LineId,@PrivateNote,@CreatedDTime,@CreatedById, 'N', 'N',@CreatedDTime, @CreatedById ) ";
                        cmd.Parameters.Add(new SqliteParameter("@LineId", p.LineId));
                        cmd.Parameters.Add(new SqliteParameter("@PrivateNote", p.PrivateNote));
                        cmd.Parameters.Add(new SqliteParameter("@CreatedDTime", p.CreatedDTime));
                        cmd.Parameters.Add(new SqliteParameter("@CreatedById", p.CreatedById));

                        cmd.ExecuteNonQuery();
                    }
                }
                pd.CommitTransaction();
                pd.CloseDb();
            }
        }
        //====================================================================================
        void SetUrlButtonText()
        {
            // Shows the current base URL on the button, for example "Change Service URL - "
            // followed by the URL Wa reports.
            BtnServiceURL.Text = "Change Service URL - " + Wa.CurrentBaseURL();
        }
        //====================================================================================
        private void ChangeServiceURL()
        {
            // The id EDIT_URL ties this prompt to the matching case in PopupIsComplete; the
            // current URL is pre-filled.
            PromptForText("EDIT_URL", Wa.CurrentBaseURL(), "Enter new URL. Blank to restore default", 1, 700, null);
        }
        //====================================================================================
        private void ShowDataPath()
        {
            Console.WriteLine("\nData Path: \n\n{0}\n", Ad.scriptBasePath);
        }
        //====================================================================================
        public override void PopupIsComplete()
        {
            // Called when any prompt or list opened by this page closes; the Popup* properties
            // hold the close type and the selection.
            Console.WriteLine("\nES - PopupComplete CloseType:{0} SelID:{1} Text:{2} POS:{3}  ID:{4}", PopupCloseType, PopupSelId, PopupSelText, PopupSelRow, PopupId);
            // A cancelled popup changes nothing for either id.
            if (PopupCloseType == PopupResult.Cancel) return;

            switch (PopupId)
            {
                case "EDIT_URL":
                    {
                        Console.WriteLine("EDIT_URL");
                        // The raw text is passed to ChangeBaseURL, while the saved LocalServiceUrl
                        // setting is trimmed.
                        Wa.ChangeBaseURL(PopupSelText);
                        // The button is refreshed after ChangeBaseURL so it shows the URL Wa now
                        // reports.
                        SetUrlButtonText();
                        Ad.saveSetting("LocalServiceUrl", PopupSelText.Trim(), true);
                        break;
                    }

                case "COLOR_SCHEME":
                    {
                        // PopupSelRow indexes ColorSchemes directly; this works because
                        // ChangeColorSchemes sets each item's SelPos to its index in that list.
                        SetupColorScheme(Ad.ColorSchemes[PopupSelRow]);
                        Console.WriteLine("COLOR_SCHEME: [{0}]", PopupId);
                        break;
                    }
            }
        }
        //===========================================================================
        async private void TruncateTable(string table)
        {
            var exit = false;
            // The table is truncated only when the user presses OK; Cancel returns before
            // ProductionData is touched.
            var ans = await DisplayAlert("Not Implemented", "Not Implemented", "OK", "Cancel"); exit = !ans;
            if (exit) return;

            ProductionData pd = Ad.Performance;
            pd.TruncateTable(table);
        }
        //===========================================================================
        private void AddControlToPage(View vw, int column, int row, int numCols = 2)
        {
            // Row height is 34 units, or 44 on Android, and each control is inset 2 units on each
            // side inside its cell.
            int buttonHeight = 34;
            if (Device.OS == TargetPlatform.Android) buttonHeight = 44;

            // Worked example on Android with a parent 400 wide, column 1, row 9: x = 400/2*1+2 =
            // 202, y = 9*44+2 = 398, width = 400/2-4 = 196, height = 44-4 = 40.
            this.PageLayout.Children.Add(vw,
                Constraint.RelativeToParent((parent) => { return parent.Width / numCols * column + 2; }),
                Constraint.Constant(row * buttonHeight + 2),
                Constraint.RelativeToParent((parent) => { return parent.Width / numCols - 4; }),
                Constraint.Constant(buttonHeight - 4));
        }
        //===========================================================================
        private void TestDraw()
        {
            // Builds a test drawing list: the first stage image placed at (30,10) sized 300 by
            // 100, then four single-letter text items, one in red, and passes them to StageImage.
            Script s = Ad.script;

            List<DrawingItem> diList = new List<DrawingItem>();
            var di = new DrawingItem("Image");
            // The image path is formed as scriptBasePath/scriptID/first stage name.
            di.ImagePath = Ad.scriptBasePath + "/" + Ad.scriptID + "/" + s.Stages[0];
            di.X = 30; di.Y = 10; di.Width = 300; di.Height = 100;
            diList.Add(di);

            di = new DrawingItem("Text"); di.TextValue = "A"; di.X = 0; di.Y = 0;
            diList.Add(di);
            di = new DrawingItem("Text"); di.TextValue = "W"; di.X = 100; di.Y = 25; di.Color = "Red";
            diList.Add(di);
            di = new DrawingItem("Text"); di.TextValue = "I"; di.X = 150; di.Y = 45;
            diList.Add(di);
            di = new DrawingItem("Text"); di.TextValue = "O"; di.X = 399; di.Y = 299;
            diList.Add(di);

            StageImage.TestDraw(diList);
        }
        //===========================================================================
        async private void InformCastUpdatedScript(bool toCast = true, bool toCrew = true)
        {
            Console.WriteLine("InformCastUpdatedScript");
            // Walks the production cast, finds each member's contact in master data, and mails
            // every matched contact that has both a user id and an email.
            AppData Ad = AppData.Instance;
            MasterData md = Ad.Master;
            List<ContactInfo> cList = md.Contacts;
            List<CastMember> mList = Ad.Performance.Cast;
            string UserIds = "";
            string Emails = "";
            foreach (var cm in mList)
            {
                // && binds tighter than ||, so a member qualifies when it is cast and toCast is
                // set, or crew and toCrew is set; the button uses the defaults, so both qualify.
                var inList = toCast && cm.IsCastMember || toCrew && cm.IsCrewMember;
                if (inList)
                {
                    // Contact ids are compared as strings, and only the first matching contact is
                    // used.
                    var cml = cList.Where(x => x.ContactId == cm.ContactId.ToString()).ToList();
                    if (cml.Count() > 0)
                    {
                        var ci = cml[0];
                        string uid = ci.MyLinesUserId;
                        // Contacts with an empty id or "0" are skipped entirely, so their email is
                        // never added even if present.
                        if (uid != "" && uid != "0")
                        {
                            // Builds a comma-joined list, for example ids "12" and "45" give
                            // "12,45"; the id list is only written to the console.
                            if (UserIds != "") UserIds += ",";
                            UserIds += ci.MyLinesUserId;

                            if (ci.Email.Trim() != "")
                            {
                                if (Emails != "") Emails += ",";
                                Emails += ci.Email.Trim();
                            }
                        }
                    }
                }
            }
            Console.WriteLine("IDs: " + UserIds);
            Console.WriteLine("emails: " + Emails);

            if (Emails != "")
            {
                // The comma-joined list is split back into an array for the mail composer, with no
                // CC or BCC and a fixed plain-text body.
                var mailees = Emails.Split(',');
                Messaging.SendEmail("Updated Script", mailees, null, null, "The Script has been updated.  Please download the new version.", false, "", this);
            }
            else DisplayAlert("Script Update", "No Email addresses were found to send to.", "OK");
        }
        //===========================================================================
        async private void SyncProductionWithCloud()
        {
            Console.WriteLine("SyncProductionWithCloud");
            // The bundled sample script cannot be synchronized; the user is told and nothing is
            // sent.
            if (Ad.scriptID == Ad.SampleScriptId)
            {
                await DisplayAlert("Cloud access", "You cannot synchronize the sample script", "OK");
                return;
            }

            bool ans = await DisplayAlert("Cloud access", "OK to combine Local production changes to cloud?", "Yes", "No");
            if (ans)
            {
                StatusLabel.Text = "Combine local changes.";
                var ca = new CloudAccess(this);
                // The status text stays visible until the synchronization awaited here finishes.
                await ca.SynchronizeDeviceAndCloud(false);
                StatusLabel.Text = "";
            }
        }
        //===========================================================================
        async private void DownloadStages()
        {
            Console.WriteLine("DownloadStages");
            bool ans = await DisplayAlert("Cloud access", "OK to Download Stages?", "Yes", "No");
            if (ans)
            {
                StatusLabel.Text = "Download Stages";
                var ca = new CloudAccess(this);
                // The five flags to DownloadFromCloud select what is fetched; here only the last
                // one is set, so only stages are downloaded.
                await ca.DownloadFromCloud(false, false, false, false, true);
                StatusLabel.Text = "";
            }
        }
        //===========================================================================
        async private void DownloadMasterSdb()
        {
            Console.WriteLine("DownMasterData");
            bool ans = await DisplayAlert("Cloud access", "OK to download Master.Sdb?", "Yes", "No");
            if (ans)
            {
                StatusLabel.Text = "Download Contcts";
                var ca = new CloudAccess(this);
                // Passes the same flags as DownMasterData, with only the first set.
                await ca.DownloadFromCloud(true, false, false, false, false);
                StatusLabel.Text = "";
            }
        }
        //===========================================================================
        async private void DownMasterData()
        {
            Console.WriteLine("DownMasterData");
            bool ans = await DisplayAlert("Cloud access", "OK to download Contact Data?", "Yes", "No");
            if (ans)
            {
                StatusLabel.Text = "Download Contacts";
                var ca = new CloudAccess(this);
                // Only the first flag is set, the same call the Download Master.Sdb button makes.
                await ca.DownloadFromCloud(true, false, false, false, false);
                StatusLabel.Text = "";
            }
        }
        //===========================================================================
        async private void CopyAllDataForBetaTest()
        {
            Console.WriteLine("CopyAllDataForBetaTest");
            bool ans = await DisplayAlert("Cloud access", "OK to Upload All Files From StagePro?", "Yes", "No");
            if (ans)
            {
                StatusLabel.Text = "Upload All Files";
                var ca = new CloudAccess(this);
                // Uploads with all scripts, logs and PDFs included and an empty support note.
                await ca.UploadToCloud(false, false, false, false, false, true, true, uploadOptions: new SupportUploadOptions { SupportInfo = "", SendAllScripts = true, SendLogs = true, SendPdfs = true });
                StatusLabel.Text = "";
            }
        }
        //===========================================================================
        async private Task<bool> ConfirmAndCopy(string prompt, string srcPath, string targPath, bool emptyTarg, string[] copyPatterns)
        {
            // Asks first and returns false on No, before any file is touched.
            bool ans = await DisplayAlert("Copy Confirm", prompt, "Yes", "No");
            if (!ans) return false;

            // An empty srcPath or targPath means the base data folder itself; otherwise the name
            // is appended as a subfolder.
            string spath = Ad.scriptBasePath;
            if (srcPath != "") spath = spath + "/" + srcPath;

            string tpath = Ad.scriptBasePath;
            if (targPath != "") tpath = tpath + "/" + targPath;
            // Does the target folder exist.  Create if not
            if (!Directory.Exists(tpath)) Directory.CreateDirectory(tpath);

            // Iterate through all Source files that match a pattern
            foreach (var pattern in copyPatterns)
            {
                Console.WriteLine("Copy Pattern: " + pattern);
                // When emptyTarg is set, target files matching the pattern are deleted just before
                // that pattern is copied, so target files no longer present in the source do not
                // remain.
                if (emptyTarg)
                {
                    // Delete all files in the Target with the pattern
                    DirectoryInfo dici = new DirectoryInfo(tpath);
                    FileInfo[] filei = dici.GetFiles(pattern);
                    foreach (FileInfo fi in filei)
                    {
                        Console.WriteLine("Delete File:" + fi.Name + " -> " + fi.FullName);
                        File.Delete(fi.FullName);

                    }
                }
                // Copy all Source files that match the pattern
                DirectoryInfo di = new DirectoryInfo(spath);
                // A missing source folder makes GetFiles throw, so source paths must exist before
                // calling.
                FileInfo[] fi2 = di.GetFiles(pattern);
                foreach (FileInfo fi in fi2)
                {
                    string targName = tpath + "/" + fi.Name;
                    Console.WriteLine("Copy File:" + fi.FullName + "\n  ---> " + targName);
                    // Existing target files with the same name are overwritten.
                    File.Copy(fi.FullName, targName, true);
                }
            }
            // True means the user confirmed and the copy loop finished; callers use it to decide
            // whether to reload data.
            return true;
        }
        //===========================================================================
        async private void CopyProductionToDemo()
        {
            // Saves the current script's S*.sdb and P*.sdb databases and Png images into the
            // __Demo__ folder, clearing older matches there first.
            bool ans = await ConfirmAndCopy("Copy Production to Demo Folder.", Ad.scriptID, "__Demo__", true, new string[] { "S*.sdb", "P*.sdb", "*.Png" });
        }
        //===========================================================================
        async private void CopyDemoToProduction()
        {
            bool ans = await ConfirmAndCopy("Copy Demo Folder to Production Data?", "__Demo__", Ad.scriptID, true, new string[] { "S*.sdb", "P*.sdb", "*.Png" });
            if (ans)
            {
                AppData ad = AppData.Instance;
                ProductionData pd = ad.Performance;
                // After the files are replaced, the script and then the production are reloaded so
                // the in-memory data matches the copied databases.
                ad.loadScript();
                pd.LoadProduction();
            }
        }
        //===========================================================================
        async private void CopyMasterToDemo()
        {
            bool ans = await ConfirmAndCopy("Copy Master Data to Demo Folder?", "", "__Demo__", true, new string[] { "App*.txt" });
            // Master.sdb is copied separately from its own PathSDB location, since the pattern
            // copy only handles App*.txt from the base folder.
            if (ans) File.Copy(Ad.Master.PathSDB, Ad.scriptBasePath + "/__Demo__/Master.sdb", true);
        }
        //===========================================================================
        async private void CopyDemoToMaster()
        {
            // emptyTarg is false because the target is the base data folder; App*.txt files there
            // that are not in the demo folder are kept.
            bool ans = await ConfirmAndCopy("Copy Demo Folder to Master Data?", "__Demo__", "", false, new string[] { "App*.txt" });
            if (ans)
            {
                AppData ad = AppData.Instance;
                MasterData md = ad.Master;
                string demoMaster = ad.scriptBasePath + "/__Demo__/Master.sdb";
                // The demo Master.sdb is copied only if it exists, so a demo folder without it
                // still restores the App*.txt files.
                if (File.Exists(demoMaster)) File.Copy(demoMaster, md.PathSDB, true);
                // Settings and master data are reloaded for the current owner so the restored
                // files take effect at once, before anything saves the settings in memory.
                ad.loadSettings();
                md.LoadMasterData(md.OwnerID);
            }
        }
        //===========================================================================
        async private void EditExpirationSettings()
        {
            // The dialog must be built before SetupDataForPupup, which writes into the entries
            // created by the build.
            BuildExpirationSettingsDialog();
            SetupDataForPupup();
            MakeGenericPopup("EXP_SETTINGS_POPUP", ExpirationsPopup, 370, 220, 12);
        }
        //===========================================================================
        void SetupDataForPupup()
        {
            // Missing settings show as "2000-01-01"; the script expiration values come from the
            // loaded production.
            EdSubscriptionSpCheck.Text = Ad.getSetting("SubscriptionExpiration", "2000-01-01");
            EdLastCloudCheck.Text = Ad.getSetting("LastCloudCheck", "2000-01-01");
            EdScriptExpiration.Text = Ad.Performance.ProductionExpiration;
            EdScriptExpLastcheck.Text = Ad.Performance.LastExpireCheck;
        }
        //===========================================================================
        private void BuildExpirationSettingsDialog()
        {
            // The popup is created once; later opens reuse it, and SetupDataForPupup refreshes its
            // values.
            if (ExpirationsPopup != null) return;

            // Create the Popup
            ExpirationsPopup = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.TextBackground
            };

            EdSubscriptionSpCheck = new Entry();
            EdLastCloudCheck = new Entry();
            EdScriptExpLastcheck = new Entry();
            EdScriptExpiration = new Entry();
            AddEntryLineToPopup(EdSubscriptionSpCheck, "Subscription Expires", 0);
            AddEntryLineToPopup(EdLastCloudCheck, "Last Cloud Check", 1);
            // Rows 0, 1, 3 and 4 are used, so row 2 is left as a gap between the app-wide settings
            // and the script settings.
            AddEntryLineToPopup(EdScriptExpiration, "Script Expires", 3);
            AddEntryLineToPopup(EdScriptExpLastcheck, "Script Last Checked", 4);

            var btnSave = new Button { Text = "Save", Command = new Command(() => { SaveExpirationData(); }) };
            var btnCancel = new Button { Text = "Cancel", Command = new Command(() => { CloseGenericPopup(false); }) };

            // The buttons sit at y 180, below the last entry row, which starts at 150.
            SetupBottomButtons(ExpirationsPopup, 180, btnSave, btnCancel);
        }
        //===========================================================================
        private void AddEntryLineToPopup(View vw, string viewLabel, int row)
        {
            // Each entry is styled before it is placed; labels are added unstyled.
            if (vw is Entry) Utils.FormatEntry(vw as Entry, "");

            // Tops are row*35+10, so rows 0, 1, 3, 4 give 10, 45, 115 and 150; the label is
            // dropped 3 units to line up with the entry text.
            int nextTop = (row * 35) + 10;
            ExpirationsPopup.Children.Add(vw, Constraint.Constant(5), Constraint.Constant(nextTop), Constraint.Constant(120), Constraint.Constant(30));

            Label templbl = new Label { Text = viewLabel };
            ExpirationsPopup.Children.Add(templbl, Constraint.Constant(130), Constraint.Constant(nextTop + 3), null, Constraint.Constant(30));
        }
        //===========================================================================
        private void SaveExpirationData()
        {
            // The popup is closed first, then the entry texts are saved as typed, with no date
            // check.
            CloseGenericPopup(false);
            Ad.saveSetting("SubscriptionExpiration", EdSubscriptionSpCheck.Text, false);
            Ad.saveSetting("LastCloudCheck", EdLastCloudCheck.Text, true);
            // The in-memory production values are updated first, and then the same values are
            // written to its database settings.
            Ad.Performance.ProductionExpiration = EdScriptExpiration.Text;
            Ad.Performance.LastExpireCheck = EdScriptExpLastcheck.Text;
            // Both database settings are written inside one transaction between OpenDb and
            // CloseDb.
            Ad.Performance.OpenDb();
            Ad.Performance.BeginTransaction();
            Ad.Performance.SetDataBaseSetting("Expiration", Ad.Performance.ProductionExpiration);
            Ad.Performance.SetDataBaseSetting("LastExpirationCheck", Ad.Performance.LastExpireCheck);
            Ad.Performance.CommitTransaction();
            Ad.Performance.CloseDb();
        }
        //===========================================================================
        void ChangeColorSchemes()
        {
            // Create SelectableItem for each color scheme
            List<SelectableItem> sList = new List<SelectableItem>();
            // Each item's Id and SelPos are the scheme's index, which PopupIsComplete uses to pick
            // the scheme back out.
            for (int i = 0; i < Ad.ColorSchemes.Count; i++)
            {
                var newColor = new SelectableItem { Title = Ad.ColorSchemes[i].SchemeName, Id = i.ToString(), SelPos = i };
                sList.Add(newColor);
            }

            SelectFromList("COLOR_SCHEME", "Select Colors", sList, false, 320, true);
        }
        //===========================================================================
        private void SetupColorScheme(AppColors appColors)
        {
            // Picking the scheme already in use does nothing, so no setting is saved and nothing
            // is redrawn.
            if (Ad.Colors == appColors) return;

            // The scheme is stored by name, and Ad.Colors is set before the refresh, so the new
            // scheme is in place when the page and menus are recoloured.
            Ad.saveSetting("ColorScheme", appColors.SchemeName, true);
            Ad.Colors = appColors;

            SetCurrentPageColors();
        }
        //===========================================================================
        private void SetCurrentPageColors()
        {
            // Recolours this page's layout, then the app's master colors and the main menu.
            this.PageLayout.BackgroundColor = App.TextBackground;
            App.ResetMasterColors();
            Ad.MainMenu.ResetMenuColors();
        }
    }
}
