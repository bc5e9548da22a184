using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using AndroidHost;
using Xamarin.Forms;

namespace Theatre.Tests
{
    /// <summary>
    /// Helpers of the MyLines job tests: a hand-made script, its rows, and the calls the
    /// script page's JavaScript makes.
    /// </summary>
    public partial class AppRun
    {
        /// <summary>
        /// Writes HOME/Documents/id/Script.sdb: one scene, a direction, then dialogue lines taking
        /// turns between HAMLET and HORATIO ("To be (pauses) or not to be N." / "My lord [bows] N?"),
        /// and the script's ScriptData.txt lines when given.
        /// </summary>
        public static void MakeScript(string id, int dialogue = 4, bool iiap = true, params string[] scriptData)
        {
            string folder = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Documents", id);
            Directory.CreateDirectory(folder);
            if (scriptData.Length > 0)
                File.WriteAllLines(Path.Combine(folder, "ScriptData.txt"), scriptData);
            using (SqliteConnection db = new SqliteConnection("Data Source=" + Path.Combine(folder, "Script.sdb")))
            {
                db.Open();
                Sql(db, "CREATE TABLE Lines(id INTEGER PRIMARY KEY AUTOINCREMENT, SequenceNum INTEGER, LineType TEXT, Character TEXT, Line TEXT);" +
                    "CREATE TABLE Characters(id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, CharType TEXT);" +
                    "CREATE TABLE Settings(Parameter TEXT, Value TEXT);" +
                    "INSERT INTO Settings VALUES('Title','Test Play');" +
                    "INSERT INTO Characters(Name,CharType) VALUES('HAMLET',''),('HORATIO','');" +
                    "INSERT INTO Lines(SequenceNum,LineType,Character,Line) VALUES(1000,'S','ACT_SCENE','Act 1 Scene 1'),(2000,'D','SD','Enter HAMLET.');");
                if (iiap)
                    Sql(db, "INSERT INTO Settings VALUES('iiap','Y')");
                for (int i = 1; i <= dialogue; i++)
                {
                    SqliteCommand cmd = new SqliteCommand("INSERT INTO Lines(SequenceNum,LineType,Character,Line) VALUES(@s,'L',@c,@l)", db);
                    cmd.Parameters.AddWithValue("@s", 2000 + i * 1000);
                    cmd.Parameters.AddWithValue("@c", i % 2 == 1 ? "HAMLET" : "HORATIO");
                    cmd.Parameters.AddWithValue("@l", i % 2 == 1 ? "To be (pauses) or not to be " + i + "." : "My lord [bows] " + i + "?");
                    cmd.ExecuteNonQuery();
                }
            }
        }

        static void Sql(SqliteConnection db, string sql)
        {
            new SqliteCommand(sql, db).ExecuteNonQuery();
        }

        /// <summary>
        /// A script's ScriptData.txt as key and value.
        /// </summary>
        public Dictionary<string, string> ScriptData(string id)
        {
            return File.ReadAllLines(Path.Combine(Personal, id, "ScriptData.txt")).Where(l => l.Contains(':'))
                .ToDictionary(l => l.Substring(0, l.IndexOf(':')), l => l.Substring(l.IndexOf(':') + 1));
        }

        /// <summary>
        /// The script view on screen and the HTML it was given last.
        /// </summary>
        public HybridWebView Web
        {
            get { return Find<HybridWebView>(Current).Last(); }
        }

        public string Html
        {
            get { return ((HtmlWebViewSource)Web.Source).Html; }
        }

        /// <summary>
        /// The page's JavaScript calls Native(name, data) (in the page's last web view unless one is
        /// given), as the web view's renderer passes it on.
        /// </summary>
        public void Native(string name, string data, HybridWebView view = null)
        {
            view = view ?? Web;
            ((IWebViewController)view).SendNavigating(new WebNavigatingEventArgs(WebNavigationEvent.NewPage, view.Source,
                HybridWebView.NativeUrlPrefix + name + "/" + Uri.EscapeDataString(data)));
            Idle();
        }

        /// <summary>
        /// Whether an enabled button with this text is on the page.
        /// </summary>
        public bool Shows(string buttonText)
        {
            return Find<Button>(Current).Any(b => b.IsEnabled && string.Equals(b.Text, buttonText, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The cell of a list's row, as the list's renderer makes it for the row on screen.
        /// </summary>
        public static Cell Row(ListView list, object item)
        {
            int index = ((System.Collections.IList)list.ItemsSource).IndexOf(item);
            return ((ITemplatedItemsView<Cell>)list).TemplatedItems[index];
        }

        /// <summary>
        /// Taps the button with this text in the row of the page's list that holds item.
        /// </summary>
        public void TapInRow(object item, string button)
        {
            ListView list = Find<ListView>(Current).First(l => l.ItemsSource is System.Collections.IList items && items.Contains(item));
            Tap(Button(button, ((ViewCell)Row(list, item)).View));
        }

        /// <summary>
        /// Taps the page's "Tips" toolbar item and returns the help page it shows.
        /// </summary>
        public string Tips()
        {
            ((IMenuItemController)Current.ToolbarItems.First(t => t.Text == "Tips")).Activate();
            return TipsShown();
        }

        /// <summary>
        /// The help page the open popup shows.
        /// </summary>
        public string TipsShown()
        {
            Idle();
            return ((HtmlWebViewSource)Find<WebView>(Popup()).Last().Source).Html;
        }
    }
}
