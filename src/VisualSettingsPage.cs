/*
 * Builds a settings screen that previews sample script text in a HybridWebView and edits the
 * shared script settings object: font sizes, role position, role separator, highlight color, cue
 * limits and line numbers. The constructor builds two control panels that share one slot under the
 * preview, and the bottom segment control switches which one is visible. Handlers write straight
 * into settings, and the visual ones re-render the preview through showFormattedLines. The
 * settingUpViews flag blocks handlers while setViewValues loads saved values on each appearance.
 * OnDisappearing saves and refreshes the script view only when SettingsChanged was set.
 */
using System;
using System.Collections.Generic;
using Xamarin;
using Xamarin.Forms;

namespace Theatre
{
	public class VisualSettingsPage : ContentPage
	{
		// Setup Two tabs, (Fonts) & (Others)
		HybridWebView HWebView;

		SegmentControl RoleSegControl;
		SegmentControl BottomSegControl;

		RelativeLayout OthersFieldsPanel;
		RelativeLayout FontFieldsPanel;
		RelativeLayout MainPanel;

		//Font stuff
		Slider RoleSlider;
		Slider DialogueSlider;
		Slider DirectionsSlider;

		Label FontTabLabel;
		Label OtherTabLabel;

		// Other view stuff
		Picker SeparatorPicker;
		Picker ColorPicker;
		Stepper CueLinesStepper;
		/// <summary>
		/// Set by the cue-count, limit-cues and line-number handlers; tells OnDisappearing that the
		/// script's groups must be rebuilt, not just redrawn.
		/// </summary>
		bool CueLinesChanged;
		/// <summary>
		/// Captured in OnAppearing and written back in OnDisappearing, so the grouping mode held on
		/// leaving equals the one held on arrival.
		/// </summary>
		int originalGroupingMode;
		Script script;
		ScriptSettings settings;

		/// <summary>
		/// Raised by any setting change, including the first preview render; OnAppearing clears it
		/// after that render so only user edits lead to a save.
		/// </summary>
		public bool SettingsChanged;
		/// <summary>
		/// Sample line markup built once in the constructor; each refresh wraps it in a newly
		/// generated header and footer.
		/// </summary>
		string linesHTML = "";

		/// <summary>
		/// True from construction until the end of the first setViewValues. While true, the
		/// handlers and showFormattedLines return early, so loading values into the controls cannot
		/// write back to settings or mark them changed.
		/// </summary>
		bool settingUpViews = true;

		AppData ad = AppData.Instance;

		CheckBox CbxLimitCues, CbxShowLineNums;

		Label LblCueCount;
		StackLayout CueStepperLayout;
		/// <summary>
		/// Set per platform in the constructor before BuildMainPanel reads it.
		/// </summary>
		int HeightBottomBar = 40;
		/// <summary>
		/// Starts at 20 and is raised by AddRowToPanel to the bottom of the lowest row added; with
		/// rows 0 to 3 it ends at 10 + 3*38 + 38 = 162.
		/// </summary>
		int HeightToolGroup = 20;

		/// <summary>
		/// The same LineItem is mutated between calls, which works because each call's HTML is
		/// appended to linesHTML before the next change. The three samples are an unselected role
		/// line, a selected role line and a stage direction of type "D", joined by newlines.
		/// </summary>
		void BuildSampleLines()
		{
			// Build up some sample lines
			var item = new LineItem();
			item.Character = "Role";
			item.LineType = "L";
			item.Line = "This is dialog that is displayed for a (non selected) role.";
			item.Selected = false;
			item.PageNum = "";
			item.Column = -1;
			linesHTML += script.getHtmlForLinePos(item, -1);

			item.Character = "Selected Role";
			item.Line = "This is dialog that is displayed for a role that you have (currently) selected as yours.";
			item.Selected = true;
			linesHTML += "\n" + script.getHtmlForLinePos(item, -1);

			item.Character = "N/A";
			item.LineType = "D";
			item.Line = "These are Stage Directions,  Not intended to be spoken. They are usually italicized.";
			item.Selected = false;
			linesHTML += "\n" + script.getHtmlForLinePos(item, -1);
		}

