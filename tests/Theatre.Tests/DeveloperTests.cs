/*
 * Each test drives the app's developer-only screens through the AppRun helpers and checks the
 * result in settings, files under run.Personal, the loaded app data and the fakes for billing and
 * messaging. Fresh.Run loads a new copy of the assemblies for every body and gives it a new HOME,
 * so each start sees fresh statics and an empty device. Because the body is re-resolved by
 * metadata token in that context, the lambdas capture no locals and read shared values such as
 * ServiceRun.Current from inside. Tests that talk to the service hold a ServiceRun for the whole
 * body and pass its Setting to AppRun.Start. Two Fresh.Run calls make two starts: with sameHome
 * they share one device, and without it they act as two devices.
 */
using System;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;
using Plugin.Messaging;
using Xunit;

namespace Theatre.Tests
{
    /// <summary>
    /// The developer menu's jobs (a developer UserID from AppData.IsDeveloper's list): Test Pages,
    /// Demo API Page and Misc Tasks' developer buttons.
    /// </summary>
    public class DeveloperTests
    {
        [Fact]
        public void TestPagesInAppOptionsListDeleteTheInAppFileAndShowAndConsumeTheStoresPurchase() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("MyLines", false, "UserID:100001");
            Assert.True(InAppPurchasing.IsPurchased());
            run.Open("mnuPurchased");
            // The purchase is added to the billing fake only after the menu opens, so "Show
            // Current purchases" has one entry to print, and its ProductId is the one the later
            // assert looks for.
            CrossInAppBilling.Purchases.Add(new InAppBillingPurchase { ProductId = "full_version", PurchaseToken = "t1" });

            // Printed runs the taps and returns everything they printed as one string, so the
            // checks below read output rather than controls.
            string printed = run.Printed(() =>
            {
                run.Tap("Directory of root / Type In-App File");
                run.Tap("Show products");
                run.Tap("Show Current purchases");
            });
            Assert.Contains("File: sys.txt", printed);
            Assert.Contains("in-app file contents: [Y]", printed);
            Assert.Contains("ProductID: [full_version]", printed);

