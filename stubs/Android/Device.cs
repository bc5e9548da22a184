// Stand-in for Xamarin.Android's Android.OS, Android.Net, Android.Util, Android.Views, Android.Webkit and
// Android.Widget members that the app calls, answering from the stand-in device (AndroidHost.HostDevice).
using System;
using System.IO;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
    }

    public enum BuildVersionCodes
    {
        JellyBeanMr2 = 18,
        P = 28
    }

    /// <summary>
    /// A device, not an emulator: the fingerprint names no "generic" or "vbox" build.
    /// </summary>
    public static class Build
    {
        public static string Fingerprint { get { return "standin/headless/device:9/PQ3A/1:user/release-keys"; } }
        public static string Manufacturer { get { return "Standin"; } }
        public static string Model { get { return "Headless"; } }
        public static string Serial { get { return "unknown"; } }

        public static class VERSION
        {
            /// <summary>
            /// Fixed at API 28 here; on Android it is the running device's level.
            /// </summary>
            public static BuildVersionCodes SdkInt { get { return BuildVersionCodes.P; } }
            public static string Release { get { return "9"; } }
        }
    }

    public static class Environment
    {
        /// <summary>
        /// The shared storage: a folder under HOME, made when first asked for.
        /// </summary>
        public static Java.IO.File ExternalStorageDirectory
        {
            get
            {
                string path = Path.Combine(System.Environment.GetEnvironmentVariable("HOME") ?? Path.GetTempPath(), "external");
                Directory.CreateDirectory(path);
                return new Java.IO.File(path);
            }
        }
    }
}

namespace Android.Net
{
    /// <summary>
    /// The stand-in device is always on a network.
    /// </summary>
    public class ConnectivityManager : Java.Lang.Object
    {
        public NetworkInfo ActiveNetworkInfo { get; } = new NetworkInfo();
    }

    public class NetworkInfo : Java.Lang.Object
    {
        public bool IsConnected { get { return true; } }
    }

    public class Uri : Java.Lang.Object
    {
        readonly string text;

        Uri(string text)
        {
            this.text = text;
        }

        public static Uri FromFile(Java.IO.File file)
        {
            return new Uri("file://" + file.AbsolutePath);
        }

        public override string ToString()
        {
            return text;
        }
    }
}

namespace Android.Util
{
    public class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; set; }
        public int WidthPixels { get; set; }
        public int HeightPixels { get; set; }
    }
}

namespace Android.Views
{
    public interface IWindowManager : Android.Runtime.IJavaObject
    {
        Display DefaultDisplay { get; }
    }

    public class WindowManager : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay { get; } = new Display();
    }

    /// <summary>
    /// The stand-in screen has no system bars, so the usable and real sizes are the same.
    /// </summary>
    public class Display : Java.Lang.Object
    {
        public void GetMetrics(Android.Util.DisplayMetrics outMetrics)
        {
            outMetrics.Density = AndroidHost.HostDevice.Density;
            outMetrics.WidthPixels = AndroidHost.HostDevice.WidthPixels;
            outMetrics.HeightPixels = AndroidHost.HostDevice.HeightPixels;
        }

        public void GetRealMetrics(Android.Util.DisplayMetrics outMetrics)
        {
            GetMetrics(outMetrics);
        }
    }

    public class ViewConfiguration : Java.Lang.Object
    {
        public static ViewConfiguration Get(Android.Content.Context context)
        {
            return new ViewConfiguration();
        }

        /// <summary>
        /// Always false here; on Android it depends on the device.
        /// </summary>
        public bool HasPermanentMenuKey { get { return false; } }
    }

    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2
    }

    public class MotionEvent : Java.Lang.Object
    {
        readonly float x;
        readonly float y;

        public MotionEvent(MotionEventActions action, float x, float y)
        {
            Action = action;
            this.x = x;
            this.y = y;
        }

        public MotionEventActions Action { get; }

        public float GetX()
        {
            return x;
        }

        public float GetY()
        {
            return y;
        }
    }

    /// <summary>
    /// A native view. The headless host has no screen, so nothing is drawn.
    /// </summary>
    public class View : Java.Lang.Object
    {
        public View(Android.Content.Context context)
        {
            Context = context;
        }

        public Android.Content.Context Context { get; }

        protected virtual void OnDraw(Android.Graphics.Canvas canvas)
        {
        }

        public virtual bool OnTouchEvent(MotionEvent e)
        {
            return false;
        }

        /// <summary>
        /// Does nothing here; on Android it schedules a redraw that calls OnDraw.
        /// </summary>
        public void Invalidate()
        {
        }
    }
}

namespace Android.Views.Animations
{
    /// <summary>
    /// Only imported by the app, never used.
    /// </summary>
    public class Animation : Java.Lang.Object
    {
    }
}

namespace Android.Webkit
{
    public class WebSettings : Java.Lang.Object
    {
        public bool AllowUniversalAccessFromFileURLs { get; set; }
    }

    public class WebView : Android.Views.View
    {
        public WebView(Android.Content.Context context) : base(context)
        {
        }

        public WebSettings Settings { get; } = new WebSettings();
        public string Url { get; private set; }

        public void LoadUrl(string url)
        {
            // Only stores the address: nothing is fetched or shown, unlike Android's WebView,
            // which loads the page.
            Url = url;
        }
    }
}

namespace Android.Widget
{
    public class TextView : Android.Views.View
    {
        public TextView(Android.Content.Context context) : base(context)
        {
        }

        public int SelectionStart { get; protected set; }
        public string Text { get; set; } = "";
        public Android.Graphics.Color TextColor { get; private set; }

        public void SetTextColor(Android.Graphics.Color color)
        {
            TextColor = color;
        }
    }

    public class EditText : TextView
    {
        public EditText(Android.Content.Context context) : base(context)
        {
        }

        public void SetSelection(int index)
        {
            // No range check here, unlike Android, which throws when the index lies outside the
            // text.
            SelectionStart = index;
        }
    }
}
