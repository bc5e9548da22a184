using System;
using System.Linq;
using System.Runtime.Serialization.Json;
using Plugin.InAppBilling;
using Xamarin.Forms;



namespace Theatre
{
    /// <summary>
    /// Shows a contact view that the caller supplies, and tells the caller when the page goes away
    /// so it can refresh or save.
    /// </summary>
    public class EditContactPage : RightMenuWithPopupsPage
    {

        FunctionNoParameters DisappearingCallback;

        // This is the constructor
        public EditContactPage(Layout contactView, FunctionNoParameters onDisappearing)
        {
            DisappearingCallback = onDisappearing;

            DetailArea = contactView;
        }

        // This function gets executed when the page is removed from the stack
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            Console.WriteLine("EditContactPage: disappearing");

            // The callback is optional, so a null one is skipped.
            if (DisappearingCallback != null)
                DisappearingCallback();
        }
    }
}
