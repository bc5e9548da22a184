/*
 * Registration form page that lays out email, confirm email, password, confirm password and a
 * status label in a two-column grid, and shows the stored user ID if one exists. Pressing the
 * button runs UIValidations, asks for confirmation, checks connectivity and posts the fields
 * through the shared WebAccess call "RegisterDevice". On an OK result the returned ID goes to the
 * status label and to the "UserID" setting. The constructor reads that same setting on the next
 * visit. The activity indicator runs only while a confirmed request is being handled.
 */
using System;

using Xamarin.Forms;

namespace Theatre
{
    public class WebSetupPage : RightMenuWithPopupsPage
    {
        /// <summary>
        /// The two confirm entries have no binding. UIValidations reads them, and BtnSaveClicked
        /// reads the confirm email only in the IMPERSONATE case.
        /// </summary>
        Entry EmailEntry;
        Entry EmailConfirmEntry;
        Entry PasswordEntry;
        Entry PasswordConfirmEntry;
        Label LblStatus;
        Button btnSave;
        StackLayout Panel;
        Grid SetupGrid;
        ScrollView SetupScrollView;
        ActivityIndicator actIndicator;

        private void ShowTip()
        {Console.WriteLine("Show Tips");ShowHTML("H_WebSetUp.htm"); }
        AppData ad = AppData.Instance;

        public WebSetupPage():base()
        {
            Title = "Web Setup";

            ToolbarItems.Add(new ToolbarItem("Tips", null, () =>
            {
                ShowTip();
                
            }, ToolbarItemOrder.Primary, 0));

            

            // Five auto-height rows hold the four fields and the status row. The first column is
            // fixed at 147 units for labels, and the second takes all remaining width.
            SetupGrid = new Grid
            {
                Padding = new Thickness(10),
                RowSpacing = 8,
                BackgroundColor = App.TextBackground,

                RowDefinitions = 
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto},
                    new RowDefinition { Height = GridLength.Auto }
                    
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition {Width = new GridLength(147,GridUnitType.Absolute) },
                    new ColumnDefinition {Width = new GridLength (1,GridUnitType.Star)}
                }
            };


            SetupGrid.Children.Add(
                    new Label
                    {
                        Text = "Email:",
                        TextColor = Color.Black,
                        VerticalOptions = LayoutOptions.Center

                    }, 0, 0);
            
            EmailEntry = new Entry
            {
                Keyboard = Keyboard.Email
            };
            SetupGrid.Children.Add(EmailEntry, 1, 0);
            // The text binds to an Email property of whatever BindingContext the page receives;
            // the password entry below binds to Password the same way.
            EmailEntry.SetBinding(Entry.TextProperty, "Email");

            // Only this label requests width 150 with middle truncation, so its longer text is
            // shortened rather than wrapped inside the 147-unit column.
            SetupGrid.Children.Add(
                    new Label
                    {
                        Text = "Confirm Email:",
                        TextColor = Color.Black,
                        VerticalOptions = LayoutOptions.Center,
                        WidthRequest=150,
                        LineBreakMode=LineBreakMode.MiddleTruncation

                    }, 0, 1);
            EmailConfirmEntry = new Entry
            {
                Keyboard = Keyboard.Email
            };
            SetupGrid.Children.Add(EmailConfirmEntry, 1, 1);

            SetupGrid.Children.Add(
                    new Label
                    {
                        Text = "Password:",
                        TextColor = App.ClrText,
                        VerticalOptions = LayoutOptions.Center

                    }, 0, 2);

            PasswordEntry = new Entry
            {
                IsPassword = true
            };
            SetupGrid.Children.Add(PasswordEntry, 1, 2);
            PasswordEntry.SetBinding(Entry.TextProperty, "Password");

            SetupGrid.Children.Add(
                    new Label
                    {
                        Text = "Confirm Password:",
                        TextColor = Color.Black,
                        VerticalOptions = LayoutOptions.Center

                    }, 0, 3);
            PasswordConfirmEntry = new Entry
            {
                IsPassword = true
            };
            SetupGrid.Children.Add(PasswordConfirmEntry, 1, 3);

            SetupGrid.Children.Add(
                    new Label
                    {
                        Text = "Status:",
                        TextColor = Color.Black,
                        VerticalOptions = LayoutOptions.Center

                    }, 0, 4);
            LblStatus = new Label {
                Text="UnRegistered",
                TextColor = Color.Black,
                VerticalOptions = LayoutOptions.Center
            };
            SetupGrid.Children.Add(LblStatus,1, 4);


            btnSave = new Button
            {
                Text = "Setup Web Account",   
                HorizontalOptions = LayoutOptions.Center
            };

            // On iOS the button text takes the menu background colour, and then the shared Utils
            // styling for the button and all four entries is applied.
            if (Device.OS == TargetPlatform.iOS)
            {
                btnSave.TextColor = App.MenuBackGround;
            }
            Utils.FormatButton(btnSave,App.TextBackground,"");
            Utils.FormatEntry(EmailEntry,"");
            Utils.FormatEntry(EmailConfirmEntry, "");
            Utils.FormatEntry(PasswordEntry, "");
            Utils.FormatEntry(PasswordConfirmEntry, "");

            actIndicator = new ActivityIndicator { Scale = 2.0 };

