/*
 * Loads a play script from a SQLite file into in-memory lists of lines, roles, bookmarks and
 * display groups, and writes line, role and setting edits back to that file. LoadScript reads the
 * lines and characters, closes the database, and merges the settings files. It then builds
 * bookmarks, highlight overrides, selection and cue counts, HTML groups, the page header and stage
 * images, in that order. Most database methods open and close the shared static connection
 * themselves, leaving it null. Failures are caught and stored in ScriptError rather than thrown.
 * getHtmlForLinePos keeps table and cue-skip state in fields between calls, so lines must be
 * rendered in order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Mono.Data.Sqlite;   
using Theatre;
using Newtonsoft.Json;
using System.Linq;
using Android.OS;
using System.IO;

namespace Theatre
{
    public class Script
    {
        private string scriptPath;
        /// <summary>
        /// Set in LoadScript by replacing "Script.sdb" with "LocalSettings.txt" in the database
        /// path; it holds the per-device voice settings read by LoadLocalSettings and written by
        /// SaveLocalSettings.
        /// </summary>
        private string localSettingsPath;                       
        /// <summary>
        /// Static, so every Script instance shares one connection. closeScript sets it to null, and
        /// SetSettingValue tests for null to decide whether it must open and close the file itself.
        /// </summary>
        public static SqliteConnection connection;  
        /// <summary>
        /// Becomes true only when LoadScript finished without an error and ran every post-load
        /// setup step.
        /// </summary>
        public bool ScriptLoaded;
        /// <summary>
        /// Filled from the characters table ordered by Name, with one Role per row.
        /// </summary>
        public List<Role> roles;   
        /// <summary>
        /// Held in SequenceNum order. Each item's Pos equals its index here, and that index is what
        /// the rendered HTML uses as the element id.
        /// </summary>
        public List<LineItem> lines;
        /// <summary>
        /// Display chunks built by setupGroups, each holding a first and last line index and the
        /// HTML for that range.
        /// </summary>
        public List<Group> groups;
        public List<Bookmark> Bookmarks;
        /// <summary>
        /// Built from stage-direction lines whose Misc contains "SONG", using the direction text as
        /// the name, kept apart from ordinary bookmarks.
        /// </summary>
        public List<Bookmark> SongBookmarks;
        /// <summary>
        /// Stays null until SetupScenes runs; LoadScript does not build it.
        /// </summary>
        public List<Scene> Scenes;
        /// <summary>
        /// File names, without folders, of the .png images in the script folder, gathered by
        /// LoadStages.
        /// </summary>
        public List<string> Stages;
        public ScriptSettings settings;
        public string htmlHeader;
        public string htmlFooter;
        /// <summary>
        /// Set by LoadScript when any loaded line has a page number other than empty or "0".
        /// </summary>
        public bool HasPageNumbers;
        public bool LocalSettingsHaveChanged;
        /// <summary>
        /// Render state carried between getHtmlForLinePos calls. Once a skip marker is due, later
        /// non-scene lines with too many cues are dropped until a spoken line or a scene heading
        /// clears it.
        /// </summary>
        private bool BypassCuesForSelectedRoles;
        /// <summary>
        /// Empty after success. Catch blocks store the exception message here, and openScript
        /// clears it at the start of each database call.
        /// </summary>
        public string ScriptError="";

		public string ScriptUpdateVersion="";  // This is the date/time that the cloud version of the script was downloaded
        /// <summary>
        /// Set by the methods that change line data, and reset at the end of LoadScript whether or
        /// not the load succeeded.
        /// </summary>
        public bool ScriptHasBeenEdited;

        public string OwnerId="";              // This will help us get information about people who have edited a script.
        public string CloudDTime = "";
        public string ScriptName = "";
        public List<DataTableDef> TableDefinitions;
        /// <summary>
        /// Read from the "iiap" database setting. The value "Y" lifts the line limit that
        /// LoadScript applies to scripts without full features.
        /// </summary>
        public string IncludesInAppPurchase;
        public bool IsBlockingAssigned;
        /// <summary>
        /// True when LoadScript stopped reading lines at the fifty-line limit.
        /// </summary>
        public bool TruncatedForDemo;
        public bool PromptedForInAppOnce;

        /// <summary>
        /// Creates empty lists and default settings so the list-based methods work before any load.
        /// Scenes and Stages stay null until SetupScenes and LoadStages run.
        /// </summary>
        public Script()
        {
            ScriptLoaded = false;
            roles = new List<Role>();
            lines = new List<LineItem>();
            groups = new List<Group>();
            Bookmarks = new List<Bookmark>();
			SongBookmarks = new List<Bookmark>();
			settings = new ScriptSettings ();
            SetupTableDefinitions();
            
        }

        /// <summary>
        /// Describes the four tables a script database must have. LoadScript and CreateNewScript
        /// pass this list to Utils.UpdataDataDefinitions. Type "I" marks integer fields and Primary
        /// "Y" marks the key; fields given no Type take whatever TableField holds by default.
        /// </summary>
        private void SetupTableDefinitions()
        {
            TableDefinitions = new List<DataTableDef>();
            DataTableDef dt;
            dt = new DataTableDef { Name = "Bookmarks" };
            dt.Fields = new List<TableField>();
            dt.Fields.Add(new TableField { Name = "LineID", Type = "I" });
            dt.Fields.Add(new TableField { Name = "LineNo", Type = "I" });
            dt.Fields.Add(new TableField { Name = "Name" });
            TableDefinitions.Add(dt);

            dt = new DataTableDef { Name = "Characters" };
            dt.Fields = new List<TableField>();
            dt.Fields.Add(new TableField { Name = "id", Type = "I", Primary = "Y" });
            dt.Fields.Add(new TableField { Name = "Voice" });
            dt.Fields.Add(new TableField { Name = "Name" });
            dt.Fields.Add(new TableField { Name = "iOSVoice" });
            dt.Fields.Add(new TableField { Name = "CharType" });  // C=Normal Char, G=Group  (i.e. "Crowd")
            TableDefinitions.Add(dt);

            dt = new DataTableDef { Name = "Lines" };
            dt.Fields = new List<TableField>();
            dt.Fields.Add(new TableField { Name = "id", Type = "I", Primary="Y" });
            dt.Fields.Add(new TableField { Name = "SequenceNum", Type="I"  });
            dt.Fields.Add(new TableField { Name = "LineType"  });
            dt.Fields.Add(new TableField { Name = "Character"  });
            dt.Fields.Add(new TableField { Name = "Line"  });
            dt.Fields.Add(new TableField { Name = "Bookmark"  });
            dt.Fields.Add(new TableField { Name = "BlockingPos"  });
            dt.Fields.Add(new TableField { Name = "Cue"  });
            dt.Fields.Add(new TableField { Name = "PageNum" });
            dt.Fields.Add(new TableField { Name = "Column" });
            dt.Fields.Add(new TableField { Name = "AltRoles" });
            dt.Fields.Add(new TableField { Name = "Stage" });
            dt.Fields.Add(new TableField { Name = "Misc" });
            TableDefinitions.Add(dt);

            dt = new DataTableDef { Name = "Settings" };
            dt.Fields = new List<TableField>();
            dt.Fields.Add(new TableField { Name = "Parameter" });
            dt.Fields.Add(new TableField { Name = "Value"  });
            TableDefinitions.Add(dt);
        }

        /// <summary>
        /// Inserts only the four core columns, then reads max(id) to learn the id given to the new
        /// row and stores it in lInfo.Id. From then on SaveLineData sends this item down the update
        /// path. For example, if the largest id was 41, the new row and lInfo.Id both become 42.
        /// </summary>
        private void InsertLineToDatabase(LineItem lInfo)
        {
            try
            {
                openScript();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        "insert into lines " +
                        "  (SequenceNum, LineType, Character, Line) " +
                        "    values  (@SequenceNum, @LineType, @Character, @Line)  "
                    ;
                    command.Parameters.Add(new SqliteParameter("@SequenceNum", lInfo.SequenceNum));
                    command.Parameters.Add(new SqliteParameter("@LineType", lInfo.LineType.ToString()));
                    command.Parameters.Add(new SqliteParameter("@Character", lInfo.Character));
                    command.Parameters.Add(new SqliteParameter("@Line", lInfo.Line));
                    command.ExecuteNonQuery();
                }

                using (var q = connection.CreateCommand())
                {
                    q.CommandText =
                        "select max(id) as maxId " +
                        "    from  lines  "
                        ;
                    var r = q.ExecuteReader();
                    if (r.Read())
                    {
                        int newId = int.Parse(r["maxID"].ToString());
                        lInfo.Id=newId;
                    }
                }
                // The change time is stamped while the connection is still open, before
                // closeScript.
                Utils.SetDataBaseChangeTime(connection);
                closeScript();
            }
            catch (Exception ex)
            {
                // If the insert or the id read fails, lInfo.Id keeps its old value, so the item is
                // still treated as unsaved.
                this.ScriptError = ex.Message;
            }
        }

        /// <summary>
        /// Rewrites the sequence number, type, character and text of an existing row matched by id.
        /// Bookmark, PageNum, Column and the other columns are left as they are in the database.
        /// </summary>
        private void UpdateLineToDatabase(LineItem lInfo)
        {
            try
            {
                openScript();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        "update Lines " +
                        "  set SequenceNum= @seqNum,  " +
                        "      LineType = @lineType,  " +
                        "      Character = @character,  " +
                        "      Line = @line  " +
                        "  where id =@id "
                    ;
                    command.Parameters.Add(new SqliteParameter("@seqNum", lInfo.SequenceNum));
                    command.Parameters.Add(new SqliteParameter("@lineType", lInfo.LineType.ToString()));
                    command.Parameters.Add(new SqliteParameter("@character", lInfo.Character));
                    command.Parameters.Add(new SqliteParameter("@line", lInfo.Line));
                    command.Parameters.Add(new SqliteParameter("@id", lInfo.Id));
                    command.ExecuteNonQuery();
                    Utils.SetDataBaseChangeTime(connection);
                }
                this.ScriptHasBeenEdited = true;
                closeScript();
            }
            catch (Exception ex)
            {
                this.ScriptError = ex.Message;
            }
        }

        /// <summary>
        /// Replaces only the text of one row, inside a transaction that also carries the change
        /// time. An empty string is stored as a database null, which LoadScript reads back as ""
        /// because DBNull converts to an empty string.
        /// </summary>
        public void UpdateLineFromBlocking(LineItem lInfo)
        {
            try
            {
                openScript();
                var trans = connection.BeginTransaction();
                using (var c = connection.CreateCommand())
                {
                    c.CommandText =
                    "update Lines " +
                    "  set Line = @line  " +
                    "  where id =@id "
                ;
                    c.Parameters.Add(new SqliteParameter("@line", lInfo.Line==""? null: lInfo.Line));
                    c.Parameters.Add(new SqliteParameter("@id", lInfo.Id));
                    c.ExecuteNonQuery();
                }
                this.ScriptHasBeenEdited = true;
                Utils.SetDataBaseChangeTime(connection);
                // Committing after SetDataBaseChangeTime makes the text change and the new change
                // time land together.
                trans.Commit();
                closeScript();
            }

            catch (Exception ex)
            {
                this.ScriptError = ex.Message;
            }
        }

        /// <summary>
        /// Replaces the whole characters table with one row per name in newRoles, inside a single
        /// transaction, then reloads roles sorted by Name. Only Name is inserted, so CharType and
        /// the voice columns take the table defaults. Voice settings held on the old Role objects
        /// are dropped, because the list is rebuilt from new objects.
        /// </summary>
        public void UpdateRoles(List<string> newRoles)
        {
            SqliteTransaction trans = null;
            try
            {
                openScript();
                trans = connection.BeginTransaction();
                using (var c = connection.CreateCommand())
                {
                    // Every existing character row is removed first, so the table ends up holding
                    // exactly the names passed in.
                    c.CommandText = "delete from characters ";
                    c.ExecuteNonQuery();
                }

                foreach (string s in newRoles)
                {
                    using (var i = connection.CreateCommand())
                    {
                        i.CommandText = "insert into characters (Name) values(@Name) ";
                        i.Parameters.Add(new SqliteParameter("@Name", s));
                        i.ExecuteNonQuery();
                    }
                }
                Utils.SetDataBaseChangeTime(connection);
                trans.Commit();
                // The in-memory list is cleared only after the commit succeeded; on an earlier
                // failure roles still holds the previous names.
                roles.Clear(); 
                using (var s = connection.CreateCommand())
                {
                    s.CommandText = "SELECT * from characters order by Name";
                    var r = s.ExecuteReader();
                    while (r.Read())
                    {
                        string name = r["Name"].ToString();
                        Role ii = new Role();
                        ii.name = name;
                        ii.CharType = r["CharType"].ToString().Trim();
                        roles.Add(ii);
                    }
                    r.Dispose();
                }
                closeScript();
            }
            catch (Exception ex)
            {
                this.ScriptError = ex.Message;
            }
        }

        /// <summary>
        /// Renumbers lines in list order to 1000, 2000, 3000 and so on, and writes only the values
        /// that changed. For example, sequence numbers 1500, 2000 and 2700 become 1000, 2000 and
        /// 3000, so only the first and third rows get an update. With saveToFile false, no
        /// connection is opened and only the in-memory values change.
        /// </summary>
        public void ResequenceLines(bool saveToFile)
        {
            int i;
            int newVal=0;
            SqliteTransaction trans = null;
            try
            {
                if (saveToFile)
                {
                    openScript();
                    trans = connection.BeginTransaction();
                }
                for (i = 0; i < this.lines.Count; i++)
                {
                    newVal += 1000;
                    // The cast compares only the whole part of the float, so a value of 2000.4 at
                    // the second position counts as equal to 2000 and is left unchanged.
                    if ((int)this.lines[i].SequenceNum != newVal)
                    {
                        this.lines[i].SequenceNum = newVal;
                        // Lines with Id of zero or below have no database row yet, so they are
                        // renumbered in memory only.
                        if (saveToFile && this.lines[i].Id > 0)
                        {
                            using (var c = connection.CreateCommand())
                            {
                                c.CommandText =
                                 "update Lines " +
                                 "  set SequenceNum= @seqNum  " +
                                 "  where id =@id "
                                ;
                                c.Parameters.Add(new SqliteParameter("@seqNum", newVal));
                                c.Parameters.Add(new SqliteParameter("@id", this.lines[i].Id));
                                c.ExecuteNonQuery();
                            }
                        }
                    }
                }
                if (saveToFile)
                {
                    Utils.SetDataBaseChangeTime(connection);
                    trans.Commit();
                    this.ScriptHasBeenEdited = true;
                    closeScript();
                }
            }
            catch (Exception ex)
            {
                this.ScriptError = ex.Message;
            }
        }

        /// <summary>
        /// An Id of zero or below marks a line that was never stored, so it is inserted; any other
        /// Id updates the matching row.
        /// </summary>
        public void SaveLineData(LineItem lInfo)
        {
            if (lInfo.Id <= 0)
            {
                InsertLineToDatabase(lInfo);
            }
            else
            {
                UpdateLineToDatabase(lInfo);
            }
        }
        
        /// <summary>
        /// Deletes the row by database id only; the in-memory lines list is not changed here.
        /// </summary>
        public void DeleteLine(int id)
        {
            try
            {
                openScript();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        "delete from  lines  " +
                        "    where id = @id    "
                    ;
                    command.Parameters.Add(new SqliteParameter("@id", id));
                    command.ExecuteNonQuery();
                }
                Utils.SetDataBaseChangeTime(connection);
                this.ScriptHasBeenEdited = true;
                closeScript();
            }
            catch (Exception ex)
            {
                this.ScriptError = ex.Message;
            }
        }

        public void SetupScenes()
        {
            if (this.Scenes == null)
            {
                this.Scenes = new List<Scene>();
            }
            this.Scenes.Clear();
            Scene scene = new Scene();
            scene.FirstPos = 0;
            scene.LastPos = 0;
            scene.Title = "Introduction";
            LineItem line;
            for (int i = 0; i < this.lines.Count; i++)
            {
                line = this.lines[i];
                if (line.LineType == "S")
                {
                    if (i > 0)
                    {
                        this.Scenes.Add(scene);
                        scene = new Scene();
                        scene.FirstPos = i;
                        scene.LastPos = i;
                        scene.Title = line.Line;
                    }
                    else
                    {
                        scene.Title = line.Line;
                    }
                }
                // Runs for every line, so the open scene always ends at the last line seen.
                scene.LastPos = i;
            }
            this.Scenes.Add(scene);
        }

        public void SaveSettings()
        {
            settings.SaveToFile();
        }

        private void LoadSettings()
        {
            settings.LoadFromFile();
        }

        /// <summary>
        /// Linear search by database id rather than list position; returns null when no line has
        /// that id.
        /// </summary>
        public LineItem GetLineForID(int id)
        {
            LineItem line = lines.Find(x => x.Id == id);
            return line;
        }

        /// <summary>
        /// Returns the index of the first group whose first-to-last range contains the list
        /// position, or -1 when none does.
        /// </summary>
        public int GetGroupPosForLine(int pos)
        {
            for (int i = 0; i < groups.Count; i++)
            {
                if (pos >= groups[i].firstPos && pos <= groups[i].lastPos)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// pos is an index into lines, not a database id. The trimmed name is applied only when it
        /// differs from the current one; the line is then marked personal, both bookmark lists and
        /// their groups are rebuilt, and the settings file is saved. An empty name removes the
        /// bookmark, because setupBookmarks skips empty names.
        /// </summary>
        public void SetBookmarkForPos(int pos, string name)
        {
            name = name.Trim();
            LineItem li = lines[pos];
            if (li.Bookmark != name) // Compare values
            {
                li.Bookmark = name;
                li.PersonalBookmark = true;
                setupBookmarks();
                assignGroupToBookmarks();
                settings.SettingsHaveChanged = true;        
                SaveSettings();                             
            }
        }

        /// <summary>
        /// Stores the trimmed note on the line at that list index. The settings file is saved only
        /// when the note actually changed.
        /// </summary>
        public void SetNoteForPos(int pos, string note)
        {
            note = note.Trim();
            LineItem li = lines[pos];
            if (li.Note != note) // Compare values
            {
                li.Note = note;
                settings.SettingsHaveChanged = true;
                SaveSettings();
            }
        }

        /// <summary>
        /// Returns the line with text inside (), &lt;&gt;, [] or {} removed and runs of spaces
        /// collapsed, and counts the spaces it keeps. For example, "Go  (aside) now" becomes "Go
        /// now" with numSpaces 1, which CountLines turns into two words. Inside a bracket only the
        /// matching closer ends it, so "(a [b] c)" is removed whole.
        /// </summary>
        public string ExtactSpokenWords(string line, out int numSpaces)
        {
            line = line.Trim();
            StringBuilder sb = new StringBuilder();
            numSpaces = 0;
            int i;
            bool inParen = false;
            bool doit = true;
            char chrTest;
            char parenTest = ' '; // Doesn't matter
            char prevChr = ' ';
            for (i = 0; i < line.Length; i++)
            {
                chrTest = line[i];
                if (inParen)
                {
                    if (chrTest == parenTest)
                    {
                        // The closing bracket becomes a space so that words on either side stay
                        // apart: "well(sighs)ok" becomes "well ok".
                        chrTest = ' ';
                        inParen = false;
                    }
                }
                else
                {
                    if (chrTest == '(')
                    {
                        inParen = true;
                        parenTest = ')';
                    }
                    if (chrTest == '<')
                    {
                        inParen = true;
                        parenTest = '>';
                    }
                    if (chrTest == '[')
                    {
                        inParen = true;
                        parenTest = ']';
                    }
                    if (chrTest == '{')
                    {
                        inParen = true;
                        parenTest = '}';
                    }
                }
                if (!inParen)
                {
                    doit = true;
                    // Comparing with the last kept character, not the last character read, also
                    // drops a space that directly follows a removed bracket group.
                    if (chrTest == ' ' && prevChr == ' ')
                    {
                        doit = false;
                    }
                    if (doit)
                    {
                        prevChr = chrTest;
                        sb.Append(chrTest);
                        if (chrTest == ' ')
                        {
                            numSpaces++;
                        }
                    }
                }
            }
            string newString= sb.ToString();
            // Runs after counting, so &nbsp; entities do not add to numSpaces.
            newString = newString.Replace("&nbsp;", " ");
            return newString;
        }

        /// <summary>
        /// Resets every role's counts, then credits each character of each spoken line with one
        /// line and spaces + 1 words, so a shared line counts for every speaker. Roles of type "G"
        /// are skipped. Names must match exactly; since Characters are upper-cased at load, a role
        /// name must also be upper case to be found.
        /// </summary>
        public void CountLines()
        {
            Role r;
            string roleName;
            int i;

            for (i = 0; i < roles.Count; i++)
            {
                r = roles[i];
                r.lineCnt = 0;
                r.wordCnt = 0;
            }

            for (i = 0; i < lines.Count; i++)
            {
                LineItem li = lines[i];
                if (li.LineType == "L")
                {
                    for (int r2 = 0; r2 < li.Characters.Count; r2++)
                    {
                        roleName = li.Characters[r2];
                        r = roles.Find(x => x.name == roleName);
                        if (r != null)
                        {
                            if (r.CharType != "G")
                            {
                                r.lineCnt++;
                                int spaces;
                                this.ExtactSpokenWords(li.Line, out spaces);
                                r.wordCnt += (spaces + 1);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The last name shown at the head of each of the four parallel columns. clearTableHeaders
        /// fills it with "~~" so the next line's names all count as new.
        /// </summary>
        private string[] CharacterHeaders = { "", "", "", "" };
        /// <summary>
        /// currentColumn is the column the open table cell belongs to, and currentLineColumn is the
        /// column of the line being rendered; -1 means no table is in progress.
        /// </summary>
        private int currentColumn = -1;
        private int currentLineColumn = -1;
        private string columnDescription = "";

        /// <summary>
        /// Builds the CSS and JavaScript that precede the group HTML, using the current settings.
        /// Sizes, colors, the display type and HideDialog are written into the string, so it must
        /// be rebuilt after any of them change. The footer closes the GROUP div that the header
        /// opens last.
        /// </summary>
        public void setupHeaderAndFooter()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html>");
            sb.AppendLine("<body>");
            sb.AppendLine("<style type='text/css'>");
            sb.AppendLine(".GROUP {");
            sb.AppendLine("font-family: Verdana;");
            sb.AppendLine("color: black;");
            sb.AppendLine("}");
            sb.AppendLine(".SCENE {");
            sb.AppendLine("color: deepskyblue;");
            sb.AppendLine("font-weight: 700;");
            sb.AppendLine("text-align: center;");
            sb.AppendLine("}");
            sb.AppendLine(".PAGE {");
            sb.AppendLine("text-align:right;");
            sb.AppendLine("color:red;");
            sb.AppendLine("}");
            sb.AppendLine(".SKIPCUE {");
            sb.AppendLine("color:red;");
            sb.AppendLine("}");
            sb.AppendLine(".PARALLEL td {");
            sb.AppendLine("vertical-align:text-top;");
            sb.AppendLine("}");
            sb.AppendLine(".CHARHEAD  {");
            sb.AppendLine("text-align: center;");
            sb.AppendLine("font-size: " + settings.fontSizeRole.ToString() + "pt;");
            sb.AppendLine("font-weight: 700;");
            sb.AppendLine("}");

            sb.AppendLine(".SD {");
            sb.AppendLine("font-style: italic;");
            sb.AppendLine("margin-left: 5px;");
            sb.AppendLine("font-size: " + settings.fontSizeStageDirections.ToString() + "pt;");
            // Display type "T2" indents stage directions by a third of the width and sets them
            // upright.
            if (settings.ViewDisplayType=="T2")
            {
                sb.AppendLine("margin-left: 33%;");
                sb.AppendLine("font-style:normal;");
            }
            sb.AppendLine("}");

            sb.AppendLine(".SONG {");
            sb.AppendLine("background-color: black;");
            sb.AppendLine("color: white;");
            sb.AppendLine("padding-top: 3px;");
            sb.AppendLine("padding-left: 3px;");
            sb.AppendLine("padding-bottom: 3px;");
            sb.AppendLine("margin-left: 3px;");
            sb.AppendLine("}");

            sb.AppendLine(".ESD {");
            sb.AppendLine("font-style: italic;");
            sb.AppendLine("font-size: " + settings.fontSizeStageDirections.ToString() + "pt;");
            if (settings.ViewDisplayType == "T2")
            {
                sb.AppendLine("display: block;");
                sb.AppendLine("padding-left: 40px;");
            }
            sb.AppendLine("}");

            sb.AppendLine(".DLG, .LINE {");
            sb.AppendLine("font-size: " + settings.fontSizeLine.ToString() + "pt;");
            sb.AppendLine("}");

            sb.AppendLine(".SEL {");
            sb.AppendLine("background-color: " + settings.selectedColorBG + ";");
            if (settings.HideDialog)
            {
                sb.AppendLine("color: " + settings.selectedColorBG + ";");      // So it hides!
            }
            else
            {
                sb.AppendLine("color: " + settings.selectedColorFG + ";");
            }
            sb.AppendLine("}");

            sb.AppendLine(".ROLE {");
            sb.AppendLine("font-size: " + settings.fontSizeRole.ToString() + "pt;");
            sb.AppendLine("font-weight: 700;");
            // In display type "L" the role name sits inline, followed by roleSuffix. Otherwise it
            // is centered, and the '\A' content with white-space pre puts the dialogue on the next
            // line.
            if (settings.ViewDisplayType=="L")
            {
                sb.AppendLine("display: inline;");
            }
            else
            {
                sb.AppendLine("text-align: center;");
            }
            sb.AppendLine("}");

            sb.AppendLine(".ROLE::after {");
            if (settings.ViewDisplayType == "L")
            {
                sb.AppendLine("content: '" + settings.roleSuffix + "' ;");
            }
            else
            {
                sb.AppendLine("content: '\\A' ;");
                sb.AppendLine("white-space: pre;");
            }
            sb.AppendLine("}");
            sb.AppendLine("</Style>");


            sb.AppendLine("<script language='javascript'>");


            // Fixed when the header is built. It decides whether selPressed reports a line press
            // or a role press.
            sb.AppendLine("var bHiddenLines=" + (settings.HideDialog?"true":"false") +";");

            // On Android text selection and the context menu are blocked with event handlers;
            // elsewhere the webkit style properties do the same.
            if (Xamarin.Forms.Device.OS == Xamarin.Forms.TargetPlatform.Android)
            {
                sb.AppendLine("function returnFalse() ");
                sb.AppendLine("{ ");
                sb.AppendLine("  return false;");
                sb.AppendLine("  }");
                sb.AppendLine("document.body.oncontextmenu = returnFalse;");
                sb.AppendLine("document.body.onselectstart = returnFalse;");
            }
            else
            {
                sb.AppendLine("document.documentElement.style.webkitUserSelect='none'; ");
                sb.AppendLine("document.documentElement.style.webkitTouchCallout='none'; ");
            }
            // Element ids are line Pos values, so passing a line index scrolls that line into
            // view.
            sb.AppendLine("function callFromAppDotNet(foo) {");
            sb.AppendLine("  document.getElementById(foo).scrollIntoView();");
            sb.AppendLine("  }");
            sb.AppendLine("function selPressed(el) {");                           // We call the HideDialog stuff here, to distinguish between pressing the role or the dialog
            sb.AppendLine("  if(bHiddenLines){ ");                                   
            sb.AppendLine("      Native('LineHtmlPressed', el.id);");
            sb.AppendLine("    } else {");
            sb.AppendLine("      Native('RoleHtmlPressed', el.id);");
            sb.AppendLine("    }");
            sb.AppendLine("  }");
            sb.AppendLine("function rolePressed(el) {");
            sb.AppendLine("  Native('RoleHtmlPressed', el.id);");
            sb.AppendLine("  }");
            sb.AppendLine("function notePressed(el) {");
            sb.AppendLine("  Native('NoteHtmlPressed', el.id);");
            sb.AppendLine("  }");
            sb.AppendLine("</script>");
            sb.AppendLine("<div class='GROUP'>");

            htmlHeader = sb.ToString();
            htmlFooter = "</div></body></html>";
        }

        /// <summary>
        /// True while a parallel-column table is open in the HTML being emitted; it persists across
        /// getHtmlForLinePos calls.
        /// </summary>
        private bool tableMode = false;

        /// <summary>
        /// Builds one line's HTML: a page marker, an optional cue-skip marker, the table cell
        /// changes for column lines, then a div chosen by LineType. It reads and updates tableMode,
        /// the column fields and BypassCuesForSelectedRoles, so it must be called in line order, as
        /// setupGroups does. Each call returns a fragment; the header and footer wrap the whole.
        /// </summary>
        public string getHtmlForLinePos(LineItem lin, int groupNum)
        {
            StringBuilder sb = new StringBuilder();
            string imagePath = "";

            if (!(lin.PageNum).Equals(""))
            {
                sb.AppendLine("<div class='PAGE'>");
                sb.Append("Page ");
                sb.AppendLine(lin.PageNum);
                sb.AppendLine("</div>");
            }

            // A skip marker is due only when cue limiting is on, the line is not a heading, the
            // mode is not one line per group, some role is selected, the line has more cues ahead
            // of the next selected line than allowed, and no skip is already running.
            if (settings.LimitCueLines 
                && lin.LineType != "S"
                && settings.groupingMode != 1
                && settings.selectedRoles.Count > 0 
                && lin.NumCuesBeforeSelected > settings.NumCueLinesToShow
                && !BypassCuesForSelectedRoles)
            {
                // Example: with NumCueLinesToShow 2 and a line holding 7 cues, this gives 5, and
                // the marker reads "[... 5 cues skipped. ...]".
                int linesHidden = lin.NumCuesBeforeSelected - settings.NumCueLinesToShow;
                // Counts of 100000 and above mean no selected line follows before the next
                // heading. After these two steps the hidden count is the number of spoken lines
                // left in the scene, so 100003 gives 3, and all three are then dropped.
                if (lin.NumCuesBeforeSelected>= 100000)
                {
                    linesHidden -= 100000;
                    linesHidden += settings.NumCueLinesToShow;
                }
                // Set even when nothing will be shown as hidden. A stage direction just before a
                // heading can carry exactly 100000, and it is then dropped without a marker.
                BypassCuesForSelectedRoles = true;
                if (linesHidden > 0)
                {
                    sb.Append("<div class='SKIPCUE DLG'>");
                    sb.Append("[... " + linesHidden.ToString()  + " cue");
                    if (linesHidden > 1)
                    {
                        sb.Append("s");
                    }
                    sb.Append(" skipped. ...]");
                    sb.AppendLine("</div>");
                }
            }
            // While skipping, a non-heading line whose count is still above the limit returns only
            // its page marker. A line within the limit falls through and renders, and a spoken
            // line then clears the flag in the "L" case.
            if (BypassCuesForSelectedRoles && lin.LineType != "S")
            {
                if (lin.NumCuesBeforeSelected > settings.NumCueLinesToShow)
                {
                    return sb.ToString();
                }
                else
                {
                    BypassCuesForSelectedRoles = true;
                }
            }

            if (settings.groupingMode != 1)  // Custom Designed View
            {
                // Column -1 means the line is outside parallel columns, because LoadScript maps an
                // empty or "0" column to -1. Such a line closes any table left open.
                if (lin.Column < 0)
                {
                    if (tableMode) // We need to end table here if we are in table mode
                    {
                        sb.AppendLine("</tr></table>");
                        tableMode = false;
                    }
                }
                else
                {
                    // The first column line opens the table, resets the header names, adds a
                    // header row if any names changed, and opens the first cell.
                    if (!tableMode)
                    {
                        currentColumn = 1;
                        clearTableHeaders();
                        sb.AppendLine("<table class='PARALLEL'>");
                        string s2 = HeaderRowIfNeeded(lin.Pos,groupNum);
                        if (s2 != "")
                        {
                            sb.AppendLine(s2);
                        }
                        sb.AppendLine("<tr><td width='25%'  x1>");
                        tableMode = true;
                    }
                    currentLineColumn = lin.Column;
                    // A column number lower than the current one starts a new row. For example,
                    // columns 1, 2, 3 followed by 1 close the row, maybe add headers, and open a
                    // fresh first cell.
                    if (currentLineColumn < currentColumn)
                    {
                        sb.AppendLine("</td x6></tr>");
                        string s1 = HeaderRowIfNeeded(lin.Pos, groupNum);
                        if (s1 != "")
                        {
                            sb.AppendLine(s1);
                        }
                        sb.AppendLine("<tr><td width='25%'  x2>");
                        currentColumn = 1;
                    }
                    // Adds empty cell breaks up to the line's column. From column 1 to a line in
                    // column 3, two breaks are written.
                    for (int k = currentColumn; k < currentLineColumn; k++)
                    {
                        sb.AppendLine("</td x5><td width='25%'  x3>");
                    }
                    currentColumn = lin.Column;
                }
            }

            string dlgTxt = lin.Line.Replace("\n", "<br>");
            sb.Append("<div ");
            // The id is the list position, which the page scripts send back with each tap.
            string lineProp = "id='" + lin.Pos + "'";
            switch (lin.LineType)
            {
                case "S":
                    {
                        sb.AppendLine(lineProp + " class='SCENE'>");
                        sb.AppendLine(dlgTxt);
                        // A heading clears the skip flag, so each scene starts its cue limiting
                        // fresh.
                        BypassCuesForSelectedRoles = false;
                    }
                    break;
                case "D":
                    {
                        string sx = "";
                        // The same "SONG" test in setupBookmarks puts these directions into
                        // SongBookmarks.
                        if (lin.Misc.Contains("SONG"))
                        {
                            sx = " SONG";
                        }
                        sb.AppendLine(lineProp + " class='SD"+sx+"'   onclick='rolePressed(this);' >");
                        sb.AppendLine(dlgTxt);
                    }
                    break;
                case "L":
                    {
                        BypassCuesForSelectedRoles = false;
                        // Inside a table the role name is left out, because the header row above
                        // the cell shows it.
                        if (!tableMode)
                        {
                            sb.AppendLine("class='LINE'>");
                            sb.Append(" <div " + lineProp + " class='ROLE' onclick='rolePressed(this);' >");
                            sb.Append(lin.Character);
                            sb.AppendLine("</div>");
                        }

                        // Any parenthesised text within dialogue is wrapped in the ESD span so it
                        // is styled like a stage direction.
                        dlgTxt = dlgTxt.Replace("(", "<span class='ESD'>(");
                        dlgTxt = dlgTxt.Replace(")", ")</span>");

                        // On Android the note icon is loaded from the app's asset folder through a
                        // file URL; elsewhere the bare file name is used.
                        if (Xamarin.Forms.Device.OS == Xamarin.Forms.TargetPlatform.Android)
                        {
                            imagePath = "file:///android_asset/";
                        }

                        if (lin.Note != "")
                        {
                            sb.AppendLine("<img " + lineProp + " src='" + imagePath + "script_note.png' height='16' onclick='notePressed(this);' />");
                        }

                        if (settings.ShowLineNumbers)
                        {
                            // Numbers are shown 1-based and only on every fifth line: Pos 4 shows
                            // 5, and Pos 5 shows nothing.
                            int lin2 = lin.Pos+1;
                            if ((lin2) % 5 == 0)
                            {
                                sb.AppendLine(String.Format(" <sub>{0}</sub> ", lin2));
                            }
                        }

                        sb.Append("<span class='DLG");
                        if (lin.Selected)
                        {
                            sb.Append(" SEL");
                        }
                        sb.AppendLine("' ");
                        // A selected line uses selPressed so that, with dialogue hidden, a tap
                        // reports a line press; other lines report a role press.
                        if (lin.Selected)
                        {
                             sb.Append(" " + lineProp + " onclick='selPressed(this);' ");
                        }
                        else
                        {
                            sb.Append(" " + lineProp + " onclick='rolePressed(this);' ");
                        }
                        sb.AppendLine(">");
                        sb.AppendLine(dlgTxt);
                        sb.AppendLine("</span>");
                    }
                    break;
            }
            sb.AppendLine("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Sets every header slot to "~~" so that the next HeaderRowIfNeeded treats all names as
        /// changed.
        /// </summary>
        private void clearTableHeaders()
        {
            for (int i = 0; i < CharacterHeaders.Length; i++)
            {
                CharacterHeaders[i] = "~~";
            }
        }

        /// <summary>
        /// Scans forward from pos through one row of rising column numbers and records, per column,
        /// the names that differ from the header slots. It returns a row with those names and empty
        /// cells for unchanged columns, up to the highest column seen, or "" when nothing changed.
        /// For example, with headers JOHN and MARY and a row of JOHN in column 1 and ANN in column
        /// 2, it emits an empty cell and then ANN.
        /// </summary>
        private string HeaderRowIfNeeded(int pos, int group)
        {
            bool[] flg = new bool[10];
            bool fnd = false;
            int i;
            int last;
            int prevColumn = 0;
            int maxCol = -1;

            if (pos >= lines.Count)
            {
                return "";
            }
            last = lines.Count - 1;

            for (i = pos; i < last; i++)
            {
                LineItem li = lines[i];
                // A drop in column number marks the start of the next row, so the scan stops
                // there.
                if (li.Column < prevColumn)
                {
                    break;
                }
                if (li.LineType == "L")
                {
                    if (li.Column <= CharacterHeaders.Length)
                    {
                        prevColumn = li.Column;
                        if (maxCol < prevColumn)
                        {
                            maxCol = prevColumn;
                        }
                        if (!li.Character.Equals(CharacterHeaders[prevColumn-1]))
                        {
                            fnd = true;                         // If only two of four columns have different names we still want to show them.
                            CharacterHeaders[prevColumn-1] = li.Character;
                            flg[prevColumn - 1] = true; 
                        }
                    }
                }
            }

            if (fnd)
            {
                StringBuilder sb = new StringBuilder();
                bool put = false;

                sb.AppendLine("<tr>");
                for (i = 0; i < maxCol; i++)
                {
                    if (flg[i])
                    {
                        sb.Append("<td class='CHARHEAD'  width='25%' >");
                        sb.Append(CharacterHeaders[i]);
                        sb.AppendLine("</td>");
                        put = true;
                    }
                    else
                    {
                        sb.AppendLine("<td></td>");
                    }
                }
                sb.AppendLine("</tr>");
                return sb.ToString();
            }
            return "";
        }

        /// <summary>
        /// Clears the table and column state so that a new group does not continue a table from the
        /// previous one. The cue-skip flag is not reset here.
        /// </summary>
        private void ResetGroupValues()
        {
            currentColumn = -1;
            currentLineColumn = -1;
            tableMode = false;
            columnDescription = "";
        }

        public void setupGroups()
        {
            LineItem li;
            int i;
            StringBuilder sb2 = new StringBuilder();
            StringBuilder sb = new StringBuilder();
            Group gr = new Group();
            gr.firstPos = 0;
            gr.lastPos = 0;
            bool newGroup = false;
            groups.Clear();
            // With no lines there are no groups, and bookmark group assignment is skipped too.
            if (lines.Count < 1)
            {
                return;
            }
            // The selected state of the group's first line; mode 2 compares each later line with
            // it.
            bool firstSelected = lines[0].Selected;
            for (i = 0; i < lines.Count; i++)
            {
                li = lines[i];
                sb2.Clear();
                sb2.Append(getHtmlForLinePos(li, groups.Count+1));
                if (settings.groupingMode == 1) // OneLineMode
                {
                    gr.firstPos = i;
                    gr.lastPos = i;
                    gr.html = sb2.ToString();
                    groups.Add(gr);
                    if (i <= lines.Count)
                    {
                        gr = new Group();
                    }
                    sb.Clear();
                }
                else  // Scene or Hilight Mode
                {
                    if (li.LineType == "S" && i > 0)
                    {
                        newGroup = true;
                    }
                    if (settings.groupingMode == 2 && !newGroup)
                    {
                        if (li.Selected != firstSelected)
                        {
                            newGroup = true;
                        }
                    }
                    if (newGroup)
                    {
                        gr.html = sb.ToString();
                        groups.Add(gr);
                        gr = new Group();
                        gr.firstPos = i;
                        gr.lastPos = i;
                        sb.Clear();
                        newGroup = false;
                        firstSelected = li.Selected;
                        ResetGroupValues();
                    }
                    gr.lastPos = i;
                    sb.AppendLine(sb2.ToString());
                }
            }
            // In the non-single modes the last open group is still pending after the loop, so it
            // is added here.
            if (settings.groupingMode != 1)  // Scene or Hilight Mode
            {
                gr.html = sb.ToString() ;
                groups.Add(gr);
            }

            assignGroupToBookmarks();
            assignGroupToBookmarks(true);                 // Song Bookmarks
        }

        /// <summary>
        /// Bookmarks are built in ascending line order, so thisGroup only moves forward, and the
        /// whole pass is linear. Each bookmark gets the index of the group containing its Pos. A
        /// Pos beyond every group falls back to the last group. With no groups at all, Group
        /// becomes -1.
        /// </summary>
        private void assignGroupToBookmarks(bool isSongBookmark = false)
        {
            int i;
            int thisGroup = 0;
            int linePos;                                       
            bool found;
            List<Bookmark> bm = null;

			if (isSongBookmark)
			{
				bm = SongBookmarks;
			}
			else
			{
				bm = Bookmarks;
			}

            for (i = 0; i < bm.Count; i++)
            {
                linePos = bm[i].Pos;
                found = false;
                while (!found)
                {
                    if (thisGroup >= groups.Count)
                    {
                        found = true;
                    }
                    if (!found)
                    {
                        if (linePos >= groups[thisGroup].firstPos && linePos <= groups[thisGroup].lastPos)
                        {
                            found = true;
                        }
                        else
                        {
                            thisGroup++;
                        }
                    }
                }
                bm[i].Group = thisGroup;
                if (bm[i].Group >= groups.Count)
                {                                                   // If Pos doesn't exist in the groups
                    bm[i].Group = groups.Count - 1;                 //   then put it at the end.  Fix for when things haved been moved
                }
            }
        }

        /// <summary>
        /// Selection and cue counts are recomputed only when some role is selected. Otherwise lines
        /// keep the Selected values left by ApplyAllHilightOverrides.
        /// </summary>
        private void getCustomValues()
        {
			if (settings.selectedRoles.Count>0)
			{
				CheckForSelectedLines(0, lines.Count - 1);
			}
        }

        /// <summary>
        /// Compares upper-cased forms, so role names match regardless of case.
        /// </summary>
        public bool IsSelectedRole(string role)
        {
            bool isSelected = false;
            role = role.ToUpper();
            isSelected = settings.selectedRoles.Exists(x => x.ToUpper() == role);
            return isSelected;
        }

        /// <summary>
        /// The first pass clears Selected in the given range and then selects a spoken line if any
        /// of its characters is a selected role, ignoring case. An override of "R" forces the
        /// selection and "C" blocks it, but only for lines that list at least one character.
        /// Non-spoken lines always end up unselected here.
        /// </summary>
        public void CheckForSelectedLines(int first, int last)
        {
            int i, i2;
            string role;
            bool hilightRole;
            LineItem li;
            for (i = first; i <= last; i++)
            {
                li = lines[i];
                li.Selected = false;
                if (li.LineType == "L")
                {
                    for (i2 = 0; i2 < li.Characters.Count; i2++)
                    {
                        role = li.Characters[i2];
                        hilightRole = settings.selectedRoles.Exists(x => x.ToUpper() == role.ToUpper());
                        {
                            if (li.OverrideHilight == "R")
                            {
                                hilightRole = true;
                            }
                            if (li.OverrideHilight == "C")
                            {
                                hilightRole = false;
                            }
                            if (hilightRole)
                            {
                                li.Selected = true;
                                break;
                            }
                        }
                    }
                }
            }
            // The second pass walks all lines backwards, counting spoken lines up to the next
            // selected one. For example, with types L, L(selected), L, L, S the counts are 1, 0,
            // 100002, 100001 and 100000. A heading restarts the count at 100000, so lines after a
            // scene's last selected line stay at 100000 or above.
            int cnt = 100000;
            for (i = lines.Count - 1; i >= 0; i--)
            {
                li = lines[i];
                switch (li.LineType)
                {
                    case "S":
                        cnt = 100000;
                        break;
                    case "L":
                        if (li.Selected)
                        {
                            cnt = 0;
                        }
                        else
                        {
                            cnt++;
                        }
                        break;
                }
                li.NumCuesBeforeSelected = cnt;
            }
        }

        // *************************

        private void addFieldsToTable(string tableName, List<string> flds)
        {
            // Uses the connection the caller already opened and adds each listed column as text,
            // all inside one transaction.
            var trans = connection.BeginTransaction();
            for (int i = 0; i < flds.Count; i++)
            {
                using (var q = connection.CreateCommand())
                {
                    q.CommandText =
                        "alter table " + tableName + " add column " + flds[i] + " text "
                        ;
                    q.ExecuteNonQuery();
                }

            }
            trans.Commit();

        }

        private void addBookmarkToLine(string id, string name)
        {
            // Runs on the caller's open connection and transaction; it neither opens nor closes
            // the database.
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "update Lines " +
                    "set Bookmark= @newName " +
                    "where id =@id "
                ;
                command.Parameters.Add(new SqliteParameter("@NewName", name));
                command.Parameters.Add(new SqliteParameter("@id", id));
                command.ExecuteNonQuery();
            }
            Utils.SetDataBaseChangeTime(connection);
        }

        /// <summary>
        /// Copies each row of the bookmarks table into the Bookmark column of its line by LineId,
        /// then empties that table, in one transaction. When the table is empty nothing is written.
        /// </summary>
        private void checkForNewBookmarks()
        {
            string lnId;
            string bkName;
            int bmCnt = 0;

            using (var q = connection.CreateCommand())
            {
                q.CommandText = "SELECT count(*) as cnt from bookmarks ";
                var r = q.ExecuteReader();
                if (r.Read())
                {
                    string bookCnt = r["Cnt"].ToString();
                    bmCnt = int.Parse(bookCnt);
                }
            }
            if (bmCnt > 0)
            {
                var trans = connection.BeginTransaction();
                using (var q = connection.CreateCommand())
                {
                    q.CommandText = "SELECT * from bookmarks ";
                    var r = q.ExecuteReader();
                    while (r.Read())
                    {
                        lnId = r["LineId"].ToString();
                        bkName = r["name"].ToString();
                        addBookmarkToLine(lnId, bkName);
                    }
                }
                using (var c = connection.CreateCommand())
                {
                    c.CommandText =
                        "delete from bookmarks "
                    ;
                    c.ExecuteNonQuery();
                }
                Utils.SetDataBaseChangeTime(connection);
                trans.Commit();
            }

        }

        /// <summary>
        /// Reads the column names of the lines table from a one-row query, drops the ones already
        /// present (ignoring case) from the expected list, and adds whatever remains. It then moves
        /// any rows from the bookmarks table into the lines.
        /// </summary>
        private void updateScriptTableDefs()
        {
            List<string> sa = new List<string>();
            int i;
            int f;
            using (var s = connection.CreateCommand())
            {
                string s2;
                sa.Clear();
                sa.Add("LineNo");
                sa.Add("Bookmark");
                sa.Add("BlockingPos");
                sa.Add("Cue");
                sa.Add("PageNum");
                sa.Add("Column");
                sa.Add("Stage");
                sa.Add("AltRoles");
                sa.Add("Misc");

                s.CommandText = "SELECT * from lines order by id  limit 1 ";
                var r = s.ExecuteReader();
                for (i = 0; i < r.FieldCount; i++)
                {
                    s2 = r.GetName(i);
                    f = sa.FindIndex(x => x.ToUpper() == s2.ToUpper());
                    if (f >= 0)
                    {
                        sa.RemoveAt(f);
                    }
                }
            }
            if (sa.Count > 0)
            {
                addFieldsToTable("Lines", sa);
            }
            checkForNewBookmarks();
        }

        /// <summary>
        /// Public wrappers. While a caller holds the connection open, SetSettingValue works on it
        /// without closing it.
        /// </summary>
        public void OpenScript()
        {
            openScript();
        }
        public void CloseScript()
        {
            closeScript();
        }

        /// <summary>
        /// An empty path means the current scriptPath; GetScriptTitle passes another file instead.
        /// A new connection object is made and opened on every call.
        /// </summary>
        private void openScript(
            string path = "")
        {
            ScriptError = "";
            string cnxn = "Data Source=";
            if (path=="")
            { 
                cnxn += scriptPath;
            }
            else
            {
                cnxn += path;
            }
            connection = new SqliteConnection(cnxn);
            connection.Open();
        }

        /// <summary>
        /// Expects an open connection and leaves the shared field null.
        /// </summary>
        private void closeScript()
        {
            connection.Close();         
            connection = null;
        }

        /// <summary>
        /// Rebuilds both bookmark lists from the lines in order. A song direction uses its own text
        /// as the name and goes to SongBookmarks; any other line with a nonempty Bookmark goes to
        /// Bookmarks. Each entry is given the line's database id and its list index.
        /// </summary>
        private void setupBookmarks()
        {
            Bookmarks.Clear();
            SongBookmarks.Clear();
            int i;
            int pos;
            string name;
            Bookmark bk;
			bool isSongBookmark = false;

            for (i = 0; i < lines.Count; i++)
            {
				isSongBookmark = false;
				LineItem li = lines[i];
				name = li.Bookmark;
				if (li.LineType=="D" && li.Misc.Contains("SONG"))
				{
					name = li.Line;
					isSongBookmark = true;
				}
                if (name != "")
                {
                    pos = lines[i].Id;
                    bk = new Bookmark(name, pos, i, li.PersonalBookmark);
					if (isSongBookmark)
					{
						SongBookmarks.Add(bk);
					}
					else
					{
						Bookmarks.Add(bk);
					}
                }
            }
        }

        /// <summary>
        /// Writes a single line, "Voices:" followed by the roles as JSON, and only when a path is
        /// set and something changed. LoadLocalSettings splits that line at the first colon.
        /// </summary>
        public void SaveLocalSettings()
        {
            if (localSettingsPath == "")
            {
                return;
            }
            if (LocalSettingsHaveChanged==false)
            {
                return;
            }
            string txt = "";
            txt += "Voices:"+JsonConvert.SerializeObject(roles);
            File.WriteAllText(localSettingsPath, txt);
            LocalSettingsHaveChanged = false;
        }

        /// <summary>
        /// An empty string or JSON that fails to parse leaves the roles untouched. Voice fields are
        /// copied onto roles matched by exact name, and names with no match are ignored. On Android
        /// a language of "en-US" is stored as "en".
        /// </summary>
        private void SetupTtsVoices(string sJson)
        {
            if (sJson == "")
            {
                return;
            }
			Role[] values;
			try
			{
				values = JsonConvert.DeserializeObject<Role[]>(sJson);
			}
			catch (Exception e)
			{
				return;
			}
            for (int i = 0; i < values.Length; i++)
            {
                var roleName = values[i].name;
				Role theRole = roles.Find(x => x.name == roleName);
                if (theRole != null)
                {
					theRole.VoiceLanguage = values[i].VoiceLanguage;
					theRole.VoicePitch = values[i].VoicePitch;
					theRole.VoiceSpeed = values[i].VoiceSpeed;
					theRole.VoiceName = values[i].VoiceName;
					if (Xamarin.Forms.Device.OS == Xamarin.Forms.TargetPlatform.Android && theRole.VoiceLanguage == "en-US")
					{
                        theRole.VoiceLanguage = "en";
					}
                }
            }
        }

        /// <summary>
        /// Each nonblank line is read as key:value, split at the first colon only, so colons inside
        /// the JSON stay in the value. Only "Voices" is acted on, and it needs roles to be loaded
        /// already. The change flag is cleared even when the file is missing.
        /// </summary>
        public void LoadLocalSettings()
        {
			if (File.Exists(localSettingsPath))
			{
				string ln;
				int lineNo = 0;
				char[] sArray = { ':' };
				using (StreamReader reader = File.OpenText(localSettingsPath))
				{
					while (reader.EndOfStream == false)
					{
						lineNo++;
						ln = reader.ReadLine();
						if (ln.Trim() != "")
						{
							string[] resp = ln.Split(sArray, 2);
							if (resp.Length >= 2)
							{
								switch (resp[0])
								{
									case "SelectedRoles":
										break;
									case "Voices":
										{
											SetupTtsVoices(resp[1]);
										}
										break;
								}
							}
						}
					}
				}
			}
			LocalSettingsHaveChanged = false;
        }

        /// <summary>
        /// Takes the id/value JSON list from the settings file and sets notes on lines matched by
        /// database id. Unknown ids, null values and JSON that fails to parse are skipped.
        /// </summary>
        private void setupPersonalNotes(string vals)
        {
            if (vals == "")
            {
                return;
            }
            List<IdStringValues> j;
            try
            {
                j = JsonConvert.DeserializeObject<List<IdStringValues>>(vals);
            }
            catch (Exception e)
            {
                return;
            }
            for (int i=0; i<j.Count;i++)
            {
                LineItem lin = this.GetLineForID(j[i].Id);
                if (lin != null && j[i].Value != null)
                {
                    lin.Note = j[i].Value;
                }
            }
        }

        /// <summary>
        /// Works like setupPersonalNotes, but sets the bookmark and marks it personal, so
        /// setupBookmarks and SetBookmarkForPos treat it as a personal bookmark.
        /// </summary>
        private void setupPersonalBookmarks(string vals)
        {
            if (vals == "")
            {
                return;
            }
            List<IdStringValues> j;
            try
            {
                j = JsonConvert.DeserializeObject<List<IdStringValues>>(vals);
            }
            catch (Exception e)
            {
                return;
            }
            for (int i = 0; i < j.Count; i++)
            {
                LineItem lin = this.GetLineForID(j[i].Id);
                if (lin != null && j[i].Value != null)
                {
                    lin.PersonalBookmark=true;
                    lin.Bookmark= j[i].Value;
                }
            }
        }

        /// <summary>
        /// Looks in the folder scriptBasePath/scriptID, copies in the empty stage image first if
        /// the folder has no .png, then lists the .png names after the last '/'. The extension test
        /// ignores case. Errors while listing are printed and leave Stages partly or wholly empty.
        /// </summary>
        private void LoadStages()
        {
			AppData ad = AppData.Instance;
            string basePath = ad.scriptBasePath + "/" + ad.scriptID;

			CheckToGetEmptyStage(basePath);

            Stages = new List<string>();
            IEnumerable<String> pngFiles = null;
            try
            {
                pngFiles = Directory.EnumerateFiles(basePath)
                  .Where(dir => dir.EndsWith(".Png", StringComparison.OrdinalIgnoreCase))
                  .Select(dir => dir.Substring(dir.LastIndexOf("/") + 1));
                foreach (var pngFile in pngFiles)
                {
                    Stages.Add(pngFile);
                }
            }
            catch(Exception ex)
            {
                System.Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Copies in 1024-byte chunks until Read returns 0; the streams are neither flushed nor
        /// closed here.
        /// </summary>
        void CopyBinaryFile(Stream InputFile, Stream OutputFile)
        {
            byte[] buf = new byte[1024];
            int bytesRead;

            while ((bytesRead = InputFile.Read(buf, 0, buf.Length)) > 0)
            {
                OutputFile.Write(buf, 0, bytesRead);
            }
        }

		/// <summary>
		/// Copies emptystage.png from the app install only when the folder holds no .png file,
		/// ignoring case.
		/// </summary>
		private void CheckToGetEmptyStage(string basePath)
		{
            IEnumerable<String> pngFiles = null;

            pngFiles = Directory.EnumerateFiles(basePath).Where(dir => dir.EndsWith(".png", StringComparison.OrdinalIgnoreCase));

            if (pngFiles.Count() > 0)
			{
				return;
			}

            var newFilePath = basePath + "/emptystage.png";
			IHelpers helper = Xamarin.Forms.DependencyService.Get<IHelpers>();
            helper.CopyFileFromAppInstall("emptystage.png", newFilePath);
		}

        /// <summary>
        /// Resets load state, then reads lines and characters in one open/close of the database,
        /// then applies the settings and local files.
        /// </summary>
        public void LoadScript(string sFile)
        {
            AppData ap = AppData.Instance;
            bool FullFeatureScript = ap.FullFeatureScript();
            TruncatedForDemo = false;
            string ProtectLevel = "";
            this.HasPageNumbers = false;
            ScriptLoaded = false;
            scriptPath = sFile;
            // The settings and local settings files sit next to the database and share its folder;
            // their paths are made by replacing "Script.sdb" in the database path.
            settings.FilePath = scriptPath.Replace("Script.sdb", "ScriptData.txt");
            localSettingsPath = scriptPath.Replace("Script.sdb", "LocalSettings.txt");
            settings.SetDefaults();
            this.ScriptUpdateVersion="";
            this.ScriptName = "";
            int sceneNum = 0;
            IsBlockingAssigned = false;
            try
            {
                this.ScriptError = "";
                openScript();

                // The schema is brought up to TableDefinitions before any read. A nonempty
                // ProtectLevel means line text is stored encrypted; EncryptLines sets it to "1".
                Utils.UpdataDataDefinitions(connection,TableDefinitions);
                ProtectLevel = Utils.GetDataBaseSetting(connection,"ProtectLevel", "");

                this.roles.Clear();
                this.lines.Clear();
                this.groups.Clear();
                this.Bookmarks.Clear();
                this.SongBookmarks.Clear();
                IncludesInAppPurchase = Utils.GetDataBaseSetting(connection, "iiap", "");

                using (var command = connection.CreateCommand())
                {
                    // Sorting by SequenceNum gives play order, and Pos is assigned in this order.
                    command.CommandText = "SELECT * from lines order by SequenceNum ";
                    var r = command.ExecuteReader();
                    string ch;
                    string snum;
                    string aRoles;
                    int i2 = 0;
                    while (r.Read())
                    {
                        LineItem ii = new LineItem();
                        ii.Selected = false;
                        ch = r["Character"].ToString();
                        ii.Character = ch;
                        ii.Line = r["Line"].ToString();
                        if (ProtectLevel != "")        // Will need to eventually handle other levels
                        {
                            ii.Line = Utils.DecryptString(ii.Line);
                        }
                        
                        ii.LineType = r["LineType"].ToString();
						ch = r["ID"].ToString();
						ii.Id = int.Parse(ch);
                        ch = r["SequenceNum"].ToString();
                        ii.SequenceNum = float.Parse(ch);
                        ch = r["PageNum"].ToString();
                        // A page number of "0" is treated as no page.
                        if (ch == "0")
                        {
                            ch = "";
                        }
                        ii.PageNum = ch;
                        if (ii.PageNum != "")
                        {
                            HasPageNumbers = true;
                        }
                        ch = r["Bookmark"].ToString();
                        ii.Bookmark = ch;

                        ch = r["Misc"].ToString();
                        ii.Misc = ch;

                        ch = r["Column"].ToString();
                        // An empty or "0" column becomes -1, which the renderer treats as outside
                        // parallel columns.
                        if (ch == "" || ch == "0")
                        {
                            ii.Column = -1;
                        }
                        else
                        {
                            ii.Column = int.Parse(ch);
                        }

                        if (ii.LineType == "L")
                        {
                            ii.Characters = new List<string>();
                            ch = r["Character"].ToString();
                            aRoles = r["AltRoles"].ToString();
                            // AltRoles, when present, takes precedence over Character. Names are
                            // upper-cased and split on "&", " AND " and commas. For example, "Tom
                            // & Ann and Bob" yields TOM, ANN and BOB.
                            string cRoles= aRoles == "" ? ch : aRoles;

                            if (cRoles != "")
                            {
                                cRoles = cRoles.ToUpper();
                                cRoles = cRoles.Replace("&", ",");
                                cRoles = cRoles.Replace(" AND ", ",");
                                var names = cRoles.Split(',');
                                i2 = 0;
                                for (; i2 < names.Length; i2++)
                                {
                                    ii.Characters.Add(names[i2].Trim().ToUpper());
                                }
                            }
                        } 
                        else if (ii.LineType == "S")
                        {
                            if (this.lines.Count > 0)
                            {
                                sceneNum++;
                            }
                        }
                        ii.Pos = this.lines.Count;
                        ii.ScenePos = sceneNum;

                        this.lines.Add(ii);
                        i2++;
                        if (IncludesInAppPurchase != "Y" && !FullFeatureScript)
                        {
                            // Without "iiap" set to "Y" and without the full-feature flag, reading
                            // stops after the fiftieth line.
                            if (lines.Count() >= 50)   // Demo Script Limit
                            {
                                TruncatedForDemo = true;
                                break;
                            }
                        }
                    }
                }

                using (var c = connection.CreateCommand())
                {
                    c.CommandText = "SELECT * from characters order by Name";
                    var r = c.ExecuteReader();
                    while (r.Read())
                    {
                        string name = r["Name"].ToString();
                        Role ii = new Role();
                        ii.name = name;
                        ii.CharType = r["CharType"].ToString().Trim();
                        this.roles.Add(ii);
                    }
                }

                // These defaults apply when the setting row is absent.
                this.ScriptUpdateVersion = Utils.GetDataBaseSetting(connection,"ScriptUpdateVersion","2001-01-01 01:00:00");
				this.CloudDTime = Utils.GetDataBaseSetting(connection, "CloudDTime", "1999-01-01 01:00:00");
                this.ScriptName = Utils.GetDataBaseSetting(connection, "Title", "");
                this.OwnerId = Utils.GetDataBaseSetting(connection, "OwnerId", "");
                // When the database has no OwnerId, it is taken from the script id or the user
                // setting.
                if (OwnerId=="")
                {
                    GetOwnerIdFromOutsideOfScript();
                }
                // The database is closed before the settings files are read. The personal
                // bookmarks and notes then apply to the lines just loaded, matched by id.
                closeScript();
                LoadSettings();
                setupPersonalBookmarks(settings.PersonalBookmarksJson);
                setupPersonalNotes(settings.PersonalNotesJson);
                LoadLocalSettings();
            }
            catch (Exception ex)
            {
                this.ScriptError = ex.Message;
                System.Console.WriteLine("Error: " + ex.Message);
            }
            // Post-load steps run only after a clean load, and their order matters. Overrides must
            // be set before getCustomValues reads them; selection and cue counts must exist before
            // setupGroups renders; the header uses the settings just loaded.
            if (this.ScriptError == "")
            {
                this.setupBookmarks();
                ApplyAllHilightOverrides();
                getCustomValues();

                this.setupGroups();
                this.setupHeaderAndFooter();
                this.LoadStages();
                ScriptLoaded = true;
                
            }
            // Cleared even when loading failed.
            ScriptHasBeenEdited = false;
        }

        public void DumpOverrides(string header="Overrides", int lineCnt = 20)
        {
            if (lineCnt >= lines.Count())
            {
                lineCnt = lines.Count()-1;              // end
            }
            string msg = "";
            for (int i=0; i < lineCnt; i++)
            {
                if (i % 5 == 0)
                {
                    msg += "\n";
                }
                msg += String.Format("{0}:D [{1}] {2}, ", i, lines[i].OverrideHilight, lines[i].Selected);
            }
        }

        /// <summary>
        /// Ids is a comma-separated list of database ids. Entries that are not numbers, and ids
        /// with no line, are skipped. A matching line gets the override type and is selected only
        /// for "R".
        /// </summary>
        private void ApplySingleHilightOverride(string Ids, string type)
        {
            if (Ids.Trim() == "")
            {
                return;
            }
            string[] values = Ids.Split(',');
            LineItem li;
            int iSel;
            bool flg = (type == "R");
            foreach (string val in values)
            {
                if (int.TryParse(val.Trim(), out iSel))
                {
                    li = this.GetLineForID(iSel);
                    if (li != null)
                    {
                        li.OverrideHilight = type;
                        li.Selected = flg;
                    }
                }
            }
        }

        /// <summary>
        /// Clears every override, then applies role overrides before cue overrides, so an id that
        /// appears in both lists ends up as "C".
        /// </summary>
        public void ApplyAllHilightOverrides()
        {
            foreach (LineItem lin in lines)
            {
                lin.OverrideHilight = "";
            }
            ApplySingleHilightOverride(settings.OverrideHilightRole, "R");
            ApplySingleHilightOverride(settings.OverrideHilightCue, "C");
        }

        /// <summary>
        /// Stores the cloud time and, by default, blanks ChangedDTime, in one transaction.
        /// SetSettingValue sees the open connection and leaves it open. Exceptions here propagate
        /// to the caller.
        /// </summary>
        public void SetCloudDateInfo(string cloudDTime, bool clearChangeDTime=true)
        {
            openScript();   
            var trans = connection.BeginTransaction();
            this.CloudDTime = cloudDTime;
            SetSettingValue("CloudDTime", cloudDTime);
            if (clearChangeDTime)
            {
                SetSettingValue("ChangedDTime", "");
            }
            trans.Commit();
            closeScript();
        }

        /// <summary>
        /// Opens and closes the database itself and returns defVal when no Settings row has that
        /// parameter.
        /// </summary>
        public string GetSettingsValue(string param, string defVal = "")
        {
            string retVal = defVal;
            openScript();
            using (var q = connection.CreateCommand())
            {
                q.CommandText = "SELECT * from Settings where  parameter = @parameter ";
                q.Parameters.Add(new SqliteParameter("@parameter", param));
                var r = q.ExecuteReader();
                if (r.Read())
                {
                    retVal = r["Value"].ToString();
                }
            }
            closeScript();
            return retVal;
        }

        /// <summary>
        /// Works as an upsert: the row is updated when the parameter exists and inserted otherwise.
        /// The file is opened and closed here only when no connection is already open.
        /// </summary>
        private void SetSettingValue(string param, string val)
        {
            bool doOpenClose = false;

            try
            {
                if (connection == null)
                {
                    doOpenClose = true;
                    openScript();
                }
                bool foundOne = false;
                using (var q = connection.CreateCommand())
                {
                    q.CommandText = "SELECT value from Settings where  parameter = @parameter ";
                    q.Parameters.Add(new SqliteParameter("@parameter", param));
                    var r = q.ExecuteReader();
                    if (r.Read())
                    {
                       foundOne = true;
                    }
                }
                if (foundOne)
                {

                    using (var c = connection.CreateCommand())
                    {
                        c.CommandText =
                            "Update Settings " +
                            "  set value=@value where  parameter = @parameter "
                        ;
                        c.Parameters.Add(new SqliteParameter("@value", val));
                        c.Parameters.Add(new SqliteParameter("@parameter", param));
                        c.ExecuteNonQuery();
                    }
                }
                else
                {
                    using (var c = connection.CreateCommand())
                    {
                        c.CommandText =
                            "Insert into Settings " +
                            "  (Parameter,Value) " +
                            "  values  (@Parameter,@Value) "
                        ;
                        c.Parameters.Add(new SqliteParameter("@value", val));
                        c.Parameters.Add(new SqliteParameter("@parameter", param));
                        c.ExecuteNonQuery();
                    }
                }
                if (doOpenClose)
                {
                    closeScript();
                }
            }
            catch (Exception ex)
            {
                this.ScriptError = ex.Message;
                System.Console.WriteLine("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// With no value given, the current UTC time in month/day/year form is stored, both in
        /// memory and in the Settings table.
        /// </summary>
        public void SetScriptVersion(string val="")
        {
            if (val == "")
            {
                val = System.DateTime.UtcNow.ToString("MM/dd/yyyy HH:mm:ss");
            }
            this.ScriptUpdateVersion = val;
            SetSettingValue("ScriptUpdateVersion", val);
        }

		public string GetDatabaseTimeStamp()
		{
			string val = "";
			openScript();
            val = Utils.GetDataBaseChangeTime(connection);
			closeScript();
			return val;
		}

        /// <summary>
        /// Opens the given file rather than scriptPath, so it can read another script's title
        /// without changing this object's path. The shared connection is null afterwards.
        /// </summary>
        public string GetScriptTitle(string scriptPath)
        {
            string val = "";
            try
            {
                openScript(scriptPath);
                val = Utils.GetDataBaseSetting(connection, "Title", "");
                closeScript();
            }

            catch (Exception ex)
            {
                this.ScriptError = ex.Message;
                System.Console.WriteLine("Error: " + ex.Message);
            }
            return val;
        }

        /// <summary>
        /// A script id with exactly three dash-separated parts supplies its middle part, so "a-b-c"
        /// gives "b". Otherwise, or when that part is empty, the app's UserID setting is used.
        /// </summary>
        private void GetOwnerIdFromOutsideOfScript()
        {
			AppData ad = AppData.Instance;
            var scriptIdParts = ad.scriptID.Split('-');
            if (scriptIdParts.Length == 3)
            {
                OwnerId = scriptIdParts[1];
            }
            if (OwnerId == "")
            {
                OwnerId = ad.getSetting("UserID");
            }
        }

        /// <summary>
        /// Sets scriptPath so that later calls use the new file, then writes the schema and the
        /// Title setting in one transaction. The in-memory lists are not touched.
        /// </summary>
        public void CreateNewScript(string filePath, string title)
        {
            try
            {
                scriptPath = filePath;
                openScript();   
                var trans = connection.BeginTransaction();
                Utils.UpdataDataDefinitions(connection, TableDefinitions);
                Utils.SetDataBaseSetting(connection,"Title", title);
                trans.Commit();
                closeScript();
            }

            catch (Exception ex)
            {
                this.ScriptError = ex.Message;
                System.Console.WriteLine("Error: " + ex.Message);
            }
        }

        public void UpdateHighlightOverrides()
        {
            string cue = "";
            string role = "";
            foreach (LineItem lin in lines)
            {
                if (lin.OverrideHilight=="R")
                {
                    if (role !="" )
                    {
                        role += ",";
                    }
                    role += lin.Id.ToString();
                }
                if (lin.OverrideHilight == "C")
                {
                    if (cue != "")
                    {
                        cue += ",";
                    }
                    cue += lin.Id.ToString();
                }
            }
            settings.OverrideHilightRole = role;
            settings.OverrideHilightCue = cue;
            settings.SaveToFile(true);
        }


        /// <summary>
        /// Runs on the caller's open connection and transaction.
        /// </summary>
        private void encryptLine(string id, string txt)
        {
            string newTxt=Utils.EncryptString(txt);

            using (var c = connection.CreateCommand())
            {
                c.CommandText =
                    "update Lines " +
                    "  set Line = @line  " +
                    "  where id =@id "
                ;
                c.Parameters.Add(new SqliteParameter("@line", newTxt));
                c.Parameters.Add(new SqliteParameter("@id", id));
                c.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Encrypts the stored text of every line and sets ProtectLevel to "1" in one transaction.
        /// After this, LoadScript decrypts each line's text as it reads it.
        /// </summary>
        public void EncryptLines()
        {   
            try
            {
                openScript();
                var trans = connection.BeginTransaction();
                using (var c = connection.CreateCommand())
                {
                    c.CommandText = "SELECT * from lines order by SequenceNum ";
                    var r = c.ExecuteReader();
                    int i = 0;
                    while (r.Read())
                    {
                        string id;
                        string txt = r["Line"].ToString();
                        id = r["ID"].ToString();
                        encryptLine(id, txt);
                    }
                }
                ScriptHasBeenEdited = true;
                Utils.SetDataBaseSetting(connection, "ProtectLevel", "1");
                Utils.SetDataBaseChangeTime(connection);
                trans.Commit();
                closeScript();
            }
            catch (Exception ex)
            {
                this.ScriptError = ex.Message;
                System.Console.WriteLine("Error: " + ex.Message);
            }
        }
    }

}
