using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using Xamarin.Forms;

namespace Theatre.Tests
{
    /// <summary>
    /// Helpers for the production jobs: the rows a job wrote, and the cells and taps a renderer
    /// would make.
    /// </summary>
    public partial class AppRun
    {
        /// <summary>
        /// The rows of a query on a .sdb under the app's files folder, opened read-only, each row as
        /// column → text.
        /// </summary>
        public List<Dictionary<string, string>> Rows(string sdb, string sql)
        {
            List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
            using (SqliteConnection db = new SqliteConnection("Data Source=" + Path.Combine(Personal, sdb) + ";Read Only=True"))
            {
                db.Open();
                using (SqliteCommand cmd = db.CreateCommand())
                {
                    cmd.CommandText = sql;
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            Dictionary<string, string> row = new Dictionary<string, string>();
                            for (int i = 0; i < r.FieldCount; i++)
                                row[r.GetName(i)] = r[i].ToString();
                            rows.Add(row);
                        }
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// The cell a list shows for its row (for a grouped list, a group's header), made from the
        /// list's template as its renderer makes it.
        /// </summary>
        public static T Cell<T>(ListView list, int row) where T : Cell
        {
            return (T)((ITemplatedItemsView<Cell>)list).TemplatedItems[row];
        }

        /// <summary>
        /// The device's back button.
        /// </summary>
        public void Back()
        {
            AndroidHost.Screen.App.MainPage.SendBackButtonPressed();
            Idle();
        }

        /// <summary>
        /// A tap on segment i of a SegmentControl.
        /// </summary>
        public void TapSegment(SegmentControl control, int i)
        {
            Tap(control.Descendants().OfType<Button>().ElementAt(i));
        }

        /// <summary>
        /// A tap on a view with a tap gesture (a label, a check box).
        /// </summary>
        public void TapView(View view)
        {
            foreach (TapGestureRecognizer tap in view.GestureRecognizers.OfType<TapGestureRecognizer>())
                tap.SendTapped(view);
            Idle();
        }
    }
}
