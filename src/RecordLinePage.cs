/*
 * Shows one line of dialogue at a time from a list of recordable lines and lets the user record,
 * play back, pause, delete and step through per-line audio files. The constructor lays out the
 * character label, scrolling dialogue, left and right tap images and the toolbar from
 * BuildToolbar, and OnAppearing then loads the line at CurLinePos. Button captions double as
 * state: RecordStopLine and PlayPauseLine branch on the text of BtnRecordStop and BtnPlayPause,
 * while IsRecording and IsPlayingBack let navigation stop audio first. StopThenRecordLine chains
 * recordings by moving to the next line before stopping, with AudioRecordComplete starting a new
 * recording into that line's file.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;



namespace Theatre {
	public class RecordLinePage : RightMenuWithPopupsPage {
		Label CharacterLabel;
		Label DialogLabel;
		StackLayout ToolBar;

		Button BtnRecordStop;
		Button BtnDelete;
		Button BtnPlayPause;
		Button BtnStopRecordNext;
		Button BtnTips;

		Stepper FontStepper;

		List<LineItem> RecordableLinesInScene;
		/// <summary>
		/// Index into RecordableLinesInScene; the constructor overwrites the -1 start value, and it
		/// must be a valid index before SetupCurrentLine reads the list.
		/// </summary>
		int CurLinePos = -1;
		/// <summary>
		/// Path of the current line's recording, refreshed by SetupCurrentLine; recording,
		/// playback, deletion and the existence check in ShowButtons all use it.
		/// </summary>
		string RecordedFileName;
		bool IsPlayingBack;
		bool IsRecording;

		AppData ad = AppData.Instance;

		// Flag needed to avoid two events when the page first appears
		bool settingUpViews = true; 

		public RecordLinePage(int linePos, List<LineItem> recordableLines) {
			CurLinePos = linePos;
			RecordableLinesInScene = recordableLines;

			Title = "Record Line";

			CharacterLabel = new Label() {
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				Text = " Character Name ",
				TextColor = Color.Black
			};

			DialogLabel = new Label() {
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Text = " Dialogue - Stuff that is spoken. "
			};

			DialogLabel.BackgroundColor = Color.White;
			DialogLabel.TextColor = Color.Black;

			// Must follow the creation of DialogLabel, because SetFontSize assigns that label's
			// font.
			SetFontSize();


			ScrollView SVDialog = new ScrollView()
			{
				VerticalOptions = LayoutOptions.FillAndExpand
			};

			SVDialog.BackgroundColor = Color.White;
			SVDialog.Content = DialogLabel;



			RelativeLayout rl = new RelativeLayout() {
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			rl.BackgroundColor = App.TextBackground;


			StackLayout sl = ad.GetHorizontalCenteredStack();
			sl.Children.Add(CharacterLabel);

			// Character Label 
			rl.Children.Add(
				sl,
				Constraint.Constant(0),
				Constraint.Constant(0),
				Constraint.RelativeToParent((parent) => { return parent.Width; }),
				Constraint.Constant(20)
			);


			// Has to run before ToolBar is added to the layout below, since ToolBar stays null
			// until BuildToolbar creates it.
			BuildToolbar();

			Image iLeft = new Image() {
				Source = ImageSource.FromResource("page_btn_left.png")
			};
			iLeft.Opacity = 0.15;			// default is 1.0
			iLeft.GestureRecognizers.Add(new TapGestureRecognizer((sender) => {
				Console.WriteLine("LeftPageImage");
				PreviousLine();
			}));
			Image iRight = new Image() {
				Source = ImageSource.FromResource("page_btn_right.png")
			};
			iRight.Opacity = 0.15;			// default is 1.0
			iRight.GestureRecognizers.Add(new TapGestureRecognizer((sender) => {
				Console.WriteLine("LeftPageImage");
				NextLine();
			}));



			// DialogLabel
			rl.Children.Add(
				SVDialog,
				Constraint.Constant(3),
				Constraint.Constant(20),        // below the character label
				Constraint.RelativeToParent((parent) => {
					// Paired with the x offset of 3, this leaves a 3-unit margin on each side of
					// the dialogue.
					return parent.Width - 6;
				}),
				Constraint.RelativeToParent((parent) => {
					// Reserves 120 units for the toolbar and 20 for the character label; for a
					// parent 600 tall the dialogue spans y 20 to 480, where the toolbar starts.
					return parent.Height - 120 - 20;
				})
			);
			rl.Children.Add(
				iLeft,
				Constraint.Constant(1),
				Constraint.RelativeToParent((parent) => {
					// For a parent 600 tall the arrow sits at y 350 and, at 90 tall, ends at 440,
					// just above the toolbar at 480.
					return parent.Height - 120 - 130;
				}),
				Constraint.Constant(30),
				Constraint.Constant(90)
			);
			rl.Children.Add(
				iRight,
				Constraint.RelativeToParent((parent) => { return parent.Width - 31; }),
				Constraint.RelativeToParent((parent) => {
					return parent.Height - 120 - 130;
				}),
				Constraint.Constant(30),
				Constraint.Constant(90)
			);


			// ToolBar
			rl.Children.Add(
				ToolBar,
				Constraint.Constant(0),
				Constraint.RelativeToParent((parent) => {
					// The toolbar starts 120 from the bottom and is 110 tall, leaving a 10-unit
					// gap below it.
					return parent.Height - 120;
				}),
				Constraint.RelativeToParent((parent) => {
					return parent.Width;
				}),
				Constraint.RelativeToParent((parent) => {
					return 110;
				})
			);

			this.DetailArea = rl;

			BuildRightMenu();

		}


		/// <summary>
		/// Loads the line on every appearance, so the button states reflect whether the recording
		/// file currently exists.
		/// </summary>
		protected override void OnAppearing() {
			base.OnAppearing();
			SetupCurrentLine();
		}

		/// <summary>
		/// Displays the current line.
		/// </summary>
		/// <param name="refreshButtons">If set to <c>true</c> refresh buttons.</param>
		void SetupCurrentLine(bool refreshButtons = true)
		{
			// Throws if CurLinePos is outside the list, for example when the list is empty.
			LineItem li = RecordableLinesInScene[CurLinePos];

			CharacterLabel.Text = li.Character;
			DialogLabel.Text = li.Line;
			RecordedFileName = ad.RecordedFileName(li.Id);



			// StopThenRecordLine passes false so that the record-state buttons set while recording
			// stay as they are.
			if(refreshButtons) {
				ShowButtons();
			}

		}

		void ShowButtons()
		{
			Console.WriteLine("RLP RecordedFileName: [ {0} ]", RecordedFileName);
			// Delete and Play are enabled only when a recording file exists, and StopRecordNext is
			// disabled here, so it only becomes enabled once recording starts.
			if (File.Exists(RecordedFileName))
			{
				BtnDelete.IsEnabled = true;
				BtnPlayPause.IsEnabled = true;
			}
			else
			{
				BtnDelete.IsEnabled = false;
				BtnPlayPause.IsEnabled = false;
			}
			BtnStopRecordNext.IsEnabled = false;
		}

		// ToolBar + Font Size Buttons
		void BuildToolbar() {

			// ROW 1 Buttons

			BtnTips = new Button {
				IsEnabled = true,
				BackgroundColor = App.MenuText,
				TextColor = App.MenuBackGround,
				Text = "Tips",
				Command = new Command(() => {
					ShowTips();

				})
			};

			BtnRecordStop = new Button {
				IsEnabled = true,
				BorderRadius = 0,
				Text = "Record",
				Command = new Command(() => {
					RecordStopLine();

				})
			};

			BtnDelete = new Button
			{
				IsEnabled = true,
				BorderRadius = 0,
				Text = "Delete",
				Command = new Command(() =>
				{
					DeleteLine();

				})
			};
			BtnPlayPause = new Button
			{
				IsEnabled = true,
				BorderRadius = 0,
				Text = "Play",
				Command = new Command(() =>
				{
					PlayPauseLine();

				})
			};

			BtnStopRecordNext = new Button
			{
				IsEnabled = true,
				BorderRadius = 0,
				Text = "Stop then record next line",
				Command = new Command(() =>
				{
					StopThenRecordLine();

				})
			};

			FontStepper = new Stepper
			{
				Minimum = 4,
				Maximum = 40,
				Increment = 1
			};

			// The stepper is seeded from the saved size before the handler is attached, so this
			// assignment does not write the value back.
			FontStepper.Value = (double)ad.RecordLineFontSize;

			FontStepper.ValueChanged += OnFontStepperValueChanged;

			Label fontSizeLabel = new Label()
			{
				Text = "Font Size: ",
				TextColor = Color.Black,
			};







			RelativeLayout rlTypeRow = new RelativeLayout {
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
			};

			rlTypeRow.BackgroundColor = App.ClrGroupBackground;
			rlTypeRow.HeightRequest = 40;

			// Font Size Label
			rlTypeRow.Children.Add(
				fontSizeLabel,
				Constraint.Constant(14),
				Constraint.Constant((Device.OS == TargetPlatform.Android) ? 16 : 10),
				null,
				null
			);

			// Stepper
			rlTypeRow.Children.Add(
				FontStepper,
				Constraint.Constant(100),
				Constraint.Constant(7),
				null,
				null
			);

			ad.AddGroupSeperater(rlTypeRow);

			RelativeLayout rlButtons1 = new RelativeLayout
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			rlButtons1.BackgroundColor = App.ClrGroupBackground;
			rlButtons1.HeightRequest = 40;


			Utils.FormatButton(BtnRecordStop, App.ClrGroupBackground, "");
			Utils.FormatButton(BtnDelete, App.ClrGroupBackground, "");
			Utils.FormatButton(BtnPlayPause, App.ClrGroupBackground, "");
			Utils.FormatButton(BtnStopRecordNext, App.ClrGroupBackground, "");


			// Parent, Child, ColIdx, RowIdx, ColSpan, RowSpan, bLastCell
			ad.AddButtonBarItem(rlButtons1, BtnRecordStop, 0, 0, 3, 1, false);
			ad.AddButtonBarItem(rlButtons1, BtnDelete, 1, 0, 3, 1, false);
			ad.AddButtonBarItem(rlButtons1, BtnPlayPause, 2, 0, 3, 1, false);



			// Row 2 Button
			RelativeLayout rlButtons2 = new RelativeLayout
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
			};
			rlButtons2.BackgroundColor = App.ClrGroupBackground;
			rlButtons2.HeightRequest = 40;

			ad.AddButtonBarItem(rlButtons2, BtnStopRecordNext, 0, 0, 1, 1, false);

			// Use a stack layout for the entire ToolBar
			ToolBar = new StackLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Spacing = 3,
			};
			ToolBar.BackgroundColor = App.ClrGroupBackground;
			ToolBar.HeightRequest = 60;

			//--- Build the Stack
			ToolBar.Children.Add(rlTypeRow);
			ToolBar.Children.Add(rlButtons1);
			ToolBar.Children.Add(rlButtons2);

			// From here on, stepper changes are saved and applied by OnFontStepperValueChanged.
			settingUpViews = false;
		}

		void OnFontStepperValueChanged(object sender, ValueChangedEventArgs e)
		{
			if (settingUpViews) return;

			Console.WriteLine("Font Size: " + e.NewValue.ToString());
			// The cast truncates the value, but with a step of 1 between 4 and 40 the stepper
			// yields whole numbers.
			ad.RecordLineFontSize = (int)e.NewValue;
			SetFontSize();
		}

		void SetFontSize()
		{
			DialogLabel.Font = Font.OfSize("Helvetica", ad.RecordLineFontSize);
		}

		void PreviousLine() {
			Console.WriteLine("PreviousLine");
			CheckToStopAudio();
			// On the first line the position does not change, but any audio has already been
			// stopped.
			if (CurLinePos > 0) {
				CurLinePos--;
				SetupCurrentLine();
			}
		}

		void NextLine() {
			Console.WriteLine("NextLine");
			CheckToStopAudio();
			if (CurLinePos < RecordableLinesInScene.Count - 1) {
				CurLinePos++;
				SetupCurrentLine();
			}
		}

		/// <summary>
		/// If recording or playing audio, stop it
		/// </summary>
		void CheckToStopAudio() {
			// End any pending audio
			if (IsRecording || IsPlayingBack) {
				// RecordStopLine chooses its branch from the caption: "Stop Playback" stops the
				// player, and "Stop Record" falls into the stop-recording branch. The flags are
				// cleared afterwards in either case.
				RecordStopLine();
			}
			IsRecording = false;
			IsPlayingBack = false;
		}


		/// <summary>
		///  Button action for Record, Stop, Stop Playback
		/// </summary>
		void RecordStopLine() {
			Console.WriteLine("RecordStopLine");
			// Comparing uppercased captions makes the match case-insensitive; any caption other
			// than "Record" or "Stop Playback", in practice "Stop Record", takes the stop branch.
			if (BtnRecordStop.Text.ToUpper() == "RECORD") {
				BtnRecordStop.Text = "Stop Record";
				IsRecording = true;
				DependencyService.Get<ITextToSpeech>().StartAudioRecord(RecordedFileName);
				BtnStopRecordNext.IsEnabled = true;
				BtnPlayPause.IsEnabled = false;
				BtnDelete.IsEnabled = false;

			} else if (BtnRecordStop.Text.ToUpper() == "STOP PLAYBACK") {
				DependencyService.Get<ITextToSpeech>().StopMP();
				IsPlayingBack = false;
				BtnRecordStop.Text = "Record";
				BtnPlayPause.Text = "Play";
				BtnDelete.IsEnabled = true;

			} else // Stop
      {
				BtnRecordStop.Text = "Record";
				// Clearing the callback before stopping keeps AudioRecordComplete, which
				// StopThenRecordLine registers, from starting another recording.
				DependencyService.Get<ITextToSpeech>().SetAudioRecordCompleteCallback(null);
				DependencyService.Get<ITextToSpeech>().StopAudioRecord();
				IsRecording = false;
				BtnStopRecordNext.IsEnabled = false;
				ShowButtons();
			}
		}

		async void DeleteLine() {
			Console.WriteLine("DeleteLine");

			// DisplayAlert resolves to true only when "Yes" is chosen.
			if (await DisplayAlert("Delete recording", "Are you sure you want to delete the current recording?", "Yes", "No"))
			{
				// The buttons are refreshed only when a file was actually removed.
				if (File.Exists(RecordedFileName))
				{
					File.Delete(RecordedFileName);
					ShowButtons();
				}
			}


		}

		/// <summary>
		/// Registered as the play-complete callback in PlayPauseLine; it returns the captions and
		/// the Delete button to their idle state.
		/// </summary>
		public void AudioPlaybackComplete() {
			Console.WriteLine("Playback Complete");
			IsPlayingBack = false;
			BtnPlayPause.Text = "Play";
			BtnRecordStop.Text = "Record";
			BtnDelete.IsEnabled = true;

		}

		/// <summary>
		/// Callback for Audio Record Complete
		/// </summary>
		public void AudioRecordComplete() {
			Console.WriteLine("AudioRecordComplete");

			// By the time this runs, StopThenRecordLine has already advanced RecordedFileName to
			// the next line, so the new recording goes into that line's file.
			DependencyService.Get<ITextToSpeech>().StartAudioRecord(RecordedFileName);
		}

		void PlayPauseLine() {
			// The caption cycles Play, then Pause, then Resume, then Pause again; playback start
			// also turns the Record button into "Stop Playback".
			if (BtnPlayPause.Text.ToUpper() == "PLAY") {

				IsPlayingBack = true;
				BtnRecordStop.Text = "Stop Playback";
				BtnPlayPause.Text = "Pause";
				BtnDelete.IsEnabled = false;

				DependencyService.Get<ITextToSpeech>().SetAudioPlayCompleteCallback(AudioPlaybackComplete);
				DependencyService.Get<ITextToSpeech>().SpeakMP(RecordedFileName);


			} else if (BtnPlayPause.Text.ToUpper() == "PAUSE") {
				BtnPlayPause.Text = "Resume";
				DependencyService.Get<ITextToSpeech>().PauseMP();

			} else {
				BtnPlayPause.Text = "Pause";
				DependencyService.Get<ITextToSpeech>().SpeakMP("");
			}


		}

		/// <summary>
		/// Button action to stop the current recording and record the next line
		/// </summary>
		void StopThenRecordLine() {
			Console.WriteLine("StopThenRecordLine");

			// When a next line exists, the line is advanced with the button refresh skipped, and
			// the record-complete callback is set before stopping, so the stop leads into a fresh
			// recording of the new line.
			if (CurLinePos < RecordableLinesInScene.Count - 1)
			{
				CurLinePos++;
				SetupCurrentLine(false);
				Console.WriteLine("StopThenRecordLine: 1");

				DependencyService.Get<ITextToSpeech>().SetAudioRecordCompleteCallback(AudioRecordComplete);
				DependencyService.Get<ITextToSpeech>().StopAudioRecord();

				Console.WriteLine("StopThenRecordLine: 2");
			}
			else
			{
				// On the last line there is no next line to record, so any recording is stopped
				// and the captions are reset to idle.
				if (IsRecording) RecordStopLine();
				BtnPlayPause.Text = "Play";
				BtnRecordStop.Text = "Record";
				ShowButtons();
				BtnStopRecordNext.IsEnabled = true;
			}


		}

		void ShowTips() {
			Console.WriteLine("Tips");

		}

		Editor GetEditor() {
			Editor e = new Editor { };

			e.BackgroundColor = Color.FromRgb(220, 220, 220);
			e.Text = "";

			e.HeightRequest = 200;

			e.Text = "  ";

			return e;
		}


		void BuildRightMenu() {

		}

	}
}
