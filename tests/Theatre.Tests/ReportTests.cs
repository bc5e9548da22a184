/*
 * Tests of the StagePro Reports page on the SAMP_EARNEST sample. Each test starts the app inside
 * Fresh.Run, opens mnuReports and sets report options with Tap, Tick or by setting controls
 * directly. It then calls Generate and checks the returned PDF path, its images or its text lines.
 * Two tests run a second Fresh.Run body with sameHome: true, and that body depends on data or
 * settings the first body left in the shared home.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Xunit;

namespace Theatre.Tests
{
    /// <summary>
    /// The Reports page of StagePro on a phone, on the sample production: each report is written to
    /// the external storage and handed to Android's PDF viewer.
    /// </summary>
    public class ReportTests
    {
        [Fact]
        public void ScriptReportPrintsEveryLineInOrderWithStagesPrivateNotesAndLineNumbers()
        {
            // The first body only prepares data: it edits the sample's Script.sdb so that the
            // report generated in the next body includes a parallel-column line.
            Fresh.Run(() =>
            {
                AppRun.Start("StagePro", false, "CurrentScriptID:SAMP_EARNEST");
                // The script ends with a line in a parallel column.
                AppRun.Exec("SAMP_EARNEST/Script.sdb", "update Lines set Column = 1 where id = 39");
            });
            Fresh.Run(() =>
            {
                // This is a new start on the home edited above, because sameHome: true is passed
                // to this Fresh.Run.
                AppRun run = AppRun.Start("StagePro", false, "CurrentScriptID:SAMP_EARNEST");
                run.Open("mnuReports");
                run.Tick("Rehearsal Numbers");
                run.Tick("Private Notes");
                string path = run.Generate("Script");

                Assert.Equal(Path.Combine(run.Home, "external", "Script.pdf"), path);
                Assert.True(AppRun.PdfImages(path) >= 3);
                // The expected 8 pt text is line numbers counting in fives, which is what ticking
                // Rehearsal Numbers should print.
                Assert.Equal("5 10 15 20 25 30 35", AppRun.PdfText(path, 8, 8));
                // The body text: no stage labels (7 pt) or line numbers (8 pt). A speech that starts where
                // not one line fits at a page bottom goes on to the next page.
                string text = AppRun.PdfText(path, 9);
                Assert.Contains("ALGERNON: Did you hear what I was playing, Lane?", text);
                // The bracketed note must sit inline between the end of one speech and the next
                // speaker, so notes are expected to run with the body text.
                Assert.Contains("science for Life. [ Piano stops before this line. ] LANE: Yes, sir.", text);
                int at = 0;
                // This is an ordered search: each line is looked up only after the end of the
                // previous match. For example, if one line ends at offset 120, the next search
                // starts at 120, so a line printed earlier in the PDF fails the test. The
                // comparison is ordinal.
                foreach (LineItem line in run.Ad.script.lines)
                {
                    int found = text.IndexOf(line.Line, at, StringComparison.Ordinal);
                    Assert.True(found >= 0, "missing or out of order: " + line.Line);
                    at = found + line.Line.Length;
                }
                // The Rehearsal Numbers choice is expected to be saved as ScriptLineNumbers in the
                // script's ScriptData.txt under Personal.
                Assert.Contains("\"ScriptLineNumbers\":true", File.ReadAllText(Path.Combine(run.Personal, "SAMP_EARNEST", "ScriptData.txt")));
            }, sameHome: true);
        }

        [Fact]
        public void ToDoReportListsTheChosenItemsAndALaterStartKeepsTheOptions()
        {
            Fresh.Run(() =>
            {
                AppRun run = AppRun.Start("StagePro", false, "CurrentScriptID:SAMP_EARNEST");
                run.Open("mnuReports");
                run.Tap("To Do");
                run.Tap("All");
                run.Tap("Portrait");
                // Single() fails the test unless PdfLines yields exactly one list of lines for the
                // report.
                List<string> lines = AppRun.PdfLines(run.Generate("To Do")).Single();

                // SkipWhile drops everything above the header row. The All choice lets a Closed
                // task appear, and a task with no due date prints without a date.
                Assert.Equal(new[] { "Task Due By Responsible Status",
                    "- Book the rehearsal room for January. 11/30/2026 Robert Lowe Closed",
                    "- Buy cucumbers and bread for the sandwiches. 1/20/2027 Robert Lowe Open",
                    "- Choose the piano music heard before Act 1. Sarah Bennett Open" }, lines.SkipWhile(l => !l.StartsWith("Task")));
            });
            Fresh.Run(() =>
            {
                AppRun run = AppRun.Start("StagePro", false);
                run.Open("mnuReports");

                // No segment is tapped in this start, so the expected indices 1, 1 and 2 can only
                // come from the choices made in the first body carrying over through the shared
                // home.
                Assert.Equal(new[] { 1, 1, 2 }, AppRun.Find<SegmentControl>(run.Current).Select(s => s.SelectedSegment));
            }, sameHome: true);
        }

        [Fact]
        public void PropsReportGroupsThePropsByTypeWithTheirQuantities() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", false, "CurrentScriptID:SAMP_EARNEST");
            run.Open("mnuReports");
            run.Tap("Props");
            run.Tap("Type");
            List<string> lines = AppRun.PdfLines(run.Generate("Props")).Single();

            // Items appear under type headings, and within HAND they are in alphabetical order
            // with their quantity first.
            Assert.Equal(new[] { "HAND", "- 12 Cucumber sandwiches Hand SR Table To Do", "- 6 Muffins Hand SL Table To Do",
                "- 1 Silver salver Hand SR Table Finished", "- 1 Tea-cake Hand SL Table To Do", "PERSONAL",
                "- 1 Gloves Personal Actor To Do", "SET", "- 1 Tea set Set SL Table To Do" }, lines.SkipWhile(l => l != "HAND"));
            // Ticking Make and generating again on the same page narrows the HAND group to a
            // single item.
            run.Tick("Make");
            Assert.Equal(new[] { "HAND", "- 1 Tea-cake Hand SL Table To Do" }, AppRun.PdfLines(run.Generate("Props")).Single().SkipWhile(l => l != "HAND"));
        });

        [Fact]
        public void SignInSheetHasTheSignInEventsInTheDaysChosenAndTheCastWhoSignIn() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", false, "CurrentScriptID:SAMP_EARNEST");
            run.Open("mnuReports");
            run.Tap("Sign In");
            run.Tick("Task");
            // The first and last DatePicker bound the days: only events from 1 to 31 January 2027
            // should appear as columns.
            AppRun.Find<DatePicker>(run.Current).First().Date = new DateTime(2027, 1, 1);
            AppRun.Find<DatePicker>(run.Current).Last().Date = new DateTime(2027, 1, 31);
            // The last Entry's text is expected back as the sheet's final line.
            AppRun.Find<Entry>(run.Current).Last().Text = "Sign in on arrival";
            List<string> lines = AppRun.PdfLines(run.Generate("Sign In")).Single();

            // Skip(1) ignores the first line. The rows give date, time and event name per column,
            // and the cast list follows in surname order.
            Assert.Equal(new[] { "1/05 1/07 1/12", "7:00p 7:00p 7:00p", "Read-through Blocking Act 1 Blocking Acts",
                "Sarah Bennett", "Thomas Hale", "Robert Lowe", "Peter Quinn", "Daniel Reed", "Margaret Shaw", "Emily Stone",
                "Sign in on arrival" }, lines.Skip(1));
        });

        [Fact]
        public void RolesBySceneReportListsTheRolesThatSpeakInEachScene() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", false, "CurrentScriptID:SAMP_EARNEST");
            run.Open("mnuReports");
            // The second argument picks a Miscellaneous report by index: 0 gives RolesByScene.pdf
            // here and 1 gives ProgramInfo.pdf in the next test.
            string path = run.Generate("Miscellaneous", 0);

            Assert.Equal(Path.Combine(run.Home, "external", "RolesByScene.pdf"), path);
            Assert.Equal(new[] { "Roles By Scene", "The Importance of Being Earnest",
                "Act 1 - Morning-room in Algernon's flat in Half-Moon Street", "ALGERNON", "GWENDOLEN", "JACK", "LADY BRACKNELL", "LANE",
                "Act 2 - Garden at the Manor House, Woolton", "ALGERNON", "JACK",
                "Act 3 - Morning-room at the Manor House, Woolton", "GWENDOLEN", "JACK", "LADY BRACKNELL",
                "NOTE: Scenes include only characters who speak a line." },
                AppRun.PdfLines(path).Single().SkipWhile(l => l != "Roles By Scene"));
        });

        [Fact]
        public void ProgramInfoReportListsTheCastInOrderOfAppearance() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", false, "CurrentScriptID:SAMP_EARNEST");
            run.Open("mnuReports");
            string path = run.Generate("Miscellaneous", 1);

            Assert.Equal(Path.Combine(run.Home, "external", "ProgramInfo.pdf"), path);
            // The cast is expected in order of first appearance rather than alphabetical order,
            // and Take(6) keeps the heading plus the five cast lines.
            Assert.Equal(new[] { "Cast (In Order of Appearance)", "Daniel Reed ............... ALGERNON",
                "Peter Quinn ............... LANE", "Thomas Hale ............... JACK",
                "Margaret Shaw ............... LADY BRACKNELL", "Emily Stone ............... GWENDOLEN" },
                AppRun.PdfLines(path).Single().SkipWhile(l => !l.StartsWith("Cast (")).Take(6));
        });
    }
}
