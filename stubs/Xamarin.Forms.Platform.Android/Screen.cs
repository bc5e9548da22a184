// Part of the headless Forms platform stand-in: the renderer's share of showing a Forms app on the
// stand-in device's screen. Elements that enter the tree are platform-enabled, the pages on screen get
// Appearing/Disappearing as Android's renderers send them, modal pages are stacked, and dialogs are kept
// for whoever answers them (a test, or the user of the launcher).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace AndroidHost
{
    /// <summary>
    /// A dialog on screen: an alert, an action sheet or a prompt.
    /// </summary>
    public class Dialog
    {
        internal Action<string> Reply;

        public string Kind { get; internal set; }
        public string Title { get; internal set; }
        public string Message { get; internal set; }
        public List<string> Buttons { get; } = new List<string>();

        /// <summary>
        /// Closes the dialog: the button tapped (an alert's or action sheet's), or the text entered
        /// in a prompt (null cancels it).
        /// </summary>
        public void Answer(string choice)
        {
            // Unlike Forms on Android, which shows a native dialog, this stub keeps the dialog in
            // Dialogs until something calls Answer; Answer then removes the dialog and completes
            // the task the page is awaiting.
            Screen.Dialogs.Remove(this);
            Reply(choice);
        }

        public override string ToString()
        {
            return Kind + ": " + Title + (string.IsNullOrEmpty(Message) ? "" : " / " + Message) + " [" + string.Join(" | ", Buttons) + "]";
        }
    }

    public static class Screen
    {
        static readonly object subscriber = new object();
        static readonly List<Page> modals = new List<Page>();
        static List<Page> shown = new List<Page>();

        public static Application App { get; private set; }
        public static readonly List<Dialog> Dialogs = new List<Dialog>();

        /// <summary>
        /// The page the user sees: the top modal page, else the innermost current page of the main
        /// page.
        /// </summary>
        public static Page CurrentPage
        {
            get
            {
                List<Page> chain = Visible();
                return chain.Count == 0 ? null : chain[chain.Count - 1];
            }
        }

        public static void Show(Application app)
        {
            App = app;
            modals.Clear();
            shown = new List<Page>();
            Dialogs.Clear();
            Subscribe();
            app.NavigationProxy.Inner = new ModalNavigation();
            app.DescendantAdded += (sender, e) => Enable(e.Element);
            app.PropertyChanged += (sender, e) => { if (e.PropertyName == "MainPage") Refresh(); };
            Enable(app.MainPage);
            Refresh();
            app.SendStart();
        }

        static void Subscribe()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName);
            MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, (page, a) =>
            {
                Dialog d = new Dialog { Kind = "Alert", Title = a.Title, Message = a.Message };
                if (a.Accept != null)
                    d.Buttons.Add(a.Accept);
                if (a.Cancel != null)
                    d.Buttons.Add(a.Cancel);
                d.Reply = choice => a.SetResult(a.Accept != null && choice == a.Accept);
                Dialogs.Add(d);
            });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName, (page, a) =>
            {
                Dialog d = new Dialog { Kind = "ActionSheet", Title = a.Title };
                if (a.Destruction != null)
                    d.Buttons.Add(a.Destruction);
                if (a.Buttons != null)
                    d.Buttons.AddRange(a.Buttons);
                if (a.Cancel != null)
                    d.Buttons.Add(a.Cancel);
                d.Reply = choice => a.SetResult(choice);
                Dialogs.Add(d);
            });
            MessagingCenter.Subscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName, (page, a) =>
            {
                Dialog d = new Dialog { Kind = "Prompt", Title = a.Title, Message = a.Message };
                d.Buttons.Add(a.Accept);
                d.Buttons.Add(a.Cancel);
                d.Reply = text => a.SetResult(text);
                Dialogs.Add(d);
            });
        }

        /// <summary>
        /// A renderer is made for each element that enters the tree; pages also follow their
        /// navigation.
        /// </summary>
        static void Enable(Element element)
        {
            if (element == null)
                return;
            if (element is VisualElement ve)
                ve.IsPlatformEnabled = true;
            if (element is Page page)
            {
                page.PropertyChanged -= PageChanged;
                page.PropertyChanged += PageChanged;
            }
            foreach (Element child in element.Descendants())
            {
                if (child is VisualElement cve)
                    cve.IsPlatformEnabled = true;
                if (child is Page cpage)
                {
                    cpage.PropertyChanged -= PageChanged;
                    cpage.PropertyChanged += PageChanged;
                }
            }
        }

        static void PageChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentPage" || e.PropertyName == "Detail" || e.PropertyName == "Master")
                Refresh();
        }

        static List<Page> Visible()
        {
            List<Page> chain = new List<Page>();
            Page page = modals.Count > 0 ? modals[modals.Count - 1] : App?.MainPage;
            while (page != null)
            {
                chain.Add(page);
                if (page is MasterDetailPage mdp)
                {
                    if (mdp.Master != null)
                        chain.Add(mdp.Master);
                    page = mdp.Detail;
                }
                else if (page is IPageContainer<Page> container)
                    page = container.CurrentPage;
                else
                    page = null;
            }
            return chain;
        }

        /// <summary>
        /// Pages that left the screen disappear (innermost first); pages that came on it appear.
        /// </summary>
        static void Refresh()
        {
            List<Page> now = Visible();
            for (int i = shown.Count - 1; i >= 0; i--)
            {
                if (!now.Contains(shown[i]))
                    shown[i].SendDisappearing();
            }
            List<Page> before = shown;
            shown = now;
            foreach (Page page in now)
            {
                if (!before.Contains(page))
                    page.SendAppearing();
            }
        }

        class ModalNavigation : INavigation
        {
            public IReadOnlyList<Page> ModalStack
            {
                get { return modals.AsReadOnly(); }
            }

            public IReadOnlyList<Page> NavigationStack
            {
                get { return new List<Page>(); }
            }

            public Task PushModalAsync(Page page)
            {
                return PushModalAsync(page, true);
            }

            /// <summary>
            /// The page is pushed at once and the task is already complete, and animated is
            /// ignored, while Forms on Android can animate the modal page in before completing the
            /// task.
            /// </summary>
            public Task PushModalAsync(Page page, bool animated)
            {
                modals.Add(page);
                Enable(page);
                page.DescendantAdded += (sender, e) => Enable(e.Element);
                Refresh();
                return Task.CompletedTask;
            }

            public Task<Page> PopModalAsync()
            {
                return PopModalAsync(true);
            }

            /// <summary>
            /// The pop happens at once and animated is ignored, while Forms on Android can animate
            /// the page out first.
            /// </summary>
            public Task<Page> PopModalAsync(bool animated)
            {
                Page page = modals[modals.Count - 1];
                modals.RemoveAt(modals.Count - 1);
                Refresh();
                return Task.FromResult(page);
            }

            public void InsertPageBefore(Page page, Page before)
            {
                throw new InvalidOperationException("InsertPageBefore is not supported globally on Android, please use a NavigationPage.");
            }

            public Task<Page> PopAsync()
            {
                return PopAsync(true);
            }

            public Task<Page> PopAsync(bool animated)
            {
                throw new InvalidOperationException("PopAsync is not supported globally on Android, please use a NavigationPage.");
            }

            public Task PopToRootAsync()
            {
                return PopToRootAsync(true);
            }

            public Task PopToRootAsync(bool animated)
            {
                throw new InvalidOperationException("PopToRootAsync is not supported globally on Android, please use a NavigationPage.");
            }

            public Task PushAsync(Page page)
            {
                return PushAsync(page, true);
            }

            public Task PushAsync(Page page, bool animated)
            {
                throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");
            }

            public void RemovePage(Page page)
            {
                throw new InvalidOperationException("RemovePage is not supported globally on Android, please use a NavigationPage.");
            }
        }
    }
}
