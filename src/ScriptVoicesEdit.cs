/*
 * Lets the user hear and change the voice assigned to each role. ScriptVoicesEdit lists every role
 * of the loaded script in script order. Each VoiceEditCell row offers Speak, which reads a fixed
 * sentence through the platform ITextToSpeech service using the role's language, speed, pitch and
 * voice name, and Edit, which opens EditVoicePage for that role. Cells have no navigation of their
 * own, so the page registers itself as AppData.VoicesEditInstance in its constructor and the cells
 * push pages through it.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Plugin.Settings;
using Plugin.Settings.Abstractions;

namespace Theatre
{
    public class VoiceEditCell : ViewCell
    {
        StackLayout RowPanel;

        Label RoleNameLabel;
        Label LineCountLabel;
        Label WordCountLabel;
        /// <summary>
        /// Upper-cased role name, which EditVoice compares against upper-cased names in the role
        /// list.
        /// </summary>
        string RoleName;
        Role CurRole;

        public VoiceEditCell()
        {
            RoleNameLabel = new Label { TextColor = Color.Black, WidthRequest = 220 };
            RoleNameLabel.SetBinding(Label.TextProperty, "name");
            if (Device.OS == TargetPlatform.iOS)
            {
                RoleNameLabel.LineBreakMode = LineBreakMode.TailTruncation;
            }

            Button btnTest = new Button
			{
				Text = "Speak",
				WidthRequest = 80,
				IsEnabled = true,
				Command = new Command(() => { TestSpeaking(); }),
			};

			Button btnEdit = new Button
			{
				Text = "Edit",
				WidthRequest = 60,
				IsEnabled = true,
				Command = new Command(() => { EditVoice(); }),
			};

            Utils.FormatButton(btnTest, App.TextBackground, "");
            Utils.FormatButton(btnEdit, App.TextBackground, "");

            RowPanel = new StackLayout
            {
                BackgroundColor = App.TextBackground,
                Padding = 5,
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Children =
                        {
                        RoleNameLabel,
                        btnTest,
                        btnEdit,
                        }
            };
            View = RowPanel;
        }

        void TestSpeaking()
        {
            Console.WriteLine("-----  Speak: {0} lang:{1} speed:{2} pitch:{3} VoiceName:[{4}] ", RoleName, CurRole.VoiceLanguage, CurRole.VoiceSpeed, CurRole.VoicePitch, CurRole.VoiceName);
            string s = "Now is the time for all good men to come to the aid of their country";
			DependencyService.Get<ITextToSpeech>().Speak(s, CurRole.VoiceLanguage, CurRole.VoiceSpeed, CurRole.VoicePitch, CurRole.VoiceName);

		}

		void EditVoice()
		{
			Console.WriteLine("Edit: " + RoleName);
			AppData ad = AppData.Instance;
			// Both sides are upper-cased, so the first role whose name matches ignoring case is
			// chosen. EditVoicePage receives the index into roles rather than the Role itself, and
			// when no role matches nothing opens.
			int ind = ad.script.roles.FindIndex(x => x.name.ToUpper() == RoleName);
			if (ind >= 0)
			{
				EditVoicePage evp = new EditVoicePage(ind);
				ad.VoicesEditInstance.Navigation.PushAsync(evp);
			}
		}

		protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            var role = (Role)BindingContext;
            // On a null context the fields keep the previous role.
            if (role == null) return;
            RoleNameLabel.Text = role.name;
            RoleName = role.name.ToUpper();
            CurRole = role;
        }


    }

    public class ScriptVoicesEdit : RightMenuWithPopupsPage
    {
        ListView ScriptInfoList;
        List<Role> RoleList;
        StackLayout ListHeader;
        Label RoleNameLabel;

        protected override void OnAppearing()
        {
            base.OnAppearing();

            Console.WriteLine("InfoPage  Appearing");
            if (ad.script.lines.Count == 0)
                ad.loadScript();
            ad.script.CountLines();
            // Unlike the info page, the roles here are neither sorted nor filtered.
            RoleList = ad.script.roles;
            ScriptInfoList.ItemsSource = RoleList;
            ScriptInfoList.ItemTemplate = new DataTemplate(typeof(VoiceEditCell));
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        AppData ad = AppData.Instance;

        void ShowTip()
        {
            ShowHTML("H_Voices.htm");
        }


        public ScriptVoicesEdit() : base()
        {
            Title = "Voices";

            ToolbarItem t1 = new ToolbarItem("Tips", null, () =>
            {
                ShowTip();
            });
            ToolbarItems.Add(t1);

            var LayoutPanel = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White,
                Spacing = 15,
            };
            // Must be set before any Edit button is pressed, because EditVoice navigates through
            // this instance.
            ad.VoicesEditInstance = this; 
            // Rows are 30 high on iOS and 50 on other platforms.
            ScriptInfoList = new ListView
            {
                RowHeight = (Device.OS == TargetPlatform.iOS) ? 30 : 50
            };

            LayoutPanel.Children.Add(ScriptInfoList);

            DetailArea = LayoutPanel;

        }
    }
}
