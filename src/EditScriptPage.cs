/*
 * Provides the script-editing screen: a list of the lines in one act or scene, a toolbar, and menu
 * entries for editing roles, adding lines and moving around the scene. EditScriptPage registers
 * itself in AppData.EditScript, and each LineEditCell reaches back through that reference to check
 * roles before opening EditLinePage. On each appearance the page rebuilds the scenes and fills the
 * list from the scene at ad.ScenePosToEdit. Scene choice and role edits come back through
 * PopupIsComplete, which uses the popup id to decide what to apply. The static IsReadOnly flag
 * must be set before the list's cells are created, because each cell reads it only once, when it
 * is built.
 */
using System;
using System.Runtime;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Threading.Tasks;

using Xamarin;
using Xamarin.Forms;


namespace Theatre
{
	/// <summary>
	/// List row for one script line: a role caption and the line text stacked on the left, with an
	/// Edit button on the right that opens EditLinePage for that line.
	/// </summary>
	public class LineEditCell : ViewCell {

		StackLayout RowPanel;

		Label RoleNameLabel;
		Label LineLabel;

		/// <summary>
		/// Set only in OnBindingContextChanged, and used by EditLine to know which script position
		/// to open.
		/// </summary>
		LineItem CurLine;

		public LineEditCell() {
			RoleNameLabel = new Label { TextColor = Color.Black, Font = Font.SystemFontOfSize (12) };
			RoleNameLabel.SetBinding(Label.TextProperty, "character");

			RoleNameLabel.LineBreakMode = LineBreakMode.TailTruncation;

			LineLabel = new Label { TextColor = Color.Black, Font = Font.SystemFontOfSize (12) };
			LineLabel.SetBinding(Label.TextProperty, "line");

			// Only iOS truncates the line text, so on other platforms long lines wrap within the
			// row.
			if (Device.OS == TargetPlatform.iOS) {
				LineLabel.LineBreakMode = LineBreakMode.TailTruncation;
			}

			Button EditButton = new Button { Text = "Edit" };
			EditButton.WidthRequest = 60;
			EditButton.HeightRequest = 10;
			EditButton.IsEnabled = true;
			EditButton.TextColor = App.ClrButtonText;
			EditButton.Command = new Command (EditLine);

			Utils.FormatButton (EditButton, App.TextBackground, "");

			// Read once per cell, so a change to IsReadOnly affects only cells built afterwards.
			if (EditScriptPage.IsReadOnly == true) {
				EditButton.IsEnabled = false;
			}

			StackLayout TextStackOne = new StackLayout {
				Padding = 0.1,
				Orientation = StackOrientation.Vertical,

				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,

				Children = {
					RoleNameLabel, LineLabel
				}
			};

			// enclose stack one in another stack to position it
			// need this stack to put stack one and edit button side by side
			RowPanel = new StackLayout {
				Padding = 1, BackgroundColor = App.TextBackground,
				Orientation = StackOrientation.Horizontal, 
				VerticalOptions = LayoutOptions.CenterAndExpand,

				Children = {
					TextStackOne, EditButton
				}
			};



			View = RowPanel;

		}

		// Request a change to the selected text line
		async void EditLine() {
			Console.WriteLine ("Edit line: " + CurLine.Pos.ToString () + " = " + CurLine.Character);
			AppData ad = AppData.Instance;

			// Goes through the page stored in AppData, which returns false and offers the role
			// editor when the script has no roles yet.
			bool rc = await ad.EditScript.OkToEditLine();
			if (rc == false) {
				return;
			}
			int curLinePosOfCell = CurLine.Pos;
			// Only a non-negative position opens EditLinePage; the false argument marks this as an
			// edit of an existing line, not an insert.
			if (curLinePosOfCell >= 0) {			
				EditLinePage editLinePage = new EditLinePage (curLinePosOfCell, false, null);
				ad.EditScript.Navigation.PushAsync(editLinePage);
			}
		}
		protected override void OnBindingContextChanged () {

			base.OnBindingContextChanged ();

			// The binding path sets the role label from "character", but this replaces it with a
			// numbered caption. Pos is a zero-based index into the whole script, so Pos 9 for a
			// scene line is shown as "  10 - Act/Scene".
			LineItem curLine = (LineItem)BindingContext;
			if (curLine != null) {
				string Role = curLine.Character;
				if (curLine.LineType == "S") {
					Role = "Act/Scene";
				} else if (curLine.LineType == "D") {
					Role = "Directions";
				}

				RoleNameLabel.Text = "  " + (curLine.Pos + 1).ToString() + " - " + Role;
				LineLabel.Text = curLine.Line;
				this.CurLine = curLine;
			}
		}

	}

