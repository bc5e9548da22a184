using System;
using System.Collections.Generic;

using Xamarin.Forms;

namespace Theatre
{
    /// <summary>
    /// A WebView with a bridge both ways. Pages loaded by LoadContent get a script function
    /// Native(name, data), which navigates to "hybrid://native/name/data" (both parts URI-encoded).
    /// Navigating cancels that navigation and passes data to the callback registered for name.
    /// </summary>
    public class HybridWebView : WebView
    {
        public const string NativeUrlPrefix = "hybrid://native/";
        // Sent by the injected script once the page has loaded. With no BaseUrl, Forms does not
        // raise Navigated for HTML content on Android and iOS, so this message stands in for it.
        const string LoadedMessage = "_PageLoaded";

        const string NativeScript =
            "<script type='text/javascript'>" +
            "function Native(name, data) {" +
            " window.location.href = '" + NativeUrlPrefix + "' + encodeURIComponent(name) + '/'" +
            " + encodeURIComponent(data == null ? '' : String(data)); }" +
            "window.addEventListener('load', function () { Native('" + LoadedMessage + "', ''); });" +
            "</script>";

        readonly Dictionary<string, Action<string>> Callbacks =
            new Dictionary<string, Action<string>>(StringComparer.OrdinalIgnoreCase);

        public event EventHandler LoadFinished;
        public event EventHandler LeftSwipe;
        public event EventHandler RightSwipe;

        public HybridWebView()
        {
            Navigating += OnNavigating;
            Navigated += (sender, e) => LoadFinished?.Invoke(this, EventArgs.Empty);

            SwipeGestureRecognizer left = new SwipeGestureRecognizer { Direction = SwipeDirection.Left };
            left.Swiped += (sender, e) => LeftSwipe?.Invoke(this, EventArgs.Empty);
            SwipeGestureRecognizer right = new SwipeGestureRecognizer { Direction = SwipeDirection.Right };
            right.Swiped += (sender, e) => RightSwipe?.Invoke(this, EventArgs.Empty);
            GestureRecognizers.Add(left);
            GestureRecognizers.Add(right);
        }

        /// <summary>
        /// Registers the action run when the page calls Native(name, data). A later call with the
        /// same name replaces the action.
        /// </summary>
        public void RegisterCallback(string name, Action<string> action)
        {
            Callbacks[name] = action;
        }

        /// <summary>
        /// Shows the html, with the Native script added after the opening body tag.
        /// </summary>
        public void LoadContent(string html)
        {
            html = html ?? "";
            int pos = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
            if (pos >= 0)
            {
                pos = html.IndexOf('>', pos);
            }
            if (pos >= 0)
            {
                html = html.Insert(pos + 1, NativeScript);
            }
            else
            {
                html = html + NativeScript;
            }
            Source = new HtmlWebViewSource { Html = html };
        }

        /// <summary>
        /// Runs a complete script call, such as "ShowAsBlocking('r_3', true)", in the page.
        /// </summary>
        public void CallJsFunction(string js)
        {
            Eval(js);
        }

        void OnNavigating(object sender, WebNavigatingEventArgs e)
        {
            string url = e.Url;
            if (url == null || !url.StartsWith(NativeUrlPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            e.Cancel = true;

            string rest = url.Substring(NativeUrlPrefix.Length);
            int slash = rest.IndexOf('/');
            string name = Uri.UnescapeDataString(slash >= 0 ? rest.Substring(0, slash) : rest);
            string data = (slash >= 0) ? Uri.UnescapeDataString(rest.Substring(slash + 1)) : "";

            if (name == LoadedMessage)
            {
                LoadFinished?.Invoke(this, EventArgs.Empty);
                return;
            }
            Action<string> action;
            if (Callbacks.TryGetValue(name, out action) && action != null)
            {
                action(data);
            }
        }
    }
}
