/*
 * Drives the app's stage pages end to end through AppRun, tapping buttons, answering alerts and
 * calling the web view's native handlers as a user would. Each test then checks the outcome by
 * querying the production's .sdb files, the mails in CrossMessaging.Sent, files on disk, or the
 * titles and enabled state of controls. Tests that need prepared data write it in one Fresh.Run
 * and read it in a later one passed sameHome: true. AttachStageRenderer must be called before a
 * page with a stage opens, Touch feeds scaled touches to it, and Rows flattens query results into
 * pipe-joined strings so whole result sets compare with one Assert.Equal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Views;
using Plugin.Messaging;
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
            // The first editor holds the Principals list and the second the Ensemble list, as the
            // Role column read back below shows.
            Editor[] editors = AppRun.Find<Editor>(run.On<AvatarPage>()).ToArray();
            Assert.Equal("Algy, Jack, Lane, LadyB, Gwen", editors[0].Text);
            editors[0].Text = "Algy, Jack, Lane, LadyB, Gwen, Chasuble";
            editors[1].Text = "Maid, Jack";
            // Jack is now in both lists, so the check reports him with a count of 2. Chasuble,
            // listed once, is not reported.
            run.Tap("Check For Duplicates");
            Assert.Contains("The following avatars are duplicated.\nJack - 2", run.Answer("OK"));

            // Opening another page leaves the Avatars page, and leaving is what stores the edited
            // lists. Nothing before this line saves them.
            run.Open("mnuAbout");
            Assert.Equal(new[] { "~Ensemble|Maid, Jack", "~Principals|Algy, Jack, Lane, LadyB, Gwen, Chasuble" },
                Rows(run, "Production.sdb", "select Role, Name from Avatars order by Role"));
            // The Avatars_Posted flag is back at N, so the changed lists count as not yet posted.
            Assert.Equal(new[] { "N" }, Rows(run, "Production.sdb", "select Value from Settings where Parameter = 'Avatars_Posted'"));
        });

        [Fact]
        public void BlockingMovesAnAvatarOnTheStageChosenAndKeepsThePrivateNoteAndTheNotation() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", true, "CurrentScriptID:SAMP_EARNEST");
            // Attached before the Blocking page opens, so that the page's ImageWithTouch is caught
            // when it is added and its drawing commands reach this DrawView.
            DrawView stage = AttachStageRenderer();
            // Nine labels take two home rows above the stage; only the one moved is on the stage.
            run.Open("mnuAvatars");
            AppRun.Find<Editor>(run.On<AvatarPage>()).First().Text = "Algy, Jack, Lane, LadyB, Gwen, Chasuble, Merriman, Cecily, Prism";
            run.Open("mnuBlocking");
            HybridWebView web = AppRun.Find<HybridWebView>(run.On<BlockingPage>()).Single();
            List<string> js = new List<string>();
            // Records every script the page asks the web view to run, so later asserts can check
            // the calls in order or by content.
            web.EvalRequested += (sender, e) => js.Add(e.Script);

            run.Tap("Select Scene");
            run.Choose("Act 2 - Garden at the Manor House, Woolton");
            // Plays the web page's load callback. After the scene is chosen, the page answers it
            // by asking the web view to show and select row r_22.
            run.Native("_PageLoaded", "", web);
            Assert.Contains("function ChangeDialog(", ((HtmlWebViewSource)web.Source).Html);
            Assert.Equal(" ShowAndSelectLine('r_22',true)", js.Last());
            run.Native("RowHtmlPressed", "r_23", web);
            run.Tap("Select Stage");
            run.Choose("Act_2.Png");

            // Jack's label, in its home row above the stage, dragged to the stage's middle.
            DrawingItem jack = ImageWithTouch._instance.DrawSettings.DrawList.Single(d => d.TextValue == "Jack");
            // The first drawn item's Y is used as a reference height, so the drop points below are
            // given relative to it rather than as absolute stage positions.
            double top = ImageWithTouch._instance.DrawSettings.DrawList[0].Y;
            // Presses at the middle of Jack's label. The middle is reckoned as half a label height
            // above its Y.
            Touch(run, stage, MotionEventActions.Down, jack.X + jack.Width / 2, jack.Y - jack.Height / 2);
            Touch(run, stage, MotionEventActions.Move, 250, top + 126);
            Touch(run, stage, MotionEventActions.Up, 250, top + 126);

            run.Tap("Private");
            run.EnterText("Jack waits by the tea-table.");
            CustomExtendedEditor dialog = AppRun.Find<CustomExtendedEditor>(run.Current).Single();
            // Cross is tapped while the private-note editor is still shown, and the line's text
            // then begins with X, as checked further down.
            run.Tap("Cross");
            ((IElementController)dialog).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
            ((IElementController)dialog).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
            run.Idle();
            // Pressing the next row is the step after which the moved avatar, the private note and
            // the notation are all found in the database.
            run.Native("RowHtmlPressed", "r_24", web);

            Assert.Contains("ShowAsBlocking('r_23', true)", js);
            // The stored position is not the touch point: x 250 is kept as 502. Posted stays N
            // until the blocking is posted.
            Assert.Equal(new[] { "Act_2|Jack:502,400|N" }, Rows(run, "Production.sdb", "select Stage, Positions, Posted from Blocking where LineId = 24"));
            Assert.Equal(new[] { "Jack waits by the tea-table.|N" }, Rows(run, "Production.sdb", "select PrivateNote, Posted from PrivateScriptNotes where LineId = 24"));
            Assert.Equal(new[] { "1" }, Rows(run, "Production.sdb", "select Value from Settings where Parameter = 'BlockingScenePos'"));
            Assert.StartsWith("X Jack and Algernon", Rows(run, "Script.sdb", "select Line from Lines where id = 24").Single());

            // The page opened again shows the line's new blocking, and Jack keeps his place when Lane is moved.
            run.Open("mnuAbout");
            // A new DrawView is attached before the page is reopened, because the old one was tied
            // to the previous ImageWithTouch.
            stage = AttachStageRenderer();
            run.Open("mnuBlocking");
            web = AppRun.Find<HybridWebView>(run.Current).Single();
            // The rebuilt page marks row r_23 with the HasBlocking class, so the saved blocking is
            // what the page reads back.
            Assert.Contains("<tr id='r_23' class='HasBlocking'", ((HtmlWebViewSource)web.Source).Html);
            run.Native("_PageLoaded", "", web);
            run.Native("RowHtmlPressed", "r_23", web);
            DrawingItem lane = ImageWithTouch._instance.DrawSettings.DrawList.Single(d => d.TextValue == "Lane");
            top = ImageWithTouch._instance.DrawSettings.DrawList[0].Y;
            Touch(run, stage, MotionEventActions.Down, lane.X + lane.Width / 2, lane.Y - lane.Height / 2);
            Touch(run, stage, MotionEventActions.Move, 100, top + 51);
            Touch(run, stage, MotionEventActions.Up, 100, top + 51);
            run.Native("RowHtmlPressed", "r_24", web);
            // Moving Lane adds his position after Jack's, separated by ';'. Jack's earlier 502,400
            // stays as it was.
            Assert.Equal(new[] { "Act_2|Jack:502,400;Lane:202,160|N" }, Rows(run, "Production.sdb", "select Stage, Positions, Posted from Blocking where LineId = 24"));
        });

        [Fact]
        public void BlockingOffersTheEmptyStageToAProductionWithoutStagePictures()
        {
            // The first run deletes every .Png stage picture of the sample production. The second
            // run depends on that deletion, so it is passed sameHome: true.
            Fresh.Run(() =>
            {
                AppRun run = AppRun.Start("StagePro", true, "CurrentScriptID:SAMP_EARNEST");
                foreach (string picture in Directory.GetFiles(Path.Combine(run.Personal, "SAMP_EARNEST"), "*.Png"))
                    File.Delete(picture);
            });
            Fresh.Run(() =>
            {
                AppRun run = AppRun.Start("StagePro", true, "CurrentScriptID:SAMP_EARNEST");
                AttachStageRenderer();
                run.Open("mnuBlocking");
                run.Tap("Select Stage");
                run.Choose("emptystage.png");
                // With no pictures left, the chooser still offers emptystage.png, and choosing it
                // shows a label named after it.
                Assert.Contains(AppRun.Find<Label>(run.Current), l => l.Text == "emptystage");
            }, sameHome: true);
        }

        [Fact]
        public void RehearsalNotesAreAddedFromAQuickNoteOrTypedForRolesThenEditedAndRemoved() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", true, "CurrentScriptID:SAMP_EARNEST");
            run.Open("mnuRehearsalNotes");
            // The NR right-hand menu item asks for a rehearsal name and starts a new rehearsal. It
            // is stored below as rehearsal number 3.
            run.RightMenu("NR");
            run.EnterText("Run-through Act 2");
            run.On<NotesPage>();
            run.Native("RowHtmlPressed", "r_25");

            // The Missed Line quick note fills the popup editor with a ready-made text. It is
            // stored with the role ALGERNON although no role was chosen here.
            run.Tap("Missed Line");
            Assert.Equal("Line was skipped.", AppRun.Find<Editor>(run.Popup()).Single().Text);
            run.Tap(run.Button("OK", run.Popup()));
            run.Tap("Add Note");
            AppRun.Find<Editor>(run.Popup()).Single().Text = "Speak up.";
            // No Roles opens the role chooser. JACK chosen there becomes the note's Roles value.
            run.Tap(run.Button("No Roles", run.Popup()));
            run.Choose("JACK");
            run.Tap(run.Button("OK", run.Popup()));
            Assert.Equal(new[] { "26|ALGERNON|Line was skipped.|N", "26|JACK|Speak up.|N" },
                Rows(run, "Production.sdb", "select LineId, Roles, Note, Posted from RehearsalNotes where RehNum = 3 order by id"));

            ListView notes = AppRun.Find<ListView>(run.Current).First(l => l.ItemsSource is List<RehearsalNote>);
            // Notes are picked by setting SelectedItem on the list that holds RehearsalNote items.
            // Edit Note and Remove Note act on that selection.
            notes.SelectedItem = ((List<RehearsalNote>)notes.ItemsSource).Single(n => n.Note == "Speak up.");
            run.Tap("Edit Note");
            AppRun.Find<Editor>(run.Popup()).Single().Text = "Speak up, please.";
            run.Tap(run.Button("OK", run.Popup()));
            notes.SelectedItem = ((List<RehearsalNote>)notes.ItemsSource).Single(n => n.Note == "Line was skipped.");
            run.Tap("Remove Note");
            // Removal waits for this Yes, so only the edited JACK note is left.
            run.Answer("Yes");

            Assert.Equal(new[] { "3|Run-through Act 2" }, Rows(run, "Production.sdb", "select RehNum, Name from Rehearsals where RehNum = 3"));
            Assert.Equal(new[] { "26|JACK|Speak up, please.|N" },
                Rows(run, "Production.sdb", "select LineId, Roles, Note, Posted from RehearsalNotes where RehNum = 3"));
            Assert.Equal(new[] { "N" }, Rows(run, "Production.sdb", "select Value from Settings where Parameter = 'Rehearsals_Posted'"));
        });

        [Fact]
        public void RehearsalNotesAreMailedAsOneCombinedNoteOrOneNotePerRole() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", true, "CurrentScriptID:SAMP_EARNEST");
            run.Open("mnuRehearsalNotes");
            run.RightMenu("MN");
            run.On<EmailNotes>();
            run.Tap("Send One Combined Note");
            // The combined note is sent first as one mail, then the individual notes as one mail
            // per recipient. The prompt between individual mails is answered once here.
            run.Tap("Send Individual Notes");
            Assert.Contains("Press OK to send next Note", run.Answer("OK"));

            List<IEmailMessage> mails = CrossMessaging.Sent.Cast<IEmailMessage>().ToList();
            // Three mails are expected in order: one combined mail to both cast members, then one
            // mail to each of them alone.
            Assert.Equal(new[] { "thomas.hale@example.com,margaret.shaw@example.com", "thomas.hale@example.com", "margaret.shaw@example.com" },
                mails.Select(m => string.Join(",", m.Recipients)));
            Assert.All(mails, m => Assert.Equal("'The Importance of Being Earnest' rehearsal notes for Blocking Act 1", m.Subject));
            Assert.Contains("Did not go to the proper mark.", mails[0].Message);
            Assert.Contains("Entrance was late.", mails[0].Message);
            // The second mail lacks a note the combined one carries, so individual mails hold only
            // their own recipient's notes.
            Assert.DoesNotContain("Entrance was late.", mails[1].Message);
            Assert.Contains("Cast notes for: LADY BRACKNELL", mails[2].Message);
        });

        [Fact]
        public void CuesArePlacedInATappedLineWithTheWarnStandByAndGoButtonsAndSaved() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", true, "CurrentScriptID:SAMP_EARNEST");
            run.Open("mnuCues");
            HybridWebView web = AppRun.Find<HybridWebView>(run.On<CuesPage>()).Single();
            List<string> js = new List<string>();
            web.EvalRequested += (sender, e) => js.Add(e.Script);
            run.Native("RowHtmlPressed", "r_3", web);
            CustomExtendedEditor line = AppRun.Find<CustomExtendedEditor>(run.Current).Single();
            Assert.Equal("I didn't think it polite to listen, sir.", line.Text);

            // The chosen cue type sets the marker's prefix: Sound gives the S- markers seen below.
            AppRun.Find<Picker>(run.Current).Single().SelectedItem = "Sound";
            // Where the caret is, as the editor's renderer reports it when the page asks.
            line.WorkAroundCursorPos = 0;
            run.Tap("Warning");
            // Each marker is inserted at the reported caret position, surrounded by spaces. The
            // Stand By marker thus sits before " polite", which leaves the double space in the
            // expected text.
            line.WorkAroundCursorPos = line.Text.IndexOf(" polite");
            run.Tap("Stand By");
            line.WorkAroundCursorPos = line.Text.Length;
            run.Tap("Go");
            Assert.Equal(" /S-Warning I didn't think it /S-StandBy  polite to listen, sir. /S-Go ", line.Text);
            run.Tap("Save Changes");

            // CharPos counts in the line's text without markers. " polite" starts at 17 and the
            // plain line is 40 characters long, so the 12-character Warning marker already
            // inserted before them is not counted.
            Assert.Equal(new[] { "0|S-Warning|N", "17|S-StandBy|N", "40|S-Go|N" },
                Rows(run, "Production.sdb", "select CharPos, CueLineId, Posted from Cues where LineId = 4 order by CharPos"));
            // After saving, the page redraws column 2 of row r_3 through ChangeColumnHtml, so the
            // table shows the new cues without a reload.
            Assert.StartsWith("ChangeColumnHtml('r_3', 2, ", js.Last());

            // A cue placed but not saved is saved when another scene is picked.
            run.Native("RowHtmlPressed", "r_5", web);
            line.WorkAroundCursorPos = 0;
            run.Tap("Go");
            run.Tap("Select Scene");
            run.Choose("Act 2 - Garden at the Manor House, Woolton");
            Assert.Equal(new[] { "0|S-Go|N" }, Rows(run, "Production.sdb", "select CharPos, CueLineId, Posted from Cues where LineId = 6"));
        });

        [Fact]
        public void CallShowShowsTheLinesOfTheScenesChosenWithTheirCues() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", false, "CurrentScriptID:SAMP_EARNEST");
            run.Open("mnuCallShow");
            run.Tap("Select Scenes");
            run.Choose("Act 1 - Morning-room in Algernon's flat in Half-Moon Street");
            run.Choose("Act 2 - Garden at the Manor House, Woolton");
            // Both scenes are chosen before OK, and the label that starts with Act 1 then also
            // names the Act 2 scene.
            run.Tap(run.Button("OK", run.Popup()));

            string html = ((HtmlWebViewSource)AppRun.Find<WebView>(run.On<CallShowPage>()).Single().Source).Html;
            Assert.Contains("Garden at the Manor House, Woolton", AppRun.Find<Label>(run.Current).First(l => l.Text.StartsWith("Act 1")).Text);
            // A cue in a line is shown as a marked span before the line's text, and the cue's own
            // description appears as a row of its own.
            Assert.Contains("<td><span class='CueColor_1 CueHilite_1'> /S1-Go </span>Lane is arranging afternoon tea", html);
            Assert.Contains("<td><span class='CueColor_1'>S1-Go: Piano music from the next room</span></td>", html);
            Assert.Contains("I suppose a man may eat his own muffins", html);
            Assert.DoesNotContain("My own one!", html);
        });

        [Fact]
        public void InformUpdatedScriptsMailsTheCastAndCrewWhoHaveAMyLinesAccount()
        {
            Fresh.Run(() =>
            {
                AppRun run = AppRun.Start("StagePro");
                // Gives two contacts in the master database a MyLines user id. The second run then
                // expects exactly those two as recipients.
                AppRun.Exec(Path.Combine(run.Personal, "__Masters__", "100001.sdb"),
                    "update Contacts set MyLinesUserId = '200001' where ContactId in ('5002', '5007')");
            });
            Fresh.Run(() =>
            {
                AppRun run = AppRun.Start("StagePro", false, "CurrentScriptID:SAMP_EARNEST");
                run.Open("mnuProdTasks");
                run.Tap("Inform Updated Scripts");

                // Exactly one mail is sent, with all recipients on it rather than one mail each.
                IEmailMessage mail = Assert.IsAssignableFrom<IEmailMessage>(CrossMessaging.Sent.Single());
                Assert.Equal(new[] { "thomas.hale@example.com", "robert.lowe@example.com" }, mail.Recipients);
                Assert.Equal("Updated Script", mail.Subject);
                Assert.Equal("The Script has been updated.  Please download the new version.", mail.Message);
            }, sameHome: true);
        }

        [Fact]
        public void MiscTasksChangesTheColourSchemeThatTheMenuFollowsSavesTheSchemesAndOpensTheLearnSettings()
        {
            Fresh.Run(() =>
            {
                AppRun run = AppRun.Start("StagePro", false, "CurrentScriptID:SAMP_EARNEST", "UserID:100001");
                // Writes a Night scheme that sets only MenuBackground and MenuText. The save
                // further down fills in the keys it leaves out.
                File.WriteAllText(Path.Combine(run.Personal, "ColorSchemes.txt"), "Night=MenuBackground:10,10,40;MenuText:250,250,0\n");
            });
            Fresh.Run(() =>
            {
                AppRun run = AppRun.Start("StagePro");
                run.Open("mnuProdTasks");
                run.Tap("Change Color Schemes");
                run.Choose("Night");
                Assert.Equal("Night", run.Settings()["ColorScheme"]);
                // The main menu's background takes the Night MenuBackground 10,10,40 at once, with
                // no restart.
                Assert.Equal(Color.FromRgb(10, 10, 40), AppRun.Find<ListView>(run.Ad.MainMenu).First().BackgroundColor);

                run.Tap("Save Color Schemes");
                // Night keeps its own MenuText 250,250,0 and MenuBackground 10,10,40. It takes
                // TextBackground, NavTint and NavBarText from the Default values, since the file
                // gave it none.
                Assert.Equal(new[] { "Default=TextBackground:255,255,255;NavTint:40,60,110;MenuText:255,255,255;NavBarText:255,255,255;MenuBackground:50,50,60",
                    "Night=TextBackground:255,255,255;NavTint:40,60,110;MenuText:250,250,0;NavBarText:255,255,255;MenuBackground:10,10,40" },
                    File.ReadAllLines(Path.Combine(run.Personal, "ColorSchemes.txt")));
                run.Tap("Learn Visual Settings");
                run.On<VisualSettingsPage>();
                run.Open("mnuProdTasks");
                run.Tap("Learn Audio Settings");
                run.On<AudioSettingsPage>();
            }, sameHome: true);
            // A further run starts with Night, so the chosen scheme is kept across restarts.
            Fresh.Run(() => Assert.Equal("Night", AppRun.Start("StagePro").Ad.Colors.SchemeName), sameHome: true);
        }

        [Fact]
        public void APageTheUserMayNotUseIsRefusedAndOneTheUserMayOnlyReadOpensViewOnly()
        {
            Fresh.Run(() =>
            {
                AppRun run = AppRun.Start("StagePro", true);
                // UserCapabilities holds a JSON list of per-user rights. For user 200002, Avatars
                // is N (refused) and Cues is R (view only). Blocking is not listed, and the page
                // below opens with its full title.
                AppRun.Exec(Path.Combine(run.Personal, "SAMP_EARNEST", "Production.sdb"), "insert into Settings (Parameter, Value) values ('UserCapabilities', " +
                    "'[{\"UserId\":\"100001\",\"EditAvatars\":\"R\"},{\"UserId\":\"200002\",\"EditAvatars\":\"N\",\"EditCues\":\"R\"}]')");
            });
            Fresh.Run(() =>
            {
                AppRun run = AppRun.Start("StagePro", true, "CurrentScriptID:SAMP_EARNEST", "UserID:200002");
                run.Open("mnuAvatars");
                Assert.Equal("Alert: No Access / Access is not authorized for this option.  Contact your stage manager. [OK]", run.Answer("OK"));
                // After the refusal the app stays on or returns to the About page rather than
                // opening Avatars.
                run.On<AboutPage>();

                run.Open("mnuCues");
                Assert.Equal("Cues - (View Only)", run.On<CuesPage>().Title);
                // In view-only mode the cue buttons and the line editor are disabled, so no cue
                // can be placed.
                Assert.False(run.Button("Warning").IsEnabled);
                Assert.False(AppRun.Find<CustomExtendedEditor>(run.Current).Single().IsEnabled);
                run.Open("mnuBlocking");
                Assert.Equal("Blocking", run.On<BlockingPage>().Title);
            }, sameHome: true);
        }

        [Fact]
        public void AnExpiredProductionOpensItsStagePagesAndItsScriptViewOnlyAndTheNextOneLoadedIsWritableAgain()
        {
            Fresh.Run(() =>
            {
                AppRun run = AppRun.Start("StagePro", true);
                // A copy of the sample production under a new id is given an Expiration setting,
                // so the sample production itself stays writable for the end of the test.
                string production = Path.Combine(run.Personal, "XXX-100001-001");
                Directory.CreateDirectory(production);
                foreach (string file in Directory.GetFiles(Path.Combine(run.Personal, "SAMP_EARNEST")))
                    File.Copy(file, Path.Combine(production, Path.GetFileName(file)));
                AppRun.Exec(Path.Combine(production, "Production.sdb"), "insert into Settings (Parameter, Value) values ('Expiration', '2020-06-30')");
            });
            Fresh.Run(() =>
            {
                AppRun run = AppRun.Start("StagePro", true, "CurrentScriptID:XXX-100001-001");
                Assert.True(run.Ad.Performance.IsExpired);
                // Each of these five pages opens with the Expired view-only title. Props, opened
                // below, keeps its plain title.
                foreach (string page in new[] { "mnuAvatars", "mnuBlocking", "mnuRehearsalNotes", "mnuCues", "mnuEditScript" })
                {
                    run.Open(page);
                    Assert.EndsWith(" - Expired - (View Only)", run.Current.Title);
                }
                // The loop ends on the script editor, whose alert about editing information is
                // answered here before its Add Lines button is checked.
                Assert.Contains("Editing information", run.Answer("OK"));
                Assert.False(run.Button("Add Lines").IsEnabled);
                run.Open("mnuRehearsalNotes");
                Assert.False(run.Button("Add Note").IsEnabled);
                run.Open("mnuAvatars");
                Assert.All(AppRun.Find<Editor>(run.Current), e => Assert.False(e.IsEnabled));
                run.Open("mnuProps");
                Assert.Equal("Props", run.Current.Title);

                // The next production loaded is writable again, down to the cells of its lists.
                run.Open("mnuSelect");
                ListView scripts = AppRun.Find<ListView>(run.On<SelectScriptPage>()).First();
                // Loading the sample production from the select page makes it the current
                // production again. The answered alert completes the load.
                scripts.SelectedItem = ((IEnumerable<AvailScriptInfo>)scripts.ItemsSource).Single(s => s.ID == "SAMP_EARNEST");
                run.Answer("OK");
                run.Open("mnuCues");
                run.On<CuesPage>();
                run.Native("RowHtmlPressed", "r_1");
                // Enabled state is checked down to the cells: the first templated cue cell's Entry
                // controls and the first script line cell's button must all be usable.
                Cell cue = ((ITemplatedItemsView<Cell>)AppRun.Find<ListView>(run.Current).Single(l => l.ItemsSource is List<TechCue>)).TemplatedItems[0];
                Assert.All(AppRun.Find<Entry>(((ViewCell)cue).View), e => Assert.True(e.IsEnabled));
                run.Open("mnuEditScript");
                Cell line = ((ITemplatedItemsView<Cell>)AppRun.Find<ListView>(run.On<EditScriptPage>()).Single(l => l.ItemsSource is List<LineItem>)).TemplatedItems[0];
                Assert.True(AppRun.Find<Button>(((ViewCell)line).View).Single().IsEnabled);
            }, sameHome: true);
        }

        /// <summary>
        /// Plays the ImageWithTouchRenderer's part for the stage of the page to come: a DrawView
        /// that takes each DrawSettings command of the ImageWithTouch once it is on screen.
        /// </summary>
        static DrawView AttachStageRenderer()
        {
            // The DrawView is created now, while the stage it will draw is added later. The
            // handler below links the two once the ImageWithTouch appears.
            DrawView view = new DrawView(Forms.Context);
            AndroidHost.Screen.App.DescendantAdded += (sender, e) =>
            {
                if (e.Element is ImageWithTouch image)
                    image.PropertyChanged += (s, p) =>
                    {
                        // Only a change of DrawSettings is passed on, and each new DrawSettings
                        // replaces what the view draws.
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
            // Positions are in stage units and are scaled to device pixels here: with a factor of
            // 2, x 250 is sent as 500.
            view.OnTouchEvent(new MotionEvent(action, (float)x * scale, (float)y * scale));
            // Lets the work queued by the touch finish, so the next touch or assert sees its
            // effect.
            run.Idle();
        }

        /// <summary>
        /// The rows of a query on a file of the sample production (or the path given), each row's
        /// columns joined with '|'.
        /// </summary>
        static List<string> Rows(AppRun run, string file, string sql)
        {
            // Always reads files of the sample production, joining each row's values with '|'. A
            // row of LineId 24 with stage Act_2 thus reads "Act_2|Jack:502,400|N".
            return run.Rows(Path.Combine("SAMP_EARNEST", file), sql).Select(r => string.Join("|", r.Values)).ToList();
        }
    }
}
