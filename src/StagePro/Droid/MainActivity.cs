/*
 * Starts the StagePro edition on Android. OnCreate sets the layouts, initialises Forms, records
 * this activity for the plugins and loads the shared App in StagePro style, and OnActivityResult
 * forwards results to the in-app billing plugin.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;

using Plugin.CurrentActivity;
using Plugin.InAppBilling;
using Theatre.MyLines.Droid;


namespace Theatre.StagePro.Droid
{
    /// <summary>
    /// The StagePro start. Orientation and screen size changes do not restart the activity, so the
    /// Forms app is not rebuilt on rotation.
    /// </summary>
    [Activity(Label = "StagePro", Icon = "@drawable/icon", 
        Theme = "@style/MyTheme", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            // Set before base.OnCreate, which reads these layouts.
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            base.OnCreate(bundle);

            global::Xamarin.Forms.Forms.Init(this, bundle);

            // Plugins that need the current activity read it from here.
            CrossCurrentActivity.Current.Activity = this;


            LoadApplication(new App(AppStyleType.StagePro));
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Android.Content.Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Purchase flows return through here, and the billing plugin finishes them from this
            // result.
            InAppBillingImplementation.HandleActivityResult(requestCode, resultCode, data);
        }
    }

}
