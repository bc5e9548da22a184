/*
 * Tests of how MyLines and StagePro start. A first start on a fresh home installs the SAMP_EARNEST
 * sample, and a second Fresh.Run with sameHome: true reopens the script and screen named in its
 * settings. StagePro's menu differs between phone and tablet starts. App state is read through
 * run.Ad, and pages through On<T>, Find<T> and MenuNames.
 */
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Xunit;

namespace Theatre.Tests
{
    public class StartTests
    {
        [Fact]
        public void MyLinesFirstStartInstallsTheSampleAndALaterStartReopensTheLastScreen()
        {
            Fresh.Run(() =>
            {
                AppRun run = AppRun.Start("MyLines");

                // A first start must have written a non-empty AppID into the settings.
                Assert.NotEqual("", run.Settings()["AppID"]);
                Assert.True(File.Exists(Path.Combine(run.Personal, "SAMP_EARNEST", "Script.sdb")));
                Assert.Equal("Info / Help", run.On<AboutPage>().Title);
                Assert.Equal(new[] { "Learn Script", "Script Info", "Edit Script", "Record Script", "Role Voices", "General",
                    "Select Script", "Download Script", "Manage Scripts", "Sign In", "Info / Help", "Brief Intro" }, run.MenuNames());
            });
            Fresh.Run(() =>
            {
                // The extra arguments are AppSettings lines in Key:Value form, naming the script
                // and the screen the restart should come back to.
                AppRun run = AppRun.Start("MyLines", false, "CurrentScriptID:SAMP_EARNEST", "LastScreen:mnuScriptInfo");

                Assert.Equal("SAMP_EARNEST", run.Ad.scriptID);
                Assert.Equal("The Importance of Being Earnest", run.Ad.scriptTitle);
                // On<ScriptInfoPage>() is called here for its check of the current page type, and
                // its result is unused.
                run.On<ScriptInfoPage>();
            }, sameHome: true);
        }
    
        [Fact]
        public void StageProOnAPhoneHasNoTabletPagesAndInstallsItsSampleFromSelectScript() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro");
            run.On<AboutPage>();
            Assert.Equal(new[] { "Cast + Crew", "Role/Ensemble Setup", "To Do List", "Meeting Notes", "Calendar", "Props",
                "Call Show", "Communications", "Reports", "Script Info", "Edit Script", "Misc Tasks", "Learn Script", "General",
                "Select Script", "Contacts", "Download Script", "Manage Scripts", "Sign In", "Customize Options",
                "Info / Help", "Brief Intro" }, run.MenuNames());

            string sample = Path.Combine(run.Personal, "SAMP_EARNEST");
            // Deleting the sample folder means the files checked below can only come from the
            // Select Script install.
            Directory.Delete(sample, true);
            run.Open("mnuSelect");
            run.Tap("Show Sample Script - The Importance of Being Earnest");
            foreach (string file in new[] { "Script.sdb", "Production.sdb", "Act_1.Png", "Act_2.Png", "Act_3.Png" })
                Assert.True(File.Exists(Path.Combine(sample, file)), file);
            // Installing the sample also creates a master database in the __Masters__ folder.
            Assert.True(File.Exists(Path.Combine(run.Personal, "__Masters__", "100001.sdb")));

            ListView scripts = AppRun.Find<ListView>(run.On<SelectScriptPage>()).First();
            // Setting SelectedItem is what loads the script. Answer("OK") dismisses the
            // confirmation and returns its text, which must report the load.
            scripts.SelectedItem = ((System.Collections.Generic.IEnumerable<AvailScriptInfo>)scripts.ItemsSource).Single(s => s.ID == "SAMP_EARNEST");
            Assert.Contains("Script Loaded", run.Answer("OK"));
            Assert.Equal("SAMP_EARNEST", run.Ad.scriptID);
            Assert.NotEmpty(run.Ad.Performance.Cast);
            Assert.NotEmpty(run.Ad.Master.Contacts);
        });

        [Fact]
        public void StageProOnATabletHasTheTabletPages() => Fresh.Run(() =>
        {
            // The tablet start should set the device level to LargeTablet.
            AppRun run = AppRun.Start("StagePro", tablet: true);

            Assert.Equal(DeviceType.LargeTablet, run.Ad.DeviceLevel);
            // The four tablet-only pages are expected right after the first six menu entries.
            Assert.Equal(new[] { "Avatars", "Blocking", "Rehearsal Notes", "Cues" }, run.MenuNames().Skip(6).Take(4));
        });
    }
}
