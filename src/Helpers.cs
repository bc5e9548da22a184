/*
 * Android implementation of IHelpers, registered through the Xamarin.Forms DependencyService. It
 * fills the shared AppData instance with storage paths, version data, the device name and a
 * landscape width in density-independent units, and it copies bundled assets into app storage.
 * CreateScriptFromBase builds its destination from scriptBasePath, which GetDeviceSettings sets,
 * so that call must come first.
 */
using System;
using System.IO;

using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Theatre;
using Xamarin.Forms;

[assembly: Dependency(typeof(Helpers))]
public class Helpers : IHelpers
{
	AppData ad = AppData.Instance;

    public Helpers() { }

    /// <summary>
    /// InJustDecodeBounds makes BitmapFactory read only the image header, so the size is found
    /// without allocating pixel memory.
    /// </summary>
    public Xamarin.Forms.Size GetImageSize(string imagePath)
    {
        Xamarin.Forms.Size sz = new Xamarin.Forms.Size();
        BitmapFactory.Options opt = new BitmapFactory.Options();
        opt.InJustDecodeBounds = true;
        BitmapFactory.DecodeFile(imagePath, opt);

        int height = opt.OutHeight;
        int width = opt.OutWidth;
        sz.Width = width;
        sz.Height = height;
        return sz;
    }

    public void GetDeviceSettings()
	{
		ad.scriptBasePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

        ad.AudioBasePath = ad.scriptBasePath;
        
        // Audio is kept in a MyLines folder under the external storage root, separate from the
        // script data.
        ad.AudioBasePath = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
        ad.AudioBasePath += "/MyLines";
        Console.WriteLine("Audio Path: {0}", ad.AudioBasePath);

		string personalFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

		ad.appSettingsPath = System.IO.Path.Combine(personalFolder, "AppSettings.txt");

		ad.deviceType = "Android";
		ad.appVersion = getAppVersion();
		ad.AppBuildNo = getAppBuildNumber();
		ad.osVersion = getOSVersion();

		ad.deviceName = getDeviceName();

		Console.WriteLine("Data:" + ad.scriptBasePath);
		Console.WriteLine("Settings:" + ad.appSettingsPath);
		GetDisplaySizeInformation();

		Console.WriteLine("landscapeWidth: {0}  Scaling {1}", ad.LandscapeWidth, ad.DeviceScalingFactor);
	}

	/// <summary>
	/// Sets DeviceScalingFactor from the display density and LandscapeWidth as the longer display
	/// side divided by that density. For example, a 1920x1080 display at density 3 gives 640.
	/// </summary>
	void GetDisplaySizeInformation()
	{
		int rid = -1;

		IWindowManager wm = null;
		Display disp = null;
		DisplayMetrics metrics1 = null;
		DisplayMetrics metrics2 = null;
		Android.Content.Res.Resources resources = null;
		double btnBarHt = 0;

		double l_wd = -1, l_ht = -1;
		try
		{
			wm = Forms.Context.GetSystemService(Android.Content.Context.WindowService).JavaCast<IWindowManager>();
			disp = wm.DefaultDisplay;
			metrics1 = new DisplayMetrics();
			disp.GetMetrics(metrics1);
			ad.DeviceScalingFactor = metrics1.Density;
			l_wd = metrics1.WidthPixels;
			l_ht = metrics1.HeightPixels;
			Console.WriteLine("os ver: {0}  -->   {1}", (int)Android.OS.Build.VERSION.SdkInt, (int)BuildVersionCodes.JellyBeanMr2);

            // From API 18, GetRealMetrics already includes any navigation bar, so the bar height
            // found here is only logged.
            if ((int)Build.VERSION.SdkInt >= (int)BuildVersionCodes.JellyBeanMr2)
            {
                metrics2 = new DisplayMetrics();
                disp.GetRealMetrics(metrics2);
                l_wd = metrics2.WidthPixels;
                l_ht = metrics2.HeightPixels;
                if (metrics1.HeightPixels != metrics2.HeightPixels)
                {
                    //---- has soft keys and need to up the real height
                    resources = Forms.Context.Resources;
                    btnBarHt = GetHeightOfSoftButtonsBar(resources, metrics1);
                }
            }
            else
            {
                // Before API 18, the visible metrics leave out the navigation bar, so its height
                // is added when the system resource says the bar is shown.
                resources = Forms.Context.Resources;

                rid = resources.GetIdentifier("config_showNavigationBar", "bool", "android");
                if (rid > 0 && resources.GetBoolean(rid))
                {
                    btnBarHt = GetHeightOfSoftButtonsBar(resources, metrics1);
                }
                l_ht += btnBarHt;
            }
            Console.WriteLine("\n DevWidth: {0} \n DevHeight: {1}\n BtnHeight: {2}",
                              l_wd, l_ht, btnBarHt);
        }
        catch (Exception)
        {
            // Any failure while querying the display falls back to a 1024x768 size.
            l_wd = 1024;
            l_ht = 768;
        }
		// The larger side is taken regardless of the current orientation, so the result is always
		// the landscape width.
		if (l_wd > l_ht)
			ad.LandscapeWidth = (int)(l_wd / ad.DeviceScalingFactor);
		else
			ad.LandscapeWidth = (int)(l_ht / ad.DeviceScalingFactor);
	}

