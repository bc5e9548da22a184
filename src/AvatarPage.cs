/*
 * Lets the user edit the principal and ensemble avatar text for the current performance. The
 * constructor takes the performance data and role list from AppData once and builds two editors
 * and a duplicate-check button. OnAppearing runs the expiration check, applies read-only access
 * and fills in missing role avatars. OnDisappearing saves both editors' text back to the
 * performance.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Theatre
{
	public class AvatarPage : RightMenuWithPopupsPage
	{

		private readonly AppData Ad = AppData.Instance;
		Editor EnsembleAvatars;
		Editor PrincipalAvatars;
		ProductionData Pd;
		List<Role> RoleList;

		protected override async void OnAppearing()
		{
			base.OnAppearing();
			Console.WriteLine("OnAppearing");

			// Awaited first so the expiration state used for the title below is current.
			await Ad.CheckExpirationData(this, false);

			//Check permitted use 
			AdjustTitle((Ad.PageCapabilities[MenuPage.CurrentMenuOption] == "R") , Pd.IsExpired);

			// A capability of "R" for the current menu option makes the page read-only by
			// disabling both editors.
			if (Ad.PageCapabilities[MenuPage.CurrentMenuOption] == "R")
			{
				EnsembleAvatars.IsEnabled = false;
				PrincipalAvatars.IsEnabled = false;
			}

			Console.WriteLine("\nExpiration info: ServerCheck: {0}  SubsExpire:{1}  ProdExpire:{2}  ProdSubs:{3}",
				Ad.getSetting("LastCloudCheck", ""),
				Ad.getSetting("SubscriptionExpiration", ""),
				Pd.ProductionSubscription, Pd.ProductionExpiration);

			// Roles without an avatar get the first character of their name and are flagged as
			// changed. Roles that already have one are reset to unchanged.
			foreach (var role in RoleList )
			{
				if (role.Avatar == "")
				{
					role.Avatar = role.name.Substring(0, 1);
					role.AvatarChanged = true;
				}
				else
				{
					role.AvatarChanged = false;
				}
			}
		}

		protected override void OnDisappearing()
		{
			// Saves on every departure, whether or not the text was edited.
			Pd.SaveAvatars(EnsembleAvatars.Text,PrincipalAvatars.Text);
			base.OnDisappearing();
		}


		public AvatarPage()
		{
			Title = "Avatars";

			// Captured once here; the rest of the page uses these references rather than reading
			// AppData again.
			Pd = Ad.Performance;
			RoleList = Ad.script.roles;

			var outer = new StackLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = App.TextBackground,
				Spacing = 15
			};

			var LblPrincipals = new Label
			{
				WidthRequest = 120,
				Text = "Principals" ,
				TextColor = Color.Black,
				HorizontalTextAlignment = TextAlignment.Center,
				VerticalTextAlignment = TextAlignment.Center
			};

			var LblEnsemble = new Label
			{
				WidthRequest = 120,
				Text = "Ensemble",
				TextColor = Color.Black,
				HorizontalTextAlignment = TextAlignment.Center,
				VerticalTextAlignment = TextAlignment.Center
			};

			PrincipalAvatars = new Editor
			{
				BackgroundColor = Color.White,
				HeightRequest = 80,
				WidthRequest = 300,
				Keyboard = Keyboard.Default,
				Text = Pd.PrincipalAvatars,
			};
			PrincipalAvatars.TextColor = Color.Black;
			Utils.FormatEditor(PrincipalAvatars, "");

			var PaLayout = new StackLayout
			{
				Padding = 5,
				Spacing = 15,
				Orientation = StackOrientation.Horizontal,
				Children = { LblPrincipals, PrincipalAvatars}
			};

			EnsembleAvatars = new Editor
			{

				BackgroundColor = Color.White,
				HeightRequest = 80,
				WidthRequest = 300,
				Keyboard = Keyboard.Default,
				Text = Pd.EnsembleAvatars,
			};
			EnsembleAvatars.TextColor = Color.Black;
			Utils.FormatEditor(EnsembleAvatars, "");

			var EnsLayout = new StackLayout
			{
				Padding = 5,
				Spacing = 15,
				Orientation = StackOrientation.Horizontal,
				Children = { LblEnsemble, EnsembleAvatars }
			};

			var BtnCheck = new Button
			{
				Text = "Check For Duplicates",
				Command = new Command(() =>
				{
					CheckForDuplicates();
				})
			};
			Utils.FormatButton(BtnCheck, App.TextBackground, "");

			outer.Children.Add(PaLayout);
			outer.Children.Add(EnsLayout);
			outer.Children.Add(BtnCheck);

			SetupPageTips("H_Avatars.htm");
			DetailArea = outer;
		}

		void CheckForDuplicates()
		{
			Console.WriteLine("CheckForDuplicates");
			// Each duplicate returned is listed on its own line under the heading message.
			var dupList = Pd.GetDuplicateAvatars(PrincipalAvatars.Text, EnsembleAvatars.Text, true);
			if (dupList.Count == 0)
				DisplayAlert("Duplicate Check", "No Duplicates", "OK");
			else
			{
				string msg = "The following avatars are duplicated.";
				foreach (var item in dupList)
				{
					msg += "\n" + item;
				}
				DisplayAlert("Duplicate Check", msg, "OK");
			}
		}
	}
}
