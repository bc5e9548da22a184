/*
 * Builds a sign-in form that sends an email, password and any saved user ID to a web service named
 * "BtsSignIn" and stores the user ID that comes back. The constructor lays out the controls in a
 * RelativeLayout and shows the current sign-on state. Pressing the button runs UIValidations
 * first, then asks for confirmation, then checks connectivity, and only then posts the data.
 * GetSignonStatus reads the "UserID" setting, so it runs again after a successful sign-in to
 * refresh the status label.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Text.RegularExpressions;
using Xfinium.Pdf;
using Xfinium.Pdf.Graphics;
using Xfinium.Pdf.Graphics.Text;
using Xfinium.Pdf.FormFields;
using Xfinium.Pdf.Actions;
using System.Runtime.CompilerServices;

namespace Theatre
{
    /// <summary>
    /// Sign-in page whose content goes into the DetailArea of the base page; the status label is
    /// the only output besides alerts and saved settings.
    /// </summary>
    public class SignInPage : RightMenuWithPopupsPage
    {
        Entry EmailEntry;
        Entry PasswordEntry;
        Label LblStatus;
        Button btnSignIn;
        RelativeLayout SignInLayout;

        AppData ad = AppData.Instance;

        public SignInPage()
        {
            // Caps both entry widths. For example, a 250-wide parent gives min(220, 300) = 220,
            // and a 400-wide parent gives 300.
            double maxEntryWidth = 300;
            Title = "Sign In";

            EmailEntry = new Entry { Keyboard = Keyboard.Email };
            Label LblEmail = new Label { Text = "Email:", TextColor = Color.Black, VerticalOptions = LayoutOptions.Center };
            Label LblPassword = new Label { Text = "Password:", TextColor = App.ClrText, VerticalOptions = LayoutOptions.Center };

            PasswordEntry = new Entry { IsPassword = true};

            LblStatus = new Label { Text = "UnRegistered", TextColor = Color.Black, VerticalOptions = LayoutOptions.Center };

            btnSignIn = new Button { Text = "Sign In", HorizontalOptions = LayoutOptions.Center };
            btnSignIn.Clicked += BtnSaveClicked;
            Utils.FormatButton(btnSignIn, App.TextBackground, "");

            // Only on Android the entries get a white background with MenuBackGround text; other
            // platforms keep the default entry colours.
            if (Device.OS == TargetPlatform.Android)
            {
                EmailEntry.BackgroundColor = Color.White; EmailEntry.TextColor = App.MenuBackGround;
                PasswordEntry.BackgroundColor = Color.White; PasswordEntry.TextColor = App.MenuBackGround;
            }

            SignInLayout = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.TextBackground,
            };

            SignInLayout.Children.Add(LblEmail, Constraint.Constant(5), Constraint.Constant(5), null, null);
            SignInLayout.Children.Add(EmailEntry, Constraint.Constant(15), Constraint.Constant(30),
                Constraint.RelativeToParent((parent) => Math.Min(parent.Width - 30, maxEntryWidth)),
                null);

            SignInLayout.Children.Add(LblPassword, Constraint.Constant(5), Constraint.Constant(80), null, null);
            SignInLayout.Children.Add(PasswordEntry, Constraint.Constant(15), Constraint.Constant(105),
                Constraint.RelativeToParent((parent) => Math.Min(parent.Width - 30, maxEntryWidth)),
                null);

            // The 100-wide button sits at Width/2 - 50, so it is centred. For example, a width of
            // 400 puts it at x = 150.
            SignInLayout.Children.Add(btnSignIn,
                Constraint.RelativeToParent((parent) => { return parent.Width / 2 - 50; }),
                Constraint.Constant(165), Constraint.Constant(100), Constraint.Constant(43));

            SignInLayout.Children.Add(LblStatus, Constraint.Constant(5), Constraint.Constant(220), null, null);

            SetupPageTips("H_SignIn.htm");

            DetailArea = SignInLayout;

            // Replaces the initial "UnRegistered" text straight away with the state taken from the
            // saved settings.
            LblStatus.Text = GetSignonStatus();
        }

        /// <summary>
        /// An empty "UserID" setting, which is also the default when none is stored, reads as not
        /// signed in; any other value is shown after "Signed in as user # ".
        /// </summary>
        string GetSignonStatus()
        {
            string sRet;
            string sUserID = ad.getSetting("UserID", "");
            if (sUserID != "")
                sRet = "Signed in as user # " + sUserID;
            else
                sRet = "Not signed in.";
            return sRet;
        }


        /// <summary>
        /// Nothing is sent unless validation passes and the user picks OK in the confirmation
        /// alert. Cancel leaves the page unchanged.
        /// </summary>
        async void BtnSaveClicked(object sender, EventArgs e)
        {
            bool isGoodSignin = UIValidations();
            if (isGoodSignin)
            {
                bool confirmTest = true;
                confirmTest =  await DisplayAlert("Confirmation", "The requested information is used to register you at the MyLines web site. OK to send this information?", "OK", "Cancel");

                    try
                    {
                        if (confirmTest)
                        {
                            if (ad.InternetIsAvailable())
                            {
                                WebAccess wa = ad.webAccess;
                                wa.SetupNewServiceCall("BtsSignIn", this);
                                // An empty saved user ID is replaced by "~" before it is sent, so
                                // the UserID parameter always has some text.
                                string userid = ad.getSetting("UserID", "");
                                if (userid == "")
                                    userid = "~";
                                wa.AddParam("UserID", userid);
                                wa.AddParam("Email", EmailEntry.Text);
                                wa.AddParam("Password", PasswordEntry.Text);
                                // The activity indicator is shown only for the duration of
                                // PostData.
                                ShowActivity(true);
                                bool posted = await wa.PostData();
                                ShowActivity(false);
                                // If the post fails, nothing is shown. If the "Result" value is
                                // anything other than "OK", that text is shown as the error.
                                if (posted)
                                {
                                    string returnedResult = wa.GetResultValue("Result");
                                    if (returnedResult.Equals("OK"))
                                    {
                                        string newUserID = wa.GetResultValue("StringVal");
                                        // The user ID is saved only when the service returns a
                                        // non-empty "StringVal". An "OK" result with an empty
                                        // value changes nothing.
                                        if (newUserID != "")
                                        {
                                            ad.saveSetting("UserID", newUserID, true);
                                            // When the AppData flag is set, grandfathered in-app
                                            // purchase settings are checked again right after the
                                            // new user ID is stored.
                                            if (ad.IsMyLines)
                                                InAppPurchasing.CheckGrandfatheredSettings(); 
                                            if (EmailEntry.Text.Contains("@"))  // just in case!
                                                ad.saveSetting("SignOnEmail", EmailEntry.Text, true);

                                            LblStatus.Text = GetSignonStatus();
                                        }
                                    }
                                    else
                                        await DisplayAlert("Error", returnedResult, "OK");
                                }
                            } else
                                await DisplayAlert("Register problem", "Internet is not available", "OK");
                        }
                    }
                    catch (Exception ex)
                    {
                        // The indicator is hidden here too, because an exception thrown by
                        // PostData skips the ShowActivity(false) call after it.
                        ShowActivity(false);
                        await DisplayAlert("Connection Error", ex.ToString(), "OK");
                    }
            }

        }


        /// <summary>
        /// Checks run in order and stop at the first failure: email present, password present, then
        /// email format. Text that contains "IMPERSONATE-" in any letter case skips the format
        /// check.
        /// </summary>
        bool UIValidations()
        {
            if (string.IsNullOrWhiteSpace(EmailEntry.Text))
            {
                DisplayAlert("Alert", "Please Provide Email Address", "OK");
                return false;
            }
            if (string.IsNullOrWhiteSpace(PasswordEntry.Text))
            {
                DisplayAlert("Alert", "Please Provide Password", "OK");
                return false;
            }
            if (!EmailEntry.Text.ToUpper().Contains("IMPERSONATE-") && !IsValidEmail(EmailEntry.Text))
            {
                DisplayAlert("Alert", "Email Address is not Valid", "OK");
                return false;
            }
            return true;
        }


        /// <summary>
        /// Accepts a quoted local part, or dot-separated characters that start and end with a
        /// letter or digit. The domain is either a bracketed four-number literal or dotted labels
        /// ending in a 2–24 character letter/digit label. Matching ignores case.
        /// </summary>
        bool IsValidEmail(string Email)
        {
            string MatchEmailPattern =
                @"^(?("")("".+?(?<!\\)""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))" +
                @"(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$";
            // With the 250 ms timeout, a match that runs too long throws
            // RegexMatchTimeoutException instead of returning.
            return System.Text.RegularExpressions.Regex.IsMatch(Email, MatchEmailPattern, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
        }

    }
}