            Panel = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, Spacing = 5 };

            btnSave.Clicked += BtnSaveClicked;
            Panel.Children.Add(SetupGrid);
            Panel.Children.Add(actIndicator);
            Panel.Children.Add(btnSave);

            SetupScrollView = new ScrollView { BackgroundColor = App.TextBackground, Content = Panel };
            DetailArea = SetupScrollView;

            // A non-empty stored ID means an earlier registration returned one, so the label shows
            // it; otherwise the label keeps "UnRegistered".
            string UserID=ad.getSetting("UserID","");

            if(UserID!="")
            {
                LblStatus.Text="Registered user # "+UserID; 
            }
        }
        async void BtnSaveClicked(object sender, EventArgs e)
        {
            if (UIValidations() )
            {
                bool ans = true;
                ans =  await this.DisplayAlert("Confirmation","The requested information is used to register you at the MyLines web site. OK to send this information?","OK","Cancel");
                
                try
                {
                    // The outer if has no braces and the else binds to the inner if. Cancel
                    // therefore skips everything in the try, while OK without internet reaches the
                    // else and shows the connectivity alert.
                    if(ans)
                    if(ad.InternetIsAvailable())
                    {
                        
                          actIndicator.IsEnabled=true; 
                          actIndicator.IsRunning = true;

                          // WebAccess is one instance held by AppData. SetupNewServiceCall is
                          // called before any AddParam for this request.
                          WebAccess wa = ad.webAccess;

                          wa.SetupNewServiceCall("RegisterDevice",this);
            
                          if(EmailEntry.Text.ToUpper() == "IMPERSONATE")
                          {
                          wa.AddParam("Email",EmailEntry.Text.ToUpper().Trim() + "~" + EmailConfirmEntry.Text.Trim());
                          }
                          else
                          {
                          wa.AddParam("Email",EmailEntry.Text);
                          }
                          wa.AddParam("Password",PasswordEntry.Text);


                          if(await wa.PostData())
                          {
                              string result = wa.GetResultValue("Result");
                              // Any Result other than the exact, case-sensitive "OK" is shown to
                              // the user as the error text.
                              if(result.Equals("OK"))
                              {
                                  string UserID= wa.GetResultValue("StringVal");
                                  // An OK result with an empty StringVal leaves both the label and
                                  // the stored setting unchanged.
                                  if(UserID!="" )
                                  {
                                      LblStatus.Text="Registered user # "+UserID; 
                                      ad.saveSetting("UserID",UserID, true);
                                  }
                              }
                              else
                              {

                                  await this.DisplayAlert("Error",result,"OK");
                              }
                          }  
                      
                    }
                    else
                    {
                        await this.DisplayAlert("Register problem","Internet is not available", "OK");
                    }
                }
                catch(Exception exc)
                {
			// Any exception thrown inside the try, including from the network post, is shown with
			// its full ToString text.
			await this.DisplayAlert("Connection Error",exc+"", "OK");
                }
		
		// This point is reached after Cancel, the no-internet alert, success, a server error or a
		// caught exception, so the indicator is stopped on each of those paths.
		actIndicator.IsEnabled=false; 
		actIndicator.IsRunning = false;
                
           }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, each showing one alert. First all
        /// four fields must be non-blank; then, unless the email is IMPERSONATE, both emails must
        /// be well formed and equal ignoring case; last, the passwords must be equal under ordinal
        /// comparison. The alerts are not awaited, so false comes back while the alert is still
        /// showing.
        /// </summary>
        bool UIValidations()
        {
             if(string.IsNullOrWhiteSpace(EmailEntry.Text))
            {
                 DisplayAlert("Alert", "Please Provide Email Address","OK");
                 return false;
            }

            if(string.IsNullOrWhiteSpace(EmailConfirmEntry.Text))
            {
                 DisplayAlert("Alert", "Please Confirm Email Address","OK");
                 return false;
            }

            if(string.IsNullOrWhiteSpace(PasswordEntry.Text))
            {
                 DisplayAlert("Alert", "Please Provide Password","OK");
                 return false;
            }
            if(string.IsNullOrWhiteSpace(PasswordConfirmEntry.Text))
            {
                 DisplayAlert("Alert", "Please Confirm Password","OK");
                 return false;
            }
            if(EmailEntry.Text.ToUpper() != "IMPERSONATE")
            {
            if(!IsValidEmail(EmailEntry.Text))
            {
                 DisplayAlert("Alert", "Email Address is not Valid","OK");
                 return false;
            }
            if(!IsValidEmail(EmailConfirmEntry.Text))
            {
                 DisplayAlert("Alert", "Confirm Email Address is not Valid","OK");
                 return false;
            }
            if(!EmailEntry.Text.Equals(EmailConfirmEntry.Text,StringComparison.OrdinalIgnoreCase))
            {
                 DisplayAlert("Alert", "Email Address and Confirm Email Address do not Match","OK");
                 return false;
            }
            }
                     
            if(!PasswordEntry.Text.Equals(PasswordConfirmEntry.Text,StringComparison.Ordinal))
            {
                 DisplayAlert("Alert", "Password and Confirm Password Do Not Match","OK");
                 return false;
            }
            
            return true;
        }
        /// <summary>
        /// Case-insensitive match with a 250 ms timeout; a match that runs longer throws
        /// RegexMatchTimeoutException instead of returning false. The local part is either a quoted
        /// string, or starts and ends with a letter or digit and never has two dots in a row. The
        /// domain is either a bracketed four-number address or dotted labels ending in a last label
        /// of 2 to 24 characters.
        /// </summary>
        bool IsValidEmail(string Email)
        {
        return System.Text.RegularExpressions.Regex.IsMatch(Email, @"^(?(\"")(\"".+?(?<!\\)\""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
        
        } 
        
    }
}
