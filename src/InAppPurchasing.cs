/*
 * Manages a single in-app "full version" product. It keeps a purchased flag ("Y", "N", or "?"
 * before setup) in memory and writes each assignment made through PurchasedStatus to a small text
 * file. It grants the flag to users whose stored user ID is below a threshold, and uses the
 * CrossInAppBilling plugin to buy, restore, list or consume the product. Initialize must run
 * first: it sets the file path, decides whether to simulate the store and loads the saved flag.
 * The popup's Buy and Restore buttons lead to MakePurchase and RestorePurchase, after which the
 * parent page shows an alert and AppData reloads the script.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;

namespace Theatre
{
  /// <summary>
  /// All state is static, so only one prompt and purchase flow is tracked at a time. A second
  /// PromptPurchaseOptions call replaces the page and menu name that pending callbacks will use.
  /// </summary>
  public static class InAppPurchasing
  {
    /// <summary>
    /// Assigned only after a successful connect in InitializeInApp. It keeps the last connected
    /// instance afterwards, which is why the finally blocks test it for null before disconnecting.
    /// </summary>
    private static IInAppBilling billing;
    
    /// <summary>
    /// Compared against creationDate in CheckGrandFatheredData. Initialize moves it to an earlier
    /// date when the device clock reads earlier than this value.
    /// </summary>
    private static DateTime grandFatheredDate = new DateTime (2018, 8, 13);
    // Grandfathered early users of Theatre
    private static int grandFatheredUserId = 112000;

    /// <summary>
    /// Starts true and is recomputed in Initialize. When true, MakePurchase and RestorePurchase ask
    /// the user through an alert instead of contacting the store.
    /// </summary>
    private static bool isSimulator = true;
    /// <summary>
    /// Holds the result of the last ConnectAsync call. Each store method checks it before querying
    /// or purchasing.
    /// </summary>
    private static bool isConnected;
    
    // Product ID : Could be an Array if there were more than one available for purchase
    private static string ProductFullVersionID = "full_version";
    private static string[] ProductIds = new String [] {ProductFullVersionID};

    // Local file to hold if a purchase was made
    private static string settingsPath = "";
    
    // Variable to hold parent page - for returned callbacks
    private static RightMenuWithPopupsPage ParentPage = null;
    /// <summary>
    /// "?" means nothing has been loaded or decided yet, and Initialize turns a remaining "?" into
    /// "N". Writes straight to this field (GetInfoFromFile, DebugOption) skip the file save that
    /// the property performs.
    /// </summary>
    private static string _purchasedStatus = "?";
    /// <summary>
    /// An empty string makes the purchase and restore handlers call ReloadScriptOnPurchase. Any
    /// other value is passed to ReloadScriptAfterPurchase as a menu name.
    /// </summary>
    private static string MenuAfterPurchase = "";
    /// <summary>
    /// Set to "CANCEL", "RESTORE" or empty only by MakeFullVersionPurchaseFromStore.
    /// MakePurchaseFromApp reads it to choose the success message.
    /// </summary>
    private static string ExtraPurchaseInfo = "";
            
    /// <summary>
    /// The setter persists every write, even an unchanged value, so settingsPath must already point
    /// at the file. Initialize sets that path before its first assignment.
    /// </summary>
    public static string PurchasedStatus {
        get { return _purchasedStatus; }
        set { 
          _purchasedStatus = value; 
          SavePurchasedStatus(value);
        }
    }
    
    /*---------------------- PromptPurchaseOptions ------------------------
     * 
     *   Purpose: Launch a prompt on a page notifying users of options
     * 
     * Type: * - Types include: 
     *         A.) Scripts limited - Purchase to load this script
     *         B.) About - Purchase information
     *         
     *   Description: Generates a custom popup 
     *   that will have 'OK' (or 'No'), 'Restore' and 'Buy'.  
     *   
     *   Parms: 
     *      msgType - Type as described above
     *      menuAfterPurchase - the name of the menuitem to launch after purchase
     * -------------------  */
    public static void PromptPurchaseOptions (string msgType, 
                                              RightMenuWithPopupsPage parentPage, string menuAfterPurchase){

        // Kept in static fields because the button commands and the async purchase handlers use
        // them after this method has returned.
        ParentPage = parentPage;
        MenuAfterPurchase = menuAfterPurchase;
        // The popup body. Children below are placed with fixed offsets and widths derived from the
        // parent's width, e.g. a 300-wide parent gives the title 284 and the message 280.
        RelativeLayout spinnerLayout = new RelativeLayout(){VerticalOptions=LayoutOptions.FillAndExpand, 
                                                          HorizontalOptions=LayoutOptions.FillAndExpand};
        spinnerLayout.BackgroundColor = Color.White;


        Label msgLabel1 = new Label {Text = "In-App Purchases" ,
                                     HorizontalOptions = LayoutOptions.CenterAndExpand};

        msgLabel1.FontSize = 20;

        Label msgLabel2 = new Label {
                    Text = "Scripts are limited to 50 lines.  An In-App purchase of $1.99 USD removes this restriction."
        };

        msgLabel2.FontSize = 15;

        // Layout Number 1: 
        spinnerLayout.Children.Add(msgLabel1,
            Constraint.Constant(8),
            Constraint.Constant(7),
            Constraint.RelativeToParent ((parent) => {return parent.Width -16;}),
            Constraint.Constant(30)
        );
        
        // Layout Msg 2 
        spinnerLayout.Children.Add(msgLabel2,
            Constraint.Constant(10),
            Constraint.Constant(40),
            Constraint.RelativeToParent ((parent) => {return parent.Width - 20;}),
            Constraint.Constant(100)
        );

        // ===== Navigation buttons ===============
        Button backOption = new Button{Text="OK", Command = new Command(() =>{
                            // Only dismisses the popup; no store call is made.
                            ParentPage.CloseGenericPopup(false);
                        } )};

 
        // The popup is closed first. The async void purchase then starts without being awaited, so
        // the command returns at once and the outcome appears later through DisplayAlert on
        // ParentPage.
        Button buyOption = new Button{Text="Buy", Command = new Command(() =>{
                            Console.WriteLine ("Buy");
                            ParentPage.CloseGenericPopup(false); 
                            MakePurchaseFromApp();
                        } )};
        Button restoreOption = new Button{Text="Restore", Command = new Command(() =>{
                            Console.WriteLine ("Restore");
                            ParentPage.CloseGenericPopup(false); 
                            RestorePurchaseFromApp();
                        } )};
                        
        // Any msgType other than exactly "About" gets the shorter question text and a "No" dismiss
        // button. "About" keeps the longer text and "OK".
        if (msgType != "About" ) {  // This is about opened up automatically
            msgLabel2.Text = "Script Limited to 50 lines.  Buy Full Version for $1.99 USD?";
            backOption.Text = "No";
        }
        
        // The purchased check runs after the msgType check, so its text wins for every msgType. It
        // passes only the dismiss button, with null for Restore and Buy.
        if (PurchasedStatus == "Y") {
            msgLabel2.Text = "You are all set! You have already purchased the ability to load scripts of more than 50 lines.";
            
            ParentPage.SetupBottomButtons (spinnerLayout, 250, backOption, null, null);
        } else {
            ParentPage.SetupBottomButtons (spinnerLayout, 280, backOption, restoreOption, buyOption);
        }

        ParentPage.MakeGenericPopup ("IN_APP_POPUP", spinnerLayout, 270, 160, 25);

    }
    
    /// <summary>
    /// Reached only from DebugOption case 5. On Android it consumes the first owned purchase with
    /// the full-version product ID, so the store account no longer holds it. On other platforms it
    /// just connects and disconnects.
    /// </summary>
    private static async void UnPurchaseProduct (){
            try {
                await InitializeInApp ();
                if (isConnected) {
                    if (Device.RuntimePlatform =="Android"){
                        // The purchase list comes from the store for this account, not from the
                        // local file.
                        IEnumerable<InAppBillingPurchase> inPlist = await billing.GetPurchasesAsync(ItemType.InAppPurchase);
                        if (inPlist != null) {
                            foreach (InAppBillingPurchase p in inPlist) {
                                Console.WriteLine ("=======================");
                                Console.WriteLine ("    -  ProductID: [{0}]", p.ProductId);
                                Console.WriteLine ("    -  trans Date: [{0}]", p.TransactionDateUtc);
                                if (p.ProductId == ProductFullVersionID) {
                                    InAppBillingPurchase response =
                                       await CrossInAppBilling.Current.ConsumePurchaseAsync(
                                          p.ProductId, p.PurchaseToken);
                                    break;
                                }
                            }
                        }
                    }
                }
            } catch (InAppBillingPurchaseException purchaseEx) {
                Console.WriteLine ("Issue: " + purchaseEx);
                string error = String.Empty;
                // A user cancel only records a message. AlreadyOwned reconnects and calls the
                // ConsumePurchaseAsync overload that takes the product ID, item type and payload.
                // Other purchase errors fall through with nothing done.
                switch (purchaseEx.PurchaseError) {
                    case PurchaseError.UserCancelled:
                        error = "User Cancelled.";
                        // Don't bother to invalidate in this case, it might have been a fluke
                        break;
                    case PurchaseError.AlreadyOwned:
                        // They already purchased this on the account and shouldn't be charged again. 
                        // Validate with your own server about the purchase -- you should never use your apps
                        // storage or cache for validation of Android!!
                        error = "Already Owned";
                        await InitializeInApp();
                        InAppBillingPurchase consumedResponse = await CrossInAppBilling.Current.ConsumePurchaseAsync(ProductFullVersionID, ItemType.InAppPurchase, "apppayload");
                        
                        break;
                }       
            } catch (Exception ex) {
                Console.WriteLine ("Issue connecting: " + ex);
            } finally {
                // Disconnects whether or not an exception occurred, before the plugin instance is
                // disposed below.
                await CrossInAppBilling.Current.DisconnectAsync();
            }
            CrossInAppBilling.Dispose();
    }
    
   /*---------------------- MakePurchaseFromApp ------------------------
     *   Purpose: Make a purchase from the In-App store and report the 
     *            result to the user.
     *            
     *   Call from: PurchasePrompt
     *   
     * -------------------  */
    private static async void MakePurchaseFromApp (){
       
        AppData ad = AppData.Instance;
        // "Y" also comes back without any store call when the flag is already set or the
        // grandfather check grants it. A store AlreadyOwned error counts as success as well.
        string purchaseResult = await MakePurchase ();
        
        if (purchaseResult == "Y") {
            // 'N' takes AppData out of demo mode so the reload below no longer applies the script
            // limit.
            ad.IsDemoMode = 'N';

            string message = "Purchase successfully completed.";
            // Messages are checked in order, so "CANCEL" overrides "RESTORE" if both appear in the
            // text.
            if (ExtraPurchaseInfo.Contains ("RESTORE")) {
                message = "Previously  purchased.    Purchase information has been restored.";
            }
            if (ExtraPurchaseInfo.Contains ("CANCEL")) {
                message = "You cancelled the purchase.  No changes.";
            }

            await ParentPage.DisplayAlert ("In-App Purchase", message, "OK");
            
            // The reload happens only after the user has dismissed the alert, because DisplayAlert
            // is awaited.
            if (MenuAfterPurchase == ""){
                ad.ReloadScriptOnPurchase();     
            }else{
                ad.ReloadScriptAfterPurchase (MenuAfterPurchase);  
            }
        }else{
            await ParentPage.DisplayAlert ("In-App Purchase", "Purchase not completed.", "OK");
        }
    }
    
    /// <summary>
    /// Mirrors MakePurchaseFromApp for restores. "N" covers both "no matching purchase found" and
    /// store errors, since RestoreFullVersionPurchaseFromStore swallows exceptions.
    /// </summary>
    private static async void RestorePurchaseFromApp (){
       
        string results = await RestorePurchase ();
        AppData ad = AppData.Instance;
        
        if (results == "Y") {
            ad.IsDemoMode = 'N';
            await ParentPage.DisplayAlert ("In-App Purchase", "Purchase successfully restored.", "OK");
            
            if (MenuAfterPurchase == ""){
                ad.ReloadScriptOnPurchase();     
            }else{
                ad.ReloadScriptAfterPurchase (MenuAfterPurchase);  
            }
        }else{
            await ParentPage.DisplayAlert ("In-App Purchase", "Purchase not restored.", "OK");
        }
    }
    
    /// <summary>
    /// An empty string is ignored, leaving memory and file untouched. Any other value is stored and
    /// saved without checking that it is "Y" or "N".
    /// </summary>
    public static void SetPurchasedValue (string val){
      
      // Only valid values are 'Y' or 'N'.
      if (val != ""){
          PurchasedStatus = val;
      }
        
    }
    
    /// <summary>
    /// The whole file text becomes the status and the setter is bypassed, so nothing is re-saved.
    /// Text other than exactly "Y", such as "Y" followed by a newline, counts as not purchased. A
    /// missing file leaves the status as it was, normally "?".
    /// </summary>
    private static void GetInfoFromFile (){
        
        if (System.IO.File.Exists (settingsPath)){
            string txt = System.IO.File.ReadAllText (settingsPath);
            _purchasedStatus = txt;
        }
    }
    /// <summary>
    /// May raise the status to "Y" and never lowers it. Callers run it before trusting a non-"Y"
    /// status, so qualifying users need no store call.
    /// </summary>
    private static void CheckGrandFatheredData (){
      
      AppData ad = AppData.Instance;
      
      string uIDStr = ad.getSetting("UserID","");
      int uId;
      
      // The && chain short-circuits. An empty or non-numeric setting skips the comparison,
      // "111999" qualifies, and "112000" does not.
      if (uIDStr != "" && (int.TryParse (uIDStr, out uId) && (uId < grandFatheredUserId) )){
          // Setting through the property saves "Y", so the next launch reads it from the file and
          // skips this check.
          PurchasedStatus = "Y";
          return;
      }
      
      DateTime? creationDate = null; 
      
      string settingsFileName = Path.Combine (AppData.Instance.scriptBasePath, "AppSettings.txt");
      Console.WriteLine ("Settings:[{0}]", settingsFileName);     
      
      if (File.Exists (settingsFileName)){
        
        // The date comparison runs only when creationDate holds a value. With it null, the method
        // just logs and returns with the status unchanged.
        if (creationDate != null) {
           Console.WriteLine ("Creation Date: {0}", creationDate);
           if (creationDate < grandFatheredDate) {
               PurchasedStatus = "Y";
               return;
           }
        }else{
           Console.WriteLine ("No Creation Date"); 
        }
        return;
      }    
      
    }
    
   
    
    /// <summary>
    /// The order matters: the saved file is read first, so a stored "Y" skips the grandfather
    /// check. Any grant from that check is persisted through the setter.
    /// </summary>
    private static void SetupInitialSettings (){
        
        GetInfoFromFile ();
        
        if ( PurchasedStatus != "Y"){
            CheckGrandFatheredData (); // Important: Check already purchased, etc. before prompt
        }
    }
    
    // StagePro does not do an in-app billing check
    public static async Task Initialize (){
      
      AppData ad = AppData.Instance;
      // Returns before settingsPath is set and before the "?" default is resolved. In that case
      // IsPurchased reports false.
      if(ad.IsStagePro) {
          return;
      }
      
      // The result is replaced a few lines below by the fingerprint test, which decides the final
      // value.
      isSimulator = ad.osVersion.Contains ("Simulator") ;  // Not implemented for IOS!
      
      // Only moves the threshold earlier, and only when the device clock reads earlier than the
      // current threshold.
      if (DateTime.Now < grandFatheredDate){
          grandFatheredDate = new DateTime (2018, 2, 1);
      }
       
      isSimulator = false;
      // Android.OS.Build.Fingerprint is an Android-only API, so this method depends on running on
      // Android.
      string fp = Android.OS.Build.Fingerprint;
      System.Console.WriteLine ("Fingerprint: [{0}]", fp);
      // Build fingerprints containing "vbox" or "generic" are treated as emulators, which switches
      // purchases and restores to the simulated alert dialogs.
      if (fp.Contains ("vbox") || fp.Contains ("generic")){
          isSimulator = true;
      }
      
      // Must be assigned before SetupInitialSettings, which reads this file and may write it
      // through the setter.
      settingsPath = Path.Combine (ad.scriptBasePath, "sys.txt");

      SetupInitialSettings ();
      
      // "?" here means no saved file and no grandfather grant. Assigning through the property
      // writes "N", so later launches load "N" from the file and still rerun the grandfather
      // check.
      if (_purchasedStatus == "?"){
          PurchasedStatus = "N";
      }
    }
    

    /// <summary>
    /// Only an exact "Y" counts; "N" and "?" and any other file content mean not purchased.
    /// </summary>
    public static bool IsPurchased (){
      
      return PurchasedStatus == "Y";

    }
    
    public static void CheckGrandfatheredSettings (){
        // Just check..
        CheckGrandFatheredData ();
    }
    
    /// <summary>
    /// The grandfather check runs first, so qualifying users return "Y" with no store call.
    /// </summary>
    public static async Task<string> RestorePurchase(){

      CheckGrandFatheredData ();
        
      if (PurchasedStatus == "Y") {
          // Nothing to do, just return  
          return PurchasedStatus;
      }
      
      // Simulated restore: the user's answer becomes the result. Only "Yes" is persisted, and with
      // no MainPage the current status is returned unchanged, possibly "?".
      if (isSimulator)  // Do simulated option here
      {
          string res = PurchasedStatus;
          Page MainPg = Application.Current.MainPage;
          if (MainPg != null){
              bool ans = await MainPg.DisplayAlert ("Emulate Restore", "Was Restore Successful?",
                              "Yes", "No");
              res = ans ? "Y": "N";
              if (ans){
                  PurchasedStatus="Y"; // Set in persistent store here
              }
              
          }
          return res;
      }
      
      bool found;
      
      // Both branches go through the setter, so a failed or errored restore saves "N" to the file.
      if (found = await RestoreFullVersionPurchaseFromStore ()){
          PurchasedStatus = "Y";
      }else{
        PurchasedStatus = "N";   
      }
      
      return PurchasedStatus;
    }
  
  
    /// <summary>
    /// Same flow as RestorePurchase, ending in a purchase attempt instead of a purchase-list
    /// lookup.
    /// </summary>
    public static async Task<string> MakePurchase(){
      
      CheckGrandFatheredData ();
        
      if (PurchasedStatus == "Y") {
          // Nothing to do, just return  
          return PurchasedStatus;
      }
      
      if (isSimulator)  // Do simulated option here
      {
          string res = PurchasedStatus;
          Page MainPg = Application.Current.MainPage;
          if (MainPg != null){
              bool ans = await MainPg.DisplayAlert ("Emulate Purchase", "Was Purchase Successful?",
                              "Yes", "No");
              res = ans ? "Y": "N";
              if (ans){
                  PurchasedStatus="Y"; // Set in persistent store here
              }
              
          }
          return res;
      }
      
      // The store helper returns true for a completed purchase and for an AlreadyOwned error.
      // Either way "Y" is saved.
      if (await MakeFullVersionPurchaseFromStore ()) {
          PurchasedStatus = "Y";
      }else{
       
        PurchasedStatus = "N";
      }
      
      return PurchasedStatus;
    }
    
    /// <summary>
    /// File.CreateText creates or truncates the file, so it holds only the latest value, which
    /// GetInfoFromFile later reads back as a whole.
    /// </summary>
    public static void SavePurchasedStatus (string purchasedValue){
        
        using (System.IO.StreamWriter outputFile = System.IO.File.CreateText (settingsPath))
              outputFile.WriteAsync (purchasedValue);
            
    }

    /*--------------------- DebugOption ------------------------
     * 
     *   Purpose: Debug menu options
     *            1 - Display files in script base
     *            2 - Delete the in-app file to revert to demo mode
     *            3 - Show Product Information
     *            
     *            4 - Show Purchase Information
     *            
     *            5 - Revert to demo mode
     *            
     * ---------------------------------------------------  */
    public static void DebugOption (int type) {
       // Values outside 1 to 5 do nothing. Cases 3, 4 and 5 start async store work without
       // awaiting it, so their console output arrives after this method returns.
       AppData ad = AppData.Instance;
        switch (type) {
            case 1:
              Console.WriteLine ("1 - Display root files\n {0} \n", ad.scriptBasePath);
              List<string> fileList = new List<string> (Directory.EnumerateFiles (ad.scriptBasePath));
              foreach (string file in fileList) {
                Console.WriteLine ("File: {0}", Path.GetFileName (file)); 
              }
              if (File.Exists (settingsPath)){
                
                  string fileTxt = "";
                  fileTxt = System.IO.File.ReadAllText (settingsPath);
                  Console.WriteLine ("in-app file contents: [{0}]", fileTxt);
              }else{
                Console.WriteLine ("No in-app file");    
              }
              break;
            // The backing field is set directly, so no file is recreated. Next launch finds no
            // file, runs the grandfather check and then saves "N".
            case 2:
              Console.WriteLine ("2 - Delete in-App Files");
              // Just delete the Settings Info
              if (File.Exists (settingsPath)){
                  File.Delete (settingsPath);
              }
              ad.IsDemoMode = 'Y';
              _purchasedStatus = "N";

              break;
            case 3:
              Console.WriteLine ("3 - Show Products");
              ShowProductInformation ();
              break;
            case 4:
                Console.WriteLine ("4 - Show Purchases");
                
                ShowPurchaseInformation ();
                
                break;
            // Resets demo mode and the in-memory flag but leaves the file as it is. The store-side
            // purchase is then consumed through UnPurchaseProduct.
            case 5:
                ad.IsDemoMode = 'Y';
                _purchasedStatus = "N";
                UnPurchaseProduct ();

                break;
        }
    }
    
    /**************      RealStore Function *******************************************/
    
    private static async Task<bool> InitializeInApp () {
        // billing is assigned only on success. On failure it keeps whatever instance an earlier
        // call stored.
        bool connected = await CrossInAppBilling.Current.ConnectAsync(ItemType.InAppPurchase);
        isConnected = connected;
        if (!isConnected) {
            return false;
        }
        billing = CrossInAppBilling.Current;
        return isConnected;
    }
    
    
    /*--------------------- RestoreFullVersionPurchaseFromStore ------------------------
     * 
     *   Purpose: Grab the list of purchases from Playstore/Appstore.  If product found,
     *            then that means full version was purchased and can be restored to the 
     *            device currently running Demo mode.
     *   
     *   Change Log: 
     *      2018:08:10 - Add default values prior to try block.
     * 
     * ---------------------------------------------------  */
    public static async Task<bool> RestoreFullVersionPurchaseFromStore () {
        // Defaults to false, so a connection failure, an empty list or any exception reports "not
        // restored".
        bool restoreSuccess = false;

        try {
            await InitializeInApp ();
            if (isConnected) {
                IEnumerable<InAppBillingPurchase> inPlist = await billing.GetPurchasesAsync(ItemType.InAppPurchase);
                if (inPlist != null) {
                    foreach (InAppBillingPurchase p in inPlist) {
                        Console.WriteLine ("=======================");
                        Console.WriteLine ("    -  ProductID: [{0}]", p.ProductId);
                        Console.WriteLine ("    -  trans Date: [{0}]", p.TransactionDateUtc);
                        // The first purchase whose product ID matches decides the result;
                        // purchases of other products are ignored.
                        if (p.ProductId == ProductFullVersionID) {
                            restoreSuccess = true;
                            break;
                        }
                    }
                }
            }
        } catch (InAppBillingPurchaseException exPurch) {
            Console.WriteLine ("Error: " + exPurch);
            Utils.Log ("IAP 1: " + exPurch); 
        } catch (Exception ex) {
            string eMsg = ex.Message;
            
        } finally {
            if (billing != null) {
                await billing.DisconnectAsync();
            }
        }      
        return restoreSuccess;
    }
    
     /*--------------------- MakeFullVersionPurchaseFromStore ------------------------
     * 
     *   Purpose: Opens up a prompt to make a purchase (Platform agnostic).
     *   
     *   Returns: true / false
     *   
     *   Change Log: 2018:08:10 Custom message for 'has already purchased' message.
     * 
     * ---------------------------------------------------  */
    public static async Task<bool> MakeFullVersionPurchaseFromStore () { 
        // Stays false unless the store reports Purchased or an AlreadyOwned error occurs.
        bool purchaseSuccess = false;
        
        // Cleared on each attempt so an earlier "CANCEL" or "RESTORE" does not pick the message
        // for this one.
        ExtraPurchaseInfo = "";
        InAppBillingPurchase purchase = null;
        try {
        
            await InitializeInApp ();
            if (isConnected) {
                purchase =
                    await CrossInAppBilling.Current.PurchaseAsync(
                    ProductFullVersionID, ItemType.InAppPurchase, "apppayload");
                // A returned purchase counts only in the Purchased state; any other state leaves
                // the result false.
                if (purchase != null && purchase.State == PurchaseState.Purchased){
                    purchaseSuccess = true;
                }
            }
        } catch (InAppBillingPurchaseException purchaseEx) {
            string error = String.Empty;
            Console.WriteLine ("  Purchase Error: [{0}]", purchaseEx.PurchaseError.ToString());
            // Cancel returns false with "CANCEL". AlreadyOwned returns true with "RESTORE" so the
            // caller shows the restored message. Other purchase errors return false with empty
            // info.
            switch (purchaseEx.PurchaseError) {
                case PurchaseError.UserCancelled:
                    error = "User Cancelled.";
                    ExtraPurchaseInfo = "CANCEL";
                    break;
                case PurchaseError.AlreadyOwned:
                    // They already purchased this on the account and shouldn't be charged again. 
                    // Validate with your own server about the purchase -- you should never use your apps
                    // storage or cache for validation of Android!!
                    error = "Already Owned";
                    purchaseSuccess = true;  // display restore message
                    ExtraPurchaseInfo = "RESTORE";  // Display different msg
                    break;
            }
            Console.WriteLine ("Purchase exception: [ {0} ]", error);
        } catch (Exception ex) {
            Console.WriteLine ("Issue connecting: " + ex);
            
        } finally {
            await CrossInAppBilling.Current.DisconnectAsync();
        }
        
        // Runs after the finally block has disconnected, on both the success and error paths.
        CrossInAppBilling.Dispose();
        
        return purchaseSuccess;
    }
    
    /// <summary>
    /// Console-only listing of every owned in-app purchase. The result stays false and is only seen
    /// by callers that await it.
    /// </summary>
    private static async Task<bool> ShowPurchaseInformation () {
        bool res = false;
        Console.WriteLine (" =====   Begin Show Purchases  =====");
        try {
            await InitializeInApp ();
            if (isConnected) {
                IEnumerable<InAppBillingPurchase> inPlist = await billing.GetPurchasesAsync(ItemType.InAppPurchase);
                if (inPlist != null) {
                    foreach (InAppBillingPurchase p in inPlist) {
                        Console.WriteLine ("  =======================");
                        Console.WriteLine ("    -  ProductID: [{0}]", p.ProductId);
                        Console.WriteLine ("    -  trans Date: [{0}]", p.TransactionDateUtc);
                    }
                }
            }
        } catch (InAppBillingPurchaseException exPurch) {
            Console.WriteLine ("Error: " + exPurch);
            Utils.Log ("IAP 1: " + exPurch); 
        } catch (Exception ex) {
            string eMsg = ex.Message;
        } finally {
            if (billing != null) {
                await billing.DisconnectAsync();
            }
        }
        Console.WriteLine (" =====    Done Show Purchases  =====");
        return res;
    }
    

    /// <summary>
    /// Starts GetProduct without awaiting it; the product details appear only on the console.
    /// </summary>
    private static void ShowProductInformation () {
        GetProduct (ProductFullVersionID);
    }
    
     /*************************** GetProduct **********************
     *  Purpose: Get a specific product from the Android Play Store or Apple
     *********************************************************************/
    public static async Task<InAppBillingProduct> GetProduct (string productId) {
        InAppBillingProduct productDetails = null;;
        try {
            await InitializeInApp ();
            if (isConnected) {
                // The plugin takes a collection of IDs, so the single ID is wrapped in a
                // one-element array.
                string[] productIds = {productId};
                IEnumerable<InAppBillingProduct> items = await billing.GetProductInfoAsync(ItemType.InAppPurchase, productIds);
                if (items != null) {
                    foreach (InAppBillingProduct p in items) {
                        Console.WriteLine ("==============");
                        Console.WriteLine ("  - Name: [{0}]", p.Name );
                        Console.WriteLine ("  - Description: [{0}]", p.Description);
                        Console.WriteLine ("  - ProductID: [{0}]", p.ProductId);
                        Console.WriteLine ("  - Price: [{0}]", p.LocalizedPrice);
                        Console.WriteLine ("  - Currency: [{0}]", p.CurrencyCode);
                    }
                }
            }
        } catch (Exception ex) {
            string eMsg = ex.Message;
        } finally {
            if (billing != null) {
                await billing.DisconnectAsync();
            }
        } 
        return productDetails;
    }
    
    /**************************** FullVersionPurchaseDate ***********************************
     * 
     * Purpose: If the Full Version app was purchased, obtain the date of original purchase.
     *          This will be needed because when the app is updated, there is a chance the
     *          data files will be deleted upon update. They should be kept in the private
     *          area of the device.
     *          
     *  Steps: (Android version)
     *     1.  Initialize In-Apps
     *     2 - Call GetPurchases
     *     3 - If > 0 items found (could be a list)
     *            - find the full version product (no date if not found)
     *            - Get the earliest date
     *     4 - set return date
     *     5 - finally, disable inApps
     * 
     * 
     ******************************************************************************************/
    public static async Task<DateTime?> FullVersionPurchaseDate () {
         // Stays null when not connected, when no purchase matches, or on a general exception.
         DateTime? originalPurchaseDate  = null;
         InAppBillingPurchase originalPurchase = null;

         try {
            await InitializeInApp ();
            if (isConnected) {
                IEnumerable<InAppBillingPurchase> inPlist = await billing.GetPurchasesAsync(ItemType.InAppPurchase);
                if (inPlist != null) {
                    if (inPlist.Any(p => p.ProductId == ProductFullVersionID)){
                        // Sorting by TransactionDateUtc before filtering makes FirstOrDefault pick
                        // the earliest matching purchase. Of two full-version purchases, the older
                        // one is used.
                        originalPurchase = inPlist
                              .OrderBy(o => o.TransactionDateUtc)
                              .Where(p => p.ProductId == ProductFullVersionID)
                              .FirstOrDefault();
                    }else{
                        originalPurchase = null;
                    }
                }
                if (originalPurchase != null){
                    // .Date drops the time of day, so a transaction recorded at 15:30 UTC yields
                    // the same day at 00:00.
                    originalPurchaseDate = originalPurchase.TransactionDateUtc.Date;
                }
            }
        }catch (InAppBillingPurchaseException exPurch) {
            Console.WriteLine ("Error: " + exPurch);
            Utils.Log ("IAP 1: " + exPurch); 
        } catch (Exception ex) {
            string eMsg = ex.Message;
            originalPurchaseDate = null;
        } finally {
            if (billing != null) {
                await billing.DisconnectAsync();
            }
        }
        return originalPurchaseDate;
    }
    
    
    
  }
  
  
}