	public class EditScriptPage : RightMenuWithPopupsPage
	{

		AppData ad = AppData.Instance;

		/// <summary>
		/// Unused here.
		/// </summary>
		List<SelectableItem> menuItems;
		List<SelectableItem> selItems;
		List<LineItem> LinesInScene = null;

		Script Scr;

		/// <summary>
		/// Script-wide position of the last tapped row, or -1 when no row is chosen, which makes
		/// AddLine insert after the scene's last line.
		/// </summary>
		int SelectedRowLinePos;

		/// <summary>
		/// Role names joined with "\n" when the role editor opens, kept so PopupIsComplete can skip
		/// the update when the text comes back unchanged.
		/// </summary>
		string sOriginalRoles;

		ListView ScriptInfoList;

		RelativeLayout ToolBar;

		public static bool IsReadOnly;
	

		Button BtnRoles;
		Button BtnAddLines;


		bool EditLevelChecked = false;



		public EditScriptPage()
		{

			int btnHeight;

			if (Device.OS == TargetPlatform.iOS)
				btnHeight = 40;
			else
				btnHeight = 80;


			// Registers this page so LineEditCell and other screens can reach it through AppData.
			ad.EditScript = this;
			Scr = ad.script;

			Title = "Edit Script";

			//---------------------------------------------------------------
			//---------------------------------------------------------------
			// toolbar items
			//---------------------------------------------------------------
			//---------------------------------------------------------------


			BtnRoles = new Button () {
				IsEnabled = true,
				BackgroundColor = App.ClrGroupBackground,
				WidthRequest = 60,
				TextColor = App.ClrButtonText,
				Text = "Edit Roles", 
				Command = new Command (() => { Console.WriteLine ("Roles Button"); EditRoles(); }),
			};

			BtnAddLines = new Button () {
				IsEnabled = true,
				BackgroundColor = App.ClrGroupBackground,
				WidthRequest = 60,
				TextColor = App.ClrButtonText,
				Text = "Add Lines", 
				Command = new Command (() => { Console.WriteLine ("AddLines Button"); AddLine(); }),
			};

			Button BtnSelectScene = new Button () {
				IsEnabled = true,
				BackgroundColor = App.ClrGroupBackground,
				WidthRequest = 60,
				TextColor = App.ClrButtonText,
				Text = "Select Scene", 
				Command = new Command (() => { Console.WriteLine ("Scene Button"); SelectScene(); }),
			};

			Button BtnFirstLine = new Button () {
				IsEnabled = true,
				BackgroundColor = App.ClrGroupBackground,
				WidthRequest = 60,
				TextColor = App.ClrButtonText,
				Text = "First Line", 
				Command = new Command (() => { Console.WriteLine ("End Button"); GoToFirstLine(); }),
			};


			Button BtnLastLine = new Button () {
				IsEnabled = true,
				BackgroundColor = App.ClrGroupBackground,
				WidthRequest = 60,
				TextColor = App.ClrButtonText,
				Text = "Last Line", 
				Command = new Command (() => { Console.WriteLine ("End Button"); GoToLastLine(); }),
			};

			// The bar asks for btnHeight plus 4 (44 on iOS, 84 elsewhere), but detailsLayout gives
			// it toolBarHeight below.
			ToolBar = new RelativeLayout {
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = App.ClrGroupBackground,
				HeightRequest = btnHeight + 4,
			};


			ToolBar.HeightRequest = btnHeight + 4;

			Utils.FormatButton(BtnRoles, App.ClrGroupBackground, "");
			Utils.FormatButton(BtnAddLines, App.ClrGroupBackground, "");
			Utils.FormatButton(BtnFirstLine, App.ClrGroupBackground, "");
			Utils.FormatButton(BtnLastLine, App.ClrGroupBackground, "");
			Utils.FormatButton(BtnSelectScene, App.ClrGroupBackground, "");

			// The five buttons are placed on the bar through AddButtonBarItem, with their
			// positions passed as the numeric arguments.
			ad.AddButtonBarItem (ToolBar, BtnRoles, 0, 0, 3, 2);
			ad.AddButtonBarItem (ToolBar, BtnAddLines, 0, 1, 3, 2);
			ad.AddButtonBarItem (ToolBar, BtnFirstLine, 1, 0, 3, 2);
			ad.AddButtonBarItem (ToolBar, BtnLastLine, 1, 1, 3, 2);
			ad.AddButtonBarItem (ToolBar, BtnSelectScene, 2, 0, 3, 2);

			ad.AddGroupSeperater (ToolBar);

			//---------------------------------------------------------------
			//---------------------------------------------------------------
			// now init editing area
			//---------------------------------------------------------------
			//---------------------------------------------------------------

			ScriptInfoList = new ListView () {
				RowHeight = Device.OS == TargetPlatform.iOS ? 40 : 40,
			};

			// wire of selected event
			ScriptInfoList.ItemSelected += LineRowSelected;


			RelativeLayout detailsLayout = new RelativeLayout {
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = App.TextBackground,
			};

			int toolBarHeight;
			if ( Device.OS == TargetPlatform.iOS ) 
				toolBarHeight = 60;
			else 
				toolBarHeight = 80;
			

			// The list fills everything above the toolbar. On iOS, with a parent 600 units high,
			// the list gets height 540 and the toolbar sits at y = 540 with height 60.
			detailsLayout.Children.Add (ScriptInfoList,
				Constraint.Constant(0),
				Constraint.Constant(0),
				Constraint.RelativeToParent ((parent) => {
					return parent.Width;
				}),
				Constraint.RelativeToParent ((parent) => {
					return parent.Height - toolBarHeight;
				}));

			detailsLayout.Children.Add (ToolBar,
				Constraint.Constant(0),
				Constraint.RelativeToParent ((parent) => {
					return parent.Height - toolBarHeight;
				}),
				Constraint.RelativeToParent ((parent) => {
					return parent.Width;
				}),
				Constraint.RelativeToParent ((parent) => {
					return toolBarHeight;
				}));



			SetupPageTips(ad.IsMyLines ? "H_ML_EditScript.htm" : "H_SP_EditScript.htm");

			DetailArea = detailsLayout;

		}


