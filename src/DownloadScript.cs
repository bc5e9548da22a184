/*
 * Lists the scripts the signed-in user can download, lets one be picked, and downloads it from the
 * cloud into the app, with an extra activation-code path when IsMyLines is set. Each time the page
 * appears it fetches the list from a web service and deserializes the JSON into ScriptInfo
 * objects, which DownloadScriptCell rows display and bind to. Cells read the page's width through
 * the static CurrentSelect, so the page constructor must run before any row is built. A download
 * confirms with the user, pulls the data, loads the script into AppData, and then reloads master
 * data and synchronizes according to the app mode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace Theatre
{
    /// <summary>
    /// One row of the script list: name, a checkmark shown while the bound ScriptInfo is Selected,
    /// and the ID. Below the two-line width threshold the row stacks vertically instead of
    /// horizontally.
    /// </summary>
    class DownloadScriptCell : ViewCell
    {
        private Label ScriptName;
        private Label ScriptId;
        private Image CheckmarkImage;
        private StackLayout layout;

        public DownloadScriptCell()
        {

            ScriptName = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                TextColor = Color.Black,
                LineBreakMode = LineBreakMode.TailTruncation
            };

            ScriptName.SetBinding(Label.TextProperty, "Name");

            ScriptId = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.Black,
                HorizontalOptions = LayoutOptions.End,
                LineBreakMode = LineBreakMode.TailTruncation,
            };
            ScriptId.FontSize = 12;

            CheckmarkImage = new Image
            {
                WidthRequest = 16,
                HeightRequest = 22,
                Source = ImageSource.FromResource("check_black.png"),
                HorizontalOptions = LayoutOptions.End,
            };
            // OneWay binding lets the checkmark follow Selected changes raised through
            // PropertyChanged, with no reset of the list.
            CheckmarkImage.SetBinding(VisualElement.IsVisibleProperty, "Selected", BindingMode.OneWay);


            layout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(10, 10, 10, 10),
                Children = { ScriptName, CheckmarkImage, ScriptId }
            };

            // Width is read once, when the cell is built; sizeChanged rebuilds the rows so this
            // test runs again after a resize.
            if (DownloadScriptPage.CurrentSelect.ScreenWidth < AppData.Instance.ScreenWidthForTwoLineSelect)
            {
                ScriptId.HorizontalOptions = LayoutOptions.Fill;
                layout.Orientation = StackOrientation.Vertical;
            }
            View = layout;
        }

        /// <summary>
        /// Sets the texts directly from the new item as well as through the binding. A null
        /// context, which occurs while rows are recycled or cleared, is ignored.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            ScriptInfo item = (ScriptInfo)BindingContext;
            if (item == null)
                return;

            ScriptName.Text = item.Name;
            // Compared after trimming, so a Name of " S1 " with an ID of "S1" leaves the ID label
            // blank.
            if ( item.Name.Trim() == item.ID.Trim() )
            {
// Don't show because it's redundant            
                ScriptId.Text = "";
            }
            else
            {
                ScriptId.Text = "   ID: " + item.ID;
            }
            CheckmarkImage.IsVisible = item.Selected;

        }

    }

    /// <summary>
    /// Shape of one entry in the service's "Scripts" JSON array; property names must match the JSON
    /// keys for Newtonsoft to fill them. Selected is local UI state and raises change notification
    /// for the cell's checkmark.
    /// </summary>
    public class ScriptInfo: INotifyPropertyChanged
    {
        public string __type { get; set; }
        public string ID { get; set; }
        public string Name { get; set; }
        public string OwnerId { get; set; }
        public string ScriptUpdateDTime { get; set; }
        bool selected;

        public event PropertyChangedEventHandler PropertyChanged;
        public bool Selected
        {
            get { return selected; }
            set
            {
                selected = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// CallerMemberName fills in "Selected" when called from that setter. The handler is copied
        /// to a local so the null check and the call see the same delegate.
        /// </summary>
        void OnPropertyChanged ([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            var changed = PropertyChanged;
            if (changed != null)
            {
                changed(this, new PropertyChangedEventArgs(propertyName));
            }
        }

    }

    public class SupportFileInfo
    {
        public string FileContents { get; set; }
        public string FileName { get; set; }
    }

    public class DownloadScriptPage : RightMenuWithPopupsPage
    {
        AppData Ad = AppData.Instance;
        ListView ScriptListView;
        StackLayout StackPanel;
        RelativeLayout RelativePanel;
        ActivityIndicator ActIndicator;
        /// <summary>
        /// Last row flagged Selected, kept so that the next pick can clear it and leave at most one
        /// checkmark shown.
        /// </summary>
        ScriptInfo PrevSelectedItem = null;
        string ActivatedScriptId = "";       // Used to signal what should be selected after we return from requesting an activation code
        Button DownloadBtn;

        /// <summary>
        /// Set by the constructor and read by DownloadScriptCell for the current screen width.
        /// </summary>
        public static DownloadScriptPage CurrentSelect;
        public DownloadScriptPage()
        {
            // Shared by the selection handler and the Download click handler through their
            // closures, so both see the same list.
            List<ScriptInfo> selectedItemsList = new List<ScriptInfo>();
            Title = "Download Script";
            CurrentSelect = this;

            ScriptListView = new ListView
            {
                RowHeight = 40,
                BackgroundColor = App.TextBackground,
            };
            ScriptListView.ItemTemplate = new DataTemplate(typeof(DownloadScriptCell));

            ScriptListView.ItemSelected += (sender, e) =>
            {
                if (e.SelectedItem == null)
                    return;
                var item = (e.SelectedItem as ScriptInfo);
                // Flips the tapped item, then clears the previously tapped one, so choosing B
                // after A leaves only B checked and only B in the list.
                item.Selected = !(item.Selected);
            

// Don't allow multiple selections - works better UI-wise to have only 1 selectable
                if(PrevSelectedItem != null)
                {
                    PrevSelectedItem.Selected = false;
                    selectedItemsList.Remove(PrevSelectedItem);
                }
                PrevSelectedItem = item;
                selectedItemsList.Add(item);
            };

            DownloadBtn = new Button();
            DownloadBtn.Text = "Download";
            Utils.FormatButton(DownloadBtn, App.TextBackground,"");
            DownloadBtn.Clicked += (sender, e) => DownloadFiles(selectedItemsList);
            Utils.FormatButton(DownloadBtn, App.TextBackground, "");

            StackPanel = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = { ScriptListView, DownloadBtn }
            };
            // Activation by code is offered only when IsMyLines is set.
            if (Ad.IsMyLines)
            {
                Button ActivationBtn = new Button();
                ActivationBtn.Text = "Activate";
                ActivationBtn.Clicked += (sender, e) => ActivateCode();
                Utils.FormatButton(ActivationBtn, App.TextBackground,"");
                StackPanel.Children.Add(ActivationBtn);
            }


            ActIndicator = new ActivityIndicator { IsVisible = false, IsRunning = false, VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.CenterAndExpand };
            ActIndicator.Scale = 2;



            RelativePanel = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.TextBackground,
            };

            // The panel fills the whole parent, and the spinner is drawn over it, with its origin
            // placed at the parent's midpoint.
            RelativePanel.Children.Add(StackPanel,
                                        Constraint.RelativeToParent((RelativeLayout p) => { return 0; }),
                                        Constraint.RelativeToParent((RelativeLayout p) => { return 0; }),
                                        Constraint.RelativeToParent((RelativeLayout p) => { return p.Width; }),
                                        Constraint.RelativeToParent((RelativeLayout p) => { return p.Height; }));
            RelativePanel.Children.Add(ActIndicator,
                                        Constraint.RelativeToParent((RelativeLayout p) => { return p.Width / 2; }),
                                        Constraint.RelativeToParent((RelativeLayout p) => { return p.Height / 2; }));

            SetupPageTips(AppData.Instance.IsMyLines ? "H_ML_DownloadScript.htm" : "H_SP_DownloadScript.htm");

            // Resizes go to sizeChanged, which rebuilds the rows for the new width.
            RelativePanel.SizeChanged += sizeChanged;
            DetailArea = RelativePanel;
        }

        /// <summary>
        /// Looks the item up by ID. If it is in the list and no longer selected it is removed;
        /// otherwise it is added whenever it is selected.
        /// </summary>
        private void ManageSelectedItems(List<ScriptInfo> selectedItemsList, ScriptInfo selectedItem)
        {   
            var itemInList = selectedItemsList.Find(x => x.ID == selectedItem.ID);

            if(itemInList != null && !(selectedItem.Selected))
            {
                selectedItemsList.Remove(selectedItem);
                return;
            }
            if( (selectedItem.Selected) )
            {
                selectedItemsList.Add(selectedItem);
            }

        }

        /// <summary>
        /// Works from the list view's current selection rather than the list passed in. It stops
        /// with an alert if nothing is selected or there is no connection, before any confirmation
        /// is shown.
        /// </summary>
        private async void DownloadFiles( List<ScriptInfo> selectedItemsList)
        {
            if (ScriptListView.SelectedItem == null)
            {
                await DisplayAlert("No Script", "No Script is selected.", "OK");
                return;
            }
            if (!Ad.InternetIsAvailable())
            {
                await DisplayAlert("Connection problem", "Internet is not available", "OK");
                return;
            }
            await CheckToDownloadScript(ScriptListView.SelectedItem as ScriptInfo);
        }

        /// <summary>
        /// Puts each name after a newline and before ", ", then drops the last two characters: "A"
        /// and "B" give "\nA, \nB".
        /// </summary>
        private async Task<string> GetAllSelectedScriptNames(List<ScriptInfo> selectedItemsList)
        {
            StringBuilder result = new StringBuilder();
            foreach (var listItem in selectedItemsList)
            {
                result.Append(Environment.NewLine + listItem.Name + ", ");
            }
            // Remove the last comma and space
            result.Remove(result.Length - 2, 2);
            return result.ToString();
        }

        /// <summary>
        /// Shows the spinner while the list loads. A null result from a failed load leaves the list
        /// view empty.
        /// </summary>
        private async void GetDownloadableScripts()
        {

            ActIndicator.IsVisible = true;
            ActIndicator.IsRunning = true;
            ScriptListView.ItemsSource = await LoadSciptNamesFromWebAsync();
            ActIndicator.IsVisible = false;
            ActIndicator.IsRunning = false;

        }

        protected override async void OnAppearing()
        {
            Console.WriteLine("OnAppearing...");
            base.OnAppearing();
            // Runs on every appearance, so the list is refreshed each time the user returns to the
            // page.
            GetDownloadableScripts();
        }

        /// <summary>
        /// Returns the parsed list only when the post succeeds and "Result" is "OK". A non-OK
        /// result is shown as an alert, and an exception is shown as its full text; in those cases,
        /// and when the post fails or the connection check fails, the method returns null.
        /// </summary>
        private async Task<List<ScriptInfo>> LoadSciptNamesFromWebAsync()
        {
            try
            {
                if (Ad.InternetIsAvailable())
                {

                    WebAccess wa = Ad.webAccess;
                    // Which list service is called depends on the IsMyLines mode.
                    string serviceName = Ad.IsMyLines ? "GetListOfUserScripts" : "GetListOfBtsScripts";
                    wa.SetupNewServiceCall(serviceName, this);

                    wa.AddParam("UserID", Ad.getSetting("UserID", ""));
                    wa.AddParam("OwnerID", Ad.getSetting("UserID", "")); // We are both the requestor and the owner since this is either a personal account or a Director
                    if (await wa.PostData())
                    {
                        string serviceResult = wa.GetResultValue("Result");

                        if (serviceResult.Equals("OK"))
                        {
                        string scriptsStr = wa.GetResultValue("Scripts");
                        List<ScriptInfo> entryList = JsonConvert.DeserializeObject<List<ScriptInfo>>(scriptsStr);

                            return entryList;
                        }
                        else
                            await DisplayAlert("Error", serviceResult, "OK");
                    }
                }
                else
                {
                    await DisplayAlert("Connection problem", "Internet is not available", "OK");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Connection Error", ex.ToString(), "OK");
                return null;
            }
            return null;

        }

        /// <summary>
        /// Returns the trimmed middle part only when the ID splits on '-' into exactly three parts:
        /// "X- 7 -Y" gives "7", and "X-Y" or "X-7-Y-Z" gives "".
        /// </summary>
        public static string GetOwnerIdFromScriptId(string scriptId)
        {
            string ownerId = "";
            string[] parsedScriptId = scriptId.Split('-');
            if (parsedScriptId.Length == 3)
            {
                ownerId = parsedScriptId[1].Trim();
            };
            return ownerId;
        }


        async Task CheckToDownloadScript(ScriptInfo selScript)
        {
            bool answer = await DisplayAlert("Confirmation", "Download the script?\n " + selScript.Name + "\n" + selScript.ID, "OK", "Cancel");
            if (answer)
            {
                Console.WriteLine(string.Format("UserId:{0}  ScriptID: {1} ScriptName: {2}", "", selScript.ID, selScript.Name));

                CloudAccess ca = new CloudAccess(this);

                // Timestamp taken before the download starts, and later stored as the last cloud
                // sync time.
                string cloudSycncDTime = Utils.TimeStamp();
                string ownerId = GetOwnerIdFromScriptId(selScript.ID);
                bool isProduction = true;
                // In IsMyLines mode, an entry with an empty OwnerId is treated as not a
                // production, which skips the master reload and the sync below.
                if (Ad.IsMyLines && selScript.OwnerId == "")
                    isProduction = false;

                // Stops silently when the download call returns false or the service result is not
                // "OK"; nothing is loaded in either case.
                if (! await ca.DownloadFromCloud(false, true, true, true, true, ownerId, selScript.ID, "None", isProduction))
                    return;

                if (ca.ServiceResult != "OK")
                    return;

                Ad.LoadScript(selScript.ID, selScript.Name);
                Ad.MainMenu.ChangeSelectedScript(selScript.Name);
                // Only in StagePro mode is the sync time written into the performance database,
                // opened and closed around the single write.
                if (Ad.IsStagePro)
                {
                    var data = Ad.Performance;
                    data.OpenDb();
                    data.SetDataBaseSetting("LastSyncCloudDTime", cloudSycncDTime);
                    data.CloseDb();
                }
//  Reload Master if owner changed  If ML or SP, need to download production set of data which has more data in it
                bool reloadMaster = (Ad.Master.OwnerID != Ad.script.OwnerId && Ad.IsStagePro);
                if( isProduction && Ad.IsMyLines )
                    reloadMaster = true;
                if (reloadMaster)
                    Ad.Master.LoadMasterData(Ad.script.OwnerId);


                // Gives "Script Downloaded and Selected" in IsMyLines mode and "Production
                // Downloaded and Selected" otherwise.
                string syncSource = Ad.IsMyLines ? "Script" : "Production";
                syncSource += " Downloaded and Selected";

                // IF ML - sync the downloaded and selected script - if production - it has the settings and scriptchar and calendar - all the extra stuff - add it to the device
                if (Ad.IsMyLines)
                {
                    if (isProduction)
                        await ca.SynchronizeDeviceAndCloud(true, syncSource);

                    // After the download, IsMyLines mode moves the menu to the view page.
                    Ad.MainMenu.Selected("mnuView");

                }
                else  // SP loads it all
                    await ca.SynchronizeDeviceAndCloud(true, syncSource);

                Console.WriteLine("contacts count={0},  Calendar count={1}", Ad.Master.Contacts.Count, Ad.Master.CalendarEvents.Count);
            }
        }

        /// <summary>
        /// Opens a prompt with the id "ACTIVATION_CODE", which PopupIsComplete later matches;
        /// RequireValue checks the entered text.
        /// </summary>
        private void ActivateCode()
        {
            PromptForText("ACTIVATION_CODE", "", "Enter Activation Code.  Obtain from Stage  Manager or Director", 1, 233, RequireValue, 'T');
        }

        /// <summary>
        /// Empty or whitespace-only text fails and shows an alert. The alert is not awaited, so the
        /// method returns false at once.
        /// </summary>
        private bool RequireValue(string s)
        {
            bool pass = true;
            if (s.Trim() == "")
            {
                DisplayAlert("Edit", "Value must be entered", "OK");
                pass = false;
            }
            return pass;
        }

        public override void PopupIsComplete()
        {
            Console.WriteLine("\nPopupComplete CloseType:{0} ID:{1} Text:{2}", PopupCloseType, PopupId, PopupSelText);

// Was the OK button selected = value 1
            if (PopupCloseType != PopupResult.Ok)
                return;

            // Dispatches by the id given when the prompt was opened; an unknown id does nothing.
            switch (PopupId)
            {
                case "ACTIVATION_CODE":
                    ProcessActivationCode(PopupSelText);
                    break;
            }
        }
        /// <summary>
        /// Posts the code for the current user. On "OK" it keeps the returned script ID and reloads
        /// the list only when that ID is non-empty. Failures are reported the same way as in the
        /// list load.
        /// </summary>
        private async void ProcessActivationCode( string ActivationCode )
        {
            try
            {
                if (Ad.InternetIsAvailable())
                {
                    WebAccess wa = Ad.webAccess;
                    string serviceName = "ApplyScriptActivationCodeML";
                    wa.SetupNewServiceCall(serviceName, this);

                    wa.AddParam("UserID", Ad.getSetting("UserID", ""));
                    wa.AddParam("ActivationCode", ActivationCode);
                    if (await wa.PostData())
                    {
                        string serviceResult = wa.GetResultValue("Result");

                        if (serviceResult.Equals("OK"))
                        {
// Returns the scriptID that is setup for access so after we get the updated list of downloadable scripts again,
// we can set the selected item to the one just activated
                            ActivatedScriptId = wa.GetResultValue("StringVal");
// Now refresh the list of downloadable scripts
                            if( ActivatedScriptId != "")
                                GetDownloadableScripts();
                        }
                        else
                            await DisplayAlert("Error", serviceResult, "OK");
                    }
                }
                else
                {
                    await DisplayAlert("Connection problem", "Internet is not available", "OK");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Connection Error", ex.ToString(), "OK");
            }
        }

        /// <summary>
        /// Clearing and restoring ItemsSource makes the list view build new cells, whose
        /// constructors pick the layout for the new width. Rows are 60 high when narrow to fit the
        /// stacked labels, and 40 otherwise.
        /// </summary>
        private void sizeChanged(object sender, EventArgs ev)
        {
            Console.WriteLine("SizeChanged:  DOWNLOAD SCRIPT : ({0} x {1})", ScreenWidth, ScreenHeight);

            var ds = ScriptListView.ItemsSource;
            ScriptListView.ItemsSource = null;  // Needed to trigger a repaint
            ScriptListView.ItemsSource = ds;

            ScriptListView.RowHeight = ScreenWidth < Ad.ScreenWidthForTwoLineSelect ? 60 : 40;



        }


    }
}
