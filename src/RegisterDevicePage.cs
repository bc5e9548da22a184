/*
 * Hosts two forms that take turns in the page's detail area, one to sign in and one to create an
 * account, switched by SetEntryMode with "S" or "C". Both forms check their fields locally, ask
 * for confirmation, then post to a named web service through the shared WebAccess object and read
 * its Result and StringVal values. A successful sign-in, or the creation of an under-13 account,
 * stores the returned user id and the sign-on name in app settings and refreshes the status label.
 * Creating a normal account instead tells the user to confirm by email and returns to the sign-in
 * form.
 */
using System;
using Xamarin.Forms;
using System.Text.RegularExpressions;

namespace Theatre
{
    public class RegisterDevicePage : RightMenuWithPopupsPage
    {
        /// <summary>
        /// Shared app state used here for settings, connectivity checks, the web service client and
        /// the IsMyLines switch.
        /// </summary>
        AppData ad = AppData.Instance;
        /// <summary>
        /// Holds "S" for sign-in or "C" for create account; set by SetEntryMode.
        /// </summary>
        string EntryMode = "S";
        Entry EmailEntry;
        Entry PasswordEntry;

        Entry EntCreateName;
        Entry EntCreateEmail;
        Entry EntCreatePassword1;
        Entry EntCreatePassword2;

        Label LblStatus;
        Label LblCreateName;
        Label LblCreateEmail;

        Button btnSignIn;
        StackLayout SignInLayout;
        StackLayout CreateAccountLayout;
        double maxEntryWidth = 300;
        /// <summary>
        /// True only while creating an account for a user who answered that they are under 13. It
        /// swaps the e-mail field for a user name, hides the name field, and selects the under-13
        /// service call and validations.
        /// </summary>
        bool CoppaMode;

