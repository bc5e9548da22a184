/*
 * Runs the web-service jobs of the MyLines and StagePro editions end to end against ServiceRun,
 * checking both the app's dialogs and the files each side ends up with. Every test opens one
 * ServiceRun and then one or more Fresh.Run blocks, each of which starts the app with
 * ServiceRun.Current.Setting written into AppSettings.txt, so the app talks to that service. Tests
 * with two blocks use the first to put data on the service and the second to get it back under the
 * same UserID. Dialogs are read through AppRun.Answer, which waits for a dialog, answers it and
 * returns its text.
 */
using System.IO;
using System.Linq;
using Xamarin.Forms;
using AndroidHost;
using Xunit;

namespace Theatre.Tests
{
    /// <summary>
    /// The jobs that go through the web service, against its replacement (ServiceRun).
    /// </summary>
    public class CloudTests
    {
        [Fact]
        public void SignInCreatesAnAccountThenSignsInWithIt()
        {
            using (ServiceRun.Start())
                Fresh.Run(() =>
                {
                    // No UserID is preset, so the app starts unregistered and the account made
                    // here is the one the service hands out.
                    AppRun run = AppRun.Start("MyLines", false, ServiceRun.Current.Setting);
                    run.Open("mnuSignIn");
                    run.Tap("Setup a New Account");
                    // Answering "No" to the age question keeps the name field in use; "Yes" is
                    // taken in the next test.
                    Assert.Contains("under 13", run.Answer("No"));
                    Entry[] entries = AppRun.Find<Entry>(run.On<RegisterDevicePage>()).ToArray();
                    entries[0].Text = "Ann Actor";
                    entries[1].Text = "ann@example.org";
                    // The chained assignment gives the third and fourth entries the same text.
                    entries[2].Text = entries[3].Text = "secret-pass";
                    run.Tap("Create Account");
                    // The first dialog after Create Account is dismissed unread; the second one
                    // carries the email message.
                    run.Answer("OK");
                    Assert.Contains("An email was sent to ann@example.org", run.Answer("OK"));

                    run.Tap("Sign In");
                    run.Answer("OK");
                    // Settings() rereads AppSettings.txt on each poll, so this waits until the
                    // sign-in has written its UserID line.
                    run.Until(() => run.Settings().ContainsKey("UserID"));
                    // This is the same number that other tests preset as "UserID:200001".
                    Assert.Equal("200001", run.Settings()["UserID"]);
                    Assert.Equal("ann@example.org", run.Settings()["SignOnEmail"]);
                    Assert.False(InAppPurchasing.IsPurchased());
                });
        }

        [Fact]
        public void AnUnderThirteenAccountSignsInAtOnceAndAWrongPasswordOrNoEmailIsRefused()
        {
            using (ServiceRun.Start())
                Fresh.Run(() =>
                {
                    AppRun run = AppRun.Start("MyLines", false, ServiceRun.Current.Setting);
                    run.Open("mnuSignIn");
                    run.Tap("Setup a New Account");
                    run.Answer("Yes");
                    Entry[] entries = AppRun.Find<Entry>(run.On<RegisterDevicePage>()).ToArray();
                    // After "Yes", the first entry is hidden and the sign-in name goes into
                    // entries[1] instead.
                    Assert.False(entries[0].IsVisible);
                    entries[1].Text = "young_actor";
                    entries[2].Text = entries[3].Text = "secret-pass";
                    run.Tap("Create Account");
                    run.Answer("OK");
                    // Unlike the adult path, this account is signed on at once, with no separate
                    // Sign In.
                    Assert.Contains("you are now signed onto", run.Answer("OK"));
                    Assert.Equal("200001", run.Settings()["UserID"]);

                    // The entries are found again on the page now showing; its first entry already
                    // holds the name used to register.
                    entries = AppRun.Find<Entry>(run.Current).ToArray();
                    Assert.Equal("young_actor", entries[0].Text);
                    entries[1].Text = "wrong-pass";
                    run.Tap("Sign In");
                    run.Answer("OK");
                    // Answer returns the dialog as "Alert: title / message [buttons]", so the
                    // whole text can be compared.
                    Assert.Equal("Alert: Error / Invalid email or password [OK]", run.Answer("OK"));

                    entries[0].Text = "";
                    run.Tap("Sign In");
                    // An empty email is refused before any first dialog, so only one Answer is
                    // needed here.
                    Assert.Equal("Alert: Error / Please provide email address [OK]", run.Answer("OK"));
                    // Nothing is left open, and the UserID saved earlier is still there after both
                    // refusals.
                    Assert.Empty(Screen.Dialogs);
                    Assert.Equal("200001", run.Settings()["UserID"]);
                });
        }

