/*
 * A test and maintenance page that fills its detail area with a column of buttons, each running
 * one action. The actions demonstrate the base page's popups, run in-app purchase debug options,
 * change settings, send test messages and copy database files locally or to and from a web
 * service. The selection tests store their items in selItems, and PopupIsComplete reads those same
 * items back after a popup closes. The three web transfers share one pattern: require a UserID
 * setting, require internet, set up a call on the shared WebAccess, add parameters, await
 * PostData, then report the "Result" value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Xamarin.Forms;

namespace Theatre
{
    /// <summary>
    /// Inherits the right-hand menu and popup machinery; the constructor must assign DetailArea and
    /// call BuildRightMenu for the page to show its buttons and menu.
    /// </summary>
    public class PurchasedScriptPage : RightMenuWithPopupsPage
    {

        /// <summary>
        /// Thirty placeholder entries filled by BuildRightMenu and handed to InitializeRightMenu.
        /// </summary>
        List<SelectableItem> menuItems;
        /// <summary>
        /// Stays null until a selection test runs, then is replaced by each new test. The same
        /// object list is passed to SelectFromList, and PopupIsComplete later prints the Selected
        /// flags from these objects.
        /// </summary>
        List<SelectableItem> selItems;

        /// <summary>
        /// Root layout of the page; the order of its Children.Add calls in the constructor decides
        /// the on-screen button order.
        /// </summary>
        StackLayout panel;
        ScrollView ScrlView;

        /// <summary>
        /// Lets the base handle the menu choice first, then logs the chosen position and id.
        /// </summary>
        public override void MenuSelected(int pos, string id)
        {

            base.MenuSelected(pos, id);
            System.Console.WriteLine("Purchased Menu Pos:{0} ID:{1}", pos, id);

        }

        private void testEditor()
        {

        }

        /// <summary>
        /// The local popup is always null when tested, so every call builds a new pink stack
        /// holding three centred labels.
        /// </summary>
        private void TestPopup()
        {
            StackLayout popup = null;
            System.Console.WriteLine("Generic Popup");
            if (popup == null)
            {
                StackLayout stk = new StackLayout()
                {
                    BackgroundColor = Color.Pink,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Spacing = 1
                };
                popup = stk;
                Label l1 = new Label() { Text = "This is LABEL 1", HorizontalOptions = LayoutOptions.CenterAndExpand };
                Label l2 = new Label() { Text = "This is a much longer LABEL for 2", HorizontalOptions = LayoutOptions.CenterAndExpand };
                Label l3 = new Label() { Text = "This is Label 3", HorizontalOptions = LayoutOptions.CenterAndExpand };
                stk.Children.Add(l1);
                stk.Children.Add(l2);
                stk.Children.Add(l3);
                System.Console.WriteLine("After creating Generic Popup stack");
            }
            // Passes the built stack to the base with the id "GenericPopup" and fixed numeric
            // arguments.
            MakeGenericPopup("GenericPopup", popup, 250, 300, 0);
            System.Console.WriteLine("After Call to make Generic Popup");
        }

        /// <summary>
        /// Logs the close type, selected id, text, row and popup id that the base exposes for the
        /// last popup.
        /// </summary>
        public override void PopupIsComplete()
        {
            System.Console.WriteLine("\nPopupComplete CloseType:{0} SelID:{1} Text:{2} POS:{3}  ID:{4}",
                                     PopupCloseType, PopupSelId, PopupSelText, PopupSelRow, PopupId);
            // Guard for popups closed before any selection test has run. Once a selection test has
            // set selItems, later popups of any kind also print that list.
            if (selItems != null)
            {
                System.Console.WriteLine("After Selection");
                foreach (SelectableItem si in selItems)
                {
                    System.Console.WriteLine("{0} - {1} = {2}", si.Id, si.Title, si.Selected);
                }
            }
        }


        /// <summary>
        /// Declares every button with an inline Command lambda, adds the buttons to panel, then
        /// installs panel and the right menu.
        /// </summary>
        public PurchasedScriptPage()
        {
            System.Console.WriteLine("PurchasedScriptPage constructor");
            Title = "Purchased Script";
            // A column that fills the page; Spacing 1 keeps the buttons close together.
            panel = new StackLayout
            {
                BackgroundColor = Color.Aqua,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 1,
                HeightRequest = 16
            };

            Label labelPuchased = new Label { Text = "Purchased Script", HorizontalOptions = LayoutOptions.CenterAndExpand };

            Button genericPopup = new Button
            {
                Text = "Generic popup",
                IsEnabled = true,
                Command = new Command(() =>
                {
                    System.Console.WriteLine("test Generic  popup");
                    TestPopup();
                })
            };
            Button textPopup = new Button
            {
                Text = "Get Text Line popup",
                Command = new Command(() =>
                {
                    System.Console.WriteLine("test Get Text Line popup");
                    // Opens a text prompt with the id "PromptName", a default value and a caption;
                    // the editor button below uses the id "PromptDesc" and different numeric
                    // arguments.
                    PromptForText("PromptName", "Alex", "Enter Name", 1, 100);
                    // Called as soon as PromptForText returns, so the base must have created
                    // PopupEntryView by then; the editor popup is not given focus this way.
                    PopupEntryView.Focus();
                })
            };
            Button textareaPopup = new Button
            {
                Text = "Editor popup",
                Command = new Command(() =>
                {
                    System.Console.WriteLine("test Editor popup");
                    PromptForText("PromptDesc", "A Musical", "Enter Description", 3, 133);
                })
            };
            Button singleSelection = new Button
            {
                Text = "Single selection popup",
                Command = new Command(() =>
                {
                    TestSingleSelection();
                })
            };
            Button multiSelection = new Button
            {
                Text = "Multi selection popup",
                Command = new Command(() =>
                {
                    TestMultiSelection();
                })
            };
            Button htmlPopup = new Button
            {
                Text = "HTML popup",
                Command = new Command(() =>
                {
                    TestHtmlPopup();
                })
            };
            Button btnConvertLegacyFiles = new Button
            {
                Text = "Convert Legacy Android Files",
                Command = new Command(() =>
                {

                    // Passes this page to the conversion routine.
                    AppData.Instance.ConvertLegacyAndroidFileStructure(this);
                })
            };
            Button btnDeleteSettings = new Button
            {
                Text = "Delete App Settings",
                Command = new Command(() =>
                {
                    DeleteAppSettingFile();
                })
            };
            Button btnCopyMasterlocal = new Button
            {
                Text = "Copy Master.sdb  1",
                Command = new Command(() =>
                {
                    CopyMasterSdb();
                })
            };
            Button btnCopyMasterWeb = new Button
            {
                Text = "Master.sdb --> Web",
                Command = new Command(() =>
                {
                    CopyMasterToWeb();
                })
            };
            Button btnCopyWebMaster = new Button
            {
                Text = "Web --> Master.sdb",
                Command = new Command(() =>
                {
                    CopyWebToMaster();
                })
            };
            Button btnScriptPub = new Button
            {
                Text = "'Publish' Sript",
                Command = new Command(() =>
                {
                    // Both flags true, so members marked as cast and members marked as crew are
                    // all included in the upload.
                    PublishToCast(true, true);
                })
            };
            Button btnSendEMail = new Button
            {
                Text = "Test Send Email",
                IsEnabled = true,
                Command = new Command(() =>
                {
                    System.Console.WriteLine("Test Send Email");
                    TestSendEmail();
                })
            };
            Button btnSendText = new Button
            {
                Text = "Test Text message",
                IsEnabled = true,
                Command = new Command(() =>
                {
                    System.Console.WriteLine("Test Send Text");
                    TestSendText();
                })
            };
            Button btnPhoneCall = new Button
            {
                Text = "Test Phone call",
                IsEnabled = true,
                Command = new Command(() =>
                {
                    System.Console.WriteLine("Test Phone Call");
                    TestPhoneCall();
                })
            };
            Button btnMakeSampleScript = new Button
            {
                Text = "Make Sample Script",
                IsEnabled = true,
                Command = new Command(() =>
                {
                    System.Console.WriteLine("Test Phone Call");
                    AppData.Instance.SetupDemoScript();
                })
            };
            Button btnTestInAppShowPath = new Button
            {
                Text = "Directory of root / Type In-App File",
                IsEnabled = true,
                Command = new Command(() =>
                {
                    // The five in-app purchase buttons differ only in the option number passed
                    // here, from 1 to 5.
                    InAppPurchasing.DebugOption(1);
                })
            };
            Button btnTestInAppDeleteFile = new Button
            {
                Text = "Delete In-App File",
                IsEnabled = true,
                Command = new Command(() =>
                {
                    InAppPurchasing.DebugOption(2);
                })
            };
            Button btnTestInAppProdIDs = new Button
            {
                Text = "Show products",
                IsEnabled = true,
                Command = new Command(() =>
                {
                    InAppPurchasing.DebugOption(3);
                })
            };
            Button btnCurrPurchases = new Button
            {
                Text = "Show Current purchases",
                IsEnabled = true,
                Command = new Command(() =>
                {
                    InAppPurchasing.DebugOption(4);
                })
            };
            Button btnRemovePurchase = new Button
            {
                Text = "Remove Purchase - Android",
                IsEnabled = true,
                Command = new Command(() =>
                {
                    // Compares the platform name as a string; on any other platform an alert is
                    // shown instead, and that alert is not awaited.
                    if (Device.RuntimePlatform == "Android")
                    {
                        InAppPurchasing.DebugOption(5);
                    }
                    else
                    {
                        DisplayAlert("Info", "Option only available for Android", "OK");
                    }
                })
            };
            Button btnBlankUserID = new Button
            {
                Text = "Set UserID to Blank",
                IsEnabled = true,
                Command = new Command(() =>
                {
                    // Clears the stored UserID. The grandfathered-settings check runs only when
                    // IsMyLines is true.
                    AppData.Instance.saveSetting("UserID", "", true);
                    if (AppData.Instance.IsMyLines)
                    {
                        InAppPurchasing.CheckGrandfatheredSettings();
                    }
                })
            };
            Button btnCalendarPage = new Button
            {
                Text = "Calendar Page",
                IsEnabled = true,
                Command = new Command(() =>
                {
                    // Pushes a new CalendarPage onto this page's navigation stack each time,
                    // without awaiting it.
                    Navigation.PushAsync(new CalendarPage());
                })
            };
            Button btnHideLearnScript = new Button
            {
                Text = "Hide Script Learn",
                IsEnabled = true,
                Command = new Command(() =>
                {
                    // The show and hide buttons call the same main-menu method and differ only in
                    // the flag.
                    AppData.Instance.MainMenu.SetLearnScriptVisibility(false);
                })
            };
            Button btnShowLearnScript = new Button
            {
                Text = "Show Script Learn",
                IsEnabled = true,
                Command = new Command(() =>
                {
                    AppData.Instance.MainMenu.SetLearnScriptVisibility(true);
                })
            };

            // Added in a different order from the declarations above; the order here is the order
            // shown on screen, from top to bottom.
            panel.Children.Add(btnRemovePurchase);
            panel.Children.Add(btnShowLearnScript);
            panel.Children.Add(btnHideLearnScript);
            panel.Children.Add(btnCurrPurchases);
            panel.Children.Add(btnTestInAppProdIDs);
            panel.Children.Add(btnBlankUserID);
            panel.Children.Add(btnTestInAppDeleteFile);
            panel.Children.Add(btnTestInAppShowPath);
            panel.Children.Add(btnCalendarPage);
            panel.Children.Add(btnMakeSampleScript);
            panel.Children.Add(btnScriptPub);
            panel.Children.Add(btnSendEMail);
            panel.Children.Add(btnSendText);
            panel.Children.Add(btnPhoneCall);
            panel.Children.Add(btnCopyMasterWeb);
            panel.Children.Add(btnCopyWebMaster);
            panel.Children.Add(genericPopup);
            panel.Children.Add(textPopup);
            panel.Children.Add(textareaPopup);
            panel.Children.Add(singleSelection);
            panel.Children.Add(multiSelection);
            panel.Children.Add(htmlPopup);
            panel.Children.Add(btnConvertLegacyFiles);
            panel.Children.Add(btnDeleteSettings);
            panel.Children.Add(btnCopyMasterlocal);

            // The page content is set before the right menu is built, matching the order the
            // constructor follows.
            DetailArea = panel;
            BuildRightMenu();
        }

        void TestSendEmail()
        {
            // "".Split(',') returns an array holding one empty string, not an empty array, so the
            // recipient list passed here has one blank entry.
            Messaging.SendEmail("Message From Director's Cut", "".Split(','), null, null, "Message From Director's Cut", false, "", this);
        }

        void TestSendText()
        {
            // Sends a fixed test SMS body to a fixed number, passing this page.
            Messaging.SendSms("555-010-0100", "Message From Director's Cut", this);

        }

        void TestPhoneCall()
        {
            // Starts a call to a fixed number with a display label, passing this page.
            Messaging.MakePhoneCall("555-010-0199", "Alex Land Line", this);
        }

        /// <summary>
        /// Copies the current script's Master.sdb up one level after the user confirms. For
        /// example, with scriptBasePath "/data" and scriptID "42", "/data/42/Master.sdb" is copied
        /// to "/data/Master.sdb" and overwrites any file already there.
        /// </summary>
        async void CopyMasterSdb()
        {
            AppData Ad = AppData.Instance;
            bool answer = await DisplayAlert("Reset Master.sdb?", "Are you sure you want to reset master database?\n", "Yes", "No");
            if (answer)
            {
                string sourceFile = Ad.scriptBasePath + "/" + Ad.scriptID + "/Master.sdb";
                string destFile;
                if (System.IO.File.Exists(sourceFile))
                {
                    destFile = Ad.scriptBasePath + "/Master.sdb";
                    System.IO.File.Copy(sourceFile, destFile, true);
                }
                else
                {
                    // Shown without await, so the method ends while the alert is still open.
                    DisplayAlert("Master", "Master.sdb not found!", "OK");
                }
            }

        }

        void fooBar()
        {
        }

        /// <summary>
        /// Deletes the settings file at the path AppData reports; File.Delete does nothing if the
        /// file is absent.
        /// </summary>
        void DeleteAppSettingFile()
        {
            string fname = AppData.Instance.appSettingsPath;
            System.IO.File.Delete(fname);
        }

        void TestHtmlPopup()
        {
            // Shows the named HTML file through the base page.
            ShowHTML("Tip_EditScript.htm");
        }

        /// <summary>
        /// Builds five items, SI-1 to SI-5 with SelPos 0 to 4, and preselects only i == 3, which is
        /// "Single Item 4".
        /// </summary>
        void TestSingleSelection()
        {
            System.Console.WriteLine("Test Single selection popup");
            selItems = new List<SelectableItem>();
            SelectableItem si;
            for (int i = 0; i < 5; i++)
            {
                si = new SelectableItem
                {
                    Title = String.Format("Single Item {0}", i + 1),
                    Id = String.Format("SI-{0}", i + 1),
                    SelPos = i,
                    Selected = false
                };
                if (i == 3)
                {
                    si.Selected = true;
                }
                selItems.Add(si);
            }
            // The boolean passed here is false, while the multi-selection test passes true with
            // the same trailing width.
            SelectFromList("SEL_ONE", "Select Single Item", selItems, false, 120);
        }

        /// <summary>
        /// Builds five items, MI-1 to MI-5, and preselects those where i % 3 == 0, that is i = 0
        /// and 3, giving MI-1 and MI-4.
        /// </summary>
        void TestMultiSelection()
        {
            System.Console.WriteLine("Test Multi selection popup");
            selItems = new List<SelectableItem>();
            SelectableItem si;
            for (int i = 0; i < 5; i++)
            {
                si = new SelectableItem
                {
                    Title = String.Format("Multi-Item {0}", i + 1),
                    Id = String.Format("MI-{0}", i + 1),
                    SelPos = i,
                    Selected = false
                };
                if (i % 3 == 0)
                {
                    si.Selected = true;
                }
                selItems.Add(si);
            }
            SelectFromList("SEL_MULTI", "Select Multiple Items", selItems, true, 120);
        }


        /// <summary>
        /// Creates thirty entries with ids I1 to I30, titles "Item 1" to "Item 30" and SelPos 0 to
        /// 29, all unselected.
        /// </summary>
        void BuildRightMenu()
        {
            menuItems = new List<SelectableItem>();
            for (int i = 0; i < 30; i++)
            {
                menuItems.Add(new SelectableItem
                {
                    Title = String.Format("Item {0}", i + 1),
                    Id = String.Format("I{0}", i + 1),
                    SelPos = i,
                    Selected = false
                });
            }
            InitializeRightMenu(menuItems, 200);//width of menu
        }

        /// <summary>
        /// Downloads the user's master database from the web service and reloads master data from
        /// it.
        /// </summary>
        async void CopyWebToMaster()
        {
            System.Console.WriteLine("CopyWebToMaster");
            AppData Ad = AppData.Instance;
            // An empty UserID means the user is not registered: they may jump to the web setup
            // menu, and the method returns whichever answer they give.
            if (Ad.getSetting("UserID", "").Equals(""))
            {
                bool answer;
                answer = await DisplayAlert("Error", "You must register on web to Download Data. Register now?", "Yes", "No");
                if (answer)
                {
                    Ad.MainMenu.Selected("mnuWebSetup");
                }
                return;
            }
            try
            {
                if (Ad.InternetIsAvailable())
                {
                    WebAccess wa = Ad.webAccess;
                    wa.SetupNewServiceCall("DownloadMasterDatabase", this);
                    wa.AddParam("UserID", Ad.getSetting("UserID", ""));
                    string metaStr = "";
                    // Per-user master file path; with UserID "17" it becomes scriptBasePath +
                    // "/__Masters__/17.sdb".
                    string masterFile = Ad.scriptBasePath + "/__Masters__/" + Ad.getSetting("UserID", "") + ".sdb";
                    ShowActivity(true);
                    // The activity indicator is hidden again right after the post. If PostData
                    // returns false, no message is shown.
                    bool success = await wa.PostData();
                    ShowActivity(false);
                    if (success)
                    {
                        string result = wa.GetResultValue("Result");
                        if (result == "OK")
                        {
                            string b64 = wa.GetResultValue("Base64String");
                            // An empty Base64String skips the save and the reload, but the success
                            // alert below is still shown.
                            if (b64 != "")
                            {
                                WebAccess.SaveEncodedStringToFile(b64, masterFile);
                                // Reloads master data so the file that was just written takes
                                // effect.
                                Ad.Master.LoadMasterData("");
                            }
                            await DisplayAlert("Upload", "Master successfully downloaded", "OK");
                        }
                        else
                        {
                            // Any Result other than "OK" is shown to the user as the message text.
                            await DisplayAlert("Upload", result, "OK");
                        }
                    }
                }
                else
                {
                    await DisplayAlert("Download problem", "Internet is not available", "OK");
                }

            }
            catch (Exception e)
            {
                // Hides the indicator in case the exception was thrown while it was showing, then
                // shows the full exception text.
                ShowActivity(false);
                await DisplayAlert("Connection Error", e.ToString(), "OK");
            }
        }

        /// <summary>
        /// Uploads the user's per-user master file, at the same path that CopyWebToMaster writes,
        /// as the base64 parameter "MasterSDB".
        /// </summary>
        async void CopyMasterToWeb()
        {
            AppData Ad = AppData.Instance;

            System.Console.WriteLine("CopyMasterToWeb");
            // Same registration gate as the download: a missing UserID either leads to web setup
            // or simply returns.
            if (Ad.getSetting("UserID", "").Equals(""))
            {
                bool answer;
                answer = await DisplayAlert("Error", "You must register on web to Upload Data. Register now?", "Yes", "No");
                if (answer)
                {
                    Ad.MainMenu.Selected("mnuWebSetup");
                }
                return;
            }
            try
            {
                if (Ad.InternetIsAvailable())
                {
                    WebAccess wa = Ad.webAccess;
                    wa.SetupNewServiceCall("UploadMasterDatabase", this);
                    wa.AddParam("UserID", Ad.getSetting("UserID", ""));
                    string metaStr = "";
                    string masterFile = Ad.scriptBasePath + "/__Masters__/" + Ad.getSetting("UserID", "") + ".sdb";
                    // The file is read and encoded before the indicator is shown, so a read
                    // failure goes straight to the catch block.
                    metaStr = WebAccess.GetFileAsEncodedString(masterFile);
                    System.Console.WriteLine("encode Size:" + metaStr.Length);
                    wa.AddParam("MasterSDB", metaStr);
                    ShowActivity(true);
                    bool success = await wa.PostData();
                    ShowActivity(false);
                    if (success)
                    {
                        string result = wa.GetResultValue("Result");
                        if (result == "OK")
                        {
                            await DisplayAlert("Upload", "Master successfully uploaded", "OK");
                        }
                        else
                        {
                            await DisplayAlert("Upload", result, "OK");
                        }
                    }
                }
                else
                {
                    await DisplayAlert("Upload problem", "Internet is not available", "OK");
                }

            }
            catch (Exception e)
            {
                ShowActivity(false);
                await DisplayAlert("Connection Error", e.ToString(), "OK");
            }


        }

        /// <summary>
        /// Uploads the current script, its production data and its .Png support files, along with a
        /// list of user ids to copy them to. The list is built from performance cast entries
        /// filtered by the two flags.
        /// </summary>
        async void  PublishToCast(bool toCast, bool toCrew)
        {
            System.Console.WriteLine("PublishToCast");
            AppData ad = AppData.Instance;
            if (ad.getSetting("UserID", "").Equals(""))
            {
                bool answer;
                answer = await DisplayAlert("Error", "You must register on web to Upload Data. Register now?", "Yes", "No");
                if (answer)
                {
                    ad.MainMenu.Selected("mnuWebSetup");
                }
                return;
            }
            MasterData master = ad.Master;
            List<ContactInfo> contacts = master.Contacts;
            List<CastMember> cast = ad.Performance.Cast;
            string uIDs = "";
            // The script version is set with an empty string before the upload data is gathered.
            ad.script.SetScriptVersion("");

            foreach (CastMember cm in cast)
            {
                bool ok = false;
                // A member counts if they are cast while toCast is set, or crew while toCrew is
                // set.
                if ((toCast && cm.IsCastMember) || (toCrew && cm.IsCrewMember))
                {
                    ok = true;
                }
                if (ok)
                {
                    // Matches on ContactId as a string against the member's ContactId converted
                    // with ToString. Only the first match is used, and members with no matching
                    // contact are skipped.
                    List<ContactInfo> cl = contacts.Where(x => (x.ContactId == cm.ContactId.ToString())).ToList();
                    if (cl.Count() > 0)
                    {
                        ContactInfo ct = cl[0];
                        string contactUid = ct.MyLinesUserId;
                        // Empty ids and "0" are left out, and ids are joined with commas. For
                        // example, contact ids "12", "0" and "34" give "12,34".
                        if (contactUid != "" && contactUid != "0")
                        {
                            if (uIDs != "")
                            {
                                uIDs += ",";
                            }
                            uIDs += ct.MyLinesUserId;
                        }
                    }
                }

            }
            Console.WriteLine("IDs: " + uIDs);
            try
            {
                if (ad.InternetIsAvailable())
                {
                    // The indicator is turned on before the setup; the ShowActivity(false) after
                    // the try block turns it off on every path, including when there is no
                    // internet.
                    ShowActivity(true);
                    WebAccess wa = ad.webAccess;
                    wa.SetupNewServiceCall("UploadPerformanceData", this);
                    wa.AddParam("UserID", ad.getSetting("UserID", ""));
                    wa.AddParam("ScriptID", ad.scriptID);
                    wa.AddParam("UsersToCopy", uIDs);
                    string scriptPath = ad.scriptBasePath + "/" + ad.scriptID;
                    string scriptFile1 = ad.scriptBasePath + "/" + ad.scriptID + "/Script.sdb";
                    string productionFile1 = ad.scriptBasePath + "/" + ad.scriptID + "/Production.sdb";
                    string s = WebAccess.GetFileAsEncodedString(scriptFile1);
                    string p = WebAccess.GetFileAsEncodedString(productionFile1);
                    wa.AddParam("ScriptSDB", s);
                    wa.AddParam("PerformanceSDB", p);
                    // Picks files in the script folder whose names end in ".Png" with that exact
                    // casing, and keeps only the part after the last "/" as the name.
                    IEnumerable<string> fnames = Directory.EnumerateFiles(scriptPath).Where(dir => dir.EndsWith(".Png"))
                                                          .Select(dir => dir.Substring(dir.LastIndexOf("/") + 1));
                    List<SupportFileInfo> pfList = new List<SupportFileInfo>();
                    SupportFileInfo pfi;
                    foreach (string s1 in fnames)
                    {
                        Console.WriteLine("stage: " + s1);
                        string fullBmpPath = scriptPath + "/" + s1;

                        // Each support file is sent as its bare name with its contents as an
                        // encoded string.
                        pfi = new SupportFileInfo();
                        pfi.FileName = s1;
                        pfi.FileContents = WebAccess.GetFileAsEncodedString(fullBmpPath);
                        pfList.Add(pfi);
                    }


                    // The support files are sent as one JSON array string rather than as separate
                    // parameters.
                    string fileListJson = Newtonsoft.Json.JsonConvert.SerializeObject(pfList.ToArray());
                    Console.WriteLine("JSON:" + fileListJson);
                    wa.AddParam("SupportFiles", fileListJson);
                    bool success = await wa.PostData();
                    if (success)
                    {
                        string result = wa.GetResultValue("Result");
                        if (result == "OK")
                        {
                            // Neither result alert is awaited, so the indicator is hidden below
                            // while the alert is still open.
                            DisplayAlert("Upload", "Script successfully uploaded", "OK");
                        }
                        else
                        {
                            DisplayAlert("Upload", result, "OK");
                        }
                    }
                }
                else
                {
                    await DisplayAlert("Upload problem", "Internet is not available", "OK");
                }

            }
            catch (Exception e)
            {
                ShowActivity(false);
                await DisplayAlert("Connection Error", e.ToString(), "OK");
            }
            // Runs after both the success path and the catch path; the catch has already hidden
            // the indicator, so this second call only repeats it.
            ShowActivity(false);
        }


    }
}