		/// <summary>
		/// Maps menu ids to the same actions as the toolbar buttons. "TP" only logs, and unknown
		/// ids do nothing.
		/// </summary>
		public override async void MenuSelected(int pos, string id) {
			base.MenuSelected(pos, id);
			Console.WriteLine(String.Format("View Menu Pos:{0} ID:{1}", pos, id));
			switch (id) {
			case "ER":
				Console.WriteLine(" menu Edit Roles");
				EditRoles();
				break;
			case "AL":
				Console.WriteLine(" menu Add Lines");
				AddLine();
				break;
			case "SS":
				Console.WriteLine(" menu Select Scene");
				SelectScene();
				break;
			case "GB":
				Console.WriteLine(" menu Goto Bottom");
				GoToLastLine();
				break;
			case "TP":
				Console.WriteLine(" menu Tips");
				break;
			}
		}


		/// <summary>
		/// Returns false whenever the script has no roles, even when the user agrees to set them
		/// up. The caller then stops, and the user has to start the edit again after saving roles.
		/// </summary>
		public async Task<bool> OkToEditLine() {
			bool yesNo;
			bool res = true;

			if( Scr.roles.Count == 0) {
				res = false;
				yesNo = await DisplayAlert("Edit/Add Line", "No roles have been setup.  Would you like to set them up now?", "Yes", "No");
				if( yesNo == true) {
					EditRoles ();
				}

			}

			return res;

		}

