// Stand-in for Plugin.CurrentActivity (not served here): holds the activity the app sets.
namespace Plugin.CurrentActivity
{
    public interface ICurrentActivity
    {
        global::Android.App.Activity Activity { get; set; }
    }

    public static class CrossCurrentActivity
    {
        public static ICurrentActivity Current { get; } = new CurrentActivityHolder();
    }

    class CurrentActivityHolder : ICurrentActivity
    {
        public global::Android.App.Activity Activity { get; set; }
    }
}
