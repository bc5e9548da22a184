/*
 * Shows a production's props as a searchable, filterable list grouped by prop group, with a detail
 * pane to view and edit the selected prop. On a large tablet the list and the detail pane sit side
 * by side in one layout; on smaller devices only the list is placed here, and the detail layout is
 * handed to an EditPropPage that is pushed when a prop is picked or added. The display and edit
 * controls are shared fields filled by SetupCurrentProp and read back by SaveChanges, which posts
 * the prop to the production data. SettingUpData and PropDataChanged keep those programmatic fills
 * apart from user edits. Selection lists and text prompts open as popups whose results come back
 * through PopupIsComplete, routed by popup id.
 */
using System;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;


namespace Theatre
{
    public class PropsPage : RightMenuWithPopupsPage
    {
        /// <summary>
        /// Shared app data; the master lists (prop types, homes), the production's props and the
        /// script's scenes are all read through it.
        /// </summary>
        private AppData Ad = AppData.Instance;
        private MasterData Md;
        private Script Sd;
        private ProductionData Pd;
        /// <summary>
        /// Held in upper case, as set by OnSrchTextChanged, so RefreshPropList can match names
        /// without regard to case.
        /// </summary>
        private string SearchText = "";
        /// <summary>
        /// Items of the selection popup that is open now; set when a list is shown and read back in
        /// PopupIsComplete, then cleared there.
        /// </summary>
        private List<SelectableItem> SelItems;
        private RelativeLayout FullLayout, ListLayout, DetailLayout;
        /// <summary>
        /// True once the user has changed a field of the current prop; SaveChanges does nothing
        /// while it is false.
        /// </summary>
        private bool PropDataChanged = false;
        /// <summary>
        /// True while SetupCurrentProp fills the controls, so the change events those fills raise
        /// are not counted as user edits.
        /// </summary>
        private bool SettingUpData = false;
        /// <summary>
        /// The prop that the detail pane shows and that SaveChanges writes into.
        /// </summary>
        private PropItem CurrProp;
        private ListView PropList;
        private SearchBar SrchBox;
        private Button BtnFilter, BtnAdd;
        private Label FilterLabel;
        /// <summary>
        /// Only created on devices smaller than a large tablet, by ShowPropPage, to host the detail
        /// layout on a pushed page.
        /// </summary>
        private EditPropPage PopupPropDetail;
 
        private ScrollView DisplayLayout, EditLayout;
        private Button BtnCancel, BtnEditDone;
        /// <summary>
        /// Scene titles chosen for the current prop; stored on the prop joined with ';' and shown
        /// one per line.
        /// </summary>
        private List<string> SelectedScenes;
        private Label LblName, LblQuantity, LblType, LblScenes,
                      LblLocated, LblGet, LblBuy, LblMake, LblCompleted, LblComments;
        private Entry EditName, EditQuantity, EditType, xEditScenes, EditLocated;
        private SegmentControl SegGet, SegBuy, SegMake, SegCompleted;
        private Label LblSelScenes;
        private Editor CommentsEditor;

        /// <summary>
        /// True while at least one filter checkbox is ticked; RefreshPropList applies the filter
        /// only then.
        /// </summary>
        bool FilteredProps = false;
        private RelativeLayout FilterView;
        private CheckBox CBoxQuant, CBoxType, CBoxLocated, CBoxMake, CBoxGet, CBoxBuy, CBoxCompleted, CBoxComments;
        private Entry FilterQuant, FilterType, FilterLocated, FilterComments;
        private SegmentControl FilterGet, FilterBuy, FilterMake, FilterCompleted;
        /// <summary>
        /// Set when the page is built from the capability of the current menu option; "R" means the
        /// user may view but not add or edit props.
        /// </summary>
        private bool IsReadOnly;

        public PropsPage() : base()
        {
            Title = "Props";

            Md = Ad.Master;
            Pd = Ad.Performance;
            Sd = Ad.script;
            // Must be set before the layouts are built, since both builders disable buttons from
            // it.
            IsReadOnly = Ad.PageCapabilities[MenuPage.CurrentMenuOption] == "R";
            AdjustTitle(IsReadOnly, false);
            // Readies the script's scene list, which the scene selection popup reads later.
            Sd.SetupScenes();
            int border = 2;

            SelectedScenes = new List<string>();

            FullLayout = new RelativeLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.TextBackground
            };

            // Both layouts are built before either is placed; DetailLayout is built even on small
            // devices because ShowPropPage hands it to the pushed edit page.
            BuildListLayout();
            BuildDetailLayout();
            FullLayout.Children.Add(ListLayout, Constraint.Constant(border),
                                                   Constraint.Constant(border),
                                                  Constraint.RelativeToParent((parent) =>
                                                  {
                                                      // On a large tablet the list takes the left half;
                                                      // elsewhere it fills the width, less the border on
                                                      // the left.
                                                      return Ad.DeviceLevel == DeviceType.LargeTablet ? parent.Width * 0.5 : parent.Width;
                                                  }),
                                                   Constraint.RelativeToParent((parent) =>
                                                   {
                                                       return parent.Height - (border * 2);
                                                   }));

            // Only a large tablet places the detail pane here, starting at 51% of the width and
            // 48% wide, which leaves a small gap after the list.
            if (Ad.DeviceLevel == DeviceType.LargeTablet)
            {
                FullLayout.Children.Add(DetailLayout, Constraint.RelativeToParent((parent) =>
                                                       {
                                                           return parent.Width * 0.51;
                                                       }),
                                                       Constraint.Constant(border),
                                                     Constraint.RelativeToParent((parent) =>
                                                     {
                                                         return parent.Width * 0.48;
                                                     }),
                                                      Constraint.RelativeToParent((parent) =>
                                                      {
                                                          return parent.Height - (border * 2);
                                                      }));
            }

            SetupPageTips("H_Props.htm");

            // Makes the whole layout the page content area managed by the base page.
            DetailArea = FullLayout;
            BuildRightMenu();
            // Shows the read-only display and hides the edit form, since the Edit/Done button
            // still reads "Edit" at this point.
            SetButtonViews();
        }
        /// <summary>
        /// Gives the right-hand menu its single entry, for entering many props at once; its id "MP"
        /// is matched in MenuSelected.
        /// </summary>
        private void BuildRightMenu()
        {
            Console.WriteLine("BuildRiight Menu");
            List<SelectableItem> MenuItems = new List<SelectableItem>();

            SelectableItem item1 = new SelectableItem() { Title = "Add Multiple Props", Id = "MP", SelPos = 0, Selected = false };

            MenuItems.Add(item1);

            InitializeRightMenu(MenuItems, 200);
        }