		async void AddLine() {
			// Scripts without the full feature set are limited to 50 lines; at that point the
			// purchase prompt is shown instead of the editor.
			if (ad.FullFeatureScript() == false && ad.script.lines.Count >= 50) {
				InAppPurchasing.PromptPurchaseOptions ("Edit", this, "mnuEditScript");
				return;
			}

			// make sure some rols are setup fisrt

			bool res = await OkToEditLine ();
			if (res == false) {
				return;
			}

			// now add after the selected line
			int editPos;

			// With no row chosen, the new line goes after the last line of the current scene; for
			// example, a scene spanning positions 10 to 14 gives editPos 14.
			if (SelectedRowLinePos < 0) {
				LineItem ln = LinesInScene[LinesInScene.Count - 1];
				editPos = ln.Pos;
			} else {
				editPos = SelectedRowLinePos;
			}
			EditLinePage elPage = new EditLinePage (editPos, true, null);
			ad.EditScript.Navigation.PushAsync (elPage);

		}

		protected override async void OnAppearing()
		{
			base.OnAppearing();

			// checle whether there are restictions
			await ad.CheckExpirationData (this); 

			// Runs after the expiration check has been awaited, so the title reflects the expired
			// state it found.
			AdjustTitle (ad.PageCapabilities[MenuPage.CurrentMenuOption] == "R", ad.Performance.IsExpired);

			// Read-only is a static flag read by LineEditCell when each cell is built, set again
			// each time the page appears.
			IsReadOnly = false;
			if (ad.PageCapabilities [MenuPage.CurrentMenuOption] == "R") {
				IsReadOnly = true;
				BtnRoles.IsEnabled = false;
				BtnAddLines.IsEnabled = false;
			}

			// Scenes are rebuilt before SetupCurrentScene reads Scr.Scenes, so lines added or
			// removed in EditLinePage show up when this page appears again.
			Scr.SetupScenes ();
			SetupCurrentScene();
	

			// EditLevelChecked limits the limited-editing warning to the page's first appearance;
			// the alert is not awaited.
			if (ad.EditingLevel == "Limited" && EditLevelChecked == false) {
				DisplayAlert ("Editing information", "The licensing organization for this production has restricted edits to only the stage directions. All other edits are not permitted and will not be saved.", "OK");
			}

			EditLevelChecked = true;
		

		}

		void SelectScene()
		{
			selItems = new List<SelectableItem>();
			// Each scene's list index is used as its Id and SelPos, and PopupIsComplete stores the
			// selected row directly as ad.ScenePosToEdit.
			for(var i = 0; i < Scr.Scenes.Count; i++) {
				SelectableItem item = new SelectableItem () {
					Title = Scr.Scenes[i].Title,
					Id = i.ToString(),
					SelPos = i,
					Selected = false,
				};
				selItems.Add(item);
			}

			SelectFromList("SEL_SCENE", "Select Act/Scene", selItems, false, 220, true);

		}



		/// <summary>
		/// Handles both popups this page opens, telling them apart by PopupId. Nothing is applied
		/// on cancel.
		/// </summary>
		public override void PopupIsComplete() {

			Console.WriteLine ("\nES - PopupComplete CloseType:{0} SelID:{1} Text:{2} POS:{3}  ID:{4}",
				PopupCloseType, PopupSelId, PopupSelText, PopupSelRow, PopupId);

			Console.WriteLine ("After Selection");

			// if they did not select or cancel, then return
			if (PopupCloseType == PopupResult.Cancel) {
				return;
			}

			switch (PopupId) {
			case "SEL_SCENE":
				ad.ScenePosToEdit = PopupSelRow;
				SetupCurrentScene ();
				break;
			case "EDIT_ROLES":
				ad.ScenePosToEdit = PopupSelRow;
				// An exact text match with the text the editor opened with means no change, so the
				// script's roles are left untouched.
				if (sOriginalRoles == PopupSelText) {
					Console.WriteLine ("No Role Change");
					return;
				}

				Console.WriteLine ("Role Changed");
				UpdateRoles (PopupSelText);

				break;
			}
		}

