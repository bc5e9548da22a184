/*
 * Rehearsal notes screen that shows one scene of the script as an HTML table in a web view, beside
 * a list of notes for the selected rehearsal; either half can sit on the left. Tapping a table row
 * calls back into RowPressedFromHtml, which sets CurrentLine, and new notes attach to that line
 * and start with its characters as roles. Picking a note shows its text and roles and scrolls the
 * script to its line through IdToScrollIntoView, loading another scene first when needed and
 * finishing the scroll once the page load completes. Menu choices and popup results go through
 * MenuSelected and PopupIsComplete, which share SelItems with the note editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Input;

using Xamarin.Forms;

namespace Theatre
{
    /// <summary>
    /// Full-screen page whose DetailArea is FullLayout, split into a script half and a notes half,
    /// with a right-hand menu and popups supplied by the base class.
    /// </summary>
    public class NotesPage : RightMenuWithPopupsPage
    {
        /// <summary>
        /// Outer container that SetupFullLayout clears and refills each time the halves are placed
        /// or swapped.
        /// </summary>
        RelativeLayout FullLayout;
        RelativeLayout ScriptLayout;
        RelativeLayout NotesLayout;
        HybridWebView ScriptHtml;
        Label RehearsalName;
        Label RolesForNote;
        Label FullNote;

        MasterData Md;
        Script Sd;

        /// <summary>
        /// Items behind whichever selection list is open: scenes, rehearsals or, while the note
        /// editor is up, roles. SaveNoteToDataBase reads the role selections from here, so it must
        /// still hold the editor's list when OK is pressed; PopupIsComplete sets it to null
        /// afterwards.
        /// </summary>
        List<SelectableItem> SelItems;

        /// <summary>
        /// Last HTML built by SetupScene, kept so SwapSides can load the same page again without
        /// rebuilding it.
        /// </summary>
        private string CurrentHTML;
        ListView NoteListView;
        /// <summary>
        /// Note picked in the list, or null after every RefreshNoteList; Edit and Remove refuse to
        /// act while it is null.
        /// </summary>
        RehearsalNote CurrRehearsalNote;
        ProductionData Pd;
        /// <summary>
        /// Rehearsal whose notes are listed and to which new notes are assigned; null when no
        /// rehearsal exists or the position was out of range.
        /// </summary>
        RehearsalEvent CurrentRehearsal;
        /// <summary>
        /// Script line last chosen in the table, or the first line of the scene after SetupScene; a
        /// new note takes its Id and characters.
        /// </summary>
        LineItem CurrentLine;
        RelativeLayout AddNoteView;
        Editor NoteEditorView;
        SelectableItem MenuGridLines;
        Label SceneLabel;
        /// <summary>
        /// Set only in OnAppearing when the page capability is "R"; MenuSelected uses it to block
        /// New Rehearsal and Mail Notes.
        /// </summary>
        bool IsReadOnly;
        Button EditBtn;
        Button AddBtn;
        Button RemoveBtn;
        Grid QuickNoteButtons;
        RelativeLayout QuickNoteBtnsArea;

        bool ScriptOnLeft = true;  //if false then script is on right

        readonly AppData Ad = AppData.Instance;

        /// <summary>
        /// Position of a script line still waiting to be scrolled into view; an empty string means
        /// nothing is pending. ScrollToNoteLine consumes it and clears it.
        /// </summary>
        string IdToScrollIntoView = "";
        /// <summary>
        /// Height shared by the three bottom buttons and every quick note button, and subtracted
        /// from the parent height when placing the note list.
        /// </summary>
        int ButtonHeight = 40;

        public NotesPage()
        {
            // Construction order matters: both halves must exist before SetupFullLayout places
            // them, and the note list labels must exist before SetupRehearsalPos refreshes them.
            Title = "Rehearsal Notes";
            Md = Ad.Master;
            Sd = Ad.script;
            Pd = Ad.Performance;

            if (Device.OS == TargetPlatform.Android)
                ButtonHeight = 40;

            // Scenes are prepared here because SetupScene, SelectScene and SelectNextScene all
            // index Sd.Scenes.
            Sd.SetupScenes();

            // Both layout settings default to "Y" when unset, so a first run shows grid lines and
            // puts the script on the left.
            Pd.ShowGridOnNotesTable = (Ad.getSetting("RehNotesShowGrid", "Y") == "Y");
            ScriptOnLeft =  (Ad.getSetting("RehNotesScriptOnLeft", "Y") == "Y");

            FullLayout = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.TextBackground
            };

            BuildScriptLayout();

            BuildNotesLayout();

            // ScriptOnLeft already equals the saved value here, so this first placement does not
            // write the setting back.
            SetupFullLayout(ScriptOnLeft);

            SetupPageTips("H_RehearsalNotes.htm");

            DetailArea = FullLayout;

            BuildRightMenu();

            // Opens on the last rehearsal in the list; with no rehearsals this passes -1 and
            // leaves CurrentRehearsal null.
            SetupRehearsalPos(Pd.Rehearsals.Count-1);

        }

        /// <summary>
        /// Builds the menu items whose Ids MenuSelected switches on. The grid-line item is kept in
        /// MenuGridLines, and its title is set right away to match the current grid setting.
        /// </summary>
        private void BuildRightMenu()
        {
            Console.WriteLine("BuildRiight Menu");
            List<SelectableItem> lstMenuItems = new List<SelectableItem>();
            lstMenuItems.Add(new SelectableItem { Title = "New Rehearsal", Id = "NR", SelPos = 0, Selected = false });
            lstMenuItems.Add(new SelectableItem { Title = "Select Rehearsal", Id = "SR", SelPos = 0, Selected = false });
            lstMenuItems.Add(new SelectableItem { Title = "Swap Sides", Id = "SS", SelPos = 0, Selected = false });
            lstMenuItems.Add(new SelectableItem { Title = "Mail Notes", Id = "MN", SelPos = 0, Selected = false });
            MenuGridLines = new SelectableItem { Title = "Hide/Show grid lines", Id = "GL", SelPos = 0, Selected = false };
            lstMenuItems.Add(MenuGridLines);

            InitializeRightMenu(lstMenuItems, 200);

            SetCurrentGridLineMenu();
        }

        /// <summary>
        /// Places the script and notes halves side by side with a 4-unit border. For a parent 1000
        /// wide, the left half spans x 4 to 496 and the right half spans x 504 to 996, each 8
        /// shorter than the parent height. The setting is saved only when the requested side
        /// differs from the current one.
        /// </summary>
        void SetupFullLayout(bool scriptOnLeft = true)
        {
            if (ScriptOnLeft != scriptOnLeft)
                Ad.saveSetting("RehNotesScriptOnLeft", scriptOnLeft ? "Y" : "N", true);

            ScriptOnLeft = scriptOnLeft;

            int border = 4;

            RelativeLayout Leftlayout, Rightlayout;

            if (scriptOnLeft)
            {
                Leftlayout = ScriptLayout;
                Rightlayout = NotesLayout;
            }
            else
            {
                Leftlayout = NotesLayout;
                Rightlayout = ScriptLayout;
            }

            // Children are cleared first so a swap re-adds the same two layouts in their new
            // positions instead of adding them twice.
            FullLayout.Children.Clear();

            FullLayout.Children.Add(Leftlayout,
                Constraint.Constant(border),
                Constraint.Constant(border),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width / 2 - border*2;
                }),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Height - border*2;
                })
                );

            FullLayout.Children.Add(Rightlayout,
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width / 2 + border;
                }),
                Constraint.Constant(border),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width / 2 - border*2;
                }),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Height - border*2;
                })
                );

        }

        /// <summary>
        /// Builds the notes half top to bottom: rehearsal name at y 1, roles at y 20, a 110-high
        /// framed note text from y 46, the note list from y 160, the quick note area, and the three
        /// action buttons on the bottom row. With height 700, ButtonHeight 40 and two quick note
        /// rows (84), the list is 406 high, the quick note frame starts at 570 and is 88 high, and
        /// the buttons start at 660.
        /// </summary>
        void BuildNotesLayout()
        {
            int qnButtionsHeight;

            NotesLayout = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.TextBackground
            };

            FullNote = new Label { Text = " ", TextColor = App.ClrText };
            ScrollView sv = new ScrollView { VerticalOptions = LayoutOptions.FillAndExpand, Content = FullNote, BackgroundColor = App.TextBackground };
            Frame NoteFrame = new Frame { OutlineColor = Color.FromRgb(150,150,150), HasShadow = false, Padding = new Thickness(5, 5, 5, 5), BackgroundColor = App.TextBackground, CornerRadius = 8 };
            NoteFrame.Content = sv;

            RehearsalName = new Label { Text = "Rehearsal", TextColor = Color.Black, FontAttributes = FontAttributes.Bold };
            RolesForNote = new Label { Text = "For: ", TextColor = Color.Black, FontAttributes = FontAttributes.Bold };

            NoteListView = new ListView { RowHeight = 40, BackgroundColor = App.TextBackground, SeparatorColor = App.ClrVisibleListSeparator };
            // Selecting a row copies the note into CurrRehearsalNote and shows its details and
            // script line through SetupCurrentNote.
            NoteListView.ItemSelected += (sender, e) =>
            {
                CurrRehearsalNote = e.SelectedItem as RehearsalNote;
                SetupCurrentNote();
            };
            // Remove and Edit share CheckToProcessNote, which first checks that a note is
            // selected; Add goes straight to EditNote with no note, so it creates one.
            RemoveBtn = new Button { IsEnabled = true, Text = "Remove Note", Command = new Command(() =>
            {

                CheckToProcessNote("REMOVE");
            })
            };

            AddBtn = new Button
            {
                IsEnabled = true,
                Text = "Add Note",
                Command = new Command(() =>
                {
                    EditNote(null);
                })
            };

            EditBtn = new Button
            {
                IsEnabled = true,
                Text = "Edit Note",
                Command = new Command(() =>
                {
                    CheckToProcessNote("EDIT");
                })
            };

            Utils.FormatButton(RemoveBtn, App.TextBackground, "");
            Utils.FormatButton(AddBtn, App.TextBackground, "");
            Utils.FormatButton(EditBtn, App.TextBackground, "");

            NotesLayout.Children.Add(RehearsalName,
                Constraint.Constant(64),
                Constraint.Constant(1),
                null,
                null
                );

            NotesLayout.Children.Add(RolesForNote,
                Constraint.Constant(4),
                Constraint.Constant(20),
                null,
                null
                );

            NotesLayout.Children.Add(NoteFrame,
                Constraint.Constant(5),
                Constraint.Constant(46),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width - 10;
                }),
                Constraint.Constant(110)
                );

            QuickNoteButtons = BuildQuickNoteButtons(out qnButtionsHeight);

            if(Device.OS == TargetPlatform.Android)
            {
                qnButtionsHeight += 4;
            }

            // The height used below for the list, the quick note frame and its visibility is the
            // one this call reports, which is 0 when there are no quick notes.
            BuildQuickNoteButtonsView(out qnButtionsHeight);

            ScrollView svBtns = new ScrollView { VerticalOptions = LayoutOptions.FillAndExpand, Content = QuickNoteBtnsArea };
            Frame btnFrame = new Frame { OutlineColor = Color.FromRgb(150, 150, 150), HasShadow = false, Padding = new Thickness(0, 0, 0, 0), BackgroundColor = App.TextBackground, CornerRadius = 8 };

            btnFrame.Content = svBtns;

            NotesLayout.Children.Add(NoteListView,
                Constraint.Constant(4),
                Constraint.Constant(160),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width - 4;
                }),
                Constraint.RelativeToParent((parent) =>
                {
                    // The list fills the space between its top at 160 and the quick note area,
                    // leaving a margin of 10 plus the bottom button row.
                    return parent.Height - 170 - ButtonHeight - qnButtionsHeight;
                })
                );

            // The quick note frame is added only when there is at least one quick note; otherwise
            // the list reaches down to the buttons.
            if (qnButtionsHeight > 0)
            {
                NotesLayout.Children.Add(btnFrame,
                    Constraint.Constant(5),
                    Constraint.RelativeToParent((parent) =>
                    {
                        return parent.Height - ButtonHeight - qnButtionsHeight - 6;
                    }),
                    Constraint.RelativeToParent((parent) =>
                    {
                        return parent.Width - 10;
                    }),
                    Constraint.Constant(qnButtionsHeight + 4)
                    );
            }

            // Three equal columns of width W/3 - 3 along the bottom; Remove starts at x 1, Add at
            // W/3 + 1 and Edit at 2W/3 + 1.
            NotesLayout.Children.Add(RemoveBtn,
                Constraint.Constant(1),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Height - ButtonHeight;
                }),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width / 3 - 3;
                }),
                Constraint.Constant(ButtonHeight)
                );

            NotesLayout.Children.Add(AddBtn,
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width / 3 + 1;
                }),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Height - ButtonHeight;
                }),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width / 3 - 3;
                }),
                Constraint.Constant(ButtonHeight)
                );

            NotesLayout.Children.Add(EditBtn,
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width / 3 * 2 + 1;
                }),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Height - ButtonHeight;
                }),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width / 3 - 3;
                }),
                Constraint.Constant(ButtonHeight)
                );

        }

        /// <summary>
        /// Lays out one button per quick note, two to a row, inside QuickNoteBtnsArea, and reports
        /// the height of the rows used through layoutHeight. With 5 quick notes and ButtonHeight 40
        /// the last index 4 is on row 2, so the height is 3 × 42 = 126. With no quick notes the
        /// area is left empty and the height is 0.
        /// </summary>
        private void BuildQuickNoteButtonsView(out int layoutHeight)
        {
            QuickNoteBtnsArea = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };

            layoutHeight = 0;

            if (Md.QuickNotes.Count == 0)
            {
                return;
            }

            int cnt = Md.QuickNotes.Count + 1;
            int row,col;
            RehearsalQuickNote qn;
            // v tracks the view added just before, so each button's x can be worked out from its
            // predecessor; the first button sees the layout itself.
            View v = QuickNoteBtnsArea;

            for (int i = 0; i < Md.QuickNotes.Count; i++)
            {
                qn = Md.QuickNotes[i];

                row = i / 2;
                col = i % 2;

                layoutHeight = (row + 1) * (ButtonHeight + 2);
                
                Button b = new Button
                {
                    HeightRequest = ButtonHeight,
                    CommandParameter = i,
                    IsEnabled = true,
                    Text = qn.Name
                };

                Utils.FormatButton(b,App.TextBackground,"");

                // CommandParameter holds the quick note's index into Md.QuickNotes, which
                // QuickNotePressed reads back.
                b.Clicked += QuickNotePressed;

                QuickNoteBtnsArea.Children.Add(
                    b,
                    Constraint.RelativeToView(v, (parent, v1) =>
                    {
                        // A button follows an even-indexed button only when it is odd-indexed, so
                        // mult 1 puts it in the right half. For index 0, v1 is the layout, so mult
                        // is 0 and x is 3; index 1 gets x W/2 + 3; index 2 follows index 1, so it
                        // goes back to x 3.
                        int mult = 0;
                        if (v1 is Button)
                            mult = ((int)((Button)v1).CommandParameter % 2 == 0) ? 1 : 0;

                        return parent.Width / 2 * mult + 3;
                    }),
                    Constraint.Constant(row * ButtonBarHeight + 3),
                    Constraint.RelativeToParent((parent) =>
                    {
                        return parent.Width / 2 - 6;
                    }),
                    Constraint.Constant(ButtonHeight - 1)
                    );

                // The next button's x constraint is measured against this one.
                v = b;
            }

        }
        /// <summary>
        /// Builds a beige two-column Grid of quick note buttons, placing note i at column i % 2 and
        /// row i / 2, and reports the same row height as BuildQuickNoteButtonsView. It returns null
        /// and height 0 when there are no quick notes.
        /// </summary>
        private Grid BuildQuickNoteButtons(out int layoutHeight)
        {
            layoutHeight = 0;

            if (Md.QuickNotes.Count == 0)
            {
                return null;
            }

            Grid NewGrid = new Grid
            {
                BackgroundColor = Color.FromRgb(245, 245, 220),
                Padding = new Thickness(3),
                RowSpacing = 1
            };

            NewGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            NewGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            int cnt = Md.QuickNotes.Count + 1;
            int row,col;

            // Adds one row more than the number of quick notes, each ButtonHeight high, which is
            // at least as many rows as the two-per-row layout needs.
            for (int i = 0; i < cnt; i++)
            {
                NewGrid.RowDefinitions.Add(new RowDefinition { Height = ButtonHeight });
            }


            for (int i = 0; i < Md.QuickNotes.Count; i++)
            {
                RehearsalQuickNote qn = Md.QuickNotes[i];

                row = i / 2;
                col = i % 2;

                layoutHeight = (row + 1) * (ButtonHeight + 2);

                Console.WriteLine(string.Format("{0}, {1} - {2}", col, row, qn.Name));

                Button b = new Button
                {
                    HeightRequest = ButtonHeight,
                    CommandParameter = i,
                    IsEnabled = true,
                    Text = qn.Name
                };

                Utils.FormatButton(b, NewGrid.BackgroundColor, "");

                b.Clicked += QuickNotePressed;


                NewGrid.Children.Add(b, col, row);


            }

            return NewGrid;
        }

        /// <summary>
        /// Opens the editor for a new note whose text starts as the pressed quick note's text; the
        /// index comes from the button's CommandParameter.
        /// </summary>
        private void QuickNotePressed(object sender, EventArgs e)
        {
            Console.WriteLine("QuickNotePressed:" + ((Button)sender).CommandParameter.ToString());
            Int32 pos = (Int32)((Button)sender).CommandParameter;

            EditNote(null,pos);
        }

        /// <summary>
        /// Builds the script half: Select Scene on the left and Next Scene on the right, each 120
        /// wide, the scene title between them, and the web view from y 42 down to 8 above the
        /// bottom edge.
        /// </summary>
        void BuildScriptLayout()
        {
            ScriptLayout = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.TextBackground
            };

            Button btn1 = new Button
            {
                IsEnabled = true,
                Text = "Select Scene",

                Command = new Command(() =>
                {
                    SelectScene();
                })
            };


            Button btn2 = new Button
            {
                IsEnabled = true,
                Text = "Next Scene",

                Command = new Command(() =>
                {
                    SelectNextScene();
                })
            };

            Utils.FormatButton(btn1,App.TextBackground,"");
            Utils.FormatButton(btn2, App.TextBackground, "");

            SceneLabel = new Label
            {
                Text = "N/A",
                TextColor = Color.Black,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap,
                FontAttributes = FontAttributes.Bold
            };

            ScriptHtml = new HybridWebView();
            // Rows in the generated table report taps through the "RowHtmlPressed" callback, and
            // the end of each page load triggers any pending scroll.
            ScriptHtml.RegisterCallback("RowHtmlPressed", RowPressedFromHtml);
            ScriptHtml.LoadFinished += HtmlLoadComplete;

            ScriptLayout.Children.Add(btn1, Constraint.Constant(0), Constraint.Constant(0), Constraint.Constant(120), Constraint.Constant(40));
            ScriptLayout.Children.Add(SceneLabel, Constraint.Constant(110), Constraint.Constant(5), Constraint.RelativeToParent((parent) => { return parent.Width - 220; }), Constraint.Constant(35));
            ScriptLayout.Children.Add(btn2, Constraint.RelativeToParent((parent) => { return parent.Width - 120; }), Constraint.Constant(0), Constraint.Constant(120), Constraint.Constant(40));
            ScriptLayout.Children.Add(ScriptHtml, Constraint.Constant(2), Constraint.Constant(42), Constraint.RelativeToParent((parent) => { return parent.Width - 4; }), Constraint.RelativeToParent((parent) => { return parent.Height - 50; }));

        }

        /// <summary>
        /// Runs after every LoadContent, so a scroll requested before a new scene was loaded is
        /// applied only once the table exists in the page.
        /// </summary>
        private void HtmlLoadComplete(object sender, EventArgs e)
        {
            Console.WriteLine("HtmlLoadComplete");
            ScrollToNoteLine();
            
        }
        /// <summary>
        /// Re-checks expiry and access each time the page shows, then reloads the current scene and
        /// the note list. With read-only access the Edit, Add, Remove and quick note buttons are
        /// disabled.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            await Ad.CheckExpirationData(this, false);

            AdjustTitle(Ad.PageCapabilities[MenuPage.CurrentMenuOption] == "R", Pd.IsExpired);

            if (Ad.PageCapabilities[MenuPage.CurrentMenuOption] == "R")
            {
                //Make Read Only
                IsReadOnly = true;
                EditBtn.IsEnabled = false;
                AddBtn.IsEnabled = false;
                RemoveBtn.IsEnabled = false;

                //Make quick notes btns disabled

                foreach (View v in QuickNoteBtnsArea.Children)
                {
                    if (v is Button)
                        ((Button)v).IsEnabled = false;
                }

            }

            SetupScene(Pd.CurrentNotesScene);

            RefreshNoteList();
        }

        /// <summary>
        /// Wraps the helper's row selection, grid-line and column show/hide functions in one script
        /// block, which SetupScene embeds in every page.
        /// </summary>
        private string GetJavascript()
        {
            StringBuilder html = new StringBuilder();

            html.AppendLine("<script language='javascript'>");
            html.AppendLine(Ad.Hb.JsRowSelectFunctions(""));
            html.AppendLine(Ad.Hb.JsMakeGridLinesVisible());
            html.AppendLine(Ad.Hb.JsShowHideColumn());
            html.AppendLine("</script>");

            return html.ToString();
        }

        /// <summary>
        /// Moves forward one scene and does nothing on the last scene.
        /// </summary>
        void SelectNextScene()
        {
            if (Pd.CurrentNotesScene < Sd.Scenes.Count - 1)
            {
                SetupScene(Pd.CurrentNotesScene + 1);
            }
        }

        /// <summary>
        /// Builds and loads the HTML table for the lines from s.FirstPos to s.LastPos of the given
        /// scene, and shows grid lines when Pd.ShowGridOnNotesTable is set. scenePos must be a
        /// valid index into Sd.Scenes.
        /// </summary>
        void SetupScene(int scenePos)
        {
            Scene s = Sd.Scenes[scenePos];
            SceneLabel.Text = s.Title;

            StringBuilder html = new StringBuilder();

            html.AppendLine("<!DOCTYPE html><html><body>");

            string sTmp = Ad.Hb.GetTableCssForLines(1, "NOTES");
            html.AppendLine(sTmp); //css
            sTmp = GetJavascript();
            html.AppendLine(sTmp); //Javascript
            html.AppendLine("<div class='GROUP'>");
            sTmp = Ad.Hb.GetTableHtmlForLines(s.FirstPos, s.LastPos, "NOTES", Pd.ShowGridOnNotesTable, Pd.ShowGridOnNotesTable, false, false);
            html.AppendLine(sTmp);
            html.AppendLine("</div></body></html>");

            sTmp = html.ToString();
            // Kept so SwapSides can reload the page without rebuilding it.
            CurrentHTML = sTmp;
            CurrentLine = null;


            // LoadContent is posted to the main thread, so the page loads after this method
            // returns.
            Device.BeginInvokeOnMainThread(() =>
            {
                ScriptHtml.LoadContent(sTmp);
            });

            // Selects the scene's first line by default. For FirstPos 12 the id "r_12" becomes
            // Sd.lines[12], so a new note added before any tap is attached there.
            string rowClicked = "r_" + s.FirstPos.ToString();
            RowPressedFromHtml(rowClicked);

            // Stored last; SelectNextScene, OnAppearing and ToggleGridLines all rebuild from this
            // index.
            Pd.CurrentNotesScene = scenePos;

        }

        /// <summary>
        /// Any processType other than "EDIT" removes the selected note.
        /// </summary>
        void CheckToProcessNote(string processType)
        {
            if (CurrRehearsalNote == null)
            {
                DisplayAlert("No note.", "No Note is selected.", "OK");
                return;
            }

            if (processType == "EDIT")
            {
                EditNote(CurrRehearsalNote);
                return;
            }

            RemoveNote(CurrRehearsalNote);
        }



        /// <summary>
        /// Asks for confirmation, then removes the note from storage and reloads the list, which
        /// also clears the selection.
        /// </summary>
        async void RemoveNote(RehearsalNote note)
        {
            bool answer = await DisplayAlert("Remove Note", "Are you sure you want to remove the selected note?", "Yes", "No");
            if (answer)
            {

                Pd.RemoveRehearsalNoteFromFile(note);
                RefreshNoteList();
            }
        }

        /// <summary>
        /// Opens a popup editor for an existing note, or for a new one when note is null. A new
        /// note gets the current rehearsal's number, the quick note text when quickNoteId is 0 or
        /// more, and the current line's Id and characters upper-cased as roles. Each script role is
        /// pre-checked when the note's roles contain it, compared case-insensitively. OK closes the
        /// popup and saves through SaveNoteToDataBase with the editor text.
        /// </summary>
        void EditNote(RehearsalNote note, Int32 quickNoteId = -1)
        {
            Console.WriteLine("quickNoteId= " + quickNoteId.ToString());
            // Every note needs a rehearsal number, so nothing opens until a rehearsal is set up.
            if (CurrentRehearsal == null)
            {
                DisplayAlert("No Rehearsal", "No rehearsal is setup.", "OK");
                return;
            }

            string title = "Edit Note";
            if (note == null)
            {
                note = new RehearsalNote();
                note.RehNum = CurrentRehearsal.RehNum;
                title = "Add Note";

                if(quickNoteId >= 0)
                {
                    note.Note = Md.QuickNotes[quickNoteId].Note;
                }

                if (CurrentLine != null)
                {
                    note.LineId = CurrentLine.Id;

                    if(CurrentLine.Characters != null)
                    {
                        for (int i = 0; i < CurrentLine.Characters.Count; i++)
                        {
                            note.RoleList.Add(CurrentLine.Characters[i].ToUpper());
                        }
                    }
                }

            }


            SelItems = new List<SelectableItem>();
            SelectableItem si;

            for (int i = 0; i < Sd.roles.Count; i++)
            {
                si = new SelectableItem { Title = Sd.roles[i].name, Id = i.ToString(), SelPos = i };
                bool exists = note.RoleList.Exists((x) => x.ToUpper() == si.Title.ToUpper());

                si.Selected = exists;
                SelItems.Add(si);
            }

            ListView lv = new ListView { RowHeight = 40, BackgroundColor = App.MenuBackGround };
            lv.ItemTemplate = new DataTemplate(typeof(PopupSelectTextCell));

            // Each tap toggles the role's check mark instead of tracking a single selection.
            lv.ItemSelected += (sender, e) =>
            {
                if (e.SelectedItem == null)
                {
                    return;
                }

                SelectableItem selItem = e.SelectedItem as SelectableItem;

                selItem.Selected = !selItem.Selected;

            };

            // Clearing the selection after each tap lets the same row be tapped again to toggle it
            // back; the null selection this raises is ignored by the handler above.
            lv.ItemTapped += (sender, e) =>
            {
                ((ListView)sender).SelectedItem = null;
            };

            lv.ItemsSource = SelItems;

            Console.WriteLine("Edit Note");

            AddNoteView = null; //reset it first

            AddNoteView = new RelativeLayout
            {
                BackgroundColor = App.TextBackground,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            var b2 = new Button
            {
                Text = "All Roles",
                Command = new Command(() =>
                {
                    //Select all roles
                    foreach (SelectableItem s in SelItems)
                    {
                        s.Selected = true;
                    }
                })
            };

            var b3 = new Button
            {
                Text = "No Roles",
                Command = new Command(() =>
                {
                    //deselect all
                    foreach (SelectableItem s in SelItems)
                    {
                        s.Selected = false;
                    }
                })
            };

            Utils.FormatButton(b2, App.TextBackground, "");
            Utils.FormatButton(b3, App.TextBackground, "");

            var btnOK = new Button
            {
                Text = "OK",
                Command = new Command(() =>
                {
                    Console.WriteLine("Save Note");
                    CloseGenericPopup(false);
                    // The save reads SelItems, which at this point still holds the role list built
                    // above.
                    SaveNoteToDataBase(note, NoteEditorView.Text);
                })

            };

            var btnCancel = new Button
            {
                Text = "Cancel",
                Command = new Command(() =>
                {
                    CloseGenericPopup(false);
                })
            };

            NoteEditorView = new Editor
            {
                BackgroundColor = Color.White,
                FontSize = 20,
                Keyboard = Keyboard.Default,
                Text = note.Note,
                TextColor = Color.Black
            };

            Utils.FormatEditor(NoteEditorView, "");

            StackLayout stack1 = Ad.GetHorizontalCenteredStack();
            stack1.Children.Add(new Label { Text = title, HorizontalOptions = LayoutOptions.CenterAndExpand });

            AddNoteView.Children.Add(stack1, Constraint.Constant(1), Constraint.Constant(5), Constraint.RelativeToParent((parent) => { return parent.Width - 1; }), null);
            AddNoteView.Children.Add(NoteEditorView, Constraint.Constant(5), Constraint.Constant(38), Constraint.RelativeToParent((parent) => { return parent.Width - 9; }), Constraint.Constant(150));
            AddNoteView.Children.Add(b2, Constraint.Constant(3), Constraint.Constant(190), Constraint.RelativeToParent((parent) => { return (parent.Width - 7) / 2; }), null);
            AddNoteView.Children.Add(b3, Constraint.RelativeToParent((parent) => { return parent.Width / 2 + 3; }), Constraint.Constant(190), Constraint.RelativeToParent((parent) => { return (parent.Width - 7) / 2; }), null);


            // The role list is inset 150 on each side, 240 high, below the All Roles and No Roles
            // buttons.
            AddNoteView.Children.Add(lv, Constraint.Constant(150), Constraint.Constant(230), Constraint.RelativeToParent((parent) => { return parent.Width - 300; }), Constraint.RelativeToParent((parent) => { return 240; }));


            SetupBottomButtons(AddNoteView, 600, btnOK, btnCancel, null);

            MakeGenericPopup("ADD_NOTE", AddNoteView, 600, 550, 8);

        }

        /// <summary>
        /// Moves each half to the other side, saving the choice, and loads the saved page again
        /// into the web view.
        /// </summary>
        void SwapSides()
        {
            SetupFullLayout(!ScriptOnLeft);

            Device.BeginInvokeOnMainThread(() =>
            {
                ScriptHtml.LoadContent(CurrentHTML);
            });
        }

        /// <summary>
        /// Dispatches menu choices by Id. In read-only mode only "NR" and "MN" are blocked, with an
        /// alert; selecting a rehearsal, swapping sides and toggling grid lines stay available.
        /// </summary>
        public override void MenuSelected(int pos, string id)
        {
            base.MenuSelected(pos, id); ;

            Console.WriteLine(string.Format("View Menu Pos:{0} ID:{1}", pos, id));

            if (IsReadOnly)
            {
                string msg = "";

                if (id == "NR")
                    msg = "New Rehearsal";

                if (id == "MN")
                    msg = "Mail Notes";

                if (msg != "")
                {
                    msg = "'" + msg + "' is not available.";
                    DisplayAlert("View Only", msg, "OK");
                    return;
                }

            }

            

            switch (id)
            {
                case "NR":
                    Console.WriteLine("New Rehearsal");
                    NewRehearsal();
                    break;

                case "SR":
                    Console.WriteLine("Select Rehearsal");
                    SelectRehearsal();
                    break;

                case "SS":
                    SwapSides();
                    break;

                case "MN":
                    MailNotes();
                    break;
                case "GL":
                    ToggleGridLines();
                    break;
            }


        }

        /// <summary>
        /// Flips and saves the grid setting, renames the menu item to match, and rebuilds the
        /// current scene so the table is generated with or without grid lines.
        /// </summary>
        void ToggleGridLines()
        {
            Pd.ShowGridOnNotesTable = !Pd.ShowGridOnNotesTable;
            Ad.saveSetting("RehNotesShowGrid", Pd.ShowGridOnNotesTable ? "Y" : "N", true);
            string sJs = (Pd.ShowGridOnNotesTable) ? "ShowGrid(true);" : "ShowGrid(false); ";
            SetCurrentGridLineMenu();
            SetupScene(Pd.CurrentNotesScene);
        }

        void SetCurrentGridLineMenu()
        {
            SetRightMenuTitle("GL", Pd.ShowGridOnNotesTable ? "Hide Grid Lines" : "Show Grid Lines");
        }

        /// <summary>
        /// Lists every scene with its index as Id; the choice comes back through PopupIsComplete as
        /// "SEL_SCENE".
        /// </summary>
        void SelectScene()
        {
            SelItems = new List<SelectableItem>();
            SelectableItem si;

            for (int i = 0; i < Sd.Scenes.Count; i++)
            {
                si = new SelectableItem { Title = Sd.Scenes[i].Title, Id = i.ToString(), SelPos = i };

                SelItems.Add(si);
            }

            SelectFromList("SEL_SCENE", "   Select Scene", SelItems, false, 320, true);
        }

        /// <summary>
        /// Sends the notes now shown, which are only those of the current rehearsal, to the email
        /// page together with that rehearsal. The cast holds because RefreshNoteList always sets a
        /// List.
        /// </summary>
        void MailNotes()
        {
            Console.WriteLine("Mail Notes");
            
            List<RehearsalNote> notes = (List<RehearsalNote>)NoteListView.ItemsSource;

            EmailNotes en = new EmailNotes(notes, CurrentRehearsal);

            Navigation.PushAsync(en);
        }

        /// <summary>
        /// Row ids from the table take the form "r_" followed by a line position. "r_57" becomes 57
        /// and selects Sd.lines[57] as the line that new notes attach to.
        /// </summary>
        async void RowPressedFromHtml(string arg)
        {

            Console.WriteLine("Pressed Row ID: " + arg);
            arg = arg.Substring(2);

            Int16 id = Int16.Parse(arg);
            CurrentLine = Sd.lines[id];
        }

        /// <summary>
        /// Shows the selected note's roles, trimmed and joined with ", ", so "HAMLET " and
        /// "OPHELIA" become "HAMLET, OPHELIA", and its full text. When its line is found, the
        /// line's position is queued for scrolling. For another scene, the scene is loaded and
        /// HtmlLoadComplete scrolls once loading finishes; otherwise the scroll happens at once.
        /// </summary>
        async void SetupCurrentNote()
        {
            Console.WriteLine("Note: " + CurrRehearsalNote.Id);

            string sTmp = "";
            foreach(string s in CurrRehearsalNote.RoleList)
            {
                if (sTmp != "")
                    sTmp += ", ";

                sTmp += s.Trim();
            }

            RolesForNote.Text = sTmp;
            FullNote.Text = CurrRehearsalNote.Note;

            LineItem li = Sd.GetLineForID(CurrRehearsalNote.LineId);

            if(li != null)
            {
                int sceneId = li.ScenePos;

                IdToScrollIntoView = li.Pos.ToString();

                if (sceneId != Pd.CurrentNotesScene)
                {
                    Console.WriteLine("new Scene 1");
                    SetupScene(sceneId);
                }
                else
                {
                    ScrollToNoteLine();
                }
            }

        }

        /// <summary>
        /// Runs the page function ShowAndSelectLine on the queued row, for example
        /// "ShowAndSelectLine('r_57',true)", then clears the queue so each request scrolls once.
        /// </summary>
        void ScrollToNoteLine()
        {
            if (IdToScrollIntoView != "")
            {
                string sJs = " ShowAndSelectLine('r_" + IdToScrollIntoView + "',true)";
                Console.WriteLine("js: " + sJs);
                ScriptHtml.CallJsFunction(sJs);

            }
            IdToScrollIntoView = "";
        }

        /// <summary>
        /// Creates a rehearsal from the prompt text after trimming it. An empty name is ignored,
        /// and a name that exactly matches an existing one, case included, is refused with an
        /// alert. After adding it, the last rehearsal in the list becomes current.
        /// </summary>
        void CreateNewRehearsal(string name)
        {
            name = name.Trim();
            if (name == "")
            {
                return;
            }

            //Scan for name already used
            var rev = from rev1 in Pd.Rehearsals
                      where rev1.Name == name
                      select rev1;

            var reveventsFound = rev.ToList<RehearsalEvent>();

            if(reveventsFound.Count > 0)
            {
                DisplayAlert("New Rehearsal", "Name already used for a rehearsal", "OK");
                return;
            }

            RehearsalEvent rehEvent = new RehearsalEvent
            {
                Name = name,
                CreatedDTime = Utils.TimeStamp()
            };

            Pd.AddNewRehearsal(rehEvent);

            SetupRehearsalPos(Pd.Rehearsals.Count - 1);
        }

        /// <summary>
        /// Makes the rehearsal at pos current and points Pd.RehearsalId at its number. A position
        /// past the end clears both, setting RehearsalId to -1; a negative position clears only
        /// CurrentRehearsal. The note list is then reloaded for whatever RehearsalId holds.
        /// </summary>
        void SetupRehearsalPos(int pos)
        {
            if (pos < 0)
            {
                CurrentRehearsal = null;
            }

            else if (pos > Pd.Rehearsals.Count - 1)
            {
                Pd.RehearsalId = -1;
                CurrentRehearsal = null;
            }
            else
            {
                CurrentRehearsal = Pd.Rehearsals[pos];
                Pd.RehearsalId = CurrentRehearsal.RehNum;
            }


            RefreshNoteList();
        }

        /// <summary>
        /// Offers today's date as month/day/year for the default name; the result comes back
        /// through PopupIsComplete as "NEW_REHEARSAL".
        /// </summary>
        void NewRehearsal()
        {
            string sName = DateTime.Now.ToString("MM/dd/yyyy");



            PromptForText("NEW_REHEARSAL", sName, "Enter Rehearsal Name", 1, 133, null, 'T');

        }

        /// <summary>
        /// Lists rehearsals last first, each item keeping its index in Pd.Rehearsals as Id and
        /// SelPos.
        /// </summary>
        void SelectRehearsal()
        {


            SelItems = new List<SelectableItem>();
            SelectableItem si;

            for (int i = Pd.Rehearsals.Count-1; i >=0; i--)
            {
                si = new SelectableItem { Title = Pd.Rehearsals[i].Name, Id = i.ToString(), SelPos = i };

                SelItems.Add(si);
            }

            SelectFromList("SEL_REHEARSAL", "   Select Rehearsal", SelItems, false, 320, true);
        }



        /// <summary>
        /// Handles results only when the popup closed with Ok, routing by PopupId to scene change,
        /// rehearsal change or rehearsal creation. SelItems is released afterwards in every Ok
        /// case.
        /// </summary>
        public override void PopupIsComplete()
        {
            if (PopupCloseType != PopupResult.Ok)
            {
                return;
            }

            switch (PopupId)
            {
                case "SEL_SCENE":
                    SetupScene(PopupSelRow);
                    break;

                case "SEL_REHEARSAL":
                    Console.WriteLine("PopupSelId: " + PopupSelId);
                    SetupRehearsalPos(PopupSelRow);
                    break;

                case "NEW_REHEARSAL":
                    CreateNewRehearsal(PopupSelText);
                    break;

            }

            SelItems = null;
        }

        /// <summary>
        /// Saves a note when it is new (Id 0 or less) or when its trimmed text or its roles differ.
        /// Roles are compared as upper-case comma strings in list order: stored "Hamlet, Ophelia"
        /// gives "HAMLET,OPHELIA," and must match the checked roles in script role order. The same
        /// roles in a different order therefore count as a change. On save the role list is
        /// replaced with the checked role titles.
        /// </summary>
        void SaveNoteToDataBase(RehearsalNote note, string noteText)
        {
            //Check to see if anything has changed
            bool dataChanged = true;

            if(note.Id > 0)
            {

                dataChanged = false; //if edit check to see if something changed first

                //Check for changed text
                if (noteText.Trim() == note.Note.Trim())
                {
                    //Note not changed lets check the roles

                    string lstTxt = "";
                    string ctlTxt = "";

                    foreach (string s in note.RoleList)
                    {
                        lstTxt = lstTxt + s.ToUpper() + ",";
                    }

                    foreach (SelectableItem si in SelItems)
                    {
                        if (si.Selected)
                            ctlTxt = ctlTxt + si.Title.ToUpper() + ",";
                    }

                    if (lstTxt != ctlTxt)
                    {
                        dataChanged = true;
                    }

                }
                else
                {
                    dataChanged = true;
                }

            }

            if (dataChanged == true)
            {
                //Save new note

                note.Note = noteText.Trim();
                note.RoleList.Clear();

                foreach (SelectableItem si in SelItems)
                {
                    if (si.Selected)
                        note.RoleList.Add(si.Title);
                }

                Pd.SaveRehearsalNoteToFile(note);

                RefreshNoteList();

            }

            

        }

        /// <summary>
        /// Clears the selected note and its detail labels, shows the current rehearsal's name, and
        /// lists only the notes whose RehNum equals Pd.RehearsalId; with RehearsalId -1 that is
        /// normally none.
        /// </summary>
        void RefreshNoteList()
        {
            CurrRehearsalNote = null;

            RolesForNote.Text = "";
            FullNote.Text = "";

            RehearsalName.Text = "Rehearsal: ";
            if (CurrentRehearsal != null)
                RehearsalName.Text += CurrentRehearsal.Name;

            var rn = from rnotes in Pd.RehearsalNotes
                     where rnotes.RehNum == Pd.RehearsalId
                     select rnotes;

            var notesFound = rn.ToList<RehearsalNote>();


            NoteListView.ItemsSource = notesFound;
            NoteListView.ItemTemplate = new DataTemplate(typeof(NoteCell));
        }
    }
}
