/*
 * Edits one script line at a time in a page that holds a text editor, a role label, a line-type
 * segment (line, act/scene, staging), a font-size stepper, and a toolbar and right menu.
 * SetupCurrentLine loads the line at CurLinePos into the controls, and CheckToUpdateScript writes
 * them back through ad.script. Each navigation, add or leave step calls CheckToUpdateScript first,
 * so pending edits are saved before the view changes. A new line is held with Pos -1 and is only
 * inserted into ad.script.lines, after LineToInsertAfter, when it is saved. Role choices come back
 * through the base class's popup mechanism: PromptForRole opens a list, and PopupIsComplete
 * applies the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;

namespace Theatre
{
	public class EditLinePage : RightMenuWithPopupsPage
	{
		/// <summary>
		/// The line shown in the editor; while a new line is being added it is a LineItem with Pos
		/// -1 that is not yet in ad.script.lines.
		/// </summary>
		LineItem CurLine;
		/// <summary>
		/// The line that was current when AddLine ran; a new line is inserted at its Pos + 1, and
		/// Cancel or Delete of the new line returns here.
		/// </summary>
		LineItem LineToInsertAfter;
		/// <summary>
		/// Index into ad.script.lines; -1 means the new, not yet inserted line is shown.
		/// </summary>
		int CurLinePos = -1;

		AppData ad = AppData.Instance;
		/// <summary>
		/// True while SetupCurrentLine fills the controls, so their change events don't mark the
		/// line as edited.
		/// </summary>
		bool SettingUpData;
		/// <summary>
		/// Set by text, role or type changes and cleared after each save or reload;
		/// CheckToUpdateScript writes only when it is true.
		/// </summary>
		bool DataChanged;
		/// <summary>
		/// Stays false until OnAppearing finishes, which makes CheckToUpdateScript a no-op before
		/// then.
		/// </summary>
		bool ScreenHasAppeared;
		bool AutoAddNewLine;
		Label CharacterLabel;
		EnhancedEditor ActiveEditor;
		EnhancedEditor NewEditor;
		RelativeLayout HtmlHolder;
		bool settingUpViews = true;
		SegmentControl LineTypeSegment;
		List<SelectableItem> SelItems;
		/// <summary>
		/// Snapshot of CurLine.Characters taken on each load, restored by CancelChanges.
		/// </summary>
		List<string> OriginalCharacters;
		/// <summary>
		/// True from AddLine until the role popup is answered with Ok, so the editor gets focus
		/// after the role is chosen.
		/// </summary>
		bool AddLineBeingProcessed;
		ViewPage ViewPageCalledFrom;
		Stepper FontStepper;
		/// <summary>
		/// Set on delete so OnDisappearing refreshes the calling page even though DataChanged is
		/// cleared by the reload.
		/// </summary>
		bool bLineDeleted;
		RelativeLayout MainLayout;


		/// <summary>
		/// linePos is the index of the line to show first; addAsNewLine makes OnAppearing start a
		/// new line straight away; vPage, if not null, is refreshed on leaving.
		/// </summary>
		public EditLinePage(int linePos, bool addAsNewLine, ViewPage vPage)
		{
			CurLinePos = linePos;
			AutoAddNewLine = addAsNewLine;
			ViewPageCalledFrom = vPage;

			OriginalCharacters = new List<string>();

			CharacterLabel = new Label () { HorizontalOptions = LayoutOptions.CenterAndExpand, Text = "  ", TextColor = Color.Black};

			ActiveEditor = GetEditor ();
			NewEditor = GetEditor ();

			LineTypeSegment = new SegmentControl ();
			LineTypeSegment.TintColor = App.ClrSegmentSelBackground;
			LineTypeSegment.BgColor = App.ClrSegmentSelText;
			LineTypeSegment.AddSegment ("Line", "");
			LineTypeSegment.AddSegment ("Act/Scene", "");
			LineTypeSegment.AddSegment ("Staging", "");
			LineTypeSegment.SelectedSegmentChanged+= OnLineTypeChanged;

			RelativeLayout layout = new RelativeLayout (){ VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand };
			layout.BackgroundColor = App.TextBackground;
			StackLayout roleStack = ad.GetHorizontalCenteredStack ();
			roleStack.Children.Add (CharacterLabel);
			// The role label takes the top 20 units; the editor starts at y = 20 and fills down to
			// half the page height.
			layout.Children.Add (roleStack,
				Constraint.Constant (0),
				Constraint.Constant (0),
				Constraint.RelativeToParent ((parent) => { return parent.Width; }),
				Constraint.Constant (20));			

			var iv = new Image {
				Source = ImageSource.FromResource("page_btn_left.png"),
				Opacity = 0.2
			};
			iv.GestureRecognizers.Add (new TapGestureRecognizer () {
				Command = new Command (( arg) => {
					PrevLine();
				}) });

			var iv2 = new Image {
				Source = ImageSource.FromResource("page_btn_right.png"),
				Opacity = 0.2,
			};
			iv2.GestureRecognizers.Add (new TapGestureRecognizer () {
				Command = new Command (( arg) => {
					NextLine();
				}) });

			layout.Children.Add (ActiveEditor,
				Constraint.Constant (3),
				Constraint.Constant (20),
				Constraint.RelativeToParent ((parent) => { return parent.Width -6; }),
				Constraint.RelativeToParent ((parent) => { return parent.Height/2 - 20; }));

		
			// Both arrows are 100 units tall with their bottom at mid-height, beside the editor;
			// tapping them runs PrevLine and NextLine.
			layout.Children.Add (iv,
				Constraint.Constant (3),
				Constraint.RelativeToParent ((parent) => { return parent.Height/2 - 100; }),
				Constraint.Constant (30),
				Constraint.Constant (100));

			layout.Children.Add (iv2,
				Constraint.RelativeToParent ((parent) => { return parent.Width - 33; }),
				Constraint.RelativeToParent ((parent) => { return parent.Height/2 - 100; }),
				Constraint.Constant (30),
				Constraint.Constant (100));

			layout.Children.Add (LineTypeSegment,
				Constraint.Constant (8),
				Constraint.RelativeToParent ((parent) => { return parent.Height/2 + 3 ; }),
				Constraint.RelativeToParent ((parent) => { return parent.Width -16; }),
				Constraint.Constant (40));

			int buttonBarHeight;
			// The toolbar is 60 units on iOS and 80 elsewhere; the stepper bar sits in the 40
			// units directly above it.
			if (Device.OS == TargetPlatform.iOS) {
				buttonBarHeight = 60;
			} else {
				buttonBarHeight = 80;
			}

			RelativeLayout stepperBar =MakeStepperBar();
			
			layout.Children.Add (stepperBar,
				Constraint.Constant (0),
				Constraint.RelativeToParent ((parent) => { return parent.Height-buttonBarHeight - 40; }),
				Constraint.RelativeToParent ((parent) => { return parent.Width; }),
				Constraint.Constant (40));

			layout.Children.Add (GetToolBar(),
				Constraint.Constant (0),
				Constraint.RelativeToParent ((parent) => { return parent.Height - buttonBarHeight; }),
				Constraint.RelativeToParent ((parent) => { return parent.Width; }),
				Constraint.Constant (buttonBarHeight));

			DetailArea = layout;

			// Add "Add" Button
			var navButton = new ToolbarItem { Name = "Add" };
			navButton.Command = new Command (() => {
				Console.WriteLine ("Save & Add");
				AddLine ();
				});
			ToolbarItems.Add (navButton);

			BuildRightMenu ();
			// Cleared only after all views exist, so stepper events during construction are
			// ignored.
			settingUpViews = false;
			SetFontSize ();
			// In Limited mode the line type cannot be changed; GetToolBar also disables Add Line
			// and Delete.
			if (ad.EditingLevel == "Limited") {
				LineTypeSegment.IsEnabled = false;		
			}
		}
	
	
		RelativeLayout MakeStepperBar()
		{
			// No Maximum is set here, so the stepper's default upper bound applies; values start
			// from the saved ad.EditLineFontSize.
			FontStepper = new Stepper
			{
				// Stepper UI configurations.
				Minimum = 4,
				Increment = 1
			};
			FontStepper.Value = (double)ad.EditLineFontSize;
			
		
			FontStepper.ValueChanged += OnFontStepperValueChanged;

			Label fontlabel = new Label () {  Text= "Font Size: ", TextColor = Color.Black };
			RelativeLayout stepper_bar = new RelativeLayout () { VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand };
			stepper_bar.BackgroundColor = App.ClrGroupBackground;
			stepper_bar.Children.Add (fontlabel, Constraint.Constant (24), Constraint.Constant (Device.OS == TargetPlatform.Android ? 14 : 10), null, null);
			stepper_bar.Children.Add (FontStepper, Constraint.Constant (108), Constraint.Constant (5), null, null);
			
	

			ad.AddGroupSeperater (stepper_bar);

			return stepper_bar;
		}

		void OnFontStepperValueChanged(object sender, ValueChangedEventArgs e)
		{
			if (settingUpViews) {
				return;
			}
			
			Console.WriteLine ("New Font Size: " + e.NewValue.ToString());
			// The new size is applied to both editors at once and persisted under
			// "FontSizeEditLine".
			ad.EditLineFontSize = (int)e.NewValue;
			SetFontSize ();
			ad.saveSetting ("FontSizeEditLine", ad.EditLineFontSize.ToString (), true);
		}

		void SetFontSize() {
			Console.WriteLine ("SetFontSize: "+ ad.EditLineFontSize.ToString());
			ActiveEditor.FontSize = ad.EditLineFontSize;
			NewEditor.FontSize = ad.EditLineFontSize;
		}


		void BuildRightMenu()
		{

			Console.WriteLine ("BuildRiight Menu");

			List<SelectableItem> list = new List<SelectableItem>();
			list.Add(new SelectableItem () { Title= "Cancel Changes", 
				RowImg="tb_cancel_2.png", Id="CC", SelPos=0, Selected=false});
			list.Add(new SelectableItem () { Title= "Change Role", 
				RowImg="tb_actor.png", Id="CR", SelPos=0, Selected=false});
			list.Add(new SelectableItem () { Title= "Multiple Roles", 
				RowImg="tb_group_2.png", Id="CMR", SelPos=0, Selected=false});
			list.Add(new SelectableItem () { Title= "Add New Line", 
				RowImg="tb_add.png", Id="ANL", SelPos=0, Selected=false});
			list.Add(new SelectableItem () { Title= "Delete Line", 
				RowImg="tb_trash.png", Id="DL", SelPos=0, Selected=false});
			list.Add(new SelectableItem () { Title= "Tips", 
				RowImg="tb_help.png", Id="TIP", SelPos=0, Selected=false});
			InitializeRightMenu (list, 200);
		}

		/// <summary>
		/// Each Id built in BuildRightMenu maps to the same action as the matching toolbar button.
		/// </summary>
		public override void MenuSelected(int pos, string id)
		{
			base.MenuSelected (pos, id);
			Console.WriteLine (String.Format("View Menu Pos:{0} ID:{1}", pos, id));

			switch (id) {
			case "CC":
				CancelChanges ();
				break;
			case "CR":
				ChangeRole ();
				break;
			case "CMR":
				ChangeRoles ();
				break;
			case "ANL":
				AddLine();
				break;
			case "DL":
				DeleteLine ();
				break;
			case "TIP":
				ShowTip ();
				break;
			}
		}
			
		RelativeLayout GetToolBar()
		{
			Button but1 = new Button();
			but1.IsEnabled = true;
			but1.TextColor = App.ClrButtonText;
			but1.Text = "Cancel";
			but1.Command = new Command(() =>
				{
					
					CancelChanges();
				});

		
			Button but2 = new Button();
			but2.IsEnabled = true;
			but2.WidthRequest = 60;
			but2.TextColor = App.ClrButtonText;
			but2.Text = "Role";

			but2.Command = new Command(() =>
				{
					Console.WriteLine("AddLines Button");

					ChangeRole();
				});

			Button but3 = new Button();
			but3.IsEnabled = true;
			but3.WidthRequest = 60;
			but3.TextColor = App.ClrButtonText;
			but3.Text = "Multi Roles";

			but3.Command = new Command(() =>
				{
					ChangeRoles();
				});

			Button but4 = new Button();
			but4.IsEnabled = true;
			but4.WidthRequest = 60;
			but4.TextColor = App.ClrButtonText;
			but4.Text = "Add Line";

			but4.Command = new Command(() =>
				{
					AddLine();
				});

			Button but5 = new Button();
			but5.IsEnabled = true;
			but5.WidthRequest = 60;
			but5.TextColor = App.ClrButtonText;
			but5.Text = "Delete";

			but5.Command = new Command(() =>
				{
					DeleteLine ();
				});

			Button but6 = new Button();
			but6.IsEnabled = true;
			but6.WidthRequest = 60;
			but6.TextColor = App.ClrButtonText;
			but6.Text = "Tips";

			but6.Command = new Command(() =>
				{
					Console.WriteLine("Tips Button");
					ShowTip();
				});

			// Limited editing disables adding and deleting lines; the other four buttons stay
			// active.
			if (ad.EditingLevel == "Limited") {
				but4.IsEnabled = false;
				but5.IsEnabled = false;
			}

			RelativeLayout bar = new RelativeLayout () { VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand};
			bar.BackgroundColor = App.ClrGroupBackground;
			Utils.FormatButton (but1, App.ClrGroupBackground,  "");
			Utils.FormatButton (but2, App.ClrGroupBackground,  "");
			Utils.FormatButton (but4, App.ClrGroupBackground,  "");
			Utils.FormatButton (but5, App.ClrGroupBackground,  "");
			Utils.FormatButton (but3, App.ClrGroupBackground,  "");
			Utils.FormatButton (but6, App.ClrGroupBackground,  "");

			ad.AddButtonBarItem (bar, but1, 0, 0, 3, 2, false);
			ad.AddButtonBarItem (bar, but2, 1, 0, 3, 2, false);
			ad.AddButtonBarItem (bar, but4, 2, 0, 3, 2, false);
			ad.AddButtonBarItem (bar, but5, 0, 1, 3, 2, false);
			ad.AddButtonBarItem (bar, but3, 1, 1, 3, 2, false);
			ad.AddButtonBarItem (bar, but6, 2, 1, 3, 2, false);

			return bar;
		}


		void ShowTip() {
			ShowHTML ("H_EditLine.htm");
		}
		/// <summary>
		/// Popups only take effect when closed with Ok; on any result SelItems is dropped, since
		/// each PromptForRole builds a new list.
		/// </summary>
		public override void PopupIsComplete()
		{
			Console.WriteLine ("\nPopupComplete CloseType:{0} ID:{1} Text:{2}", PopupCloseType, PopupId, PopupSelText);

			if (PopupCloseType == PopupResult.Ok) {
			switch (PopupId) {
				case "SEL_ROLE":
					Console.WriteLine ("Selected role:" + PopupSelText);
					// Picking Stage Directions or Act/Scene changes the line type and clears the
					// roles instead of setting a role.
					if (PopupSelId == "SD") {
						CurLine.Characters.Clear ();
						CurLine.LineType = "D";
						CurLine.Character = "SD";
						LineTypeSegment.SelectedSegment = 2;
						Title = "Directions";
						CharacterLabel.Text = "";
					} else {
						if (PopupSelId == "AS") {
							CurLine.Characters.Clear ();
							CurLine.LineType = "S";
							CurLine.Character = "ACT_SCENE";
							LineTypeSegment.SelectedSegment = 1;
							Title = "Act/Scene";
							CharacterLabel.Text = "";
				} else {
								// A single role replaces all current roles, but only if it differs
								// from CurLine.Character, compared case-insensitively; choosing
								// the same role leaves the line unchanged and not dirty.
								if (!PopupSelText.ToUpper().Equals (CurLine.Character.ToUpper ())) {
					CurLine.Characters.Clear ();
					CurLine.Characters.Add (PopupSelText);
					CharacterLabel.Text = PopupSelText;
								DataChanged = true;
							}
						}
					}
					if (AddLineBeingProcessed) {
						ActiveEditor.Focus ();
					}
					AddLineBeingProcessed = false;
					break;

				case "SEL_MULTI_ROLES":
					ChangeMultipleRoles ();
					break;
				}
			}
			SelItems = null;
		}

		/// <summary>
		/// Builds a comma-separated label from the ticked roles, such as "A, B", and sets
		/// CurLine.Characters to those roles.
		/// </summary>
		void ChangeMultipleRoles()
		{
			// CurLine.Characters is always rebuilt from the ticked items, while the label and
			// DataChanged change only when the joined text differs from CurLine.Character; for
			// example, ticking A and B against Character "A, B" keeps the label and leaves
			// DataChanged as it was.
			string sp = "";
			CurLine.Characters.Clear ();
			foreach (SelectableItem si in SelItems) {
				if (si.Selected) {
					if (sp != "") {
						sp += ", ";
					}
					sp += si.Title;
					CurLine.Characters.Add (si.Title);
				}
			}
			if (!sp.ToUpper().Equals (CurLine.Character.ToUpper())) {
				CharacterLabel.Text = sp;
				DataChanged = true;
			}
		}

		void PromptForRole(bool multiple, bool sceneAndDirections)
		{
			SelectableItem si;
			Console.WriteLine ("Prompt for Role");
			SelItems = new List<SelectableItem > ();
			// Each role's Id is its index in ad.script.roles, and it starts ticked when CurLine
			// already has that role, ignoring case.
			for (int i = 0; i < ad.script.roles.Count; i++) {
				si = new SelectableItem () { Title = ad.script.roles [i].name, Id =i.ToString(), SelPos = i };
				Console.WriteLine (""+CurLine.Characters);
					
					si.Selected = CurLine.Characters.Exists(x => x.ToUpper() == si.Title.ToUpper());
				SelItems.Add (si);
			}
			// Only AddLine passes true here, so the extra Stage Directions and Act/Scene items
			// appear only when choosing a role for a new line.
			if (sceneAndDirections) {
				si = new SelectableItem () { Title = "Stage Directions", Id = "SD",  SelPos = SelItems.Count };
				SelItems.Add (si);
				si = new SelectableItem () { Title = "Act/Scene", Id = "AS", SelPos = SelItems.Count };
				SelItems.Add (si);
			}
			// The popup Id chooses the branch PopupIsComplete takes when the list is closed.
			if (multiple) {
				SelectFromList ("SEL_MULTI_ROLES", "Select Roles", SelItems, true, 200, true);
			} else {
				SelectFromList ("SEL_ROLE", "Select Role", SelItems, false, 200, true);
			}
		}
			
		void CancelChanges()
		{
			Console.WriteLine ("CancelChanges");
			// A new line (Pos < 0) is removed from the list, which has no effect if it was never
			// inserted, and the view goes back to the line it was added after.
			if (CurLine.Pos < 0) {
				ad.script.lines.Remove (CurLine);
				CurLinePos = LineToInsertAfter.Pos;
			} else {
				// For an existing line only the roles are restored here; the text and type are
				// restored when SetupCurrentLine reloads the stored line.
				CurLine.Characters.Clear ();
				CurLine.Characters.AddRange (OriginalCharacters);
			}
				
			// Clearing DataChanged first makes the reload skip the save, so the edits are
			// discarded.
			DataChanged = false;
			SetupCurrentLine ();
		}

		void ChangeRole()
		{
			Console.WriteLine ("ChangeRole");
			PromptForRole (false, false);
		}

		void ChangeRoles()
		{
			Console.WriteLine ("ChangeRoles");
			PromptForRole(true, false);
		}

		async void AddLine()
		{
			// Scripts without the full feature set stop at 50 lines and show the purchase options
			// instead.
			if (!this.ad.FullFeatureScript () && this.ad.script.lines.Count >= 50) {
				InAppPurchasing.PromptPurchaseOptions ("Edit", this, "mnuEditScript");
				return;
			}
			Console.WriteLine ("AddLine");
			// Saves any pending edit to the current line before it is replaced by the new one.
			CheckToUpdateScript ();
			LineToInsertAfter = CurLine;
			CurLine = new LineItem ();
			CurLine.Pos = -1;
			CurLine.LineType = "L";
			CurLine.Character = "";
			CurLine.Line = "";
			CurLine.Characters = new List<string> ();
			CurLinePos = -1;
			DataChanged = true;
			// The bypass avoids saving the empty line; SetupCurrentLine also clears DataChanged
			// again, so the new line is inserted only after its text, role or type changes.
			SetupCurrentLine (true);
			AddLineBeingProcessed = true;
			PromptForRole (false, true);
		}

		async void DeleteLine()
		{
			Console.WriteLine ("DeleteLine");
			// A script must keep at least one line.
			if (ad.script.lines.Count < 2) {
				await DisplayAlert ("Error", "You cannot delete the last line of a script", "OK");
				return;
			}
			bool result = await DisplayAlert ("Reset", "Are you sure you want to delete the current line?", "Yes", "No");

			if (result) {
				bool insertNewLine = false;
			
				// Lines with Id > 0 are deleted from storage; a line without one is only removed
				// from the in-memory list.
				if (CurLine.Id > 0) {
					ad.script.DeleteLine(CurLine.Id);
				} else {
					insertNewLine = true;
				}
				ad.script.lines.Remove(CurLine);

				// Positions are renumbered so each Pos again equals its list index after the
				// removal.
				UpdateLinePositions (0);
				bLineDeleted = true;
			
				// Renumber, just in case there was an inserted one
				if (insertNewLine) {
					CurLinePos = LineToInsertAfter.Pos;
					if (CurLinePos < 0) {
						CurLinePos = 0;
					}
				}
				// When the last line is deleted the position is clamped, for example from 9 to 8
				// in a script left with 9 lines.
				if (CurLinePos >= ad.script.lines.Count) {
					CurLinePos = ad.script.lines.Count - 1;
				}

				// Bypassing the save keeps the deleted line from being written back.
				SetupCurrentLine (true);
			}
		}

		protected override void OnAppearing()
		{
			base.OnAppearing ();

			// At the first appearance this load does not save, because ScreenHasAppeared is still
			// false.
			SetupCurrentLine ();
			if (AutoAddNewLine) {
				AddLine ();
			}
			ScreenHasAppeared = true;
		}

		protected override void OnDisappearing()
		{
			// Read before the save, because CheckToUpdateScript clears DataChanged.
			bool bDataChanged = DataChanged || bLineDeleted;
			if (OkToSave ()) {
				CheckToUpdateScript ();
			}

			// After a change, the calling page re-runs CheckForSelectedLines over all lines,
			// rebuilds groups and redraws the current group.
			if (ViewPageCalledFrom != null) {
				if (bDataChanged) {
					ad.script.CheckForSelectedLines (0, ad.script.lines.Count - 1);
					ad.script.setupGroups ();
					ViewPageCalledFrom.showCurrentGroup ();
				}
			}
			base.OnDisappearing ();
		}
			

		public override bool OkToLeavePage()
		{
			return OkToSave ();
		}

		EnhancedEditor GetEditor() {
			EnhancedEditor editor = new EnhancedEditor () {  BackgroundColor = Color.White, Text = "",
				HeightRequest = 200, 
				TextColor = Color.Black };
			
			// Every editor raises LineTextHasChanged, which is ignored while SettingUpData is set.
			editor.Text = "  ";
			editor.FontSize = ad.EditLineFontSize;
			editor.FontFamily =  "Helvetica";
			editor.TextChanged +=  LineTextHasChanged;

			Utils.FormatEditor (editor, "");

			return editor;

		}

		void NextLine() {
			Console.WriteLine ("NextLine");
			// In Limited mode, changed dialog blocks navigation and the edits stay in the editor.
			if (!OkToSave ()) {
				return;
			}
			// CurLinePos can reach lines.Count here; SetupCurrentLine clamps it, so on the last
			// line the same line is reloaded.
			if (CurLinePos < ad.script.lines.Count) {
				CurLinePos++;
				SetupCurrentLine ();
			}
		}

		void PrevLine() {
			Console.WriteLine ("PrevLine");
			if (!OkToSave ()) {
				return;
			}
			if (CurLinePos > 0) {
				CurLinePos--;
				SetupCurrentLine ();
			}

		}
		/// <summary>
		/// Only checks; in Limited mode a dialog line whose text differs by Utils.SameDialog is
		/// refused and an alert is shown without waiting for it. Act/scene and direction lines are
		/// not checked.
		/// </summary>
		bool OkToSave() {
			bool ok = true;
			if (ad.EditingLevel == "Limited" && CurLine.LineType == "L") {
				if (!Utils.SameDialog(ActiveEditor.Text, CurLine.Line)) {
					DisplayAlert ("Limited Editing", "Changes affecting dialog are not allowed in licensed script.  Modifications are not saved", "OK");
					ok = false;
				}
			}
			return ok;
		}

		void LineTextHasChanged(object sender, TextChangedEventArgs ev) {
			if (!SettingUpData) {
				Console.WriteLine ("LineTextHasChanged");
				DataChanged = true;
			}
		}
	
		void CheckToUpdateScript() {
			Console.WriteLine ("CheckToUpdateScript");
			if (!ScreenHasAppeared) {
				// do not update if we haven't shown UI (which would show up as null) and we're leaving the
				// program (resign active or something)
				return;
			}
			if (DataChanged) {
				Console.WriteLine ("CheckToUpdateScript: Update Data");
				// The segment, not the stored LineType, decides the type; a dialog line takes the
				// label text as Character, so several roles are saved as, for example, "A, B".
				CurLine.Line = ActiveEditor.Text;
				switch (LineTypeSegment.SelectedSegment) {
				case 0:
						CurLine.LineType = "L";
						CurLine.Character = CharacterLabel.Text;
						break;
				case 1:
						CurLine.LineType = "S";
						CurLine.Character = "ACT_SCENE";
						break;
				case 2:
						CurLine.LineType = "D";
						CurLine.Character = "SD";
						break;
				}
				// A new line goes right after LineToInsertAfter, and CurLinePos moves to it;
				// during navigation this replaces the position the caller just chose.
				if (CurLine.Pos < 0) {
					// Insert
					int pos = LineToInsertAfter.Pos + 1;
					CurLine.Pos = pos;
					ad.script.lines.Insert (pos, CurLine);
					CurLinePos = pos;
					RenumberForAddedLine (CurLinePos);
				}
				ad.script.SaveLineData (CurLine);
			} 
				// DataChanged is cleared even when nothing was saved.
				DataChanged = false;
		}


		/// <summary>
		/// Gives the line at startPos a SequenceNum between its neighbours so stored order stays
		/// correct without renumbering every line.
		/// </summary>
		void RenumberForAddedLine(int startPos) {
			// Call this when the current line doesn't have a sequence number
			UpdateLinePositions(startPos);
				List<LineItem> Lines = ad.script.lines;
				float s1 = 0;
				float s2 = 1.0e08f;

					LineItem pl;
				LineItem l1 = null;
				LineItem l2 = null;
				pl = Lines [startPos];

					if (startPos > 0) {
						l1 = Lines[startPos - 1];
					}

					if (startPos < Lines.Count-1) {
						l2 = Lines[startPos + 1];
					}

				// With no next line the gap above the previous line is 3000; with no previous line
				// the lower bound is 0.
				if (l1 == null && l2 == null) {
					s1 = 0;
					s2 = 1.0e08f;
				} else if (l1 == null) {
					s1 = 0;
					s2 = l2.SequenceNum;
				} else if (l2 == null) {
					s1 = l1.SequenceNum;
					s2 = s1 + 3000;
				} else {
					s1 = l1.SequenceNum;
					s2 = l2.SequenceNum;
				}
				// Examples: neighbours 5000 and 9000 give 6000; last line after 7000 gives 8000;
				// first line before 150 gives 75; a gap of 3 or less resequences the whole script.
				if (s2 - s1 > 2000) {
					pl.SequenceNum = s1 + 1000;
				} else if (s2 - s1 > 160) {
					pl.SequenceNum = s1 + 100;
				} else if (s2 - s1 > 3) {
					pl.SequenceNum = (int)((s1 + s2) / 2);
				} else {
					ad.script.ResequenceLines (true);
				}
			}

		/// <summary>
		/// Every line's Pos is set to its list index, starting from index 0 whatever startPos is.
		/// </summary>
		void UpdateLinePositions(int startPos) {
			if (startPos < 0) {
				// sometimes--if we are at CurLinePos = -1, we want to update the whole file	(insert new line
				startPos = 0;
			}
			for (int i = 0; i < ad.script.lines.Count; i++) {
				LineItem li = ad.script.lines[i];
				if (li.Pos != i) {
					li.Pos = i;
				}
			}
		}

		/// <summary>
		/// Pass true when the current line must not be saved first, as after a delete or when a new
		/// line is shown.
		/// </summary>
		void SetupCurrentLine(bool bypassScriptUpdate = false) {
			if (!bypassScriptUpdate) {
				CheckToUpdateScript ();
			}
			// Clamps positions past the end, for example after NextLine on the last line.
			if (CurLinePos >= ad.script.lines.Count) {
				CurLinePos = ad.script.lines.Count - 1;
			}
			// With CurLinePos -1 the new line already in CurLine is kept.
			if (CurLinePos < 0) {
				// Adding a new line
			} else {
				CurLine = ad.script.lines [CurLinePos];
			}

			if (CurLine.Characters == null) {
				CurLine.Characters = new List<string> ();
			}
			// Taken on each load so CancelChanges restores the roles the line had when shown.
			OriginalCharacters.Clear ();
			OriginalCharacters.AddRange (CurLine.Characters);

			SettingUpData = true;
			// Only dialog lines show a character; act/scene and direction lines leave the label
			// blank.
			CharacterLabel.Text = " ";
			switch (CurLine.LineType) {
			case "S":
					Title = "Act/Scene";
					LineTypeSegment.SelectedSegment = 1;
					break;
			case "D":
				Title = "Directions";
					LineTypeSegment.SelectedSegment = 2;
					break;
			case "L":
				Title = "Line";
				CharacterLabel.Text = CurLine.Character;
					LineTypeSegment.SelectedSegment =0;
					break;
			}
			ActiveEditor.Text = CurLine.Line;
			SettingUpData = false;
			// Loading the controls raised change events, so the line is marked unchanged again
			// here.
			DataChanged = false;
		}
			

		/// <summary>
		/// Runs only for changes made by the user; switching back to Line shows the stored
		/// CurLine.Character, not a role chosen since the load.
		/// </summary>
		void OnLineTypeChanged(object sender, int SegmentIndex)
		{
			if (SettingUpData) {
				return;
			}
			DataChanged = true;
			switch (SegmentIndex) {
			case 1: // Act/Scene
				Title = "Act/Scene";
				CharacterLabel.Text = " ";
				break;
			case 2: // Directions
				Title = "Directions";
				CharacterLabel.Text = " ";
				break;
			case 0: // Line
				Title = "Line";
				CharacterLabel.Text = CurLine.Character;
				break;
			}
		}
	}
}
