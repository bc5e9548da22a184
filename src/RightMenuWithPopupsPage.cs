/*
 * Provides a base ContentPage that shows one detail layout inside a RelativeLayout and stacks a
 * slide-in right menu and popups over it. Subclasses set DetailArea first, because its setter
 * clears every child of MainPanel, and then call InitializeRightMenu. Popups are opened through
 * SelectFromList, PromptForText, ShowHTML or ShowPDF, which build a content layout, add buttons
 * with SetupBottomButtons and pass it to MakeGenericPopup. Open popups are Frames kept in
 * popupFrameList with the newest last, and a nearly transparent full-page button catches taps
 * outside them. Results come back through the public PopupId, PopupSelId, PopupSelText,
 * PopupSelRow and PopupCloseType fields, which are set before the virtual PopupIsComplete runs at
 * close.
 */
using System;

using System.Collections.Generic;
using Xamarin.Forms;
using Android.Content;
using ActivityFlags = Android.Content.ActivityFlags;





namespace Theatre
{
    public class RightMenuWithPopupsPage : ContentPage
    {
        /// <summary>
        /// Root layout of the page. Children added later draw above earlier ones, so the add order
        /// (detail, close button, menu, then popups) sets the stacking.
        /// </summary>
        RelativeLayout MainPanel;
        ListView rightMenu;
        Layout detailArea;
        /// <summary>
        /// Full-page overlay that is visible while the menu or any popup is open. Tapping it hides
        /// the menu and closes only the topmost popup.
        /// </summary>
        Button CloseMenuButton;

        /// <summary>
        /// Open popup frames in the order they were opened. The last entry is the topmost one and
        /// the one that CloseGenericPopup(false) removes.
        /// </summary>
        List<Frame> popupFrameList;
        public Entry PopupEntryView;
        Editor PopupEditorView;

        /// <summary>
        /// Both values are written by the detail area's size constraints on every layout pass, so
        /// they stay 0 until DetailArea is set and laid out. ShowRightMenu positions the menu from
        /// ScreenWidth.
        /// </summary>
        public double ScreenWidth;
        public double ScreenHeight;
        public double RightMenuWidth;
        public double CurrentPageWidth;
        public double CurrentPageHeight;
        public string WindowSizedForOrientation = "";

        public string PopupId;
        public string PopupSelId;
        public string PopupSelText;
        /// <summary>
        /// -1 means no row is chosen. It is reset to -1 each time the right menu opens.
        /// </summary>
        public int PopupSelRow;
        /// <summary>
        /// Holds a PopupResult value: Open while a popup is up, then Ok or Cancel once it closes.
        /// CloseGenericPopup turns a value still left at Open into Cancel.
        /// </summary>
        public int PopupCloseType;

        bool PopupIsMultiSelect;

        /// <summary>
        /// Defaults to false. The constructor widens the borders only when this is true.
        /// </summary>
        bool Debugging;
        int BorderMainPanel;
        int BorderHideButton;
        int BorderRightMenu;
        /// <summary>
        /// Padding inside every popup frame. It is 1 unless Debugging raises it to 5.
        /// </summary>
        int BorderPopup = 1;

        /// <summary>
        /// Set by each PromptForText call. A false return from it keeps the prompt open.
        /// </summary>
        FunctionOneStringParameter ValidateStringEntry;

        /// <summary>
        /// Invoked at the start of every ShowRightMenu call, both when opening and when closing the
        /// menu.
        /// </summary>
        public FunctionNoParameters RightMenuPressedAction;

        string TipsHtmlFile = "";
        /// <summary>
        /// Path of the file most recently passed to ShowPDF. The OK button of the PDF popup deletes
        /// whatever path is stored here when pressed.
        /// </summary>
        string CurrentViewedPdfFile = "";

        AppData Ad = AppData.Instance;

        /// <summary>
        /// Height of the bottom button row used by SetupBottomButtons. It is also part of the list
        /// popup height estimate.
        /// </summary>
        public int ButtonBarHeight = 40;
        public int PupupTitleHeight = 40;
        /// <summary>
        /// Height that list popups try to fit, or -1 when no fit is wanted. CloseGenericPopup
        /// resets it to -1.
        /// </summary>
        public int ListPopupBestHeight = -1;

        /// <summary>
        /// Stores the file for ShowTip and adds a Tips toolbar item. Each call adds another item,
        /// so calling this twice shows two Tips buttons.
        /// </summary>
        public void SetupPageTips(string tipsFile)
        {
            TipsHtmlFile = tipsFile;
            var ttbar = new ToolbarItem
            {
                Text = "Tips",
                Command = new Command(() =>
                {
                    this.ShowTip();
                })

            };
            this.ToolbarItems.Add(ttbar);
        }

        void ShowTip()
        {
            System.Console.WriteLine("Show Tips");
            ShowHTML(TipsHtmlFile);
        }

        /// <summary>
        /// The base page never blocks navigation. Subclasses override this to return false when the
        /// page must not be left.
        /// </summary>
        public virtual bool OkToLeavePage() {
            System.Console.WriteLine("OkToLeavePage?");
            return true;
        }