		/// <summary>
		/// Order matters here: BuildSampleLines needs script, and both Build*View calls must run
		/// before BuildMainPanel, because the panels must exist and HeightToolGroup must hold its
		/// final row height when the main layout captures it as a constant.
		/// </summary>
		public VisualSettingsPage()
		{
			settingUpViews = true; // So views won't generate any events when we set them initially
			script = ad.script;
			settings = script.settings;

			BuildSampleLines();
			this.Title = "View Settings";
			HWebView = new HybridWebView { HeightRequest = 150 };

			BuildFontsView();
			BuildOtherFieldsView();
			// The Text panel starts visible to match segment 0 of the bottom control.
			FontFieldsPanel.IsVisible = true;
			OthersFieldsPanel.IsVisible = false;

			BottomSegControl = new SegmentControl();
			BottomSegControl.TintColor = App.ClrSegmentSelBackground;
			BottomSegControl.BgColor = App.ClrSegmentSelText;
			BottomSegControl.AddSegment("Text", "");
			BottomSegControl.AddSegment("Others", "");

			// iOS uses a 30-point bar and other platforms use 42; the HeightRequest assignment
			// after this block applies whichever was chosen.
			if (Device.OS == TargetPlatform.iOS)
			{
				HeightBottomBar = 30;
			}
			else
			{
				HeightBottomBar = 42;
				BottomSegControl.HeightRequest = 42;
			}

			BottomSegControl.HeightRequest = HeightBottomBar;

			BottomSegControl.SelectedSegmentChanged += OnBottomSegControlSegmentChanged;

			BuildMainPanel();

			// No preview is rendered yet, because settingUpViews is still true; the first render
			// happens in OnAppearing.
			Content = MainPanel;
		}

		/// <summary>
		/// Stacks the preview, the tool panels and the bottom bar. The web view is inset one point
		/// and takes the parent's height minus HeightToolGroup and HeightBottomBar; for example, a
		/// 600-high page on iOS gives 600 - 162 - 30 = 408 for the preview.
		/// </summary>
		void BuildMainPanel()
		{
			MainPanel = new RelativeLayout { BackgroundColor = App.ClrGroupBackground };
			MainPanel.Children.Add(HWebView,
				Constraint.Constant(1),
				Constraint.Constant(1),
				Constraint.RelativeToParent((p) => { return p.Width - 2; }),
				Constraint.RelativeToParent((p) => { return p.Height - HeightToolGroup - HeightBottomBar; }));

			MainPanel.Children.Add(FontFieldsPanel,
				Constraint.RelativeToView(HWebView, (r, v) => { return v.X; }),
				Constraint.RelativeToView(HWebView, (r, v) => { return v.Y + v.Height; }),
				Constraint.RelativeToView(HWebView, (r, v) => { return v.Width; }),
				Constraint.Constant(HeightToolGroup));

			// Uses the same frame as FontFieldsPanel; only the IsVisible toggling keeps one of the
			// two hidden.
			MainPanel.Children.Add(OthersFieldsPanel,
				Constraint.RelativeToView(HWebView, (r, v) => { return v.X; }),
				Constraint.RelativeToView(HWebView, (r, v) => { return v.Y + v.Height; }),
				Constraint.RelativeToView(HWebView, (r, v) => { return v.Width; }),
				Constraint.Constant(HeightToolGroup));

			// Anchored directly under FontFieldsPanel, which shares its frame with
			// OthersFieldsPanel, so the bar stays in place whichever tab is showing.
			MainPanel.Children.Add(BottomSegControl,
				Constraint.RelativeToView(HWebView, (r, v) => { return v.X; }),
				Constraint.RelativeToView(FontFieldsPanel, (r, v) => { return v.Y + v.Height; }),
				Constraint.RelativeToView(HWebView, (r, v) => { return v.Width; }),
				Constraint.Constant(HeightBottomBar));
		}

