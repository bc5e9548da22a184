// Stand-in replacement of the app's web service (ML_Service.svc) for local runs and tests.
// One method per call the app makes. Every answer is {"d":"<inner JSON>"} with string values only;
// the store is <root>/store.json plus the files under <root>/scripts, masters and uploads.

using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ScriptService
{
    /// <summary>The request body: a flat string map, keys read case-insensitively ("userId").</summary>
    public class Req : Dictionary<string, string>
    {
        public Req() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public new string this[string key] => TryGetValue(key, out string v) && v != null ? v : "";

        public static Req From(JsonElement root)
        {
            var q = new Req();
            foreach (JsonProperty p in root.EnumerateObject())
            {
                q.Add(p.Name, p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.ToString());
            }
            return q;
        }
    }

    public class User
    {
        public string Id { get; set; }
        public string Email { get; set; } = "";
        public string UserName { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public bool Coppa { get; set; }
        public string Salt { get; set; }
        public string Hash { get; set; }
        public List<string> AppIds { get; set; } = new();
    }

    public class ScriptRec
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string OwnerId { get; set; } = "";   // "" = personal script, else the production owner
        public string CreatorId { get; set; }
        public string Created { get; set; } = "";
        public string ScriptDTime { get; set; } = "";
        public string ProductionDTime { get; set; } = "";
        public List<string> Users { get; set; } = new();   // users granted access
    }

    public class MasterRec
    {
        public List<JsonObject> Contacts { get; set; } = new();
        public List<JsonObject> Events { get; set; } = new();
        public List<JsonObject> Options { get; set; }
        public string CloudDTime { get; set; } = "";
    }

    public class Store
    {
        public int NextUserId { get; set; } = 200001;
        public int NextContactId { get; set; } = 1;
        public List<User> Users { get; set; } = new();
        public Dictionary<string, ScriptRec> Scripts { get; set; } = new();
        public Dictionary<string, MasterRec> Masters { get; set; } = new();
    }

    public class Service
    {
        const string OK = "OK";
        static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        static readonly string[] DeveloperIds = "100006,100368,100018,103708,106136,100001,100002,100003,100004,100005,100016,333333".Split(',');
        static readonly string[] ProductionParams = { "Avatars", "CastCrew", "Rehearsals", "RehearsalNotes", "ToDo", "TechCues", "Meetings", "MeetingNotes", "Props", "Blocking", "PrivateScriptNotes" };

        readonly string root;
        readonly object gate = new();
        readonly Store db;

        public Service(string root)
        {
            this.root = root;
            Directory.CreateDirectory(root);
            string file = Path.Combine(root, "store.json");
            db = File.Exists(file) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(file)) : new Store();
        }

        public string Handle(string method, Req q)
        {
            var r = new Dictionary<string, string>();
            lock (gate)
            {
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} {method} UserID={q?["UserID"]}");
                try
                {
                    r["Result"] = q == null ? "Invalid request" : method switch
                    {
                        "BtsSignIn" => SignIn(q, r),
                        "CreateAccount" => CreateAccount(q, r, false),
                        "CreateCoppaAccount" => CreateAccount(q, r, true),
                        "GetListOfUserScripts" => ListScripts(q, r, false),
                        "GetListOfBtsScripts" => ListScripts(q, r, true),
                        "ApplyScriptActivationCodeML" => "Invalid activation code",
                        "DownloadMyLinesData" => Download(q, r),
                        "UploadScriptFile" => UploadScript(q, r),
                        "CreateNewProduction" => CreateProduction(q, r),
                        "MergeDeviceToCloud" => Merge(q, r),
                        "CopyDeviceFilesToCloud" => CopyFiles(q),
                        "GetExpirationInfo" => Expiration(r),
                        "RefreshServer" => Put(r, "StringVal", "N"),
                        "UploadPerformanceData" => Publish(q),
                        "UploadMasterDatabase" => UploadMaster(q),
                        "DownloadMasterDatabase" => DownloadMaster(q, r),
                        _ => "Unknown method " + method,
                    };
                    File.WriteAllText(Path.Combine(root, "store.json"), JsonSerializer.Serialize(db, Json));
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"{method} failed: {ex}");
                    r.Clear();
                    r["Result"] = "Server error: " + ex.Message;
                }
            }
            string inner = JsonSerializer.Serialize(r, Json);
            return JsonSerializer.Serialize(new Dictionary<string, string> { ["d"] = inner }, Json);
        }

        // ---------------------------------------------------------------- accounts

        string SignIn(Req q, Dictionary<string, string> r)
        {
            User u = FindUser(q["Email"]);
            if (u == null || !Convert.ToHexString(Hash(u.Salt, q["Password"])).Equals(u.Hash))
            {
                return "Invalid email or password";
            }
            if (q["AppID"] != "" && !u.AppIds.Contains(q["AppID"]))
            {
                u.AppIds.Add(q["AppID"]);
            }
            return Put(r, "StringVal", u.Id);
        }

        /// <summary>E-mail accounts are confirmed at once; COPPA accounts sign in with their user name.</summary>
        string CreateAccount(Req q, Dictionary<string, string> r, bool coppa)
        {
            string login = (coppa ? q["UserName"] : q["Email"]).Trim();
            if (coppa && !Regex.IsMatch(login, "^[A-Za-z0-9_-]{6,}$"))
            {
                return "The user name must have at least 6 letters, digits, '_' or '-'";
            }
            if (!coppa && !Regex.IsMatch(login, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            {
                return "Email address is not valid";
            }
            if (q["Password"].Length < 8)
            {
                return "Password must be at least 8 characters";
            }
            if (FindUser(login) != null)
            {
                return coppa ? "This user name is already taken" : "An account with this email already exists";
            }
            while (db.NextUserId < 200001 || DeveloperIds.Contains(db.NextUserId.ToString()))
            {
                db.NextUserId++;
            }
            var u = new User { Id = (db.NextUserId++).ToString(), Coppa = coppa, Salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)) };
            u.Hash = Convert.ToHexString(Hash(u.Salt, q["Password"]));
            if (coppa)
            {
                u.UserName = login;
            }
            else
            {
                u.Email = login;
                u.DisplayName = q["UserName"].Trim();
            }
            db.Users.Add(u);
            return Put(r, "StringVal", u.Id);
        }

        User FindUser(string login)
        {
            login = login.Trim();
            return login == "" ? null : db.Users.FirstOrDefault(u =>
                login.Equals(u.Email, StringComparison.OrdinalIgnoreCase) || login.Equals(u.UserName, StringComparison.OrdinalIgnoreCase));
        }

        static byte[] Hash(string salt, string password) => SHA256.HashData(Encoding.UTF8.GetBytes(salt + ":" + password));

        // ---------------------------------------------------------------- scripts

        string ListScripts(Req q, Dictionary<string, string> r, bool productionsOnly)
        {
            string uid = q["UserID"];
            var list = db.Scripts.Values
                .Where(s => CanSee(s, uid) && (!productionsOnly || s.OwnerId != ""))
                .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .Select(s => new Dictionary<string, string>
                {
                    ["ID"] = s.Id,
                    ["Name"] = s.Name ?? s.Id,
                    ["OwnerId"] = s.OwnerId,
                    ["ScriptUpdateDTime"] = new[] { s.Created, s.ScriptDTime, s.ProductionDTime }.Max(StringComparer.Ordinal),
                });
            return Put(r, "Scripts", JsonSerializer.Serialize(list, Json));
        }

        string Download(Req q, Dictionary<string, string> r)
        {
            string uid = q["MyLinesUserID"] != "" ? q["MyLinesUserID"] : q["UserID"];
            if (q["GetMaster"] == "Y")
            {
                PutFile(r, "MasterFile", MasterPath(q["UserID"]));
            }
            if (q["GetScript"] != "Y" && q["GetProduction"] != "Y" && q["GetScriptPersonal"] != "Y" && q["GetStages"] != "Y")
            {
                return OK;
            }
            db.Scripts.TryGetValue(q["ScriptID"], out ScriptRec s);
            if (s == null || !CanSee(s, uid))
            {
                return $"Script {q["ScriptID"]} was not found";
            }
            string dir = ScriptDir(s.Id);
            if (q["GetScript"] == "Y")
            {
                PutFile(r, "ScriptFile", Path.Combine(dir, "Script.sdb"));
            }
            if (q["GetScriptPersonal"] == "Y")
            {
                PutFile(r, "ScriptPersonalFile", Path.Combine(dir, "personal", Safe(uid) + ".txt"));
            }
            if (q["GetProduction"] == "Y")
            {
                PutFile(r, "ProductionFile", Path.Combine(dir, "Production.sdb"));
            }
            string stages = Path.Combine(dir, "stages");
            if (q["GetStages"] == "Y" && Directory.Exists(stages) && Directory.EnumerateFiles(stages).Any())
            {
                var files = Directory.GetFiles(stages).OrderBy(f => f, StringComparer.Ordinal).Select(f => new Dictionary<string, string>
                {
                    ["FileContents"] = Convert.ToBase64String(File.ReadAllBytes(f)),
                    ["FileName"] = Path.GetFileName(f),
                });
                r["StageFiles"] = JsonSerializer.Serialize(files, Json);
            }
            return OK;
        }

        /// <summary>A non-three-part ID becomes 000-&lt;user&gt;-&lt;name&gt;; a three-part one must already be here.</summary>
        string UploadScript(Req q, Dictionary<string, string> r)
        {
            string uid = q["UserID"];
            if (!IsUser(uid))
            {
                return "You must sign in first";
            }
            string local = q["ScriptID"].Trim();
            string id = local.Split('-').Length == 3 ? local : $"000-{Slug(uid)}-{Slug(local)}";
            db.Scripts.TryGetValue(id, out ScriptRec s);
            if (s != null && !CanSee(s, uid))
            {
                return $"Script {id} belongs to another user";
            }
            if (s == null && (q["FileSDB"] == "" || !IsSafeId(id)))
            {
                return q["FileSDB"] == "" ? $"Script {id} is not on the server" : $"Invalid script ID {id}";
            }
            s ??= AddScript(id, local, "", uid);
            if (q["FileSDB"] != "")
            {
                s.ScriptDTime = Now();
                s.Name = StoreScriptFile(s, q["FileSDB"]) ?? s.Name;
            }
            if (q["FileSupport"] != "")
            {
                Save(Path.Combine(ScriptDir(id), "personal", Safe(uid) + ".txt"), q["FileSupport"]);
            }
            return Put(r, "StringVal", id);
        }

        string CreateProduction(Req q, Dictionary<string, string> r)
        {
            string uid = q["UserID"], name = q["ProductionName"].Trim();
            if (!IsUser(uid) || name == "")
            {
                return !IsUser(uid) ? "You must sign in first" : "A production name is required";
            }
            string id = $"000-{Slug(uid)}-{Slug(name)}";
            for (int n = 2; db.Scripts.ContainsKey(id) || Directory.Exists(ScriptDir(id)); n++)
            {
                id = $"000-{Slug(uid)}-{Slug(name)}_{n}";
            }
            AddScript(id, name, uid, uid);
            return Put(r, "StringVal", id);
        }

        /// <summary>Publish: script, production and stages are stored under ScriptID, owned by the sender.</summary>
        string Publish(Req q)
        {
            string uid = q["UserID"], id = q["ScriptID"];
            db.Scripts.TryGetValue(id, out ScriptRec s);
            if (!IsUser(uid) || !IsSafeId(id) || (s != null && s.CreatorId != uid && s.OwnerId != uid))
            {
                return !IsUser(uid) ? "You must sign in first" : $"Script {id} cannot be published by this user";
            }
            s ??= AddScript(id, id, uid, uid);
            s.OwnerId = uid;
            if (q["ScriptSDB"] != "")
            {
                s.ScriptDTime = Now();
                s.Name = StoreScriptFile(s, q["ScriptSDB"]) ?? s.Name;
            }
            if (q["PerformanceSDB"] != "")
            {
                string path = Path.Combine(ScriptDir(id), "Production.sdb");
                Save(path, q["PerformanceSDB"]);
                s.ProductionDTime = NextStamp(s.ProductionDTime);
                SqliteFiles.NormaliseProduction(path, s.ProductionDTime);
            }
            string stages = Path.Combine(ScriptDir(id), "stages");
            if (Directory.Exists(stages))
            {
                Directory.Delete(stages, true);
            }
            foreach (JsonObject f in Rows(q["SupportFiles"]))
            {
                Save(Path.Combine(stages, Safe(Path.GetFileName(Str(f["FileName"])))), Str(f["FileContents"]));
            }
            foreach (string u in q["UsersToCopy"].Split(',').Select(x => x.Trim()))
            {
                Grant(s, u);
            }
            return OK;
        }

        // ---------------------------------------------------------------- production sync

        string Merge(Req q, Dictionary<string, string> r)
        {
            string uid = q["UserID"], id = q["ScriptID"];
            bool masterOnly = q["OtherInfo"] == "MasterOnly";
            db.Scripts.TryGetValue(id, out ScriptRec s);
            if (s == null || !CanSee(s, uid))
            {
                return $"Script {id} was not found";
            }
            string owner = s.OwnerId != "" ? s.OwnerId : s.CreatorId;   // the master the script belongs to
            if (!db.Masters.TryGetValue(owner, out MasterRec m))
            {
                db.Masters[owner] = m = new MasterRec();
            }
            bool masterChanged = MergeMaster(m, q, id);
            if (masterChanged || m.CloudDTime == "")
            {
                m.CloudDTime = Now();
            }
            foreach (string u in q["MyLinesIds"].Split(',').Select(x => x.Trim()))
            {
                Grant(s, u);
            }

            string dir = ScriptDir(id);
            if (q["Script"] != "")
            {
                s.ScriptDTime = q["ScriptDTime"] != "" ? q["ScriptDTime"] : Now();
                s.Name = StoreScriptFile(s, q["Script"]) ?? s.Name;
            }
            else if (string.CompareOrdinal(s.ScriptDTime, q["ScriptDTime"]) > 0)
            {
                PutFile(r, "ScriptFile", Path.Combine(dir, "Script.sdb"));
            }

            // Production rows only reach another device inside Production.sdb, so they are merged
            // into the server's copy, which goes back whenever it is newer than the device's.
            if (!masterOnly)
            {
                string path = Path.Combine(dir, "Production.sdb");
                string stamp = NextStamp(s.ProductionDTime);
                if (SqliteFiles.MergeProduction(path, ProductionParams.ToDictionary(p => p, p => q[p]), stamp))
                {
                    s.ProductionDTime = stamp;
                }
                if (string.CompareOrdinal(s.ProductionDTime, q["ProductionDTime"]) > 0)
                {
                    PutFile(r, "ProductionFile", path);
                }
            }

            var ds = new[] { "MasterCloudDTime=" + m.CloudDTime, "ScriptCloudDTime=" + s.ScriptDTime, "LastSyncCloudDTime=" + Now() };
            r["DataStrings"] = JsonSerializer.Serialize(ds, Json);
            var events = m.Events.Where(e => Str(e["ProductionId"]) == id).ToList();
            r["Contacts"] = m.Contacts.Count > 0 ? JsonSerializer.Serialize(m.Contacts, Json) : "";
            r["CalendarEvents"] = events.Count > 0 ? JsonSerializer.Serialize(events, Json) : "";
            r["MasterOptions"] = m.Options?.Count > 0 ? JsonSerializer.Serialize(m.Options, Json) : "";
            return OK;
        }

        /// <summary>Contacts upsert by ContactId (new ones get a number), events by (ProductionId, Id).</summary>
        bool MergeMaster(MasterRec m, Req q, string scriptId)
        {
            bool changed = false;
            foreach (JsonObject c in Rows(q["Contacts"]))
            {
                string cid = Str(c["ContactId"]);
                if (!int.TryParse(cid, out int n) || n <= 0)
                {
                    cid = (db.NextContactId++).ToString();
                    c["ContactId"] = cid;
                }
                db.NextContactId = Math.Max(db.NextContactId, int.Parse(cid) + 1);
                c["Posted"] = "Y";
                m.Contacts.RemoveAll(x => Str(x["ContactId"]) == cid);
                m.Contacts.Add(c);
                changed = true;
            }
            foreach (JsonObject e in Rows(q["CalEvents"]))
            {
                string pid = Str(e["ProductionId"]) != "" ? Str(e["ProductionId"]) : scriptId;
                int eid = (int)Num(e["Id"]);
                m.Events.RemoveAll(x => Str(x["ProductionId"]) == pid && Num(x["Id"]) == eid);
                changed = true;
                if (Str(e["Deleted"]) == "Y")
                {
                    continue;
                }
                if (eid <= 0)
                {
                    // New events carry local ids <= 0; the device's calendar needs one id per owner.
                    eid = (int)m.Events.Select(x => Num(x["Id"])).Append(0).Max() + 1;
                }
                e["Id"] = eid;
                e["ProductionId"] = pid;
                e["Posted"] = "Y";
                m.Events.Add(e);
            }
            if (q["MasterOptions"] != "")
            {
                m.Options = Rows(q["MasterOptions"]).ToList();
                changed = true;
            }
            return changed;
        }

        // ---------------------------------------------------------------- support, licence, master blob

        string CopyFiles(Req q)
        {
            string dir = Path.Combine(root, "uploads", Safe(q["UserID"]), DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            for (int n = 2; Directory.Exists(dir); n++)
            {
                dir = Path.Combine(root, "uploads", Safe(q["UserID"]), DateTime.Now.ToString("yyyyMMdd-HHmmss") + "_" + n);
            }
            Directory.CreateDirectory(dir);
            foreach (JsonObject f in Rows(q["EncodedFileList"]))
            {
                var parts = Str(f["FileName"]).Split('/', '\\').Where(p => p != "" && p != "." && p != "..").Select(Safe).ToArray();
                if (parts.Length > 0)
                {
                    Save(Path.Combine(dir, Path.Combine(parts)), Str(f["FileContents"]));
                }
            }
            return OK;
        }

        /// <summary>Licences are not served here: everything reads as expired yesterday.</summary>
        static string Expiration(Dictionary<string, string> r)
        {
            string yesterday = NewYork().AddDays(-1).ToString("yyyy-MM-dd");
            var ds = new[] { "StageProExpirationDate:" + yesterday, "ProductionSubscription:N", "ProductionExpirationDate:" + yesterday };
            return Put(r, "DataStrings", JsonSerializer.Serialize(ds, Json));
        }

        string UploadMaster(Req q)
        {
            if (!IsUser(q["UserID"]) || q["MasterSDB"] == "")
            {
                return !IsUser(q["UserID"]) ? "You must sign in first" : "No master database was sent";
            }
            Save(MasterPath(q["UserID"]), q["MasterSDB"]);
            return OK;
        }

        string DownloadMaster(Req q, Dictionary<string, string> r)
        {
            string path = MasterPath(q["UserID"]);
            return Put(r, "Base64String", File.Exists(path) ? Convert.ToBase64String(File.ReadAllBytes(path)) : "");
        }

        // ---------------------------------------------------------------- helpers

        ScriptRec AddScript(string id, string name, string owner, string creator)
        {
            var s = new ScriptRec { Id = id, Name = name, OwnerId = owner, CreatorId = creator, Created = Now() };
            db.Scripts[id] = s;
            Directory.CreateDirectory(ScriptDir(id));
            return s;
        }

        /// <summary>Stores Script.sdb stamped with the script's cloud time; returns its Title, if any.</summary>
        string StoreScriptFile(ScriptRec s, string base64)
        {
            string path = Path.Combine(ScriptDir(s.Id), "Script.sdb");
            Save(path, base64);
            return SqliteFiles.StampScript(path, s.ScriptDTime);
        }

        static bool CanSee(ScriptRec s, string uid) => uid != "" && (s.CreatorId == uid || s.OwnerId == uid || s.Users.Contains(uid));

        static void Grant(ScriptRec s, string uid)
        {
            if (long.TryParse(uid, out long n) && n > 0 && !s.Users.Contains(uid))
            {
                s.Users.Add(uid);
            }
        }

        static bool IsUser(string uid) => uid != "" && uid != "~";

        static bool IsSafeId(string id) => Regex.IsMatch(id, "^[A-Za-z0-9_][A-Za-z0-9_. -]*$");

        static string Safe(string name)
        {
            string s = Regex.Replace(name, "[^A-Za-z0-9_. -]", "_").Trim().TrimStart('.');
            return s == "" ? "_" : s;
        }

        static string Slug(string name)
        {
            string s = Regex.Replace(name.Trim(), "[^A-Za-z0-9_]", "_");
            return s == "" ? "_" : s;
        }

        string ScriptDir(string id) => Path.Combine(root, "scripts", Safe(id));

        string MasterPath(string uid) => Path.Combine(root, "masters", Safe(uid) + ".sdb");

        static void Save(string path, string base64)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Convert.FromBase64String(base64));
        }

        static void PutFile(Dictionary<string, string> r, string key, string path)
        {
            if (File.Exists(path))
            {
                r[key] = Convert.ToBase64String(File.ReadAllBytes(path));
            }
        }

        static string Put(Dictionary<string, string> r, string key, string value)
        {
            r[key] = value;
            return OK;
        }

        /// <summary>The JSON objects of a list sent as JSON text; "" or anything else gives none.</summary>
        static IEnumerable<JsonObject> Rows(string json)
        {
            if (string.IsNullOrWhiteSpace(json) || !json.TrimStart().StartsWith("["))
            {
                return Enumerable.Empty<JsonObject>();
            }
            return JsonNode.Parse(json).AsArray().OfType<JsonObject>().Select(o => (JsonObject)o.DeepClone()).ToList();
        }

        static string Str(JsonNode n) => n == null ? "" : n.ToString();

        static long Num(JsonNode n) => long.TryParse(Str(n), out long v) ? v : 0;

        /// <summary>The app stamps times in New York time as yyyy-MM-dd HH:mm:ss and compares them as text.</summary>
        static DateTime NewYork()
        {
            try
            {
                return TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "America/New_York");
            }
            catch (TimeZoneNotFoundException)
            {
                return DateTime.Now;
            }
        }

        static string Now() => NewYork().ToString("yyyy-MM-dd HH:mm:ss");

        /// <summary>Now, or one second past the previous stamp, so that each change compares as newer.</summary>
        static string NextStamp(string previous)
        {
            string now = Now();
            if (string.CompareOrdinal(now, previous) > 0)
            {
                return now;
            }
            return DateTime.ParseExact(previous, "yyyy-MM-dd HH:mm:ss", null).AddSeconds(1).ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}
