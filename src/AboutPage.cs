/*
 * Builds an info/help page that shows an HTML about text in a web view above a row of buttons. The
 * flag ad.IsMyLines decides how many buttons there are: two (system info and brief intro) or
 * three, adding a purchases button. The same flag picks the HTML resource and the app name in the
 * system info alert. The constructor lays everything out in a RelativeLayout and hands it to
 * DetailArea. The buttons lead to the main menu, an alert, or the purchasing prompt.
 */
using System;
using Android.Runtime;
using Xamarin.Forms;
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using Plugin.InAppBilling;

namespace Theatre
{
	public class AboutPage : RightMenuWithPopupsPage
	{
		private readonly AppData ad = AppData.Instance;
		private readonly WebView AboutView;

		public AboutPage()
		{
			Title = "Info / Help";

			var BtnSysInfo = new Button
			{
				Text = "System Information",
				IsEnabled = true,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				WidthRequest = 160,
				Command = new Command(() => {
					ShowSystemInfo();
				})
			};

			var BtnFirstTime = new Button
			{
				Text = "Brief Intro",
				IsEnabled = true,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				WidthRequest = 160,
				Command = new Command(() => {
					ShowFirstTimePage();
				})
			};

			Utils.FormatButton(BtnSysInfo, App.TextBackground, "");
			Utils.FormatButton(BtnFirstTime, App.TextBackground, "");

			// Stays null unless IsMyLines, and it is only added to the layout under that same
			// condition below.
			Button BtnPurchaseInfo = null;
			if (ad.IsMyLines)
			{
				// Shortened so the label fits once three buttons share the row.
				BtnSysInfo.Text = "System Info";
				BtnPurchaseInfo = new Button
				{
					Text = "Purchases",
					IsEnabled = true,
					HorizontalOptions = LayoutOptions.CenterAndExpand,
					Command = new Command(() => {
						ShowPurchaseInfo();
					})
				};
				Utils.FormatButton(BtnPurchaseInfo, App.TextBackground, "");
			}

			AboutView = new WebView
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand
			};
			SetupAboutInfo();

			var Detail = new RelativeLayout
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = App.TextBackground,
			};

			var btnHeight = 40;
			// Buttons split the width evenly with 3px gaps. With width 600 and three buttons, each
			// is 194 wide at x 3, 203 and 403; with two buttons, each is 294 wide at x 3 and 303.
			var numButtons = ad.IsMyLines ? 3 : 2;

			Detail.Children.Add(BtnSysInfo,
			Constraint.Constant(3),
			Constraint.RelativeToParent((parent) =>
			{
				// Pins every button to a 40-high strip along the bottom edge.
				return parent.Height - btnHeight;
			}),
			Constraint.RelativeToParent((parent) =>
			{
				return parent.Width / numButtons - 6;
			}),
							Constraint.Constant(btnHeight));

			Detail.Children.Add(BtnFirstTime,
				Constraint.RelativeToParent((parent) =>
				{
					return parent.Width / numButtons + 3;
				}),
				Constraint.RelativeToParent((parent) =>
				{
					return parent.Height - btnHeight;
				}),
				Constraint.RelativeToParent((parent) =>
				{
					return parent.Width / numButtons - 6;
				}),
				Constraint.Constant(btnHeight));

			if (ad.IsMyLines)
			{
				Detail.Children.Add(BtnPurchaseInfo,
					Constraint.RelativeToParent((parent) =>
					{
						return parent.Width / numButtons * 2 + 3;
					}),
					Constraint.RelativeToParent((parent) =>
					{
						return parent.Height - btnHeight;
					}),
					Constraint.RelativeToParent((parent) =>
					{
						return parent.Width / numButtons - 6;
					}),
					Constraint.Constant(btnHeight));
			}

			Detail.Children.Add(AboutView,
				Constraint.Constant(4),
				Constraint.Constant(4),
				Constraint.RelativeToParent((parent) =>
				{
					return parent.Width - 8;
				}),
				Constraint.RelativeToParent((parent) =>
				{
					// Insets 4 on each side and stops 8 above the button strip, so the web view
					// does not cover the buttons.
					return parent.Height - btnHeight - 8;
				}));

			DetailArea = Detail;
		}

		void SetupAboutInfo()
		{
			// Loads the packaged about text and replaces the [YEAR] token with the current
			// four-digit year before display.
			var html = Utils.GetHtml(ad.IsMyLines ? "H_ML_About.htm" : "H_SP_About.htm");
			var yr = DateTime.Now.ToString("yyyy");
			html = html.Replace("[YEAR]", yr);
			AboutView.Source = new HtmlWebViewSource { Html = html };
		}

		void ShowFirstTimePage()
		{
			Console.WriteLine("ShowFirstTimePage");
			// Navigation goes through the main menu by its option key rather than pushing a page
			// here.
			AppData.Instance.MainMenu.Selected("mnuFirstTime");
		}

		async void ShowSystemInfo()
		{

			var message = "Sys Info";
			var ver = ad.appVersion;

			// The build number is appended only when non-blank, e.g. version 2.1 with build 45
			// shows "2.1 (45)".
			if (ad.AppBuildNo.Trim() != "")
				ver += " (" + ad.AppBuildNo + ")";

			var app = ad.IsMyLines ? "MyLines" : "StagePro";
			message = "App: " + app + "\nApp Version: " + ver + "\nRegistered Number: " + ad.getSetting("UserID", "");
			var email = ad.getSetting("SignOnEmail", "");
			// The email line is left out when no sign-on email is stored.
			if (email != "")
				message += ("\nEmail: " + email);
			message = message + "\nOS Version: " + ad.osVersion + "\nDevice : " + ad.deviceName;
			// DisplayAlert returns true for "Support", which opens the diagnostics menu option;
			// "OK" just closes the alert.
			if (await DisplayAlert("System Information",
				   message, "Support", "OK"))
			{
				AppData.Instance.MainMenu.Selected("mnuDiagnostics");
			}
		}

		 async void ShowPurchaseInfo()
		{
			InAppPurchasing.PromptPurchaseOptions("About",this,"");
		}
	}
}