		void BuildFontsView()
		{
			FontFieldsPanel = new RelativeLayout { WidthRequest = 100, HeightRequest = 100, BackgroundColor = App.ClrGroupBackground };
			RoleSegControl = new SegmentControl();
			if (Device.OS == TargetPlatform.iOS)
				RoleSegControl.HeightRequest = 30;
			else
				RoleSegControl.HeightRequest = 42;

			RoleSegControl.TintColor = App.ClrSegmentSelBackground;
			RoleSegControl.BgColor = App.ClrSegmentSelText;
			RoleSegControl.AddSegment("Left", "");
			RoleSegControl.AddSegment("Top 1", "");
			RoleSegControl.AddSegment("Top 2", "");

			RoleSegControl.SelectedSegmentChanged += OnHandleSelectedSegmentChanged;

			// Range 1 to 36 with a starting value of 2; setViewValues replaces the value with the
			// saved size.
			RoleSlider = new Slider(1, 36, 2);
			if (Device.OS == TargetPlatform.Android)
			{
				RoleSlider.ThumbColor = App.ClrSliderThumb;
			}
			RoleSlider.MinimumTrackColor = App.ClrSliderLeftBar;
			RoleSlider.MaximumTrackColor = App.ClrSliderRightBar;
			RoleSlider.ValueChanged += OnFontChangeRole;

			DialogueSlider = new Slider(1, 36, 2);
			DialogueSlider.ValueChanged += OnFontChangeDialog;
			if (Device.OS == TargetPlatform.Android)
			{
				DialogueSlider.ThumbColor = App.ClrSliderThumb;
			}
			DialogueSlider.MinimumTrackColor = App.ClrSliderLeftBar;
			DialogueSlider.MaximumTrackColor = App.ClrSliderRightBar;

			DirectionsSlider = new Slider(1, 36, 2);
			DirectionsSlider.ValueChanged += OnFontChangeDirections;
			if (Device.OS == TargetPlatform.Android)
			{
				DirectionsSlider.ThumbColor = App.ClrSliderThumb;
			}
			DirectionsSlider.MinimumTrackColor = App.ClrSliderLeftBar;
			DirectionsSlider.MaximumTrackColor = App.ClrSliderRightBar;

			// Caps the control column of the font rows at 260 wide.
			int maxWidth = 260;
			AddRowToPanel(FontFieldsPanel, 0, 0, maxWidth, new Label { Text = "Role Position" }, RoleSegControl);
			AddRowToPanel(FontFieldsPanel, 1, 0, maxWidth, new Label { Text = "Role" }, RoleSlider);
			AddRowToPanel(FontFieldsPanel, 2, 0, maxWidth, new Label { Text = "Dialogue" }, DialogueSlider);
			AddRowToPanel(FontFieldsPanel, 3, 0, maxWidth, new Label { Text = "Directions" }, DirectionsSlider);

			ad.AddGroupSeperater(FontFieldsPanel);
		}