        /// <summary>
        /// Builds the menu only on the first call. Later calls only swap the item list, and
        /// menuWidth is ignored on those calls.
        /// </summary>
        public void InitializeRightMenu(List<SelectableItem> items, int menuWidth)
        {
            if (rightMenu != null)
            {
                rightMenu.ItemsSource = items;
                return;
            }

            RightMenuWidth = menuWidth;

            rightMenu = new ListView
            {
                RowHeight = 30,
                SeparatorColor = App.MenuBackGround,
                BackgroundColor = App.MenuBackGround,
                ItemsSource = items
            };

            // Each SelectableItem is shown with a MenuSelectTextCell.
            rightMenu.ItemTemplate = new DataTemplate(typeof(MenuSelectTextCell));

            // Forwards the item's SelPos and Id to the virtual MenuSelected. The null check skips
            // the event raised when ShowRightMenu clears SelectedItem.
            rightMenu.ItemSelected += (sender, e) =>
            {
                SelectableItem sel = e.SelectedItem as SelectableItem;
                if (sel == null)
                {
                    return;
                }
                this.MenuSelected(sel.SelPos, sel.Id);
            };

            // The menu starts hidden. ShowRightMenu makes it visible and animates it in.
            rightMenu.IsVisible = false;

            // Right-aligns the menu inside MainPanel. For example, with a parent 1024 wide, a 250
            // wide menu and a border of 0, the menu sits at x 774. Its height is the parent height
            // minus the border at top and bottom.
            MainPanel.Children.Add(rightMenu,
                 Constraint.RelativeToParent((parent) =>
                 {
                     return parent.Width - menuWidth - BorderRightMenu;
                 }),
                 Constraint.Constant(BorderRightMenu),
                 Constraint.RelativeToParent((parent) =>
                 {
                     return menuWidth;
                 }),
                 Constraint.RelativeToParent((parent) =>
                 {
                     return parent.Height - BorderRightMenu * 2;
                 }));


            // The toolbar item toggles the menu, so pressing it while the menu is showing hides
            // it.
            ToolbarItem ti = new ToolbarItem
            {
                Text = "Right",
                Icon = (Device.RuntimePlatform == "iOS") ? "slideoutRight.png" : "slideoutRight_blk.png",
                Command = new Command(() =>
                {
                    System.Console.WriteLine("right Menu");
                    ShowRightMenu(!rightMenu.IsVisible);
                })
            };


            this.ToolbarItems.Add(ti);
        }

		/// <summary>
		/// Positions at or past the end are ignored. Because of the cast, this only works after
		/// InitializeRightMenu has set a List&lt;SelectableItem&gt; as the source.
		/// </summary>
		public void SetRightMenuTitle(int pos, string title) {
			List<SelectableItem> items = (List<SelectableItem>)rightMenu.ItemsSource;
			if( pos < items.Count) {
				items[pos].Title = title;
				// Clearing and then restoring ItemsSource makes the ListView rebuild its rows, so
				// the changed title is shown.
				rightMenu.ItemsSource = null;
				rightMenu.ItemsSource = items;
			}
		}

		/// <summary>
		/// Renames the first item whose Id matches. If no item matches, index stays -1 and nothing
		/// changes.
		/// </summary>
		public void SetRightMenuTitle(string id, string title) {
			List<SelectableItem> items = (List<SelectableItem>)rightMenu.ItemsSource;
			int index = -1;
			for(int i=0; i< items.Count; i++) {
				if( items[i].Id == id) {
					index = i;
					break;
				}
			}
			if (index >= 0 && index < items.Count) {
				items[index].Title = title;
				rightMenu.ItemsSource = null;
				rightMenu.ItemsSource = items;
			}
		}
        
		/// <summary>
		/// The base behaviour only hides the menu. Overrides that still want the menu to close
		/// should call this base method.
		/// </summary>
		public virtual void MenuSelected(int pos, string id)
        {
           
            ShowRightMenu(false);

        }

        /// <summary>
        /// Slides the menu in from, or out to, the right edge over 125 ms. It also closes every
        /// open popup and shows or hides the overlay button with the menu.
        /// </summary>
        public async void ShowRightMenu(bool showMenu)
        {
            if (RightMenuPressedAction != null)
            {
                RightMenuPressedAction();
            }

            // Rectangle is a struct, so changing finalPos.X below does not move the menu until
            // Layout or LayoutTo is called with it.
            Rectangle finalPos = rightMenu.Bounds;



            // Opening the menu clears the popup result fields, so a subclass does not read a stale
            // popup result.
            if (showMenu)
            {
                PopupId = "";
                PopupSelId = "";
                PopupSelText = "";
                PopupSelRow = -1;
            }

            // Closing all popups here also calls PopupIsComplete, even when no popup was open.
            this.CloseGenericPopup(true);

            if (showMenu)
            {
                // Places the menu just past the right edge before making it visible, so the
                // animation starts off screen instead of at its old spot.
                finalPos.X = ScreenWidth;
                CloseMenuButton.IsVisible = true;
                rightMenu.IsVisible = true;
                rightMenu.Layout(finalPos);
                finalPos.X = ScreenWidth - RightMenuWidth;
                // Example: with ScreenWidth 1024 and RightMenuWidth 250, the menu slides from x
                // 1024 to x 774.
                await rightMenu.LayoutTo(finalPos, 125, Easing.SinInOut);
            }
            else
            {
                // Slides the menu off screen first, and only hides it after the animation
                // finishes.
                finalPos.X = ScreenWidth;
                await rightMenu.LayoutTo(finalPos, 125, Easing.SinInOut);
                // Clearing the selection lets the same menu entry be picked again next time,
                // because ItemSelected only fires when the selection changes.
                rightMenu.SelectedItem = null;
                CloseMenuButton.IsVisible = false;
                rightMenu.IsVisible = false;
            }
            

        }