        [Fact]
        public void ManageScriptsUploadSendsTheScriptAndRenamesItsFolderToTheServiceId()
        {
            using (ServiceRun.Start())
                Fresh.Run(() =>
                {
                    AppRun run = AppRun.Start("MyLines", false, ServiceRun.Current.Setting, "UserID:200001", "CurrentScriptID:SAMP_EARNEST");
                    Assert.Equal("SAMP_EARNEST", run.Ad.scriptID);
                    // The Lines count is kept as text from before the upload, to compare with the
                    // service's copy later.
                    string lines = AppRun.Scalar(Path.Combine(run.Personal, "SAMP_EARNEST", "Script.sdb"), "select count(*) from Lines");

                    Assert.Contains("Script successfully uploaded", run.UploadScript("SAMP_EARNEST"));
                    // The upload renames the folder: "SAMP_EARNEST" becomes "000-" + "200001" +
                    // "-SAMP_EARNEST", and the old folder is gone.
                    Assert.False(Directory.Exists(Path.Combine(run.Personal, "SAMP_EARNEST")));
                    Assert.True(File.Exists(Path.Combine(run.Personal, "000-200001-SAMP_EARNEST", "Script.sdb")));
                    // The service's replacement keeps each uploaded script under
                    // Store/scripts/<id>.
                    string stored = Path.Combine(ServiceRun.Current.Store, "scripts", "000-200001-SAMP_EARNEST", "Script.sdb");
                    Assert.Equal(lines, AppRun.Scalar(stored, "select count(*) from Lines"));
                    // Uploading the renamed script again succeeds and leaves its id unchanged
                    // rather than adding another prefix.
                    Assert.Contains("Script successfully uploaded", run.UploadScript("000-200001-SAMP_EARNEST"));
                    Assert.True(File.Exists(Path.Combine(run.Personal, "000-200001-SAMP_EARNEST", "Script.sdb")));
                });
        }

        [Fact]
        public void DownloadScriptListsTheUsersUploadsAndDownloadsOneOntoAnotherDevice()
        {
            using (ServiceRun.Start())
            {
                Fresh.Run(() =>
                {
                    AppRun run = AppRun.Start("MyLines", false, ServiceRun.Current.Setting, "UserID:200001");
                    Assert.Contains("Script successfully uploaded", run.UploadScript("SAMP_EARNEST"));
                });
                // A second start under the same UserID, which reaches the script only through the
                // service's list.
                Fresh.Run(() =>
                {
                    AppRun run = AppRun.Start("MyLines", false, ServiceRun.Current.Setting, "UserID:200001");
                    // Assert.Single returns the one entry; the out list is the page's ListView,
                    // which selects it below.
                    ScriptInfo script = Assert.Single(run.DownloadList(out ListView list));
                    // A tuple compares ID, name and owner in one assertion; the owner comes back
                    // empty.
                    Assert.Equal(("000-200001-SAMP_EARNEST", "The Importance of Being Earnest", ""), (script.ID, script.Name, script.OwnerId));

                    list.SelectedItem = script;
                    run.Tap("Download");
                    run.Answer("OK");
                    // After the confirmation the app moves on to the script itself, so this waits
                    // for ViewPage rather than for the dialog.
                    run.Until(() => run.Current is ViewPage);
                    Assert.Equal("000-200001-SAMP_EARNEST", run.Ad.scriptID);
                    Assert.True(File.Exists(Path.Combine(run.Personal, "000-200001-SAMP_EARNEST", "Script.sdb")));
                    Assert.Equal("Learn Script", run.Current.Title);
                });
            }
        }

        [Fact]
        public void DownloadScriptAsksToRegisterFirstAndRefusesAnActivationCode()
        {
            using (ServiceRun.Start())
            {
                Fresh.Run(() =>
                {
                    AppRun run = AppRun.Start("MyLines", false, ServiceRun.Current.Setting);
                    run.Open("mnuDownload");
                    // Without a UserID, opening Download Script asks to register; "Yes" leads to
                    // RegisterDevicePage, which On asserts.
                    Assert.Contains("You must register on web to Download Script", run.Answer("Yes"));
                    run.On<RegisterDevicePage>();
                });
                Fresh.Run(() =>
                {
                    AppRun run = AppRun.Start("MyLines", false, ServiceRun.Current.Setting, "UserID:200001");
                    // Nothing was uploaded in this test, so the list arrives empty.
                    Assert.Empty(run.DownloadList(out ListView list));
                    run.Tap("Activate");
                    run.EnterText("ABCD-1234");
                    Assert.Equal("Alert: Error / Invalid activation code [OK]", run.Answer("OK"));
                });
            }
        }

