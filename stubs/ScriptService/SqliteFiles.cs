// Stand-in replacement of the app's web service (ML_Service.svc) for local runs and tests.
// The SQLite side: merges the production rows a device sends into the server's Production.sdb,
// laid out as the app's ProductionData reads it, and stamps the Script.sdb files it stores.

using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace ScriptService
{
    public static class SqliteFiles
    {
        // Production.sdb tables as in ProductionData.SetupTableDefinitions: table, columns
        // ("name:P" integer primary key, ":I" integer, ":B" bool, else text), the MergeDeviceToCloud
        // parameter that carries its rows, and the upsert keys ("*": sent whole and replaced).
        // Cues are keyed by line because the app rewrites all cues of a line at once, and meeting
        // notes by (MeetingNum, CreatedDTime) because their table has no id.
        static readonly string[][] Tables =
        {
            new[] { "Avatars", "id:P,Name,Role", "Avatars", "*" },
            new[] { "CastCrew", "id:P,ContactId:I,Role,CastMember:B,CrewMember:B,SignIn:B", "CastCrew", "*" },
            new[] { "RehearsalNotes", "id:P,RehNum:I,CreatedDTime,LineId:I,Type,Roles,Note,ChangedDTime,Posted,ChangedById,CreatedById", "RehearsalNotes", "id" },
            new[] { "Rehearsals", "id:P,RehNum:I,CreatedDTime,Name", "Rehearsals", "*" },
            new[] { "ToDoItems", "id:P,CreatedDTime,ChangedDTime,CompletedDTime,RequiredDTime,CreatedById,ChangedById,ChangedByIdSub,ResponsibleId,ResponsibleName,Note,Completed,Posted,Category", "ToDo", "id" },
            new[] { "Cues", "id:P,CreatedDTime,CreatedById,LineId:I,CharPos:I,CueLineId,Details,Deleted,Posted,ChangedDTime,ChangedById", "TechCues", "LineId" },
            new[] { "Blocking", "id:P,CreatedDTime,CreatedById,LineId:I,Stage,Positions,Deleted,Posted,ChangedDTime,ChangedById", "Blocking", "LineId" },
            new[] { "PrivateScriptNotes", "LineId:I,PrivateNote,CreatedDTime,CreatedById,Deleted,Posted,ChangedDTime,ChangedById", "PrivateScriptNotes", "LineId" },
            new[] { "Settings", "Parameter,Value", "", "" },
            new[] { "Meetings", "MeetingNum:I,Name,CreatedDTime,CreatedById,Posted", "Meetings", "MeetingNum" },
            new[] { "MeetingNotes", "MeetingNum:I,Type,CreatedDTime,CreatedById,Note,Posted,ChangedById,ChangedDTime", "MeetingNotes", "MeetingNum,CreatedDTime" },
            new[] { "Props", "Id:P,Name,Quantity:I,Type,Scenes,HomeLocation,Get,Buy,Make,Completed,Comment,Posted,CreatedDTime,CreatedById,ChangedById,ChangedDTime", "Props", "Id" },
        };

        // Column name -> field name of the app's JSON objects where the two differ.
        static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
        {
            ["CastMember"] = "IsCastMember", ["CrewMember"] = "IsCrewMember", ["SignIn"] = "IsSignIn", ["Roles"] = "RoleList", ["id"] = "xId",
        };

        /// <summary>
        /// Upserts the sent rows (creating the file when there are any); returns true when it
        /// changed, and then stamps it (rows Posted='Y', CloudDTime = stamp) so the device clears its flags.
        /// </summary>
        public static bool MergeProduction(string path, Dictionary<string, string> sent, string stamp)
        {
            if (!File.Exists(path) && sent.Values.All(v => string.IsNullOrWhiteSpace(v) || v.Trim() == "[]"))
            {
                return false;
            }
            bool changed = false;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var c = Open(path);
            EnsureSchema(c);
            Exec(c, "BEGIN");
            foreach (string[] t in Tables.Where(t => t[2] != ""))
            {
                changed |= MergeTable(c, t, sent[t[2]]);
            }
            if (changed)
            {
                Finish(c, stamp);
            }
            Exec(c, "COMMIT");
            return changed;
        }

        /// <summary>A Production.sdb uploaded whole: bring it to the app's layout and stamp it.</summary>
        public static void NormaliseProduction(string path, string stamp)
        {
            using var c = Open(path);
            EnsureSchema(c);
            Finish(c, stamp);
        }

        /// <summary>Marks a stored Script.sdb as in step with the cloud; returns its Title, or null.</summary>
        public static string StampScript(string path, string stamp)
        {
            try
            {
                using var c = Open(path);
                SetSetting(c, "CloudDTime", stamp);
                SetSetting(c, "ChangedDTime", "");
                using var cmd = Command(c, "SELECT Value FROM Settings WHERE Parameter = 'Title'");
                object title = cmd.ExecuteScalar();
                return string.IsNullOrWhiteSpace(title?.ToString()) ? null : title.ToString().Trim();
            }
            catch (SqliteException ex)
            {
                Console.WriteLine($"{path}: not a script database ({ex.Message})");
                return null;
            }
        }

        static bool MergeTable(SqliteConnection c, string[] t, string json)
        {
            if (string.IsNullOrWhiteSpace(json) || !json.TrimStart().StartsWith("["))
            {
                return false;
            }
            var rows = JsonNode.Parse(json).AsArray().OfType<JsonObject>().ToList();
            bool whole = t[3] == "*";
            if (!whole && rows.Count == 0)
            {
                return false;
            }
            var cols = Columns(t[1]);
            string[] keys = whole ? Array.Empty<string>() : t[3].Split(',');
            // Deletes first, then inserts, so a line's cues are replaced by the set just sent.
            if (whole)
            {
                Exec(c, $"DELETE FROM \"{t[0]}\"");
            }
            foreach (JsonObject row in whole ? new List<JsonObject>() : rows)
            {
                string where = string.Join(" AND ", keys.Select((k, i) => $"\"{k}\" = $p{i}"));
                Exec(c, $"DELETE FROM \"{t[0]}\" WHERE {where}", keys.Select(k => Value(row, k, "")).ToArray());
            }
            string insert = $"INSERT OR REPLACE INTO \"{t[0]}\" ({string.Join(", ", cols.Select(x => $"\"{x.Name}\""))}) "
                + $"VALUES ({string.Join(", ", cols.Select((x, i) => "$p" + i))})";
            foreach (JsonObject row in rows.Where(r => Field(r, "Deleted")?.ToString() != "Y" && Field(r, "IsDeleted")?.ToString() != "true"))
            {
                Exec(c, insert, cols.Select(x => x.Name == "Posted" ? "Y" : Value(row, x.Name, x.Type)).ToArray());
            }
            return true;
        }

        /// <summary>Creates missing tables and adds missing columns, as the app's UpdataDataDefinitions.</summary>
        static void EnsureSchema(SqliteConnection c)
        {
            foreach (string[] t in Tables)
            {
                var cols = Columns(t[1]);
                Exec(c, $"CREATE TABLE IF NOT EXISTS \"{t[0]}\" ({string.Join(", ", cols.Select(x => $"\"{x.Name}\" {SqlType(x.Type, true)}"))})");
                var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var cmd = Command(c, $"PRAGMA table_info(\"{t[0]}\")"))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        have.Add(r.GetString(1));
                    }
                }
                foreach (var x in cols.Where(x => !have.Contains(x.Name)))
                {
                    Exec(c, $"ALTER TABLE \"{t[0]}\" ADD COLUMN \"{x.Name}\" {SqlType(x.Type, false)}");
                }
            }
        }

        static void Finish(SqliteConnection c, string stamp)
        {
            foreach (string[] t in Tables.Where(t => Columns(t[1]).Any(x => x.Name == "Posted")))
            {
                Exec(c, $"UPDATE \"{t[0]}\" SET Posted = 'Y' WHERE Posted IS NOT 'Y'");
            }
            Exec(c, "UPDATE Settings SET Value = 'Y' WHERE Parameter LIKE '%\\_Posted' ESCAPE '\\'");
            SetSetting(c, "CloudDTime", stamp);
            SetSetting(c, "LastSyncCloudDTime", stamp);
        }

        static void SetSetting(SqliteConnection c, string key, string value)
        {
            if (Exec(c, "UPDATE Settings SET Value = $p0 WHERE Parameter = $p1", value, key) == 0)
            {
                Exec(c, "INSERT INTO Settings (Parameter, Value) VALUES ($p1, $p0)", value, key);
            }
        }

        /// <summary>A JSON value as SQLite wants it: bools as 1/0 (the app's Mono provider reads BOOL columns
        /// back as True/False), lists joined with ",", and ids &lt;= 0 left for the table to number.</summary>
        static object Value(JsonObject row, string column, string type)
        {
            JsonNode n = Field(row, column) ?? (Aliases.TryGetValue(column, out string alias) ? Field(row, alias) : null);
            object v = n switch
            {
                null => null,
                JsonArray a => string.Join(",", a.Select(x => x?.ToString())),
                JsonValue j when j.TryGetValue(out bool b) => b ? 1L : 0L,
                JsonValue j when j.TryGetValue(out long l) => l,
                JsonValue j when j.TryGetValue(out double d) => d,
                _ => n.ToString(),
            };
            return type == "P" && v is long id && id <= 0 ? null : v;
        }

        static JsonNode Field(JsonObject row, string name) => row.FirstOrDefault(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

        static List<(string Name, string Type)> Columns(string spec) =>
            spec.Split(',').Select(s => s.Split(':')).Select(p => (p[0], p.Length > 1 ? p[1] : "T")).ToList();

        static string SqlType(string type, bool create) => type switch
        {
            "P" => create ? "INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL" : "INTEGER",
            "I" => "INTEGER",
            "B" => "BOOL",
            _ => "TEXT",
        };

        static SqliteConnection Open(string path)
        {
            var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
            c.Open();
            return c;
        }

        static int Exec(SqliteConnection c, string sql, params object[] values)
        {
            using var cmd = Command(c, sql, values);
            return cmd.ExecuteNonQuery();
        }

        static SqliteCommand Command(SqliteConnection c, string sql, params object[] values)
        {
            var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                cmd.Parameters.AddWithValue("$p" + i, values[i] ?? DBNull.Value);
            }
            return cmd;
        }
    }
}
