/*
 * Runs the production jobs against the sample production and checks each change on the page, in
 * memory on run.Ad, and in SQLite rows read with run.Rows. Most facts start on SAMP_EARNEST, act
 * through run.Open and run.Tap, and many open another menu before the row checks. Production rows
 * are read from Pd, while contacts, calendar events and options are read from Md; a Posted value
 * of N marks each row changed here and not yet synced. Mail, text and call actions land in
 * CrossMessaging.Sent, with texts and calls stored as plain strings.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Plugin.Messaging;
using Xamarin.Forms;
using Xunit;

namespace Theatre.Tests
{
    /// <summary>
    /// StagePro's production jobs (cast, roles, to-do, meetings, calendar, props, communications,
    /// contacts, options), each from the start on the StagePro sample.
    /// </summary>
    public class ProductionJobsTests
    {
        /// <summary>
        /// Relative path of the sample production's database, as passed to run.Rows.
        /// </summary>
        const string Pd = "SAMP_EARNEST/Production.sdb";
        /// <summary>
        /// Relative path of the master database that holds contacts, calendar events and options in
        /// these checks.
        /// </summary>
        const string Md = "__Masters__/100001.sdb";

        [Fact]
        public void CastCrewRemovesAddsAndAssignsMembers() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", false, "CurrentScriptID:SAMP_EARNEST");
            run.Open("mnuCastCrew");
            ListView list = AppRun.Find<ListView>(run.On<CastPage>()).First();
            List<CastMember> members = ((IEnumerable<CastMember>)list.ItemsSource).ToList();
            // Builds the cell for every row up front, so each CastCell exists before one is
            // edited.
            for (int i = 0; i < members.Count; i++)
                AppRun.Cell<CastCell>(list, i);

            // The member removed here is added back at once; the check at the end shows it gets a
            // new row rather than its old id 3.
            list.SelectedItem = members.Single(m => m.MemberName == "Peter Quinn");
            run.Tap("Remove");
            run.Answer("Yes");
            run.Tap("Add Members");
            run.Choose("Peter Quinn");
            run.Tap(run.Button("OK", run.Popup()));

            members = ((IEnumerable<CastMember>)list.ItemsSource).ToList();
            int row = members.FindIndex(m => m.MemberName == "Peter Quinn");
            CastCell cell = AppRun.Cell<CastCell>(list, row);
            // The cell's second label opens the role choice; the chosen LANE is saved as the Role.
            run.TapView(AppRun.Find<Label>(cell.View).ElementAt(1));
            run.Choose("LANE");
            run.Tap(run.Button("OK", run.Popup()));
            // Tapping the second and third checkboxes leaves the row with CastMember and
            // CrewMember True and SignIn False.
            List<Theatre.CheckBox> boxes = AppRun.Find<Theatre.CheckBox>(cell.View).ToList();
            run.TapView(boxes[1]);
            run.TapView(boxes[2]);
            // Opening another menu leaves the cast page before the rows are read.
            run.Open("mnuToDo");

            var rows = run.Rows(Pd, "select * from CastCrew where ContactId = 5003");
            Assert.Equal("LANE", Assert.Single(rows)["Role"]);
            Assert.NotEqual("3", rows[0]["id"]);
            Assert.Equal(new[] { "True", "True", "False" }, new[] { rows[0]["CastMember"], rows[0]["CrewMember"], rows[0]["SignIn"] });
            // CastCrew_Posted N marks the cast list as changed since the last sync.
            Assert.Equal("N", run.Rows(Pd, "select Value from Settings where Parameter = 'CastCrew_Posted'").Single()["Value"]);
        });

        [Fact]
        public void CastCrewOfANewProductionStartsFromTheRolesAndKeepsANameAndACrewTitle()
        {
            Fresh.Run(() =>
            {
                AppRun run = AppRun.Start("StagePro");
                // Only Script.sdb is copied into PLAY1, so the second run finds a production with
                // no cast saved yet.
                Directory.CreateDirectory(Path.Combine(run.Personal, "PLAY1"));
                File.Copy(Path.Combine(run.Personal, "SAMP_EARNEST", "Script.sdb"), Path.Combine(run.Personal, "PLAY1", "Script.sdb"));
            });
            Fresh.Run(() =>
            {
                AppRun run = AppRun.Start("StagePro", false, "CurrentScriptID:PLAY1");
                run.Open("mnuCastCrew");
                ListView list = AppRun.Find<ListView>(run.On<CastPage>()).First();
                List<CastMember> members = ((IEnumerable<CastMember>)list.ItemsSource).ToList();
                // With no cast saved, the list is built from the script's five roles followed by
                // two crew titles, seven rows in all.
                Assert.Equal(new[] { "ALGERNON", "GWENDOLEN", "JACK", "LADY BRACKNELL", "LANE", "Director", "Stage Manager" }, members.Select(m => m.Role));
                // The first label of row 0 assigns a contact to ALGERNON; the second label of row
                // 5 renames that crew title by free text.
                run.TapView(AppRun.Find<Label>(AppRun.Cell<CastCell>(list, 0).View).First());
                run.Choose("Thomas Hale");
                run.TapView(AppRun.Find<Label>(AppRun.Cell<CastCell>(list, 5).View).ElementAt(1));
                run.EnterText("Director; Producer");
                run.Open("mnuToDo");

                // Rows without a contact carry ContactId -1; only the script roles have CastMember
                // True, and the crew titles have False.
                Assert.Equal(new[] { "5002 ALGERNON True", "-1 GWENDOLEN True", "-1 JACK True", "-1 LADY BRACKNELL True", "-1 LANE True", "-1 Director; Producer False", "-1 Stage Manager False" },
                    run.Rows("PLAY1/Production.sdb", "select * from CastCrew order by id").Select(r => r["ContactId"] + " " + r["Role"] + " " + r["CastMember"]));
            }, sameHome: true);
        }

        [Fact]
        public void RoleSetupAssignsActorsToRolesAndEnsemblesAndCastCrewRoleFollows()
        {
            // The first run installs the sample, then adds a character with CharType E, which the
            // roles page lists under Ensemble.
            Fresh.Run(() => { AppRun.Start("StagePro"); AppRun.Exec("SAMP_EARNEST/Script.sdb", "insert into Characters (Name, CharType) values ('SERVANTS', 'E')"); });
            Fresh.Run(() =>
            {
                AppRun run = AppRun.Start("StagePro", false, "CurrentScriptID:SAMP_EARNEST");
                run.Open("mnuEnsemble");
                ListView roles = AppRun.Find<ListView>(run.On<EnsembleRolePage>()).First();
                Assert.Equal("Ensemble", AppRun.Find<Label>(AppRun.Cell<ViewCell>(roles, 1).View).Single().Text);
                // Group 0 holds the single roles and group 1 the ensembles; the first cell of each
                // is taken through TemplatedItems.
                EnsembleCell algernon = (EnsembleCell)((ITemplatedItemsView<Cell>)roles).TemplatedItems.GetGroup(0)[0];
                run.TapView(AppRun.Find<Label>(algernon.View).ElementAt(1));
                run.Choose("Thomas Hale");
                run.Tap(run.Button("OK", run.Popup()));
                // Choosing a contact adds it to the role rather than replacing the one there, so
                // the label lists two actors, one per line.
                Assert.Equal("Thomas Hale\nDaniel Reed", AppRun.Find<Label>(algernon.View).ElementAt(1).Text);
                EnsembleCell servants = (EnsembleCell)((ITemplatedItemsView<Cell>)roles).TemplatedItems.GetGroup(1)[0];
                run.TapView(AppRun.Find<Label>(servants.View).ElementAt(1));
                run.Choose("Peter Quinn");
                run.Choose("Emily Stone");
                run.Tap(run.Button("OK", run.Popup()));
                run.Open("mnuToDo");

                var rows = run.Rows(Pd, "select ContactId, Role from CastCrew").ToDictionary(r => r["ContactId"], r => r["Role"]);
                // A contact with several roles keeps them joined by "; " in one CastCrew row;
                // contact 5003 had LANE and now also has the ensemble role, giving "LANE;
                // SERVANTS".
                Assert.Equal(new[] { "ALGERNON", "ALGERNON; JACK", "LANE; SERVANTS", "GWENDOLEN; SERVANTS", "Director" },
                    new[] { rows["5001"], rows["5002"], rows["5003"], rows["5005"], rows["5006"] });
                Assert.Equal("N", run.Rows(Pd, "select Value from Settings where Parameter = 'CastCrew_Posted'").Single()["Value"]);
            }, sameHome: true);
        }

        [Fact]
        public void ToDoListAddsEditsCompletesDeletesAndFiltersByAssignee() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", false, "CurrentScriptID:SAMP_EARNEST");
            run.Open("mnuToDo");
            ListView list = AppRun.Find<ListView>(run.On<ToDoPage>()).First();
            run.Tap("Add");
            View popup = run.Popup();
            // The new item's note; the popup's second checkbox is tapped, then a contact is chosen
            // as assignee.
            AppRun.Find<Editor>(popup).Single().Text = "Print the programmes.";
            run.TapView(AppRun.Find<Theatre.CheckBox>(popup).ElementAt(1));
            run.Choose("Sarah Bennett");
            run.Tap(run.Button("OK", popup));

            list.SelectedItem = ((IEnumerable<ToDoItem>)list.ItemsSource).Single(t => t.Note.StartsWith("Buy cucumbers"));
            run.Tap("Edit");
            // In the edit popup the first checkbox marks the item completed, stored as Y.
            run.TapView(AppRun.Find<Theatre.CheckBox>(run.Popup()).First());
            run.Tap(run.Button("OK", run.Popup()));
            list.SelectedItem = ((IEnumerable<ToDoItem>)list.ItemsSource).Single(t => t.Note.StartsWith("Choose the piano"));
            run.Tap("Delete");
            run.Answer("Yes");
            // After these steps the list shows only the new item.
            Assert.Equal(new[] { "Print the programmes." }, ((IEnumerable<ToDoItem>)list.ItemsSource).Select(t => t.Note));

            // The third segment with Assigned set to one contact lists that contact's two items,
            // the completed one included.
            run.TapSegment(AppRun.Find<SegmentControl>(run.Current).Single(), 2);
            run.Tap("Assigned: All");
            run.Choose("Robert Lowe");
            Assert.Equal(new[] { "Buy cucumbers and bread for the sandwiches.", "Book the rehearsal room for January." },
                ((IEnumerable<ToDoItem>)list.ItemsSource).Select(t => t.Note).OrderByDescending(n => n));

            // What the next sync sends: the items flagged in memory.
            Assert.Equal(new[] { 1, 4 }, run.Ad.Performance.ToDoItems.Where(t => t.Posted == "N").Select(t => t.Id).OrderBy(i => i));
            // Rows 1, 3 and 4 remain after the delete; the new row 4 is due today, assigned to
            // contact 5006 and, like the completed row 1, not yet posted.
            var rows = run.Rows(Pd, "select * from ToDoItems order by id");
            Assert.Equal(new[] { "1", "3", "4" }, rows.Select(r => r["id"]));
            Assert.Equal(new[] { "Y", "N" }, new[] { rows[0]["Completed"], rows[0]["Posted"] });
            Assert.Equal(new[] { "Print the programmes.", "5006", "Sarah Bennett", System.DateTime.Today.ToString("yyyy-MM-dd"), "N", "N" },
                new[] { rows[2]["Note"], rows[2]["ResponsibleId"], rows[2]["ResponsibleName"], rows[2]["RequiredDTime"], rows[2]["Completed"], rows[2]["Posted"] });
        });

        [Fact]
        public void MeetingNotesAddsAMeetingAndANoteByGroupAndMailsTheNotesToTheCrew() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", false, "CurrentScriptID:SAMP_EARNEST");
            run.Open("mnuMeetings");
            // NM asks for a name and opens MeetingPage on the new meeting.
            run.RightMenu("NM");
            run.EnterText("Tech meeting");
            Assert.Equal("Meeting: Tech meeting", AppRun.Find<Label>(run.On<MeetingPage>()).First().Text);
            ListView notes = AppRun.Find<ListView>(run.Current).Single(l => l.IsGroupingEnabled);
            // The notes list is grouped by category; the button in cell 3 opens a note popup whose
            // second label names the Props group.
            run.Tap(AppRun.Cell<ViewCell>(notes, 3).View.Descendants().OfType<Button>().Single());
            View popup = run.Popup();
            Assert.Equal("Props", AppRun.Find<Label>(popup).ElementAt(1).Text);
            AppRun.Find<Editor>(popup).Single().Text = "Borrow a piano stool.";
            run.Tap(run.Button("OK", popup));

            // SM switches to an existing sample meeting and EN mails its notes, so the note just
            // added to the new meeting is absent.
            run.RightMenu("SM");
            run.Choose("Production meeting 01/14/2027");
            run.RightMenu("EN");

            // Exactly one message goes out, with a subject of "Meeting Notes:" followed by the
            // meeting's name.
            IEmailMessage mail = Assert.IsAssignableFrom<IEmailMessage>(CrossMessaging.Sent.Single());
            Assert.Equal(new[] { "sarah.bennett@example.com", "robert.lowe@example.com" }, mail.Recipients);
            Assert.Equal("Meeting Notes:Production meeting 01/14/2027", mail.Subject);
            Assert.Contains("<li>A silver salver and a full tea set are needed for Act 1.</li>", mail.Message);
            Assert.DoesNotContain("piano", mail.Message);
            // The new meeting is number 2; the creation time and creator columns are left out
            // because they differ each run.
            Assert.Equal("2|Tech meeting|N", string.Join("|", run.Rows(Pd, "select * from Meetings where MeetingNum = 2").Single().Where(c => c.Key != "CreatedDTime" && c.Key != "CreatedById").Select(c => c.Value)));
            var note = run.Rows(Pd, "select * from MeetingNotes where MeetingNum = 2").Single();
            Assert.Equal(new[] { "Props", "Borrow a piano stool.", "N" }, new[] { note["Type"], note["Note"], note["Posted"] });
        });

        [Fact]
        public void CalendarAddsEditsDeletesEventsAndAddsARecurringOne() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", false, "CurrentScriptID:SAMP_EARNEST");
            run.Open("mnuCalendar");
            FullCalendar cal = AppRun.Find<FullCalendar>(run.On<CalendarPage>()).Single();
            // Steps a month at a time, forward or back depending on today, until the title label
            // shows the month with the sample events.
            while (AppRun.Find<Label>(cal).First().Text != "January 2027")
                run.Tap(AppRun.Find<Button>(cal).First(b => b.Text == (System.DateTime.Today < new System.DateTime(2027, 1, 1) ? ">" : "<")));
            // Day buttons carry their date in ClassId as yyyy-MM-dd.
            Button day = AppRun.Find<Button>(cal).Single(b => b.ClassId == "2027-01-05");
            // Labels are the title, seven weekday headers, then one per day button in order;
            // skipping the two navigation buttons gives the day's index, and that day's label
            // shows the event marker.
            Assert.Equal("\u25CF", AppRun.Find<Label>(cal).ElementAt(1 + 7 + AppRun.Find<Button>(cal).Skip(2).ToList().IndexOf(day)).Text);
            run.Tap(day);
            ListView events = AppRun.Find<ListView>(run.Current).Single(l => l.ItemsSource is IEnumerable<CalendarEvent>);
            // Selecting an event opens its edit popup.
            events.SelectedItem = ((IEnumerable<CalendarEvent>)events.ItemsSource).Single(e => e.EvtText == "Read-through");
            run.Idle();
            AppRun.Find<Editor>(run.Popup()).Single().Text = "Read-through, full cast";
            run.Tap(run.Button("OK", run.Popup()));

            run.Tap("Add Event");
            AppRun.Find<Editor>(run.Popup()).Single().Text = "Photo call";
            run.Tap(run.Button("OK", run.Popup()));
            Assert.Equal(new[] { "Photo call", "Read-through, full cast" }, ((IEnumerable<CalendarEvent>)events.ItemsSource).Select(e => e.EvtText).OrderBy(t => t));

            // Starting on a Monday, choosing Monday and Wednesday up to the end date makes four
            // events, the end day included, as the rows below list.
            run.Tap(AppRun.Find<Button>(cal).Single(b => b.ClassId == "2027-01-18"));
            run.Tap("Add Recurring Event");
            View popup = run.Popup();
            AppRun.Find<Editor>(popup).Single().Text = "Line run";
            AppRun.Find<DatePicker>(popup).ElementAt(1).Date = new System.DateTime(2027, 1, 27);
            run.TapView(AppRun.Find<Theatre.CheckBox>(popup).Single(c => c.Text == " Monday"));
            run.TapView(AppRun.Find<Theatre.CheckBox>(popup).Single(c => c.Text == " Wednesday"));
            run.Tap(run.Button("OK", popup));

            // That day holds one sample event, which is deleted, leaving its list empty.
            run.Tap(AppRun.Find<Button>(cal).Single(b => b.ClassId == "2027-01-23"));
            events.SelectedItem = ((IEnumerable<CalendarEvent>)events.ItemsSource).Single();
            run.Idle();
            run.Tap(run.Button("Delete", run.Popup()));
            run.Answer("Yes");
            Assert.Empty((IEnumerable<CalendarEvent>)events.ItemsSource);

            var rows = run.Rows(Md, "select * from CalendarEvents order by Id");
            Assert.Equal(new[] { "Read-through, full cast", "N", "N" }, new[] { rows.Single(r => r["Id"] == "1")["EvtText"], rows.Single(r => r["Id"] == "1")["Posted"], rows.Single(r => r["Id"] == "1")["Deleted"] });
            // Added events get negative ids; ordering from -1 downward lists them in the order
            // they were made, and each is tied to the production.
            var added = rows.Where(r => int.Parse(r["Id"]) < 0).OrderByDescending(r => int.Parse(r["Id"])).ToList();
            Assert.Equal(new[] { "Photo call 01/05/2027 N", "Line run 01/18/2027 N", "Line run 01/20/2027 N", "Line run 01/25/2027 N", "Line run 01/27/2027 N" },
                added.Select(r => r["EvtText"] + " " + r["EvtDate"] + " " + r["Posted"]));
            Assert.True(added.All(r => r["ProductionId"] == "SAMP_EARNEST"));
            // The deleted sample event stays in the table with Deleted Y and Posted N.
            Assert.Equal("Set build Y N", string.Join(" ", rows.Where(r => r["Id"] == "5").Select(r => r["EvtText"] + " " + r["Deleted"] + " " + r["Posted"])));
            // What the next sync sends: the events flagged in memory.
            Assert.Equal(new[] { 1, 5 }, run.Ad.Master.CalendarEvents.Where(e => e.Posted == "N" && e.Id > 0).Select(e => e.Id).OrderBy(i => i));
        });

        [Fact]
        public void CommunicationsMailsTextsAndCallsTheChosenPeople() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", false, "CurrentScriptID:SAMP_EARNEST");
            run.Open("mnuCommunicate");
            // All Crew picks the crew for the first email; All Cast then picks the cast, and
            // tapping one cast checkbox changes that selection before texting.
            run.Tap("All Crew");
            run.Tap("Send Email");
            run.Tap("All Cast");
            run.TapView(AppRun.Find<Theatre.CheckBox>(run.On<CommunicatePage>()).Single(c => c.Text == " Margaret Shaw"));
            run.Tap("Send Text");
            // Tapping a contact's image places a call, logged with the number and the name.
            run.TapView(AppRun.Find<Image>(run.Current).Single(i => i.BindingContext is ContactInfo c && c.LastName == "Bennett"));
            // None clears the selection, so the last email finds no one and shows a dialog
            // instead.
            run.Tap("None");
            run.Tap("Send Email");

            Assert.Equal(new[] { "sarah.bennett@example.com", "robert.lowe@example.com" }, ((IEmailMessage)CrossMessaging.Sent[0]).Recipients);
            // Sent holds the email first, then the text as one string with the numbers joined by
            // "; ", then the call.
            Assert.Equal(new object[] { "SMS to 555-0102; 555-0103; 555-0101; 555-0105: ", "Call 555-0106 (Sarah Bennett)" }, CrossMessaging.Sent.Skip(1));
            Assert.Equal("No contact information found.", run.Dialog().Message);
        });

        [Fact]
        public void MyLinesOffersCalendarAndCommunicationsWhenTheScriptIsAProduction()
        {
            // A first run started as "StagePro" installs the sample production; the second opens
            // it as "MyLines" from the same home.
            Fresh.Run(() => AppRun.Start("StagePro"));
            Fresh.Run(() =>
            {
                AppRun run = AppRun.Start("MyLines", false, "CurrentScriptID:SAMP_EARNEST");
                // With a production script, the sixth and seventh menu entries are Communications
                // and Calendar.
                Assert.Equal(new[] { "Communications", "Calendar" }, run.MenuNames().Skip(5).Take(2));
                run.Open("mnuCommunicate");
                run.Tap("All");
                run.Tap("Send Email");
                // All sends one email, to seven recipients.
                Assert.Equal(7, ((IEmailMessage)CrossMessaging.Sent.Single()).Recipients.Count);

                run.Open("mnuCalendar");
                FullCalendar cal = AppRun.Find<FullCalendar>(run.On<CalendarPage>()).Single();
                while (AppRun.Find<Label>(cal).First().Text != "February 2027")
                    run.Tap(AppRun.Find<Button>(cal).First(b => b.Text == (System.DateTime.Today < new System.DateTime(2027, 2, 1) ? ">" : "<")));
                run.Tap(AppRun.Find<Button>(cal).Single(b => b.ClassId == "2027-02-05"));
                ListView events = AppRun.Find<ListView>(run.Current).Single(l => l.ItemsSource is IEnumerable<CalendarEvent>);
                Assert.Equal("Opening night", ((IEnumerable<CalendarEvent>)events.ItemsSource).Single().EvtText);
                // Here the calendar shows events but offers no button to add one.
                Assert.DoesNotContain(AppRun.Find<Button>(run.Current), b => b.Text == "ADD EVENT");
            }, sameHome: true);
        }

        [Fact]
        public void PropsAddsEditsOnThePhonePageAddsManyAndFilters() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", false, "CurrentScriptID:SAMP_EARNEST");
            run.Open("mnuProps");
            ListView list = AppRun.Find<ListView>(run.On<PropsPage>()).Single(l => l.IsGroupingEnabled);
            run.Tap("Add");
            EditPropPage page = run.On<EditPropPage>();
            AppRun.Find<Entry>(page).First().Text = "Cigarette case";
            // The second SELECT button picks the home location; the segment tap leaves Get saved
            // as W.
            run.Tap(AppRun.Find<Button>(page).Where(b => b.Text == "  SELECT  ").ElementAt(1));
            run.Choose("SR Table");
            run.TapSegment(AppRun.Find<SegmentControl>(page).First(), 1);
            run.Tap("Done");
            run.Back();

            list.SelectedItem = run.Ad.Performance.Props.Single(p => p.Name == "Tea set");
            run.Idle();
            run.Tap("Edit");
            AppRun.Find<Entry>(run.On<EditPropPage>()).First().Text = "Tea service";
            run.Tap("Done");
            run.Back();

            run.RightMenu("MP");
            // MP adds one prop per line, and a leading count with a colon sets the quantity, so
            // Chair gets 3; the trailing empty line adds nothing, leaving new ids 8 and 9.
            run.EnterText("3: Chair\nFan\n");
            run.Tap("Filter");
            // Filtering on Get keeps only props with a Get value, and the page label turns to
            // Filtered.
            run.TapView(AppRun.Find<Theatre.CheckBox>(run.Popup()).Single(c => c.Text == " Get"));
            run.Tap(run.Button("Search", run.Popup()));
            Assert.Equal("Filtered", AppRun.Find<Label>(run.On<PropsPage>()).First().Text);
            Assert.Equal(new[] { "Cigarette case", "Gloves", "Tea service" }, ((IEnumerable<IEnumerable<PropItem>>)list.ItemsSource).SelectMany(g => g).Select(p => p.Name));
            run.Tap("Filter");
            // A second filter, with segment 1 and Comments, leaves a single prop.
            run.TapSegment(AppRun.Find<SegmentControl>(run.Popup()).First(), 1);
            run.TapView(AppRun.Find<Theatre.CheckBox>(run.Popup()).Single(c => c.Text == " Comments"));
            run.Tap(run.Button("Search", run.Popup()));
            Assert.Equal("Silver salver", ((IEnumerable<IEnumerable<PropItem>>)list.ItemsSource).SelectMany(g => g).Single().Name);

            var rows = run.Rows(Pd, "select * from Props order by Id");
            // Rows with Posted N are the edited prop 1 and the new 7, 8 and 9; rows[6] and rows[7]
            // are ids 7 and 8 because ordering by Id puts the sample's ids 1 to 6 first.
            Assert.Equal(new[] { "1 Tea service", "7 Cigarette case", "8 Chair", "9 Fan" }, rows.Where(r => r["Posted"] == "N").Select(r => r["Id"] + " " + r["Name"]));
            Assert.Equal(new[] { "SR Table", "W", "1" }, new[] { rows[6]["HomeLocation"], rows[6]["Get"], rows[6]["Quantity"] });
            Assert.Equal("3", rows[7]["Quantity"]);
        });

        [Fact]
        public void PropsPhonePageClosedWhileEditingSavesTheChangeAndUnchangedCancels() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", false, "CurrentScriptID:SAMP_EARNEST");
            run.Open("mnuProps");
            ListView list = AppRun.Find<ListView>(run.On<PropsPage>()).Single(l => l.IsGroupingEnabled);
            list.SelectedItem = run.Ad.Performance.Props.Single(p => p.Name == "Gloves");
            run.Idle();
            // Leaving the phone edit page unchanged saves nothing, while leaving it after a change
            // saves that change, so only prop 5 is unposted.
            run.Tap("Edit");
            run.Back();
            list.SelectedItem = run.Ad.Performance.Props.Single(p => p.Name == "Muffins");
            run.Idle();
            run.Tap("Edit");
            AppRun.Find<Entry>(run.On<EditPropPage>()).First().Text = "Scones";
            run.Back();

            Assert.Equal(new[] { "5 Scones" }, run.Rows(Pd, "select * from Props where Posted = 'N'").Select(r => r["Id"] + " " + r["Name"]));
        });

        [Fact]
        public void ContactsSearchesAddsEditsAndMailsTextsCallsOne() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", false, "CurrentScriptID:SAMP_EARNEST");
            run.Open("mnuContacts");
            ListView list = AppRun.Find<ListView>(run.On<ContactsPage>()).Single(l => l.IsGroupingEnabled);
            // Search text st leaves one match across all groups; clearing it brings the list back.
            AppRun.Find<SearchBar>(run.Current).Single().Text = "st";
            Assert.Equal("Emily Stone", ((IEnumerable<IEnumerable<ContactInfo>>)list.ItemsSource).SelectMany(g => g).Select(c => c.FirstName + " " + c.LastName).Single());
            AppRun.Find<SearchBar>(run.Current).Single().Text = "";

            run.Tap("Add");
            // The first three fields are first name, last name and cell number, matching the
            // columns checked at the end.
            List<Entry> fields = AppRun.Find<Entry>(run.On<EditContactPage>()).ToList();
            fields[0].Text = "Alice";
            fields[1].Text = "Grant";
            fields[2].Text = "555-0199";
            run.Tap("Done");
            run.Back();

            list.SelectedItem = run.Ad.Master.Contacts.Single(c => c.LastName == "Lowe");
            run.Idle();
            // Each icon on the contact page acts on that contact: one email, then a text and a
            // call to its number.
            foreach (Image icon in AppRun.Find<Image>(run.On<EditContactPage>()))
                run.TapView(icon);
            run.Tap("Edit");
            // The fourth field is the phone number.
            AppRun.Find<Entry>(run.Current).ElementAt(3).Text = "555-0177";
            run.Tap("Done");
            run.Back();

            Assert.Equal(new[] { "robert.lowe@example.com" }, ((IEmailMessage)CrossMessaging.Sent[0]).Recipients);
            Assert.Equal(new object[] { "SMS to 555-0107: ", "Call 555-0107 (Robert Lowe)" }, CrossMessaging.Sent.Skip(1));
            var rows = run.Rows(Md, "select * from Contacts where Posted = 'N' order by id");
            // The new contact has no ContactId yet, so its entry starts with an empty string.
            Assert.Equal(new[] { "5007 Lowe 555-0177", " Grant 555-0199" }, rows.Select(r => r["ContactId"] + " " + r["LastName"] + " " + (r["LastName"] == "Lowe" ? r["Phone"] : r["Cell"])));
        });

        [Fact]
        public void CastCrewWithANeverSyncedContactOffersMiscTasksFirst() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", false, "CurrentScriptID:SAMP_EARNEST");
            run.Open("mnuContacts");
            run.Tap("Add");
            // A contact added here has not been synced.
            AppRun.Find<Entry>(run.On<EditContactPage>()).ElementAt(1).Text = "Grant";
            run.Tap("Done");
            run.Back();

            run.Open("mnuCastCrew");
            // Opening cast and crew first asks to sync; No leaves the app on the contacts page and
            // Yes opens ProductionTasksPage.
            Assert.Equal("Some contacts are not Synched to the Cloud. Go to Sync page?", run.Dialog().Message);
            run.Answer("No");
            run.On<ContactsPage>();
            run.Open("mnuCastCrew");
            run.Answer("Yes");
            run.On<ProductionTasksPage>();
        });

        [Fact]
        public void CustomizeOptionsEditsEachListAndSavesItToOptions() => Fresh.Run(() =>
        {
            AppRun run = AppRun.Start("StagePro", false, "CurrentScriptID:SAMP_EARNEST");
            run.Open("mnuPreferences");
            SegmentControl tabs = AppRun.Find<SegmentControl>(run.On<MasterPrefPage>()).Single();
            ListView list = AppRun.Find<ListView>(run.Current).Single();
            // Fills the popup's first field, and the second when given, then confirms with OK.
            System.Action<string, string> enter = (v1, v2) =>
            {
                List<Entry> fields = AppRun.Find<Entry>(run.Popup()).ToList();
                fields[0].Text = v1;
                if (v2 != null)
                    fields[1].Text = v2;
                run.Tap(run.Button("OK", run.Popup()));
            };
            // Selects a list row by its Val1 and lets the page settle.
            System.Action<string> select = v1 => { list.SelectedItem = ((IEnumerable<PrefItem>)list.ItemsSource).Single(p => p.Val1 == v1); run.Idle(); };

            run.Tap("Add");
            // Publicity is appended after Scenery, and the one Move Up later puts it before it, at
            // positions 5 and 6 of the saved list.
            enter("Publicity", null);
            select("Sound");
            run.Tap("Move Up");
            select("Costumes");
            // After Remove nothing is selected, so Remove is disabled.
            run.Tap("Remove");
            run.Answer("Yes");
            Assert.False(run.Button("Remove").IsEnabled);
            select("Publicity");
            run.Tap("Move Up");
            // Segments 1 to 6 hold PropType, PropHome, BlockingEdit, QNotes, CueType and CueGo, in
            // the order the checks below read them.
            run.TapSegment(tabs, 1);
            run.Tap("Add");
            enter("Furniture", null);
            run.TapSegment(tabs, 2);
            select("Stage");
            run.Tap("Remove");
            run.Answer("Yes");
            run.TapSegment(tabs, 3);
            run.Tap("Add");
            // Kneel is added last and moved up once, so it ends ninth, just before SR at tenth.
            enter("Kneel", "Kneels ");
            run.Tap("Move Up");
            run.TapSegment(tabs, 4);
            select("Late Entrance");
            run.Tap("Edit");
            enter("Late Entrance", "Came on late.");
            run.TapSegment(tabs, 5);
            run.Tap("Add");
            enter("V", "Video");
            run.TapSegment(tabs, 6);
            select("Go");
            run.Tap("Edit");
            enter("GO", "-GO!");

            // Reads one SettingType's values in stored order joined with "|"; where a value ends
            // in a number, it is the renumbered position.
            System.Func<string, string> options = type => string.Join("|", run.Rows(Md, "select SettingValue from Options where SettingType = '" + type + "' order by rowid").Select(r => r["SettingValue"]));
            Assert.Equal("General:1|Lights:2|Props:3|Sound:4|Publicity:5|Scenery:6", options("Meeting"));
            Assert.Equal("Costume|Hand|Personal|Set|Furniture", options("PropType"));
            Assert.Equal("Actor|SL Table|SL Wings|SR Table|SR Wings", options("PropHome"));
            Assert.EndsWith("|Kneel:Kneels :9|SR:SR :10", options("BlockingEdit"));
            Assert.Contains("Late Entrance:Came on late.", options("QNotes"));
            Assert.Equal("F:Fly|L:Light|S:Sound|V:Video", options("CueType"));
            Assert.Equal("GO:-GO!", options("CueGo"));
            Assert.Equal("N", run.Rows(Md, "select Value from Settings where Parameter = 'Options_Posted'").Single()["Value"]);
            // The in-memory meeting categories follow the saved order.
            Assert.Equal(new[] { "General", "Lights", "Props", "Sound", "Publicity", "Scenery" }, run.Ad.Master.MeetingCategories.Select(m => m.NoteType));
        });

        [Fact]
        public void OnATabletPickingAnotherPropOrContactSavesTheOpenEdit() => Fresh.Run(() =>
        {
            // With true as the second argument, editing happens on PropsPage and ContactsPage
            // themselves rather than on pushed edit pages.
            AppRun run = AppRun.Start("StagePro", true, "CurrentScriptID:SAMP_EARNEST");
            run.Open("mnuProps");
            ListView props = AppRun.Find<ListView>(run.On<PropsPage>()).Single(l => l.IsGroupingEnabled);
            props.SelectedItem = run.Ad.Performance.Props.Single(p => p.Name == "Gloves");
            run.Idle();
            run.Tap("Edit");
            AppRun.Find<Entry>(run.On<PropsPage>()).First().Text = "White gloves";
            // Picking another prop while the edit is open saves it, and the same holds for the
            // contact below.
            props.SelectedItem = run.Ad.Performance.Props.Single(p => p.Name == "Muffins");
            run.Idle();

            run.Open("mnuContacts");
            ListView contacts = AppRun.Find<ListView>(run.On<ContactsPage>()).Single(l => l.IsGroupingEnabled);
            contacts.SelectedItem = run.Ad.Master.Contacts.Single(c => c.LastName == "Lowe");
            run.Idle();
            run.Tap("Edit");
            AppRun.Find<Entry>(run.Current).ElementAt(3).Text = "555-0177";
            contacts.SelectedItem = run.Ad.Master.Contacts.Single(c => c.LastName == "Hale");
            run.Idle();

            // Only the two edited rows are unposted.
            Assert.Equal("4 White gloves", string.Join(",", run.Rows(Pd, "select * from Props where Posted = 'N'").Select(r => r["Id"] + " " + r["Name"])));
            Assert.Equal("5007 555-0177", string.Join(",", run.Rows(Md, "select * from Contacts where Posted = 'N'").Select(r => r["ContactId"] + " " + r["Phone"])));
        });
    }
}