        [Fact]
        public void SupportSendsTheSelectedFilesAndRefreshServerLeavesTheFullVersionUnpaid()
        {
            using (ServiceRun.Start())
                Fresh.Run(() =>
                {
                    AppRun run = AppRun.Start("MyLines", false, ServiceRun.Current.Setting, "UserID:200001", "CurrentScriptID:SAMP_EARNEST");
                    run.Open("mnuAbout");
                    run.Tap("System Info");
                    run.Answer("Support");
                    run.On<DiagnosticsPage>();
                    // Button matches the whole text, ignoring only case, so the spaces around the
                    // label are needed.
                    run.Tap(" Send Selected Files ");
                    run.Answer("Yes");
                    Assert.Contains("Files successfully uploaded", run.Answer("OK"));
                    // One Send makes exactly one upload folder under uploads/<UserID>.
                    string upload = Assert.Single(Directory.GetDirectories(Path.Combine(ServiceRun.Current.Store, "uploads", "200001")));
                    Assert.Contains("Registered Number: 200001", File.ReadAllText(Path.Combine(upload, "SupportInfo.txt")));
                    // AppSettings.txt is compared byte for byte, so the copy sent must match the
                    // file as the app left it.
                    Assert.Equal(File.ReadAllBytes(Path.Combine(run.Personal, "AppSettings.txt")), File.ReadAllBytes(Path.Combine(upload, "AppSettings.txt")));
                    Assert.True(File.Exists(Path.Combine(upload, "SAMP_EARNEST", "Script.sdb")));

                    run.Tap(" Refresh Server ");
                    run.Answer("Yes");
                    Assert.Contains("Server refreshed", run.Answer("OK"));
                    // After the refresh, sys.txt holds "N" and the full version still reads as not
                    // purchased.
                    Assert.Equal("N", File.ReadAllText(Path.Combine(run.Personal, "sys.txt")));
                    Assert.False(InAppPurchasing.IsPurchased());
                });
        }

        [Fact]
        public void CheckScriptExpirationOnAProductionScriptIsRefusedAndItsPagesBecomeReadOnly()
        {
            using (ServiceRun.Start())
                Fresh.Run(() =>
                {
                    AppRun run = AppRun.Start("MyLines", false, ServiceRun.Current.Setting, "UserID:200001");
                    // A production is faked by copying the sample script into a folder whose id
                    // starts with "SCH-".
                    string production = Path.Combine(run.Personal, "SCH-200001-EARNEST");
                    Directory.CreateDirectory(production);
                    File.Copy(Path.Combine(run.Personal, "SAMP_EARNEST", "Script.sdb"), Path.Combine(production, "Script.sdb"));
                    run.Open("mnuSelect");
                    ListView scripts = AppRun.Find<ListView>(run.On<SelectScriptPage>()).First();
                    scripts.SelectedItem = ((System.Collections.Generic.IEnumerable<AvailScriptInfo>)scripts.ItemsSource).Single(s => s.ID == "SCH-200001-EARNEST");
                    // Setting SelectedItem stands in for the tap; Idle lets the app finish
                    // switching scripts.
                    run.Idle();

                    run.Open("mnuScriptInfo");
                    run.Tap("Check Script Expiration");
                    // The expected expiration is one day before the app's own date stamp,
                    // formatted as yyyy-MM-dd to match what the app stores.
                    string yesterday = System.DateTime.Parse(Utils.DateStamp()).AddDays(-1).ToString("yyyy-MM-dd");
                    // The check runs in the background, so this waits until the performance holds
                    // the new expiration.
                    run.Until(() => run.Ad.Performance.ProductionExpiration == yesterday);
                    // The expiration is also written to a Production.sdb that now sits beside the
                    // copied Script.sdb.
                    Assert.Equal(yesterday, AppRun.Scalar(Path.Combine(production, "Production.sdb"), "select Value from Settings where Parameter = 'Expiration'"));
                    Assert.Equal("N", run.Ad.Performance.ProductionSubscription);
                    Assert.Equal(yesterday, run.Settings()["SubscriptionExpiration"]);
                    Assert.True(run.Ad.Performance.IsExpired);
                    // Each of these five pages becomes read-only ("R") once the production has
                    // expired.
                    Assert.All(new[] { "mnuAvatars", "mnuBlocking", "mnuRehearsalNotes", "mnuCues", "mnuEditScript" }, page => Assert.Equal("R", run.Ad.PageCapabilities[page]));

                    run.Open("mnuEditScript");
                    Assert.Contains("restricted edits", run.Answer("OK"));
                    Assert.EndsWith(" - Expired - (View Only)", run.On<EditScriptPage>().Title);
                });
        }

