/*
 * Wraps one SQLite connection to the database file at PathSDB. It opens and closes that file, runs
 * a transaction, creates or extends tables from a list of table definitions, and keeps key/value
 * rows in a Settings table. The schema and Settings methods use the current Connection without
 * opening it, so OpenDb must run before them and CloseDb after; TruncateTable opens and closes on
 * its own. Change times are Settings rows named ChangedDTime or <table>_ChangedDTime, and stamping
 * a table also resets its <table>_Posted flag and refreshes the global time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Data.Sqlite;

namespace Theatre
{
	/// <summary>
	/// One column of a table definition; the constructor defaults describe an unnamed, non-key text
	/// column.
	/// </summary>
	public class TableField
	{
		public string Name;
		//type is a single char  T for text, I for int, B for bool, D for date time
		public string Type;
		//Y or N
		public string Primary;
		public TableField()
		{
			Name = "";
			Type = "T";
			Primary = "N";
		}
	}
	/// <summary>
	/// A table name and its ordered columns, read by CreateTable and UpdateFields to build SQL.
	/// </summary>
	public class DataTableDef
	{
		public string Name;
		public List<TableField> Fields;
		public DataTableDef()
		{
			Name = "";
			Fields = new List<TableField>();
		}
	}

	public  class SqliteBase
	{
		/// <summary>
		/// Read by UpdataDataDefinitions and never created here, so it must be filled before that
		/// call.
		/// </summary>
		public List<DataTableDef> TableDefinitions;
		public string PathSDB = "";

		/// <summary>
		/// Set by OpenDb, which creates a new connection object in its place on every call.
		/// </summary>
		private SqliteConnection Connection;
		private SqliteTransaction transaction;

		public string CloudDTime = "";
		/// <summary>
		/// Cleared by OpenDb and set to the exception message when TruncateTable fails.
		/// </summary>
		public string DB_Error = "";

		public SqliteBase()
		{
			
		}
		public void OpenDb()
		{
			DB_Error = "";
			Connection= new SqliteConnection("Data Source=" + PathSDB);
			Connection.Open();
		}
		public void CloseDb()
		{
			// The reference is dropped without committing, so work done since BeginTransaction is
			// not committed by this call.
			transaction = null;
			Connection.Close();

		}
		public void BeginTransaction()
		{
			transaction = Connection.BeginTransaction();
		}
		/// <summary>
		/// Requires a prior BeginTransaction; otherwise transaction is null and Commit throws.
		/// </summary>
		public void CommitTransaction()
		{
			transaction.Commit();
			transaction = null;
		}
		public SqliteCommand CreateCommand()
		{
			return Connection.CreateCommand();
		}
		/// <summary>
		/// Deletes every row of one table as a self-contained unit: it opens its own connection,
		/// deletes and stamps the change time in one transaction, then closes. Errors are caught
		/// and not rethrown, so callers must check DB_Error.
		/// </summary>
		public void TruncateTable(string table)
		{
			try
			{
				OpenDb();
				BeginTransaction();
				using (SqliteCommand cmd = CreateCommand())
				{
					// Embedded double quotes are doubled so the name stays one quoted identifier:
					// a table named a"b becomes "a""b".
					cmd.CommandText = "delete from \"" + table.Replace("\"", "\"\"") + "\"";
					cmd.ExecuteNonQuery();
				}
				// No table name is passed, so only the global ChangedDTime row is stamped.
				SetDataBaseChangeTime();
				CommitTransaction();
				CloseDb();
			}
			catch (Exception ex)
			{
				// On failure the transaction is never committed, and the connection is still
				// closed.
				DB_Error = ex.Message;
				System.Console.WriteLine("Error: " + ex.Message);
				CloseDb();

			}

		}
		/// <summary>
		/// Reads a column as an int through its text form: " 42 " gives 42, while an empty value,
		/// DBNull or "abc" gives defVal.
		/// </summary>
		public int GetIntField(SqliteDataReader r, string field, int defVal = 0)
		{
			int res = defVal;
			string sVal = r[field].ToString().Trim();
			if (sVal != "")
			{
				int resTmp = 0;
				if (!int.TryParse(sVal,out resTmp))
				{
					resTmp = defVal;
				}
				res = resTmp;
			}
			return res;
		}

		/// <summary>
		/// Builds and runs CREATE TABLE from a definition. Example: table Show with Id (I, Primary
		/// Y) and Title (T) gives CREATE TABLE "Show" ("Id"  INTEGER PRIMARY KEY  AUTOINCREMENT
		/// NOT NULL , "Title"  TEXT). A type letter other than I, D, T or B adds no type.
		/// </summary>
		private void CreateTable(Theatre.DataTableDef dt)
		{
			string sql = "";

			// Build the table create sxql statement
			sql = "CREATE TABLE \"" + dt.Name + "\" (";
			int j = 0;
			foreach (var f in dt.Fields)
			{
				if (j > 0)
				{
					sql += " , ";
				}
				sql += "\"" + f.Name + "\" ";
				switch (f.Type)
				{
					case  "I":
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
				// SQLite accepts AUTOINCREMENT only on an INTEGER PRIMARY KEY, so a primary field
				// needs Type I.
				if (f.Primary == "Y")
				{
					sql += " PRIMARY KEY  AUTOINCREMENT  NOT NULL";
				}
				j += 1;
			}
			sql += ")";

			using (SqliteCommand cmd = Connection.CreateCommand())
			{
				cmd.CommandText = sql;
				cmd.ExecuteNonQuery();
			}
		}
		/// <summary>
		/// Adds the columns the definition has but the existing table lacks. Existing columns are
		/// never dropped or retyped. Returns true if at least one ALTER TABLE ran.
		/// </summary>
		private bool UpdateFields(DataTableDef dt)
		{

			bool bUpdgated = false;
			List<string> sFields = new List<string>();
			string sField;
			string sql;
			string sType;

			SqliteDataReader r;

			using (SqliteCommand cmd = Connection.CreateCommand())
			{
				cmd.CommandText = "PRAGMA table_info(" + dt.Name + ")  ";
				r = cmd.ExecuteReader();
				while (r.Read())
				{
					sFields.Add( r["Name"].ToString().ToUpper());
				}
			}
			foreach (var f in dt.Fields)
			{
				sField = f.Name.ToUpper();
				if (sFields.IndexOf(sField)<0)
				{
					//Field not found, add the field 
					bUpdgated = true;
					sql = "ALTER TABLE \"main\".\"" + dt.Name + "\" ADD COLUMN \"" + f.Name + "\" ";
					sType = f.Type;
					switch (sType)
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
					using (SqliteCommand cmd = Connection.CreateCommand())
					{
						cmd.CommandText = sql;
						cmd.ExecuteNonQuery();
					}
				}

			}
			return bUpdgated;
		}
		/// <summary>
		/// Brings the schema in line with TableDefinitions inside one transaction: missing tables
		/// are created and existing ones get missing columns. It needs a connection opened by
		/// OpenDb. It uses a local transaction, not the field, so CommitTransaction does not apply
		/// here.
		/// </summary>
		public void UpdataDataDefinitions()
		{
			List<string> TableNames = new List<string>();
			SqliteTransaction transaction = null;
			bool updgated = false;
			transaction = Connection.BeginTransaction();

			using (SqliteCommand cmd = Connection.CreateCommand())
			{
				// Names are upper-cased so a definition named shows matches an existing SHOWS
				// table.
				cmd.CommandText = "SELECT Name  FROM sqlite_master where type='table'   ";
				SqliteDataReader r = cmd.ExecuteReader();
				while (r.Read())
				{
					TableNames.Add(r["Name"].ToString().ToUpper());
				}
			}
			string sName;
			foreach (var dt in TableDefinitions)
			{
				sName = dt.Name.ToUpper();
				if (TableNames.IndexOf(sName)>= 0)
				{
					//Table exists
					bool updgtedFields = UpdateFields(dt);
					if (updgtedFields)
					{
						updgated = true;
					}

				}
				else
				{
					//create the table
					CreateTable(dt);
				}

				updgated = true;
			}

			if (updgated)
			{
				transaction.Commit();
			}
		}
		/// <summary>
		/// Reads a change time from Settings. With no argument it reads ChangedDTime; with table
		/// "Cast" it reads Cast_ChangedDTime. It returns "" when the row is absent.
		/// </summary>
		public string GetDataBaseChangeTime(string table="")
		{
			string res = "";
			string sParam = "ChangedDTime";
			if (table != "")
			{
				sParam = table + "_" + sParam;
			}
			using (SqliteCommand cmd = Connection.CreateCommand())
			{
				cmd.CommandText = "SELECT value from Settings where parameter = @Parameter  ";
				cmd.Parameters.Add(new SqliteParameter("@Parameter", sParam));
				SqliteDataReader r = cmd.ExecuteReader();
				if (r.Read())
				{
					res = r["Value"].ToString();
				}
			}

			return res;
		}
		/// <summary>
		/// Writes one Settings row. A lookup first decides between UPDATE and INSERT, so repeated
		/// calls update the same row rather than adding new ones.
		/// </summary>
		public void SetDataBaseSetting(string key,string val)
		{
			bool updgated = false;
			using (SqliteCommand cmd = Connection.CreateCommand())
			{
				cmd.CommandText = "SELECT value from Settings where parameter = @Parameter  ";
				cmd.Parameters.Add(new SqliteParameter("@Parameter", key));
				SqliteDataReader r = cmd.ExecuteReader();
				if (r.Read())
				{
					updgated = true;
				}
			}


			using (SqliteCommand cmd = Connection.CreateCommand())
			{
				if (updgated)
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
		/// Returns the stored Value text for key, or defVal when no row exists; a stored NULL gives
		/// "" rather than defVal.
		/// </summary>
		public string GetDataBaseSetting(string key,string defVal)
		{
			string res = defVal;
			using (SqliteCommand cmd = Connection.CreateCommand())
			{
				cmd.CommandText = "SELECT value from Settings where parameter = @Parameter  ";
				cmd.Parameters.Add(new SqliteParameter("@Parameter", key));
				SqliteDataReader r = cmd.ExecuteReader();
				if (r.Read())
				{
					res = r["Value"].ToString();
				}
			}
			return res;
		}

		/// <summary>
		/// Stamps the time from Utils.TimeStamp. For table "Cast" it writes Cast_ChangedDTime, sets
		/// Cast_Posted to N, then calls itself with no table to stamp ChangedDTime too. That inner
		/// call skips the table branch, so the recursion stops after one level.
		/// </summary>
		public void SetDataBaseChangeTime(string table="")
		{
			int iCnt;
			string sParam = "ChangedDTime";
			string sParamPosted = "";
			if (table != "")
			{
				sParam = table + "_" + sParam;
				sParamPosted = table + "_Posted";
			}
			string sql="";
			using (SqliteCommand cmd = Connection.CreateCommand())
			{
				cmd.CommandText = "select count(*) as cnt from settings   where Parameter = @Parameter ";
				cmd.Parameters.Add(new Mono.Data.Sqlite.SqliteParameter("@Parameter", sParam));
				SqliteDataReader r = cmd.ExecuteReader();
				if (r.Read())
				{
					// count(*) always yields one row, so sql is always set here: a count of 0
					// picks INSERT, anything else picks UPDATE.
					iCnt = int.Parse(r["cnt"].ToString());
					if (iCnt == 0)
					{
						sql = "insert into Settings (Parameter,Value) values (@Parameter,@Value)";
					}
					else
					{
						sql = "update Settings set   Value = @Value where Parameter = @Parameter";
					}
				}

			}
			using (SqliteCommand cmd = Connection.CreateCommand())
			{
				cmd.CommandText = sql;
				cmd.Parameters.Add(new Mono.Data.Sqlite.SqliteParameter("@Parameter", sParam));
				cmd.Parameters.Add(new Mono.Data.Sqlite.SqliteParameter("@Value", Utils.TimeStamp()));
				cmd.ExecuteNonQuery();
			}
			if (table != "")
			{
				using (SqliteCommand cmd = Connection.CreateCommand())
				{
					cmd.CommandText = "select count(*) as cnt from settings   where Parameter = @Parameter ";
					cmd.Parameters.Add(new Mono.Data.Sqlite.SqliteParameter("@Parameter", sParamPosted));
					SqliteDataReader r = cmd.ExecuteReader();
					if (r.Read())
					{
						iCnt = int.Parse(r["cnt"].ToString());
						if (iCnt == 0)
						{
							sql = "insert into Settings (Parameter,Value) values (@Parameter,'N' )";
						}
						else
						{
							sql = "update Settings set   Value = 'N'  where Parameter = @Parameter";
						}
					}

				}
				using (SqliteCommand cmd = Connection.CreateCommand())
				{
					cmd.CommandText = sql;
					cmd.Parameters.Add(new Mono.Data.Sqlite.SqliteParameter("@Parameter", sParamPosted));
					cmd.ExecuteNonQuery();
				}
				SetDataBaseChangeTime();
			}
		}

	}
}
