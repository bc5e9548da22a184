/*
 * Shows a chosen range of script lines as an HTML table in a WebView, with a button that opens a
 * scene picker and a right-menu entry that toggles table grid lines. The constructor takes the
 * master, performance and script data from the AppData singleton and prepares the script's scenes
 * before building the layout. Choosing scenes flows from SelectScene through the popup into
 * PopupIsComplete, which calls SetupScene to render the HTML. SetupScene remembers the scene range
 * so that toggling grid lines can redraw the same range.
 */
using Xamarin.Forms;

using System;
using System.Collections.Generic;
using System.Text;


namespace Theatre
{
	public class CallShowPage : RightMenuWithPopupsPage
	{
		private MasterData Md;
		private ProductionData Pd;
		private Script Sd;
		private AppData Ad = AppData.Instance;
		private RelativeLayout FullLayout, ScriptLayout;
		private Label SceneLabel;
		private WebView ScriptHtml;
		/// <summary>
		/// Holds the scene choices while the popup is open; each item's Id and SelPos are the scene
		/// index.
		/// </summary>
		private List<SelectableItem> SelItems;
		private String OrigCue = "";
		private int SelectedSceneNum;
		private String CurrentRowHtmlId = "";
		private SelectableItem MenuGridLines;
		/// <summary>
		/// Scene indexes last rendered, reused by ToggleGridLines to redraw the same range.
		/// </summary>
		private int CurrentFirstScene;
		private int CurrentLastScene;   


		public CallShowPage()
		{
			int border = 4;
			Title = "Call Show";
			Md = Ad.Master;
			Pd = Ad.Performance;
			Sd = Ad.script;
			// Scenes must be set up before SelectScene or SetupScene read Sd.Scenes.
			Sd.SetupScenes();

		    FullLayout = new RelativeLayout() {
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
		        BackgroundColor = App.TextBackground
            };

			BuildSriptLayout();

			// Insets the script area by border on every side, so its width is parent width minus
			// 8.
			FullLayout.Children.Add(ScriptLayout, Constraint.Constant(border), Constraint.Constant(border),
									Constraint.RelativeToParent((parent) => { return parent.Width - border * 2; }),
				                    Constraint.RelativeToParent((parent) => { return parent.Height - border * 2; }));

			SetupPageTips("H_CallShow.htm");
			DetailArea = FullLayout;
			BuildRightMenu();
		}

		private void BuildRightMenu()
		{
			Console.WriteLine("BuildRiight Menu");
			var opts = new List<SelectableItem>();
			MenuGridLines = new SelectableItem { Title = "Hide/Show grid lines", Id = "GL", SelPos = 0, Selected = false};
			opts.Add(MenuGridLines);
			InitializeRightMenu(opts, 200);
			SetCurrentGridLineMenu();
		}

		private void SetCurrentGridLineMenu() {
			// The title names the action the next tap performs, so it says Hide while the grid is
			// shown.
			SetRightMenuTitle("GL", Pd.ShowGridOnCuesTable ? "Hide Grid Lines" : "Show Grid Lines");
		}

		public override void MenuSelected(int pos, String id)
		{
			base.MenuSelected(pos, id);
			Console.WriteLine(String.Format("View Menu Pos:{0} ID:{1}", pos, id));
			if (id == "GL") {
				ToggleGridLines();
			}
		}

		private void ToggleGridLines() {
			// The flag lives on the performance data, so the redraw below picks up the new value.
			Pd.ShowGridOnCuesTable = (!Pd.ShowGridOnCuesTable);
			SetCurrentGridLineMenu();
			SetupScene(CurrentFirstScene, CurrentLastScene);

		}

