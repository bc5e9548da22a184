/*
 * Builds a support page where the user picks log files, scripts and PDF reports to upload, and can
 * optionally refresh the server's purchase record from the device. The constructor fills a
 * RelativeLayout with checkboxes and buttons at fixed coordinates, then wraps it in a scroll view
 * as the page's detail area. The send button copies the checkbox states into SupportUploadOptions
 * and asks for confirmation. It then attaches a system-info text and a recursive directory listing
 * of the script folder, and hands everything to CloudAccess. The two script checkboxes are linked
 * through their checked actions, so checking one clears the other.
 */
using Plugin.InAppBilling;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xamarin.Forms;

namespace Theatre
{
    public class DiagnosticsPage : RightMenuWithPopupsPage
    {
        /// <summary>
        /// Shared AppData singleton that supplies the settings, script id, app flags and the web
        /// access object used throughout this page.
        /// </summary>
        private AppData Ad = AppData.Instance;
        private RelativeLayout PageLayout;
        private CheckBox CbxLogFiles;
        private CheckBox CbxCurrentScript;
        private CheckBox CbxAllScripts;
        private CheckBox CbxZipFiles;
        private CheckBox CbxPdfFiles;
        private bool PageIsInitialized;

        public DiagnosticsPage()
        {
            Title = "Support";
            // Must run before the ScrollView is built, because BuildPageLayout is what creates
            // PageLayout.
            BuildPageLayout();

            //Scroll view
            DetailArea = new ScrollView { Content = PageLayout };

            PageIsInitialized = true;

            Utils.Log("In Diagnostics Page");
            Utils.Log("Support Page title: {0}", Title);
        }
        private void BuildPageLayout()
        {
            //Declarations
            Label LabelIntro;
            Button ButtonSendFiles;
            Button ButtonRefreshServer;
            string ScriptTitle = Ad.scriptTitle;

            CbxLogFiles = new CheckBox { Text = "Send Log Files" };
            CbxCurrentScript = new CheckBox { Text = "Send Current Script - " + ScriptTitle };
            CbxAllScripts = new CheckBox { Text = "Send All Scripts" };

            CbxZipFiles = new CheckBox { Text = "Compress Files" };
            CbxPdfFiles = new CheckBox { Text = "Report Files (PDF)" };

            CbxLogFiles.IsChecked = true;
            CbxZipFiles.IsChecked = false;
            CbxPdfFiles.IsChecked = false;

            // An empty scriptID means no script is open, so All Scripts starts checked and Current
            // Script starts unchecked; otherwise the reverse.
            CbxAllScripts.IsChecked = (Ad.scriptID == "");
            CbxCurrentScript.IsChecked = !CbxAllScripts.IsChecked;

            // Linking the two script boxes; see the handlers at the end of the class for the exact
            // rules.
            CbxAllScripts.SetCheckedAction(AllScriptsWasClicked);
            CbxCurrentScript.SetCheckedAction(CurrentScriptsWasClicked);

            //Devloper tools
            bool IsDeveloper = Ad.IsDeveloper();
            ButtonSendFiles = new Button
            {
                Text = " Send Selected Files ",
                IsEnabled = true,
                Command = new Command(() => SendDataFiles())
            };
            ButtonRefreshServer = new Button
            {
                Text = " Refresh Server ",
                IsEnabled = true,
                Command = new Command(() => RefreshServer())
            };

            //Button formatting
            Utils.FormatButton(ButtonSendFiles, App.TextBackground);
            Utils.FormatButton(ButtonRefreshServer, App.TextBackground);

            //Create the page layout
            PageLayout = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.TextBackground,
            };

            LabelIntro = new Label { Text = "Select information to send for support." };

