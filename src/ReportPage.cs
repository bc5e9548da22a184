/*
 * Lets the user set options for and produce PDF reports for the current production: a blocking
 * script, a to-do list, a props list, a sign-in sheet and two miscellaneous reports. The
 * constructor builds one RelativeLayout per tab. GetSettings then fills their controls from the
 * JSON-stored PdfReportSettings, and the bottom tab strip swaps which layout the scroll view
 * shows. Each Generate button calls SaveSettings, which copies the controls back into
 * ReportSettings and persists them. It then picks an output path, feeds captions and data from the
 * AppData singleton to a report object, and opens the result with ShowPDF.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace Theatre
{
	/// <summary>
	/// Controls are created by the Build*Layout methods, and GetSettings and SaveSettings read and
	/// write them by field, so every field below must exist before either runs.
	/// </summary>
	public class ReportPage : RightMenuWithPopupsPage
	{
		/// <summary>
		/// Shared application state; it supplies the production, script, master data, script title,
		/// script id and base path used by every report.
		/// </summary>
		AppData ad = AppData.Instance; //singleton

		/// <summary>
		/// X position where the label column ends; controls start at this value plus DataOffset, so
		/// with the defaults a control's left edge is 110 + 5 = 115.
		/// </summary>
		int HorzLabelEndPos = 110;
		int DataOffset = 5;

		// Script data
		ProductionData Pd;
		/// <summary>
		/// Script whose lines and stage list feed the reports and whose settings object stores the
		/// serialized report options.
		/// </summary>
		Script sd;

		// Report data
		MasterData Md;

		// Layouts
		RelativeLayout LayoutScript;
		RelativeLayout LayoutToDo;
		RelativeLayout LayoutProps;
		RelativeLayout LayoutSignIn;
		RelativeLayout LayoutMisc;
		/// <summary>
		/// Layout currently shown in the scroll view; OnTabsChanged assigns it from the selected
		/// tab index.
		/// </summary>
		RelativeLayout LayoutCurrent;
		RelativeLayout LayoutMain;
		/// <summary>
		/// Holds exactly one tab layout at a time; the others stay alive in their fields, so their
		/// control values survive tab switches.
		/// </summary>
		ScrollView ScrolledLayout;

		// Option tabs
		SegmentControl TabsSegment;

		// Script components
		CheckBox CBoxScriptActorPersp;
		CheckBox CBoxScriptRehNumbers;
		CheckBox CBoxScriptBookPageNums;
		CheckBox CBoxScriptPrivateNotes;

		// Props components
		CheckBox CBoxPropsSelectGet;
		CheckBox CBoxPropsSelectBuy;
		CheckBox CBoxPropsSelectMake;
		CheckBox CBoxPropsShowScenes;
		CheckBox CBoxPropsShowComments;

		// SignIn header options
		CheckBox CBoxSignInHeaderDate;
		CheckBox CBoxSignInHeaderTime;
		CheckBox CBoxSignInHeaderTask;

		Entry EditToDoTheatre;
		Entry EditToDoTitle;
		Entry EditPropsTheatre;
		Entry EditPropsTitle;
		Entry EditSignInTheatre;
		Entry EditSignInTitle;
		Entry EditSignInFooter;

		SegmentControl SegScriptRolePosition;
		SegmentControl SegToDoOrientation;
		SegmentControl SegToDoStatus;
		SegmentControl SegPropsOrientation;
		SegmentControl SegPropsSort;
		SegmentControl SegSignInOrientation;

		DatePicker DatePickSignInBegin;
		DatePicker DatePickSignInEnd;

		// Settings
		PdfReportSettings ReportSettings;
		/// <summary>
		/// Shows progress text posted by ShowScriptStatus while a script is generated; it is
		/// blanked whenever the Script tab is selected.
		/// </summary>
		Label LabelScriptStatus;


		/// <summary>
		/// Order matters here: the layouts must be built before GetSettings writes saved values
		/// into their controls, and ReportSettings must be set before its CurrentTabPosition is
		/// read at the end.
		/// </summary>
		public ReportPage()
		{			
			Pd = ad.Performance;
			sd = ad.script;
			Md = ad.Master;

			Title = "Reports";

			// Segment indices 0 to 4 here must match the cases in OnTabsChanged; adding a tab
			// means adding a case there too.
			TabsSegment = new SegmentControl();
			TabsSegment.TintColor = App.ClrSegmentSelBackground;
			TabsSegment.BgColor = App.ClrSegmentSelText;
			TabsSegment.AddSegment("Script", "");
			TabsSegment.AddSegment("To Do", "");
			TabsSegment.AddSegment("Props", "");
			TabsSegment.AddSegment("Sign In", "");
			TabsSegment.AddSegment("Miscellaneous", "");
			TabsSegment.SelectedSegment = 0;
			TabsSegment.SelectedSegmentChanged += OnTabsChanged;

			BuildScriptLayout();
			BuildToDoLayout();
			BuildPropsLayout();
			BuildSignInLayout();
			BuildMiscLayout();
			GetSettings();

			// Initial content only; the OnTabsChanged call at the end of the constructor replaces
			// it with the saved tab's layout.
			ScrolledLayout = new ScrollView
			{
				Content = LayoutProps
			};

			LayoutMain = new
			RelativeLayout
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			// The tab strip is pinned to the bottom 40 units; on a 600-unit-tall parent it sits at
			// y = 560 with height 40.
			LayoutMain.Children.Add(
				TabsSegment,
				Constraint.Constant(0),
				Constraint.RelativeToParent((parent) => { return parent.Height - 40; }),
				Constraint.RelativeToParent((parent) => { return parent.Width; }),
				Constraint.Constant(40)
			);
			// The scroll view fills the area above the strip, with height parent height minus 40,
			// so the two never overlap.
			LayoutMain.Children.Add(
				ScrolledLayout,
				Constraint.Constant(0),
				Constraint.Constant(0),
				Constraint.RelativeToParent((parent) => { return parent.Width; }),
				Constraint.RelativeToParent((parent) => { return parent.Height - 40; })
			);

			SetupPageTips("H_Reports.htm");

			DetailArea = LayoutMain;

			// Fallback layout; it stays in place only when the saved tab index is outside 0 to 4,
			// since OnTabsChanged has no case for such values.
			LayoutCurrent = LayoutSignIn;
			// Restores the last used tab. Calling OnTabsChanged directly makes the layout swap
			// happen here without relying on the selection setter to raise the event.
			TabsSegment.SelectedSegment = ReportSettings.CurrentTabPosition;
			OnTabsChanged(null, ReportSettings.CurrentTabPosition);
		}

		//----------------------------------------------
		//----------- User Interface -------------------
		//----------------------------------------------

		void ShowCurrentTab()
		{
			// Swapping Content is the whole tab switch; nothing is rebuilt.
			ScrolledLayout.Content = LayoutCurrent;
		}

		// Construct a segment control with horizontal elements
		SegmentControl MakeSegControl(string val1, string val2, string val3="", string style="")
		{
			// Two segments are always added and a third only when val3 is not empty, so two-option
			// controls yield indices 0 and 1 only.
			var ctrl = new SegmentControl();
			ctrl.TintColor = App.ClrSegmentSelBackground;
			ctrl.BgColor = App.ClrSegmentSelText;
			ctrl.AddSegment(val1, style);
			ctrl.AddSegment(val2, style);
			if (val3 != "")
			{
				ctrl.AddSegment(val3, style);
			}
			return ctrl;
		}


		// Add label at top
		void AddOptionsHeader(RelativeLayout rl, int y, string title)
		{
			var label = new Label()
			{ 
				HorizontalTextAlignment = TextAlignment.Center, 
				VerticalTextAlignment = TextAlignment.Center, 
				TextColor = App.MenuBackGround, 
				Text = title,
			};
			label.FontSize = 20;
			// The header spans the full parent width at the given y; the null height constraint
			// lets the label size itself.
			rl.Children.Add(
				label,
				Constraint.Constant(0),
				Constraint.Constant(y),
				Constraint.RelativeToParent((parent) => { return parent.Width; }),
				null
			);

		}

		// Function to create a label for options
		Label MakeOptionLabel(string title)
		{
			// Text is right-aligned so it ends at the column boundary, and ": " is appended; for
			// example "Theatre" becomes "Theatre: ".
			var label = new Label()
			{
				HorizontalTextAlignment = TextAlignment.End,
				VerticalTextAlignment = TextAlignment.Center,
				TextColor = App.ClrText,
				Text = title + ": ",
			};
			return label;
		}

		/// <summary>
		/// Places one option row: an optional right-aligned label in the column from 0 to
		/// column1End, the control at column1End + DataOffset, and an optional second label and
		/// control at pos2 and pos3 beyond that. yOffset shifts only the controls relative to the
		/// label row.
		/// </summary>
		void AddOptionPair(RelativeLayout rl, int y, int yOffset, String title, View vwCtrl, String title2 = "", int pos2 = 0, View vwCtrl2 = null, int pos3 = 0, int column1Width = 0)
		{
			int column1End = HorzLabelEndPos;
			// A positive column1Width replaces the default label column; the Miscellaneous tab
			// passes 200, which puts its buttons at x = 205.
			if (column1Width > 0)
			{
				column1End = column1Width;
			}
			Label label;

			// An empty title adds no label but still places the control; this stacks checkboxes
			// under a single group label.
			if (title != "")
			{
				label = MakeOptionLabel(title);
				rl.Children.Add(label, Constraint.Constant(0), Constraint.Constant(y), Constraint.Constant(column1End), null);
			}

			// Mitigate difference in control alignment for Android.
			if (Device.OS == TargetPlatform.Android)
			{
				// Android shifts every control up 2 more units, date pickers a further 6 and
				// buttons a further 1. For example a date picker with yOffset -2 ends at -10, and
				// a button with 0 ends at -3.
				yOffset -= 2;
				if (vwCtrl is DatePicker)
				{
					yOffset -= 6;
				}
				if (vwCtrl is Button)
				{
					yOffset -= 1;
				}
			}

			rl.Children.Add(vwCtrl, Constraint.Constant(column1End + DataOffset), Constraint.Constant(y + yOffset), null, null);

			if (title2 != "")
			{
				label = MakeOptionLabel(title2);
				label.HorizontalTextAlignment = TextAlignment.Start;
				rl.Children.Add(label, Constraint.Constant(column1End + DataOffset + pos2), Constraint.Constant(y), null, null);
			}
			// A second control is placed only when one is passed, at the same vertical offset as
			// the first.
			if (vwCtrl2 != null)
			{
				rl.Children.Add(vwCtrl2, Constraint.Constant(column1End + DataOffset + pos3), Constraint.Constant(y + yOffset), null, null);
			}

		}

		//----------------------------------------------
		//----------- Script Layout --------------------
		//----------------------------------------------

		void BuildScriptLayout()
		{
			// Individual options
			CBoxScriptActorPersp = new CheckBox();
			CBoxScriptActorPersp.Text = "Actor Perspective";
			CBoxScriptRehNumbers = new CheckBox();
			CBoxScriptRehNumbers.Text = "Rehearsal Numbers";
			CBoxScriptBookPageNums = new CheckBox();
			CBoxScriptBookPageNums.Text = "Book Page Numbers";
			CBoxScriptPrivateNotes = new CheckBox();
			CBoxScriptPrivateNotes.Text = "Private Notes";
			// Segment index 0, 1 or 2 is mapped by BlockingReport to role position "L", "T1" or
			// "T2".
			SegScriptRolePosition = MakeSegControl("Left", "Top 1", "Top 2");
			SegScriptRolePosition.WidthRequest = 280;

			var btGenerate = new Button
			{ Text = "    Generate Script    ", IsEnabled = true, };
			// BlockingReport is async void, so the command returns as soon as the report's first
			// await is reached.
			btGenerate.Command = new Command(() => {
				Console.WriteLine("test Generic popup");
				BlockingReport();
			});
			Utils.FormatButton(btGenerate, App.TextBackground);


			LayoutScript = new
				RelativeLayout
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};

			AddOptionsHeader(LayoutScript, 5, "Print Script");
			AddOptionPair(LayoutScript, 45, 0, "", CBoxScriptActorPersp);
			AddOptionPair(LayoutScript, 75, 0, "", CBoxScriptRehNumbers);
			AddOptionPair(LayoutScript, 105, 0, "", CBoxScriptBookPageNums);
			// The private-notes checkbox is shown only when at least one note has non-blank text,
			// but BlockingReport reads its IsChecked state either way.
			if (ScriptHasPrivateNotes())
			{
				AddOptionPair(LayoutScript, 135, 0, "", CBoxScriptPrivateNotes);
			}

			AddOptionPair(LayoutScript, 180, -10, "Role Position", SegScriptRolePosition);

			AddOptionPair(LayoutScript, 230, 0, "", btGenerate);

			// The spaces give the label some text before any status arrives.
			LabelScriptStatus = new Label { Text = "   "};
			AddOptionPair(LayoutScript, 280, 0, "", LabelScriptStatus);
		}

		// Determined whether there are any PrivateNotes
		bool ScriptHasPrivateNotes()
		{
			// Returns true at the first note whose trimmed text is non-empty; an empty list or
			// notes of only whitespace give false.
			foreach (var note in Pd.PrivateScriptNotes)
			{
				var noteText = note.PrivateNote.Trim();
				if (noteText != "")
				{
					return true;
				}
			}
			return false;
		}

		//----------------------------------------------
		//---------------- Layout ----------------------
		//----------------------------------------------

		void BuildToDoLayout()
		{

			// Individual options
			EditToDoTheatre = new Entry { WidthRequest = 300 };
			EditToDoTitle = new Entry { WidthRequest = 300 };
			Utils.FormatEntry(EditToDoTheatre);
			Utils.FormatEntry(EditToDoTitle);
			SegToDoOrientation = MakeSegControl("Landscape", "Portrait");
			SegToDoOrientation.WidthRequest = 260;
			// Status indices 0, 1 and 2 become "Open", "Closed" and "All" in GenerateToDoReport.
			SegToDoStatus = MakeSegControl("Open", "Closed", "All");
			SegToDoStatus.WidthRequest = 280;

			var btGenerate = new Button
			{ Text = "      Generate To Do Report      ", IsEnabled = true, };
			btGenerate.Command = new Command(() => {
				Console.WriteLine("Generate To Do Report");
				GenerateToDoReport();
			});
			Utils.FormatButton(btGenerate, App.TextBackground);


			LayoutToDo = new
				RelativeLayout
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};

			AddOptionsHeader(LayoutToDo, 5, "To Do Report");
			AddOptionPair(LayoutToDo, 45, -4, "Theatre", EditToDoTheatre);
			AddOptionPair(LayoutToDo, 95, -4, "Title", EditToDoTitle);
			AddOptionPair(LayoutToDo, 150, -10, "Orientation", SegToDoOrientation);
			AddOptionPair(LayoutToDo, 220, -10, "Status", SegToDoStatus);
			AddOptionPair(LayoutToDo, 300, 0, "", btGenerate);

		}

		//----------------------------------------------
		//-------------- Props Layout ------------------
		//----------------------------------------------

		void BuildPropsLayout()
		{

			// Individual options
			EditPropsTheatre = new Entry { WidthRequest = 300 };
			EditPropsTitle = new Entry { WidthRequest = 300 };
			Utils.FormatEntry(EditPropsTheatre);
			Utils.FormatEntry(EditPropsTitle);
			SegPropsOrientation = MakeSegControl("Landscape", "Portrait");
			SegPropsOrientation.WidthRequest = 260;
			// Sort indices 0, 1 and 2 become the sort keys "Name", "Type" and "HomeLocation" in
			// GeneratePropertyReport.
			SegPropsSort = MakeSegControl("Name", "Type", "Located");
			SegPropsSort.WidthRequest = 280;
			CBoxPropsSelectGet = new CheckBox();
			CBoxPropsSelectGet.Text = "Get";
			CBoxPropsSelectBuy = new CheckBox();
			CBoxPropsSelectBuy.Text = "Buy";
			CBoxPropsSelectMake = new CheckBox();
			CBoxPropsSelectMake.Text = "Make";
			CBoxPropsShowScenes = new CheckBox();
			CBoxPropsShowScenes.Text = "Scenes";
			CBoxPropsShowComments = new CheckBox();
			CBoxPropsShowComments.Text = "Comments";

			var btGenerate = new Button
			{ Text = "      Generate Property Report      ", IsEnabled = true, };
			btGenerate.Command = new Command(() => {
				Console.WriteLine("Generate Property Report");
				GeneratePropertyReport();
			});
			Utils.FormatButton(btGenerate, App.TextBackground);


			LayoutProps = new
				RelativeLayout
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};

			AddOptionsHeader(LayoutProps, 5, "Property Report");
			AddOptionPair(LayoutProps, 45, -4, "Theatre", EditPropsTheatre);
			AddOptionPair(LayoutProps, 95, -4, "Title", EditPropsTitle);
			AddOptionPair(LayoutProps, 150, -10, "Orientation", SegPropsOrientation);
			AddOptionPair(LayoutProps, 210, -10, "Sort By", SegPropsSort);
			// Checkbox rows are 20 units apart, and only the first row in each group carries the
			// group label.
			AddOptionPair(LayoutProps, 264, 0, "Select", CBoxPropsSelectGet);
			AddOptionPair(LayoutProps, 284, 0, "", CBoxPropsSelectBuy);
			AddOptionPair(LayoutProps, 304, 0, "", CBoxPropsSelectMake);
			AddOptionPair(LayoutProps, 340, 0, "Show", CBoxPropsShowScenes);
			AddOptionPair(LayoutProps, 360, 0, "", CBoxPropsShowComments);
			AddOptionPair(LayoutProps, 400, 0, "", btGenerate);

		}

		//----------------------------------------------
		//-------------- SignIn Layout ------------------
		//----------------------------------------------

		void BuildSignInLayout()
		{

			// Individual options
			EditSignInTheatre = new Entry { WidthRequest = 300 };
			EditSignInTitle = new Entry { WidthRequest = 300 };
			EditSignInFooter = new Entry { WidthRequest = 300 };
			Utils.FormatEntry(EditSignInTheatre);
			Utils.FormatEntry(EditSignInTitle);
			Utils.FormatEntry(EditSignInFooter);


			var btGenerate = new Button
			{ Text = "      Generate Sign In Sheet      ", IsEnabled = true, };
			btGenerate.Command = new Command(() => {
				Console.WriteLine("Generate Sign In Sheet");
				GenerateSignInSheet();
			});
			Utils.FormatButton(btGenerate, App.TextBackground);

			// Day pickers
			DatePickSignInBegin = new DatePicker
			{
				Format = "MM/dd/yyyy",
				VerticalOptions = LayoutOptions.CenterAndExpand,
			};
			// Both pickers display MM/dd/yyyy, the same pattern SaveSettings uses when it stores
			// their dates as strings.
			DatePickSignInEnd = new DatePicker
			{
				Format = "MM/dd/yyyy",
				VerticalOptions = LayoutOptions.CenterAndExpand,
			};

			SegSignInOrientation = MakeSegControl("Landscape", "Portrait");
			SegSignInOrientation.WidthRequest = 260;

			CBoxSignInHeaderDate = new CheckBox();
			CBoxSignInHeaderDate.Text = "Date";
			// Date and Time start checked and Task unchecked; GetSettings overwrites all three
			// when saved settings exist.
			CBoxSignInHeaderDate.IsChecked = true;
			CBoxSignInHeaderTime = new CheckBox();
			CBoxSignInHeaderTime.Text = "Time";
			CBoxSignInHeaderTime.IsChecked = true;
			CBoxSignInHeaderTask = new CheckBox();
			CBoxSignInHeaderTask.Text = "Task";


			LayoutSignIn = new
				RelativeLayout
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};

			AddOptionsHeader(LayoutSignIn, 5, "Sign In Sheet");
			AddOptionPair(LayoutSignIn, 45, -4, "Theatre", EditSignInTheatre);
			AddOptionPair(LayoutSignIn, 95, -4, "Title", EditSignInTitle);
			// With the default column the begin picker sits at x = 115, the "to" label at 115 +
			// 130 = 245 and the end picker at 115 + 153 = 268.
			AddOptionPair(LayoutSignIn, 145, -2, "Days", DatePickSignInBegin, "to", 130, DatePickSignInEnd, 153);

			AddOptionPair(LayoutSignIn, 195, -10, "Orientation", SegSignInOrientation);

			AddOptionPair(LayoutSignIn, 244, 0, "Header Shows", CBoxSignInHeaderDate);
			AddOptionPair(LayoutSignIn, 264, 0, "", CBoxSignInHeaderTime);
			AddOptionPair(LayoutSignIn, 284, 0, "", CBoxSignInHeaderTask);
			AddOptionPair(LayoutSignIn, 321, -4, "Footer Note", EditSignInFooter);
			AddOptionPair(LayoutSignIn, 370, 0, "", btGenerate);


		}

		//----------------------------------------------
		//-------------- Miscellaneous Layout ----------
		//----------------------------------------------

		void BuildMiscLayout()
		{
			var btGenerate = new Button
			{ Text = "      Generate Report      ", IsEnabled = true, };
			btGenerate.Command = new Command(() => {
				GenerateRolesByScene();
			});
			Utils.FormatButton(btGenerate, App.TextBackground);


			LayoutMisc = new
				RelativeLayout
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};

			AddOptionsHeader(LayoutMisc, 5, "Miscellaneous Reports");
			// The wider 200-unit label column fits the longer report names, and yOffset -11 lines
			// the buttons up with their labels.
			AddOptionPair(LayoutMisc, 45, -11, "Roles By Scene", btGenerate, "", 0, null, 0, 200);

			var btGenerate2 = new Button
			{ Text = "      Generate Report      ", IsEnabled = true, };
			btGenerate2.Command = new Command(() => {
				GenerateProgramInfo();
			});
			Utils.FormatButton(btGenerate2, App.TextBackground);
			AddOptionPair(LayoutMisc, 85, -11, "Playbill Information", btGenerate2, "", 0, null, 0, 200);
		}


		//----------------------------------------------
		//-------------- Tab Management ----------------
		//----------------------------------------------

		// Handle changes in tab
		void OnTabsChanged(object sender, int SegmentIndex)
		{
			Console.WriteLine("Seg:" + SegmentIndex);
			// An index outside 0 to 4 leaves LayoutCurrent unchanged, but the index is still
			// stored below.
			switch (SegmentIndex)
			{
				case 0:
					LayoutCurrent = LayoutScript;
					// Clears any status left from an earlier script run.
					LabelScriptStatus.Text = "  ";
					break;
				case 1:
					LayoutCurrent = LayoutToDo;
					break;
				case 2:
					LayoutCurrent = LayoutProps;
					break;
				case 3:
					LayoutCurrent = LayoutSignIn;
					break;
				case 4:
					LayoutCurrent = LayoutMisc;
					break;
			}
			// This is stored only in memory; it is persisted the next time SaveSettings runs,
			// which happens during report generation.
			ReportSettings.CurrentTabPosition = SegmentIndex;
			ShowCurrentTab();
		}

		//-----------------------------------------------------
		//---------- Generation Functions ---------------------
		//-----------------------------------------------------

		private void GenerateProgramInfo()
		{
			Console.WriteLine("Playbill Info");
			// Get Values in form
			SaveSettings();
			// Prepare report object
			var targetPath = GetReportOutputPath("ProgramInfo.pdf");
			var report = new ProgramInfoReport();
			report.SetupReport(targetPath);

			// This report takes its theatre caption from the Props tab's theatre setting.
			report.SetupCaptions(ReportSettings.PropsTheatre, "Playbill Information", ad.scriptTitle);
			report.SetupData(sd.lines, Pd.Cast, Md.Contacts);
			report.GenerateProgramInfoReport();
			ShowPDF(targetPath, ad.scriptTitle + " - Playbill Information");
		}

		/// <summary>
		/// Follows the same steps as the other generators: save the form, clear the output path,
		/// set captions and data, generate, then show the PDF.
		/// </summary>
		private void GenerateRolesByScene()
		{
			Console.WriteLine("Print RolesByScene");
			// Get Values in form
			SaveSettings();
			// Prepare report object
			var targetPath = GetReportOutputPath("RolesByScene.pdf");
			var report = new RolesBySceneReport();
			report.SetupReport(targetPath);

			report.SetupCaptions(ReportSettings.PropsTheatre, "Roles By Scene", ad.scriptTitle);
			report.SetupData(sd.lines);
			report.GenerateRoleBySceneReport();
			ShowPDF(targetPath, ad.scriptTitle + " - Roles By Scene");
		}

		/// <summary>
		/// The date range is read back from the string settings that SaveSettings has just written,
		/// not from the pickers.
		/// </summary>
		private void GenerateSignInSheet()
		{
			Console.WriteLine("Print SignSheet");
			// Get Values in form
			SaveSettings();
			// Prepare report object
			var targetPath = GetReportOutputPath("SignIn.pdf");
			var report = new SignInReport();
			report.SetupReport(targetPath);

			report.SetupCaptions(ReportSettings.SignInTheatre, ReportSettings.SignInTitle, ReportSettings.SignInFooter, ad.scriptTitle);

			DateTime dtBegin;
			DateTime dtEnd;

			// A string that cannot be parsed gives new DateTime(), the minimum DateTime value, so
			// the range has no lower limit.
			if (!DateTime.TryParse(ReportSettings.SignInDayBegin, CultureInfo.InvariantCulture, DateTimeStyles.None, out dtBegin))
			{
				dtBegin = new DateTime();
			}
			if (!DateTime.TryParse(ReportSettings.SignInDayEnd, CultureInfo.InvariantCulture, DateTimeStyles.None, out dtEnd))
			{
				dtEnd = new DateTime();
			}
			// An end date before the begin date collapses the range to the begin date; begin 03/10
			// and end 03/05 both become 03/10.
			if (dtEnd < dtBegin)
			{
				dtEnd = dtBegin;
			}

			// Sign In events in range
			var signInDates = Md.CalendarEvents
				.OrderBy((evt) => evt.EvtDateDTime)
				.Where(evt => evt.ProductionId == ad.scriptID
					&& evt.EvtDateDTime >= dtBegin
					&& evt.EvtDateDTime <= dtEnd
					&& evt.IsSignin == "Y");
			// IsSignIn cast members
			var signIns = Pd.Cast.Where(crew => crew.IsSignIn)
				.Select(crew => crew.ContactId.ToString())
				.ToArray();
			// Sorted contacts for members
			var contacts = Md.Contacts
				.OrderBy(cont => cont.LastName)
				.ThenBy(cont => cont.FirstName)
				.Where(cont => signIns.Contains(cont.ContactId));

			// The queries above run only here, when they are turned into lists. Events must belong
			// to the current script id, fall within the inclusive date range and have IsSignin
			// "Y". Contacts are kept when their ContactId matches the string form of a sign-in
			// cast member's ContactId, sorted by last name and then first name.
			report.SetupData(signInDates.ToList(), contacts.ToList(), dtBegin, dtEnd, 
				ReportSettings.SignInOrienation == 0, // Landscape
				ReportSettings.SignInHeaderShowDate,
				ReportSettings.SignInHeaderShowTime,
				ReportSettings.SignInHeaderShowTask
			);
			report.GenerateSignInSheet();
			ShowPDF(targetPath, ad.scriptTitle + " - Sign In Sheet");
		}

		private void GeneratePropertyReport()
		{
			Console.WriteLine("Print Property report");
			// Get Values in form
			SaveSettings();
			// Prepare report object
			var targetPath = GetReportOutputPath("Props.pdf");
			var report = new PropsReport();
			report.SetupReport(targetPath);

			report.SetupCaptions(ReportSettings.PropsTheatre, ReportSettings.PropsTitle, ad.scriptTitle);
			// "Name" covers index 0 and any index without a case below.
			string sort = "Name";
			switch (ReportSettings.PropsSort)
			{
				case 1:
					sort = "Type";
					break;
				case 2:
					sort = "HomeLocation";
					break;
			}
			report.SetupData(Pd.Props, sort,
				ReportSettings.PropsOrientation == 0, // Landscape
				ReportSettings.PropsShowScenes,
				ReportSettings.PropsShowComments,
				ReportSettings.PropsSelectGet,
				ReportSettings.PropsSelectBuy,
				ReportSettings.PropsSelectMake
			);
			report.GeneratePropsReport();
			ShowPDF(targetPath, ad.scriptTitle + " - Props");
		}

		//-----------------------------------------------------
		// generate to do report
		//-----------------------------------------------------
		private void GenerateToDoReport()
		{
			Console.WriteLine("Print To Do");
			// Get Values in form
			SaveSettings();
			// Prepare report object
			var targetPath = GetReportOutputPath("ToDo.pdf");
			var report = new ToDoReport();
			report.SetupReport(targetPath);

			report.SetupCaptions(ReportSettings.ToDoTheatre, ReportSettings.ToDoTitle, ad.scriptTitle);
			// "Open" covers index 0 and any index without a case below.
			string state = "Open";
			switch (ReportSettings.TodoStatus)
			{
				case 1:
					state = "Closed";
					break;
				case 2:
					state = "All";
					break;
			}
			report.SetupData(Pd.ToDoItems, Md.Contacts, 
				ReportSettings.ToDoOrienation == 0, 
				state
			);
			report.GenerateToDoReport();
			ShowPDF(targetPath, ad.scriptTitle + " - To Do");
		}

		//-----------------------------------------------------
		// generate blocking script
		//-----------------------------------------------------
		private async void BlockingReport()
		{
			Console.WriteLine("Blocking Script");
			// Get Values in form
			SaveSettings();
			// Prepare report object
			Pd.AssignBlockingToLines();
			// Pd is prepared by these two calls before its lines and notes reach the report below,
			// so they must stay ahead of SetupData.
			Pd.AssignStagePositions();
			var fullPath = GetReportOutputPath("Script.pdf");
			var report = new ScriptReport();
			var stages = CreateStagesInfo();
			report.SetupReport(fullPath);

			var options = new BlockingOptions();
			options.UseActorPerspective = ReportSettings.ScriptActorPerspective;
			options.UseLineNumbers = ReportSettings.ScriptLineNumbers;
			options.ShowBookPageNumbers = ReportSettings.ScriptBookPageNumbers;
			// Unlike the other options, this one comes straight from the checkbox; SaveSettings
			// does not store it and GetSettings does not restore it.
			options.ShowPrivateNotes = CBoxScriptPrivateNotes.IsChecked;

			string rolePos = "L";
			// Index 0 or any index without a case keeps "L".
			switch (ReportSettings.ScriptRolePosition)
			{
				case 1:
					rolePos = "T1";
					break;
				case 2:
					rolePos = "T2";
					break;
			}
			options.RolePostion = rolePos;

			// ShowScriptStatus is passed as a callback so the report can post progress text to the
			// status label while it runs.
			report.SetupData(sd.lines, stages, Pd.PrivateScriptNotes, fullPath, ad.scriptTitle, Pd.ScriptUsage, ShowScriptStatus, options);
			// Awaiting generation means ShowPDF opens the file only after the script has been
			// written.
			await report.GenerateScript();
			ShowPDF(fullPath, ad.scriptTitle + " - Blocking");
		}

		// Function status to show script report status
		bool ShowScriptStatus(string txt)
		{
			// The label is updated through the main thread so the report can call this callback
			// from any thread; the method always returns true.
			Device.BeginInvokeOnMainThread(() =>
			{
				LabelScriptStatus.Text = txt;
			});
			Console.WriteLine(txt);
			return true;
		}

		//----------------------------------------------
		//-------------------- Save/Load values --------
		//----------------------------------------------

		void SaveSettings()
		{
			// Copies every control into ReportSettings, then serializes the whole object,
			// including CurrentTabPosition, into the script settings. The generators call this
			// first because they read their options from ReportSettings.
			Console.WriteLine("SaveSettings");

			ReportSettings.ScriptActorPerspective = CBoxScriptActorPersp.IsChecked;
			ReportSettings.ScriptLineNumbers = CBoxScriptRehNumbers.IsChecked;
			ReportSettings.ScriptBookPageNumbers = CBoxScriptBookPageNums.IsChecked;
			ReportSettings.ScriptRolePosition = SegScriptRolePosition.SelectedSegment;
			ReportSettings.ToDoTheatre = EditToDoTheatre.Text;
			ReportSettings.ToDoTitle = EditToDoTitle.Text;
			ReportSettings.ToDoOrienation = SegToDoOrientation.SelectedSegment;
			ReportSettings.TodoStatus = SegToDoStatus.SelectedSegment;

			ReportSettings.PropsTheatre = EditPropsTheatre.Text;
			ReportSettings.PropsTitle = EditPropsTitle.Text;
			ReportSettings.PropsOrientation = SegPropsOrientation.SelectedSegment;
			ReportSettings.PropsSort = SegPropsSort.SelectedSegment;
			ReportSettings.PropsSelectGet = CBoxPropsSelectGet.IsChecked;
			ReportSettings.PropsSelectBuy = CBoxPropsSelectBuy.IsChecked;
			ReportSettings.PropsSelectMake = CBoxPropsSelectMake.IsChecked;
			ReportSettings.PropsShowScenes = CBoxPropsShowScenes.IsChecked;
			ReportSettings.PropsShowComments = CBoxPropsShowComments.IsChecked;

			ReportSettings.SignInTheatre = EditSignInTheatre.Text;
			ReportSettings.SignInTitle = EditSignInTitle.Text;
			// Dates are stored as MM/dd/yyyy strings and parsed back with the invariant culture in
			// GetSettings and GenerateSignInSheet.
			ReportSettings.SignInDayBegin = DatePickSignInBegin.Date.ToString("MM/dd/yyyy");
			ReportSettings.SignInDayEnd = DatePickSignInEnd.Date.ToString("MM/dd/yyyy");
			ReportSettings.SignInOrienation = SegSignInOrientation.SelectedSegment;
			ReportSettings.SignInHeaderShowDate = CBoxSignInHeaderDate.IsChecked;
			ReportSettings.SignInHeaderShowTime = CBoxSignInHeaderTime.IsChecked;
			ReportSettings.SignInHeaderShowTask = CBoxSignInHeaderTask.IsChecked;
			ReportSettings.SignInFooter = EditSignInFooter.Text;

			var strSettings = Newtonsoft.Json.JsonConvert.SerializeObject(ReportSettings);
			sd.settings.PdfReportSettingsJSON = strSettings;
			// The change flag is set before sd.SaveSettings so the new JSON is written out.
			sd.settings.SettingsHaveChanged = true;
			sd.SaveSettings();
		}

		/// <summary>
		/// Deserializes the stored JSON into ReportSettings. When that yields null, fresh defaults
		/// are used, the three theatre entries are prefilled with the production's theatre name,
		/// and every other control keeps its build-time value.
		/// </summary>
		void GetSettings()
		{
			var strSettings = sd.settings.PdfReportSettingsJSON;
			ReportSettings = Newtonsoft.Json.JsonConvert.DeserializeObject<PdfReportSettings>(strSettings);
			if (ReportSettings == null)
			{
				ReportSettings = new PdfReportSettings();
				EditToDoTheatre.Text = Pd.TheatreName;
				EditPropsTheatre.Text = Pd.TheatreName;
				EditSignInTheatre.Text = Pd.TheatreName;
				return;
			}

			CBoxScriptActorPersp.IsChecked = ReportSettings.ScriptActorPerspective;
			CBoxScriptRehNumbers.IsChecked = ReportSettings.ScriptLineNumbers;
			CBoxScriptBookPageNums.IsChecked = ReportSettings.ScriptBookPageNumbers;
			SegScriptRolePosition.SelectedSegment = ReportSettings.ScriptRolePosition;
			EditToDoTheatre.Text = ReportSettings.ToDoTheatre;
			EditToDoTitle.Text = ReportSettings.ToDoTitle;
			SegToDoOrientation.SelectedSegment = ReportSettings.ToDoOrienation;
			SegToDoStatus.SelectedSegment = ReportSettings.TodoStatus;

			EditPropsTheatre.Text = ReportSettings.PropsTheatre;
			EditPropsTitle.Text = ReportSettings.PropsTitle;
			SegPropsOrientation.SelectedSegment = ReportSettings.PropsOrientation;
			SegPropsSort.SelectedSegment = ReportSettings.PropsSort;
			CBoxPropsSelectGet.IsChecked = ReportSettings.PropsSelectGet;
			CBoxPropsSelectBuy.IsChecked = ReportSettings.PropsSelectBuy;
			CBoxPropsSelectMake.IsChecked = ReportSettings.PropsSelectMake;
			CBoxPropsShowScenes.IsChecked = ReportSettings.PropsShowScenes;
			CBoxPropsShowComments.IsChecked = ReportSettings.PropsShowComments;

			EditSignInTheatre.Text = ReportSettings.SignInTheatre;
			EditSignInTitle.Text = ReportSettings.SignInTitle;
			DateTime dt;
			dt = new DateTime();
			// Each picker is set only when its stored string parses; otherwise it keeps its
			// default date.
			if (DateTime.TryParse(ReportSettings.SignInDayBegin, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
			{
				DatePickSignInBegin.Date = dt;
			}
			if (DateTime.TryParse(ReportSettings.SignInDayEnd, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
			{
				DatePickSignInEnd.Date = dt;
			}
			SegSignInOrientation.SelectedSegment = ReportSettings.SignInOrienation;
			CBoxSignInHeaderDate.IsChecked = ReportSettings.SignInHeaderShowDate;
			CBoxSignInHeaderTime.IsChecked = ReportSettings.SignInHeaderShowTime;
			CBoxSignInHeaderTask.IsChecked = ReportSettings.SignInHeaderShowTask;
			EditSignInFooter.Text = ReportSettings.SignInFooter;
		}

		/// <summary>
		/// Builds one Stage per entry in sd.Stages: Name is the entry's file name without
		/// extension, and FullPath is base path / script id / entry. For example "Main.png" gives
		/// Name "Main".
		/// </summary>
		Stage[] CreateStagesInfo()
		{
			var stages = new Stage[sd.Stages.Count];
			for (int i = 0; i < sd.Stages.Count; i++)
			{
				var stage = new Stage();
				stage.Name = Path.GetFileNameWithoutExtension(sd.Stages[i]);
				stage.FullPath = ad.scriptBasePath + "/" + ad.scriptID + "/" + sd.Stages[i];

				Console.WriteLine("name: "+ stage.Name +" --> "+ stage.FullPath);

				stages[i] = stage;
			}
			return stages;
		}

		// Make an output pathname
		private string GetReportOutputPath(string fileName)
		{
			// Android writes to the external storage root and other platforms to the script's own
			// folder. An existing file with the same name is deleted first, so each report is
			// written to a fresh file.
			var path = "";
			if (Device.OS == TargetPlatform.Android)
			{
				path = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
			}
			else
			{
				path = ad.scriptBasePath + "/" + ad.scriptID;
			}
			path = System.IO.Path.Combine(path, fileName);
			if (System.IO.File.Exists(path))
			{
				System.IO.File.Delete(path);
			}
			Console.WriteLine("Output path: [" + path + "]");
			return path;
		}
	}
}