        /// <summary>
        /// Handles the right-hand menu; read-only users get an alert instead of the multiple-props
        /// prompt.
        /// </summary>
        public override void MenuSelected(int pos, string id)
        {
            base.MenuSelected(pos, id);
            Console.WriteLine(string.Format("View Menu Pos:{0} ID:{1}", pos, id));
            if (id == "MP")
            {
                if (IsReadOnly)
                {
                    DisplayAlert("Props", "You are not authorized to edit props. Contact your stage manager.", "OK");
                    return;
                }

                AddMultipleProps();
            }
        }

        /// <summary>
        /// Builds the left pane: a 40-high header row with Filter, the filter status label and Add,
        /// a search bar at y 42, and the prop list from y 84 to 4 units above the bottom.
        /// </summary>
        private void BuildListLayout()
        {
            ListLayout = new RelativeLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.TextBackground
            };
            PropList = new ListView()
            {
                RowHeight = 40,
                BackgroundColor = App.ListBackground,
                SeparatorColor = App.ClrVisibleListSeparator,
            };
            // Picking a row makes it the current prop and fills both the display and edit controls
            // from it.
            PropList.ItemSelected += (sender, e) =>
            {
                // On a large tablet the editors are shared by every prop, so unsaved edits to the
                // previous prop are saved before they are overwritten.
                if (CurrProp != null)
                    if (Ad.DeviceLevel == DeviceType.LargeTablet)
                    {
                        SaveChanges();
                    }
                CurrProp = e.SelectedItem as PropItem;
                Console.WriteLine("selected:" + CurrProp.Name);

                SetupCurrentProp(true, true);
                // On smaller devices the detail is shown on its own pushed page, opening in view
                // mode.
                if (Ad.DeviceLevel < DeviceType.LargeTablet)
                {
                    BtnEditDone.Text = "Edit";
                    ShowPropPage();
                }
            };
            SrchBox = new SearchBar()
            {
                Placeholder = "Search",
                BackgroundColor = App.ClrSearchBackground
            };
            SrchBox.TextChanged += OnSrchTextChanged;

            BtnAdd = new Button()
            {
                Text = "Add"
            };
            BtnAdd.Clicked += AddPressed;

            BtnFilter = new Button()
            {
                Text = "Filter"
            };
            // Read-only users cannot add; Filter stays usable since it does not change data.
            if (IsReadOnly)
            {
                BtnAdd.IsEnabled = false;
            }
            BtnFilter.Clicked += FilterPressed;

            Utils.FormatButton(BtnAdd, App.TextBackground);
            Utils.FormatButton(BtnFilter, App.TextBackground);


            FilterLabel = new Label()
            {
                Text = "All Props",
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            ListLayout.Children.Add(FilterLabel,
                Constraint.RelativeToParent((parent) => { return parent.Width * 0.2; }),
                Constraint.Constant(2),
                Constraint.RelativeToParent((parent) => { return parent.Width * 0.6; }),
                Constraint.Constant(40)
            );
            ListLayout.Children.Add(BtnFilter,
                Constraint.RelativeToParent((parent) => { return parent.Width * 0.05; }),
                Constraint.Constant(2),
                null,
                Constraint.Constant(40)
            );
            // Wrapped so the Add button sits at the right edge of its 15%-wide slot.
            StackLayout stk1 = Utils.GetRightJustifiedView(BtnAdd);
            ListLayout.Children.Add(stk1,
                Constraint.RelativeToParent((parent) => { return parent.Width * 0.8; }),
                Constraint.Constant(2),
                Constraint.RelativeToParent((parent) => { return parent.Width * 0.15; }),
                Constraint.Constant(40)
            );
            ListLayout.Children.Add(SrchBox, 
                Constraint.Constant(2), 
                Constraint.Constant(42),
                Constraint.RelativeToParent((parent) => { return parent.Width - 4; }),
                Constraint.Constant(40));
            ListLayout.Children.Add(PropList, 
                Constraint.Constant(2), 
                Constraint.Constant(84),
                Constraint.RelativeToParent((parent) => { return parent.Width - 4; }),
                Constraint.RelativeToParent((parent) => 
                { 
                    return parent.Height - 88; 
                })
                );
        }

        /// <summary>
        /// Builds one row of the display pane: a 100-wide right-aligned caption ending in ": " and
        /// the given view; label values are made bold, and alignTop puts the caption at the top for
        /// multi-line values.
        /// </summary>
        private StackLayout MakeDisplayLine(string headerText, View viewControl, bool alignTop = false)
        {
            Label headerLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.End,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = App.ClrText
            };
            headerLabel.WidthRequest = 100;
            headerLabel.Text = headerText + ": ";
            if (viewControl is Label)
            {
                ((Label)viewControl).FontAttributes = FontAttributes.Bold;
            }
            if (alignTop)
            {
                headerLabel.VerticalTextAlignment = TextAlignment.Start;
            }

