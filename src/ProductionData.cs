/*
 * Loads and saves the records of one production (cast and crew, avatars, rehearsals and their
 * notes, to-do items, tech cues, blocking, private script notes, meetings and props) in a SQLite
 * file kept in the current script's folder, and holds each kind in a public list. The constructor
 * fixes the table layout. LoadProduction must run before the lists are used: it opens the
 * database, fills every list, reads stored settings and then sets the per-page edit rights. Every
 * write method follows one pattern: open, begin a transaction, run its commands, call
 * SetDataBaseChangeTime and commit. If a write throws, the method stores the message in DB_Error,
 * reports it and closes the database. The blocking helpers also attach blocking rows to the
 * script's lines, split them into segments and carry stage indexes forward from line to line.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Xamarin.Forms;
using Mono.Data.Sqlite;
using Android.Telephony;
using Android.Content.Res;
using Newtonsoft.Json;

namespace Theatre
{
	/// <summary>
	/// Derives from SqliteBase, which supplies the connection helpers used throughout (OpenDb,
	/// CreateCommand, BeginTransaction, GetIntField, the settings accessors and TableDefinitions).
	/// The private Load methods expect LoadProduction to have opened the connection already, while
	/// each public write method opens and closes its own connection.
	/// </summary>
	public class ProductionData : SqliteBase
	{
		public string OwnerID;
		/// <summary>
		/// Ad, Sd and Md are read from AppData.Instance once, in the constructor. Sd therefore
		/// keeps pointing at whatever script object Ad.script held at that moment.
		/// </summary>
		private AppData Ad;
		private Script Sd;
		private MasterData Md;
		/// <summary>
		/// Set to false at the start of LoadProduction and to true at its end, so it reads false
		/// only while a load is running.
		/// </summary>
		private bool ProductionLoaded;
		/// <summary>
		/// The in-memory lists below are cleared and refilled by the matching Load method during
		/// LoadProduction, and the write methods add to them or remove from them.
		/// </summary>
		public List<CastMember> Cast;
		public List<RehearsalEvent> Rehearsals;
		public List<RehearsalNote> RehearsalNotes;
		public List<ToDoItem> ToDoItems;
		public List<TechCue> Cues;
		public List<BlockingItem> Blocking;
		public List<PrivateScriptNote> PrivateScriptNotes;
		public List<MeetingEvent> Meetings;
		public List<MeetingItem> MeetingNotes;
		public List<PropItem> Props;
		/// <summary>
		/// Scene positions used by the notes and cues views. LoadProduction resets
		/// CurrentNotesScene to 0 every time and restores only the cues and blocking positions from
		/// settings.
		/// </summary>
		public int CurrentNotesScene;
		public int CurrentCuesScene;
		public bool ShowGridOnNotesTable;
		public bool ShowPrivateBlockingNotes;
		public bool ShowPageNumInId;
		/// <summary>
		/// Comma-separated avatar lists that LoadAvatars builds from the avatars table. SaveAvatars
		/// compares against them to decide whether anything needs writing.
		/// </summary>
		public string EnsembleAvatars = "";
		public string PrincipalAvatars = "";
		/// <summary>
		/// Read from the LastSyncCloudDTime setting on load, with a fixed early timestamp used when
		/// the setting is absent.
		/// </summary>
		public string LastSyncCloudDTime = "";

		public int CurrentBlockingScenePos;
		public int RehearsalId = -1;
		public string TheatreName = "";

		/// <summary>
		/// Computed by CheckProductionExpiration. When true, LoadProduction applies the expired
		/// page capabilities on top of the user's own.
		/// </summary>
		public bool IsExpired;
		public string ScriptUsage = "";
		public string ProductionSubscription = "N";
		/// <summary>
		/// Kept as a year-month-day string because CheckProductionExpiration compares it as text
		/// against Utils.DateStamp().
		/// </summary>
		public string ProductionExpiration = "2000-01-01";
		public string LastExpireCheck = "2000-01-01";

		public bool ShowGridOnCuesTable = true;
		public bool ShowGridOnBlockingTable = true;
		public bool ShowBlockingStageOnLeft = true;
		/// <summary>
		/// Starts as a new ProductionUser. SetupUserCapabilities may replace it with the entry
		/// whose UserId matches the current user.
		/// </summary>
		public ProductionUser ProdUserInfo;

		public ProductionData()
		{
			Ad = AppData.Instance;
			Sd = Ad.script;
			Md = Ad.Master;

			Cast = new List<CastMember>();
			Rehearsals = new List<RehearsalEvent>();
			RehearsalNotes = new List<RehearsalNote>();
			ToDoItems = new List<ToDoItem>();
			Cues = new List<TechCue>();
            // Must run before LoadProduction, which calls UpdataDataDefinitions against the
            // TableDefinitions list built here.
            SetupTableDefinitions();

			Blocking = new List<BlockingItem>();
			PrivateScriptNotes = new List<PrivateScriptNote>();
			Meetings = new List<MeetingEvent>();
			MeetingNotes = new List<MeetingItem>();
			Props = new List<PropItem>();
			ProdUserInfo = new ProductionUser();
		}


		/// <summary>
		/// Returns the avatar names that occur more than once across both comma lists. With
		/// returnCount set, each name is followed by " - " and its count. Example: principals "x,
		/// y" and ensemble "y,z, " give the tokens x, y, y, z, so the result is ["y - 2"], or ["y"]
		/// when returnCount is false.
		/// </summary>
		public List<string> GetDuplicateAvatars(string principals, string ensemble, bool returnCount)
		{
			List<string> dups = new List<string>();
			List<string> avs;
			// Joining with a comma lets one Split handle both lists. Blank tokens, including the
			// one produced when either list is empty, are dropped by the Trim check below.
			string s = principals + "," + ensemble;
			string[] sa = s.Split(',');

			foreach (string ss in sa)
			{
				if(ss.Trim()!="")
				{
					dups.Add(ss.Trim());
				}
			}
			// Names are sorted before counting. Matching stays case-sensitive, so "Y" and "y" are
			// counted separately.
			dups = dups.OrderBy(av => av).ToList<string>();

			// Tallies how many times each trimmed name occurs. Only names with a tally above 1
			// reach the result.
			Dictionary<string, int> dict = new Dictionary<string, int>();
			foreach (string av in dups)
			{
				if (dict.ContainsKey(av))
				{
					int n = dict[av];
					dict[av] = n + 1;
				}
				else
				{
					dict[av] = 1;
				}
			}
			avs = new List<string>();
			foreach (KeyValuePair<string,int> item in dict)
			{
				if (item.Value>1)
				{
					if (returnCount)
					{
						avs.Add(item.Key + " - " + item.Value.ToString());
					}
					else
					{ 
						avs.Add(item.Key);
					}
				}
			}

			return avs;

		}
		/// <summary>
		/// Builds two comma-joined strings, the MyLines user ids and the email addresses, for cast
		/// members and/or crew members whose contact exists in MasterData.Contacts. A member who is
		/// both cast and crew is taken once. Members without a matching contact are skipped.
		/// Example: two taken members with ids "7" and "" and requireId false give idList "7," and
		/// an emailList holding only the non-blank addresses.
		/// </summary>
		public void GetCastEmailAndIds(bool selCast, bool selCrew, bool requireId, out string emailList, out string idList)
		{
			MasterData md = AppData.Instance.Master;
			List<ContactInfo> ciList = md.Contacts;
			List<CastMember> cMems = Cast;
			idList = "";
			emailList = "";
			bool take;

			foreach (CastMember cm in cMems)
			{
				take = false;
				if (selCrew && cm.IsCrewMember)
				{
					take = true;
				}
				if(selCast && cm.IsCastMember)
				{
					take = true;
				}
				if(take)
				{
					// Contacts are matched by comparing the contact's string ContactId with the
					// member's ContactId as text, and only the first match is used.
					List<ContactInfo> l = ciList.Where(x => x.ContactId == cm.ContactId.ToString()).ToList();
					if(l.Count()>0)
					{
						ContactInfo ci = l[0];
						if(requireId)
						{
							string s = ci.MyLinesUserId;
							// With requireId set, a contact whose MyLinesUserId is empty or "0" is
							// dropped completely, so neither its id nor its email is added.
							if (s==""|| s=="0")
							{
								take = false;
							}
						}
						if(take)
						{ 
							if (idList != "")
							{
								idList += ",";
							}
							// The id is appended whenever the member is taken. The email is
							// appended only when it is non-blank after trimming, so the two lists
							// need not line up position by position.
							idList += ci.MyLinesUserId;
							if (ci.Email.Trim() != "")
							{
								if (emailList != "")
								{
									emailList += ",";
								}
								emailList += ci.Email.Trim();
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Returns the names of tables flagged as unposted in the settings table. It finds
		/// parameters ending in "Posted" whose value is 'N' and keeps the text before the first
		/// underscore, so "Cues_Posted" yields "Cues". It opens and closes its own connection.
		/// </summary>
		public List<string> GetChangedTables()
		{
			List<string> tables = new List<string>();
			OpenDb();
			using (SqliteCommand cmd = CreateCommand())
			{
				cmd.CommandText = "SELECT * FROM settings   where Parameter like '%Posted' and value = 'N' ";
				SqliteDataReader reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					// A parameter that has no underscore is returned whole.
					string s = reader["Parameter"].ToString().Split('_')[0];
					tables.Add(s);
				}

			}
			CloseDb();
			return tables;
		}

		/// <summary>
		/// Describes every production table as a list of fields, each with an optional type code
		/// and primary-key flag. LoadProduction later hands this list to UpdataDataDefinitions. The
		/// type codes are used exactly as written here.
		/// </summary>
		private void SetupTableDefinitions()
		{
			// Replaces any previous definitions, so calling this again rebuilds the list instead
			// of appending to it.
			TableDefinitions = new List<DataTableDef>();
			DataTableDef dtd = new DataTableDef() { Name = "Avatars" };
			dtd.Fields = new List<TableField>();
			dtd.Fields.Add(new TableField() { Name = "id", Type = "I", Primary = "Y" });
			dtd.Fields.Add(new TableField() { Name = "Name" });
			dtd.Fields.Add(new TableField() { Name = "Role" });
			TableDefinitions.Add(dtd);

			dtd = new DataTableDef() { Name = "CastCrew" };
			dtd.Fields = new List<TableField>();
			dtd.Fields.Add(new TableField() { Name = "id", Type = "I", Primary = "Y" });
			dtd.Fields.Add(new TableField() { Name = "ContactId", Type = "I" });
			dtd.Fields.Add(new TableField() { Name = "Role" });
			dtd.Fields.Add(new TableField() { Name = "CastMember", Type = "B" });
			dtd.Fields.Add(new TableField() { Name = "CrewMember", Type = "B" });
			dtd.Fields.Add(new TableField() { Name = "SignIn", Type = "B" });
			TableDefinitions.Add(dtd);

			dtd = new DataTableDef() { Name = "RehearsalNotes" };
			dtd.Fields = new List<TableField>();
			dtd.Fields.Add(new TableField() { Name = "id", Type = "I", Primary = "Y" });
			dtd.Fields.Add(new TableField() { Name = "RehNum", Type = "I" });
			dtd.Fields.Add(new TableField() { Name = "CreatedDTime", Type = "D" });
			dtd.Fields.Add(new TableField() { Name = "LineId", Type = "I" });
			dtd.Fields.Add(new TableField() { Name = "Type" });
			dtd.Fields.Add(new TableField() { Name = "Roles" });
			dtd.Fields.Add(new TableField() { Name = "Note" });
			dtd.Fields.Add(new TableField() { Name = "ChangedDTime", Type = "D" });
			dtd.Fields.Add(new TableField() { Name = "Posted" });
			dtd.Fields.Add(new TableField() { Name = "ChangedById" });
			dtd.Fields.Add(new TableField() { Name = "CreatedById" });
			TableDefinitions.Add(dtd);


			dtd = new DataTableDef() { Name = "Rehearsals" };
			dtd.Fields = new List<TableField>();
			dtd.Fields.Add(new TableField() { Name = "id", Type = "I", Primary = "Y" });
			dtd.Fields.Add(new TableField() { Name = "RehNum", Type = "I" });
			dtd.Fields.Add(new TableField() { Name = "CreatedDTime" });
			dtd.Fields.Add(new TableField() { Name = "Name" });
			TableDefinitions.Add(dtd);

			dtd = new DataTableDef() { Name = "ToDoItems" };
			dtd.Fields = new List<TableField>();
			dtd.Fields.Add(new TableField() { Name = "id", Type = "I", Primary = "Y" });
			dtd.Fields.Add(new TableField() { Name = "CreatedDTime", Type = "D" });
			dtd.Fields.Add(new TableField() { Name = "ChangedDTime", Type = "D" });
			dtd.Fields.Add(new TableField() { Name = "CompletedDTime", Type = "D" });
			dtd.Fields.Add(new TableField() { Name = "RequiredDTime", Type = "D" });
			dtd.Fields.Add(new TableField() { Name = "CreatedById" });
			dtd.Fields.Add(new TableField() { Name = "ChangedById" });
			dtd.Fields.Add(new TableField() { Name = "ChangedByIdSub" });
			dtd.Fields.Add(new TableField() { Name = "ResponsibleId" });
			dtd.Fields.Add(new TableField() { Name = "ResponsibleName" });
			dtd.Fields.Add(new TableField() { Name = "Note" });
			dtd.Fields.Add(new TableField() { Name = "Completed" });
			dtd.Fields.Add(new TableField() { Name = "Posted" });
			dtd.Fields.Add(new TableField() { Name = "Category" });

			TableDefinitions.Add(dtd);

			dtd = new DataTableDef() { Name = "Cues" };
			dtd.Fields = new List<TableField>();
			dtd.Fields.Add(new TableField() { Name = "id", Type = "I", Primary = "Y" });
			dtd.Fields.Add(new TableField() { Name = "CreatedDTime", Type = "D" });
			dtd.Fields.Add(new TableField() { Name = "CreatedById" });
			dtd.Fields.Add(new TableField() { Name = "LineId", Type = "I" });
			dtd.Fields.Add(new TableField() { Name = "CharPos", Type = "I" });
			dtd.Fields.Add(new TableField() { Name = "CueLineId" });
			dtd.Fields.Add(new TableField() { Name = "Details" });
			dtd.Fields.Add(new TableField() { Name = "Deleted" });
			dtd.Fields.Add(new TableField() { Name = "Posted" });
			dtd.Fields.Add(new TableField() { Name = "ChangedDTime", Type = "D" });
			dtd.Fields.Add(new TableField() { Name = "ChangedById" });
			TableDefinitions.Add(dtd);


			dtd = new DataTableDef() { Name = "Blocking" };
			dtd.Fields = new List<TableField>();
			dtd.Fields.Add(new TableField() { Name = "id", Type = "I", Primary = "Y" });
			dtd.Fields.Add(new TableField() { Name = "CreatedDTime", Type = "D" });
			dtd.Fields.Add(new TableField() { Name = "CreatedById" });
			dtd.Fields.Add(new TableField() { Name = "LineId", Type = "I" });
			dtd.Fields.Add(new TableField() { Name = "Stage" });
			dtd.Fields.Add(new TableField() { Name = "Positions" });
			dtd.Fields.Add(new TableField() { Name = "Deleted" });
			dtd.Fields.Add(new TableField() { Name = "Posted" });
			dtd.Fields.Add(new TableField() { Name = "ChangedDTime", Type = "D" });
			dtd.Fields.Add(new TableField() { Name = "ChangedById" });
			TableDefinitions.Add(dtd);

			dtd = new DataTableDef() { Name = "PrivateScriptNotes" };
			dtd.Fields = new List<TableField>();
			// This table has no field marked Primary. PostUpdatedPrivateNotes finds and updates
			// its rows by LineId alone.
			dtd.Fields.Add(new TableField() { Name = "LineId", Type = "I" });
			dtd.Fields.Add(new TableField() { Name = "PrivateNote" });
			dtd.Fields.Add(new TableField() { Name = "CreatedDTime", Type = "D" });
			dtd.Fields.Add(new TableField() { Name = "CreatedById" });
			dtd.Fields.Add(new TableField() { Name = "Deleted" });
			dtd.Fields.Add(new TableField() { Name = "Posted" });
			dtd.Fields.Add(new TableField() { Name = "ChangedDTime", Type = "D" });
			dtd.Fields.Add(new TableField() { Name = "ChangedById" });
			TableDefinitions.Add(dtd);


			// A plain parameter/value store. GetDataBaseSetting and SetDataBaseSetting read and
			// write it, and GetChangedTables scans it.
			dtd = new DataTableDef() { Name = "Settings" };
			dtd.Fields = new List<TableField>();
			dtd.Fields.Add(new TableField() { Name = "Parameter" });
			dtd.Fields.Add(new TableField() { Name = "Value" });
			TableDefinitions.Add(dtd);


			dtd = new DataTableDef() { Name = "Meetings" };
			dtd.Fields = new List<TableField>();
			// Meetings and MeetingNotes have no primary field. Meetings are identified by
			// MeetingNum, and notes by MeetingNum together with CreatedDTime.
			dtd.Fields.Add(new TableField() { Name = "MeetingNum", Type = "I" });
			dtd.Fields.Add(new TableField() { Name = "Name" });
			dtd.Fields.Add(new TableField() { Name = "CreatedDTime" });
			dtd.Fields.Add(new TableField() { Name = "CreatedById" });
			dtd.Fields.Add(new TableField() { Name = "Posted" });
			TableDefinitions.Add(dtd);


			dtd = new DataTableDef() { Name = "MeetingNotes" };
			dtd.Fields = new List<TableField>();
			dtd.Fields.Add(new TableField() { Name = "MeetingNum", Type = "I" });
			dtd.Fields.Add(new TableField() { Name = "Type" });
			dtd.Fields.Add(new TableField() { Name = "CreatedDTime" });
			dtd.Fields.Add(new TableField() { Name = "CreatedById" });
			dtd.Fields.Add(new TableField() { Name = "Note" });
			dtd.Fields.Add(new TableField() { Name = "Posted" });
			dtd.Fields.Add(new TableField() { Name = "ChangedById" });
			dtd.Fields.Add(new TableField() { Name = "ChangedDTime" });
			TableDefinitions.Add(dtd);


			dtd = new DataTableDef() { Name = "Props" };
			dtd.Fields = new List<TableField>();
			dtd.Fields.Add(new TableField() { Name = "Id", Type = "I", Primary = "Y" });
			dtd.Fields.Add(new TableField() { Name = "Name" });
			dtd.Fields.Add(new TableField() { Name = "Quantity", Type = "I" });
			dtd.Fields.Add(new TableField() { Name = "Type" });
			dtd.Fields.Add(new TableField() { Name = "Scenes" });
			dtd.Fields.Add(new TableField() { Name = "HomeLocation" });
			dtd.Fields.Add(new TableField() { Name = "Get" });
			dtd.Fields.Add(new TableField() { Name = "Buy" });
			dtd.Fields.Add(new TableField() { Name = "Make" });
			dtd.Fields.Add(new TableField() { Name = "Completed" });
			dtd.Fields.Add(new TableField() { Name = "Comment" });
			dtd.Fields.Add(new TableField() { Name = "Posted" });
			dtd.Fields.Add(new TableField() { Name = "CreatedDTime" });
			dtd.Fields.Add(new TableField() { Name = "CreatedById" });
			dtd.Fields.Add(new TableField() { Name = "ChangedById" });
			dtd.Fields.Add(new TableField() { Name = "ChangedDTime" });

			TableDefinitions.Add(dtd);



		}
		/// <summary>
		/// Opens the current script's Production.sdb, loads every list and the stored settings,
		/// then applies page capabilities in a fixed order. All pages are first set to "W", then
		/// the user's own rights are applied, then the expired rights when the production has
		/// expired. Each later step overwrites the earlier ones.
		/// </summary>
		public void LoadProduction()
		{
			// The database path comes from the script base path and the script id, so each script
			// has its own production file.
			PathSDB = Ad.scriptBasePath + "/" + Ad.scriptID + "/Production.sdb";
			ProductionLoaded = false;
			try
			{
				OpenDb();
				// Runs before any Load method, so the tables and columns described in
				// TableDefinitions are in place when the SELECTs run.
				UpdataDataDefinitions();
				
				// Every loader reuses the connection opened above. LoadMeetings also reads
				// Md.MeetingCategories, so master data has to be loaded first.
				LoadAvatars();
				LoadCastCrew();
				LoadRehearsals();
				LoadRehearsalNotes();
				LoadToDoItems();
				LoadCues();
				LoadBlocking();
				LoadPrivateScriptNotes();
				LoadMeetings();
				LoadProps();
				CurrentNotesScene = 0;
				CurrentCuesScene = 0;
				CurrentBlockingScenePos = 0;

				CloudDTime = GetDataBaseSetting("CloudDTime", "2001-01-01 01:00:00");
				LastSyncCloudDTime = GetDataBaseSetting("LastSyncCloudDTime", "2001-01-01 01:00:00");

				string sCsp = GetDataBaseSetting("BlockingScenePos", "0");
				// int.Parse throws on a non-numeric stored value. That sends control to the catch
				// block and skips the settings after it.
				CurrentBlockingScenePos = int.Parse(sCsp);
				sCsp = GetDataBaseSetting("CuesScenePos", "0");
				CurrentCuesScene = int.Parse(sCsp);

				// The UserCapabilities setting holds a JSON array of ProductionUser entries. An
				// empty value leaves the default all-"W" rights.
				sCsp = GetDataBaseSetting("UserCapabilities", "");
				SetupUserCapabilities(sCsp.Trim());
				TheatreName = GetDataBaseSetting("TheatreName", "");

				ScriptUsage = GetDataBaseSetting("Usage", "");
				ProductionSubscription = GetDataBaseSetting("Subscription", "N");
				// The expiration is only read here. CheckProductionExpiration compares it after
				// the try block.
				ProductionExpiration = GetDataBaseSetting("Expiration", "2001-01-01");
				LastExpireCheck = Utils.DateStamp();
				// Records today's stamp as the last expiration check, both in memory and in the
				// settings table.
				SetDataBaseSetting("LastExpirationCheck", LastExpireCheck);

				CloseDb();
			} catch (System.Exception ex) {
				DB_Error = ex.Message;
                Utils.Log("pd1: " + ex.Message);
				Console.WriteLine("Error: " + ex.Message);
				CloseDb();
			}

			// These capability steps run after the try/catch, so they run whether or not the
			// database load succeeded.
			Ad.SetAllPageCapabilities("W");
			SetUserCapabilities(ProdUserInfo);
            // Must follow the load because it compares against ProductionExpiration as read from
            // the settings.
            CheckProductionExpiration();
			if(IsExpired)
			{
				Ad.SetExpiredPageCapabilities();
			}

			ProductionLoaded = true;
		}

		/// <summary>
		/// Copies the user's per-area rights into Ad.PageCapabilities, one menu key at a time. Some
		/// keys share a right: contacts follow EditCastCrew, and both prop pages follow EditProps.
		/// </summary>
		private void SetUserCapabilities(ProductionUser user)
		{
			Ad.PageCapabilities["mnuCastCrew"] = user.EditCastCrew;
			Ad.PageCapabilities["mnuContacts"] = user.EditCastCrew;
			Ad.PageCapabilities["mnuAvatars"] = user.EditAvatars;
			Ad.PageCapabilities["mnuBlocking"] = user.EditBlocking;
			Ad.PageCapabilities["mnuToDo"] = user.EditToDo;
			Ad.PageCapabilities["mnuMeetings"] = user.EditMeetingNotes;
			Ad.PageCapabilities["mnuRehearsalNotes"] = user.EditRehNotes;
			Ad.PageCapabilities["mnuCues"] = user.EditCues;
			Ad.PageCapabilities["mnuCalendar"] = user.EditProdCalendar;
			Ad.PageCapabilities["mnuProps"] = user.EditProps;
			Ad.PageCapabilities["mnuPropList"] = user.EditProps;
			Ad.PageCapabilities["mnuEditScript"] = user.EditScript;

		}

		/// <summary>
		/// Resets ProdUserInfo to all "W" and then, unless the app runs as MyLines or the setting
		/// is empty, looks up the current user in the JSON list and adopts that entry.
		/// </summary>
		private void SetupUserCapabilities(string caps)
		{
			ProdUserInfo.SetAllCapabilities("W");
			// In MyLines mode, or when no capabilities are stored, the all-"W" defaults set on the
			// line above stay in force.
			if (Ad.IsMyLines || caps == "")
			{
				return;
			}
			List<ProductionUser> puList = null;
			// Malformed JSON throws here. The exception propagates into LoadProduction's catch
			// block.
			puList = JsonConvert.DeserializeObject<List<ProductionUser>>(caps);
			string userId = Ad.getSetting("UserID", "");
			// The lookup compares against the UserID app setting. When no entry matches,
			// ProdUserInfo keeps the all-"W" defaults.
			ProductionUser pu = puList.Find(u => u.UserId == userId);
			if(pu!=null)
			{
				ProdUserInfo = pu;
			}
		}

		/// <summary>
		/// Sets IsExpired only for script ids of at least four characters whose fourth character is
		/// '-' and whose first four characters are not "000-". All other ids are never marked
		/// expired.
		/// </summary>
		public void CheckProductionExpiration()
		{
			IsExpired = false;
			if (Ad.scriptID.Length < 4)
			{
				return;
			}
			string insert = Ad.scriptID.Substring(0, 4);
			if(insert=="000-")
			{
				return;
			}
			if(insert[3]!='-')
			{
				return;
			}
			// Compares the two stamps as text. This orders dates correctly only while both use the
			// same zero-padded year-month-day layout. An expiration earlier than today counts as
			// expired, and one equal to today does not.
			IsExpired = string.Compare(ProductionExpiration, Utils.DateStamp()) < 0;
		}


		private void LoadToDoItems()
		{
			using (SqliteCommand cmd = CreateCommand())
			{
				cmd.CommandText = "SELECT * from ToDoItems order by CreatedDTime ";
				SqliteDataReader reader = cmd.ExecuteReader();
				// The list is cleared only once the query has run, so a failing SELECT leaves the
				// old items in place.
				ToDoItems.Clear();
				while (reader.Read())
				{
					ToDoItem toDo = new ToDoItem();
					toDo.CreatedDTime = reader["CreatedDTime"].ToString();
					toDo.ChangedDTime = reader["ChangedDTime"].ToString();
					toDo.CompletedDTime = reader["CompletedDTime"].ToString();
					toDo.RequiredDTime = reader["RequiredDTime"].ToString();
					toDo.Id = GetIntField(reader, "Id", 0);
					toDo.CreatedById = reader["CreatedById"].ToString();
					toDo.ChangedById = reader["ChangedById"].ToString();
					toDo.CreatedById = reader["CreatedById"].ToString();
					toDo.ChangedByIdSub = reader["ChangedByIdSub"].ToString();
					toDo.ResponsibleId = reader["ResponsibleId"].ToString();
					toDo.ResponsibleName = reader["ResponsibleName"].ToString();
					toDo.Note = reader["Note"].ToString();
					toDo.Completed = reader["Completed"].ToString();
					toDo.Posted = reader["Posted"].ToString();
					toDo.Category = reader["Category"].ToString();

					ToDoItems.Add(toDo);
				}
			}
		}

		public void RemoveToDoItemFromFile(ToDoItem td)
		{
			try
			{
				OpenDb();
				BeginTransaction();
				using (SqliteCommand cmd = CreateCommand())
				{
					cmd.CommandText = "delete from  ToDoItems  where id =@id ";
					cmd.Parameters.Add(new SqliteParameter("@id", td.Id));
					cmd.ExecuteNonQuery();
				}
				ToDoItems.Remove(td);
				// An empty argument is passed here, while the cast, avatar, meeting and rehearsal
				// writes pass their table name.
				SetDataBaseChangeTime("");
				CommitTransaction();
				CloseDb();
			} catch (System.Exception ex) {
				DB_Error = ex.Message;
                Utils.Log("pd2: " + ex.Message);
				Console.WriteLine("Error:" + ex.Message);
				CloseDb();
			}

		}
		/// <summary>
		/// Inserts a new row when td.Id is zero or negative, then updates the editable columns and
		/// marks the row unposted. The local si records the current stage ("Open", "insert",
		/// "update") so DisplayException can report where the failure happened.
		/// </summary>
		public void SaveToDoItemToFile(ToDoItem td)
		{
			String cmd = "";
			string si = "Open";
			try
			{
				OpenDb();
				BeginTransaction();
				td.Posted = "N";
				td.ChangedById = Ad.getSetting("UserID", "");
				si = "insert";
				// A new item first gets a minimal row holding only its creation stamp and creator.
				// Its id is then taken as the largest id in the table, which is the row just
				// inserted within this transaction.
				if (td.Id <= 0)
				{
					td.CreatedById = Ad.getSetting("UserID", "");
					using (SqliteCommand cmdI = CreateCommand())
					{
						td.CreatedDTime = Utils.TimeStamp();
						cmdI.CommandText = "Insert into ToDoItems  (CreatedDTime,CreatedById)  Values (@CreatedDTime,@CreatedById) ";
						cmdI.Parameters.Add(new SqliteParameter("@CreatedDTime", td.CreatedDTime));
						cmdI.Parameters.Add(new SqliteParameter("@CreatedById", td.CreatedById));
						cmdI.ExecuteNonQuery();
					}
					using (SqliteCommand cmdM = CreateCommand())
					{
						cmdM.CommandText = "select max(id) as maxId     from  ToDoItems  ";
						SqliteDataReader reader = cmdM.ExecuteReader();
						if (reader.Read())
						{
							td.Id = GetIntField(reader, "maxId", 0);
						}
					}
					// The item joins the in-memory list only on the insert path. An existing item
					// is assumed to be in the list already.
					ToDoItems.Add(td);
				}
				td.ChangedDTime = Utils.TimeStamp();
				si = "update";
				using (SqliteCommand cmd2 = CreateCommand())
				{
					// The update runs for new and existing items alike, so an insert is always
					// followed by filling in the remaining fields.
					cmd2.CommandText =
					"update ToDoItems  " +
					"set ChangedDTime= @ChangedDTime, " +
					"      Completed = @Completed, " +
					"      RequiredDTime = @RequiredDTime, " +
					"      ChangedById = @ChangedById, " +
					"      ResponsibleId = @ResponsibleId, " +
					"      ResponsibleName = @ResponsibleName, " +
					"      Posted = 'N', " +
					"      Note = @Note " +
					"  where id =@id ";

					cmd2.Parameters.Add(new SqliteParameter("@ChangedDTime", td.ChangedDTime));
					cmd2.Parameters.Add(new SqliteParameter("@Completed", td.Completed));
					cmd2.Parameters.Add(new SqliteParameter("@RequiredDTime", td.RequiredDTime));
					cmd2.Parameters.Add(new SqliteParameter("@ChangedById", td.ChangedById));
					cmd2.Parameters.Add(new SqliteParameter("@ResponsibleId", td.ResponsibleId));
					cmd2.Parameters.Add(new SqliteParameter("@ResponsibleName", td.ResponsibleName));
					cmd2.Parameters.Add(new SqliteParameter("@Note", td.Note));
					cmd2.Parameters.Add(new SqliteParameter("@id", td.Id));
					cmd2.ExecuteNonQuery();
				}

				SetDataBaseChangeTime("");
				CommitTransaction();
				CloseDb();
			} catch (System.Exception ex) {
				DB_Error = ex.Message;
				Utils.DisplayException(ex, "PD:001",si);
				Console.WriteLine("Error: " + ex.Message);
				CloseDb();
			}
		}

		/// <summary>
		/// Fills Cast, cast members first and then crew, each group sorted by Role. Every member
		/// starts with DataChanged false, so only later edits are written by SaveCastToFile.
		/// </summary>
		private void LoadCastCrew()
		{
			using (SqliteCommand cmd = CreateCommand())
			{
				cmd.CommandText = "SELECT * from CastCrew order by CastMember desc,Role ";
				SqliteDataReader reader = cmd.ExecuteReader();
				Cast.Clear();
				while (reader.Read())
				{
					CastMember cm = new CastMember();
					cm.Id = GetIntField(reader, "id", 0);
					cm.ContactId = GetIntField(reader, "ContactId", 0);
					string s = reader["Role"].ToString().Trim();
					cm.Role = s;
					s = reader["CastMember"].ToString().Trim();
					// Only the exact text "True" counts as set for the cast, crew and sign-in
					// flags. Any other stored value reads as false.
					cm.IsCastMember = (s == "True");
					s = reader["CrewMember"].ToString().Trim();
					cm.IsCrewMember = (s == "True");
					s = reader["SignIn"].ToString().Trim();
					cm.IsSignIn = (s == "True");
					cm.DataChanged = false;
					Cast.Add(cm);

				}

			}
		}
		/// <summary>
		/// Writes one changed member inside the caller's transaction. Cases: a new member (negative
		/// Id) with an empty Role is ignored; an existing member marked deleted is deleted; a new
		/// member is inserted and given the largest id; then any positive Id is updated. An Id of
		/// exactly 0 that is not deleted is neither inserted nor updated.
		/// </summary>
		private void UpdateCastMember(CastMember ci)
		{
			if (ci.Id < 0 && ci.Role == "")
			{
				return;
			}
			// "???" is treated as "no role" and stored as an empty string. Because this check
			// follows the empty-role check, a new member with role "???" is still inserted.
			if (ci.Role == "???")
			{
				ci.Role = "";
			}
			if (ci.Id > 0 && ci.IsDeleted)
			{
				using (SqliteCommand cmd = CreateCommand())
				{
					cmd.CommandText = "delete from  CastCrew " +
							"  where Id =  @Id   ";
					cmd.Parameters.Add(new SqliteParameter("@Id", ci.Id));
					cmd.ExecuteNonQuery();
				}
				return;
			}
			// The insert writes only ContactId. The update below then fills the role and the
			// flags.
			if (ci.Id < 0)
			{
				using (SqliteCommand cmd = CreateCommand())
				{
					cmd.CommandText = "insert into CastCrew" +
							"   (ContactId) " +
							"    values  (@ContactId)   ";
					cmd.Parameters.Add(new SqliteParameter("@ContactId", ci.ContactId));
					cmd.ExecuteNonQuery();
				}
				using (SqliteCommand cmd = CreateCommand())
				{
					cmd.CommandText = "select max(id) as maxId " +
							"    from  CastCrew" +
							"   ";
					SqliteDataReader reader = cmd.ExecuteReader();
					if (reader.Read())
					{
						ci.Id = GetIntField(reader, "maxId", 0);
					}
				}
			}
			// Also true for a member that has just been inserted, because its Id was set from
			// max(id).
			if (ci.Id > 0)
			{
				using (SqliteCommand cmd = CreateCommand())
				{
					cmd.CommandText = "update CastCrew " +
							"  set ContactId= @ContactId," +
							"      Role = @Role," +
							"      CastMember = @CastMember," +
							"      CrewMember = @CrewMember," +
							"      SignIn = @SignIn" +
							"  where id =@id ";
					cmd.Parameters.Add(new SqliteParameter("@ContactId", ci.ContactId));
					cmd.Parameters.Add(new SqliteParameter("@Role", ci.Role));
					cmd.Parameters.Add(new SqliteParameter("@CastMember", ci.IsCastMember));
					cmd.Parameters.Add(new SqliteParameter("@CrewMember", ci.IsCrewMember));
					cmd.Parameters.Add(new SqliteParameter("@SignIn", ci.IsSignIn));
					cmd.Parameters.Add(new SqliteParameter("@id", ci.Id));
					cmd.ExecuteNonQuery();
				}
			}
		}
		/// <summary>
		/// Writes every member with DataChanged set, inside one transaction, and clears the flag
		/// once the member is written. A failure skips the commit, and the members already
		/// processed keep their cleared flags.
		/// </summary>
		public void SaveCastToFile()
		{
			try
			{
				OpenDb();
				BeginTransaction();
				foreach (CastMember ci in Cast)
				{
					if (ci.DataChanged)
					{
						UpdateCastMember(ci);
						ci.DataChanged = false;
					}

				}
				// Passes "CastCrew" as the changed table.
				SetDataBaseChangeTime("CastCrew");
				CommitTransaction();
				CloseDb();
			} catch (System.Exception ex) {
				DB_Error = ex.Message;
                Utils.Log("pd3: " + ex.Message);
				Console.WriteLine("Error: " + ex.Message);
				CloseDb();
			}

		}


		/// <summary>
		/// Rebuilds EnsembleAvatars and PrincipalAvatars from the avatars table. Rows with role
		/// "~Ensemble" or "~Principals" replace the whole string. Rows with any other role append
		/// their name to the principals, separated by ", ".
		/// </summary>
		private void LoadAvatars()
		{
			using (SqliteCommand cmd = CreateCommand())
			{
				cmd.CommandText = "SELECT * from avatars  ";
				SqliteDataReader reader = cmd.ExecuteReader();
				List<Role> roles = Ad.script.roles;
				EnsembleAvatars = "";
				PrincipalAvatars = "";
				while (reader.Read())
				{
					string drn = reader["Name"].ToString().Trim();
					string rn = reader["Role"].ToString().Trim();
					if (rn == "~Ensemble")
					{
						EnsembleAvatars = drn;
					}
					else if (rn == "~Principals")
					{
						PrincipalAvatars = drn;
					}
					else
					{
						// Because the query has no ORDER BY, a "~Principals" row read after other
						// rows replaces whatever they had already appended.
						if (drn != "")
						{
							if (PrincipalAvatars != "")
							{
								PrincipalAvatars += ", ";
							}
							PrincipalAvatars += drn;
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns every avatar row, ordered by role, as a JSON array of AvatarItem objects. It
		/// opens and closes its own connection.
		/// </summary>
		public String GetAvatarsJson()
		{
			string s = "";

			OpenDb();
			AvatarItem av;
			List<AvatarItem> listAvs = new List<AvatarItem >();
			using (SqliteCommand cmd = CreateCommand())
			{
				cmd.CommandText = "SELECT * from avatars order by role ";
				SqliteDataReader reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					av = new AvatarItem();
					av.Name = reader["Name"].ToString().Trim();
					av.Role = reader["Role"].ToString().Trim();
					listAvs.Add(av);
				}
			}
			CloseDb();
			s = JsonConvert.SerializeObject(listAvs);
			return s;
		}

		/// <summary>
		/// Replaces the stored avatars with at most two rows, one "~Principals" and one
		/// "~Ensemble", and skips the database entirely when neither string differs from what is
		/// held in memory.
		/// </summary>
		public void SaveAvatars(string ensemble, string principals)
		{
			bool differ = false;
			// Only the ensemble string is trimmed before the comparison and the save. Principals
			// are compared and stored exactly as passed in.
			ensemble = ensemble.Trim();
			if (ensemble != EnsembleAvatars)
			{
				differ = true;
			}
			if (principals != PrincipalAvatars)
			{
				differ = true;
			}
			if (!differ)
			{
				return;
			}
			try
			{
				OpenDb();
				BeginTransaction();
				using (SqliteCommand cmd = CreateCommand())
				{
					// Every existing avatar row is deleted first, so rows with other roles that
					// LoadAvatars would have merged into the principals are gone after a save.
					cmd.CommandText = "Delete from avatars  ";
					cmd.ExecuteNonQuery();
				}
				// The in-memory strings are updated before the inserts. An empty string gets no
				// row at all.
				PrincipalAvatars = principals;
				if (PrincipalAvatars != "")
				{
					AddAvatarToDB("~Principals", PrincipalAvatars);
				}
				EnsembleAvatars = ensemble;
				if (EnsembleAvatars != "")
				{
					AddAvatarToDB("~Ensemble", EnsembleAvatars);
				}
				SetDataBaseChangeTime("Avatars");
				CommitTransaction();
				CloseDb();
			} catch (System.Exception ex) {
				DB_Error = ex.Message;
                Utils.Log("pd4: " + ex.Message);
				Console.WriteLine("Error: " + ex.Message);
				CloseDb();
			}

		}

		/// <summary>
		/// Inserts one avatar row. It relies on the caller having opened the connection and started
		/// a transaction.
		/// </summary>
		private void AddAvatarToDB(string role, string avatar)
		{
			using (SqliteCommand cmd = CreateCommand())
			{
				cmd.CommandText = "insert into avatars  " +
									"  (Name,Role)  " +
									"   values  (@Name,@Role)   ";
				cmd.Parameters.Add(new SqliteParameter("@Name", avatar));
				cmd.Parameters.Add(new SqliteParameter("@Role", role));
				cmd.ExecuteNonQuery();
			}
		}
		/// <summary>
		/// Loads meetings numbered above zero and all meeting notes, sorted by meeting number and
		/// type. Each note's GroupNum is taken from the master meeting categories.
		/// </summary>
		private void LoadMeetings()
		{
			Meetings.Clear();
			MeetingNotes.Clear();
			using (SqliteCommand cmd = CreateCommand())
			{
				cmd.CommandText = "SELECT * from Meetings where MeetingNum>0   ";
				SqliteDataReader reader = cmd.ExecuteReader();
				Meetings.Clear();
				while (reader.Read())
				{
					MeetingEvent me = new MeetingEvent();
					me.MeetingNum = GetIntField(reader, "MeetingNum", 0);
					me.Name = reader["Name"].ToString().Trim();
					me.CreatedById = reader["CreatedById"].ToString();
					me.CreatedDTime = reader["CreatedDTime"].ToString();
					me.Posted = reader["Posted"].ToString();

					Meetings.Add(me);
				}
			}
			using (SqliteCommand cmd = CreateCommand())
			{
				cmd.CommandText = "SELECT * from MeetingNotes order by MeetingNum,Type  ";
				SqliteDataReader reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					MeetingItem mi = new MeetingItem();
					mi.MeetingNum = GetIntField(reader, "MeetingNum", 0);
					mi.Type = reader["Type"].ToString().Trim();
					mi.CreatedDTime = reader["CreatedDTime"].ToString();
					mi.CreatedById = reader["CreatedById"].ToString();
					mi.Note = reader["Note"].ToString();
					mi.Posted = reader["Posted"].ToString();
					mi.ChangedById = reader["ChangedById"].ToString();
					mi.ChangedDTime = reader["ChangedDTime"].ToString();

					// Category types are matched without regard to case.
					MeetingNoteType mnt = Md.MeetingCategories.Find(x => x.NoteType.ToUpper() == mi.Type.ToUpper());
					if (mnt == null)
					{
						// Notes whose type matches no category get 9999 as their group number.
						mi.GroupNum = 9999;
					}
					else
					{
						mi.GroupNum = mnt.Group;
					}
					MeetingNotes.Add(mi);
				}
			}
		}
		/// <summary>
		/// Numbers the new meeting one above the current largest MeetingNum, stamps the creation
		/// time and the current user, and inserts it as unposted.
		/// </summary>
		public void AddMeetingEvent(MeetingEvent me)
		{
			try
			{
				OpenDb();
				BeginTransaction();
				me.Posted = "N";
				me.CreatedDTime = Utils.TimeStamp();

				me.CreatedById = Ad.getSetting("UserID", "");
				using (SqliteCommand cmd = CreateCommand())
				{
					// ifnull turns an empty table into 0, so the first meeting becomes number 1.
					// Example: existing numbers 1 and 3 make the new one 4.
					cmd.CommandText = "select ifnull(max(MeetingNum),0) as LastNum from Meetings";
					SqliteDataReader reader = cmd.ExecuteReader();
					if (reader.Read())
					{
						int iTemp = GetIntField(reader, "LastNum", 0);
						me.MeetingNum = iTemp + 1;
					}
				}
				using (SqliteCommand cmd = CreateCommand())
				{
					cmd.CommandText = "Insert into Meetings (MeetingNum, Name, CreatedDTime, CreatedById, Posted) " +
					 "  values (@MeetingNum, @Name, @CreatedDTime, @CreatedById, 'N') ";
					cmd.Parameters.Add(new SqliteParameter("@MeetingNum", me.MeetingNum));
					cmd.Parameters.Add(new SqliteParameter("@Name", me.Name));
					cmd.Parameters.Add(new SqliteParameter("@CreatedDTime", me.CreatedDTime));
					cmd.Parameters.Add(new SqliteParameter("@CreatedById", me.CreatedById));
					cmd.ExecuteNonQuery();
				}
				SetDataBaseChangeTime("Meetings");
				CommitTransaction();
				CloseDb();
			} catch (System.Exception ex) {
				DB_Error = ex.Message;
                Utils.Log("pd5: " + ex.Message);
				Console.WriteLine("Error: " + ex.Message);
				CloseDb();
			}
			Meetings.Add(me);
		}
		/// <summary>
		/// Saves one meeting note. A note whose CreatedDTime is empty is treated as new and
		/// inserted first. The same update statement then writes the note text for both new and
		/// existing notes.
		/// </summary>
		public void SaveMeetingNoteToFile(MeetingItem mi)
		{
			mi.Posted = "N";
			string s = Utils.TimeStamp();
			try
			{
				OpenDb();
				BeginTransaction();
				mi.ChangedById = Ad.getSetting("UserID", "");
				mi.ChangedDTime = s;
				mi.Posted = "N";
				if (mi.CreatedDTime == "")
				{
					using (SqliteCommand cmd = CreateCommand())
					{
						cmd.CommandText = "Insert into MeetingNotes" +
											"  (MeetingNum,Type,CreatedDTime,CreatedById)   " +
											"Values (@MeetingNum,@Type,@CreatedDTime,@CreatedById) ";
						// A new note's creator and creation time copy the change values, so its
						// CreatedDTime equals the timestamp taken at the start of this method.
						mi.CreatedById = mi.ChangedById;
						mi.CreatedDTime = mi.ChangedDTime;
						cmd.Parameters.Add(new SqliteParameter("@MeetingNum", mi.MeetingNum));
						cmd.Parameters.Add(new SqliteParameter("@Type", mi.Type));
						cmd.Parameters.Add(new SqliteParameter("@CreatedDTime", mi.CreatedDTime));
						cmd.Parameters.Add(new SqliteParameter("@CreatedById", mi.CreatedById));

						cmd.ExecuteNonQuery();
					}
					MeetingNotes.Add(mi);
				}
				// The update finds its row by MeetingNum together with CreatedDTime, so the pair
				// serves as the note's key.
				using (SqliteCommand cmd = CreateCommand())
				{
					cmd.CommandText = "update MeetingNotes  " +
						"  set Note= @Note, " +
						"      ChangedDTime= @ChangedDTime, " +
						"      ChangedById = @ChangedById, " +
						"      Posted = 'N'" +
						"  where MeetingNum =@MeetingNum and CreatedDTime=@CreatedDTime ";
					cmd.Parameters.Add(new SqliteParameter("@MeetingNum", mi.MeetingNum));
					cmd.Parameters.Add(new SqliteParameter("@CreatedDTime", mi.CreatedDTime));
					cmd.Parameters.Add(new SqliteParameter("@ChangedDTime", mi.ChangedDTime));
					cmd.Parameters.Add(new SqliteParameter("@ChangedById", mi.ChangedById));
					cmd.Parameters.Add(new SqliteParameter("@Note", mi.Note));
					cmd.ExecuteNonQuery();
				}

				SetDataBaseChangeTime("");
				CommitTransaction();
				CloseDb();
			} catch (System.Exception ex) {
				DB_Error = ex.Message;
                Utils.Log("pd6: " + ex.Message);
				Console.WriteLine("Error: " + ex.Message);
				CloseDb();
			}

		}

		/// <summary>
		/// Loads rehearsals ordered by RehNum. The id is kept in xId.
		/// </summary>
		private void LoadRehearsals()
		{
			using (SqliteCommand cmd = CreateCommand())
			{
				cmd.CommandText = "SELECT * from Rehearsals order by RehNum  ";
				SqliteDataReader reader = cmd.ExecuteReader();
				Rehearsals.Clear();
				while (reader.Read())
				{

					RehearsalEvent rh = new RehearsalEvent();
					rh.xId = GetIntField(reader, "Id", 0);
					rh.RehNum = GetIntField(reader, "RehNum", 0);
					rh.Name = reader["Name"].ToString().Trim();
					rh.CreatedDTime = reader["CreatedDTime"].ToString();
					// Rows with no rehearsal number fall back to using their id as the number.
					if (rh.RehNum == 0)
					{
						rh.RehNum = rh.xId;
					}
					Rehearsals.Add(rh);
				}
			}
		}
		/// <summary>
		/// Numbers the rehearsal one above the largest RehNum (1 for an empty table) and inserts it
		/// with the caller's name and CreatedDTime. The creation time is not filled in here.
		/// </summary>
		public void AddNewRehearsal(RehearsalEvent re)
		{
			try
			{
				OpenDb();
				BeginTransaction();
				using (SqliteCommand cmd = CreateCommand())
				{
					cmd.CommandText = "select ifnull(max(RehNum),0) as LastNum from Rehearsals";
					SqliteDataReader reader = cmd.ExecuteReader();
					if (reader.Read())
					{
						int iTemp = GetIntField(reader, "LastNum", 0);
						re.RehNum = iTemp + 1;
					}
				}
				using (SqliteCommand cmd = CreateCommand())
				{
					cmd.CommandText = "Insert into Rehearsals (RehNum, Name, CreatedDTime) " +
					 "  values (@RehNum, @Name, @CreatedDTime) ";
					cmd.Parameters.Add(new SqliteParameter("@RehNum", re.RehNum));
					cmd.Parameters.Add(new SqliteParameter("@Name", re.Name));
					cmd.Parameters.Add(new SqliteParameter("@CreatedDTime", re.CreatedDTime));
					cmd.ExecuteNonQuery();
				}
				SetDataBaseChangeTime("Rehearsals");
				CommitTransaction();
				CloseDb();
			} catch (System.Exception ex) {
				DB_Error = ex.Message;
                Utils.Log("pd6: " + ex.Message);
				Console.WriteLine("Error: " + ex.Message);
				CloseDb();
			}
			Rehearsals.Add(re);
		}

		/// <summary>
		/// Loads rehearsal notes in id order. The Roles column is split into RoleList.
		/// </summary>
		private void LoadRehearsalNotes()
		{
			using (SqliteCommand cmd = CreateCommand())
			{
				cmd.CommandText = "SELECT * from RehearsalNotes order by id ";
				SqliteDataReader reader = cmd.ExecuteReader();
				RehearsalNotes.Clear();
				while (reader.Read())
				{
					RehearsalNote rn = new RehearsalNote();
					rn.Id = GetIntField(reader, "id", 0);
					rn.RehNum = GetIntField(reader, "RehNum", 0);
					rn.LineId = GetIntField(reader, "LineId", 0);
					rn.Type = reader["Type"].ToString().Trim();
					rn.Note = reader["Note"].ToString().Trim();
					rn.CreatedById = reader["CreatedById"].ToString().Trim();
					rn.ChangedById = reader["ChangedById"].ToString().Trim();
					rn.Posted = reader["Posted"].ToString().Trim();
					rn.ChangedDTime = reader["ChangedDTime"].ToString().Trim();
					rn.CreatedDTime = reader["CreatedDTime"].ToString().Trim();
					// Roles are stored as one comma-joined string. Example: " A, ,B" becomes ["A",
					// "B"], because blank tokens are dropped after trimming.
					string s = reader["Roles"].ToString().Trim();
					rn.RoleList.Clear();

					string[] toks = s.Split(',');
					foreach (string q in toks)
					{
						if (q.Trim() != "")
						{
							rn.RoleList.Add(q.Trim());
						}
					}
					RehearsalNotes.Add(rn);
				}
			}
		}

		/// <summary>
		/// Deletes the note's row by id and removes the same object from RehearsalNotes.
		/// </summary>
		public void RemoveRehearsalNoteFromFile(RehearsalNote rn)
		{
			try
			{
				OpenDb();
				BeginTransaction();
				using (SqliteCommand cmd = CreateCommand())
				{
					cmd.CommandText = "delete from  RehearsalNotes  where id =@id ";
					cmd.Parameters.Add(new SqliteParameter("@id", rn.Id));
					cmd.ExecuteNonQuery();
				}
				RehearsalNotes.Remove(rn);
				SetDataBaseChangeTime("");
				CommitTransaction();
				CloseDb();
			} catch (System.Exception ex) {
				DB_Error = ex.Message;
                Utils.Log("pd7: " + ex.Message);
				Console.WriteLine("Error: " + ex.Message);
				CloseDb();
			}

		}
		/// <summary>
		/// Saves one rehearsal note. A negative Id means a new note, which gets a minimal row and
		/// the largest id. The update then writes the number, type, line, roles and text and marks
		/// the row unposted.
		/// </summary>
		public void SaveRehearsalNoteToFile(RehearsalNote rn)
		{
			string roles = "";
			DateTime now = DateTime.Now;
			try
			{
				OpenDb();
				BeginTransaction();
				rn.ChangedById = Ad.getSetting("UserID", "");
				// Only a negative Id triggers the insert. An Id of 0 goes straight to an update
				// that matches no row.
				if (rn.Id < 0)
				{
					using (SqliteCommand cmd = CreateCommand())
					{
						cmd.CommandText = "Insert into RehearsalNotes " +
								"  (CreatedDTime,CreatedById)  " +
								"Values (@CreatedDTime,@CreatedById) ";
						rn.CreatedById = Ad.getSetting("UserID", "");
						rn.CreatedDTime = Utils.TimeStamp();
						cmd.Parameters.Add(new SqliteParameter("@CreatedDTime", rn.CreatedDTime));
						cmd.Parameters.Add(new SqliteParameter("@CreatedById", rn.CreatedById));
						cmd.ExecuteNonQuery();
					}
					using (SqliteCommand cmd = CreateCommand())
					{
						cmd.CommandText = "select max(id) as maxId " +
								"    from  RehearsalNotes  ";
						SqliteDataReader reader = cmd.ExecuteReader();
						if (reader.Read())
						{
							rn.Id = GetIntField(reader, "maxId", 0);
						}
					}
					RehearsalNotes.Add(rn);
				}
				// Joins RoleList with plain commas. This matches the split done in
				// LoadRehearsalNotes, so role names must not contain commas.
				foreach (string s in rn.RoleList)
				{
					if (roles != "")
					{
						roles += ",";
					}
					roles += s;
				}

				rn.ChangedDTime = Utils.TimeStamp();
				rn.Posted = "N";
				using (SqliteCommand cmd = CreateCommand())
				{
					cmd.CommandText =
					"update RehearsalNotes  " +
					"  set RehNum= @RehNum, " +
					"      Type = @Type, " +
					"      ChangedDTime= @ChangedDTime, " +
					"      ChangedById = @ChangedById, " +
					"      Posted = 'N', " +
					"      LineId = @LineId, " +
					"      Roles = @Roles, " +
					"      Note = @Note " +
					"  where id =@id ";

					cmd.Parameters.Add(new SqliteParameter("@RehNum", rn.RehNum));
					cmd.Parameters.Add(new SqliteParameter("@Type", rn.Type));
					cmd.Parameters.Add(new SqliteParameter("@ChangedDTime", rn.ChangedDTime));
					cmd.Parameters.Add(new SqliteParameter("@ChangedById", rn.ChangedById));
					cmd.Parameters.Add(new SqliteParameter("@LineId", rn.LineId));
					cmd.Parameters.Add(new SqliteParameter("@Roles", roles));
					cmd.Parameters.Add(new SqliteParameter("@Note", rn.Note));
					cmd.Parameters.Add(new SqliteParameter("@id", rn.Id));
					cmd.ExecuteNonQuery();
				}

				SetDataBaseChangeTime("");
				CommitTransaction();
				CloseDb();
			} catch (System.Exception ex) {
				DB_Error = ex.Message;
                Utils.Log("pd8: " + ex.Message);
				Console.WriteLine("Error: " + ex.Message);
				CloseDb();
			}
		}
		/// <summary>
		/// Loads blocking rows ordered by line. Each row belongs to one script line through LineId.
		/// </summary>
		private void LoadBlocking()
		{
			using (SqliteCommand cmd = CreateCommand())
			{
				cmd.CommandText = "SELECT * from Blocking order by LineId ";
				SqliteDataReader reader = cmd.ExecuteReader();
				Blocking.Clear();
				while (reader.Read())
				{
					BlockingItem b = new BlockingItem();
					// A missing LineId becomes -1, which AssignBlockingToLines will not match to
					// any line as long as line ids are non-negative.
					b.LineId = GetIntField(reader, "LineId", -1);
					b.Posted = reader["Posted"].ToString().Trim();
					b.Deleted = reader["Deleted"].ToString().Trim();
					b.CreatedDTime = reader["CreatedDTime"].ToString().Trim();
					b.CreatedById = reader["CreatedById"].ToString().Trim();
					b.ChangedDTime = reader["ChangedDTime"].ToString().Trim();
					b.ChangedById = reader["ChangedById"].ToString().Trim();
					b.Positions = reader["Positions"].ToString().Trim();
					b.Stage = reader["Stage"].ToString().Trim();


					Blocking.Add(b);
				}
			}
		}
		/// <summary>
		/// Saves the blocking for one line as an upsert keyed by LineId: it counts the rows,
		/// inserts when there are none, then updates. The Blocking list itself is left unchanged.
		/// </summary>
		public void PostUpdatedBlocking(BlockingItem bi)
		{
			try
			{
				OpenDb();
				BeginTransaction();
				int iCnt = 0;
				bi.Posted = "N";
				bi.ChangedDTime = Utils.TimeStamp();
				bi.ChangedById = Ad.getSetting("UserID", "");

				// The count decides between insert and update because the table has no primary key
				// on LineId.
				using (SqliteCommand cmd = CreateCommand())
				{
					cmd.CommandText = "select count(*) as cnt from Blocking " +
						" where LineId = @LineId ";
					cmd.Parameters.Add(new SqliteParameter("@LineId", bi.LineId));
					SqliteDataReader reader = cmd.ExecuteReader();
					if (reader.Read())
					{
						iCnt = GetIntField(reader, "cnt", 0);
					}
				}
				// A new row takes its creation stamp and creator from the change values just set
				// on bi.
				if (iCnt == 0)
				{
					bi.CreatedDTime = bi.ChangedDTime;
					bi.CreatedById = bi.ChangedById;
					using (SqliteCommand cmd = CreateCommand())
					{
						cmd.CommandText = "insert into  Blocking " +
									"(LineId, CreatedDTime,CreatedById) " +
									" values (@LineId, @CreatedDTime, @CreatedById) ";
						cmd.Parameters.Add(new SqliteParameter("@LineId", bi.LineId));
						cmd.Parameters.Add(new SqliteParameter("@CreatedDTime", bi.CreatedDTime));
						cmd.Parameters.Add(new SqliteParameter("@CreatedById", bi.CreatedById));
						cmd.ExecuteNonQuery();
					}

				}
				// The update targets every row with this LineId, so any duplicate rows receive the
				// same values.
				using (SqliteCommand cmd = CreateCommand())
				{
					cmd.CommandText = "update Blocking " +
						" set " +
						" Positions=@Positions, " +
						" Deleted=@Deleted, " +
						" Posted='N', " +
						" ChangedDTime=@ChangedDTime, " +
						" ChangedById=@ChangedById, " +
						" Stage=@Stage" +
						" where LineId = @LineId ";
					cmd.Parameters.Add(new SqliteParameter("@Positions", bi.Positions));
					cmd.Parameters.Add(new SqliteParameter("@Deleted", bi.Deleted));
					cmd.Parameters.Add(new SqliteParameter("@ChangedDTime", bi.ChangedDTime));
					cmd.Parameters.Add(new SqliteParameter("@ChangedById", bi.ChangedById));
					cmd.Parameters.Add(new SqliteParameter("@Stage", bi.Stage));
					cmd.Parameters.Add(new SqliteParameter("@LineId", bi.LineId));
					cmd.ExecuteNonQuery();
				}
				SetDataBaseChangeTime("");
				CommitTransaction();
				CloseDb();
			} catch (System.Exception ex) {
				DB_Error = ex.Message;
                Utils.Log("pd9: " + ex.Message);
				Console.WriteLine("Error: " + ex.Message);
				CloseDb();
			}
		}

		/// <summary>
		/// Gives each script line a StagePos that carries forward: a line takes the index of the
		/// most recent earlier (or its own) non-empty blocking stage. Example: with stages
		/// ["A.png", "B.png"], lines with no stage, "b" and no stage get 0, 1, 1.
		/// </summary>
		public void AssignStagePositions()
		{
			int stagePos = 0;
			string stagePng;
			// With no stages loaded, lines start at -1 instead of 0.
			if (Sd.Stages.Count == 0)
			{
				stagePos = -1;
			}
			foreach (LineItem li in Sd.lines)
			{
				if (li.Blocking != null)
				{
					if (li.Blocking.Stage != "")
					{
						stagePng = li.Blocking.Stage.ToUpper() + ".PNG";
						// A stage name matches when its upper-case form plus ".PNG" equals a stage
						// entry in upper case. A name with no match yields -1, and that -1 is
						// carried forward too.
						stagePos = Sd.Stages.FindIndex(x => x.ToUpper() == stagePng);
					}
				}
				li.StagePos = stagePos;
			}
		}
		/// <summary>
		/// Splits a line's text into blocking segments when its Positions contain '^'. Segments are
		/// separated by '~', and each is either "positions" or "end^positions". The end is a
		/// character offset into the whole line, and the character at that offset is included in
		/// the segment.
		/// </summary>
		private void CreateBlockingSegments(LineItem li)
		{
			string positions = li.Blocking.Positions;
			// Without '^' there are no offsets. BlockSegments is left as the caller set it, which
			// is null when called from AssignBlockingToLines.
			if (positions.IndexOf('^') < 0)
			{
				return;
			}
			li.BlockSegments = new List<LineItem>();
			// The extra '~' adds one trailing empty token. The loop ends as soon as the remaining
			// text is used up, whichever token it has reached.
			positions += "~";
			string[] toks = positions.Split('~');
			string[] Stoks;
			string lt = li.Line;
			int iEnd;
			int iStart = 0;
			LineItem li2;
			int segNum = 0;

			foreach (string s in toks)
			{
				// Stops once the whole line is assigned, so leftover tokens produce no empty
				// segments.
				if (lt == "")
				{
					break;
				}
				li2 = LineItem.CreateLineFromLine(li);
				li2.SegNum = segNum;
				segNum++;
				Stoks = s.Split('^');
				iEnd = -1;
				// A token without '^' carries positions only and takes the rest of the line.
				if (Stoks.Length == 1)
				{
					li2.SegmentPositions = Stoks[0];
				}
				else
				{
					li2.SegmentPositions = Stoks[1];
					if (int.TryParse(Stoks[0], out iEnd))
					{
						// Example: line "Hello world" with "4^P1~P2". The first segment's end is
						// 4-0=4, giving "Hello" and leaving " world". The second token has no
						// offset and takes " world".
						iEnd -= iStart;  // adjust for segment offset
						// An offset that runs past the remaining text is treated like a missing
						// one, and the segment takes the rest of the line.
						if (iEnd > lt.Length)
						{
							//not enough line
							iEnd = -1;
						}
					}
					else
					{
						iEnd = -1;  // no end offset given
					}
				}
				if (iEnd < 0)
				{
					// no end position given
					li2.Line = lt;
					lt = "";
				}
				else
				{
					// Reachable only when iEnd equals the remaining length, because larger values
					// were turned into -1 above. In that case every segment built so far is
					// discarded.
					if (iEnd >= lt.Length)
					{
						//stop. not right
						li.BlockSegments = null;
						return;
					}
					// Both the Substring length and the remainder start use iEnd + 1, which makes
					// the offset inclusive.
					li2.Line = lt.Substring(0, iEnd + 1);
					lt = lt.Substring(iEnd + 1, lt.Length - (iEnd + 1));
				}
				// iStart accumulates the characters consumed so far, so the next token's absolute
				// offset can be turned into a relative one.
				iStart += li2.Line.Length;
				li.BlockSegments.Add(li2);
			}
			return;
		}
		
		/// <summary>
		/// Clears blocking and segments from every script line, then attaches each BlockingItem to
		/// the line with the same Id and builds its segments. Items with no matching line are
		/// ignored. When several items share a line, the last one in the list wins.
		/// </summary>
		public void AssignBlockingToLines()
		{
			foreach (LineItem l in Sd.lines)
			{
				l.Blocking = null;
				l.BlockSegments = null;
			}
			foreach (BlockingItem b in Blocking)
			{
				int n = b.LineId;
				LineItem l = Sd.lines.Find(x => x.Id == n);
				if (l != null)
				{
					l.Blocking = b;
					CreateBlockingSegments(l);
				}

			}
			// Marks the script so callers can tell whether blocking has been attached.
			Sd.IsBlockingAssigned = true;
		}
		/// <summary>
		/// Returns the script's lines with every line whose blocking contains '^' expanded into one
		/// new LineItem per segment from GetBlockSegments. Each copy carries the line's ids,
		/// positions and character.
		/// </summary>
		public List<LineItem> xxxxxGetLinesForBlocking()
		{
			List<LineItem> tsList = new List<LineItem>();
			for (int i = 0; i < Sd.lines.Count; i++)
			{
				LineItem li = Sd.lines[i];
				// Lines without segmented blocking are passed through as the same objects, not
				// copies.
				if (li.Blocking != null && li.Blocking.Positions.Contains('^'))
				{
					int start = 0;
					int length;
					LineItem nl;
					List<BlockingSegment> segs = GetBlockSegments(li.Blocking.Positions);
					foreach (BlockingSegment bs in segs)
					{

						nl = new LineItem();

						nl.Id = li.Id;
						nl.Column = li.Column;
						nl.Pos = li.Pos;
						nl.SequenceNum = li.SequenceNum;
						nl.LineType = li.LineType;
						nl.StagePos = li.StagePos;
						nl.ScenePos = li.ScenePos;
						nl.Character = li.Character;
						// Here EndPos is read as an exclusive offset into the whole line. A
						// negative EndPos takes the rest of the line. Example: "Hello world" with
						// EndPos 5 gives "Hello", then " world".
						if (bs.EndPos < 0)
						{
							length = li.Line.Length - start;
						}
						else
						{
							length = bs.EndPos - start;
						}
						nl.Line = li.Line.Substring(start, length);
						tsList.Add(nl);
						// start carries the end of the previous segment, so each segment begins
						// where the last one stopped.
						start += length;
					}
				}
				else
				{
					tsList.Add(li);
				}
			}
			return tsList;
		}
		/// <summary>
		/// Parses a Positions string into segments. Example: "4^P1~P2" yields {EndPos 4, Positions
		/// "P1"} and {Positions "P2"}. A string with no '~' yields a single segment.
		/// </summary>
		public List<BlockingSegment> GetBlockSegments(string posits)
		{
			List<BlockingSegment> segs = new List<BlockingSegment>();
			BlockingSegment bs;
			string[] stoks = posits.Split('~');
			int pos;
			int end;
			foreach (string t in stoks)
			{
				bs = new BlockingSegment();
				pos = t.IndexOf('^');
				// '^' must come after at least one character. A token that starts with '^' is kept
				// whole as positions.
				if (pos > 0)
				{
					// there is a length argument.
					if (int.TryParse(t.Substring(0, pos), out end))
					{
						bs.EndPos = end;
						bs.Positions = t.Substring(pos + 1);
					}
					else
					{
						// When the text before '^' is not a number, the whole token, '^' included,
						// becomes the positions and EndPos is not set.
						bs.Positions = t;
					}
				}
				else
				{
					bs.Positions = t;
				}
				segs.Add(bs);
			}
			return segs;
		}

		/// <summary>
		/// Loads props sorted by name.
		/// </summary>
		private void LoadProps()
		{
			using (SqliteCommand cmd = CreateCommand())
			{
				cmd.CommandText = "SELECT * from props order by Name ";
				SqliteDataReader reader = cmd.ExecuteReader();
				Props.Clear();
				while (reader.Read())
				{
					PropItem p = new PropItem();
					p.Id = GetIntField(reader, "Id", 0);
					p.Name = reader["Name"].ToString();
					// A missing quantity reads as 1, not 0.
					p.Quantity = GetIntField(reader, "Quantity", 1);
					p.Type = reader["Type"].ToString();
					p.Scenes = reader["Scenes"].ToString();
					p.HomeLocation = reader["HomeLocation"].ToString();
					p.Get = reader["Get"].ToString();
					p.Buy = reader["Buy"].ToString();
					p.Make = reader["Make"].ToString();
					p.Completed = reader["Completed"].ToString();
					p.Comment = reader["Comment"].ToString();
					p.Posted = reader["Posted"].ToString();
					p.CreatedById = reader["CreatedById"].ToString();
					p.CreatedDTime = reader["CreatedDTime"].ToString();
					p.ChangedById = reader["ChangedById"].ToString();
					p.ChangedDTime = reader["ChangedDTime"].ToString();
					Props.Add(p);
				}

			}
		}
		/// <summary>
		/// Saves one prop. When Id is zero or negative it first inserts a minimal row and takes the
		/// largest id, then it updates every editable column and marks the row unposted. The same
		/// timestamp is used for creation and change.
		/// </summary>
		public void PostUpdatedProp(PropItem pi)
		{
			try
			{
				string s = Utils.TimeStamp();
				OpenDb();
				BeginTransaction();
				pi.Posted = "N";
				pi.ChangedById = Ad.getSetting("UserID", "");
				pi.ChangedDTime = s;
				// A new prop is added to Props only on this path. An existing prop is assumed to
				// be in the list already.
				if (pi.Id <= 0)
				{
					pi.CreatedById = Ad.getSetting("UserID", "");
					pi.CreatedDTime = s;
					using (SqliteCommand cmd = CreateCommand())
					{
						cmd.CommandText = "Insert into Props  (CreatedDTime,CreatedById)  Values (@CreatedDTime,@CreatedById) ";
						cmd.Parameters.Add(new SqliteParameter("@CreatedDTime", pi.CreatedDTime));
						cmd.Parameters.Add(new SqliteParameter("@CreatedById", pi.CreatedById));
						cmd.ExecuteNonQuery();
					}
					using (SqliteCommand cmd = CreateCommand())
					{
						cmd.CommandText = "select max(id) as maxId     from  Props  ";
						SqliteDataReader reader = cmd.ExecuteReader();
						if (reader.Read())
						{
							pi.Id = GetIntField(reader, "maxId", 0);
						}
					}
					Props.Add(pi);
				}
				// The update runs for new and existing props alike, filling in the row that was
				// just inserted.
				using (SqliteCommand cmd = CreateCommand())
				{
					cmd.CommandText =
					"update Props  " +
					"set ChangedDTime= @ChangedDTime, " +
					"      ChangedById = @ChangedById, " +
					"      Name = @Name, " +
					"      Quantity = @Quantity, " +
					"      Type = @Type, " +
					"      Scenes = @Scenes, " +
					"      HomeLocation = @HomeLocation, " +
					"      Get = @Get, " +
					"      Buy = @Buy, " +
					"      Make = @Make, " +
					"      Completed = @Completed, " +
					"      Comment = @Comment, " +
					"      Posted = 'N'" +
					"   where id =@id ";

					cmd.Parameters.Add(new SqliteParameter("@ChangedDTime", pi.ChangedDTime));
					cmd.Parameters.Add(new SqliteParameter("@ChangedById", pi.ChangedById));
					cmd.Parameters.Add(new SqliteParameter("@Name", pi.Name));
					cmd.Parameters.Add(new SqliteParameter("@Quantity", pi.Quantity));
					cmd.Parameters.Add(new SqliteParameter("@Type", pi.Type));
					cmd.Parameters.Add(new SqliteParameter("@Scenes", pi.Scenes));
					cmd.Parameters.Add(new SqliteParameter("@HomeLocation", pi.HomeLocation));
					cmd.Parameters.Add(new SqliteParameter("@Get", pi.Get));
					cmd.Parameters.Add(new SqliteParameter("@Buy", pi.Buy));
					cmd.Parameters.Add(new SqliteParameter("@Make", pi.Make));
					cmd.Parameters.Add(new SqliteParameter("@Completed", pi.Completed));
					cmd.Parameters.Add(new SqliteParameter("@Comment", pi.Comment));
					cmd.Parameters.Add(new SqliteParameter("@id", pi.Id));
					cmd.ExecuteNonQuery();
				}

				SetDataBaseChangeTime("");
				CommitTransaction();
				CloseDb();
			} catch (System.Exception ex) {
				DB_Error = ex.Message;
                Utils.Log("pd10: " + ex.Message);
				Console.WriteLine("Error: " + ex.Message);
				CloseDb();
			}
		}

		/// <summary>
		/// Loads cues ordered by line and then by character position within the line.
		/// </summary>
		private void LoadCues()
		{
			using (SqliteCommand cmd = CreateCommand())
			{
				cmd.CommandText = "SELECT * from Cues order by LineId,CharPos ";
				SqliteDataReader reader = cmd.ExecuteReader();
				Cues.Clear();
				while (reader.Read())
				{
					TechCue tc = new TechCue();
					tc.LineId = GetIntField(reader, "LineId", -1);
					// A missing CharPos becomes 999999.
					tc.CharPos = GetIntField(reader, "CharPos", 999999);
					tc.CueLineId = reader["CueLineId"].ToString().Trim();
					tc.Details = reader["Details"].ToString().Trim();
					tc.Deleted = reader["Deleted"].ToString().Trim();
					tc.Posted = reader["Posted"].ToString().Trim();
					tc.CreatedDTime = reader["CreatedDTime"].ToString().Trim();
					tc.CreatedById = reader["CreatedById"].ToString().Trim();
					tc.ChangedDTime = reader["ChangedDTime"].ToString().Trim();
					tc.ChangedById = reader["ChangedById"].ToString().Trim();

					Cues.Add(tc);
				}
			}
		}
		/// <summary>
		/// Replaces all cues of one line with newCues, both in memory and in the database. The
		/// in-memory list is changed before the database work starts, so it already holds the new
		/// cues when a database step fails.
		/// </summary>
		public void PostUpdatedCues(LineItem li, List<TechCue> newCues)
		{
			string sT = Utils.TimeStamp();
			string si = "Open";
			// The matches are copied to a separate list first, because removing from Cues while
			// enumerating it would throw.
			var tcList = Cues.Where(tc => tc.LineId == li.Id).ToList();
			foreach (TechCue tc in tcList)
			{
				Cues.Remove(tc);
			}
			// Every new cue is forced onto this line and stamped with one shared change time and
			// the current user.
			foreach (TechCue tc in newCues)
			{
				tc.LineId = li.Id;
				tc.Posted = "N";
				tc.ChangedDTime = sT;
				tc.ChangedById = Ad.getSetting("UserID", "");
				Cues.Add(tc);
			}

			try
			{
				OpenDb();
				BeginTransaction();

				si = "clear";
				// Deleting every row for the line, then inserting the new set, replaces the line's
				// cues wholesale. An empty newCues therefore clears the line.
				using (SqliteCommand cmd = CreateCommand())
				{
					cmd.CommandText = "Delete from Cues " +
							" where LineId = @LineId ";
					cmd.Parameters.Add(new SqliteParameter("@LineId", li.Id));
					cmd.ExecuteNonQuery();
				}

				si = "update";
				// One insert per cue, all inside the same transaction as the delete.
				foreach (TechCue tc in newCues)
				{
					using (SqliteCommand cmd = CreateCommand())
					{
						cmd.CommandText =
								"insert into Cues" +
								"  (LineID, CharPos, CueLineId, Details, Deleted, Posted, ChangedDTime, ChangedByID) " +
								" values " +
								" (@LineID, @CharPos, @CueLineId, @Details, @Deleted, @Posted, @ChangedDTime, @ChangedByID) ";
						cmd.Parameters.Add(new SqliteParameter("@LineId", li.Id));
						cmd.Parameters.Add(new SqliteParameter("@CharPos", tc.CharPos));
						cmd.Parameters.Add(new SqliteParameter("@CueLineId", tc.CueLineId));
						cmd.Parameters.Add(new SqliteParameter("@Details", tc.Details));
						cmd.Parameters.Add(new SqliteParameter("@Deleted", tc.Deleted));
						cmd.Parameters.Add(new SqliteParameter("@Posted", tc.Posted));
						cmd.Parameters.Add(new SqliteParameter("@ChangedDTime", tc.ChangedDTime));
						cmd.Parameters.Add(new SqliteParameter("@ChangedByID", tc.ChangedById));

						cmd.ExecuteNonQuery();
					}

				}

				SetDataBaseChangeTime("");
				CommitTransaction();
				CloseDb();
			} catch (System.Exception ex) {
				DB_Error = ex.Message;
				Utils.DisplayException (ex, "PD:002",si);
				Console.WriteLine("Error: " + ex.Message);
				CloseDb();
			}
		}

		/// <summary>
		/// Returns the trimmed private note for a line, or an empty string when the line has none.
		/// Only the first matching note is used.
		/// </summary>
		public string GetPrivateScriptNote(int lineId)
		{
			string sNote = "";
			PrivateScriptNote psn = PrivateScriptNotes.Find(x => x.LineId == lineId);
			if (psn != null)
			{
				sNote = psn.PrivateNote.Trim();
			}
			return sNote;
		}

		/// <summary>
		/// Loads private script notes ordered by line and writes the count to the console.
		/// </summary>
		private void LoadPrivateScriptNotes()
		{
			using (SqliteCommand cmd = CreateCommand())
			{
				cmd.CommandText = "SELECT * from PrivateScriptNotes order by LineId ";
				SqliteDataReader reader = cmd.ExecuteReader();
				PrivateScriptNotes.Clear();
				while (reader.Read())
				{
					PrivateScriptNote psn = new PrivateScriptNote();
					psn.LineId = GetIntField(reader, "LineId", -1);
					psn.Posted = reader["Posted"].ToString().Trim();
					psn.Deleted = reader["Deleted"].ToString().Trim();
					psn.CreatedDTime = reader["CreatedDTime"].ToString().Trim();
					psn.CreatedById = reader["CreatedById"].ToString().Trim();
					psn.ChangedDTime = reader["ChangedDTime"].ToString().Trim();
					psn.ChangedById = reader["ChangedById"].ToString().Trim();
					psn.PrivateNote = reader["PrivateNote"].ToString().Trim();
					PrivateScriptNotes.Add(psn);
				}

			}
			Console.WriteLine("PrivateNotes: Count: {0}", PrivateScriptNotes.Count());
		}

		/// <summary>
		/// Sets a line's private note in memory, creating the entry when needed, then upserts it in
		/// the database by LineId: it counts the rows, inserts when there are none and updates the
		/// text, change stamp and posted flag. si tracks the stage for DisplayException.
		/// </summary>
		public void PostUpdatedPrivateNotes(int lineId, string note)
		{
			string s = Utils.TimeStamp();
			string si = "Open";
			// The in-memory entry is updated before the database is opened, so it holds the new
			// text even when the write fails.
			PrivateScriptNote psn = PrivateScriptNotes.Find(x => x.LineId == lineId);
			if (psn == null)
			{
				psn = new PrivateScriptNote();
				psn.LineId = lineId;
				PrivateScriptNotes.Add(psn);
			}

			psn.PrivateNote = note;
			psn.ChangedDTime = s;
			psn.Posted = "N";
			psn.ChangedById = Ad.getSetting("UserID", "");

			try
			{
				OpenDb();
				BeginTransaction();
				si = "Find";
				int cnt = 0;
				// The row count decides between insert and update because this table has no
				// primary key.
				using (SqliteCommand cmd = CreateCommand())
				{
					cmd.CommandText = "Select Count(*) as Cnt " +
						" from PrivateScriptNotes " +
						" where LineId = @LineId ";
					cmd.Parameters.Add(new SqliteParameter("@LineId", lineId));
					SqliteDataReader reader = cmd.ExecuteReader();
					if (reader.Read())
					{
						cnt = GetIntField(reader, "Cnt", 0);
					}
				}
				si = "Add";
				if (cnt == 0)
				{
					using (SqliteCommand cmd = CreateCommand())
					{
						cmd.CommandText = "Insert into " +
						" PrivateScriptNotes " +
						" ( LineId, CreatedById, CreatedDTime) " +
						"   values   (@LineId,@CreatedById,@CreatedDTime)   ";
						cmd.Parameters.Add(new SqliteParameter("@LineId", lineId));
						cmd.Parameters.Add(new SqliteParameter("@CreatedById", psn.CreatedById));
						cmd.Parameters.Add(new SqliteParameter("@CreatedDTime", s));

						cmd.ExecuteNonQuery();
					}
				}
				si = "Update ";
				// The update matches every row for the line, so all of them receive the same note.
				using (SqliteCommand cmd = CreateCommand())
				{
					cmd.CommandText = "update " +
						" PrivateScriptNotes " +
						" set PrivateNote = @PrivateNote " +
						"     , ChangedDTime = @ChangedDTime " +
						"     , ChangedById = @ChangedById " +
						"     , Posted = 'N'" +
						"   where LineId = @LineId ";
					cmd.Parameters.Add(new SqliteParameter("@LineId", lineId));
					cmd.Parameters.Add(new SqliteParameter("@PrivateNote", psn.PrivateNote));
					cmd.Parameters.Add(new SqliteParameter("@ChangedById", psn.ChangedById));
					cmd.Parameters.Add(new SqliteParameter("@ChangedDTime", s));
					cmd.ExecuteNonQuery();
				}

				si = "Database Changed ";
				SetDataBaseChangeTime("");
				CommitTransaction();
				CloseDb();
			} catch (System.Exception ex) {
				DB_Error = ex.Message;
				Utils.DisplayException(ex, "PD:003", si);
				Console.WriteLine("Error: " + ex.Message);
				CloseDb();
			}

		}

	}
}