            // RowYPos is the running vertical offset (passed as yPos) and RowSpacing is the row
            // spacing of 35; each row adds 35 before placing its control.
            int RowYPos = 25;
            int RowSpacing = 35;
            AddControlToLayout(LabelIntro, 10, RowYPos);
            // The Current Script row is only placed when a script is open, so when it is hidden
            // its box is forced off and cannot be sent.
            if (Ad.scriptID == "")
            {
                CbxAllScripts.IsChecked = true;
                CbxCurrentScript.IsChecked = false;
            }
            else
            {
                // With a script open the rows land at 25 (label), 60, 95, 130, then 165 for the
                // PDF box if present, and the send button at 200 (or 165 without it).
                RowYPos += RowSpacing; AddControlToLayout(CbxCurrentScript, 30, RowYPos);
            }
            RowYPos += RowSpacing; AddControlToLayout(CbxAllScripts, 30, RowYPos);
            RowYPos += RowSpacing; AddControlToLayout(CbxLogFiles, 30, RowYPos);
            if (Ad.IsStagePro) { RowYPos += RowSpacing; AddControlToLayout(CbxPdfFiles, 30, RowYPos); }
            RowYPos += RowSpacing; AddControlToLayout(ButtonSendFiles, 55, RowYPos);

            // A user counts as registered when the UserID setting is non-empty.
            bool IsRegistered = (!(Ad.getSetting("UserID", "") == ""));
            if (Ad.IsMyLines && IsRegistered)
            {
                Label LabelCloud = new Label() { Text = "Other options." };
                // Two spacings leave a visible gap before the second group; after a send button at
                // 200 the label sits at 270.
                RowYPos += (RowSpacing * 2); AddControlToLayout(LabelCloud, 10, RowYPos);
                // Eight less than a full spacing keeps the button close to its label, so 270 + 27
                // puts it at 297.
                RowYPos += RowSpacing - 8; AddControlToLayout(ButtonRefreshServer, 55, RowYPos);
            }
        }
        /// <summary>
        /// Asks for confirmation, then posts the UserID to the RefreshServer service call. On an OK
        /// result it stores the returned StringVal through InAppPurchasing.SetPurchasedValue. A
        /// success message appears only when StringVal is non-empty; a failed post or an empty
        /// StringVal shows nothing.
        /// </summary>
        private async void RefreshServer()
        {
            // Refresh server with local information
            bool sendFiles;
            string LineLearnerType = Ad.IsStagePro ? "StagePro" : "MyLines";
            sendFiles = await DisplayAlert("Support", "OK to refresh server from " + LineLearnerType + "?", "Yes", "No");
            if (sendFiles)
            {
                try 
                {
                    if (Ad.InternetIsAvailable())
                    {
                        WebAccess wa = Ad.webAccess;
                        wa.SetupNewServiceCall("RefreshServer", this);

                        string UserID = Ad.getSetting("UserID", "");
                        if (UserID == "")
                        {
                            // An empty UserID is sent as "~" so the parameter is never blank.
                            UserID = "~";
                        }
                        wa.AddParam("UserID", UserID);

                        ShowActivity(true);
                        bool Success = await wa.PostData();
                        ShowActivity(false);
                        if (Success)
                        {
                            string Result = wa.GetResultValue("Result");
                            if (Result.Equals("OK"))
                            {
                                string PurchasedValue = wa.GetResultValue("StringVal");
                                if (PurchasedValue != "")
                                {
                                    InAppPurchasing.SetPurchasedValue(PurchasedValue);
                                    await DisplayAlert("Support", "Server refreshed with local information.", "OK");
                                }
                            }
                            else
                            {
                                Utils.Log("Diag 1: " + Result);
                                // A non-OK result text is both logged and shown to the user
                                // verbatim.
                                await DisplayAlert("Error", Result, "OK");
                            }
                        }
                    }
                    else
                    {
                        await DisplayAlert("Support", "Internet is not available", "OK");
                    }
                }
                catch (Exception ex)
                {
                    ShowActivity(false);
                    Utils.Log("Diag 2: " + ex.ToString());
                    await DisplayAlert("Connection Error", ex.ToString(), "OK");
                }
            }
        }
        /// <summary>
        /// Collects the checkbox states, rejects an empty selection, confirms, then uploads with
        /// the support text attached.
        /// </summary>
        private async void SendDataFiles()
        {
            // Upload the selected support files to the cloud
            Console.WriteLine("CopyAllDataForBetaTest");

            SupportUploadOptions suo = new SupportUploadOptions();
            suo.SendLogs = CbxLogFiles.IsChecked;
            suo.CompressFiles = CbxZipFiles.IsChecked;
            suo.SendPdfs = CbxPdfFiles.IsChecked;
            suo.SendCurrentScript = CbxCurrentScript.IsChecked;
            suo.SendAllScripts = CbxAllScripts.IsChecked;
            suo.ScriptId = Ad.scriptID;

            // Compress Files alone does not count as something to send; the alert here is not
            // awaited before returning.
            if (!suo.SendLogs && !suo.SendPdfs && !suo.SendAllScripts && !suo.SendCurrentScript)
            {
                DisplayAlert("Support", "Nothing has been selected to send.", "OK");
                return;
            }

            bool sendFiles;
            string LineLearnerType = Ad.IsStagePro ? "StagePro" : "MyLines";
            sendFiles = await DisplayAlert("Support", "OK to Upload All Files From " + LineLearnerType + "?", "Yes", "No");
            if (sendFiles)
            {
                // Get system info
                string SystemInfo = GetSystemInfo();

                // Get file listing
                string DirectoryListing = GetDirectoryListing(Ad.scriptBasePath, true);

                // Add support info to send object
                suo.SupportInfo = SystemInfo + "\n\n" + DirectoryListing;

                // Send Files
                CloudAccess ca = new CloudAccess(this);

                // CloudAccess is given a UserID for the upload; an unregistered user gets a
                // temporary tag in yyMMdd form, which is blanked again after the upload returns.
                bool UnRegistered = (Ad.getSetting("UserID", "").Equals(""));
                if (UnRegistered)
                {
                    // User is not registered so provide unique tag for this download.
                    string Tag = DateTime.Now.ToString("yyMMdd");
                    Ad.saveSetting("UserID", Tag);
                }

                // Only the named uploadOptions argument carries this page's selections.
                await ca.UploadToCloud(false, false, false, false, false, true, false, uploadOptions: suo);

                if (UnRegistered)
                {
                    // Return the UserID to blank.
                    Ad.saveSetting("UserID", "");
                }
            }
        }
        /// <summary>
        /// Builds a newline-separated text block of app, user and device details for the support
        /// upload.
        /// </summary>
        private string GetSystemInfo()
        {
            string SystemInfo = "";

            // app version
            string AppVersion = Ad.appVersion;
            // The build number is appended only when non-blank, so version "2.1" with build "45"
            // becomes "2.1 (45)".
            if (Ad.AppBuildNo.Trim() != "")
            {
                AppVersion += " (" + Ad.AppBuildNo + ")";
            }
            // This picks the app name with IsMyLines, whereas the confirmation prompts pick it
            // with IsStagePro.
            string LineLearner = (Ad.IsMyLines) ? "MyLines" : "StagePro";
            // The "F" format is the full date and long time pattern of the current culture.
            SystemInfo = "Local time: " + DateTime.Now.ToString("F") + "\n" +
                "App: " + LineLearner + "\n" +
                "App Version: " + AppVersion + "\n" +
                "Registered Number: " + Ad.getSetting("UserID", "");

            // The email line is added only when a sign-on email has been saved.
            string SignInEmail = Ad.getSetting("SignOnEmail", "");
            if (SignInEmail != "")
            {
                SystemInfo += "\n" + "Email: " + SignInEmail;
            }

            // OS version
            SystemInfo += "\n" + "OS Version: " + Ad.osVersion;

            // device name
            SystemInfo += "\n" + "Device : " + Ad.deviceName;

            return SystemInfo;
        }
        /// <summary>
        /// Produces a DIR-style listing: file lines, then subdirectory lines, then totals, then the
        /// same block for each subdirectory in turn. subDir is the path relative to
        /// PrimaryRootPath, accumulated as the recursion goes deeper.
        /// </summary>
        private string GetDirectoryListing(string PrimaryRootPath, bool IncludeSubDirs = true, bool topLevel = true, string subDir = "")
        {
            int FileCounter = 0;
            int DirCounter = 0;
            long TotalFileSize = 0;
            string line = "";
            StringBuilder sb = new StringBuilder();

            string StartDirectory = PrimaryRootPath;
            // The top level prints the full root path as its header, while nested calls print only
            // their relative path.
            if (topLevel)
            {
                sb.AppendLine("\n    " + "Directory of " + StartDirectory + "\n");
            }
            else
            {
                // A nested call with an empty subDir lists the root again with no header.
                if (subDir != "")
                {
                    StartDirectory = System.IO.Path.Combine(StartDirectory, subDir);
                    sb.AppendLine("    " + "Directory of " + subDir + "\n");
                }
            }

            List<string> fileEntries = new List<string>(Directory.EnumerateFiles(StartDirectory));
            foreach (string fileName in fileEntries)
            {
                FileCounter++;
                line = System.IO.Path.GetFileName(fileName);
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(fileName);
                // The "#" format prints nothing for zero, so an empty file shows a blank size
                // padded to 12 characters; 1234567 becomes "   1,234,567".
                string strFileSize = fileInfo.Length.ToString("###,###,###").PadLeft(12);
                TotalFileSize = TotalFileSize + fileInfo.Length;
                line = string.Format("{0} {1} {2}",
                                     fileInfo.LastWriteTime.ToString("MM/dd/yyyy  HH:mm:ss"),
                                     strFileSize,
                                     fileInfo.Name);
                sb.AppendLine(line);
            }

            // Recurse into subdirectories of this directory.
            List<string> subdirectoryEntries = new List<string>(Directory.EnumerateDirectories(StartDirectory));
            // Only the names are kept here, so the recursion runs after this directory's totals
            // are written and each block stays whole before its children.
            List<string> subdirectoryNames = new List<string>();
            foreach (string subdirectory in subdirectoryEntries)
            {
                System.IO.DirectoryInfo subdirInfo = new System.IO.DirectoryInfo(subdirectory);
                line = string.Format("{0}   <DIR>      {1}",
                                     subdirInfo.LastWriteTime.ToString("MM/dd/yyyy  HH:mm:ss"),
                                     subdirInfo.Name);
                sb.AppendLine(line);
                DirCounter++;
                subdirectoryNames.Add(subdirInfo.Name);
            }

            // As with file sizes, a zero total prints as blank padding rather than 0.
            sb.AppendLine(string.Format("{0,9} File(s) {1,15} bytes", FileCounter, TotalFileSize.ToString("###,###,###,###")));
            sb.AppendLine(string.Format("{0,9} Dir(s)  \n", DirCounter));

            if (IncludeSubDirs)
            {
                foreach (string subdirectory in subdirectoryNames)
                {
                    // A ".config" directory still appears as a <DIR> line, but its contents are
                    // never listed, at any depth.
                    if (subdirectory == ".config")
                    {
                        continue;
                    }
                    string subDirName;
                    if (subDir == "")
                    {
                        subDirName = subdirectory;
                    }
                    else
                    {
                        // Nested names build up the relative path, e.g. "Scripts" then "Old" gives
                        // Path.Combine("Scripts", "Old").
                        subDirName = System.IO.Path.Combine(subDir, subdirectory);
                    }
                    // The root is passed through unchanged, and the child combines it with
                    // subDirName to find its directory.
                    sb.AppendLine(GetDirectoryListing(PrimaryRootPath, IncludeSubDirs, topLevel: false, subDir: subDirName));
                }
            }

            return sb.ToString();
        }

        //+++ Page Layout Stuff
        private void AddControlToLayout(View ctl, int xPos, int yPos)
        {
            // Controls are positioned absolutely by constant x and y constraints, so each row's
            // placement depends only on the offsets passed in.
            PageLayout.Children.Add(ctl,
                Constraint.Constant(xPos),
                Constraint.Constant(yPos));
        }
        /// <summary>
        /// Checking All clears Current, but unchecking All leaves Current as it is, so both can end
        /// up off.
        /// </summary>
        private void AllScriptsWasClicked(bool isChecked)
        {
            if (isChecked)
            {
                CbxCurrentScript.IsChecked = !isChecked;
            }
        }
        /// <summary>
        /// Current always drives All to its inverse, so unchecking Current re-checks All.
        /// </summary>
        private void CurrentScriptsWasClicked(bool isChecked)
        {
            CbxAllScripts.IsChecked = !isChecked;
        }
    }
}