            StackLayout lineLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Center,
                Spacing = 2
            };
            lineLayout.Children.Add(headerLabel);
            lineLayout.Children.Add(viewControl);

            return lineLayout;
        }
        /// <summary>
        /// Builds one row of the edit form in the same style as MakeDisplayLine, with an optional
        /// extra view such as a Select button after the editor.
        /// </summary>
        private StackLayout MakeEditLine(string headerText, View viewControl,
                                         View optionalViewControl = null,
                                         bool alignTop = false)
        {
            Label headerLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.End,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = App.ClrText
            };
            headerLabel.WidthRequest = 100;
            headerLabel.Text = headerText + ": ";
            if (alignTop)
            {
                headerLabel.VerticalTextAlignment = TextAlignment.Start;
            }

            StackLayout lineLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Center,
                Spacing = 2
            };
            lineLayout.Children.Add(headerLabel);
            lineLayout.Children.Add(viewControl);
            if (optionalViewControl != null)
            {
                lineLayout.Children.Add(optionalViewControl);
            }

            return lineLayout;
        }
        /// <summary>
        /// Makes a segmented control with two segments, or three when val3 is not empty; every
        /// control made here, the filter ones included, reports changes through
        /// OnSegmentValChanged.
        /// </summary>
        private SegmentControl MakeSegControl(string val1, string val2, string val3 = "", string style="")
        {
            SegmentControl segCtrl = new SegmentControl();
            segCtrl.TintColor = App.ClrSegmentSelBackground;
            segCtrl.BgColor = App.ClrSegmentSelText;
            segCtrl.AddSegment(val1, style);
            segCtrl.AddSegment(val2, style);
            if (val3 != "")
                segCtrl.AddSegment(val3, style);
            segCtrl.SelectedSegmentChanged += OnSegmentValChanged;
            return segCtrl;
        }

        /// <summary>
        /// Builds the right pane: Cancel and Edit/Done buttons along the top, with a read-only
        /// display and an edit form stacked in the same place below; SetButtonViews and
        /// EditDonePressed show one and hide the other.
        /// </summary>
        private void BuildDetailLayout()
        {

            StackLayout DisplayLayoutStack = new StackLayout
            {
                Padding = new Thickness(4),
                BackgroundColor = App.TextBackground
            };

            LblName = new Label { Text = "", TextColor = App.ClrText };
            LblQuantity = new Label { Text = "", TextColor = App.ClrText };
            LblType = new Label { Text = "", TextColor = App.ClrText };
            LblLocated = new Label { Text = "", TextColor = App.ClrText };
            LblGet = new Label { Text = "", TextColor = App.ClrText };
            LblBuy = new Label { Text = "", TextColor = App.ClrText };
            LblMake = new Label { Text = "", TextColor = App.ClrText };
            LblCompleted = new Label { Text = "", TextColor = App.ClrText };
            LblComments = new Label
            {
                Text = "",
                HeightRequest = 100,
                TextColor = App.ClrText
            };
            // Filled with one scene per line by SetupCurrentProp.
            LblScenes = new Label { Text = "", TextColor = App.ClrText };

            DisplayLayoutStack.Children.Add(MakeDisplayLine("Name", LblName));
            DisplayLayoutStack.Children.Add(MakeDisplayLine("Quantity", LblQuantity));
            DisplayLayoutStack.Children.Add(MakeDisplayLine("Type", LblType));
            DisplayLayoutStack.Children.Add(MakeDisplayLine("Located", LblLocated));
            DisplayLayoutStack.Children.Add(MakeDisplayLine("Get", LblGet));
            DisplayLayoutStack.Children.Add(MakeDisplayLine("Buy", LblBuy));
            DisplayLayoutStack.Children.Add(MakeDisplayLine("Make", LblMake));
            DisplayLayoutStack.Children.Add(MakeDisplayLine("Comments", LblComments, true));
            DisplayLayoutStack.Children.Add(MakeDisplayLine("Scenes", LblScenes, true));

            DisplayLayout = new ScrollView()
            {
                Content = DisplayLayoutStack
            };

            StackLayout EditLayoutStack = new StackLayout
            {
                Padding = new Thickness(4)
            };
            EditName = new Entry
            {
                WidthRequest = 230
            };
            EditQuantity = new Entry
            {
                Keyboard = Keyboard.Numeric,
                WidthRequest = 70
            };
            EditType = new Entry
            {
                WidthRequest = 150
            };
            EditLocated = new Entry
            {
                WidthRequest = 150
            };

            Utils.FormatEntry(EditName);
            Utils.FormatEntry(EditQuantity);
            Utils.FormatEntry(EditType);
            Utils.FormatEntry(EditLocated);

            // Segment 0, 1 and 2 stand for the stored values "", "W" and "C" in SaveChanges;
            // SetSegmentValue maps them back.
            SegGet = MakeSegControl("N/A", "To Do", "Finished");
            SegBuy = MakeSegControl("N/A", "To Do", "Finished");
            SegMake = MakeSegControl("N/A", "To Do", "Finished");

            // Segment 0 means "N" and segment 1 means "Y".
            SegCompleted = MakeSegControl("No", "Yes");

            // Typing in any editor marks the prop changed, which enables Done.
            EditName.TextChanged += PropTextHasChanged;
            EditQuantity.TextChanged += PropTextHasChanged;
            EditLocated.TextChanged += PropTextHasChanged;
            EditType.TextChanged += PropTextHasChanged;

            // Shows the chosen scenes, one per line; it is a label because scenes are only changed
            // through the selection popup.
            LblSelScenes = new Label
            {
                WidthRequest = 180,
                HeightRequest = 100
            };

            CommentsEditor = new Editor
            {
                BackgroundColor = Color.White,
                Text = "",
                HeightRequest = 200,
                WidthRequest = 200,
                TextColor = Color.Black
            };

            CommentsEditor.TextChanged += this.PropTextHasChanged;
            Utils.FormatEditor(CommentsEditor);

            // The "E" argument routes the chosen type into the edit form rather than the filter.
            Button btnSel = new Button
            {
                Text = "  Select  ",
                Command = new Command(() =>
                {
                    SelectTypePressed("E");
                })
            };

            Button btnLoc = new Button
            {
                Text = "  Select  ",
                Command = new Command(() =>
                {
                    SelectLocationPressed("E");
                })
            };

            // Opens the scene list; the result is written back in PopupIsComplete under
            // "SEL_SCENES".
            Button btnScenes = new Button
            {
                Text = "  Select  ",
                VerticalOptions = LayoutOptions.Start,
                HeightRequest = 40,
                Command = new Command(() =>
                {
                    SelectScenesPressed();
                })
            };

            Utils.FormatButton(btnSel, App.TextBackground);
            Utils.FormatButton(btnLoc, App.TextBackground);
            Utils.FormatButton(btnScenes, App.TextBackground);

            EditLayoutStack.Children.Add(MakeEditLine("Name", EditName));
            EditLayoutStack.Children.Add(MakeEditLine("Quantity", EditQuantity));
            EditLayoutStack.Children.Add(MakeEditLine("Type", EditType, btnSel));
            EditLayoutStack.Children.Add(MakeEditLine("Stored", EditLocated, btnLoc));
            EditLayoutStack.Children.Add(MakeEditLine("Get", SegGet));
            EditLayoutStack.Children.Add(MakeEditLine("Buy", SegBuy));
            EditLayoutStack.Children.Add(MakeEditLine("Make", SegMake));
            EditLayoutStack.Children.Add(MakeEditLine("Comments", CommentsEditor));
            EditLayoutStack.Children.Add(MakeEditLine("Scenes", LblSelScenes, btnScenes, true));

            EditLayout = new ScrollView()
            {
                Content = EditLayoutStack
            };

            BtnCancel = new Button
            {
                Text = "Cancel",
                Command = new Command(() =>
                {
                    CancelPressed();
                })
            };
            BtnEditDone = new Button
            {
                Text = "Edit",
                Command = new Command(() =>
                {
                    EditDonePressed();
                })
            };

            Utils.FormatButton(BtnCancel, App.TextBackground);
            Utils.FormatButton(BtnEditDone, App.TextBackground);
            // Read-only users cannot enter edit mode.
            if (IsReadOnly)
            {
                BtnEditDone.IsEnabled = false;
            }
            // Both buttons stay hidden until a prop is set up, since there is nothing to view or
            // edit before then.
            BtnCancel.IsVisible = false;
            BtnEditDone.IsVisible = false;
            DetailLayout = new RelativeLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.TextBackground
            };

            DetailLayout.Children.Add(BtnCancel,
                Constraint.Constant(10), //X axis
                Constraint.Constant(2),  //Y axis
                null,
                Constraint.Constant(40)); //Height

            DetailLayout.Children.Add(BtnEditDone,
                Constraint.RelativeToParent((parent) => { return parent.Width - 100; }), //X axis
                Constraint.Constant(2),  //Y axis
                null,
                Constraint.Constant(40)); //Height


            // The display and edit views take the same area under the button row; only one is
            // visible at a time.
            DetailLayout.Children.Add(DisplayLayout,
                Constraint.Constant(2), //X axis
                Constraint.Constant(40),  //Y axis
                Constraint.RelativeToParent((parent) => { return parent.Width - 4; }), //Width constraint
                Constraint.RelativeToParent((parent) => { return parent.Height - 45; }) //Height constraint
                );
            DetailLayout.Children.Add(EditLayout,
                Constraint.Constant(2), //X axis
                Constraint.Constant(40),  //Y axis
                Constraint.RelativeToParent((parent) => { return parent.Width - 4; }), //Width constraint
                Constraint.RelativeToParent((parent) => { return parent.Height - 45; }) //Height constraint
                );
        }

        /// <summary>
        /// Builds the filter popup the first time only; later calls reuse it, so ticked boxes and
        /// entered values stay as they were.
        /// </summary>
        private void BuildFilterLayout()
        {
            if (FilterView != null)
                return;

            CBoxQuant = new CheckBox() { Text = "Quantity" };
            CBoxType = new CheckBox() { Text = "Type" };
            CBoxLocated = new CheckBox() { Text = "Located" };
            CBoxGet = new CheckBox() { Text = "Get" };
            CBoxBuy = new CheckBox() { Text = "Buy" };
            CBoxMake = new CheckBox() { Text = "Make" };
            CBoxCompleted = new CheckBox() { Text = "Completed" };
            CBoxComments = new CheckBox() { Text = "Comments" };

            FilterQuant = new Entry()
            {
                WidthRequest = 50,
                Keyboard = Keyboard.Numeric,
                HeightRequest = 40
            };

            FilterType = new Entry()
            {
                WidthRequest = 110,
            };
            FilterLocated = new Entry()
            {
                WidthRequest = 110,
            };
            FilterComments = new Entry()
            {
                WidthRequest = 180,
            };

            // Filter editors use the "S" style, which the filter controls share.
            Utils.FormatEntry(FilterQuant, "S");
            Utils.FormatEntry(FilterType, "S");
            Utils.FormatEntry(FilterLocated, "S");
            Utils.FormatEntry(FilterComments, "S");


            // The "F" argument routes the chosen type into the filter rather than the edit form.
            Button btnSel = new Button
            {
                Text = "Select",
                Command = new Command(() =>
                {
                    SelectTypePressed("F");
                })
            };
            Button btnLoc = new Button
            {
                Text = "Select",
                Command = new Command(() =>
                {
                    SelectLocationPressed("F");
                })
            };

            Utils.FormatButton(btnSel, App.ListBackground);
            Utils.FormatButton(btnLoc, App.ListBackground);

            // Filter segments have no N/A: segment 0 matches "W" (to do) and segment 1 matches "C"
            // (finished) in RefreshPropList.
            FilterGet = MakeSegControl("To Do", "Finished", "", "S");
            FilterGet.WidthRequest = 180;
            FilterBuy = MakeSegControl("To Do", "Finished", "", "S");
            FilterBuy.WidthRequest = 180;
            FilterMake = MakeSegControl("To Do", "Finished", "", "S");
            FilterMake.WidthRequest = 180;
            FilterCompleted = MakeSegControl("No", "Yes", "", "S");
            FilterCompleted.WidthRequest = 180;


            Label lblTitle = new Label() { Text = "Search Filter", FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Center };

            Button btnCancel = new Button
            {
                Text = "Cancel",
                Command = new Command(() =>
                {
                    CloseGenericPopup(false);
                })
            };
            // Closes the popup first, then applies the ticked filters to the list.
            Button btnSearch = new Button
            {
                Text = "Search",
                Command = new Command(() =>
                {
                    CloseGenericPopup(false);
                    CheckToFilterData();
                })
            };
            // Unticks every box but leaves the entered values; the list only changes when Search
            // is pressed.
            Button btnClear = new Button
            {
                Text = "Clear",
                Command = new Command(() =>
                {
                    CBoxQuant.IsChecked = false;
                    CBoxType.IsChecked = false;
                    CBoxLocated.IsChecked = false;
                    CBoxGet.IsChecked = false;
                    CBoxBuy.IsChecked = false;
                    CBoxMake.IsChecked = false;
                    CBoxCompleted.IsChecked = false;
                    CBoxComments.IsChecked = false;
                })
            };
            FilterView = new RelativeLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.ListBackground,
            };

            FilterView.Children.Add(lblTitle,
                Constraint.Constant(2), //X axis
                Constraint.Constant(8), //Y axis
                Constraint.RelativeToParent((parent) => { return parent.Width - 4; }),
                null);

            // Row index sets the vertical position, 50 units per row.
            AddFilterRow(0, CBoxQuant, FilterQuant);
            AddFilterRow(1, CBoxType, FilterType, btnSel);
            AddFilterRow(2, CBoxLocated, FilterLocated, btnLoc);
            AddFilterRow(3, CBoxGet, FilterGet);
            AddFilterRow(4, CBoxBuy, FilterBuy);
            AddFilterRow(5, CBoxMake, FilterMake);
            AddFilterRow(6, CBoxComments, FilterComments);

            SetupBottomButtons(FilterView, 300, btnSearch, btnClear, btnCancel);

            Utils.FormatButton(btnSearch, App.ListBackground);
            Utils.FormatButton(btnClear, App.ListBackground);
            Utils.FormatButton(btnCancel, App.ListBackground);

        }

        /// <summary>
        /// Places one filter row in FilterView: checkbox at x 8, value control at x 125 and
        /// optional button at x 236; for row 2 the checkbox sits at y 138 (2*50+14+24) and the
        /// others at y 135.
        /// </summary>
        private void AddFilterRow(int row, View v1, View v2, View v3=null)
        {
            int TopY = 24;
            int rowHt = 50;
            FilterView.Children.Add(v1,
                Constraint.Constant(8), //X axis
                Constraint.Constant((row*rowHt) + 14 + TopY), //Y axis
                null, null);
            FilterView.Children.Add(v2,
                Constraint.Constant(125), //X axis
                Constraint.Constant((row * rowHt) + 11 + TopY), //Y axis
                null, 
                Constraint.Constant(40));
            if (v3 != null)
                FilterView.Children.Add(v3,
                    Constraint.Constant(236), //X axis
                    Constraint.Constant((row * rowHt) + 11 + TopY), //Y axis
                    null,
                    Constraint.Constant(30));
        }
        /// <summary>
        /// Rebuilds the list each time the page shows, so props changed while it was hidden appear.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            RefreshPropList();
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        /// <summary>
        /// Stores the search in upper case, with a null text taken as no search, and rebuilds the
        /// list at once.
        /// </summary>
        private void OnSrchTextChanged(object sender, TextChangedEventArgs args)
        {
            if (args.NewTextValue == null) SearchText = "";
            else SearchText = args.NewTextValue.ToUpper();
            RefreshPropList();
        }
        /// <summary>
        /// Called when Search is pressed in the filter popup; the filter is on when any box is
        /// ticked.
        /// </summary>
        private void CheckToFilterData()
        {
            Console.WriteLine("CheckToFilterData");

            bool prevFilterProps = FilteredProps;
            FilteredProps = 
                CBoxQuant.IsChecked ||
                CBoxType.IsChecked ||
                CBoxLocated.IsChecked ||
                CBoxMake.IsChecked ||
                CBoxGet.IsChecked ||
                CBoxBuy.IsChecked ||
                CBoxCompleted.IsChecked ||
                CBoxComments.IsChecked;

            // Nothing was filtered before and nothing is now, so the list is already right and is
            // left alone.
            if (!prevFilterProps && !FilteredProps)
                return;

            RefreshPropList();
            ShowFilterLabel();

        }
        /// <summary>
        /// Rebuilds the list: name search first, then each ticked filter narrows the result
        /// further, so a prop must pass all of them; the rest are sorted by name and grouped.
        /// </summary>
        private void RefreshPropList()
        {
            List<PropItem> SearchProps;

            // An empty search uses the production's list as it is.
            if (SearchText == "")
            {
                SearchProps = Pd.Props;
            }
            else
            {
                SearchProps = Pd.Props.
                    Where(pi => pi.Name.ToUpper().Contains(SearchText)).ToList();
            }

            if (FilteredProps)
            {
                string matchVal = "";
                if(CBoxGet.IsChecked)
                {
                    // Segment 0 ("To Do") matches "W" and segment 1 ("Finished") matches "C".
                    matchVal = (FilterGet.SelectedSegment == 0) ? "W" : "C";
                    SearchProps = SearchProps.Where(pi => pi.Get == matchVal).ToList();
                }
                if (CBoxBuy.IsChecked)
                {
                    matchVal = (FilterBuy.SelectedSegment == 0) ? "W" : "C";
                    SearchProps = SearchProps.Where(pi => pi.Buy == matchVal).ToList();
                }
                if (CBoxMake.IsChecked)
                {
                    matchVal = (FilterMake.SelectedSegment == 0) ? "W" : "C";
                    SearchProps = SearchProps.Where(pi => pi.Make == matchVal).ToList();
                }
                if (CBoxCompleted.IsChecked)
                {
                    // Segment 0 matches "N", any other matches "Y".
                    matchVal = (FilterCompleted.SelectedSegment == 0) ? "N" : "Y";
                    SearchProps = SearchProps.Where(pi => pi.Completed == matchVal).ToList();
                }
                if (CBoxQuant.IsChecked)
                {
                    int quant = 1;
                    matchVal = FilterQuant.Text;
                    // A quantity that does not parse as an integer, such as an empty box, leaves
                    // this filter out instead of matching nothing.
                    if (int.TryParse(matchVal, out quant))
                    {
                        SearchProps = SearchProps.Where(pi => pi.Quantity == quant).ToList();
                    }
                }
                if (CBoxType.IsChecked)
                {
                    // An empty text filter matches every prop, since any string contains the empty
                    // string.
                    matchVal = (FilterType.Text ?? "").ToUpper();
                    SearchProps = SearchProps.Where(pi => pi.Type.ToUpper().Contains(matchVal)).ToList();
                }
                if (CBoxLocated.IsChecked)
                {
                    matchVal = (FilterLocated.Text ?? "").ToUpper();
                    SearchProps = SearchProps.Where(pi => pi.HomeLocation.ToUpper().Contains(matchVal)).ToList();
                }
                if (CBoxComments.IsChecked)
                {
                    matchVal = (FilterComments.Text ?? "").ToUpper();
                    SearchProps = SearchProps.Where(pi => pi.Comment.ToUpper().Contains(matchVal)).ToList();
                }

            }


            // Sorting before grouping keeps each group's props in name order; groups come in the
            // order of their first prop by name.
            var GroupedProps = from prop in SearchProps.OrderBy(prop => prop.Name)
                               group prop by prop.PropGroup into propGroup
                               select new Grouping<string, PropItem>(propGroup.Key, propGroup);
            var groupedCollection = new ObservableCollection<Grouping<string, PropItem>>(GroupedProps);

            PropList.ItemsSource = groupedCollection;
            PropList.IsGroupingEnabled = true;
            // Group rows use GroupHeaderCell, keyed by the group name.
            PropList.GroupHeaderTemplate = new DataTemplate(typeof(GroupHeaderCell));
            //GroupShortName is required to show the jump list control.
            PropList.GroupShortNameBinding = new Binding("Key");

            // set up template for each item in the list
            PropList.ItemTemplate = new DataTemplate(typeof(PropCell));

        }
        /// <summary>
        /// Builds the filter popup on first use and shows it, with a different last setting for
        /// phones.
        /// </summary>
        private void FilterPressed(object sender, EventArgs e)
        {
            BuildFilterLayout();
            MakeGenericPopup("FILTER_DATA", FilterView, 330, 430,
                             Ad.DeviceLevel == DeviceType.Phone ? 3 : 40);

        }
        /// <summary>
        /// The header label tells the user whether the list is filtered.
        /// </summary>
        private void ShowFilterLabel()
        {
            FilterLabel.Text = FilteredProps ? "Filtered" : "All Props";
        }
        /// <summary>
        /// Turns a stored Get/Buy/Make code into display text: "W" gives "Working...", "C" gives
        /// "Finished", and anything else, "" and "N" included, gives "n/a".
        /// </summary>
        private string DisplayValue(string val)
        {
            string retVal = "n/a";

            switch (val)
            {
                case "W":
                    retVal = "Working...";
                    break;
                case "C":
                    retVal = "Finished";
                    break;
                default:
                    retVal = "n/a";
                    break;
            }
            return retVal;
        }
        /// <summary>
        /// Selects the segment whose code equals val; a value that matches none leaves segment 0.
        /// The "~" default for pos2 only matches a value of "~", so two-segment controls stay
        /// within range. Example: Completed "Y" with pos0 "N", pos1 "Y" selects segment 1.
        /// </summary>
        private void SetSegmentValue(SegmentControl seg, string val, string pos0, string pos1, string pos2="~")
        {
            seg.SelectedSegment = 0;

            if (val == pos0)
                seg.SelectedSegment = 0;
            if (val == pos1)
                seg.SelectedSegment = 1;
            if (val == pos2)
                seg.SelectedSegment = 2;
        }


        /// <summary>
        /// Fills the display pane, the edit form or both from CurrProp and resets the change flag;
        /// SettingUpData is held for the whole fill so the change events it raises are ignored.
        /// </summary>
        private void SetupCurrentProp(bool setupDisplay = true,
                                      bool setupEdit = true)
        {
            SettingUpData = true;

            // Setting up a prop always returns to view mode: Edit shown, Cancel hidden.
            BtnEditDone.IsVisible = true;
            BtnCancel.IsVisible = false;
            BtnEditDone.IsEnabled = true;
            if (IsReadOnly)
            {
                BtnEditDone.IsEnabled = false;
            }
            SelectedScenes.Clear();
            string scenes = "";
            // Scenes are stored joined with ';'; each part is trimmed for display and selection.
            // Example: "Act 1; Act 2" gives the list "Act 1","Act 2" and the text "Act 1\nAct 2".
            // An empty value gives one empty entry, which rejoins to "" when saved.
            string[] parts = CurrProp.Scenes.Split(';');
            foreach (string scene in parts)
            {
                if (scenes != "")
                    scenes += "\n";
                scenes += scene.Trim();
                SelectedScenes.Add(scene.Trim());
            }
            if (setupDisplay)
            {
                LblName.Text = CurrProp.Name;
                LblQuantity.Text = CurrProp.Quantity.ToString();
                LblType.Text = CurrProp.Type;
                LblLocated.Text = CurrProp.HomeLocation;
                LblGet.Text = DisplayValue(CurrProp.Get);
                LblBuy.Text = DisplayValue(CurrProp.Buy);
                LblMake.Text = DisplayValue(CurrProp.Make);
                LblCompleted.Text = CurrProp.Completed == "Y" ? "Yes" : "No";
                LblComments.Text = CurrProp.Comment;

                LblScenes.Text = scenes;
            }

            if (setupEdit)
            {
                EditName.Text = CurrProp.Name;
                EditQuantity.Text = CurrProp.Quantity.ToString();
                EditType.Text = CurrProp.Type;
                EditLocated.Text = CurrProp.HomeLocation;
                SetSegmentValue(SegGet, CurrProp.Get, "N", "W", "C");
                SetSegmentValue(SegBuy, CurrProp.Buy, "N", "W", "C");
                SetSegmentValue(SegMake, CurrProp.Make, "N", "W", "C");
                SetSegmentValue(SegCompleted, CurrProp.Completed, "N", "Y", "~");
                CommentsEditor.Text = CurrProp.Comment;
                LblSelScenes.Text = scenes;
            }

            // Cleared last, after the fills, so the events they raised do not leave the prop
            // marked changed.
            PropDataChanged = false;
            SettingUpData = false;

        }
        /// <summary>
        /// Leaves edit mode without saving; when the user had changed something, the editors are
        /// filled again from CurrProp, so the next edit starts from the saved values. The display
        /// pane was never touched and needs no reset.
        /// </summary>
        private void CancelPressed()
        {
            BtnEditDone.Text = "Edit";
            BtnEditDone.IsEnabled = true;
            DisplayLayout.IsVisible = true;
            EditLayout.IsVisible = false;
            if (PropDataChanged)
            {
                SetupCurrentProp(false, true);
            }
        }
        /// <summary>
        /// Toggles on the button text: "Edit" enters edit mode and anything else saves and returns
        /// to view mode. The text is compared in upper case because on Android it is shown
        /// upper-cased.
        /// </summary>
        private void EditDonePressed()
        {
            if (BtnEditDone.Text.ToUpper() == "EDIT")
            {
                BtnEditDone.Text = "Done";
                // For a prop that already has an id, Done stays disabled until a change is made;
                // MarkPropDataChanged enables it.
                BtnEditDone.IsEnabled = (CurrProp.Id < 0);
                DisplayLayout.IsVisible = false;
                BtnCancel.IsVisible = true;
            }
            else
            {
                SaveChanges();
                BtnEditDone.Text = "Edit";
                BtnEditDone.IsEnabled = true;
                DisplayLayout.IsVisible = true;
                BtnCancel.IsVisible = false;
            }
            if (Device.OS == TargetPlatform.Android)
            {
                BtnEditDone.Text = BtnEditDone.Text.ToUpper();
            }
            // The edit form is always the opposite of the display pane.
            EditLayout.IsVisible = !DisplayLayout.IsVisible;
        }
        /// <summary>
        /// Builds the scene list for the selection popup: "All" first with SelPos -1, then each
        /// script scene by index, each ticked if its title is among the chosen scenes.
        /// </summary>
        private void SelectScenesPressed()
        {
            Console.WriteLine("Select Scenes");
            SelItems = new List<SelectableItem>();
            SelectableItem si = new SelectableItem() { Title = "All", Id = "-1", SelPos = -1 };
            if (SelectedScenes.Find(x => x == si.Title) != null)
            {
                si.Selected = true;
            }
            SelItems.Add(si);
            for (int i = 0; i < Sd.Scenes.Count; i++)
            {
                si = new SelectableItem()
                {
                    Title = Sd.Scenes[i].Title,
                    Id = i.ToString(),
                    SelPos = i
                };
                if (SelectedScenes.Find(x => x == si.Title) != null)
                {
                    si.Selected = true;
                }
                SelItems.Add(si);
            }

            // On a large tablet the popup opens on this page; otherwise it opens on the pushed
            // edit page, which is also given the list.
            if (Ad.DeviceLevel == DeviceType.LargeTablet)
                SelectFromList("SEL_SCENES", "Select Scene", SelItems, true, 320, true);
            else
            {
                PopupPropDetail.SetSelItems(SelItems);
                PopupPropDetail.SelectFromList("SEL_SCENES", "Select Scene", SelItems, true, 320, true);
            }
        }
        /// <summary>
        /// Builds the list of prop types from master data and opens it as a single-choice popup
        /// whose id ends in the selection type, so PopupIsComplete can route the result.
        /// </summary>
        private void SelectTypePressed(string selectionType) //selectionType = E if edit or F if filter
        {
            Console.WriteLine("Select Type");

            SelItems = new List<SelectableItem>();

            SelectableItem si;

            for (int i = 0; i < Md.PropTypes.Count; i++)
            {
                si = new SelectableItem()
                {
                    Title = Md.PropTypes[i],
                    Id = i.ToString(),
                    SelPos = i
                };
                SelItems.Add(si);
            }

            // The filter popup belongs to this page, so filter selections always open here; edit
            // selections on smaller devices open on the pushed edit page.
            if (Ad.DeviceLevel == DeviceType.LargeTablet || selectionType == "F")
                SelectFromList("SEL_TYPE_" + selectionType, "Select Type", SelItems, false, 320, true);
            else
                PopupPropDetail.SelectFromList("SEL_TYPE_" + selectionType, "Select Type", SelItems, false, 320, true);
        }
        /// <summary>
        /// Same as SelectTypePressed, but for prop home locations.
        /// </summary>
        private void SelectLocationPressed(string selectionType) //selectionType = E if edit or F if filter
        {
            Console.WriteLine("Select Location");
            SelItems = new List<SelectableItem>();

            SelectableItem si;

            for (int i = 0; i < Md.PropHomes.Count; i++)
            {
                si = new SelectableItem()
                {
                    Title = Md.PropHomes[i],
                    Id = i.ToString(),
                    SelPos = i
                };
                SelItems.Add(si);
            }

            if (Ad.DeviceLevel == DeviceType.LargeTablet || selectionType == "F")
                SelectFromList("SEL_LOCATION_" + selectionType, "Select Location", SelItems, false, 320, true);
            else
                PopupPropDetail.SelectFromList("SEL_LOCATION_" + selectionType, "Select Location", SelItems, false, 320, true);
        }

        /// <summary>
        /// Applies the result of a closed popup, chosen by its id; any result other than Ok is
        /// ignored.
        /// </summary>
        public override void PopupIsComplete()
        {
            if (PopupCloseType != PopupResult.Ok)
                return;

            //popupId,msg,SelectionType (F = For Filter, E = For Edit)
            switch (PopupId)
            {
                case "MULTI_PROPS":
                    AddNewProps(PopupSelText);
                    break;
                case "SEL_TYPE_E":
                    EditType.Text = PopupSelText;
                    break;
                case "SEL_TYPE_F":
                    FilterType.Text = PopupSelText;
                    break;
                case "SEL_LOCATION_E":
                    EditLocated.Text = PopupSelText;
                    break;
                case "SEL_LOCATION_F":
                    FilterLocated.Text = PopupSelText;
                    break;
                // Rebuilds the chosen scenes from the ticked items in list order. "All" comes
                // first, so once it is ticked the loop stops after it and only "All" is kept; for
                // example "All" plus a scene ticked is stored as just "All".
                case "SEL_SCENES":
                    string scenes = "";
                    SelectedScenes.Clear();
                    for (int i = 0; i < SelItems.Count; i++)
                    {
                        if (SelItems[i].Selected)
                        {
                            if (scenes != "")
                                scenes += "\n";
                            scenes += SelItems[i].Title;
                            SelectedScenes.Add(SelItems[i].Title);
                            if (SelItems[i].SelPos == -1)
                                break;  //selected 'All'
                        }
                    }
                    Console.WriteLine("SelScenes:" + scenes);
                    LblSelScenes.Text = scenes;
                    // Scene changes do not raise a text event, so the prop is marked changed here.
                    MarkPropDataChanged();
                    break;

            }

            // The list belongs to the popup just closed and is not reused.
            SelItems = null;
        }

        void OnSegmentValChanged(object sender, int SegmentIndex)
        {
            MarkPropDataChanged();
        }
        private void PropTextHasChanged(object sender, TextChangedEventArgs ev)
        {
            MarkPropDataChanged();
        }
        /// <summary>
        /// Records a user edit and enables Done, unless SetupCurrentProp is filling the controls.
        /// </summary>
        private void MarkPropDataChanged()
        {
            if (SettingUpData)
                return;

            PropDataChanged = true;
            BtnEditDone.IsEnabled = true;
        }
        /// <summary>
        /// Maps a segment index to the value stored on the prop; an index outside 0 to 2 gives "".
        /// </summary>
        private string GetSegValue(int selPos, string res0, string res1, string res2)
        {
            string retVal = "";
            switch (selPos)
            {
                case 0:
                    retVal = res0;
                    break;
                case 1:
                    retVal = res1;
                    break;
                case 2:
                    retVal = res2;
                    break;
            }
            return retVal;
        }
        /// <summary>
        /// Prompts for free text with id "MULTI_PROPS"; the entered text comes back through
        /// PopupIsComplete into AddNewProps.
        /// </summary>
        private void AddMultipleProps()
        {
            PromptForText("MULTI_PROPS", "", //caption & details
                "Enter Props", 10, 300, null, 'T');

        }
        /// <summary>
        /// Creates one prop per non-blank line of the text and posts each; the list is rebuilt only
        /// if at least one was made.
        /// </summary>
        private void AddNewProps(string props)
        {
            if (props.Trim() == "")
                return;

            bool propsCreated = false;

            string[] parts = props.Split('\n');
            foreach (string propName in parts)
            {
                if (propName.Trim() == "")
                    continue;

                PropItem pi = new PropItem();
                pi.Name = propName.Trim();

                // A line of the form "count: name" sets the quantity. Examples: "3: Chairs" gives
                // 3 chairs named "Chairs"; "Chairs: red" keeps the whole line as the name because
                // "Chairs" is not a number; "3:" keeps "3:" as the name because nothing follows
                // the colon.
                if (propName.Contains(':'))
                {
                    // Splitting at the first colon only keeps later colons in the name: "2: a:b"
                    // is named "a:b".
                    string[] subParts = propName.Split(new Char[] { ':' }, 2);
                    if (subParts.Length > 1)
                    {
                        string numStr = subParts[0].Trim();
                        int numVal;
                        if (int.TryParse(numStr, out numVal))
                        {
                            if (subParts[1].Trim() != "")
                            {
                                pi.Quantity = numVal;
                                pi.Name = subParts[1].Trim();
                            }
                        }
                    }
                }
                Pd.PostUpdatedProp(pi);
                propsCreated = true;
            }
            if (propsCreated)
            {
                RefreshPropList();
            }
            Console.WriteLine("New Props:\n" + props);

        }
        /// <summary>
        /// Copies the edit form into CurrProp and posts it, then refreshes the display pane only,
        /// since the editors already hold these values.
        /// </summary>
        private void SaveChanges()
        {
            if (!PropDataChanged)
                return;

            // Worked out before the name is overwritten; a new or renamed prop changes the list's
            // order or contents, so only then is the list rebuilt.
            bool newOrNameChanged = CurrProp.Name.Trim() != EditName.Text.Trim() || CurrProp.Id < 0;

            CurrProp.Name = EditName.Text.Trim();
            // An empty quantity saves as 1, as does text that does not parse: "abc" gives 1.
            string qtyStr = (EditQuantity.Text == "") ? "1" : EditQuantity.Text;
            int qty;
            CurrProp.Quantity = int.TryParse(qtyStr, out qty) ? qty : 1; 
            CurrProp.Type = EditType.Text.Trim(); 
            CurrProp.HomeLocation = EditLocated.Text.Trim(); 
            // Segment 0 (N/A) saves as "", not "N"; SetSegmentValue still shows "" as N/A because
            // it falls back to segment 0.
            CurrProp.Get = GetSegValue(SegGet.SelectedSegment,"","W","C");
            CurrProp.Buy = GetSegValue(SegBuy.SelectedSegment, "", "W", "C");
            CurrProp.Make = GetSegValue(SegMake.SelectedSegment, "", "W", "C");
            CurrProp.Completed = GetSegValue(SegCompleted.SelectedSegment,"N","Y","");
            CurrProp.Comment = CommentsEditor.Text.Trim();

            // Reuses qtyStr to join the chosen scenes with ';', the form SetupCurrentProp splits.
            qtyStr = "";
            foreach (string str in SelectedScenes)
            {
                if (qtyStr != "")
                    qtyStr += ";";
                qtyStr += str;
            }
            CurrProp.Scenes = qtyStr;

            Pd.PostUpdatedProp(CurrProp);

            SetupCurrentProp(true, false);
            if (newOrNameChanged)
            {
                RefreshPropList();
            }

        }
        /// <summary>
        /// Starts a new empty prop: it is set up like a picked prop, marked changed so the first
        /// Done saves it, then put straight into edit mode.
        /// </summary>
        private void AddPressed(object sender, EventArgs e)
        {
            Console.WriteLine("Add Pressed");
            CurrProp = new PropItem();
            SetupCurrentProp();
            // Set after SetupCurrentProp, which clears the flag, so a new prop saves even if no
            // field is touched.
            PropDataChanged = true;
            BtnEditDone.IsEnabled = true;
            // Forces the toggle in EditDonePressed to enter edit mode, whatever the button showed
            // before.
            BtnEditDone.Text = "Edit";
            EditDonePressed();
            if (Ad.DeviceLevel < DeviceType.LargeTablet)
            {
                // Reset to "Done" in this exact case because SetButtonViews compares it exactly
                // and EditDonePressed upper-cases it on Android.
                BtnEditDone.Text = "Done";
                ShowPropPage();
            }

        }
        /// <summary>
        /// Shows the edit form when the button reads "Done" and the display otherwise; the text is
        /// compared exactly, so "DONE" shows the display.
        /// </summary>
        private void SetButtonViews()
        {
            if (BtnEditDone.Text == "Done")
            {
                DisplayLayout.IsVisible = false;
            }
            else
            {
                DisplayLayout.IsVisible = true;
            }
            EditLayout.IsVisible = !DisplayLayout.IsVisible;

        }
        /// <summary>
        /// Runs when the pushed edit page closes while still in edit mode: with Done enabled the
        /// changes are saved, otherwise they are cancelled.
        /// </summary>
        private void EditPropPageClosed()
        {
            Console.WriteLine("EditPropPageClosed");
            if (BtnEditDone.Text.ToUpper() == "DONE")
            {
                if (BtnEditDone.IsEnabled)
                    EditDonePressed();
                else
                    CancelPressed();
            }
        }
        /// <summary>
        /// Opens the detail pane on its own page for smaller devices, giving it the shared controls
        /// and scene list plus callbacks for closing and for marking changes.
        /// </summary>
        private void ShowPropPage()
        {
            PopupPropDetail = new EditPropPage(
                DetailLayout,
                new FunctionNoParameters(EditPropPageClosed),
                new FunctionNoParameters(MarkPropDataChanged),
                EditType, EditLocated, LblSelScenes,
                SelectedScenes
                );

            // Sets which of the display and edit views the pushed page shows, from the button text
            // the caller has just set.
            SetButtonViews();

            Navigation.PushAsync(PopupPropDetail);
        }

    }
}
