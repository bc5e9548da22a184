/*
 * Shows a summary of the loaded script: its ID, title, last update time, production expiration
 * date and a table of roles with their line and word counts. ScriptInfoPage builds the header,
 * labels and list once in its constructor. On each appearance it makes sure the script is loaded,
 * recounts lines and binds a sorted role list, whose rows ScriptInfoCell draws. Both classes read
 * shared state from the AppData singleton. The expiration label and its check button exist only
 * for scripts whose ID does not start with "000-"; pressing the button queries the expiration
 * again before redrawing the label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using System.Globalization;
using Plugin.Settings;
using Plugin.Settings.Abstractions;

namespace Theatre
{
    /// <summary>
    /// One row of the role table; its label widths and order (line count, word count, name) match
    /// the header built by ScriptInfoPage, so the columns line up.
    /// </summary>
    public class ScriptInfoCell : ViewCell
    {
        StackLayout RowPanel;

        Label RoleNameLabel;
        Label LineCountLabel;
        Label WordCountLabel;

        public ScriptInfoCell()
        {
            RoleNameLabel = new Label() { TextColor = Color.Black, Margin = new Thickness(14, 0, 0, 0) };
            RoleNameLabel.SetBinding(Label.TextProperty, "name");
            LineCountLabel = new Label()
            {
                WidthRequest = 60,
                XAlign = TextAlignment.End,
                TextColor = Color.Black,
            };
            LineCountLabel.SetBinding(Label.TextProperty, "lineCnt");
            WordCountLabel = new Label()
            {
                WidthRequest = 60,
                XAlign = TextAlignment.End,
                TextColor = Color.Black,
            };
            WordCountLabel.SetBinding(Label.TextProperty, "wordCnt");

            RowPanel = new StackLayout
            {
                BackgroundColor = App.TextBackground,
                Padding = 5,
                Orientation = StackOrientation.Horizontal,
                Children =
                        {
                            LineCountLabel,
                            WordCountLabel,
                            RoleNameLabel,
                        }
            };

            View = RowPanel;
        }

        /// <summary>
        /// Overwrites the bound text directly from the Role so the counts can be formatted;
        /// BindingContext is cast to Role with no null check, so a Role is expected every time.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            var role = (Role)BindingContext;
            RoleNameLabel.Text = role.name;
            LineCountLabel.Text = role.lineCnt.ToString();
            // "#,#" adds group separators, so 12345 becomes "12,345", but it formats zero as an
            // empty string, which the check below turns back into "0".
            WordCountLabel.Text = role.wordCnt.ToString("#,#", CultureInfo.InvariantCulture);
            if (WordCountLabel.Text.Trim() == "")
            {
                WordCountLabel.Text = "0";
            }
        }
    }

    public class ScriptInfoPage : RightMenuWithPopupsPage
    {
        ListView ScriptInfoList;
        List<Role> RoleList;
        StackLayout ListHeader;
        Label RoleNameLabel;
        Label LineCountLabel;
        Label WordCountLabel;

        Button btnCheckExpire;
        Label lblExpirationDate;

        protected override void OnAppearing()
        {
            base.OnAppearing();

            Console.WriteLine("InfoPage  Appearing");
            // Loads the script only when no lines are in memory yet, while CountLines runs on
            // every appearance so the counts reflect the current lines.
            if (ad.script.lines.Count == 0)
                ad.loadScript();
            ad.script.CountLines();
            // Roles are sorted by name, and any role whose CharType is "G" is left out of the
            // table.
            RoleList = ad.script.roles.OrderBy(rol => rol.name).Where(rol => rol.CharType != "G").ToList();
            ScriptInfoList.ItemsSource = RoleList;
            ScriptInfoList.ItemTemplate = new DataTemplate(typeof(ScriptInfoCell));
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        AppData ad = AppData.Instance;

        public ScriptInfoPage() : base()
        {
            Title = "Script Info";

            var LayoutPanel = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions   = LayoutOptions.FillAndExpand,
                BackgroundColor = App.TextBackground,
                Spacing = 4,

            };

            Label lblUpdated = null;
            DateTime dt;
            // The update line appears only when ScriptUpdateVersion parses as a date whose year is
            // after 2010; otherwise lblUpdated stays null and is skipped below. The "f" format
            // prints the long date with a short time.
            if (ad.script.ScriptUpdateVersion != "" && DateTime.TryParse(ad.script.ScriptUpdateVersion, out dt))
            {
                if (dt.Year > 2010)
                {
                    string lblText = "    Updated: " + dt.ToString("f");
                    lblUpdated = new Label { Text = lblText, TextColor = Color.Black };
                }
            }

            var LabelScriptId    = new Label { Text = "ID: " + ad.scriptID, TextColor = Color.Black, Margin = new Thickness(10, 0) };
            var LabelScriptTitle = new Label { Text = (ad.scriptTitle ?? ""), TextColor = Color.Black, Margin = new Thickness(10, 0), };

            RoleNameLabel = new Label { Text = "Role", TextColor = Color.Black, Margin = new Thickness(14, 0, 0, 0) };
            LineCountLabel = new Label
            {
                WidthRequest = 60,
                XAlign = TextAlignment.End,
                Text = "Lines",
                TextColor = Color.Black,
            };
            WordCountLabel = new Label
            {
                WidthRequest = 60,
                XAlign = TextAlignment.End,
                Text = "Words",
                TextColor = Color.Black,
            };


            ListHeader = new StackLayout
            {
                Padding = 1,
                Orientation = StackOrientation.Horizontal,
                Children =
                        {
                            LineCountLabel,
                            WordCountLabel,
                            RoleNameLabel,
                        }
            };

            ScriptInfoList = new ListView
            {
                RowHeight = 30,
                BackgroundColor = App.TextBackground
            };

            // Substring(0, 4) needs scriptID to be at least four characters long, or it throws.
            if (ad.scriptID.Substring(0, 4) != "000-")  // if not sample script
            {
                btnCheckExpire = new Button
                {
					Text = "Check Script Expiration",
					Command = new Command(() => { CheckExpiration(); }),
                };
                Utils.FormatButton(btnCheckExpire, App.MenuText, "");

                lblExpirationDate = new Label();
                // Fills the label right away so a stored expiration shows without pressing the
                // button.
                ShowExpirationData();
            }
           
              // Children stack in this order: ID, title, the optional update and expiration lines,
              // the column header, the role list, and the optional button at the bottom.
              LayoutPanel.Children.Add(LabelScriptId);
            LayoutPanel.Children.Add(LabelScriptTitle);
            if (!(lblUpdated      == null)) LayoutPanel.Children.Add(lblUpdated);
            if (!(lblExpirationDate == null)) LayoutPanel.Children.Add(lblExpirationDate);



            LayoutPanel.Children.Add(ListHeader);
            LayoutPanel.Children.Add(ScriptInfoList);

            if (!(btnCheckExpire == null)) LayoutPanel.Children.Add(btnCheckExpire);


            SetupPageTips("H_ScriptInfo.htm");
            DetailArea = LayoutPanel;

        }

        /// <summary>
        /// Returns at once when the label was never created. When CheckForExpiration is off, or the
        /// date is empty or unparseable, the label text is left unchanged, so a new label stays
        /// blank. A date before now shows a red "Expired:" and any other date a black "Expires:",
        /// each followed by the long date pattern "D".
        /// </summary>
        void ShowExpirationData()
        {
            if (lblExpirationDate == null) return;
            string ExpData = ad.Performance.ProductionExpiration;

			if (!ad.CheckForExpiration)  // when we aren't checking we don't update the data
				ExpData = "";

			DateTime dt;
			if (ExpData != "" && DateTime.TryParse(ExpData, out dt))
			{
				if (dt < DateTime.Now)
				{ lblExpirationDate.TextColor = Color.Red;
				  lblExpirationDate.Text = "    Expired: "; 
				}
				else
				{ lblExpirationDate.TextColor = Color.Black;
				  lblExpirationDate.Text = "    Expires: ";
				}

				lblExpirationDate.Text = lblExpirationDate.Text+ dt.ToString("D");

			}
		}

		/// <summary>
		/// Awaits AppData.CheckExpirationData with this page and true, then redraws the label from
		/// whatever ProductionExpiration holds afterwards.
		/// </summary>
		async void CheckExpiration() // Per user request
        {
            await ad.CheckExpirationData(this, true);
            ShowExpirationData();
        }

        }
}