            // The file shown above held Y and the app counted as purchased; once the file is
            // deleted, IsPurchased turns false and IsDemoMode becomes the char 'Y', not a bool.
            run.Tap("Delete In-App File");
            Assert.False(File.Exists(Path.Combine(run.Personal, "sys.txt")));
            Assert.False(InAppPurchasing.IsPurchased());
            Assert.Equal('Y', run.Ad.IsDemoMode);
            // The store purchase added earlier is the only one, so removing it leaves the fake's
            // list empty.
            run.Tap("Remove Purchase - Android");
            Assert.Empty(CrossInAppBilling.Purchases);
        });

        [Fact]
        public void TestPagesBlankTheUserIdRemakeTheSampleConvertLegacyFilesAndDeleteTheSettings() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("MyLines", false, "UserID:100001");
            string sample = Path.Combine(run.Personal, "SAMP_EARNEST");
            // The copy must come before the delete because its source is inside the sample folder;
            // it leaves a lone Hamlet.sdb at the top of Personal, the layout that "Convert Legacy
            // Android Files" turns into a Hamlet folder holding Script.sdb.
            File.Copy(Path.Combine(sample, "Script.sdb"), Path.Combine(run.Personal, "Hamlet.sdb"));
            // With the sample folder gone, the Script.sdb found after "Make Sample Script" can
            // only have been written by that button.
            Directory.Delete(sample, true);
            run.Open("mnuPurchased");

            run.Tap("Make Sample Script");
            Assert.True(File.Exists(Path.Combine(sample, "Script.sdb")));
            run.Tap("Convert Legacy Android Files");
            Assert.True(File.Exists(Path.Combine(run.Personal, "Hamlet", "Script.sdb")));
            // The menu stays open after the UserID is blanked, so the next tap still works even
            // though IsDeveloper now reports false.
            run.Tap("Set UserID to Blank");
            Assert.Equal("", run.Settings()["UserID"]);
            Assert.False(run.Ad.IsDeveloper());
            run.Tap("Delete App Settings");
            Assert.False(File.Exists(Path.Combine(run.Personal, "AppSettings.txt")));
        });

        [Fact]
        public void TestPagesSendAnEmailATextAndCallAndHideAndShowLearnScript() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", false, "UserID:100001", "CurrentScriptID:SAMP_EARNEST");
            run.Open("mnuPurchased");
            run.Tap("Test Send Email");
            run.Tap("Test Text message");
            run.Tap("Test Phone call");
            // CrossMessaging.Sent keeps the taps' order: the email is recorded first as an
            // IEmailMessage, and the text and the call follow as strings, which Skip(1) compares
            // as a pair.
            Assert.Equal("Message From Director's Cut", Assert.IsAssignableFrom<IEmailMessage>(CrossMessaging.Sent[0]).Subject);
            Assert.Equal(new object[] { "SMS to 555-010-0100: Message From Director's Cut", "Call 555-010-0199 (Alex Land Line)" }, CrossMessaging.Sent.Skip(1));

            run.Tap("Hide Script Learn");
            Assert.DoesNotContain("Learn Script", run.MenuNames());
            run.Tap("Show Script Learn");
            // Showing the item again puts "Learn Script" directly before "General" in the menu
            // names, not at the end.
            Assert.Equal("Learn Script", run.MenuNames()[run.MenuNames().IndexOf("General") - 1]);
        });

        [Fact]
        public void TestPagesUploadTheMasterDatabaseAndDownloadTheServicesCopyIntoTheLoadedMaster()
        {
            // The service is disposed only after the whole Fresh.Run has finished, so uploads and
            // downloads inside it reach the same store.
            using (ServiceRun.Start())
                Fresh.Run(() =>
                {
                    AppRun run = AppRun.Start("StagePro", false, ServiceRun.Current.Setting, "UserID:100001", "CurrentScriptID:SAMP_EARNEST");
                    run.Open("mnuPurchased");
                    run.Tap("Master.sdb --> Web");
                    Assert.Equal("Alert: Upload / Master successfully uploaded [OK]", run.Answer("OK"));
                    string stored = Path.Combine(ServiceRun.Current.Store, "masters", "100001.sdb");
                    Assert.Equal("7", AppRun.Scalar(stored, "select count(*) from Contacts"));

                    // One contact is deleted from the service's copy only, so 7 - 1 = 6 proves the
                    // download replaced both the file in __Masters__ and the loaded Master.
                    AppRun.Exec(stored, "delete from Contacts where FirstName = 'Daniel'");
                    run.Tap("Web --> Master.sdb");
                    Assert.Equal("Alert: Upload / Master successfully downloaded [OK]", run.Answer("OK"));
                    Assert.Equal("6", AppRun.Scalar(Path.Combine(run.Personal, "__Masters__", "100001.sdb"), "select count(*) from Contacts"));
                    Assert.Equal(6, run.Ad.Master.Contacts.Count);
                });
        }

        [Fact]
        public void TestPagesPublishTheScriptToTheCastsMyLinesUsersWhoThenDownloadIt()
        {
            // The two Fresh.Run calls get separate HOMEs but share one service: the first acts as
            // the director's device and the second as a cast member's.
            using (ServiceRun.Start())
            {
                Fresh.Run(() =>
                {
                    AppRun run = AppRun.Start("StagePro", true, ServiceRun.Current.Setting, "UserID:100001", "CurrentScriptID:SAMP_EARNEST");
                    run.Open("mnuContacts");
                    ListView contacts = AppRun.Find<ListView>(run.Current).First();
                    // Daniel is given the numeric ID 200001, the UserID the second run logs in
                    // with, so publishing lists that user and the script reaches them.
                    contacts.SelectedItem = run.Ad.Master.Contacts.Single(c => c.FirstName == "Daniel");
                    run.Tap("Edit");
                    AppRun.Find<Entry>(run.Current).Single(e => e.Keyboard == Keyboard.Numeric).Text = "200001";
                    run.Tap("Done");

                    run.Open("mnuPurchased");
                    run.Tap("'Publish' Sript");
                    Assert.Equal("Alert: Upload / Script successfully uploaded [OK]", run.Answer("OK"));
                });
                Fresh.Run(() =>
                {
                    AppRun run = AppRun.Start("MyLines", false, ServiceRun.Current.Setting, "UserID:200001");
                    // DownloadList hands back the ListView through out so the script can be
                    // selected in it, and there must be exactly one script, owned by user 100001.
                    ScriptInfo script = Assert.Single(run.DownloadList(out ListView list));
                    Assert.Equal(("SAMP_EARNEST", "The Importance of Being Earnest", "100001"), (script.ID, script.Name, script.OwnerId));
                    list.SelectedItem = script;
                    run.Tap("Download");
                    // The first OK dismisses a prompt whose text is not checked; the second
                    // carries the success message.
                    run.Answer("OK");
                    Assert.Contains("Script Downloaded and Selected", run.Answer("OK"));
                    // Loading is waited for with Until, and only once ViewPage is current does
                    // Performance hold the downloaded cast of 7.
                    run.Until(() => run.Current is ViewPage);
                    Assert.Equal(7, run.Ad.Performance.Cast.Count);
                });
            }
        }

        [Fact]
        public void DemoApiClearsTheScriptAndMasterFoldersSetsUpTheSampleAgainAndClearsTheDeviceId() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", false, "UserID:100001");
            string sample = Path.Combine(run.Personal, "SAMP_EARNEST"), masters = Path.Combine(run.Personal, "__Masters__");
            run.Open("mnuDemoAPI");
            // The Device Id label is built from the AppID setting, the value that "Clear
            // Persistant Device ID" empties later.
            Assert.Contains(AppRun.Find<Label>(run.Current), l => l.Text == "Device Id: [ " + run.Settings()["AppID"] + " ]");
            run.Tap("Clear Script Folders");
            // Clearing script folders needs a Yes; it removes the sample folder but keeps the
            // master file, and clearing the master below does the reverse.
            Assert.Contains("clear SCRIPT folders", run.Answer("Yes"));
            Assert.False(Directory.Exists(sample));
            Assert.True(File.Exists(Path.Combine(masters, "100001.sdb")));

            run.Tap("Setup Sample Data");
            Assert.True(File.Exists(Path.Combine(sample, "Production.sdb")));
            run.Tap("Clear Master Folder");
            Assert.Contains("clear MASTER folder", run.Answer("Yes"));
            Assert.False(Directory.Exists(masters));
            Assert.True(Directory.Exists(sample));

            Assert.NotEqual("", run.Settings()["AppID"]);
            run.Tap("Clear Persistant Device ID");
            Assert.Equal("", run.Settings()["AppID"]);
            Assert.Contains(AppRun.Find<Label>(run.Current), l => l.Text == "Device Id: N/A");
        });

        [Fact]
        public void DemoApiEncryptLinesStoresTheLinesEncryptedAndTheScriptStillReadsTheSame()
        {
            Fresh.Run(() =>
            {
                AppRun run = AppRun.Start("MyLines", false, "UserID:100001", "CurrentScriptID:SAMP_EARNEST");
                string sdb = Path.Combine(run.Personal, "SAMP_EARNEST", "Script.sdb");
                // The lines are written to a file in run.Home because the second run is a new load
                // context that cannot share locals; the file carries them across the restart.
                File.WriteAllLines(Path.Combine(run.Home, "lines.txt"), run.Ad.script.lines.Select(l => l.Line));
                // This is the first spoken line in SequenceNum order, read before encryption so it
                // can be compared with what is stored afterwards.
                string first = AppRun.Scalar(sdb, "select Line from Lines where LineType = 'L' order by SequenceNum");
                run.Open("mnuDemoAPI");
                run.Tap("Encrypt Lines");

                Assert.Equal("1", AppRun.Scalar(sdb, "select Value from Settings where Parameter = 'ProtectLevel'"));
                string stored = AppRun.Scalar(sdb, "select Line from Lines where LineType = 'L' order by SequenceNum");
                // The stored text differs but DecryptString brings back the original, and
                // ProtectLevel 1 in the script's Settings tells a later start that the lines are
                // encrypted.
                Assert.NotEqual(first, stored);
                Assert.Equal(first, Utils.DecryptString(stored));
            });
            Fresh.Run(() =>
            {
                // No settings are passed: with sameHome the settings file from the first run is
                // still there, so the current script stays SAMP_EARNEST and its lines must read
                // the same as before encryption.
                AppRun run = AppRun.Start("MyLines");
                Assert.Equal("SAMP_EARNEST", run.Ad.scriptID);
                Assert.Equal(File.ReadAllLines(Path.Combine(run.Home, "lines.txt")), run.Ad.script.lines.Select(l => l.Line));
            }, sameHome: true);
        }

        [Fact]
        public void DemoApiPopupsShowWhatWasEnteredOrChosenAndTheRightMenuAndLeavePageOptions() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("MyLines", false, "UserID:100001");
            run.Open("mnuDemoAPI");
            DemoRightMenuPage page = run.On<DemoRightMenuPage>();
            // Every popup writes its outcome to the page's first Label, so one Func reads the
            // result after each step.
            Func<string> result = () => AppRun.Find<Label>(page).First().Text;
            run.Tap("Prompt Single Line");
            run.EnterText("Exit, pursued by a bear");
            Assert.Equal("Result: Entered Line: Exit, pursued by a bear", result());
            run.Tap("Prompt Line & Validate");
            // A single space counts as no value: validation raises an alert, the popup stays open,
            // and only Cancel closes it.
            run.EnterText(" ");
            Assert.Equal("Alert: Edit / Value must be entered [OK]", run.Answer("OK"));
            run.Tap(run.Button("Cancel", run.Popup()));
            Assert.Equal("Result: Cancel Pressed", result());
            run.Tap("Prompt Selection List");
            run.Choose("Item 3");
            Assert.Equal("Result: Single Select: Item 3", result());
            run.Tap("Prompt Multi Selection List");
            // The expected list has Item 1 but not Item 0, so the two Choose calls flip those
            // items against what the list already holds.
            run.Choose("Item 0");
            run.Choose("Item 1");
            run.Tap(run.Button("OK", run.Popup()));
            Assert.Equal("Result: Multi Select: Item 1, Item 2, Item 4, Item 6, Item 8", result());
            run.Tap("User Defined Popup");
            AppRun.Find<Entry>(run.Popup()).First().Text = "Lady Bracknell";
            run.Tap(run.Button("OK", run.Popup()));
            Assert.Equal("Result: OK Pressed from Popup: Lady Bracknell", result());

            // The right-menu entries are SelectableItems inside a ListView's ItemsSource; M1 is
            // kept so that its Title can be seen changing in place after RightMenu.
            SelectableItem m1 = AppRun.Find<ListView>(page).Select(l => l.ItemsSource).OfType<System.Collections.Generic.IEnumerable<SelectableItem>>().SelectMany(i => i).Single(i => i.Id == "M1");
            Assert.Equal("Set option 1 On", m1.Title);
            run.RightMenu("M1");
            Assert.Equal("Set option 1 Off", m1.Title);
            // After this tap, leaving is refused: opening About raises the Exit Check alert and
            // the same page stays current.
            run.Tap("OK to Exit Page");
            run.Open("mnuAbout");
            Assert.Equal("Alert: Exit Check / Cannot leave page [OK]", run.Answer("OK"));
            Assert.Same(page, run.Current);
        });

        [Fact]
        public void MiscTasksChangeServiceUrlSavesItAndTheNextCallDownloadsTheMasterFromThere()
        {
            using (ServiceRun.Start())
                Fresh.Run(() =>
                {
                    // No service setting is passed, so the app starts on its default URL and
                    // reaches the local service only through the URL change below.
                    AppRun run = AppRun.Start("StagePro", false, "UserID:100001", "CurrentScriptID:SAMP_EARNEST");
                    string stored = Path.Combine(ServiceRun.Current.Store, "masters", "100001.sdb");
                    Directory.CreateDirectory(Path.GetDirectoryName(stored));
                    // The service's copy is seeded from the local master with Daniel deleted, so a
                    // download that really came from there leaves 6 contacts.
                    File.Copy(Path.Combine(run.Personal, "__Masters__", "100001.sdb"), stored);
                    AppRun.Exec(stored, "delete from Contacts where FirstName = 'Daniel'");
                    run.Open("mnuProdTasks");

                    run.Tap("Change Service URL - http://www.script-service.example/ML_Service.svc/");
                    run.EnterText(ServiceRun.Current.BaseUrl);
                    Assert.Equal(ServiceRun.Current.BaseUrl, run.Settings()["LocalServiceUrl"]);
                    // The button is looked up by its new caption, which holds the URL just
                    // entered.
                    run.Button("Change Service URL - " + ServiceRun.Current.BaseUrl);
                    run.Tap("Download Master.Sdb");
                    Assert.Contains("download Master.Sdb", run.Answer("Yes"));
                    Assert.Equal("Alert: Cloud / Files successfully downloaded [OK]", run.Answer("OK"));
                    Assert.Equal("6", AppRun.Scalar(Path.Combine(run.Personal, "__Masters__", "100001.sdb"), "select count(*) from Contacts"));
                    Assert.Equal(6, run.Ad.Master.Contacts.Count);
                });
        }

        [Fact]
        public void MiscTasksUploadAllDataSendsEveryScriptFolderAndTheSettings()
        {
            using (ServiceRun.Start())
                Fresh.Run(() =>
                {
                    AppRun run = AppRun.Start("StagePro", false, ServiceRun.Current.Setting, "UserID:100001", "CurrentScriptID:SAMP_EARNEST");
                    run.Open("mnuProdTasks");
                    run.Tap("Upload All Data to Cloud");
                    run.Answer("Yes");
                    Assert.Equal("Alert: Cloud / Files successfully uploaded [OK]", run.Answer("OK"));
                    // The upload lands in exactly one new folder under uploads/100001, and each
                    // listed file there must match the device's copy byte for byte.
                    string upload = Assert.Single(Directory.GetDirectories(Path.Combine(ServiceRun.Current.Store, "uploads", "100001")));
                    foreach (string file in new[] { "AppSettings.txt", "SAMP_EARNEST/Script.sdb", "SAMP_EARNEST/Production.sdb", "SAMP_EARNEST/Act_1.Png", "__Masters__/100001.sdb" })
                        Assert.Equal(File.ReadAllBytes(Path.Combine(run.Personal, file)), File.ReadAllBytes(Path.Combine(upload, file)));
                });
        }

        [Fact]
        public void MiscTasksSaveAndRestoreTheProductionAndMasterFilesThroughTheDemoFolder() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", false, "UserID:100001", "CurrentScriptID:SAMP_EARNEST");
            string demo = Path.Combine(run.Personal, "__Demo__");
            run.Open("mnuProdTasks");
            run.Tap("Save Production To Device");
            Assert.Contains("Copy Production to Demo Folder", run.Answer("Yes"));
            // Saving the production copies the three act images and both databases into __Demo__;
            // saving the master then adds AppSettings.txt.
            Assert.Equal(new[] { "Act_1.Png", "Act_2.Png", "Act_3.Png", "Production.sdb", "Script.sdb" }, Directory.GetFiles(demo).Select(Path.GetFileName).OrderBy(f => f));
            run.Tap("Save Master To Device");
            run.Answer("Yes");
            Assert.True(File.Exists(Path.Combine(demo, "AppSettings.txt")));

            // Both sides are changed after saving: LANE is dropped from the demo copy and all
            // contacts from the live master, so the restores can be told apart.
            AppRun.Exec(Path.Combine(demo, "Production.sdb"), "delete from CastCrew where Role = 'LANE'");
            AppRun.Exec(Path.Combine(run.Personal, "__Masters__", "100001.sdb"), "delete from Contacts");
            run.Tap("Change Expiration Settings");
            AppRun.Find<Entry>(run.Popup()).First().Text = "2031-01-31";
            run.Tap(run.Button("Save", run.Popup()));
            run.Tap("Restore Production from Device");
            Assert.Contains("Copy Demo Folder to Production Data", run.Answer("Yes"));
            // The cast is restored from the changed demo copy, so it has 7 - 1 = 6 members.
            Assert.Equal(6, run.Ad.Performance.Cast.Count);
            run.Tap("Restore Master from  Device");
            run.Answer("Yes");
            run.Open("mnuAbout");
            // The expiration set at 2031-01-31 is gone because restoring the master also brought
            // back the AppSettings.txt saved before it was set.
            Assert.False(run.Settings().ContainsKey("SubscriptionExpiration"));
            Assert.Equal(7, run.Ad.Master.Contacts.Count);
        });

        [Fact]
        public void MiscTasksChangeExpirationSettingsSavesTheAppAndProductionDates() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", false, "UserID:100001", "CurrentScriptID:SAMP_EARNEST");
            run.Open("mnuProdTasks");
            run.Tap("Change Expiration Settings");
            Entry[] dates = AppRun.Find<Entry>(run.Popup()).ToArray();
            // The popup has four date Entries; only the first three defaults are checked, and the
            // fourth is overwritten below.
            Assert.Equal(new[] { "2000-01-01", "2000-01-01", "2001-01-01" }, dates.Take(3).Select(e => e.Text));
            dates[0].Text = "2031-01-31";
            dates[1].Text = "2030-06-01";
            dates[2].Text = "2030-12-31";
            dates[3].Text = "2030-06-02";
            run.Tap(run.Button("Save", run.Popup()));

            // The first two Entries go to app settings, the last two to the production's Settings
            // table, and the production's Expiration is also reloaded into Performance.
            Assert.Equal(("2031-01-31", "2030-06-01"), (run.Settings()["SubscriptionExpiration"], run.Settings()["LastCloudCheck"]));
            string production = Path.Combine(run.Personal, "SAMP_EARNEST", "Production.sdb");
            Assert.Equal("2030-12-31", AppRun.Scalar(production, "select Value from Settings where Parameter = 'Expiration'"));
            Assert.Equal("2030-06-02", AppRun.Scalar(production, "select Value from Settings where Parameter = 'LastExpirationCheck'"));
            Assert.Equal("2030-12-31", run.Ad.Performance.ProductionExpiration);
        });

        [Fact]
        public void MiscTasksCopyALegacyScriptsPrivateNotesIntoTheProduction() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", false, "UserID:100001", "CurrentScriptID:SAMP_EARNEST");
            AppRun.Exec(Path.Combine(run.Personal, "SAMP_EARNEST", "Script.sdb"), "alter table Lines add column PrivateNotes; update Lines set PrivateNotes = 'Cross down left' where id = 3; update Lines set PrivateNotes = '' where id = 4");
            run.Open("mnuProdTasks");
            run.Tap("Private: Script --> Production");
            run.Answer("OK");
            // The copied note keeps its LineId, is marked Posted N and records the current UserID
            // as its creator.
            Assert.Equal(new[] { "3", "Cross down left", "N", "100001" }, Assert.Single(run.Rows("SAMP_EARNEST/Production.sdb", "select LineId, PrivateNote, Posted, CreatedById from PrivateScriptNotes")).Values);
        });
    }
}
