using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AndroidHost;
using Xamarin.Forms;
using Xunit;

namespace Theatre.Tests
{
    /// <summary>
    /// One start of the app as Android starts it: the head's real MainActivity, created and started
    /// through the host stand-in in a HOME of its own, with its main loop pumped by the test.
    /// </summary>
    public partial class AppRun
    {
        public MainLoop Loop { get; private set; }
        public string Home { get; private set; }

        public string Personal
        {
            get { return Path.Combine(Home, "Documents"); }
        }

        public AppData Ad
        {
            get { return AppData.Instance; }
        }

        /// <summary>
        /// Starts the edition ("MyLines" or "StagePro") in HOME; settings are AppSettings.txt lines
        /// written before the start, as a tester or an earlier run would leave them.
        /// </summary>
        public static AppRun Start(string edition = "MyLines", bool tablet = false, params string[] settings)
        {
            AppRun run = new AppRun { Home = Environment.GetEnvironmentVariable("HOME") };
            if (settings.Length > 0)
            {
                Directory.CreateDirectory(run.Personal);
                string path = Path.Combine(run.Personal, "AppSettings.txt");
                string before = File.Exists(path) ? File.ReadAllText(path) : "";
                File.WriteAllText(path, before + (before == "" || before.EndsWith("\n") ? "" : "\n") + string.Join("\n", settings));
            }
            if (tablet)
                HostDevice.UseTablet();
            HostDevice.TimePerWord = TimeSpan.FromMilliseconds(20);
            HostDevice.PlaybackTime = TimeSpan.FromMilliseconds(50);
            run.Loop = HostDevice.StartLoop();
            Type activity = typeof(App).Assembly.GetType("Theatre." + edition + ".Droid.MainActivity");
            ((global::Android.App.Activity)Activator.CreateInstance(activity)).PerformCreate(null);
            run.Idle();
            return run;
        }

        public void Idle()
        {
            Loop.RunUntilIdle();
        }

        public void Until(Func<bool> done, int seconds = 20)
        {
            Loop.RunUntil(done, TimeSpan.FromSeconds(seconds));
        }

        public Page Current
        {
            get { return Screen.CurrentPage; }
        }

        public T On<T>() where T : Page
        {
            return Assert.IsType<T>(Current);
        }

        /// <summary>
        /// Opens a job as a tap on its menu item does.
        /// </summary>
        public void Open(string menuId)
        {
            Ad.MainMenu.Selected(menuId);
            Idle();
        }

        public List<string> MenuNames()
        {
            ListView menu = Find<ListView>(Ad.MainMenu).First();
            return ((IEnumerable<MainMenuItem>)menu.ItemsSource).Select(mi => mi.MenuName).ToList();
        }

        public Dialog Dialog()
        {
            Until(() => Screen.Dialogs.Count > 0);
            return Screen.Dialogs[0];
        }

        /// <summary>
        /// Answers the open dialog (a button, or a prompt's text) and returns what it said.
        /// </summary>
        public string Answer(string choice)
        {
            Dialog dialog = Dialog();
            dialog.Answer(choice);
            Idle();
            return dialog.ToString();
        }

        public static IEnumerable<T> Find<T>(Element root)
        {
            return (root is T ? new Element[] { root } : new Element[0]).Concat(root.Descendants()).OfType<T>();
        }

        public Button Button(string text, Element root = null)
        {
            return Find<Button>(root ?? Current).First(b => string.Equals(b.Text, text, StringComparison.OrdinalIgnoreCase));
        }

        public void Tap(Button button)
        {
            ((IButtonController)button).SendClicked();
            Idle();
        }

        public void Tap(string buttonText)
        {
            Tap(Button(buttonText));
        }

        /// <summary>
        /// The top in-page popup of a RightMenuWithPopupsPage (a prompt, a list, a custom popup).
        /// </summary>
        public View Popup()
        {
            Until(() => ((ContentPage)Current).Content is RelativeLayout panel && panel.Children.OfType<Frame>().Any());
            return ((RelativeLayout)((ContentPage)Current).Content).Children.OfType<Frame>().Last().Content;
        }

        /// <summary>
        /// Types into the open prompt and taps OK.
        /// </summary>
        public void EnterText(string text)
        {
            View popup = Popup();
            InputView input = Find<InputView>(popup).First();
            input.SetValue(input is Entry ? Entry.TextProperty : Editor.TextProperty, text);
            Tap(Button("OK", popup));
        }

        /// <summary>
        /// Taps the row of the open list popup with this title.
        /// </summary>
        public void Choose(string title)
        {
            ListView list = Find<ListView>(Popup()).First();
            list.SelectedItem = ((IEnumerable<SelectableItem>)list.ItemsSource).First(i => i.Title == title);
            Idle();
        }

        /// <summary>
        /// Taps the item of the page's right-hand menu with this id.
        /// </summary>
        public void RightMenu(string id)
        {
            ListView menu = Find<ListView>(Current).First(l => l.ItemsSource is IEnumerable<SelectableItem> items && items.Any(i => i.Id == id));
            menu.SelectedItem = ((IEnumerable<SelectableItem>)menu.ItemsSource).First(i => i.Id == id);
            Idle();
        }

        public Dictionary<string, string> Settings()
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(Path.Combine(Personal, "AppSettings.txt")))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                    values[line.Substring(0, colon)] = line.Substring(colon + 1);
            }
            return values;
        }
    }
}
