/*
 * Page whose only content is a custom web view, given a PDF file name as its Uri, filling all the
 * space below a 20-unit top padding.
 */
using System;

using Xamarin.Forms;

namespace Theatre
{
    public class WebViewPage : ContentPage
    {
        public WebViewPage()
        {
            Padding =new Thickness(0,20,0,0);
            Content = new StackLayout
            {
                Children =
                {
                      new CustomWebView {
		                    Uri = "BookPreview2-Ch18-Rel0417.pdf",
		                    HorizontalOptions = LayoutOptions.FillAndExpand,
		                    VerticalOptions = LayoutOptions.FillAndExpand
	                                        }
                }
            };
        }
    }
}
