// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Forms and Xamarin.Forms.Platform.Android).
// No Forms platform backend exists here, so it runs Forms headless: Init sets the platform services on
// the host's main loop, and LoadApplication does a renderer's share (platform-enabled elements, page
// appearing, modal navigation, dialogs) without drawing anything.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AndroidHost;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static global::Android.Content.Context Context { get; private set; }

        /// <summary>
        /// Readies Forms on the host's main loop for this activity, with the idiom of its screen
        /// (a tablet from 600 dp on the short side, as on Android).
        /// </summary>
        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            Context = activity;
            Device.PlatformServices = new HeadlessPlatformServices(HostDevice.Loop);
            Device.Info = new HeadlessDeviceInfo();
            double shortSide = Math.Min(HostDevice.WidthPixels, HostDevice.HeightPixels) / HostDevice.Density;
            Device.SetIdiom(shortSide >= 600 ? TargetIdiom.Tablet : TargetIdiom.Phone);
            Device.SetFlags(new List<string>());
            DependencyService.Register<ISystemResourcesProvider, HeadlessResources>();
        }
    }

    class HeadlessResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            return new ResourceDictionary();
        }
    }

    class HeadlessDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize
        {
            get { return new Size(HostDevice.WidthPixels, HostDevice.HeightPixels); }
        }

        public override Size ScaledScreenSize
        {
            get { return new Size(HostDevice.WidthPixels / HostDevice.Density, HostDevice.HeightPixels / HostDevice.Density); }
        }

        public override double ScalingFactor
        {
            get { return HostDevice.Density; }
        }
    }

    class HeadlessTicker : Ticker
    {
        readonly MainLoop loop;
        bool enabled;

        public HeadlessTicker(MainLoop loop)
        {
            this.loop = loop;
        }

        protected override void EnableTimer()
        {
            enabled = true;
            loop.PostDelayed(TimeSpan.FromMilliseconds(16), Tick);
        }

        protected override void DisableTimer()
        {
            enabled = false;
        }

        void Tick()
        {
            if (!enabled)
                return;
            SendSignals();
            loop.PostDelayed(TimeSpan.FromMilliseconds(16), Tick);
        }
    }

    class HeadlessPlatformServices : IPlatformServices
    {
        readonly MainLoop loop;

        public HeadlessPlatformServices(MainLoop loop)
        {
            this.loop = loop;
        }

        public bool IsInvokeRequired
        {
            get { return !loop.IsOnLoopThread; }
        }

        public OSAppTheme RequestedTheme
        {
            // Always light here, while Forms on Android reports the theme from the device's
            // night-mode setting.
            get { return OSAppTheme.Light; }
        }

        public string RuntimePlatform
        {
            get { return Device.Android; }
        }

        public void BeginInvokeOnMainThread(Action action)
        {
            loop.Post(action);
        }

        public Ticker CreateTicker()
        {
            return new HeadlessTicker(loop);
        }

        public Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public string GetHash(string input)
        {
            return GetMD5Hash(input);
        }

        public string GetMD5Hash(string input)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
        }

        /// <summary>
        /// Android's sizes in dp.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            // The sizes are fixed, and targetElementType and useOldSizes are ignored, while Forms
            // on Android takes both into account when it picks some of its sizes.
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Title: return 24;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name)
        {
            // Every name gives Color.Default here, while Forms on Android resolves the names of
            // Android's system colours.
            return Color.Default;
        }

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient())
            {
                return new MemoryStream(await client.GetByteArrayAsync(uri, cancellationToken));
            }
        }

        public IIsolatedStorageFile GetUserStoreForApplication()
        {
            return new HeadlessStorage();
        }

        /// <summary>
        /// The app opens no links; the headless device has no browser to hand them to.
        /// </summary>
        public void OpenUriAction(Uri uri)
        {
        }

        public void QuitApplication()
        {
        }

        /// <summary>
        /// Nothing is measured here: a view asks for what it requests.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            return new SizeRequest(new Size(Math.Max(0, view.WidthRequest), Math.Max(0, view.HeightRequest)));
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            loop.PostDelayed(interval, () =>
            {
                if (callback())
                    StartTimer(interval, callback);
            });
        }
    }

    /// <summary>
    /// The app's isolated store: a folder under the files folder.
    /// </summary>
    class HeadlessStorage : IIsolatedStorageFile
    {
        readonly string root = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal, System.Environment.SpecialFolderOption.Create), ".isolated");

        string Full(string path)
        {
            return Path.Combine(root, path);
        }

        public Task CreateDirectoryAsync(string path)
        {
            Directory.CreateDirectory(Full(path));
            return Task.CompletedTask;
        }

        public Task<bool> GetDirectoryExistsAsync(string path)
        {
            return Task.FromResult(Directory.Exists(Full(path)));
        }

        public Task<bool> GetFileExistsAsync(string path)
        {
            return Task.FromResult(File.Exists(Full(path)));
        }

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path)
        {
            return Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
        }

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access)
        {
            return OpenFileAsync(path, mode, access, FileShare.None);
        }

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Full(path)));
            return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
        }
    }
}