		/// <summary>
		/// Splits the edited text on Environment.NewLine, trims each name and drops blank ones.
		/// Lines "King", "  " and " Queen " give ["King", "Queen"]. An empty result leaves the
		/// script's roles as they were, so clearing the box does not delete roles.
		/// </summary>
		private void UpdateRoles (string rolesText) {
			List <string> roles = new List<string> ();

			string[] splitter = { System.Environment.NewLine };
			string[] sRoles = rolesText.Split (splitter, StringSplitOptions.RemoveEmptyEntries);

			foreach (string role in sRoles) {
				string nr = role.Trim ();
				if (nr != "") {
					roles.Add (nr);
				}
			}

			if (roles.Count > 0) {
				ad.script.UpdateRoles (roles);
			}
		}



		void EditRoles() {

			Console.WriteLine ("Edit All Roles");

			sOriginalRoles = "";
			for (int i = 0; i < Scr.roles.Count; i++) {
				if (sOriginalRoles != "") {
					sOriginalRoles += "\n";
				}

				sOriginalRoles += Scr.roles[i].name;
			}

			// The returned text arrives in PopupIsComplete under the "EDIT_ROLES" id.
			PromptForText ("EDIT_ROLES", sOriginalRoles, "Enter Roles", 5, 100);

		}

		void GoToLastLine() {
			if (LinesInScene == null || LinesInScene.Count == 0)
				return;
			ScriptInfoList.SelectedItem = LinesInScene[LinesInScene.Count - 1];
			// Setting then clearing the selection keeps the target row scrolled into view without
			// leaving it highlighted. The cleared value reaches LineRowSelected as null, so the
			// chosen add position is not reset here.
			ScriptInfoList.SelectedItem = null;
		}

		void GoToFirstLine() {
			if (LinesInScene == null || LinesInScene.Count == 0)
				return;
			// As in GoToLastLine, selecting and then clearing scrolls to the first line without
			// highlighting it.
			ScriptInfoList.SelectedItem = LinesInScene[0];
			ScriptInfoList.SelectedItem =null;
		}

		/// <summary>
		/// Copies the scene's lines from FirstPos to LastPos inclusive into the list; positions 10
		/// to 14 give five rows. With no script lines it stops after emptying LinesInScene, without
		/// touching the list view.
		/// </summary>
		void SetupCurrentScene() {
			LinesInScene = new List<LineItem>();

			if (Scr.lines.Count == 0)
				return;

			// A stale index, for example after scenes were rebuilt with fewer entries, falls back
			// to the first scene.
			if (ad.ScenePosToEdit >= Scr.Scenes.Count)
				ad.ScenePosToEdit = 0;

			Scene scn = Scr.Scenes[ad.ScenePosToEdit];
			for (int i = scn.FirstPos; i <= scn.LastPos; i++) {
				LinesInScene.Add(Scr.lines[i]);
			}

			// A new template on every call makes the list create fresh cells, which pick up the
			// current IsReadOnly value.
			ScriptInfoList.ItemTemplate = new DataTemplate(typeof(LineEditCell));
			ScriptInfoList.ItemsSource = LinesInScene;

			// This selection fires LineRowSelected and records the first line, which is why the
			// reset to -1 below must come after it.
			ScriptInfoList.SelectedItem = LinesInScene [0];
			ScriptInfoList.SelectedItem = null;

			SelectedRowLinePos = -1;

		}





		void LineRowSelected(object sender, SelectedItemChangedEventArgs e) {
			LineItem ln = e.SelectedItem as LineItem;
			// Null comes from the programmatic clears after scrolling, so those leave the chosen
			// position unchanged.
			if (ln == null) return;
			SelectedRowLinePos = ln.Pos;
		}






	}
}