        /// <summary>
        /// Builds MainPanel with a placeholder label and the hidden overlay button. The placeholder
        /// is removed once a subclass sets DetailArea.
        /// </summary>
        public RightMenuWithPopupsPage()
        {

            if (Debugging)
            {
                BorderMainPanel = 15;
                BorderHideButton = 10;
                BorderRightMenu = 5;
                BorderPopup = 5;
            }

            popupFrameList = new List<Frame>();
            System.Console.WriteLine("RightMenuWithPopupsPage constructor");

            MainPanel = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.TextBackground,

            };

            // Size tracking is hooked up only while AppData has no device-independent resolution
            // recorded (ResMinBothDevInd at 0 or below).
            if (Ad.ResMinBothDevInd <= 0)
            {
                MainPanel.SizeChanged += OnPageSizeChanged;
            }


            // A blue button at 10% opacity, so it barely tints the page while it catches taps.
            CloseMenuButton = new Button()
            {
                Text = " ",
                BackgroundColor = Color.Blue,
                Opacity = 0.10
            };
            // Hides the menu if it is showing, then closes the topmost popup. With no popups, that
            // close still resets the fields and calls PopupIsComplete.
            CloseMenuButton.Clicked += (object sender, EventArgs e) =>
            {
                System.Console.WriteLine("CloseMenuButtonPressed");

                if (rightMenu != null)
                {
                    if (rightMenu.IsVisible)
                    {
                       this.ShowRightMenu(false);
                    }
                }
                CloseGenericPopup(false);
            };

            CloseMenuButton.IsVisible = false;

            // Placeholder content shown until DetailArea is set.
            Label default_label = new Label
            {
                Text = "\nIn the Default RightMenuWithPopupsPage constructor ",

                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            MainPanel.Children.Add(default_label,
                Constraint.Constant(10),
                Constraint.Constant(0),
            Constraint.RelativeToParent((parent) =>
            {
                return parent.Width - 20;
            }),
            Constraint.RelativeToParent((parent) =>
            {
                return parent.Height - 15;
            })
            );

            Content = MainPanel;



        }

        /// <summary>
        /// Returns "L" when the main page is wider than it is tall and "P" otherwise, so a square
        /// page counts as "P". It returns an empty string when there is no main page.
        /// </summary>
        public string GetCurrentOrientation()
        {
            var orient = "";
            Page pg = Xamarin.Forms.Application.Current.MainPage;
            if (pg != null)
            {
                orient = (pg.Width > pg.Height ? "L" : "P");
            }
            return orient;
        }


        /// <summary>
        /// Records MainPanel's size on each resize. The sender must be the RelativeLayout this
        /// handler was attached to.
        /// </summary>
        private void OnPageSizeChanged(object sender, EventArgs args)
        {
            System.Console.WriteLine("OnPageSizeChanged");

            RelativeLayout rLayout = (RelativeLayout)sender;

            System.Console.WriteLine("Device Resolution: ({0}, {1})",
                Xamarin.Forms.Application.Current.MainPage.Width, Xamarin.Forms.Application.Current.MainPage.Height);

            // Passes the first known panel size, truncated to int, to AppData while no
            // device-independent resolution has been set.
            if (Ad.ResMinBothDevInd <= 0)
            {
                Ad.SetDeviceIndependentResolution((int)rLayout.Width, (int)rLayout.Height);
            }


            CurrentPageWidth = rLayout.Width;
            CurrentPageHeight = rLayout.Height;
            System.Console.WriteLine("OnPageSizeChanged ({0}, {1} )", rLayout.Width, rLayout.Height);
        }

        /// <summary>
        /// The setter removes every MainPanel child, including any menu, popup or activity
        /// indicator already added. So it must run before InitializeRightMenu, or the menu has to
        /// be set up again afterwards.
        /// </summary>
        public Layout DetailArea
        {
            get
            {
                return detailArea;
            }
            set
            {
                {
                    detailArea = value;
                    // Removes children from the front until none remain.
                    while (MainPanel.Children.Count > 0)
                    {
                        MainPanel.Children.RemoveAt(0);
                    }


                    // Insets the detail layout by BorderMainPanel on every side. The width and
                    // height constraints also record the full panel size in ScreenWidth and
                    // ScreenHeight.
                    MainPanel.Children.Add(detailArea,
                        Constraint.Constant(BorderMainPanel),
                        Constraint.Constant(BorderMainPanel),
                        Constraint.RelativeToParent((parent) =>
                        {
                            ScreenWidth = parent.Width;
                            System.Console.WriteLine("Screen Width:" + ScreenWidth.ToString());

                            return parent.Width - BorderMainPanel * 2;
                        }),
                        Constraint.RelativeToParent((parent) =>
                        {
                            ScreenHeight = parent.Height;
                            return parent.Height - BorderMainPanel * 2;
                        }));

                    // Added after the detail layout so it covers it. The menu and popups added
                    // later still sit above the button.
                    MainPanel.Children.Add(CloseMenuButton,
                        Constraint.Constant(BorderHideButton),
                        Constraint.Constant(BorderHideButton),
                        Constraint.RelativeToParent((parent) =>
                        {
                            return parent.Width - BorderHideButton * 2;
                        }),
                        Constraint.RelativeToParent((parent) =>
                        {
                            return parent.Height - BorderHideButton * 2;
                        }));
                }
            }
        }

