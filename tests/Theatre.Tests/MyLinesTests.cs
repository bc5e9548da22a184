/*
 * Drives the app started as "MyLines" through the AppRun harness, with one xUnit fact per feature:
 * learning with hidden lines and speech, purchases, the about page, visual and audio settings,
 * editing, recording, voices, script info, selecting and managing scripts, tips and the intro.
 * Each fact runs inside Fresh.Run. It seeds scripts with AppRun.MakeScript, or with raw SQL
 * through AppRun.Exec, before AppRun.Start, then opens a menu and confirms the page with run.On.
 * Results are read from the live views, from what HostDevice logged as spoken, recorded or played,
 * and from the script's databases and text files. Passing sameHome: true to a second Fresh.Run
 * lets it start on the files the first run left behind.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AndroidHost;
using Xamarin.Forms;
using Xunit;

namespace Theatre.Tests
{
    public class MyLinesTests
    {
        [Fact]
        public void LearnScriptHidesTheRoleGivesHintsAndSpeaksTheOtherRoles() => Fresh.Run(() =>
        {
            AppRun.MakeScript("TEST1", 4, true, "AudioPlaybackType:TTS");
            AppRun run = AppRun.Start("MyLines", false, "CurrentScriptID:TEST1");
            run.Open("mnuView");
            run.On<ViewPage>();

            run.RightMenu("CMR");
            run.Choose("HAMLET");
            run.Tap(run.Button("OK", run.Popup()));
            // HD hides the chosen role's words, saved below as HideDialog True; the hint dialog it
            // raises must be dismissed with OK before the HTML is read.
            run.RightMenu("HD");
            Assert.Contains("Tap on the blank", run.Answer("OK"));
            Assert.Contains("<span class='DLG SEL' \n id='2' onclick='selPressed(this);' >", run.Html);
            Assert.Contains(".SEL {\nbackground-color: Yellow;\ncolor: Yellow;", run.Html);

            run.Native("LineHtmlPressed", "2");
            Label hint = AppRun.Find<Label>(run.Popup()).First();
            Assert.Equal("To", hint.Text);
            run.Tap(run.Button("More", run.Popup()));
            Assert.Equal("To be", hint.Text);
            run.Tap(run.Button("Done", run.Popup()));

            // Bookmarks and notes are stored under an Id one above the id pressed here: 3 is saved
            // as Id 4 and 5 as Id 6, as the JSON checks at the end show.
            run.Native("RoleHtmlPressed", "3");
            run.Choose("Bookmark");
            run.EnterText("Horatio enters");
            run.Native("RoleHtmlPressed", "5");
            run.Choose("Edit/Add Note");
            run.EnterText("Slow down");

            // Playback speaks only the other role's lines, so it says the two cues and stops,
            // which is when Play shows again.
            run.Tap("Play");
            run.Until(() => run.Shows("Play") && HostDevice.Spoken.Count == 2);
            Assert.Equal(new[] { "My lord 2?", "My lord 4?" }, HostDevice.Spoken.Select(s => s.Text));
            run.RightMenu("SS-Line");

            // After SS-Line the saved script data holds the chosen role, the hide flag and
            // grouping mode 1, plus both lists as JSON arrays of Id and Value.
            Dictionary<string, string> data = run.ScriptData("TEST1");
            Assert.Equal(("HAMLET", "True", "1"), (data["SelectedRoles"], data["HideDialog"], data["GroupingMode"]));
            Assert.Equal("[{\"Id\":4,\"Value\":\"Horatio enters\"}]", data["PersonalBookmarks"]);
            Assert.Equal("[{\"Id\":6,\"Value\":\"Slow down\"}]", data["PersonalNotes"]);
        });

        [Fact]
        public void LearnScriptPauseLetsTheLineEndAndResumeGoesOnWithTheNext() => Fresh.Run(() =>
        {
            // Six lines with HAMLET already chosen leave three cue lines, 2, 4 and 6, for
            // playback.
            AppRun.MakeScript("TEST1", 6, true, "AudioPlaybackType:TTS", "SelectedRoles:HAMLET");
            AppRun run = AppRun.Start("MyLines", false, "CurrentScriptID:TEST1");
            run.Open("mnuView");
            ((IButtonController)run.Button("Play")).SendClicked();
            // Each Pause lets the line being spoken finish and then stops, so the count equals the
            // loop number: 1, then 2, then 3. Resume goes on with the next cue rather than
            // repeating one.
            for (int line = 1; line <= 3; line++)
            {
                run.Tap("Pause");
                Assert.Equal(line, HostDevice.Spoken.Count);
                ((IButtonController)run.Button("Resume")).SendClicked();
            }
            // Once Play shows again the run has ended with each cue spoken exactly once.
            run.Until(() => run.Shows("Play"));
            Assert.Equal(new[] { "My lord 2?", "My lord 4?", "My lord 6?" }, HostDevice.Spoken.Select(s => s.Text));
        });

        [Fact]
        public void LearnScriptLineByLineTurnsThePagesSpeakingEachLineOnceAndStopStops() => Fresh.Run(() =>
        {
            // GroupingMode 1 shows one line per page, and with no role chosen both roles' lines
            // are spoken.
            AppRun.MakeScript("TEST1", 4, true, "AudioPlaybackType:TTS", "GroupingMode:1");
            AppRun run = AppRun.Start("MyLines", false, "CurrentScriptID:TEST1");
            run.Open("mnuView");
            SwipeGestureRecognizer left = (SwipeGestureRecognizer)run.Web.GestureRecognizers[0];
            for (int page = 1; page <= 2; page++)
            {
                left.SendSwiped(run.Web, SwipeDirection.Left);
                run.Idle();
            }
            run.Until(() => HostDevice.Spoken.Count == 2);
            run.Tap("Stop");
            // After Stop nothing more may be spoken: waiting for a third line with the limit of 3
            // must end in TimeoutException.
            Assert.Throws<System.TimeoutException>(() => run.Until(() => HostDevice.Spoken.Count > 2, 3));
            run.Tap("Play");
            run.Until(() => run.Shows("Play") && HostDevice.Spoken.Count == 5);
            Assert.Equal(new[] { "To be or not to be 1.", "My lord 2?", "My lord 2?", "To be or not to be 3.", "My lord 4?" }, HostDevice.Spoken.Select(s => s.Text));
        });

        [Fact]
        public void PurchaseFromTheFiftyLinePromptAndFromInfoLeavesTheInstallUnpaid() => Fresh.Run(() =>
        {
            // Sixty lines with iiap false make an unpaid install, which caps what the view loads
            // at the first 50 lines.
            AppRun.MakeScript("LONG1", 60, iiap: false);
            AppRun run = AppRun.Start("MyLines", false, "CurrentScriptID:LONG1");
            run.Open("mnuView");
            Assert.Equal(50, run.Ad.script.lines.Count);
            // The popup's second label carries the full-version offer; Buy does not complete here,
            // and the result dialog says so.
            Assert.Contains("Buy Full Version", AppRun.Find<Label>(run.Popup()).ElementAt(1).Text);
            run.Tap(run.Button("Buy", run.Popup()));
            Assert.Contains("Purchase not completed.", run.Answer("OK"));

            run.Open("mnuAbout");
            run.Tap("Purchases");
            run.Tap(run.Button("Restore", run.Popup()));
            Assert.Contains("Purchase not restored.", run.Answer("OK"));
            // sys.txt still holding N and the empty purchase list show neither Buy nor Restore
            // marked the install as paid, so reopening the view still loads 50 lines.
            Assert.Equal("N", File.ReadAllText(Path.Combine(run.Personal, "sys.txt")));
            Assert.Empty(Plugin.InAppBilling.CrossInAppBilling.Purchases);
            run.Open("mnuView");
            Assert.Equal(50, run.Ad.script.lines.Count);
        });

        [Fact]
        public void InfoShowsTheAboutPageWithTheYearAndSystemInfo() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("MyLines", false, "UserID:123456");
            run.Open("mnuAbout");
            string html = ((HtmlWebViewSource)AppRun.Find<WebView>(run.On<AboutPage>()).First().Source).Html;
            // The about HTML has its [YEAR] placeholder replaced by the current year.
            Assert.Contains(System.DateTime.Now.Year.ToString(), html);
            Assert.DoesNotContain("[YEAR]", html);
            run.Tap("System Info");
            // The system info dialog lists the app, its version, the UserID given at start as the
            // registered number, and OS and device entries; only the labels are checked where
            // values vary by machine.
            string info = run.Answer("OK");
            foreach (string part in new[] { "App: MyLines", "App Version: ", "Registered Number: 123456", "OS Version: ", "Device : " })
                Assert.Contains(part, info);
        });

        [Fact]
        public void VisualSettingsAreSavedAndShapeTheNextDisplay() => Fresh.Run(() =>
        {
            // The direction starts a parallel table; HAMLET's last line is marked as not his, so the
            // three lines after his second are skipped cues.
            AppRun.MakeScript("TEST1", 6, true, "SelectedRoles:HAMLET", "OverrideHilightCue:7", "LimitCueLines:True", "NumCueLinesToShow:1");
            // Exec alters the script database before the app opens it, adding [Column] to Lines
            // and giving row 2 the value 1.
            AppRun.Exec("TEST1/Script.sdb", "ALTER TABLE Lines ADD COLUMN [Column] TEXT");
            AppRun.Exec("TEST1/Script.sdb", "UPDATE Lines SET [Column] = '1' WHERE id = 2");
            AppRun run = AppRun.Start("MyLines", false, "CurrentScriptID:TEST1");
            run.Open("mnuView");
            run.RightMenu("CVS");
            VisualSettingsPage page = run.On<VisualSettingsPage>();
            // The second slider sets the line font size to 20; the two pickers and the last
            // checkbox are checked only through what they save: the ':' suffix, the Aqua
            // background and line numbers on.
            AppRun.Find<Slider>(page).ElementAt(1).Value = 20;
            AppRun.Find<Picker>(page).ElementAt(0).SelectedIndex = 0;
            AppRun.Find<Picker>(page).ElementAt(1).SelectedIndex = 1;
            run.TapView(AppRun.Find<CheckBox>(page).Last());
            // Going back saves the settings and redraws the view, so both the stored data and the
            // CSS of the new HTML carry them.
            run.Back();

            Dictionary<string, string> data = run.ScriptData("TEST1");
            Assert.Equal(("20", ":", "Aqua", "True"), (data["FontSizeLine"], data["RoleSuffix"], data["SelectedColorBG"], data["ShowLineNumbers"]));
            string html = run.Html;
            Assert.Contains(".DLG, .LINE {\nfont-size: 20pt;", html);
            Assert.Contains("content: ':' ;", html);
            Assert.Contains("background-color: Aqua;", html);
            Assert.Contains("<table class='PARALLEL'>", html);
            Assert.Contains("[... 3 cues skipped. ...]", html);
        });

        [Fact]
        public void AudioSettingsAreSavedAndUsedByThePlayback() => Fresh.Run(() =>
        {
            AppRun.MakeScript("TEST1", 4, true, "SelectedRoles:HAMLET");
            AppRun run = AppRun.Start("MyLines", false, "CurrentScriptID:TEST1");
            run.Open("mnuView");
            // With no AudioPlaybackType in the script data Play is hidden, until the audio
            // settings choose TTS.
            Assert.False(run.Button("Play").IsVisible);
            run.RightMenu("CAS");
            AudioSettingsPage page = run.On<AudioSettingsPage>();
            run.Tap("TTS");
            // The two checkbox taps flip the saved cue and selected-role flags, ending as False
            // and True.
            run.TapView(AppRun.Find<CheckBox>(page).First());
            run.TapView(AppRun.Find<CheckBox>(page).Last());
            // A speed of 200 is saved as "200" and reaches the speech engine as rate 2, that is
            // 200 / 100.
            AppRun.Find<Slider>(page).First().Value = 200;
            run.Back();

            Dictionary<string, string> data = run.ScriptData("TEST1");
            Assert.Equal(("TTS", "200", "False", "True"), (data["AudioPlaybackType"], data["AudioPlaybackSpeed"], data["AudioPlaybackCues"], data["AudioPlaybackSelectedRoles"]));
            run.On<ViewPage>();
            run.Tap("Play");
            run.Until(() => HostDevice.Spoken.Count == 2);
            Assert.Equal(new[] { "To be or not to be 1.", "To be or not to be 3." }, HostDevice.Spoken.Select(s => s.Text));
            Assert.All(HostDevice.Spoken, s => Assert.Equal(2f, s.Rate));
        });

        [Fact]
        public void EditScriptChangesAddsAndDeletesLinesAndEditsTheRoles() => Fresh.Run(() =>
        {
            // The default script starts with a scene line and a stage direction, then alternates
            // roles, with SequenceNum in steps of 1000.
            AppRun.MakeScript("TEST1");
            AppRun run = AppRun.Start("MyLines", false, "CurrentScriptID:TEST1");
            run.Open("mnuEditScript");
            run.On<EditScriptPage>();
            run.Tap("Edit Roles");
            // Edit Roles takes one name per line; afterwards the Characters table holds exactly
            // these three.
            run.EnterText("HAMLET\nHORATIO\nOPHELIA");
            // Row 2 is the first spoken line: its text and role are changed, then Add Line inserts
            // a HAMLET line right after it.
            run.TapInRow(run.Ad.script.lines[2], "Edit");
            EditLinePage page = run.On<EditLinePage>();
            AppRun.Find<Editor>(page).First().Text = "Words, words, words.";
            run.Tap("Role");
            run.Choose("HORATIO");
            run.Tap("Add Line");
            run.Choose("HAMLET");
            AppRun.Find<Editor>(page).First().Text = "A new line.";
            run.Back();

            // After the insert there are seven rows, so row 6 is the last, and that is the one
            // deleted.
            run.TapInRow(run.Ad.script.lines[6], "Edit");
            run.Tap("Delete");
            run.Answer("Yes");
            run.Back();

            // The new line is numbered 3100, between its neighbours 3000 and 4000, so no other row
            // is renumbered; the SQL shortens ACT_SCENE to S and SD to D to keep the expected
            // strings short.
            Assert.Equal(new[] { "1000 S Act 1 Scene 1", "2000 D Enter HAMLET.", "3000 HORATIO Words, words, words.", "3100 HAMLET A new line.",
                "4000 HORATIO My lord [bows] 2?", "5000 HAMLET To be (pauses) or not to be 3." },
                run.Rows("TEST1/Script.sdb", "select SequenceNum, replace(replace(Character, 'ACT_SCENE', 'S'), 'SD', 'D'), Line from Lines order by SequenceNum")
                    .Select(r => string.Join(" ", r.Values)));
            Assert.Equal(new[] { "HAMLET", "HORATIO", "OPHELIA" }, run.Rows("TEST1/Script.sdb", "select Name from Characters order by Name").Select(r => r["Name"]));
        });

        [Fact]
        public void EditScriptRefusesDialogueChangesToALicensedScriptAndAddingPastFiftyLinesUnpaid()
        {
            Fresh.Run(() =>
            {
                // A Production.sdb with an Expiration setting far ahead and a cloud check dated
                // today make the script licensed, and the first dialog states the edit limit.
                AppRun.MakeScript("ABC-100001-001");
                AppRun.Exec("ABC-100001-001/Production.sdb", "CREATE TABLE Settings(Parameter TEXT, Value TEXT); INSERT INTO Settings VALUES('Expiration','2099-12-31')");
                AppRun run = AppRun.Start("MyLines", false, "CurrentScriptID:ABC-100001-001", "LastCloudCheck:" + System.DateTime.Today.ToString("yyyy-MM-dd"));
                run.Open("mnuEditScript");
                Assert.Contains("restricted edits to only the stage directions", run.Answer("OK"));
                run.TapInRow(run.Ad.script.lines[2], "Edit");
                // Add Line is disabled, and the dialogue change is refused on leaving, so line id
                // 3 keeps its text.
                Assert.False(run.Button("Add Line").IsEnabled);
                AppRun.Find<Editor>(run.On<EditLinePage>()).First().Text = "Words, words, words.";
                run.Back();
                Assert.Contains("Changes affecting dialog are not allowed", run.Answer("OK"));
                Assert.Equal("To be (pauses) or not to be 1.", run.Rows("ABC-100001-001/Script.sdb", "select Line from Lines where id = 3")[0]["Line"]);
            });
            // A separate Fresh.Run: on an unpaid 60-line script Add Lines shows the 50-line limit
            // popup and stays on EditScriptPage.
            Fresh.Run(() =>
            {
                AppRun.MakeScript("LONG1", 60, iiap: false);
                AppRun run = AppRun.Start("MyLines", false, "CurrentScriptID:LONG1");
                run.Open("mnuEditScript");
                run.Tap("Add Lines");
                Assert.Contains("Script Limited to 50 lines", AppRun.Find<Label>(run.Popup()).ElementAt(1).Text);
                run.On<EditScriptPage>();
            });
        }

        [Fact]
        public void RecordScriptRecordsPlaysAndDeletesALine() => Fresh.Run(() =>
        {
            AppRun.MakeScript("TEST1");
            AppRun run = AppRun.Start("MyLines", false, "CurrentScriptID:TEST1");
            run.Open("mnuRecordScript");
            run.On<RecordScriptPage>();
            // Row 3 is the fourth line, so its recording is named 000004.3gp in the script's
            // folder under AudioBasePath.
            run.TapInRow(run.Ad.script.lines[3], "Record");
            run.On<RecordLinePage>();
            run.Tap("Record");
            run.Tap("Stop Record");
            string file = Path.Combine(run.Ad.AudioBasePath, "TEST1", "000004.3gp");
            Assert.True(File.Exists(file));
            // HostDevice keeps the paths it recorded and played, so the file is shown to have gone
            // through the device and not only onto disk.
            Assert.Equal(new[] { file }, HostDevice.Recorded);

            run.Tap("Play");
            run.Until(() => run.Shows("Play"));
            Assert.Equal(new[] { file }, HostDevice.Played);
            // Deleting removes the file and disables Play.
            run.Tap("Delete");
            run.Answer("Yes");
            Assert.False(File.Exists(file));
            Assert.False(run.Button("Play").IsEnabled);

            // Recording on to the next line, and from the scene's last line, which stops there.
            run.Tap("Record");
            for (int i = 0; i < 3; i++)
                run.Tap("Stop then record next line");
            Assert.Equal(new[] { "000004", "000005", "000006" }, HostDevice.Recorded.Skip(1).Select(Path.GetFileNameWithoutExtension));
        });

        [Fact]
        public void RoleVoicesAreSpokenSavedAndUsedByLearnScript()
        {
            Fresh.Run(() =>
            {
                AppRun.MakeScript("TEST1");
                AppRun run = AppRun.Start("MyLines", false, "CurrentScriptID:TEST1");
                run.Open("mnuVoices");
                run.On<ScriptVoicesEdit>();
                run.TapInRow(run.Ad.script.roles.Single(r => r.name == "HORATIO"), "Edit");
                EditVoicePage page = run.On<EditVoicePage>();
                Picker language = AppRun.Find<Picker>(page).First();
                // French is picked by its label; the spoken sample shows it stored as the locale
                // fr.
                language.SelectedIndex = language.Items.IndexOf("French");
                // The first slider is pitch and the last is rate, as the sample's Pitch 0.5 and
                // Rate 2 show.
                AppRun.Find<Slider>(page).First().Value = 0.5;
                AppRun.Find<Slider>(page).Last().Value = 2;
                run.Tap("Speak");
                run.Until(() => run.Shows("Speak"));
                SpokenText sample = HostDevice.Spoken.Last();
                Assert.Equal(("Now is the time for all good men to come to the aid of their country.", "fr", 0.5f, 2f), (sample.Text, sample.Locale, sample.Pitch, sample.Rate));
                run.Back();
                // The role's voice is saved to LocalSettings.txt as JSON together with its counts,
                // 2 lines and 6 words.
                Assert.Contains("\"name\":\"HORATIO\",\"CharType\":\"\",\"lineCnt\":2,\"wordCnt\":6,\"VoicePitch\":0.5,\"VoiceLanguage\":\"fr\",\"VoiceName\":\"\",\"VoiceSpeed\":2.0",
                    File.ReadAllText(Path.Combine(run.Personal, "TEST1", "LocalSettings.txt")));
                // Writing ScriptData.txt by hand turns on TTS with HAMLET chosen, so the next run
                // speaks HORATIO's cue lines.
                File.WriteAllText(Path.Combine(run.Personal, "TEST1", "ScriptData.txt"), "AudioPlaybackType:TTS\nSelectedRoles:HAMLET");
            });
            Fresh.Run(() =>
            {
                // Started with no CurrentScriptID, the run picks up TEST1 from the shared home,
                // and both cues use the saved fr voice at pitch 0.5 and rate 2.
                AppRun run = AppRun.Start("MyLines");
                run.Open("mnuView");
                run.Tap("Play");
                run.Until(() => run.Shows("Play") && HostDevice.Spoken.Count == 2);
                Assert.All(HostDevice.Spoken, s => Assert.Equal(("fr", 0.5f, 2f), (s.Locale, s.Pitch, s.Rate)));
            }, sameHome: true);
        }

        [Fact]
        public void ScriptInfoCountsLinesAndWordsPerRole() => Fresh.Run(() =>
        {
            AppRun.MakeScript("TEST1", 5);
            AppRun run = AppRun.Start("MyLines", false, "CurrentScriptID:TEST1");
            run.Open("mnuScriptInfo");
            ListView list = AppRun.Find<ListView>(run.On<ScriptInfoPage>()).First();
            // Each row is read from its cell's labels as line count, word count, then name: 21
            // words over 3 lines is 7 a line, and 6 over 2 is 3.
            Assert.Equal(new[] { "3 21 HAMLET", "2 6 HORATIO" }, ((IEnumerable<Role>)list.ItemsSource)
                .Select(r => string.Join(" ", AppRun.Find<Label>(((ViewCell)AppRun.Row(list, r)).View).Select(l => l.Text.Trim()))));
        });

        [Fact]
        public void SelectScriptLoadsTheTappedScriptAndReinstallsTheSample() => Fresh.Run(() =>
        {
            AppRun.MakeScript("TEST1");
            AppRun run = AppRun.Start("MyLines");
            // Start installs the sample in its own folder; deleting that folder checks that the
            // Show Sample button puts Script.sdb back.
            Directory.Delete(Path.Combine(run.Personal, "SAMP_EARNEST"), true);
            run.Open("mnuSelect");
            run.Tap("Show Sample Script - The Importance of Being Earnest");
            Assert.True(File.Exists(Path.Combine(run.Personal, "SAMP_EARNEST", "Script.sdb")));
            ListView list = AppRun.Find<ListView>(run.On<SelectScriptPage>()).First();
            IEnumerable<AvailScriptInfo> scripts = (IEnumerable<AvailScriptInfo>)list.ItemsSource;
            // The list shows both scripts by name, the made one and the sample.
            Assert.Equal(new[] { "Test Play", "The Importance of Being Earnest" }, scripts.Select(i => i.Name));

            // Selecting an item loads that script, opens the view and saves it as CurrentScriptID;
            // its parenthesised text comes wrapped in an ESD span.
            list.SelectedItem = scripts.First();
            run.Idle();
            run.On<ViewPage>();
            Assert.Equal(("TEST1", "TEST1"), (run.Ad.scriptID, run.Settings()["CurrentScriptID"]));
            Assert.Contains("To be <span class='ESD'>(pauses)</span> or not to be 1.", run.Html);
        });

        [Fact]
        public void ManageScriptsCreatesAScriptRefusesABadNameAndDeletesOne() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("MyLines");
            run.Open("mnuScriptMaint");
            run.Tap("Create");
            // The colon is refused and reported by its place counted from 1, the fourth character
            // of Bad:Name, and no folder is made.
            run.EnterText("Bad:Name");
            Assert.Contains("Invalid chararacter ':' at position 4", run.Answer("OK"));
            // A name with spaces and a dot is accepted and becomes both the folder and the Title,
            // and the new script starts with one S line reading Introduction.
            run.EnterText("My Play 2.0");
            run.On<EditScriptPage>();
            Assert.Equal("My Play 2.0", run.Rows("My Play 2.0/Script.sdb", "select Value from Settings where Parameter = 'Title'")[0]["Value"]);
            Assert.Equal(new[] { "S", "Introduction" }, run.Rows("My Play 2.0/Script.sdb", "select LineType, Line from Lines")[0].Values);
            Assert.False(Directory.Exists(Path.Combine(run.Personal, "Bad:Name")));

            run.Open("mnuScriptMaint");
            ListView list = AppRun.Find<ListView>(run.On<SelectScriptPage>()).First();
            // Managing scripts reuses SelectScriptPage; selecting by ID, then Delete and Yes,
            // removes both the folder and the list entry.
            list.SelectedItem = ((IEnumerable<AvailScriptInfo>)list.ItemsSource).Single(i => i.ID == "My Play 2.0");
            run.Tap("Delete");
            run.Answer("Yes");
            Assert.False(Directory.Exists(Path.Combine(run.Personal, "My Play 2.0")));
            Assert.DoesNotContain("My Play 2.0", ((IEnumerable<AvailScriptInfo>)list.ItemsSource).Select(i => i.ID));
        });

        [Fact]
        public void EveryPageShowsItsOwnTips() => Fresh.Run(() =>
        {
            AppRun.MakeScript("TEST1");
            AppRun run = AppRun.Start("MyLines", false, "CurrentScriptID:TEST1");
            run.Open("mnuView");
            // Where the tips come from a menu item or button, the test opens them first and reads
            // them with TipsShown; the other pages use Tips().
            run.RightMenu("TIP");
            Assert.Contains("<h2>Learn Script Menu</h2>", run.TipsShown());
            run.Open("mnuEditScript");
            Assert.Contains("<h2>Edit Script</h2>", run.Tips());
            run.TapInRow(run.Ad.script.lines[2], "Edit");
            run.Tap("Tips");
            Assert.Contains("<h2>Edit Line</h2>", run.TipsShown());
            run.Open("mnuRecordScript");
            run.RightMenu("TP");
            Assert.Contains("<h2>Record Script</h2>", run.TipsShown());
            // Each remaining menu paired with the heading its tips must show.
            foreach ((string menu, string title) in new[] { ("mnuVoices", "Voices"), ("mnuScriptInfo", "Script Info"), ("mnuSelect", "Select Script"), ("mnuScriptMaint", "Manage Scripts") })
            {
                run.Open(menu);
                Assert.Contains("<h2>" + title + "</h2>", run.Tips());
            }
        });

        [Fact]
        public void BriefIntroStepsThroughTheSevenIntroPictures() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("MyLines");
            run.Open("mnuTutorial");
            Syncfusion.SfRotator.XForms.SfRotator rotator = AppRun.Find<Syncfusion.SfRotator.XForms.SfRotator>(run.On<FirstTimeStartPage>()).Single();
            Assert.Equal(7, rotator.DataSource.Count);
            // Every picture must resolve to a stream, checked by calling the image source's Stream
            // with a default cancellation token.
            Assert.All(rotator.DataSource, i => Assert.NotNull(((StreamImageSource)((Image)i.ItemContent).Source).Stream(default).Result));
            ((SwipeGestureRecognizer)rotator.GestureRecognizers[0]).SendSwiped(rotator, SwipeDirection.Left);
            // One left swipe on the rotator moves it to the second item.
            Assert.Same(rotator.DataSource[1].ItemContent, rotator.Content);
        });
    }
}