		void BuildOtherFieldsView()
		{
			OthersFieldsPanel = new RelativeLayout { WidthRequest = 100, HeightRequest = 100, BackgroundColor = App.ClrGroupBackground };

			// Pick the Role Separator
			SeparatorPicker = new Picker { Title = "Separator" };
			if (Device.OS == TargetPlatform.Android)
				SeparatorPicker.BackgroundColor = App.MenuBackGround;

			SeparatorPicker.Items.Add("Colon :");
			SeparatorPicker.Items.Add("Dash -");
			SeparatorPicker.Items.Add("Period .");
			SeparatorPicker.Items.Add("Blank");
			SeparatorPicker.SelectedIndexChanged += OnSeparatorPickerSelectedIndexChanged;

			bool hasPageNumbers = ad.script.HasPageNumbers;

			// Cue Lines
			CueLinesStepper = new Stepper { Minimum = 0, Maximum = 30, Increment = 1 };
			CueLinesStepper.ValueChanged += OnCueLinesStepperValueChanged;

			DoColorPicker();
			if (Device.OS == TargetPlatform.Android)
				ColorPicker.BackgroundColor = App.MenuBackGround;

			// Limit Cues
			CbxLimitCues = new CheckBox
			{
				Text = " Limit Cues",
				WidthRequest = 200,
				HorizontalOptions = LayoutOptions.Start,
				Padding = new Thickness(10, 0, 0, 0)
			};

			// Checkbox changes arrive through this callback rather than an event, and the handler
			// still honours settingUpViews.
			CbxLimitCues.SetCheckedAction(LimitCueLinesWasClicked);

			LblCueCount = new Label
			{
				Text = "N/A", VerticalOptions = LayoutOptions.CenterAndExpand,
				Margin = new Thickness(3, 0, 0, 0)
			};
			CueStepperLayout = new StackLayout
			{
				Padding = new Thickness(1, 0, 0, 0),
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.StartAndExpand,
				Children = {CueLinesStepper, LblCueCount}
			};


			// Show Line Numbers
			CbxShowLineNums = new CheckBox
			{
				Text = " Show Line numbers",
				WidthRequest = 200,
				HorizontalOptions = LayoutOptions.Start,
				Padding = new Thickness(10, 0, 0, 0)
			};

			CbxShowLineNums.SetCheckedAction(ShowLineNumsWasClicked);

			// Now Put everything in their place.
			AddRowToPanel(OthersFieldsPanel, 0, -4, 100, new Label { Text = "Role Separator" }, SeparatorPicker);
			AddRowToPanel(OthersFieldsPanel, 1, -4, 100, new Label { Text = "Highlight Color" }, ColorPicker);
			// Offset -3 lines the stepper up with the checkbox text; a maxWidth of -1 disables the
			// width cap.
			AddRowToPanel(OthersFieldsPanel, 2, -3, -1, CbxLimitCues, CueStepperLayout);
			// A null second view adds only the checkbox, but the row still raises HeightToolGroup.
			AddRowToPanel(OthersFieldsPanel, 3, 0, -1, CbxShowLineNums, null);
			ad.AddGroupSeperater(OthersFieldsPanel);
		}

		/// <summary>
		/// Places v1 at x=5 and v2 at x=140 on the given row, with rows 38 high starting at y=10,
		/// and grows HeightToolGroup to cover the row. field2OffsetY shifts v2 vertically, and v2's
		/// width follows the parent.
		/// </summary>
		void AddRowToPanel(RelativeLayout rel, int row, int field2OffsetY, int maxWidth, View v1, View v2)
		{
			int column2x;
			int rowHeight = 38;
			int firstY = 10;

			// On Android, sliders are pushed down 10 and segment controls up 6, on top of the
			// caller's offset.
			if ((Device.RuntimePlatform == Device.Android) && (v2 != null))
			{
				if (v2 is Slider)
					field2OffsetY += 10;

				if (v2 is SegmentControl)
					field2OffsetY -= 6;
			}

			column2x = 140;
			// For example, row 2 gives y = 10 + 2*38 = 86 and bottom = 124.
			int y = firstY + (row * rowHeight);
			int bottom = y + rowHeight;

			if (HeightToolGroup < bottom)
				HeightToolGroup = bottom;

			if (v1 != null)
			{
				rel.Children.Add(v1,
					Constraint.Constant(5),
					Constraint.Constant(y));
			}

			if (v2 != null)
			{
				rel.Children.Add(v2,
					Constraint.Constant(column2x),
					Constraint.Constant(y + field2OffsetY),
					Constraint.RelativeToParent((p) =>
					{
						// Recomputed on each layout. A 400-wide panel gives 400 - 140 - 3 = 257,
						// which is clamped to 100 for the Others rows and left at 257 under the
						// 260 cap of the font rows. A maxWidth of 1 or less means no cap.
						int width = (int) p.Width - column2x - 3;
						if ((maxWidth > 1) && (width > maxWidth))
						{
							width = maxWidth;
						}

						return width;
					})
				);
			}
		}

