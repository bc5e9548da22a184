// Stand-in for Syncfusion's SfRotator and licence provider (Syncfusion.Xamarin.SfRotator and
// Syncfusion.Licensing, not served here). SfRotator is a plain Forms view that shows one of its items
// at a time and steps through them with a swipe; RegisterLicense only records the key.
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static string RegisteredKey { get; private set; }

        public static void RegisterLicense(string key)
        {
            RegisteredKey = key;
        }
    }
}

namespace Syncfusion.SfRotator.XForms
{
    public enum NavigationStripMode
    {
        Dots,
        Thumbnail,
        None
    }

    public enum NavigationStripPosition
    {
        Top,
        Bottom,
        Left,
        Right
    }

    public class SfRotatorItem
    {
        public View ItemContent { get; set; }
    }

    public class SfRotator : ContentView
    {
        int selectedIndex;

        public SfRotator()
        {
            DataSource.CollectionChanged += (sender, e) => Show();
            SwipeGestureRecognizer left = new SwipeGestureRecognizer { Direction = SwipeDirection.Left };
            left.Swiped += (sender, e) => SelectedIndex = selectedIndex + 1;
            SwipeGestureRecognizer right = new SwipeGestureRecognizer { Direction = SwipeDirection.Right };
            right.Swiped += (sender, e) => SelectedIndex = selectedIndex - 1;
            GestureRecognizers.Add(left);
            GestureRecognizers.Add(right);
        }

        public ObservableCollection<SfRotatorItem> DataSource { get; } = new ObservableCollection<SfRotatorItem>();
        public NavigationStripMode NavigationStripMode { get; set; }
        public NavigationStripPosition NavigationStripPosition { get; set; }

        /// <summary>
        /// The item shown; kept within the items.
        /// </summary>
        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                selectedIndex = System.Math.Max(0, System.Math.Min(value, DataSource.Count - 1));
                Show();
            }
        }

        void Show()
        {
            Content = DataSource.Count == 0 ? null : DataSource[selectedIndex].ItemContent;
        }
    }
}
