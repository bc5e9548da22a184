using System;
using System.IO;
using Mono.Data.Sqlite;

namespace Theatre.Tests
{
    public partial class AppRun
    {
        /// <summary>
        /// What the app prints on the console while the action runs.
        /// </summary>
        public string Printed(Action action)
        {
            TextWriter before = Console.Out;
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            try
            {
                action();
                Idle();
            }
            finally
            {
                Console.SetOut(before);
            }
            return printed.ToString();
        }

        /// <summary>
        /// Runs SQL on a SQLite file (new or existing; a relative path is under HOME/Documents), as a
        /// tester changes data outside the app.
        /// </summary>
        public static void Exec(string path, string sql)
        {
            using (SqliteConnection db = new SqliteConnection("Data Source=" + Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Documents", path)))
            {
                db.Open();
                new SqliteCommand(sql, db).ExecuteNonQuery();
            }
        }
    }
}
