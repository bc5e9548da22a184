/*
 * Edits a script's audio playback settings: playback type, whether cues and the selected role are
 * played, and TTS speed. Every handler writes straight into ad.script.settings and sets
 * DataChanged. OnDisappearing saves the settings only when that flag is set. OnAppearing reloads
 * the controls from the settings each time, with SettingUpData raised. That way the change events
 * fired by the reload neither mark the page dirty nor write anything back.
 */
using System;
using System.Diagnostics;
using Android.Runtime;
using Xamarin.Forms;

namespace Theatre
{
	public class AudioSettingsPage : ContentPage
	{
		/// <summary>
		/// Set by any user edit since the last load, and it decides whether leaving the page saves.
		/// </summary>
		bool DataChanged = false;
		SegmentControl SegControlPlaybackType;
		Xamarin.Forms.Switch CueSwitch;
		Xamarin.Forms.Switch SelectedRoleSwitch;
		Label TtsSpeedLabel;
		Label LblPlaybackHint;
		Slider SpeedSlider;
		CheckBox CbxPlayCues;
		CheckBox CbxPlayRole;

		/// <summary>
		/// Starts true so events raised while the controls are built are ignored until
		/// ShowSettingsValues clears it.
		/// </summary>
		bool SettingUpData = true;

		AppData ad = AppData.Instance;
		public AudioSettingsPage()
		{
			Title = "Audio Settings";

			var PageLayout = new StackLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = App.TextBackground,
				Spacing = 15
			};

			var LblPlayback = new Label
			{
				Text = "\nPlayback Type",
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				TextColor = Color.Black

			};

			SegControlPlaybackType = new SegmentControl();
			SegControlPlaybackType.TintColor = App.ClrSegmentSelBackground;
			SegControlPlaybackType.BgColor = App.ClrSegmentSelText;
			if (Device.OS == TargetPlatform.iOS)
			{
				SegControlPlaybackType.HeightRequest = 30;
			}
			else
			{
				SegControlPlaybackType.HeightRequest = 42;
			}

			// Segment order matters: indexes 0, 1 and 2 map to "None", "TTS" and "Recording" in
			// both ShowSettingsValues and OnPlaybackTypeChanged.
			SegControlPlaybackType.AddSegment("None", "");
			SegControlPlaybackType.AddSegment("TTS", "");
			SegControlPlaybackType.AddSegment("Recording", "");

			SegControlPlaybackType.SelectedSegmentChanged += OnPlaybackTypeChanged;

			var LblSpacer1 = new Label { Text = "   " };

			var LblCues = new Label
			{
				Text = "   Play Cues",
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				TextColor = Color.Black
			};
			CueSwitch = new Xamarin.Forms.Switch
			{
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.CenterAndExpand,
			};
			CueSwitch.Toggled += CuesToggled;

			var CuesSwitchRow = new StackLayout
			{
				Padding = new Thickness(6, 0, 0, 0),
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.StartAndExpand,
				Children = { LblSpacer1, CueSwitch, LblCues }
			};

			var LblSpacer2 = new Label { Text = "   " };
			var LblSelectedRole = new Label
			{
				Text = "   Play Selected Role",
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				TextColor = Color.Black
			};
			SelectedRoleSwitch = new Xamarin.Forms.Switch
			{
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.CenterAndExpand,
			};
			SelectedRoleSwitch.Toggled += SelectedRoleToggled;

			var SelectedRoleSwitchRow = new StackLayout
			{
				Padding = new Thickness(6, 0, 0, 0),
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.StartAndExpand,
				Children = { LblSpacer2, SelectedRoleSwitch, LblSelectedRole }
			};

			CbxPlayCues = new CheckBox
			{
				Text = "  Play Cues",
				WidthRequest = 200,
				HorizontalOptions = LayoutOptions.Start,
				Padding = new Thickness(16,0,0,0)
			};
			CbxPlayCues.SetCheckedAction(PlayCuesWasClicked);

			CbxPlayRole = new CheckBox
			{
				Text = "  Play Selected Role",
				WidthRequest = 200,
				HorizontalOptions = LayoutOptions.Start,
				Padding = new Thickness(16, 0, 0, 0)
			};
			CbxPlayRole.SetCheckedAction(PlayRoleWasClicked);

			LblPlaybackHint = new Label
			{
				Text = "Hint: For audio playback it is is best to to use 'View Script By: Role' from the right menu.",
				TextColor = App.ClrText,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				FontAttributes =  FontAttributes.Bold,
				Margin = new Thickness(16,0,16,0)
			};

			TtsSpeedLabel = new Label
			{
				Text = "TTS Speed\n  100",
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				Margin = new Thickness(8, 0, 8, 0)
			};
			// Range 1 to 400 with a default of 100, matching the clamp in OnSpeedChange.
			SpeedSlider = new Slider(1, 400, 100) {
				WidthRequest = 160
			};
			SpeedSlider.ValueChanged += OnSpeedChange;
			if (Device.OS == TargetPlatform.Android)
			{
				SpeedSlider.ThumbColor = App.ClrSliderThumb;
			}
			SpeedSlider.MinimumTrackColor = App.ClrSliderLeftBar;
			SpeedSlider.MaximumTrackColor = App.ClrSliderRightBar;

