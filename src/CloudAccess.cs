/*
 * Moves a script's data between the device and the cloud through one shared Ad.webAccess object:
 * bulk file upload, selective file download, a two-way merge of changed production and master
 * records, and a licence-expiry query. Each public call follows the same pattern: check for a
 * stored UserID, check connectivity, start a new service call, add parameters, post, then read the
 * "Result" value, where only "OK" leads to processing. Downloaded files are Base64-style encoded
 * strings that ProcessDownloadedDataFiles writes under Ad.scriptBasePath before asking AppData to
 * reload the script.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace Theatre
{
    public class CloudAccess
    {
        /// <summary>
        /// AppData singleton that supplies settings, paths, the shared WebAccess instance and the
        /// in-memory production, master and script objects.
        /// </summary>
        AppData Ad = AppData.Instance;
        RightMenuWithPopupsPage BasePage;

        /// <summary>
        /// Pd, Md and Sd are copied from AppData once, in the constructor, so a later replacement
        /// of Ad.Performance, Ad.Master or Ad.script is not seen by this instance.
        /// </summary>
        ProductionData Pd;
        MasterData Md;
       
        Script Sd;
        
        // (filled in by overridden ExecuteAsyncCall if has trouble accessing the service 
        //  or in the current service when handling AsParams so we can pass these back 
        //  in proper JSON format to the server for logging)
        public string CallResult = "";   // probably left blank most of the time - used only if communication problems at the base class level
        /// <summary>
        /// Set to the server's "Result" string by the upload, download and expiration calls, which
        /// also clear both fields at the start; SynchronizeDeviceAndCloud neither clears nor sets
        /// them.
        /// </summary>
        public string ServiceResult = "";// this is filled in from the resulting data being downloaded

        // =========================================================================
        public CloudAccess(RightMenuWithPopupsPage basePage)
        {
            BasePage = basePage;
            Pd = Ad.Performance;
            Sd = Ad.script;
            Md = Ad.Master;
        }
        /// <summary>
        /// Appends one encoded SupportFileInfo per matching file directly inside path, without
        /// recursing, and does nothing if the folder is missing; subPath becomes the stored
        /// relative name, so with subPath "" the entry is just the file name.
        /// </summary>
        void GetFilesInFolder(string path, string subPath, string pattern, List<SupportFileInfo> supporFiles, SupportUploadOptions uploadOptions)
        {
            if (Directory.Exists(path))
            {
                DirectoryInfo di = new DirectoryInfo(path);
                FileInfo[] fileEntries = di.GetFiles(pattern);
                foreach (FileInfo fi in fileEntries)
                {
                    // skip some files
                    if (fi.Name.StartsWith(".DS_"))
                    {
                        continue;
                    }

                    // Lowercasing the extension lets filters below match ".PDF" or ".TXT" as well.
                    string ext = Path.GetExtension(fi.Name).ToLower();

                    // eliminate open files..
                    if (ext == ".m4a" || ext == ".3gp")
                        continue;

                    // A null uploadOptions means no PDF or log filtering, which is how the
                    // selective upload paths call this.
                    if (uploadOptions != null)
                    {
                        if (!uploadOptions.SendPdfs && ext == ".pdf")  //if they do not want pdfs, D O    N O T    send
                            continue;

                        // Both checks are case-insensitive, so "Log_run.TXT" is left out when
                        // SendLogs is false, while "log.txt" is kept because it lacks the
                        // underscore.
                        if (!uploadOptions.SendLogs && ext == ".txt" && fi.Name.ToLower().StartsWith("log_"))  // if they do not want logs, D O    N O T    send
                            continue;
                    }

                    // The disk path is built with "/", while the upload name uses
                    // Path.Combine(subPath, name), so the server receives names relative to the
                    // script base folder.
                    string fullPath = path + "/" + fi.Name;

                    SupportFileInfo sfi = new SupportFileInfo();
                    sfi.FileName = Path.Combine(subPath, fi.Name);
                    sfi.FileContents = WebAccess.GetFileAsEncodedString(fullPath);

                    supporFiles.Add(sfi);
                }
            }
        }
        /// <summary>
        /// Collects files from the script base folder or one named subfolder, then optionally from
        /// that folder's immediate subfolders (one level only); results accumulate into the
        /// caller's list across calls.
        /// </summary>
        void AddFilesToUpload(List<SupportFileInfo> fileInfo, string subFolder, string filePattern, bool bIncludeSubDirs, SupportUploadOptions uploadOptions)
        {
            string path = Ad.scriptBasePath;

            if (subFolder != "")
            {
                path = Path.Combine(path, subFolder); 
            }

            GetFilesInFolder(path, subFolder, filePattern, fileInfo, uploadOptions);

            // Subfolders are only walked when options ask for the current or all scripts; a null
            // options object always disables the walk, whatever bIncludeSubDirs says.
            if (uploadOptions == null || !(uploadOptions.SendCurrentScript || uploadOptions.SendAllScripts))
                bIncludeSubDirs = false;

            if (bIncludeSubDirs)
            {
                List<string> dirFolders = new List<string>(Directory.EnumerateDirectories(path));
                foreach (string sub in dirFolders)
                {
                    // Takes the last "/" segment as the folder name, e.g. ".../base/abc123" gives
                    // "abc123", which is used both for the disk path and as the upload prefix.
                    string subPath = sub.Substring(sub.LastIndexOf("/") + 1);

                    bool doSubFolder = true;
                    if (uploadOptions !=  null && uploadOptions.SendCurrentScript)
                    {
                        // With SendCurrentScript and ScriptId "S1", only "__Masters__" (any case)
                        // and "S1" are walked; an empty ScriptId keeps every subfolder.
                        if (uploadOptions.ScriptId != "" 
                         && subPath.ToLower() != "__masters__"
                         && subPath != uploadOptions.ScriptId)
                            doSubFolder = false;
                    }

                    if(doSubFolder)
                        GetFilesInFolder(path + "/" + subPath, subPath, filePattern, fileInfo, uploadOptions);
                }
            }
        }
        //==================================================================================
        public async System.Threading.Tasks.Task<bool> UploadToCloud(bool bMaster, bool bProduction, bool bScript, bool bPersScriptSettings, bool bStages, bool bAllFiles, bool bBetaUpload,
                                                 string userID = "", string scriptID = "", string betaBase = "", SupportUploadOptions uploadOptions = null)
        {
            // Empty arguments fall back to the stored UserID and the current script; the
            // registration check below still reads the stored setting, so passing a userID does
            // not bypass it.
            if (userID == "")
                userID = Ad.getSetting("UserID", "");

            if (scriptID == "")
                scriptID = Ad.scriptID;

            CallResult = "";
            ServiceResult = "";

            // NO USER ID OR SCRIPT ID, CANNOT RUN THIS SERVICE
            if (Ad.getSetting("UserID", "").Equals(""))
            {
                // Answering Yes routes the main menu to the web setup item; either way the upload
                // stops and the method returns false, its only false result.
                bool answer = await BasePage.DisplayAlert("Cloud Error", "You must register on web to access cloud data. Register now?", "Yes", "No");
                if (answer)
                {
                    Ad.MainMenu.Selected("mnuWebSetup");
                }

                return false;
            }
            

            try
            {
                // When offline, only an alert is shown and the method still returns true.
                if (Ad.InternetIsAvailable())
                {
                    WebAccess wa = Ad.webAccess;
                    // Starting a new service call on the shared WebAccess is assumed to reset its
                    // parameters, so this must come before any AddParam.
                    wa.SetupNewServiceCall("CopyDeviceFilesToCloud", BasePage);

                    wa.AddParam("UserID", Ad.getSetting("UserID", ""));
                    
                    wa.AddParam("UseBetaFolder", bBetaUpload? "Y" : "N");
                    wa.AddParam("BetaPrefix", betaBase);

                    // build up the list of files to send...
                    List<SupportFileInfo> fileInfo = new List<SupportFileInfo>();

                    if (bAllFiles)
                    {
                        // The bAllFiles path dereferences uploadOptions, so callers choosing it
                        // pass options; non-empty SupportInfo text is sent as a virtual
                        // "SupportInfo.txt" ahead of the real files.
                        if (uploadOptions.SupportInfo != "")
                        {
                            SupportFileInfo sfi = new SupportFileInfo();
                            sfi.FileName = "SupportInfo.txt";
                            sfi.FileContents = WebAccess.GetTextAsEncodedString(uploadOptions.SupportInfo);

                            fileInfo.Add(sfi);
                        }
                        AddFilesToUpload(fileInfo, "", "*.*", true, uploadOptions);
                        // A full support upload sends an empty OwnerID, while the selective path
                        // below sends the resolved userID.
                        wa.AddParam("OwnerID", "");  // clear it out if none set
                    }
                    else
                    {
                        wa.AddParam("OwnerID", userID);
                        if (bMaster)
                        {
                            // Master data comes from two places: Master.sdb at the base folder and
                            // every .sdb in "__Masters__"; the others read only the named file, or
                            // every .Png for stages, from the script's folder.
                            AddFilesToUpload(fileInfo, "", "Master.sdb", false, null);
                            AddFilesToUpload(fileInfo, "__Masters__", "*.sdb", false, null);
                        }
                        if (bProduction)
                            AddFilesToUpload(fileInfo, scriptID, "Production.sdb", false, null);
                        if (bScript)
                            AddFilesToUpload(fileInfo, scriptID, "Script.sdb", false, null);
                        if (bPersScriptSettings)
                            AddFilesToUpload(fileInfo, scriptID, "ScriptData.txt", false, null);
                        if (bStages)
                            AddFilesToUpload(fileInfo, scriptID, "*.Png", false, null);
                    }
                    
                    // The whole list, contents included, is serialized into one JSON string and
                    // sent as a single parameter.
                    string fileList = JsonConvert.SerializeObject(fileInfo);

                    wa.AddParam("EncodedFileList", fileList);

                    BasePage.ShowActivity(true);
                    // ShowActivity(false) also runs in the catch block, so the busy indicator is
                    // cleared if PostData throws.
                    bool success = await wa.PostData();

                    BasePage.ShowActivity(false);

                    if (success)
                    {
                        string sr = wa.GetResultValue("Result");
                        ServiceResult = sr;   // so I think we should copy this back into App-level variables
                        if (sr == "OK")
                        {
                            // The upload response may carry files too, so it goes through the same
                            // download processing as DownloadFromCloud.
                            ProcessDownloadedDataFiles(wa, scriptID);
                            await BasePage.DisplayAlert("Cloud", "Files successfully uploaded", "OK");
                        }
                        else
                        {
                            await BasePage.DisplayAlert("Cloud Access Problem", sr, "OK");
                        }
                    }
                }
                else
                { 
                    await BasePage.DisplayAlert("Cloud Upload", "Internet is not available", "OK");
                }
            }
            catch (Exception e)
            {
                // Exceptions are reported with their full text and the method still returns true.
                BasePage.ShowActivity(false);

                await BasePage.DisplayAlert("Connection Error", e.ToString(), "OK");
            }

            return true;
        }

        //==================================================================================
        public async System.Threading.Tasks.Task<bool> DownloadFromCloud(bool master, bool bProduction, bool bScript, bool bPersScriptSettings, bool bStages, 
            string userID = "", string scriptID = "", string successMessage = "", bool bIsProduction = true)
        {

            // Defaults match UploadToCloud; the registration check again uses the stored UserID,
            // not the argument.
            if(userID == "")
                userID = Ad.getSetting("UserID", "");

            if (scriptID == "")
                scriptID = Ad.scriptID;

            CallResult = "";
            ServiceResult = "";

            // NO USER ID OR SCRIPT ID, CANNOT RUN THIS SERVICE
            if (Ad.getSetting("UserID", "").Equals(""))
            {
                bool answer = await BasePage.DisplayAlert("Cloud Error", "You must register on web to access cloud data. Register now?", "Yes", "No");
                if (answer)
                {
                    Ad.MainMenu.Selected("mnuWebSetup");
                }

                return false;
            }

            try
            {
                if (Ad.InternetIsAvailable())
                {
                    WebAccess wa = Ad.webAccess;
                    wa.SetupNewServiceCall("DownloadMyLinesData", BasePage);

                    wa.AddParam("UserID", userID);
                    wa.AddParam("ScriptID", scriptID);
                    wa.AddParam("GetMaster", master ? "Y" : "N");
                    wa.AddParam("GetProduction", bProduction ? "Y" : "N");
                    wa.AddParam("GetScript", bScript ? "Y" : "N");
                    wa.AddParam("GetScriptPersonal", bPersScriptSettings ? "Y" : "N");
                    wa.AddParam("GetStages", bStages ? "Y" : "N");
                    // Each Y/N flag tells the service which file types to return;
                    // ProcessDownloadedDataFiles then writes whatever came back.
                    wa.AddParam("IsProduction", bIsProduction ? "Y" : "N");

                    // used if this script is a myLines script transfered to this production run
                    wa.AddParam("MyLinesUserID", Ad.getSetting("UserID", ""));

                    // The busy indicator wraps only the post; a throw is handled by the catch,
                    // which clears it again.
                    BasePage.ShowActivity(true);
                    bool success = await wa.PostData();
                    BasePage.ShowActivity(false);

                    if (success)
                    {


                        string sr = wa.GetResultValue("Result");

                        ServiceResult = sr;
                        if (sr == "OK")
                        {
                            // must have been an id, even if invalid, as we get this message if it was invalid..
                            if (Ad.IsMyLines && bScript)
                            {
                                // In MyLines mode a script request that returns no ScriptFile is
                                // treated as a failure and returns false before any file is
                                // written.
                                string test = wa.GetResultValue("ScriptFile");
                                if (test == "")
                                {
                                    await BasePage.DisplayAlert("Cloud", "Problem downloading script (CA-001).  Please contact support.", "OK");
                                    return false;
                                }
                            }

                            // All returned files are written and, if script data changed, the
                            // script reloads before the success alert.
                            ProcessDownloadedDataFiles(wa, scriptID);

                            // ONLY show success message if it actually got something, otherwise you get a lot of useless on startup:
                            if (successMessage != "None")
                                await BasePage.DisplayAlert("Cloud", "Files successfully downloaded", "OK");
                        }
                        else
                        {
                            await BasePage.DisplayAlert("Cloud Access Problem", sr, "OK");
                        }
                    }
                }
                else
                {
                    await BasePage.DisplayAlert("Cloud Download", "Internet is not available", "OK");
                }
            }
            catch (Exception ex)
            {
                BasePage.ShowActivity(false);
                await BasePage.DisplayAlert("Connection Error", ex.ToString(), "OK");
            }

            // Server-side failures and connection errors still end here with true; false comes
            // only from the registration and MyLines checks.
            return true;    
        }

        // =========================================================================
        void ProcessDownloadedDataFiles(WebAccess wa, string scriptID)
        {
            string encFile;
            // Set when personal settings, the script or new stage images arrive; a production file
            // alone does not trigger Ad.loadScript.
            bool bDataImportReload = false;

            if (scriptID == "")
                scriptID = Ad.scriptID;

            encFile = wa.GetResultValue("MasterFile");
            if (encFile != "")
            {
                string sPath = Ad.scriptBasePath;

                // The master file is saved under the current user's ID inside "__Masters__" and
                // then loaded into Ad.Master straight away.
                string filePath = sPath + "/__Masters__/" + Ad.getSetting("UserID", "") + ".sdb";
                WebAccess.SaveEncodedStringToFile(encFile, filePath);

                Ad.Master.LoadMasterData(Ad.getSetting("UserID", ""));
            }

            string sAppPath = Ad.scriptBasePath;
            string scriptPath = sAppPath + "/" + scriptID;

            // The script folder must exist before any file write and before
            // ProcessDownloadedStageFiles lists it.
            if (!Directory.Exists(scriptPath))
            {
                Directory.CreateDirectory(scriptPath);
            }

            encFile = wa.GetResultValue("ScriptPersonalFile");
            if (encFile != "")
            {
                // Save the script file to the App Data folder on the Android device
                string filePath = scriptPath + "/ScriptData.txt";
                WebAccess.SaveEncodedStringToFile(encFile, filePath);

                bDataImportReload = true;
            }

            encFile = wa.GetResultValue("ScriptFile");
            if (encFile != "")
            {

                // Save the script file to the App Data folder on the Android device
                string filePath = scriptPath + "/Script.sdb";

                WebAccess.SaveEncodedStringToFile(encFile, filePath);

                bDataImportReload = true;  // so it will reload it..
            }

            // The production file is written to disk only; SynchronizeDeviceAndCloud reloads it
            // through Pd.LoadProduction.
            encFile = wa.GetResultValue("ProductionFile");
            if (encFile != "")
            {

                // Save the script file to the App Data folder on the Android device
                string filePath = scriptPath + "/Production.sdb";

                WebAccess.SaveEncodedStringToFile(encFile, filePath);
            }


            // Stage images arrive as one JSON string that is parsed separately; an empty value
            // leaves existing images untouched.
            string sStageRawData = wa.GetResultValue("StageFiles");
            int newFileCount = ProcessDownloadedStageFiles(sStageRawData, scriptPath);
            if (newFileCount > 0)
                bDataImportReload = true;

            // A single reload covers all the file types that set the flag, however many of them
            // arrived.
            if(bDataImportReload)
                Ad.loadScript();   // was just downloaded so assume it is the most current that we have to use..
        }
        //=================================================================================================
        // NOTE: this must process the JSON INTERNALLY - since it over flowed the max communication buffer
        //           for a full script if they added a lot of stages.
        int ProcessDownloadedStageFiles(string stageRawData, string stagePath)
        {
            // An empty string means no stage data, and the existing images are kept.
            if (stageRawData == "")
                return 0;

            int fileCount = 0;

            // DELETE ALL THE .PNG FILES FIRST
            DirectoryInfo di = new DirectoryInfo(stagePath);
            // Every .Png in the folder is deleted before writing, so a payload of "[]" clears all
            // stage images and returns 0.
            FileInfo[] pngFiles = di.GetFiles("*.Png");
            foreach (FileInfo fi in pngFiles)
            {
                if (File.Exists(fi.FullName))
                    File.Delete(fi.FullName);
            }

            // Now, the arrived files..

            List<SupportFileInfo> fileInfo =
                        JsonConvert.DeserializeObject<List<SupportFileInfo>>(stageRawData);

            foreach (SupportFileInfo sfi in fileInfo)
            {
                // Only the base name is kept and the extension is forced to ".Png", e.g.
                // "dir/stage1.jpg" becomes "stage1.Png" in stagePath; duplicate base names
                // overwrite each other, and each one still adds to the count.
                string filename = Path.GetFileNameWithoutExtension(sfi.FileName) + ".Png";
                string filePath = Path.Combine(stagePath, filename);
                WebAccess.SaveEncodedStringToFile(sfi.FileContents, filePath);

                fileCount++;
            }
            
            return fileCount;
        }
        //======================================================================
        // return cast into a coma delimited set of myLines user ids..
        string GetMylinesIdsForProduction()
        {
            // Builds a comma-separated list without a trailing comma, e.g. cast contacts with
            // MyLinesUserId "12", "0" and "34" give "12,34".
            string userIds = "";

            foreach (CastMember cm in Pd.Cast)
            {
                // Cast members with a negative ContactId have no contact to look up.
                if (cm.ContactId < 0)
                    continue;

                // ContactInfo.ContactId is a string, so the numeric cast ID is converted to text
                // for the match.
                ContactInfo ci = Md.Contacts.Find(x => x.ContactId == cm.ContactId.ToString());
                // Contacts with an empty ID or "0" are skipped.
                if (ci != null && ci.MyLinesUserId != "" && ci.MyLinesUserId != "0")
                {
                    if (userIds != "")
                        userIds += ",";
                    userIds += ci.MyLinesUserId;
                }
            }

            return userIds;
        }
        //========================================================================
        public async System.Threading.Tasks.Task<bool> SynchronizeDeviceAndCloud(bool masterOnly = false, string successString = "")
        {
            // Becomes true only when the server answers "OK" and the merge steps finish.
            bool res = false;

            // FIRST: Make our JSON data for any tables that have been changed at the device level::::::::::::::::::::
            //        empty out file entries here as well (except script if changed)  because I need to always send these to see
            //        if anything has changed at the cloud level.
            string jsonAvatars = "";
            string jsonCast = "";
            string jsonRehearsals = "";
            string jsonRehearsalNotes = "";
            string jsonToDo = "";
            string jsonTechCues = "";
            string jsonMeetings = "";
            string jsonMeetingNotes = "";
            string jsonProps = "";
            string jsonBlocking = "";
            string jsonPrivateScriptNotes = "";
            string jsonMasterOptions = "";
            string jsonContacts = "";
            string jsonCalEvents = "";
            string jsonMyLinesIds = "";

            // Only these three table names, compared case-insensitively, are sent as whole tables;
            // the remaining record types are filtered per row below.
            List<string> dataList = Pd.GetChangedTables();
            foreach (string table in dataList)
            {
                switch (table.ToUpper())
                {
                    case "AVATARS":
                        jsonAvatars = Pd.GetAvatarsJson();
                        break;

                    case "CASTCREW":
                        jsonCast =JsonConvert.SerializeObject(Pd.Cast);
                        break;

                    case "REHEARSALS":
                        jsonRehearsals =JsonConvert.SerializeObject(Pd.Rehearsals);
                        break;

                }
            }
            

            {
                // Rows with Posted == "N" are the unsent local changes; an empty selection still
                // serializes as "[]".
                RehearsalNote[] changedNotes = Pd.RehearsalNotes.Where(rn => rn.Posted == "N").ToArray();
                jsonRehearsalNotes =JsonConvert.SerializeObject(changedNotes);
            }
            {
                ToDoItem[] changedItems = Pd.ToDoItems.Where(td => td.Posted == "N").ToArray();
                jsonToDo =JsonConvert.SerializeObject(changedItems);
            }
            {
                TechCue[] changedItems = Pd.Cues.Where(tc => tc.Posted == "N").ToArray();
                jsonTechCues =JsonConvert.SerializeObject(changedItems);
            }
            {
                MeetingEvent[] changedItems = Pd.Meetings.Where(me => me.Posted == "N").ToArray();
                jsonMeetings =JsonConvert.SerializeObject(changedItems);
            }
            {
                MeetingItem[] changedItems = Pd.MeetingNotes.Where(mn => mn.Posted == "N").ToArray();
                jsonMeetingNotes =JsonConvert.SerializeObject(changedItems);
            }
            {
                PropItem[] changedItems = Pd.Props.Where(prp => prp.Posted == "N").ToArray();
                jsonProps =JsonConvert.SerializeObject(changedItems);
            }
            {
                //Blocking - if they forget to tag it - they do not care about it..
                BlockingItem[] changedItems = Pd.Blocking.Where(blk => blk.Posted == "N").ToArray();
                jsonBlocking =JsonConvert.SerializeObject(changedItems);
            }
            {
                PrivateScriptNote[] changedItems = Pd.PrivateScriptNotes.Where(psn => psn.Posted == "N").ToArray();
                jsonPrivateScriptNotes =JsonConvert.SerializeObject(changedItems);
            }

            {
                // A null result leaves the MasterOptions parameter empty, which later decides
                // whether "MarkPosted" is sent back to Md.
                List<MasterOption> changedItems = Md.GetUpdatedPreferences();
                if(changedItems != null)
                    jsonMasterOptions = JsonConvert.SerializeObject(changedItems);
            }

            {
                ContactInfo[] changedItems = Md.Contacts.Where(ci => ci.Posted == "N").ToArray();
                jsonContacts =JsonConvert.SerializeObject(changedItems);
            }

            {
                // Calendar events are limited to the current production as well as to unposted
                // rows.
                CalendarEvent[] changedItems = Md.CalendarEvents.Where(ce => ce.Posted == "N" 
                                                                          && ce.ProductionId == Ad.scriptID).ToArray();
                jsonCalEvents =JsonConvert.SerializeObject(changedItems);
            }

            // also send myLines Ids for all the cast...
            string jsonScriptFile = "";
            string sFilePath;
            string sCloudDTime = "";

            {
                // The script's local change time comes from its settings; with no setting and a
                // CloudDTime containing "1999", a fresh Utils.TimeStamp value is used in its
                // place.
                string scriptCloudDTime = Sd.GetSettingsValue("ChangedDTime", "");
                if (scriptCloudDTime == "" && Sd.CloudDTime.Contains("1999"))
                    scriptCloudDTime = Utils.TimeStamp();

                // An ordinal-free string comparison of the two time strings: if the local value
                // sorts after the cloud value, the whole Script.sdb is encoded and sent with the
                // local time; otherwise the cloud time is sent and the script stays empty.
                if (scriptCloudDTime.CompareTo(Sd.CloudDTime) > 0)
                {
                    // send the script file...
                    sFilePath = Ad.scriptBasePath;
                    sFilePath = Path.Combine(sFilePath, Ad.scriptID, "Script.sdb");

                    jsonScriptFile = WebAccess.GetFileAsEncodedString(sFilePath);
                    sCloudDTime = scriptCloudDTime;
                }
                else
                {
                    sCloudDTime = Sd.CloudDTime;
                }
            }

            //  mylines IDs
            if (jsonContacts != "" || jsonCast != "")
            {
                // The myLines ID list is rebuilt whenever contacts or cast data is being sent.
                jsonMyLinesIds = GetMylinesIdsForProduction();
            }

            // OK - TIME TO DO THE CALL:
            try
            {
                if (Ad.InternetIsAvailable())
                {
                    WebAccess wa = Ad.webAccess;
                    wa.SetupNewServiceCall("MergeDeviceToCloud", BasePage);

                    wa.AddParam("UserID", Ad.getSetting("UserID", ""));
                    wa.AddParam("ScriptID", Ad.scriptID);
                    wa.AddParam("OwnerID", Sd.OwnerId);

                    // In master-only mode every production-level payload is blanked, but contacts,
                    // calendar events, master options and the script file still go, and
                    // "OtherInfo" tells the server about the mode.
                    if (masterOnly)
                    {
                        jsonAvatars = "";
                        jsonCast = "";
                        jsonRehearsals = "";
                        jsonRehearsalNotes = "";
                        jsonToDo = "";
                        jsonTechCues = "";
                        jsonMeetings = "";
                        jsonMeetingNotes = "";
                        jsonProps = "";
                        jsonBlocking = "";
                        jsonPrivateScriptNotes = "";
                        jsonMyLinesIds = "";
                        wa.AddParam("OtherInfo", "MasterOnly");
                    }
                    
                    wa.AddParam("Avatars", jsonAvatars);
                    wa.AddParam("CastCrew", jsonCast);
                    wa.AddParam("Rehearsals", jsonRehearsals);
                    wa.AddParam("RehearsalNotes", jsonRehearsalNotes);
                    wa.AddParam("ToDo", jsonToDo);
                    wa.AddParam("TechCues", jsonTechCues);
                    wa.AddParam("Meetings", jsonMeetings);
                    wa.AddParam("MeetingNotes", jsonMeetingNotes);
                    wa.AddParam("Props", jsonProps);
                    wa.AddParam("Blocking", jsonBlocking);
                    wa.AddParam("PrivateScriptNotes", jsonPrivateScriptNotes);
                    wa.AddParam("Contacts", jsonContacts);
                    wa.AddParam("CalEvents", jsonCalEvents);
                    wa.AddParam("MasterOptions", jsonMasterOptions);
                    wa.AddParam("MyLinesIds", jsonMyLinesIds);

                    // The four time values let the server decide which newer cloud files to send
                    // back; Stages is always sent empty here.
                    wa.AddParam("Script", jsonScriptFile);
                    wa.AddParam("Stages", "");  // fill this one in if needed
                    wa.AddParam("ScriptDTime", sCloudDTime);
                    wa.AddParam("ProductionDTime", Pd.CloudDTime);
                    wa.AddParam("MasterDTime", Md.CloudDTime);
                    wa.AddParam("StageDTime", Pd.LastSyncCloudDTime);

                    BasePage.ShowActivity(true);
                    bool success = await wa.PostData();
                    BasePage.ShowActivity(false);

                    if (success)
                    {
                        string sr = wa.GetResultValue("Result");
                        
                        if (sr == "OK")
                        {
                            ProcessDownloadedDataFiles(wa, Ad.scriptID);

                            // DATA STRING HOLDS AN ARRAY OF THE MERGED DATA TIMESTAMPS
                            string ds = wa.GetResultValue("DataStrings");
                            // DataStrings is read through Utils.GetValForKey, with "" as the
                            // fallback for each missing key.
                            List<string> dataStrings = JsonConvert.DeserializeObject<List<string>>(ds);

                            // MERGE OPTIONS:::::::::::::::::::::::

                            string jsonMasterOptionsBack = wa.GetResultValue("MasterOptions");
                            // When options were sent, "MarkPosted" replaces the server's options
                            // so Md can flag the local ones as posted.
                            if(jsonMasterOptions != "")
                                jsonMasterOptionsBack = "MarkPosted";  // if we had changes, sync current flag

                            // MERGE CONTACTS:::::::::::::::::::::::::::
                            Md.PostUpdatesFromCloud(Utils.GetValForKey(dataStrings, "MasterCloudDTime", ""),
                                                    jsonMasterOptionsBack,
                                                    wa.GetResultValue("Contacts"),
                                                    wa.GetResultValue("CalendarEvents"),
                                                    Ad.scriptID);

                            // SCRIPT FILE :::::::::::::::::::::::
                            string eds = Utils.GetValForKey(dataStrings, "ScriptCloudDTime", "");
                            if (eds != "")
                            {
                                Sd.SetCloudDateInfo(eds, true);
                            }

                            // If the merge returned a new script file, ProcessDownloadedDataFiles
                            // has already saved it and it is loaded again here.
                            string test = wa.GetResultValue("ScriptFile");
                            if (test != "")
                                Ad.loadScript();


                            // SYNC Date time update
                            string ldt = Utils.GetValForKey(dataStrings, "LastSyncCloudDTime", "");
                            // The new sync time is stored both in the production database, between
                            // OpenDb and CloseDb, and in memory, and becomes the StageDTime of the
                            // next call.
                            if (ldt != "")
                            {
                                Pd.OpenDb();
                                Pd.SetDataBaseSetting("LastSyncCloudDTime", ldt);
                                Pd.CloseDb();

                                Pd.LastSyncCloudDTime = ldt;
                            }

                            // PRODUCTION FILE :::::::::::::::::::::
                            test = wa.GetResultValue("ProductionFile");
                            // The production reloads after a new production file or any
                            // master-option result, since jsonMasterOptionsBack is non-empty after
                            // "MarkPosted".
                            if (test != "" ||
                                jsonMasterOptionsBack != "")
                                Pd.LoadProduction();                            

                            res = true;
                            await BasePage.DisplayAlert("Cloud", 
                                                        successString == "" ? "Changes Successfully Merged" : successString,
                                                        "OK");

                        }
                        else
                        {
                            await BasePage.DisplayAlert("Cloud Access Problem", sr, "OK");
                        }
                    }
                }
                else
                {
                    await BasePage.DisplayAlert("Cloud Download", "Internet is not available", "OK");
                }
            }
            catch (Exception e)
            {
                BasePage.ShowActivity(false);
                await BasePage.DisplayAlert("Connection Error", e.ToString(), "OK");
            }

            // False after a non-OK result, when offline, or after an exception.
            return res;
        }
        // ==================================================================
        // CALLED ON MAIN MENU TO SET GLOBALS AND TO DETERMIE IF AN ALERT IS NEEDED!!!
        public async System.Threading.Tasks.Task<string> GetExpirationInformation(List<string> dataVals, bool requireCconnection)
        {
            // Returns "OK" on success and also when no user is registered (no call is made);
            // otherwise "NoConnection", the server's result text, or the exception text.
            string res = "OK";

            string userId;
            string productionId;

            // NO USER ID OR SCRIPT ID, CANNOT RUN THIS SERVICE
            userId = Ad.getSetting("UserID", "");
            if (userId == "")
                return res;

            productionId = Ad.scriptID;

            CallResult = "";
            ServiceResult = "";

            try
            {
                if (Ad.InternetIsAvailable())
                {
                    WebAccess wa = Ad.webAccess;
                    wa.SetupNewServiceCall("GetExpirationInfo", BasePage);

                    wa.AddParam("userId", userId);
                    wa.AddParam("productionId", productionId);

                    BasePage.ShowActivity(true);
                    bool success = await wa.PostData();
                    BasePage.ShowActivity(false);

                    if (success)
                    {
                        string sr = wa.GetResultValue("Result");
                        ServiceResult = sr;
						if (sr == "OK")
						{
                            string ds = wa.GetResultValue("DataStrings");
                            // The server's data strings are appended to the caller's list, not
                            // replacing its contents.
                            List<string> all = JsonConvert.DeserializeObject<List<string>>(ds);
                            dataVals.AddRange(all);
                        }
						else
						{
                            res = sr;
						}
                    }
                }
                else
                {
                    res = "NoConnection";
                }
            }
            catch (Exception e)
            {
                BasePage.ShowActivity(false);
                // No alert here, unlike the other calls; the caller receives the exception text as
                // the result.
                res = e.ToString();
            }

            return res;
        }

    }
}
