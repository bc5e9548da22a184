// Stand-in for Xamarin.Android's Android.App, Android.Content and Android.Runtime members that the app
// calls. Android is not here: the activity is created and started by the host (stubs/AndroidHost or a
// test), and the context answers from the stand-in device.
using System;
using System.IO;

namespace Android.Runtime
{
    public interface IJavaObject : IDisposable
    {
    }

    public static class Extensions
    {
        public static TResult JavaCast<TResult>(this IJavaObject instance) where TResult : class, IJavaObject
        {
            return (TResult)instance;
        }
    }
}

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        FirstUser = 1,
        Ok = -1
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    public class Activity : Android.Content.Context
    {
        /// <summary>
        /// As on Android, the app's process has its files folder before the first activity starts.
        /// </summary>
        public Activity()
        {
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal, System.Environment.SpecialFolderOption.Create);
            Application.Context = this;
        }

        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState)
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Android.Content.Intent data)
        {
        }

        /// <summary>
        /// What Android does to start the activity.
        /// </summary>
        public void PerformCreate(Android.OS.Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState);
        }
    }

    public class Application
    {
        public static Android.Content.Context Context { get; set; }
    }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags
    {
        ClearTop = 0x04000000,
        NewTask = 0x10000000
    }

    public class ActivityNotFoundException : Exception
    {
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";

        public Intent(string action)
        {
            Action = action;
        }

        public string Action { get; }
        public Android.Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }
    }

    public class Context : Java.Lang.Object
    {
        public const string ConnectivityService = "connectivity";
        public const string WindowService = "window";

        public Android.Content.Res.AssetManager Assets { get; } = new Android.Content.Res.AssetManager();
        public Android.Content.PM.PackageManager PackageManager { get; } = new Android.Content.PM.PackageManager();
        public Android.Content.Res.Resources Resources { get; } = new Android.Content.Res.Resources();
        public string PackageName { get { return "com.theatre.app"; } }

        public Java.Lang.Object GetSystemService(string name)
        {
            if (name == ConnectivityService)
                return new Android.Net.ConnectivityManager();
            if (name == WindowService)
                return new Android.Views.WindowManager();
            return null;
        }

        /// <summary>
        /// The stand-in device records the activity, as a phone hands the intent to the app that
        /// handles it (for a PDF, its viewer).
        /// </summary>
        public void StartActivity(Intent intent)
        {
            AndroidHost.HostDevice.StartedActivities.Add(intent);
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; set; }
        public int VersionCode { get; set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        /// <summary>
        /// The installed package's version, as the manifest gives it.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            return new PackageInfo { VersionName = "1.0", VersionCode = 1 };
        }
    }
}

namespace Android.Content.Res
{
    /// <summary>
    /// The head's assets, copied beside the build output into an Assets folder.
    /// </summary>
    public class AssetManager : Java.Lang.Object
    {
        public Stream Open(string fileName)
        {
            return File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Assets", fileName));
        }
    }

    /// <summary>
    /// The stand-in device has no system resources to look up: no identifier is found.
    /// </summary>
    public class Resources : Java.Lang.Object
    {
        public int GetIdentifier(string name, string defType, string defPackage)
        {
            return 0;
        }

        public bool GetBoolean(int id)
        {
            return false;
        }

        public int GetDimensionPixelSize(int id)
        {
            return 0;
        }
    }
}

namespace Android.Database
{
    /// <summary>
    /// Only imported by the app, never used.
    /// </summary>
    public class CursorWindow : Java.Lang.Object
    {
    }
}

namespace Android.Telephony
{
    /// <summary>
    /// Only imported by the app, never used.
    /// </summary>
    public class TelephonyManager : Java.Lang.Object
    {
    }
}

namespace Android.Support.V7.App
{
    /// <summary>
    /// Only imported by the app, never used.
    /// </summary>
    public class AppCompatActivity : Android.App.Activity
    {
    }
}
