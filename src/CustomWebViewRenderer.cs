using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Theatre.CustomWebView), typeof(Theatre.CustomWebViewRenderer))]
namespace Theatre
{
		public class CustomWebViewRenderer : WebViewRenderer
	    {
			protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
			{
				base.OnElementChanged(e);

				if (e.NewElement != null)
				{
					var CustomWebView = Element as CustomWebView;
                    // The asset page loads a file: URL, which needs universal file access enabled.
                    Control.Settings.AllowUniversalAccessFromFileURLs = true;  // Android-specific
					Control.LoadUrl($"file:///android_asset/pdfjs/web/viewer.html?file={string.Format("file:///{0}", System.Net.WebUtility.UrlEncode(CustomWebView.Uri))}");
				}
			}
	}
}
