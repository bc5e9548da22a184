/*
 * Android implementation of IHostReachable, registered with the Forms dependency service.
 */
using Xamarin.Forms;
using Android.Net;
using Android.App;
using Android.Content;
using Java.Lang;
using Java.IO;

using Theatre;


[assembly: Xamarin.Forms.Dependency(typeof(HostReachable))]
namespace Theatre
{
    public class HostReachable : IHostReachable
    {
        public bool IsHostReachable()
        {
            Context context = Android.App.Application.Context;
            ConnectivityManager connect = (ConnectivityManager)context.GetSystemService(Context.ConnectivityService);
            NetworkInfo ni = connect.ActiveNetworkInfo;
            // The result shows only whether an active network exists and is connected; no host is
            // contacted, and having no active network gives false.
            if (ni != null && ni.IsConnected)
            {
                return true;
            }
            return false;
        }
    }
}