			var SpeedLayout = new StackLayout
			{
				Padding = new Thickness(6, 0, 0, 0),
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.StartAndExpand,
				Children =  {TtsSpeedLabel,SpeedSlider  }
			};

			PageLayout.Children.Add(LblPlayback);
			PageLayout.Children.Add(SegControlPlaybackType);
			PageLayout.Children.Add(LblPlaybackHint);

			PageLayout.Children.Add(CbxPlayCues);
			PageLayout.Children.Add(CbxPlayRole);

			PageLayout.Children.Add(SpeedLayout);

			Content = PageLayout;
		}

		void ShowSpeedLabel()
		{
			// Shows the slider value truncated to a whole percent.
			TtsSpeedLabel.Text = string.Format("TTS Speed\n  {0}%", (int)SpeedSlider.Value);
		}

		void ShowPlaybackHint()
		{
			// Greys the hint when playback is "None" (segment 0), since the hint concerns audio
			// playback only.
			LblPlaybackHint.TextColor = SegControlPlaybackType.SelectedSegment==0 ? Color.Silver : App.ClrText;
		}

		void ShowSettingsValues()
		{
			DataChanged = false;
			// Raised before any control is touched, so the toggled, value, checked and segment
			// handlers return early. It must be cleared last, after every control is set.
			SettingUpData = true;
			CueSwitch.IsToggled = ad.script.settings.AudioPlaybackCues;
			SelectedRoleSwitch.IsToggled = ad.script.settings.AudioPlaybackSelectedRoles;
			SpeedSlider.Value = (double)ad.script.settings.AudioPlaybackSpeed;
			CbxPlayCues.IsChecked = ad.script.settings.AudioPlaybackCues;
			CbxPlayRole.IsChecked = ad.script.settings.AudioPlaybackSelectedRoles;
			ShowSpeedLabel();
			// An unrecognised type string leaves the segment selection as it was.
			switch (ad.script.settings.AudioPlaybackType)
			{
				case "None":
					SegControlPlaybackType.SelectedSegment = 0;
					break;
				case "TTS":
					SegControlPlaybackType.SelectedSegment = 1;
					break;
				case "Recording":
					SegControlPlaybackType.SelectedSegment = 2;
					break;
			}
			ShowPlaybackHint();
			SettingUpData = false;
		}

		void OnSpeedChange(object sender, ValueChangedEventArgs e)
		{
			if (SettingUpData)
				return;

			DataChanged = true;
			// Rounds to the nearest whole number by adding 0.5 and truncating, e.g. 99.6 becomes
			// 100, then clamps to 1..400.
			int sVal = (int)(e.NewValue + 0.5);
			if (sVal > 400)
				sVal = 400;
			if (sVal < 1)
				sVal = 1;
			ad.script.settings.AudioPlaybackSpeed = sVal;
			ShowSpeedLabel();
		}

		/// <summary>
		/// The switch and checkbox for the same setting both write it, so whichever one the user
		/// changed last wins.
		/// </summary>
		void CuesToggled(object sender, ToggledEventArgs e)
		{	
			System.Console.WriteLine(string.Format("Cue Switch is now {0}", e.Value));
			if (SettingUpData)
				return;

			DataChanged = true;
			ad.script.settings.AudioPlaybackCues = e.Value;
		}

		void PlayCuesWasClicked(bool val)
		{
			System.Console.WriteLine(string.Format("Cue CheckBox is now {0}", val));
			if (SettingUpData)
				return;

			DataChanged = true;
			ad.script.settings.AudioPlaybackCues = val;
		}

		void SelectedRoleToggled(object sender, ToggledEventArgs e)
		{
			System.Console.WriteLine(string.Format("Selected Role Switch is now {0}", e.Value));
			if (SettingUpData)
				return;

			DataChanged = true;
			ad.script.settings.AudioPlaybackSelectedRoles = e.Value;
		}

		void PlayRoleWasClicked(bool val)
		{
			System.Console.WriteLine(string.Format("Selected Role CheckBox is now {0}", val));
			if (SettingUpData)
				return;

			DataChanged = true;
			ad.script.settings.AudioPlaybackSelectedRoles = val;
		}

		/// <summary>
		/// Maps the selected index back to the stored type string. Any other index changes nothing
		/// but still marks the page dirty.
		/// </summary>
		void OnPlaybackTypeChanged(object sender, int SegmentIndex)
		{
			if (SettingUpData)
				return;

			DataChanged = true;

			switch (SegmentIndex)
			{
				case 0:
					ad.script.settings.AudioPlaybackType = "None";
					break;

				case 1:
					ad.script.settings.AudioPlaybackType = "TTS";
					break;

				case 2:
					ad.script.settings.AudioPlaybackType = "Recording";
					break;
			}

			ShowPlaybackHint();
		}

		protected override void OnDisappearing()
		{
			// Flags the settings as changed before saving; nothing is written if the user made no
			// edit.
			if (DataChanged)
			{
				ad.script.settings.SettingsHaveChanged = true;
				ad.script.SaveSettings();
			}
			base.OnDisappearing();
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			Console.WriteLine("AudioSettingsPage  Appearing");
			// Reloads on every appearance so the controls show the current script's settings, and
			// resets DataChanged.
			ShowSettingsValues();
		}
	}
}
