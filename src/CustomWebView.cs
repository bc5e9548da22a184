/*
 * A WebView with one extra bindable string property, Uri, which defaults to null and binds
 * two-way, so a change on either side of a binding updates the other.
 */
using System;
using Xamarin.Forms;

namespace Theatre
{
    public class CustomWebView : WebView
    {

        public static readonly BindableProperty UriProperty = BindableProperty.Create<CustomWebView, string>(p => p.Uri, null, BindingMode.TwoWay);

        public string Uri
        {
            get
            {
                return ((string)(base.GetValue(CustomWebView.UriProperty)));
            }
            set
            {
                base.SetValue(CustomWebView.UriProperty, value);
            }
        }

    }
}