		/// <summary>
		/// Re-renders the preview after a setting change and flags the page as changed.
		/// script.setupHeaderAndFooter is called each time, while the sample line markup is reused
		/// as built.
		/// </summary>
		void showFormattedLines()
		{
			if (settingUpViews)
				return;

			script.setupHeaderAndFooter();
			string htmlSource = script.htmlHeader + linesHTML + script.htmlFooter;
			HWebView.Source = new HtmlWebViewSource { Html = htmlSource };
			SettingsChanged = true;
		}

		/// <summary>
		/// setViewValues must run before showFormattedLines because it clears settingUpViews. The
		/// flags are reset afterwards so the initial render itself does not count as an edit.
		/// </summary>
		protected override void OnAppearing()
		{
			base.OnAppearing();
			originalGroupingMode = settings.groupingMode;

			setViewValues();
			showFormattedLines();
			SettingsChanged = false;
			CueLinesChanged = false;
		}

		protected override void OnDisappearing()
		{
			Console.WriteLine("View setting disappear");
			// Restore to original setting.
			settings.groupingMode = originalGroupingMode;

			// If nothing changed, nothing is saved and the script view is left alone.
			if (SettingsChanged)
			{
				script.settings.SettingsHaveChanged = true;
				script.SaveSettings();
				if (ad.viewPage != null)
				{
					// Groups are rebuilt only after cue-count, cue-limit or line-number edits;
					// other edits just redraw the current group.
					if (CueLinesChanged)
					{
						ad.script.setupGroups();
					}
					ad.viewPage.showCurrentGroup();
				}
			}

			base.OnDisappearing();
		}

		/// <summary>
		/// Index 0 is the Text tab; any other index shows Others.
		/// </summary>
		private void OnBottomSegControlSegmentChanged(object sender, int SegmentIndex)
		{
			if (SegmentIndex == 0)
			{
				FontFieldsPanel.IsVisible = true;
				OthersFieldsPanel.IsVisible = false;
			}
			else
			{
				FontFieldsPanel.IsVisible = false;
				OthersFieldsPanel.IsVisible = true;
			}
		}

		/// <summary>
		/// Maps the role position segment: 0 gives "L" with role on left, 1 gives "T1" with role
		/// not on left, and any other index gives "T2" with ShowRoleOnLeft set true.
		/// </summary>
		private void OnHandleSelectedSegmentChanged(object sender, int SegmentIndex)
		{
			if (settingUpViews)
				return;

			if (SegmentIndex == 0)
			{
				settings.ShowRoleOnLeft = true;
				settings.ViewDisplayType = "L";
				Console.WriteLine("Show role left");
			}
			else if (SegmentIndex == 1)
			{
				Console.WriteLine("Show role top 1");
				settings.ShowRoleOnLeft = false;
				settings.ViewDisplayType = "T1";
			}
			else
			{
				settings.ViewDisplayType = "T2";
				settings.ShowRoleOnLeft = true;
			}

			showFormattedLines();
		}

		void OnFontChangeRole(object sender, ValueChangedEventArgs e)
		{
			if (settingUpViews)
				return;

			// Adding 0.5 before truncating rounds to the nearest size, so 12.6 becomes 13 and 12.4
			// becomes 12. Only a change in the rounded size triggers a re-render, so dragging
			// within one size does nothing.
			var value = (int) (e.NewValue + 0.5);
			if (value != settings.fontSizeRole)
			{
				settings.fontSizeRole = value;
				showFormattedLines();
			}
		}

