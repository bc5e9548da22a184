/*
 * A settings page for choosing the voice language, speed and pitch of one script role, with a
 * button to hear sample text spoken using those settings. The constructor builds the controls and
 * places them in a RelativeLayout: the editor fills the top, and the footer rows are anchored
 * upward from the bottom edge. OnAppearing loads the selected role through ShowCurrentVoice. The
 * change handlers then write edits straight into CurrentRole and set
 * ad.script.LocalSettingsHaveChanged, and SaveLocalSettings runs when the page disappears or the
 * role changes. All speech goes through the ITextToSpeech dependency service, whose completion
 * callback resets the buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Theatre
{
	public class EditVoicePage : ContentPage
	{
        /// <summary>
        /// Footer row heights in layout units; the bottom rows are positioned by subtracting these
        /// from the parent height.
        /// </summary>
        int btnHeight = 40;
        int sliderHeight = 40;
        int langHeight = 44;        // Includes space between each

        /// <summary>
        /// Set in the constructor to 40 + 44 + 40 + 40 = 164, the space reserved below the editor.
        /// </summary>
        int footerHeight;
        /// <summary>
        /// Filled by the speech service, then sorted in SetupLanguagePicker; after sorting, an
        /// index here matches the same picker item index because items are added in this order.
        /// </summary>
        List<TtsLanguage> Languages = new List<TtsLanguage>();
        AppData ad = AppData.Instance;
        /// <summary>
        /// While true, the picker and slider handlers return early, so values assigned in code are
        /// not saved into the role or flagged as changed.
        /// </summary>
        bool SettingUpViews = true;

        /// <summary>
        /// Index into ad.script.roles of the role being edited.
        /// </summary>
        int CurrentRoleNum;

        // Controls in page displayed to end user
        EnhancedEditor EditorLines;
        Label LabelSpeed;
        Label LabelPitch;
        Label LabelLanguage;
        Button BtnSpeakStop;
        Button BtnPauseResume;
        Slider SldPitch;
        Slider SldSpeed;
        Picker PickLanguage;

		double MinSpeed;
		double MaxSpeed;
		double MinPitch;
		double MaxPitch;

        /// <summary>
        /// The role object from the script's list; handlers change it in place, so edits reach the
        /// script without copying back.
        /// </summary>
        Role CurrentRole;   // Hold the settings for the role currently selected

        /// <summary>
        // Constructor - pass role number to start with. - Default - 0 
        // Note: Constructor is where we define the objects and location of objects on the 
        //       screen.
        /// </summary>
        public EditVoicePage(int roleNum = 0)
		{
			// An index at or past the end of the roles list falls back to the first role.
			CurrentRoleNum = roleNum;
			if (CurrentRoleNum >= ad.script.roles.Count)
			{
				CurrentRoleNum = 0;
			}

			// Fills the Languages list passed in; SetupLanguagePicker depends on it being
			// populated first.
			DependencyService.Get<ITextToSpeech>().GetLanguages(Languages);
			// The returned ranges become the slider limits below.
			DependencyService.Get<ITextToSpeech>().GetSpeechRanges(out MinSpeed, out MaxSpeed, out MinPitch, out MaxPitch);
			DependencyService.Get<ITextToSpeech>().SetSpeechCompleteCallback(DoneSpeaking);

            // Some control item
            LabelSpeed = new Label { Text = "Speed 1.0", TextColor = Color.Black };
			// Placeholder text; ShowPitch and ShowSpeed replace it once a role is shown.
			LabelPitch = new Label { Text = "Pitch 1.2", TextColor = Color.Black };
			LabelLanguage = new Label { Text = "  Language", TextColor = Color.Black };
            PickLanguage = new Picker
            {
                Title = "Voice",
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            if (Device.OS == TargetPlatform.Android)
			{
                PickLanguage.BackgroundColor = Color.White;
                PickLanguage.WidthRequest = 200;
            }
                // Adds one picker item per language before the change handler is attached.
                SetupLanguagePicker();
            PickLanguage.SelectedIndexChanged += OnLanguagePickerSelectedIndexChanged;

			EditorLines = new EnhancedEditor();
			EditorLines.Text = "Now is the time for all good men to come to the aid of their country.";
			EditorLines.BackgroundColor = Color.White;
			EditorLines.TextColor = Color.Black;
			EditorLines.FontSize = 20;
			Utils.FormatEditor(EditorLines);

            BtnSpeakStop = new Button { Text = "Speak", IsEnabled = true, HorizontalOptions = LayoutOptions.CenterAndExpand,
                Command = new Command(() =>
                {
                    Console.WriteLine("Speak/Stop");

                    SpeakStopPressed();
                })
            };

            BtnPauseResume = new Button { Text = "Pause", IsEnabled = true, HorizontalOptions = LayoutOptions.CenterAndExpand,
                Command = new Command(() =>
                {
                    Console.WriteLine("Pause/Resume");

                    PauseResumePressed();
                })
            };

            Utils.FormatButton(BtnSpeakStop, App.TextBackground);
            Utils.FormatButton(BtnPauseResume, App.TextBackground);

            // The starting value of 1.5 is replaced by the role's pitch in ShowCurrentVoice.
            SldPitch = new Slider { Minimum = MinPitch, Maximum = MaxPitch, Value = 1.5, IsEnabled = true, WidthRequest = 220, HorizontalOptions = LayoutOptions.FillAndExpand };
            SldPitch.ValueChanged += OnPitchChange;
            if (Device.OS == TargetPlatform.Android)
			{
                SldPitch.ThumbColor = App.ClrSliderThumb;
            }
            SldPitch.MinimumTrackColor = App.ClrSliderLeftBar;
            SldPitch.MaximumTrackColor = App.ClrSliderRightBar;

            SldSpeed = new Slider { Minimum = MinSpeed, Maximum = MaxSpeed, Value = 1.5, IsEnabled = true, WidthRequest = 220, HorizontalOptions = LayoutOptions.FillAndExpand };
            SldSpeed.ValueChanged += OnSpeedChange;
            if (Device.OS == TargetPlatform.Android)
			{
                SldSpeed.ThumbColor = App.ClrSliderThumb;
            }
            SldSpeed.MinimumTrackColor = App.ClrSliderLeftBar;
            SldSpeed.MaximumTrackColor = App.ClrSliderRightBar;

            // Set up view for results - same for both platforms.
            Xamarin.Forms.RelativeLayout relativeLayout = new RelativeLayout()
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = App.TextBackground
            };

            Xamarin.Forms.StackLayout header = ad.GetHorizontalCenteredStack();
			Label lbl = new Label { Text = "Sample Text", HorizontalOptions = LayoutOptions.CenterAndExpand, TextColor = Color.Black,
							Font = Font.OfSize("Helvetica", 18)
			};

            header.Children.Add(lbl);

            // Header strip at y = 2, full width, 25 units tall, above the editor, which starts at
            // y = 30.
            relativeLayout.Children.Add(header,
				Constraint.Constant(0),
				Constraint.Constant(2),
				Constraint.RelativeToParent((parent) => { return parent.Width; }),
				Constraint.Constant(25));

            // Editor is hard coded to fill top part of page, and Speak/Pause/Voice/Speed controls are
            // below to try to keep them on the screen for different devices.
			footerHeight = btnHeight + langHeight + sliderHeight;
			// The second slider row brings the footer to 164; for a parent 800 high, the editor is
			// 800 − 164 − 40 = 596 tall.
			footerHeight += sliderHeight;
            relativeLayout.Children.Add(EditorLines,
                Constraint.Constant(4),
                Constraint.Constant(30),
                Constraint.RelativeToParent(
                    (parent) => parent.Width - 8),
                Constraint.RelativeToParent(
                    (parent) =>
                    {
						Console.WriteLine("Footer Height: " + footerHeight);
                        return parent.Height - footerHeight - 40;
                    }));

			// Splits the width between the buttons: on Android the Speak button spans the full
			// width minus 1, elsewhere half minus 1.
			int btnCount = 2;
			// Android only shows the Speak/Stop button
			if (Device.OS == TargetPlatform.Android)
			{
				btnCount = 1;
			}
            relativeLayout.Children.Add(BtnSpeakStop,
				Constraint.Constant(0),
				Constraint.RelativeToParent(
					(parent) =>
					{
						return parent.Height - btnHeight;
					}),
				Constraint.RelativeToParent(
					(parent) =>
					{
						return parent.Width / (btnCount) - 1;
					}), Constraint.Constant(btnHeight)
            );

			// Pause/Resume is added to the layout only on iOS, in the right half, with a 2-unit
			// gap from Speak.
			if (Device.OS == TargetPlatform.iOS)
			{
				relativeLayout.Children.Add(BtnPauseResume,
						Constraint.RelativeToParent(
							(parent) =>
							{
								return parent.Width / 2 + 1;
							}), Constraint.RelativeToParent(
							(parent) =>
							{
								return parent.Height - btnHeight;
							}),
						Constraint.RelativeToParent(
							(parent) =>
							{
								return parent.Width / 2 - 1;
							}), Constraint.Constant(btnHeight)
							);
			}

			// Rows stack upward from the bottom: buttons at H − 40, language at H − 84, pitch at H
			// − 124, speed at H − 164; labels sit 4 units lower.
			relativeLayout.Children.Add(LabelLanguage,
				Constraint.Constant(0),
				Constraint.RelativeToParent((parent) => { return parent.Height - btnHeight - langHeight + 4; }));

			relativeLayout.Children.Add(PickLanguage,
				Constraint.Constant(100),
				Constraint.RelativeToParent((parent) => { return parent.Height - btnHeight - langHeight; }),
				Constraint.RelativeToParent((parent) => { return 300; }));

			relativeLayout.Children.Add(LabelPitch,
				Constraint.Constant(0),
				Constraint.RelativeToParent((parent) => { return parent.Height - btnHeight - langHeight - sliderHeight + 4; }));
			relativeLayout.Children.Add(SldPitch,
				Constraint.Constant(100),
				Constraint.RelativeToParent(
					(parent) =>
					{
						// Sliders drop 10 units on platforms other than iOS.
						return parent.Height - btnHeight - langHeight - sliderHeight + (Device.RuntimePlatform == Device.iOS ? 0 : 10);
					}),
				Constraint.RelativeToParent((parent) => { return parent.Width - 110; }));
			// The speed row is not added on WinPhone.
			if (Device.OS != TargetPlatform.WinPhone)
			{
				relativeLayout.Children.Add(LabelSpeed,
					Constraint.Constant(0),                    
					Constraint.RelativeToParent((parent) => { return parent.Height - btnHeight - langHeight - sliderHeight * 2 + 4; }));
				relativeLayout.Children.Add(SldSpeed,
						Constraint.Constant(100),
						Constraint.RelativeToParent(
							(parent) =>
							{
								return parent.Height - btnHeight - langHeight - sliderHeight * 2 + (Device.RuntimePlatform == Device.iOS ? 0 : 10);
							}),
					Constraint.RelativeToParent((parent) => { return parent.Width - 110; }));
			}

			Content = relativeLayout;
        }

        // Start speaking the text
        void StartSpeaking()
		{
			string txtToSpeak = EditorLines.Text;
			// Relies on CurrentRole having been set by ShowCurrentVoice, which OnAppearing calls.
			DependencyService.Get<ITextToSpeech>().Speak(txtToSpeak, CurrentRole.VoiceLanguage,
											CurrentRole.VoiceSpeed, CurrentRole.VoicePitch, CurrentRole.VoiceName);
		}

		/// <summary>
		/// Only stores the index, clamping out-of-range values to 0; the controls show it on the
		/// next ShowCurrentVoice.
		/// </summary>
		public void SetRolePos(int pos)
		{
			if (pos < ad.script.roles.Count)
			{
				CurrentRoleNum = pos;
			}
			else
			{
				CurrentRoleNum = 0;
			}
		}

        // Called when the text is the done speaking
        public void  DoneSpeaking()
		{
			// Registered as the speech-complete callback in the constructor and again in
			// OnAppearing.
			Console.WriteLine("Done Speaking in VoiceEdit");
			SetStopButtons();
		}

        // Set the button text for speak and stop
        void SetStopButtons()
		{
			// UI changes are marshalled to the main thread so this can run from the speech
			// callback as well as from a button press.
			Device.BeginInvokeOnMainThread(() =>
			{
				BtnSpeakStop.Text = "Speak";
				BtnPauseResume.IsEnabled = false;
				BtnPauseResume.Text = "Pause";
			});
		}

        // Toggle Speak/Stop button - pressed
        void SpeakStopPressed()
		{
			// The button's own text is the speaking state, compared without regard to case.
			if (BtnSpeakStop.Text.ToUpper() == "SPEAK")
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					BtnSpeakStop.Text = "Stop";
					BtnPauseResume.IsEnabled = true;
					BtnPauseResume.Text = "Pause";
				});
				StartSpeaking();
			}
			else
			{
				DependencyService.Get<ITextToSpeech>().Stop();
				SetStopButtons();
			}
		}

        // Toggle Pause/Resume display when button pressed
        void PauseResumePressed()
		{
			// Exact text comparison; the button text tracks whether speech is paused.
			if (BtnPauseResume.Text == "Pause")
			{
				BtnPauseResume.Text = "Resume";
				DependencyService.Get<ITextToSpeech>().Pause();
			}
			else
			{
				BtnPauseResume.Text = "Pause";
				DependencyService.Get<ITextToSpeech>().Resume();
			}
		}

		/// <summary>
		/// With no voice name, only the language shows, e.g. "English"; otherwise "English -
		/// Voice1". ShowCurrentVoice rebuilds this string to match entries, and the picker handler
		/// splits it back apart.
		/// </summary>
		string GetVoiceDisplayValue(string langName, string voiceName)
		{
			if (voiceName == "")
			{
				return langName;
			}
			return langName + " - " + voiceName;
		}

        // Setup the language picker, sorted by language
        void SetupLanguagePicker()
		{
			// Sort by language
			Languages = Languages.OrderBy(x => x.LanguageName).ToList();

			// SortedPos records each entry's position after sorting, which equals its picker
			// index.
			int sortedPos = 0;
			foreach (var voice in Languages)
			{
				var dispValue = GetVoiceDisplayValue(voice.LanguageName, voice.SpeakerName);
				PickLanguage.Items.Add(dispValue);
				voice.DisplayValue = dispValue;
				voice.SortedPos = sortedPos;
				sortedPos++;
			}
		}

        // Show the role details for the current speaking part
		void ShowCurrentVoice()
		{
			// Raised before the sliders and picker are set so that their change events are
			// ignored.
			SettingUpViews = true;

			CurrentRole = ad.script.roles[CurrentRoleNum];

			Title = CurrentRole.name;
			SldPitch.Value = CurrentRole.VoicePitch;
			SldSpeed.Value = CurrentRole.VoiceSpeed;

			int foundPos = 0;
            // A blank language defaults to "en-US" on iOS and "en" elsewhere, and the default is
            // written into the role.
            if (CurrentRole.VoiceLanguage.Trim() == "")
			{
				if (Device.OS == TargetPlatform.iOS)
				{
					CurrentRole.VoiceLanguage = "en-US";
				}
				else
				{
					CurrentRole.VoiceLanguage = "en";
				}
            }

            // Look up the display name of the current language
            var langName = "";
            // Maps the stored language code to its display name, needed to rebuild the picker
            // string.
            var foundLang = Languages.Find(x => x.Language == CurrentRole.VoiceLanguage);
            if (foundLang != null)
            {
                langName = foundLang.LanguageName;
            }

            // Without a voice name, the first entry with the same code is chosen; otherwise the
            // full display string must match. No match selects entry 0.
            if (CurrentRole.VoiceName == "")
			{
				foundPos = Languages.FindIndex(x => x.Language == (CurrentRole.VoiceLanguage));
			}
			else
			{
				var dispValue = GetVoiceDisplayValue(langName, CurrentRole.VoiceName);
				foundPos = Languages.FindIndex(x => x.DisplayValue == (dispValue));
			}
			if (foundPos < 0)
			{
				foundPos = 0;
			}
			PickLanguage.SelectedIndex = foundPos;

			ShowPitch();
			ShowSpeed();
			SettingUpViews = false;
            // Loading a role is not an edit, so the flag is cleared once the guard is lowered.
            ad.script.LocalSettingsHaveChanged = false;

            BtnPauseResume.IsEnabled = false;   // Zero it out so it doesn't show up right away after speaking
        }

        // Handle change of language 
        void OnLanguagePickerSelectedIndexChanged(object sender, EventArgs e)
		{
			if (SettingUpViews)
			{
				return;
			}

			var idx = PickLanguage.SelectedIndex;
			// Parses the display string back into parts, e.g. "English - Voice1" gives language
			// "English" and voice "Voice1".
			var languageName = PickLanguage.Items[idx];
			var voiceName = "";
			if (languageName.Contains(" - "))
			{
				// Split on the first " - " only, so hyphens inside a language or voice name are kept.
				var splitLst = languageName.Split(new[] { " - " }, 2, StringSplitOptions.None);

				languageName = splitLst[0].Trim();
				if (splitLst.Length > 1)
				{
					voiceName = splitLst[1].Trim();
				}
			}
			Console.WriteLine("Language idx:" + idx + "  Name: " + languageName + "  Voice Name:" + voiceName);
			// Takes the code from the first entry with that language name; if none matches, the
			// platform default is used.
			var languagePos = Languages.FindIndex(x => x.LanguageName == languageName);
			if (languagePos >= 0)
			{
				CurrentRole.VoiceLanguage = Languages[languagePos].Language;
			}
			else
			{
				if (Device.OS == TargetPlatform.iOS)
				{
					CurrentRole.VoiceLanguage = "en-US";
				}
				else
				{
					CurrentRole.VoiceLanguage = "en";
				}
			}
			// An empty voice name means no specific voice for the chosen language.
			CurrentRole.VoiceName = voiceName;

            ad.script.LocalSettingsHaveChanged = true;
        }

		void OnSpeedChange(object sender, ValueChangedEventArgs e)
		{
			if (SettingUpViews)
			{
				return;
			}

			var value = e.NewValue;
			// Compares the raw slider value with the stored rounded value and stores the rounded
			// one, e.g. 1.234 becomes 1.23.
			if (value != CurrentRole.VoiceSpeed)
			{
				CurrentRole.VoiceSpeed = Math.Round(value, 2);

                ad.script.LocalSettingsHaveChanged = true;
            }
			// The label is refreshed even when the stored value is unchanged.
			ShowSpeed();
		}

		void OnPitchChange(object sender, ValueChangedEventArgs e)
		{
			if (SettingUpViews)
			{
				return;
			}

			var value = e.NewValue;
			if (value != CurrentRole.VoicePitch)
			{
				// Rounded to two places as for speed, e.g. 0.876 becomes 0.88.
				CurrentRole.VoicePitch = Math.Round(value, 2);

                ad.script.LocalSettingsHaveChanged = true;
            }
			ShowPitch();
		}

        // Show the pitch value
		void ShowPitch()
		{
			// Shows two decimals on a second line, e.g. "Pitch" then "1.50".
			LabelPitch.Text = string.Format("  Pitch\n    {0:0.00}", CurrentRole.VoicePitch);
		}

        // Show the speed value
		void ShowSpeed()
		{
			LabelSpeed.Text = string.Format("  Speed\n    {0:0.00}", CurrentRole.VoiceSpeed);
		}

        // Invoked when the page about to be displayed
	    protected override void OnAppearing()
		{
			base.OnAppearing();
			ShowCurrentVoice();
			// Registered again each time the page appears, so this page receives completion
			// notices.
			DependencyService.Get<ITextToSpeech>().SetSpeechCompleteCallback(DoneSpeaking);
		}

        // Invoked when about to leave the page
        protected override void OnDisappearing()
		{
			// Saves the current edits before leaving the page.
			ad.script.SaveLocalSettings();
			base.OnDisappearing();
		}

        // Next character has been selected
		void NextRole()
		{
			// Saves the current role's edits before moving to the next one.
			ad.script.SaveLocalSettings();

			// Wraps around: with three roles, index 2 goes to 0.
			CurrentRoleNum++;
			if (CurrentRoleNum >= ad.script.roles.Count)
			{
				CurrentRoleNum = 0;
			}
			ShowCurrentVoice();

		}

        // Picked the prev previous character
		void PrevRole()
		{
			ad.script.SaveLocalSettings();

			// Wraps backward: with three roles, index 0 goes to 2.
			CurrentRoleNum--;
			if (CurrentRoleNum < 0)
			{
				CurrentRoleNum = ad.script.roles.Count - 1;
			}
			ShowCurrentVoice();

        }
    }
}