		private void BuildSriptLayout()
		{
			ScriptLayout = new RelativeLayout() {
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = App.TextBackground
			};

			var btn = new Button() {
				IsEnabled = true,
				Text = "Select Scenes",
				Command = new Command(() => {
					SelectScene();
				})
			};
			Utils.FormatButton(btn, App.TextBackground, "");

			SceneLabel = new Label() { Text = "N/A", TextColor=Color.Black,FontAttributes= FontAttributes.Bold};
			ScriptHtml = new WebView();

			ScriptLayout.Children.Add(btn, Constraint.Constant(0), Constraint.Constant(0), Constraint.Constant(140), Constraint.Constant(40));
			ScriptLayout.Children.Add(SceneLabel, Constraint.Constant(150), Constraint.Constant(10));
			// Places the WebView under the 40-high button row, leaving 50 units of parent height
			// for that row and margins.
			ScriptLayout.Children.Add(ScriptHtml, Constraint.Constant(2), Constraint.Constant(42),
									 Constraint.RelativeToParent((parent) => { return parent.Width-4; }),
									 Constraint.RelativeToParent((parent) => { return parent.Height-50; }));
		}

		private void SelectScene() {
			SelItems = new List<SelectableItem>();
			SelectableItem si;

			for (int s = 0; s < Sd.Scenes.Count; s++)
			{
				si = new SelectableItem { Title = Sd.Scenes[s].Title, Id = s.ToString(),SelPos = s };
				SelItems.Add(si);
			}

			// The "SEL_SCENES" id lets PopupIsComplete recognise this popup.
			SelectFromList("SEL_SCENES", "   Select Scenes", SelItems,true, 320, true);
		}

		public override void PopupIsComplete()
		{

			// On any close other than Ok, the view and SelItems stay as they are.
			if (PopupCloseType != PopupResult.Ok)
			{
				return;
			}
			if (PopupId == "SEL_SCENES") {
				// Only the first and last selected positions are kept, so selecting scenes 1, 3
				// and 4 renders 1 through 4. With nothing selected, nothing is redrawn.
				int posFirst = -1, posLast = -1;
				for (int i=0; i<SelItems.Count; i++) {
					if (SelItems[i].Selected) {
						if (posFirst < 0) {
							posFirst = i;
							posLast = i;
						} else {
							posLast = i;
						}
					}
				}

				if (posFirst >= 0) {
					SetupScene(posFirst, posLast);
				}

			}
			SelItems = null;
		}

		private void SetupScene(int scenePosFirst, int scenePosLast) {
			Scene scene = Sd.Scenes[scenePosFirst];
			SceneLabel.Text = scene.Title;

			int firstPos = scene.FirstPos;
			int lastPos = scene.LastPos;

			// For a range, the lines run from the first scene's FirstPos to the last scene's
			// LastPos, and the label reads "First - Last".
			if (scenePosFirst != scenePosLast) {
				scene = Sd.Scenes[scenePosLast];
				SceneLabel.Text+=" - " + scene.Title;
				lastPos = scene.LastPos;
			}

			
			String html; 
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html><body>");

            html = Ad.Hb.GetTableCssForLines(1, "CS");

			sb.AppendLine(html);

            sb.AppendLine("<div class='GROUP'>");

			// The grid flag is passed for two of the table options, so both follow the menu
			// toggle.
			html = Ad.Hb.GetTableHtmlForLines(firstPos, lastPos, "CS", Pd.ShowGridOnCuesTable, Pd.ShowGridOnCuesTable, false, false);
			sb.AppendLine(html);
			sb.AppendLine("</div></body></html>");

			html = sb.ToString();

			ScriptHtml.Source = new HtmlWebViewSource() {
				Html = html
			};

			CurrentRowHtmlId = "";
			String curId = "r_" + firstPos;
			// Stored so ToggleGridLines can redraw this same range.
			CurrentFirstScene = scenePosFirst;
			CurrentLastScene = scenePosLast;
		}


		protected override void OnAppearing()
		{
			base.OnAppearing();
			// Each time the page appears, it shows the first scene again, replacing any earlier
			// selection.
			SetupScene(0,0);
		}
	}
}
