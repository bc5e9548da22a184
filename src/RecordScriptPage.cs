/*
 * Lists the spoken lines of one act or scene so each can be recorded, filtered by a mode kept in
 * AppData. Mode 0 shows all lines, 1 shows only cue lines (those not selected) and 2 shows only
 * selected-role lines. The right menu changes the mode or opens a scene picker. The picker's
 * result arrives in PopupIsComplete, and any change rebuilds the list through SetupCurrentScene.
 * The page registers itself in AppData so that each row's Record button can reach ShowRecordLine
 * and open the same line page a tap on the row opens.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Theatre
{
    public class RecordScriptPage : RightMenuWithPopupsPage
    {
        AppData ad = AppData.Instance;

        List<SelectableItem> menuItems;             //setting right menu pop up
        private List<SelectableItem> selItems;      //used when displaying lines to select for word work etc
        private List<LineItem> LinesInScene;        // Collect the lines to display in the scene

        Script Scr;
        int SelectedRowLinePos;
        LineItem SelectedLine;

        string sOriginalRoles = "";
        ListView ScriptInfoList;

        public RecordScriptPage()
        {
            // The script comes from AppData, and the page registers itself there before any row
            // can be built, because LineRecordCell finds this page through AppData.
            Scr = ad.script;
            DisplayTitle();
            ad.RecordScript = this;

            // Both branches of the platform test give a row height of 40.
            ScriptInfoList = new ListView
            {
                RowHeight = Device.OS == TargetPlatform.iOS ? 40 : 40
            };

            ScriptInfoList.ItemSelected += (sender, e) =>
            {
                SelectedLine = e.SelectedItem as LineItem;
                Console.WriteLine("Item Selected");
            };

            // A tap opens the recording page; the ItemSelected handler above only remembers the
            // row.
            ScriptInfoList.ItemTapped += (sender, e) =>
            {
                LineItem lInfo = e.Item as LineItem;
                Console.WriteLine("Item Tapped:");
                ShowRecordLine(lInfo);
            };


            StackLayout PanelDetail = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 1
            };

            PanelDetail.BackgroundColor = App.MenuBackGround;
            PanelDetail.Children.Add(ScriptInfoList);

            DetailArea = PanelDetail;

            BuildRightMenu();
        }

        private void ShowRecordLine(LineItem lInfo)
        {
            // The position is the line's index in the filtered list, not in the whole script, so
            // RecordLinePage gets the same filtered list to step through. A line not in the list
            // gives -1.
            int layoutPos = LinesInScene.IndexOf(lInfo);
            Console.WriteLine("Show Record: " + layoutPos.ToString());
            RecordLinePage LinePage = new RecordLinePage(layoutPos, LinesInScene);
            ad.RecordScript.Navigation.PushAsync(LinePage); 
        }

        private void BuildRightMenu()
        {

            Console.WriteLine("BuildRight Menu");

            menuItems = new List<SelectableItem>();

            // The "Lines To Show" entry is a heading: its Id "N/A" has no case in MenuSelected, so
            // it falls to default.
            menuItems.Add(new SelectableItem { Title = "Lines To Show", Id = "N/A", SelPos = 0, Selected = false });
            menuItems.Add(new SelectableItem { Title = "   Cues", Id = "CL", SelPos = 0, Selected = false });
            menuItems.Add(new SelectableItem { Title = "   Selected Role", Id = "SR", SelPos = 0, Selected = false });
            menuItems.Add(new SelectableItem { Title = "   All", Id = "AL", SelPos = 0, Selected = false });
            menuItems.Add(new SelectableItem { Title = "Choose Scene", Id = "CS", SelPos = 0, Selected = false });
            menuItems.Add(new SelectableItem { Title = "Tips", Id = "TP", SelPos = 0, Selected = false });


            InitializeRightMenu(menuItems, 200);

        }

        /// <summary>
        /// The menu Ids map to record modes: CL to 1, SR to 2 and AL to 0. CS opens the scene
        /// picker, and TP shows the help page.
        /// </summary>
        public override async void MenuSelected(int pos, string id)
        {
            base.MenuSelected(pos, id);
            Console.WriteLine(string.Format("View Menu Pos:{0} ID:{1}", pos, id));
            switch (id)
            {
                case "CL":
                    Console.WriteLine(" Cue Lines");
                    ChangeRecordMode(1);
                    break;

                case "SR":
                    Console.WriteLine(" Selected Role");
                    ChangeRecordMode(2);
                    break;

                case "AL":
                    Console.WriteLine(" All Lines");
                    ChangeRecordMode(0);
                    break;

                case "CS":
                    Console.WriteLine(" Choose Scene");
                    SelectScene();
                    break;

                case "TP":
                    Console.WriteLine(" Tips");
                    ShowHTML("H_RecordScript.htm");
                    break;

                default:
                    break;
            }
        }

        private void ChangeRecordMode(int newMode)
        {
            // Picking the mode already in force does nothing; otherwise the title and the list are
            // both rebuilt for the new mode.
            if (ad.RecordScriptMode != newMode)
            {
                ad.RecordScriptMode = newMode;
                DisplayTitle();
                SetupCurrentScene();
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The scenes and the list are rebuilt every time the page shows, including on return
            // from a pushed RecordLinePage.
            Scr.SetupScenes();  // Just in case update from Help / Advanced

            SetupCurrentScene();
        }

        public override void PopupIsComplete()
        {
            Console.WriteLine("\nES - PopupComplete CloseType:{0} SelID:{1} Text:{2} POS:{3}  ID:{4}",
                PopupCloseType, PopupSelId, PopupSelText, PopupSelRow, PopupId);

            Console.WriteLine("After Selection");

            // A cancelled popup leaves the scene and the list unchanged.
            if (PopupCloseType == PopupResult.Cancel) return;      // if going back no need to do anything

            switch (PopupId)
            {
                case "SEL_SCENE":
                    // The selected row is used directly as the scene index. This holds because
                    // SelectScene adds one item per scene in scene order.
                    ad.ScenePosToEdit = PopupSelRow;
                    SetupCurrentScene();
                    break;
            }
        }

        private void SelectScene()
        {
            selItems = new List<SelectableItem>();

            SelectableItem item;

            for (int i = 0; i < Scr.Scenes.Count; i++)
            {
                // Id and SelPos both carry the scene's index.
                item = new SelectableItem { Title = Scr.Scenes[i].Title, Id = i.ToString(), SelPos = i, Selected = false };
                selItems.Add(item);            
            }

            SelectFromList("SEL_SCENE", "Select Act/Scene", selItems, false, 290, true);
        }

        private void DisplayTitle()
        {
            Title = "Record Script";
            // A mode other than 0, 1 or 2 leaves the plain "Record Script" title.
            switch (ad.RecordScriptMode)
            {
                case 0:
                    Title += " - All";
                    break;

                case 1:
                    Title += " - Cues";
                    break;

                case 2:
                    Title += " - Selected";
                    break;
            }
        }

        private void SetupCurrentScene()
        {
            // A fresh list is built on every call. With an empty script, the method returns before
            // the list view is given the new list.
            LinesInScene = new List<LineItem>();

            if (Scr.lines.Count == 0) return;

            // A stored scene position past the end, for example after scenes were rebuilt with
            // fewer entries, falls back to the first scene.
            if (ad.ScenePosToEdit >= Scr.Scenes.Count) ad.ScenePosToEdit = 0;  //make sure position is still avaiable
            int i;
            LineItem lineI;

            Scene curScene = Scr.Scenes[ad.ScenePosToEdit];
            // FirstPos and LastPos are both inclusive positions in Scr.lines. Only entries of type
            // "L" are considered.
            for (i = curScene.FirstPos; i <= curScene.LastPos; i++)
            {
                lineI = Scr.lines[i];
                if (lineI.LineType == "L")
                {
                    bool PassFilter = true;

                    switch (ad.RecordScriptMode)
                    {
                        case 1:
                            if (lineI.Selected)                //Cue Lines
                                PassFilter = false;
                            break;

                        case 2:
                            if (!lineI.Selected)                //Selected Role
                                PassFilter = false;
                            break;
                    }
                    //Show only selected character or all lines are selected
                    if (ad.RecordScriptMode == 2 && lineI.Selected == false)
                        PassFilter = false;

                    if (PassFilter)
                        LinesInScene.Add(lineI);
                }
            }

            // The template and source are set again each time, so the list view shows the newly
            // built list.
            ScriptInfoList.ItemTemplate = new DataTemplate(typeof(LineRecordCell));
            ScriptInfoList.ItemsSource = LinesInScene;

            if (LinesInScene.Count > 0)
                ScriptInfoList.SelectedItem = LinesInScene[0];

            // The list ends with no row selected, and the row position is reset to -1.
            ScriptInfoList.SelectedItem = null;
            SelectedRowLinePos = -1;
        }


        /// <summary>
        /// Row template showing character name above line text, with a Record button that opens the
        /// line's recording page as a tap on the row does.
        /// </summary>
        class LineRecordCell : ViewCell
        {
            StackLayout RowPanel;
            Label RoleNameLabel;
            Label LineLabel;
            Button EditButton;
            LineItem CurLine;

            /// <summary>
            /// The labels are bound to paths, and their text is also set directly from the LineItem
            /// in OnBindingContextChanged.
            /// </summary>
            public LineRecordCell()
            {
                RoleNameLabel = new Label { TextColor = Color.Black, Font = Font.SystemFontOfSize(12) };
                RoleNameLabel.SetBinding(Label.TextProperty, "character");
                RoleNameLabel.LineBreakMode = LineBreakMode.TailTruncation;

                LineLabel = new Label { TextColor = Color.Black, Font = Font.SystemFontOfSize(11) };
                LineLabel.SetBinding(Label.TextProperty, "line");

                // On iOS the line text is cut to one line with an ellipsis; other platforms let it
                // wrap.
                if (Device.OS == TargetPlatform.iOS)
                {
                    //later chop to fit - for now they are all on the same line each wide.
                    LineLabel.LineBreakMode = LineBreakMode.TailTruncation;
                }

                // The button is 60 wide beside the text column, which fills the rest of the row.
                EditButton = new Button
                {
                    Text = "Record",
                    WidthRequest = 60,
                    IsEnabled = true,
                    Command = new Command(() => { RecordLine(); })
                };

                StackLayout line1 = new StackLayout
                {
                    Padding = new Thickness(0.1),
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Children = { RoleNameLabel, LineLabel }
                };


                RowPanel = new StackLayout
                {
                    Padding = new Thickness(1),
                    BackgroundColor = Color.White,
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Children = { line1, EditButton }
                };

                View = RowPanel;

            }


            /// <summary>
            /// Goes through the page registered in AppData, so it needs RecordScriptPage to have
            /// been constructed first.
            /// </summary>
            async void RecordLine()
            {
                AppData.Instance.RecordScript.ShowRecordLine(CurLine);
            }



            protected override void OnBindingContextChanged()
            {
                base.OnBindingContextChanged();
                // A null context returns early, leaving the labels and CurLine as they were.
                LineItem linfo = (LineItem)BindingContext;

                if (linfo == null) return;

                RoleNameLabel.Text = linfo.Character;
                LineLabel.Text = linfo.Line;

                // Keeping the bound line lets the Record button open this row's line rather than
                // the list's selected one.
                CurLine = linfo;
            }
        }

    }
}
