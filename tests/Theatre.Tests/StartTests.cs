using System.IO;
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

                Assert.NotEqual("", run.Settings()["AppID"]);
                Assert.True(File.Exists(Path.Combine(run.Personal, "SAMP_EARNEST", "Script.sdb")));
                Assert.Equal("Info / Help", run.On<AboutPage>().Title);
                Assert.Equal(new[] { "Learn Script", "Script Info", "Edit Script", "Record Script", "Role Voices", "General",
                    "Select Script", "Download Script", "Manage Scripts", "Sign In", "Info / Help", "Brief Intro" }, run.MenuNames());
            });
            Fresh.Run(() =>
            {
                AppRun run = AppRun.Start("MyLines", false, "CurrentScriptID:SAMP_EARNEST", "LastScreen:mnuScriptInfo");

                Assert.Equal("SAMP_EARNEST", run.Ad.scriptID);
                Assert.Equal("The Importance of Being Earnest", run.Ad.scriptTitle);
                run.On<ScriptInfoPage>();
            }, sameHome: true);
        }
    }
}
