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
        public void ScriptReportPrintsEveryLineInOrderWithStagesPrivateNotesAndLineNumbers() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", false, "CurrentScriptID:SAMP_EARNEST");
            run.Open("mnuReports");
            run.Tick("Rehearsal Numbers");
            run.Tick("Private Notes");
            string path = run.Generate("Script");

            Assert.Equal(Path.Combine(run.Home, "external", "Script.pdf"), path);
            Assert.True(AppRun.PdfImages(path) >= 3);
            Assert.Equal("5 10 15 20 25 30 35", AppRun.PdfText(path, 8, 8));
            // The body text: no stage labels (7 pt) or line numbers (8 pt). A speech that starts where
            // not one line fits at a page bottom goes on to the next page.
            string text = AppRun.PdfText(path, 9);
            Assert.Contains("ALGERNON: Did you hear what I was playing, Lane?", text);
            Assert.Contains("science for Life. [ Piano stops before this line. ] LANE: Yes, sir.", text);
            int at = 0;
            foreach (LineItem line in run.Ad.script.lines)
            {
                int found = text.IndexOf(line.Line, at, StringComparison.Ordinal);
                Assert.True(found >= 0, "missing or out of order: " + line.Line);
                at = found + line.Line.Length;
            }
            Assert.Contains("\"ScriptLineNumbers\":true", File.ReadAllText(Path.Combine(run.Personal, "SAMP_EARNEST", "ScriptData.txt")));
        });
    }
}
