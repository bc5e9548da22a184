/*
 * Keeps a per-owner SQLite file of shared lists and records: contacts, calendar events, and option
 * lists such as meeting categories, prop types, prop homes, cue types, quick notes and blocking
 * notations. LoadMasterData picks the file from the owner id, opens it and fills the public lists,
 * with most option-list loaders falling back to built-in defaults when their rows are empty. Local
 * edits go through UpdateContactInfo, UpdateCalendarInfo, RemoveEvent and SaveMasterPreferences.
 * PostUpdatesFromCloud applies downloaded JSON in one transaction and then reloads everything. The
 * private loaders and Post* helpers open nothing themselves, so the caller must already have
 * opened the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Mono.Data.Sqlite;
using System.Data;
using Newtonsoft.Json;
using System.Globalization;

namespace Theatre
{

    /// <summary>
    /// Builds on SqliteBase for OpenDb, transactions, CreateCommand and the setting helpers. It
    /// assigns the base members TableDefinitions in the constructor and PathSDB in LoadMasterData.
    /// </summary>
    public class MasterData : SqliteBase
    {
        /// <summary>
        /// Shared AppData instance; it supplies the UserID setting and the base path under which
        /// the master files live.
        /// </summary>
        private AppData ad;
        private Script sd;
		/// <summary>
		/// Filled by LoadContacts, sorted by last name and then first name. The constructor creates
		/// it, so it is never null.
		/// </summary>
		public List<ContactInfo> Contacts;
		/// <summary>
		/// Null until LoadQuickNotes first runs, because the constructor doesn't create it.
		/// </summary>
		public List<RehearsalQuickNote> QuickNotes;
		/// <summary>
		/// Created empty in the constructor and replaced by a new sorted list on each load.
		/// </summary>
		public List<MeetingNoteType> MeetingCategories;
		/// <summary>
		/// PropTypes and PropHomes are null until their loaders run; after a load each holds
		/// trimmed, non-empty values or the defaults.
		/// </summary>
		public List<string> PropTypes;
		public List<string> PropHomes;
        /// <summary>
        /// Null until LoadCueTypes runs; holds the parsed CueType rows or three defaults.
        /// </summary>
        public List<CueType> CueTypes;
        /// <summary>
        /// Created in the constructor; LoadCalendarEvents clears and refills this same list instead
        /// of replacing it.
        /// </summary>
        public List<CalendarEvent> CalendarEvents;
        /// <summary>
        /// Null until LoadQuickNotations runs, and unlike the other option lists it may stay empty.
        /// </summary>
        public List<QuickEditNotation> QuickNotations;

        /// <summary>
        /// Button labels for the three cue actions. LoadCueTypes resets them to defaults, then
        /// takes the part before the first colon of a CueWarn, CueStandBy or CueGo option row.
        /// </summary>
        public string CueActionButtonWarn;
        public string CueActionButtonStandBy;
        public string CueActionButtonGo;

        /// <summary>
        /// Insert text for each cue action: the part after the first colon of the same rows,
        /// defaulting to "-Warning", "-StandBy" and "-Go".
        /// </summary>
        public string CueActionInsertWarn;
        public string CueActionInsertStandBy;
        public string CueActionInsertGo;

        /// <summary>
        /// Set by LoadMasterData. It names the .sdb file, and PostUpdatesFromCloud reloads with it.
        /// </summary>
        public string OwnerID = "";

        /// <summary>
        /// Only wires up AppData, the table definitions and three of the lists; no database is
        /// opened until LoadMasterData.
        /// </summary>
        public MasterData(string name = "") 
        {          
            ad = AppData.Instance;
            sd = ad.script;

            SetupTableDefinitions();
            Contacts = new List<ContactInfo>();
            MeetingCategories = new List<MeetingNoteType>();
            CalendarEvents = new List<CalendarEvent>();
        }
        /// <summary>
        /// Describes five tables: Contacts, Options, Settings, Performances and CalendarEvents.
        /// Options has no key column, so one SettingType holds many rows, one per list item. That
        /// is how every option list is stored, and why saving a group deletes and reinserts its
        /// rows.
        /// </summary>
        void SetupTableDefinitions()
        {
            TableDefinitions = new List<DataTableDef>();

            DataTableDef dtd = new DataTableDef() { Name = "Contacts" };
            dtd.Fields = new List<TableField>();
            dtd.Fields.Add(new TableField() { Name = "id", Type = "I", Primary = "Y" });
            dtd.Fields.Add(new TableField() { Name = "ContactId" });

            dtd.Fields.Add(new TableField() { Name = "FirstName" });
            dtd.Fields.Add(new TableField() { Name = "LastName" });
            dtd.Fields.Add(new TableField() { Name = "Cell" });
            dtd.Fields.Add(new TableField() { Name = "Address1" });
            dtd.Fields.Add(new TableField() { Name = "Address2" });
            dtd.Fields.Add(new TableField() { Name = "City" });
            dtd.Fields.Add(new TableField() { Name = "State" });
            dtd.Fields.Add(new TableField() { Name = "Zip" });
            dtd.Fields.Add(new TableField() { Name = "Country" });
            dtd.Fields.Add(new TableField() { Name = "MiscInfo" });
            dtd.Fields.Add(new TableField() { Name = "Bio" });
            dtd.Fields.Add(new TableField() { Name = "Email" });
            dtd.Fields.Add(new TableField() { Name = "Phone" });
            dtd.Fields.Add(new TableField() { Name = "MyLinesUser", Type = "B" });
            dtd.Fields.Add(new TableField() { Name = "MyLinesUserId", Type = "I" });
            dtd.Fields.Add(new TableField() { Name = "CreatedDTime", Type = "D" });
            dtd.Fields.Add(new TableField() { Name = "ChangedDTime", Type = "D" });
            dtd.Fields.Add(new TableField() { Name = "CreatedById" });
            dtd.Fields.Add(new TableField() { Name = "ChangedById" });
            dtd.Fields.Add(new TableField() { Name = "ChangedByIdSub" });
            dtd.Fields.Add(new TableField() { Name = "Posted" });

            this.TableDefinitions.Add(dtd);

            dtd = new DataTableDef() { Name = "Options" };
            dtd.Fields = new List<TableField>();
            dtd.Fields.Add(new TableField() { Name = "SettingType" });
            dtd.Fields.Add(new TableField() { Name = "SettingValue" });
            this.TableDefinitions.Add(dtd);

			// Parameter/Value pairs; LoadSettings reads the CloudDTime row from this table.
			dtd = new DataTableDef() { Name = "Settings" };
			dtd.Fields = new List<TableField>();
			dtd.Fields.Add(new TableField() { Name = "Parameter" });
			dtd.Fields.Add(new TableField() { Name = "Value" });
			this.TableDefinitions.Add(dtd);

			dtd = new DataTableDef() { Name = "Performances" };
			dtd.Fields = new List<TableField>();
			dtd.Fields.Add(new TableField() { Name = "id", Type = "I", Primary = "Y" });
			dtd.Fields.Add(new TableField() { Name = "Play" });
			dtd.Fields.Add(new TableField() { Name = "OpenDate", Type = "D " });
			dtd.Fields.Add(new TableField() { Name = "CloseDate", Type = "D" });
			this.TableDefinitions.Add(dtd);

			// Id is not marked Primary here, so ids are whatever PostCalendarData writes. Posted
			// and Deleted carry the flags that local edits and RemoveEvent set.
			dtd = new DataTableDef() { Name = "CalendarEvents" };
			dtd.Fields = new List<TableField>();
			dtd.Fields.Add(new TableField() { Name = "Id", Type = "I" });
			dtd.Fields.Add(new TableField() { Name = "ContactId" });
			dtd.Fields.Add(new TableField() { Name = "OwnerId", Type = "I" });
			dtd.Fields.Add(new TableField() { Name = "ProductionId" });
            dtd.Fields.Add(new TableField() { Name = "EvtText" });
            dtd.Fields.Add(new TableField() { Name = "EvtDate" });
            dtd.Fields.Add(new TableField() { Name = "BeginTime" });
            dtd.Fields.Add(new TableField() { Name = "EndTime" });
            dtd.Fields.Add(new TableField() { Name = "IsSignin" });
            dtd.Fields.Add(new TableField() { Name = "SignInDescription" });
            dtd.Fields.Add(new TableField() { Name = "CreatedDTime", Type = "D" });
            dtd.Fields.Add(new TableField() { Name = "ChangedDTime", Type = "D" });
            dtd.Fields.Add(new TableField() { Name = "Posted" });
            dtd.Fields.Add(new TableField() { Name = "Deleted" });
            this.TableDefinitions.Add(dtd);
        }



        /// <summary>
        /// Replaces every Options row of one keyGroup with the given values, then reloads the
        /// matching in-memory list. progress records the last step reached so DisplayException can
        /// report where it failed under code MB001.
        /// </summary>
        public void SaveMasterPreferences(List<PrefItem> prefs,string keyGroup ,string ownerId="")
        {
            string progress = "Open DB";
            try
            {
                OpenDb();
                BeginTransaction();
                progress = "Clear keys: " + keyGroup;
                using (SqliteCommand cmd = CreateCommand())
                {
                    // Deleting first makes the save a full replacement: dropped items vanish. An
                    // empty prefs list leaves the group with no rows, so its loader falls back to
                    // defaults where it has them.
                    cmd.CommandText = "delete from options   where SettingType=@SettingType ";
                    cmd.Parameters.Add(new SqliteParameter("@SettingType", keyGroup));
                    cmd.ExecuteNonQuery();
                }
                int idx = 0;
                foreach (PrefItem pref in prefs)
                {
                    idx++;
                    progress = "Add:" + idx;
                    using (SqliteCommand cmd = CreateCommand())
                    {
                        cmd.CommandText = "insert into options (SettingType,SettingValue) " +
                            "   values (@SettingType,@SettingValue) ";

                        // Every row gets the original keyGroup as SettingType, e.g. "CueWarn". The
                        // remapping to "Cues" below runs after the inserts and only picks which
                        // loader runs.
                        cmd.Parameters.Add(new SqliteParameter("@SettingType", keyGroup));
                        cmd.Parameters.Add(new SqliteParameter("@SettingValue", pref.SettingValue));
                        cmd.ExecuteNonQuery();
                    }

                }
                // Records a change time for the Options table through the base class.
                this.SetDataBaseChangeTime("Options");

                // Any group containing "Cue", such as CueType, CueWarn, CueStandBy or CueGo,
                // reloads through LoadCueTypes, which reads all of them in one query.
                if (keyGroup.Contains("Cue"))
                {
                    keyGroup = "Cues";
                }
                // The reload runs before CommitTransaction and CloseDb, while the database is
                // still open, as LoadMasterData also does for its loaders. A group without a case,
                // e.g. "Contacts", is saved, but no list is reloaded and only a console line notes
                // it.
                switch(keyGroup)
                {
                    case "Meeting":
                        LoadMeetingCategories();
                        break;

                    case "PropType":
                        LoadPropTypes();
                        break;

                    case "PropHome":
                        LoadPropHomes();
                        break;

                    case "BlockingEdit":
                        this.LoadQuickNotations();
                        break;

                    case "QNotes":
                        this.LoadQuickNotes();
                        break;

                    case "Cues":
                        this.LoadCueTypes();
                        break;
                    default:
                        System.Console.WriteLine("group not found:" + keyGroup);
                        break;

                }
                CommitTransaction();
                CloseDb();
   
            }
            catch (Exception ex)
            {
                // On failure the commit and close are skipped. The error is shown with the
                // progress text, e.g. "Add:3" when the third insert failed.
                System.Console.WriteLine("Error: " + ex.Message);
                Utils.DisplayException(ex, "MB001",progress);
            }
        }


        /// <summary>
        /// Returns every Options row ordered by SettingType, but only when the Options_Posted
        /// setting is "N". A missing setting reads as "Y", so a null result means no pending
        /// options.
        /// </summary>
        public List<MasterOption> GetUpdatedPreferences()
        {
            List < MasterOption > returnValue = null;

            string progress = "Open DB";
            try
            {
                OpenDb();
                progress = "Check Posted";
                string postFlag = GetDataBaseSetting("Options_Posted", "Y");
                // Null is also returned if opening the database or reading the flag throws. A
                // failure inside the read loop returns the rows read so far.
                if (postFlag == "N")
                {
                    returnValue = new List<MasterOption>();
                    progress = "Select Options";
                   using (SqliteCommand cmd = CreateCommand())
                    {
                        cmd.CommandText = "select * from options order by SettingType ";
                        SqliteDataReader reader = cmd.ExecuteReader();
                        while (reader.Read())
                        {
                            MasterOption mo = new MasterOption();
                            mo.SettingType = reader["SettingType"].ToString();
                            mo.SettingValue = reader["SettingValue"].ToString();
                            returnValue.Add(mo);
                        }
   
                        
                    }
                }
                CloseDb();

            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error: " + ex.Message);
                Utils.DisplayException(ex,"MB002",progress);
            }
            return returnValue;
        }


        public void LoadMasterData(string ownerId)
        {
            // An empty ownerId falls back to the stored UserID setting, then to "000000". With no
            // UserID, the file is scriptBasePath/__Masters__/000000.sdb.
            if (ownerId == "")
            {
                ownerId = ad.getSetting("UserID", "");
                if (ownerId == "")
                {
                    ownerId = "000000";

                }
            }
            this.OwnerID = ownerId;
            string path = ad.scriptBasePath + "/__Masters__";
            this.PathSDB = System.IO.Path.Combine(path, this.OwnerID+ ".sdb");
            // Cleared here and set to the exception message on failure; this is the only sign of a
            // failed load, since nothing is thrown or returned.
            DB_Error = "";
            try
            {
                OpenDb();
                // Blanked before LoadSettings refills it, so a file without a CloudDTime row
                // leaves it "".
                this.CloudDTime = "";
                this.UpdataDataDefinitions();

                // The loaders run in this fixed order. If one throws, the rest are skipped and
                // their fields keep earlier values, or null for the lists the constructor does not
                // create.
                LoadContacts();
                LoadQuickNotes();
                LoadMeetingCategories();
                LoadPropTypes();
                LoadPropHomes();
                LoadCueTypes();
                LoadSettings();
                LoadCalendarEvents();
                LoadQuickNotations();
                CloseDb();
            }
            catch (Exception ex)
            {
                DB_Error = ex.Message;
                System.Console.WriteLine("Error: " + ex.Message);
                CloseDb();
            }

        }

        /// <summary>
        /// Saves one locally edited contact in its own transaction. PostContactData catches its own
        /// errors, so this catch sees only failures to open, begin, commit or close.
        /// </summary>
        public void UpdateContactInfo(ContactInfo cnt)
        {
            cnt.ChangedDTime = Utils.TimeStamp();
  
            try
            {
                OpenDb();
                BeginTransaction();
                PostContactData(cnt,false);

                CommitTransaction();
                CloseDb();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error: " + ex.Message);

            }
        }


        /// <summary>
        /// Stamps and writes each event inside one transaction. PostCalendarData has no catch, so
        /// an error on any event leaves the loop before CommitTransaction and is only written to
        /// the console.
        /// </summary>
        public void UpdateCalendarInfo(List<CalendarEvent> calEvts)
        {
            

            try
            {
                OpenDb();
                BeginTransaction();
                foreach (CalendarEvent ce in calEvts)
                {
                    ce.ChangedDTime = Utils.TimeStamp();
                    PostCalendarData(ce, false);
                }

                CommitTransaction();
                CloseDb();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error: " + ex.Message);

            }
        }



        

        /// <summary>
        /// Reads the Settings row whose Parameter is 'CloudDTime'; if several match, only the first
        /// read is used.
        /// </summary>
        private void LoadSettings()
        {
            this.CloudDTime = "";
            using (SqliteCommand cmd = CreateCommand())
            {
                cmd.CommandText = "SELECT * from Settings where Parameter = 'CloudDTime'  ";
                SqliteDataReader reader = cmd.ExecuteReader();

                if (reader.Read())
                {
                    this.CloudDTime = reader["Value"].ToString();

                }
            }
        }
        /// <summary>
        /// Reads every Options row whose SettingType starts with "Cue". The six action strings get
        /// their defaults first, so a missing CueWarn row keeps "Warning" and "-Warning".
        /// </summary>
        private void LoadCueTypes()
        {
            this.CueTypes = new List<CueType>();
            this.CueActionButtonWarn = "Warning";
            this.CueActionButtonStandBy = "Stand By";
            this.CueActionButtonGo = "Go";

            this.CueActionInsertWarn = "-Warning";
            this.CueActionInsertStandBy = "-StandBy";
            this.CueActionInsertGo = "-Go";

            using (SqliteCommand cmd = CreateCommand())
            {
                cmd.CommandText = "SELECT * from Options where SettingType like 'Cue%' order by SettingValue  ";
                SqliteDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    CueType cType;

                    string s1 = reader["SettingType"].ToString();
                    string s = reader["SettingValue"].ToString();
                    // Splits at the first colon only. A CueType row "L:Light" becomes
                    // CueType("L","Light"), and "S:Sound:Bell" keeps "Sound:Bell" as the second
                    // part. A value with no colon yields one part and is skipped.
                    string[] s3 = s.Split(new char[] {':'},2);
                    if (s3.Length > 1)            
                    {
                        // SettingTypes other than the four named ones, e.g. "CueColor", fall to
                        // default and are ignored.
                        switch (s1)
                        {
                            case "CueType":
                                cType = new CueType(s3[0], s3[1]);
                                CueTypes.Add(cType);

                                break;
                            case "CueWarn":
                                this.CueActionButtonWarn = s3[0];
                                this.CueActionInsertWarn = s3[1];
                                break;
                            case "CueStandBy":
                                this.CueActionButtonStandBy = s3[0];
                                this.CueActionInsertStandBy = s3[1];
                                break;
                            case "CueGo":
                                this.CueActionButtonGo = s3[0];
                                this.CueActionInsertGo = s3[1];
                                break;
                            default:
                                break;
                        }
                    }
                }
            }

            // Defaults are added only when no CueType row parsed; CueWarn, CueStandBy and CueGo
            // rows don't count here.
            if (this.CueTypes.Count == 0)
            {
                CueTypes.Add(new CueType("S", "Sound"));
                CueTypes.Add(new CueType("L", "Light"));
                CueTypes.Add(new CueType("F", "Fly"));
            }




        }
        
        /// <summary>
        /// Each BlockingEdit value needs at least three colon-separated parts with an integer
        /// third, e.g. "x:y:2" gives QuickEditNotation("x","y",2). Extra parts are ignored and
        /// malformed values are dropped. No defaults are added.
        /// </summary>
        private void LoadQuickNotations()
        {
            this.QuickNotations = new List<QuickEditNotation>();

            using (SqliteCommand cmd = CreateCommand())
            {
                cmd.CommandText = "SELECT SettingValue from Options where SettingType='BlockingEdit' order by SettingValue  ";
                SqliteDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    string s = reader["SettingValue"].ToString().Trim();
                    if (s != "")
                    {
                        string[] s1 = s.Split(':');
                        int n;
                        if ((s1.Length >= 3) && (int.TryParse(s1[2],out n)))
                        {
                            QuickNotations.Add(new QuickEditNotation(s1[0], s1[1], n));
                        }
                    }
                }
            }

            // Sorting by Sequence replaces the SQL text order. OrderBy is stable, so entries with
            // equal Sequence keep their SettingValue order.
            if (this.QuickNotations.Count > 0)
            {
                this.QuickNotations =
                this.QuickNotations.OrderBy(ntn => ntn.Sequence).ToList();
            }



        }

        /// <summary>
        /// Takes one trimmed value per PropHome row in SettingValue order, skipping blanks. Only a
        /// list that ends up empty gets the eight built-in locations.
        /// </summary>
        private void LoadPropHomes()
        {
            this.PropHomes  = new List<string>();

            using (SqliteCommand cmd = CreateCommand())
            {
                cmd.CommandText = "SELECT SettingValue from Options where SettingType='PropHome' order by SettingValue  ";
                SqliteDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    string s = reader["SettingValue"].ToString().Trim();
                    if (s != "")
                    {
                        this.PropHomes .Add(s);
                    }
                }
            }

            if (this.PropHomes.Count == 0)
            {
                this.PropHomes.Add("Actor");
                this.PropHomes.Add("SL Shelves");
                this.PropHomes.Add("SL Table");
                this.PropHomes.Add("SL Wings");
                this.PropHomes.Add("SR Shelves");
                this.PropHomes.Add("SR Table");
                this.PropHomes.Add("SR Wings");
                this.PropHomes.Add("Stage");
            }
        }

        /// <summary>
        /// Same pattern as LoadPropHomes for PropType rows, with four defaults when nothing usable
        /// is stored.
        /// </summary>
        private void LoadPropTypes()
        {
                this.PropTypes = new List<string>();

            using (SqliteCommand cmd = CreateCommand())
            {
                cmd.CommandText = "SELECT SettingValue from Options where SettingType='PropType' order by SettingValue  ";
                SqliteDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    string s = reader["SettingValue"].ToString().Trim();
                    if (s != "")
                    {
                        this.PropTypes.Add(s);
                    }
                }
            }

            if (this.PropTypes.Count == 0)
            {
                this.PropTypes.Add("Hand");
                this.PropTypes.Add("Set");
                this.PropTypes.Add("Personal");
                this.PropTypes.Add("Costume");
            }
        }

        /// <summary>
        /// Values are "name:group" pairs. useGroups stays true only if every non-empty value has a
        /// colon followed by an integer; otherwise every entry is renumbered below.
        /// </summary>
        private void LoadMeetingCategories()
        {
            this.MeetingCategories = new List<MeetingNoteType>();
            bool useGroups = true;
            using (SqliteCommand cmd = CreateCommand())
            {
                cmd.CommandText = "SELECT SettingValue from Options where SettingType='Meeting' order by SettingValue  ";
                SqliteDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    string s = reader["SettingValue"].ToString().Trim();
                    if (s != "")
                    {
                        if (s.Contains(":"))
                        {
                            // Split has no limit, so "Props:2:x" still reads group 2 from the
                            // second part. The name is only the text before the first colon.
                            string[] s1 = s.Split(':');
                            int n;
                            if (!int.TryParse(s1[1], out n))
                            {
                                n = 1;
                                useGroups = false;
                            }
                            this.MeetingCategories.Add(new MeetingNoteType(s1[0],n));
                        }
                        else
                        {
                            this.MeetingCategories.Add(new MeetingNoteType(s, 1)); 
                            useGroups = false;
                        }
                    }
                }
            }

            // Renumbering assigns groups 1..n in the SettingValue order of the query. For example,
            // "Lights" and "Sound:3" arrive as "Lights" then "Sound:3" and become groups 1 and 2;
            // the explicit 3 is discarded.
            if (!useGroups)
            {
                for (int i = 0; i < this.MeetingCategories.Count;i++)
                {
                    this.MeetingCategories[i].Group = i + 1;
                }
            }

            // Defaults are used only when there are no non-empty rows, and each default carries
            // its own group.
            if (this.MeetingCategories.Count == 0)
            {
                this.MeetingCategories.Add(new MeetingNoteType("Costumes",1));    
                this.MeetingCategories.Add(new MeetingNoteType("General", 2));    
                this.MeetingCategories.Add(new MeetingNoteType("Lights", 3));    
                this.MeetingCategories.Add(new MeetingNoteType("Props", 4));    
                this.MeetingCategories.Add(new MeetingNoteType("Scenery", 5));    
                this.MeetingCategories.Add(new MeetingNoteType("Sound", 6));    
            }

            // Sorts by group, then by name within a group. After renumbering every group is
            // distinct, so the query order stands.
            this.MeetingCategories =
                this.MeetingCategories.OrderBy(mType => mType.Group).ThenBy(mType => mType.NoteType).ToList();
        }

        /// <summary>
        /// Values are "label:text", split at the first colon only, so the text may contain colons.
        /// Values without a colon are dropped. Unlike the other option loaders this one doesn't
        /// trim or skip blanks.
        /// </summary>
        private void LoadQuickNotes()
        {
            this.QuickNotes = new List<RehearsalQuickNote>();

            using (SqliteCommand cmd = CreateCommand())
            {
                cmd.CommandText = "SELECT SettingValue from Options where SettingType='QNotes' order by SettingValue  ";
                SqliteDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    RehearsalQuickNote rqn;

                    string s = reader["SettingValue"].ToString();
                    string[] s1 = s.Split(new char[] { ':' }, 2);
                    if (s1.Length > 1)
                    {
                            rqn = new RehearsalQuickNote(s1[0], s1[1]);
                            QuickNotes.Add(rqn);
                    }
                }
            }

            if (this.QuickNotes.Count == 0)
            {
                this.QuickNotes.Add(new RehearsalQuickNote("Rephrased Line", "Line was Rephrased / meaning was correct."));
                this.QuickNotes.Add(new RehearsalQuickNote("Missed Line", "Line was Skipped."));
                this.QuickNotes.Add(new RehearsalQuickNote("Missed Mark", "Did not go to the proper mark."));
            }


        } 


        /// <summary>
        /// Clears and refills CalendarEvents from every row, including those flagged Deleted,
        /// ordered by the stored EvtDate and BeginTime text.
        /// </summary>
        private void LoadCalendarEvents()
        {
      
            using (SqliteCommand cmd = CreateCommand())
            {
                cmd.CommandText = "SELECT * from calendarEvents  order by EvtDate, BeginTime  ";
                SqliteDataReader reader = cmd.ExecuteReader();
                CalendarEvents.Clear();
                while (reader.Read())
                {
                    CalendarEvent ce = new CalendarEvent();

                    // Id and OwnerId go through GetIntField; the other columns are copied as text.
                    ce.OwnerId = GetIntField(reader, "OwnerId");
                    ce.Id = GetIntField(reader, "Id");
                    ce.ProductionId = reader["ProductionId"].ToString();
               
                    ce.EvtText = reader["EvtText"].ToString();

                    ce.IsSignin = reader["IsSignin"].ToString();
                    ce.SignInDescription = reader["SignInDescription"].ToString();
                    ce.Deleted = reader["Deleted"].ToString();
                  
                    ce.Posted = reader["Posted"].ToString();


                    DateTime dt;
                    // A parsable EvtDate is reformatted to month/day/year; otherwise it becomes
                    // "". EvtDateDTime then becomes DateTime.MinValue, because TryParse sets its
                    // out value to the default on failure.
                    if (DateTime.TryParse(reader["EvtDate"].ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                    {
                        ce.EvtDate = dt.ToString("MM/dd/yyyy");
                    }
                    else
                    {
                        ce.EvtDate = "";
                    }

                    ce.BeginTime = reader["BeginTime"].ToString();
                    ce.EndTime = reader["EndTime"].ToString();
                    DateTime.TryParse(ce.EvtDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out ce.EvtDateDTime);


                    ce.ChangedDTime = reader["ChangedDTime"].ToString();
                    ce.CreatedDTime = reader["CreatedDTime"].ToString();
                  
                
                    CalendarEvents.Add(ce);
                }
            }
        }

        /// <summary>
        /// Clears and refills Contacts in last-name, first-name order. Country and MyLinesUser are
        /// not read into the objects.
        /// </summary>
        private void LoadContacts()
        {
       
            using (SqliteCommand cmd = CreateCommand())
            {
                cmd.CommandText = "SELECT * from Contacts  order by LastName,FirstName  ";
                SqliteDataReader reader = cmd.ExecuteReader();
                Contacts.Clear();
                while (reader.Read())
                {
                    ContactInfo cnt = new ContactInfo();

                    cnt.Id = reader["Id"].ToString();
                    cnt.ContactId = reader["ContactId"].ToString();
                    cnt.FirstName = reader["FirstName"].ToString();
                    cnt.LastName = reader["LastName"].ToString();
                    cnt.Address1 = reader["Address1"].ToString();
                    cnt.Address2 = reader["Address2"].ToString();
                
                    cnt.MyLinesUserId = reader["MyLinesUserId"].ToString();
                    cnt.Cell = reader["Cell"].ToString();
                    cnt.Phone = reader["Phone"].ToString();
                    cnt.Email = reader["Email"].ToString();
                    cnt.City = reader["City"].ToString();
                    cnt.State = reader["State"].ToString();
                    cnt.Zipcode = reader["Zip"].ToString();
                    cnt.Bio = reader["Bio"].ToString();
                    cnt.MiscInfo = reader["MiscInfo"].ToString();
                    cnt.Posted = reader["Posted"].ToString();
                    cnt.CreatedDTime = reader["CreatedDTime"].ToString();
                    cnt.ChangedDTime = reader["ChangedDTime"].ToString();

                    cnt.CreatedById = reader["CreatedById"].ToString();
                    cnt.ChangedById = reader["ChangedById"].ToString();

                    // A row with an empty Posted column counts as posted "Y".
                    if (cnt.Posted == "")
                    {
                        cnt.Posted = "Y";
                    }
                    Contacts.Add(cnt);
                }
            }
        }

        /// <summary>
        /// Opens the database, reads the change time under the empty key (the one PostContactData
        /// bumps after local edits) and closes it. Exceptions are not caught here.
        /// </summary>
        public  String GetDatabaseTimeStamp()
        {
            string returnValue = "";
            OpenDb();
            returnValue = GetDataBaseChangeTime("");
            CloseDb();

            return returnValue;
        }
        /// <summary>
        /// Applies downloaded contacts, options and calendar events in one transaction. It then
        /// records cloudDTime, sets Options_Posted to "Y", blanks Options_ChangedDTime and reloads
        /// everything. When all three inputs are empty it returns true and changes nothing.
        /// </summary>
        public bool PostUpdatesFromCloud(string cloudDTime, string options, string contacts, string calendarEvents,string scriptId)
        {

            if ((options == "") && (contacts == "") && (calendarEvents == "")) return true;
            // "MarkPosted" resets the posted flags without replacing options. With contacts and
            // events empty, the early return is passed because options wasn't "", the option step
            // is skipped, and only the three settings are written.
            if (options == "MarkPosted")
            {
                options = "";
            }



            try
            {
                OpenDb();
                BeginTransaction();
                if (contacts != "")
                {
                    List<ContactInfo> contactUpdates = JsonConvert.DeserializeObject<List<ContactInfo>>(contacts);
                    // The results of the contact and calendar steps are not checked; only the
                    // option step aborts, by throwing DB_Error into the catch.
                    var retVal = PostContactUpdatesFromCloud(contactUpdates);
                }

                if (options != "")
                {
                    List<MasterOption> opts = JsonConvert.DeserializeObject<List<MasterOption>>(options);
                    var retVal = PostOptionUpdatesFromCloud(opts);
                    if (!retVal) throw new Exception(DB_Error);
                }


                if (calendarEvents != "")
                {
                    List<CalendarEvent> eventUpdates = JsonConvert.DeserializeObject<List<CalendarEvent>>(calendarEvents);
                    var retVal = PostCalendarEventsUpdatesFromCloud(eventUpdates, scriptId);

                }
                SetDataBaseSetting("CloudDTime", cloudDTime);
                SetDataBaseSetting("Options_Posted", "Y");
                SetDataBaseSetting("Options_ChangedDTime", "");
                CommitTransaction();
                CloseDb();
                // Runs after CloseDb because LoadMasterData opens the file itself; it also
                // refreshes CloudDTime from Settings.
                LoadMasterData(this.OwnerID);
                return true;
            }
            catch (Exception e)
            {
                // On failure DB_Error holds the message, false is returned and no in-memory list
                // is reloaded.
                DB_Error = e.Message;
                System.Console.WriteLine("Error: " + e.Message);
                CloseDb();
                return false;
            }
        }

        /// <summary>
        /// Replaces the whole Options table, every setting type at once, with the downloaded rows.
        /// An empty list returns early and keeps the local options. Errors are logged into
        /// DB_Error, and the method then returns false.
        /// </summary>
        public bool PostOptionUpdatesFromCloud(List<MasterOption> updates)
        {
            bool returnValue = true;
            
            if (updates.Count == 0)
            {
                return returnValue;
            }

            try
            {

                // Uses the caller's open database and transaction. The delete covers every
                // SettingType, including types missing from the download.
                using (SqliteCommand cmd = CreateCommand())
                {
                    cmd.CommandText = "delete from Options ";
                    cmd.ExecuteNonQuery();
                }
                // Each update becomes one row, so duplicates in the download become duplicate
                // rows.
                foreach (MasterOption m in updates)
                {
                    using (SqliteCommand cmd = CreateCommand())
                    {
                        
                        cmd.CommandText = "insert into Options (SettingType,SettingValue)   values (@SettingType,@SettingValue)";
  
                        cmd.Parameters.Add(new SqliteParameter("@SettingType", m.SettingType));
                        cmd.Parameters.Add(new SqliteParameter("@SettingValue", m.SettingValue));

                        cmd.ExecuteNonQuery();
                    }
                }


            }
            catch (Exception ex)
            {
                DB_Error = ex.Message;
                System.Console.WriteLine("Error: " + ex.Message);
                returnValue = false;
            }
            return returnValue;
        }

        /// <summary>
        /// Checks only the in-memory list as last filled by LoadContacts. True if any contact's
        /// ContactId is null or "".
        /// </summary>
        public bool ExistsContactsWithNoId()
        {
            foreach (ContactInfo cntInfo in this.Contacts)
            {
                if ((cntInfo.ContactId == "")|| (cntInfo.ContactId == null))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes one contact in two steps: make sure a row exists, then update every editable
        /// column. Cloud contacts are matched by ContactId; local contacts with a null Id get a new
        /// row first. Errors are caught and only written to the console, so callers never see them.
        /// </summary>
        private void PostContactData(ContactInfo cnt,bool fromCloud)
        {
            if (!fromCloud)
            {
               cnt.ChangedDTime = Utils.TimeStamp();
            }

            try
            {

                // For cloud data, a row holding only ContactId, CreatedDTime and CreatedById is
                // inserted when no row has that ContactId. The cloud's ChangedDTime is kept as
                // sent.
                if (fromCloud)
                {
                    int n = 0;
                    using (SqliteCommand cmd = CreateCommand())
                    {
                        cmd.CommandText = "select count(*)  as Count from contacts where ContactId = @ContactId";
                        cmd.Parameters.Add(new SqliteParameter("@ContactId", cnt.ContactId));


                        SqliteDataReader reader = cmd.ExecuteReader();

                        if (reader.Read())
                        {

                            n = GetIntField(reader, "Count");

                        }

                    }
                    if (n == 0)
                    {
                        using (SqliteCommand cmd = CreateCommand())
                        {
                            cmd.CommandText = "insert into contacts (ContactID,CreatedDTime,CreatedById) " +
                                " values (@ContactID,@CreatedDTime,@CreatedById) ";
                            

                            cmd.Parameters.Add(new SqliteParameter("@ContactID", cnt.ContactId));
                            cmd.Parameters.Add(new SqliteParameter("@CreatedDTime", cnt.CreatedDTime));
                            cmd.Parameters.Add(new SqliteParameter("@CreatedById", cnt.CreatedById));
                        
                            cmd.ExecuteNonQuery();
                        }

                    }
                }
                else if (cnt.Id == null)
                {
                    // The new id is max(id)+1, with an empty table (max reads as "") or a negative
                    // max treated as 0. Max 7 gives 8; an empty table or max -4 gives 1.
                    using (SqliteCommand cmd = CreateCommand())
                    {
                        cmd.CommandText = "select max(id)  as LastId from contacts";


                        SqliteDataReader reader = cmd.ExecuteReader();

                        if (reader.Read())
                        {

                            string s = reader["LastId"].ToString();
                            if (s == "")
                            {
                                s = "0";
                            }
                            int n = int.Parse(s);

                            if (n < 0)
                            {
                                n = 0;
                            }
                            n++;
                            cnt.Id = n.ToString();

                        }

                    }
                    // A new local contact is created and changed at the same moment, and
                    // CreatedById is the current UserID setting.
                    cnt.CreatedDTime = cnt.ChangedDTime;
                    using (SqliteCommand cmd = CreateCommand())
                    {
                        cmd.CommandText = "insert into contacts (Id,CreatedDTime,CreatedById,ContactId) " +
                            " values (@Id,@CreatedDTime,@CreatedById,@ContactID) ";

                        cmd.Parameters.Add(new SqliteParameter("@Id", cnt.Id));
                        cmd.Parameters.Add(new SqliteParameter("@CreatedDTime", cnt.CreatedDTime));
                        cmd.Parameters.Add(new SqliteParameter("@CreatedById", ad.getSetting("UserID", "")));
                        cmd.Parameters.Add(new SqliteParameter("@ContactID", cnt.ContactId));
                        cmd.ExecuteNonQuery();
                    }
                }

                using (SqliteCommand cmd = CreateCommand())
                {
                    cmd.CommandText = "update Contacts  set " +
                        "FirstName = @FirstName,       LastName = @LastName,       Cell = @Cell,       Address1 = @Address1, " +
                        "      Address2 = @Address2,       City = @City,       State = @State,       Zip = @Zip, " +
                        "      Country = @Country,       Bio = @Bio,       MiscInfo = @MiscInfo,       Email = @Email, " +
                        "      MyLinesUserId = @MyLinesUserId,       ChangedDTime = @ChangedDTime,       Posted = @Posted,       ChangedById = @ChangedById, " +
                        "      Phone = @Phone  ";
                    // A contact without a ContactId is matched by its local id, and one with a
                    // ContactId by that id. A local edit with Id "5" and ContactId "" updates
                    // where id=5.
                    if (cnt.ContactId == "")
                    { 
                        cmd.CommandText += " where id =@id ";
                        cmd.Parameters.Add(new SqliteParameter("@id", cnt.Id));

                        cnt.Posted = "N";
                    }
                    else
                    {                   
                        cmd.CommandText += " where ContactId =@ContactId ";
                        cmd.Parameters.Add(new SqliteParameter("@ContactId", cnt.ContactId));
                       
                        cnt.Posted = "Y";
                    }
                    // Overrides the Posted set just above, so the stored value depends only on
                    // fromCloud: "Y" for cloud rows and "N" for local edits.
                    if (fromCloud)
                    {
                        cnt.Posted = "Y";
                    }
                    else
                    {
                        cnt.Posted = "N";
                    }


                    cmd.Parameters.Add(new SqliteParameter("@FirstName", cnt.FirstName));
                    cmd.Parameters.Add(new SqliteParameter("@LastName", cnt.LastName));
                    cmd.Parameters.Add(new SqliteParameter("@Cell", cnt.Cell));
                    cmd.Parameters.Add(new SqliteParameter("@Address1", cnt.Address1));
                    cmd.Parameters.Add(new SqliteParameter("@Address2", cnt.Address2));
                    cmd.Parameters.Add(new SqliteParameter("@City", cnt.City));
                    cmd.Parameters.Add(new SqliteParameter("@State", cnt.State));
                    cmd.Parameters.Add(new SqliteParameter("@Zip", cnt.Zipcode));
                    cmd.Parameters.Add(new SqliteParameter("@Country", cnt.Country));
                    cmd.Parameters.Add(new SqliteParameter("@Bio", cnt.Bio));
                    cmd.Parameters.Add(new SqliteParameter("@MiscInfo", cnt.MiscInfo));
                    cmd.Parameters.Add(new SqliteParameter("@Email", cnt.Email));

                    cmd.Parameters.Add(new SqliteParameter("@Posted", cnt.Posted));
                    cmd.Parameters.Add(new SqliteParameter("@ChangedDTime", cnt.ChangedDTime));
                    // ChangedById is the current UserID setting, even for rows applied from the
                    // cloud.
                    cmd.Parameters.Add(new SqliteParameter("@ChangedById", ad.getSetting("UserID", "")));
                    // A MyLinesUserId of "0" is stored as NULL.
                    cmd.Parameters.Add(new SqliteParameter("@MyLinesUserId", (cnt.MyLinesUserId == "0") ? null : cnt.MyLinesUserId));
                    cmd.Parameters.Add(new SqliteParameter("@Phone", cnt.Phone));
                    cmd.ExecuteNonQuery();
                }

                // Only local edits bump the change time read by GetDatabaseTimeStamp.
                if (!fromCloud)
                {
                    this.SetDataBaseChangeTime("");
                }

            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error: " + ex.Message);

            }

        }

        /// <summary>
        /// Cloud events are always inserted with Posted "Y", after the caller has deleted that
        /// production's rows. A local event counts as new when CreatedDTime is ""; it gets
        /// CreatedDTime = ChangedDTime and is inserted, and otherwise it is updated by Id. There is
        /// no catch, so errors go to the caller.
        /// </summary>
        private void PostCalendarData(CalendarEvent ce, bool fromCloud)
        {
        
            string sql = "";
            bool newEvent = false;
            string posted = "N";
            if (fromCloud)
            {
                newEvent = true;
                posted = "Y";
            }
            else
            {
                if (ce.CreatedDTime == "")
                {
                    newEvent = true;
                    ce.CreatedDTime = ce.ChangedDTime;
                }
            }
  
            if (newEvent)
            {
                sql = "insert into CalendarEvents (Id, OwnerId, ProductionId, EvtText, " +
                    " EvtDate, BeginTime, EndTime," +
                    "IsSignin, SignInDescription, Posted, ChangedDTime, CreatedDTime) " +
                    "  values (@Id, @OwnerId, @ProductionId, @EvtText, " +
                    " @EvtDate, @BeginTime, @EndTime," +
                    "@IsSignin, @SignInDescription, @Posted, @ChangedDTime, @CreatedDTime)";
            }
            else
            {
                sql = "update CalendarEvents  set  " +
                    "  EvtText=@EvtText," +
                    "  EvtDate=@EvtDate," +
                    "  BeginTime=@BeginTime," +
                    "  EndTime=@EndTime," +
                    "  IsSignin=@IsSignin," +
                    "  SignInDescription=@SignInDescription," +
                    "  Posted=@Posted," +
                    "  ChangedDTime=@ChangedDTime" +
                    "  where id=@Id";
            }


            using (SqliteCommand cmd = CreateCommand())
            {
                cmd.CommandText = sql;

                // These parameters are shared by insert and update. The Deleted column isn't
                // written, so an update leaves it as it was.
                cmd.Parameters.Add(new SqliteParameter("@Id", ce.Id));
                cmd.Parameters.Add(new SqliteParameter("@EvtText", ce.EvtText));
                cmd.Parameters.Add(new SqliteParameter("@EvtDate", ce.EvtDate));
                cmd.Parameters.Add(new SqliteParameter("@BeginTime", ce.BeginTime));
                cmd.Parameters.Add(new SqliteParameter("@EndTime", ce.EndTime));
                cmd.Parameters.Add(new SqliteParameter("@IsSignin", ce.IsSignin));
                cmd.Parameters.Add(new SqliteParameter("@SignInDescription", ce.SignInDescription));
                cmd.Parameters.Add(new SqliteParameter("@Posted", posted));
                cmd.Parameters.Add(new SqliteParameter("@ChangedDTime", ce.ChangedDTime));
                // OwnerId, ProductionId and CreatedDTime are bound only for inserts, so an update
                // never changes an event's owner, production or creation time.
                if (newEvent)
                {
                    cmd.Parameters.Add(new SqliteParameter("@OwnerId", ce.OwnerId));
                    cmd.Parameters.Add(new SqliteParameter("@ProductionId", ce.ProductionId));
                    cmd.Parameters.Add(new SqliteParameter("@CreatedDTime", ce.CreatedDTime));
                }
                cmd.ExecuteNonQuery();
            }


             
        }


        /// <summary>
        /// Deletes events of prodId and those with ProductionId 'N/A', then inserts each downloaded
        /// event within the caller's open transaction. An empty list returns before the delete,
        /// keeping the local events. An exception is recorded in DB_Error and the method still
        /// returns true.
        /// </summary>
        public bool PostCalendarEventsUpdatesFromCloud(List<CalendarEvent> updates,string prodId)
        {
            bool returnValue = true;

            if (updates.Count == 0)
            {
                return returnValue;
            }

            try
            {

                using (SqliteCommand cmd = CreateCommand())
                {
                    // Events of other productions are untouched. Unposted or deleted local events
                    // of this production are removed along with the rest.
                    cmd.CommandText = "delete from CalendarEvents   where ProductionId=@ProductionId  or ProductionId='N/A' ";
                    cmd.Parameters.Add(new SqliteParameter("@ProductionId", prodId));
                    cmd.ExecuteNonQuery();
                }
                foreach (CalendarEvent ce in updates)
                {

                    PostCalendarData(ce, true);
                }
            }
            catch (Exception ex)
            {
                DB_Error = ex.Message;
                System.Console.WriteLine("Error: " + ex.Message);
            }
            return returnValue;
        }
        /// <summary>
        /// Removes unposted local contacts that have no ContactId, then writes each downloaded
        /// contact through PostContactData. Nothing happens for an empty list. PostContactData
        /// catches its own errors, so this catch sees only the delete failing; it sets DB_Error and
        /// true is still returned.
        /// </summary>
        public bool PostContactUpdatesFromCloud(List<ContactInfo> updates)
        {
            bool returnValue = true;

            if (updates.Count == 0)
            {
                return returnValue;
            }

            try
            {

                using (SqliteCommand cmd = CreateCommand())
                {

                    cmd.CommandText = "delete from contacts where posted = 'N' and ContactId='' ";


                    cmd.ExecuteNonQuery();


                }


                foreach (ContactInfo cnt in updates)
                {
                    PostContactData(cnt, true);
                }
            }
            catch (Exception ex)
            {
                DB_Error = ex.Message;
                System.Console.WriteLine("Error: " + ex.Message);
            }
            return returnValue;
        }

        /// <summary>
        /// Returns the smallest event Id when it is zero or below, otherwise 0. Ids -3, 2 and 9
        /// give -3; ids 4 and 9 give 0. Errors are only logged and give 0.
        /// </summary>
        public int GetMinCalendarId()
        {
            int minId = 0;
            try
            {
                OpenDb();
                using (SqliteCommand cmd = CreateCommand())
                {

                    cmd.CommandText = "select min(Id) as MinId  from CalendarEvents";

                    SqliteDataReader reader = cmd.ExecuteReader();

                    if (reader.Read())
                    {

                        minId = GetIntField(reader, "MinId");


                    }
                }
                CloseDb();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error: " + ex.Message);
                
            }
            // A positive minimum is clamped to 0, so the result is never above zero.
            if (minId > 0)
            {
                minId = 0;
            }
            return minId;
        }
        /// <summary>
        /// Soft delete: the row stays with Deleted 'Y' and Posted 'N', and ce.Posted is set to
        /// match. The event remains in CalendarEvents, and the next LoadCalendarEvents still loads
        /// it with Deleted "Y". No transaction is used.
        /// </summary>
        public void RemoveEvent(CalendarEvent ce)
        {
            ce.Posted = "N";
            try
            {
                OpenDb();

                using (SqliteCommand cmd = CreateCommand())
                {
                    cmd.CommandText = "update CalendarEvents  set Deleted='Y', Posted='N'  where id = @id ";
                    cmd.Parameters.Add(new SqliteParameter("@Id", ce.Id));

                    cmd.ExecuteNonQuery();

                }

                CloseDb();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error: " + ex.Message);
            }
        }


        }


}