		void OnFontChangeDirections(object sender, ValueChangedEventArgs e)
		{
			if (settingUpViews)
				return;

			var value = (int) (e.NewValue + 0.5);
			if (value != settings.fontSizeStageDirections)
			{
				settings.fontSizeStageDirections = value;
				showFormattedLines();
			}
		}

		void OnFontChangeDialog(object sender, ValueChangedEventArgs e)
		{
			if (settingUpViews)
				return;

			var value = (int) (e.NewValue + 0.5);
			if (value != settings.fontSizeLine)
			{
				settings.fontSizeLine = value;
				showFormattedLines();
			}
		}

		/// <summary>
		/// The label reads "to N line", made plural unless N is 1, as in "to 3 lines".
		/// </summary>
		void ShowCueLinesLabel()
		{
			var txt = settings.NumCueLinesToShow.ToString() + " Cue";
			if (settings.NumCueLinesToShow != 1)
				txt += "s";

			txt += " ";

			txt = String.Format("to {0} line", settings.NumCueLinesToShow);
			if (settings.NumCueLinesToShow != 1)
				txt += "s";

			LblCueCount.Text = txt;
		}

		/// <summary>
		/// The stepper runs 0 to 30 in steps of 1, so the int cast is exact. Changes are flagged
		/// directly because cue settings do not re-render the preview.
		/// </summary>
		void OnCueLinesStepperValueChanged(object sender, ValueChangedEventArgs e)
		{
			if (settingUpViews)
				return;

			SettingsChanged = true;
			CueLinesChanged = true;
			settings.NumCueLinesToShow = (int) e.NewValue;
			ShowCueLinesLabel();
		}

		void ShowLimitCueValues()
		{
			CueStepperLayout.IsVisible = settings.LimitCueLines;
		}

		/// <summary>
		/// Like the cue handlers, this flags changes directly and leaves the preview as is; the cue
		/// flag makes OnDisappearing rebuild groups.
		/// </summary>
		private void ShowLineNumsWasClicked(bool val)
		{
			if (settingUpViews)
				return;
			SettingsChanged = true;
			CueLinesChanged = true;
			ad.script.settings.ShowLineNumbers = val;
		}

		/// <summary>
		/// Also shows or hides the stepper row to match the new value.
		/// </summary>
		private void LimitCueLinesWasClicked(bool val)
		{
			if (settingUpViews)
				return;
			SettingsChanged = true;
			CueLinesChanged = true;
			ad.script.settings.LimitCueLines = val;
			ShowLimitCueValues();
		}


		/// <summary>
		/// Index 3 ("Blank") stores a single space. An index outside 0 to 3 leaves roleSuffix
		/// unchanged but still re-renders.
		/// </summary>
		void OnSeparatorPickerSelectedIndexChanged(object sender, System.EventArgs e)
		{
			int index = SeparatorPicker.SelectedIndex;

			if (settingUpViews)
				return;

			if (index == 0)
				settings.roleSuffix = ":";
			else if (index == 1)
				settings.roleSuffix = "-";
			else if (index == 2)
				settings.roleSuffix = ".";
			else if (index == 3)
				settings.roleSuffix = " ";

			showFormattedLines();
		}

