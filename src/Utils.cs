/*
 * Static helpers used across the app: lenient parsing, a one-shot timer, a log file per weekday,
 * Android-only control styling, file and embedded-resource reading, New York time stamps, SQLite
 * schema upkeep with a Settings key/value table, AES string encryption and a loose comparison of
 * dialog text. Log resolves its file through CheckForLogFile on first use, and that needs
 * AppData.Instance.scriptBasePath to be set; until then lines go only to the console. The SQLite
 * helpers take an open connection from the caller and expect a Settings table with Parameter and
 * Value columns. EncryptString and DecryptString derive the same key and IV on every call, so each
 * undoes the other.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Xamarin.Forms;
using System.Reflection;
using Mono.Data.Sqlite;
using System.Data;



namespace Theatre
{
    public static class Utils
    {
        /// <summary>
        /// Stays empty until CheckForLogFile finds a script base path. Once it is set it is never
        /// recomputed, so the weekday in the name stays fixed for the rest of the run.
        /// </summary>
        static string LogFileName = "";

        /// <summary>
        /// Holds only the latest callback. A second TimedProcedure call before the first timer
        /// fires replaces it, so the first timer to fire runs the newer callback and the other one
        /// finds null.
        /// </summary>
        static FunctionNoParameters TimedProcCallback = null;

        /// <summary>
        /// Returns 0 for null, blank or non-numeric text. For example, " 42 " gives 42 and "4x"
        /// gives 0.
        /// </summary>
        public static int IntFromString(string s)
        {
            int c = 0;
            int r = 0;

            if (s == null) { s = ""; }
            s = s.Trim();
            if ((s != ""))
            {
                if (Int32.TryParse(s, out r)) { c = r; }
            }

            return c;
        }

        /// <summary>
        /// Runs cBack once, after mSec milliseconds, on the Forms timer.
        /// </summary>
        public static void TimedProcedure(int mSec,FunctionNoParameters cBack)
        {
            TimedProcCallback = cBack;

            TimeSpan ts = new TimeSpan(0, 0, 0, 0, mSec);

            Xamarin.Forms.Device.StartTimer(ts, () =>
            {
                System.Console.WriteLine("timer done");
                if (TimedProcCallback != null) { TimedProcCallback(); }
                // Cleared after the call, so a later timer that has no fresh callback does
                // nothing.
                TimedProcCallback = null;
                return false; // True = Repeat again, False = Stop
            });
        }

        /// <summary>
        /// Resolves LogFileName once per run, named by weekday, for example Log_MON.txt under an
        /// English culture, so at most seven files rotate. A file last written on an earlier date
        /// is deleted and started again with a date header.
        /// </summary>
        static void CheckForLogFile()
        {
            if (LogFileName == "")
            {
                AppData AD = AppData.Instance;
                // Without a base path the name stays empty, and the check runs again on the next
                // Log call.
                if ((AD.scriptBasePath == null) || (AD.scriptBasePath == "")) { return; }

                string day = DateTime.Now.ToString("ddd").ToUpper();
                LogFileName = System.IO.Path.Combine(AD.scriptBasePath, "Log_" + day + ".txt");

                string cDate = DateTime.Now.ToString("yyyy-MM-dd");
                if (System.IO.File.Exists(LogFileName))
                {
                    string lwt = System.IO.File.GetLastWriteTime(LogFileName).ToString("yyyy-MM-dd");
                    // A same-named file from the previous week has a different last-write date, so
                    // it is removed rather than appended to.
                    if (lwt != cDate) { System.IO.File.Delete(LogFileName); }
                }


                if (!(System.IO.File.Exists(LogFileName)))
                {
                    // The header, the date followed by a dashed rule, is written only when the
                    // file is new.
                    string s = cDate + "\n----------";
                    AppendLineToLogFile(s);
                }
            }


        }

        /// <summary>
        /// Opens, appends and closes the file for each line, so nothing stays buffered between
        /// calls.
        /// </summary>
        static void AppendLineToLogFile(string s)
        {
            using (System.IO.StreamWriter w = System.IO.File.AppendText(LogFileName))
            {
                w.WriteLine(s);
            }
        }

        public static void Log(String sMsg, params object[] args)
        {

            CheckForLogFile();

            // string.Format is used only when args are given, so a message with literal braces and
            // no args is written unchanged.
            string s = ((args.Length == 0) ? sMsg : string.Format(sMsg, args));

            // Prefixed with the time of day to the millisecond, e.g. "14:05:09.123 - msg".
            s = DateTime.Now.ToString("HH:mm:ss.fff") + " - " + s;

            if (LogFileName != "") { AppendLineToLogFile(s); }

            // The console copy is written even when no log file is known.
            Console.WriteLine(s);
        }

        /// <summary>
        /// On Android it only logs, tagged ut1 without an exception and ut2 with one. Elsewhere it
        /// logs with ut3 and shows an alert on the main page with the optional progress code and
        /// the exception message. If there is no main page, nothing is logged. Because the method
        /// is async void, callers cannot await the alert.
        /// </summary>
        public static async void DisplayException(Exception e, string ErrorCode, string OptionalCode = "")
        {
            if (Xamarin.Forms.Device.OS == TargetPlatform.Android)
            {

                if (e == null)
                {
                    Utils.Log("ut1: " + ErrorCode);
                    Console.WriteLine("Exception: " + ErrorCode);
                }
                else
                {
                    Utils.Log("ut2: " + ErrorCode + "  --> " + e.Message);
                    Console.WriteLine("Exception: " + ErrorCode + "  --> " + e.Message);
                }
            }
            else
            {
                var mainPage = Xamarin.Forms.Application.Current.MainPage;
                if (mainPage != null)
                {
                    string msg = "";
                    if (OptionalCode != "")
                    {
                        msg += "Progress: " + OptionalCode + "\n";
                    }
                    if (e != null) { msg += e.Message; }
                    Utils.Log("ut3: Exception: " + ErrorCode + "  --> " + msg);

                    await mainPage.DisplayAlert("Exception: " + ErrorCode, msg, "OK");
                }
            }
        }


        /// <summary>
        /// Android only: applies bg, font size 14, upper-cased text, zero padding and the
        /// ButtonEffect. The option "TC" keeps the existing text color; any other value sets the
        /// blue text color.
        /// </summary>
        public static void FormatButton(Button btn, Color bg, string options = "")
        {
            if (btn == null) { return; }
            if (Device.OS != TargetPlatform.Android) { return; }

            btn.BackgroundColor = bg;
            btn.FontSize = 14;
            btn.Text = btn.Text.ToUpper();
            btn.Padding = new Thickness(0, 0, 0, 0);
            if (options != "TC") { btn.TextColor = Color.FromRgb(52, 152, 218); }
            btn.Effects.Add(Effect.Resolve("Theatre.ButtonEffect"));


        }


        /// <summary>
        /// Android only. Options pick one tweak: "U" aligns to the start instead of the end, while
        /// "S", "S1", "S2" and "S3" set font sizes 14, 12, 13 and 15. Any other value keeps the
        /// default size.
        /// </summary>
        public static void FormatEntry(Entry ent, string options = "")
        {
            if (ent == null) { return; }
            if (Device.OS != TargetPlatform.Android) { return; }

            ent.BackgroundColor = Color.White;
            ent.VerticalOptions = LayoutOptions.End;
            if (options == "U") { ent.VerticalOptions = LayoutOptions.Start; }
            if (options == "S") { ent.FontSize = 14; }
            if (options == "S1") { ent.FontSize = 12; }
            if (options == "S2") { ent.FontSize = 13; }
            if (options == "S3") { ent.FontSize = 15; }
            ent.Effects.Add(Effect.Resolve("Theatre.EntryEffect"));


        }


        /// <summary>
        /// Unlike the button and entry helpers, this applies on every platform, and options is not
        /// read.
        /// </summary>
        public static void FormatEditor(Editor ed, string options = "")
        {
            if (ed == null) { return; }

            ed.Effects.Add(Effect.Resolve("Theatre.EditorEffect"));
        }

        /// <summary>
        /// Copies in 1 KB chunks until Read returns 0 at the end of the stream. File.Create
        /// overwrites an existing target.
        /// </summary>
        public static void CopyFile(string srcName, string targName)
        {
            using (System.IO.Stream inStream = System.IO.File.OpenRead(srcName))
            {
                using (System.IO.Stream outStream = System.IO.File.Create(targName))
                {
                    byte[] buffer = new byte[1024];
                    int RecvBytes;
                    while ((RecvBytes = inStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        outStream.Write(buffer, 0, RecvBytes);
                    }
                }
            }
        }




        /// <summary>
        /// The empty label is set to FillAndExpand and takes up the spare width, which pushes vw to
        /// the right edge of the horizontal row.
        /// </summary>
        public static StackLayout GetRightJustifiedView(View vw)
        {

            Label lbl = new Label { HorizontalOptions = LayoutOptions.FillAndExpand, Text = "" };

            StackLayout ret = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Center,
                Spacing = 0
            };
            ret.Children.Add(lbl);
            ret.Children.Add(vw);

            return ret;
        }


        /// <summary>
        /// The cast truncates toward zero, so 1.9 days gives 1 and a d2 before d1 gives a negative
        /// count.
        /// </summary>
        public static int DaysBetween(DateTime d1, DateTime d2)
        {
            TimeSpan sp = d2.Subtract(d1);
            return (int)sp.TotalDays;

        }

        /// <summary>
        /// The stamp is in America/New_York time whatever the device's zone. The year-first format
        /// sorts as text in time order.
        /// </summary>
        public static string TimeStamp()
        {
            DateTime easternTime = TimeZoneInfo.ConvertTime(DateTime.Now, TimeZoneInfo.FindSystemTimeZoneById("America/New_York"));
            string s = easternTime.ToString("yyyy-MM-dd HH:mm:ss");

            return s;
        }

        /// <summary>
        /// Same zone as TimeStamp, date part only.
        /// </summary>
        public static string DateStamp()
        {
            DateTime easternTime = TimeZoneInfo.ConvertTime(DateTime.Now, TimeZoneInfo.FindSystemTimeZoneById("America/New_York"));
            string s = easternTime.ToString("yyyy-MM-dd");

            return s;
        }


        /// <summary>
        /// A square page counts as landscape. Before layout, Forms reports both sizes as -1, which
        /// also gives false.
        /// </summary>
        public static bool IsPortrait(Page p)
        {
            bool ret = (p.Width < p.Height);
            return ret;
        }






        /// <summary>
        /// Items are "key=value" strings, and the key match ignores case. Every item is checked and
        /// the last match wins, so ["A=1","a=2"] with key "A" gives "2". With no match, defVal is
        /// returned.
        /// </summary>
        public static string GetValForKey(List<string> items, string key, string defVal = "")
        {
            string result = defVal;
            if (items != null)
            {
                foreach (var item in items)
                {
                    if (item.StartsWith(key + "=", StringComparison.CurrentCultureIgnoreCase))
                    {
                        int len = key.Length + 1;
                        result = item.Substring(len);
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Reads an embedded resource from App's assembly by its full manifest name. A missing
        /// resource yields a small HTML page naming it instead of an exception.
        /// </summary>
        public static string GetHtml(string resourceName)
        {
            string txt = "";

            Assembly assembly = typeof(App).GetTypeInfo().Assembly;
            System.IO.Stream stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                txt = "<html><body><b>File: " + resourceName + " not found.</b></body></html>";
            }
            else
            {
                using (var reader = new System.IO.StreamReader(stream))
                {
                    txt = reader.ReadToEnd();
                }
            }
            return txt;
        }

        /// <summary>
        /// Blank or non-numeric column text gives defVal. A DBNull value turns into an empty
        /// string, so it gives defVal too.
        /// </summary>
        public static int xGetIntField(SqliteDataReader r, string field, int defVal = 0)
        {
            int n = defVal;
            string s = r[field].ToString().Trim();
            if (s != "")
            {
                if (!int.TryParse(s, out n)) { n = defVal; }
            }
            return n;
        }


        #region Sqlite

        static void CreateTable(SqliteConnection con, DataTableDef dt)
        {
            string sql = "";

            sql = "CREATE TABLE \"" + dt.Name + "\" (";
            int n = 0;
            foreach (var F in dt.Fields)
            {
                if (n > 0) { sql += " , "; }
                sql += "\"" + F.Name + "\" ";
                switch (F.Type)
                {
                    case "I":
                        sql += " INTEGER";
                        break;
                    case "D":
                    case "T":
                        sql += " TEXT";
                        break;
                    case "B":
                        sql += " BOOL";
                        break;
                }
                if (F.Primary == "Y") { sql += " PRIMARY KEY  AUTOINCREMENT  NOT NULL"; }
                n++;
            }
            sql += ")";
            using (SqliteCommand cmd = con.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }

        }
        /// <summary>
        /// Adds each defined column that the table lacks, using the same type codes as CreateTable.
        /// Existing columns are matched by upper-cased name and are never altered or dropped.
        /// Returns true if at least one column was added.
        /// </summary>
        static bool UpdateFields(SqliteConnection con, DataTableDef dt)
        {
            bool HasUpdates = false;

            List<string> LFields = new List<string>();
            using (SqliteCommand cmd = con.CreateCommand())
            {
                // table_info returns one row per existing column, with the column's name in its
                // name field.
                cmd.CommandText = "PRAGMA table_info(" + dt.Name + ")  ";
                SqliteDataReader r = cmd.ExecuteReader();
                while (r.Read())
                {
                    LFields.Add(r["Name"].ToString().ToUpper());
                }
            }
            foreach (var F in dt.Fields)
            {
                string colName = F.Name.ToUpper();
                if (LFields.IndexOf(colName) < 0)
                {

                    HasUpdates = true;
                    string sql = "ALTER TABLE \"main\".\"" + dt.Name + "\" ADD COLUMN \"" + F.Name + "\" ";
                    switch (F.Type)
                    {
                        case "I":
                            sql += "INTEGER";
                            break;
                        case "T":
                        case "D":
                            sql += "TEXT";
                            break;
                        case "B":
                            sql += "BOOL";
                            break;
                    }
                    using (SqliteCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }

                }
            }

            return HasUpdates;
        }
        /// <summary>
        /// Brings the schema in line with tableDefs inside one transaction: missing tables are
        /// created and existing ones gain missing columns. Names from sqlite_master and from the
        /// definitions are compared upper-cased.
        /// </summary>
        public static void UpdataDataDefinitions(SqliteConnection con, List<DataTableDef> tableDefs)
        {
            List<string> LTables = new List<string>();
            SqliteTransaction trans = null;
            bool AllDone = false;

            trans = con.BeginTransaction();

            using (SqliteCommand cmd = con.CreateCommand())
            {
                cmd.CommandText = "SELECT Name " +
                                  " FROM sqlite_master where type='table'   ";
                SqliteDataReader r = cmd.ExecuteReader();
                while (r.Read())
                {
                    LTables.Add(r["Name"].ToString().ToUpper());
                }
            }




            foreach (var Dt in tableDefs)
            {
                string tableName = Dt.Name.ToUpper();
                if (LTables.IndexOf(tableName) >= 0)
                {
                    bool DidUpdate = UpdateFields(con, Dt);
                    if (DidUpdate) { AllDone = true; }
                }
                else
                {
                    CreateTable(con, Dt);
                }
                // Set after every definition whichever branch ran, so Commit runs whenever
                // tableDefs is non-empty. With an empty list, no Commit is made.
                AllDone = true;
            }

            if (AllDone) { trans.Commit(); }



        }


        /// <summary>
        /// Reads the key ChangedDTime, or T_ChangedDTime when table "T" is given. Returns an empty
        /// string when no row exists.
        /// </summary>
        public static string GetDataBaseChangeTime(SqliteConnection conn, string table = "")
        {
            string sRet = "";
            string param = "ChangedDTime";
            if (table != "")
            {
                param = table + "_" + param;
            }
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT value " +
                                  "from Settings where parameter = @Parameter  ";
                cmd.Parameters.Add(new SqliteParameter("@Parameter", param));
                SqliteDataReader r = cmd.ExecuteReader();
                if (r.Read())
                {
                    sRet = r["Value"].ToString();
                }
            }
            return sRet;
        }


        /// <summary>
        /// Looks the key up first to choose between update and insert, so each key keeps a single
        /// Settings row.
        /// </summary>
        public static void SetDataBaseSetting(SqliteConnection conn, string key, string val)
        {


            bool Exists = false;
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT value " +
                                  "from Settings where parameter = @Parameter  ";
                cmd.Parameters.Add(new SqliteParameter("@Parameter", key));
                SqliteDataReader r = cmd.ExecuteReader();
                if (r.Read())
                {
                    Exists = true;
                }
            }

            using (SqliteCommand cmd = conn.CreateCommand())
            {
                if (Exists)
                {
                    cmd.CommandText = "update settings set Value = @Value where parameter = @Parameter  ";
                }
                else
                {
                    cmd.CommandText = "insert into  settings (Parameter,Value)  values (@Parameter,@Value)  ";
                }
                cmd.Parameters.Add(new SqliteParameter("@Parameter", key));
                cmd.Parameters.Add(new SqliteParameter("@Value", val));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns defVal only when no row matches. A matching row with an empty value gives an
        /// empty string.
        /// </summary>
        public static string GetDataBaseSetting(SqliteConnection conn, string key, string defVal)
        {
            string sRet = defVal;

            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT value " +
                                  "from Settings where parameter = @Parameter  ";
                cmd.Parameters.Add(new SqliteParameter("@Parameter", key));
                SqliteDataReader r = cmd.ExecuteReader();
                if (r.Read())
                {
                    sRet = r["Value"].ToString();
                }
            }

            return sRet;
        }




        /// <summary>
        /// Writes TimeStamp() into the change-time key. With a table, it also sets the table's
        /// _Posted flag to N and then calls itself without a table, which stamps the global key as
        /// well. For example, table "T" writes T_ChangedDTime, T_Posted = N and ChangedDTime.
        /// </summary>
        public static void SetDataBaseChangeTime(SqliteConnection conn, string table = "")
        {
            int n;
            string param = "ChangedDTime";
            string paramPosted = "";
            if (table != "")
            {
                param = table + "_" + param;
                paramPosted = table + "_Posted";
            }
            string sql = "";
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                // count(*) always returns one row, so sql is always chosen before the next command
                // runs.
                cmd.CommandText = "select count(*) as cnt from settings   where Parameter = @Parameter ";
                cmd.Parameters.Add(new SqliteParameter("@Parameter", param));
                SqliteDataReader r = cmd.ExecuteReader();
                if (r.Read())
                {
                    n = int.Parse(r["cnt"].ToString());
                    if (n == 0)
                    {
                        sql = "insert into Settings (Parameter,Value) values (@Parameter,@Value)";
                    }
                    else
                    {
                        sql = "update Settings set   Value = @Value where Parameter = @Parameter";
                    }
                }
            }
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.Parameters.Add(new SqliteParameter("@Parameter", param));
                cmd.Parameters.Add(new SqliteParameter("@Value", TimeStamp()));
                cmd.ExecuteNonQuery();
            }
            if (table != "")
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "select count(*) as cnt from settings   where Parameter = @Parameter ";
                    cmd.Parameters.Add(new SqliteParameter("@Parameter", paramPosted));
                    SqliteDataReader r = cmd.ExecuteReader();
                    if (r.Read())
                    {
                        n = int.Parse(r["cnt"].ToString());
                        if (n == 0)
                        {
                            sql = "insert into Settings (Parameter,Value) values (@Parameter,'N' )";
                        }
                        else
                        {
                            sql = "update Settings set   Value = 'N'  where Parameter = @Parameter";
                        }
                    }
                }
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.Add(new SqliteParameter("@Parameter", paramPosted));
                    cmd.ExecuteNonQuery();
                }
                SetDataBaseChangeTime(conn);
            }
        }


        #endregion

        private static string EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";

        private static readonly byte[] EncryptionSalt = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }; // placeholder salt

        /// <summary>
        /// Encrypts the UTF-16 bytes of inText with AES and returns the result as Base64. The key
        /// and IV both come from one PBKDF2 stream over EncryptionKey and EncryptionSalt: the key
        /// takes the first 32 bytes and the IV the next 16. The same text therefore always gives
        /// the same output.
        /// </summary>
        public static string EncryptString(string inText)
        {

            byte[] bytesBuff = System.Text.Encoding.Unicode.GetBytes(inText);
            using (var aes = System.Security.Cryptography.Aes.Create())
            {

                System.Security.Cryptography.Rfc2898DeriveBytes crypto = new System.Security.Cryptography.Rfc2898DeriveBytes(EncryptionKey,
                                                         EncryptionSalt);
                // The key must be taken before the IV, because the two GetBytes calls read
                // consecutive bytes, and DecryptString depends on the same order.
                aes.Key = crypto.GetBytes(32);
                aes.IV = crypto.GetBytes(16);
                using (System.IO.MemoryStream mStream = new System.IO.MemoryStream())
                {
                    using (System.Security.Cryptography.CryptoStream cStream = new System.Security.Cryptography.CryptoStream(mStream,
                        aes.CreateEncryptor(),
                        System.Security.Cryptography.CryptoStreamMode.Write))
                    {
                        cStream.Write(bytesBuff, 0, bytesBuff.Length);
                        // Closing flushes the final padded block into mStream before ToArray reads
                        // it.
                        cStream.Close();
                    }
                    inText = Convert.ToBase64String(mStream.ToArray());
                }
            }
            return inText;

        }

        public static string DecryptString(string cryptTxt)
        {
            // Turns spaces back into '+', since a '+' in Base64 text can arrive as a space after
            // form-style decoding.
            cryptTxt = cryptTxt.Replace(" ", "+");
            byte[] bytesBuff = Convert.FromBase64String(cryptTxt);
            using (var aes = System.Security.Cryptography.Aes.Create())
            {
                System.Security.Cryptography.Rfc2898DeriveBytes crypto = new System.Security.Cryptography.Rfc2898DeriveBytes(EncryptionKey,
                                                         EncryptionSalt);
                aes.Key = crypto.GetBytes(32);
                aes.IV = crypto.GetBytes(16);
                using (System.IO.MemoryStream mStream = new System.IO.MemoryStream())
                {
                    using (System.Security.Cryptography.CryptoStream cStream = new System.Security.Cryptography.CryptoStream(mStream,
                        aes.CreateDecryptor(),
                        System.Security.Cryptography.CryptoStreamMode.Write))
                    {
                        cStream.Write(bytesBuff, 0, bytesBuff.Length);
                        cStream.Close();
                    }
                    // Decodes as UTF-16 to match the encoding EncryptString used.
                    cryptTxt = System.Text.Encoding.Unicode.GetString(mStream.ToArray());
                }
            }


            return cryptTxt;

        }


        /// <summary>
        /// Equal strings match at once. Otherwise both are reduced by BaseDialagCharacters, so "Hi
        /// (aside) there" and "Hithere" match, while case differences still fail.
        /// </summary>
        public static bool SameDialog(string dlg1, string dlg2)
        {
            if (dlg1 == dlg2) { return true; }

           dlg1 = BaseDialagCharacters(dlg1);
           dlg2 = BaseDialagCharacters(dlg2);

            return (dlg1 == dlg2);
        }


        /// <summary>
        /// Drops whitespace and everything from '(' or '&lt;' through the next ')' or '&gt;',
        /// brackets included. Brackets do not nest: "a(b(c)d)e" becomes "ad)e", because the first
        /// closer ends the skipping. A closer with no opener is kept.
        /// </summary>
        static string BaseDialagCharacters(string dlg)
        {

            StringBuilder sb = new StringBuilder();

            char c;
            int i;
            bool JunkSpace = false;
            bool GetIt = true;
           
           for (i = 0; i < dlg.Length;i++)
            {
                c = dlg[i];
                GetIt = true;
                if ((c==Convert.ToChar("(")) || (c==Convert.ToChar("<")))
                {
                    JunkSpace = true;
                    GetIt = false;
                }
                if (char.IsWhiteSpace(c)) { GetIt = false; }
                if (JunkSpace) { GetIt = false; }
                if (GetIt) { sb.Append(c); }
                // This check comes after the append, so the closing bracket itself is still
                // skipped.
                if ((c==Convert.ToChar(")")) || (c==Convert.ToChar(">")))
                {
                    JunkSpace = false;
                }
            }

            return sb.ToString();
        }


    }
}
