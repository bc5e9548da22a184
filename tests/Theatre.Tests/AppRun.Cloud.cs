using System.Collections.Generic;
using System.Linq;
using Mono.Data.Sqlite;
using Xamarin.Forms;

namespace Theatre.Tests
{
    public partial class AppRun
    {
        /// <summary>
        /// Manage Scripts: taps the script's row, then Upload; returns the alert that follows.
        /// </summary>
        public string UploadScript(string id)
        {
            Open("mnuScriptMaint");
            ListView list = Find<ListView>(On<SelectScriptPage>()).First();
            list.SelectedItem = ((IEnumerable<AvailScriptInfo>)list.ItemsSource).Single(s => s.ID == id);
            Tap("Upload");
            return Answer("OK");
        }

        /// <summary>
        /// Opens Download Script and waits for the service's list of scripts.
        /// </summary>
        public List<ScriptInfo> DownloadList(out ListView list)
        {
            Open("mnuDownload");
            ListView view = list = Find<ListView>(On<DownloadScriptPage>()).First();
            Until(() => view.ItemsSource != null);
            return (List<ScriptInfo>)view.ItemsSource;
        }

        /// <summary>
        /// The first value of a query on a SQLite file, opened read-only.
        /// </summary>
        public static string Scalar(string path, string sql)
        {
            using (SqliteConnection db = new SqliteConnection("Data Source=" + path + ";Read Only=True"))
            {
                db.Open();
                using (SqliteCommand cmd = new SqliteCommand(sql, db))
                    return cmd.ExecuteScalar()?.ToString();
            }
        }
    }
}