        [Fact]
        public void SyncProductionWithCloudSendsNewRowsAndASecondDeviceGetsThemWithTheProduction()
        {
            using (ServiceRun.Start())
            {
                Fresh.Run(() =>
                {
                    // StagePro on a tablet, which offers the production jobs used below.
                    AppRun run = AppRun.Start("StagePro", true, ServiceRun.Current.Setting, "UserID:200001");
                    run.Open("mnuScriptMaint");
                    run.Tap("Create");
                    run.EnterText("Spring Play");
                    // The new id follows from the title: "Spring Play" with UserID 200001 gives
                    // "000-200001-Spring_Play".
                    run.Until(() => run.Ad.scriptID == "000-200001-Spring_Play");

                    run.Open("mnuContacts");
                    run.Tap("Add");
                    // Only visible entries are taken, so fields[0] and fields[1] are the two shown
                    // for a new contact.
                    Entry[] fields = AppRun.Find<Entry>(run.Current).Where(e => e.IsVisible).ToArray();
                    fields[0].Text = "Bea";
                    fields[1].Text = "Director";
                    run.Tap("Done");
                    run.Open("mnuCalendar");
                    run.Tap("Add Event");
                    // Popup() waits for the in-page popup, so the editor is found only after Add
                    // Event has opened it.
                    AppRun.Find<Editor>(run.Popup()).First().Text = "Read-through";
                    run.Tap(run.Button("OK", run.Popup()));
                    run.Open("mnuToDo");
                    run.Tap("Add");
                    AppRun.Find<Editor>(run.Popup()).First().Text = "Book the hall";
                    run.Tap(run.Button("OK", run.Popup()));

                    run.Open("mnuProdTasks");
                    run.Tap("Sync Production with Cloud");
                    run.Answer("Yes");
                    Assert.Contains("Changes Successfully Merged", run.Answer("OK"));
                    // Once merged, the contact's ContactId is all digits.
                    Assert.Matches("^[0-9]+$", run.Ad.Master.Contacts.Single(c => c.FirstName == "Bea").ContactId);
                    // The to-do item is marked as posted after the sync.
                    Assert.Equal("Y", run.Ad.Performance.ToDoItems.Single(t => t.Note == "Book the hall").Posted);
                });
                Fresh.Run(() =>
                {
                    AppRun run = AppRun.Start("StagePro", false, ServiceRun.Current.Setting, "UserID:200001");
                    // Single picks the play by name, so the test does not depend on what else the
                    // list holds.
                    ScriptInfo play = run.DownloadList(out ListView list).Single(s => s.Name == "Spring Play");
                    list.SelectedItem = play;
                    run.Tap("Download");
                    run.Answer("OK");
                    // Downloading a production selects it as well, which the second dialog
                    // reports.
                    Assert.Contains("Production Downloaded and Selected", run.Answer("OK"));
                    run.Open("mnuProdTasks");
                    // Syncing on this start is what brings the first start's rows onto it.
                    run.Tap("Sync Production with Cloud");
                    run.Answer("Yes");
                    Assert.Contains("Changes Successfully Merged", run.Answer("OK"));

                    Assert.Equal("000-200001-Spring_Play", run.Ad.scriptID);
                    // First and last name together show that both fields typed on the first start
                    // came through.
                    Assert.Matches("^[0-9]+$", run.Ad.Master.Contacts.Single(c => c.FirstName == "Bea" && c.LastName == "Director").ContactId);
                    // The event must belong to the production that was downloaded, not only exist.
                    Assert.Single(run.Ad.Master.CalendarEvents, e => e.EvtText == "Read-through" && e.ProductionId == run.Ad.scriptID);
                    Assert.Single(run.Ad.Performance.ToDoItems, t => t.Note == "Book the hall");
                });
            }
        }
    }
}