	/// <summary>
	/// Returns the navigation bar height in pixels only when the device has no permanent menu key
	/// and the dimension resource exists; otherwise it returns 0.
	/// </summary>
	double GetHeightOfSoftButtonsBar(Android.Content.Res.Resources resources, DisplayMetrics displayMetrics)
	{
		int resId = resources.GetIdentifier("navigation_bar_height", "dimen", "android");

		if (!ViewConfiguration.Get(Forms.Context).HasPermanentMenuKey && resId > 0)
			return (double)resources.GetDimensionPixelSize(resId);
		else
			return 0;
	}

	string getAppVersion()
	{
		Context context = Android.App.Application.Context;
		return context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName;
	}
	string getAppBuildNumber()
	{
		Context context = Android.App.Application.Context;
		return context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionCode.ToString();
	}
	string getOSVersion()
	{
		string v = Android.OS.Build.VERSION.Release;
		return v;
	}
	string getDeviceName()
	{
		return Build.Manufacturer + " " + Build.Model;
	}

	public void Speak(string text)
	{
		Console.WriteLine("Utterance done in helper. Android");
	}

	/// <summary>
	/// Copies the asset "&lt;sourceScript&gt;.sdb" to
	/// &lt;scriptBasePath&gt;/&lt;destID&gt;/Script.sdb. Any existing destination folder is deleted
	/// recursively first, so everything already in it is lost.
	/// </summary>
	public void CreateScriptFromBase(string sourceScript, string destID)
	{
		// right now the normal files are from SQLite on Android
		// assets must use a diff type name.
		string path = System.IO.Path.Combine(ad.scriptBasePath, destID);
		string file = System.IO.Path.Combine(path, "Script.sdb");
		string infile = sourceScript + ".sdb";

		Console.WriteLine("OutPath: " + path);
		Console.WriteLine("OutFile: " + file);

		if (System.IO.Directory.Exists(path))
		{
			System.IO.Directory.Delete(path, true);
		}
		System.IO.Directory.CreateDirectory(path);

		using (System.IO.Stream asIn = Android.App.Application.Context.Assets.Open(infile))
		{
			using (Stream outf = System.IO.File.Create(file))
			{
				CopyBinaryFile(asIn, outf);
			}
		}
	}
	/// <summary>
	/// Only the parent folder is created if missing; File.Create overwrites an existing destFile.
	/// </summary>
	public void CopyFileFromAppInstall(string sourceAppFile, string destFile)
	{
		// right now the normal files are from SQLite on Android
		// assets must use a diff type name.
		Console.WriteLine("CopyFileFromAppInstall ");
		string path = System.IO.Path.GetDirectoryName(destFile);

		Console.WriteLine("OutPath: " + path);
		Console.WriteLine("OutFile: " + destFile);
		if (!System.IO.Directory.Exists(path))
		{
			System.IO.Directory.CreateDirectory(path);
		}

		using (System.IO.Stream asIn = Android.App.Application.Context.Assets.Open(sourceAppFile))
		{
			using (FileStream outStream = System.IO.File.Create(destFile))
			{
				CopyBinaryFile(asIn, outStream);
			}
		}
	}
	/// <summary>
	/// Copies in 1 KB chunks until Read returns 0. The callers' using blocks close both streams.
	/// </summary>
	void CopyBinaryFile(Stream InputFile, Stream OutputFile)
	{
		byte[] buffer = new byte[1024];
		int length;

		while ((length = InputFile.Read(buffer, 0, buffer.Length)) > 0)
		{
			OutputFile.Write(buffer, 0, length);
		}
	}
}