        public RegisterDevicePage():base()
        {
            this.Title = "Sign In";

            // The create form is built first, so the btnSignIn field ends up holding the sign-in
            // form's button. LblStatus exists only after BuildSignInLayout, so the status text
            // must be set after both builds.
            BuildCreateAccountLayout();
            BuildSignInLayout();

            SetupPageTips("H_SignIn.htm");

            LblStatus.Text = GetSignonStatus();
            // For "S" the method reaches no await, so the sign-in form is in place before the
            // constructor returns.
            SetEntryMode("S");
        }
        async void SetEntryMode(string mode)
        {
            // Every mode change clears CoppaMode, so returning to sign-in forgets an earlier
            // under-13 answer.
            CoppaMode = false;
            if (mode == "C")
            {
                bool createCoppa = false;
                // The age question is asked only when IsMyLines is set; otherwise the normal
                // account form is shown.
                if (ad.IsMyLines)
                {
                    createCoppa = await DisplayAlert("New Account", "Are you under 13 years old?", "Yes", "No");
                }
                if (createCoppa)
                {
                    CoppaMode = true;
                    LblCreateEmail.Text = "User name (at least 6 characters)";
                }
                else
                {
                    LblCreateEmail.Text = "E-mail address";
                }
                EntCreateName.IsVisible = !CoppaMode;
                LblCreateName.IsVisible = EntCreateName.IsVisible;

            }
            // The detail area is swapped only after the age question is answered, because this
            // runs after the await above.
            EntryMode = mode;
            if (mode == "C")
            {
                DetailArea = CreateAccountLayout;
                Title = "Create Account";
                if (CoppaMode)
                Title = "Create Account";
            }
            else
            {
                Title = "Sign In";
                DetailArea = SignInLayout;
            }
        }
        void BuildCreateAccountLayout()
        {
            Label lblFName = new Label() { WidthRequest = 60, TextColor = Color.Black, Text = "Name" };
                      
            btnSignIn = new Button() { Text = "Return To Sign In Page", HorizontalOptions = LayoutOptions.Center, WidthRequest=200,
                Command = new Command(() => {
                SetEntryMode("S");
            }) };
            Utils.FormatButton(btnSignIn, App.TextBackground, "");
            Button btnCreateAccount = new Button() { Text = "Create Account", HorizontalOptions = LayoutOptions.Center, WidthRequest=200,
                Command = new Command(() => {
                    ValidateAndCreateAccount();
        }) };
            Utils.FormatButton(btnCreateAccount, App.TextBackground, "");

            EntCreateName = new Entry();
            EntCreateEmail = new Entry() { Keyboard = Keyboard.Email };
            EntCreatePassword1 = new Entry() { IsPassword= true, Text="" };
            EntCreatePassword2 = new Entry() { IsPassword = true, Text = "" };

            Utils.FormatEntry(EntCreateName, "");
            Utils.FormatEntry(EntCreateEmail, "");
            Utils.FormatEntry(EntCreatePassword1, "");
            Utils.FormatEntry(EntCreatePassword2, "");

            LblCreateName = new Label() { Text = "Name",     TextColor = Color.Black, VerticalOptions = LayoutOptions.Center };
            LblCreateEmail = new Label() { Text = "E-mail address",     TextColor = Color.Black, VerticalOptions = LayoutOptions.Center };
            Label lblPassword = new Label() { Text = "Password (at least 8 characters)", TextColor = Color.Black, VerticalOptions = LayoutOptions.Center };
            Label lblPassword2 = new Label() { Text = "Re-enter password", TextColor = Color.Black, VerticalOptions = LayoutOptions.Center };

            CreateAccountLayout = new StackLayout()
            {
                BackgroundColor = App.TextBackground,
                Padding = 5,
                Orientation = StackOrientation.Vertical,
                Children = {LblCreateName, EntCreateName, LblCreateEmail, EntCreateEmail,
                    lblPassword, EntCreatePassword1, lblPassword2, EntCreatePassword2, btnCreateAccount, btnSignIn}
            };
        }
        void BuildSignInLayout()
        {
            EmailEntry = new Entry() { Keyboard = Keyboard.Email };

            Label lblEEmail = new Label() { Text = "Email or User name:", TextColor = Color.Black, VerticalOptions = LayoutOptions.Center };
            
            Label lblPassword = new Label() { Text = "Password:", TextColor = App.ClrText, VerticalOptions = LayoutOptions.Center };
            PasswordEntry = new Entry() { IsPassword = true };
            Utils.FormatEntry(EmailEntry, "");
            Utils.FormatEntry(PasswordEntry, "");
            // Fills the sign-in field with the last saved sign-on name, if there is one.
            string SignOn = ad.getSetting("SignOnEmail", "");
            if (SignOn != "")
            {
                EmailEntry.Text = SignOn;
            }

            LblStatus = new Label() { Text = "UnRegistered", TextColor = Color.Black, VerticalOptions = LayoutOptions.Center };
            btnSignIn = new Button() { Text = "Sign In", HorizontalOptions = LayoutOptions.Center};
            btnSignIn.Clicked += BtnSaveClicked;
            Utils.FormatButton(btnSignIn, App.TextBackground, "");
            Button btnCreateNew = new Button() { Text = "Setup a New Account", HorizontalOptions = LayoutOptions.Center, WidthRequest=200,
                Command = new Command(() => {
                SetEntryMode("C");
                }) };
            Utils.FormatButton(btnCreateNew, App.TextBackground, "");


            SignInLayout = new StackLayout() {
                BackgroundColor = App.TextBackground,
                Padding = 5,
                Orientation = StackOrientation.Vertical,
                Children = { lblEEmail, EmailEntry, lblPassword, PasswordEntry, LblStatus, btnSignIn, btnCreateNew}
            };
        }
        string  GetSignonStatus()
        {
            string stat;
            string userID = ad.getSetting("UserID", "");
            if (!userID.Equals(""))
            {
                stat = "Signed in as user # " + userID;
            }
            else
            {
                stat = "Not signed in.";
            }
            return stat;
        }
        /// <summary>
        /// Nothing is sent unless UIValidations passes and the user confirms. An OK result with an
        /// empty StringVal changes nothing, and a post that returns false shows nothing here.
        /// </summary>
        async void BtnSaveClicked(object sender, EventArgs e)
        {
            if (UIValidations())
            {
                bool cont = true;
                cont = await DisplayAlert("Confirmation",
                    "The requested information is used to register you at the MyLines web site. OK to send this information?",
                        "OK", "Cancel");

                try
                {
                    if (cont)
                    {
                        if (ad.InternetIsAvailable())
                        {
                            WebAccess wa = ad.webAccess;
                            wa.SetupNewServiceCall("BtsSignIn", this);

                            // When no user id is stored yet, "~" is sent in its place so the
                            // parameter is never empty.
                            string UId = ad.getSetting("UserID", "");
                            if(UId == "")
                            {
                                UId = "~";
                            }
                            wa.AddParam("UserID", UId);

                            wa.AddParam("Email", EmailEntry.Text);
                            wa.AddParam("Password", PasswordEntry.Text);

                            ShowActivity(true);
                            bool posted = await wa.PostData();
                            ShowActivity(false);
                            if (posted)
                            {
                                // Any Result other than "OK" is shown to the user as the error
                                // text itself.
                                string stat = wa.GetResultValue("Result");
                                if (stat.Equals("OK"))
                                {
                                    string userID = wa.GetResultValue("StringVal");
                                    if(userID != "")
                                    {
                                        // Names containing "IMPERSONATE-" in any letter case are
                                        // used to sign in but are never saved as the remembered
                                        // sign-on name.
                                        if (!EmailEntry.Text.ToUpper().Contains("IMPERSONATE-"))
                                        {
                                            ad.saveSetting("SignOnEmail", EmailEntry.Text, false);
                                        }
                                        ad.saveSetting("UserID", userID, true);
                                        if (ad.IsMyLines)
                                        {
                                            InAppPurchasing.CheckGrandfatheredSettings();
                                        }
                                        LblStatus.Text = GetSignonStatus();
                                    }                                   
                                }
                                else
                                {
                                    await DisplayAlert("Error", stat, "OK");
                                }
                            }
                        }
                        else
                        {
                            await DisplayAlert("Register problem", "Internet is not available", "OK");
                        }
                    }
                }
                catch (Exception er)
                {
                    // Hides the activity indicator, which an exception during PostData would
                    // otherwise leave showing, before showing the exception's full text.
                    ShowActivity(false);
                    await DisplayAlert("Connection Error", er.ToString(), "OK");
                }
            }


        }
        async void ValidateAndCreateAccount()
        {
            if (UICreateValidations())
            {
                bool cont = true;
                cont = await DisplayAlert("Confirmation",
                    "The requested information is used to register you at the MyLines web site. OK to send this information?",
                        "OK", "Cancel");

                try
                {
                    if (cont)
                    {
                        //Reuse the logic of the sign in to call the new email and password
                        EmailEntry.Text = EntCreateEmail.Text;
                        // Copying the password as well leaves the sign-in form filled in with the
                        // new credentials when the page switches back to it.
                        PasswordEntry.Text = EntCreatePassword1.Text;

                        if (ad.InternetIsAvailable())
                        {
                            WebAccess wa = ad.webAccess;
                            // An under-13 account is identified only by its user name and sends no
                            // e-mail. A normal account sends the e-mail address, with the name
                            // field as UserName.
                            if (CoppaMode)
                            {
                                wa.SetupNewServiceCall("CreateCoppaAccount", this);  
                                wa.AddParam("UserName", EntCreateEmail.Text);
                            }
                            else
                            {
                                wa.SetupNewServiceCall("CreateAccount", this);
                                wa.AddParam("Email", EntCreateEmail.Text);
                                wa.AddParam("UserName", EntCreateName.Text);
                            }
                            wa.AddParam("Password", EntCreatePassword1.Text);

                            ShowActivity(true);
                            bool posted = await wa.PostData();
                            ShowActivity(false);
                            if (posted)
                            {
                                string stat = wa.GetResultValue("Result");
                                if (stat.Equals("OK"))
                                {
                                    string userID;
                                    string Message = "";
                                    // Only the under-13 path signs in at once, using the returned
                                    // StringVal as the user id. Its saved sign-on name is the user
                                    // name copied into EmailEntry above.
                                    if (CoppaMode)
                                    {
                                        Message = "Your account has been successfully created and you are now signed onto the MyLines app.";
                                        userID = wa.GetResultValue("StringVal");
                                        if (userID != "")
                                        {
                                            ad.saveSetting("SignOnEmail", EmailEntry.Text, false);
                                            ad.saveSetting("UserID", userID, true);
                                            LblStatus.Text = GetSignonStatus();
                                        }
                                    }
                                    else
                                    {
                                        Message = "An email was sent to " + EntCreateEmail.Text.Trim() + ". To finish setting up your account, open your email and click on the link to confirm.\n\n"
                                            + "If you did not receive the email, please check your \"spam\" or \"junk\" folder.";
                                    }
                                    await DisplayAlert("New Account", Message, "OK");
                                    // Switching back also clears CoppaMode, so the next create
                                    // attempt asks the age question again.
                                    SetEntryMode("S");

                                }
                                else
                                {
                                    await DisplayAlert("Error", stat, "OK");
                                }
                            }
                        }
                        else
                        {
                            await DisplayAlert("Register problem", "Internet is not available", "OK");
                        }
                    }
                }
                catch (Exception er)
                {
                    ShowActivity(false);
                    await DisplayAlert("Connection Error", er.ToString(), "OK");
                }
            }

        }
        /// <summary>
        /// Checks run in order and stop at the first failure. That failure's alert is started but
        /// not awaited, so false returns while the message is still showing. The name is required
        /// only outside under-13 mode.
        /// </summary>
        bool UICreateValidations()
        {
            string sErrorMessage = "";

            if(!CoppaMode && string.IsNullOrWhiteSpace(EntCreateName.Text))
            {
                DisplayAlert("Error", "Please provide name.", "OK");
                return false;
            }
            if (string.IsNullOrWhiteSpace(EntCreateEmail.Text))
            {
                string label = CoppaMode ? "user name." : "e-mail address.";
                DisplayAlert("Error", "Please provide " + label, "OK");
                return false;
            }
            // Validate the user name or email for acceptable characters
            if (CoppaMode)
            {
                
                if (!IsValidUserName(EntCreateEmail.Text,out sErrorMessage))
                {
                    DisplayAlert("Name Error", sErrorMessage, "OK");
                    return false;
                }
            }
            else if (!IsValidEmail(EntCreateEmail.Text))
            {
                DisplayAlert("Error", "Email Address is not Valid", "OK");
                return false;
            }

            if (string.IsNullOrWhiteSpace(EntCreatePassword1.Text))
            {
                DisplayAlert("Error", "Please provide password.", "OK");
                return false;
            }
            // Both passwords are trimmed before they are measured and compared, so "  abc1234  "
            // counts as 7 characters and is rejected. EntCreatePassword2 starts with empty text,
            // so Trim has a string even if the field was never typed in.
            string PW1 = EntCreatePassword1.Text.Trim();
            string PW2 = EntCreatePassword2.Text.Trim();
            if(PW1.Length < 8)
            {
                DisplayAlert("Error", "Password must be at least 8 characters.", "OK");
                return false;
            }
            if (PW1 != PW2)
            {
                DisplayAlert("Error", "Passwords do not match.", "OK");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Sign-in only checks that both fields are filled and that the name has at least 5
        /// characters after trimming, so "abcd" is rejected. Names containing "IMPERSONATE-" skip
        /// the length check.
        /// </summary>
        bool UIValidations()
        {
            if (string.IsNullOrWhiteSpace(EmailEntry.Text))
            {
                DisplayAlert("Error", "Please provide email address", "OK");
                return false;
            }
            if ( string.IsNullOrWhiteSpace(PasswordEntry.Text))
            {
                DisplayAlert("Error", "Please provide password.", "OK");
                return false;
            }


            if (!EmailEntry.Text.ToUpper().Contains("IMPERSONATE-"))
            {
                if (EmailEntry.Text.Trim().Length < 5)
                {
                    DisplayAlert("Error", "Email/User Name is not Valid", "OK");
                    return false;
                }
            }
            
            return true;
        }
        private bool IsValidUserName(string userName, out string error)
        {
            error = "";
            // Length is counted without trimming, so surrounding spaces pass this test but then
            // fail the character check.
            if (userName.Length < 6)
            {
                error = "User Name  must be at least 6 characters";
            }
            else
            {
                // Matches only ASCII letters, digits, underscore and dash: "stage_hand-1" passes,
                // while "stage hand" fails on the space.
                Regex regex = new Regex(@"^[a-zA-Z0-9_-]*$", RegexOptions.IgnoreCase);
                bool valid = regex.IsMatch(userName);
                if (!valid)
                {
                    error = "User name can only contain letters, numbers, \ndashes (-) and underscores (_).";
                }
            }
            return error == "";
        }
        private bool IsValidEmail(string Email)
        {
            return Regex.IsMatch(Email, @"^(?(\"")(\"".+?(?<!\\)\""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))" +
                @"(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$",
            RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
        }



    }

}