        /// <summary>
        /// With closeAllPopups true, it removes every popup from newest to oldest; otherwise it
        /// removes only the newest. It then settles PopupCloseType, calls PopupIsComplete, and
        /// hides the overlay button when no popups remain.
        /// </summary>
        public void CloseGenericPopup(bool closeAllPopups = false)
        {
            // Cleared so a later popup does not reuse the fitted height of an earlier list popup.
            this.ListPopupBestHeight = -1;
            int from;
            int endTo = popupFrameList.Count - 1;
            // Example: with 3 popups, endTo is 2. A single close removes index 2 only, while
            // closing all walks indexes 2, 1 and 0. With no popups, endTo is -1 and the guard
            // below skips the loop.
            from = closeAllPopups ? 0 : endTo;
          

            if (popupFrameList.Count > 0)
            {
                for (int i = endTo; i >= from; i--)
                {
                    MainPanel.Children.Remove(popupFrameList[i]);
                    popupFrameList.RemoveAt(i);
                }
            }

            // A popup closed without OK or Cancel setting a result is reported as a cancel.
            if( PopupCloseType == PopupResult.Open) {
                PopupCloseType = PopupResult.Cancel;
            }
            // Runs once per call, after the frames are removed, so overrides see the final result
            // fields and the updated popup count.
            PopupIsComplete();


            // The overlay button stays visible while lower popups are still open.
            if(popupFrameList.Count == 0) {
                CloseMenuButton.IsVisible = false;
            }
        }

        /// <summary>
        /// A popup requested through MakeGenericPopup is counted only after its main-thread
        /// callback has run.
        /// </summary>
        public int PopupWindowCount()
        {
            return popupFrameList.Count;
        }

