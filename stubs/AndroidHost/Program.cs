// Stand-in for what Android does to start the app: it makes the head's real MainActivity, calls
// OnCreate, and runs the main loop. It prints the page on screen and each dialog; a line typed in
// answers the oldest open dialog (a button's text, or a prompt's text). It ends when its input closes.
//   dotnet run --project stubs/AndroidHost -- MyLines|StagePro [--tablet]
using System;
using System.Collections.Generic;
using System.Threading;
using Xamarin.Forms;

namespace AndroidHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            string edition = args.Length > 0 ? args[0] : "MyLines";
            if (Array.IndexOf(args, "--tablet") >= 0)
                HostDevice.UseTablet();
            Type activityType = typeof(Theatre.App).Assembly.GetType("Theatre." + edition + ".Droid.MainActivity");
            if (activityType == null)
            {
                Console.Error.WriteLine("No head named " + edition + " (MyLines or StagePro).");
                return 2;
            }

            MainLoop loop = HostDevice.StartLoop();
            bool inputClosed = false;
            Thread input = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string answer = line;
                    loop.Post(() =>
                    {
                        if (Screen.Dialogs.Count > 0)
                            Screen.Dialogs[0].Answer(answer);
                    });
                }
                inputClosed = true;
            });
            input.IsBackground = true;

            global::Android.App.Activity activity = (global::Android.App.Activity)Activator.CreateInstance(activityType);
            activity.PerformCreate(null);
            input.Start();

            Page shownPage = null;
            string shownTitle = null;
            List<Dialog> shownDialogs = new List<Dialog>();
            while (!inputClosed)
            {
                loop.RunOne(TimeSpan.FromMilliseconds(100));
                Page page = Screen.CurrentPage;
                if (page != shownPage || (page != null && page.Title != shownTitle))
                {
                    shownPage = page;
                    shownTitle = page?.Title;
                    Console.WriteLine("Page: " + page?.GetType().Name + " \"" + shownTitle + "\"");
                }
                foreach (Dialog dialog in Screen.Dialogs)
                {
                    if (!shownDialogs.Contains(dialog))
                        Console.WriteLine(dialog);
                }
                shownDialogs = new List<Dialog>(Screen.Dialogs);
            }
            loop.RunUntilIdle();
            return 0;
        }
    }
}
