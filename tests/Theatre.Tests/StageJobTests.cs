using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Views;
using Mono.Data.Sqlite;
using Xamarin.Forms;
using Xunit;

namespace Theatre.Tests
{
    /// <summary>
    /// StagePro's stage jobs on the sample production: Avatars, Blocking, Rehearsal Notes and Cues
    /// (tablet pages), Call Show, Misc Tasks, and the access rights the menu and pages keep.
    /// </summary>
    public class StageJobTests
    {
        [Fact]
        public void AvatarsAreCheckedForDuplicatesAndSavedWhenThePageIsLeft() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", true, "CurrentScriptID:SAMP_EARNEST");
            run.Open("mnuAvatars");
            Editor[] editors = AppRun.Find<Editor>(run.On<AvatarPage>()).ToArray();
            Assert.Equal("Algy, Jack, Lane, LadyB, Gwen", editors[0].Text);
            editors[0].Text = "Algy, Jack, Lane, LadyB, Gwen, Chasuble";
            editors[1].Text = "Maid, Jack";
            run.Tap("Check For Duplicates");
            Assert.Contains("The following avatars are duplicated.\nJack - 2", run.Answer("OK"));

            run.Open("mnuAbout");
            Assert.Equal(new[] { "~Ensemble|Maid, Jack", "~Principals|Algy, Jack, Lane, LadyB, Gwen, Chasuble" },
                Rows(run, "Production.sdb", "select Role, Name from Avatars order by Role"));
            Assert.Equal(new[] { "N" }, Rows(run, "Production.sdb", "select Value from Settings where Parameter = 'Avatars_Posted'"));
        });

        [Fact]
        public void BlockingMovesAnAvatarOnTheStageChosenAndKeepsThePrivateNoteAndTheNotation() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", true, "CurrentScriptID:SAMP_EARNEST");
            DrawView stage = AttachStageRenderer();
            run.Open("mnuBlocking");
            HybridWebView web = AppRun.Find<HybridWebView>(run.On<BlockingPage>()).Single();
            List<string> js = new List<string>();
            web.EvalRequested += (sender, e) => js.Add(e.Script);

            run.Tap("Select Scene");
            run.Choose("Act 2 - Garden at the Manor House, Woolton");
            Native(run, web, "_PageLoaded", "");
            Assert.Contains("function ChangeDialog(", ((HtmlWebViewSource)web.Source).Html);
            Assert.Equal(" ShowAndSelectLine('r_22',true)", js.Last());
            Native(run, web, "RowHtmlPressed", "r_23");
            run.Tap("Select Stage");
            run.Choose("Act_2.Png");

            // Jack's label, in its home row above the stage, dragged to the stage's middle.
            DrawingItem jack = ImageWithTouch._instance.DrawSettings.DrawList.Single(d => d.TextValue == "Jack");
            double top = ImageWithTouch._instance.DrawSettings.DrawList[0].Y;
            Touch(run, stage, MotionEventActions.Down, jack.X + jack.Width / 2, jack.Y - jack.Height / 2);
            Touch(run, stage, MotionEventActions.Move, 250, top + 126);
            Touch(run, stage, MotionEventActions.Up, 250, top + 126);

            run.Tap("Private");
            run.EnterText("Jack waits by the tea-table.");
            CustomExtendedEditor dialog = AppRun.Find<CustomExtendedEditor>(run.Current).Single();
            run.Tap("Cross");
            ((IElementController)dialog).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
            ((IElementController)dialog).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
            run.Idle();
            Native(run, web, "RowHtmlPressed", "r_24");

            Assert.Contains("ShowAsBlocking('r_23', true)", js);
            Assert.Equal(new[] { "Act_2|Jack:501,400|N" }, Rows(run, "Production.sdb", "select Stage, Positions, Posted from Blocking where LineId = 24"));
            Assert.Equal(new[] { "Jack waits by the tea-table.|N" }, Rows(run, "Production.sdb", "select PrivateNote, Posted from PrivateScriptNotes where LineId = 24"));
            Assert.Equal(new[] { "1" }, Rows(run, "Production.sdb", "select Value from Settings where Parameter = 'BlockingScenePos'"));
            Assert.StartsWith("X Jack and Algernon", Rows(run, "Script.sdb", "select Line from Lines where id = 24").Single());
        });

        /// <summary>
        /// Plays the ImageWithTouchRenderer's part for the stage of the page to come: a DrawView
        /// that takes each DrawSettings command of the ImageWithTouch once it is on screen.
        /// </summary>
        static DrawView AttachStageRenderer()
        {
            DrawView view = new DrawView(Forms.Context);
            AndroidHost.Screen.App.DescendantAdded += (sender, e) =>
            {
                if (e.Element is ImageWithTouch image)
                    image.PropertyChanged += (s, p) =>
                    {
                        if (p.PropertyName == ImageWithTouch.DrawSettingsProperty.PropertyName)
                            view.SetupDrawItems(image.DrawSettings);
                    };
            };
            return view;
        }

        /// <summary>
        /// A finger on the stage at a point in the stage's own units, as the DrawView hands it on.
        /// </summary>
        static void Touch(AppRun run, DrawView view, MotionEventActions action, double x, double y)
        {
            float scale = (float)run.Ad.DeviceScalingFactor;
            view.OnTouchEvent(new MotionEvent(action, (float)x * scale, (float)y * scale));
            run.Idle();
        }

        /// <summary>
        /// A call from the page's script: Native(name, data).
        /// </summary>
        static void Native(AppRun run, HybridWebView view, string name, string data)
        {
            ((IWebViewController)view).SendNavigating(new WebNavigatingEventArgs(WebNavigationEvent.NewPage, view.Source,
                HybridWebView.NativeUrlPrefix + name + "/" + Uri.EscapeDataString(data)));
            run.Idle();
        }

        /// <summary>
        /// The rows of a query on a file of the sample production (or the path given), each row's
        /// columns joined with '|'.
        /// </summary>
        static List<string> Rows(AppRun run, string file, string sql)
        {
            string path = Path.IsPathRooted(file) ? file : Path.Combine(run.Personal, "SAMP_EARNEST", file);
            List<string> rows = new List<string>();
            using (SqliteConnection db = new SqliteConnection("Data Source=" + path + ";Read Only=True"))
            {
                db.Open();
                using (SqliteCommand cmd = db.CreateCommand())
                {
                    cmd.CommandText = sql;
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader[i].ToString())));
                    }
                }
            }
            return rows;
        }
    }
}