        /// <summary>
        /// On Android, this hands the file to an external PDF viewer and returns. On other
        /// platforms, it shows the file in a popup web view with OK and Email buttons.
        /// </summary>
        public void ShowPDF(string htmlFile, string mailSubject)
        {
            System.Console.WriteLine("Show HTML: " + htmlFile);
            CurrentViewedPdfFile = htmlFile;
            RelativeLayout rLayout = new RelativeLayout()
            {
                BackgroundColor = Color.FromRgb(240, 240, 240),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            CustomWebView uiWebView = null;
            HybridWebView webView = null;

            // On Android, the rest of this method is skipped.
            if (Device.OS == TargetPlatform.Android)
            {
                // This works for Android, but not for iOS, This is a package device instance
                // thus the solution for Android is to  launch a viw from outside the app.
                var documents = new Java.IO.File(htmlFile);
                // Makes the file readable by every app, not just its owner, so the external viewer
                // can open it.
                documents.SetReadable(true, false);
                var uri = Android.Net.Uri.FromFile(documents);
                var intento = new Android.Content.Intent(Intent.ActionView);
                intento.SetDataAndType(uri, "application/pdf");
                // ClearTop is applied to the intent before it is started.
                intento.SetFlags(ActivityFlags.ClearTop);

                try
                {
                    Forms.Context.StartActivity(intento);
                }
                catch (Android.Content.ActivityNotFoundException)
                {
                    // Shown when no installed app can handle the PDF view intent.
                    this.DisplayAlert("Cannot show report", "Install a PDF viewer from Google Play", "OK");
                }
                return;
            }

            // On non-Android platforms, the path itself is used as the web view source.
            webView = new HybridWebView()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            HtmlWebViewSource source = new HtmlWebViewSource();
            webView.Source = htmlFile;
            rLayout.Children.Add(webView,
                 Constraint.Constant(2d),
                 Constraint.Constant(2d),
                 Constraint.RelativeToParent((Xamarin.Forms.RelativeLayout parent) =>
                 {
                     return parent.Width - 4d;
                 }),
                 Constraint.RelativeToParent((parent) =>
                 {
                     // The web view is the full width minus 2 on each side. Its height is the
                     // parent height minus 44, capped at 960 (the 1000 limit minus 40).
                     int maxHeight = GetMaxPopupHeight(parent.Width, parent.Height) - 40;

                     int iHeight = (int)(parent.Height - 20d - 24d);
                     if (iHeight > maxHeight)
                     {
                         iHeight = maxHeight;
                     }
                     return iHeight;
                 }));

            Button OKBtn = new Button { Text = "OK" };
            OKBtn.IsEnabled = true;
            OKBtn.Command = new Command(() =>
                {
                    System.Console.WriteLine("Web OK Pressed");
                    // Deletes the file stored in CurrentViewedPdfFile, which is the file from the
                    // most recent ShowPDF call.
                    if (System.IO.File.Exists(this.CurrentViewedPdfFile))
                    {
                        System.IO.File.Delete(this.CurrentViewedPdfFile);
                    }

                    this.PopupCloseType = 0;
                    CloseGenericPopup(false);
                });

            Button EmailBtn = new Button { Text = "Email" };
            EmailBtn.IsEnabled = true;

            // Closes the popup before handing the file to SendPDF. The file is not deleted on this
            // path.
            EmailBtn.Command = new Command(() =>
            {
                System.Console.WriteLine("PDF Email Pressed");
                CloseGenericPopup(false);
                SendPDF(htmlFile, mailSubject);
            });


            SetupBottomButtons(rLayout, 0, OKBtn, EmailBtn);

            // Width and height of 0 choose the full-width layout in MakeGenericPopup, placed 20
            // from the top.
            MakeGenericPopup("N/A", rLayout, 0, 0, 20);
        }


        /// <summary>
        /// Sends the PDF as an attachment through Messaging.SendEmail, using the given subject and
        /// a fixed body, with this page passed as the last argument.
        /// </summary>
        void SendPDF(string pdfFile, string subject)
        {
            System.Console.WriteLine("Email PDF File:" + pdfFile);
            string[] s = "".Split(',');

            Messaging.SendEmail(subject, s, null, null, "See attached file related to subject.", true, pdfFile, this);
        }




        /// <summary>
        /// Loads the file's HTML text through Utils.GetHtml and shows it in a popup with a single
        /// OK button.
        /// </summary>
        public void ShowHTML(string htmlFile)
        {
            System.Console.WriteLine("Show HTML: " + htmlFile);

            WebView webView = new WebView()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            string txt = Utils.GetHtml(htmlFile);

            webView.Source = new HtmlWebViewSource { Html = txt };

            Button OKBtn = new Button { Text = "OK" };
            OKBtn.IsEnabled = true;

            OKBtn.Command = new Command(() =>
            {
                System.Console.WriteLine("Web OK Pressed");
                // Sets the close type to 0 directly, then closes only this popup.
                this.PopupCloseType = 0;
                CloseGenericPopup(false);
            });




            RelativeLayout rLayout = new RelativeLayout()
            {
                BackgroundColor = Color.FromRgb(240, 240, 240),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            rLayout.Children.Add(webView,
                Constraint.Constant(2d),
                Constraint.Constant(2d),
                Constraint.RelativeToParent((Xamarin.Forms.RelativeLayout parent) =>
                {
                    return parent.Width - 4d;
                }),
                Constraint.RelativeToParent((parent) =>
                {
                    // Example: a parent 600 tall gives 600 - 44 = 556, which is under the 960 cap,
                    // so the web view is 556 high.
                    int maxHeight = GetMaxPopupHeight(parent.Width, parent.Height) - 40;

                    int iHeight = (int)(parent.Height - 20d - 24d);
                    if (iHeight > maxHeight)
                    {
                        iHeight = maxHeight;
                    }
                    return iHeight;
                }));

            SetupBottomButtons(rLayout, 0, OKBtn);

            MakeGenericPopup("N/A", rLayout, 0, 0, 20);
        }

        /// <summary>
        /// Returns a fixed cap of 1000 whatever the panel size. GetMaxPopupHeight does the same for
        /// height.
        /// </summary>
        int GetMaxPopupWidth(double width, double height)
        {
            int maxWidth = 1000;
            return maxWidth;
        }


        int GetMaxPopupHeight(double width, double height)
        {
            int maxHeight = 1000;
            return maxHeight;
        }




        /// <summary>
        /// Wraps vw in a frame and adds it to MainPanel on the main thread. Width and height of 0
        /// choose a full-width popup; otherwise width is fixed, and a negative height means a
        /// margin of -height at top and bottom.
        /// </summary>
        public void MakeGenericPopup(string popupID, View vw, int width, int height, int yPos = 0)
        {

            // Everything below runs later on the UI thread, so the frame and PopupId are not set
            // yet when this method returns.
            Device.BeginInvokeOnMainThread(() =>
            {

                // Marks the popup as open. CloseGenericPopup turns this into Cancel if nothing
                // else sets a result.
                PopupCloseType = PopupResult.Open;
                this.PopupId = popupID;
                System.Console.WriteLine("start of  MakeGenericPopup");

                Frame f = new Frame
                {
                    OutlineColor = Color.FromRgb(100, 100, 100),
                    HasShadow = true,


                    Padding = new Thickness(
                        BorderPopup,
                        BorderPopup,
                        BorderPopup,
                        BorderPopup)
                };

                if (Device.OS == TargetPlatform.Android)
                {
                    f.BackgroundColor = Color.Black;
                }

                // The new frame goes last in the list, making it the one a single close removes.
                popupFrameList.Add(f);
                f.Content = vw;

                // Full-width case. Example: a parent 800 wide gives width 760 and x 20; the height
                // is the parent height minus 20 minus yPos, capped at 1000.
                if (width == 0 && height == 0)
                {

                    MainPanel.Children.Add(f,
                       Constraint.RelativeToParent((parent) =>
                       {
                           int maxWidth = GetMaxPopupWidth(parent.Width, parent.Height);
                           // The lambdas write into the captured width and height parameters on
                           // each layout pass.
                           width = (int)(parent.Width - 40d);
                           if (width > maxWidth)
                           {
                               width = maxWidth;
                           }

                           return (parent.Width - width) / 2; // Define the center placement dynamically.
                       }),

                       Constraint.Constant(yPos), // Static position.

                       Constraint.RelativeToParent((parent) =>
                       {
                           int maxWidth = GetMaxPopupWidth(parent.Width, parent.Height);
                           width = (int)(parent.Width - 40d);
                           if (width > maxWidth)
                           {
                               width = maxWidth;
                           }

                           return width;
                       }),
                       Constraint.RelativeToParent((parent) =>
                       {
                           int maxHeight = GetMaxPopupHeight(parent.Width, parent.Height);
                           height = (int)(parent.Height - 20d - yPos);
                           if (height > maxHeight)
                           {
                               height = maxHeight;
                           }

                           return height;
                       }));
                }
                else
                {
                    MainPanel.Children.Add(f,
                        Constraint.RelativeToParent((parent) =>
                        {
                            // Centers the popup horizontally using the width the caller asked for.
                            return (parent.Width - width) / 2; // Define the center placement dynamically.
                        }),

                        Constraint.RelativeToParent((parent) =>
                        {
                            // When height is 0 or more, y is yPos if yPos is positive; otherwise
                            // the popup is centered as if it were 100 taller. When height is
                            // negative, y is -height, so -30 gives y 30.
                            return height >= 0 ?
                            yPos > 0 ? yPos : (parent.Height - (height + 100)) / 2 : -height;
                        }),

                        Constraint.Constant(width),
                        Constraint.RelativeToParent((parent) =>
                        {
                            double trueHeight = 0d;
                            if (height < 0)
                            {
                                // A negative height leaves a margin of -height at top and bottom.
                                // Example: -30 in a 700 tall panel gives 640, which a smaller
                                // ListPopupBestHeight such as 263 then replaces.
                                trueHeight = parent.Height + (height * 2);
                                if (this.ListPopupBestHeight > 0 && this.ListPopupBestHeight < trueHeight)
                                {
                                    trueHeight = this.ListPopupBestHeight;
                                }

                            }
                            else
                            {
                                trueHeight = height;
                            }

                            return trueHeight;

                        }));
                }
                // Shows the overlay so a tap outside the popup closes it.
                CloseMenuButton.IsVisible = true;



                if (Device.OS == TargetPlatform.iOS)
                {
                    MainPanel.ForceLayout();
                }
                else
                {
                    MainPanel.ForceLayout();
                }
            });

        }

        /// <summary>
        /// Called by every CloseGenericPopup. Overrides read PopupId, PopupCloseType and the
        /// selection fields here to act on the result.
        /// </summary>
        public virtual void PopupIsComplete()
        {
            System.Console.WriteLine("Base Popup Complete");
        }

        /// <summary>
        /// Copies the chosen item into the result fields, marks the result as Ok and closes only
        /// the list popup.
        /// </summary>
        void SingleSelectItemChosen(SelectableItem sel)
        {
            PopupSelId = sel.Id;
            PopupSelText = sel.Title;
            PopupSelRow = sel.SelPos;
            PopupCloseType = PopupResult.Ok;
            this.CloseGenericPopup(false);

        }

        /// <summary>
        /// Flips the item's Selected flag without closing the popup.
        /// </summary>
        void MultiSelectItemChosen(SelectableItem sel)
        {
            sel.Selected = !sel.Selected;
            System.Console.WriteLine("MultiLine Item Selected");
        }

        /// <summary>
        /// Shows title and items in a popup list. In single-select mode, tapping a row closes it
        /// with that row as the result; in multi-select mode, rows toggle their Selected flags in
        /// the caller's list until OK or Cancel.
        /// </summary>
        public void SelectFromList(string popupID, string title, List<SelectableItem> items, bool multiSelect, int widthReq, bool fitHeight = true)
        {
            System.Console.WriteLine(string.Format("ID: {0} Title: {1} ", popupID, title));
            // Stored in a field because the ItemSelected handler reads it when a row is picked.
            PopupIsMultiSelect = multiSelect;
            this.PopupId = popupID;
            RelativeLayout popupLayout = new RelativeLayout
            {
                BackgroundColor = App.ClrDlgBackground,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            Label headerTitle = new Label
            {
                Text = title,
                TextColor = App.ClrDlgText,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                WidthRequest = widthReq
            };
            // Fixed 30 high header strip across the full width, 1 from the top.
            popupLayout.Children.Add(
                headerTitle,
                Constraint.Constant(0), // Static position.
                Constraint.Constant(1),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width;
                }),
                Constraint.Constant(30));

            Button OKBtn = null;
            // Only multi-select popups get an OK button; single-select popups close when a row is
            // picked.
            if (multiSelect)
            {
                OKBtn = new Button { Text = "OK" };
                OKBtn.IsEnabled = true;
                OKBtn.Command = new Command(() =>
                {
                    System.Console.WriteLine("OK Pressed");
                    if (this.PopupEntryView != null)
                    {
                        this.PopupSelText = this.PopupEntryView.Text;

                    }
                    else if (this.PopupEditorView != null)
                    {
                        this.PopupSelText = this.PopupEditorView.Text;
                    }
                    this.PopupCloseType = PopupResult.Ok;
                    this.CloseGenericPopup(false);
                });


            }

            Button CancelBtn = new Button { Text = "Cancel" };
            CancelBtn.IsEnabled = true;
            CancelBtn.Command = new Command(() =>
            {
                System.Console.WriteLine("Cancel Pressed");
                this.PopupCloseType = PopupResult.Cancel;
                this.CloseGenericPopup(false);
            });

            if (multiSelect)
            {
                // Multi-select uses two buttons in the bottom row, single-select just Cancel.
                SetupBottomButtons(popupLayout, 200, OKBtn, CancelBtn);
            }
            else
            {
                SetupBottomButtons(popupLayout, widthReq, CancelBtn);
            }

            ListView list = new ListView
            {
                RowHeight = 36,
                BackgroundColor = App.ClrDlgBackground,
                SeparatorColor = App.ClrDlgSeparator
            };

            list.ItemTemplate = new DataTemplate(typeof(PopupSelectTextCell));

            list.ItemSelected += (sender, e) =>
            {
                if (e.SelectedItem == null)
                {
                    return;
                }
                SelectableItem s = e.SelectedItem as SelectableItem;

                // Rows whose CanSelect is false keep their Selected flag, but in single-select
                // mode they still close the popup as the choice.
                if (s.CanSelect)
                {
                    s.Selected = !s.Selected;
                }
                if (!PopupIsMultiSelect)
                {
                    SingleSelectItemChosen(s);
                }

            };

            // Clearing the selection after each tap means tapping the same row again raises
            // ItemSelected again. The null event this causes is ignored by the check above.
            list.ItemTapped += (sender, e) =>
            {
                ((ListView)sender).SelectedItem = null;
            };

            list.ItemsSource = items;

            // The list starts 3 below the header and leaves 50 at the bottom for the button row
            // and a gap.
            popupLayout.Children.Add(list,
                            Constraint.Constant(5d),
                            Constraint.RelativeToParent((parent) =>
                            {
                                double listTop =
                                (headerTitle.Y + headerTitle.Height + 3d);
                                System.Console.WriteLine("List Y:{0}", listTop);
                                return (headerTitle.Y + headerTitle.Height + 3d);
                            }),
                            Constraint.RelativeToParent((parent) =>
                            {
                                return parent.Width - 10;
                            }),
                            Constraint.RelativeToParent((parent) =>
                            {
                                return parent.Height - (headerTitle.Height) - 40d - 10d;
                            }));

            if (fitHeight)
            {
                // Example: 5 items with row height 36 give 40 + 3 + 180 + 40 = 263, which caps the
                // popup height in MakeGenericPopup.
                this.ListPopupBestHeight = PupupTitleHeight + 3 + (items.Count * list.RowHeight) + ButtonBarHeight;
            }
            // A height of -30 asks for a 30 margin at top and bottom, with the fitted height
            // applied when it is smaller.
            this.MakeGenericPopup(popupID, popupLayout, widthReq, -30, 0);
        }

        /* keyboardType, T for text, N for number */
        public void PromptForText(string popupID, string initialValue, string promptText, int numLines, int widthReq, FunctionOneStringParameter validate = null, char keyboardType = 'T')
        {
            // Shows a prompt with an Entry for a single line or an editor for more lines. OK runs
            // the optional validator before storing the text in PopupSelText and closing with Ok.
            this.ValidateStringEntry = validate;

            // The base height of 140 grows by 30 per extra line. Example: 4 lines give 140 + 3 *
            // 30 = 230.
            int popupHeight = 140;
            if (numLines > 1)
            {

                popupHeight += ((numLines - 1) * 30);
            }

            this.PopupEntryView = null;
            this.PopupEditorView = null;

            // Preloads the result with the initial value.
            this.PopupSelText = initialValue;


            RelativeLayout popupLayout = new RelativeLayout
            {
                BackgroundColor = App.ClrDlgBackground,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            Label title = new Label
            {
                Text = promptText,
                TextColor = App.ClrDlgText,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap,
                WidthRequest = widthReq
            };
            popupLayout.Children.Add(
                title,
                Constraint.Constant(0), // Static position.
                Constraint.Constant(1),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width;
                }),
                Constraint.Constant(50));

            Button OKBtn = new Button { Text = "OK" };
            OKBtn.IsEnabled = true;
            // Reads whichever input view this prompt created. If validation fails, it returns with
            // the popup still open and PopupSelText unchanged.
            OKBtn.Command = new Command(() =>
            {
                string newValue = "";



                if (this.PopupEntryView != null)
                {
                    newValue = this.PopupEntryView.Text;
                }
                else if (this.PopupEditorView != null)
                {
                    newValue = this.PopupEditorView.Text;
                }
                System.Console.WriteLine("OK Pressed");
                if (this.ValidateStringEntry != null)
                {
                    bool valRes = this.ValidateStringEntry(newValue);
                    if (!valRes)
                    {
                        return;
                    }
                }
                this.PopupSelText = newValue;
                this.PopupCloseType = PopupResult.Ok;
                this.CloseGenericPopup(false);

            });

            Button CancelBtn = new Button { Text = "Cancel" };
            CancelBtn.IsEnabled = true;
            CancelBtn.Command = new Command(() =>
            {
                System.Console.WriteLine("Cancel Pressed");
                this.PopupCloseType = PopupResult.Cancel;
                this.CloseGenericPopup(false);
            });


            DateTime delayStart = DateTime.Parse("2015-01-01 00:00:00.000");
            DateTime delayEnd = DateTime.Parse("2015-01-01 00:00:00.100");
            // The difference between the two parsed timestamps is 100 milliseconds, used as the
            // delay before focusing the input.
            TimeSpan duration = delayEnd.Subtract(delayStart);

            // Exactly one line gets an Entry. Any other count, 0 included, gets the multi-line
            // editor.
            if (numLines == 1)
            {
                Keyboard kType = Keyboard.Text;
                if (keyboardType == 'N')
                {
                    kType = Keyboard.Numeric;
                }

                PopupEntryView = new Entry { Text = initialValue, BackgroundColor = Color.White, TextColor = Color.FromRgb(30, 30, 30), Keyboard = kType };
                Utils.FormatEntry(PopupEntryView);
                if (PopupEntryView != null)
                {
                    // Focuses the Entry once after the delay. Returning false stops the timer from
                    // repeating.
                    Device.StartTimer(duration, () =>
                    {
                        System.Console.WriteLine("timer done");
                        PopupEntryView.Focus();
                        return false;
                    });
                }

                popupLayout.Children.Add(
                    PopupEntryView,
                    Constraint.Constant(5d),
                    Constraint.RelativeToParent((parent) =>
                    {
                        // Places the Entry just under the 50 high title, overlapping by 2 on iOS
                        // and 10 elsewhere. Example: on Android, 1 + 50 - 10 gives y 41.
                        double entryTop =
                               title.Y + title.Height + ((Device.RuntimePlatform == "iOS") ? -2 : -10);
                        return entryTop;
                    }),
                    Constraint.RelativeToParent((parent) =>
                    {
                        return parent.Width - 10;
                    }),
                    Constraint.Constant(40d));
            }
            else
            {
                // Multi-line input uses a CustomExtendedEditor at font size 20. Its laid-out
                // height is 30 per line, from the constraint below.
                this.PopupEditorView = new CustomExtendedEditor
                {
                    BackgroundColor = Color.White,
                    FontSize = 20,
                    HeightRequest = numLines * 3,
                    Keyboard = Keyboard.Default,
                    Text = initialValue,
                    TextColor = Color.Black
                };

                Device.StartTimer(duration, () =>
                {
                    System.Console.WriteLine("timer done");
                    PopupEditorView.Focus();
                    return false;
                });
                popupLayout.Children.Add(
                    PopupEditorView,
                    Constraint.Constant(8d),
                    Constraint.RelativeToParent((parent) =>
                    {
                        return title.Y + title.Height + ((Device.RuntimePlatform == "iOS") ? -2 : -10); ;
                    }),
                    Constraint.RelativeToParent((parent) =>
                    {
                        return parent.Width - 16;
                    }),
                                   Constraint.Constant(numLines * 30));
            }

            // The minimum width of 260 is applied after the title label took the original
            // widthReq.
            if (widthReq < 260)
            {
                widthReq = 260;
            }

            SetupBottomButtons(popupLayout, widthReq, OKBtn, CancelBtn);

            // A positive height with yPos 30 places the prompt 30 from the top.
            MakeGenericPopup(popupID, popupLayout, widthReq, popupHeight, 30);
        }