		void DoColorPicker()
		{
			ColorPicker = new Picker();
			// The insertion order here fixes the picker indexes that setViewValues hard-codes
			// (Yellow 0 through Teal 12), so the two lists must be changed together.
			Dictionary<string, Color> colorNames = new Dictionary<string, Color>()
			{
				{"Yellow", Color.Yellow},
				{"Aqua", Color.Aqua},
				{"Lime", Color.Lime},
				{"Silver", Color.Silver},
				{"Gray", Color.Gray},
				{"Olive", Color.Olive},
				{"Green", Color.Green},
				{"Maroon", Color.Maroon},
				{"Blue", Color.Blue},
				{"Navy", Color.Navy},
				{"Purple", Color.Purple},
				{"Red", Color.Red},
				{"Teal", Color.Teal}
			};

			foreach (string key in colorNames.Keys)
			{
				ColorPicker.Items.Add(key);
			}

			ColorPicker.SelectedIndexChanged += (object sender, EventArgs args) =>
			{
				if (settingUpViews)
					return;

				// With no selection (-1), the stored color is kept, but the preview is still
				// refreshed.
				if (ColorPicker.SelectedIndex != -1)
				{
					var colorName = ColorPicker.Items[ColorPicker.SelectedIndex];
					settings.selectedColorBG = colorName;
				}

				showFormattedLines();
			};
		}

		/// <summary>
		/// Loads settings into the controls while settingUpViews suppresses the handlers, then
		/// clears the flag; this is the only place the flag becomes false.
		/// </summary>
		void setViewValues()
		{
			settingUpViews = true;

			RoleSlider.Value = settings.fontSizeRole;
			DialogueSlider.Value = settings.fontSizeLine;
			DirectionsSlider.Value = settings.fontSizeStageDirections;
			RoleSegControl.SelectedSegment = settings.ShowRoleOnLeft ? 0 : 1;

			// The display type decides the final segment, and any unknown value falls back to 0
			// ("Left").
			switch (settings.ViewDisplayType)
			{
				case "L":
					RoleSegControl.SelectedSegment = 0;
					break;
				case "T1":
					RoleSegControl.SelectedSegment = 1;
					break;
				case "T2":
					RoleSegControl.SelectedSegment = 2;
					break;
				default:
					RoleSegControl.SelectedSegment = 0;
					break;
			}

			CueLinesStepper.Value = settings.NumCueLinesToShow;
			CbxShowLineNums.IsChecked = settings.ShowLineNumbers;
			CbxLimitCues.IsChecked = settings.LimitCueLines;

			// Called here because the checkbox callbacks return early during loading, so the
			// stepper visibility and label would otherwise not match the settings.
			ShowLimitCueValues();
			ShowCueLinesLabel();

			// A stored color name not in this list leaves the picker's selection as it was, which
			// is no selection on the first load.
			switch (settings.selectedColorBG)
			{
				case "Yellow":
					ColorPicker.SelectedIndex = 0;
					break;
				case "Aqua":
					ColorPicker.SelectedIndex = 1;
					break;
				case "Lime":
					ColorPicker.SelectedIndex = 2;
					break;
				case "Silver":
					ColorPicker.SelectedIndex = 3;
					break;
				case "Gray":
					ColorPicker.SelectedIndex = 4;
					break;
				case "Olive":
					ColorPicker.SelectedIndex = 5;
					break;
				case "Green":
					ColorPicker.SelectedIndex = 6;
					break;
				case "Maroon":
					ColorPicker.SelectedIndex = 7;
					break;
				case "Blue":
					ColorPicker.SelectedIndex = 8;
					break;
				case "Navy":
					ColorPicker.SelectedIndex = 9;
					break;
				case "Purple":
					ColorPicker.SelectedIndex = 10;
					break;
				case "Red":
					ColorPicker.SelectedIndex = 11;
					break;
				case "Teal":
					ColorPicker.SelectedIndex = 12;
					break;
			}

			// Any value other than ":", "-" or "." selects "Blank".
			switch (settings.roleSuffix)
			{
				case ":":
					SeparatorPicker.SelectedIndex = 0;
					break;
				case "-":
					SeparatorPicker.SelectedIndex = 1;
					break;
				case ".":
					SeparatorPicker.SelectedIndex = 2;
					break;
				default:
					SeparatorPicker.SelectedIndex = 3;
					break;
			}

			settingUpViews = false;
		}
	}
}