        /// <summary>
        /// Places up to three buttons in equal slots along the bottom edge of rel, each
        /// ButtonBarHeight high, and styles each button against rel's background colour.
        /// </summary>
        public void SetupBottomButtons(
            RelativeLayout rel,
            int viewWidth,
            Button btn1,
            Button btn2 = null,
            Button btn3 = null)
        {

            int buttonHeight = ButtonBarHeight;
            // The slot count is the index of the last non-null button plus one. For example, btn1
            // and btn3 with btn2 null still make three slots, leaving the middle one empty.
            int numButtons = 3;

            Button[] buttons = { btn1, btn2, btn3 };
            for (int i = 0; i < 3; i++)
            {
                if (buttons[i] != null)
                {
                    numButtons = i + 1;
                }
            }

            for (int i = 0; i < numButtons; i++)
            {
                Utils.FormatButton(buttons[i], rel.BackgroundColor);
            }


            if (buttons[0] != null)
            {
                rel.Children.Add(
                buttons[0],
                Constraint.Constant(2d),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Height - buttonHeight;
                }),
                Constraint.RelativeToParent((parent) =>
                {
                    // Each slot is the parent width divided by the slot count, minus 4. Example: a
                    // width of 300 with two buttons gives 146-wide buttons at x 2 and x 152.
                    return (parent.Width / numButtons) - 4d;
                }),
                Constraint.Constant(buttonHeight));
            }

            if (buttons[1] != null)
            {
                rel.Children.Add(
                    buttons[1],
                    Constraint.RelativeToParent((parent) =>
                    {
                        return 2d + ((parent.Width / numButtons));
                    }),
                    Constraint.RelativeToParent((parent) =>
                    {
                        return parent.Height - buttonHeight;
                    }),
                    Constraint.RelativeToParent((parent) =>
                    {
                        return (parent.Width / numButtons) - 4d;
                    }),
                    Constraint.Constant(buttonHeight));
            }
            if (buttons[2] != null)
            {
                rel.Children.Add(
                buttons[2],
                Constraint.RelativeToParent((parent) =>
                {
                    return 2d + ((parent.Width / numButtons) * 2);
                }),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Height - buttonHeight;
                }),
                Constraint.RelativeToParent((parent) =>
                {
                    return (parent.Width / numButtons) - 4d;
                }),
                Constraint.Constant(buttonHeight));
            }
        }
        /// <summary>
        /// Created on the first ShowActivity(true) call. Later calls only show or hide this same
        /// indicator.
        /// </summary>
        Xamarin.Forms.ActivityIndicator ActIndicator;

        /// <summary>
        /// Shows a large spinner over the page. Hiding it keeps the control in MainPanel for reuse.
        /// </summary>
        public void ShowActivity(bool show)
        {
            System.Console.WriteLine("Show   Activity");

            if (show)
            {
                if (ActIndicator == null)
                {
                    ActIndicator = new Xamarin.Forms.ActivityIndicator
                    {
                        IsVisible = false,
                        IsRunning = false,
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        Scale = 4,
                    };

                    // Only x and y are constrained, so the indicator's top-left corner is placed
                    // at the panel's center.
                    MainPanel.Children.Add(ActIndicator,
                    Constraint.RelativeToParent((p) =>
                    {
                        return p.Width / 2;
                    }),
                    Constraint.RelativeToParent((p) =>
                    {
                        return p.Height / 2;
                    }));



                }
                this.ActIndicator.IsVisible = true;
                this.ActIndicator.IsRunning = true;
            }
            else
            {
                if (this.ActIndicator != null)
                {
                    this.ActIndicator.IsVisible = false;
                    this.ActIndicator.IsRunning = false;
                }
            }
        }

        /// <summary>
        /// Appends to the current title, so calling it twice repeats the suffixes. Example: "Show"
        /// with both flags becomes "Show - Expired - (View Only)".
        /// </summary>
        public void AdjustTitle(bool readOnly, bool expired)
        {
            if (expired)
            {
                this.Title += " - Expired";
            }
            if (readOnly)
            {
                this.Title += " - (View Only)";
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
    }
}
